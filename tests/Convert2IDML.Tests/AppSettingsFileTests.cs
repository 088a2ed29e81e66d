/*
 * Checks the settings file across two starts: the shipped template is copied into an empty
 * settings folder, its defaults are read back, changed values are saved, and the second start must
 * keep the saved file rather than copy the template over it.
 */
using Convert2IDML.SettingUtilities;
using Convert2IDML.Utilities;

namespace Convert2IDML.Tests;

public class AppSettingsFileTests
{
    private const string SettingsFileName = "FenleLioSE_appsettings.json";

    [Fact]
    public void FirstStartCopiesTheShippedTemplateAndSavedSettingsSurviveTheNextStart()
    {
        // A fresh folder name per run, so the first call finds no settings file and copies the
        // template.
        var settingsDirectory = Path.Combine(Path.GetTempPath(), "c2i-settings-" + Guid.NewGuid().ToString("N"));
        // The template is shipped beside the test assembly.
        var template = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
        try
        {
            var path = AppSettingsFileStartup.CopyTemplateIfMissing(settingsDirectory, SettingsFileName, template);
            var settings = new PreferencesManager(path).ReadXxCaldenixSEAppSettings();
            Assert.Equal(FenleLioSeEnums.DirectoryOutputType.TalveViaDocumentLocation, settings.DirectoryDestination);
            Assert.Equal(new[] { "Indesign.exe", "Publisher.exe", "QuarkXPress 2020.exe" }, settings.CompatibleApplications);

            settings.DirectoryDestination = FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation;
            settings.UserSpecifiedDirectoryDestination = @"D:\Converted";
            settings.MainWindowLeft = 40;
            new PreferencesManager(path).SaveXxCaldenixSEAppSettings(settings);

            // The next start finds the saved file and must not copy the template over it.
            path = AppSettingsFileStartup.CopyTemplateIfMissing(settingsDirectory, SettingsFileName, template);
            var reread = new PreferencesManager(path).ReadXxCaldenixSEAppSettings();
            Assert.Equal(FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation, reread.DirectoryDestination);
            Assert.Equal(@"D:\Converted", reread.UserSpecifiedDirectoryDestination);
            Assert.Equal(40, reread.MainWindowLeft);
            Assert.Equal(3, reread.CompatibleApplications.Count);
            // After the save, the file still holds a "Serilog" key.
            Assert.Contains("\"Serilog\"", File.ReadAllText(path));
        }
        finally
        {
            // Cleanup runs even when an assertion fails.
            if (Directory.Exists(settingsDirectory))
                Directory.Delete(settingsDirectory, true);
        }
    }
}
