/*
 * Loads the license token stored for the current Windows user, reports machine and license details
 * to a licensing server, and fetches a replacement token when the server offers one.
 * TokenClassStart drives the flow. It decrypts the first *.mztok file, trying the user key first
 * and the enterprise key second, and parses the result into _theToken. It then builds headerData
 * from registry, network and token values and posts them to the notification endpoint. Response
 * headers set shared WPF application properties ("registrationKey", "newTokenAvailable"), and
 * these decide whether a reactivation post follows. Each submit creates a fresh HttpClient, and
 * headerData must exist before any post, so PrepHeaders has to run first.
 */
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;
using Convert2IDML.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;



namespace Convert2IDML.Melrenex
{
    public class MzNotify
    {
        private mzActivateData _activationToken;
        /// <summary>
        /// Header names and values built by PrepHeaders and copied onto each new HttpClient by
        /// AddHeaderVars; it stays null until PrepHeaders runs.
        /// </summary>
        private Dictionary<string, string> headerData;
        /// <summary>
        /// Replaced by a new instance in each submit method, so the headers added by AddHeaderVars
        /// start from an empty set every time.
        /// </summary>
        HttpClient _httpClient;

        /// <summary>
        /// Receives the full header set; its response may carry the mzRegistrationKey and
        /// mzNewTokenAvailable headers.
        /// </summary>
        private const string melreNexNotifyURL = @"https://licensing.example/license/notification";
        /// <summary>
        /// Its response body is the encrypted replacement token that SubmitReActivation writes to
        /// disk.
        /// </summary>
        private const string melreNexActivationURL = @"https://licensing.example/license/activation";
        private TokenClass _theToken;
        private bool _hideRegistrationForm;
        private xxCaldenixSE _applicationPreferences;
        private MainWindow _mainWindow;
        private bool _newTokenCreated;
        private IC2IdmlBase _c2IdmlApplication;

        /// <summary>
        /// Holds the JSON part of the decrypted token and stays empty when neither decryption path
        /// succeeds.
        /// </summary>
        private string _tokenJson = "";
        /// <summary>
        /// Set from the mzRegistrationKey response header; a non-empty value is what lets
        /// TokenClassStart ask for the registration form.
        /// </summary>
        private string _registrationKey = "";
        public MzNotify(MainWindow mainWindow)
        {
            // The settings object must be stored under this key before construction; without it
            // the cast yields null and the next line throws.
            _c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
            _hideRegistrationForm = _applicationPreferences.DoNotDisplayRegistrationForm;
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Returns true only when the settings allow the registration form and the notification
        /// response carried a registration key. For example, DoNotDisplayRegistrationForm false
        /// plus an mzRegistrationKey header gives true, while the same header with the setting true
        /// gives false.
        /// </summary>
        public bool TokenClassStart()
        {
            bool displayRegistrationForm = false;

            // The enterprise path runs only when the user path fails, and its result is not
            // checked. If both fail, _tokenJson stays empty and the Deserialize below throws a
            // JsonException out of this method.
            if (!GetTokenClass())
            {
                GetTokenClassEnterprise();
            }

            _theToken = JsonSerializer.Deserialize<TokenClass>(_tokenJson);

            // Deserialization must come first, because PrepHeaders reads certificate, dates,
            // category, license type and product from _theToken. Any missing part makes
            // PrepHeaders return false, and then no post is sent.
            if (PrepHeaders())
            {
                SubmitInitialNotifyPost();
            }

            if(!_hideRegistrationForm && _registrationKey != "")
            {
                displayRegistrationForm= true;
            }

            return displayRegistrationForm; 
          
        }

        /// <summary>
        /// Posts the headers to the notification endpoint and, when the response flagged a new
        /// token, runs SubmitReActivation. Returns false only for exceptions raised here;
        /// SubmitPost swallows its own errors, and the reactivation outcome is not folded into the
        /// result.
        /// </summary>
        public bool SubmitInitialNotifyPost()
        {

            bool result = true;


            _httpClient = new HttpClient();

            try
            {
     
                AddHeaderVars();
                SubmitPost(melreNexNotifyURL);

                // SubmitPost resets this property to false before each request and sets it true
                // only on an mzNewTokenAvailable header, so the value reflects this notification
                // response.
                if(Convert.ToBoolean(Application.Current.Properties["newTokenAvailable"].ToString()))
                {

                    SubmitReActivation();
                }

               
            }
            catch (Exception ex)
            {

                result = false;
            }

            return result;

        }

        /// <summary>
        /// Downloads the replacement token, saves it as &lt;certificateId&gt;.mztok, then checks
        /// that it decrypts to token data. The file is written before that check, so a body that
        /// fails to decrypt is still left on disk. A null body from a failed post makes
        /// WriteFileToDisk return false, and this method then returns false. On success it marks
        /// the token as new in the application properties and opens the About window.
        /// </summary>
        public bool SubmitReActivation()
        {
            bool result = true;
            _httpClient = new HttpClient();
            byte[] theNewToken;
            MzUtilities _mzUtilities = new MzUtilities(_mainWindow);

            try
            {
                AddHeaderVars();
                theNewToken =  SubmitPost(melreNexActivationURL);
                if (!_mzUtilities.WriteFileToDisk(theNewToken, _theToken.token.certificateId.ToString()))
                {
                    throw new Exception("Error writing mztok file to disk");
                }


                // Decrypts with the current activation version id and the user's SID, whereas
                // tokens read at start-up use a fixed version string.
                MzCrypto mzCryptoForNew = new MzCrypto(mzActivationId.CurrentActivationVersionId());
                string clearToken = mzCryptoForNew.DecryptToken(theNewToken, SetUserId());

                // A clear text without "token" raises an exception here, which the catch turns
                // into a false result.
                int tokenStart = clearToken.IndexOf(@"token");
                string mznewtok = string.Empty;
                if (tokenStart != -1)
                {
                    int newlinepos = tokenStart - 2;
                    mznewtok = clearToken.Substring(newlinepos, clearToken.Length - newlinepos);

                }
                else
                {
                    throw new Exception("Invalid mzToken Data in return");
                }


                _newTokenCreated = true;
                Application.Current.Properties["newTokenDownloaded"] = true;
                showAboutWindow();
            }
            catch (Exception ex)
            {

                result = false;
            }

            return result;

        }

        /// <summary>
        /// Shows the window non-modally and centred on the main window, so this returns while the
        /// window stays open.
        /// </summary>
        private void showAboutWindow()
        {
            var _aboutWindow = new WindowsForms.About(_mainWindow)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            _aboutWindow.Show();
        }

        private void EvaluateNewToken(string newTokenJson)
        {
            var newToken = JsonSerializer.Deserialize<TokenClass>(newTokenJson);
        }
        /// <summary>
        /// Sends a POST with no body, using the client's default headers, and returns the whole
        /// response body. Any failure, including a non-success status code, returns null instead.
        /// Only response headers are scanned, not content headers, and the first value of a header
        /// is used.
        /// </summary>
        private byte[] SubmitPost(string url)
        {
            byte[] returnFile = null;

            try
            {
                // Cleared before the request so that a failed or unflagged response never leaves a
                // true value from an earlier call.
                Application.Current.Properties["newTokenAvailable"] = false;
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    var response = _httpClient.Send(request);

                    // Throws on a non-2xx status, which the catch below turns into a null return.
                    response.EnsureSuccessStatusCode();
                    foreach (var header in response.Headers)
                    {
                        if(header.Key == "mzRegistrationKey")
                        {
                            _registrationKey = header.Value.First();
                            Application.Current.Properties["registrationKey"] = header.Value.First();

                        }

                        if (header.Key == "mzNewTokenAvailable")
                        {
                            Application.Current.Properties["newTokenAvailable"] = true;


                        }


                    }

                    var contentStream = response.Content.ReadAsStream();
                    returnFile = StreamToByteArray(contentStream);
                }
            }
            catch (Exception ex)
            {

            }

            return returnFile;

        }

        /// <summary>
        /// Rewinds the stream and reads until the buffer reaches the stream length, so the stream
        /// must support Position and Length. One Read may return fewer bytes than asked, hence the
        /// loop.
        /// </summary>
        byte[] StreamToByteArray(Stream stream)
        {
            stream.Position = 0;
            byte[] buffer = new byte[stream.Length];
            for (int totalBytesCopied = 0; totalBytesCopied < stream.Length;)
                totalBytesCopied += stream.Read(buffer, totalBytesCopied, Convert.ToInt32(stream.Length) - totalBytesCopied);
            return buffer;
        }

        /// <summary>
        /// Adds every headerData entry to the client's default headers; PrepHeaders must already
        /// have built headerData.
        /// </summary>
        private void AddHeaderVars()
        {
            foreach (KeyValuePair <string,string> keyval in headerData)
            {
                _httpClient.DefaultRequestHeaders.Add(keyval.Key, keyval.Value);
            }
        }

        private bool GetTokenClass()
        {
            string userCreatedDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow");
            string directoryToDeleteFolders = @"Talvevia\" + _c2IdmlApplication.DocumentDirectoryName();
            string fullPath = userCreatedDirectoryPath + @"\" + directoryToDeleteFolders + @"\";
            bool result = true;
            var userId = SetUserId();

            string tokenData = "";


            MzCrypto mzCrypto = new MzCrypto("FenleLio SE V1.2.5");
            string activationFile = "";

            try
            {
                // Only the first match is used; with several token files, the choice follows the
                // order Directory.GetFiles returns.
                string[] files = Directory.GetFiles(fullPath, "*.mztok");

                if (files.Length == 0)
                {
                    return false;
                }

                activationFile = files[0];

                if(!File.Exists(activationFile))
                {
                    return false;
                }

                byte[] encryptedToken = ReadTokenFile(activationFile);
                tokenData = mzCrypto.DecryptToken(encryptedToken, userId);
                _tokenJson = GetTokenData(tokenData);
            }

            catch (Exception ex)
            {
                result = false;
            }

           return result;

        }

        /// <summary>
        /// Same lookup as GetTokenClass, but decrypts with the key MzCrypto returns for the current
        /// activation version id instead of the user's SID.
        /// </summary>
        private bool GetTokenClassEnterprise()
        {
            string userCreatedDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow");
            string directoryToDeleteFolders = @"Talvevia\" + _c2IdmlApplication.DocumentDirectoryName();
            string fullPath = userCreatedDirectoryPath + @"\" + directoryToDeleteFolders + @"\";
            bool result = true;
            MzCrypto mzCrypto = new MzCrypto("FenleLio SE V1.2.5");
            string activationFile = "";

            try
            {
                byte[] key = SetEncryptionKey();
                string[] files = Directory.GetFiles(fullPath, "*.mztok");

                if (files.Length == 0)
                {
                    return false;
                }

                activationFile = files[0];

                if (!File.Exists(activationFile))
                {
                    return false;
                }

                byte[] encryptedToken = ReadTokenFile(activationFile);
                string tokenData = mzCrypto.DecryptEnterpriseToken(encryptedToken, key);
                _tokenJson = GetTokenData(tokenData);
            }

            catch (Exception ex)
            {
                result = false;
            }

            return result;

        }

        private byte[] SetEncryptionKey()
         {

            MzCrypto crypto = new MzCrypto(mzActivationId.CurrentActivationVersionId());
            return crypto.GetEncryptionKeyForApplicationVersionId(mzActivationId.CurrentActivationVersionId());
         }

        /// <summary>
        /// Returns the text from two characters before the first "token" to the end, dropping any
        /// prefix. Example: in xx{"token":{...}}, "token" is at index 4, so the result starts at
        /// index 2 and is {"token":{...}}. No match throws; a match at index 0 or 1 makes Substring
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private string GetTokenData(string fileData)
        {
            int tokenStart = fileData.IndexOf(@"token");
            string mznewtok = string.Empty;
            if (tokenStart != -1)
            {
                int newlinepos = tokenStart - 2;
                mznewtok = fileData.Substring(newlinepos, fileData.Length - newlinepos);

            }
            else
            {
                throw new Exception("Invalid mzToken Data in return");
            }

            return mznewtok;
        }
        /// <summary>
        /// Returns the whole file as bytes, or null when the file does not exist.
        /// </summary>
        private byte[] ReadTokenFile(string fileName)
        {
            byte[] data = null;
            long fLength = 0;
            if (File.Exists(fileName))
            {
                FileInfo fInfo = new FileInfo(fileName);
                fLength = fInfo.Length;

                using (var fstream = File.Open(fileName, FileMode.Open))
                {
                    using (BinaryReader binReader = new BinaryReader(fstream, Encoding.UTF8, false))
                    {
                        data = binReader.ReadBytes((int)fLength);
                    }
                }
            }

            return data;
        }


        /// <summary>
        /// Rebuilds headerData on each call. Any exception, such as a null part of _theToken,
        /// returns false and leaves headerData partly filled.
        /// </summary>
        private bool PrepHeaders()
        {
            bool result = true;

            try
            {
                headerData = new Dictionary<string, string>();
                headerData.Add(@"mzSystemIdentifier", SetSystemIdentifier());
                headerData.Add(@"mzHostOS", SetOSVersion());
                headerData.Add(@"mzUserIdentifier", SetUserId());
                headerData.Add(@"mzMCBuildNum", SetBuildNumber());
                headerData.Add(@"mzHostName", System.Environment.MachineName);
                headerData.Add(@"mzVersionId", SetVersionId());
                headerData.Add(@"mzMACAddress", SetMacAddress());
                headerData.Add(@"mzHostModel", SetHostModel());
                headerData.Add(@"mzCertificateID", _theToken.token.certificateId.ToString());
                headerData.Add(@"mzPlatform", "WIN");
                // creation and expiration are sent as the raw second counts stored in the token,
                // not as formatted dates.
                headerData.Add(@"mzCreationDate", _theToken.token.creation.ToString());
                headerData.Add(@"mzExpirationDate", _theToken.token.expiration.ToString());
                headerData.Add(@"mzHardExpired", _theToken.token.hardexpired.ToString());
                headerData.Add(@"mzLicenseCategory", _theToken.token.category.ToString());
                headerData.Add(@"mzLicenseTypeID", _theToken.token.licensetype.id.ToString());
                headerData.Add(@"mzGroup", _theToken.token.product.group.ToString());
                headerData.Add(@"mzVariant", _theToken.token.product.variant.ToString());
                headerData.Add(@"mzVersion", _theToken.token.product.version.ToString());
                headerData.Add(@"mzTokenID", _theToken.token.id.ToString());

            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Joins the pieces as win.{version}.{model},{board}.{productKey}.{systemId}. For example,
        /// version 10, model M, board A.1 and both ids P give win.10.M,A.1.P.P. Missing values
        /// leave empty segments rather than failing.
        /// </summary>
        private string SetSystemIdentifier()
        {

            var winVersion = PlatformUtilities.GetWindowsVersionUsedForTalveviaSupport();
            var model = SetComputerModel();
            var motherBrdSerNum = SetBoardId();
            var prodKey = SetSerialNumber();
            var systemSerNum = SetSystemId();

            string systemIdentifierString = $@"win.{winVersion}.{model},{motherBrdSerNum}.{prodKey}.{systemSerNum}";
            return systemIdentifierString;

        }

        /// <summary>
        /// Reads ProductId through the process's default registry view; a missing key or value
        /// gives null instead of an exception.
        /// </summary>
        private string SetSystemId()
        {
            string systemSerNum = string.Empty;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    systemSerNum = key?.GetValue("ProductId") as string;
                }
            }
            catch (Exception ex)
            {
                systemSerNum = "";
            }
            return systemSerNum;
        }



        /// <summary>
        /// The SystemSKU value read first is never returned; it is overwritten by ProductId, or by
        /// an empty string on failure. ProductId is read from the registry view matching the OS
        /// bitness, so a 32-bit process on 64-bit Windows still sees the 64-bit key. A missing key
        /// or value throws inside the try.
        /// </summary>
        private string SetSerialNumber()
        {

            var SerialNumber = string.Empty;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    SerialNumber = key?.GetValue("SystemSKU") as string;
                }
                
                Microsoft.Win32.RegistryKey key2 = null;
                if (System.Environment.Is64BitOperatingSystem)
                {
                    key2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                }
                else
                {
                    key2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                }
                SerialNumber = key2.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion").GetValue("ProductId").ToString();
            }
            catch (Exception ex)
            {
                SerialNumber = "";
            }

            return SerialNumber;
        }




        /// <summary>
        /// Returns manufacturer.version; for example, M1 and R2 give M1.R2. If the BIOS key or both
        /// values are missing, the result is just ".".
        /// </summary>
        private string SetBoardId()
        {
            string boardIdString = string.Empty;
            string manW = string.Empty;
            string revision = string.Empty;

            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    manW = key?.GetValue("BaseBoardManufacturer") as string;
                    revision = key?.GetValue("BaseBoardVersion") as string;
                    boardIdString = manW + "." + revision;
                }
            }
            catch (Exception ex)
            {
                boardIdString = "";
            }

            return boardIdString;
        }

        private string SetComputerModel()
        {

            string systemProdName = string.Empty;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    systemProdName = key?.GetValue("SystemProductName") as string;

                }

            }
            catch (Exception ex)
            {
                systemProdName = "";
            }

            return systemProdName;
        }
        /// <summary>
        /// Built from the BIOS manufacturer and product name exactly as SetHostModel builds it,
        /// e.g. M1, P2; missing values leave empty parts around the comma.
        /// </summary>
        private string SetOSVersion()
        {
            string OSVersion = string.Empty;
            string manufacturer = string.Empty;
            string sysProductName = string.Empty;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    manufacturer = key?.GetValue("SystemManufacturer") as string;
                    sysProductName = key?.GetValue("SystemProductName") as string;
                }

                OSVersion = manufacturer + ", " + sysProductName;
            }
            catch (Exception ex)
            {
                OSVersion = "";
            }

            return OSVersion;
        }

        /// <summary>
        /// The SID string of the current account; it is sent as a header and passed to DecryptToken
        /// for user tokens.
        /// </summary>
        public string SetUserId()
        {
           return WindowsIdentity.GetCurrent().User.ToString();
        }

        private string SetVersionId()
        {
            return mzActivationId.CurrentActivationVersionId();

        }

        private string SetHostModel()
        {

            string hostModel = string.Empty;
            string manufacturer = string.Empty;
            string sysProductName = string.Empty;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    manufacturer = key?.GetValue("SystemManufacturer") as string;
                    sysProductName = key?.GetValue("SystemProductName") as string;
                }

                hostModel = manufacturer + ", " + sysProductName;
            }
            catch (Exception ex)
            {
                hostModel = "";
            }

            return hostModel;
        }

        private string SetBuildNumber()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString().Split('.')[3];
        }

        /// <summary>
        /// Takes the first interface, in enumeration order, whose physical address is non-empty, as
        /// unseparated hex digits. An interface with no address yields "", so the next one is
        /// tried; for example, "" then 0A1B2C3D4E5F gives 0A1B2C3D4E5F. If none is found, or an
        /// exception occurs, it returns an empty string.
        /// </summary>
        private string SetMacAddress()
        {
            string macAddress = string.Empty;

            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (macAddress == string.Empty)
                    {
                        macAddress = networkInterface.GetPhysicalAddress().ToString();
                    }

                }
            }

            catch (Exception ex)
            {


            }


            return macAddress;

        }
    }
}
