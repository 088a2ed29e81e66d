/*
 * Decrypts license tokens with AES, using an IV selected by the current activation version id from
 * the MzKeys table. DecryptToken derives its 16-byte key from the SHA-256 of a user identifier,
 * while DecryptEnterpriseToken takes a key from the caller, which
 * GetEncryptionKeyForApplicationVersionId can supply from the same table. Both read the whole
 * decrypted stream as text with the default Aes settings. A wrong key or IV therefore usually
 * surfaces as a CryptographicException from the padding check rather than as a null result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Convert2IDML.Melrenex
{
    public class MzCrypto
    {
        private string _applicationVersion;
        private byte[] iVector;
        private byte[] enterpricePrivateKey;

        public MzCrypto(string applicationVersion)
        {
            this._applicationVersion = applicationVersion;
        }
        /// <summary>
        /// Returns the digest as 64 uppercase hex characters, not as raw bytes.
        /// </summary>
        private static string ComputeSha256Hash(string rawData)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(rawData);
                return Convert.ToHexString(sha256Hash.ComputeHash(bytes));
            }
        }
        public string DecryptEnterpriseToken(byte[] cipherText, byte[] encryptionKey)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");

            byte[] key = encryptionKey;

            string plaintext = null;

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                // The IV depends on the current activation version id, not on the version passed
                // to the constructor.
                aesAlg.IV = GetInterceptVectorForApplicationVersionId(mzActivationId.CurrentActivationVersionId());
                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(cipherText))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }
        public string DecryptToken(byte[] cipherText, string userId)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");

            // The key is built from the UTF-8 bytes of the hex text, not from the raw digest; a
            // hash beginning 3A7F gives key bytes 0x33, 0x41, 0x37, 0x46.
            byte[] hashedUserId = System.Text.Encoding.UTF8.GetBytes(ComputeSha256Hash(userId));

            // Only the first 16 hex characters are used, which fills the 128-bit AES key.
            byte[] newKey = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                newKey[i] = hashedUserId[i];
            }

            string plaintext = null;

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = newKey;
                // If no table entry matches, the IV is an empty array, and the Aes IV setter
                // throws on the wrong size.
                aesAlg.IV = GetInterceptVectorForApplicationVersionId(mzActivationId.CurrentActivationVersionId());
                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(cipherText))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }
        /// <summary>
        /// Scans every table entry, so if several keys match, the last one wins; an empty array is
        /// returned when none match.
        /// </summary>
        public byte[] GetEncryptionKeyForApplicationVersionId(string versionId)
        {
            byte[] key = new byte[] { };
            MzKeys keys = new MzKeys();
            foreach (var entry in keys._fenleLioApplicationKeys)
            {
                if (entry.Key == versionId)
                    key = entry.Value.PrivateKey;
            }
            return key;
        }
        /// <summary>
        /// Same lookup as the key method, but it returns the entry's IV, or an empty array when no
        /// version matches.
        /// </summary>
        private byte[] GetInterceptVectorForApplicationVersionId(string versionId)
        {
            byte[] iVector = new byte[] { };
            MzKeys keys = new MzKeys();
            foreach (var entry in keys._fenleLioApplicationKeys)
            {
                if (entry.Key == versionId)
                    iVector = entry.Value.IvKey;
            }
            return iVector;
        }
    }
}
