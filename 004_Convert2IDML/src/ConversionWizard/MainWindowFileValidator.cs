/*
 * Validates dropped files for the Main Window through one lazily created ValidationWorkerSession.
 * Validate is serialized by a one-slot semaphore and rechecks _disposed at each stage, because
 * Dispose may run concurrently. Versions from valid responses are cached per path, with case
 * ignored, and GetFileVersion reads that cache first. Drag-over probes are debounced, and each
 * call bumps a generation counter and swaps in a new CancellationTokenSource. A probe paints only
 * if its generation is still current. CancelDragOverValidation and Dispose both drop the session;
 * the next Validate recreates it, unless the validator has been disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Main Window (standalone) file-drop gate backed by a <see cref="ValidationWorkerSession"/>,
/// with serialized requests.
/// </summary>
public sealed class MainWindowFileValidator : IDisposable
{
    /// <summary>
    /// Guards _session and the _disposed flag so creating, dropping and disposing the session never
    /// overlap.
    /// </summary>
    private readonly object _sessionGate = new object();
    /// <summary>
    /// Lets only one Validate call at a time use the session.
    /// </summary>
    private readonly SemaphoreSlim _validateLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Filled only by valid responses that carry a version; invalid results are not cached, so
    /// asking again re-runs validation.
    /// </summary>
    private readonly ConcurrentDictionary<string, double?> _versionByPath = new ConcurrentDictionary<string, double?>(
        StringComparer.OrdinalIgnoreCase);

    private ValidationWorkerSession _session;
    private bool _disposed;

    /// <summary>
    /// Incremented by every schedule and cancel call; a probe whose captured value no longer
    /// matches gives up.
    /// </summary>
    private int _dragOverGeneration;
    private CancellationTokenSource _dragOverCts;
    /// <summary>
    /// A newer drag-over call within 150 ms cancels the pending probe before it validates anything.
    /// </summary>
    private const int DragOverDebounceMs = 150;

    /// <summary>Advancing counter for discarding stale drag-over probe results.</summary>
    public int DragOverGeneration => Volatile.Read(ref _dragOverGeneration);

    /// <summary>Maps Main Window build names to a single wire document type (single-format hosts).</summary>
    public static WizardDocumentType? DocumentTypeForBuild(string buildName) => buildName switch
    {
        "FENLELIOSE" => WizardDocumentType.Indd,
        "QXPMARKZSE" => WizardDocumentType.Qxp,
        "PDFMARKZSE" => WizardDocumentType.Pdf,
        "OMNIMARKZSE" => WizardDocumentType.Photoshop,
        _ => null,
    };

    /// <summary>
    /// These three classifications are logged as warnings with detail text; every other
    /// classification is logged at debug level.
    /// </summary>
    public static bool IsInterruptedClassification(string classification) =>
        classification == "timeout" ||
        classification == "crashed" ||
        classification == "unavailable";

    public bool IsValidForBuild(string path, string buildName)
    {
        // An unrecognized build name is logged as "unavailable" and returns false without
        // contacting the worker.
        var kind = DocumentTypeForBuild(buildName);
        if (kind == null)
        {
            LogMainWindow("unavailable", path, "unknown-build", $"unknown build {buildName}");
            return false;
        }

        return Validate(path, kind.Value).Valid;
    }

    public ValidationWorkerResponse Validate(string path, WizardDocumentType documentType)
    {
        // Fast path that avoids waiting on the semaphore once the validator is disposed.
        if (_disposed)
        {
            LogMainWindow("unavailable", path, documentType.ToString(), "session disposed");
            return new ValidationWorkerResponse {Valid = false, Classification = "unavailable"};
        }

        try
        {
            // Dispose can dispose the semaphore, so Wait may throw ObjectDisposedException; that
            // is reported as an "unavailable" response.
            _validateLock.Wait();
        }
        catch (ObjectDisposedException)
        {
            LogMainWindow("unavailable", path, documentType.ToString(), "session disposed");
            return new ValidationWorkerResponse {Valid = false, Classification = "unavailable"};
        }

        try
        {
            // Rechecked after acquiring the lock, because Dispose may have run while this call was
            // waiting.
            if (_disposed)
            {
                LogMainWindow("unavailable", path, documentType.ToString(), "session disposed");
                return new ValidationWorkerResponse {Valid = false, Classification = "unavailable"};
            }

            ValidationWorkerSession session;
            lock (_sessionGate)
            {
                // Dispose can close the host between _disposed check and session create on another thread.
                if (_disposed)
                {
                    LogMainWindow("unavailable", path, documentType.ToString(), "session disposed");
                    return new ValidationWorkerResponse {Valid = false, Classification = "unavailable"};
                }

                session = EnsureSessionUnlocked();
            }

            // The worker call runs outside _sessionGate, so cancel and dispose can take the gate
            // without waiting for validation to finish.
            var response = session.Validate(path, documentType);
            if (response.Valid && response.Version != null)
                _versionByPath[path] = response.Version;

            LogMainWindow(response.Classification, path, documentType.ToString(), null);
            return response;
        }
        finally
        {
            // The semaphore may already be disposed by the time the lock is released, so that
            // exception is swallowed.
            try { _validateLock.Release(); }
            catch (ObjectDisposedException) { /* host torn down */ }
        }
    }

    public string GetFileVersion(string path, string buildName)
    {
        // The cache is read before buildName is looked at, so a cached version is returned even
        // for an unknown build.
        if (!string.IsNullOrEmpty(path) && _versionByPath.TryGetValue(path, out var cached) && cached.HasValue)
            return cached.Value.ToString();

        var kind = DocumentTypeForBuild(buildName);
        // "0" stands for no version: an unknown build, an empty path, or a response that is
        // invalid or has no version.
        if (kind == null || string.IsNullOrEmpty(path)) return "0";

        var response = Validate(path, kind.Value);
        // double.ToString uses the current culture, so 17.0 prints as "17" and 7.5 may print with
        // a comma in some locales.
        if (response.Valid && response.Version.HasValue)
            return response.Version.Value.ToString();
        return "0";
    }

    /// <summary>
    /// Schedules a debounced validate-worker probe for drag-over affordance.
    /// Any earlier in-flight probe is cancelled; only the latest generation may paint.
    /// </summary>
    public void ScheduleDragOverValidation(string[] paths, string buildName, Action<bool, int> applyAffordance)
    {
        if (paths == null || paths.Length == 0 || applyAffordance == null) return;

        // Captured so the background task can tell whether a newer schedule or a cancel has
        // replaced it.
        var generation = Interlocked.Increment(ref _dragOverGeneration);

        // The new source is swapped in atomically; the previous probe is cancelled and its source
        // disposed, and exceptions from an already disposed source are ignored.
        var previous = Interlocked.Exchange(ref _dragOverCts, new CancellationTokenSource());
        try { previous?.Cancel(); }
        catch { /* stale */ }
        try { previous?.Dispose(); }
        catch { /* stale */ }

        var token = _dragOverCts.Token;
        // Copied so that later changes to the caller's array do not affect the probe.
        var pathSnapshot = (string[])paths.Clone();

        _ = Task.Run(async () =>
        {
            try
            {
                // A cancelled delay throws OperationCanceledException, which the catch below
                // absorbs without painting.
                await Task.Delay(DragOverDebounceMs, token).ConfigureAwait(false);
                if (token.IsCancellationRequested || generation != Volatile.Read(ref _dragOverGeneration))
                    return;

                var willConvert = false;
                foreach (var path in pathSnapshot)
                {
                    // Checked before each path, so a superseded probe stops without running the
                    // remaining validations.
                    if (token.IsCancellationRequested || generation != Volatile.Read(ref _dragOverGeneration))
                        return;
                    // Stops at the first valid path: a single convertible file is enough to show
                    // the affordance.
                    if (IsValidForBuild(path, buildName))
                    {
                        willConvert = true;
                        break;
                    }
                }

                if (token.IsCancellationRequested || generation != Volatile.Read(ref _dragOverGeneration))
                    return;
                // Invoked on a thread-pool thread, not the UI thread; the generation is passed so
                // the callback can compare it with DragOverGeneration.
                applyAffordance(willConvert, generation);
            }
            catch (OperationCanceledException) { /* debounce or validate aborted */ }
            catch (Exception ex)
            {
                Log.Warning(ex, "MainWindowFileValidator: drag-over validation failed");
            }
        }, token);
    }

    /// <summary>Clears drag-over state and drops the current validation session.</summary>
    public void CancelDragOverValidation()
    {
        // Bumping the generation invalidates a running probe even if it is already past its token
        // checks.
        Interlocked.Increment(ref _dragOverGeneration);
        var previous = Interlocked.Exchange(ref _dragOverCts, null);
        try { previous?.Cancel(); }
        catch { /* stale */ }
        try { previous?.Dispose(); }
        catch { /* stale */ }

        // Drop the session so output from a cancelled probe cannot be attributed to the next request.
        lock (_sessionGate)
        {
            if (_session != null)
            {
                try { _session.Dispose(); }
                catch { /* best-effort: recreated on next Validate */ }
                _session = null;
            }
        }
    }

    public void Dispose()
    {
        // Runs before the _disposed check, so a repeated Dispose still cancels drag-over state.
        CancelDragOverValidation();

        lock (_sessionGate)
        {
            // Makes Dispose idempotent; only the first call disposes the session and clears the
            // cache.
            if (_disposed) return;
            _disposed = true;
            _session?.Dispose();
            _session = null;
            _versionByPath.Clear();
        }

        // Disposed outside the gate, so callers still blocked in Wait or Release get
        // ObjectDisposedException, which Validate handles.
        try { _validateLock.Dispose(); }
        catch { /* concurrent waiters may hold past dispose */ }
    }

    /// <summary>
    /// The caller must hold _sessionGate; the session is created on first use and reused until it
    /// is dropped.
    /// </summary>
    private ValidationWorkerSession EnsureSessionUnlocked()
    {
        if (_session == null)
        {
            _session = new ValidationWorkerSession();
            Log.Information("MainWindowFileValidator: created Main Window ValidationWorkerSession");
        }

        return _session;
    }

    private static void LogMainWindow(string classification, string path, string kind, string detail)
    {
        if (IsInterruptedClassification(classification))
        {
            Log.Warning("MainWindowFileValidator: {Classification} type={Kind} path={Path} detail={Detail}",
                classification, kind, path, detail ?? string.Empty);
            return;
        }

        Log.Debug("MainWindowFileValidator: {Classification} type={Kind} path={Path}",
            classification, kind, path);
    }
}
