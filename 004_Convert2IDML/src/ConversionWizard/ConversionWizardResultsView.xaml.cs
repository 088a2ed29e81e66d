/*
 * Drives the wizard's results screen. It connects a view model to a results grid, a status filter
 * menu, a columns menu, search and queue controls and a preview banner, and keeps them in step by
 * reacting to the view model's PropertyChanged notifications. Initialize must be called first: it
 * stores the view model and callbacks, then runs the one-time wiring in ApplyInitialization either
 * at once or on the first Loaded event. After that, each property change is routed to Update
 * methods that read the view model and set visibility, text or content on the named XAML controls.
 * Click handlers forward user actions to the view model, and the preview and batch-conversion
 * locks are checked before export or conversion.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    public partial class ConversionWizardResultsView : UserControl
    {
        /// <summary>
        /// Set by Initialize. Most handlers and Update methods dereference it with the
        /// null-forgiving operator, so they assume Initialize has run before any of their events
        /// fire.
        /// </summary>
        private ConversionWizardViewModel? _viewModel;
        /// <summary>
        /// Called from the New Search click with a null-conditional invoke, so when it is null that
        /// click does nothing.
        /// </summary>
        private Action? _onNewSearch;
        /// <summary>
        /// Optional callback raised when Convert Selected is clicked while batch conversion is
        /// locked. If it is null, that click is dropped.
        /// </summary>
        private Action<OmniCaldenixUpsellContext>? _onUpsell;
        /// <summary>
        /// Guards ApplyInitialization so event subscriptions and menus are built only once, even if
        /// Initialize is called again or Loaded fires after a direct apply.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Text block of the current banner, replaced each time the banner content is rebuilt.
        /// IsPurchaseHyperlinkClick hit-tests against it, and null means there is no banner text to
        /// test.
        /// </summary>
        private TextBlock? _previewBannerTextBlock;

        public ConversionWizardResultsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores the view model and callbacks, and sets DataContext at once so XAML bindings
        /// resolve. The control wiring runs now if the control is already loaded, and otherwise
        /// waits for the first Loaded event.
        /// </summary>
        public void Initialize(
            ConversionWizardViewModel viewModel,
            Action onNewSearch,
            Action<OmniCaldenixUpsellContext>? onUpsell)
        {
            _viewModel = viewModel;
            _onNewSearch = onNewSearch;
            _onUpsell = onUpsell;
            DataContext = viewModel;

            // If the control is already loaded, its Loaded event for this placement has passed, so
            // subscribing would leave the view unwired until it is loaded again.
            if (IsLoaded)
            {
                ApplyInitialization();
                return;
            }

            Loaded += OnLoadedApplyInitialization;
        }

        private void OnLoadedApplyInitialization(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so a later Loaded, such as after the control is removed and
            // re-added, does not call back in. The _isInitialized guard would also stop a second
            // run.
            Loaded -= OnLoadedApplyInitialization;
            ApplyInitialization();
        }

        /// <summary>
        /// Re-applies visuals that depend on the theme. The banner is built with frozen copies of
        /// theme brushes taken when it is made, so it has to be rebuilt to pick up new colours. The
        /// button labels are rebuilt in the same pass.
        /// </summary>
        public void RefreshTheme()
        {
            OverviewView.RefreshTheme();

            // Status brushes are refreshed only after initialization, because before that the view
            // model may not be set yet.
            if (_isInitialized && _viewModel != null)
            {
                _viewModel.RefreshStatusBrushes();
            }

            UpdateConvertSelectedButtonContent();
            UpdateExportCsvButtonContent();
            UpdatePreviewBanner();
        }

        /// <summary>
        /// Rebuilds everything whose content or visibility depends on ShowPreviewBanner: the
        /// banner, the lock icons on the export and convert labels, and the queue buttons.
        /// </summary>
        public void RefreshPreviewPresentation()
        {
            UpdatePreviewBanner();
            UpdateExportCsvButtonContent();
            UpdateConvertSelectedButtonContent();
            UpdateQueueControls();
        }

        private void ApplyInitialization()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;

            // The overview child needs the view model before any of the controls below are
            // populated.
            OverviewView.Initialize(_viewModel!);

            // This lambda is not stored, so it cannot be unsubscribed later. The guard above keeps
            // it to a single subscription for the life of the control.
            _viewModel!.Items.CollectionChanged += (_, _) => UpdateEmptyState();
            BuildStatusFilterMenu();
            BuildColumnsMenu();
            // Seeds the box from the view model before TextChanged is hooked, so the initial text
            // is not written back into TextFilter.
            FilterTextBox.Text = _viewModel.TextFilter;

            // Typing writes TextFilter. A TextFilter property change only updates the empty state
            // and does not set the box text, so the two never loop.
            FilterTextBox.TextChanged += (_, _) => _viewModel.TextFilter = FilterTextBox.Text;

            UpdatePreviewBanner();

            BatchHintText.Visibility = _viewModel.IsBatchConversionLocked ? Visibility.Visible : Visibility.Collapsed;
            UpdateConvertSelectedButtonContent();
            UpdateExportCsvButtonContent();

            // Subscribes after the menus and text box are seeded. The Update calls that follow
            // then bring every control to the current state in one pass, whatever notifications
            // were raised before this point.
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

            UpdateHeaderControls();
            UpdateSearchControls();
            UpdateConversionControlsVisibility();
            UpdateQueueControls();
            UpdateQueueSummaryVisibility();
            UpdateSummaryFooter();
            UpdateColumnVisibility();

            // The grid is fed from Results, while the empty-state decision below reads the view
            // model's HasVisibleResults.
            ResultsGrid.ItemsSource = _viewModel.Results;
            UpdateEmptyState();
        }

        /// <summary>
        /// Sends each view-model property change to the Update methods that read that property.
        /// Property names not listed here are ignored by this view.
        /// </summary>
        private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ConversionWizardViewModel.ShowPreviewBanner):
                    RefreshPreviewPresentation();
                    break;
                case nameof(ConversionWizardViewModel.OutputLocationSummary):
                    UpdateHeaderControls();
                    break;
                // A phase change refreshes the header, footer, search and conversion panels and
                // the empty-state text, because several of them switch on whether the phase is
                // Searching.
                case nameof(ConversionWizardViewModel.Phase):
                    UpdateHeaderControls();
                    UpdateSearchControls();
                    UpdateConversionControlsVisibility();
                    UpdateEmptyState();
                    UpdateSummaryFooter();
                    break;
                case nameof(ConversionWizardViewModel.IsSearchPaused):
                    UpdateSearchControls();
                    UpdateConversionControlsVisibility();
                    break;
                case nameof(ConversionWizardViewModel.IsQueuePaused):
                case nameof(ConversionWizardViewModel.QueuedCount):
                case nameof(ConversionWizardViewModel.ConvertingCount):
                    UpdateQueueControls();
                    UpdateQueueSummaryVisibility();
                    break;
                case nameof(ConversionWizardViewModel.StatusFilterTitle):
                case nameof(ConversionWizardViewModel.StatusFilter):
                    SyncStatusFilterMenuChecks();
                    UpdateStatusFilterButton();
                    UpdateEmptyState();
                    break;
                case nameof(ConversionWizardViewModel.TextFilter):
                    UpdateEmptyState();
                    break;
                case nameof(ConversionWizardViewModel.QueueSummary):
                    // The text is set here and again inside UpdateQueueSummaryVisibility. Both
                    // read the same property.
                    QueueSummaryText.Text = _viewModel!.QueueSummary;
                    UpdateQueueSummaryVisibility();
                    break;
                // Search progress also feeds the current-path line that the empty state shows
                // while a search has no visible results.
                case nameof(ConversionWizardViewModel.SummaryFooterText):
                case nameof(ConversionWizardViewModel.SearchProgress):
                    UpdateSummaryFooter();
                    UpdateSearchControls();
                    UpdateEmptyState();
                    break;
                case nameof(ConversionWizardViewModel.VisibleColumns):
                    UpdateColumnVisibility();
                    break;
            }
        }

        /// <summary>
        /// Builds one checkable item per StatusFilterKind value, in enum order. Each item's Tag
        /// holds its value so SyncStatusFilterMenuChecks can match it later.
        /// </summary>
        private void BuildStatusFilterMenu()
        {
            var menu = new ContextMenu();
            ThemeManager.ConfigureContextMenu(menu);

            foreach (ConversionWizardViewModel.StatusFilterKind filter in Enum.GetValues(typeof(ConversionWizardViewModel.StatusFilterKind)))
            {
                var item = new MenuItem
                {
                    Header = ConversionWizardStatusFilterTitles.Title(filter),
                    IsCheckable = true,
                    IsChecked = _viewModel!.StatusFilter == filter,
                    Tag = filter
                };
                // Clicking only sets StatusFilter. The check marks are then realigned with the
                // view model by the StatusFilter change handler and again each time the menu
                // opens.
                item.Click += (_, _) => _viewModel.StatusFilter = filter;
                menu.Items.Add(item);
            }

            StatusFilterButton.ContextMenu = menu;
            StatusFilterButton.ContextMenuOpening += (_, _) => SyncStatusFilterMenuChecks();
            UpdateStatusFilterButton();
        }

        /// <summary>
        /// Checks the item whose Tag equals the current filter and unchecks the others. Items
        /// without a StatusFilterKind Tag are skipped. Returns early if the menu is not built yet
        /// or there is no view model.
        /// </summary>
        private void SyncStatusFilterMenuChecks()
        {
            if (StatusFilterButton.ContextMenu == null || _viewModel == null)
            {
                return;
            }

            foreach (MenuItem item in StatusFilterButton.ContextMenu.Items.OfType<MenuItem>())
            {
                if (item.Tag is not ConversionWizardViewModel.StatusFilterKind filter)
                {
                    continue;
                }

                item.IsChecked = filter == _viewModel.StatusFilter;
            }
        }

        /// <summary>
        /// Builds one checkable item per ConversionWizardColumn value in enum order, leaving out
        /// Checkbox so that column cannot be toggled from this menu.
        /// </summary>
        private void BuildColumnsMenu()
        {
            var menu = new ContextMenu();
            ThemeManager.ConfigureContextMenu(menu);

            foreach (ConversionWizardColumn column in Enum.GetValues(typeof(ConversionWizardColumn)))
            {
                if (column == ConversionWizardColumn.Checkbox)
                {
                    continue;
                }

                var item = new MenuItem
                {
                    Header = ConversionWizardColumnPreferences.Title(column),
                    IsCheckable = true,
                    IsChecked = _viewModel!.IsColumnVisible(column)
                };
                // After toggling, the check mark is read back from IsColumnVisible rather than
                // taken from the click. That way the item shows the real state even if
                // ToggleColumn leaves the column unchanged. The grid columns are updated at the
                // same time.
                item.Click += (_, _) =>
                {
                    _viewModel.ToggleColumn(column);
                    item.IsChecked = _viewModel.IsColumnVisible(column);
                    UpdateColumnVisibility();
                };
                menu.Items.Add(item);
            }

            ColumnsButton.ContextMenu = menu;
            // On opening, the checks are resynced by walking the enum again with a separate index
            // over the menu items. This relies on the items having been added in the same enum
            // order with Checkbox skipped, so the nth non-Checkbox value maps to item n.
            ColumnsButton.ContextMenuOpening += (_, _) =>
            {
                int i = 0;
                foreach (ConversionWizardColumn column in Enum.GetValues(typeof(ConversionWizardColumn)))
                {
                    if (column == ConversionWizardColumn.Checkbox)
                    {
                        continue;
                    }

                    if (ColumnsButton.ContextMenu.Items[i] is MenuItem item)
                    {
                        item.IsChecked = _viewModel!.IsColumnVisible(column);
                    }

                    i++;
                }
            };
        }

        /// <summary>
        /// Labels the button as "Status: " followed by StatusFilterTitle. It runs when either the
        /// filter or its title changes.
        /// </summary>
        private void UpdateStatusFilterButton()
        {
            StatusFilterButton.Content = $"Status: {_viewModel!.StatusFilterTitle}";
        }

        /// <summary>
        /// Hides New Search only while a search is running. The output location summary is handed
        /// to the middle-truncation helper on every header update.
        /// </summary>
        private void UpdateHeaderControls()
        {
            bool searching = _viewModel!.Phase == ConversionWizardViewModel.PhaseKind.Searching;
            NewSearchButton.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
            MiddleTruncateTextBlockBehavior.Apply(OutputLocationValueText, _viewModel.OutputLocationSummary, MiddleTruncateMode.OutputLocationSummary);
        }

        /// <summary>
        /// Shows or hides the banner. The background and content are rebuilt only when the banner
        /// is shown, so a hidden banner keeps its old content until it is shown again.
        /// </summary>
        private void UpdatePreviewBanner()
        {
            if (_viewModel == null)
            {
                return;
            }

            bool showBanner = _viewModel.ShowPreviewBanner;
            PreviewBanner.Visibility = showBanner ? Visibility.Visible : Visibility.Collapsed;

            if (!showBanner)
            {
                return;
            }

            // Sets the base colour, not the hover colour, each time the banner is refreshed.
            PreviewBanner.Background = ResolveThemeBrush("Brush.PreviewBannerBackground");
            UpdatePreviewBannerContent();
        }

        /// <summary>
        /// Rebuilds the banner from scratch: a lock icon, then a wrapping text block with the
        /// purchase hyperlink between two runs. Clearing the children first stops duplicates from
        /// piling up, since this runs on every theme or preview refresh.
        /// </summary>
        private void UpdatePreviewBannerContent()
        {
            PreviewBannerContent.Children.Clear();
            _previewBannerTextBlock = null;

            PreviewBannerContent.Children.Add(
                ConversionWizardLockIcon.CreateLeadingLockIcon(ThemeBrushes.TextPrimary));

            _previewBannerTextBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrushes.TextPrimary,
                TextWrapping = TextWrapping.Wrap
            };

            _previewBannerTextBlock.Inlines.Add(new Run("Preview mode — activate or "));

            var purchaseLink = new Hyperlink(new Run("purchase"))
            {
                Foreground = ResolveThemeBrush("Brush.TextLink"),
                NavigateUri = new Uri(ProductPurchasePageUrl.ForCurrentHost())
            };
            // A Hyperlink raises RequestNavigate only when NavigateUri is set, which is why the
            // URI is filled in even though the handler opens the browser itself.
            purchaseLink.RequestNavigate += PreviewBanner_PurchaseLink_RequestNavigate;
            _previewBannerTextBlock.Inlines.Add(purchaseLink);
            _previewBannerTextBlock.Inlines.Add(new Run(" to convert or export results."));

            PreviewBannerContent.Children.Add(_previewBannerTextBlock);
        }

        /// <summary>
        /// A click anywhere on the shown banner opens activation, except a click on the purchase
        /// link. That click is left to the link's RequestNavigate handler, so one click does not
        /// trigger both actions.
        /// </summary>
        private void PreviewBanner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel?.ShowPreviewBanner != true)
            {
                return;
            }

            if (IsPurchaseHyperlinkClick(e))
            {
                return;
            }

            ApplicationLicenseHelper.ShowActivation(force: false);
        }

        private void PreviewBanner_PurchaseLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marks the navigation as handled so WPF does not process it further. The browser is
            // opened only when the application's main window is a MainWindow; otherwise the click
            // does nothing.
            e.Handled = true;
            if (Application.Current?.MainWindow is MainWindow mainWindow)
            {
                new TalveviaSupport(mainWindow).OpenInDefaultBrowser(e.Uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// Applies the hover colour only while the banner is shown.
        /// </summary>
        private void PreviewBanner_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_viewModel?.ShowPreviewBanner != true)
            {
                return;
            }

            PreviewBanner.Background = ResolveThemeBrush("Brush.PreviewBannerBackgroundHover");
        }

        /// <summary>
        /// Restores the base colour on every leave, even when the banner is not shown.
        /// </summary>
        private void PreviewBanner_MouseLeave(object sender, MouseEventArgs e)
        {
            PreviewBanner.Background = ResolveThemeBrush("Brush.PreviewBannerBackground");
        }

        /// <summary>
        /// Hit-tests the click point against the banner text. It gets the text position nearest the
        /// point, with snapToText set to true, then walks up the parent inlines. The click counts
        /// as on the link if any ancestor is a Hyperlink; for example, the Run inside the purchase
        /// link has the Hyperlink as its parent.
        /// </summary>
        private bool IsPurchaseHyperlinkClick(MouseButtonEventArgs e)
        {
            if (_previewBannerTextBlock == null)
            {
                return false;
            }

            TextPointer? position = _previewBannerTextBlock.GetPositionFromPoint(
                e.GetPosition(_previewBannerTextBlock),
                snapToText: true);
            // With no position found for the point, the click is treated as a banner click rather
            // than a link click.
            if (position == null)
            {
                return false;
            }

            Inline? inline = position.Parent as Inline;
            while (inline != null)
            {
                if (inline is Hyperlink)
                {
                    return true;
                }

                inline = inline.Parent as Inline;
            }

            return false;
        }

        /// <summary>
        /// Looks up the key in the application's resources and returns a frozen copy. Cloning
        /// before freezing leaves the shared resource itself unfrozen. If there is no application,
        /// or the resource is not a Brush, Transparent is returned.
        /// </summary>
        private static Brush ResolveThemeBrush(string key)
        {
            if (Application.Current?.FindResource(key) is not Brush brush)
            {
                return Brushes.Transparent;
            }

            if (brush.CanFreeze)
            {
                brush = brush.CloneCurrentValue();
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// Shows a lock icon with the label while batch conversion is locked, and a plain string
        /// otherwise.
        /// </summary>
        private void UpdateConvertSelectedButtonContent()
        {
            if (_viewModel == null)
            {
                return;
            }

            ConvertSelectedButton.Content = _viewModel.IsBatchConversionLocked
                ? ConversionWizardLockIcon.CreateLabelWithLock("Convert Selected")
                : "Convert Selected";
        }

        /// <summary>
        /// Export is locked by preview state, not by the batch lock, which matches the check in
        /// ExportCsv_Click.
        /// </summary>
        private void UpdateExportCsvButtonContent()
        {
            if (_viewModel == null)
            {
                return;
            }

            ExportCsvButton.Content = _viewModel.ShowPreviewBanner
                ? ConversionWizardLockIcon.CreateLabelWithLock("Export Results to CSV")
                : "Export Results to CSV";
        }

        /// <summary>
        /// While searching, the footer shows the search controls in place of the summary text. When
        /// not searching, the rest is skipped because those controls are collapsed.
        /// </summary>
        private void UpdateSearchControls()
        {
            bool searching = _viewModel!.Phase == ConversionWizardViewModel.PhaseKind.Searching;
            SearchFooterControls.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
            SummaryFooterText.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;

            if (!searching)
            {
                return;
            }

            CancelSearchButton.IsEnabled = searching;
            // Pause and Resume swap places according to IsSearchPaused. Resume can be visible but
            // disabled when CanResumeSearch is false.
            PauseSearchButton.Visibility = _viewModel.IsSearchPaused ? Visibility.Collapsed : Visibility.Visible;
            ResumeSearchButton.Visibility = _viewModel.IsSearchPaused ? Visibility.Visible : Visibility.Collapsed;
            ResumeSearchButton.IsEnabled = _viewModel.CanResumeSearch;
            SearchProgressText.Text = _viewModel.SummaryFooterText;
        }

        private void UpdateConversionControlsVisibility()
        {
            ConversionControlsPanel.Visibility = _viewModel!.ShowsConversionControls
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateQueueControls()
        {
            // In preview mode, all three queue buttons are hidden whatever the queue state.
            if (_viewModel!.ShowPreviewBanner)
            {
                PauseQueueButton.Visibility = Visibility.Collapsed;
                ResumeQueueButton.Visibility = Visibility.Collapsed;
                ClearQueueButton.Visibility = Visibility.Collapsed;
                return;
            }

            // Pause shows only when the queue is not paused and has active work. For example, with
            // 0 queued and 1 converting and no pause, Pause shows. When paused, Resume and Clear
            // show instead, and Clear is disabled if nothing is queued, even while a file is still
            // converting.
            bool activeWork = !_viewModel.IsQueuePaused &&
                              (_viewModel.QueuedCount > 0 || _viewModel.ConvertingCount > 0);
            PauseQueueButton.Visibility = activeWork ? Visibility.Visible : Visibility.Collapsed;
            ResumeQueueButton.Visibility = _viewModel.IsQueuePaused ? Visibility.Visible : Visibility.Collapsed;
            ClearQueueButton.Visibility = _viewModel.IsQueuePaused ? Visibility.Visible : Visibility.Collapsed;
            ClearQueueButton.IsEnabled = _viewModel.QueuedCount > 0;
        }

        private void UpdateQueueSummaryVisibility()
        {
            // The summary stays visible while the queue is paused, even with zero queued and zero
            // converting, so the paused state remains visible.
            bool show = _viewModel!.QueuedCount > 0 || _viewModel.ConvertingCount > 0 || _viewModel.IsQueuePaused;
            QueueSummaryText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            QueueSummaryText.Text = _viewModel.QueueSummary;
        }

        private void UpdateSummaryFooter()
        {
            // The same text feeds both footer labels, and UpdateSearchControls decides which of
            // them is visible.
            SummaryFooterText.Text = _viewModel!.SummaryFooterText;
            SearchProgressText.Text = _viewModel.SummaryFooterText;
        }

        /// <summary>
        /// Grid columns are paired with enum values by hand, one call per column, so a new column
        /// needs its own line here as well as in the menu's enum.
        /// </summary>
        private void UpdateColumnVisibility()
        {
            SetColumnVisibility(ColCheckbox, ConversionWizardColumn.Checkbox);
            SetColumnVisibility(ColFileName, ConversionWizardColumn.FileName);
            SetColumnVisibility(ColParentPath, ConversionWizardColumn.ParentPath);
            SetColumnVisibility(ColFileType, ConversionWizardColumn.FileType);
            SetColumnVisibility(ColLastModified, ConversionWizardColumn.LastModified);
            SetColumnVisibility(ColSourceSize, ConversionWizardColumn.SourceSize);
            SetColumnVisibility(ColOutputSize, ConversionWizardColumn.OutputSize);
            SetColumnVisibility(ColStatus, ConversionWizardColumn.Status);
            SetColumnVisibility(ColConversionTime, ConversionWizardColumn.ConversionTime);
        }

        private void SetColumnVisibility(DataGridColumn column, ConversionWizardColumn wizardColumn)
        {
            column.Visibility = _viewModel!.IsColumnVisible(wizardColumn) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Switches between the grid and the empty-state panel. With visible results it returns
        /// early if that layout is already in place. Otherwise it shows search progress while a
        /// search runs, or a no-match message with a New Search button once the search has ended.
        /// </summary>
        private void UpdateEmptyState()
        {
            if (_viewModel!.HasVisibleResults)
            {
                if (ResultsGrid.Visibility == Visibility.Visible && EmptyStatePanel.Visibility == Visibility.Collapsed)
                {
                    return;
                }

                ResultsGrid.Visibility = Visibility.Visible;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                return;
            }

            ResultsGrid.Visibility = Visibility.Collapsed;
            EmptyStatePanel.Visibility = Visibility.Visible;
            // Hidden first and shown again only on the no-match branch, so it does not appear
            // during a search.
            EmptyStateNewSearchButton.Visibility = Visibility.Collapsed;

            if (_viewModel.Phase == ConversionWizardViewModel.PhaseKind.Searching)
            {
                EmptyStateTitle.Text = "Searching for files…";
                // The path line hides when there is no progress object or no current path, for
                // example before the first folder is reported.
                string path = _viewModel.SearchProgress?.CurrentPath ?? string.Empty;
                EmptyStatePath.Text = path;
                EmptyStatePath.Visibility = string.IsNullOrEmpty(path) ? Visibility.Collapsed : Visibility.Visible;
                return;
            }

            EmptyStateTitle.Text = "No matching files found.";
            EmptyStatePath.Visibility = Visibility.Collapsed;
            EmptyStateNewSearchButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The grid row that has focus, as a file item, or null when nothing is selected or the row
        /// is not a file item. Row-level actions use this and not the checkbox selection.
        /// </summary>
        private ConversionWizardFileItem? SelectedItem => ResultsGrid.SelectedItem as ConversionWizardFileItem;

        private void StatusFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (StatusFilterButton.ContextMenu != null)
            {
                // Setting PlacementTarget positions the menu against the button when it is opened
                // from code with a left click.
                StatusFilterButton.ContextMenu.PlacementTarget = StatusFilterButton;
                StatusFilterButton.ContextMenu.IsOpen = true;
            }
        }

        private void ColumnsButton_Click(object sender, RoutedEventArgs e)
        {
            if (ColumnsButton.ContextMenu != null)
            {
                ColumnsButton.ContextMenu.PlacementTarget = ColumnsButton;
                ColumnsButton.ContextMenu.IsOpen = true;
            }
        }

        private void NewSearch_Click(object sender, RoutedEventArgs e)
        {
            _onNewSearch?.Invoke();
        }

        private void CancelSearch_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.CancelSearch();
        }

        private void PauseSearch_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.PauseSearch();
        }

        private void ResumeSearch_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.ResumeSearch();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.SetVisibleSelection(true);
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.SetVisibleSelection(false);
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // In preview mode, export first goes through the license check, which may show
            // activation; if the check fails, the export is skipped. Outside preview mode, no
            // check is made here.
            if (_viewModel!.ShowPreviewBanner &&
                !ApplicationLicenseHelper.RequireLicenseOrShowActivation("export_csv"))
            {
                return;
            }

            _viewModel.ExportResultsToCSV();
        }

        private void ConvertSelected_Click(object sender, RoutedEventArgs e)
        {
            // While batch conversion is locked, the upsell callback replaces the conversion.
            // Without a callback the click does nothing.
            if (_viewModel!.IsBatchConversionLocked)
            {
                _onUpsell?.Invoke(new OmniCaldenixUpsellContext
                {
                    Kind = OmniCaldenixUpsellContextKind.BatchConversion
                });
                return;
            }

            _viewModel.ConvertSelected();
        }

        private void PauseQueue_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.PauseConversionQueue();
        }

        private void ResumeQueue_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.ResumeConversionQueue();
        }

        private void ClearQueue_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.ClearConversionQueue();
        }

        private void ConvertThisFile_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                _viewModel!.ConvertThisFile(SelectedItem.Id);
            }
        }

        private void ResultsGridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            SyncRowContextMenuItems();
        }

        /// <summary>
        /// Rebuilds the row menu each time it opens. The convert and reconvert items follow the
        /// row's status, their headers get a lock icon in preview mode, Reveal Converted needs an
        /// existing destination path, and the copy items need non-blank text.
        /// </summary>
        private void SyncRowContextMenuItems()
        {
            var item = SelectedItem;
            bool hasRow = item != null;
            bool showPreviewLocks = _viewModel!.ShowPreviewBanner;

            // The item! dereference runs only when hasRow is true, because && short-circuits.
            bool convertVisible = hasRow && ConversionWizardFileItem.ShowsConvertThisFileAction(item!.Status);
            ConvertThisFileMenuItem.Visibility = convertVisible ? Visibility.Visible : Visibility.Collapsed;
            ConvertThisFileMenuItem.IsEnabled = convertVisible;
            ConvertThisFileMenuItem.Header = showPreviewLocks
                ? ConversionWizardLockIcon.CreateLabelWithLock("Convert This File")
                : "Convert This File";

            bool reconvertVisible = hasRow && ConversionWizardFileItem.ShowsReconvertAction(item!.Status);
            ReconvertMenuItem.Visibility = reconvertVisible ? Visibility.Visible : Visibility.Collapsed;
            ReconvertMenuItem.IsEnabled = reconvertVisible;
            ReconvertMenuItem.Header = showPreviewLocks
                ? ConversionWizardLockIcon.CreateLabelWithLock("Reconvert")
                : "Reconvert";

            // hasRow short-circuits first, so a null item is never passed to
            // ExistingDestinationPath.
            bool hasDestination = hasRow &&
                                   !string.IsNullOrEmpty(_viewModel.ExistingDestinationPath(item));
            RevealConvertedMenuItem.Visibility = hasDestination ? Visibility.Visible : Visibility.Collapsed;

            CopyFileNameMenuItem.IsEnabled = hasRow && !string.IsNullOrWhiteSpace(item!.FileName);
            CopyParentPathMenuItem.IsEnabled = hasRow && !string.IsNullOrWhiteSpace(item!.ParentPath);
        }

        /// <summary>
        /// Blank names are skipped, which matches the enabled state that SyncRowContextMenuItems
        /// gives this menu item.
        /// </summary>
        private void CopyFileName_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null || string.IsNullOrWhiteSpace(SelectedItem.FileName))
            {
                return;
            }

            try
            {
                Clipboard.SetText(SelectedItem.FileName);
            }
            catch (Exception)
            {
                // ignore clipboard contention
            }
        }

        private void CopyParentPath_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null || string.IsNullOrWhiteSpace(SelectedItem.ParentPath))
            {
                return;
            }

            try
            {
                Clipboard.SetText(SelectedItem.ParentPath);
            }
            catch (Exception)
            {
                // ignore clipboard contention
            }
        }

        private void Reconvert_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                _viewModel!.ReconvertThisFile(SelectedItem.Id);
            }
        }

        private void RevealSource_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                _viewModel!.RevealSourceFile(SelectedItem.Id);
            }
        }

        private void RevealConverted_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                _viewModel!.RevealConvertedFile(SelectedItem.Id);
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                _viewModel!.OpenSourceFile(SelectedItem.Id);
            }
        }

        /// <summary>
        /// Opens the source of the selected row, the same action as the Open File menu item. With
        /// no selected row, nothing happens.
        /// </summary>
        private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedItem != null)
            {
                _viewModel!.OpenSourceFile(SelectedItem.Id);
            }
        }

        /// <summary>
        /// Lets a click anywhere in the checkbox column toggle the row. Clicks in other columns,
        /// and clicks on the CheckBox itself, which go to SelectionCheckBox_Click, are left alone.
        /// Otherwise the row is selected, its IsSelected is flipped and the footer is refreshed.
        /// The event is then marked handled so the grid does not also process the click.
        /// </summary>
        private void ResultsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            // A click outside any cell also returns here, because a null cell's column never
            // equals ColCheckbox.
            if (cell?.Column != ColCheckbox)
            {
                return;
            }

            if (FindParent<CheckBox>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row?.Item is not ConversionWizardFileItem item)
            {
                return;
            }

            ResultsGrid.SelectedItem = item;
            item.IsSelected = !item.IsSelected;
            // Refreshes the footer because the selection count it shows has just changed.
            _viewModel!.RefreshSummaryFooter();
            e.Handled = true;
        }

        private void SelectionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the footer after a direct checkbox click, then marks the click handled so
            // it does not bubble further.
            _viewModel!.RefreshSummaryFooter();
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree, starting with child itself, and returns the first element of
        /// type T, or null if the root is reached without a match.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed)
                {
                    return typed;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }
}
