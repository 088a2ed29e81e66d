using System;

namespace Convert2IDML.Utilities
{
    public static class PlatformUtilities
    {
        /// <summary>
        /// The Windows release as support and licensing report it: "11" from build 22000 on, which
        /// still reports major version 10, otherwise the major version, such as "10".
        /// </summary>
        public static string GetWindowsVersionUsedForTalveviaSupport()
        {
            var version = Environment.OSVersion.Version;
            return version.Major == 10 && version.Build >= 22000 ? "11" : version.Major.ToString();
        }
    }
}
