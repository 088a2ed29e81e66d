using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Convert2IDML.ConversionWizard;
using Convert2IDML.TormelixUtilities;

namespace ConversionWorker;

/// <summary>
/// The validation session: one <see cref="ValidationWorkerRequest"/> per stdin line, one
/// <see cref="ValidationWorkerResponse"/> per stdout line, until stdin closes. The readers'
/// IsValid* checks decide "ok" or "invalid"; a reader that crashes takes the process with it, and
/// the host reports that.
/// </summary>
internal static class WorkerValidation
{
    public static void Serve(TextReader input, TextWriter output)
    {
        var utilities = new TormelixIndesignUtilities();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            ValidationWorkerRequest request = null;
            try
            {
                request = JsonSerializer.Deserialize<ValidationWorkerRequest>(line, ValidationWorkerRequest.WireOptions);
            }
            catch (JsonException)
            {
                // Answered as invalid below, so every request line still gets one answer.
            }

            var response = request?.Path == null
                ? Answer(request?.Path, false, null)
                : Validate(utilities, request.Path, request.DocumentType);
            output.WriteLine(JsonSerializer.Serialize(response, ValidationWorkerRequest.WireOptions));
        }
    }

    /// <summary>
    /// Each document type goes to the reader that claims it. Photoshop and Illustrator are the
    /// OmniCaldenix build's wire types: any reader may claim those files (.mzjson only the mzjson one).
    /// </summary>
    internal static ValidationWorkerResponse Validate(TormelixIndesignUtilities utilities, string path, WizardDocumentType documentType)
    {
        switch (documentType)
        {
            case WizardDocumentType.Indd:
            case WizardDocumentType.Idml:
                return utilities.IsInDesignFileValid(path)
                    ? Answer(path, true, NativeVersion(TormelixIndesignUtilities.IsValidInDesignFile, path))
                    : Answer(path, false, null);
            case WizardDocumentType.Pdf:
                return utilities.IsPdfFileValid(path)
                    ? Answer(path, true, NativeVersion(p => TormelixIndesignUtilities.IsValidPdfFile(p), path))
                    : Answer(path, false, null);
            case WizardDocumentType.Qxp:
            case WizardDocumentType.QxpTemplate:
                return utilities.IsQuarkXPressFileValid(path)
                    ? Answer(path, true, utilities.FileVersion(path))
                    : Answer(path, false, null);
            case WizardDocumentType.Publisher:
                return Answer(path, utilities.IsValidPublisherFile(path), null);
            case WizardDocumentType.Affinity:
                return Answer(path, utilities.IsValidAffinityFile(path), null);
            case WizardDocumentType.Photoshop:
            case WizardDocumentType.Illustrator:
                return Answer(path, utilities.IsValidOmniCaldenixFile(path), null);
            default:
                return Answer(path, false, null);
        }
    }

    private static ValidationWorkerResponse Answer(string path, bool valid, double? version) => new()
    {
        Path = path,
        Valid = valid,
        Classification = valid ? ValidationWorkerClassification.Ok : ValidationWorkerClassification.Invalid,
        Version = version
    };

    /// <summary>The version number a reader's IsValid* call returns for a file it accepted.</summary>
    private static double? NativeVersion(Func<IntPtr, double> isValid, string path)
    {
        var pathPtr = IntPtr.Zero;
        try
        {
            pathPtr = Marshal.StringToHGlobalUni(path);
            return isValid(pathPtr);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (pathPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pathPtr);
            }
        }
    }
}
