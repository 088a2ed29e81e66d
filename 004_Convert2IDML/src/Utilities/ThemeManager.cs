using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Convert2IDML.Utilities;

/// <summary>
/// The effective theme is always Light or Dark, and System resolves to one of them. Switching
/// replaces one palette dictionary in the application resources.
/// </summary>
public static class ThemeManager
{
  private const string SharedThemeSegment = "TalveviaTheme.Shared.xaml";
  private const string LightThemeSegment = "TalveviaTheme.Light.xaml";
  private const string DarkThemeSegment = "TalveviaTheme.Dark.xaml";

  private static ResourceDictionary? _lightPalette;
  private static ResourceDictionary? _darkPalette;

  /// <summary>
  /// Both the mode and the effective theme start as Dark until ApplyTheme runs.
  /// </summary>
  private static AppAppearanceMode _currentMode = AppAppearanceMode.Dark;
  private static EffectiveTheme _effectiveTheme = EffectiveTheme.Dark;

  public static event EventHandler ThemeChanged;

  public static AppAppearanceMode CurrentMode => _currentMode;

  public static EffectiveTheme EffectiveTheme => _effectiveTheme;

  public static bool IsDarkEffective => _effectiveTheme == EffectiveTheme.Dark;

  /// <summary>
  /// Context menus host in a separate popup tree and do not inherit DefaultStyleKey or MergedDictionaries.
  /// </summary>
  public static void ConfigureContextMenu(ContextMenu menu)
  {
    // The existing-style check makes repeated calls harmless, since adding a duplicate type key
    // would throw.
    if (menu is null || menu.Resources.Contains(typeof(MenuItem)))
      return;
    if (Application.Current.TryFindResource("Style.ContextMenuItem") is not Style menuItemStyle)
      return;

    // The implicit MenuItem style is based on the shared context-menu style and lives in the
    // menu's own resources.
    menu.Resources.Add(typeof(MenuItem), new Style(typeof(MenuItem), menuItemStyle));
  }

  /// <summary>
  /// Called once at startup to pre-load both palette dictionaries.
  /// Pre-loading avoids a disk read on every theme switch.
  /// </summary>
  public static void Initialize()
  {
    // Load palettes once and cache them. Subsequent switches just re-assign the reference.
    _lightPalette = LoadPalette(LightThemeSegment);
    _darkPalette = LoadPalette(DarkThemeSegment);
  }

  public static AppAppearanceMode ParseAppearanceMode(string? value)
  {
    if (string.IsNullOrWhiteSpace(value))
      return AppAppearanceMode.Dark;

    // Case and surrounding spaces are ignored, so " Light " gives Light. Unknown values give Dark.
    return value.Trim().ToLowerInvariant() switch
    {
      "light" => AppAppearanceMode.Light,
      "system" => AppAppearanceMode.System,
      "dark" => AppAppearanceMode.Dark,
      _ => AppAppearanceMode.Dark
    };
  }

  /// <summary>
  /// Produces the strings that ParseAppearanceMode reads back.
  /// </summary>
  public static string ToPersistenceValue(AppAppearanceMode mode) => mode switch
  {
    AppAppearanceMode.Light => "light",
    AppAppearanceMode.System => "system",
    _ => "dark"
  };

  /// <summary>
  /// Applies the requested appearance mode and raises <see cref="ThemeChanged"/> when the effective theme changes.
  /// </summary>
  public static void ApplyTheme(AppAppearanceMode mode)
  {
    EffectiveTheme resolved = ResolveEffectiveTheme(mode);
    // The effective theme is compared, not the mode. Switching from Dark to System while Windows
    // is dark changes only the mode.
    bool themeChanged = resolved != _effectiveTheme;

    _currentMode = mode;

    // Start or stop watching for Windows theme changes based on the new mode.
    // Must be called before the early return so the listener is kept in sync
    // even when the resolved theme hasn't changed (e.g. mode switched between
    // two equivalent modes, or the palette is already correct).
    SystemThemeWatcher.Update(mode);

    if (!themeChanged)
      return;

    // The palette is swapped before the cache is cleared, so ThemeChanged handlers reading
    // ThemeBrushes resolve against the new palette.
    SwapPalette(resolved);
    ThemeBrushes.InvalidateCache();
    ThemeChanged?.Invoke(null, EventArgs.Empty);
    RefreshOpenWindows();
  }

  public static EffectiveTheme ResolveEffectiveTheme(AppAppearanceMode mode) => mode switch
  {
    AppAppearanceMode.Light => EffectiveTheme.Light,
    AppAppearanceMode.System => WindowsSystemThemeHelper.ResolveSystemTheme(),
    _ => EffectiveTheme.Dark
  };

  private static ResourceDictionary LoadPalette(string segment) =>
    new()
    {
      Source = new Uri($"Resources/{segment}", UriKind.Relative)
    };

  /// <summary>
  /// Replaces the Light or Dark palette dictionary in Application.Current.Resources
  /// with the pre-loaded dictionary for the target theme.
  /// No disk I/O occurs — the dictionary was loaded once in Initialize().
  /// </summary>
  private static void SwapPalette(EffectiveTheme theme)
  {
    _effectiveTheme = theme;

    ResourceDictionary merged = Application.Current.Resources;
    ResourceDictionary target = theme == EffectiveTheme.Light
      ? _lightPalette!
      : _darkPalette!;

    // Find and replace the existing Light or Dark palette entry by index
    for (int i = 0; i < merged.MergedDictionaries.Count; i++)
    {
      string? src = merged.MergedDictionaries[i].Source?.OriginalString;
      if (src is null)
        continue;
      if (src.Contains(LightThemeSegment, StringComparison.OrdinalIgnoreCase)
        || src.Contains(DarkThemeSegment, StringComparison.OrdinalIgnoreCase))
      {
        merged.MergedDictionaries[i] = target;
        return;
      }
    }

    // If not found, just insert it at the end
    merged.MergedDictionaries.Add(target);
  }

  private static void RefreshOpenWindows()
  {
    foreach (Window window in Application.Current.Windows)
      RefreshVisualTree(window);
  }

  /// <summary>
  /// Walks the whole visual tree recursively, one call per level. UpdateDefaultStyle reapplies the
  /// implicit style from the swapped palette.
  /// </summary>
  private static void RefreshVisualTree(DependencyObject root)
  {
    if (root is FrameworkElement element)
    {
      element.InvalidateVisual();
      element.UpdateDefaultStyle();
    }

    int childCount = VisualTreeHelper.GetChildrenCount(root);
    for (int i = 0; i < childCount; i++)
      RefreshVisualTree(VisualTreeHelper.GetChild(root, i));
  }
}
