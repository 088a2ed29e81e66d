/*
 * Classifies native converter status codes: zero and the two warning codes count as success, and
 * each warning code maps to its own user-facing message.
 */
namespace Convert2IDML.ConversionWizard;

public static class ConversionNativeWarningStatuses
{
    public const int GlyphNotPresent = -1001;
    public const int DocumentHasNoText = -1002;
    public const string GlyphSubstitutionMessage =
        "Conversion Completed but Glyph Characters Substituted with Tilde (~)";
    public const string DocumentHasNoTextMessage = "This PDF document contains no text";

    public static bool IsWarningStatus(int status)
    {
        return status == GlyphNotPresent || status == DocumentHasNoText;
    }

    /// <summary>
    /// A status of -1001, for example, counts as success here while IsWarningStatus also reports
    /// it, so the caller can finish the job and still show the glyph message.
    /// </summary>
    public static bool IsSuccessStatus(int status)
    {
        return status == 0 || IsWarningStatus(status);
    }

    public static bool TryGetWarningMessage(int status, out string message)
    {
        switch (status)
        {
            case DocumentHasNoText:
                message = DocumentHasNoTextMessage;
                return true;
            case GlyphNotPresent:
                message = GlyphSubstitutionMessage;
                return true;
            default:
                message = null;
                return false;
        }
    }
}
