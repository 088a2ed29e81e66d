/*
 * Display strings and font-weight strings for each conversion state, held as constants grouped by
 * purpose. Both error states share one text, so the text alone cannot tell them apart. The font
 * weights mark the error and with-messages states Bold and the rest Normal.
 */
namespace Convert2IDML.FileConversionSE;

/// <summary>
/// FileConversionData sets its own literal texts, so editing these constants does not change what
/// it writes.
/// </summary>
public static class ConversionStatusStatesDisplayText
{
    public const string Unsubmitted = "Initializing...";
    public const string FileValidationFailed = "File Validation Failed";
    public const string OutputDirectoryInvalid = "Output Directory Unavailable";
    public const string WaitingForStart = "Queued";
    public const string InConversion = "Converting";
    public const string CompletedSuccessfully = "Completed";
    public const string CompletedSuccessfullyMessages = "Completed With Messages";
    public const string CompletedWithError = "Error Encountered";
    public const string AbortedWithError = "Error Encountered";
    public const string PDFFileLocked = "Password Protected";
    public const string Cancelled = "Cancelled";
    public const string CancellationRequested = "Cancelling...";
    /// <summary>
    /// Ends with a space so that a name appended after it stays separated.
    /// </summary>
    public const string OpeningIDMLMessage = "Opening in ";
    public const string FailedInPostConversionActiviey = "Failed";
}

public static class ConversionStatusStatesFontWeight
{
    public const string WaitingForStart = "Normal";
    public const string InConversion = "Normal";
    public const string CompletedSuccessfully = "Normal";
    public const string CompletedSuccessfullyWithMessags = "Bold";
    public const string CompletedWithError = "Bold";
    public const string AbortedWithError = "Bold";
    public const string Cancelled = "Normal";
    public const string CancellationRequested = "Normal";
}
