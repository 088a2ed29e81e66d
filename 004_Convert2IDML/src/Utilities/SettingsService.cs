using Convert2IDML.Entities;
using Convert2IDML.SettingUtilities;
using Microsoft.Extensions.Configuration;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Supplies the settings held in the application configuration, which is built from the
    /// settings file.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly IConfiguration _configuration;

        public SettingsService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Read afresh on each call from the settings section; with no such section the defaults
        /// of a new settings object.
        /// </summary>
        public xxCaldenixSE ApplicationSettings()
        {
            var sectionName = WindowBranding.TryGetHostApp()?.AppSettingsSectionName()
                              ?? PreferencesManager.SettingsSectionName;
            return _configuration.GetSection(sectionName).Get<xxCaldenixSE>() ?? new xxCaldenixSE();
        }
    }
}
