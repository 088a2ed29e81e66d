/*
 * Builds the upgrade dialog from the application object it is given: the title, icon, image,
 * captions and link text all come from it. Clicking the link opens that object's UpgradeUrl in the
 * default browser. If opening the browser fails, the user sees a message and the dialog stays
 * open, so the link can be clicked again.
 */
using System;
using System.Windows;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Utilities;

namespace Convert2IDML.WindowsForms
{
    /// <summary>
    /// Tells the user that a newer version is available and links to where it can be downloaded,
    /// with the build's own captions, image and link.
    /// </summary>
    public partial class UpgradeNotification : Window
    {
        private readonly IC2IdmlBase _c2IdmlApplication;

        public UpgradeNotification(IC2IdmlBase c2IdmlApplication)
        {
            InitializeComponent();
            _c2IdmlApplication = c2IdmlApplication;
            Title = _c2IdmlApplication.ApplicationDisplayName();
            WindowBranding.ApplyProductIcon(this, _c2IdmlApplication);
            imgApplication.Source = WindowBranding.TryCreateResourceFrame(_c2IdmlApplication.ImagePrimaryForDialogs());
            txtMainCaption.Text = _c2IdmlApplication.UpgradeNotificationDialogMainCaptionText();
            txtSubCaption.Text = _c2IdmlApplication.UpgradeNotificationDialogSubCaptionText();
            txtUpgradeLink.Text = _c2IdmlApplication.UpgradeNotificationURLText();
        }

        private void lnkUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // A new helper is made on each click, so no browser state is kept between clicks.
            var browser = new BrowserUtilities();
            try
            {
                browser.GetSystemDefaultBrowser();
                browser.OpenInDefaultBrowser(_c2IdmlApplication.UpgradeUrl());
            }
            catch (Exception)
            {
                // Any exception from either call leads to this message.
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate to the download page.  Please try again.");
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
