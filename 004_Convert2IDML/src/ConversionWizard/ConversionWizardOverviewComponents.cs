/*
 * Turns a file's status into the accent value from ConversionWizardOverviewColors.Status for WPF
 * bindings, and maps each status filter to its display title. The status can arrive as the
 * status-kind enum or as a string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Convert2IDML.ConversionWizard;

/// <summary>Maps overview status tokens to per-status accent colors for WPF bindings.</summary>
public sealed class ConversionWizardStatusBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ConversionWizardFileItem.StatusKind kind)
            return ConversionWizardOverviewColors.Status(kind);
        if (value is string status)
            return ConversionWizardOverviewColors.Status(status);
        // Any other input, null included, is looked up as an empty-string status, so the binding
        // gets whatever Status returns for an unknown token instead of null.
        return ConversionWizardOverviewColors.Status(string.Empty);
    }

    /// <summary>
    /// The converter works one way only: a TwoWay binding throws NotSupportedException when it
    /// writes back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

internal static class ConversionWizardStatusFilterTitles
{
    /// <summary>
    /// An undefined enum value, such as an integer cast outside the named members, gets the "All"
    /// title.
    /// </summary>
    public static string Title(ConversionWizardViewModel.StatusFilterKind filter) => filter switch
    {
        ConversionWizardViewModel.StatusFilterKind.All => "All",
        ConversionWizardViewModel.StatusFilterKind.Ready => "Ready",
        ConversionWizardViewModel.StatusFilterKind.Queued => "Queued",
        ConversionWizardViewModel.StatusFilterKind.Converting => "Converting",
        ConversionWizardViewModel.StatusFilterKind.Converted => "Converted",
        ConversionWizardViewModel.StatusFilterKind.Canceled => "Canceled",
        ConversionWizardViewModel.StatusFilterKind.Errored => "Errored",
        _ => "All",
    };
}
