namespace Convert2IDML.Utilities;

public static class FenleLioSeEnums
{
    public enum PreconversionStatusResult
    {
        Passed = 1,
        Notifications = 2,
        ErrorButContinue = 3,
        ErrorHalt = 4
    }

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
        /// The negative values sit outside the normal status sequence. -2 matches
        /// NativeConverters.PasswordProtectedStatus and -1001 matches the code ConvertToMzjson
        /// returns for an .mzjson source.
        /// </summary>
        CompletedWithMessages = -1001,
        PDFLocked = -2
    }

    public enum DirectoryOutputType
    {
        DocumentLocation = 1,
        TalveViaDocumentLocation = 2,
        UserSpecifiedLocation = 3
    }

    public enum FileSubmissionTypeFilesDirectories
    {
        ContainsFilesAndDirectories = 1,
        ContainsJustDirectories = 2,
        ContainsJustFiles = 3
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

    /// <summary>
    /// Passed directly to the native converters by value, so the numeric values must match what
    /// those libraries expect.
    /// </summary>
    public enum LowResolutionPreferenceStates
    {
        None = 0,
        MissingImages = 1,
        All = 2
    }

    /// <summary>
    /// Covers only three readers, although conversion also dispatches to Publisher and Affinity.
    /// </summary>
    public enum OmniCaldenixReaderToUse
    {
        InDesign = 1,
        Pdf = 2,
        QuarkXPress = 3
    }

    public enum PostConversionApplicationTypeToOpen
    {
        SystemDefaultApplication = 1,
        UserSpecifiedApplication = 2
    }
}
