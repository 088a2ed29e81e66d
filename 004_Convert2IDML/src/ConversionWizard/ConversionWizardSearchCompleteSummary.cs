/*
 * Reduces the wizard's file items into the counts the search-complete dialog shows. Build takes
 * the total, ready, status and type figures from the overview breakdown, then adds the scanned
 * count, selected count, elapsed time and scope supplied by the caller. Along the way it clamps a
 * negative couldn't-validate count to zero and replaces a null scope with an empty string.
 * FormatElapsed renders the duration line in the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>Aggregate counts for the post-search summary modal.</summary>
    public sealed class ConversionWizardSearchCompleteSummary
    {
        public int MatchedCount { get; init; }
        public int ScannedCount { get; init; }
        public int ReadyCount { get; init; }
        public int SelectedCount { get; init; }
        public int AlreadyConvertedCount { get; init; }
        /// <summary>Files the wizard could not validate (e.g. interrupted validation).</summary>
        public int CouldntValidateCount { get; init; }
        public TimeSpan Elapsed { get; init; }
        public string ScopeLabel { get; init; } = string.Empty;
        public IReadOnlyList<(string Label, int Count)> TypeBreakdown { get; init; } = Array.Empty<(string, int)>();

        /// <summary>
        /// The dialog chooses between its matches and no-matches layouts from this value.
        /// </summary>
        public bool HasMatches => MatchedCount > 0;

        public static ConversionWizardSearchCompleteSummary Build(
            IEnumerable<ConversionWizardFileItem> items,
            int scannedCount,
            int selectedCount,
            TimeSpan elapsed,
            string scopeLabel,
            int couldntValidateCount = 0)
        {
            ConversionWizardOverviewBreakdownResult breakdown = ConversionWizardOverviewBreakdown.Build(items);
            // The already-converted count comes from the status entry labelled "Converted". If
            // there is no such entry, the count is 0.
            int alreadyConverted = breakdown.StatusBreakdown
                .FirstOrDefault(entry => entry.Label == "Converted")?.Count ?? 0;
            // Types with zero files are dropped so the dialog lists only types that were found.
            // The breakdown's order is kept.
            var typeBreakdown = breakdown.FileTypeBreakdown
                .Where(entry => entry.Count > 0)
                .Select(entry => (Label: entry.Label, Count: entry.Count))
                .ToList();

            return new ConversionWizardSearchCompleteSummary
            {
                MatchedCount = breakdown.TotalFileCount,
                ScannedCount = scannedCount,
                ReadyCount = breakdown.ReadyFileCount,
                SelectedCount = selectedCount,
                AlreadyConvertedCount = alreadyConverted,
                CouldntValidateCount = couldntValidateCount < 0 ? 0 : couldntValidateCount,
                Elapsed = elapsed,
                ScopeLabel = scopeLabel ?? string.Empty,
                TypeBreakdown = typeBreakdown
            };
        }

        /// <summary>
        /// Clamps negative durations to zero and truncates rather than rounds. For example, 45.9s
        /// gives "Completed in 45s", 125s gives "Completed in 2m 5s", and 3725s gives "Completed in
        /// 1h 2m", dropping the seconds.
        /// </summary>
        public static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            if (elapsed.TotalSeconds < 60)
            {
                return $"Completed in {(int)elapsed.TotalSeconds}s";
            }

            if (elapsed.TotalMinutes < 60)
            {
                return $"Completed in {(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
            }

            return $"Completed in {(int)elapsed.TotalHours}h {elapsed.Minutes}m";
        }
    }
}
