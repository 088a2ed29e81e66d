using Convert2IDML.Entities;

namespace Convert2IDML.Utilities;

/// <summary>Static shim over <see cref="OutputLocationSettings"/> for the overwrite setting and its display summary.</summary>
public static class OverwriteConversionSettings
{
    public static event System.Action? OverwriteSettingsChanged;

    /// <summary>
    /// Subscribers are not called automatically; whoever changes the setting has to call this.
    /// </summary>
    public static void NotifyChanged() => OverwriteSettingsChanged?.Invoke();

    public static xxCaldenixSE GetSettings() => OutputLocationSettings.GetSettings();

    public static string GetDisplaySummary()
        => OverwriteConversionOptions.FormatDisplaySummary(OverwriteConversionOptions.FromPreferences(GetSettings()));
}
