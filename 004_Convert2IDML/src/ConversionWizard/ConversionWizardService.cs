/*
 * Owns the single conversion wizard window and its view model, and decides where the window opens.
 * ShowWizard creates a coordinator when none was registered, brings an open window to the front,
 * or else builds or reuses the window, places it beside the main window and any visible status
 * window, reloads setup settings and starts saving its bounds. The view model outlives the window:
 * closing drops the window, and the next show wraps the same view model in a new one.
 */
using System.Windows;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard;

public sealed class ConversionWizardService
{
    private static ConversionWizardService? _instance;
    private ConversionWizardWindow? _window;
    private ConversionWizardViewModel? _viewModel;
    private bool _layoutTrackingRegistered;

    /// <summary>
    /// Created on first use.
    /// </summary>
    public static ConversionWizardService Instance => _instance ??= new ConversionWizardService();

    public ConversionWizardConversionCoordinator? Coordinator { get; private set; }
    public Window? WizardWindow => _window;
    public bool IsWizardVisible => _window?.IsVisible == true;

    public void RegisterCoordinator(ConversionWizardConversionCoordinator coordinator)
    {
        Coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    /// <summary>
    /// When the window is already visible, this only activates it; placement, the open record and
    /// the settings reload happen only when it was hidden or closed.
    /// </summary>
    public void ShowWizard(Window? owner, ConversionWizardOpenSource source)
    {
        if(Coordinator is null)
            Coordinator = new ConversionWizardConversionCoordinator(Application.Current.Dispatcher);

        if(_window is not null && _window.IsVisible)
        {
            _window.Activate();
            _window.Focus();
            return;
        }

        EnsureWindow();
        ConversionWizardAnalytics.RecordOpen(source);

        if(owner is not null)
            _window.Owner = owner;

        ApplyWizardPlacement(owner, source);

        // Only in the Setup phase are settings pulled back from storage into the view model and
        // the setup controls refreshed; other phases keep their state.
        if(_viewModel is { Phase: ConversionWizardViewModel.PhaseKind.Setup })
        {
            _viewModel.ReloadOutputLocationFromSettings();
            _viewModel.ReloadLoResPreviewFromSettings();
            _viewModel.ReloadOverwritePreviewFromSettings();
            _window.RefreshSetupOutputLocationControls();
            _window.RefreshSetupLoResSummary();
            _window.RefreshSetupOverwriteSummary();
        }

        _window.Show();

        RegisterLayoutTracking(owner);
        _window.Focus();
    }

    private void ApplyWizardPlacement(Window? owner, ConversionWizardOpenSource source)
    {
        // Falls back to the application's main window when the owner isn't a MainWindow.
        var mw = owner as MainWindow ?? Application.Current.MainWindow as MainWindow;
        var prefs = mw?.ApplicationPreferences;
        if (prefs is not null
            && WindowLayoutPreferences.TryApplySavedBounds(
                _window!,
                prefs.ConversionWizardLeft,
                prefs.ConversionWizardTop,
                prefs.ConversionWizardWidth,
                prefs.ConversionWizardHeight))
        {
            // Saved bounds win. The window is then docked to the right of the status window when
            // that is visible, and the whole chain is kept within the work area.
            if (mw is not null)
            {
                var status = mw.StatusWindow?.IsVisible == true ? mw.StatusWindow : null;
                if (status is not null)
                {
                    SatelliteWindowPlacement.DockRightOf(status, _window!);
                    SatelliteWindowPlacement.ClampChainToWorkArea(mw, new List<Window> { _window!, status });
                }
                else
                    SatelliteWindowPlacement.ClampChainToWorkArea(mw, new List<Window> { _window! });
            }

            return;
        }

        if (mw is null)
            return;

        // From the menu, the chain layout is used only when the chain holds a window other than
        // the wizard, which means a visible status window; otherwise the wizard is centered with
        // the main window. Other sources always use the chain layout.
        if (source == ConversionWizardOpenSource.Menu)
        {
            var chain = BuildSatelliteChain(mw, includeWizard: true, includeStatus: true);
            if (chain.LastOrDefault(w => w != _window) is not null)
                SatelliteWindowPlacement.LayoutSatelliteChain(mw, chain);
            else
                SatelliteWindowPlacement.CenterPairInWorkArea(mw, _window!);
        }
        else
        {
            var chain = BuildSatelliteChain(mw, includeWizard: true, includeStatus: true);
            SatelliteWindowPlacement.LayoutSatelliteChain(mw, chain);
        }
    }

    /// <summary>
    /// The wizard comes first, then the status window; a hidden status window is left out unless
    /// includeHiddenStatus is set.
    /// </summary>
    internal static List<Window> BuildSatelliteChain(MainWindow mainWindow, bool includeWizard, bool includeStatus, bool includeHiddenStatus = false)
    {
        var windows = new List<Window>();
        if (includeWizard && Instance._window is { } wizard)
            windows.Add(wizard);
        if (includeStatus && mainWindow?.StatusWindow is not null && (includeHiddenStatus || mainWindow.StatusWindow.IsVisible))
            windows.Add(mainWindow.StatusWindow);
        return windows;
    }

    /// <summary>
    /// Registered at most once per window instance; the flag is cleared on close so a new window
    /// gets its own registration. Each debounced save captures the wizard bounds and writes the
    /// whole preferences object to disk.
    /// </summary>
    private void RegisterLayoutTracking(Window? owner)
    {
        if(_layoutTrackingRegistered || _window is null)
            return;

        var mw = owner as MainWindow ?? Application.Current.MainWindow as MainWindow;
        if(mw?.ApplicationPreferences is null)
            return;

        WindowLayoutPreferences.RegisterDebouncedSave(_window, () =>
        {
            WindowLayoutPreferences.CaptureWizardBounds(mw.ApplicationPreferences, _window!);
            new Utilities.FenleLioSettingsUtilities().SaveSettingsToDisk(mw.ApplicationPreferences);
        });
        _layoutTrackingRegistered = true;
    }

    private void EnsureWindow()
    {
        if(_window is not null)
            return;

        _layoutTrackingRegistered = false;
        _viewModel ??= new ConversionWizardViewModel(Coordinator!);
        _window = new ConversionWizardWindow(_viewModel);
        _window.Closed += OnWindowClosed;
    }

    /// <summary>
    /// Detaches the sync handlers and this handler, then clears the field so the next ShowWizard
    /// builds a fresh window.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if(_window is not null)
        {
            _window.UnsubscribeOutputLocationSync();
            _window.UnsubscribeLoResSync();
            _window.UnsubscribeOverwriteSync();
            _window.Closed -= OnWindowClosed;
        }
        _window = null;
        _layoutTrackingRegistered = false;
    }

    public void RefreshLicensePresentation()
    {
        _viewModel?.RefreshLicensePresentation();
        _window?.RefreshPreviewPresentation();
    }

    /// <summary>
    /// True only when the user clicks OK.
    /// </summary>
    public bool ConfirmEntireSystemSearch()
    {
        return MessageBox.Show(
            "This will scan all fixed and removable drives for supported documents. The search may take a long time.",
            "Search Entire System?",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information) == MessageBoxResult.OK;
    }
}
