using System.Linq;
using System.Windows;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Melrenex;
using Convert2IDML.WindowsForms;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// The licence state every window asks about: the "licenseActivated" and "licenseStatus"
    /// application properties that startup, activation and deactivation set, judged by the rules in
    /// <see cref="LicensePreviewState"/>. A missing or mistyped property counts as no licence.
    /// </summary>
    public static class ApplicationLicenseHelper
    {
        public static bool IsLicensed() => LicensePreviewState.IsLicensed(LicenseActivated(), LicenseStatus());

        public static bool IsPreviewMode() => LicensePreviewState.IsPreviewMode(LicenseActivated(), LicenseStatus());

        /// <summary>True while a licence token can be read, expired or not; it can then be deactivated.</summary>
        public static bool HasReadableInstalledLicense() => LicensePreviewState.ShowsDeactivateMenu(LicenseStatus());

        /// <summary>
        /// True when licensed. Otherwise the blocked action is recorded, the activation window is
        /// shown, and false tells the caller not to go on.
        /// </summary>
        public static bool RequireLicenseOrShowActivation(string action)
        {
            if (IsLicensed())
                return true;

            ConversionWizardAnalytics.RecordPreviewModeActionBlocked(action);
            ShowActivation(false);
            return false;
        }

        /// <summary>
        /// Shows the activation window and waits for it to close, so callers can check the licence
        /// again afterwards. Unless forced, nothing is shown while licensed; an activation window
        /// that is already open is brought forward instead of opening a second one.
        /// </summary>
        public static void ShowActivation(bool force)
        {
            var application = Application.Current;
            if (application == null || (!force && IsLicensed()))
                return;

            var windows = application.Windows.OfType<Window>().ToList();
            var openActivation = windows.OfType<LicenseRegistration>().FirstOrDefault();
            if (openActivation != null)
            {
                openActivation.Activate();
                return;
            }

            var mainWindow = windows.OfType<MainWindow>().FirstOrDefault();
            var owner = windows.FirstOrDefault(w => w.IsActive) ?? (mainWindow?.IsVisible == true ? mainWindow : null);
            var activation = new LicenseRegistration(mainWindow, isStartupGate: false);
            if (owner != null)
            {
                activation.Owner = owner;
                activation.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                activation.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            activation.ShowDialog();
        }

        /// <summary>Brings the preview hints and licence menu items of every open window up to date.</summary>
        public static void RefreshAllPreviewPresentation()
        {
            if (Application.Current == null)
                return;

            foreach (var mainWindow in Application.Current.Windows.OfType<MainWindow>())
                mainWindow.RefreshPreviewPresentation();

            ConversionWizardService.Instance.RefreshLicensePresentation();
        }

        private static bool LicenseActivated() =>
            Application.Current?.Properties["licenseActivated"] is true;

        private static MzActivationResults LicenseStatus() =>
            Application.Current?.Properties["licenseStatus"] as MzActivationResults;
    }
}
