/*
 * Drives the converter's main window. It gathers files from drag and drop, the open dialog, the
 * recent file menu, startup arguments and a second running instance, checks them against the
 * current build and the license, and passes what remains to FileConversion. Progress for each file
 * lives in a Guid-keyed dictionary; StatusDispatcher events update it and then broadcast the whole
 * list back out. The settings controls take their state from one shared preferences object at
 * startup, and each change is written straight back to disk. Window bounds, the recent file list
 * and the output location stay in step with that same object, and a file validator is created
 * lazily and released when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Countly;
using Convert2IDML.Entities;
using Convert2IDML.FileConversionSE;
using Convert2IDML.Search;
using Convert2IDML.Utilities;
using Convert2IDML.WindowsForms;
using Microsoft.Win32;
using CompatibleApplications = Convert2IDML.Utilities.CompatibleApplications;




namespace Convert2IDML
{
  	/// <summary>
  	/// Interaction logic for MainWindow.xaml
  	/// </summary>
  	public partial class MainWindow : System.Windows.Window
    {
		#region Initialization

        private List<FileData> _theFileData = new List<FileData>();
        /// <summary>
        /// Set from outside through IsFileProcessing. When it is true, closing the window first
        /// asks the user whether to quit.
        /// </summary>
        private bool _isFileProcessing;
        /// <summary>
        /// Holds the one open search index window. Its Closed handler sets this back to null, so
        /// the next menu click creates a new window.
        /// </summary>
        private SearchIndexWindow _searchIndexWindow;
        /// <summary>
        /// Source of every conversion status event this window handles. RegisterApplicationEvents
        /// subscribes to this instance once, in the constructor.
        /// </summary>
        private StatusDispatcher _fileStatusUpdateDispatcher = new StatusDispatcher();
	    /// <summary>
	    /// Raises ApplicationSettingsUpdateEvent when the preferences dialog commits changes. The
	    /// handler saves the new object and makes it the current preferences.
	    /// </summary>
	    private ApplicationSettingsDispatcher _applicationSettingsDispatcher = new ApplicationSettingsDispatcher();
	    /// <summary>
	    /// Shared preferences object. Each settings handler writes one field into it and then saves
	    /// the whole object to disk. Any other holder of the same reference sees the edit at once.
	    /// </summary>
	    private xxCaldenixSE _applicationPreferences;
	    private ILogService _loggingService;
	    private IC2IdmlBase _c2IdmlApplication;
	    /// <summary>
	    /// Conversion progress for each file, keyed by the file's Guid. The status handlers index
	    /// it directly, so an id that was never added throws KeyNotFoundException.
	    /// </summary>
	    private readonly Dictionary<Guid, FileTracking> _fileTracking = new Dictionary<Guid, FileTracking>();
	    private ConversionStatus _statusWindow;
	    /// <summary>
	    /// Can be repointed through FileConversionTrackingDictionary. Even then,
	    /// GetAuthoritativeQueueSnapshot lets entries from _fileTracking win on any shared key.
	    /// </summary>
	    private Dictionary<Guid, FileTracking> _fileConversionTrackingDictionary;
	    private List<ApplicationUsedToOpen> _listOfIdmlCompatibleApplications = new List<ApplicationUsedToOpen>();
	    /// <summary>
	    /// Recent file paths with the oldest at the head. AddFilesToRecentFileListQueue caps it at
	    /// ten. It stays null until SetupRecentFileListQueue runs, and the recent menu code depends
	    /// on it.
	    /// </summary>
	    private Queue<string> _recentFileList;
	    /// <summary>
	    /// Read and written only through EnsureMainWindowFileValidator and
	    /// DisposeMainWindowFileValidator. Both use Interlocked operations, so creation and release
	    /// cannot hand out or dispose the same instance twice.
	    /// </summary>
	    private MainWindowFileValidator _mainWindowFileValidator;

	    /// <summary>
	    /// Returns the shared object itself, not a copy. Edits made through it are visible here and
	    /// reach disk with the next settings save.
	    /// </summary>
	    public xxCaldenixSE ApplicationPreferences
	    {
		    get { return _applicationPreferences; }
		    set { _applicationPreferences = value; }
	    }

	    /// <summary>
	    /// Write-only. ApplicationClosingProcess is the only reader of the value it sets.
	    /// </summary>
	    public bool IsFileProcessing
	    {
		    set { _isFileProcessing = value; }
	    }

	    /// <summary>
	    /// True while this window pushes saved settings into the output radio buttons. The Checked
	    /// handlers test it and then skip calling OutputLocationSettings.Save, so they do not write
	    /// the same value back.
	    /// </summary>
	    private bool _syncingOutputLocation;
	    /// <summary>
	    /// Keeps OnSharedOutputLocationChanged from being attached to
	    /// OutputLocationSettings.OutputLocationChanged more than once.
	    /// </summary>
	    private bool _outputLocationChangedSubscribed;
	    
        /// <summary>
        /// Starts as an empty list and is replaced on the UI thread when the background scan
        /// finishes. Until then the open-with menu offers only the manual choice.
        /// </summary>
        private List<CompatibleApplications> _compatibleIdmlApplications;
        /// <summary>
        /// Root of the Program Files path. For example, C:\Program Files gives C:\.
        /// </summary>
        private string _driveLetterForCompatibleApps;
        private double _statusWindowLeftOffset;
        private double _statusWindowTopOffset;

        /// <summary>
        /// The order of steps matters here. Controls exist only after InitializeComponent. The host
        /// object must be read before anything asks it for strings or settings. Preferences must be
        /// loaded before PerformSettingsInitializeTasks and RestoreMainWindowBounds read them.
        /// </summary>
        public MainWindow(ILogService loggingService)
        {
            InitializeComponent();
            _loggingService                  = loggingService;
            // A missing host entry makes the cast yield null, which then raises
            // InvalidOperationException, so the window cannot be built without it.
            _c2IdmlApplication               = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"]
                ?? throw new InvalidOperationException("Application host settings are not initialized.");
            // A null result falls back to a new default preferences object, so later reads of
            // _applicationPreferences never see null.
            _applicationPreferences          = _c2IdmlApplication.GetCurrentApplicationSettings() ?? new xxCaldenixSE();
            txtFileDropMessageFileTypes.Text = _c2IdmlApplication.DisplayStringForDragAndDropAreaLineTwo();
            UpdateDropZonePreviewHint();
            Title                            = _c2IdmlApplication.ApplicationDisplayName();
            ApplyMainWindowIcon();
            ApplySearchIndexMenu();
            _loggingService.AddInformationEntry(_c2IdmlApplication.ApplicationDisplayName() + " starting");
            // Status and settings handlers are wired here, before any file can be submitted
            // through this window.
            RegisterApplicationEvents();
            _loggingService.AddInformationEntry("Application Events Registered");
            PerformSettingsInitializeTasks();
            RestoreMainWindowBounds();
            // Later moves and resizes of the main window reach PersistWindowLayoutPreferences
            // through the debounced save helper.
            WindowLayoutPreferences.RegisterDebouncedSave(this, PersistWindowLayoutPreferences);
            _loggingService.AddInformationEntry("Preferences Initialized");
            SetupTalveviaFenleLioOutputDirectory();
            _loggingService.AddInformationEntry("Application Output Directories Configured");
            // The initial status window offsets come from constants. Callers can change them later
            // through the public offset properties.
            _statusWindowLeftOffset                = FenleLioSeConstants.STATUS_WINDOW_LEFT_OFFSET;
            _statusWindowTopOffset                 = FenleLioSeConstants.STATUS_WINDOW_TOP_OFFSET;
            // FileConversion fills this queue and the status handlers index _fileTracking by its
            // ids, so both names hold the one queue.
            _fileConversionTrackingDictionary      = _fileTracking;
            _compatibleIdmlApplications            = new List<CompatibleApplications>();
            // Environment.GetEnvironmentVariable reads the Program Files folder. Only its root is
            // kept, for use with the compatible application list.
            var fileInfo                           = new FileInfo(Environment.GetEnvironmentVariable("ProgramFiles"));
            _driveLetterForCompatibleApps          = Path.GetPathRoot(fileInfo.FullName);
            DataContext                            = new MenuKeyboardCommandContext();
            // Opens the registration window when startup left a non-empty registration key in the
            // application properties.
            CheckRegistrationWindow();
            // The wizard menu item is shown only when the wizard feature is enabled.
            if (ConversionWizardAvailability.IsEnabled)
                mnuItemConversionWizard.Visibility = Visibility.Visible;
            // Steps that need a loaded window are deferred to OnMainWindowLoaded: handing over
            // files, converting startup arguments, showing the wizard and scanning for
            // applications.
            Loaded += OnMainWindowLoaded;
            // Some visuals are built in code rather than taken from styles. They are rebuilt on
            // each theme change.
            ThemeManager.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Runs once the window has loaded. Startup files are converted before the wizard may
        /// appear, and the scan for compatible applications starts last.
        /// </summary>
        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            RefreshHelpLicenseItem();

            // Deliver any file paths that a secondary invocation handed over before the window was loaded.
            if (Application.Current is App app)
                app.DeliverPendingSecondInstanceFiles(this);

            ProcessStartupArgList();
            TryShowConversionWizardOnStartup();
            StartCompatibleAppsBackgroundScan();
        }

        private void StartCompatibleAppsBackgroundScan()
        {
            // The reference is captured before the task starts, so the worker keeps using that
            // object even if the field is replaced while it runs.
            var preferencesSnapshot = _applicationPreferences;
            // The scan runs on a pool thread so that searching for applications does not block the
            // UI.
            _ = Task.Run(() =>
            {
                var findApps = new CompatibleIdmlApplications(preferencesSnapshot);
                var apps = findApps.FindCompatibleApps_V2();
                // BeginInvoke queues the assignment and the log entry on the UI thread without
                // waiting. The list field is therefore only ever replaced on the thread that reads
                // it in the menu handlers.
                Dispatcher.BeginInvoke(() =>
                {
                    _compatibleIdmlApplications = apps;
                    _loggingService.AddInformationEntry(
                        $"Compatible applications scan complete ({apps.Count} entries)");
                });
            });
        }

        /// <summary>
        /// Restores the pieces styled in code. The drop zone goes back to its idle brush and the
        /// recent menu is recreated. The browse button's local Background and Foreground are
        /// cleared so the new theme's values apply again.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            dropZone.Background = ThemeBrushes.DropZoneIdle;
            CreateRecentFileListMenus();
            btnBrowseIdmlOpenApplication.ClearValue(Control.BackgroundProperty);
            btnBrowseIdmlOpenApplication.ClearValue(Control.ForegroundProperty);
            UpdateDropZonePreviewHint();
        }

        /// <summary>
        /// Public entry point for other windows to refresh everything that depends on the license:
        /// the preview hint and the Activate or Deactivate menu text.
        /// </summary>
        public void RefreshPreviewPresentation()
        {
            UpdateDropZonePreviewHint();
            RefreshHelpLicenseItem();
        }

        public void RefreshHelpLicenseItem()
        {
            var hasLicense = ApplicationLicenseHelper.HasReadableInstalledLicense();
            // A readable installed license offers deactivation; otherwise the item offers
            // activation. The underscore marks the access key.
            mnuItemActivate.Header = hasLicense ? "_Deactivate..." : "_Activate...";
        }

        /// <summary>
        /// Takes paths handed over by another launch. Null or empty input does nothing. Otherwise
        /// the window is brought forward and the license is checked. StartConversion then drops
        /// missing files and checks the license again under its own tag.
        /// </summary>
        public void HandleSecondInstanceFileHandoff(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
                return;

            Activate();
            Focus();

            if (!ApplicationLicenseHelper.RequireLicenseOrShowActivation("ipc_handoff"))
                return;

            StartConversion(filePaths);
        }

        private void ApplyMainWindowIcon()
        {
            WindowBranding.ApplyProductIcon(this, _c2IdmlApplication);
        }

        private void UpdateDropZonePreviewHint()
        {
            // The activation hint under the drop text is shown only in preview mode, and collapsed
            // otherwise.
            txtFileDropActivationHint.Visibility = ApplicationLicenseHelper.IsPreviewMode()
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the startup argument list from the application properties. A value of another type
        /// makes the cast throw, and the method returns. A missing value is cast to null, Count
        /// then throws, and the second catch swallows it. Neither case stops startup.
        /// </summary>
        private void ProcessStartupArgList()
        {
            List<string> startArgsList;
            try
            {
                startArgsList = (List<string>)Application.Current.Properties["startupArgList"];
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                if (startArgsList.Count() > 0)
                {
                    StartConversion(startArgsList.ToArray());
                }
            }
            catch (Exception)
            {
                
            }

            
        }

        /// <summary>
        /// Any exception while reading the key or opening the window is swallowed, so the
        /// constructor goes on.
        /// </summary>
        private void CheckRegistrationWindow()
        {
            try
            {
                if (Application.Current.Properties["registrationKey"]
                    == null) return;

                if (Application.Current.Properties["registrationKey"]
                        .ToString()
                        .Length        > 0)
                {
                    // Shown without ShowDialog, so the main window stays usable while registration
                    // is open.
                    var registrationWindow = new Registration(this) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                    registrationWindow.Show();
                }
            }
            catch (Exception)
            {
            }
        }

#endregion

#region Actions

        public void ShowStatusWindowCmd()
        {
            ShowStatusWindow();
        }

        public void OpenFileForConversion()
        {
            OpenFilesForConversion();
        }

        /// <summary>
        /// Entry point for paths from the command line and from second instances. Null or empty
        /// input returns at once, then a license is required. Paths that do not exist are gathered
        /// for one message. Example: given a and b with b missing, the user is told b will be
        /// skipped and only a reaches StartFileConversion. If both are missing, a cancellation
        /// message is shown instead.
        /// </summary>
        public void StartConversion(string[] filesToBeconverted)
        {
            if (filesToBeconverted is null || filesToBeconverted.Length == 0) 
                return;

            if (!ApplicationLicenseHelper.RequireLicenseOrShowActivation("startup_args"))
                return;

            var missingFilePaths = string.Empty;
            var acceptedFilePathList = new List<string>();
            var invalidFilesInList = false;

            for (var i = 0; i < filesToBeconverted.Length; i++)
            {
                if (File.Exists(filesToBeconverted[i]))
                    acceptedFilePathList.Add(filesToBeconverted[i]);
                else
                {
                    invalidFilesInList = true;
                    // The separator is added only before the second and later names, giving "a, b"
                    // with no leading comma.
                    if (missingFilePaths != string.Empty) missingFilePaths += ", ";
                    missingFilePaths += filesToBeconverted[i];
                }
            }

            if (invalidFilesInList)
            {
                if (acceptedFilePathList.Count == 0)
                {
                    // Every path was missing, so the message says nothing will be converted and
                    // nothing further happens.
                    MessageBox.Show("The following file(s) submitted on the command line are invalid, and no conversion will occur: " + missingFilePaths+".", "Invalid Files Submitted - Conversion Cancelled", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("There are valid file(s) submitted on the command line that will be converted, but the following cannot be located and will not be converted: " + missingFilePaths+".", "Invalid Files Submitted", MessageBoxButton.OK);
                }
            }

            if (acceptedFilePathList.Count > 0)
                StartFileConversion(acceptedFilePathList.ToArray());
        }

        /// <summary>
        /// Changes the preference in memory only. Nothing is written to disk here.
        /// </summary>
        public void SetShowStatusWindow(bool displayStatus)
        {
            _applicationPreferences.ShowStatusOnConversionStart = displayStatus;
        }

	    /// <summary>
	    /// Builds the support link from the display name, with spaces encoded as %20, and opens it
	    /// in the default browser. Any exception ends in a generic message box instead of reaching
	    /// the caller.
	    /// </summary>
	    public void ShowReportIssue()
	    {
		    try
		    {
			    var utils        = new TalveviaSupport(this);
			    var applicationName     = _c2IdmlApplication.ApplicationDisplayName();
			    utils.GetSystemDefaultBrowser();
			    applicationName         = applicationName.Replace(" ", "%20");
			    var userName            = "";
			    userName                = userName.Replace(" ", "%20");
			    var urlToCallWith       = utils.GetSupportUrl(applicationName, userName);
			    utils.OpenInDefaultBrowser(urlToCallWith);
		    }
		    catch (Exception ex)
		    {
			    MessageBox.Show(
				    "An unexpected error has occurred while trying to open your browser and navigate toward Talvevia support.  Please try again.");
		    }
	    }

	    /// <summary>
	    /// Opens About as a modal window owned by this one. Its Left and Top are set to the screen
	    /// point of this window's content top-left corner.
	    /// </summary>
	    public void ShowAboutWindow()
	    {
		    var aboutWindow = new About(this)
		    {
			    Owner = this,
			    WindowStartupLocation = WindowStartupLocation.CenterOwner
		    };
		    var point = ((FrameworkElement)Content).PointToScreen(new Point(0, 0));
		    aboutWindow.Left = point.X;
		    aboutWindow.Top = point.Y;
		    aboutWindow.ShowDialog();
	    }

	    /// <summary>
	    /// The handlers were attached to the instance present at construction. Assigning a new
	    /// dispatcher here does not move them, so this window does not react to events raised on
	    /// the new one.
	    /// </summary>
	    public StatusDispatcher FileStatusEventDispatcher
	    {
		    get { return _fileStatusUpdateDispatcher; }
		    set { _fileStatusUpdateDispatcher = value; }
	    }

	    /// <summary>
	    /// ShowStatusWindow creates a window only while this is null, so assigning here changes
	    /// which window it reuses.
	    /// </summary>
	    public ConversionStatus StatusWindow
	    {
		    get { return _statusWindow; }
		    set { _statusWindow = value; }
	    }

	    public double StatusWindowLeftOffset
	    {
		    get { return _statusWindowLeftOffset; }
		    set { _statusWindowLeftOffset = value; }
	    }

	    public double StatusWindowTopOffset
	    {
		    get { return _statusWindowTopOffset; }
		    set { _statusWindowTopOffset = value; }
	    }

	    /// <summary>
	    /// Each read goes through EnsureMainWindowFileValidator, so the first read creates the
	    /// validator.
	    /// </summary>
	    public MainWindowFileValidator MainWindowFileValidator => EnsureMainWindowFileValidator();

	    /// <summary>
	    /// Ends the analytics session and then shuts the application down. These are the same steps
	    /// as the Exit menu item.
	    /// </summary>
	    public void CloseApplication()
	    {
           var countly = new CountlyAnalytics(this);
            countly.EndSession();
            Application.Current.Shutdown();
        }

	    public Dictionary<Guid, FileTracking> FileConversionTrackingDictionary
	    {
		    get { return _fileConversionTrackingDictionary; }
		    set { _fileConversionTrackingDictionary = value; }
	    }
        #endregion

        /// <summary>
        /// Each subscription is made once per window. Calling this again would attach duplicate
        /// handlers, and every event would then run twice.
        /// </summary>
        private void RegisterApplicationEvents()
 	    {
            _fileStatusUpdateDispatcher.FileConversionRequestFileCancellation += _fileStatusUpdateDispatcher_FileConversionRequestFileCancellation;
            _fileStatusUpdateDispatcher.FileConversionCancelPendingFile += _fileStatusUpdateDispatcher_FileConversionCancelPendingFile;
            _fileStatusUpdateDispatcher.FileConversionCancelAllFiles += _fileStatusUpdateDispatcher_FileConversionCancelAllFiles;
            _fileStatusUpdateDispatcher.FileStatusUpdateEvent += _fileStatusUpdateDispatcher_FileStatusUpdateEvent;
            _fileStatusUpdateDispatcher.FileStatusWindowIsClosing += _fileStatusUpdateDispatcher_FileStatusWindowIsClosing;
            _fileStatusUpdateDispatcher.ResetFileConversionListEvent += _fileStatusUpdateDispatcher_ResetFileConversionListEvent;
            _fileStatusUpdateDispatcher.FilesAreFinishedProcessingEvent += _fileStatusUpdateDispatcher_FilesAreFinishedProcessingEvent;
            _applicationSettingsDispatcher.ApplicationSettingsUpdateEvent += _applicationSettingsDispatcher_ApplicationSettingsUpdateEvent;
            _fileStatusUpdateDispatcher.FileStatusSetToPostConversionCompletedEvent += _fileStatusUpdateDispatcher_FileStatusSetToPostConversionCompletedEvent;
            _fileStatusUpdateDispatcher.FileStatusSetToPostConversionFailedEvent += _fileStatusUpdateDispatcher_FileStatusSetToPostConversionFailedEvent;
            _fileStatusUpdateDispatcher.FileConversionsStartedEvent += _fileStatusUpdateDispatcher_BeginFileConversions;
  	    }

	    /// <summary>
	    /// Shows the progress bar when conversions begin. FilesAreFinishedProcessingEvent hides it
	    /// again.
	    /// </summary>
	    private void _fileStatusUpdateDispatcher_BeginFileConversions(object sender, EventArgs e)
	    {
		    pbConversionStatus.Visibility = Visibility.Visible;
	    }

	    /// <summary>
	    /// Marks a file whose IDML failed to open after conversion, then broadcasts the whole
	    /// dictionary so listeners redraw from one list. The Guid must already be a key in
	    /// _fileTracking.
	    /// </summary>
	    void _fileStatusUpdateDispatcher_FileStatusSetToPostConversionFailedEvent(object sender, Guid e)
	    {
		    _fileTracking[e].Status = FenleLioSeEnums.ConversionStatusStates.PostConversionFailedOpeningIdml;
		    _fileTracking[e].ConversionStatusStatesDisplayText = "Failed";
		    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileTracking);
		    _loggingService.AddInformationEntry("Event Called: FileStatusSetToPostConversionFailedEvent");
	    }

	    /// <summary>
	    /// Creates the output folder when it is absent. Directory.CreateDirectory also builds any
	    /// missing parent folders.
	    /// </summary>
	    private void SetupTalveviaFenleLioOutputDirectory()
	    {
		    var utils = new FenleLioSettingsUtilities();
		    var outputPathLocation = utils.xxMarzSEOutputPath();

		    if (Directory.Exists(outputPathLocation) == false)
		        Directory.CreateDirectory(outputPathLocation);
        }

        /// <summary>
        /// Follows the failed-case pattern but sets the completed state and the "Completed" text.
        /// The Guid must already be tracked.
        /// </summary>
        void _fileStatusUpdateDispatcher_FileStatusSetToPostConversionCompletedEvent(object sender, Guid e)
	    {
		    _fileTracking[e].Status = FenleLioSeEnums.ConversionStatusStates.PostConversionCompleted;
		    _fileTracking[e].ConversionStatusStatesDisplayText = "Completed";
		    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileTracking);
            _loggingService.AddInformationEntry("Event Called: FileStatusSetToPostConversionCompletedEvent");
	    }


	    /// <summary>
	    /// Saves the settings sent by the preferences dialog and makes that object the current
	    /// preferences. The controls on this window are not reapplied from it here.
	    /// </summary>
	    void _applicationSettingsDispatcher_ApplicationSettingsUpdateEvent(object sender, xxCaldenixSE e)
	    {
		    var utils = new FenleLioSettingsUtilities();
		    utils.SaveSettingsToDisk(e);
		    _applicationPreferences = e;
		    _loggingService.AddInformationEntry("Event Called: ApplicationSettingsUpdateEvent");
	    }

	    void _fileStatusUpdateDispatcher_FilesAreFinishedProcessingEvent(object sender, Dictionary<Guid, FileTracking> e)
	    {
		    // Reads the checkbox rather than PlaySound in the preferences. chkPlaySound_Click
		    // keeps the two equal.
		    if (chkPlaySound.IsChecked.Value)
		        SystemSounds.Exclamation.Play();
		    
            _loggingService.AddInformationEntry("Event Called: FilesAreFinishedProcessingEvent");
		    pbConversionStatus.Visibility = Visibility.Hidden;
	    }

	    

	    /// <summary>
	    /// Both names are cleared because the property setter can point
	    /// _fileConversionTrackingDictionary at another dictionary. When they share one instance,
	    /// the second Clear finds it already empty.
	    /// </summary>
	    void _fileStatusUpdateDispatcher_ResetFileConversionListEvent(object sender, EventArgs e)
	    {
            _fileTracking.Clear();
            _fileConversionTrackingDictionary.Clear();
            _loggingService.AddInformationEntry("Event Called: ResetFileConversionListEvent");
	    }

	    void _fileStatusUpdateDispatcher_FileStatusWindowIsClosing(object sender, EventArgs e)
	    {
	    
	    }

	    /// <summary>
	    /// The event argument is not used. The decision reads _fileTracking directly, so it
	    /// reflects the state after the handlers above have changed it.
	    /// </summary>
	    void _fileStatusUpdateDispatcher_FileStatusUpdateEvent(object sender, Dictionary<Guid, FileTracking> e)
	    {
		    // New drops are refused while tracked files are still being cancelled. The normal
		    // prompt returns once that is over.
		    if (_fileTracking.Values.Any(file => file.Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested))
		    {
			    dropZone.AllowDrop                   = false;
			    txtFileDropMessage.Text              = "Files cannot be submitted until previously submitted files are being cancelled";
		    }
		    else
		    {
			    dropZone.AllowDrop                   = true;
			    txtFileDropMessage.Text              = _c2IdmlApplication.DisplayStringForDragAndDropArea();
		    }

		    _loggingService.AddInformationEntry("Event Called: FileStatusUpdateEvent");
	    }

        void _fileStatusUpdateDispatcher_FileConversionCancelAllFiles(object sender, EventArgs e)
        {
            // Cancel all marks every file not yet finished. A file still converting only moves to
            // CancellationRequested so it can stop, while a file still waiting becomes Cancelled
            // at once.
            foreach (var file in _fileTracking.Where(file => ConversionStatus.IsCancellable(file.Value.Status)))
            {
                // IsCancelled is set in both branches, for running and for waiting files alike.
                file.Value.IsCancelled = true;
                if(file.Value.Status == FenleLioSeEnums.ConversionStatusStates.InConversion)
                {
                    file.Value.Status = FenleLioSeEnums.ConversionStatusStates.CancellationRequested;
                    file.Value.ConversionStatusStatesDisplayText = "Cancelling...";
                }
                else
                {
                    file.Value.Status = FenleLioSeEnums.ConversionStatusStates.Cancelled;
                    file.Value.ConversionStatusStatesDisplayText = "Cancelled";
                }
            }

            // A single broadcast after the loop, so listeners receive every change together rather
            // than one per file.
            _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileTracking);
            _loggingService.AddInformationEntry("Event Called: FileConversionCancelAllFiles");
        }
 
        #region Menu Items...

        /// <summary>
        /// Ends the analytics session, then asks the application to shut down.
        /// </summary>
        private void mnuItemExit_Click(object sender, RoutedEventArgs e)
        {
            var countly = new CountlyAnalytics(this);
            countly.EndSession();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Empties the queue, saves the empty list and rebuilds the menu, which then shows only a
        /// disabled Clear Menu item.
        /// </summary>
        private void mnuClearRecentFileList_Click(object sender, RoutedEventArgs e)
        {
            _recentFileList.Clear();
            SaveRecentFileListToSettings();
            CreateRecentFileListMenus();
        }

        private  void mnuRecentFileList_Click(object sender, RoutedEventArgs e)
        {
            // The license is checked before the path is read, so an unlicensed click converts
            // nothing.
            if (!ApplicationLicenseHelper.RequireLicenseOrShowActivation("open_recent"))
                return;

            var menuItem     = sender as MenuItem;
            var file         = (string)menuItem.Tag;
            var validator    = EnsureMainWindowFileValidator();
            var buildName    = _c2IdmlApplication.ApplicationBuildName();

            // The item's Tag holds the full path it stands for; that file alone is converted when
            // it is valid for this build.
            if (validator.IsValidForBuild(file, buildName))
            {
                var convertOneFile = new List<string>();
                convertOneFile.Add(file);
                ConvertFiles(convertOneFile);
            }
        }

	    /// <summary>
	    /// A readable license opens the modal deactivation dialog. Otherwise the activation flow is
	    /// shown.
	    /// </summary>
	    private void mnuItemActivate_Click(object sender, RoutedEventArgs e)
	    {
		    if (ApplicationLicenseHelper.HasReadableInstalledLicense())
		    {
			    var deactivateLicense = new DeactivateLicense(this)
			    {
				    Owner = this,
				    WindowStartupLocation = WindowStartupLocation.CenterScreen
			    };
			    deactivateLicense.ShowDialog();
		    }
		    else
			    ApplicationLicenseHelper.ShowActivation(false);
	    }

	    /// <summary>
	    /// Opens About the same way as ShowAboutWindow: modal, owned, and placed at the content's
	    /// screen origin.
	    /// </summary>
	    private void mnuItemAbout_Click(object sender, RoutedEventArgs e)
        {
		    var aboutApp                     = new About(this) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
		    var point                        = ((FrameworkElement)Content).PointToScreen(new Point(0, 0));
		    aboutApp.Left                    = point.X;
            aboutApp.Top                     = point.Y;
            aboutApp.ShowDialog();
        }
        
		/// <summary>
		/// Opens the open-with selection dialog as a modal child at the screen position of this
		/// window's content.
		/// </summary>
		private void btnBrowseIdmlOpenApplication_Click(object sender, RoutedEventArgs e)
		{
		    var openIdmlWithSelection = new OpenIdmlWithSelection {Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner};
		    var point              = ((FrameworkElement)Content).PointToScreen(new Point(0, 0));
		    openIdmlWithSelection.Left = point.X;
		    openIdmlWithSelection.Top = point.Y;
		    openIdmlWithSelection.ShowDialog();
		}

        #endregion
        
        /// <summary>
        /// If ApplicationClosingProcess allows closing, the validator is released, the window
        /// bounds are saved, analytics ends and the application shuts down. Otherwise Cancel keeps
        /// the window open.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ApplicationClosingProcess())
            {
                DisposeMainWindowFileValidator();
                PersistWindowLayoutPreferences();
                var countly = new CountlyAnalytics(this);
                countly.EndSession();
                Application.Current.Shutdown();
            }
            else
                e.Cancel = true;

            _loggingService.AddInformationEntry(_c2IdmlApplication.ApplicationDisplayName() +
                                                " Application Terminated Normally");
        }

        /// <summary>
        /// Creates the validator lazily and publishes it with one atomic step. An existing one is
        /// returned at once. Otherwise a new one is offered through CompareExchange. If another
        /// thread published first, the spare is disposed and the published one is returned, so only
        /// one validator ever sits in the field.
        /// </summary>
        private MainWindowFileValidator EnsureMainWindowFileValidator()
        {
            var existingValidator = _mainWindowFileValidator;
            if (existingValidator is not null)
                return existingValidator;

            var newValidator = new MainWindowFileValidator();
            var published = Interlocked.CompareExchange(ref _mainWindowFileValidator, newValidator, null);
            if (published is not null)
            {
                newValidator.Dispose();
                return published;
            }

            return newValidator;
        }

        private void DisposeMainWindowFileValidator()
        {
            // Exchange swaps in null and returns the old value, so two callers cannot both dispose
            // one validator. A later Ensure call would build a new one.
            Interlocked.Exchange(ref _mainWindowFileValidator, null)?.Dispose();
        }

        #region Settings...

        /// <summary>
        /// Writes OverwriteUponConversion, saves the whole preferences object and notifies
        /// listeners of the overwrite setting. Setting IsChecked from code also raises this
        /// handler.
        /// </summary>
        private void rbRenameFileOnConversion_Checked(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.OverwriteUponConversion = false;
            settings.SaveSettingsToDisk(_applicationPreferences);
            OverwriteConversionSettings.NotifyChanged();
        }

        private void rbOverwriteFileOnConversion_Checked(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.OverwriteUponConversion = true;
            settings.SaveSettingsToDisk(_applicationPreferences);
            OverwriteConversionSettings.NotifyChanged();
        }


        /// <summary>
        /// Uses an open dialog as a folder picker. Name validation and the file-exists check are
        /// turned off, and a placeholder file name is pre-filled so the user can confirm a folder
        /// without picking a file.
        /// </summary>
        private void btnChooseFileOutputDirectory_Click(object sender, RoutedEventArgs e)
        {
	        var fileOpenDialog                   = new OpenFileDialog();
            fileOpenDialog.ValidateNames         = false;
            fileOpenDialog.CheckFileExists       = false;
            fileOpenDialog.CheckPathExists       = true;
            fileOpenDialog.FileName              = "Folder Selection.";

            if (fileOpenDialog.ShowDialog() == true)
            {
	            // Example: a returned name of C:\Out\Folder Selection. becomes C:\Out\. after
	            // Replace. Substring then drops the last character, giving C:\Out\. The folder is
	            // saved as the user-specified location.
	            var folderName                   = fileOpenDialog.FileName.Replace("Folder Selection", "");
                folderName                       = folderName.Substring(0, folderName.Length - 1);
                OutputLocationSettings.Save(
                    FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation,
                    folderName,
                    true);
            }
        }

        /// <summary>
        /// Skipped while settings are being pushed into the controls. Otherwise it saves the choice
        /// with no path, unlike the browse button, which passes the chosen folder.
        /// </summary>
        private void rbOutputUserSpecifiedDirectory_Checked(object sender, RoutedEventArgs e)
        {
            if (_syncingOutputLocation) return;
            OutputLocationSettings.Save(
                FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation,
                null,
                false);
        }

        /// <summary>
        /// Same guard and save as the user-specified option, for the TalveViaDocumentLocation
        /// choice.
        /// </summary>
        private void rbOutputTalveViaDocumentDirectory_Checked(object sender, RoutedEventArgs e)
        {
            if (_syncingOutputLocation) return;
            OutputLocationSettings.Save(
                FenleLioSeEnums.DirectoryOutputType.TalveViaDocumentLocation,
                null,
                false);
        }

        /// <summary>
        /// Same guard and save, for the option that writes output next to the source document.
        /// </summary>
        private void rbOutputDocumentLocation_Checked(object sender, RoutedEventArgs e)
        {
            if (_syncingOutputLocation) return;
            OutputLocationSettings.Save(
                FenleLioSeEnums.DirectoryOutputType.DocumentLocation,
                null,
                false);
        }

        /// <summary>
        /// Stores the choice as the enum's integer value, which
        /// ApplySettingsAfterProcessingIdmlOpen compares against when restoring the radio buttons.
        /// </summary>
        private void rbSystemDefaultApplication_Click(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.OpenWithApplicationType = (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.SystemDefaultApplication;
            settings.SaveSettingsToDisk(_applicationPreferences);
        }

        private void rbUserDefinedApplication_Click(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.OpenWithApplicationType = (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.UserSpecifiedApplication;
            settings.SaveSettingsToDisk(_applicationPreferences);
        }
        
        /// <summary>
        /// Keeps PlaySound in step with the checkbox that FilesAreFinishedProcessingEvent reads.
        /// </summary>
        private void chkPlaySound_Click(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.PlaySound               = (bool) chkPlaySound.IsChecked;
            settings.SaveSettingsToDisk(_applicationPreferences);
        }

        private void chkShowInFileExplorer_Click(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.OpenInFileExplorer      = (bool) chkShowInFileExplorer.IsChecked;
            settings.SaveSettingsToDisk(_applicationPreferences);
        }

        /// <summary>
        /// Saves the flag, then enables or disables the open-with radio buttons and the browse
        /// button to match the checkbox.
        /// </summary>
        private void chkOpenIdml_Clicked(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.OpenIDMLUsingApplication = (bool) chkOpenIdml.IsChecked;
            settings.SaveSettingsToDisk(_applicationPreferences);
            rbSystemDefaultApplication.IsEnabled        = (bool) chkOpenIdml.IsChecked;
            rbUserDefinedApplication.IsEnabled          = (bool) chkOpenIdml.IsChecked;
            btnBrowseIdmlOpenApplication.IsEnabled      = (bool) chkOpenIdml.IsChecked;
        }

        #endregion

        /// <summary>
        /// Moves a running file to CancellationRequested. While any file is in that state,
        /// FileStatusUpdateEvent keeps the drop zone closed.
        /// </summary>
        private void _fileStatusUpdateDispatcher_FileConversionRequestFileCancellation(object sender, Guid e)
        {
            _fileTracking[e].Status = FenleLioSeEnums.ConversionStatusStates.CancellationRequested;
            _fileTracking[e].ConversionStatusStatesDisplayText = "Cancelling...";
            _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileTracking);
            _loggingService.AddInformationEntry("Event Called: FileConversionRequestFileCancellation");
        }

        /// <summary>
        /// A file that is still waiting is cancelled at once, with no intermediate state.
        /// </summary>
        private void _fileStatusUpdateDispatcher_FileConversionCancelPendingFile(object sender, Guid e)
        {
            _fileTracking[e].Status = FenleLioSeEnums.ConversionStatusStates.Cancelled;
            _fileTracking[e].ConversionStatusStatesDisplayText = "Cancelled";
            _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileTracking);
            _loggingService.AddInformationEntry("Event Called: FileConversionCancelPendingFile");
        }

        /// <summary>
        /// Handles a drop. It stops any pending drag-over validation, resets the zone, and sorts
        /// the paths into valid and invalid for this build. It then checks the open-with setup and
        /// the license before converting. Only valid paths enter fileCollection, so with mixed
        /// input the user is asked whether to go on with those alone.
        /// </summary>
        private void dropZone_Drop(object sender, DragEventArgs e)
        {
            var droppedFilePaths = e.Data.GetData(DataFormats.FileDrop, true) as string[];
            EnsureMainWindowFileValidator().CancelDragOverValidation();
            _loggingService.AddInformationEntry("Drop Zone Drop - File Dropped");
            List<string> invalidFiles = new List<string>();
            string invalidFileNames = "";
            // AllowDrop is reset to true because the drag-over check may have turned it off.
            dropZone.AllowDrop = true;
            dropZone.Background = ThemeBrushes.DropZoneIdle;
            List<string> fileCollection = new List<string>();
            var defaultBuildApplicationName = _c2IdmlApplication.ApplicationBuildName();

            //Validate Files Dropped
            if (droppedFilePaths != null)
            {
                var validator = EnsureMainWindowFileValidator();
                for (int i = 0; i < droppedFilePaths.Length; i++)
                {
                    var filePathAndName = droppedFilePaths[i];
                    if (validator.IsValidForBuild(filePathAndName, defaultBuildApplicationName))
                    {
                        fileCollection.Add(filePathAndName);
                    }
                    else
                    {
                        invalidFiles.Add(filePathAndName);
                        if (invalidFileNames != "") invalidFileNames += ", ";
                        invalidFileNames += filePathAndName;
                    }
                    
                }
            }

            if (IsOpenIdmlApplicationConfigurationValid() == false)
            {
                var result                       = MessageBox.Show("The application preferences after conversion have been set to open the IDML in a specific application but an application was not selected.  If you proceed by clicking Yes the System Default Application will be used instead.  Click Yes to proceed using the System Default.  Clicking No will stop the conversion of this file(s).",
                    "IDML Application Used to Open File is set to Default Application",MessageBoxButton.YesNo);
                if (MessageBoxResult.No == result)
                    return;

                // The Click handler that saves the choice does not fire when IsChecked is set from
                // code, so it is called here.
                rbSystemDefaultApplication_Click(rbSystemDefaultApplication, null);
                rbSystemDefaultApplication.IsChecked = true;
            }
            
            _loggingService.AddInformationEntry($"{fileCollection.Count} items(s) dropped on dropZone_Drop");
            dropZone.Background = ThemeBrushes.DropZoneIdle;
            // The license is checked only after the lists are built and logged, so an unlicensed
            // drop converts nothing.
            if (invalidFiles.Count == 0)
            {
                if (!ApplicationLicenseHelper.RequireLicenseOrShowActivation("drop"))
                    return;

                ConvertFiles(fileCollection);
            }
            else
            {
                foreach (var item in invalidFiles)
                {
                    fileCollection.Remove(item);
                }

                // When no valid file remains, the conversion is aborted with one message and
                // nothing else is asked.
                if (fileCollection.Count == 0) MessageBox.Show($"All of the file(s) submitted are not {_c2IdmlApplication.ApplicationNameForEmbeddingInStrings()} files.  The file conversion process has been aborted.", "Invalid File", MessageBoxButton.OK);
                else
                {
                    if (MessageBox.Show($"The following file(s) submitted are not {_c2IdmlApplication.ApplicationNameForEmbeddingInStrings()} files and have been removed from being converted: " + invalidFileNames + $".  Would you still like to proceed with the remaining valid {_c2IdmlApplication.ApplicationNameForEmbeddingInStrings()} files?", "Invalid Files Identified", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        if (IsOpenIdmlApplicationConfigurationValid() == false)
                        {
                            var result = MessageBox.Show("The application preferences after conversion have been set to open the IDML in a specific application but an application was not selected.  If you proceed by clicking Yes the System Default Application will be used instead.  Click Yes to proceed using the System Default.  Clicking No will stop the conversion of this file(s).",
                                "IDML Application Used to Open File is set to Default Application",
                                MessageBoxButton.YesNo);
                            if (MessageBoxResult.No == result)
                                return;

                            rbSystemDefaultApplication_Click(rbSystemDefaultApplication, null);
                            rbSystemDefaultApplication.IsChecked = true;
                        }
                        if (!ApplicationLicenseHelper.RequireLicenseOrShowActivation("drop"))
                            return;

                        ConvertFiles(fileCollection);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot of queued and in-flight conversions; entries of the file stack take precedence.
        /// </summary>
        private Dictionary<Guid, FileTracking> GetAuthoritativeQueueSnapshot()
        {
            // Example: if both dictionaries hold key G with different entries, the entry from
            // _fileTracking ends up in the snapshot because it is written last. The result is a
            // new dictionary, but the FileTracking objects inside it are shared with both sources.
            var snapshot = new Dictionary<Guid, FileTracking>();
            if (_fileConversionTrackingDictionary != null)
            {
                foreach (var kvp in _fileConversionTrackingDictionary)
                    snapshot[kvp.Key] = kvp.Value;
            }

            foreach (var kvp in _fileTracking)
                snapshot[kvp.Key] = kvp.Value;

            return snapshot;
        }
		
        /// <summary>
        /// The status window is created once, and its debounced layout save is registered only
        /// then, so repeated calls do not stack saves.
        /// </summary>
        public void ShowStatusWindow()
        {
            if (_statusWindow == null)
            {
                _statusWindow = new ConversionStatus(_loggingService);
                WindowLayoutPreferences.RegisterDebouncedSave(_statusWindow, PersistWindowLayoutPreferences);
            }

            ApplyStatusWindowPlacement();
            _statusWindow.Show();

            // Broadcast the current queue so the status window shows it right away.
            _fileStatusUpdateDispatcher.BroadcastFileConversionList(
                GetAuthoritativeQueueSnapshot());
        }

        /// <summary>
        /// Lays out the chain of satellite windows built from this one. Saved status bounds are
        /// used only when the wizard is hidden and TryApplySavedBounds succeeds; the chain is then
        /// only clamped to the work area. Otherwise LayoutSatelliteChain places the whole chain.
        /// </summary>
        private void ApplyStatusWindowPlacement()
        {
            if (_statusWindow is null)
                return;

            var windowsToLayout = ConversionWizardService.BuildSatelliteChain(
                this,
                true,
                true,
                true);

            if (!ConversionWizardService.Instance.IsWizardVisible &&
                WindowLayoutPreferences.TryApplySavedBounds(
                    _statusWindow,
                    _applicationPreferences.ConversionStatusLeft,
                    _applicationPreferences.ConversionStatusTop,
                    _applicationPreferences.ConversionStatusWidth,
                    _applicationPreferences.ConversionStatusHeight))
            {
                SatelliteWindowPlacement.ClampChainToWorkArea(this, windowsToLayout);
                return;
            }

            SatelliteWindowPlacement.LayoutSatelliteChain(this, windowsToLayout);
        }

        /// <summary>
        /// A minimized window is restored before it is shown, activated and focused, so it actually
        /// comes forward.
        /// </summary>
        public void ShowMainWindow()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Show();
            Activate();
            Focus();
        }

        /// <summary>
        /// Applies the main window bounds saved in the preferences. The returned flag is not used.
        /// </summary>
        private void RestoreMainWindowBounds()
        {
            WindowLayoutPreferences.TryApplySavedBounds(
                this,
                _applicationPreferences.MainWindowLeft,
                _applicationPreferences.MainWindowTop,
                _applicationPreferences.MainWindowWidth,
                _applicationPreferences.MainWindowHeight);
        }

        /// <summary>
        /// Captures the bounds of this window, and of the wizard and status windows only while each
        /// is visible, then saves the whole preferences object. It runs from both debounced saves
        /// and from Window_Closing.
        /// </summary>
        private void PersistWindowLayoutPreferences()
        {
            var wizardWindow = ConversionWizardService.Instance.WizardWindow;
            var statusWindow = _statusWindow;
            WindowLayoutPreferences.CaptureAllBounds(
                _applicationPreferences,
                this,
                wizardWindow is not null && wizardWindow.IsVisible ? wizardWindow : null,
                statusWindow is not null && statusWindow.IsVisible ? statusWindow : null);

            new FenleLioSettingsUtilities().SaveSettingsToDisk(_applicationPreferences);
        }

        private void mnuItemShowMainWindow_Click(object sender, RoutedEventArgs e)
        {
            ShowMainWindow();
        }

        private void mnuItemConversionWizard_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the wizard feature is enabled.
            if (ConversionWizardAvailability.IsEnabled)
                ConversionWizardAvailability.ShowWizard(this, ConversionWizardOpenSource.Menu);
        }

        /// <summary>
        /// Opens the wizard at startup only when the feature is enabled and the saved preference
        /// asks for it.
        /// </summary>
        private void TryShowConversionWizardOnStartup()
        {
            if (!ConversionWizardAvailability.IsEnabled)
                return;

            if (!ConversionWizardPreferences.LoadShowOnStartup())
                return;

            ConversionWizardAvailability.ShowWizard(this, ConversionWizardOpenSource.Startup);
        }

        /// <summary>
        /// Pushes the preferences into every settings control. Order matters.
        /// ApplySettingsAfterProcessingIdmlOpen sets chkOpenIdml before the browse button reads it.
        /// The recent file queue is built here, before anything rebuilds the recent menu. The
        /// output location subscription is made last.
        /// </summary>
        private void PerformSettingsInitializeTasks()
        {
            rbOutputTalveViaDocumentDirectory.Content = _c2IdmlApplication.IDMLOutputLocationDefaultTalveviaDirectory();
            OutputLocationSettings.ReloadOtherLabelStateFromSettings();
            rbOutputUserSpecifiedDirectory.Content = OutputLocationSettings.GetOtherRadioLabel(
                _applicationPreferences,
                OutputLocationSettings.OtherLabelFromBrowse);
            txtOpenIdmlAppPathName.Text = _applicationPreferences.UserSpecifiedApplication;
            chkPlaySound.IsChecked = _applicationPreferences.PlaySound;
            chkShowInFileExplorer.IsChecked = _applicationPreferences.OpenInFileExplorer;
            ApplySettingsDirectoryForConversionOutput();
            ApplySettingsAfterProcessingIdmlOpen();
            ApplySettingsForOverwriteOrRenameOnConversion();
            ApplySettingsForLowResolutionImages();

            btnBrowseIdmlOpenApplication.IsEnabled = (bool)chkOpenIdml.IsChecked;
            SetupRecentFileListOnMenus();
            txtFileDropMessage.Text = _c2IdmlApplication.DisplayStringForDragAndDropArea();
            EnsureOutputLocationChangedSubscription();
        }

        private void EnsureOutputLocationChangedSubscription()
        {
            // The flag makes repeated calls harmless, so the handler is attached only once.
            if (_outputLocationChangedSubscribed) return;
            OutputLocationSettings.OutputLocationChanged += OnSharedOutputLocationChanged;
            _outputLocationChangedSubscribed = true;
        }

        /// <summary>
        /// Runs when any window saves a new output location. It reloads preferences from the host
        /// and reapplies the radio buttons and the user-folder label, with _syncingOutputLocation
        /// set so the Checked handlers do not save again.
        /// </summary>
        private void OnSharedOutputLocationChanged()
        {
            // Replaces the shared preferences object. References to the old object elsewhere no
            // longer see later edits made through this window.
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            try
            {
                _syncingOutputLocation = true;
                ApplySettingsDirectoryForConversionOutput();
                rbOutputUserSpecifiedDirectory.Content = OutputLocationSettings.GetOtherRadioLabel(
                    _applicationPreferences,
                    OutputLocationSettings.OtherLabelFromBrowse);
            }
            finally
            {
                _syncingOutputLocation = false;
            }
        }

        private void SetupRecentFileListOnMenus()
        {
            SetupRecentFileListQueue();
            CreateRecentFileListMenus();
        }

        /// <summary>
        /// Rebuilds the queue from the saved array in its original order, so the oldest entry stays
        /// at the head. A null or empty array leaves an empty queue.
        /// </summary>
        private void SetupRecentFileListQueue()
        {
            _recentFileList = new Queue<string>();
            if (_applicationPreferences.RecentFileList == null) return;
            if (_applicationPreferences.RecentFileList.Length         == 0) return;

            foreach (var file in _applicationPreferences.RecentFileList)
            {
	            _recentFileList.Enqueue(file);
            }
        }

        /// <summary>
        /// Keeps at most ten paths by dropping the oldest first. Example: with ten entries, adding
        /// X removes the head and X becomes the newest. A path already in the list is added again
        /// rather than merged.
        /// </summary>
        private void AddFilesToRecentFileListQueue(string fileNameWithPath)
        {
            if (_recentFileList.Count < 10)
            {
                _recentFileList.Enqueue(fileNameWithPath);
            }
            else
            {
                _recentFileList.Dequeue();
                _recentFileList.Enqueue(fileNameWithPath);
            }
        }

        /// <summary>
        /// Stores the queue as an array, oldest first, and saves all preferences.
        /// SetupRecentFileListQueue reads it back in that same order.
        /// </summary>
        private void SaveRecentFileListToSettings()
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.RecentFileList          = _recentFileList.ToArray();
            settings.SaveSettingsToDisk(_applicationPreferences);
        }

        /// <summary>
        /// Rebuilds the Open Recent submenu from scratch. Entries are listed newest first because
        /// the array is reversed, followed by a separator and an enabled Clear Menu item. With no
        /// entries, only a disabled Clear Menu item appears.
        /// </summary>
        private void CreateRecentFileListMenus()
        {
            mnuItemOpenRecentFiles.Items.Clear();

            var eachFileClear = new MenuItem();
            eachFileClear.Header = "Clear Menu";
            eachFileClear.HorizontalAlignment = HorizontalAlignment.Center;
            eachFileClear.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            eachFileClear.Width = 250;

            if (_recentFileList.Count > 0)
            {
                var recentFiles = _recentFileList.ToArray();
                Array.Reverse(recentFiles);
	            foreach (var curFile in recentFiles)
	            {
		            var eachFile = new MenuItem();
		            var file                         = new FileInfo(curFile);
		            // Only the file name is shown; the Tag carries the full path for the click.
		            eachFile.Header                  = file.Name;
		            eachFile.Tag                     = curFile;
		            eachFile.HorizontalAlignment     = HorizontalAlignment.Center;
		            eachFile.HorizontalContentAlignment
			                                         = HorizontalAlignment.Stretch;
		            eachFile.Width                   = 250;
		            eachFile.Click                   += mnuRecentFileList_Click;
		            mnuItemOpenRecentFiles.Items.Add(eachFile);
	            }

                mnuItemOpenRecentFiles.Items.Add(new Separator());
                eachFileClear.IsEnabled = true;
                eachFileClear.Click += mnuClearRecentFileList_Click;
            }
            else
                eachFileClear.IsEnabled = false;

            mnuItemOpenRecentFiles.Items.Add(eachFileClear);
        }

        private void ApplySettingsForOverwriteOrRenameOnConversion()
        {
            try
            {
	         
                // Checks exactly one of the two radio buttons. When this changes IsChecked, the
                // matching Checked handler runs, writes the same value back to disk and raises
                // OverwriteConversionSettings.NotifyChanged.
                if (_applicationPreferences.OverwriteUponConversion)
                    rbOverwriteFileOnConversion.IsChecked = true;
                else
	                rbRenameFileOnConversion.IsChecked = true;
            }
            catch (Exception e)
            {
               throw;
            }
        }

        /// <summary>
        /// The three checks are independent. A value matching none of them leaves the radio buttons
        /// as they were. The link checkbox is enabled only for MissingImages and All. These
        /// handlers respond to Click, which code changes do not raise, so nothing is saved here.
        /// </summary>
        private void ApplySettingsForLowResolutionImages()
        {
            try
            {
                chkLinkToLowResolutionImages.IsChecked =
                    _applicationPreferences.LinkToLowResolutionImages;

                if (_applicationPreferences.LowResolutionPreferences ==
                    FenleLioSeEnums.LowResolutionPreferenceStates.None)
                {
                    rbNoLowResolutionImages.IsChecked = true;
                    chkLinkToLowResolutionImages.IsEnabled = false;
                }

                if (_applicationPreferences.LowResolutionPreferences ==
                    FenleLioSeEnums.LowResolutionPreferenceStates.MissingImages)
                {
                    rbCreateMissingLowResolutionImages.IsChecked = true;
                    chkLinkToLowResolutionImages.IsEnabled = true;
                }

                if (_applicationPreferences.LowResolutionPreferences ==
                    FenleLioSeEnums.LowResolutionPreferenceStates.All)
                {
                    rbCreateAllLowResolutionImages.IsChecked = true;
                    chkLinkToLowResolutionImages.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// _syncingOutputLocation stays set for the whole method, so the Checked handlers fired by
        /// these IsChecked changes do not call OutputLocationSettings.Save. The finally block
        /// clears it even if a setter throws.
        /// </summary>
        private void ApplySettingsDirectoryForConversionOutput()
        {
            try
            {
                _syncingOutputLocation = true;
                if (_applicationPreferences.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType
                    .DocumentLocation)
                {
                    rbOutputDocumentLocation.IsChecked = true;
                }

                if (_applicationPreferences.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType
                    .TalveViaDocumentLocation)
                {
                    rbOutputTalveViaDocumentDirectory.IsChecked = true;
                }

                if (_applicationPreferences.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType
                    .UserSpecifiedLocation)
                {
                    rbOutputUserSpecifiedDirectory.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                _syncingOutputLocation = false;
            }
        }

        /// <summary>
        /// Copies the open-after-conversion preferences into the controls. The two radio buttons
        /// and the browse button are enabled only while opening the IDML is on. Click handlers do
        /// not fire from code changes, so nothing is saved here.
        /// </summary>
        private void ApplySettingsAfterProcessingIdmlOpen()
        {
            chkOpenIdml.IsChecked = _applicationPreferences.OpenIDMLUsingApplication;
            chkPlaySound.IsChecked = _applicationPreferences.PlaySound;
            chkShowInFileExplorer.IsChecked = _applicationPreferences.OpenInFileExplorer;
            txtOpenIdmlAppPathName.Text = _applicationPreferences.UserSpecifiedApplication;

            if (_applicationPreferences.OpenIDMLUsingApplication)
            {
                rbSystemDefaultApplication.IsEnabled = true;
                rbUserDefinedApplication.IsEnabled = true;
                btnBrowseIdmlOpenApplication.IsEnabled = true;
            }
            else
            {
                rbSystemDefaultApplication.IsEnabled = false;
                rbUserDefinedApplication.IsEnabled = false;
                btnBrowseIdmlOpenApplication.IsEnabled = false;
            }

            if (_applicationPreferences.OpenWithApplicationType ==
                (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.SystemDefaultApplication)
                rbSystemDefaultApplication.IsChecked = true;

            if (_applicationPreferences.OpenWithApplicationType ==
                (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.UserSpecifiedApplication)
                rbUserDefinedApplication.IsChecked = true;
        }

        /// <summary>
        /// Returns true unless files are being processed and the user answers No to the quit
        /// prompt.
        /// </summary>
        private bool ApplicationClosingProcess()
        {
            var applicationClosedGracefully = true;
            if (_isFileProcessing)
            {
                if (MessageBox.Show("File(s) are currently in the process of being converted.  Click yes if you want to exit immediately?",
                        "Files are Processing.  Quit?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    applicationClosedGracefully = true;
                else
                    applicationClosedGracefully = false;
            }

            return applicationClosedGracefully;
        }

        #region Menu Items...
        
        private void mnuItemShowStatusWindow_Click(object sender, RoutedEventArgs e)
        {
            ShowStatusWindow();
        }

        private void OpenFilesForConversion()
        {
            // A license is required before the dialog opens. With Multiselect on, all chosen files
            // go through StartFileConversion together.
            if (!ApplicationLicenseHelper.RequireLicenseOrShowActivation("open"))
                return;

            var fileOpenDialog               = new OpenFileDialog();
            fileOpenDialog.FileName          = "";
            fileOpenDialog.Filter            = _c2IdmlApplication.FileOpenFileTypeMask();
            fileOpenDialog.Multiselect       = true;
            fileOpenDialog.Title             = "Open File(s) to Convert ";

            if (fileOpenDialog.ShowDialog() == true)
            {
                var fileNames                = fileOpenDialog.FileNames;
                StartFileConversion(fileNames);
            }
        }

        private void StartFileConversion(string[] filesToBeConverted)
        {
            // Normalize every entry to its long path form.
            if (filesToBeConverted != null)
                for (int i = 0; i < filesToBeConverted.Length; i++)
                    filesToBeConverted[i] = LongPathNames.ToLongPath(filesToBeConverted[i]);

            // The list is built from the array normalised above, so validation, messages and
            // conversion all see long paths.
            var otherFiles                   = new List<string>(filesToBeConverted);
            var invalidFiles                 = new List<string>();
            var invalidFileNames             = "";
            var build                        = _c2IdmlApplication.ApplicationBuildName();
            // Which files are checked depends on the build. For FENLELIOSE and QXPMARKZSE every
            // file is validated. For OMNIMARKZSE only ".mzjson" files are validated, ignoring
            // case. Other builds skip validation entirely.
            var requiresIdmlCaldenixValidation  = build == "FENLELIOSE" || build == "QXPMARKZSE";
            var requiresOmniCaldenixValidation =
                build == "OMNIMARKZSE";

            if (requiresIdmlCaldenixValidation || requiresOmniCaldenixValidation)
            {
                var validator = EnsureMainWindowFileValidator();
                foreach (string file in otherFiles)
                {
                    // Example: for OMNIMARKZSE, a.MZJSON is validated and a.pdf passes unchecked.
                    // For FENLELIOSE both are validated.
                    var requiresAuthentication = requiresIdmlCaldenixValidation ||
                                                 (!string.IsNullOrEmpty(file) &&
                                                  file.EndsWith(".mzjson", StringComparison.OrdinalIgnoreCase));
                    if (requiresAuthentication && !validator.IsValidForBuild(file, build))
                    {
                        invalidFiles.Add(file);
                        if (invalidFileNames != "") invalidFileNames += ", ";
                        invalidFileNames          += file;
                    }
                }

            }
            if (invalidFiles.Count == 0)
            {
                if (IsOpenIdmlApplicationConfigurationValid() == false)
                {
                    var result                   = MessageBox.Show("The application preferences after conversion have been set to open the IDML in a specific application but an application was not selected.  If you proceed by clicking Yes the System Default Application will be used instead.  Click Yes to proceed using the System Default.  Clicking No will stop the conversion of this file(s).",
                        "IDML Application Used to Open File is set to Default Application",MessageBoxButton.YesNo);
                    if (MessageBoxResult.No == result) return;
                    rbSystemDefaultApplication_Click(rbSystemDefaultApplication, null);
                    rbSystemDefaultApplication.IsChecked = true;
                }
                ConvertFiles(otherFiles);
            }
            else
            {
                // Remove drops the first equal entry for each item. A path listed twice and
                // invalid appears twice in invalidFiles, so both copies are removed.
                foreach (var item in invalidFiles)
                {
                    otherFiles.Remove(item);
                }

                if (otherFiles.Count == 0) MessageBox.Show("All of the file(s) submitted are not InDesign files.  The file conversion process has been aborted.", "Invalid File", MessageBoxButton.OK);
                else
                {
                    if (MessageBox.Show($"The following file(s) submitted are not InDesign files and have been removed from being converted: " + invalidFileNames + $".  Would you still like to proceed with the remaining valid {_c2IdmlApplication.ApplicationNameForEmbeddingInStrings()} files?", "Invalid Files Identified", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        if (IsOpenIdmlApplicationConfigurationValid() == false)
                        {
                            var result = MessageBox.Show("The application preferences after conversion have been set to open the IDML in a specific application but an application was not selected.  If you proceed by clicking Yes the System Default Application will be used instead.  Click Yes to proceed using the System Default.  Clicking No will stop the conversion of this file(s).",
                                "IDML Application Used to Open File is set to Default Application",
                                MessageBoxButton.YesNo);
                            if (MessageBoxResult.No == result)
                                return;

                            rbSystemDefaultApplication_Click(rbSystemDefaultApplication, null);
                            rbSystemDefaultApplication.IsChecked = true;
                        }
                        ConvertFiles(otherFiles);
                    }
                }
            }
        }

        private void mnuItemOpenInddFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFilesForConversion();
        }
        
        #endregion
        
        #region Business Logic

        /// <summary>
        /// Normalises the paths in place, adds each to the recent list, saves and rebuilds the
        /// menu, then hands the list to a FileConversion created for this window. The recent list
        /// is updated before conversion starts.
        /// </summary>
        private void ConvertFiles(List<string> rawFileConversionList)
        {
            // Normalize every path to its long path form before it is tracked and converted.
            if (rawFileConversionList != null)
                for (int i = 0; i < rawFileConversionList.Count; i++)
                    rawFileConversionList[i] = LongPathNames.ToLongPath(rawFileConversionList[i]);

            //Adds files to the Recent File List Menus
            foreach (var file in rawFileConversionList)
            {
                AddFilesToRecentFileListQueue(file);
            }

            SaveRecentFileListToSettings();
            CreateRecentFileListMenus();
            //End Adding Files to Recent File List

            var fileConversion    = new FileConversion(_loggingService, true, this);
            fileConversion.ConvertFiles(rawFileConversionList);
        }

        /// <summary>
        /// Returns false only when all three hold: opening after conversion is on, the type is the
        /// user-specified application, and its name is an empty string. Example: a user-specified
        /// type with an empty name gives false; the same with opening off gives true.
        /// </summary>
        private bool IsOpenIdmlApplicationConfigurationValid()
        {
            var isValid = true;

            if (_applicationPreferences.OpenIDMLUsingApplication  &&
                _applicationPreferences.OpenWithApplicationType   ==
                (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.UserSpecifiedApplication     &&
                _applicationPreferences.UserSpecifiedApplication  == "")
                isValid                                           = false;

            return isValid;
        }

        private void mnuItemPreferences_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the current preferences and the settings dispatcher. Its changes
            // come back through ApplicationSettingsUpdateEvent.
            var systemPreferences = new SystemPreferences(_applicationPreferences, _applicationSettingsDispatcher)
                {Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner};
            var point             = ((FrameworkElement)Content).PointToScreen(new Point(0, 0));
            systemPreferences.Left= point.X;
            systemPreferences.Top = point.Y;
            systemPreferences.ShowDialog();
         }

   
        

        #endregion

        /// <summary>
        /// Builds a fresh themed context menu on each click and attaches it to the button. It lists
        /// only the scanned applications present on this machine, then a manual "Choose another
        /// app" item, and opens the menu at once.
        /// </summary>
        private void btnBrowseIdmlOpenApplication_Click_1(object sender, RoutedEventArgs e)
        {
            _listOfIdmlCompatibleApplications.Clear();
            var themedContextMenu                = new ContextMenu();
            ThemeManager.ConfigureContextMenu(themedContextMenu);
            btnBrowseIdmlOpenApplication.ContextMenu = themedContextMenu;

            foreach (var application in _compatibleIdmlApplications ?? Enumerable.Empty<CompatibleApplications>())
            {
                if (application.IsOnCurrentMachine)
                {
                    var applicationMenuItem  = new MenuItem();
                    applicationMenuItem.Header = application.ApplicationName;
                    applicationMenuItem.Click += mnuItemSetIdmlApplicationToOpenWith_Click;
                    themedContextMenu.Items.Add(applicationMenuItem);
                }
                
            }

            var chooseAppFile                      = new MenuItem();
            chooseAppFile.Header                   = "Choose another app";
            themedContextMenu.Items.Add(chooseAppFile);
            chooseAppFile.Click                   += mnuItemChooseOpenIdmlApp_Click;
            themedContextMenu.IsOpen               = true;
        }

        private void mnuItemSetIdmlApplicationToOpenWith_Click(object sender, RoutedEventArgs e)
        {
            var selectedMenu                        = (MenuItem)sender;
            // The menu header holds the application name, which serves as the key for the lookup
            // below.
            var nameOfApp                           = selectedMenu.Header.ToString();
            SetOpenWithIdmlAppPreferences(nameOfApp);
        }

        /// <summary>
        /// The first entry whose name matches wins. If none matches, a new CompatibleApplications
        /// is used, so its default values are saved. A null executable name is stored as an empty
        /// string.
        /// </summary>
        private void SetOpenWithIdmlAppPreferences(string applicationName)
        {
            CompatibleApplications newApp          = new CompatibleApplications();
            foreach (var application in _compatibleIdmlApplications ?? Enumerable.Empty<CompatibleApplications>())
            {
                if (application.ApplicationName == applicationName)
                {
                    newApp = application;
                    break;
                }
            }
            
            txtOpenIdmlAppPathName.Text = newApp.ApplicationName;
            var settings                            = new FenleLioSettingsUtilities();
            _applicationPreferences.UserSpecifiedApplication = newApp.ApplicationName;
            _applicationPreferences.UserSpecifiedApplicationFullPathFileName = newApp.ApplicationExecutableName ?? "";
            settings.SaveSettingsToDisk(_applicationPreferences);
        }

        /// <summary>
        /// Lets the user pick any executable as the open-with application, then saves its display
        /// name and full path into the preferences.
        /// </summary>
        private void mnuItemChooseOpenIdmlApp_Click(object sender, RoutedEventArgs e)
        {
            var fileOpenDialog                    = new OpenFileDialog();
            fileOpenDialog.FileName               = "";
            fileOpenDialog.Filter                 = "";
            fileOpenDialog.Multiselect            = true;
            fileOpenDialog.Title                  = "Select Application to Open InDesign File(s)";

            if (fileOpenDialog.ShowDialog() == true)
            {
                // The product name from the executable's version info becomes the display name,
                // and the full path is stored as the executable.
                var idApplication                 = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileOpenDialog.FileName).ProductName;
                var idApplicationFile             = fileOpenDialog.FileName;
                txtOpenIdmlAppPathName.Text       = idApplication;
                var settings                      = new FenleLioSettingsUtilities();
                _applicationPreferences.UserSpecifiedApplication = idApplication;
                _applicationPreferences.UserSpecifiedApplicationFullPathFileName = idApplicationFile;
                settings.SaveSettingsToDisk(_applicationPreferences);
            }
        }

        /// <summary>
        /// Runs on each drag-over event. When the data holds no file paths, it returns without
        /// setting Effects. Otherwise it shows the copy cursor and schedules background validation,
        /// whose callback returns to the UI thread through the Dispatcher and then sets the drop
        /// zone's state and brush.
        /// </summary>
        private void dropZone_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                _loggingService.AddInformationEntry("Drop Zone Drag Over Triggered");

                var droppedFilePaths = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                if (droppedFilePaths == null || droppedFilePaths.Length == 0)
                    return;

                // Keep the copy cursor while validation runs in the background.
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;

                var build = _c2IdmlApplication.ApplicationBuildName();
                var validator = EnsureMainWindowFileValidator();

                validator.ScheduleDragOverValidation(
                    droppedFilePaths,
                    build,
                    (anyValid, generation) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // A result is applied only if its generation still matches the
                            // validator's. Example: a callback carrying 3 while DragOverGeneration
                            // reads 4 does nothing.
                            if (generation != validator.DragOverGeneration)
                                return;

                            if (!anyValid)
                            {
                                dropZone.AllowDrop = false;
                                dropZone.Background = ThemeBrushes.DropZoneInvalid;
                                _loggingService.AddInformationEntry("Drop Zone Drag No Valid File Detected");
                            }
                            else
                            {
                                dropZone.AllowDrop = true;
                                dropZone.Background = ThemeBrushes.DropZoneValid;
                                _loggingService.AddInformationEntry("Drop Zone Drag File(s) validated");
                            }

                            _loggingService.AddInformationEntry("Drop Zone Drag Over Completed");
                        }));
                    });
            }
            catch (Exception ex)
            {
                // Errors are logged with code 0 and the message text, and the drag itself
                // continues.
                _loggingService.AddErrorEntry(0, "Error in method dropZone_DragOver", ex.Message);
            }
        }

        /// <summary>
        /// Cancels pending validation and restores the idle, drop-enabled zone, so leaving after an
        /// invalid drag does not keep the invalid brush.
        /// </summary>
        private void dropZone_DragLeave(object sender, DragEventArgs e)
        {
            EnsureMainWindowFileValidator().CancelDragOverValidation();
            dropZone.AllowDrop = true;
            dropZone.Background = ThemeBrushes.DropZoneIdle;
            _loggingService.AddInformationEntry("Drop Zone Drag Leave Completed");
        }

        private void CommandBindingOpen_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // The Open command can always run.
            e.CanExecute = true;
        }

        #region Low Resolution Image previews Events

        /// <summary>
        /// Acts only when the click leaves the button checked. It saves None, disables linking and
        /// notifies low resolution listeners.
        /// </summary>
        private void rbNoLowResolutionImages_Click(object sender, RoutedEventArgs e)
        {
            if (rbNoLowResolutionImages.IsChecked.Value)
            {
                var settings = new FenleLioSettingsUtilities();
                _applicationPreferences.LowResolutionPreferences = FenleLioSeEnums.LowResolutionPreferenceStates.None;
                settings.SaveSettingsToDisk(_applicationPreferences);
                
                chkLinkToLowResolutionImages.IsEnabled          = false;
                LoResConversionSettings.NotifyChanged();
            }
        }

        /// <summary>
        /// Saves MissingImages and enables linking. If the click leaves the button unchecked,
        /// linking is disabled instead.
        /// </summary>
        private void rbCreateMissingLowResolutionImages_Click(object sender, RoutedEventArgs e)
        {
            if (rbCreateMissingLowResolutionImages.IsChecked.Value)
            {
                var settings                         = new FenleLioSettingsUtilities();
                _applicationPreferences.LowResolutionPreferences = FenleLioSeEnums.LowResolutionPreferenceStates.MissingImages;
                settings.SaveSettingsToDisk(_applicationPreferences);
     
                chkLinkToLowResolutionImages.IsEnabled          = true;
                LoResConversionSettings.NotifyChanged();
            }
            else
                chkLinkToLowResolutionImages.IsEnabled          = false;
        }

        /// <summary>
        /// Same pattern as the MissingImages option, but saves All.
        /// </summary>
        private void rbCreateAllLowResolutionImages_Click(object sender, RoutedEventArgs e)
        {
            if (rbCreateAllLowResolutionImages.IsChecked.Value)
            {
                var settings                         = new FenleLioSettingsUtilities();
                _applicationPreferences.LowResolutionPreferences = FenleLioSeEnums.LowResolutionPreferenceStates.All;
                settings.SaveSettingsToDisk(_applicationPreferences);
      
                chkLinkToLowResolutionImages.IsEnabled          = true;
                LoResConversionSettings.NotifyChanged();
            }
            else
                chkLinkToLowResolutionImages.IsEnabled          = false;
        }

        private void chkLinkToLowResolutionImages_Checked(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Main Menu Events

        /// <summary>
        /// Same steps as ShowReportIssue. Spaces in the display name become %20 before the support
        /// link is built.
        /// </summary>
        private void mnuItemReportIssue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var utils                 = new TalveviaSupport(this);
                var applicationName       = _c2IdmlApplication.ApplicationDisplayName();
                utils.GetSystemDefaultBrowser();
                applicationName           = applicationName.Replace(" ", "%20");
                var userName              = "";
                userName                  = userName.Replace(" ", "%20");
                var urlToCallWith         = utils.GetSupportUrl(applicationName, userName);
                utils.OpenInDefaultBrowser(urlToCallWith);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate toward Talvevia support.  Please try again.");
            }
        }

        /// <summary>
        /// Opens the documentation link in the default browser. Any exception ends in a message box
        /// rather than reaching the caller.
        /// </summary>
        private void mnuItemUserGuide_Click(object sender, RoutedEventArgs e)
        {
            var utils                 = new BrowserUtilities();
            try
            {
                utils.GetSystemDefaultBrowser();
                var urlToCallWith     = _c2IdmlApplication.DocumentationLinkURLString();
                utils.OpenInDefaultBrowser(urlToCallWith);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate to the user guide.  Please try again.");
            }
        }

        /// <summary>
        /// Opens the tutorial link in the default browser. Exceptions are caught and shown as a
        /// message box.
        /// </summary>
        private void mnuItemOneLineTutorials_Click(object sender, RoutedEventArgs e)
        {
            var utils = new BrowserUtilities();
            try
            {
                utils.GetSystemDefaultBrowser();
                var urlToCallWith = _c2IdmlApplication.TutorialLinkURLString();
                utils.OpenInDefaultBrowser(urlToCallWith);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate to the user guide.  Please try again.");
            }
        }

        #endregion

        /// <summary>
        /// Saves the link flag and notifies listeners of the low resolution settings.
        /// </summary>
        private void chkLinkToLowResolutionImages_Click(object sender, RoutedEventArgs e)
        {
            var settings                         = new FenleLioSettingsUtilities();
            _applicationPreferences.LinkToLowResolutionImages = chkLinkToLowResolutionImages.IsChecked.Value;
            settings.SaveSettingsToDisk(_applicationPreferences);
            LoResConversionSettings.NotifyChanged();
        }

        private void rbCreateAllLowResolutionImages_Checked(object sender, RoutedEventArgs e)
        {
        }

        #region Search Index (Tools menu, Windows Search builds)

        /// <summary>
        /// The Tools menu appears only for builds whose search product ShowsToolsMenu accepts.
        /// </summary>
        private void ApplySearchIndexMenu()
        {
            var product = SearchIndexRows.ForBuild(_c2IdmlApplication.ApplicationBuildName());
            mnuTools.Visibility = SearchIndexRows.ShowsToolsMenu(product)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Re-checks the build first, then keeps a single window. An open window is restored if
        /// minimized and activated. Otherwise a new one is created, and its Closed handler clears
        /// the field so the next click makes another.
        /// </summary>
        private void mnuItemSearchIndex_Click(object sender, RoutedEventArgs e)
        {
            var product = SearchIndexRows.ForBuild(_c2IdmlApplication.ApplicationBuildName());
            if (!SearchIndexRows.ShowsToolsMenu(product))
                return;

            if (_searchIndexWindow is not null)
            {
                if (_searchIndexWindow.WindowState == WindowState.Minimized)
                    _searchIndexWindow.WindowState = WindowState.Normal;
                _searchIndexWindow.Activate();
                return;
            }

            _searchIndexWindow = new SearchIndexWindow(product);
            _searchIndexWindow.Closed += (_, _) => _searchIndexWindow = null;
            _searchIndexWindow.Show();
        }

        #endregion
    }
}
