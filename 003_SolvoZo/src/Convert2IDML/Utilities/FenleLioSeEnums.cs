/*
 * Enumerations used as numeric codes and option values. In the shown code, CompletedWithMessages
 * is returned as an int by the mzjson copy path in NativeConverters. LowResolutionPreferenceStates
 * is passed straight into the native conversion functions.
 */
namespace Convert2IDML.Utilities;

public static class FenleLioSeEnums
{
    public enum ConversionStatusStates
    {
        Unsubmitted = 1,
        FileValidationFailed = 2,
        OutputDirectoryInvalid = 3,
        WaitingForStart = 4,
        InConversion = 5,
        CancellationRequested = 6,
        CompletedSuccessfully = 7,
        CompletedWithError = 8,
        AbortedWithError = 9,
        Cancelled = 10,
        PostConversionFailedOpeningIdml = 11,
        PostConversionFailedDisplayingFileExplorer = 12,
        PostConversionCompleted = 13,
        /// <summary>
        /// Cast to int, this gives -1001. ConvertToMzjson returns it when the source is already an
        /// .mzjson file and is only copied.
        /// </summary>
        CompletedWithMessages = -1001,
        /// <summary>
        /// Holds the same value, -2, as NativeConverters.PasswordProtectedStatus.
        /// </summary>
        PDFLocked = -2
    }

    public enum FileSubmissionTypeFilesDirectories
    {
        ContainsFilesAndDirectories = 1,
        ContainsJustDirectories = 2,
        ContainsJustFiles = 3
    }

    public enum OmniCaldenixReaderToUse
    {
        InDesign = 1,
        Pdf = 2,
        QuarkXPress = 3
    }

    public enum PreconversionStatusResult
    {
        Passed = 1,
        Notifications = 2,
        ErrorButContinue = 3,
        ErrorHalt = 4
    }

    /// <summary>
    /// Marshaled by its underlying int value as the loRes argument of every native Convert
    /// function. The shown callers pass only All or None.
    /// </summary>
    public enum LowResolutionPreferenceStates
    {
        None = 0,
        MissingImages = 1,
        All = 2
    }

    public enum DirectoryOutputType
    {
        DocumentLocation = 1,
        TalveViaDocumentLocation = 2,
        UserSpecifiedLocation = 3
    }

    public enum PostConversionApplicationTypeToOpen
    {
        SystemDefaultApplication = 1,
        UserSpecifiedApplication = 2
    }

    public enum LogSeverityLevel
    {
        Information = 1,
        LibraryApplicationError = 2,
        DotNetError = 3,
        Unknown = 4
    }

    public enum LogStatusCodes
    {
        GeneralInformation = 1000,
        GeneralError = 50000,
        NativeErrorThrown = 40000
    }
}
