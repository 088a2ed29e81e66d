/*
 * Reads the license token stored for the current user, reports whether it is still active, and
 * writes downloaded token files. GetMzTokData and IsCurrentTokenOnDiskActive both go through
 * GetTokenClass. GetTokenClass finds the first *.mztok file, tries user-SID decryption, falls back
 * to the enterprise key, and strips the text before the token JSON. WriteFileToDisk saves into the
 * same folder that GetTokenClass scans. Any read failure surfaces as an empty string and then a
 * null token.
 */
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;

using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace Convert2IDML.Melrenex
{
    public class MzUtilities
    {
        xxCaldenixSE _applicationPreferences;
        MainWindow _mainWindow;
        IC2IdmlBase _c2IdmlApplication;
        public MzUtilities(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            // The settings object must be stored under this key before construction; its
            // DocumentDirectoryName names the token folder.
            _c2IdmlApplication = (C2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
            _applicationPreferences = _c2IdmlApplication.GetCurrentApplicationSettings();
        }

        /// <summary>
        /// Returns null when no token could be read; a non-empty string that is not valid JSON
        /// makes Deserialize throw to the caller.
        /// </summary>
        public TokenClass GetMzTokData()
        {

            TokenClass mzTokenData = null;
            string tokenData = GetTokenClass();
            if (tokenData != "")
            {
                mzTokenData = JsonSerializer.Deserialize<TokenClass>(tokenData);

            }
            return mzTokenData;
        }


        /// <summary>
        /// returns the datetime of the expiration date value.
        /// </summary>
        /// <param name="dateOfExpirationMacValue">
        ///expects a double that represents macs version of the number of seconds since the epoch and converts it to windows date time.
        /// </param>
        /// <returns>
        ///Returns a datetime value the converted value of the windows datetime.
        /// </returns>
        public DateTime GetExpirationDate(double dateOfExpirationMacValue)
        {
            return ConvertMacToWindowsDate(dateOfExpirationMacValue);
        }


        /// <summary>
        /// Converts a mac time value to a windows date time value
        /// </summary>
        /// <param name="seconds">The mac version of sending seconds of the epoch</param>
        /// <returns>Windows datetime variable</returns>
        private DateTime ConvertMacToWindowsDate(double seconds)
        {
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return baseTime.AddSeconds(seconds);
        }

        /// <summary>
        /// True only when a token was read, its expiration is later than DateTime.Now and
        /// hardexpired is false. For example, an expiration one day ahead with hardexpired true
        /// gives false. Any exception, such as a token without a token object, gives false.
        /// </summary>
        public bool IsCurrentTokenOnDiskActive()
        {

            bool result = false;


            try
            {
                TokenClass theToken = GetMzTokData();
                if(theToken == null)
                {
                    return false;
                }

                DateTime theExpiration = ConvertMacToWindowsDate(theToken.token.expiration);
                bool theHardExpire = Convert.ToBoolean(theToken.token.hardexpired);


                result = (theExpiration > DateTime.Now && theHardExpire == false)
                        ? (true)
                        : (false);

            }
            catch (Exception ex)
            {
                result = false;

            }

            return result;
        }

        /// <summary>
        /// Returns the extracted token text, or "" when the folder or file is missing or decryption
        /// and extraction fail.
        /// </summary>
        private string GetTokenClass()
        {
            string userCreatedDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow");
            string directoryToDeleteFolders = @"Talvevia\" + _c2IdmlApplication.DocumentDirectoryName();
            string fullPath = userCreatedDirectoryPath + @"\" + directoryToDeleteFolders + @"\";
            MzValidation _mzValidation = new MzValidation();
            var userId = SetUserId();

            string tokenData = "";


            MzCrypto mzCrypto = new MzCrypto("FenleLio SE V1.2.5");
            string activationFile = "";

            try
            {
                string[] files = Directory.GetFiles(fullPath, "*.mztok");

                if (files.Length == 0)
                {
                    return "";
                }


                activationFile = files[0];

                if (!File.Exists(activationFile))
                {
                    return "";
                }




                byte[] encryptedToken = ReadTokenFile(activationFile);
                string clearText = "";
                // A failed user-SID decryption is swallowed so that the enterprise key can be
                // tried next.
                try
                {
                    clearText = mzCrypto.DecryptToken(encryptedToken, userId);
                }
                catch { }

                // An empty or null clear text from the user path also triggers the enterprise
                // attempt.
                if (string.IsNullOrEmpty(clearText))
                {
                    clearText = mzCrypto.DecryptEnterpriseToken(encryptedToken, _mzValidation.SetEncryptionKey());
                }
                tokenData = GetTokenData(clearText);
            }
            catch (Exception ex)
            {

            }

            return tokenData;
        }



        /// <summary>
        /// Creates or overwrites &lt;licenseId&gt;.mztok in the token folder with the raw bytes and
        /// no length prefix, so ReadTokenFile gets them back unchanged. Returns false when the
        /// folder does not exist or the write fails, including for null data.
        /// </summary>
        public bool WriteFileToDisk(byte[] theData, string licenseId)
        {
            bool result = true;
            try
            {
                string userCreatedDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow");
                string directoryToDeleteFolders = @"Talvevia\" + _c2IdmlApplication.DocumentDirectoryName();

                using (var fstream = File.Open(userCreatedDirectoryPath + @"\" + directoryToDeleteFolders + @"\" + licenseId + ".mztok", FileMode.Create))
                {
                    using (BinaryWriter binWriter = new BinaryWriter(fstream, Encoding.UTF8, false))
                    {
                        binWriter.Write(theData);
                    }
                }

            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Keeps the text from two characters before the first "token"; no match throws, which
        /// GetTokenClass turns into "".
        /// </summary>
        private string GetTokenData(string fileData)
        {
            int tokenStart = fileData.IndexOf(@"token");
            string mznewtok = string.Empty;
            if(tokenStart != -1)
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
        /// The SID string of the current Windows account, used as the decryption input on the user
        /// path.
        /// </summary>
        public string SetUserId()
        {
            return WindowsIdentity.GetCurrent().User.ToString();
        }

    }

   
}
