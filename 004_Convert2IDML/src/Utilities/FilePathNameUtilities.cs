using System;
using System.IO;

namespace Convert2IDML.Utilities
{
    public static class FilePathNameUtilities
    {
        /// <summary>
        /// Names of up to 40 characters come back unchanged. Longer ones keep the first 30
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
               // This assumes the name without extension has at least 30 characters; a long
               // extension with a short stem makes Substring throw.
               trimmedFileName = Path.GetFileNameWithoutExtension(originalFileName).Substring(0,30) + "..." + extension;
            }

           
            return trimmedFileName;
        }
    }
}
