/*
 * Reads a licence token file from a settings folder and reports whether it could be read, whether
 * its expiry has passed and whether it is hard-expired. The standard and enterprise checks run the
 * same steps. They take the first *.mztok file, read its bytes and decrypt them: the standard
 * check keys the decryption to the current Windows account's SID, the enterprise check uses the
 * key from SetEncryptionKey. Both then cut the JSON out of the clear text, starting at the token
 * object, and deserialize it. Each helper parses that JSON again on its own. Any exception along
 * the way sets tokenIsReadable to false and skips the remaining steps.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Convert2IDML.Melrenex
{
    // The token reading of MzValidation. It needs no WPF, so the MCP helper (003) compiles this
    // file too; the WPF part, which stores the id in the application properties, is
    // MzValidation.cs.
    public partial class MzValidation
    {
        /// <summary>
        /// The certificate id of the last token read that far. A later read that fails does not
        /// clear it, so it counts only while tokenIsReadable is true.
        /// </summary>
        public string LicenseId { get; private set; }

        /// <summary>
        /// MzValidation.cs stores the id under "licenseID" in the WPF application properties.
        /// Where that file is not compiled (the MCP helper) the call compiles away.
        /// </summary>
        partial void StoreLicenseId(string licenseId);

        /// <summary>
        /// Because decryption is keyed to the signed-in account's SID, the outcome for the same
        /// file depends on which Windows user runs it.
        /// </summary>
        public MzActivationResults IsFenleLioLicenseActive(string settingDirectoryPath)
        {
            MzActivationResults result = new MzActivationResults();
            var userId = SetUserId();
            string tokenData = "";

            
            MzCrypto mzCrypto = new MzCrypto("FenleLio SE V1.2.5");
            string activationFile = "";

            try
            {
                // Only the folder itself is searched, not subfolders; a missing folder makes
                // GetFiles throw, which ends in the catch below.
                string[] files = Directory.GetFiles(settingDirectoryPath, "*.mztok");

                if(files.Length == 0)
                {
                    result.tokenIsReadable = false;
                    return result;
                }

              
                // When several token files exist, which one comes first depends on the order
                // GetFiles returns, and that order is not guaranteed.
                activationFile = files[0];

                if(!File.Exists(activationFile))
                {
                    result.tokenIsReadable = false;
                    return result;
                }
                



                byte[] encryptedToken = ReadTokenFile(activationFile);
                string clearText = mzCrypto.DecryptToken(encryptedToken, userId);

                string activatedTokenData = GetTokenData(clearText);

                TokenClass tokenClassData = JsonSerializer.Deserialize<TokenClass>(activatedTokenData);
                GetExpirationDate(activatedTokenData);

                // A licence counts as unexpired only while its expiry is strictly later than local
                // now; an expiry equal to now already reads as expired.
                result.dateIsExpired = (isLicenseDateValid(activatedTokenData) == true)
                                        ? (false )
                                        : (true );
                // Convert.ToBoolean throws on a value it cannot convert, and that lands in the
                // catch as an unreadable token.
                result.isHardExpired = Convert.ToBoolean(tokenClassData.token.hardexpired);

                // Reached only after decryption, parsing and both expiry checks succeed, so the id
                // is stored only for a token read this far.
                LicenseId = SetLicenseId( activatedTokenData);
                StoreLicenseId(LicenseId);

            }
            catch (Exception ex)
            {
                // Any failure, whether bad JSON, a decryption error or a missing token object, is
                // reported the same way, with no detail kept.
                result.tokenIsReadable = false;
            }

            return result;
        }

        /// <summary>
        /// Same steps as the standard check, except that the key does not depend on the Windows
        /// account and a successful read also sets isEnterpriseLicense.
        /// </summary>
        public MzActivationResults IsFenleLioEnterpriseLicenseActive(string settingDirectoryPath)
        {
            MzActivationResults result = new MzActivationResults();
            byte[] key = SetEncryptionKey();
            MzCrypto mzCrypto = new MzCrypto("FenleLio SE V1.2.5");
            string activationFile = "";

            try
            {
                string[] files = Directory.GetFiles(settingDirectoryPath, "*.mztok");

                if (files.Length == 0)
                {
                    result.tokenIsReadable = false;
                    return result;
                }

                activationFile = files[0];

                if (!File.Exists(activationFile))
                {
                    result.tokenIsReadable = false;
                    return result;
                }

                byte[] encryptedToken = ReadTokenFile(activationFile);
                string clearText = mzCrypto.DecryptEnterpriseToken(encryptedToken, key);

                string activatedTokenData = GetTokenData(clearText);

                TokenClass tokenData = JsonSerializer.Deserialize<TokenClass>(activatedTokenData);
                GetExpirationDate(activatedTokenData);

                result.dateIsExpired = (isLicenseDateValid(activatedTokenData) == true)
                                        ? (false)
                                        : (true);
                result.isHardExpired = Convert.ToBoolean(tokenData.token.hardexpired);

                LicenseId = SetLicenseId(activatedTokenData);
                StoreLicenseId(LicenseId);
                // Set only at the end of a complete read, so a failed enterprise read leaves
                // isEnterpriseLicense at its default.
                result.isEnterpriseLicense = true;

            }
            catch (Exception ex)
            {
                result.tokenIsReadable = false;
            }

            return result;
        }


        /// <summary>
        /// Builds MzCrypto from the current activation version id and asks it for the key belonging
        /// to that same id.
        /// </summary>
        public byte[] SetEncryptionKey()
        {

            MzCrypto crypto = new MzCrypto(mzActivationId.CurrentActivationVersionId());
            return crypto.GetEncryptionKeyForApplicationVersionId(mzActivationId.CurrentActivationVersionId());
        }


        /// <summary>
        /// Reads token.certificateId from the JSON; when the token object is absent, the
        /// dereference throws and the caller's catch handles it.
        /// </summary>
        private string SetLicenseId(string tokenData)
        {
            string licenceId;
            var thelicenceDetails = JsonSerializer.Deserialize<TokenClass>(tokenData);
            licenceId = thelicenceDetails.token.certificateId.ToString();
            return licenceId;
        }

        private string GetTokenId( string activationData)
        {

            string tokenId = string.Empty;

            var activationClass = JsonSerializer.Deserialize<TokenClass>(activationData);

            tokenId = activationClass.token.id;
            return tokenId;
        }


        /// <summary>
        /// Returns the current account's security identifier in its string form.
        /// </summary>
        public string SetUserId()
        {
            return WindowsIdentity.GetCurrent().User.ToString();
        }

        /// <summary>
        /// Parses the expiry from the JSON again and compares it with local DateTime.Now.
        /// </summary>
        private bool isLicenseDateValid(string tokenDataClearText)
        {
            bool result;
          

            if (GetExpirationDate(tokenDataClearText) > DateTime.Now)
            {
                result = true;
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Finds the first occurrence of "token" and keeps everything from two characters before it
        /// to the end. For example, in clear text xx{"token":{...}} the word starts at index 4, so
        /// the cut starts at index 2 and yields {"token":{...}}.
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
                // Clear text with no token key raises this exception, and the calling check turns
                // it into an unreadable token.
                throw new Exception("Invalid mzToken Data in return");
            }

            return mznewtok;
        }

        /// <summary>
        /// Returns null when the file is absent. Otherwise it reads the file's full length in one
        /// call, with the length cast to int.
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

        private string GetDataFromActivation(string activationData)
        {
            string returnDate = string.Empty;
            mzToken activationClass = JsonSerializer.Deserialize<mzToken>(activationData);

            double timeSinceEpoch = activationClass.creation;
            double expirationSinceEpoch = activationClass.expiration;

            DateTime creationD = ConvertMacToWindowsDate(timeSinceEpoch);
            DateTime expDate = ConvertMacToWindowsDate(expirationSinceEpoch);

         

            return returnDate;
        }

        private DateTime  GetActivatedDate(string activationData)
        {

            string returnDate = string.Empty;
            var activationClass = JsonSerializer.Deserialize<mzToken>(activationData);

            double timeSinceEpoch = activationClass.creation;
          

           return  ConvertMacToWindowsDate(timeSinceEpoch);



            
        }
        /// <summary>
        /// Expiry comes from token.expiration, counted in seconds.
        /// </summary>
        private DateTime GetExpirationDate(string activationData)
        {

            string returnDate = string.Empty;

            var  tkClass = JsonSerializer.Deserialize<TokenClass>(activationData);

            double expirationSinceEpoch = tkClass.token.expiration;

            return  ConvertMacToWindowsDate(expirationSinceEpoch);
           

        }
        /// <summary>
        /// Adds the seconds to midnight at the Unix epoch base; for example, 86400 gives exactly
        /// one day later. The result has Unspecified kind, so the comparison with DateTime.Now
        /// treats it as local time.
        /// </summary>
        private DateTime ConvertMacToWindowsDate(double seconds)
        {
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return baseTime.AddSeconds(seconds);
        }
    }
}
