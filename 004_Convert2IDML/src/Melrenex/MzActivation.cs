/*
 * Gathers machine and user details into an activation record, sends them as HTTP request headers
 * to a licensing endpoint, and checks and saves the encrypted license that comes back. The
 * constructor fills the record and builds the header dictionary once. SubmitActivation then
 * creates a fresh HttpClient, copies the headers onto it and sends a body-less POST. It decrypts
 * the reply with a key derived from the current Windows user's SID and writes it to disk through
 * MzUtilities. Each failure stage maps to its own ActivationAttemptResult value, and several
 * hardware lookups return an empty string when their registry read throws.
 */
using Convert2IDML.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;


namespace Convert2IDML.Melrenex
{
    public class MzActivation
    {
        /// <summary>
        /// Activation record filled once by the constructor; its userIdentifier is reused later as
        /// the decryption input for the server's reply in TryReadLicense.
        /// </summary>
        private mzActivateData _activationToken;
        /// <summary>
        /// Header name to value pairs built once by PrepHeaders and copied onto each new HttpClient
        /// by AddHeaderVars.
        /// </summary>
        private Dictionary<string, string> headerData;
        /// <summary>
        /// Replaced by a new instance at the start of every SubmitActivation call, so AddHeaderVars
        /// always starts from an empty DefaultRequestHeaders collection.
        /// </summary>
        private HttpClient _httpClient;
        private const string melreNexURL = "https://licensing.example/license/activation";
        private MainWindow _mainWindow;

        /// <summary>
        /// Any exception while filling the record or building the headers, including one from a
        /// null newActivationData, is rethrown as one generic Exception without the original
        /// attached.
        /// </summary>
        public MzActivation(ActivationData newActivationData, MainWindow mainWindow)
        {
            try
            {
                _mainWindow = mainWindow;
                _activationToken = new mzActivateData();
                _activationToken.macAddress = SetMacAddress();
                _activationToken.platform = "WIN";
                // SetBuildNumber can throw if the entry assembly's version string has fewer than
                // four parts; the catch below turns that into the generic construction error.
                _activationToken.mcBuildNumber = SetBuildNumber();
                _activationToken.versionId = SetVersionId();
                _activationToken.hostOs = PlatformUtilities.GetWindowsVersionUsedForTalveviaSupport();
                _activationToken.hostName = Environment.MachineName;
                _activationToken.hostModel = SetHostModel();
                _activationToken.userIdentifier = SetUserId();
                _activationToken.systemIdentifier = SetSystemIdentifier();
                _activationToken.userEmail = newActivationData.EmailAddress;
                _activationToken.certificateId = newActivationData.LicenseId;
                // PrepHeaders signals trouble by returning false rather than throwing; raising
                // here routes that case into the same catch as every other construction failure.
                if (!PrepHeaders())
                    throw new Exception("Unknown error preparing/adding Melrenex header data to _httpClient request var.");
            }
            catch (Exception)
            {
                throw new Exception("Unknown error creating Melrenex activation header data for http post.");
            }
        }

        /// <summary>
        /// Submits the activation and reports the outcome, so the caller can show
        /// the user an actionable message for each kind of failure.
        /// </summary>
        public ActivationAttemptResult SubmitActivation()
        {
            // Each attempt gets its own client, so headers from an earlier attempt are never
            // carried over.
            _httpClient = new HttpClient();
            MzUtilities mzUtils = new MzUtilities(_mainWindow);
            try
            {
                // All activation data travels in these headers, because the request built in
                // SubmitPost has no body.
                AddHeaderVars();

                byte[] mzControlResponseData;
                // Only exceptions that IsServerUnreachable classifies as connectivity problems are
                // caught here; anything else propagates to the outer catch and becomes Failed.
                try
                {
                    mzControlResponseData = SubmitPost();
                }
                catch (Exception ex) when (IsServerUnreachable(ex))
                {
                    Trace.TraceError($"Activation could not reach the licensing server: {ex}");
                    return ActivationAttemptResult.ServerUnreachable;
                }

                // SubmitPost returns null for any non-success status, for example a 403 reply, and
                // TryReadLicense rejects null, so a refusal by the server ends as NotAccepted.
                if (!TryReadLicense(mzControlResponseData))
                    return ActivationAttemptResult.NotAccepted;

                // The license file is written under the certificate id the user entered.
                if (!mzUtils.WriteFileToDisk(mzControlResponseData, _activationToken.certificateId))
                    return ActivationAttemptResult.SaveFailed;

                // The saved license must be loadable, or the app would refuse to start.
                if (mzUtils.GetMzTokData()?.token == null)
                {
                    Trace.TraceError("Activation saved a license the application could not load.");
                    return ActivationAttemptResult.Failed;
                }

                return ActivationAttemptResult.Success;
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, such as a header value that
                // DefaultRequestHeaders.Add rejects or a failure while saving or reloading.
                Trace.TraceError($"Activation failed: {ex}");
                return ActivationAttemptResult.Failed;
            }
        }

        /// <summary>
        /// Confirms the response actually carries a license before it is written
        /// to disk.
        /// </summary>
        private bool TryReadLicense(byte[] mzControlData)
        {
            try
            {
                // Null comes from a non-success reply in SubmitPost; an empty body is treated the
                // same way.
                if (mzControlData == null || mzControlData.Length == 0)
                    return false;

                // The key is derived from the user SID and the IV from the current activation
                // version id, so the reply only decrypts for the same Windows user and version.
                MzCrypto decoder = new MzCrypto(mzActivationId.CurrentActivationVersionId());
                string mzFileAsString = decoder.DecryptToken(mzControlData, _activationToken.userIdentifier);
                if (string.IsNullOrEmpty(mzFileAsString))
                    return false;

                // Finds the first "token" and backs up two characters to reach the opening brace
                // and quote, discarding anything before them; in xx{"token":...} the index is 4,
                // so parsing starts at position 2, the brace.
                int index = mzFileAsString.IndexOf("token");
                // A result below 2 covers both a missing "token" (-1) and a match too close to the
                // start to have a brace and a quote before it.
                if (index < 2)
                    return false;

                TokenClass tokenData = JsonSerializer.Deserialize<TokenClass>(
                    mzFileAsString.Substring(index - 2, mzFileAsString.Length - (index - 2)));
                // Only a JSON object with a non-null token counts as a license; malformed JSON
                // throws and is caught below.
                return tokenData?.token != null;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Activation response was not a readable license: {ex}");
                return false;
            }
        }

        /// <summary>
        /// True when the request never made it to the licensing server, as
        /// opposed to the server answering and refusing the activation.
        /// </summary>
        private static bool IsServerUnreachable(Exception ex)
        {
            // Walks the inner-exception chain so that socket or TLS errors wrapped by HttpClient
            // are still recognised.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException, so that is
                // counted as unreachable too.
                if (current is TimeoutException || current is TaskCanceledException)
                    return true;

                if (current is AuthenticationException || current is System.Net.Sockets.SocketException)
                    return true;

                // Only transport-level statuses return true; others, such as ProtocolError, fall
                // through because the server did answer.
                if (current is WebException webException)
                {
                    switch (webException.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.PipelineFailure:
                        case WebExceptionStatus.RequestCanceled:
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                        case WebExceptionStatus.KeepAliveFailure:
                        case WebExceptionStatus.Timeout:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return true;
                    }
                }

                // An HttpRequestException without a StatusCode means no HTTP response arrived;
                // with one, the server answered, and the method returns false at once without
                // inspecting deeper exceptions.
                if (current is HttpRequestException httpException)
                    return httpException.StatusCode == null;
            }

            // Reached only when no exception in the chain matched any of the cases above.
            return false;
        }

        /// <summary>
        /// Dictionary.Add throws only on a null or duplicate key, and the keys here are fixed and
        /// distinct; values may be null or empty when a hardware lookup failed.
        /// </summary>
        private bool PrepHeaders()
        {
            bool results = true;
            try
            {
                headerData = new Dictionary<string, string>();
                headerData.Add("mzSystemIdentifier", _activationToken.systemIdentifier);
                headerData.Add("mzHostOS", _activationToken.hostOs);
                headerData.Add("userEmail", _activationToken.userEmail);
                headerData.Add("mzUserIdentifier", _activationToken.userIdentifier);
                headerData.Add("mzMCBuildNum", _activationToken.mcBuildNumber);
                headerData.Add("mzHostName", _activationToken.hostName);
                headerData.Add("mzVersionId", _activationToken.versionId);
                headerData.Add("mzMACAddress", _activationToken.macAddress);
                headerData.Add("mzHostModel", _activationToken.hostModel);
                headerData.Add("mzCertificateID", _activationToken.certificateId);
                headerData.Add("mzPlatform", _activationToken.platform);
            }
            catch (Exception)
            {
                results = false;
            }
            return results;
        }
        /// <summary>
        /// Needs headerData from the constructor and _httpClient from SubmitActivation; if Add
        /// rejects a name or value it throws, and SubmitActivation reports Failed.
        /// </summary>
        private void AddHeaderVars()
        {
            foreach (KeyValuePair<string, string> entry in headerData)
            {
                _httpClient.DefaultRequestHeaders.Add(entry.Key, entry.Value);
            }
        }
        /// <summary>
        /// Sends the request synchronously and returns null for a non-success status; otherwise it
        /// captures any registration key header and returns the response body as bytes.
        /// </summary>
        private byte[] SubmitPost()
        {
            byte[]? result = null;
            using (var request = new HttpRequestMessage(HttpMethod.Post, melreNexURL))
            {
                var httpResult = _httpClient.Send(request);
                if (!httpResult.IsSuccessStatusCode)
                    return null;
                else
                {
                    foreach (var header in httpResult.Headers)
                    {
                        // Logs each response header's first value to the console, printing ***
                        // instead of the registration key.
                        Console.WriteLine(header.Key + "=" + (header.Key == "mzRegistrationKey" ? "***" : header.Value.First()));
                        if (header.Key == "mzRegistrationKey")
                        {
                            // Stores the registration key and an initial-activation flag in
                            // application-wide properties, where other parts of the app can read
                            // them after activation.
                            Application.Current.Properties["registrationKey"] = header.Value.First();
                            Application.Current.Properties["initialActivation"] = true;
                        }
                    }
                    Stream resultStream = httpResult.Content.ReadAsStream();
                    result = StreamToByteArray(resultStream);
                }
            }
            return result;
        }
        /// <summary>
        /// Requires a seekable stream, since it resets Position and sizes the buffer from Length;
        /// Read is repeated because a single call may return fewer bytes than requested.
        /// </summary>
        private byte[] StreamToByteArray(Stream stream)
        {
            /* Set the position to 0 */
            stream.Position = 0;
            /* Declare a byte array with size equalling the 
              length of the stream */
            byte[] output = new byte[stream.Length];
            int totalBytes = 0;
            /* While the total number of bytes read from the
              stream does not equal the length of the 
              stream, read more data and store it into the
              byte array */
            while (totalBytes < stream.Length)
                totalBytes += stream.Read(output, totalBytes,
                    Convert.ToInt32(stream.Length) - totalBytes);
            return output;
        }
        /// <summary>
        /// Joins the parts with dots except for a comma after the model; with OS "10", model "M",
        /// board "B.1", serial "S" and id "P" the result is win.10.M,B.1.S.P.
        /// </summary>
        private string SetSystemIdentifier()
        {
            string osVersion = PlatformUtilities.GetWindowsVersionUsedForTalveviaSupport();
            string computerModel = SetComputerModel();
            string boardId = SetBoardId();
            string systemSerialNumber = SetSerialNumber();
            string computerSystemId = SetSystemId();

            return $"win.{osVersion}.{computerModel},{boardId}.{systemSerialNumber}.{computerSystemId}";
        }
        /// <summary>
        /// A missing key or value yields null through the as-cast; only an exception yields an
        /// empty string.
        /// </summary>
        private string SetSystemId()
        {
            string result = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    result = key?.GetValue("ProductId") as string;
                }
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }
        private string SetSerialNumber()
        {
            string result = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    result = key?.GetValue("SystemSKU") as string;
                }
                RegistryKey localMachineX64View = null;
                // Opens the registry view matching the OS bitness, so a 32-bit process on 64-bit
                // Windows reads the 64-bit view rather than the redirected one.
                if (Environment.Is64BitOperatingSystem)
                    localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                else
                    localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // A missing key or value throws a NullReferenceException here, which the catch
                // turns into an empty string.
                result = localMachineX64View.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion").GetValue("ProductId").ToString();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }
        private string SetBoardId()
        {
            string baseBoardManufacturer = string.Empty;
            string result = string.Empty;
            string baseBoardVersion = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    baseBoardManufacturer = key?.GetValue("BaseBoardManufacturer") as string;
                    baseBoardVersion = key?.GetValue("BaseBoardVersion") as string;
                    // Null values concatenate as empty, so when both are missing the result is a
                    // single dot.
                    result = baseBoardManufacturer + "." + baseBoardVersion;
                }
            }
            catch (Exception)
            {
                result = "";
            }
            return result;
        }
        private string SetComputerModel()
        {
            string result = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    // Reads the same SystemProductName value that SetHostModel also uses.
                    result = key?.GetValue("SystemProductName") as string;
                }
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }
        /// <summary>
        /// Returns the current Windows user's SID string, which later also feeds the key in
        /// MzCrypto.DecryptToken.
        /// </summary>
        public string SetUserId()
        {
            var windowsIdentity = WindowsIdentity.GetCurrent();
            return windowsIdentity.User.ToString();
        }
        private string SetVersionId()
        {
            return mzActivationId.CurrentActivationVersionId();
        }
        private string SetHostModel()
        {
            string result = string.Empty;
            string manufacturer = string.Empty;
            string product = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    manufacturer = key?.GetValue("SystemManufacturer") as string;
                    product = key?.GetValue("SystemProductName") as string;
                }
                // With both values missing, the result is ", ".
                result = manufacturer + ", " + product;
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }
        private string SetBuildNumber()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString().Split(".")[3];
        }
        private string SetMacAddress()
        {
            string result = string.Empty;
            // Loop through all Network Interfaces for this PC
            try
            {
                // Keeps the first non-empty physical address in enumeration order, as hex digits
                // with no separators; an interface with no address leaves result empty, so the
                // next one is tried.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Grab the first MAC address on the list and return it
                    if (result == string.Empty)
                        result = nic.GetPhysicalAddress().ToString();
                }
            }
            catch (Exception ex)
            {
            }
            // Empty when there are no interfaces or the enumeration threw.
            return result;
        }
    }
}
