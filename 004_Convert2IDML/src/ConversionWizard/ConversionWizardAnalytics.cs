/*
 * Builds the wizard's analytics events for CountlyAnalytics by turning search settings and batch
 * progress into string-keyed parameter dictionaries. A search is tracked as a timed event.
 * RecordSearchStart opens that event under a session id, and RecordSearchComplete ends it or
 * RecordSearchCanceled cancels it, so the same session id must reach both calls. Batch counts come
 * from a BatchTracker: it is created with the enqueued item ids, then fed one terminal outcome per
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Convert2IDML.Countly;

namespace Convert2IDML.ConversionWizard;

    public static class ConversionWizardAnalytics
    {
        /// <summary>
        /// Snapshot of the search settings. ConfigurationParameters is rebuilt on each read, so a
        /// caller that adds keys copies it first, as the search complete and search canceled events
        /// do.
        /// </summary>
        public sealed class SearchConfiguration
        {
            public HashSet<WizardDocumentType> DocumentTypes { get; init; }
            public string ExportType { get; init; }
            public ConversionWizardSearchScope SearchScope { get; init; }
            public int? FolderCount { get; init; }
            public bool IgnoreWizardOutputs { get; init; }

            /// <summary>
            /// Null document types give an empty document_types value and a count of 0, and a null
            /// ExportType is reported as "idml". Any scope other than EntireSystem is reported as
            /// selected_folders.
            /// </summary>
            public Dictionary<string, string> ConfigurationParameters
            {
                get
                {
                    var parameters = new Dictionary<string, string>
                    {
                        ["document_types"] = FormattedDocumentTypes(DocumentTypes),
                        ["document_type_count"] = (DocumentTypes?.Count ?? 0).ToString(),
                        ["export_type"] = ExportType ?? "idml",
                        ["search_scope"] = SearchScope == ConversionWizardSearchScope.EntireSystem
                            ? "entire_system"
                            : "selected_folders",
                        ["ignore_wizard_outputs"] = IgnoreWizardOutputs ? "true" : "false"
                    };

                    // folder_count is added only for the SelectedFolders scope with a known count,
                    // so an entire-system search never carries it even when FolderCount is set.
                    if (SearchScope == ConversionWizardSearchScope.SelectedFolders && FolderCount.HasValue)
                    {
                        parameters["folder_count"] = FolderCount.Value.ToString();
                    }
                    return parameters;
                }
            }

            /// <summary>
            /// Extensions are sorted ordinally, so the same set of types gives the same string
            /// whatever the HashSet order; types with extensions qxp and indd give "indd,qxp".
            /// </summary>
            public static string FormattedDocumentTypes(IEnumerable<WizardDocumentType> documentTypes)
            {
                return string.Join(",", (documentTypes ?? Enumerable.Empty<WizardDocumentType>())
                    .Select(t => t.Extension())
                    .OrderBy(e => e, StringComparer.Ordinal));
            }
        }

        public enum BatchTerminalOutcome
        {
            Converted,
            Errored,
            Canceled
        }

        /// <summary>
        /// Counts terminal outcomes for one batch. Each enqueued item id starts as pending and
        /// leaves the pending set when its first outcome is recorded, and the batch is complete
        /// once no ids are pending.
        /// </summary>
        public sealed class BatchTracker
        {
            private readonly HashSet<Guid> _pendingItemIds;

            public int BatchSize { get; }
            public int SelectedCount { get; }
            public string ExportType { get; }
            public int ConvertedCount { get; private set; }
            public int ErroredCount { get; private set; }
            public int CanceledCount { get; private set; }

            /// <summary>
            /// Counts items that were selected but not enqueued; for example, 10 selected and 8
            /// enqueued ids give 2.
            /// </summary>
            public int SkippedCount => SelectedCount - BatchSize;

            public bool IsComplete => _pendingItemIds.Count == 0;

            /// <summary>
            /// A null id sequence is treated as empty, which gives a batch size of 0 and a tracker
            /// that is already complete.
            /// </summary>
            public BatchTracker(int selectedCount, IEnumerable<Guid> enqueuedItemIds, string exportType)
            {
                SelectedCount = selectedCount;
                var idList = (enqueuedItemIds ?? Enumerable.Empty<Guid>()).ToList();
                BatchSize = idList.Count;
                ExportType = exportType;
                _pendingItemIds = new HashSet<Guid>(idList);
            }

            /// <summary>
            /// Returns true only on the call that empties the pending set, so the caller sends the
            /// batch complete event once. An unknown or already recorded id returns false and
            /// leaves every count unchanged.
            /// </summary>
            public bool RecordTerminalOutcome(Guid itemId, BatchTerminalOutcome outcome)
            {
                if (!_pendingItemIds.Remove(itemId)) return false;

                switch (outcome)
                {
                    case BatchTerminalOutcome.Converted: ConvertedCount++; break;
                    case BatchTerminalOutcome.Errored: ErroredCount++; break;
                    case BatchTerminalOutcome.Canceled: CanceledCount++; break;
                }
                return IsComplete;
            }

            public Dictionary<string, string> StartParameters() =>
                new Dictionary<string, string>
                {
                    ["batch_size"] = BatchSize.ToString(),
                    ["selected_count"] = SelectedCount.ToString(),
                    ["skipped_count"] = SkippedCount.ToString(),
                    ["export_type"] = ExportType
                };

            /// <summary>
            /// Read after the last outcome is recorded; the converted, errored and canceled counts
            /// then add up to the number of distinct enqueued ids.
            /// </summary>
            public Dictionary<string, string> CompleteParameters() =>
                new Dictionary<string, string>
                {
                    ["batch_size"] = BatchSize.ToString(),
                    ["converted_count"] = ConvertedCount.ToString(),
                    ["errored_count"] = ErroredCount.ToString(),
                    ["canceled_count"] = CanceledCount.ToString(),
                    ["export_type"] = ExportType
                };
        }

        /// <summary>
        /// Only a cancel during the Searching phase counts as a canceled search; in any other phase
        /// no search canceled event is due.
        /// </summary>
        public static bool ShouldRecordSearchCanceled(ConversionWizardViewModel.PhaseKind phase)
        {
            return phase == ConversionWizardViewModel.PhaseKind.Searching;
        }

        public static void RecordOpen(ConversionWizardOpenSource source)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_open", new Dictionary<string, string>
            {
                ["source"] = source == ConversionWizardOpenSource.Startup ? "startup" : "menu"
            });
        }

        /// <summary>
        /// Sends the configuration as a one-off start event, then opens the timed complete event
        /// keyed by the session id.
        /// </summary>
        public static void RecordSearchStart(SearchConfiguration configuration, string sessionId)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_search_start",
                configuration.ConfigurationParameters);
            CountlyAnalytics.StartEvent("conversion_wizard_search_complete", sessionId);
        }

        public static void RecordSearchComplete(
            SearchConfiguration configuration,
            string sessionId,
            int filesFound,
            int scannedCount)
        {
            // Copies the configuration parameters and adds the result counts, so the complete
            // event carries both the search settings and files_found and scanned_count.
            var parameters = new Dictionary<string, string>(configuration.ConfigurationParameters)
            {
                ["files_found"] = filesFound.ToString(),
                ["scanned_count"] = scannedCount.ToString()
            };
            CountlyAnalytics.EndEvent("conversion_wizard_search_complete", sessionId, parameters);
        }

        public static void RecordSearchCanceled(
            SearchConfiguration configuration,
            string sessionId,
            int filesFound,
            int scannedCount,
            ConversionWizardSearchCancelReason reason)
        {
            // A reason outside the three known values is reported as cancel_search.
            var parameters = new Dictionary<string, string>(configuration.ConfigurationParameters)
            {
                ["files_found"] = filesFound.ToString(),
                ["scanned_count"] = scannedCount.ToString(),
                ["cancel_reason"] = reason switch
                {
                    ConversionWizardSearchCancelReason.CancelSearch => "cancel_search",
                    ConversionWizardSearchCancelReason.NewSearch => "new_search",
                    ConversionWizardSearchCancelReason.WindowClose => "window_close",
                    _ => "cancel_search"
                }
            };

            CountlyAnalytics.RecordEvent("conversion_wizard_search_canceled", parameters);
            // Cancels the timed complete event that RecordSearchStart opened under the same
            // session id.
            CountlyAnalytics.CancelEvent("conversion_wizard_search_complete", sessionId);
        }

        public static void RecordBatchStart(BatchTracker tracker)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_batch_start", tracker.StartParameters());
        }

        public static void RecordBatchComplete(BatchTracker tracker)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_batch_complete", tracker.CompleteParameters());
        }

        /// <summary>
        /// Any source other than FileTypeToggle is reported as batch_conversion.
        /// </summary>
        public static void RecordOmniCaldenixUpsellShown(OmniCaldenixUpsellSource source)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_omnimarkz_upsell", new Dictionary<string, string>
            {
                ["source"] = source == OmniCaldenixUpsellSource.FileTypeToggle
                    ? "file_type_toggle"
                    : "batch_conversion"
            });
        }

        public static void RecordSearchCompleteModalShown(int matchedCount, int scannedCount)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_search_complete_modal_shown", new Dictionary<string, string>
            {
                ["matched_count"] = matchedCount.ToString(),
                ["scanned_count"] = scannedCount.ToString()
            });
        }

        public static void RecordSearchCompleteModalDismissed(bool showAgain)
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_search_complete_modal_dismissed", new Dictionary<string, string>
            {
                ["show_again"] = showAgain ? "true" : "false"
            });
        }

        public static void RecordSearchCompleteModalSkipped()
        {
            CountlyAnalytics.RecordEvent("conversion_wizard_search_complete_modal_skipped", null);
        }

        internal static void RecordLargeBatchWarning(
            int fileCount,
            ConversionWizardLargeBatchWarning.Outcome outcome,
            bool showAgain)
        {
            // ConversionWizardLargeBatchWarning.AnalyticsParameters builds the parameters for this
            // event from the file count, the outcome and the show-again choice.
            CountlyAnalytics.RecordEvent(
                "conversion_wizard_large_batch_warning",
                ConversionWizardLargeBatchWarning.AnalyticsParameters(fileCount, outcome, showAgain));
        }

        /// <summary>
        /// A null action is reported as "unknown", so the event always has an action value.
        /// </summary>
        public static void RecordPreviewModeActionBlocked(string action)
        {
            CountlyAnalytics.RecordEvent("preview_mode_action_blocked", new Dictionary<string, string>
            {
                ["action"] = action ?? "unknown"
            });
        }
    }
