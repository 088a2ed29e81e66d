/*
 * Holds one labelled count and its whole-number percentage for a breakdown. LegendText shows the
 * grouped count first, then the percentage in parentheses.
 */
namespace Convert2IDML.ConversionWizard;

    public sealed class ConversionWizardBreakdownEntry
    {
        public string Key { get; init; }
        public string Label { get; init; }
        public int Count { get; init; }
        public int Percentage { get; init; }

        public string LegendText => $"{ConversionWizardOverviewFormatting.GroupedCount(Count)} ({Percentage}%)";
    }
