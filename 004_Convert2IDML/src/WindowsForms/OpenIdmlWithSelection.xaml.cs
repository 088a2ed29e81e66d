/*
 * Shows a dialog listing applications that can open IDML files. The constructor fills a list with
 * two hard-coded entries, each an icon resource path and a display name, and binds it to the list
 * view. Browse lets the user pick an .exe and only shows its path in a message box. Cancel closes
 * the dialog.
 */
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;

namespace Convert2IDML.WindowsForms
{
    public partial class OpenIdmlWithSelection : Window
    {
        /// <summary>
        /// Assigned once as ItemsSource; a plain List sends no change notifications, so entries
        /// added after binding would not appear.
        /// </summary>
        private List<CompatibleApplications> _compatibleApplicationList = new List<CompatibleApplications>();

        public OpenIdmlWithSelection()
        {
            InitializeComponent();
            InitializeCompatibleApplicationList();
            lvCompatibleApplications.ItemsSource = _compatibleApplicationList;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var fileOpenDialog = new OpenFileDialog
            {
                FileName = "",
                Filter = "IDML Compatible Applications (*.exe)|*.exe",
                Multiselect = false,
                Title = "Select Application to Open IDML File(s)"
            };

            if (fileOpenDialog.ShowDialog() == true)
            {
                // Only the chosen path is displayed; it is not stored or added to the list.
                MessageBox.Show(fileOpenDialog.FileName);
            }
        }

        private void InitializeCompatibleApplicationList()
        {
            var compatibleApplication = new CompatibleApplications();
            compatibleApplication.IconSourceName = "/Assets/Images/affinity-publisher-logo.png";
            compatibleApplication.ApplicationNameVersion = "Affinity Publisher";
            _compatibleApplicationList.Add(compatibleApplication);

            // A new instance is made for each entry so that the two list rows do not share one
            // object.
            compatibleApplication = new CompatibleApplications();
            compatibleApplication.IconSourceName = "/Assets/Images/quark-express-logo.png";
            compatibleApplication.ApplicationNameVersion = "Quark Express";
            _compatibleApplicationList.Add(compatibleApplication);
        }
    }

    /// <summary>
    /// One row of the list view: an icon resource path and the displayed application name.
    /// </summary>
    public class CompatibleApplications
    {
        public string IconSourceName { set; get; }
        public string ApplicationNameVersion { get; set; }
    }
}
