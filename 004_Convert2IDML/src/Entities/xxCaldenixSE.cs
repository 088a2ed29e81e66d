using System.Collections.Generic;
using Convert2IDML.Utilities;

namespace Convert2IDML.Entities
{
    /// <summary>
    /// The application settings kept in the settings file: output location, what happens after a
    /// conversion, low-resolution images, window bounds, appearance and the stored licence fields.
    /// A new object carries the same defaults as the shipped settings template, apart from the
    /// list of compatible applications, which only the file holds.
    /// </summary>
    public class xxCaldenixSE
    {
        /// <summary>"light", "dark" or "system", as ThemeManager writes and reads it.</summary>
        public string AppearanceMode { get; set; } = "dark";

        public FenleLioSeEnums.DirectoryOutputType DirectoryDestination { get; set; } =
            FenleLioSeEnums.DirectoryOutputType.TalveViaDocumentLocation;
        public string UserSpecifiedDirectoryDestination { get; set; } = "";
        public bool OverwriteUponConversion { get; set; }
        public bool ShowStatusOnConversionStart { get; set; } = true;

        public bool OpenIDMLUsingApplication { get; set; }
        /// <summary>A FenleLioSeEnums.PostConversionApplicationTypeToOpen value stored as its number.</summary>
        public int OpenWithApplicationType { get; set; } =
            (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.SystemDefaultApplication;
        /// <summary>Empty (not null) when no application was chosen; the open-with check compares with "".</summary>
        public string UserSpecifiedApplication { get; set; } = "";
        public string UserSpecifiedApplicationFullPathFileName { get; set; } = "";
        public string DefaultSystemApplication { get; set; } = "";
        public bool OpenInFileExplorer { get; set; }
        public bool PlaySound { get; set; }

        public FenleLioSeEnums.LowResolutionPreferenceStates LowResolutionPreferences { get; set; }
        public bool LinkToLowResolutionImages { get; set; }

        /// <summary>Oldest first, at most ten paths.</summary>
        public string[] RecentFileList { get; set; } = new string[0];
        /// <summary>
        /// Executable names looked up in App Paths for the applications that open IDML. The names
        /// come from the settings file (the template lists them), so a new object has none: a
        /// default here would be added to, not replaced by, the names a settings binder reads.
        /// </summary>
        public List<string> CompatibleApplications { get; set; }

        /// <summary>Window bounds; null until a window's bounds were first saved.</summary>
        public double? MainWindowLeft { get; set; }
        public double? MainWindowTop { get; set; }
        public double? MainWindowWidth { get; set; }
        public double? MainWindowHeight { get; set; }
        public double? ConversionWizardLeft { get; set; }
        public double? ConversionWizardTop { get; set; }
        public double? ConversionWizardWidth { get; set; }
        public double? ConversionWizardHeight { get; set; }
        public double? ConversionStatusLeft { get; set; }
        public double? ConversionStatusTop { get; set; }
        public double? ConversionStatusWidth { get; set; }
        public double? ConversionStatusHeight { get; set; }

        public bool DoNotDisplayRegistrationForm { get; set; }
        public string ApplicationAc { get; set; } = "";
        public string ApplicationLic { get; set; } = "";
        /// <summary>The product name and version passed to each conversion.</summary>
        public string ApplicationVersion { get; set; } = FenleLioSeConstants.APPLICATION_NAME_VERSION;

        /// <summary>
        /// The analytics server and its app key; usage analytics are sent only when both are set,
        /// and neither is by default.
        /// </summary>
        public string AnalyticsServerUrl { get; set; } = "";
        public string AnalyticsAppKey { get; set; } = "";
    }
}
