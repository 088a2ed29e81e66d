/*
 * Holds the application's shared enums and constants. FenleLioSeEnums nests the enums for
 * conversion status, pre-conversion results, submissions, low-resolution and output choices,
 * logging and reader selection. FenleLioSeConstants holds names, paths, messages and numeric
 * settings. Nothing here runs; other code reads these values, for instance TormeLix uses the test
 * delay, the failure code and the general failure message.
 */
using System.IO;
using Convert2IDML.Entities;

namespace Convert2IDML.Utilities;

public static class FenleLioSeEnums
{
    /// <summary>
    /// Values run from 1 to 13 in declaration order (Unsubmitted 1, InConversion 5, Cancelled 10,
    /// PostConversionCompleted 13). No member is 0, so an unset Status holds a value that names
    /// none of them.
    /// </summary>
    public enum ConversionStatusStates
    {
        Unsubmitted = 1,
        FileValidationFailed,
        OutputDirectoryInvalid,
        WaitingForStart,
        InConversion,
        CancellationRequested,
        CompletedSuccessfully,
        CompletedWithError,
        AbortedWithError,
        Cancelled,
        PostConversionFailedOpeningIdml,
        PostConversionFailedDisplayingFileExplorer,
        PostConversionCompleted,
        /// <summary>
        /// These two take explicit negative values outside the 1 to 13 run, so range checks on the
        /// numbered states exclude them.
        /// </summary>
        CompletedWithMessages = -1001,
        PDFLocked = -2,
    };
    
    /// <summary>
    /// Like most enums here it starts at 1, leaving 0 unnamed, so a default value matches no
    /// member.
    /// </summary>
    public enum PreconversionStatusResult
    {
        Passed = 1,
        Notifications,
        ErrorButContinue,
        ErrorHalt,
    };

    public enum FileSubmissionTypeFilesDirectories
    {
        ContainsFilesAndDirectories = 1,
        ContainsJustDirectories,
        ContainsJustFiles
    };

    /// <summary>
    /// None is 0, so an unset preference means None.
    /// </summary>
    public enum LowResolutionPreferenceStates
    {
        None = 0,
        MissingImages,
        All
    };

    public enum DirectoryOutputType
    {
        DocumentLocation = 1,
        TalveViaDocumentLocation,
        UserSpecifiedLocation
    };

    public enum PostConversionApplicationTypeToOpen
    {
        SystemDefaultApplication = 1,
        UserSpecifiedApplication
    };

    /// <summary>
    /// Explicit codes of 1000, 50000 and 40000, so they are not consecutive.
    /// </summary>
    public enum LogStatusCodes
    {
        GeneralInformation = 1000,
        GeneralError = 50000,
        NativeErrorThrown = 40000,
    };

    public enum LogSeverityLevel
    {
        Information = 1,
        LibraryApplicationError,
        DotNetError,
        Unknown
    };

    public enum OmniCaldenixReaderToUse
    {
        InDesign = 1,
        Pdf,
        QuarkXPress
    };
}

public static class FenleLioSeConstants
{
    /// <summary>
    /// The extension keeps its leading dot, so appending it to the list name gives
    /// argconversions.dat.
    /// </summary>
    public const string FILE_NAME_FOR_CONVERSION_LIST = "argconversions";
    public const string FILE_NAME_FOR_CONVERSION_EXTENSION = ".dat";
    public const string APP_PROPERTY_NAME = "XXMMAKRZSEAPPSETTINGS";
    public const string BUILD_NAME_OMNIMARKZSE = "OMNIMARKZSE";
    public const string BUILD_NAME_FENLELIOSE = "FENLELIOSE";
    public const string BUILD_NAME_QXPMARKZSE = "QXPMARKZSE";
    public const string BUILD_NAME_PDFMARKZSE = "PDFMARKZSE";
    public const string APP_NAME_IN_ASSEMBLY = "FENLELIOSE";
    public const string APPLICATION_NAME_VERSION = "FenleLio SE V1.2.5";
    public const string APPLICATION_NAME = "FenleLio SE";
    public const string APPLICATION_NAME_SUPPORT = "FenleLio";
    public const string APP_MAIN_WINDOW_TITLE = "FenleLio SE";
    public const string MAIN_WINDOW_FILE_DROP_USER_DISPLAY_MESSAGE_WHEN_READY = "Drag an InDesign Document to this window";
    public const string MAIN_WINDOW_FILE_DROP_USER_DISPLAY_MESSAGE_WHEN_DROP_NOT_AVAILABLE = "Files cannot be submitted until previously submitted files are being cancelled";
    public const string FENLELIO_LOG_DIRECTORY_NAME = "Talvevia";
    public const string XXMARKZ_SETTINGS_DIRECTORY_NAME = "Talvevia";
    public const string LOG_FILE_NAME = "FenleLioSE_log.json";
    public const string WINDOWS_SYSTEM_USER_DOCUMENT_TALVEVIA_DIRECTORY = "Talvevia";
    public const string APPLICATION_FENLELIOSE_FILE_OUTPUT_DIRECTORY_NAME = "FenleLioSE";
    public const string COMPATIBLE_APPLICATION_PRODUCT_NAME_ADOBE_INDESIGN_2021 = "Adobe InDesign 2021";
    public const string COMPATIBLE_APPLICATION_PRODUCT_NAME_QUARK_XPRESS_2020 = "QuarkXPress 2020";
    public const string COMPATIBLE_APPLICATION_PRODUCT_NAME__AFFINITY_PUBLISHER = "Affinity Publisher";
    public const string DEFAULT_ICON_ADOBE_INDESIGN = "/Assets/Images/AdobeInDesignIcon.png";
    public const string DEFAULT_ICON_QUARK_XPRESS = "/Assets/Images/QuarkXPressIcon.png";
    public const string DEFAULT_ICON_AFFINITY_PUBLISHER = "/Assets/Images/AffinityPublisherIcon.png";
    /// <summary>
    /// The value is in milliseconds: TormeLix passes it to Thread.Sleep in delay mode, giving a 5
    /// second pause inside the timed span.
    /// </summary>
    public const Int32 SECONDS_DELAY_WHEN_CONVERTING_FILES_FOR_TESTING_IN_MILLISECONDS = 5000;
    /// <summary>
    /// Includes the leading dot, unlike the values from WizardDocumentTypeExtensions.Extension.
    /// </summary>
    public const string VALID_SUBMITTED_FILES_FILE_EXTENSION = ".indd";

    // Application error messages
    public const string ERROR_STRING_DEFAULT_APP_ERROR_MESSAGE = "System generated error thrown";

    // preconversion check constants
    public const Boolean FILE_VALIDATION_DISPLAY_MESSAGES = true;

    // command line constants
    public const string ARG_DELAY_MODE = "delaymode";
    public const string LOG_MODE = "logmode";
    public const string LOG_INNER_MODE = "logdetailmode";
    public const Boolean HANDLE_GLOBAL_EXCEPTION = true;
    
    // internal log entries
    public const string FILE_ACTIVITY_MESSAGE_NEW_FILE_ADDED="New Filtered/Authenticated File Added to File Conversion List to be Converted";
    /// <summary>
    /// TormeLix writes -1000 into StatusCode whenever a conversion throws, replacing any code the
    /// reader returned.
    /// </summary>
    public const Int32 ERROR_CODE_MARKLIB_FAILED= -1000;
    /// <summary>
    /// Forms the start of TormeLix's exception log message, followed by the return code reached.
    /// </summary>
    public const string ERROR_MESSAGE_TORMELIX_GENERAL_CONVERSION_FAILED= "An error occured calling TormeLix Conversion.";

    // User messages as displayed in MessageBox
    public const string MESSAGEBOX_GENERIC_TITLE = "FenleLioSE File Conversion Information";
    public const string ERROR_MESSAGE_CANNOT_OVERWRITE_EXISTING_DIRECTORY = "Unable to overwrite/replace existing output directory.";
    public const string ERROR_MESSAGE_NO_VALID_FILES_IN_PRE_CONVERSION_CHECK = "The file(s) submitted did not contain any valid files for processing.";
    public const string ERROR_MESSAGE_SUBMISSION_ONLY_DIRECTORIES = "Only directories were submitted.  Please choose valid files and reusbmit.";

    /// <summary>
    /// Offsets for the status window position: 0.0 from the top and 2.0 from the left.
    /// </summary>
    public const double STATUS_WINDOW_TOP_OFFSET = 0.0;
    public const double STATUS_WINDOW_LEFT_OFFSET = 2.0;

    public const double INVALID_INDESIGN_FILE = .0;
}
