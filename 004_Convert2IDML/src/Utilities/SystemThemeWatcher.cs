using Microsoft.Win32;
using System.Windows;

namespace Convert2IDML.Utilities;

/// <summary>
/// The UserPreferenceChanged subscription exists only while the mode is System. The _isListening
/// guard stops a second subscription, which would run the handler twice per event.
/// </summary>
public static class SystemThemeWatcher
{
  private static AppAppearanceMode _watchedMode = AppAppearanceMode.Dark;
  private static EffectiveTheme? _lastKnownSystemTheme;
  private static bool _isListening;

  /// <summary>
  /// Starts or stops listening for Windows theme changes based on the active appearance mode.
  /// ThemeManager.ApplyTheme calls this whenever the mode changes.
  /// </summary>
  public static void Update(AppAppearanceMode mode)
  {
    _watchedMode = mode;

    if (mode == AppAppearanceMode.System)
    {
      // Store the current system theme so we can detect actual changes later
      _lastKnownSystemTheme = WindowsSystemThemeHelper.ResolveSystemTheme();
      Start();
    }
    else
    {
      _lastKnownSystemTheme = null;
      Stop();
    }
  }

  private static void Start()
  {
    if (_isListening)
      return;

    SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    _isListening = true;
  }

  private static void Stop()
  {
    if (!_isListening)
      return;

    SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    _isListening = false;
  }

  private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
  {
    // Guard: mode may have changed since we started listening (shouldn't happen, but be safe)
    if (_watchedMode != AppAppearanceMode.System)
      return;

    // Only react to General-category changes (personalization lives here)
    if (e.Category != UserPreferenceCategory.General)
      return;

    EffectiveTheme newTheme = WindowsSystemThemeHelper.ResolveSystemTheme();

    // Ignore the event if the registry key changed but the resolved theme didn't
    // (e.g. SystemUsesLightTheme flipped but it doesn't map to a visible change)
    if (_lastKnownSystemTheme == newTheme)
      return;

    _lastKnownSystemTheme = newTheme;

    // This event arrives on a background thread — marshal to the UI thread
    Application.Current?.Dispatcher.Invoke(() =>
    {
      // ApplyTheme(System) calls Update(System) again. That re-reads the system theme and leaves
      // the existing subscription in place because _isListening is already true.
      ThemeManager.ApplyTheme(AppAppearanceMode.System);
    });
  }
}
