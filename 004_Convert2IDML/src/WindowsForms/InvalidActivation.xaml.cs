/*
 * Shows an activation error, and both the OK button and closing the window shut the application
 * down.
 */
using System.ComponentModel;

using System.Windows;


namespace Convert2IDML.WindowsForms
{
    public partial class InvalidActivation : Window
    {
        public InvalidActivation()
        {
            InitializeComponent();
        }


        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Closing by any means, including the title bar, ends the application, so the user cannot
        /// continue past this screen.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
