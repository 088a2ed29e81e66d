/*
 * Reads, creates and edits a JSON config file whose top-level "mcpServers" object holds one entry
 * under ServerKey, each entry being a command plus an args array that launches a helper
 * executable. Status and StatusIgnoringHelper only read the file and classify that entry. Install
 * and Remove parse the whole root, change only the mcpServers node, copy an existing file to
 * ".bak" and then swap in the new text through a temporary file. Every reader goes through
 * TryReadRoot, which turns any read or parse failure, or a root that is not an object, into false
 * rather than an exception. Paths are compared through StandardizedPath, so relative and
 * differently cased spellings of the same helper count as equal.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Convert2IDML.Mcp
{
    public static class McpServersConfigFile
    {
        /// <summary>
        /// Property name under mcpServers that every read, write and removal targets; changing it
        /// makes existing installs read as NotInstalled.
        /// </summary>
        public const string ServerKey = "OmniCaldenix";

        public enum InstallStatus
        {
            /// <summary>
            /// Returned when the config file is absent, or when the mcpServers node or the
            /// ServerKey entry is missing or JSON null.
            /// </summary>
            NotInstalled,
            /// <summary>The configured entry points at the current helper.</summary>
            InstalledPathMatches,
            /// <summary>The entry exists but is malformed or points at another path.</summary>
            InstalledPathOutdated,
            /// <summary>The config file or its mcpServers node could not be read as a JSON object.</summary>
            ConfigUnreadable,
            /// <summary>The helper executable does not exist.</summary>
            HelperNotFound
        }

        /// <summary>How the MCP <c>command</c>/<c>args</c> shape is stored in an MCP client JSON entry.</summary>
        public enum LaunchShape
        {
            /// <summary><c>command</c> is the helper path and <c>args</c> is empty.</summary>
            DirectHelper,

            /// <summary>
            /// <c>command</c> <c>cmd</c>, <c>args</c> <c>["/c", helperPath]</c>,
            /// which runs the helper through the shell.
            /// </summary>
            CursorCmdC
        }

        /// <summary>
        /// Trims the input and resolves it against the current working directory, so "helper.exe"
        /// and ".\helper.exe" give the same absolute path; null or whitespace yields an empty
        /// string instead.
        /// </summary>
        public static string StandardizedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            return Path.GetFullPath(path.Trim());
        }

        /// <summary>
        /// Blank input on either side is never a match, which keeps two empty paths from comparing
        /// equal; the full paths are compared case-insensitively.
        /// </summary>
        public static bool PathsMatch(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;

            return string.Equals(StandardizedPath(a), StandardizedPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Read-only: reports a missing helper, otherwise compares the config entry with the helper path.</summary>
        public static InstallStatus Status(string configPath, string currentHelperPath, LaunchShape shape = LaunchShape.DirectHelper)
        {
            // The helper check runs first, so a missing helper masks every config state, including
            // NotInstalled.
            if (string.IsNullOrWhiteSpace(currentHelperPath) || !File.Exists(currentHelperPath))
                return InstallStatus.HelperNotFound;

            return StatusIgnoringHelper(configPath, currentHelperPath, shape);
        }

        /// <summary>
        /// Read-only compare of the config entry against the given helper path,
        /// without checking that the helper exists on disk.
        /// </summary>
        public static InstallStatus StatusIgnoringHelper(string configPath, string currentHelperPath, LaunchShape shape = LaunchShape.DirectHelper)
        {
            if (!File.Exists(configPath))
                return InstallStatus.NotInstalled;

            // Bad JSON or a root that is not an object gives ConfigUnreadable, while a missing
            // level further down gives NotInstalled.
            if (!TryReadRoot(configPath, out var root) || root is null)
                return InstallStatus.ConfigUnreadable;

            if (!root.TryGetPropertyValue("mcpServers", out var mcpNode) || mcpNode is null)
                return InstallStatus.NotInstalled;

            if (mcpNode is not JsonObject servers)
                return InstallStatus.ConfigUnreadable;

            if (!servers.TryGetPropertyValue(ServerKey, out var serverNode) || serverNode is null)
                return InstallStatus.NotInstalled;

            // An entry that is not an object, lacks command, or has a non-string command counts as
            // outdated rather than unreadable, so Install can simply overwrite it.
            if (serverNode is not JsonObject serverObj ||
                !serverObj.TryGetPropertyValue("command", out var cmdNode) ||
                cmdNode is not JsonValue cmdVal ||
                cmdVal.GetValueKind() != JsonValueKind.String)
            {
                return InstallStatus.InstalledPathOutdated;
            }

            var cmd = cmdVal.GetValue<string>();
            // The shape decides what is compared: the command itself for DirectHelper, the second
            // args element for CursorCmdC.
            if (!EntryMatchesLiveHelper(serverObj, cmd ?? string.Empty, currentHelperPath, shape))
                return InstallStatus.InstalledPathOutdated;

            return InstallStatus.InstalledPathMatches;
        }

        /// <summary>
        /// Values outside the enum, such as a cast integer, fall back to the unreadable text.
        /// </summary>
        public static string StatusDisplayText(InstallStatus status)
        {
            return status switch
            {
                InstallStatus.NotInstalled => "Not installed",
                InstallStatus.InstalledPathMatches => "Installed · path matches",
                InstallStatus.InstalledPathOutdated => "Installed · path outdated",
                InstallStatus.ConfigUnreadable => "Config unreadable",
                InstallStatus.HelperNotFound => "Helper not found",
                _ => "Config unreadable"
            };
        }

        public sealed class ConfigException : Exception
        {
            public ConfigException(string message) : base(message)
            {
            }
        }

        public enum InstallOutcome
        {
            Installed,
            Updated
        }

        public enum RemoveOutcome
        {
            Removed,
            NothingToRemove
        }

        /// <summary>
        /// Throws ConfigException if the helper is missing, the file cannot be parsed or mcpServers
        /// is not an object; otherwise returns Updated when ServerKey already existed, else
        /// Installed. Other root properties and other server entries are kept.
        /// </summary>
        public static InstallOutcome Install(string helperPath, string configPath, LaunchShape shape = LaunchShape.DirectHelper)
        {
            if (string.IsNullOrWhiteSpace(helperPath) || !File.Exists(helperPath))
                throw new ConfigException("OmniCaldenix MCP helper was not found.");

            var normalized = StandardizedPath(helperPath);
            var serverEntry = BuildServerEntry(normalized, shape);

            JsonObject rootObj;
            InstallOutcome outcome;

            // A missing file gets a fresh root holding only the new entry, and no backup is made
            // because there is nothing to copy.
            if (!File.Exists(configPath))
            {
                rootObj = new JsonObject
                {
                    ["mcpServers"] = new JsonObject
                    {
                        [ServerKey] = serverEntry
                    }
                };
                outcome = InstallOutcome.Installed;
            }
            else
            {
                if (!TryReadRoot(configPath, out var parsedRoot) || parsedRoot is null)
                    throw new ConfigException("Config JSON is invalid or unreadable.");

                rootObj = parsedRoot;

                if (!rootObj.TryGetPropertyValue("mcpServers", out var mcpNode) || mcpNode is null)
                {
                    // A missing or null mcpServers is replaced by an empty object, which is
                    // attached to the root before writing.
                    mcpNode = new JsonObject();
                }

                if (mcpNode is not JsonObject mcpObj)
                    throw new ConfigException("Config mcpServers is not a JSON object.");

                // The outcome is taken before legacy keys are stripped, so only ServerKey itself
                // counts toward Updated.
                outcome = mcpObj.ContainsKey(ServerKey) ? InstallOutcome.Updated : InstallOutcome.Installed;
                StripLegacyServerKeys(mcpObj);
                // Assigning replaces the whole entry, so any extra properties stored in the old
                // entry are dropped.
                mcpObj[ServerKey] = serverEntry;
                rootObj["mcpServers"] = mcpObj;
                // The backup is taken after the in-memory edit but before the write, so the .bak
                // holds the file as it was before this call.
                WriteBestEffortBackup(configPath);
            }

            var serialized = EncodePrettyJson(rootObj);
            AtomicWrite(serialized, configPath);

            return outcome;
        }

        /// <summary>
        /// Returns NothingToRemove without touching the file when the file, mcpServers or the
        /// ServerKey entry is absent; an unparsable file or a non-object mcpServers throws. Legacy
        /// keys are left in place, unlike Install.
        /// </summary>
        public static RemoveOutcome Remove(string configPath)
        {
            if (!File.Exists(configPath))
                return RemoveOutcome.NothingToRemove;

            if (!TryReadRoot(configPath, out var rootObj) || rootObj is null)
                throw new ConfigException("Config JSON is invalid or unreadable.");

            if (!rootObj.TryGetPropertyValue("mcpServers", out var mcpNode) || mcpNode is null)
                return RemoveOutcome.NothingToRemove;

            if (mcpNode is not JsonObject mcpObj)
                throw new ConfigException("Config mcpServers is not a JSON object.");

            if (!mcpObj.ContainsKey(ServerKey))
                return RemoveOutcome.NothingToRemove;

            mcpObj.Remove(ServerKey);
            // mcpServers stays in the file as an empty object when this removal leaves it empty.
            rootObj["mcpServers"] = mcpObj;
            WriteBestEffortBackup(configPath);

            AtomicWrite(EncodePrettyJson(rootObj), configPath);
            return RemoveOutcome.Removed;
        }

        public static bool ContainsServerEntry(string configPath)
        {
            return ContainsAnyServerEntry(configPath, ServerKey);
        }

        /// <summary>
        /// Gives false instead of throwing for a blank path, a missing file, no keys, bad JSON or a
        /// non-object mcpServers; otherwise true on the first key present, skipping null or empty
        /// keys. For keys {"", ServerKey} with ServerKey present, the empty key is skipped and the
        /// result is true.
        /// </summary>
        public static bool ContainsAnyServerEntry(string configPath, params string[] keys)
        {
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath) ||
                keys is null || keys.Length == 0)
                return false;

            if (!TryReadRoot(configPath, out var rootObj) || rootObj is null)
                return false;

            if (!rootObj.TryGetPropertyValue("mcpServers", out var mcpNode) || mcpNode is not JsonObject servers)
                return false;

            foreach (var key in keys)
            {
                if (!string.IsNullOrEmpty(key) && servers.ContainsKey(key))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Produces the same document Install writes for a new file, but never checks that the
        /// helper exists; a blank path yields an empty command.
        /// </summary>
        public static string BuildCopyConfigJson(string helperPath, LaunchShape shape = LaunchShape.DirectHelper)
        {
            var normalized = StandardizedPath(helperPath);
            return EncodePrettyJson(new JsonObject
            {
                ["mcpServers"] = new JsonObject
                {
                    [ServerKey] = BuildServerEntry(normalized, shape)
                }
            });
        }

        /// <summary>
        /// With path C:\Tools\h.exe, DirectHelper gives {"command":"C:\Tools\h.exe","args":[]} and
        /// CursorCmdC gives {"command":"cmd","args":["/c","C:\Tools\h.exe"]}.
        /// </summary>
        internal static JsonObject BuildServerEntry(string normalizedHelperPath, LaunchShape shape)
        {
            if (shape == LaunchShape.CursorCmdC)
            {
                return new JsonObject
                {
                    ["command"] = "cmd",
                    ["args"] = new JsonArray("/c", normalizedHelperPath)
                };
            }

            return new JsonObject
            {
                ["command"] = normalizedHelperPath,
                ["args"] = new JsonArray()
            };
        }

        private static bool EntryMatchesLiveHelper(JsonObject entry, string command, string currentHelperPath,
            LaunchShape shape)
        {
            if (shape == LaunchShape.CursorCmdC)
                return CursorCmdCEntryMatches(entry, command, currentHelperPath);

            return PathsMatch(command, currentHelperPath);
        }

        /// <summary>
        /// Accepts "cmd" or "cmd.exe" in any case with surrounding spaces, then requires exactly
        /// two string args: "/c" (trimmed, case-insensitive) and a path matching the helper. Any
        /// other argument count reads as outdated.
        /// </summary>
        private static bool CursorCmdCEntryMatches(JsonObject entry, string command, string currentHelperPath)
        {
            var trimmedCommand = command.Trim();
            if (!string.Equals(trimmedCommand, "cmd", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(trimmedCommand, "cmd.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!entry.TryGetPropertyValue("args", out var argsNode) || argsNode is not JsonArray args || args.Count != 2)
                return false;

            if (args[0] is not JsonValue argValue || argValue.GetValueKind() != JsonValueKind.String ||
                !string.Equals(argValue.GetValue<string>()?.Trim(), "/c", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (args[1] is not JsonValue pathValue || pathValue.GetValueKind() != JsonValueKind.String)
                return false;

            return PathsMatch(pathValue.GetValue<string>() ?? string.Empty, currentHelperPath);
        }

        /// <summary>
        /// Removes each key listed in McpHelperLocator.LegacyMcpServerKeys; keys that are not
        /// present are simply skipped by JsonObject.Remove.
        /// </summary>
        private static void StripLegacyServerKeys(JsonObject servers)
        {
            foreach (var legacy in McpHelperLocator.LegacyMcpServerKeys)
                servers.Remove(legacy);
        }

        /// <summary>
        /// Any exception from reading or parsing is swallowed, and JSON that parses to an array,
        /// scalar or null also returns false with root left null.
        /// </summary>
        private static bool TryReadRoot(string path, out JsonObject? root)
        {
            root = null;
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                var parsed = JsonNode.Parse(json);
                if (parsed is JsonObject obj)
                {
                    root = obj;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Created once and shared; indentation is the only setting.
        /// </summary>
        private static readonly JsonSerializerOptions PrettyOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Appends the platform newline so the written file ends with a line break.
        /// </summary>
        private static string EncodePrettyJson(JsonObject root)
        {
            return root.ToJsonString(PrettyOptions) + Environment.NewLine;
        }

        /// <summary>
        /// A failed backup is ignored and never blocks the write that follows.
        /// </summary>
        private static void WriteBestEffortBackup(string configPath)
        {
            try
            {
                var backup = configPath + ".bak";
                if (File.Exists(backup))
                    File.Delete(backup);
                File.Copy(configPath, backup, overwrite: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the text as UTF-8 without a byte-order mark to a dot-prefixed temp file in the
        /// target's directory, then swaps it in with File.Replace or File.Move. The GUID gives each
        /// call a distinct temp name.
        /// </summary>
        private static void AtomicWrite(string contents, string configPath)
        {
            var dir = Path.GetDirectoryName(configPath);
            // Creates missing parent folders, so Install can write a config into a directory that
            // does not exist yet.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // A bare file name gives an empty dir and so a relative temp name in the working
            // directory; only a null dir falls back to the system temp folder.
            var temp = Path.Combine(dir ?? Path.GetTempPath(),
                $".{Path.GetFileName(configPath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(temp, contents, new UTF8Encoding(false));
                if (File.Exists(configPath))
                    File.Replace(temp, configPath, null, ignoreMetadataErrors: true);
                else
                    File.Move(temp, configPath);
            }
            catch (Exception ex)
            {
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                }

                // Callers only need to catch ConfigException, but just the message of the original
                // exception is kept, not the exception itself.
                throw new ConfigException("Failed to write config: " + ex.Message);
            }
        }
    }
}
