/*
 * Shows a modal summary once a file search finishes. The constructor takes a prebuilt summary,
 * fills the window's text and stat panels from it, and picks one of two layouts: a matches layout,
 * or a no-matches layout that offers a new search. The Continue and New Search buttons, Escape,
 * and the window's own close all go through one save step. That step stores the show-again
 * checkbox, records a dismissal event and sets CloseAction for the caller to read afterwards. A
 * flag makes that step run once, even though Dismiss calls Close and so raises OnClosing again.
 */
using System.Windows;
using System.Windows.Input;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    public partial class ConversionWizardSearchCompleteDialog : Window
    {
        /// <summary>
        /// Required. The constructor throws on null, so later reads of the summary need no null
        /// checks.
        /// </summary>
        private readonly ConversionWizardSearchCompleteSummary _summary;
        /// <summary>
        /// Set by the save step. Both Dismiss and OnClosing check it, so the preference and
        /// dismissal analytics are written once per dialog.
        /// </summary>
        private bool _preferenceSaved;

        /// <summary>
        /// Keeps its default value until the save step runs. After the dialog returns, the caller
        /// reads it to learn whether to continue or start a new search.
        /// </summary>
        public SearchCompleteDialogCloseAction CloseAction { get; private set; }

        public ConversionWizardSearchCompleteDialog(ConversionWizardSearchCompleteSummary summary)
        {
            _summary = summary ?? throw new System.ArgumentNullException(nameof(summary));
            // Must run before branding and content population, because both set named controls
            // that InitializeComponent creates.
            InitializeComponent();
            ApplyHostBranding();
            PopulateContent();
            // Uses the preview (tunnelling) event so Escape is seen before the focused control can
            // handle it.
            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ContinueButton.Focus();
            // The shown event is recorded only once the window has actually loaded, and it carries
            // the matched and scanned counts.
            ConversionWizardAnalytics.RecordSearchCompleteModalShown(_summary.MatchedCount, _summary.ScannedCount);
        }

        private void PopulateContent()
        {
            ScopeText.Text = _summary.ScopeLabel;
            ElapsedText.Text = ConversionWizardSearchCompleteSummary.FormatElapsed(_summary.Elapsed);

            MatchedValue.Text = FormatCount(_summary.MatchedCount);
            ScannedValue.Text = FormatCount(_summary.ScannedCount);

            // With matches, the ready, selected and breakdown panels are shown and New Search is
            // hidden. The already-converted panel is only made visible when its count is above
            // zero; otherwise it keeps its XAML visibility.
            if (_summary.HasMatches)
            {
                ReadyStatPanel.Visibility = Visibility.Visible;
                SelectedStatPanel.Visibility = Visibility.Visible;
                TypeBreakdownPanel.Visibility = Visibility.Visible;
                NewSearchButton.Visibility = Visibility.Collapsed;

                ReadyValue.Text = FormatCount(_summary.ReadyCount);
                SelectedValue.Text = FormatCount(_summary.SelectedCount);

                if (_summary.AlreadyConvertedCount > 0)
                {
                    AlreadyConvertedValue.Text = FormatCount(_summary.AlreadyConvertedCount);
                    AlreadyConvertedStatPanel.Visibility = Visibility.Visible;
                }

                // Adds one item per entry in summary order. Zero-count types were already removed
                // when the summary was built.
                foreach ((string label, int count) in _summary.TypeBreakdown)
                {
                    TypeBreakdownItemsPanel.Children.Add(CreateTypeBreakdownItem(label, count));
                }

                GuidanceText.Text =
                    "Review the results below, adjust your selection if needed, then use Convert Selected or convert individual files. System and other excluded folders were skipped during the search." +
                    FormatCouldntValidateSuffix(_summary.CouldntValidateCount);
                // Returns early so the no-match layout below does not overwrite the matches
                // layout.
                return;
            }

            // No matches: hides the stat and breakdown panels and offers New Search as the way
            // forward.
            ReadyStatPanel.Visibility = Visibility.Collapsed;
            SelectedStatPanel.Visibility = Visibility.Collapsed;
            TypeBreakdownPanel.Visibility = Visibility.Collapsed;
            NewSearchButton.Visibility = Visibility.Visible;

            GuidanceText.Text =
                "No files matched your search. Try adjusting document types, search scope, or output settings. System and other excluded folders were skipped during the search." +
                FormatCouldntValidateSuffix(_summary.CouldntValidateCount);
        }

        /// <summary>
        /// Builds text that is appended to the guidance sentence. A zero or negative count returns
        /// an empty string, so the guidance is left unchanged.
        /// </summary>
        private static string FormatCouldntValidateSuffix(int count)
        {
            if (count <= 0)
            {
                return string.Empty;
            }

            return " Couldn’t validate " + FormatCount(count) + " file(s) (validation interrupted).";
        }

        private static string FormatCount(int count) => ConversionWizardOverviewFormatting.GroupedCount(count);

        /// <summary>
        /// Builds a centred label-over-count stack. If the label brush resource is not found, the
        /// cast yields null and the text uses the default foreground.
        /// </summary>
        private static UIElement CreateTypeBreakdownItem(string label, int count)
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(0, 0, 8, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                Foreground = Application.Current.TryFindResource("Brush.TextSecondary") as System.Windows.Media.Brush
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = FormatCount(count),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });

            return panel;
        }

        /// <summary>
        /// When no host app is found, the title and icon stay as the XAML defines them.
        /// </summary>
        private void ApplyHostBranding()
        {
            var app = ConversionWizardBranding.TryGetHostApp();
            if (app == null)
            {
                return;
            }

            Title = app.ApplicationDisplayName();
            WindowBranding.ApplyProductIcon(this, app);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Dismiss(SearchCompleteDialogCloseAction.Continue);
        }

        private void NewSearchButton_Click(object sender, RoutedEventArgs e)
        {
            Dismiss(SearchCompleteDialogCloseAction.NewSearch);
        }

        /// <summary>
        /// Escape counts as Continue. Marking the event handled stops it from reaching other
        /// handlers.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            Dismiss(SearchCompleteDialogCloseAction.Continue);
            e.Handled = true;
        }

        /// <summary>
        /// Covers closes that bypass Dismiss, such as the title-bar close button, by saving as
        /// Continue. When Dismiss triggered the close, the flag is already set and this is skipped.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_preferenceSaved)
            {
                SavePreferenceAndRecordDismissed(SearchCompleteDialogCloseAction.Continue);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Saves before closing so that OnClosing sees the flag set and does not save a second time
        /// with Continue. Repeated calls after the first do nothing.
        /// </summary>
        private void Dismiss(SearchCompleteDialogCloseAction action)
        {
            if (_preferenceSaved)
            {
                return;
            }

            SavePreferenceAndRecordDismissed(action);
            DialogResult = true;
            Close();
        }

        private void SavePreferenceAndRecordDismissed(SearchCompleteDialogCloseAction action)
        {
            // Unchecked and indeterminate states both count as false.
            bool showAgain = ShowAgainCheckBox.IsChecked == true;
            ConversionWizardPreferences.SaveShowSearchCompleteSummary(showAgain);
            ConversionWizardAnalytics.RecordSearchCompleteModalDismissed(showAgain);
            CloseAction = action;
            _preferenceSaved = true;
        }
    }
}
