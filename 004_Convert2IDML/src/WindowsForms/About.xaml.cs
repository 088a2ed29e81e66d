/*
 * Fills the About window with the license ID, activation status, expiry, caption, image and
 * version, plus buttons for registering, deactivating, support and the manual. The constructor
 * takes the application object from the app-wide properties bag, loads its settings and runs
 * LoadLicensePresentation; RefreshFromInstalledLicense reloads the settings and runs it again.
 * Each display setter fetches the installed token on its own through TryGetToken. When no token
 * exists, the setters show placeholder text, collapse the deactivate button and use the
 * application's own caption. One-shot flags in the shared properties override the status line and
 * are cleared once shown.
 */
using Convert2IDML.Convert2IdmlBase;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Convert2IDML.Melrenex;
using Convert2IDML.Utilities;

namespace Convert2IDML.WindowsForms
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        private Convert2IDML.Entities.xxCaldenixSE _applicationPreferences;
        /// <summary>
        /// private instance of MainWindow from parent window
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Set once in the constructor and used for the settings, the caption, the image and the
        /// manual and support details.
        /// </summary>
        private IC2IdmlBase _c2IdmlApplication;

        public About(MainWindow mainWindow)
        {
            InitializeComponent();
            // Precondition: this entry must hold a C2IdmlBase, otherwise the cast throws before
            // the window can show.
            _c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            _mainWindow = mainWindow;
            // Runs last because every display method reads the fields assigned above.
            LoadLicensePresentation();
        }

        /// <summary>
        /// Reloads the application settings and refreshes the on-screen license information.
        /// </summary>
        public void RefreshFromInstalledLicense()
        {
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            LoadLicensePresentation();
        }

        private void LoadLicensePresentation() {
            SetLicenseId();
            SetActiveStatusText();
            SetAboutDisplayCaptionText();
            SetApplicationImage();
            SetVersionBuild();
            SetRegisterButton();
            SetExpirationDate();
            ApplyDeactivateButtonState();
            // A missing entry or a non-bool entry reads as false through the as/?? chain, so the
            // default status text stays.
            bool newTokenDownloaded = (bool)(Application.Current?.Properties["newTokenDownloaded"] as bool? ?? default(bool));
            bool licenseActivated = (bool)(Application.Current?.Properties["licenseActivated"] as bool? ?? default(bool));
            // Each flag is reset after it is shown, so its message appears once. If both flags are
            // set, the activation message wins because it is written last.
            if (newTokenDownloaded)
            {
                txtlicenseActivationStatus.Text = "New License Downloaded";
                Application.Current.Properties["newTokenDownloaded"] = false;
            }
            if (licenseActivated)
            {
                txtlicenseActivationStatus.Text = "License Successfully Activated";
                Application.Current.Properties["licenseActivated"] = false;
            }
        }

        /// <summary>
        /// Checks run in order: no token, then category FULL shown as perpetual, then the
        /// hardexpired flag, then the converted expiry compared with local now. For example, a
        /// non-full token that is not hard-expired and dated tomorrow shows Activated; dated
        /// yesterday, it shows Expired.
        /// </summary>
        public void SetActiveStatusText()
        {
            if (!TryGetToken(out var mzToken))
            {
                txtExpirationDate.Text = "—";
                txtActivatedOrDeactivated.Text = "Not activated";
                return;
            }
            MzUtilities mzUtilities = new MzUtilities(_mainWindow);
            if (mzToken.token.licensetype.category == "FULL")
            {
                txtExpirationDate.Text = "Perpetual";
                txtActivatedOrDeactivated.Text = "Activated";
                return;
            }
            double mzExpDate = mzToken.token.expiration;
            DateTime expDate = mzUtilities.GetExpirationDate(mzExpDate);
            // Shows the full month name, a two-digit day and a four-digit year, using the current
            // culture.
            txtExpirationDate.Text = expDate.ToString("MMMM dd, yyyy");
            if (mzToken.token.hardexpired)
            {
                txtActivatedOrDeactivated.Text = "Expired";
                return;
            }

            // The comparison is strict, so an expiry equal to the current moment counts as
            // Expired.
            if (expDate > DateTime.Now)
                txtActivatedOrDeactivated.Text = "Activated";
            else
            {
                txtActivatedOrDeactivated.Text = "Expired";
            }
        }

        /// <summary>
        /// Repeats the expiry branch of SetActiveStatusText. It runs after that method in
        /// LoadLicensePresentation, so the text it writes is the one left on screen.
        /// </summary>
        private void SetExpirationDate()
        {
            if (!TryGetToken(out var mzToken))
            {
                txtExpirationDate.Text = "—";
                return;
            }
            MzUtilities mzUtilities = new MzUtilities(_mainWindow);
            if (mzToken.token.licensetype.category == "FULL")
            {
                txtExpirationDate.Text = "Perpetual";
                return;
            }
            double mzExpDate = mzToken.token.expiration;
            DateTime expDate = mzUtilities.GetExpirationDate(mzExpDate);
            txtExpirationDate.Text = expDate.ToString("MMMM dd, yyyy");
        }

        private void SetRegisterButton()
        {
            // Hidden keeps the layout space reserved. The button appears only when the stored
            // key's text is longer than five characters: six characters show it, five do not.
            btnRegister.Visibility = System.Windows.Visibility.Hidden;
            if (Application.Current.Properties["registrationKey"] == null)
            {
                return;
            }
            if (Application.Current.Properties["registrationKey"].ToString().Length > 5)
            {
                btnRegister.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void SetVersionBuild()
        {
            // Expects a four-part version, so A.B.C.D becomes "Version A.B.C (D)".
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString().Split(".");
            string build = version[3];
            string versionBuild = $"Version {version[0]}.{version[1]}.{version[2]} ({build})";
            txtVersionBuild.Text = versionBuild;
        }

        private void SetApplicationImage()
        {
            imgApplicationImage.Source = WindowBranding.TryCreateAboutScreenImageFrame(_c2IdmlApplication);
        }

        private void SetLicenseId()
        {
            if (!TryGetToken(out var mzToken))
            {
                txtLicenseId.Text = string.Empty;
                return;
            }
            txtLicenseId.Text = mzToken.token.certificateId.ToString();
        }

        /// <summary>
        /// Shows the deactivate button only when an installed token exists; otherwise it is collapsed.
        /// </summary>
        private void ApplyDeactivateButtonState()
        {
            bool hasToken = TryGetToken(out _);
            btnDeactivateLicense.Visibility = hasToken ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private bool TryGetToken(out TokenClass mzToken)
        {
            // A new MzUtilities is made on each call, so every caller reads the token data afresh.
            // A null result and a result without an inner token both count as absent.
            mzToken = new MzUtilities(_mainWindow).GetMzTokData();
            return mzToken?.token != null;
        }

        private void SetAboutDisplayCaptionText()
        {
            // The caption ends as the license type name when a token exists; otherwise it is the
            // application's about text, because the next line overwrites this one.
            txtAboutThisApp.Text = _c2IdmlApplication.AboutScreenDisplayText();
            txtAboutThisApp.Text = GetAboutBoxApplicationVersionText();
        }

        private string GetAboutBoxApplicationVersionText()
        {
            if (!TryGetToken(out var mzToken))
                return _c2IdmlApplication.AboutScreenDisplayText();

            return mzToken.token.licensetype.name.ToString();
        }

        private void DeactivateDialog()
        {
            // open the main window if it is not already visible
            _mainWindow.Show();
            // The About window closes before the modal dialog opens, so only the deactivation
            // dialog stays on screen while ShowDialog blocks.
            DeactivateLicense deactivateLicence = new DeactivateLicense(_mainWindow);
            deactivateLicence.Owner = _mainWindow;
            this.Close();
            deactivateLicence.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            deactivateLicence.ShowDialog();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Convert.ToBoolean turns a missing entry into false, so only a stored true shuts the
            // app down, including closes made by the register and deactivate paths.
            if (Convert.ToBoolean(Application.Current.Properties["shutdownOnExit"]))
            {
                Application.Current.Shutdown();
            }
        }

        private void btnDeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // DeactivateDialog has already closed this window, and this Close runs only after the
            // dialog returns.
            DeactivateDialog();
            this.Close();
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as deactivation: this window closes, then the registration dialog runs
            // modally over the main window.
            Registration registrationWindow = new Registration(_mainWindow);
            registrationWindow.Owner = _mainWindow;
            this.Close();
            registrationWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            registrationWindow.ShowDialog();
        }

        private void btnSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TalveviaSupport talveviaSupport = new TalveviaSupport(_mainWindow);
                string thisApp = _c2IdmlApplication.ApplicationDisplayName();
                talveviaSupport.GetSystemDefaultBrowser();
                // Only spaces are percent-encoded before the name goes into the URL, so a two-word
                // name becomes Word1%20Word2.
                thisApp = thisApp.Replace(" ", "%20");
                string subject = "";
                subject = subject.Replace(" ", "%20");
                string url = talveviaSupport.GetSupportUrl(thisApp, subject);
                talveviaSupport.OpenInDefaultBrowser(url);
            }
            catch (Exception)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate toward Talvevia support.  Please try again.");
            }
        }

        private void btnManual_Click(object sender, RoutedEventArgs e)
        {
            Convert2IDML.Utilities.BrowserUtilities myDefaultBrowser = new Convert2IDML.Utilities.BrowserUtilities();
            try
            {
                myDefaultBrowser.GetSystemDefaultBrowser();
                // The manual's address comes from the application object, unlike the fixed address
                // used by the menu's user-guide command.
                string userguideUrl = _c2IdmlApplication.DocumentationLinkURLString();
                myDefaultBrowser.OpenInDefaultBrowser(userguideUrl);
            }
            catch (Exception)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate to the user guide.  Please try again.");
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
