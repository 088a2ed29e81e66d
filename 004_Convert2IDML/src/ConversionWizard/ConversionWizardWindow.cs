/*
 * Hosts the conversion wizard as two child views, setup and results, and shows whichever one
 * matches the view model's Phase. The constructor hands the shared view model and its callbacks to
 * both views. It also subscribes to the view model's PropertyChanged, SearchCompleted and
 * LargeBatchWarningRequested events and to ThemeManager.ThemeChanged. OnWindowClosed removes each
 * of those subscriptions. The view model raises requests that the window turns into modal dialogs
 * owned by itself: search complete, large batch warning and upsell. Closing asks for confirmation
 * while conversion work is active, then stops any running search.
 */
using System.Windows;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard;

public partial class ConversionWizardWindow
{
    /// <summary>
    /// Shared with both child views through their Initialize calls; this window reads Phase, search
    /// scope and active-work state from it.
    /// </summary>
    private readonly ConversionWizardViewModel _viewModel;

    /// <summary>
    /// Subscribes to view-model and theme events here; the Closed handler below removes all of them.
    /// </summary>
    public ConversionWizardWindow(ConversionWizardViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        // The window's own DataContext is a command context, not the wizard view model; the child
        // views receive the view model only through Initialize.
        DataContext = new ShowMainWindowCommandContext();
        // Runs after InitializeComponent, so a host-specific Title replaces whatever the markup
        // set.
        ApplyHostBranding();

        // Called after InitializeComponent, which creates the named SetupView and ResultsView from
        // the markup.
        SetupView.Initialize(_viewModel, OnFindFiles, OnUpsellRequested);
        ResultsView.Initialize(_viewModel, OnNewSearch, OnUpsellRequested);

        _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        _viewModel.SearchCompleted += OnSearchCompleted;
        _viewModel.LargeBatchWarningRequested += OnLargeBatchWarningRequested;

        // PropertyChanged only reports later changes, so the starting phase has to be applied once
        // here.
        UpdatePhaseVisibility();

        ThemeManager.ThemeChanged += OnThemeChanged;
        Closed += OnWindowClosed;
    }

    private void OnWindowClosed(object? sender, System.EventArgs e)
    {
        ThemeManager.ThemeChanged -= OnThemeChanged;
        _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        _viewModel.SearchCompleted -= OnSearchCompleted;
        _viewModel.LargeBatchWarningRequested -= OnLargeBatchWarningRequested;
        // Unhooking itself as well leaves no handler from this window attached to any of these
        // sources.
        Closed -= OnWindowClosed;
    }

    private void OnThemeChanged(object? sender, System.EventArgs e)
    {
        SetupView.RefreshTheme();
        ResultsView.RefreshTheme();
    }

    /// <summary>
    /// Sets the window title and product icon for the host application, when one is available.
    /// </summary>
    private void ApplyHostBranding()
    {
        var host = ConversionWizardBranding.TryGetHostApp();
        // With no host app, the markup title and default icon stay in place.
        if (host == null) return;

        Title = ConversionWizardBranding.WindowTitle(host);
        WindowBranding.ApplyProductIcon(this, host);
    }

    private void ViewModelOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every other property change is ignored, so visibility work happens only on phase
        // transitions.
        if (e.PropertyName != nameof(ConversionWizardViewModel.Phase)) return;
        // Entering Setup, for example after a new search, resyncs the document type toggles with
        // the view model before the setup view is shown again.
        if (_viewModel.Phase == ConversionWizardViewModel.PhaseKind.Setup)
            SetupView.RefreshDocumentTypeToggles();
        UpdatePhaseVisibility();
    }

    private void UpdatePhaseVisibility()
    {
        // Searching counts as a results phase, so the results view is already visible while a
        // search runs; every other phase shows the setup view.
        var showResults = _viewModel.Phase == ConversionWizardViewModel.PhaseKind.Results ||
                          _viewModel.Phase == ConversionWizardViewModel.PhaseKind.Searching;
        SetupView.Visibility = showResults ? Visibility.Collapsed : Visibility.Visible;
        ResultsView.Visibility = showResults ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnFindFiles()
    {
        // The entire-system scope asks for confirmation first; cancelling leaves the wizard in
        // Setup without starting a search.
        if (_viewModel.SearchScopeChoice == ConversionWizardSearchScope.EntireSystem &&
            !ConversionWizardService.Instance.ConfirmEntireSystemSearch())
        {
            return;
        }

        // Reached either for a scope other than entire-system or after the user confirmed the
        // entire-system search.
        _viewModel.BeginSearch(true);
    }

    private void OnNewSearch() => _viewModel.NewSearch();

    /// <summary>
    /// Removes the setup view's Default-Output-Location sync subscription.
    /// </summary>
    public void UnsubscribeOutputLocationSync()
    {
        SetupView.UnsubscribeOutputLocationSync();
    }

    /// <summary>
    /// Mirrors <see cref="UnsubscribeOutputLocationSync"/> for the Default-Low-Res subscription.
    /// </summary>
    public void UnsubscribeLoResSync()
    {
        SetupView.UnsubscribeLoResSync();
    }

    /// <summary>
    /// Mirrors <see cref="UnsubscribeOutputLocationSync"/> for the Default-Overwrite subscription.
    /// </summary>
    public void UnsubscribeOverwriteSync()
    {
        SetupView.UnsubscribeOverwriteSync();
    }

    /// <summary>
    /// Refreshes the setup view's Output Location controls.
    /// </summary>
    public void RefreshSetupOutputLocationControls()
    {
        SetupView.RefreshOutputLocationControls();
    }

    /// <summary>
    /// Refreshes the wizard setup view's LoRes label.
    /// </summary>
    public void RefreshSetupLoResSummary()
    {
        SetupView.RefreshLoResSummary();
    }

    /// <summary>
    /// Refreshes the wizard setup view's Overwrite label.
    /// </summary>
    public void RefreshSetupOverwriteSummary()
    {
        SetupView.RefreshOverwriteSummary();
    }

    /// <summary>
    /// Refreshes the results view's preview presentation.
    /// </summary>
    public void RefreshPreviewPresentation()
    {
        ResultsView.RefreshPreviewPresentation();
    }

    private void OnUpsellRequested(OmniCaldenixUpsellContext context)
    {
        // Setting Owner keeps the modal dialog tied to this wizard window.
        var dialog = new OmniCaldenixUpsellDialog(context) {Owner = this};
        dialog.ShowDialog();
        // Clear the active upsell flag however the dialog was closed.
        _viewModel.DismissOmniCaldenixUpsell();
    }

    private void OnLargeBatchWarningRequested(object? sender, ConversionWizardLargeBatchWarningRequestEventArgs e)
    {
        var dlg = new ConversionWizardLargeBatchWarningDialog(e.FileCount) {Owner = this};
        // DidConvert is true only when the dialog returned true and the dialog itself reported a
        // conversion, so closing or cancelling the dialog reports false.
        e.DidConvert = dlg.ShowDialog() == true && dlg.DidConvert;
        // The suppression checkbox state is passed back however the dialog closed, so a cancel can
        // still carry the user's choice.
        e.SuppressionChecked = dlg.SuppressionChecked;
    }

    private void OnSearchCompleted(object? sender, ConversionWizardSearchCompleteSummary summary)
    {
        // With the summary preference turned off, no dialog appears; only the analytics event
        // records the skip.
        if (!ConversionWizardPreferences.LoadShowSearchCompleteSummary())
        {
            ConversionWizardAnalytics.RecordSearchCompleteModalSkipped();
            return;
        }

        // The flag stays true for the whole modal session; the finally block clears it even if
        // building or showing the dialog throws.
        _viewModel.IsPresentingSearchComplete = true;
        try
        {
            var dialog = new ConversionWizardSearchCompleteDialog(summary) {Owner = this};
            dialog.ShowDialog();
            // A NewSearch close action starts the new search inside the try block, so
            // IsPresentingSearchComplete is still true while NewSearch runs.
            if (dialog.CloseAction == SearchCompleteDialogCloseAction.NewSearch)
                OnNewSearch();
        }
        finally
        {
            _viewModel.IsPresentingSearchComplete = false;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // With no active conversion work, the window closes without a prompt.
        if (_viewModel.HasActiveConversionWork)
        {
            var result = MessageBox.Show(
                "The conversion queue still has work in progress. Close the wizard anyway? " +
                "In-flight conversions will continue in the background.",
                "Conversions In Progress",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.OK)
            {
                // Cancelling the close leaves the search running and the window open.
                e.Cancel = true;
                return;
            }
        }

        // Runs only once the close goes ahead; base.OnClosing then raises the Closing event to any
        // other handlers.
        _viewModel.StopSearchForWindowClose();
        base.OnClosing(e);
    }
}
