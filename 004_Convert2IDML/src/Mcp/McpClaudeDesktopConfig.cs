using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Convert2IDML.Mcp;

/// <summary>
/// Claude Desktop–specific paths, registration, orphan hints, and launch heuristics.
/// Generic JSON merge and Status library live in <see cref="McpServersConfigFile"/>;
/// add sibling classes for Cursor / VS Code MCP clients with their own JSON shapes.
///
/// On MSIX Claude, Desktop reads
/// <c>%LOCALAPPDATA%\Packages\Claude_*\LocalCache\Roaming\Claude\claude_desktop_config.json</c>
/// — NOT <c>%APPDATA%\Claude\claude_desktop_config.json</c>. Default resolution prefers the
/// MSIX path when that Packages tree exists; otherwise falls back to classic Roaming.
/// </summary>
public static class McpClaudeDesktopConfig
{
    public const string ConfigFileName = "claude_desktop_config.json";

    /// <summary>
    /// Always shown when a prior Roaming registration exists but OmniCaldenix uses the MSIX path.
    /// </summary>
    public const string OrphanRoamingHint =
        "Prior Roaming config ignored — Claude reads the MSIX LocalCache path; use Install / Reveal here (Re-Install if you still have caldenix-conversion only under Roaming).";

    /// <summary>
    /// Classic Claude path (<c>%APPDATA%\Claude\claude_desktop_config.json</c>) and MSIX
    /// LocalCache path (<c>%LOCALAPPDATA%\Packages\Claude_*\LocalCache\Roaming\Claude\…</c>)
    /// when both exist. MSIX wins when a Claude Microsoft Store package root is
    /// present (Claude ignores the classic Roaming file in that case).
    /// </summary>
    public static string DefaultConfigPath()
    {
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return ResolveConfigPath(applicationData, localApplicationData);
    }

    /// <summary>Classic Windows path Claude uses only when no Microsoft Store Claude package is present.</summary>
    public static string ClassicConfigPath()
    {
        return ClassicConfigPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
    }

    public static string ClassicConfigPath(string applicationData)
    {
        return Path.Combine(applicationData, "Claude", ConfigFileName);
    }

    /// <summary>Containing folder of the effective config path (launcher / discoverability).</summary>
    public static string DefaultConfigDirectory()
    {
        return Path.GetDirectoryName(DefaultConfigPath()) ?? string.Empty;
    }

    /// <summary>
    /// Pure path resolution for tests — matches <see cref="DefaultConfigPath"/> when both
    /// known folder paths are supplied.
    /// </summary>
    public static string ResolveConfigPath(string applicationData, string localApplicationData)
    {
        // An MSIX package root, when present, always overrides the classic Roaming path, even if
        // only the Roaming file exists.
        var msix = TryResolveMsixConfigPath(localApplicationData);
        if (msix != null)
        {
            return msix;
        }

        return ClassicConfigPath(applicationData);
    }

    /// <summary>
    /// MSIX config path under <c>Packages\Claude_*\LocalCache\Roaming\Claude</c> when a Claude
    /// package root exists; otherwise null.
    /// </summary>
    public static string? TryResolveMsixConfigPath(string localApplicationData)
    {
        var packageRoot = TrySelectMsixPackageRoot(localApplicationData);
        return packageRoot != null ? MsixConfigPathForPackage(packageRoot) : null;
    }

    /// <summary>
    /// Picks the Claude store package root: prefer the one with an existing config file,
    /// else the lexicographically first Claude_* root.
    /// </summary>
    public static string? TrySelectMsixPackageRoot(string localApplicationData)
    {
        if (string.IsNullOrWhiteSpace(localApplicationData))
        {
            return null;
        }

        var packagesRoot = Path.Combine(localApplicationData, "Packages");
        if (!Directory.Exists(packagesRoot))
        {
            return null;
        }

        var candidates = new List<string>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(packagesRoot, "Claude_*"))
            {
                var name = Path.GetFileName(dir);
                // The pattern match is repeated with an explicit case-insensitive prefix check so
                // that only directories whose names really begin with Claude_ count.
                if (name != null && name.StartsWith("Claude_", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(dir);
                }
            }
        }
        catch
        {
            // Any enumeration failure, such as denied access, is treated as having no package
            // rather than being passed on.
            return null;
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Sorting makes the choice deterministic: the first root that already has a config wins,
        // otherwise the alphabetically first root; e.g. with Claude_b holding a config and
        // Claude_a empty, Claude_b is chosen.
        candidates.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (File.Exists(MsixConfigPathForPackage(candidate)))
            {
                return candidate;
            }
        }

        return candidates[0];
    }

    public static string MsixConfigPathForPackage(string packageRoot)
    {
        return Path.Combine(packageRoot, "LocalCache", "Roaming", "Claude", ConfigFileName);
    }

    /// <summary>True when the effective path is the MSIX LocalCache config.</summary>
    public static bool IsMsixEffective(string localApplicationData)
    {
        return TryResolveMsixConfigPath(localApplicationData) != null;
    }

    /// <summary>
    /// Prior Roaming <c>caldenix-conversion</c> registration exists but OmniCaldenix will write MSIX.
    /// </summary>
    public static bool HasOrphanRoamingCaldenixConversion()
    {
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return HasOrphanRoamingCaldenixConversion(applicationData, localApplicationData);
    }

    /// <summary>Orphan predicate for tests.</summary>
    public static bool HasOrphanRoamingCaldenixConversion(string applicationData, string localApplicationData)
    {
        // An orphan can exist only when MSIX is effective; without it the Roaming file is the live
        // config.
        if (TryResolveMsixConfigPath(localApplicationData) == null)
        {
            return false;
        }

        var classicPath = ClassicConfigPath(applicationData);
        var effectivePath = ResolveConfigPath(applicationData, localApplicationData);
        // An orphan is a legacy key left in Roaming while the effective MSIX file has no server
        // entry of its own.
        if (!McpServersConfigFile.ContainsAnyServerEntry(
                classicPath,
                McpHelperLocator.LegacyMcpServerKeys))
        {
            return false;
        }

        return !McpServersConfigFile.ContainsServerEntry(effectivePath);
    }

    /// <summary>
    /// Same predicate as <see cref="HasOrphanRoamingCaldenixConversion()"/> — non-null copy when a
    /// prior legacy Roaming registration exists on disk but the connector now registers MSIX.
    /// Pure file-state check without side effects.
    /// </summary>
    public static string? GetOrphanRoamingHint()
    {
        if (!HasOrphanRoamingCaldenixConversion())
        {
            return null;
        }

        return OrphanRoamingHint;
    }

    /// <summary>
    /// Overload with explicit roots —
    /// mirrors <see cref="HasOrphanRoamingCaldenixConversion(string, string)"/>.
    /// </summary>
    public static string? GetOrphanRoamingHint(string applicationData, string localApplicationData)
    {
        if (!HasOrphanRoamingCaldenixConversion(applicationData, localApplicationData))
        {
            return null;
        }

        return OrphanRoamingHint;
    }

    public static McpServersConfigFile.InstallStatus Status(string helperPath, string? configPath = null)
    {
        return McpServersConfigFile.Status(
            configPath ?? DefaultConfigPath(),
            helperPath,
            McpServersConfigFile.LaunchShape.DirectHelper);
    }

    public static McpServersConfigFile.InstallOutcome Install(string helperPath, string? configPath = null)
    {
        return McpServersConfigFile.Install(
            helperPath,
            configPath ?? DefaultConfigPath(),
            McpServersConfigFile.LaunchShape.DirectHelper);
    }

    public static McpServersConfigFile.RemoveOutcome Remove(string? configPath = null)
    {
        return McpServersConfigFile.Remove(configPath ?? DefaultConfigPath());
    }

    // --- Claude Desktop–specific heuristics and copy ---

    /// <summary>Known Claude Desktop process names (MSIX / classic). Reused by the settings dialog's live-status check.</summary>
    public static readonly string[] ProcessNames = new[] { "Claude" };

    /// <summary>
    /// Three-state Claude Desktop running detector. Distinguishes a verified running process
    /// (<see cref="RunningState.Running"/>) from a verified not-running state (<see cref="RunningState.NotRunning"/>)
    /// from a probe failure (<see cref="RunningState.Unknown"/>). Returns <see cref="RunningState.Unknown"/> via the
    /// outer catch — never throws.
    /// </summary>
    public enum RunningState
    {
        Running,
        NotRunning,
        Unknown,
    }

    /// <summary>
    /// Exceptions from <see cref="Process.GetProcessesByName(string)"/> (e.g. permissions) map to
    /// <see cref="RunningState.Unknown"/>, not a confident <see cref="RunningState.NotRunning"/>.
    /// </summary>
    public static RunningState GetRunningState()
    {
        try
        {
            // Returns at the first name with a match; processes are disposed in the finally block
            // even on that early return.
            foreach (var procName in ProcessNames)
            {
                var processes = Process.GetProcessesByName(procName);
                try
                {
                    if (processes.Length > 0)
                    {
                        return RunningState.Running;
                    }
                }
                finally
                {
                    foreach (var p in processes)
                    {
                        p.Dispose();
                    }
                }
            }

            return RunningState.NotRunning;
        }
        catch
        {
            // Any failure in the probe maps to Unknown, so callers never read a permission error
            // as not running.
            return RunningState.Unknown;
        }
    }

    public static bool LooksInstalled()
    {
        try
        {
            var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return LooksInstalled(applicationData, localApplicationData);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Test seam — explicit roots instead of <see cref="Environment.GetFolderPath(Environment.SpecialFolder)"/>.</summary>
    public static bool LooksInstalled(string applicationData, string localApplicationData)
    {
        try
        {
            // Checks are in cheap-to-costly order and return at the first sign of an install:
            // Roaming folder, then a store package, then Program Files.
            if (Directory.Exists(Path.Combine(applicationData, "Claude")))
            {
                return true;
            }

            if (TrySelectMsixPackageRoot(localApplicationData) != null)
            {
                return true;
            }

            foreach (var programFiles in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     }.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                if (Directory.Exists(Path.Combine(programFiles, "Claude")))
                {
                    return true;
                }

                if (Directory.Exists(Path.Combine(programFiles, "Anthropic", "Claude")))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // Any I/O failure reports not installed instead of throwing to the status text caller.
            return false;
        }
    }

    public static string AppendNotFoundSuffix(string statusText)
    {
        if (!LooksInstalled())
        {
            // Appends to the status text without replacing it, so the install state stays visible
            // alongside the hint.
            return statusText + " · Claude Desktop not found";
        }

        return statusText;
    }

    /// <summary>
    /// Compose the post-install "next step" sentence based on the user's
    /// three-state running view. All three branches surface the
    /// same first-time-setup recovery: newly registered OmniCaldenix MCP tools are
    /// only picked up after the host (Claude Desktop) restarts. Running adds an
    /// explicit "fully quit, then relaunch" beat so the user does not assume
    /// closing the taskbar window is enough; closed / unknown collapse to the
    /// launch-now beat. Every branch ends with the update / re-install guidance
    /// for older helper registrations.
    /// </summary>
    public static string InstallSuccessMessage(RunningState state) => state switch
    {
        RunningState.Running =>
            "Claude Desktop is running. Fully quit Claude Desktop (File → Quit or the taskbar menu — "
            + "closing the window is not enough), then relaunch it so OmniCaldenix MCP tools load. "
            + "If OmniCaldenix still pointed at omnimarkz-mcp-server.exe, use Update when status shows Installed · path outdated "
            + "(helper basename moved again after TICKET-0075; no dual-binary). "
            + "Older caldenix-conversion / SolvoZo.exe configs still need Install / Re-Install.",
        RunningState.Unknown =>
            "Claude Desktop state could not be determined. Fully quit Claude Desktop if it is open "
            + "(File → Quit or the taskbar menu — closing the window is not enough), then relaunch it so "
            + "OmniCaldenix MCP tools load. "
            + "If OmniCaldenix still pointed at omnimarkz-mcp-server.exe, use Update when status shows Installed · path outdated "
            + "(helper basename moved again after TICKET-0075; no dual-binary). "
            + "Older caldenix-conversion / SolvoZo.exe configs still need Install / Re-Install.",
        _ =>
            "If Claude Desktop was already open, fully quit and relaunch it so OmniCaldenix MCP tools load. "
            + "Otherwise launch Claude Desktop after Install. "
            + "If OmniCaldenix still pointed at omnimarkz-mcp-server.exe, use Update when status shows Installed · path outdated "
            + "(helper basename moved again after TICKET-0075; no dual-binary). "
            + "Older caldenix-conversion / SolvoZo.exe configs still need Install / Re-Install.",
    };
}
