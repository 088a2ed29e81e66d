/*
 * Lowercase string labels for a validation worker's outcome, kept as constants rather than as an
 * enum.
 */
namespace Convert2IDML.ConversionWizard;

public static class ValidationWorkerClassification
{
    public const string Ok = "ok";
    public const string Invalid = "invalid";
    public const string Timeout = "timeout";
    public const string Crashed = "crashed";
    public const string Unavailable = "unavailable";
}
