using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Entities;
using Convert2IDML.Utilities;

namespace Convert2IDML.FileConversionSE;

/// <summary>
/// Runs once the queue has finished: for every newly converted file it opens the IDML and/or shows
/// it in File Explorer, as the preferences ask, and reports each file through the dispatcher.
/// </summary>
public class PostConversionActivity
{
    private readonly StatusDispatcher _statusDispatcher;
    private readonly ILogService _loggingService;

    /// <summary>Does all its work here, on the UI thread, against the main window's queue.</summary>
    public PostConversionActivity(StatusDispatcher statusDispatcher, ILogService loggingService)
    {
        _statusDispatcher = statusDispatcher;
        _loggingService = loggingService;

        if (Application.Current?.MainWindow is MainWindow mainWindow &&
            mainWindow.FileConversionTrackingDictionary != null &&
            mainWindow.ApplicationPreferences != null)
        {
            RunPostConversionActions(mainWindow);
        }
    }

    private void RunPostConversionActions(MainWindow mainWindow)
    {
        var preferences = mainWindow.ApplicationPreferences;
        // Each converted file is handled once; earlier batches' files are already marked.
        var converted = mainWindow.FileConversionTrackingDictionary.Values
            .Where(t => !t.PostConversionActionsCompleted &&
                        (t.Status == FenleLioSeEnums.ConversionStatusStates.CompletedSuccessfully ||
                         t.Status == FenleLioSeEnums.ConversionStatusStates.CompletedWithMessages))
            .ToList();

        foreach (var tracking in converted)
        {
            tracking.PostConversionActionsCompleted = true;
            if (!preferences.OpenIDMLUsingApplication && !preferences.OpenInFileExplorer)
                continue;

            var idmlPath = ConversionDestinationURL.IdmlLeafPathInDirectory(tracking.OutputPathName, tracking.TargetFileNameWithPath);
            try
            {
                if (preferences.OpenIDMLUsingApplication)
                    OpenIdml(tracking, idmlPath, preferences);

                if (preferences.OpenInFileExplorer)
                    ShellPathLaunch.RevealInExplorer(idmlPath);

                _loggingService.AddInformationEntry("Post conversion actions completed for " + idmlPath);
                _statusDispatcher.SetFileToPostConversionActionsCompleted(tracking.FileTrackingId);
            }
            catch (Exception ex)
            {
                _loggingService.AddErrorEntry(ex.HResult, "Post conversion actions failed for " + idmlPath, ex.Message);
                tracking.FileConversionStatusText = ex.Message;
                _statusDispatcher.SetFileToPostConversionActionsFailed(tracking.FileTrackingId);
            }
        }
    }

    /// <summary>
    /// Opens the IDML with the user's chosen application when one is set, else with the system
    /// default for .idml files.
    /// </summary>
    private static void OpenIdml(FileTracking tracking, string idmlPath, xxCaldenixSE preferences)
    {
        var application = preferences.UserSpecifiedApplicationFullPathFileName;
        if (preferences.OpenWithApplicationType ==
                (int)FenleLioSeEnums.PostConversionApplicationTypeToOpen.UserSpecifiedApplication &&
            !string.IsNullOrWhiteSpace(application))
        {
            tracking.FileConversionStatusText =
                ConversionStatusStatesDisplayText.OpeningIDMLMessage + preferences.UserSpecifiedApplication;
            Process.Start(new ProcessStartInfo(application, $"\"{idmlPath}\"") { UseShellExecute = true });
            return;
        }

        tracking.FileConversionStatusText = ConversionStatusStatesDisplayText.OpeningIDMLMessage + "the default application";
        ShellPathLaunch.OpenWithShell(idmlPath);
    }
}
