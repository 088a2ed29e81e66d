/*
 * Lets the user deactivate the installed license. The constructor reads the shared application
 * object from the application properties, loads its settings and shows its deactivation text. The
 * Deactivate button clears the stored license fields, saves them to disk, deletes token files and
 * resyncs search licensing. It then marks the license inactive in the application properties,
 * closes any About windows, refreshes previews and hands control back to the main window before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;
using Convert2IDML.Melrenex;
using Convert2IDML.Search;
using Convert2IDML.Utilities;

namespace Convert2IDML.WindowsForms
{
    public partial class DeactivateLicense : Window
    {
        private MainWindow _mainWindow;
        private IC2IdmlBase _c2IdmlApplication;
        private xxCaldenixSE _applicationPreferences;

        public DeactivateLicense(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            // The property must already hold a C2IdmlBase instance, since the cast and every later
            // call on the application object depend on it.
            _c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            SetDisplayTextCaption();
        }

        private void SetDisplayTextCaption()
        {
            txtDisplayCaption.Text = _c2IdmlApplication.DeactivationScreenDisplayText();
        }

        private void btnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            ClearActivationLicenseSettings();
            Application.Current.Properties["licenseActivated"] = false;
            // An all-false status replaces whatever was stored, so the status no longer describes
            // the token that was just deleted.
            Application.Current.Properties["licenseStatus"] = new MzActivationResults
            {
                tokenIsReadable = false,
                dateIsExpired = false,
                isHardExpired = false,
                isEnterpriseLicense = false
            };
            // The About windows close before previews refresh and before the main window is shown
            // and activated, and this dialog closes last.
            CloseOpenAboutWindows();
            ApplicationLicenseHelper.RefreshAllPreviewPresentation();
            _mainWindow.Show();
            _mainWindow.Activate();
            this.Close();
        }

        private static void CloseOpenAboutWindows()
        {
            // Matches are gathered in one pass over the open windows and closed in a second pass,
            // so each open About window is closed.
            var windowsToClose = new List<About>();
            foreach (Window window in Application.Current.Windows)
            {
                if (window is About about)
                {
                    windowsToClose.Add(about);
                }
            }

            foreach (var about in windowsToClose)
            {
                about.Close();
            }
        }

        private void ClearActivationLicenseSettings()
        {
            var fenlelioSettings = new FenleLioSettingsUtilities();
            // Empty strings clear both stored license fields, and resetting the flag lets the
            // registration form appear again. Settings are saved before the token files are
            // deleted and before search licensing is resynced.
            _applicationPreferences.ApplicationAc = "";
            _applicationPreferences.ApplicationLic = "";
            _applicationPreferences.DoNotDisplayRegistrationForm = false;
            fenlelioSettings.SaveSettingsToDisk(_applicationPreferences);
            DeleteMzTokFile();
            WindowsSearchLicense.SyncCurrentProduct(_mainWindow);
        }

       
        private  void DeleteMzTokFile()
        {
            var appDataLocalFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow");
            var appSubFolder = "Talvevia\\" + _c2IdmlApplication.DocumentDirectoryName();
            // The search covers only the top level of the fixed subfolder followed by the
            // product's document directory name.
            var files = System.IO.Directory.GetFiles(appDataLocalFolder + "\\" + appSubFolder + "\\", "*.mztok");

            if (files.Length != 0)
            {
                foreach (var file in files)
                {
                    System.IO.File.Delete(file);
                }
            }
        }
    }
}
