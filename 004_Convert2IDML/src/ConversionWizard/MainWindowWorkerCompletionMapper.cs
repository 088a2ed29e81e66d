/*
 * Converts a worker completion into the Main Window's FileConversionResults with a numeric status
 * code. A null completion or a plain failure gives -1000 with an error detail. A cancel gives -2.
 * Success gives 0, or -1001 or -1002 when the warning exactly matches one of two known messages.
 * Succeeded is tested before Canceled, so a completion with both flags set counts as a success.
 */
using System;
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.FileConversionSE;

namespace Convert2IDML.ConversionWizard;

/// <summary>Maps Wizard worker completions to legacy <see cref="FileConversionResults"/>.</summary>
public static class MainWindowWorkerCompletionMapper
{
    private const int StatusHostCrashed = -1000;
    private const int StatusSubstitutedGlyph = -1001;
    private const int StatusNoText = -1002;
    private const int StatusCanceled = -2;

    public static FileConversionResults ToResults(string fileName, Guid fileTrackingId,
        ConversionWizardWorkerCompletion completion)
    {
        // TimeConversionFinished is stamped when the mapping runs.
        var results = new FileConversionResults
        {
            FileName = fileName,
            FileTrackingId = fileTrackingId,
            TimeConversionFinished = DateTime.Now,
        };

        if (completion == null)
        {
            results.StatusCode = StatusHostCrashed;
            results.ErrorDetail = "Conversion worker returned no completion";
            return results;
        }

        if (completion.Succeeded)
        {
            results.StatusCode = StatusCodeForSuccessWarning(completion.Warning);
            return results;
        }

        if (completion.Canceled)
        {
            results.StatusCode = StatusCanceled;
            return results;
        }

        results.StatusCode = StatusHostCrashed;
        results.ErrorDetail = completion.ErrorMessage;
        return results;
    }

    /// <summary>
    /// Exact ordinal matches only; an empty warning or any other warning text leaves a success at
    /// 0.
    /// </summary>
    private static int StatusCodeForSuccessWarning(string warning)
    {
        if (string.IsNullOrEmpty(warning))
            return 0;
        if (string.Equals(warning, "Conversion Completed but Glyph Characters Substituted with Tilde (~)",
                StringComparison.Ordinal))
            return StatusSubstitutedGlyph;
        if (string.Equals(warning, "This PDF document contains no text", StringComparison.Ordinal))
            return StatusNoText;
        return 0;
    }
}
