/*
 * Carries the wizard overview's total and ready counts and its per-type and per-status breakdowns,
 * set once through init; both lists start as empty arrays when they are not supplied.
 */
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard
{
    public sealed class ConversionWizardOverviewBreakdownResult
    {
        public int TotalFileCount { get; init; }
        public int ReadyFileCount { get; init; }
        public IReadOnlyList<ConversionWizardBreakdownEntry> FileTypeBreakdown { get; init; } = System.Array.Empty<ConversionWizardBreakdownEntry>();
        public IReadOnlyList<ConversionWizardBreakdownEntry> StatusBreakdown { get; init; } = System.Array.Empty<ConversionWizardBreakdownEntry>();
    }
}
