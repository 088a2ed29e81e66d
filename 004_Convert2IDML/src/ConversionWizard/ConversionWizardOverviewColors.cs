/*
 * Maps breakdown keys to brushes for the donut slices and legend swatches. Status keys are parsed
 * back to the status enum and mapped to fixed colours; anything unparseable or unlisted gets the
 * muted theme text brush. File type titles are matched exactly and case-sensitively to fixed RGB
 * colours, and any other title draws from an eight-brush palette by hash code.
 */
using System;
using System.Windows.Media;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Two independent, unrelated color schemes: one for File Type donut slices/legend
/// swatches, and one for Status (Ready, Converted, Queued, etc.).
/// </summary>
public static class ConversionWizardOverviewColors
{
    /// <summary>
    /// Colours for file types not named in FileType; each unmatched title is assigned one of these
    /// by its hash.
    /// </summary>
    private static readonly Brush[] FallbackPalette =
    [
        Brushes.DodgerBlue,
        Brushes.MediumPurple,
        Brushes.Teal,
        Brushes.Indigo,
        Brushes.MediumTurquoise,
        Brushes.Cyan,
        Brushes.HotPink,
        Brushes.SaddleBrown,
    ];

    /// <summary>
    /// This TryParse overload is case-sensitive and also accepts numeric strings. A number that is
    /// not a defined status reaches the switch's default arm and gets the fallback colour.
    /// </summary>
    public static Brush Status(string statusKey) =>
        !Enum.TryParse(statusKey, out ConversionWizardFileItem.StatusKind status)
            ? StatusFallback()
            : Status(status);

    public static Brush Status(ConversionWizardFileItem.StatusKind status) => status switch
    {
        ConversionWizardFileItem.StatusKind.Ready => ThemeBrushes.TextMuted,
        ConversionWizardFileItem.StatusKind.Converted => Brushes.LimeGreen,
        ConversionWizardFileItem.StatusKind.Queued => ThemeBrushes.TextLink,
        ConversionWizardFileItem.StatusKind.Converting => Brushes.Orange,
        ConversionWizardFileItem.StatusKind.Canceled => Brushes.Gold,
        ConversionWizardFileItem.StatusKind.Errored => Brushes.Red,
        _ => StatusFallback(),
    };

    private static Brush StatusFallback() => ThemeBrushes.TextMuted;

    /// <summary>
    /// String hash codes are randomised per process in modern .NET, so an unlisted title keeps the
    /// same palette colour within one run but may get a different one in the next.
    /// </summary>
    public static Brush FileType(string title) => title switch
    {
        "Affinity" or "Affinity (beta)" => BrushFromRgb(0.56, 0.95, 0.38),
        "IDML" => BrushFromRgb(0.32, 0.81, 0.98),
        "Illustrator" => BrushFromRgb(1.00, 0.60, 1.00),
        "InDesign" => BrushFromRgb(1.00, 0.20, 0.40),
        "PDF" => BrushFromRgb(0.98, 0.06, 0.00),
        "Photoshop" => BrushFromRgb(0.19, 0.66, 1.00),
        "Publisher" or "Microsoft Publisher" => BrushFromRgb(0.21, 0.78, 0.82),
        "QuarkXPress" or "QuarkXPress Template" => BrushFromRgb(0.99, 0.32, 0.30),
        _ => FallbackPalette[Math.Abs(title.GetHashCode()) % FallbackPalette.Length],
    };

    /// <summary>
    /// Channels in 0-1 are scaled and truncated, not rounded; for example, 0.56 × 255 = 142.8
    /// becomes 142.
    /// </summary>
    private static SolidColorBrush BrushFromRgb(double r, double g, double b) =>
        new(Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255)));
}
