using SolvoZo.Convert;

namespace SolvoZo.Paths;

internal static class PathProbe
{
    /// <summary>
    /// Reports what convert_file would make of a path, by the same rules ConvertEngine applies:
    /// a source must be an existing file, a destination an existing writable directory, both
    /// inside the allowlist. A path that cannot be resolved or lies outside the allowlist gives
    /// an error payload, so nothing is told about places the helper may not touch.
    /// </summary>
    public static object Probe(string? path)
    {
        if (!PathValidation.TryResolveAbsolute(path, out var fullPath, out var error))
            return new { ok = false, status = "error", errorCode = "invalid_path", message = error };
        if (!PathAllowlist.IsPathAllowed(fullPath))
            return new { ok = false, status = "error", errorCode = "allowlist_rejected", message = "Path is outside CALDENIX_MCP_ALLOWED_ROOTS." };

        var isFile = File.Exists(fullPath);
        var isDirectory = Directory.Exists(fullPath);
        return new
        {
            ok = true,
            path = fullPath,
            exists = isFile || isDirectory,
            isFile,
            isDirectory,
            sizeBytes = isFile ? new FileInfo(fullPath).Length : (long?)null,
            extension = isFile ? Path.GetExtension(fullPath) : null,
            usableAsSource = isFile,
            usableAsDestination = isDirectory && ConvertEngine.IsDirectoryWritable(fullPath)
        };
    }
}
