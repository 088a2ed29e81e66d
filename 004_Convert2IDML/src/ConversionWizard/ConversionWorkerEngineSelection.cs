/*
 * Turns a source document type hint into an engine id. The hint is trimmed and lowercased, and
 * only a known type is returned, so " PDF " yields "pdf".
 */
namespace Convert2IDML.ConversionWizard;

using Convert2IDML.Utilities;

public static class ConversionWorkerEngineSelection
{
    public static bool TryGetHintedEngine(string sourceDocumentType, out string engine)
    {
        engine = null;

        // A null or blank hint gives false with a null engine, so the caller has no hinted engine
        // to use.
        if (string.IsNullOrWhiteSpace(sourceDocumentType))
        {
            return false;
        }

        var normalized = sourceDocumentType.Trim().ToLowerInvariant();
        if (!ConversionSourceDocumentType.IsKnown(normalized))
        {
            return false;
        }

        engine = normalized;
        return true;
    }
}
