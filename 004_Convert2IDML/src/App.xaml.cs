/*
 * Starts the WPF application: the constructor creates the settings object and preloads native
 * libraries, then the Startup handler claims the single running instance, prepares the log in the
 * Documents folder, loads the JSON settings from LocalLow, and builds Serilog and the service
 * container. It then applies the theme and checks the license before passing control, with a
 * splash screen, to StartupOrchestrator. Shared state moves through Application.Current.Properties
 * keys such as "XXMMAKRZSEAPPSETTINGS", "startupArgList", "licenseStatus" and "tokenPath".
 * BuildConfig has to run before the theme is applied, because it loads the settings the theme
 * reads. Files sent by later launches go straight to the loaded main window, or wait in a queue
 * until DeliverPendingSecondInstanceFiles drains it. A startup exception is logged and the
 * application is shut down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Utilities;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.WindowsForms;
using Convert2IDML.Melrenex;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using MessageBox = System.Windows.MessageBox;
using SplashScreen = Convert2IDML.WindowsForms.SplashScreen;
using UpgradeNotification = Convert2IDML.WindowsForms.UpgradeNotification;
using MzValidation = Convert2IDML.Melrenex.MzValidation;

namespace Convert2IDML
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Plain-text failure log, written into the regular log folder or, if that folder was never
        /// computed, under the temp folder.
        /// </summary>
        private const string StartupErrorsLogFileName = "startup_errors.log";

        /// <summary>
        /// Built in App_OnStartup and null until then, so anything that resolves services needs
        /// startup to have reached the container build.
        /// </summary>
        private ServiceProvider _serviceProvider;
        /// <summary>
        /// Created in the constructor; it supplies the directory, file and display names behind the
        /// log, settings and license paths, and BuildConfig stores the loaded settings on it.
        /// </summary>
        private IC2IdmlBase _c2IdmlBaseSettings;
        private ISettingsService _applicationPreferencesService;
        private ActivationData _newActivationData;
        /// <summary>
        /// Kept so the file handoff server starts under the same name that TryAcquireSingleInstance
        /// used.
        /// </summary>
        private string _singleInstanceMutexName;
        /// <summary>
        /// Forwarded file paths that arrived before the main window was loaded; every read or write
        /// locks the list itself.
        /// </summary>
        private readonly List<string> _pendingSecondInstanceFiles = new();

        public App()
        {
            // Runs first so Application.Properties holds the settings object as soon as the App
            // exists.
            SetC2IdmlApplicationType();

            // A preload failure is only traced as a warning, so startup continues without it.
            try
            {
                NativePreloader.SetDllImportResolver();
                NativePreloader.PreloadAll();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Native library preload failed: {0}", ex.Message);
            }
            
        }

        // Used to get information from config file necessary to process additional files
        public void SetC2IdmlApplicationType()
        {
            _c2IdmlBaseSettings = new FenleLioSEBase();
            // Shares this same instance through Application.Properties; BuildConfig stores it
            // again once the settings are filled in.
            Current.Properties["XXMMAKRZSEAPPSETTINGS"] = _c2IdmlBaseSettings;
        }

        /// <summary>
        /// With no arguments the "startupArgList" key is never set, so readers must handle it being
        /// absent rather than empty.
        /// </summary>
        private void CreateStartupFileArgList(StartupEventArgs e)
        {
            var argList = new List<string>();
            if (e.Args.Length > 0)
            {
                foreach (var filePath in e.Args)
                {
                    argList.Add(filePath);
                }

                Current.Properties["startupArgList"] = argList;
            }
        }

        /// <summary>
        /// Every await uses ConfigureAwait(true), so the rest of the handler stays on the UI
        /// dispatcher thread that owns the splash window.
        /// </summary>
        private async void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Declared outside the try so the catch can choose where the failure log goes; null
            // means the failure came before the log folder was known, and the temp fallback is
            // used.
            string logDirectoryOnly = null;
            string strLogFilePath = null;
            SplashScreen splash = null;

            try
            {
                // Single-instance: second launch with files hands off to the already running app.
                var currentProcess = Process.GetCurrentProcess();
                // For example, a process named "Convert2IDML" gives Global\Talvevia_Convert2IDML.
                _singleInstanceMutexName = $@"Global\Talvevia_{currentProcess.ProcessName}";
                // If another instance already holds the name, this one exits before it touches
                // logs or settings; the forwarded flag is not used here.
                if (!SingleInstanceHelper.TryAcquireSingleInstance(
                        _singleInstanceMutexName,
                        e.Args,
                        out bool forwardedToExistingInstance))
                {
                    Current.Shutdown();
                    return;
                }

                var logUtilities = new LogUtilities();
                var docPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var systemLogDirectory = $"Talvevia\\{_c2IdmlBaseSettings.DocumentDirectoryName()}";
                var systemLogFileName = _c2IdmlBaseSettings.LogFileName();

                logDirectoryOnly = $"{docPath}\\{systemLogDirectory}";
                strLogFilePath = $"{docPath}\\{systemLogDirectory}\\{systemLogFileName}";
                
                // See if the log needs to be trimmed down before launching Serilog logger
                logUtilities.TrimLogFile(strLogFilePath);

                // Get file arguments passed from launching file
                CreateStartupFileArgList(e);

                // Created before the logger is configured, so the file sink's folder exists.
                if (!Directory.Exists(logDirectoryOnly))
                {
                    Directory.CreateDirectory(logDirectoryOnly);
                }

                var config = new ConfigurationBuilder();
                // Besides registering the JSON source, this loads the application settings into
                // _c2IdmlBaseSettings, which the theme code below reads.
                BuildConfig(config);

                var configuration = config.Build();

                // Settings come from the configuration first, then a file sink is added: one file
                // that never rolls, opened unshared, capped at 1073741824 bytes (1024^3, or 1
                // GiB).
                Log.Logger = new LoggerConfiguration()
                    .ReadFrom.Configuration(configuration)
                    .Enrich.FromLogContext()
                    .WriteTo.File(
                        strLogFilePath,
                        rollingInterval: RollingInterval.Infinite,
                        shared: false,
                        retainedFileCountLimit: 31,
                        fileSizeLimitBytes: 1073741824L)
                    .CreateLogger();

                Host.CreateDefaultBuilder()
                    .UseSerilog()
                    .Build()
                    .Dispose();

                // Receives the built configuration and the Serilog logger just created; every
                // registration is a singleton.
                var services = new ServiceCollection();
                ConfigureServices(services, configuration, Log.Logger);
                _serviceProvider = services.BuildServiceProvider();

                ThemeManager.Initialize();
                WindowChromeTheme.Initialize();
                // AppearanceMode reaches ParseAppearanceMode as null when no settings were loaded.
                ThemeManager.ApplyTheme(
                    ThemeManager.ParseAppearanceMode(
                        _c2IdmlBaseSettings.GetCurrentApplicationSettings()?.AppearanceMode));

                ILogService logService = _serviceProvider.GetService<ILogService>();
                logService.AddInformationEntry("Startup: theme applied");

                ConversionWizardConversionCoordinator wizardCoordinator =
                    _serviceProvider.GetService<ConversionWizardConversionCoordinator>();
                // Registered before either startup path runs, so the wizard service has its
                // coordinator before any window can use it.
                ConversionWizardService.Instance.RegisterCoordinator(wizardCoordinator);

                // Reset on every start, before the license check and the orchestrator run.
                Current.Properties["newTokenDownloaded"] = false;
                Current.Properties["licenseActivated"] = false;

                var activationResults = CheckForValidLicense();
                Current.Properties["licenseStatus"] = activationResults;

                var startup = new StartupOrchestrator(
                    _serviceProvider,
                    _c2IdmlBaseSettings,
                    logService);

                // An unreadable token means neither the serial check nor the enterprise check
                // succeeded, and the app takes the unlicensed preview path.
                if (!activationResults.tokenIsReadable)
                {
                    Current.Properties["initialActivation"] = false;
                    // Explicit mode keeps the process alive when the splash, the first window
                    // shown, closes; from here on only an explicit Shutdown ends the app.
                    Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                    // Started only after this process owns the instance name and before the
                    // splash, so files from later launches are taken in and queued during startup.
                    SingleInstanceHelper.StartFileHandoffServer(
                        _singleInstanceMutexName,
                        HandleSecondInstanceFileHandoff);

                    splash = new SplashScreen(_c2IdmlBaseSettings);
                    splash.Show();
                    logService.AddInformationEntry("Startup: splash shown (unlicensed preview)");
                    await startup.RunUnlicensedStartupAsync(splash).ConfigureAwait(true);
                    // Cleared once the orchestrator returns, so the catch only handles a splash
                    // that is still this method's to close.
                    splash = null;
                    return;
                }

                Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                SingleInstanceHelper.StartFileHandoffServer(
                    _singleInstanceMutexName,
                    HandleSecondInstanceFileHandoff);

                splash = new SplashScreen(_c2IdmlBaseSettings);
                splash.Show();
                logService.AddInformationEntry("Startup: splash shown");
                await startup.RunLicensedStartupAsync(splash, activationResults).ConfigureAwait(true);
                splash = null;
            }
            catch (Exception ex)
            {
                // Failures with a splash showing also get a message box; earlier failures reach
                // only the logs.
                bool splashWasShowing = splash != null;
                splash?.PrepareToClose();
                splash?.Close();
                LogStartupException(ex, logDirectoryOnly);
                if (splashWasShowing)
                {
                    MessageBox.Show(
                        "The application could not finish starting. Please check the log file for details.",
                        _c2IdmlBaseSettings?.ApplicationDisplayName() ?? "Application",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                // No window is left to end the application, so it is shut down in either
                // shutdown mode and the single-instance mutex is released.
                Current.Shutdown();
            }
        }

        /// <summary>
        /// The handoff server calls this, possibly off the UI thread. BeginInvoke moves the work to
        /// the dispatcher and returns at once, and a null or empty array is ignored.
        /// </summary>
        private void HandleSecondInstanceFileHandoff(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
            {
                return;
            }

            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A window that exists but is not loaded yet still gets its files queued, not
                // delivered.
                if (Current.MainWindow is MainWindow mainWindow && mainWindow.IsLoaded)
                {
                    mainWindow.HandleSecondInstanceFileHandoff(filePaths);
                }
                else
                {
                    lock (_pendingSecondInstanceFiles)
                    {
                        _pendingSecondInstanceFiles.AddRange(filePaths);
                    }
                }
            }));
        }

        /// <summary>
        /// Copies and clears the queue under the lock, then delivers outside it so the window's
        /// handling never holds the lock; an empty queue returns without calling the window.
        /// </summary>
        internal void DeliverPendingSecondInstanceFiles(MainWindow mainWindow)
        {
            string[] pending;
            lock (_pendingSecondInstanceFiles)
            {
                if (_pendingSecondInstanceFiles.Count == 0)
                {
                    return;
                }

                pending = _pendingSecondInstanceFiles.ToArray();
                _pendingSecondInstanceFiles.Clear();
            }

            mainWindow.HandleSecondInstanceFileHandoff(pending);
        }

        private static string GetStartupFallbackLogPath(IC2IdmlBase appSettings)
        {
            var appDir = appSettings?.DocumentDirectoryName() ?? "Convert2IDML";
            var fallbackDir = Path.Combine(Path.GetTempPath(), "Talvevia", appDir);
            return Path.Combine(fallbackDir, StartupErrorsLogFileName);
        }

        /// <summary>
        /// Records the failure three separate ways (Trace, Serilog and an appended text file), so a
        /// failure in one still leaves the others.
        /// </summary>
        private void LogStartupException(Exception ex, string logDirectoryOnly)
        {
            var detail = ex.ToString();
            // "O" is the round-trip ISO 8601 format, so entries sort and parse without ambiguity.
            var shortMessage = $"{DateTime.Now:O} Startup failed: {ex.Message}";
            Trace.TraceError("{0}{1}{2}", shortMessage, Environment.NewLine, detail);

            try
            {
                if (Log.Logger != null)
                {
                    Log.Fatal(ex, "Startup failed");
                    // CloseAndFlush writes any buffered events before the app shuts down.
                    Log.CloseAndFlush();
                }
            }
            catch
            {
                // best-effort: the startup failure must still reach the startup error log
            }

            // Uses the Documents log folder when startup got that far, and the temp fallback
            // otherwise.
            var logPath = !string.IsNullOrEmpty(logDirectoryOnly)
                ? Path.Combine(logDirectoryOnly, StartupErrorsLogFileName)
                : GetStartupFallbackLogPath(_c2IdmlBaseSettings);

            try
            {
                var directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // AppendAllText creates the file if it is missing, so repeated failed starts build
                // up in one file.
                File.AppendAllText(logPath, shortMessage + Environment.NewLine + detail + Environment.NewLine);
            }
            catch (Exception writeEx)
            {
                // If the file can't be written, this trace entry is the only place the path and
                // the message are kept.
                Trace.TraceError(
                    "{0}{1}Failed to write startup error log to {2}: {3}",
                    shortMessage,
                    Environment.NewLine,
                    logPath,
                    writeEx.Message);
            }
        }

        private void SubmitActivation()
        {
            var mainWindow = _serviceProvider.GetService<MainWindow>();
            var activation = new MzActivation(_newActivationData, mainWindow);
            try
            {
                activation.SubmitActivation();
            }
            catch (Exception)
            {
                
            }
        }

        // Checks to see if activation token is valid and not expired either as a searial license or enterprise AD
        private MzActivationResults CheckForValidLicense()
        {
            // The serial check runs first; the enterprise check runs only when the serial token
            // was unreadable.
            MzActivationResults vMzActivationResults = isFenleLioLicenseValid();
            return vMzActivationResults;
        }
        
        private string GetAppSettingsDirectory()
        {
            var appDataLocalLow = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                .Replace("Roaming", "LocalLow");
            var appDir = "Talvevia\\" + _c2IdmlBaseSettings.DocumentDirectoryName();
            return appDataLocalLow + "\\" + appDir + "\\";
        }

        private MzActivationResults isFenleLioLicenseValid()
        {
            var vMzValidation = new MzValidation();
            var appSettingsDirectory = GetAppSettingsDirectory();
            
            // Stored before validation runs, so later code can find the token folder whatever the
            // result is.
            Application.Current.Properties["tokenPath"] = appSettingsDirectory;
            MzActivationResults vMzActivationResults = vMzValidation.IsFenleLioLicenseActive(appSettingsDirectory);

            // When it runs, the enterprise result replaces the serial result entirely.
            if (!vMzActivationResults.tokenIsReadable)
            {
                vMzActivationResults = vMzValidation.IsFenleLioEnterpriseLicenseActive(appSettingsDirectory);
            }

            return vMzActivationResults;
        }

        private void BuildConfig(IConfigurationBuilder builder)
        {
            // Same LocalLow base as GetAppSettingsDirectory, but the path is joined with
            // Path.Combine and has no trailing separator.
            var appDataLocalLow = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                .Replace("Roaming", "LocalLow");
            var systemLogDirectory = "Talvevia\\"+_c2IdmlBaseSettings.DocumentDirectoryName();

            // The settings template ships in the install folder; copy to LocalLow on first run.
            var configPath = AppSettingsFileStartup.CopyTemplateIfMissing(
                Path.Combine(appDataLocalLow, systemLogDirectory),
                _c2IdmlBaseSettings.AppSettingsFileName(),
                Path.Combine(AppContext.BaseDirectory, _c2IdmlBaseSettings.AppSettingsFileName()));
            // optional: true keeps Build from throwing if the copied file is still missing.
            builder.AddJsonFile(configPath, optional: true);

            // Stores the resolved path so other code can find the same settings file.
            _c2IdmlBaseSettings.SetAppSettingsFilePathName(configPath);

            // The file is read again through PreferencesManager; this copy is what the theme and
            // later settings reads use.
            var appSettings = new Convert2IDML.SettingUtilities.PreferencesManager(configPath);
            var xxCaldenixSeSettings = appSettings.ReadXxCaldenixSEAppSettings();

            _c2IdmlBaseSettings.SetCurrentApplicationSettings(xxCaldenixSeSettings);
            Current.Properties["XXMMAKRZSEAPPSETTINGS"] = _c2IdmlBaseSettings;
        }

        private void ConfigureServices(IServiceCollection services, IConfiguration config, ILogger logger)
        {
            // The factory lambdas run on first resolve, so each service gets the logger and
            // configuration passed to this method.
            services.AddSingleton<ILogService>(provider => new LogService(logger));
            services.AddSingleton<ISettingsService>(provider => new SettingsService(config));
            services.AddSingleton<UpgradeNotification>();
            services.AddSingleton<MainWindow>();
            services.AddSingleton<LicenseRegistration>();
            // The container makes its own FenleLioSEBase, separate from the one in
            // Application.Properties, so settings loaded in BuildConfig are not on the injected
            // instance.
            services.AddSingleton<IC2IdmlBase>(provider => new FenleLioSEBase());
            // Takes Current.Dispatcher at resolve time, which is the UI thread's dispatcher.
            services.AddSingleton<ConversionWizardConversionCoordinator>(provider =>
                new ConversionWizardConversionCoordinator(
                    Current.Dispatcher,
                    provider.GetService<ILogService>()));
        }

        /// <summary>
        /// Sets static preference flags from matching argument words; it shows the argument count,
        /// plus each argument it does not recognise, in a message box.
        /// </summary>
        private void ConfigureStartupArguments(string[] argumentArray)
        {
            int iArgumentCount = argumentArray.Length;
            MessageBox.Show(iArgumentCount.ToString());

            if (argumentArray.Length >= 1)
            {
                // loop thru arguments
                foreach (var argument in argumentArray)
                {
                    // == compares ordinally and case-sensitively, so "DelayMode" falls through to
                    // the final else.
                    if (argument == "delaymode")
                    {
                        ApplicationConfigurationPreferences.DelayMode = true;
                    }
                    else if (argument == "logdetailmode")
                    {
                        ApplicationConfigurationPreferences.LogDetailErrorMode = true;
                    }
                    else if (argument == "logmode")
                    {
                        ApplicationConfigurationPreferences.LogMode = true;
                    }
                    else
                    {
                        MessageBox.Show(argument);
                    }
                }
            }
        }
    }
}
