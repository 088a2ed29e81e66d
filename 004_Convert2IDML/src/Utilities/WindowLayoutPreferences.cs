/*
 * Saves and restores the main, wizard and status window bounds kept in an xxCaldenixSE preferences
 * object. Restore goes through TryApplySavedBounds, which needs all four values, finite sizes
 * above zero and at least half the window's area on the monitors' work areas; otherwise the window
 * keeps its own defaults. Capture methods copy only finite values from live windows through
 * per-window setter lambdas, SanitizeStoredBounds nulls stored values that could never be applied,
 * and RegisterDebouncedSave ties saving to move, resize and close events.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Convert2IDML.Entities;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Restores and persists main / wizard / status window bounds (logical DIPs) using
    /// <see cref="xxCaldenixSE"/> fields. Invalid or off-screen values use platform defaults.
    /// </summary>
    public static class WindowLayoutPreferences
    {
        /// <summary>At least this fraction of a restored window’s area must be on some monitor, or the saved bounds are rejected.</summary>
        public const double MinimumVisibleFraction = 0.5;

        /// <summary>
        /// Quiet period after the last move or resize before the save action runs.
        /// </summary>
        private const int SaveDebounceMilliseconds = 400;

        public static bool TryApplySavedBounds(
            Window window,
            double? left,
            double? top,
            double? width,
            double? height)
        {
            // One missing value rejects the whole set, so a window is never restored from a mix of
            // saved and default bounds.
            if (window == null || !left.HasValue || !top.HasValue || !width.HasValue ||
                !height.HasValue)
            {
                return false;
            }

            if (!IsFinitePosition(left.Value) || !IsFinitePosition(top.Value) ||
                !IsFiniteDimension(width.Value) || !IsFiniteDimension(height.Value))
            {
                return false;
            }

            if (!IsBoundsValid(left.Value, top.Value, width.Value, height.Value))
            {
                return false;
            }

            // Reached only when all four values passed, so the window changes as a whole or not at
            // all.
            window.Width = width.Value;
            window.Height = height.Value;
            window.Left = left.Value;
            window.Top = top.Value;
            return true;
        }

        public static bool IsBoundsValid(double left, double top, double width, double height)
        {
            if (!IsFinitePosition(left) || !IsFinitePosition(top) || !IsFiniteDimension(width) ||
                !IsFiniteDimension(height))
            {
                return false;
            }

            // Example: an 800 by 600 window at left -600, top 0, on one 1920 by 1080 work area at
            // the origin has area 480000 but only 200 by 600, or 120000, visible; that is below
            // the 240000 the 0.5 fraction needs, so the bounds are rejected.
            var rect = new Rect(left, top, width, height);
            double area = rect.Width * rect.Height;
            if (area <= 0)
            {
                return false;
            }

            double visibleArea = 0;
            // Visible parts are summed over all monitors, so a window split across two monitors
            // can pass even when neither holds half of it.
            var screens = SatelliteWindowPlacement.GetAllMonitorWorkAreas(Application.Current?.MainWindow);
            foreach (var screen in screens)
            {
                var intersection = Rect.Intersect(rect, screen);
                if (intersection.IsEmpty)
                {
                    continue;
                }

                visibleArea += intersection.Width * intersection.Height;
            }

            // With no work areas, visibleArea stays 0 and every bounds check fails.
            return visibleArea >= area * MinimumVisibleFraction;
        }

        public static void CaptureMainBounds(xxCaldenixSE preferences, Window mainWindow)
        {
            CaptureWindowBounds(
                preferences,
                mainWindow,
                (p, v) => p.MainWindowLeft = v,
                (p, v) => p.MainWindowTop = v,
                (p, v) => p.MainWindowWidth = v,
                (p, v) => p.MainWindowHeight = v);
        }

        public static void CaptureWizardBounds(xxCaldenixSE preferences, Window wizardWindow)
        {
            CaptureWindowBounds(
                preferences,
                wizardWindow,
                (p, v) => p.ConversionWizardLeft = v,
                (p, v) => p.ConversionWizardTop = v,
                (p, v) => p.ConversionWizardWidth = v,
                (p, v) => p.ConversionWizardHeight = v);
        }

        public static void CaptureStatusBounds(xxCaldenixSE preferences, Window statusWindow)
        {
            CaptureWindowBounds(
                preferences,
                statusWindow,
                (p, v) => p.ConversionStatusLeft = v,
                (p, v) => p.ConversionStatusTop = v,
                (p, v) => p.ConversionStatusWidth = v,
                (p, v) => p.ConversionStatusHeight = v);
        }

        public static void SanitizeStoredBounds(xxCaldenixSE preferences)
        {
            if (preferences == null)
            {
                return;
            }

            // Each stored value is checked alone, so a bad width becomes null while a good left is
            // kept; TryApplySavedBounds then rejects that set because a value is missing.
            preferences.MainWindowLeft = SanitizePosition(preferences.MainWindowLeft);
            preferences.MainWindowTop = SanitizePosition(preferences.MainWindowTop);
            preferences.MainWindowWidth = SanitizeDimension(preferences.MainWindowWidth);
            preferences.MainWindowHeight = SanitizeDimension(preferences.MainWindowHeight);
            preferences.ConversionWizardLeft = SanitizePosition(preferences.ConversionWizardLeft);
            preferences.ConversionWizardTop = SanitizePosition(preferences.ConversionWizardTop);
            preferences.ConversionWizardWidth = SanitizeDimension(preferences.ConversionWizardWidth);
            preferences.ConversionWizardHeight = SanitizeDimension(preferences.ConversionWizardHeight);
            preferences.ConversionStatusLeft = SanitizePosition(preferences.ConversionStatusLeft);
            preferences.ConversionStatusTop = SanitizePosition(preferences.ConversionStatusTop);
            preferences.ConversionStatusWidth = SanitizeDimension(preferences.ConversionStatusWidth);
            preferences.ConversionStatusHeight = SanitizeDimension(preferences.ConversionStatusHeight);
        }

        private static void CaptureWindowBounds(
            xxCaldenixSE preferences,
            Window window,
            Action<xxCaldenixSE, double> setLeft,
            Action<xxCaldenixSE, double> setTop,
            Action<xxCaldenixSE, double> setWidth,
            Action<xxCaldenixSE, double> setHeight)
        {
            if (preferences == null || window == null)
            {
                return;
            }

            // Each value is checked and written on its own; a NaN or infinite left, or a zero or
            // negative width, keeps whatever was stored before instead of overwriting it.
            if (IsFinitePosition(window.Left))
            {
                setLeft(preferences, window.Left);
            }

            if (IsFinitePosition(window.Top))
            {
                setTop(preferences, window.Top);
            }

            if (IsFiniteDimension(window.Width))
            {
                setWidth(preferences, window.Width);
            }

            if (IsFiniteDimension(window.Height))
            {
                setHeight(preferences, window.Height);
            }
        }

        private static bool IsFinitePosition(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool IsFiniteDimension(double value)
        {
            // Sizes must also be above zero, while positions may be negative, as on monitors left
            // of or above the primary one.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }

        private static double? SanitizePosition(double? value)
        {
            if (!value.HasValue || !IsFinitePosition(value.Value))
            {
                return null;
            }

            return value;
        }

        private static double? SanitizeDimension(double? value)
        {
            if (!value.HasValue || !IsFiniteDimension(value.Value))
            {
                return null;
            }

            return value;
        }

        public static void CaptureAllBounds(
            xxCaldenixSE preferences,
            Window mainWindow,
            Window wizardWindow,
            Window statusWindow)
        {
            // The main window is always captured; the wizard and status windows only while
            // visible, so a hidden one does not overwrite its saved bounds.
            CaptureMainBounds(preferences, mainWindow);

            if (wizardWindow != null && wizardWindow.IsVisible)
            {
                CaptureWizardBounds(preferences, wizardWindow);
            }

            if (statusWindow != null && statusWindow.IsVisible)
            {
                CaptureStatusBounds(preferences, statusWindow);
            }
        }

        /// <summary>
        /// Hooks debounced save on move/resize and final save on <see cref="Window.Closing"/>.
        /// </summary>
        public static void RegisterDebouncedSave(Window window, Action saveAction)
        {
            if (window == null || saveAction == null)
            {
                return;
            }

            // Captured by the two local functions and the event lambdas below; created on the
            // first move or resize, giving one timer per registered window.
            DispatcherTimer debounceTimer = null;

            void ScheduleSave()
            {
                if (debounceTimer == null)
                {
                    debounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(SaveDebounceMilliseconds)
                    };
                }

                // Stop then Start restarts the interval, so a burst of moves saves once, 400 ms
                // after the last one; removing the handler before adding it keeps exactly one
                // subscription.
                debounceTimer.Stop();
                debounceTimer.Tick -= OnDebounceTick;
                debounceTimer.Tick += OnDebounceTick;
                debounceTimer.Start();
            }

            void OnDebounceTick(object sender, EventArgs e)
            {
                // Stopped and unhooked before saving, so the timer fires once per quiet period
                // rather than repeating.
                debounceTimer.Stop();
                debounceTimer.Tick -= OnDebounceTick;
                saveAction();
            }

            window.LocationChanged += (_, _) => ScheduleSave();
            window.SizeChanged += (_, _) => ScheduleSave();
            // Closing saves at once, without waiting for the debounce, so the final bounds are not
            // lost.
            window.Closing += (_, _) => saveAction();
        }
    }
}
