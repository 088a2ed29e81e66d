/*
 * Keeps an MCP server table for ServerKey in a user-level TOML config: it reports whether that
 * table exists and points at the current helper, writes or replaces it, and removes it. The TOML
 * is handled as plain text line by line and is never fully parsed. TableHeader marks section
 * boundaries, and a table runs from its header to the next header of any kind. Install and Remove
 * follow the same order of steps: read the file, reject an inline `mcp_servers =` assignment, copy
 * the file to `.bak`, edit the text, then write through a temp file. Process lookups by name give
 * a running or installed hint for the status and success messages.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Convert2IDML.Mcp;

public static class McpCodexConfig
{
    public const string ConfigFileName = "config.toml";
    public const string ServerKey = McpHelperLocator.ServerKey;
    /// <summary>
    /// Written into every generated table as tool_timeout_sec; 1800 seconds is 30 minutes.
    /// </summary>
    public const int ToolTimeoutSec = 1800;
    /// <summary>
    /// Written as startup_timeout_sec, in seconds.
    /// </summary>
    public const int StartupTimeoutSec = 30;

    /// <summary>Process names for ChatGPT Desktop (legacy Codex may still run post-migration).</summary>
    public static readonly string[] ProcessNames = { "ChatGPT", "Codex" };

    /// <summary>
    /// A non-blank CODEX_HOME wins. It is trimmed and made absolute, so a relative value resolves
    /// against the process working directory. Otherwise the folder is `.codex` under the user
    /// profile.
    /// </summary>
    public static string DefaultConfigDirectory()
    {
        var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (!string.IsNullOrWhiteSpace(codexHome))
            return Path.GetFullPath(codexHome.Trim());

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".codex");
    }

    public static string DefaultConfigPath() =>
        Path.Combine(DefaultConfigDirectory(), ConfigFileName);

    /// <summary>
    /// The helper check runs first, so a missing helper reports HelperNotFound even when the config
    /// itself is in order.
    /// </summary>
    public static McpServersConfigFile.InstallStatus Status(string helperPath, string? configPath = null)
    {
        if (string.IsNullOrWhiteSpace(helperPath) || !File.Exists(helperPath))
            return McpServersConfigFile.InstallStatus.HelperNotFound;

        return StatusIgnoringHelper(configPath ?? DefaultConfigPath(), helperPath);
    }

    /// <summary>Shared TOML gate/status for Local Testing diagnostics without installer helper policy.</summary>
    public static McpServersConfigFile.InstallStatus StatusIgnoringHelper(string configPath, string currentHelperPath)
    {
        // Checks run in this order: no file gives NotInstalled, an unreadable file or an inline
        // mcp_servers assignment gives ConfigUnreadable, and no matching table gives NotInstalled.
        // A table without a plain double-quoted command counts as outdated, so Install rewrites
        // it.
        if (!File.Exists(configPath))
            return McpServersConfigFile.InstallStatus.NotInstalled;

        if (!TryReadText(configPath, out var existing) || existing is null)
            return McpServersConfigFile.InstallStatus.ConfigUnreadable;

        if (LooksLikeInvalidMcpShape(existing))
            return McpServersConfigFile.InstallStatus.ConfigUnreadable;

        if (!HasServerTable(existing))
            return McpServersConfigFile.InstallStatus.NotInstalled;

        var command = CommandValue(existing);
        if (command is null)
            return McpServersConfigFile.InstallStatus.InstalledPathOutdated;

        return McpServersConfigFile.PathsMatch(command, currentHelperPath)
            ? McpServersConfigFile.InstallStatus.InstalledPathMatches
            : McpServersConfigFile.InstallStatus.InstalledPathOutdated;
    }

    /// <summary>
    /// Install / re-install — same read/parse/backup/write contract as Cursor (TOML gate).
    /// </summary>
    public static McpServersConfigFile.InstallOutcome Install(string helperPath, string? configPath = null)
    {
        // This throws before any file is read or written, so a bad helper path leaves the config
        // untouched.
        if (string.IsNullOrWhiteSpace(helperPath) || !File.Exists(helperPath))
            throw new ConfigException("OmniCaldenix MCP helper was not found.");

        var path = configPath ?? DefaultConfigPath();
        var standardizedHelper = McpServersConfigFile.StandardizedPath(helperPath);
        var hadFile = File.Exists(path);
        // This stays Installed for a new file and for a file that only had legacy keys. Only an
        // existing table for the current key turns it into Updated.
        var outcome = McpServersConfigFile.InstallOutcome.Installed;
        // With no existing file, the written config holds only the new table.
        string rest = string.Empty;

        if (hadFile)
        {
            if (!TryReadText(path, out var existing) || existing is null)
                throw new ConfigException("Config TOML is invalid or unreadable.");

            if (LooksLikeInvalidMcpShape(existing))
                throw new ConfigException("Config mcp_servers shape is unsupported.");

            outcome = HasServerTable(existing)
                ? McpServersConfigFile.InstallOutcome.Updated
                : McpServersConfigFile.InstallOutcome.Installed;

            // Current and legacy tables are both stripped before the fresh one is appended, so
            // each install leaves exactly one OmniCaldenix table and no old keys.
            rest = RemoveServerTables(existing);
            rest = RemoveLegacyServerTables(rest);
            // The backup is taken after validation and before the write, so it holds the file
            // exactly as it was before this edit.
            WriteBestEffortBackup(path);
        }

        var entry = ServerTableToml(standardizedHelper);
        // The new table always goes at the end of the file, with one blank line before it when
        // other content remains.
        AtomicWrite(AppendServerTable(entry, rest), path);
        return outcome;
    }

    /// <summary>Remove — same safety model as Cursor (single TOML tables only).</summary>
    public static McpServersConfigFile.RemoveOutcome Remove(string? configPath = null)
    {
        var path = configPath ?? DefaultConfigPath();
        // A missing config is not an error; there is simply nothing to remove.
        if (!File.Exists(path))
            return McpServersConfigFile.RemoveOutcome.NothingToRemove;

        if (!TryReadText(path, out var existing) || existing is null)
            throw new ConfigException("Config TOML is invalid or unreadable.");

        if (LooksLikeInvalidMcpShape(existing))
            throw new ConfigException("Config mcp_servers shape is unsupported.");

        // Only the current key is looked for and removed. Legacy-key tables are left in place,
        // unlike in Install.
        if (!HasServerTable(existing))
            return McpServersConfigFile.RemoveOutcome.NothingToRemove;

        WriteBestEffortBackup(path);

        var updated = RemoveServerTables(existing);
        AtomicWrite(updated, path);
        return McpServersConfigFile.RemoveOutcome.Removed;
    }

    /// <summary>
    /// Gives the same table text that Install writes, plus a trailing newline, for the user to
    /// paste by hand.
    /// </summary>
    public static string BuildCopyConfigToml(string helperPath)
    {
        var standardized = McpServersConfigFile.StandardizedPath(helperPath);
        return ServerTableToml(standardized) + Environment.NewLine;
    }

    /// <summary>
    /// Gives a commented sample whose last line lists three profile folders joined by ';', for
    /// example `&lt;profile&gt;\Desktop;&lt;profile&gt;\Documents;&lt;profile&gt;\Downloads`.
    /// </summary>
    public static string BuildAllowlistSample()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var desktop = Path.Combine(userProfile, "Desktop");
        var documents = Path.Combine(userProfile, "Documents");
        var downloads = Path.Combine(userProfile, "Downloads");
        var roots = string.Join(";", desktop, documents, downloads);
        return
            "# Restrict OmniCaldenix MCP filesystem access (recommended for ChatGPT Desktop)." + Environment.NewLine +
            "# CALDENIX_MCP_ALLOWED_ROOTS is UNCHANGED (not renamed to an Omni-prefixed env var)." + Environment.NewLine +
            "# Prefer setting CALDENIX_MCP_ALLOWED_ROOTS in ChatGPT Desktop → Settings → MCP servers" + Environment.NewLine +
            "# → OmniCaldenix → Environment variables. Windows uses semicolon-separated roots." + Environment.NewLine +
            "# Example:" + Environment.NewLine +
            "CALDENIX_MCP_ALLOWED_ROOTS=" + roots + Environment.NewLine;
    }

    /// <summary>
    /// The result has no trailing newline; AppendServerTable and BuildCopyConfigToml add it. The
    /// path goes through TomlEscape so backslashes and quotes stay valid inside the basic string.
    /// </summary>
    public static string ServerTableToml(string commandPath)
    {
        return
            $"[mcp_servers.{ServerKey}]{Environment.NewLine}" +
            $"command = \"{TomlEscape(commandPath)}\"{Environment.NewLine}" +
            $"args = []{Environment.NewLine}" +
            $"startup_timeout_sec = {StartupTimeoutSec}{Environment.NewLine}" +
            $"tool_timeout_sec = {ToolTimeoutSec}";
    }

    /// <summary>
    /// Carries the message shown to the user. AtomicWrite also wraps any I/O failure in it.
    /// </summary>
    public sealed class ConfigException : Exception
    {
        public ConfigException(string message) : base(message) { }
    }

    // MARK: - TOML helpers

    public static bool LooksLikeInvalidMcpShape(string text)
    {
        // Every non-comment line in the file is checked, whatever section it sits in.
        foreach (var line in SplitLines(text))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('#') || trimmed.Length == 0)
                continue;
            // `mcp_servers = ...` defines all servers inline. Line-based table edits can't change
            // that form, so Status reports it as unreadable and Install and Remove refuse it.
            if (Regex.IsMatch(trimmed, @"^mcp_servers\s*=", RegexOptions.CultureInvariant))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Matches the exact header or any subtable under it. For example, a lone
    /// `[mcp_servers.&lt;key&gt;.env]` still counts as installed. The comparison is ordinal, so
    /// case matters.
    /// </summary>
    public static bool HasServerTable(string text)
    {
        foreach (var line in SplitLines(text))
        {
            var header = TableHeader(line);
            if (header is null)
                continue;

            if (header == $"mcp_servers.{ServerKey}" || header.StartsWith($"mcp_servers.{ServerKey}.", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only the first exact header counts; subtable headers are ignored here. The search stops at
    /// the next header, so a command set elsewhere is not found and the result is null.
    /// </summary>
    public static string? CommandValue(string text)
    {
        var lines = SplitLines(text);
        for (var i = 0; i < lines.Length; i++)
        {
            var header = TableHeader(lines[i]);
            if (header != $"mcp_servers.{ServerKey}")
                continue;

            // Lines are scanned only until the next header, which keeps a command from a following
            // table out of the result.
            for (var j = i + 1; j < lines.Length; j++)
            {
                if (TableHeader(lines[j]) is not null)
                    break;

                if (BasicStringAssignment(lines[j], "command") is { } value)
                    return value;
            }

            // A matching table with no basic-string command returns null straight away, without
            // checking later duplicates.
            return null;
        }

        return null;
    }

    public static string RemoveServerTables(string text) =>
        RemoveServerTablesForKey(text, ServerKey);

    public static string RemoveLegacyServerTables(string text)
    {
        var result = text;
        foreach (var key in McpHelperLocator.LegacyMcpServerKeys)
            result = RemoveServerTablesForKey(result, key);
        return result;
    }

    /// <summary>
    /// Each matching header starts a run that drops every line up to the next header. Comments and
    /// blank lines inside that span go with it. For example, `[a]`, `x=1`, `[mcp_servers.K]`,
    /// `command="p"`, `[b]` becomes `[a]`, `x=1`, `[b]`. Output lines are joined with LF, so CRLF
    /// files come back with LF endings.
    /// </summary>
    public static string RemoveServerTablesForKey(string text, string serverKey)
    {
        var lines = SplitLines(text);
        var output = new List<string>();
        var i = 0;

        while (i < lines.Length)
        {
            var header = TableHeader(lines[i]);
            // Matching on "key." as a prefix keeps a different server whose name only starts with
            // the same text, e.g. "OmniCaldenixX".
            if (header == $"mcp_servers.{serverKey}" || header?.StartsWith($"mcp_servers.{serverKey}.", StringComparison.Ordinal) == true)
            {
                // Skips the header itself; the inner loop then consumes the body lines.
                i++;
                while (i < lines.Length && TableHeader(lines[i]) is null)
                    i++;
                continue;
            }

            output.Add(lines[i]);
            i++;
        }

        return TrimTrailingBlankLines(string.Join("\n", output));
    }

    /// <summary>
    /// An empty or blank-only base gives just the entry. Otherwise exactly one blank line separates
    /// the old content from the new table.
    /// </summary>
    public static string AppendServerTable(string entry, string baseText)
    {
        var trimmed = TrimTrailingBlankLines(baseText);
        if (string.IsNullOrEmpty(trimmed))
            return entry + "\n";

        return trimmed + "\n\n" + entry + "\n";
    }

    /// <summary>
    /// Returns Running as soon as any listed name has a process. The finally block disposes every
    /// Process object, even on that early return. Any exception from the lookup yields Unknown
    /// instead of propagating.
    /// </summary>
    public static McpClaudeDesktopConfig.RunningState GetRunningState()
    {
        try
        {
            foreach (var name in ProcessNames)
            {
                var processes = Process.GetProcessesByName(name);
                try
                {
                    if (processes.Length != 0)
                        return McpClaudeDesktopConfig.RunningState.Running;
                }
                finally
                {
                    foreach (var process in processes)
                        process.Dispose();
                }
            }

            return McpClaudeDesktopConfig.RunningState.NotRunning;
        }
        catch
        {
            return McpClaudeDesktopConfig.RunningState.Unknown;
        }
    }

    /// <summary>
    /// An existing config folder alone counts as installed, including one named by CODEX_HOME.
    /// Failing that, any running process by a listed name counts. Errors give false.
    /// </summary>
    public static bool LooksInstalled()
    {
        try
        {
            if (Directory.Exists(DefaultConfigDirectory()))
                return true;

            foreach (var name in ProcessNames)
            {
                var processes = Process.GetProcessesByName(name);
                try
                {
                    if (processes.Length != 0)
                        return true;
                }
                finally
                {
                    foreach (var process in processes)
                        process.Dispose();
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The suffix is added only when neither the folder nor a process was found.
    /// </summary>
    public static string AppendNotFoundSuffix(string statusText) =>
        LooksInstalled() ? statusText : statusText + " · ChatGPT Desktop not found";

    public static string InstallSuccessMessage(McpClaudeDesktopConfig.RunningState state)
    {
        // NotRunning falls through to the default text. Only Running and Unknown get their own
        // wording.
        var lead = state switch
        {
            McpClaudeDesktopConfig.RunningState.Running =>
                "ChatGPT Desktop appears to be running. Restart MCP servers in Settings, or fully quit and relaunch ChatGPT Desktop so OmniCaldenix MCP tools load.",
            McpClaudeDesktopConfig.RunningState.Unknown =>
                "ChatGPT Desktop state could not be determined. Fully quit ChatGPT Desktop if it is open, then relaunch (or restart MCP servers) so OmniCaldenix MCP tools load.",
            _ =>
                "When you open ChatGPT Desktop, restart MCP servers or use a fresh launch so OmniCaldenix MCP tools load.",
        };

        // The fixed second paragraph follows after one blank line, whatever the state.
        return lead + Environment.NewLine + Environment.NewLine +
            "This config is shared with Codex CLI / IDE when they use the same user-level config.toml. ChatGPT/Codex Desktop may rewrite config.toml on startup — verify OmniCaldenix is still present after relaunch (re-Install if needed). If OmniCaldenix still pointed at omnimarkz-mcp-server.exe, use Update when status shows Installed · path outdated (helper basename moved again after TICKET-0075; no dual-binary). Older caldenix-conversion / SolvoZo.exe configs still need Install / Re-Install.";
    }

    /// <summary>
    /// Returns the trimmed section name, or null for a line that is not a header. Only trimmed
    /// lines that start with '[' and end with ']' qualify, so a header followed by a same-line
    /// comment is not seen as a boundary.
    /// </summary>
    private static string? TableHeader(string line)
    {
        var trimmed = line.Trim();
        // Array-of-tables headers ("[[...]]") are boundaries too, named by what their double
        // brackets hold, so a removal run stops at one that is not the server's.
        if (!trimmed.StartsWith('[') || !trimmed.EndsWith(']'))
            return null;

        // The length check makes sure both double brackets are present. `[[a]]` gives `a`, while
        // `[[]]` and `[ ]` give an empty name and so null.
        var isArray = trimmed.Length >= 4 && trimmed.StartsWith("[[", StringComparison.Ordinal) && trimmed.EndsWith("]]", StringComparison.Ordinal);
        var inner = (isArray ? trimmed[2..^2] : trimmed[1..^1]).Trim();
        return inner.Length > 0 ? inner : null;
    }

    /// <summary>
    /// Accepts `key = "value"`, optionally followed by a `#` comment. Regex.Escape keeps the key
    /// literal. Single-quoted or multi-line strings don't match and give null. For example,
    /// `command = "C:\\h.exe" # x` gives `C:\h.exe`.
    /// </summary>
    private static string? BasicStringAssignment(string line, string key)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith('#'))
            return null;

        var match = Regex.Match(
            trimmed,
            @"^" + Regex.Escape(key) + @"\s*=\s*""(.*)""\s*(#.*)?$",
            RegexOptions.CultureInvariant);

        if (!match.Success)
            return null;

        return TomlUnescape(match.Groups[1].Value);
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before quotes are not doubled again.
    /// For example, `C:\a"b` becomes `C:\\a\"b`.
    /// </summary>
    public static string TomlEscape(string value) =>
        value.Replace(@"\", @"\\", StringComparison.Ordinal)
             .Replace(@"""", @"\""", StringComparison.Ordinal);

    /// <summary>
    /// Handles the escapes `\\`, `\"`, `\n` and `\t`. For any other escape the backslash is dropped
    /// and the next character kept, and a lone trailing backslash stays as it is. For example,
    /// `C:\\Tools\\h.exe` becomes `C:\Tools\h.exe`.
    /// </summary>
    public static string TomlUnescape(string value)
    {
        var result = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c != '\\' || i + 1 >= value.Length)
            {
                result.Append(c);
                continue;
            }

            var next = value[++i];
            result.Append(next switch
            {
                '\\' => '\\',
                '"' => '"',
                'n' => '\n',
                't' => '\t',
                _ => next,
            });
        }

        return result.ToString();
    }

    /// <summary>
    /// Drops whitespace-only lines at the end and joins the rest with LF. The result has no
    /// trailing newline.
    /// </summary>
    private static string TrimTrailingBlankLines(string text)
    {
        var lines = SplitLines(text).ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            lines.RemoveAt(lines.Count - 1);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// CRLF is replaced before lone CR. In the reverse order each CRLF would split into two breaks
    /// and add blank lines.
    /// </summary>
    private static string[] SplitLines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Any read exception gives false with text left null, which callers turn into ConfigUnreadable
    /// or a ConfigException.
    /// </summary>
    private static bool TryReadText(string path, out string? text)
    {
        text = null;
        try
        {
            text = File.ReadAllText(path, Encoding.UTF8);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteBestEffortBackup(string configPath)
    {
        try
        {
            // Only one backup is kept: the one from the latest edit replaces any earlier `.bak`.
            var backupPath = configPath + ".bak";
            if (File.Exists(backupPath))
                File.Delete(backupPath);
            File.Copy(configPath, backupPath, overwrite: true);
        }
        catch
        {
            // Backup is optional; config write failure is authoritative.
        }
    }

    private static void AtomicWrite(string contents, string configPath)
    {
        var dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The temp file sits beside the config, so the replace or move stays on the same volume.
        // When the path has no folder part, the system temp folder is used instead.
        var tmp = Path.Combine(dir ?? Path.GetTempPath(), $".{Path.GetFileName(configPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(configPath))
                File.Replace(tmp, configPath, null, ignoreMetadataErrors: true);
            else
                File.Move(tmp, configPath);
        }
        catch (Exception ex)
        {
            try
            {
                // Removing the temp file is best effort. Whatever happens there, the original
                // failure is rethrown as a ConfigException carrying its message.
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
            }

            throw new ConfigException($"Failed to write config: {ex.Message}");
        }
    }
}
