using System;
using System.IO;
using Convert2IDML.Entities;
using Convert2IDML.SettingUtilities;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Saves the settings to the file the host read them from, and gives the product's output
    /// folder in the user's documents.
    /// </summary>
    public class FenleLioSettingsUtilities
    {
        /// <summary>
        /// Writes the settings to the host's settings file. Without a host, or before the host
        /// knows its settings file, nothing is written.
        /// </summary>
        public void SaveSettingsToDisk(xxCaldenixSE appSettings)
        {
            var settingsPathName = WindowBranding.TryGetHostApp()?.GetAppSettingsFilePathName();
            if (appSettings == null || string.IsNullOrEmpty(settingsPathName))
                return;

            new PreferencesManager(settingsPathName).SaveXxCaldenixSEAppSettings(appSettings);
        }

        /// <summary>Documents\Talvevia\FenleLioSE: where converted files go by default.</summary>
        public string xxMarzSEOutputPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                FenleLioSeConstants.WINDOWS_SYSTEM_USER_DOCUMENT_TALVEVIA_DIRECTORY,
                FenleLioSeConstants.APPLICATION_FENLELIOSE_FILE_OUTPUT_DIRECTORY_NAME);
        }
    }
}
