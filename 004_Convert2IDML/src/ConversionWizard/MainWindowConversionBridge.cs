/*
 * Provides two pieces for Main Window conversions. ResolveOmniCaldenixType picks a type token for
 * a path by asking a caller-supplied validity callback about each candidate document type.
 * MainWindowConversionWorkerClient runs one conversion synchronously. It builds a job spec and a
 * signed token from a FileTracking row, starts the job on a ConversionWizardProcessPool and blocks
 * until the pool's completion callback resolves a TaskCompletionSource stored under the tracking
 * id. MainWindowWorkerCompletionMapper then turns that completion into the FileConversionResults
 * the Main Window expects.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.FileConversionSE;
using Serilog;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Resolves the host type token for a Main Window conversion.
/// </summary>
public static class MainWindowConversionTypeResolver
{
    /// <summary>
    /// Resolves the OmniCaldenix <c>--type</c> token for a dropped or scanned path, or
    /// <c>null</c> when no supported program claims the file.
    /// </summary>
    public static string ResolveOmniCaldenixType(string path, Func<string, WizardDocumentType, bool> isValid)
    {
        if (string.IsNullOrEmpty(path) || isValid == null) return null;

        // .mzjson paths are decided here alone; a failed Photoshop check returns null instead of
        // trying the other types.
        if (path.EndsWith(".mzjson", StringComparison.OrdinalIgnoreCase))
        {
            // .mzjson files are claimed only when they pass the Photoshop validation.
            if (!isValid(path, WizardDocumentType.Photoshop)) return null;
            return "mzjson";
        }

        // Each later successful check overwrites the earlier one, so the last matching type wins:
        // a path valid as both Indd and Pdf yields "pdf". QxpTemplate, Illustrator and plain
        // Photoshop are never tried here.
        string type = null;
        if (isValid(path, WizardDocumentType.Indd)) type = "indd";
        if (isValid(path, WizardDocumentType.Pdf)) type = "pdf";
        if (isValid(path, WizardDocumentType.Qxp)) type = "qxp";
        if (isValid(path, WizardDocumentType.Publisher)) type = "publisher";
        if (isValid(path, WizardDocumentType.Affinity)) type = "affinity";
        return type;
    }
}

/// <summary>Runs one Main Window convert via the worker process pool.</summary>
public sealed class MainWindowConversionWorkerClient
{
    private readonly ConversionWizardProcessPool _pool;
    /// <summary>
    /// Pending conversions keyed by FileTrackingId; Convert adds an entry and OnCompletion removes
    /// it when the pool reports that id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ConversionWizardWorkerCompletion>> _waiters =
        new ConcurrentDictionary<Guid, TaskCompletionSource<ConversionWizardWorkerCompletion>>();

    public MainWindowConversionWorkerClient()
    {
        _pool = new ConversionWizardProcessPool(OnCompletion);
    }

    /// <summary>Blocking convert for one Main Window <see cref="FileTracking"/> row.</summary>
    public FileConversionResults Convert(FileTracking tracking, string sourceDocumentType)
    {
        // StatusCode starts at -1000, the same value the mapper uses for a crashed host, so every
        // early return below reports that code together with its ErrorDetail.
        var results = new FileConversionResults
        {
            FileName = tracking?.TargetFileNameWithPath,
            FileTrackingId = tracking?.FileTrackingId ?? Guid.Empty,
            TimeConversionFinished = DateTime.Now,
            StatusCode = -1000,
        };

        if (tracking == null)
        {
            results.ErrorDetail = "Missing file tracking";
            return results;
        }

        // Checked before any job is built, so a missing worker executable fails fast without
        // touching the pool.
        if (ConversionWizardProcessPool.WorkerExecutablePath() == null)
        {
            results.ErrorDetail = "Conversion worker not found in app bundle";
            return results;
        }

        var destination = ConversionDestinationURL.IdmlLeafPathInDirectory(tracking.OutputPathName,
            tracking.TargetFileNameWithPath);
        if (string.IsNullOrEmpty(destination))
        {
            results.ErrorDetail = "Unable to resolve destination path";
            return results;
        }

        // DelayMode adds a fixed sleep before every conversion.
        if (Utilities.ApplicationConfigurationPreferences.DelayMode)
            Thread.Sleep(Utilities.FenleLioSeConstants.SECONDS_DELAY_WHEN_CONVERTING_FILES_FOR_TESTING_IN_MILLISECONDS);

        var job = ConversionJobSpec.Make(
            sourcePath: tracking.TargetFileNameWithPath,
            destinationPath: destination,
            format: "idml",
            licenseId: tracking.ApplicationLicenseId,
            hostBundleIdentifier: ConversionWizardHostIdentifier.CurrentHostIdentifier(),
            lowResolutionPreferences: tracking.LowResolutionSettingState,
            linkToLowResolutionImages: tracking.LinkLowResolutionImages == 1,
            sourceDocumentType: sourceDocumentType);
        // A token is requested only when the job spec was built; either one being null ends with
        // the same encoding error.
        var token = job != null ? ConversionJobTokenIssuer.Issue(job) : null;
        if (job == null || token == null)
        {
            results.ErrorDetail = "Unable to encode conversion job";
            return results;
        }

        // Completing this source from the pool's callback thread will not run continuations inline
        // on that thread.
        var tcs = new TaskCompletionSource<ConversionWizardWorkerCompletion>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before StartJob, so a completion that arrives immediately still
        // finds its entry.
        _waiters[tracking.FileTrackingId] = tcs;
        _pool.StartJob(tracking.FileTrackingId, job, token);

        // Blocks the calling thread until OnCompletion sets the result for this tracking id.
        var completion = tcs.Task.GetAwaiter().GetResult();
        return MainWindowWorkerCompletionMapper.ToResults(
            tracking.TargetFileNameWithPath,
            tracking.FileTrackingId,
            completion);
    }

    public void CancelInFlight(Guid itemId) => _pool.CancelInFlight(itemId);
    public void CancelAllInFlight() => _pool.CancelAllInFlight();

    private void OnCompletion(ConversionWizardWorkerCompletion completion)
    {
        if (completion == null) return;
        // TryRemove resolves each waiter once; completions for ids with no waiter are dropped.
        if (_waiters.TryRemove(completion.ItemId, out var tcs))
            tcs.TrySetResult(completion);
    }
}
