using System;
using System.Windows;
using System.Windows.Input;

namespace Convert2IDML
{
    /// <summary>
    /// Base of the menu and keyboard commands that act on the main window: always enabled, and a
    /// no-op while no main window exists.
    /// </summary>
    public abstract class MainWindowCommand : ICommand
    {
        /// <summary>
        /// Never raised, because CanExecute always returns true and the command stays enabled.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            if (Application.Current?.MainWindow is MainWindow mainWindow)
                Execute(mainWindow);
        }

        protected abstract void Execute(MainWindow mainWindow);
    }

    public class ExitKey : MainWindowCommand
    {
        protected override void Execute(MainWindow mainWindow) => mainWindow.CloseApplication();
    }

    public class StatusWindowKey : MainWindowCommand
    {
        protected override void Execute(MainWindow mainWindow) => mainWindow.ShowStatusWindowCmd();
    }

    public class AboutKey : MainWindowCommand
    {
        protected override void Execute(MainWindow mainWindow) => mainWindow.ShowAboutWindow();
    }

    public class OpenKey : MainWindowCommand
    {
        protected override void Execute(MainWindow mainWindow) => mainWindow.OpenFileForConversion();
    }

    public class ReportIssueKey : MainWindowCommand
    {
        protected override void Execute(MainWindow mainWindow) => mainWindow.ShowReportIssue();
    }

    public class ShowMainWindowKey : MainWindowCommand
    {
        protected override void Execute(MainWindow mainWindow) => mainWindow.ShowMainWindow();
    }
}
