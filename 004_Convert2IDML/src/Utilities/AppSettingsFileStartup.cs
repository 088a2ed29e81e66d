using System.IO;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Puts the settings file in the user's settings folder on first run, from the template that
    /// ships beside the application.
    /// </summary>
    public static class AppSettingsFileStartup
    {
        /// <summary>
        /// Returns the path of the settings file in the folder, creating the folder and copying the
        /// template there when the file is not there yet. An existing file is never replaced; with
        /// no template the path is returned all the same, and the first save creates the file.
        /// </summary>
        public static string CopyTemplateIfMissing(string settingsDirectory, string fileName, string templatePathName)
        {
            Directory.CreateDirectory(settingsDirectory);
            var settingsPathName = Path.Combine(settingsDirectory, fileName);

            if (!File.Exists(settingsPathName) && File.Exists(templatePathName))
                File.Copy(templatePathName, settingsPathName);

            return settingsPathName;
        }
    }
}
