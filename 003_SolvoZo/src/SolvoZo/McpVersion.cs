namespace SolvoZo;

internal static class McpVersion
{
    /// <summary>
    /// The helper's assembly version as major.minor.build, reported in the initialize reply.
    /// </summary>
    public static string HelperVersion { get; } =
        typeof(McpVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
