/*
 * Gives callers one static place to read lo-res settings, format their summary and announce that
 * they changed.
 */
using Convert2IDML.Entities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Utilities;

/// <summary>Static shim over <see cref="OutputLocationSettings"/> for lo-res settings and their display summary.</summary>
public static class LoResConversionSettings
{
    /// <summary>
    /// Raised only by NotifyChanged. With no subscribers, the null-conditional invoke does nothing.
    /// </summary>
    public static event System.Action? LoResSettingsChanged;

    public static void NotifyChanged() => LoResSettingsChanged?.Invoke();

    public static xxCaldenixSE GetSettings() => OutputLocationSettings.GetSettings();

    /// <summary>
    /// Reads the settings again on every call, so the text shows the current values.
    /// </summary>
    public static string GetDisplaySummary()
        => LoResConversionOptions.FormatDisplaySummary(LoResConversionOptions.FromPreferences(GetSettings()));

    public static string GetDisplaySummary(LoResConversionOptions options)
        => LoResConversionOptions.FormatDisplaySummary(options);
}
