/*
 * Runs Conversion Center jobs from the dispatcher thread. Enqueue and EnqueueBatch check each
 * item, mark it Queued and store its low-res options and overwrite flag by id. FillSlots then
 * takes items from the head of the pending list and builds a job spec and token for each, moving
 * the item to Converting and handing it to the process pool. A job's completion is sent back to
 * the dispatcher, goes through HandleWorkerCompletion into HandleJobFinished, and is written back
 * to the view model and batch trackers before FillSlots runs again. ViewModel must be set before
 * anything is enqueued; while it is null, enqueue calls return early and FillSlots starts nothing.
 */
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Countly;
using Convert2IDML.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>
    /// Main-thread orchestrator for Conversion Center work.
    ///
    /// It keeps a FIFO queue of selected rows, owns the initial Ready->Converting
    /// transition, enforces the eight-active-job limit, persists per-item terminal
    /// state, and owns pause/resume so buttons do not directly mutate worker
    /// processes or collection internals.
    /// </summary>
    public sealed class ConversionWizardConversionCoordinator
    {
        /// <summary>
        /// The cap on entries in _activeJobs. FillSlots stops starting jobs once it is reached.
        /// </summary>
        private const int MaximumActiveJobs = 8;

        private readonly Dispatcher _dispatcher;
        private readonly ILogService? _logService;
        private readonly ConversionWizardProcessPool _processPool;
        /// <summary>
        /// FIFO order of ids waiting for a slot. FillSlots removes from index 0, and the enqueue
        /// methods append to the end.
        /// </summary>
        private readonly List<Guid> _pendingItemIds = [];
        /// <summary>
        /// These two maps hold the settings captured when an item was enqueued, keyed by item id.
        /// Every path that drops an id from the pending list also removes it from both maps.
        /// </summary>
        private readonly Dictionary<Guid, LoResConversionOptions> _pendingLoResOptions = [];
        private readonly Dictionary<Guid, bool> _pendingOverwriteFlags = [];
        /// <summary>
        /// Items handed to the process pool that have not yet finished. Its count is what FillSlots
        /// compares with MaximumActiveJobs.
        /// </summary>
        private readonly Dictionary<Guid, ActiveJob> _activeJobs = [];
        /// <summary>
        /// Open analytics batches. Each one is removed once it reports that all of its items have
        /// reached a terminal outcome.
        /// </summary>
        private readonly List<ConversionWizardAnalytics.BatchTracker> _batchTrackers = [];

        public ConversionWizardConversionCoordinator(Dispatcher? dispatcher = null, ILogService? logService = null)
        {
            // Without an explicit dispatcher, the coordinator binds to the dispatcher of the
            // thread that constructs it, so it should be built on the UI thread.
            _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
            _logService = logService;
            _processPool = new ConversionWizardProcessPool(completion =>
            {
                // Completions are posted with BeginInvoke, so HandleWorkerCompletion and all the
                // state it touches run on the dispatcher thread and never on the pool's callback
                // thread.
                _dispatcher.BeginInvoke(new Action(() => HandleWorkerCompletion(completion)), DispatcherPriority.Background);
            });
        }

        public ConversionWizardViewModel? ViewModel { get; set; }

        public bool QueuePaused { get; private set; }

        public int QueuedCount => _pendingItemIds.Count;

        public int ConvertingCount => _activeJobs.Count;

        /// <summary>
        /// This is true while anything is waiting or running, including while the queue is paused
        /// with items still pending.
        /// </summary>
        public bool HasActiveWork => _pendingItemIds.Count > 0 || _activeJobs.Count > 0;

        public void Enqueue(IEnumerable<Guid> itemIds)
        {
            // Without a view model or a license, nothing is queued and no status changes; the call
            // simply returns.
            if (ViewModel is null || !ApplicationLicenseHelper.IsLicensed())
            {
                return;
            }

            foreach (Guid itemId in itemIds)
            {
                ConversionWizardFileItem? item = ViewModel.FindItem(itemId);
                // An id is skipped if it is unknown, if its status is not convertible, or if it is
                // already pending or active. That skip prevents duplicate queue entries and a
                // second job for the same item.
                if (item is null ||
                    !ConversionWizardFileItem.IsConvertibleForEnqueue(item.Status) ||
                    _pendingItemIds.Contains(itemId) ||
                    _activeJobs.ContainsKey(itemId))
                {
                    continue;
                }

                ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Queued);
                _pendingItemIds.Add(itemId);
                // Settings are read again for each item here, so every item keeps the options that
                // were current when it was enqueued, even if preferences change before it starts.
                _pendingLoResOptions[itemId] = LoResConversionOptions.FromPreferences(LoResConversionSettings.GetSettings());
                _pendingOverwriteFlags[itemId] = OverwriteConversionOptions.FromPreferences(OverwriteConversionSettings.GetSettings()).Overwrite;
            }

            FillSlots();
            ViewModel.RefreshQueuePresentation();
            ViewModel.RebuildOverviewBreakdown();
        }

        /// <summary>
        /// Enqueue with batch-level analytics tracking. Records a batch_start event
        /// and creates a BatchTracker to correlate per-item completions into a
        /// batch_complete event once all tracked items finish.
        /// </summary>
        public void EnqueueBatch(IEnumerable<Guid> itemIds, int selectedCount, string exportType)
        {
            if (ViewModel is null || !ApplicationLicenseHelper.IsLicensed())
            {
                return;
            }

            var enqueuedIds = new List<Guid>();
            // The batch path reads the preferences once, so every item in one batch shares the
            // same options.
            LoResConversionOptions loResOptions = LoResConversionOptions.FromPreferences(LoResConversionSettings.GetSettings());
            bool overwrite = OverwriteConversionOptions.FromPreferences(OverwriteConversionSettings.GetSettings()).Overwrite;
            foreach (Guid itemId in itemIds)
            {
                ConversionWizardFileItem? item = ViewModel.FindItem(itemId);
                if (item is null ||
                    !ConversionWizardFileItem.IsConvertibleForEnqueue(item.Status) ||
                    _pendingItemIds.Contains(itemId) ||
                    _activeJobs.ContainsKey(itemId))
                {
                    continue;
                }

                ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Queued);
                _pendingItemIds.Add(itemId);
                _pendingLoResOptions[itemId] = loResOptions;
                _pendingOverwriteFlags[itemId] = overwrite;
                enqueuedIds.Add(itemId);
            }

            // A tracker is created only if at least one id was actually queued. It holds only
            // those ids, while selectedCount is passed through separately.
            if (enqueuedIds.Count > 0)
            {
                var tracker = new ConversionWizardAnalytics.BatchTracker(selectedCount, enqueuedIds, exportType);
                ConversionWizardAnalytics.RecordBatchStart(tracker);
                _batchTrackers.Add(tracker);
            }

            FillSlots();
            ViewModel.RefreshQueuePresentation();
            ViewModel.RebuildOverviewBreakdown();
        }

        public void PauseQueue()
        {
            // Pausing only stops FillSlots from starting new jobs. Jobs already in _activeJobs
            // keep running and still complete.
            QueuePaused = true;
            ViewModel?.RefreshQueuePresentation();
        }

        public void ResumeQueue()
        {
            QueuePaused = false;
            // Resuming refills any free slots at once, up to the active-job cap.
            FillSlots();
            ViewModel?.RefreshQueuePresentation();
            ViewModel?.RebuildOverviewBreakdown();
        }

        public void ClearQueuedJobs()
        {
            // Clearing has an effect only while the queue is paused; otherwise the call returns
            // without changing anything.
            if (!QueuePaused)
            {
                return;
            }

            // The ids are copied before the list is cleared, so the loop can still visit every
            // removed id.
            List<Guid> queuedIds = _pendingItemIds.ToList();
            _pendingItemIds.Clear();
            foreach (Guid itemId in queuedIds)
            {
                _pendingLoResOptions.Remove(itemId);
                _pendingOverwriteFlags.Remove(itemId);
                // Only items still marked Queued go back to Ready, so a status that was changed
                // elsewhere is left as it is.
                if (ViewModel?.FindItem(itemId) is { Status: ConversionWizardFileItem.StatusKind.Queued })
                {
                    ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Ready);
                }

                // Each cleared id counts as Canceled for batch tracking, so a batch can still
                // finish without those items running.
                RecordBatchTerminalOutcome(itemId, ConversionWizardAnalytics.BatchTerminalOutcome.Canceled);
            }

            ViewModel?.RefreshQueuePresentation();
            ViewModel?.RebuildOverviewBreakdown();
        }

        public void HandleJobFinished(
            Guid itemId,
            bool succeeded,
            bool canceled = false,
            string? errorMessage = null,
            string? exportType = null,
            string? destinationPath = null,
            string? warningMessage = null)
        {
            string? sourcePath = null;
            string? resolvedExportType = exportType;
            string? resolvedDestinationPath = destinationPath;
            // If the caller passes an export type or destination path, it wins over the job's
            // stored value because of ??=. The stored values fill in only what the caller left
            // null.
            if (_activeJobs.TryGetValue(itemId, out ActiveJob? job))
            {
                sourcePath = job.SourcePath;
                resolvedExportType ??= job.ExportType;
                resolvedDestinationPath ??= job.DestinationPath;
            }

            // The job is removed before FillSlots runs below, so its slot is free for the next
            // pending item.
            _activeJobs.Remove(itemId);
            // Success takes priority over cancellation: if both flags are true, the item is
            // recorded as Converted.
            ConversionWizardAnalytics.BatchTerminalOutcome terminalOutcome = succeeded
                ? ConversionWizardAnalytics.BatchTerminalOutcome.Converted
                : canceled
                    ? ConversionWizardAnalytics.BatchTerminalOutcome.Canceled
                    : ConversionWizardAnalytics.BatchTerminalOutcome.Errored;

            // Without a view model, no status is updated and nothing is logged, but the batch
            // outcome and slot refill below still run.
            if (ViewModel is not null)
            {
                if (succeeded)
                {
                    ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Converted, true, warningText: warningMessage);
                }
                else if (canceled)
                {
                    ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Canceled);
                }
                else
                {
                    // For ids that had no active-job record, the source path for the log is taken
                    // from the view model item instead.
                    if (sourcePath is null)
                    {
                        ConversionWizardFileItem? item = ViewModel.FindItem(itemId);
                        sourcePath = item?.SourcePath;
                    }

                    string resolved = ConversionFailureLogFormatter.ResolveErrorText(errorMessage, statusCode: null);
                    ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Errored, errorText: resolved);
                    LogConversionCenterFailure(
                        sourcePath,
                        resolved,
                        itemId,
                        resolvedExportType,
                        resolvedDestinationPath);
                }
            }

            RecordBatchTerminalOutcome(itemId, terminalOutcome);

            // Every finished job frees a slot, so the next pending items are started here.
            FillSlots();
            ViewModel?.RefreshQueuePresentation();
            ViewModel?.RebuildOverviewBreakdown();
        }

        private void FillSlots()
        {
            if (ViewModel is null)
            {
                return;
            }

            // Each pass starts at most one job or discards one pending id. The loop stops when the
            // queue is paused, the cap is reached or the list is empty.
            while (!QueuePaused && _activeJobs.Count < MaximumActiveJobs && _pendingItemIds.Count > 0)
            {
                Guid itemId = _pendingItemIds[0];
                _pendingItemIds.RemoveAt(0);
                ConversionWizardFileItem? item = ViewModel.FindItem(itemId);
                // An item that is gone, or no longer Queued, is dropped along with its stored
                // settings without becoming a job.
                if (item is null || item.Status != ConversionWizardFileItem.StatusKind.Queued)
                {
                    _pendingLoResOptions.Remove(itemId);
                    _pendingOverwriteFlags.Remove(itemId);
                    continue;
                }

                // A missing setting or an unresolved destination marks the item Errored, and the
                // loop goes on to the next pending id, which keeps the slot in use.
                if (!_pendingLoResOptions.TryGetValue(itemId, out LoResConversionOptions loResOptions))
                {
                    MarkPreWorkerErrored(itemId, item, "Missing conversion options");
                    continue;
                }

                if (!_pendingOverwriteFlags.TryGetValue(itemId, out bool overwrite))
                {
                    MarkPreWorkerErrored(itemId, item, "Missing overwrite flag");
                    continue;
                }

                string? destinationPath = ViewModel.ResolveDestinationPath(item, overwrite);
                if (destinationPath is null)
                {
                    MarkPreWorkerErrored(itemId, item, "Destination could not be resolved");
                    continue;
                }

                string? hostIdentifier = ConversionWizardHostIdentifier.CurrentHostIdentifier();
                // The license id is null when the property is absent or is not a string.
                string? licenseId = Application.Current.Properties["licenseID"] as string;
                var spec = ConversionJobSpec.Make(
                    item.SourcePath,
                    destinationPath,
                    "idml",
                    licenseId,
                    hostIdentifier,
                    loResOptions.Mode,
                    loResOptions.LinkLoRes == 1);
                // No token is issued when spec creation fails. Both failures end in the same
                // pre-worker error, which carries the resolved destination.
                ConversionJobToken? token = spec is null ? null : ConversionJobTokenIssuer.Issue(spec);
                if (spec is null || token is null)
                {
                    MarkPreWorkerErrored(itemId, item, "Job/token creation failed", destinationPath);
                    continue;
                }

                // Stored settings are released, and the job is registered in _activeJobs before
                // StartJob. That order means any completion handled later can find the job's
                // record.
                _pendingLoResOptions.Remove(itemId);
                _pendingOverwriteFlags.Remove(itemId);
                ViewModel.UpdateItemStatus(itemId, ConversionWizardFileItem.StatusKind.Converting);
                _activeJobs[itemId] = new ActiveJob
                {
                    ItemId = itemId,
                    ExportType = spec.Format,
                    SourcePath = item.SourcePath,
                    DestinationPath = destinationPath,
                };
                _processPool.StartJob(itemId, spec, token);
            }
        }

        /// <summary>
        /// Called only from FillSlots, after it has checked the view model, which is why the
        /// null-forgiving access is safe to rely on there. Besides setting Errored, it records a
        /// failed batch outcome, sends the failure to analytics and logs it, then clears the item's
        /// stored settings.
        /// </summary>
        private void MarkPreWorkerErrored(Guid itemId, ConversionWizardFileItem? item, string reason, string? destinationPath = null)
        {
            string errorText = ConversionFailureLogFormatter.ResolveErrorText(reason, statusCode: null);
            ViewModel!.UpdateItemStatus(
                itemId,
                ConversionWizardFileItem.StatusKind.Errored,
                errorText: errorText);
            RecordBatchTerminalOutcome(itemId, ConversionWizardAnalytics.BatchTerminalOutcome.Errored);
            RecordPreWorkerFailure(item?.SourcePath);
            LogConversionCenterFailure(
                item?.SourcePath,
                errorText,
                itemId,
                exportType: "idml",
                destinationPath: destinationPath);
            _pendingLoResOptions.Remove(itemId);
            _pendingOverwriteFlags.Remove(itemId);
        }

        private void LogConversionCenterFailure(
            string? sourcePath,
            string? errorText,
            Guid itemId,
            string? exportType,
            string? destinationPath)
        {
            // The log message carries the item id as its correlation id, so entries can be matched
            // to rows.
            string message = ConversionFailureLogFormatter.BuildMessage(
                sourcePath,
                errorText,
                correlationId: itemId.ToString(),
                exportFormat: exportType,
                destinationPath: destinationPath);
            string resolved = ConversionFailureLogFormatter.TruncateForLog(
                ConversionFailureLogFormatter.ResolveErrorText(errorText, statusCode: null));
            ConversionFailureLogFormatter.TryAddErrorEntry(_logService, 0, message, resolved);
        }

        private void HandleWorkerCompletion(ConversionWizardWorkerCompletion completion)
        {
            // Analytics runs first, while the job is still in _activeJobs. HandleJobFinished
            // removes it, and RecordAnalytics reads the source path from that record.
            RecordAnalytics(completion);
            string? exportType = null;
            string? destinationPath = null;
            if (_activeJobs.TryGetValue(completion.ItemId, out ActiveJob? job))
            {
                exportType = job.ExportType;
                destinationPath = job.DestinationPath;
            }

            HandleJobFinished(
                completion.ItemId,
                completion.Succeeded,
                completion.Canceled,
                completion.ErrorMessage,
                exportType,
                destinationPath,
                completion.Warning);
        }

        /// <summary>
        /// Per-job details kept while a job runs, used for analytics and failure logging after it
        /// ends.
        /// </summary>
        private sealed class ActiveJob
        {
            public required Guid ItemId { get; init; }
            public required string? ExportType { get; init; }
            public required string? SourcePath { get; init; }
            public required string? DestinationPath { get; init; }
        }

        private void RecordAnalytics(ConversionWizardWorkerCompletion completion)
        {
            // Canceled jobs send no analytics event. No event is sent either when the main window
            // is not a MainWindow.
            if (completion.Canceled)
            {
                return;
            }

            if (Application.Current.MainWindow is not MainWindow mainWindow)
            {
                return;
            }

            var settings = (IC2IdmlBase?)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            var analytics = new CountlyAnalytics(mainWindow);
            // Without an active-job record, the event is sent with an empty source path.
            string? source = _activeJobs.TryGetValue(completion.ItemId, out ActiveJob? job) ? job.SourcePath : string.Empty;
            if (completion.Succeeded)
            {
                analytics.SubmitSuccessfulInDesignConversion(settings, source, "conversion_wizard");
            }
            else
            {
                analytics.SubmitFailedInDesignConversion(settings, source, "conversion_wizard");
            }
        }

        private void RecordPreWorkerFailure(string? sourcePath)
        {
            // Nothing is sent when there is no source path or no MainWindow.
            if (string.IsNullOrEmpty(sourcePath) || Application.Current.MainWindow is not MainWindow mainWindow)
            {
                return;
            }

            var settings = (IC2IdmlBase?)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            var analytics = new CountlyAnalytics(mainWindow);
            analytics.SubmitFailedInDesignConversion(settings, sourcePath, "conversion_wizard");
        }

        private void RecordBatchTerminalOutcome(Guid itemId, ConversionWizardAnalytics.BatchTerminalOutcome outcome)
        {
            // Trackers are checked in creation order until one reports that this outcome completed
            // it. That tracker gets its batch_complete event and is removed, and the loop stops
            // before the index shift could matter.
            for (int i = 0; i < _batchTrackers.Count; i++)
            {
                var tracker = _batchTrackers[i];
                if (tracker.RecordTerminalOutcome(itemId, outcome))
                {
                    ConversionWizardAnalytics.RecordBatchComplete(tracker);
                    _batchTrackers.RemoveAt(i);
                    break;
                }
            }
        }
    }
}
