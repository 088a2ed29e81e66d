/*
 * Gives code-behind cached access to themed brushes from application resources. Each property
 * looks up its key on first read, stores a frozen copy of the brush's current value, and keeps
 * returning that copy until InvalidateCache clears every field. The next read after that picks up
 * whichever palette is merged then.
 */
using System.Windows;
using System.Windows.Media;

namespace Convert2IDML.Utilities;

public static class ThemeBrushes
{
  // ── Cached brush references — populated on first access, cleared on theme swap ──
  private static Brush? _dropZoneIdle;
  private static Brush? _dropZoneValid;
  private static Brush? _dropZoneInvalid;
  private static Brush? _accentPanelBackground;
  private static Brush? _buttonEnabledBackground;
  private static Brush? _buttonEnabledForeground;
  private static Brush? _buttonDisabledBackground;
  private static Brush? _buttonDisabledForeground;
  private static Brush? _textPrimary;
  private static Brush? _textMuted;
  private static Brush? _textLink;

  /// <summary>
  /// ??= resolves only while the field is null, so a palette swap shows up here only after
  /// InvalidateCache.
  /// </summary>
  public static Brush DropZoneIdle => _dropZoneIdle ??= Resolve("Brush.DropZoneIdle");
  public static Brush DropZoneValid => _dropZoneValid ??= Resolve("Brush.DropZoneValid");
  public static Brush DropZoneInvalid => _dropZoneInvalid ??= Resolve("Brush.DropZoneInvalid");
  public static Brush AccentPanelBackground => _accentPanelBackground ??= Resolve("Brush.AccentPanelBackground");
  public static Brush ButtonEnabledBackground => _buttonEnabledBackground ??= Resolve("Brush.ButtonEnabledBackground");
  public static Brush ButtonEnabledForeground => _buttonEnabledForeground ??= Resolve("Brush.ButtonEnabledForeground");
  public static Brush ButtonDisabledBackground => _buttonDisabledBackground ??= Resolve("Brush.ButtonDisabledBackground");
  public static Brush ButtonDisabledForeground => _buttonDisabledForeground ??= Resolve("Brush.ButtonDisabledForeground");
  public static Brush TextPrimary => _textPrimary ??= Resolve("Brush.TextPrimary");
  public static Brush TextMuted => _textMuted ??= Resolve("Brush.TextMuted");
  public static Brush TextLink => _textLink ??= Resolve("Brush.TextLink");

  /// <summary>
  /// Clears all cached brushes. Call this from ThemeManager.ApplyTheme after swapping palettes.
  /// </summary>
  public static void InvalidateCache()
  {
    // Any brush field added above must also be cleared here, or it keeps the previous theme's
    // color.
    _dropZoneIdle = null;
    _dropZoneValid = null;
    _dropZoneInvalid = null;
    _accentPanelBackground = null;
    _buttonEnabledBackground = null;
    _buttonEnabledForeground = null;
    _buttonDisabledBackground = null;
    _buttonDisabledForeground = null;
    _textPrimary = null;
    _textMuted = null;
    _textLink = null;
  }

  /// <summary>
  /// Returns the current hex color string for a named brush key.
  /// </summary>
  public static string GetColorHex(string brushKey)
  {
    // Returns opaque black when there is no Application or the resource is not a SolidColorBrush.
    SolidColorBrush? brush = Application.Current?.FindResource(brushKey) as SolidColorBrush;
    if (brush is null)
      return "#FF000000";
    Color c = brush.Color;
    // Gives eight hex digits with alpha first, e.g. "#FF1E1E1E" for an opaque color.
    return c.ToString(); // WPF Color.ToString() → "#AARRGGBB"
  }

  private static Brush Resolve(string key)
  {
    Brush? brush = Application.Current.FindResource(key) as Brush;
    // A resource that is not a Brush yields Transparent.
    if (brush is null)
      return Brushes.Transparent;
    if (brush.CanFreeze)
    {
      // The frozen clone is detached from the resource and cannot be modified, so later changes to
      // the resource do not reach the cached value.
      brush = brush.CloneCurrentValue();
      brush.Freeze();
    }
    return brush;
  }
}
