/*
 * Shows a startup window branded with the application's display name, the entry assembly's version
 * and, when available, the product icon. Status text can be set from any thread because updates
 * are passed to the window's dispatcher, and PrepareToClose clears Topmost.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Utilities;

namespace Convert2IDML.WindowsForms
{
	/// <summary>
	/// Interaction logic for SplashScreen.xaml
	/// </summary>
	public partial class SplashScreen : Window
	{
		public SplashScreen(IC2IdmlBase appSettings)
		{
			if (appSettings == null)
			{
				throw new ArgumentNullException(nameof(appSettings));
			}

			this.InitializeComponent();
			this.ApplyBranding(appSettings);
		}

		public void SetStatusMessage(string message)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				// Invoke is synchronous; on the UI thread CheckAccess is true, so the repeated
				// call sets the text directly.
				this.Dispatcher.Invoke(() => this.SetStatusMessage(message));
				return;
			}

			this.statusMessage.Text = message;
		}

		public void PrepareToClose()
		{
			this.Topmost = false;
		}

		private void ApplyBranding(IC2IdmlBase appSettings)
		{
			this.Title = appSettings.ApplicationDisplayName();
			this.txtApplicationName.Text = appSettings.ApplicationDisplayName();
			this.txtVersion.Text = GetVersionText();

			var iconFrame = WindowBranding.TryCreateProductIconFrame(appSettings);
			// With no icon frame, the window keeps the image and icon set in XAML.
			if (iconFrame != null)
			{
				this.imgProductLogo.Source = iconFrame;
				this.Icon = iconFrame;
			}
		}

		private static string GetVersionText()
		{
			var version = Assembly.GetEntryAssembly()?.GetName().Version;
			if (version == null)
			{
				return string.Empty;
			}

			return $"Version {version.Major}.{version.Minor}.{version.Build} ({version.Revision})";
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{

		}
	}
}
