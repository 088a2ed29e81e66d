/*
 * Points the shared JSON MCP config routines at `mcp.json` under the user's `.cursor` folder.
 * Status, Install and the copy text all pass the CursorCmdC launch shape.
 */
using System.IO;

namespace Convert2IDML.Mcp;

/// <summary>
/// Cursor global MCP config (<c>~/.cursor/mcp.json</c>).
/// </summary>
public static class McpCursorConfig
{
    public const string ConfigFileName = "mcp.json";
    private const McpServersConfigFile.LaunchShape Shape = McpServersConfigFile.LaunchShape.CursorCmdC;

    public static string DefaultConfigPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".cursor",
            ConfigFileName);

    /// <summary>
    /// A caller-supplied path overrides the default profile location.
    /// </summary>
    public static McpServersConfigFile.InstallStatus Status(string helperPath, string? configPath = null) =>
        McpServersConfigFile.Status(configPath ?? DefaultConfigPath(), helperPath, McpServersConfigFile.LaunchShape.CursorCmdC);

    public static McpServersConfigFile.InstallOutcome Install(string helperPath, string? configPath = null) =>
        McpServersConfigFile.Install(helperPath, configPath ?? DefaultConfigPath(), McpServersConfigFile.LaunchShape.CursorCmdC);

    /// <summary>
    /// Remove is the one call made without a launch shape; it takes only the path.
    /// </summary>
    public static McpServersConfigFile.RemoveOutcome Remove(string? configPath = null) =>
        McpServersConfigFile.Remove(configPath ?? DefaultConfigPath());

    public static string BuildCopyConfigJson(string helperPath) =>
        McpServersConfigFile.BuildCopyConfigJson(helperPath, McpServersConfigFile.LaunchShape.CursorCmdC);
}
