/*
 * Shows an upsell message chosen from the context and records that it was shown once the window
 * has loaded. The body text and the analytics source follow the same rule: the batch-conversion
 * kind picks the batch wording and the batch source, while any other kind, or a null context, is
 * treated as a file-type prompt.
 */
using System.Windows;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>
    /// Tells the user that a locked document type, or batch conversion, comes with OmniCaldenix SE.
    /// Showing it is recorded once per dialog.
    /// </summary>
    public partial class OmniCaldenixUpsellDialog : Window
    {
        public OmniCaldenixUpsellDialog(OmniCaldenixUpsellContext context)
        {
            InitializeComponent();
            WindowBranding.ApplyProductIcon(this);

            Title = "OmniCaldenix SE";
            BodyText.Text = BodyFor(context);
            // Recording waits for Loaded rather than running in the constructor, so a dialog that
            // is built but never shown is not counted.
            Loaded += (_, _) =>
            {
                CloseButton.Focus();
                ConversionWizardAnalytics.RecordOmniCaldenixUpsellShown(
                    context?.Kind == OmniCaldenixUpsellContextKind.BatchConversion
                        ? OmniCaldenixUpsellSource.BatchConversion
                        : OmniCaldenixUpsellSource.FileTypeToggle);
            };
        }

        private static string BodyFor(OmniCaldenixUpsellContext context)
        {
            if (context?.Kind == OmniCaldenixUpsellContextKind.BatchConversion)
                return "Converting many files at once in the " + ConversionWizardBranding.CenterName +
                       " is available in OmniCaldenix SE.";

            // A null context, or a FileType context without a DocumentType, falls back to this
            // generic phrase.
            var typeTitle = context?.DocumentType is { } documentType ? documentType.Title() : "This document type";
            return typeTitle + " files can be found and converted with OmniCaldenix SE.";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
