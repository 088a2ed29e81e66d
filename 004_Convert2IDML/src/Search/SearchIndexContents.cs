/*
 * Works out whether Windows Search limits how the contents of a set of file extensions are
 * indexed, using machine-wide registry settings read through the 64-bit view. Read builds one
 * probe per extension from that extension's PersistentHandler default value and the indexer's
 * ExtensionList key, then hands the list to Decide, which folds the probes into a single state.
 * Decide can also be called directly with prepared probes. A null list, and any exception while
 * reading the registry, give Unreadable rather than a partial answer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Convert2IDML.Search
{
    /// <summary>One extension's outcome from the indexer's registry settings.</summary>
    public readonly struct SearchIndexExtensionProbe
    {
        /// <summary>
        /// Plain value holder; the three flags are independent, so one probe can be both
        /// PropertiesOnly and Excluded.
        /// </summary>
        public SearchIndexExtensionProbe(bool readFailed, bool propertiesOnly, bool excluded)
        {
            ReadFailed = readFailed;
            PropertiesOnly = propertiesOnly;
            Excluded = excluded;
        }

        /// <summary>The key exists but couldn’t be read.</summary>
        public bool ReadFailed { get; }

        /// <summary>Handled only by the properties-only persistent handler.</summary>
        public bool PropertiesOnly { get; }

        /// <summary>Sits in the ExtensionList key.</summary>
        public bool Excluded { get; }
    }

    /// <summary>
    /// Decides from the indexer's registry settings how the given extensions' contents are indexed.
    /// </summary>
    public static class SearchIndexContents
    {
        public const string PropertiesOnlyHandler = "{098F2470-BAE0-11CD-B579-08002B30BFEB}";

        /// <summary>
        /// Opened relative to HKLM in the 64-bit view; each value name under this key is treated as
        /// one listed extension.
        /// </summary>
        private const string ExtensionListKeyPath =
            @"SOFTWARE\Microsoft\Windows Search\Gather\Windows\SystemIndex\Extensions\ExtensionList";

        public static SearchIndexContentsState Decide(IReadOnlyList<SearchIndexExtensionProbe> probes)
        {
            if (probes == null)
            {
                return SearchIndexContentsState.Unreadable;
            }

            // Set by the first limited probe, but the loop keeps going, because a later ReadFailed
            // probe must still win and turn the result into Unreadable.
            bool anyLimited = false;
            for (int i = 0; i < probes.Count; i++)
            {
                SearchIndexExtensionProbe probe = probes[i];
                if (probe.ReadFailed)
                {
                    return SearchIndexContentsState.Unreadable;
                }

                if (probe.PropertiesOnly || probe.Excluded)
                {
                    anyLimited = true;
                }
            }

            // An empty list never sets anyLimited, so it gives Hidden. Example: probes
            // (false,false,false) and (false,true,false) give Shown; adding (true,false,false)
            // anywhere in the list gives Unreadable.
            return anyLimited ? SearchIndexContentsState.Shown : SearchIndexContentsState.Hidden;
        }

        public static SearchIndexContentsState Read(IReadOnlyList<string> extensions)
        {
            if (extensions == null)
            {
                return SearchIndexContentsState.Unreadable;
            }

            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(
                           RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey extensionList = hive.OpenSubKey(ExtensionListKeyPath, false))
                {
                    var probes = new List<SearchIndexExtensionProbe>();
                    for (int i = 0; i < extensions.Count; i++)
                    {
                        string extension = WindowsSearchRules.NormalizeExtension(extensions[i]);
                        bool propertiesOnly = false;
                        // A missing PersistentHandler key leaves propertiesOnly false; a missing
                        // or non-string default value becomes an empty string, which never equals
                        // the handler constant.
                        using (RegistryKey handler = hive.OpenSubKey(
                                   @"SOFTWARE\Classes\." + extension + @"\PersistentHandler", false))
                        {
                            if (handler != null)
                            {
                                propertiesOnly = string.Equals(
                                    handler.GetValue(null) as string ?? "",
                                    PropertiesOnlyHandler,
                                    StringComparison.OrdinalIgnoreCase);
                            }

                            // Without an ExtensionList key, no extension counts as excluded.
                            bool excluded = extensionList != null && ExtensionListed(extensionList, extension);
                            probes.Add(new SearchIndexExtensionProbe(false, propertiesOnly, excluded));
                        }
                    }

                    return Decide(probes);
                }
            }
            catch
            {
                return SearchIndexContentsState.Unreadable;
            }
        }

        private static bool ExtensionListed(RegistryKey exclude, string extension)
        {
            // Each value name goes through WindowsSearchRules.NormalizeExtension, as the looked-up
            // extension did, before the case-insensitive compare.
            foreach (string name in exclude.GetValueNames())
            {
                if (string.Equals(WindowsSearchRules.NormalizeExtension(name), extension,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
