/*
 * Exposes menu and keyboard commands as ICommand properties that bindings can read, and every
 * property getter builds a fresh command object on each read. The user-guide and tutorial commands
 * always report that they can run. When run, they ask the helper for the system default browser
 * and then open a fixed web address in it. Any exception from either step is caught and shown to
 * the user in a message box, so it never propagates into the menu or key handling.
 * ShowMainWindowCommandContext offers only the show-main-window command.
 */
using Convert2IDML.Properties;
using System;
using System.Windows;
using System.Windows.Input;

namespace Convert2IDML
{
    public class MenuKeyboardCommandContext
    {
        /// <summary>
        /// A new command object is created on every read of this property, so two reads never
        /// return the same instance.
        /// </summary>
        public ICommand ExitCommand
        {
            get { return new ExitKey(); }
        }

        public ICommand StatusCommand
        {
            get { return new StatusWindowKey(); }
        }

        public ICommand AboutCommand
        {
            get { return new AboutKey(); }
        }

        public ICommand UserGuideCommand
        {
            get { return new UserGuideKey(); }
        }

        public ICommand OpenCommand
        {
            get { return new OpenKey(); }
        }

        public ICommand TutorialCommand
        {
            get { return new TutorialKey(); }
        }

        public ICommand ReportIssueCommand
        {
            get { return new ReportIssueKey(); }
        }
        public ICommand ShowMainWindowCommand
        {
            get { return new ShowMainWindowKey(); }
        }
    }
    public class ShowMainWindowCommandContext
    {
        public ICommand ShowMainWindowCommand
        {
            get { return new ShowMainWindowKey(); }
        }
    }
    public class UserGuideKey : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Always true, so bound menu items and key gestures are never disabled by this command.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Convert2IDML.Utilities.BrowserUtilities myDefaultBrowser = new Convert2IDML.Utilities.BrowserUtilities();
            try
            {
                // The browser lookup sits inside the try, so a failure there reaches the same
                // catch and message as a failure while navigating.
                myDefaultBrowser.GetSystemDefaultBrowser();
                string tutorialUrl = "https://docs.vendor.example/guide/";
                myDefaultBrowser.OpenInDefaultBrowser(tutorialUrl);
            }
            catch (Exception)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate to the user guide.  Please try again.");
            }
        }
    }
    public class TutorialKey : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Convert2IDML.Utilities.BrowserUtilities myDefaultBrowser = new Convert2IDML.Utilities.BrowserUtilities();
            try
            {
                // Same sequence as the user-guide command: look up the browser, then navigate,
                // with both steps covered by the catch below.
                myDefaultBrowser.GetSystemDefaultBrowser();
                string tutorialUrl = "https://docs.vendor.example/guide/";
                myDefaultBrowser.OpenInDefaultBrowser(tutorialUrl);
            }
            catch (Exception)
            {
                MessageBox.Show("An unexpected error has occurred while trying to open your browser and navigate to the tutorial.  Please try again.");
            }
        }
    }
}
