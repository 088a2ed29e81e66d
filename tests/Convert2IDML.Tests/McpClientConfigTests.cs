/*
 * Tests installing, checking and removing the app's MCP helper entry in three config formats:
 * McpClaudeDesktopConfig and McpCursorConfig write JSON under "mcpServers", and McpCodexConfig
 * writes a TOML table. Install reports Installed or Updated, Status compares the stored command
 * with the helper path, and Remove reports Removed or NothingToRemove. Other settings and other
 * servers must survive each step, and an unusable file must be left exactly as it was.
 */
using System.Text.Json.Nodes;
using Convert2IDML.Mcp;
using Status = Convert2IDML.Mcp.McpServersConfigFile.InstallStatus;

namespace Convert2IDML.Tests
{
    /// <summary>Registering the MCP helper with each client in its own config file, and taking it out again.</summary>
    public sealed class McpClientConfigTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per test holds both the helper and the config files.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("mcp-config-").FullName;
        private readonly string _helper;

        public McpClientConfigTests()
        {
            // Writes a small file at the helper's name under an "app" subfolder, giving Install an
            // existing helper path.
            _helper = Path.Combine(_folder, "app", McpHelperLocator.HelperFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(_helper));
            File.WriteAllText(_helper, "helper");
        }

        public void Dispose() => Directory.Delete(_folder, recursive: true);

        [Fact]
        public void Claude_Desktop_entry_replaces_the_legacy_key_keeps_other_servers_and_is_removed_alone()
        {
            var config = Path.Combine(_folder, "Claude", McpClaudeDesktopConfig.ConfigFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // The file starts with an unrelated setting, the older key "caldenix-conversion" and
            // another server "notes".
            File.WriteAllText(config, """{"theme":"dark","mcpServers":{"caldenix-conversion":{"command":"old.exe"},"notes":{"command":"notes.exe"}}}""");

            // The older key alone does not count as installed.
            Assert.Equal(Status.NotInstalled, McpClaudeDesktopConfig.Status(_helper, config));
            Assert.Equal(McpServersConfigFile.InstallOutcome.Installed, McpClaudeDesktopConfig.Install(_helper, config));
            Assert.Equal(Status.InstalledPathMatches, McpClaudeDesktopConfig.Status(_helper, config));
            // Installing again over its own entry reports Updated.
            Assert.Equal(McpServersConfigFile.InstallOutcome.Updated, McpClaudeDesktopConfig.Install(_helper, config));

            var root = JsonNode.Parse(File.ReadAllText(config))!;
            Assert.Equal("dark", (string)root["theme"]);
            // The older key is gone and the new entry follows "notes", the server that was kept.
            Assert.Equal(new[] { "notes", McpServersConfigFile.ServerKey }, root["mcpServers"]!.AsObject().Select(p => p.Key));
            Assert.Equal(_helper, (string)root["mcpServers"]![McpServersConfigFile.ServerKey]!["command"]);
            // Install leaves a copy of the earlier file beside it with ".bak" added.
            Assert.True(File.Exists(config + ".bak"));

            // Remove takes only the helper's entry; a second call finds nothing, and "notes"
            // stays.
            Assert.Equal(McpServersConfigFile.RemoveOutcome.Removed, McpClaudeDesktopConfig.Remove(config));
            Assert.Equal(McpServersConfigFile.RemoveOutcome.NothingToRemove, McpClaudeDesktopConfig.Remove(config));
            Assert.Equal(new[] { "notes" }, JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]!.AsObject().Select(p => p.Key));
        }

        [Fact]
        public void Cursor_runs_the_helper_through_cmd_and_an_entry_for_another_path_is_outdated()
        {
            // Neither the .cursor folder nor the file exists yet; Install creates them.
            var config = Path.Combine(_folder, ".cursor", McpCursorConfig.ConfigFileName);

            Assert.Equal(McpServersConfigFile.InstallOutcome.Installed, McpCursorConfig.Install(_helper, config));

            var entry = JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]![McpServersConfigFile.ServerKey]!;
            // This entry launches cmd with /c and the helper path as arguments.
            Assert.Equal("cmd", (string)entry["command"]);
            Assert.Equal(new[] { "/c", _helper }, entry["args"]!.AsArray().Select(a => (string)a));
            Assert.Equal(Status.InstalledPathMatches, McpCursorConfig.Status(_helper, config));
            // The same file read as a direct-launch entry does not match: "cmd" is not the helper.
            Assert.Equal(Status.InstalledPathOutdated, McpServersConfigFile.Status(config, _helper));
            Assert.Equal(McpServersConfigFile.RemoveOutcome.Removed, McpCursorConfig.Remove(config));
            Assert.Equal(Status.NotInstalled, McpCursorConfig.Status(_helper, config));
        }

        [Fact]
        public void Codex_table_is_appended_once_to_the_TOML_and_removed_without_touching_the_rest()
        {
            var config = Path.Combine(_folder, ".codex", McpCodexConfig.ConfigFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // Holds a top-level key, an older server table "omnimarkz-mcp" and another table
            // "notes".
            const string existing = "model = \"o4\"\n\n[mcp_servers.omnimarkz-mcp]\ncommand = \"old.exe\"\n\n[mcp_servers.notes]\ncommand = \"notes.exe\"\n";
            File.WriteAllText(config, existing);

            // The first install's outcome is not checked; the second must report Updated.
            McpCodexConfig.Install(_helper, config);
            Assert.Equal(McpServersConfigFile.InstallOutcome.Updated, McpCodexConfig.Install(_helper, config));

            var text = File.ReadAllText(config);
            // The older table is gone and the server table is appended after "notes", separated by
            // a blank line and ending in one newline.
            Assert.Equal("model = \"o4\"\n\n[mcp_servers.notes]\ncommand = \"notes.exe\"\n\n" + McpCodexConfig.ServerTableToml(_helper) + "\n", text);
            Assert.Equal(Status.InstalledPathMatches, McpCodexConfig.Status(_helper, config));
            // Compared with another helper path, moved.exe, the stored entry is outdated.
            Assert.Equal(Status.InstalledPathOutdated, McpCodexConfig.StatusIgnoringHelper(config, Path.Combine(_folder, "moved.exe")));

            Assert.Equal(McpServersConfigFile.RemoveOutcome.Removed, McpCodexConfig.Remove(config));
            // Removal also drops the blank line and trailing newline, so the file ends right after
            // "notes.exe".
            Assert.Equal("model = \"o4\"\n\n[mcp_servers.notes]\ncommand = \"notes.exe\"", File.ReadAllText(config));
        }

        [Fact]
        public void Codex_removal_stops_at_an_array_of_tables_after_the_server_table()
        {
            var config = Path.Combine(_folder, ".codex", McpCodexConfig.ConfigFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            const string profiles = "[[profiles]]\nname = \"work\"";
            // The server table comes first and a [[profiles]] array-of-tables header follows it.
            File.WriteAllText(config, McpCodexConfig.ServerTableToml(_helper) + "\n\n" + profiles + "\n");

            // Install treats the table as an existing entry, moves it below the profiles and
            // reports Updated.
            Assert.Equal(McpServersConfigFile.InstallOutcome.Updated, McpCodexConfig.Install(_helper, config));
            Assert.Equal(profiles + "\n\n" + McpCodexConfig.ServerTableToml(_helper) + "\n", File.ReadAllText(config));
            Assert.Equal(McpServersConfigFile.RemoveOutcome.Removed, McpCodexConfig.Remove(config));
            // Removal stops at the [[profiles]] header, so the profile lines remain.
            Assert.Equal(profiles, File.ReadAllText(config));
        }

        [Fact]
        public void Unusable_configs_are_refused_and_left_as_they_were()
        {
            var json = Path.Combine(_folder, "bad.json");
            // mcpServers is an array, not an object.
            File.WriteAllText(json, """{"mcpServers":["not","an","object"]}""");
            var toml = Path.Combine(_folder, "bad.toml");
            // mcp_servers is written as an inline table, which Install refuses.
            File.WriteAllText(toml, "mcp_servers = { OmniCaldenix = { command = \"x\" } }\n");

            // Status reports the bad JSON as unreadable while Install throws, and neither changes
            // a file.
            Assert.Equal(Status.ConfigUnreadable, McpClaudeDesktopConfig.Status(_helper, json));
            Assert.Throws<McpServersConfigFile.ConfigException>(() => McpClaudeDesktopConfig.Install(_helper, json));
            Assert.Throws<McpCodexConfig.ConfigException>(() => McpCodexConfig.Install(_helper, toml));
            // A helper path that does not exist, on the same bad file, also throws.
            Assert.Throws<McpServersConfigFile.ConfigException>(() => McpCursorConfig.Install(Path.Combine(_folder, "missing.exe"), json));
            Assert.Equal("""{"mcpServers":["not","an","object"]}""", File.ReadAllText(json));
            Assert.Equal("mcp_servers = { OmniCaldenix = { command = \"x\" } }\n", File.ReadAllText(toml));
        }
    }
}
