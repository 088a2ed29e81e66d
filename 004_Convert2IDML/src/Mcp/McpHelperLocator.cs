using System.IO;

namespace Convert2IDML.Mcp;

/// <summary>
/// Bundled MCP stdio helper <c>OmniCaldenixMCPServer.exe</c> beside the app.
/// </summary>
public static class McpHelperLocator
{
    public const string HelperFileName = "OmniCaldenixMCPServer.exe";
    public const string ServerKey = "OmniCaldenix";

    /// <summary>Legacy MCP JSON/TOML keys removed during Install migration.</summary>
    public static readonly string[] LegacyMcpServerKeys =
    {
        "caldenix-mcp",
        "caldenix-conversion",
        "omnimarkz-mcp",
    };

    public static string? ResolveHelperPath(string? baseDirectory = null)
    {
        // A blank baseDirectory falls back to the app's own directory.
        var root = string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : baseDirectory;
        var path = Path.Combine(root, HelperFileName);
        if (!File.Exists(path))
            return null;

        // Null means the helper is absent; found paths come back standardized so they compare
        // reliably against stored commands.
        return McpServersConfigFile.StandardizedPath(path);
    }
}
