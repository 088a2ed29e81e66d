using System;
using System.IO;

namespace Convert2IDML.Utilities
{
    public static class FilePathNameUtilities
    {
        /// <summary>
        /// Names of up to 40 characters come back unchanged. Longer ones keep at most the first 30
        /// characters of the name without extension, then "...", then the extension.
        /// </summary>
        public static string FileNameTrimMiddle(string originalFileName)
        {
            string trimmedFileName = "";

            if (originalFileName == String.Empty || originalFileName == null)
                return "";


            if (originalFileName.Length <= 40)

            {
                trimmedFileName = originalFileName;
            }
            else
            {
               string extension = Path.GetExtension(originalFileName);
               // A name without extension shorter than 30 characters, as in a full path or with a
               // long extension, is kept whole.
               string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalFileName);
               trimmedFileName = fileNameWithoutExtension.Substring(0, Math.Min(30, fileNameWithoutExtension.Length)) + "..." + extension;
            }

           
            return trimmedFileName;
        }
    }
}
