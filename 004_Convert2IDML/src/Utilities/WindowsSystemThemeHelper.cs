/*
 * Reads the current user's AppsUseLightTheme registry value to tell whether Windows apps use the
 * light theme, and maps that answer to an EffectiveTheme.
 */
using Microsoft.Win32;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Reads the Windows OS app theme.
    /// </summary>
    public static class WindowsSystemThemeHelper
    {
        private const string PersonalizeKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        public static bool IsWindowsAppsLightTheme()
        {
            try
            {
                using (RegistryKey personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath))
                {
                    object value = personalize?.GetValue("AppsUseLightTheme");
                    // Only an integer value of exactly 1 means light; 0, any other number, a
                    // non-integer value, a missing key or a read error all fall through to dark.
                    if (value is int i)
                    {
                        return i == 1;
                    }
                }
            }
            catch
            {
            }

            // Fail dark: default install + failed registry read must not look light.
            return false;
        }

        public static EffectiveTheme ResolveSystemTheme()
        {
            return IsWindowsAppsLightTheme() ? EffectiveTheme.Light : EffectiveTheme.Dark;
        }
    }
}
