/*
 * Maps the native converter's cancel status code -2 to a check, and builds a worker result marked
 * as failed and canceled that carries the optional document type.
 */
namespace Convert2IDML.ConversionWizard;

public static class ConversionNativeCancelStatus
{
    public const int CancelProcess = -2;

    public static bool IsCancelStatus(int status) => status == CancelProcess;

    public static ConversionWorkerResult CreateCanceledResult(string documentType = null)
    {
        return new ConversionWorkerResult
        {
            Success = false,
            Canceled = true,
            DocumentType = documentType
        };
    }
}
