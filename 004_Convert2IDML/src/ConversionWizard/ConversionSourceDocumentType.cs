/*
 * Lists the source document type ids that are recognized, and checks a value against them ignoring
 * case, so "PDF" and "pdf" both match.
 */
namespace Convert2IDML.ConversionWizard;

public static class ConversionSourceDocumentType
{
    public const string Indd = "indd";
    public const string Pdf = "pdf";
    public const string Qxp = "qxp";
    public const string Publisher = "publisher";
    public const string Affinity = "affinity";
    public const string Mzjson = "mzjson";

    public static bool IsKnown(string value)
    {
        // Null or empty never counts as known, and whitespace is not trimmed here, so " pdf" fails
        // unless the caller trims it first.
        if (string.IsNullOrEmpty(value)) return false;
        return string.Equals(value, Indd, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Pdf, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Qxp, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Publisher, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Affinity, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Mzjson, System.StringComparison.OrdinalIgnoreCase);
    }
}
