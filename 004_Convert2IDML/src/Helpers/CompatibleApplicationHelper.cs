/*
 * Detects desktop-publishing applications by scanning HKLM Uninstall entries and AppX packages,
 * and opens documents in an AppX Affinity install or with the shell's default application.
 * GetAppList is the detection entry point: it queries AppX packages and shows an information box
 * when an uninstall entry points to an existing Affinity.exe. It then runs three name scans that
 * append matching DisplayNames to _compatibleAppsInstalled. AppX queries go through RunPs, which
 * starts PowerShell and parses its JSON output. RunPs and the registry scans catch no exceptions,
 * so failures there reach the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Convert2IDML.Utilities;
using Microsoft.Win32;


namespace Convert2IDML.Helpers
{
    public class CompatibleApplicationHelper 
    {
        /// <summary>
        /// Only appended to, by the three name scans, and never cleared; each call to GetAppList
        /// adds its matches again.
        /// </summary>
        private List<string> _compatibleAppsInstalled = new List<string>();
        public CompatibleApplicationHelper()
        { }
        public void GetAppList()
        {
            // The returned list is not kept. The call still waits for a PowerShell process that
            // has no timeout.
            FindAllAffinity();
            if (IsAffinityInstalledAndExeMatch())
            {
                System.Windows.MessageBox.Show("Affinity installation with compatible executable found. Please use Affinity version of this application to open Affinity documents.",
                    "Affinity Detected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            // The three boolean results are ignored here; only their additions to
            // _compatibleAppsInstalled remain.
            IsAffinityInstalled();
            IsInDesignInstalled();
            IsQuarkInstalled();
        }
        /// <summary>
        /// Returns true at the first Affinity entry whose DisplayIcon names an existing file called
        /// Affinity.exe, or whose InstallLocation holds Affinity.exe. Both Uninstall roots are read
        /// from HKLM in the 64-bit view only.
        /// </summary>
        private bool IsAffinityInstalledAndExeMatch()
        {
            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallPaths)
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var uninstallKey = baseKey.OpenSubKey(path);
                if (uninstallKey == null) continue;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    var name = subKey?.GetValue("DisplayName") as string;
                    if (!string.IsNullOrWhiteSpace(name) && name.Contains("Affinity", StringComparison.OrdinalIgnoreCase))
                    {
                        var displayIcon = subKey?.GetValue("DisplayIcon") as string;
                        // Check DisplayIcon first
                        if (!string.IsNullOrWhiteSpace(displayIcon))
                        {
                            // Splitting before trimming handles a quoted icon with an index:
                            // "C:\A\Affinity.exe",0 gives "C:\A\Affinity.exe" and then
                            // C:\A\Affinity.exe.
                            var parts = displayIcon.Split(new[] { ',' }, 2);
                            var exePath = parts[0].Trim().Trim('"');
                            if (File.Exists(exePath) && string.Equals(Path.GetFileName(exePath), "Affinity.exe", StringComparison.OrdinalIgnoreCase))
                                return true;
                        }

                        // Fallback: InstallLocation + expected exe
                        var installLocation = subKey?.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrWhiteSpace(installLocation))
                        {
                            var candidate = Path.Combine(installLocation, "Affinity.exe");
                            if (File.Exists(candidate)) return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// A subkey counts when its DisplayName, or its string value named Affinity, contains
        /// Affinity ignoring case. Every match is added, so several Affinity entries add several
        /// names.
        /// </summary>
        private bool IsAffinityInstalled()
        {
            bool isInstalled = false;

            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallPaths)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                {
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            var displayName = subKey?.GetValue("DisplayName") as string;
                            var publisher = subKey?.GetValue("Affinity") as string;

                            if (displayName?.Contains("Affinity", StringComparison.OrdinalIgnoreCase) == true ||
                                publisher?.Contains("Affinity", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                isInstalled = true;
                                _compatibleAppsInstalled.Add(displayName);
                            }
                        }
                    }
                }
            }

            return isInstalled;
        }
        /// <summary>
        /// Same scan as IsAffinityInstalled, with InDesign as both the second value name and the
        /// search text.
        /// </summary>
        private bool IsInDesignInstalled()
        {
            bool isInstalled = false;

            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallPaths)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                {
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            var displayName = subKey?.GetValue("DisplayName") as string;
                            var publisher = subKey?.GetValue("InDesign") as string;

                            if (displayName?.Contains("InDesign", StringComparison.OrdinalIgnoreCase) == true ||
                                publisher?.Contains("InDesign", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                isInstalled = true;
                                _compatibleAppsInstalled.Add(displayName);
                            }
                        }
                    }
                }
            }
            return isInstalled;
        }
        /// <summary>
        /// Same scan as IsAffinityInstalled, with QuarkXPress as both the second value name and the
        /// search text.
        /// </summary>
        private bool IsQuarkInstalled()
        {
            bool isInstalled = false;

            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallPaths)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                {
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            var displayName = subKey?.GetValue("DisplayName") as string;
                            var publisher = subKey?.GetValue("QuarkXPress") as string;

                            if (displayName?.Contains("QuarkXPress", StringComparison.OrdinalIgnoreCase) == true ||
                                publisher?.Contains("QuarkXPress", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                isInstalled = true;
                                _compatibleAppsInstalled.Add(displayName);
                            }
                        }
                    }
                }
            }

            return isInstalled;
        }
        /// <summary>
        /// UseShellExecute lets Windows open the file with its associated application. The result
        /// is true whenever Process.Start returns; a start failure surfaces as an exception, not as
        /// false.
        /// </summary>
        public static bool LaunchDocumentWithDefaultApp(string documentPath)
        {
            var psi = new ProcessStartInfo(documentPath)
            {
                UseShellExecute = true
            };
            Process.Start(psi);
            return true;
        }
        
        // PowerShell helper to run a command and return its stdout
        private static string RunPs(string cmd)
        {
            // Unlike RunPs in CompatibleAppHelper, start failures are not caught and WaitForExit
            // has no timeout, so a PowerShell process that never exits blocks the caller.
            var psi = new ProcessStartInfo("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command {cmd}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var p = Process.Start(psi);
            // stderr is drained alongside, so a full error pipe cannot stall PowerShell.
            _ = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        // Find Affinity AppX package and resolve InstallLocation + version
        public static bool TryGetAffinity(out string exePath, out string version)
        {
            // Both outputs are empty strings unless a package's executable is confirmed. The query
            // keeps only the first package matching *Affinity*, and the RunPs call sits outside
            // the try, so its exceptions escape.
            exePath = "";
            version = "";
            string ps = RunPs("Get-AppxPackage *Affinity* | Select-Object -First 1 InstallLocation, Version | ConvertTo-Json -Compress");
            if (string.IsNullOrWhiteSpace(ps)) return false;
            try
            {
                using var doc = JsonDocument.Parse(ps);
                var root = doc.RootElement;
                // An array is reduced to its first element. An empty array stays an array, so
                // TryGetProperty throws and the catch returns false.
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                    root = root[0];

                string? installLocation = root.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                string? ver = root.TryGetProperty("Version", out var v) ? v.GetString() : null;

                if (string.IsNullOrWhiteSpace(installLocation))
                    return false;

                // The executable is expected in the package's App subfolder, for example
                // D:\Pkg\App\Affinity.exe for InstallLocation D:\Pkg.
                string candidate = Path.Combine(installLocation, "App", "Affinity.exe");
                if (!File.Exists(candidate))
                    return false;

                exePath = candidate;
                version = ver ?? "";
                return true;
            }
            catch { return false; }
        }
        // Returns best guess path or null
        private string FindAffinityExe()
        {
            // Matches entries with Affinity in DisplayName or Serif in the Publisher value. Unlike
            // IsAffinityInstalledAndExeMatch, any existing DisplayIcon file is returned whatever
            // its name, with InstallLocation\Affinity.exe as the fallback. The first hit in
            // registry order wins, and no hit gives null.
            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallPaths)
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var uninstallKey = baseKey.OpenSubKey(path);
                if (uninstallKey == null) continue;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    var displayName = subKey?.GetValue("DisplayName") as string;
                    var publisher = subKey?.GetValue("Publisher") as string;

                    if ((displayName?.Contains("Affinity", StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (publisher?.Contains("Serif", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        var installLocation = subKey?.GetValue("InstallLocation") as string;
                        var displayIcon = subKey?.GetValue("DisplayIcon") as string;

                        if (!string.IsNullOrWhiteSpace(displayIcon))
                        {
                            var parts = displayIcon.Split(new[] { ',' }, 2);
                            var candidate = parts[0].Trim().Trim('\"');
                            if (File.Exists(candidate)) return candidate;
                        }

                        if (!string.IsNullOrWhiteSpace(installLocation))
                        {
                            var candidates = new[] { Path.Combine(installLocation, "Affinity.exe") };
                            var found = candidates.FirstOrDefault(File.Exists);
                            if (found != null) return found;
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Unlike TryGetAffinity, the package name is passed without wildcards and every returned
        /// package is kept. Each package yields InstallLocation\App\Affinity.exe when that file
        /// exists, paired with its Version or an empty string.
        /// </summary>
        public static List<(string Exe, string Version)> FindAllAffinity()
        {
            var list = new List<(string,string)>();
            string ps = RunPs("Get-AppxPackage Affinity | Select-Object InstallLocation, Version | ConvertTo-Json");
            if (string.IsNullOrWhiteSpace(ps))
                return list;

            try
            {
                using var doc = JsonDocument.Parse(ps);
                var root = doc.RootElement;

                // ConvertTo-Json gives an object for one package and an array for several, and
                // both shapes get the same per-entry handling; any other JSON kind leaves the list
                // empty.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    string? installLocation = root.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                    string? ver = root.TryGetProperty("Version", out var v) ? v.GetString() : null;
                    var candidate = string.IsNullOrWhiteSpace(installLocation) ? null :
                        System.IO.Path.Combine(installLocation, "App", "Affinity.exe");

                    if (!string.IsNullOrWhiteSpace(candidate) &&
                        System.IO.File.Exists(candidate))
                    {
                        list.Add((candidate, ver ?? ""));
                    }
                }
                else if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in root.EnumerateArray())
                    {
                        string? installLocation = el.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                        string? ver = el.TryGetProperty("Version", out var v) ? v.GetString() : null;
                        var candidate = string.IsNullOrWhiteSpace(installLocation) ? null :
                            System.IO.Path.Combine(installLocation, "App", "Affinity.exe");

                        if (!string.IsNullOrWhiteSpace(candidate) &&
                            System.IO.File.Exists(candidate))
                        {
                            list.Add((candidate, ver ?? ""));
                        }
                    }
                }
            }
            catch
            {
                // Ignore parse errors.
            }

            return list;
        }
        // Launch Affinity with a document (auto-detect)
        private void LaunchAffinityWithDocument(string documentPath)
        {
            // Uses the AppX Affinity found by TryGetAffinity, passing the document path in quotes
            // so spaces survive and starting in the executable's folder. Otherwise the document
            // goes to the shell's default application.
            if (TryGetAffinity(out var affExe, out var affVersion))
            {
                var psi = new ProcessStartInfo(affExe, $"\"{documentPath}\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(affExe)
                };
                Process.Start(psi);
            }
            else
            {
                LaunchDocumentWithDefaultApp(documentPath);
            }
        }
    }
}
