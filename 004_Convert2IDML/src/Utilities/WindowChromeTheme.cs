/*
 * Matches each WPF window's native title bar to the app's effective dark or light theme by setting
 * the DWM immersive dark mode attribute on the window handle. Initialize hooks a class-wide Loaded
 * handler, so every window is styled once it has a handle, and subscribes to
 * ThemeManager.ThemeChanged to restyle all open windows on the UI thread. Failures are swallowed
 * and leave the default chrome in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Keeps native window chrome (title bar) in sync with <see cref="ThemeManager"/>.
    /// </summary>
    public static class WindowChromeTheme
    {
        /// <summary>
        /// DWM attribute ids; 20 is tried first, and 19 only when the call with 20 does not return
        /// success.
        /// </summary>
        private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmwaUseImmersiveDarkMode = 20;

        private static bool _initialized;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int attr,
            ref int attrValue,
            int attrSize);

        /// <summary>Call once from each host app <c>Application.Startup</c>.</summary>
        public static void Initialize()
        {
            // Stops a second call from registering the class handler and the theme subscription
            // again, which would style each window twice per event.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded));
            ThemeManager.ThemeChanged += OnThemeChanged;
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window)
            {
                ApplyToWindow(window);
            }
        }

        private static void OnThemeChanged(object sender, EventArgs e)
        {
            if (Application.Current == null)
            {
                return;
            }

            // ThemeChanged may arrive off the UI thread; Invoke runs the refresh synchronously on
            // the dispatcher because Application.Windows and the window handles belong to that
            // thread.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(RefreshOpenWindows);
                return;
            }

            RefreshOpenWindows();
        }

        private static void RefreshOpenWindows()
        {
            foreach (Window window in Application.Current.Windows)
            {
                ApplyToWindow(window);
            }
        }

        internal static void ApplyToWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            var helper = new WindowInteropHelper(window);
            IntPtr handle = helper.Handle;
            // A window that has no native handle yet is skipped here; the Loaded class handler
            // styles it later.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int useDark = ThemeManager.IsDarkEffective ? 1 : 0;
            try
            {
                TrySetImmersiveDarkMode(handle, useDark);
            }
            catch (Exception)
            {
                // Native chrome sync is a visual nicety; never surface errors to the user.
            }
        }

        private static bool TrySetImmersiveDarkMode(IntPtr handle, int value)
        {
            int attrSize = Marshal.SizeOf<int>();
            // A return of zero is S_OK, so the fallback id is only tried when the first call
            // fails.
            if (DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref value, attrSize) == 0)
            {
                return true;
            }

            return DwmSetWindowAttribute(
                handle,
                DwmwaUseImmersiveDarkModeBefore20H1,
                ref value,
                attrSize) == 0;
        }
    }
}
