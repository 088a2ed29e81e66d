/*
 * Modal window that shows the large-batch confirmation text from ConversionWizardLargeBatchWarning
 * and exposes the user's choice and the checkbox state once it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>Large-batch Convert confirmation modal.</summary>
    public partial class ConversionWizardLargeBatchWarningDialog : Window
    {
        public bool DidConvert { get; private set; }

        /// <summary>
        /// Read live from the checkbox; an unset or indeterminate state counts as unchecked.
        /// </summary>
        public bool SuppressionChecked => SuppressionCheck.IsChecked == true;

        public ConversionWizardLargeBatchWarningDialog(int fileCount)
        {
            InitializeComponent();
            ApplyHostBranding();

            Title = ConversionWizardLargeBatchWarning.DialogTitle;
            BodyText.Text = ConversionWizardLargeBatchWarning.FormatBody(fileCount);
            SuppressionCheck.Content = ConversionWizardLargeBatchWarning.SuppressionCheckboxTitle;
            ConvertButton.Content = ConversionWizardLargeBatchWarning.ConvertButtonTitle;
            CancelButton.Content = ConversionWizardLargeBatchWarning.CancelButtonTitle;

            // Focus is set on Loaded so the Convert button takes keyboard focus once the window is
            // shown.
            Loaded += (_, _) => ConvertButton.Focus();
        }

        private void ApplyHostBranding()
        {
            var hostApp = ConversionWizardBranding.TryGetHostApp();
            // With no host app detected, the window keeps its default icon.
            if (hostApp == null)
                return;
            WindowBranding.ApplyProductIcon(this, hostApp);
        }

        private void ConvertButton_Click(object sender, RoutedEventArgs e)
        {
            // DidConvert is set before DialogResult, because assigning DialogResult closes a
            // window opened with ShowDialog; closing the window any other way leaves DidConvert
            // false.
            DidConvert = true;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DidConvert = false;
            DialogResult = false;
        }
    }
}
