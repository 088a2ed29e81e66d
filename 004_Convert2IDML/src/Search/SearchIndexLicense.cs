using System;
using System.IO;
using Microsoft.Win32;

namespace Convert2IDML.Search
{
    /// <summary>
    /// The activation gate at indexing time: reads this machine's license record
    /// through the 64-bit registry view.
    /// </summary>
    public static class SearchIndexLicense
    {
        /// <summary>
        /// True when the record is not in force — Indexing off messaging
        /// instead of an indexing attempt.
        /// </summary>
        public static bool ShowIndexingOff(long expirationUnixSeconds, string check, long utcNowUnixSeconds)
        {
            return !WindowsSearchRules.RecordIsInForce(expirationUnixSeconds, check, utcNowUnixSeconds);
        }

        /// <summary>
        /// Reads this machine's own record from the same subkey WindowsSearchLicenseStore
        /// writes, and applies the same verdict — an unreadable record is No.
        /// </summary>
        public static bool ShowIndexingOff(WindowsSearchProduct product)
        {
            // The current time is taken before the registry read and passed on as UTC Unix
            // seconds.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!TryRead(product, out long expiration, out string check))
            {
                // An unknown product, no profile name, no key or no expiration value all mean
                // indexing is shown as off.
                return true;
            }

            return ShowIndexingOff(expiration, check, now);
        }

        private static bool TryRead(WindowsSearchProduct product, out long expiration, out string check)
        {
            expiration = 0;
            check = "";
            if (product == WindowsSearchProduct.None)
            {
                return false;
            }

            // Trailing separators are trimmed first, because GetFileName returns an empty string
            // for a path that ends in a separator.
            string profile = Path.GetFileName(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(profile))
            {
                return false;
            }

            // The 64-bit view means the record is found in the same place whatever the bitness of
            // the process.
            using (RegistryKey hive = RegistryKey.OpenBaseKey(
                       RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hive.OpenSubKey(
                       WindowsSearchLicenseStore.RegistrySubKey(profile, product)))
            {
                if (key == null)
                {
                    return false;
                }

                object value = key.GetValue("expiration");
                if (value == null)
                {
                    return false;
                }

                // Convert.ToInt64 accepts both DWORD and QWORD registry values.
                expiration = Convert.ToInt64(value);
                // A missing or non-string check reads as empty, and the verdict is left to
                // RecordIsInForce.
                check = key.GetValue("check") as string ?? "";
                return true;
            }
        }
    }
}
