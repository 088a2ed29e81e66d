namespace SolvoZo.Paths;

internal static class PathValidation
{
    /// <summary>
    /// Accepts only a fully qualified path, because the helper's working directory is whatever the
    /// MCP client chose. The result is normalized ("C:\a\..\b" gives "C:\b"); on failure error
    /// says why and absolutePath is empty.
    /// </summary>
    public static bool TryResolveAbsolute(string? raw, out string absolutePath, out string? error)
    {
        absolutePath = string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Path is required.";
            return false;
        }

        var trimmed = raw.Trim();
        if (!Path.IsPathFullyQualified(trimmed))
        {
            error = "Path must be absolute: " + trimmed;
            return false;
        }

        try
        {
            absolutePath = Path.GetFullPath(trimmed);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "Path is invalid: " + ex.Message;
            return false;
        }
    }
}
