namespace Convert2IDML.Utilities;

public enum AppAppearanceMode
{
    /// <summary>Always use the light Caldenix theme (force light).</summary>
    Light,

    /// <summary>Always use the dark Caldenix theme (force dark).</summary>
    Dark,

    /// <summary>Follow Windows’ light/dark (apps) setting.</summary>
    System
}

/// <summary>
/// The theme actually applied once System has been resolved to light or dark.
/// </summary>
public enum EffectiveTheme
{
    Light,
    Dark
}
