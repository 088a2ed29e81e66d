/*
 * Code-behind for the wizard's setup step. Initialize stores the view model and two callbacks,
 * then runs ApplyInitialization now or on Loaded. The first pass builds the document-type
 * checkboxes, binds the scope and output radios, and subscribes to three static settings-changed
 * events. Later passes only re-read settings. Shared-setting events are ignored outside the Setup
 * phase, and a Phase change back to Setup re-syncs everything. The static events hold a reference
 * to this view until the Unsubscribe methods detach the handlers.
 */
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Utilities;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Convert2IDML.ConversionWizard
{
    public partial class ConversionWizardSetupView : UserControl
    {
        /// <summary>
        /// Null until Initialize runs. The public Refresh methods check for null because the owner
        /// may call them before that.
        /// </summary>
        private ConversionWizardViewModel _viewModel;
        private Action _onFindFiles;
        private Action<OmniCaldenixUpsellContext> _onUpsell;
        /// <summary>
        /// Guards the one-time wiring, so a repeated ApplyInitialization refreshes from settings
        /// instead of attaching every handler a second time.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True while code sets the output radios, so their Checked handlers don't take a
        /// programmatic change for a user choice and save it or open the folder picker.
        /// </summary>
        private bool _syncingOutputLocation;
        /// <summary>
        /// These three flags make the Subscribe and Unsubscribe methods idempotent, so a repeated
        /// call never attaches a second copy of a static handler.
        /// </summary>
        private bool _outputLocationSubscribed;
        private bool _loResSubscribed;
        private bool _overwriteSubscribed;
        private IC2IdmlBase _application;

        public ConversionWizardSetupView()
        {
            InitializeComponent();
        }

        public void Initialize(
            ConversionWizardViewModel viewModel,
            Action onFindFiles,
            Action<OmniCaldenixUpsellContext> onUpsell)
        {
            _viewModel = viewModel;
            _onFindFiles = onFindFiles;
            _onUpsell = onUpsell;
            // Reads the app-wide object stored under this key. If the key is absent the cast
            // yields null and RefreshOutputLocationControls does nothing. If the object has
            // another type the cast throws InvalidCastException.
            _application = (IC2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            DataContext = viewModel;
            // Initialize can run before or after the control enters the visual tree. Either way,
            // ApplyInitialization runs once the control is loaded.
            if (IsLoaded)
                ApplyInitialization();
            else
                Loaded += OnLoadedApplyInitialization;
        }

        /// <summary>
        /// Each Unsubscribe method returns at once if it never subscribed, so the owner can call it
        /// on teardown without tracking state.
        /// </summary>
        public void UnsubscribeOutputLocationSync()
        {
            if (!_outputLocationSubscribed)
                return;
            OutputLocationSettings.OutputLocationChanged -= OnSharedOutputLocationChanged;
            _outputLocationSubscribed = false;
        }

        public void UnsubscribeLoResSync()
        {
            if (!_loResSubscribed)
                return;
            LoResConversionSettings.LoResSettingsChanged -= OnSharedLoResSettingsChanged;
            _loResSubscribed = false;
        }

        public void UnsubscribeOverwriteSync()
        {
            if (!_overwriteSubscribed)
                return;
            OverwriteConversionSettings.OverwriteSettingsChanged -= OnSharedOverwriteSettingsChanged;
            _overwriteSubscribed = false;
        }

        public void RefreshLoResSummary()
        {
            if (_viewModel == null)
                return;
            _viewModel.ReloadLoResPreviewFromSettings();
        }

        public void RefreshOverwriteSummary()
        {
            if (_viewModel == null)
                return;
            _viewModel.ReloadOverwritePreviewFromSettings();
        }

        public void RefreshOutputLocationControls()
        {
            // Without the app object the radio labels can't be filled, so the whole refresh is
            // skipped.
            if (_viewModel == null || _application == null)
                return;

            try
            {
                // Each IsChecked assignment below raises Checked. The flag stops those events from
                // saving and refreshing again, and the finally block clears it even if reading the
                // settings throws.
                _syncingOutputLocation = true;
                TalveviaDirectoryRadio.Content = _application.IDMLOutputLocationDefaultTalveviaDirectory();
                var settings = OutputLocationSettings.GetSettings();
                // At most one radio ends up checked. If DirectoryDestination matches none of the
                // three values, all three are left unchecked.
                DocumentLocationRadio.IsChecked = settings.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType.DocumentLocation;
                TalveviaDirectoryRadio.IsChecked = settings.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType.TalveViaDocumentLocation;
                OtherDirectoryRadio.IsChecked = settings.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation;
                OtherDirectoryRadio.Content = OutputLocationSettings.GetOtherRadioLabel(settings, OutputLocationSettings.OtherLabelFromBrowse);
                // The tooltip repeats the Other label, so a long folder path stays readable on
                // hover.
                OtherDirectoryRadio.ToolTip = OtherDirectoryRadio.Content;
            }
            finally
            {
                _syncingOutputLocation = false;
            }
        }

        private void OnLoadedApplyInitialization(object sender, RoutedEventArgs e)
        {
            // Unhooks first, so a later Loaded, for example after the control is removed and
            // re-added, doesn't run the initialization again.
            Loaded -= OnLoadedApplyInitialization;
            ApplyInitialization();
        }

        public void RefreshDocumentTypeToggles()
        {
            if (_viewModel != null && DocumentTypePanel != null)
                BuildDocumentTypeToggles();
        }

        public void RefreshTheme()
        {
            if (!_isInitialized || _viewModel == null)
                return;
            // The toggles and folder rows are built in code with ThemeBrushes values assigned
            // directly, so a theme change only reaches them when they are rebuilt.
            RefreshDocumentTypeToggles();
            UpdateFolderListPresentation();
        }

        private void ApplyInitialization()
        {
            // Later calls, such as Initialize on an already loaded view, only re-sync from
            // settings and attach nothing new.
            if (_isInitialized)
            {
                RefreshDocumentTypeToggles();
                RefreshOutputLocationControls();
                RefreshLoResSummary();
                RefreshOverwriteSummary();
                return;
            }

            _isInitialized = true;
            BuildDocumentTypeToggles();
            BindScopeControls();
            BindOutputControls();
            UpdateUpsellHints();
            // The stored value is set before the handlers are attached, so loading it doesn't
            // write it straight back.
            ShowOnStartupCheck.IsChecked = ConversionWizardPreferences.LoadShowOnStartup();
            ShowOnStartupCheck.Checked += (_, _) => ConversionWizardPreferences.SaveShowOnStartup(true);
            ShowOnStartupCheck.Unchecked += (_, _) => ConversionWizardPreferences.SaveShowOnStartup(false);
            IgnoreWizardOutputsCheck.IsChecked = _viewModel.IgnoreWizardCreatedOutputs;
            UpdateFindFilesEnabled();
            UpdateFolderListPresentation();

            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
            _viewModel.SpecificSearchFolders.CollectionChanged += (_, _) => UpdateFolderListPresentation();

            // Subscribes first and only then reloads, so a settings change made before this point
            // still shows, and any change after it arrives by event.
            SubscribeOutputLocationSync();
            SubscribeLoResSync();
            SubscribeOverwriteSync();
            _viewModel.ReloadOutputLocationFromSettings();
            _viewModel.ReloadLoResPreviewFromSettings();
            _viewModel.ReloadOverwritePreviewFromSettings();
            RefreshOutputLocationControls();
        }

        private void SubscribeOverwriteSync()
        {
            if (_overwriteSubscribed)
                return;
            OverwriteConversionSettings.OverwriteSettingsChanged += OnSharedOverwriteSettingsChanged;
            _overwriteSubscribed = true;
        }

        private void OnSharedOverwriteSettingsChanged()
        {
            // Outside Setup this change is dropped. ViewModelOnPropertyChanged re-reads every
            // setting group when Phase returns to Setup.
            if (_viewModel.Phase != ConversionWizardViewModel.PhaseKind.Setup)
                return;
            RefreshOverwriteSummary();
        }

        private void SubscribeLoResSync()
        {
            if (_loResSubscribed)
                return;
            LoResConversionSettings.LoResSettingsChanged += OnSharedLoResSettingsChanged;
            _loResSubscribed = true;
        }

        private void OnSharedLoResSettingsChanged()
        {
            if (_viewModel.Phase != ConversionWizardViewModel.PhaseKind.Setup)
                return;
            RefreshLoResSummary();
        }

        private void SubscribeOutputLocationSync()
        {
            if (_outputLocationSubscribed)
                return;
            OutputLocationSettings.OutputLocationChanged += OnSharedOutputLocationChanged;
            _outputLocationSubscribed = true;
        }

        private void OnSharedOutputLocationChanged()
        {
            if (_viewModel.Phase != ConversionWizardViewModel.PhaseKind.Setup)
                return;
            _viewModel.ReloadOutputLocationFromSettings();
            RefreshOutputLocationControls();
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only two changes matter here: CanBeginSearch drives the Find Files button, and
            // entering the Setup phase re-syncs the output, low-resolution and overwrite
            // summaries.
            if (e.PropertyName == nameof(ConversionWizardViewModel.CanBeginSearch))
                UpdateFindFilesEnabled();
            else if (e.PropertyName == nameof(ConversionWizardViewModel.Phase) &&
                     _viewModel.Phase == ConversionWizardViewModel.PhaseKind.Setup)
            {
                RefreshOutputLocationControls();
                RefreshLoResSummary();
                RefreshOverwriteSummary();
            }
        }

        private void UpdateUpsellHints()
        {
            // True when some searchable types are unsupported, for example 2 supported out of 4.
            // The hint is then shown and the subtitle switches to per-file wording.
            var showHint = ConversionWizardSupportedDocumentTypes.ShowsOmniCaldenixUpsell;
            FileTypesUpsellHint.Visibility = showHint ? Visibility.Visible : Visibility.Collapsed;
            ConvertStepSubtitle.Text = showHint
                ? "Convert files individually"
                : "Queue batch conversion";
        }

        private void BuildDocumentTypeToggles()
        {
            if (DocumentTypePanel == null)
                return;

            // The panel is rebuilt from scratch. A type is checked only if it is both supported
            // and selected in the view model, so a stored selection of a locked type shows as
            // unchecked.
            DocumentTypePanel.Children.Clear();

            foreach (var buttonType in ConversionWizardSearchableDocumentType.AllCases)
            {
                var isSupported = ConversionWizardSupportedDocumentTypes.IsSupported(buttonType.DocumentType);
                var isChecked = isSupported && _viewModel.SelectedSearchDocumentTypes.Contains(buttonType.DocumentType);
                var label = buttonType.Title;

                // Locked boxes stay enabled so they still receive the clicks and Space presses
                // that open the upsell. Tag carries the document type for the Click handler.
                var checkBox = new CheckBox
                {
                    Content = isSupported ? label : ConversionWizardLockIcon.CreateLabelWithLock(label),
                    IsChecked = isChecked,
                    IsEnabled = true,
                    Margin = new Thickness(0, 0, 8, 6),
                    Tag = buttonType.DocumentType
                };

                if (!isSupported)
                {
                    checkBox.Foreground = ThemeBrushes.TextMuted;
                    checkBox.Cursor = Cursors.Hand;
                    checkBox.ToolTip = "Requires OmniCaldenix SE. Click to learn more.";
                    AutomationProperties.SetName(checkBox, $"{label}, locked, requires OmniCaldenix SE");
                    AutomationProperties.SetHelpText(checkBox, checkBox.ToolTip.ToString());
                    WireLockedDocumentTypeCheckBox(checkBox, buttonType.DocumentType);
                }

                checkBox.Click += DocumentTypeCheckBox_Click;
                DocumentTypePanel.Children.Add(checkBox);
            }
        }

        private void WireLockedDocumentTypeCheckBox(CheckBox checkBox, WizardDocumentType documentType)
        {
            // A handled preview mouse-down stops the toggle before it happens and opens the upsell
            // instead.
            checkBox.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                checkBox.IsChecked = false;
                ShowFileTypeUpsell(documentType);
            };

            checkBox.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Space)
                    return;

                e.Handled = true;
                checkBox.IsChecked = false;
                ShowFileTypeUpsell(documentType);
            };

            // This catches any other route that checks the box, such as automation. Setting
            // IsChecked back to false raises Unchecked rather than Checked, so the handler doesn't
            // run again.
            checkBox.Checked += (_, _) =>
            {
                if (checkBox.IsChecked != true)
                    return;

                checkBox.IsChecked = false;
                ShowFileTypeUpsell(documentType);
            };
        }

        private void ShowFileTypeUpsell(WizardDocumentType documentType)
        {
            // Nothing happens if no upsell callback was supplied.
            _onUpsell?.Invoke(new OmniCaldenixUpsellContext
            {
                Kind = OmniCaldenixUpsellContextKind.FileType,
                DocumentType = documentType
            });
        }

        /// <summary>
        /// Click arrives after the toggle, so IsChecked already holds the new state passed to the
        /// view model.
        /// </summary>
        private void DocumentTypeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox ||
                checkBox.Tag is not WizardDocumentType documentType)
                return;

            // A fallback for a locked box whose click got past the preview handlers: it reverts
            // the box and shows the upsell.
            if (!ConversionWizardSupportedDocumentTypes.IsSupported(documentType))
            {
                checkBox.IsChecked = false;
                ShowFileTypeUpsell(documentType);
                return;
            }

            _viewModel.SetSearchDocumentType(documentType, checkBox.IsChecked == true);
        }

        private void BindScopeControls()
        {
            // Initial states are set before the Checked handlers exist, so setting them doesn't
            // write the scope back to the view model.
            EntireSystemRadio.IsChecked = _viewModel.SearchScopeChoice == ConversionWizardSearchScope.EntireSystem;
            SelectedFoldersRadio.IsChecked = _viewModel.SearchScopeChoice == ConversionWizardSearchScope.SelectedFolders;
            UpdateFolderPanelEnabled();

            // Only Checked is handled. Unchecking one radio needs no action, because the other
            // radio's Checked sets the scope.
            EntireSystemRadio.Checked += (_, _) =>
            {
                _viewModel.SearchScopeChoice = ConversionWizardSearchScope.EntireSystem;
                UpdateFolderPanelEnabled();
            };

            SelectedFoldersRadio.Checked += (_, _) =>
            {
                _viewModel.SearchScopeChoice = ConversionWizardSearchScope.SelectedFolders;
                UpdateFolderPanelEnabled();
            };
        }

        private void UpdateFolderPanelEnabled()
        {
            var enabled = _viewModel.SearchScopeChoice == ConversionWizardSearchScope.SelectedFolders;
            FolderPanel.IsEnabled = enabled;
            // The folder panel is collapsed as well as disabled when the whole system is searched.
            FolderPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            UpdateFolderListPresentation();
        }

        private void UpdateFolderListPresentation()
        {
            // With EntireSystem scope the list is hidden and isn't rebuilt.
            // UpdateFolderPanelEnabled calls this again when SelectedFolders is chosen.
            if (_viewModel.SearchScopeChoice != ConversionWizardSearchScope.SelectedFolders)
                return;

            var hasFolders = _viewModel.SpecificSearchFolders.Count > 0;
            EmptyFoldersHint.Visibility = hasFolders ? Visibility.Collapsed : Visibility.Visible;
            FolderList.Visibility = hasFolders ? Visibility.Visible : Visibility.Collapsed;

            RebuildFolderList();
        }

        private void RebuildFolderList()
        {
            // Every row is recreated, so a folder's missing state is only re-checked on the next
            // rebuild.
            FolderList.Items.Clear();

            foreach (var path in _viewModel.SpecificSearchFolders)
            {
                // Directory.Exists is also false for an invalid path or one the process can't
                // access, so such folders show struck through as well.
                var missing = !Directory.Exists(path);
                var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                // The star column gives the path all the width the Remove button leaves free,
                // which is the width the middle truncation works within.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var pathText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                MiddleTruncateTextBlockBehavior.Apply(pathText, path, MiddleTruncateMode.Generic);
                if (missing)
                {
                    pathText.TextDecorations = TextDecorations.Strikethrough;
                    pathText.Foreground = ThemeBrushes.TextMuted;
                }

                var removeButton = new Button
                {
                    Content = "Remove",
                    Padding = new Thickness(8, 2, 8, 2),
                    Tag = path,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                removeButton.Click += RemoveFolderRow_Click;

                Grid.SetColumn(pathText, 0);
                Grid.SetColumn(removeButton, 1);

                row.Children.Add(pathText);
                row.Children.Add(removeButton);
                FolderList.Items.Add(row);
            }
        }

        private void RemoveFolderRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string path })
            {
                _viewModel.RemoveSearchFolder(path);
                UpdateFolderListPresentation();
            }
        }

        private void BindOutputControls()
        {
            // The radios are synced before their handlers are attached, so the initial states
            // don't save anything.
            RefreshOutputLocationControls();

            DocumentLocationRadio.Checked += (_, _) =>
            {
                // Ignores the Checked events raised by RefreshOutputLocationControls' own
                // assignments.
                if (_syncingOutputLocation)
                    return;
                _viewModel.SaveDirectoryDestination(FenleLioSeEnums.DirectoryOutputType.DocumentLocation);
                // Re-reads so the radio states and labels match what was saved.
                RefreshOutputLocationControls();
            };

            TalveviaDirectoryRadio.Checked += (_, _) =>
            {
                if (_syncingOutputLocation)
                    return;
                _viewModel.SaveDirectoryDestination(FenleLioSeEnums.DirectoryOutputType.TalveViaDocumentLocation);
                RefreshOutputLocationControls();
            };

            OtherDirectoryRadio.Checked += (_, _) =>
            {
                if (_syncingOutputLocation)
                    return;
                var settings = OutputLocationSettings.GetSettings();
                // Choosing Other with no stored folder opens the folder picker instead of saving an
                // empty destination.
                if (string.IsNullOrEmpty(settings.UserSpecifiedDirectoryDestination))
                {
                    _viewModel.ChooseOutputFolder();
                }
                else
                {
                    _viewModel.SaveDirectoryDestination(FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation);
                }

                // Reselects the radio that matches whatever destination the settings now hold,
                // whether or not a folder ended up stored.
                RefreshOutputLocationControls();
            };

            IgnoreWizardOutputsCheck.Checked += (_, _) => _viewModel.IgnoreWizardCreatedOutputs = true;
            IgnoreWizardOutputsCheck.Unchecked += (_, _) => _viewModel.IgnoreWizardCreatedOutputs = false;
        }

        private void UpdateFindFilesEnabled()
        {
            // This is kept current by ViewModelOnPropertyChanged whenever CanBeginSearch changes.
            FindFilesButton.IsEnabled = _viewModel.CanBeginSearch;
        }

        private void AddFolders_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.AddSearchFolders();
            // Refreshes the hint and the list visibility after the view model adds folders.
            UpdateFolderListPresentation();
        }

        private void BrowseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ChooseOutputFolder();
            // Re-reads settings so the Other label and the checked radio match the folder that was
            // chosen.
            RefreshOutputLocationControls();
        }

        private void FindFiles_Click(object sender, RoutedEventArgs e)
        {
            // Starting the search is left entirely to the owner's callback. Nothing happens if no
            // callback was supplied.
            _onFindFiles?.Invoke();
        }
    }
}
