/*
 * Holds an application's path, version and display name, as an immutable positional record and as
 * a settable class.
 */
using System;

namespace Convert2IDML.Helpers
{
    public record CompatibleAppInfo(string fullPath, string version, string appDisplayName) ;   

    public class CompatibleAppInfoList
    {
        public string FullPath { get; set; }
        public string Version { get; set; }
        public string AppDisplayName { get; set; }
    }
}
