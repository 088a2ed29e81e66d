using System;
using System.Windows;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Entities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Utilities;

/// <summary>
/// The output location shared by the main window and the wizard: where converted files go, the
/// "Other" folder label, and a change event so every window showing it can refresh.
/// </summary>
public static class OutputLocationSettings
{
    public const string OtherLabelWithoutFolder = "Other...";
    public const string DocumentLocationLabel = "Same folder as the source document";

    /// <summary>Raised after every successful <see cref="Save"/>.</summary>
    public static event Action? OutputLocationChanged;

    /// <summary>
    /// True when the "Other" label may show the chosen folder: a folder was picked with Browse, or
    /// one is stored (see <see cref="ReloadOtherLabelStateFromSettings"/>).
    /// </summary>
    public static bool OtherLabelFromBrowse { get; private set; }

    /// <summary>
    /// The settings object the main window edits, so a change made there is what every reader
    /// sees; before the main window exists (or off the UI thread) the host's current settings.
    /// </summary>
    public static xxCaldenixSE GetSettings()
    {
        var app = Application.Current;
        if (app != null && app.Dispatcher.CheckAccess() &&
            app.MainWindow is MainWindow { ApplicationPreferences: { } preferences })
        {
            return preferences;
        }

        return WindowBranding.TryGetHostApp()?.GetCurrentApplicationSettings();
    }

    /// <summary>
    /// Stores the destination and, when it came from Browse, the folder; writes the settings to
    /// disk, hands them to the host and raises <see cref="OutputLocationChanged"/>. A Browse with
    /// no folder, or no settings at all, saves nothing and returns false.
    /// </summary>
    public static bool Save(DirectoryOutputType destination, string? folder, bool fromBrowse)
    {
        var settings = GetSettings();
        if (settings == null || (fromBrowse && string.IsNullOrWhiteSpace(folder)))
        {
            return false;
        }

        if (fromBrowse)
        {
            settings.UserSpecifiedDirectoryDestination = folder;
            OtherLabelFromBrowse = true;
        }

        settings.DirectoryDestination = destination;
        new FenleLioSettingsUtilities().SaveSettingsToDisk(settings);
        WindowBranding.TryGetHostApp()?.SetCurrentApplicationSettings(settings);
        OutputLocationChanged?.Invoke();
        return true;
    }

    public static void ReloadOtherLabelStateFromSettings()
    {
        OtherLabelFromBrowse = !string.IsNullOrWhiteSpace(GetSettings()?.UserSpecifiedDirectoryDestination);
    }

    /// <summary>The chosen folder itself when it may be shown, else "Other...".</summary>
    public static string GetOtherRadioLabel(xxCaldenixSE settings, bool fromBrowse)
    {
        var folder = settings?.UserSpecifiedDirectoryDestination;
        return fromBrowse && !string.IsNullOrWhiteSpace(folder) ? folder : OtherLabelWithoutFolder;
    }

    public static string GetDisplaySummary()
    {
        var settings = GetSettings();
        var locationText = settings?.DirectoryDestination switch
        {
            DirectoryOutputType.TalveViaDocumentLocation =>
                WindowBranding.TryGetHostApp()?.IDMLOutputLocationDefaultTalveviaDirectory()
                ?? new FenleLioSettingsUtilities().xxMarzSEOutputPath(),
            DirectoryOutputType.UserSpecifiedLocation when
                !string.IsNullOrWhiteSpace(settings.UserSpecifiedDirectoryDestination) =>
                settings.UserSpecifiedDirectoryDestination,
            _ => DocumentLocationLabel
        };
        return $"Output: {locationText}";
    }

    /// <summary>
    /// The output location for a destination (the stored one when none is given). Document
    /// location, and "Other" without a folder, use <paramref name="documentDirectory"/>; an empty
    /// one means beside each source.
    /// </summary>
    public static ConversionDestinationURL.OutputLocation ToConversionDestination(
        string documentDirectory,
        DirectoryOutputType? destination = null,
        string? userSpecifiedDirectory = null)
    {
        if (destination == null)
        {
            var settings = GetSettings();
            destination = settings?.DirectoryDestination;
            userSpecifiedDirectory = settings?.UserSpecifiedDirectoryDestination;
        }

        return destination switch
        {
            DirectoryOutputType.TalveViaDocumentLocation =>
                ConversionDestinationURL.OutputLocation.InDirectory(new FenleLioSettingsUtilities().xxMarzSEOutputPath()),
            DirectoryOutputType.UserSpecifiedLocation when !string.IsNullOrWhiteSpace(userSpecifiedDirectory) =>
                ConversionDestinationURL.OutputLocation.InDirectory(userSpecifiedDirectory),
            _ => ConversionDestinationURL.OutputLocation.InDirectory(documentDirectory)
        };
    }
}
