/*
 * Runs a batch of submitted files through validation, output-folder setup and per-file tracking,
 * then hands each file to a worker client and records the outcome in a tracking dictionary shared
 * with the main window. ConvertFiles picks a source-type resolver from the build name and awaits
 * RunWorkerConversions. That method loops over the files on a background thread and posts every
 * status change back to the UI scheduler captured at its start. On the UI thread,
 * ApplyMainWindowWorkerResult maps each status code to a tracking state, finishes the output,
 * reports analytics and starts the post-conversion step once no entry is still active. Cancel
 * events from the status dispatcher go straight to the worker client.
 */
using System.IO;
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Countly;
using Convert2IDML.Entities;
using Convert2IDML.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using Application = System.Windows.Application;
using Convert2IDML.WindowsForms;
using MessageBox = System.Windows.MessageBox;

namespace Convert2IDML.FileConversionSE
{
    /// <summary>
    /// Every dictionary update and broadcast in this class is meant to run on the UI thread. Only
    /// the worker call and the logging inside the parallel loop run on a pool thread.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
    public class FileConversion
    {

        //Fields
        private int _numberConcurrentFileConversions = 1;
        /// <summary>
        /// Used from both the UI thread and the background conversion loop.
        /// </summary>
        private ILogService _loggingService;
        /// <summary>
        /// Read once in the constructor. It supplies the low-resolution options, the application
        /// version, the status-window preference and the overwrite preference for every file of
        /// every batch this instance converts.
        /// </summary>
        private xxCaldenixSE _applicationPreferences;
        private bool _displayMessages;
        private ApplicationSettingsDispatcher _applicationSettingsDispatcher = new ApplicationSettingsDispatcher();
        /// <summary>
        /// The main window's dispatcher. It broadcasts list changes, raises the cancel events
        /// handled below and signals when all files have finished.
        /// </summary>
        private StatusDispatcher _fileStatusUpdateDispatcher;
        /// <summary>
        /// Refreshed by ShowStatusWindow, because the main window may create a new status window
        /// when it is shown.
        /// </summary>
        private ConversionStatus _statusWindow;
        /// <summary>
        /// The same instance the main window holds, not a copy. It grows across batches: entries
        /// from earlier batches stay in it, and RunWorkerConversions skips them by their status.
        /// </summary>
        private Dictionary<Guid, FileTracking> _fileConversionTrackingDictionary;
        /// <summary>
        /// Taken from the application properties by a fixed key. The cast to C2IdmlBase throws if
        /// that entry holds another type.
        /// </summary>
        private IC2IdmlBase _c2IdmlApplication;
        /// <summary>
        /// The window passed in by the caller. The constructor itself reads
        /// Application.Current.MainWindow, and the two are expected to be the same window.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// Converts InDesign, Pdf, QuarkXpress or Unkown files to InDesign IDML.
        /// </summary>
        /// <param name="loggingService"></param>
        /// <param name="displayMessages"></param>
        /// <param name="mainWindow"></param>
        public FileConversion(ILogService loggingService, bool displayMessages, MainWindow mainWindow)
        {
            // The casts to MainWindow throw InvalidCastException if the application's main window
            // is another type. Because the constructor catches nothing, the instance is then never
            // created.
            _loggingService = loggingService;
            _displayMessages = displayMessages;
            var mw = (MainWindow)Application.Current.MainWindow;
            _statusWindow = mw.StatusWindow;
            _c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            // If the main window has no dictionary yet, a new one is created and stored back on
            // it. This keeps later batches and the window working on one shared instance.
            _fileConversionTrackingDictionary = ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary;
            _fileStatusUpdateDispatcher = ((MainWindow)Application.Current.MainWindow).FileStatusEventDispatcher;

            if (_fileConversionTrackingDictionary == null)
            {
                _fileConversionTrackingDictionary = new Dictionary<Guid, FileTracking>();
                ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary = _fileConversionTrackingDictionary;
            }

            // The dispatcher keeps a reference to this instance through these two handlers for as
            // long as they stay attached.
            _mainWindow = mainWindow;
            _fileStatusUpdateDispatcher.FileConversionRequestFileCancellation += OnMainWindowConversionCancelOne;
            _fileStatusUpdateDispatcher.FileConversionCancelAllFiles += OnMainWindowConversionCancelAll;
        }

        /// <summary>
        /// One worker client for each FileConversion instance. The cancel handlers and the
        /// conversion loop use the same client, so a cancel request reaches the conversions this
        /// instance started.
        /// </summary>
        private readonly MainWindowConversionWorkerClient _workerClient = new MainWindowConversionWorkerClient();

        /// <summary>
        /// Called with the tracking Guid of a single file. The client is expected to stop only the
        /// conversion it is running for that Guid.
        /// </summary>
        private void OnMainWindowConversionCancelOne(object sender, Guid fileTrackingId) =>
            _workerClient.CancelInFlight(fileTrackingId);

        private void OnMainWindowConversionCancelAll(object sender, EventArgs e) =>
            _workerClient.CancelAllInFlight();

        /// <summary>
        /// The main method for file conversion operations - converts InDesign, PDF, or QuarkXpress files to IDML
        /// </summary>
        /// <param name="submittedFileList"></param>
        public async void ConvertFiles(List<string> submittedFileList)
        {
            try
            {

                // An ErrorHalt result stops the whole batch before any folder or tracking entry is
                // created. Any other status goes on with the validated list.
                var validationResults = PreconversionValidation(submittedFileList);


                if (validationResults.Status == FenleLioSeEnums.PreconversionStatusResult.ErrorHalt)
                {
                    LogBatchPreconversionHalt(
                        submittedFileList,
                        validationResults.Message ?? "Preconversion validation halted");
                    return;
                }

                var validatedFileList = validationResults.validatedFileList;
                // One output path is derived from the directory of the first validated file and
                // passed to the dictionary preparation for the whole batch.
                var directoryPath = Path.GetDirectoryName(validatedFileList[0]);

                // create an output folder to store the converted IDML file
                PreconversionDirectoryOutputPreparation directoryOutputPreparation = new PreconversionDirectoryOutputPreparation(_loggingService, directoryPath);
                string outputPath = directoryOutputPreparation.ConfigureOutputPath();

                // The string "error" is the failure value returned by ConfigureOutputPath, just
                // like null or empty. In all three cases the batch ends here without logging or a
                // message.
                if (outputPath == "error" || string.IsNullOrEmpty(outputPath))
                {
                    return;
                }

                // Initialize fileConversionTrackingDictionary  submitted files
                PreconversionFileConversionDictionaryPreparation fileConversionDictionaryPreparation = new PreconversionFileConversionDictionaryPreparation(_loggingService);
                var initializedFileConversionDictionary = fileConversionDictionaryPreparation.PrepareFileConversionDictionary(validatedFileList, outputPath);


                // Each new entry receives the same low-resolution options, read from the
                // preferences, plus its own file version. Dictionary.Add throws if a Guid is
                // already present, and the catch below then reports the batch as halted.
                foreach (var tracking in initializedFileConversionDictionary)
                {
                    var fileTracking = tracking.Value;
                    var fileGuid = tracking.Key;

                    var lowRes = LoResConversionOptions.FromPreferences(_applicationPreferences);
                    fileTracking.LinkLowResolutionImages = lowRes.LinkLoRes;
                    fileTracking.FileVersion = GetInDesignFileVersion(fileTracking.TargetFileNameWithPath);
                    fileTracking.ApplicationVersion = _applicationPreferences.ApplicationVersion;
                    fileTracking.LowResolutionSettingState = lowRes.Mode;
                    // The "as" cast yields null when the property is missing or is not a string.
                    fileTracking.ApplicationLicenseId = Application.Current.Properties["licenseID"] as string;
                    fileTracking.ApplicationNameVersion = "FenleLio SE V1.2.5";

                    _fileConversionTrackingDictionary.Add(fileGuid, fileTracking);
                }

                // Update the main state (allow unsubscribed events to update the the main state)
                ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary = _fileConversionTrackingDictionary;

                // When this preference is off, the status window can still open later:
                // ApplyMainWindowWorkerResult opens it for warning and password-protected results.
                if (_applicationPreferences.ShowStatusOnConversionStart)
                {
                    ShowStatusWindow();
                }

                // Launch conversion
                if(_c2IdmlApplication.ApplicationBuildName() == "FENLELIOSE")
                {
                    await ConvertInDesignFileToIDML();
                }

                if(_c2IdmlApplication.ApplicationBuildName() == "QXPMARKZSE")
                {
                    await ConvertQuarkExpressFileToIDML();
                }

                if (_c2IdmlApplication.ApplicationBuildName() == "PDFMARKZSE")
                {
                    await ConvertPdfFileToIDML();
                }

                if (_c2IdmlApplication.ApplicationBuildName() == "OMNIMARKZSE")
                {
                    await ConvertUnknownToIDML();
                }

            }
            catch (Exception error)
            {
                LogBatchPreconversionHalt(submittedFileList, error.Message);
                ShowMessage(new PreconversionValidationResults { Status = FenleLioSeEnums.PreconversionStatusResult.ErrorHalt, Message = error.Message });
            }
        }

        /// <summary>
        /// Reads the file version through the main window's file validator; returns "0" when no validator is available.
        /// </summary>
        private string GetInDesignFileVersion(string fileNameWithPath)
        {
            // The build name is passed so the validator can read the version of the format that
            // this build converts.
            var validator = _mainWindow?.MainWindowFileValidator;
            if (validator is null)
            {
                return "0";
            }

            return validator.GetFileVersion(fileNameWithPath, _c2IdmlApplication.ApplicationBuildName());
        }

        private void ShowStatusWindow()
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.ShowStatusWindow();
                _statusWindow = mw.StatusWindow;
            }
        }


        /// <summary>
        /// The resolver runs inside the parallel loop, so the validator is called on a pool thread.
        /// A null result, including the case where no validator exists, turns into a StatusCode -1
        /// result and the worker is never called.
        /// </summary>
        private async Task<FileConversionResults> ConvertUnknownToIDML()
        {
            return await RunWorkerConversions(tracking =>
            {
                var validator = _mainWindow?.MainWindowFileValidator;
                if (validator is null)
                {
                    return null;
                }

                // ResolveOmniCaldenixType receives a predicate that checks a candidate type
                // against the file through the validator's Valid flag.
                return MainWindowConversionTypeResolver.ResolveOmniCaldenixType(
                    tracking.TargetFileNameWithPath,
                    (path, type) => validator.Validate(path, type).Valid);
            });
        }

        /// <summary>
        /// The fixed-format builds ignore the tracking entry and always return the same non-empty
        /// type string, so every file goes to the worker.
        /// </summary>
        private async Task<FileConversionResults> ConvertInDesignFileToIDML()
        {
            return await RunWorkerConversions(_ => "indd");
        }

        private async Task<FileConversionResults> ConvertPdfFileToIDML()
        {
            return await RunWorkerConversions(_ => "pdf");
        }

        private async Task<FileConversionResults> ConvertQuarkExpressFileToIDML()
        {
            return await RunWorkerConversions(_ => "qxp");
        }

        /// <summary>
        /// Must be called on a thread that has a synchronization context. Otherwise
        /// FromCurrentSynchronizationContext throws InvalidOperationException. ConvertFiles meets
        /// this by being started on the UI thread.
        /// </summary>
        private async Task<FileConversionResults> RunWorkerConversions(Func<FileTracking, string> resolveSourceType)
        {
            var conversionResults = new FileConversionResults();

            // Capture UI context BEFORE Task.Run switches to a non-UI thread
            var uiContext = TaskScheduler.FromCurrentSynchronizationContext();

            var results = new ConcurrentBag<FileConversionResults>();

            CountlyAnalytics countlyAnalytics = new CountlyAnalytics(_mainWindow);

            // Set on the UI thread before the loop and cleared after the await, which resumes on
            // the same context.
            _mainWindow.IsFileProcessing = true;

            _fileStatusUpdateDispatcher.BroadcastFileConversionsStarted();

            // Taken here on the UI thread, which adds the files of a later batch to the shared
            // dictionary while this one runs.
            var trackedFiles = new List<KeyValuePair<Guid, FileTracking>>(_fileConversionTrackingDictionary);

            // Parallel.ForEach blocks until every iteration has ended, so it runs inside Task.Run
            // to keep the UI thread free. The await then returns control to the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    // MaxDegreeOfParallelism is 1, so files are converted one at a time in
                    // snapshot order. A long worker call therefore delays every file after it.
                    Parallel.ForEach(
                        trackedFiles,
                        new ParallelOptions { MaxDegreeOfParallelism = this._numberConcurrentFileConversions },
                        (element, state) =>
                        {
                            FileTracking aFileConversion = element.Value;

                            // An empty target path calls Break. Break stops the loop from starting
                            // later files, and once it has been requested,
                            // ShouldExitCurrentIteration makes any running iteration return here
                            // too.
                            if (aFileConversion.TargetFileNameWithPath == "" || state.ShouldExitCurrentIteration)
                            {
                                state.Break();
                                return;
                            }

                            bool isCancelled = aFileConversion.IsCancelled;

                            // Only fresh entries are converted. Completed, failed or cancelled
                            // entries from earlier batches and entries flagged IsCancelled are
                            // passed over without change. The FileTracking in the snapshot is the
                            // same object as in the dictionary, so this write is seen there as
                            // well.
                            if (aFileConversion.Status == FenleLioSeEnums.ConversionStatusStates.Unsubmitted && !isCancelled)
                            {

                                aFileConversion.Status = FenleLioSeEnums.ConversionStatusStates.WaitingForStart;


                                // The InConversion state and its broadcast are posted to the UI
                                // scheduler, because the shared dictionary and the dispatcher are
                                // only touched there. The loop does not wait for this post before
                                // calling the worker.
                                Task.Factory.StartNew(() =>
                                {

                                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.InConversion;
                                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Converting";
                                    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);

                                }, CancellationToken.None, TaskCreationOptions.None, uiContext);



                                aFileConversion.TimeConverionStarted = DateTime.Now;

                                _loggingService.AddInformationEntry("ConversionWorker called to convert file: " + aFileConversion.TargetFileName);

                                var sourceType = resolveSourceType(aFileConversion);
                                FileConversionResults aFileConversionResult;
                                // Only the resolver in ConvertUnknownToIDML can return null or
                                // empty. For example, a file that matches no candidate type ends
                                // here with StatusCode -1 and TimeConversionFinished set. Later it
                                // reaches the error branch of ApplyMainWindowWorkerResult.
                                if (string.IsNullOrEmpty(sourceType))
                                {
                                    _loggingService.AddInformationEntry(
                                        "ConvertUnknownToIDML: no matching type (or worker unavailable) for file: " +
                                        aFileConversion.TargetFileName);
                                    aFileConversionResult = new FileConversionResults
                                    {
                                        StatusCode = -1,
                                        TimeConversionFinished = DateTime.Now
                                    };
                                }
                                else
                                {
                                    try
                                    {
                                        // A synchronous call that holds this pool thread until the
                                        // worker returns or throws. A cancellation sent through
                                        // the cancel handlers shows up as the result the worker
                                        // returns here.
                                        aFileConversionResult =
                                            _workerClient.Convert(aFileConversion, sourceType);
                                    }
                                    catch (Exception error)
                                    {
                                        // A failed worker call ends this file with an error, not the batch.
                                        aFileConversionResult = new FileConversionResults
                                        {
                                            StatusCode = -1,
                                            ErrorDetail = error.Message,
                                            TimeConversionFinished = DateTime.Now
                                        };
                                    }
                                }



                                _loggingService.AddInformationEntry($"ConversionWorker finished with return code: {aFileConversionResult.StatusCode}");


                                // The bag collects every per-file result. The value this method
                                // returns is the separate conversionResults object.
                                results.Add(aFileConversionResult);



                                // The result is handled on the UI thread, in the order of posting,
                                // so each file's state changes and broadcasts happen there one
                                // after another.
                                Task.Factory.StartNew(() =>
                                {
                                    ApplyMainWindowWorkerResult(aFileConversion, aFileConversionResult,
                                        countlyAnalytics);
                                }, CancellationToken.None, TaskCreationOptions.None, uiContext);

                            }

                        }); // Parallel.ForEach
                }
                catch (Exception error)
                {
                    // An exception from the loop body reaches this catch wrapped in an
                    // AggregateException by Parallel.ForEach. It is rethrown and, through the
                    // await, reaches the catch in ConvertFiles.
                    throw error;
                }
            }); // Task.Run

            _mainWindow.IsFileProcessing = false;

            return conversionResults;
        }


        /// <summary>
        /// Runs on the UI thread once for each file. The first branch whose condition holds decides
        /// the new state. A CancellationRequested status beats a success code, and it also beats
        /// -2. Afterwards the whole dictionary is checked to see whether the batch has ended.
        /// </summary>
        private void ApplyMainWindowWorkerResult(
            FileTracking aFileConversion,
            FileConversionResults aFileConversionResult,
            CountlyAnalytics countlyAnalytics)
        {
            if (aFileConversionResult.StatusCode == 0)
            {
                // The user asked to cancel while the worker was still running, so the result is
                // recorded as Cancelled even though the worker succeeded. FinalizeConvertedIdml is
                // not called in that case.
                if (_fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested)
                {
                    _loggingService.AddInformationEntry("Cancellation requested by user for file: " + _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileName);

                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.Cancelled;
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Cancelled";
                    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);

                    countlyAnalytics.SubmitCancelledInDesignConversion(
                        this._c2IdmlApplication,
                        _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                        null);
                }
                else
                {
                    _loggingService.AddInformationEntry("File Conversion process completed succesfully for file: " + _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileName);

                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.CompletedSuccessfully;
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TimeConversionStopped = aFileConversionResult.TimeConversionFinished;
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].FileConversionStatusText = "Conversion Completed";
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Completed";
                    // If finalizing fails, it overwrites the Completed state and texts just set
                    // with AbortedWithError and the reason. The success analytics event below is
                    // still sent either way.
                    FinalizeConvertedIdml(_fileConversionTrackingDictionary[aFileConversion.FileTrackingId]);

                    countlyAnalytics.SubmitSuccessfulInDesignConversion(
                        this._c2IdmlApplication,
                        _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                        null);

                    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);
                }
            }
            else if (aFileConversionResult.StatusCode == ConversionNativeWarningStatuses.GlyphNotPresent)
            {
                _loggingService.AddInformationEntry("File Conversion process completed succesfully but glyphs not converted for file: " + _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileName);

                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.CompletedWithMessages;
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TimeConversionStopped = aFileConversionResult.TimeConversionFinished;
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].FileConversionStatusText = "Conversion Completed but Glyph Characters Substituted with Tilde (~)";
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Completed With Messages";

                FinalizeConvertedIdml(_fileConversionTrackingDictionary[aFileConversion.FileTrackingId]);

                countlyAnalytics.SubmitSuccessfulInDesignConversion(
                    this._c2IdmlApplication,
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                    null);

                ShowStatusWindow();
                _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);
            }
            else if (aFileConversionResult.StatusCode == ConversionNativeWarningStatuses.DocumentHasNoText)
            {
                // Handled like the glyph warning, with a different status text.
                _loggingService.AddInformationEntry("This PDF document contains no text: " + _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileName);
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.CompletedWithMessages;
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TimeConversionStopped = aFileConversionResult.TimeConversionFinished;
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].FileConversionStatusText = "This PDF document contains no text";
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Completed With Messages";

                FinalizeConvertedIdml(_fileConversionTrackingDictionary[aFileConversion.FileTrackingId]);

                countlyAnalytics.SubmitSuccessfulInDesignConversion(
                    this._c2IdmlApplication,
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                    null);

                ShowStatusWindow();
                _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);
            }
            // A file the user cancelled also ends with -2; it goes to the cancellation branch below.
            else if (aFileConversionResult.StatusCode == -2
                     && _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status != FenleLioSeEnums.ConversionStatusStates.CancellationRequested)
            {
                _loggingService.AddInformationEntry("This PDF document is password protected: " + _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileName);
                // The output folder is removed only when it holds no files. GetFiles does not
                // count subfolders, so a folder holding only subfolders makes Delete throw. The
                // empty catch absorbs that and any other I/O error.
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.PDFLocked;
                try
                {
                    string fullDirectory = _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].OutputPathName;
                    if (Directory.GetFiles(fullDirectory).Length == 0)
                    {
                        Directory.Delete(fullDirectory);
                    }
                }
                catch (Exception)
                {
                }

                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TimeConversionStopped = aFileConversionResult.TimeConversionFinished;
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].FileConversionStatusText = "This PDF document is password protected";
                _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Password Protected";

                countlyAnalytics.SubmitFailedInDesignConversion(
                   this._c2IdmlApplication,
                   _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                   null);

                ShowStatusWindow();
                _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);

            } // end -2
            else
            {
                // Any other code, such as -1 from an unresolved type or a thrown worker call,
                // lands here. It is recorded as Cancelled if cancellation was requested, and
                // otherwise as AbortedWithError.
                if (_fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested)
                {
                    _loggingService.AddInformationEntry("Cancellation requested by user for file: " + _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileName);

                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.Cancelled;
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Cancelled";
                    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);

                    countlyAnalytics.SubmitCancelledInDesignConversion(
                        this._c2IdmlApplication,
                        _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                        null);
                }
                else
                {
                    // Logged before the status changes to AbortedWithError. LogAbortedWithError
                    // checks the status for cancellation, and here it is still the in-flight
                    // value.
                    LogAbortedWithError(
                        _fileConversionTrackingDictionary[aFileConversion.FileTrackingId],
                        aFileConversionResult.StatusCode,
                        aFileConversionResult.ErrorDetail);

                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].Status = FenleLioSeEnums.ConversionStatusStates.AbortedWithError;
                    _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].ConversionStatusStatesDisplayText = "Error Encountered";

                    countlyAnalytics.SubmitFailedInDesignConversion(
                        this._c2IdmlApplication,
                        _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].TargetFileNameWithPath,
                        null);

                    try
                    {
                        string fullDirectory = _fileConversionTrackingDictionary[aFileConversion.FileTrackingId].OutputPathName;
                        if (Directory.GetFiles(fullDirectory).Length == 0)
                        {
                            Directory.Delete(fullDirectory);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    _fileStatusUpdateDispatcher.BroadcastFileConversionList(_fileConversionTrackingDictionary);
                }
            } // end else

            // Have all of the conversions finished, no further action
            bool conversionsFinished = true;
            // Example: entries A CompletedSuccessfully and B InConversion leave
            // conversionsFinished false. When B's result arrives and B becomes AbortedWithError,
            // no active state is left and the end-of-batch steps run. Entries from earlier batches
            // count too, because the whole shared dictionary is scanned.
            foreach (var conversionFile in _fileConversionTrackingDictionary)
            {
                if (conversionFile.Value.Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested
                    || conversionFile.Value.Status == FenleLioSeEnums.ConversionStatusStates.InConversion
                    || conversionFile.Value.Status == FenleLioSeEnums.ConversionStatusStates.Unsubmitted
                    || conversionFile.Value.Status == FenleLioSeEnums.ConversionStatusStates.WaitingForStart)
                {
                    conversionsFinished = false;
                    break;
                }
            }

            // Additional Activities need to be executed
            if (conversionsFinished)
            {
                _loggingService.AddInformationEntry("All files in the queue have finished the conversion process");
                _fileStatusUpdateDispatcher.SetAllFilesFinishedConversion(_fileConversionTrackingDictionary);
                _loggingService.AddInformationEntry("Starting the post file conversion activities");
                // Only the constructor of PostConversionActivity runs here. The instance is not
                // kept.
                new PostConversionActivity(_fileStatusUpdateDispatcher, _loggingService);
            }
        }


        /// <summary>
        /// Called only after a result that produced output. It either ends with the IDML re-created
        /// at its final path, or it marks the entry AbortedWithError with a readable reason.
        /// </summary>
        private void FinalizeConvertedIdml(FileTracking tracking)
        {
            if (tracking is null)
                return;

            // Make sure the converted IDML is in the output directory, honoring the overwrite preference.
            var overwrite = _applicationPreferences?.OverwriteUponConversion ?? false;
            // finalIdmlPath is valid only when this returns true. It is the file that is then
            // copied and swapped below.
            if (!ConversionDestinationNormalizer.TryEnsureIdmlInOutputDirectory(
                    tracking.TargetFileNameWithPath,
                    tracking.OutputPathName,
                    overwrite,
                    out var finalIdmlPath,
                    out var finalizeError))
            {
                // A false return with an empty error still counts as failure. In that case a fixed
                // reason is logged and shown.
                var reason = string.IsNullOrEmpty(finalizeError)
                    ? "Converted file was not found at the resolved destination"
                    : finalizeError;

                _loggingService?.AddInformationEntry(
                    $"Post-convert destination normalize failed for '{tracking.TargetFileNameWithPath}': {reason}");

                // The IDML couldn't be finalized at the destination, so mark the file failed.
                tracking.Status = FenleLioSeEnums.ConversionStatusStates.AbortedWithError;
                tracking.ConversionStatusStatesDisplayText = "Error Encountered";
                tracking.FileConversionStatusText = reason;
                return;
            }

            // Copy the IDML to a tmp_ file, then swap it back into place under its final name.
            var fileToOpenName = Path.GetFileNameWithoutExtension(finalIdmlPath);
            // Built by plain string joining, so OutputPathName must end with a directory
            // separator. Example: "C:\out\" and "C:\out\doc.idml" give "C:\out\tmp_doc.idml".
            var newTemporaryFileNameWithPath = tracking.OutputPathName + "tmp_" + fileToOpenName + ".idml";
            CreateSafeToOpenFile(finalIdmlPath, newTemporaryFileNameWithPath);

        }

        /// <summary>
        /// Copies originalFile to newFile, then moves that copy back over originalFile, so the same
        /// path ends up holding a fresh copy of the file. Any exception, such as newFile already
        /// existing (File.Copy does not overwrite), gives false and leaves the original in place.
        /// </summary>
        private bool CreateSafeToOpenFile(string originalFile, string newFile)
        {
            bool result = true;
            try
            {
                result = this.CopyFile(originalFile, newFile);
                // Replacing in one step keeps the original in place if the move fails.
                File.Move(newFile, originalFile, true);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Polls every 100 ms until File.GetAttributes on the copy no longer throws. So it always
        /// waits at least once and does not return while the copy stays unreadable. It always
        /// returns true. A failing File.Copy throws to the caller.
        /// </summary>
        private bool CopyFile(string originalFile, string newFile)
        {
            bool result = true;
            bool newFileClosed = false;
            File.Copy(originalFile, newFile);

            do
            {
                try
                {
                    File.GetAttributes(newFile);
                    newFileClosed = true;
                }
                catch (Exception)
                {
                    newFileClosed = false;
                }
                System.Threading.Thread.Sleep(100);
            } while (!newFileClosed);

            return result;
        }


        /// <summary>
        /// Builds a detailed message with the file, tracking id, output folder and status code,
        /// plus a shortened display text, and passes both to the formatter's error logging. Null
        /// tracking logs nothing.
        /// </summary>
        private void LogAbortedWithError(FileTracking tracking, int statusCode, string errorDetail)
        {
            if (tracking is null)
                return;

            // Cancelled conversions are not errors — never write them to the error log.
            if (tracking.Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested
                || tracking.Status == FenleLioSeEnums.ConversionStatusStates.Cancelled)
                return;

            var message = ConversionFailureLogFormatter.BuildMessage(
                tracking.TargetFileNameWithPath,
                errorDetail,
                tracking.FileTrackingId.ToString(),
                null,
                tracking.OutputPathName,
                statusCode);

            var displayText = ConversionFailureLogFormatter.TruncateForLog(
                ConversionFailureLogFormatter.ResolveErrorText(errorDetail, statusCode));

            ConversionFailureLogFormatter.TryAddErrorEntry(_loggingService, statusCode, message, displayText);
        }

        /// <summary>
        /// Reports a halt for the whole batch under the first non-blank path. Example: [" ", "",
        /// "a.pdf"] reports "a.pdf", and a null or all-blank list reports no file. No status code
        /// is available, so 0 is passed.
        /// </summary>
        private void LogBatchPreconversionHalt(List<string> submittedFileList, string reason)
        {
            string? firstFile = null;
            if (submittedFileList is not null)
            {
                foreach (var file in submittedFileList)
                {
                    if (!string.IsNullOrWhiteSpace(file))
                    {
                        firstFile = file;
                        break;
                    }
                }
            }

            var message = ConversionFailureLogFormatter.BuildMessage(
                firstFile,
                reason,
                null,
                null,
                null,
                default(int?));

            var displayText = ConversionFailureLogFormatter.TruncateForLog(
                ConversionFailureLogFormatter.ResolveErrorText(reason, default(int?)));

            ConversionFailureLogFormatter.TryAddErrorEntry(_loggingService, 0, message, displayText);
        }

        /// <summary>
        /// Validates the submitted files before conversion.
        /// </summary>
        /// <param name="submittedFileList">List of submitted conversion files having some value</param>
        private PreconversionValidationResults PreconversionValidation(List<string> submittedFileList)
        {
            // The results carry the halt status, a message and the list of files accepted for
            // conversion.
            PreconversionValidation preconversionValidation = new PreconversionValidation();
            return preconversionValidation.PreconversionValidateFileList(submittedFileList);
        }

        /// <summary>
        /// Prepare the FileConversion dictionary - tracks all the conversion files to be processed based on the validated files
        /// </summary>
        /// <param name="validatedFileList">List of files that have been validated as being in the correct format</param>
        private List<FileTracking> PrepareFileQueueList(List<string> validatedFileList)
        {
            List<FileTracking> aListOfFileTrackingObjects = new List<FileTracking>();

            return aListOfFileTrackingObjects;
        }


        /// <summary>
        /// Shows nothing when messages are disabled. For ErrorButContinue, the box opens on a new
        /// thread, so the caller goes on without waiting. For ErrorHalt, it is modal on the calling
        /// thread.
        /// </summary>
        private void ShowMessage(PreconversionValidationResults validationResults)
        {
            if (this._displayMessages)
            {
                if (validationResults.Status == FenleLioSeEnums.PreconversionStatusResult.ErrorButContinue)
                {

                    Thread thread = new Thread(() =>
                    {
                        MessageBox.Show(validationResults.Message, "FenleLioSE File Conversion Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });

                    thread.Start();

                }

                if (validationResults.Status == FenleLioSeEnums.PreconversionStatusResult.ErrorHalt)
                {
                    MessageBox.Show(validationResults.Message, "FenleLioSE File Conversion Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

        }


    }



    /// <summary>
    /// A pojo to track the conversion status of each job request
    /// </summary>
    public class FileTracking
    {

        #region Properties

        /// <summary>
        /// Automatically generated guid to track the file
        /// </summary>
        public Guid FileTrackingId { get; set; }

        /// <summary>
        /// The FenleLioSE application settings object
        /// </summary>
        public xxCaldenixSE ApplicationPreferences { get; set; }

        /// <summary>
        /// The conversion stataus of the conversion job
        /// </summary>
        public FenleLioSeEnums.ConversionStatusStates Status { get; set; }

        /// <summary>
        /// The conversion stataus of the conversion job
        /// </summary>
        public string ConversionStatusStatesDisplayText { get; set; }


        /// <summary>
        /// Filename only of the file that is to be converted 
        /// </summary>
        public string TargetFileName { get; set; }


        /// <summary>
        /// Full path and filename of the file that is to be converted
        /// </summary>
        public string TargetFileNameWithPath { get; set; }


        /// <summary>
        /// Full file path only i.e. not including the file name
        /// </summary>
        public string TargetFilePathOnly { get; set; }


        /// <summary>
        /// Final output location of the converted file
        /// </summary>
        public string OutputPathName { get; set; }


        /// <summary>
        /// Any error returned by the TormeLix Nuget function
        /// </summary>
        public string TormeLixError { get; set; }


        /// <summary>
        /// Any application error 
        /// </summary>
        public string Error { get; set; }


        /// <summary>
        /// The message that gets displayed once an item has been clicked on in the ICollection View
        /// </summary>
        public string ErrorMessage { get; set; }


        /// <summary>
        /// A quick way to indicate if a conversion job has been cancelled - otherwise have to traverse list of tracking activities backwards 
        /// </summary>
        public bool IsCancelled { get; set; }


        /// <summary>
        /// Time that the conversion file was submitted for conversion 
        /// </summary>
        public DateTime TimeSubmitted { get; set; }


        /// <summary>
        /// Time that the file conversion was started
        /// </summary>
        public DateTime TimeConverionStarted { get; set; }


        /// <summary>
        /// Time that the conversion process was stopped either by cancellationor completion successful or with an error conditition
        /// </summary>
        public DateTime TimeConversionStopped { get; set; }
        /// <summary>
        /// The font weight of the file being tracked in the ListView
        /// </summary>
        public string FontWeight { get; set; }
        /// <summary>
        /// The font color of the file being tracked in the ListView
        /// </summary>
        public string FontColor { get; set; }
        /// <summary>
        /// The generic activity objects that contains all of the activities that have occured on the list including errors to extend visibility into the application
        /// </summary>
        public List<FileTrackingActivity> TrackingActivity { get; set; }
        /// <summary>
        /// Indicates whether the converted files have been moved/post-process activities have been executed
        /// </summary>
        public bool PostConversionActionsCompleted { get; set; }
        /// <summary>
        /// The percentage complete which is used to update a progress bar.
        /// </summary>
        public int PercentageComplete { get; set; }
        /// <summary>
        /// The status text shown for the file conversion
        /// </summary>

        public string FileConversionStatusText { get; set; }
        /// <summary>
        /// The license used for conversion
        /// </summary>
        public string ApplicationLicenseId { get; set; }
        /// <summary>
        /// The IDM Version and the nuget library versio
        /// </summary>
        public string ApplicationNameVersion { get; set; }

        /// <summary>
        /// Copied from LoResConversionOptions.Mode in ConvertFiles. Every file of a batch gets the
        /// same value.
        /// </summary>
        public FenleLioSeEnums.LowResolutionPreferenceStates LowResolutionSettingState { get; set; }

        /// <summary>
        /// Taken from LoResConversionOptions.LinkLoRes as an int, the same for each file of a
        /// batch.
        /// </summary>
        public int LinkLowResolutionImages { get; set; }

        /// <summary>
        /// The version read by the main window's file validator, or "0" when no validator was
        /// available.
        /// </summary>
        public string FileVersion { get; set; }

        /// <summary>
        /// Copied from the application preferences when the batch is set up.
        /// </summary>
        public string ApplicationVersion { get; set; }
        /// <summary>
        /// Application to open the final product with.
        /// </summary>
        public FenleLioSeEnums.PostConversionApplicationTypeToOpen PostConversionApplicationTypeToOpen { get; set; }

        #endregion
    }

    /// <summary>
    /// POJO tracking the activities occurring during file conversion
    /// </summary>
    public class FileTrackingActivity
    {

        #region Properties

        /// <summary>
        /// Automatically generated guid to track the activities of a file
        /// </summary>
        public Guid ActivityId { get; set; }

        /// <summary>
        /// Time of the activity
        /// </summary>
        public DateTime ActivityDateTime { get; set; }

        /// <summary>
        /// Description of the activity
        /// </summary>
        public string ActivityDescription { get; set; }

        #endregion
    }
}
