/*
 * Runs the two startup paths once the splash is visible. Both resolve MainWindow from the service
 * provider, keep the splash as Application.MainWindow while building, start an analytics session
 * and close the splash before showing anything. The licensed path also runs a token check on the
 * dispatcher, rebuilds the license status from the refreshed token, stores it in
 * Application.Current.Properties["licenseStatus"], then routes to About, the main window with an
 * optional Registration window, or InvalidActivation. ShutdownMode becomes OnMainWindowClose only
 * when the main window is shown; the other routes use explicit shutdown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Convert2IDML;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Countly;
using Convert2IDML.Melrenex;
using Convert2IDML.Search;
using Convert2IDML.WindowsForms;
using SplashScreen = Convert2IDML.WindowsForms.SplashScreen;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Creates the main window behind the splash and decides, from the license status,
    /// which window is shown first once the splash closes.
    /// </summary>
    internal sealed class StartupOrchestrator
    {
        /// <summary>
        /// Source of the MainWindow instance both startup paths build on.
        /// </summary>
        private readonly ServiceProvider _serviceProvider;
        private readonly IC2IdmlBase _appSettings;
        private readonly ILogService _logService;

        public StartupOrchestrator(ServiceProvider serviceProvider, IC2IdmlBase appSettings, ILogService logService)
        {
            _serviceProvider = serviceProvider;
            _appSettings = appSettings;
            _logService = logService;
        }

        /// <summary>
        /// Runs synchronously without any license check and returns an already completed task.
        /// </summary>
        public Task RunUnlicensedStartupAsync(SplashScreen splash)
        {
            splash.SetStatusMessage("Starting…");
            _logService.AddInformationEntry("Startup: unlicensed — creating main window");
            splash.SetStatusMessage("Loading…");

            var mainWindow = _serviceProvider.GetService<MainWindow>();
            _logService.AddInformationEntry("Startup: main window constructed");
            // The unlicensed path syncs the product before the splash closes; the licensed path
            // does it after its license check.
            WindowsSearchLicense.SyncCurrentProduct(mainWindow!);
            Application.Current.MainWindow = splash;

            var analytics = new CountlyAnalytics(mainWindow!);
            analytics.BeginSession();
            _logService.AddInformationEntry("Startup: analytics session started (unlicensed preview)");

            // The splash closes before the main window is shown and becomes
            // Application.MainWindow.
            CloseSplash(splash);

            _logService.AddInformationEntry("Startup: showing main window (preview mode)");
            mainWindow!.Show();
            Application.Current.MainWindow = mainWindow;
            // From here, closing the main window ends the application.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            return Task.CompletedTask;
        }

        public async Task RunLicensedStartupAsync(SplashScreen splash, MzActivationResults initialStatus)
        {
            splash.SetStatusMessage("Starting…");
            _logService.AddInformationEntry("Startup: splash visible — creating main window");
            splash.SetStatusMessage("Loading…");

            var mainWindow = _serviceProvider.GetService<MainWindow>();
            _logService.AddInformationEntry("Startup: main window constructed");
            Application.Current.MainWindow = splash;

            var analytics = new CountlyAnalytics(mainWindow!);
            analytics.BeginSession();
            _logService.AddInformationEntry("Startup: analytics session started");

            splash.SetStatusMessage("Checking license…");
            _logService.AddInformationEntry("Startup: phone-home begin");
            // RunPhoneHome runs on the UI dispatcher; its bool decides whether a Registration
            // window opens next to the main window.
            bool showRegistrationForm = await Application.Current.Dispatcher.InvokeAsync(
                () => RunPhoneHome(mainWindow!));
            // Built after the check so it reads the token as it stands afterwards.
            MzActivationResults licenseStatus = BuildLicenseStatusAfterPhoneHome(mainWindow!, initialStatus);
            Application.Current.Properties["licenseStatus"] = licenseStatus;

            _logService.AddInformationEntry("Startup: phone-home complete");
            CloseSplash(splash);

            WindowsSearchLicense.SyncCurrentProduct(mainWindow!);

            RouteToFirstInteractiveWindow(mainWindow!, licenseStatus, showRegistrationForm);
        }

        private static bool RunPhoneHome(MainWindow mainWindow)
        {
            MzNotify mzNotify = new(mainWindow);
            // The result becomes showRegistrationForm in RunLicensedStartupAsync.
            return mzNotify.TokenClassStart();
        }

        private static MzActivationResults BuildLicenseStatusAfterPhoneHome(
            MainWindow mainWindow,
            MzActivationResults initialStatus)
        {
            // Only these two flags come from initialStatus; both expiry flags are recomputed from
            // the token below.
            MzActivationResults licenseStatus = new()
            {
                tokenIsReadable = initialStatus.tokenIsReadable,
                isEnterpriseLicense = initialStatus.isEnterpriseLicense
            };

            MzUtilities utilities = new(mainWindow);
            TokenClass? updatedToken = utilities.GetMzTokData();

            // A missing token or an expiration of 0 counts as date-expired.
            if (updatedToken == null || updatedToken.token.expiration == 0)
            {
                licenseStatus.dateIsExpired = true;
            }
            else
            {
                // expiration is seconds since the Unix epoch, e.g. 86400 means one day after it,
                // compared against local time.
                licenseStatus.dateIsExpired = DateTime.Now > ConvertMacToWindowsDate(updatedToken.token.expiration);
            }

            // A null token gives dateIsExpired true and isHardExpired false, which routes to the
            // soft-expired About dialog.
            licenseStatus.isHardExpired = updatedToken != null && updatedToken.token.hardexpired;
            return licenseStatus;
        }

        /// <summary>
        /// Treats the value as seconds after the Unix epoch in UTC and returns local time, matching
        /// the DateTime.Now comparison.
        /// </summary>
        private static DateTime ConvertMacToWindowsDate(double seconds)
        {
            DateTime utcTime = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return utcTime.AddSeconds(seconds).ToLocalTime();
        }

        private static void CloseSplash(SplashScreen? splash)
        {
            if (splash == null)
                return;
            // PrepareToClose runs before Close on every path through here.
            splash.PrepareToClose();
            splash.Close();
        }

        /// <summary>
        /// Three outcomes: soft-expired shows About modally, valid shows the main window, and
        /// anything hard-expired shows InvalidActivation modally.
        /// </summary>
        private void RouteToFirstInteractiveWindow(
            MainWindow mainWindow,
            MzActivationResults licenseStatus,
            bool showRegistrationForm)
        {
            // Explicit shutdown keeps the app alive across the modal About dialog; the
            // shutdownOnExit property is left for other code to act on.
            if (licenseStatus.dateIsExpired && !licenseStatus.isHardExpired)
            {
                _logService.AddInformationEntry("Startup: soft-expired license — showing About");
                Application.Current.Properties["shutdownOnExit"] = true;
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                new About(mainWindow).ShowDialog();
                return;
            }

            if (!licenseStatus.dateIsExpired && !licenseStatus.isHardExpired)
            {
                _logService.AddInformationEntry("Startup: valid license — showing main window");
                // Registration is shown non-modally, before the main window.
                if (showRegistrationForm)
                {
                    Registration registrationWindow = new(mainWindow);
                    registrationWindow.Show();
                }

                mainWindow.Show();
                Application.Current.MainWindow = mainWindow;
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                return;
            }

            // Reached whenever isHardExpired is true, whatever the date state.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _logService.AddInformationEntry("Startup: hard-expired or invalid license — showing InvalidActivation");
            new InvalidActivation
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            }.ShowDialog();
        }
    }
}
