namespace Convert2IDML.Utilities;

/// <summary>
/// Shared enumerations for the FenleLio SE 2027 conversion stack.
/// </summary>
public static class FenleLioSeEnums
{
    /// <summary>
    /// Status of a file as it moves through the conversion workflow.
    /// </summary>
    public enum ConversionStatusStates
    {
        /// <summary>
        /// Values are explicit and not contiguous. CompletedWithMessages and PDFLocked are
        /// negative, so a range check over 1 to 13 misses them.
        /// </summary>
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
        CompletedWithMessages = -1001,
        PDFLocked = -2,
    }

    /// <summary>
    /// Where converted output is written.
    /// </summary>
    public enum DirectoryOutputType
    {
        DocumentLocation = 1,
        TalveViaDocumentLocation = 2,
        UserSpecifiedLocation = 3,
    }

    /// <summary>
    /// What kind of entries a file submission contains.
    /// </summary>
    public enum FileSubmissionTypeFilesDirectories
    {
        ContainsFilesAndDirectories = 1,
        ContainsJustDirectories = 2,
        ContainsJustFiles = 3,
    }

    /// <summary>
    /// Preference for low-resolution rasters during native conversion.
    /// </summary>
    public enum LowResolutionPreferenceStates
    {
        /// <summary>
        /// None is zero, so a default-initialised value asks for no low-resolution rasters. The
        /// worker passes this enum straight into the native readers as its integer value, so the
        /// numbers must match what they expect.
        /// </summary>
        None = 0,
        MissingImages = 1,
        All = 2,
    }

    /// <summary>
    /// Log severity levels used by <see cref="ILogService"/> consumers.
    /// </summary>
    public enum LogSeverityLevel
    {
        /// <summary>
        /// Numbering starts at 1, so a default-initialised value matches no member.
        /// </summary>
        Information = 1,
        LibraryApplicationError = 2,
        DotNetError = 3,
        Unknown = 4,
    }

    /// <summary>
    /// Structured status codes reported by logging and conversion workflows.
    /// </summary>
    public enum LogStatusCodes
    {
        GeneralInformation = 1000,
        NativeErrorThrown = 40000,
        GeneralError = 50000,
    }

    /// <summary>
    /// Supported native conversion backends.
    /// </summary>
    public enum OmniCaldenixReaderToUse
    {
        /// <summary>
        /// Only three backends are listed here. The worker also dispatches to Publisher, Affinity
        /// and mzjson readers without using this enum.
        /// </summary>
        InDesign = 1,
        Pdf = 2,
        QuarkXPress = 3
    }

    /// <summary>
    /// Application used to open the output after conversion.
    /// </summary>
    public enum PostConversionApplicationTypeToOpen
    {
        SystemDefaultApplication = 1,
        UserSpecifiedApplication = 2,
    }

    /// <summary>
    /// Outcome of the checks run before conversion.
    /// </summary>
    public enum PreconversionStatusResult
    {
        Passed = 1,
        Notifications = 2,
        ErrorButContinue = 3,
        ErrorHalt = 4,
    }
}
