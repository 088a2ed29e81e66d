/*
 * Collects an email address and license id and submits them for activation. The constructor loads
 * the shared application object and its settings, then fills the image, captions, any saved
 * license id and the version text. On Activate, existing token files are deleted and the
 * activation is submitted. Success saves settings, records the new license status, shows the main
 * window and an About window, may open registration, and closes this dialog. Failure shows a
 * message chosen by result. When opened as a startup gate, closing without a successful activation
 * shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;
using Convert2IDML.Melrenex;
using Convert2IDML.Search;
using Convert2IDML.Utilities;
using TalveviaRSACryptoLibrary;

namespace Convert2IDML.WindowsForms
{
    public partial class LicenseRegistration : Window
    {
        private MainWindow _mainWindow;
        private IC2IdmlBase _c2IdmlApplication;
        private xxCaldenixSE _applicationPreferences;
        private bool _hasBeenActivated;
        private AppConstantsEnums.ApplicationsVersions _applicationNameVersion;
        private readonly bool _isStartupGate;
        /// <summary>
        /// Starts equal to the startup-gate flag and is cleared only after a successful activation,
        /// so Window_Closing shuts the app down only while it is still true.
        /// </summary>
        private bool shutDownApp;

        public LicenseRegistration(MainWindow mainWindow, bool isStartupGate = true)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _isStartupGate = isStartupGate;
            shutDownApp = isStartupGate;
            _c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            _applicationNameVersion = _c2IdmlApplication.GetLicenseApplicationName();
            SetApplicationImage();
            SetDialogCaption();
            SetExistingLicenseId();
            SetVersionBuild();
        }

        private void SetVersionBuild()
        {
            string appVersion = System.Reflection.Assembly.GetEntryAssembly()!.GetName().Version!.ToString();

            //getting major minor revision and build
            string[] versionParts = appVersion.Split(".");
            string appBuild = versionParts[3];
            string result = $"Version {versionParts[0]}.{versionParts[1]}.{versionParts[2]} ({appBuild})";
            txtVersionBuild.Text = result;
        }

        private void SetExistingLicenseId()
        {
            txtLicenseId.Text = _applicationPreferences.ApplicationLic;
         }

        private void btnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If a readable license is already installed, the click does nothing: no request
                // is sent, and the finally block still resets the cursor.
                if (ApplicationLicenseHelper.HasReadableInstalledLicense())
                {
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                // The entered values go both into application properties, under the keys shown,
                // and into the ActivationData that is sent.
                Application.Current.Properties["activationEmail"] = txtEmailAddress.Text;
                Application.Current.Properties["licenseId"] = txtLicenseId.Text;
                var activationData = new ActivationData();
                activationData.EmailAddress = txtEmailAddress.Text;
                activationData.LicenseId = txtLicenseId.Text;
                SubmitActivation(activationData);
            }
            catch (Exception exception)
            {
                // Any exception is traced and reported with ActivationAttemptResult.Failed, which
                // has no case of its own and so gets the generic message.
                System.Diagnostics.Trace.TraceError("Activation failed: {0}", exception);
                ShowActivationFailure(ActivationAttemptResult.Failed);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void SubmitActivation(ActivationData newActivationData)
        {
            var mza = new MzActivation(newActivationData, _mainWindow);
            // Existing tokens are deleted before the submit, whatever its result, so a failed
            // attempt leaves the token folder without the previous .mztok files.
            DeleteExitingToken();
            var result = mza.SubmitActivation();
            if (result == ActivationAttemptResult.Success)
            {
                // Cleared first, so closing this window in FinishActivation does not shut the
                // application down.
                shutDownApp = false;
                SaveRegistrationKeyPreferences();
                FinishActivation();
                return;
            }

            // An initialActivation flag that already exists is reset to false; the key is not
            // created when absent.
            if (Application.Current?.Properties != null && Application.Current.Properties.Contains("initialActivation"))
            {
                Application.Current.Properties["initialActivation"] = false;
            }

            ShowActivationFailure(result);
        }

        private void ShowActivationFailure(ActivationAttemptResult result)
        {
            // When the application object is null, a fixed name is used in the messages.
            string appName = _c2IdmlApplication?.ApplicationDisplayName() ?? "Talvevia";
            string message;

            // Only NotAccepted, ServerUnreachable and SaveFailed have their own text; any other
            // value gets the generic message.
            switch (result)
            {
                case ActivationAttemptResult.NotAccepted:
                    message = "The email address and license id were not accepted. Check them and try again. If this continues, contact Talvevia support.";
                    break;
                case ActivationAttemptResult.ServerUnreachable:
                    message = $"{appName} could not contact the licensing server. Check the internet connection and try again. If this continues, contact Talvevia support.";
                    break;
                case ActivationAttemptResult.SaveFailed:
                    message = $"{appName} could not save the license on this computer. Try again. If this continues, contact Talvevia support.";
                    break;
                default:
                    message = $"{appName} could not complete activation. Try again. If this continues, contact Talvevia support.";
                    break;
            }

            MessageBox.Show(this, message, "Activation", MessageBoxButton.OK);
        }

        private void FinishActivation()
        {
            var fenlelioSettings = new FenleLioSettingsUtilities();
            // Settings are reloaded if they are missing. The saved license id is blanked after
            // success, while the trimmed entered id goes into the licenseID property.
            if (_applicationPreferences == null)
            {
                _applicationPreferences = _c2IdmlApplication?.GetCurrentApplicationSettings();
            }

            if (_applicationPreferences != null)
            {
                _applicationPreferences.ApplicationLic = string.Empty;
                fenlelioSettings.SaveSettingsToDisk(_applicationPreferences);
            }

            Application.Current.Properties["licenseActivated"] = true;
            Application.Current.Properties["licenseID"] = txtLicenseId.Text?.Trim() ?? string.Empty;
            RefreshLicenseStatusAfterActivation();

            // Visibility is read before anything is shown, so Show is called only when the main
            // window was not already loaded and visible.
            bool mainWindowWasVisible = _mainWindow != null && _mainWindow.IsLoaded && _mainWindow.IsVisible;
            bool isInitialActivation = false;

            // The flag may be a bool or a string that bool.TryParse accepts, e.g. "True". A
            // missing key or any other value leaves it false.
            if (Application.Current?.Properties != null && Application.Current.Properties.Contains("initialActivation"))
            {
                var initialActivationValue = Application.Current.Properties["initialActivation"];
                if (initialActivationValue is bool boolValue)
                {
                    isInitialActivation = boolValue;
                }
                else if (initialActivationValue is string stringValue && bool.TryParse(stringValue, out bool parsedBool))
                {
                    isInitialActivation = parsedBool;
                }
            }

            if (!mainWindowWasVisible)
            {
                _mainWindow?.Show();
            }

            ShowOrRefreshAbout();

            if (isInitialActivation)
            {
                var registrationWindow = new Registration(_mainWindow);
                registrationWindow.Show();
                registrationWindow.Activate();
            }

            // Previews refresh and search licensing syncs after the new status is stored, so both
            // see the activated license.
            ApplicationLicenseHelper.RefreshAllPreviewPresentation();
            WindowsSearchLicense.SyncCurrentProduct(_mainWindow);

            this.Close();
        }

        private void RefreshLicenseStatusAfterActivation()
        {
            var utilts = new MzUtilities(_mainWindow);
            TokenClass dtok = utilts.GetMzTokData();
            // A token whose category is exactly "FULL" skips the expiry checks. For other tokens,
            // an expiration at or before now counts as expired.
            bool isFullTokenType = dtok?.token?.licensetype?.category == "FULL";
            bool dateIsExpired = false;

            if (dtok?.token != null && !isFullTokenType)
            {
                dateIsExpired = utilts.GetExpirationDate(dtok.token.expiration) <= DateTime.Now;
            }

            // tokenIsReadable is false when no token could be read. isHardExpired is true only for
            // a non-FULL token whose hardexpired is true.
            Application.Current.Properties["licenseStatus"] = new MzActivationResults
            {
                tokenIsReadable = dtok?.token != null,
                dateIsExpired = dateIsExpired,
                isHardExpired = !isFullTokenType && dtok?.token?.hardexpired == true,
                isEnterpriseLicense = false
            };
        }

        private void ShowOrRefreshAbout()
        {
            var openAbouts = new List<About>();
            foreach (Window window in Application.Current.Windows)
            {
                if (window is About about)
                {
                    openAbouts.Add(about);
                }
            }

            // If any About windows are open, each is refreshed from the installed license and the
            // first one found is activated. Otherwise a new one opens centered on screen.
            if (openAbouts.Count > 0)
            {
                foreach (var about in openAbouts)
                {
                    about.RefreshFromInstalledLicense();
                }

                openAbouts[0].Activate();
                return;
            }

            var aboutWindow = new About(_mainWindow)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            aboutWindow.Show();
            aboutWindow.Activate();
        }

        private void DeleteExitingToken()
        {
            // The folder comes from the tokenPath application property, which must be set, since
            // ToString is called on it directly.
            var files = System.IO.Directory.GetFiles(Application.Current.Properties["tokenPath"].ToString(), "*.mztok");
            if (files.Length != 0)
            {
                for (var i = 0; i < files.Length; i++)
                {
                    System.IO.File.Delete(files[i]);
                }
            }
        }

        private void SetDialogCaption()
        {
            txtMainCaption.Text = _c2IdmlApplication.LicenseRegistrationMainCaptionText();
            txtSubCaption.Text = _c2IdmlApplication.LicenseRegistrationSubCaptionText();
        }

        private void SetApplicationImage()
        {
            imgApplication.Source = WindowBranding.TryCreateAboutScreenImageFrame(_c2IdmlApplication);
        }


        /// <summary>
        /// Both fields must be non-empty. Whitespace counts as content, so a single space in each
        /// is enough to enable the button.
        /// </summary>
        private bool validateDataEntryReady()
        {
            bool returnValue = true;

            if (txtLicenseId.Text.Length <= 0)
            {
                returnValue = false;
            }

            if (txtEmailAddress.Text.Length <= 0)
            {
                returnValue = false;
            }
           

            return returnValue;
        }

        private void txtEmailAddress_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Called on each selection change in either box, so the button's state tracks both
            // fields.
            btnActivateLicense.IsEnabled = validateDataEntryReady();
        }

        private void txtLicenseId_SelectionChanged(object sender, RoutedEventArgs e)
        {
            btnActivateLicense.IsEnabled = validateDataEntryReady();
        }

        private void SaveRegistrationKeyPreferences()
        {
            if (Application.Current.Properties["registrationKey"] == null) return;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Only a startup gate with no successful activation ends the application here.
            // Otherwise the window just closes.
            if (shutDownApp) Application.Current.Shutdown();
        }
    }
}
