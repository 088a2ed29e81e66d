/*
 * Finds installed desktop-publishing executables for a fixed list of file names. It queries the
 * App Paths and Uninstall registry keys, Adobe's own registry tree for InDesign, and AppX packages
 * through PowerShell for Affinity and Publisher. FindInstalled runs the lookups for each name and
 * gathers every hit in _results, then drops entries with blank paths and keeps the first entry per
 * path. Any Affinity or Publisher hit is folded into one entry named Affinity, placed ahead of all
 * other hits. Every lookup swallows its own exceptions, so a failing source adds nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Convert2IDML.Helpers
{
    public class CompatibleAppHelper
    {
        /// <summary>
        /// Collected app entries across registry and MSIX sources.
        /// </summary>
        private List<CompatibleAppInfo> _results = new List<CompatibleAppInfo>();
        /// <summary>
        /// Each name drives one pass of FindInstalled. The Adobe and MSIX lookups run only on the
        /// passes for InDesign.exe, Affinity.exe and Publisher.exe.
        /// </summary>
        private static readonly string[] TargetExeNames = new[] { "Publisher.exe", "InDesign.exe", "QuarkXPress 2018.exe", "QuarkXPress 2026.exe", "Affinity.exe" };
        public CompatibleAppHelper()
        { }
        /// <summary>
        /// _results is never cleared, so calling FindInstalled again on the same instance adds the
        /// same hits a second time; the grouping by path below collapses those repeats.
        /// </summary>
        public IEnumerable<CompatibleAppInfo> FindInstalled()
        {
            foreach (var targetExeName in TargetExeNames)
            {
                Serilog.Log.Information("Scanning for executable: {Exe}", targetExeName);

                // Sources are appended in this order for each name, and deduplication keeps the
                // first item per path. If App Paths and Uninstall both report
                // C:\Apps\InDesign.exe, the App Paths entry, named after the file's product name,
                // wins over the Uninstall entry's DisplayName.
                _results.AddRange(AppPathsLookup(targetExeName));
                _results.AddRange(UninstallRegistryLookup(targetExeName));

                // Adobe specific lookup for InDesign to be extra safe
                if (string.Equals(targetExeName, "InDesign.exe", StringComparison.OrdinalIgnoreCase))
                    _results.AddRange(AdobeRegistryLookup());

                // MSIX / Store apps - try to locate Affinity AppX packages
                if (string.Equals(targetExeName, "Affinity.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // The relative path is joined to each package's InstallLocation, so a package
                    // at D:\Pkg yields D:\Pkg\App\Affinity.exe when that file exists.
                    _results.AddRange(MsixLookup("Affinity", "App\\Affinity.exe"));
                }

                // MSIX / Store apps - try to locate Publisher AppX packages
                if (string.Equals(targetExeName, "Publisher.exe", StringComparison.OrdinalIgnoreCase))
                {
                    _results.AddRange(MsixLookup("Publisher", "App\\Publisher.exe"));
                }
            }

            // Deduplicate by ExecutablePath (preserve first seen VersionInfo)
            var grouped = _results
                .Where(r => !string.IsNullOrWhiteSpace(r.fullPath))
                .GroupBy(r => r.fullPath, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToArray();

            // The Affinity entry (at most one) comes first in the returned list. Both calls read
            // the same deduplicated array.
            List<CompatibleAppInfo> appCheckedList = ReconcileAffinityApps(grouped);
            List<CompatibleAppInfo> appList = AddNonAffinityApps(grouped);

            return appCheckedList.Concat(appList).ToList();
        }

        /// <summary>
        /// Keeps every entry whose path contains neither Affinity.exe nor Publisher.exe as a
        /// case-insensitive substring. It rebuilds each entry with an empty string for a null
        /// version and the file name without extension for a null display name.
        /// </summary>
        private List<CompatibleAppInfo> AddNonAffinityApps(IEnumerable<CompatibleAppInfo> appList)
        {
            return appList
                .Where(a => !string.IsNullOrEmpty(a.fullPath)).Where(a => a.fullPath.IndexOf("Affinity.exe", StringComparison.OrdinalIgnoreCase) < 0)
                .Where(a => a.fullPath.IndexOf("Publisher.exe", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(a => new CompatibleAppInfo(
                    a.fullPath,
                    a.version ?? string.Empty,
                    a.appDisplayName ?? Path.GetFileNameWithoutExtension(a.fullPath)))
                .ToList();
        }
        // In-memory only - No file changes necessary to create
        private List<CompatibleAppInfo> ReconcileAffinityApps(IEnumerable<CompatibleAppInfo> appList)
        {
            // CompatibleAppInfoList is only an intermediate holder here; its three properties are
            // mapped straight into CompatibleAppInfo below.
            List<CompatibleAppInfoList> entries = new List<CompatibleAppInfoList>();

            // Only the first matching entry of each kind is used, and further Affinity or
            // Publisher paths are dropped. Matching is a case-insensitive substring test on the
            // full path.
            var affinity = appList.FirstOrDefault(app => !string.IsNullOrEmpty(app.fullPath) && app.fullPath.IndexOf("Affinity.exe", StringComparison.OrdinalIgnoreCase) >= 0);
            var publisher = appList.FirstOrDefault(app => !string.IsNullOrEmpty(app.fullPath) && app.fullPath.IndexOf("Publisher.exe", StringComparison.OrdinalIgnoreCase) >= 0);

            if (affinity != null && publisher != null)
            {
                // Both installed - prefer Affinity but name it Affinity
                entries.Add(new CompatibleAppInfoList { FullPath = affinity.fullPath, Version = affinity.version, AppDisplayName = "Affinity" });
            }
            else if (affinity != null)
            {
                entries.Add(new CompatibleAppInfoList { FullPath = affinity.fullPath, Version = affinity.version, AppDisplayName = "Affinity" });
            }
            else if (publisher != null)
            {
                // With only Publisher.exe found, its path and version are still reported under the
                // display name Affinity, so the result holds zero or one entry and that entry is
                // named Affinity.
                entries.Add(new CompatibleAppInfoList { FullPath = publisher.fullPath, Version = publisher.version, AppDisplayName = "Affinity" });
            }

            List<CompatibleAppInfo> compatibleAppInfos = entries.Select(a => new CompatibleAppInfo(
                a.FullPath,
                a.Version,
                a.AppDisplayName)).ToList();

            return compatibleAppInfos;
        }
        /// <summary>
        /// Reads the default value of App Paths\&lt;exe&gt; in the 64-bit view, then the 32-bit
        /// view of HKLM. The registered path must exist on disk, and version and name come from the
        /// file's version resource. Both views may yield the same path, which FindInstalled
        /// deduplicates.
        /// </summary>
        private IEnumerable<CompatibleAppInfo> AppPathsLookup(string targetExeName)
        {
            var results = new List<CompatibleAppInfo>();
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };

            foreach (var view in views)
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var appPaths = baseKey.OpenSubKey(@"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths");
                    using var exeKey = appPaths?.OpenSubKey(targetExeName);
                    var exeFullPath = exeKey?.GetValue(string.Empty) as string;
                    if (!string.IsNullOrWhiteSpace(exeFullPath) && File.Exists(exeFullPath))
                    {
                        var (fileVersion, productName) = ReadFileVersionAndProduct(exeFullPath);
                        results.Add(new CompatibleAppInfo(exeFullPath, fileVersion ?? string.Empty, productName ?? Path.GetFileNameWithoutExtension(exeFullPath)));
                    }
                }
                catch
                {
                    // ignore and try next view
                }
            }

            return results;
        }
        /// <summary>
        /// Walks every subkey under both Uninstall roots in HKLM and HKCU, always through the
        /// 64-bit view, with the WOW6432Node root named explicitly. Registry DisplayVersion and
        /// DisplayName take precedence over the file's own version resource.
        /// </summary>
        private IEnumerable<CompatibleAppInfo> UninstallRegistryLookup(string targetExeName)
        {
            var results = new List<CompatibleAppInfo>();
            var uninstallPaths = new[] { @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", @"SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" };

            foreach (var path in uninstallPaths)
            {
                foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    // An exception after a hive is opened abandons the rest of that hive and root,
                    // but the remaining hive and root pairs are still scanned.
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                        using var uninstallRoot = baseKey.OpenSubKey(path);
                        if (uninstallRoot == null) continue;

                        foreach (var subName in uninstallRoot.GetSubKeyNames())
                        {
                            // An entry that cannot be opened is skipped; the rest of the hive is still scanned.
                            RegistryKey openedSub;
                            try { openedSub = uninstallRoot.OpenSubKey(subName); }
                            catch { continue; }
                            using var sub = openedSub;
                            var displayName = sub?.GetValue("DisplayName") as string;
                            var displayVersion = sub?.GetValue("DisplayVersion") as string;
                            var displayIcon = sub?.GetValue("DisplayIcon") as string;
                            var installLocation = sub?.GetValue("InstallLocation") as string;

                            // The InstallLocation guess is tried only when DisplayIcon yields
                            // nothing. If DisplayIcon points at a different executable, exePath is
                            // already set, and the file-name check below skips the entry.
                            var exePath = TryParseDisplayIcon(displayIcon);
                            if (string.IsNullOrWhiteSpace(exePath))
                            {
                                if (!string.IsNullOrWhiteSpace(installLocation))
                                {
                                    var guess = Path.Combine(installLocation, targetExeName);
                                    if (File.Exists(guess)) exePath = guess;
                                }
                            }

                            if (string.IsNullOrWhiteSpace(exePath)) continue;
                            if (!string.Equals(Path.GetFileName(exePath), targetExeName, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!File.Exists(exePath)) continue;

                            var (fileVersion, productName) = ReadFileVersionAndProduct(exePath);
                            results.Add(new CompatibleAppInfo(exePath, displayVersion ?? fileVersion ?? string.Empty, displayName ?? productName ?? Path.GetFileNameWithoutExtension(exePath)));
                        }
                    }
                    catch
                    {
                        // ignore and continue
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Looks under HKLM\SOFTWARE\Adobe in both views for keys whose name contains InDesign. In
        /// each version subkey it reads InstallPath, or InstallDir when InstallPath is absent, and
        /// expects InDesign.exe directly in that folder.
        /// </summary>
        private IEnumerable<CompatibleAppInfo> AdobeRegistryLookup()
        {
            var list = new List<CompatibleAppInfo>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var adobe = baseKey.OpenSubKey(@"SOFTWARE\\Adobe");
                    if (adobe == null) continue;

                    foreach (var vendor in adobe.GetSubKeyNames())
                    {
                        if (!vendor.Contains("InDesign", StringComparison.OrdinalIgnoreCase)) continue;
                        using var root = adobe.OpenSubKey(vendor);
                        foreach (var versionKey in root?.GetSubKeyNames() ?? Array.Empty<string>())
                        {
                            using var vkey = root.OpenSubKey(versionKey);
                            string? installDir = vkey?.GetValue("InstallPath") as string ?? vkey?.GetValue("InstallDir") as string;
                            if (string.IsNullOrWhiteSpace(installDir)) continue;

                            var exe = Path.Combine(installDir, "InDesign.exe");
                            if (!File.Exists(exe)) continue;
                            var (fileVersion, productName) = ReadFileVersionAndProduct(exe);
                            // Without a product name from the file, the name is built from the
                            // version key, so a key named 19.0 gives Adobe InDesign 19.0.
                            var name = !string.IsNullOrWhiteSpace(productName) ? productName : "Adobe InDesign " + versionKey;
                            list.Add(new CompatibleAppInfo(exe, fileVersion ?? string.Empty, name));
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return list;
        }
        /// <summary>
        /// Lists AppX packages whose Name is like *pattern* and turns each into a candidate by
        /// joining InstallLocation with relativeExe. The package Version is preferred over the file
        /// version.
        /// </summary>
        private IEnumerable<CompatibleAppInfo> MsixLookup(string namePattern, string relativeExe)
        {
            var results = new List<CompatibleAppInfo>();

            // Single quotes are doubled because the pattern sits inside a single-quoted PowerShell
            // string; O'X becomes O''X.
            var safePattern = namePattern?.Replace("'", "''");
            var ps = RunPs($"Get-AppxPackage | Where-Object {{ $_.Name -like '*{safePattern}*' }} | Select-Object Name,InstallLocation,Version | ConvertTo-Json -Compress");
            // No matching package, a PowerShell error or a start failure all give empty output,
            // which returns no results without parsing.
            if (string.IsNullOrWhiteSpace(ps)) return results;

            try
            {
                using var doc = JsonDocument.Parse(ps);
                var root = doc.RootElement;
                // ConvertTo-Json emits a bare object for one package and an array for several, so
                // a single object is wrapped to share the same loop.
                IEnumerable<JsonElement> items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray() : new[] { root };
                foreach (var el in items)
                {
                    var installLocation = el.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                    var version = el.TryGetProperty("Version", out var v) ? v.GetString() : null;

                    if (string.IsNullOrWhiteSpace(installLocation)) continue;
                    var candidate = Path.Combine(installLocation, relativeExe);
                    if (!File.Exists(candidate)) continue;
                    var (fileVersion, productName) = ReadFileVersionAndProduct(candidate);
                    results.Add(new CompatibleAppInfo(candidate, version ?? fileVersion ?? string.Empty, productName ?? Path.GetFileNameWithoutExtension(candidate)));
                }
            }
            catch
            {
                // ignore parse errors
            }

            return results;
        }
        /// <summary>
        /// Trims whitespace and leading or trailing quote characters, then returns the text before
        /// the first comma. A value without a comma is returned whole, and a blank value gives
        /// null.
        /// </summary>
        private string? TryParseDisplayIcon(string? displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return null;
            try
            {
                // Often includes index like: "c:\\path\\Affinity.exe,0"
                var cleaned = displayIcon.Trim().Trim('\"');
                var path = cleaned.Split(new[] { ',' }, 2)[0].Trim();
                return path;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Any exception while reading the version resource yields (null, null), and every caller
        /// then falls back to registry values or the file name.
        /// </summary>
        private (string? fileVersion, string? productName) ReadFileVersionAndProduct(string exePath)
        {
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(exePath);
                return (fvi.FileVersion, fvi.ProductName);
            }
            catch
            {
                return (null, null);
            }
        }
        /// <summary>
        /// Returns stdout, or an empty string if the process cannot start or throws. Stderr is
        /// drained and dropped.
        /// </summary>
        private static string RunPs(string cmd)
        {
            try
            {
                // The whole command text follows -Command in one argument string, and -NoProfile
                // keeps profile scripts out of the run.
                var psi = new ProcessStartInfo("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command {cmd}")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var p = Process.Start(psi);
                if (p == null) return string.Empty;
                // stderr is drained alongside, so a full error pipe cannot stall PowerShell.
                _ = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                // ReadToEnd returns only once PowerShell closes its output, so this wait only
                // bounds the final exit to ten seconds. The output is returned whether or not the
                // process has exited by then.
                p.WaitForExit(10000);
                return output;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
