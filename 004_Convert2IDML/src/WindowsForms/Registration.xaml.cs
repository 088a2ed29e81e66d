/*
 * Collects a user's registration details in a WPF window and posts them to a licensing endpoint.
 * The constructor reads the application settings object from Application.Current.Properties, then
 * fills the about text, the job title and country lists, and any registration key already stored
 * there. Clicking Register checks the email, builds a field dictionary and sends it as both
 * request headers and a form-encoded body. On success it saves the returned key back into
 * Application.Current.Properties and closes. Choosing a country refills the state list from the
 * deserialized JSON, and each click on the "do not show" checkbox saves that flag to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;
using Convert2IDML.Melrenex;
using Convert2IDML.Utilities;
using Newtonsoft.Json;

namespace Convert2IDML.WindowsForms
{
	/// <summary>
	/// Interaction logic for Registration.xaml
	/// </summary>
	public partial class Registration : Window
	{
		private xxCaldenixSE _applicationPreferences;
		private const string _melreNexURL = "https://licensing.example/license/registration";
		private HttpClient? _httpClient;
		private IC2IdmlBase _c2IdmlApplication;
		/// <summary>
		/// Collects the first value of each header from successful responses; the field lives as
		/// long as the window, so entries add up across submissions.
		/// </summary>
		private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
		private Locations _countryProvince;
		/// <summary>
		/// Stays null when no key is stored in Application.Current.Properties; it is sent as
		/// mzRegistrationKey and replaced by any key the server returns.
		/// </summary>
		private string _registrationKey;
		private MainWindow _mainForm;
		private TokenClass _theToken;
		private string _tokenJson = "";

		public Registration(MainWindow mainWindow)
		{
			this.InitializeComponent();
			this._mainForm = mainWindow;
			// Requires that "XXMMAKRZSEAPPSETTINGS" was set earlier to a C2IdmlBase; any other
			// type throws InvalidCastException here.
			this._c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
			this._applicationPreferences = this._c2IdmlApplication.GetCurrentApplicationSettings();
			this.SetRegistrationAboutInformation();
			// Must run before the user can change the country, because cboCountry_SelectionChanged
			// indexes _countryProvince.
			this.PrepCountryProvince();
			this.PrepJobTitle();
			this.SetRegistrationKey();
			// Setting IsChecked in code does not raise Click, so the value is not saved again on
			// load.
			this.chkDoNotShowRegisteration.IsChecked = this._applicationPreferences.DoNotDisplayRegistrationForm;
			this.Topmost = true;
		}

		private void SetRegistrationKey()
		{
			// A missing or empty stored key leaves _registrationKey null.
			if (Application.Current.Properties["registrationKey"] == null)
			{
				return;
			}

			if (Application.Current.Properties["registrationKey"].ToString() == string.Empty ||
			    Application.Current.Properties["registrationKey"].ToString() == "")
			{
				return;
			}

			this._registrationKey = Application.Current.Properties["registrationKey"].ToString();
		}

		private void SetRegistrationAboutInformation()
		{
			this.txtRegistrationInformation.Text =
				"If you choose not to register your product or you provide inaccurate information ";
			this.txtRegistrationInformation.Text +=
				" you will be ineligible for technical support and you will also be unable to upgrade your product.";
			this.txtAboutThisApp.Text = "Register " + this._c2IdmlApplication.ApplicationDisplayName();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this._mainForm.Show();
			this.Close();
		}

		private void btnRegister_Click(object sender, RoutedEventArgs e)
		{
			if (!this.IsEmailValid())
			{
				MessageBox.Show("An email address is required to submit your registration.");
				return;
			}

			// Header data is built only after the email check passes, so no token read happens for
			// an empty email.
			var registrationHeaderData = this.PackageRegistrationHeaderData();

			if (this.SubmitRegistration(registrationHeaderData))
			{
				this.btnRegister.IsEnabled = false;
				// The window closes before the confirmation box appears, so the box is not owned
				// by a closed window.
				this.Close();
				MessageBox.Show("Your registration information has been successfully submitted to Talvevia.");

				// "initialActivation" is set only on an unlicensed start; a missing value counts as
				// false. When it is true, the main window is shown only on this first successful
				// registration.
				if (Application.Current.Properties["initialActivation"] is true)
				{
					Application.Current.Properties["initialActivation"] = false;
					this._mainForm.Show();
				}
			}
		}

		/// <summary>
		/// Sets UserID using the Windows
		/// Identity System.Computer instance
		/// regardless if the identity has logged on before
		/// (doesn't need to) 10/9/24
		/// </summary>
		public string SetUserId()
		{
			// Returns the SID string of the current Windows account.
			return System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();
		}

		/// <summary>
		/// Packages all the registration data keystrokes
		/// for submission to the TalveVia Licensing server
		/// 10/7/24
		/// </summary>
		/// <returns>Dictionary<string, string></returns>
		private Dictionary<string, string> PackageRegistrationHeaderData()
		{
			Dictionary<string, string> registrationHeaderData = new Dictionary<string, string>();
			MzUtilities mz = new MzUtilities(this._mainForm);
			TokenClass token = mz.GetMzTokData();
			registrationHeaderData.Add("mzCertificateID", token.token.certificateId.ToString());
			registrationHeaderData.Add("mzEmail", txtEmail.Text);
			registrationHeaderData.Add("mzRegistrationKey", this._registrationKey);
			registrationHeaderData.Add("mzFirstName", txtFirstName.Text);
			registrationHeaderData.Add("mzLastName", txtLastName.Text);
			registrationHeaderData.Add("mzCompany", txtCompanyName.Text);
			registrationHeaderData.Add("mzJobTitle", GetJobTitle());
			registrationHeaderData.Add("mzAddress", txtAddress.Text);
			registrationHeaderData.Add("mzCity", txtCity.Text);
			registrationHeaderData.Add("mzState", GetStateProvince());
			registrationHeaderData.Add("mzZip", txtZipCode.Text);
			registrationHeaderData.Add("mzPhone", txtPhone.Text);
			registrationHeaderData.Add("mzCountry", GetCountry());
			registrationHeaderData.Add("mzTags", "");
			registrationHeaderData.Add("mzLocale", "");
			registrationHeaderData.Add("mzLicenseTypeId", "FenleLio_SE_2022_Win");
			// bool.ToString gives "True" or "False"; an indeterminate checkbox (null) is sent as
			// "False".
			registrationHeaderData.Add("newsletter", chkSubscribeToNewsletter.IsChecked.GetValueOrDefault().ToString());
			registrationHeaderData.Add("mzSimpleResponse", "true");

			return registrationHeaderData;
		}

		public string GetCountry()
		{
			string country = "";
			// Index 0 is the placeholder and -1 means nothing is selected; both return "". For
			// example, index 3 returns the third real entry.
			if (cboCountry.SelectedIndex <= 0) return country ;
			country = cboCountry.SelectedItem.ToString();
			return country;
		}

		public string GetJobTitle()
		{
			string jobTitle = "";
			if (cboJobTitle.SelectedIndex <= 0) return jobTitle;
			jobTitle = cboJobTitle.SelectedItem.ToString();
			return jobTitle;
		}

		public string GetStateProvince()
		{
			string stateProvince = "";
			if (cboStateProvince.SelectedIndex <= 0) return stateProvince;
			stateProvince = cboStateProvince.SelectedItem.ToString();
			return stateProvince;
		}

		/// <summary>
		/// Submits form data to the Talvevia License Server
		/// 10/9/24
		/// </summary>
		/// <returns>bool</returns>
		public bool SubmitRegistration(Dictionary<string, string> registrationData)
		{
			_httpClient = new HttpClient();
			var retVal = false;
			
			try
			{
				foreach (var r in registrationData)
				{
					// Every field is also added as a default header on this new client; a value
					// that the header parser rejects throws, and the catch turns that into false.
					_httpClient.DefaultRequestHeaders.Add(r.Key , r.Value);
				}
				
				using var request = new HttpRequestMessage(HttpMethod.Post, _melreNexURL);
				{
					request.Content = new FormUrlEncodedContent(registrationData);
					// Send is synchronous, so the UI thread blocks until the response arrives.
					var response = this._httpClient.Send(request);
					// A non-success status throws before the stored key is cleared, which leaves
					// the previous key in place.
					response.EnsureSuccessStatusCode();
					// The stored key is cleared first, so a response without an mzRegistrationKey
					// header leaves the property null while _registrationKey keeps its old value.
					Application.Current.Properties["registrationKey"] = null;

					foreach (var resp in response.Headers)
					{
						// Only the first value of a header with several values is kept.
						responseHeaders.Add(resp.Key, resp.Value.First());
						 if (resp.Key == "mzRegistrationKey")
						 {
						 	this._registrationKey = resp.Value.First();
						 	Application.Current.Properties["registrationKey"] = resp.Value.First();
						 }
					}
					retVal = true;
				};
			}
			catch (Exception e)
			{
				// Any failure, whether from headers, the network or the status code, makes the
				// caller leave the form open.
				retVal = false;
			}
			return retVal;
		}
		
		private bool IsEmailValid()
		{
			// Any non-empty text passes, including whitespace alone.
			return txtEmail.Text.Length > 0;
		}


		private void PrepJobTitle()
		{
			// The placeholder at index 0 makes GetJobTitle return "" until a real title is picked.
			cboJobTitle.Items.Add("Select Job/Title");
			cboJobTitle.Items.Add("Graphic Designer");
			cboJobTitle.Items.Add("Printer");
			cboJobTitle.Items.Add("Press/Media");
			cboJobTitle.Items.Add("Marketing");
			cboJobTitle.Items.Add("Other");
			cboJobTitle.SelectedIndex = 0;

		}


		private void PrepCountryProvince()
		{
			string countryProvinceJson = this.ReadCountryProvince();
			this._countryProvince = JsonConvert.DeserializeObject<Locations>(value: countryProvinceJson);
			this.LoadCountries(countryProvince: this._countryProvince);
		}

		private void LoadCountries(Locations countryProvince)
		{
			cboCountry.Items.Add("Select Country");
			// The loop starts at 1 and the placeholder takes combo index 0, so combo index i
			// matches countries[i]. With 3 JSON entries, the combo shows the placeholder,
			// countries[1] and countries[2].
			for (int i = 1; i < countryProvince.countries.Count; i++)
			{
				cboCountry.Items.Add(countryProvince.countries[i].country);
			}

			cboCountry.SelectedIndex = 0;

		}

		private void LoadStateProvince()
		{
			
		}

		private string ReadCountryProvince()
		{
			var jsonDataText = string.Empty;
			try
			{
				var workingDir = AppDomain.CurrentDomain.BaseDirectory;
				// A read failure of any kind is swallowed and returns an empty string.
				jsonDataText = File.ReadAllText(workingDir + "\\Data\\country_province.json");
			}
			catch (Exception e)
			{

			}

			return jsonDataText;
		}

		private void cboCountry_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Clearing the list sets cboStateProvince.SelectedIndex to -1, so GetStateProvince
			// returns "".
			if (cboCountry.SelectedIndex == 0)
			{
				cboStateProvince.Items.Clear();
				return;
			}
			
			// Relies on the index matching set up in LoadCountries.
			var country = this._countryProvince.countries[cboCountry.SelectedIndex];
			cboStateProvince.Items.Clear();
			cboStateProvince.Items.Add("Select State/Province");
			// states[0] is skipped and replaced by the placeholder, which keeps combo index i
			// equal to states[i].
			for (int i = 1; i < country.states.Count; i++)
			{
				cboStateProvince.Items.Add(country.states[i]);
			}

			cboStateProvince.SelectedIndex = 0;
		}

		private void SetDoNotDisplayRegistrationFlag()
		{
			var fenleLioSettingsUtilities = new FenleLioSettingsUtilities();
			// An indeterminate checkbox is saved as false.
			this._applicationPreferences.DoNotDisplayRegistrationForm =
				this.chkDoNotShowRegisteration.IsChecked.GetValueOrDefault();
			fenleLioSettingsUtilities.SaveSettingsToDisk(appSettings: this._applicationPreferences);
		}

		private void chkDoNotShowRegisteration_Click(object sender, RoutedEventArgs e)
		{
			this.SetDoNotDisplayRegistrationFlag();
		}
	}

	public class Country
	{
		public string country { get; set; }
		public List<string> states { get; set; }
	}

	public class Locations
	{
		public List<Country> countries { get; set; }
	}
}
