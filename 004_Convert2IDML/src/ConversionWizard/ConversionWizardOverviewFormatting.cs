using System.Globalization;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// UI-layer formatting helpers kept out of ConversionWizardOverviewBreakdown (a pure,
/// dependency-free aggregation unit) - this only touches culture/display concerns the UI needs.
/// </summary>
public static class ConversionWizardOverviewFormatting
{
    /// <summary>Thousands-separated count using the current culture, e.g. 12,450.</summary>
    public static string GroupedCount(int count) => count.ToString("N0", CultureInfo.CurrentCulture);
}
