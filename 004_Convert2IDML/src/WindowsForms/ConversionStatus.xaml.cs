/*
 * Keeps a sorted copy of the dispatcher's conversion queue as rows, styles each row by its status,
 * and enables the buttons to fit the current rows. Dispatcher events can come from any thread, so
 * the handlers switch to the window's thread before touching the list. Every update replaces the
 * bound list as a whole, and each replacement recomputes the buttons, so their enabled state
 * always follows the latest rows. The theme handler restyles the rows already shown without
 * rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.FileConversionSE;
using Convert2IDML.Utilities;

namespace Convert2IDML.WindowsForms
{
    /// <summary>
    /// Lists the main window's conversion queue as the status dispatcher broadcasts it, and sends
    /// the user's cancel and clear requests back through the dispatcher. Closing only hides it, so
    /// the main window can show the same instance again.
    /// </summary>
    public partial class ConversionStatus : Window
    {
        private readonly ILogService _loggingService;
        private readonly StatusDispatcher _statusDispatcher;
        /// <summary>
        /// The list now bound to the view; updates replace it rather than change it, and only a
        /// theme change edits its rows in place.
        /// </summary>
        private List<FileData> _fileData = new List<FileData>();

        public ConversionStatus(ILogService loggingService)
        {
            InitializeComponent();
            _loggingService = loggingService;
            WindowBranding.ApplyProductIcon(this);

            // With no main window of the expected type this stays null: no events arrive, and each
            // button's dispatcher call does nothing.
            _statusDispatcher = (Application.Current.MainWindow as MainWindow)?.FileStatusEventDispatcher;
            if (_statusDispatcher != null)
            {
                _statusDispatcher.FileStatusUpdateEvent += OnFileConversionListChanged;
                // A file's status change and the end of processing both rebuild the whole list the
                // same way.
                _statusDispatcher.FilesAreFinishedProcessingEvent += OnFileConversionListChanged;
                _statusDispatcher.ResetFileConversionListEvent += OnFileConversionListReset;
            }

            // Row colours are theme brushes read when a row is built, so a theme change rebuilds them.
            ThemeManager.ThemeChanged += OnThemeChanged;
            // Binding an empty list first leaves every button disabled until the dispatcher
            // reports files.
            ShowFileData(new List<FileData>());
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            foreach (var file in _fileData)
                (file.FontColor, file.FontWeight) = StyleFor(file.Status);
            // Refresh makes the view read again each row's newly set colour and weight.
            lvFileConversions.Items.Refresh();
        }

        private void OnFileConversionListChanged(object sender, Dictionary<Guid, FileTracking> fileTracking)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke waits for the window's thread; there CheckAccess is true, so the repeated
                // call goes on to rebuild the rows.
                Dispatcher.Invoke(() => OnFileConversionListChanged(sender, fileTracking));
                return;
            }

            // The dispatcher hands over the live queue, so rows are copied out of it at once.
            ShowFileData(fileTracking.Values.Select(ToFileData).OrderBy(f => f.TimeSubmitted).ToList());
        }

        private void OnFileConversionListReset(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnFileConversionListReset(sender, e));
                return;
            }

            ShowFileData(new List<FileData>());
        }

        private void ShowFileData(List<FileData> fileData)
        {
            // The new list replaces the old one, so row data never carries over between updates.
            _fileData = fileData;
            lvFileConversions.ItemsSource = _fileData;
            // The buttons are recomputed each time the rows change, not only when the selection
            // does.
            UpdateButtons();
        }

        private static FileData ToFileData(FileTracking tracking)
        {
            var (fontColor, fontWeight) = StyleFor(tracking.Status);
            return new FileData
            {
                FileTrackingId = tracking.FileTrackingId,
                Status = tracking.Status,
                FileConversionStatusDisplayText = tracking.ConversionStatusStatesDisplayText,
                FileName = tracking.TargetFileName,
                FileNameWithPath = tracking.TargetFileNameWithPath,
                FilePathOnly = tracking.TargetFilePathOnly,
                Error = string.IsNullOrEmpty(tracking.Error) ? tracking.FileConversionStatusText : tracking.Error,
                IsCancelled = tracking.IsCancelled,
                TimeSubmitted = tracking.TimeSubmitted,
                TimeConverionStarted = tracking.TimeConverionStarted,
                TimeConversionStopped = tracking.TimeConversionStopped,
                FontColor = fontColor,
                FontWeight = fontWeight
            };
        }

        /// <summary>
        /// Several states share a style: PostConversionCompleted looks like CompletedSuccessfully,
        /// and PDFLocked like CompletedWithMessages. Unsubmitted, WaitingForStart and any state not
        /// listed fall to the waiting style.
        /// </summary>
        private static (string FontColor, string FontWeight) StyleFor(FenleLioSeEnums.ConversionStatusStates status) => status switch
        {
            FenleLioSeEnums.ConversionStatusStates.InConversion =>
                (ConversionStatusStatesFontColor.InConversion, ConversionStatusStatesFontWeight.InConversion),
            FenleLioSeEnums.ConversionStatusStates.CompletedSuccessfully or
            FenleLioSeEnums.ConversionStatusStates.PostConversionCompleted =>
                (ConversionStatusStatesFontColor.CompletedSuccessfully, ConversionStatusStatesFontWeight.CompletedSuccessfully),
            FenleLioSeEnums.ConversionStatusStates.CompletedWithMessages or
            FenleLioSeEnums.ConversionStatusStates.PDFLocked =>
                (ConversionStatusStatesFontColor.CompletedSuccessfullyWithMessages, ConversionStatusStatesFontWeight.CompletedSuccessfullyWithMessags),
            FenleLioSeEnums.ConversionStatusStates.CompletedWithError or
            FenleLioSeEnums.ConversionStatusStates.PostConversionFailedOpeningIdml or
            FenleLioSeEnums.ConversionStatusStates.PostConversionFailedDisplayingFileExplorer =>
                (ConversionStatusStatesFontColor.CompletedWithError, ConversionStatusStatesFontWeight.CompletedWithError),
            FenleLioSeEnums.ConversionStatusStates.AbortedWithError or
            FenleLioSeEnums.ConversionStatusStates.FileValidationFailed or
            FenleLioSeEnums.ConversionStatusStates.OutputDirectoryInvalid =>
                (ConversionStatusStatesFontColor.AbortedWithError, ConversionStatusStatesFontWeight.AbortedWithError),
            FenleLioSeEnums.ConversionStatusStates.Cancelled =>
                (ConversionStatusStatesFontColor.Cancelled, ConversionStatusStatesFontWeight.Cancelled),
            FenleLioSeEnums.ConversionStatusStates.CancellationRequested =>
                (ConversionStatusStatesFontColor.CancellationRequested, ConversionStatusStatesFontWeight.CancellationRequested),
            _ => (ConversionStatusStatesFontColor.WaitingForStart, ConversionStatusStatesFontWeight.WaitingForStart)
        };

        /// <summary>
        /// Queued files, which have not yet reached the converter.
        /// </summary>
        private static bool IsPending(FenleLioSeEnums.ConversionStatusStates status) =>
            status == FenleLioSeEnums.ConversionStatusStates.Unsubmitted ||
            status == FenleLioSeEnums.ConversionStatusStates.WaitingForStart;

        /// <summary>A file not yet finished: queued or converting. Cancel All acts on these.</summary>
        internal static bool IsCancellable(FenleLioSeEnums.ConversionStatusStates status) =>
            IsPending(status) || status == FenleLioSeEnums.ConversionStatusStates.InConversion;

        /// <summary>
        /// An overload taking a row, so it can be passed straight to Any and Where.
        /// </summary>
        private static bool IsCancellable(FileData file) => IsCancellable(file.Status);

        /// <summary>
        /// Cancelling needs a file that has not finished; the list can only be cleared once nothing
        /// is queued or converting, because the conversion still reads the queue.
        /// </summary>
        private void UpdateButtons()
        {
            // CancellationRequested is not cancellable again, but it still counts as active. A
            // list holding one Cancelled row and one CancellationRequested row has Cancel All and
            // Clear List both disabled until the second row reaches a final state.
            var anyActive = _fileData.Any(f => IsCancellable(f) ||
                                               f.Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested);
            btnCancelSelected.IsEnabled = lvFileConversions.SelectedItems.Cast<FileData>().Any(IsCancellable);
            btnCancelAll.IsEnabled = _fileData.Any(IsCancellable);
            btnClearList.IsEnabled = _fileData.Count > 0 && !anyActive;
        }

        private void lvFileConversions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// A converting file is asked to stop; a queued one is cancelled before it starts.
        /// </summary>
        private void btnCancelSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, so the loop works on a fixed set even if an update
            // rebuilds the list during the calls.
            var selected = lvFileConversions.SelectedItems.Cast<FileData>().Where(IsCancellable).ToList();
            foreach (var file in selected)
            {
                _loggingService.AddInformationEntry("Status window: cancel requested for " + file.FileNameWithPath);
                // Only a file in conversion reaches the else branch, because IsCancellable admits
                // pending and converting files alone.
                if (IsPending(file.Status))
                    _statusDispatcher?.CancelFutureFileConversion(file.FileTrackingId);
                else
                    _statusDispatcher?.RequestFileConversionCancellation(file.FileTrackingId);
            }
        }

        private void btnCancelAll_Click(object sender, RoutedEventArgs e)
        {
            _loggingService.AddInformationEntry("Status window: cancel all requested");
            // Which files are cancelled is decided by the dispatcher; this window only sends the
            // request.
            _statusDispatcher?.CancelAllFileConversions();
        }

        private void btnClearList_Click(object sender, RoutedEventArgs e)
        {
            _loggingService.AddInformationEntry("Status window: conversion list cleared");
            // The view is emptied only when the dispatcher raises its reset event, which
            // OnFileConversionListReset handles.
            _statusDispatcher?.ResetFileConversioinList();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close goes through Window_Closing, so this button hides the window as well.
            Close();
        }

        /// <summary>
        /// The user's close only hides the window. When the application shuts down, WPF closes it
        /// regardless of the cancel.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            // Sent after Hide, so listeners hear of the closing once the window is no longer
            // shown.
            _statusDispatcher?.BroadcastFileStatusWindowClosing();
        }
    }
}
