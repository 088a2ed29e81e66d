using System.IO.Compression;
using ConvertToInDesign;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Wpf.License;
using SolvoZo.Formats;
using SolvoZo.License;
using SolvoZo.Paths;

namespace SolvoZo.Convert;

internal sealed class ConvertEngine
{
    public object Run(ConvertRequest request, CancellationToken cancellationToken, Action<double, string>? reportProgress)
    {
        if (!PathValidation.TryResolveAbsolute(request.Source, out var source, out var sourceError))
            return Fail("invalid_source", sourceError!);

        if (!File.Exists(source))
            return Fail("invalid_source", "Source path does not exist or is not a file.");

        if (!PathAllowlist.IsPathAllowed(source))
            return Fail("allowlist_rejected", "Source path is outside CALDENIX_MCP_ALLOWED_ROOTS.");

        string destinationDir;
        if (string.IsNullOrWhiteSpace(request.Destination))
        {
            destinationDir = Path.GetDirectoryName(source) ?? string.Empty;
        }
        else if (!PathValidation.TryResolveAbsolute(request.Destination, out destinationDir, out var destError))
        {
            return Fail("invalid_destination", destError!);
        }

        if (!Directory.Exists(destinationDir))
            return Fail("invalid_destination", "Destination directory must already exist.");

        if (!PathAllowlist.IsPathAllowed(destinationDir))
            return Fail("allowlist_rejected", "Destination path is outside CALDENIX_MCP_ALLOWED_ROOTS.");

        if (!IsDirectoryWritable(destinationDir))
            return Fail("permission_denied", "Destination directory is not writable.");

        if (cancellationToken.IsCancellationRequested)
            return Fail("cancelled", "Conversion was cancelled.");

        var eval = HeadlessLicenseGate.Evaluate();
        var preflight = HeadlessLicenseGate.ConvertPreflightError(eval, request.Formats);
        if (preflight != null)
            return preflight;

        var certId = eval.CertificateId ?? string.Empty;

        var outputFolder = ResolveOutputFolder(source, destinationDir, request);
        try
        {
            Directory.CreateDirectory(outputFolder);
        }
        catch (Exception ex)
        {
            return Fail("permission_denied", $"Unable to create output folder: {ex.Message}");
        }

        var outputLeaves = new List<string>();
        var formatCount = request.Formats.Count;
        double lastOverall = 0;

        for (var i = 0; i < formatCount; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                return PartialFail("cancelled", "Conversion was cancelled.", source, outputFolder, request.Formats, outputLeaves);

            var format = request.Formats[i];
            var slot = i;

            void OnInner(int pct)
            {
                // Maps one format's 0-100 progress into its share of the whole run. With 2
                // formats, slot 1 at 50% gives (1 + 0.5) / 2 * 100 = 75.
                var overall = (slot + Math.Clamp(pct, 0, 100) / 100.0) / formatCount * 100.0;
                // Progress only moves forward, so a native callback that reports a lower
                // percentage never makes the overall value step back.
                if (overall < lastOverall) overall = lastOverall;
                lastOverall = overall;
                reportProgress?.Invoke(overall, $"Converting {format}");
            }

            // Formats were normalized during parsing. Any id without a branch here gets -1000,
            // which is reported below as an unsupported or invalid source.
            int status = format switch
            {
                "idml" => NativeConverters.ConvertToIdml(
                    source,
                    outputFolder,
                    certId,
                    request.LoResPreviews,
                    request.Relink,
                    OnInner,
                    request.AllLayouts),
                "mzjson" => NativeConverters.ConvertToMzjson(
                    source,
                    outputFolder,
                    certId,
                    request.LoResPreviews,
                    request.Relink,
                    OnInner,
                    request.AllLayouts),
                _ => -1000
            };

            // A -2 status counts as a password failure only for PDF sources. For other inputs it
            // goes through the general status check below.
            if (status == -2 &&
                source.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return PartialFail("password_unsupported", "Password-protected PDFs are unsupported in v1.", source, outputFolder, request.Formats, outputLeaves);
            }

            // This check runs again after the native call, because a cancel that arrives during a
            // long conversion is only seen once the call returns.
            if (cancellationToken.IsCancellationRequested)
                return PartialFail("cancelled", "Conversion was cancelled.", source, outputFolder, request.Formats, outputLeaves);

            // Some non-zero statuses count as warnings and still succeed. The shared classifier
            // decides which ones, not a simple zero test.
            if (!ConversionNativeWarningStatuses.IsSuccessStatus(status))
            {
                var msg = status == -1000
                    ? "Unsupported or invalid source file for conversion."
                    : $"Conversion failed (status {status}).";
                return PartialFail("conversion_failed", msg, source, outputFolder, request.Formats, outputLeaves);
            }

            // A success status alone is not enough. At least one expected file must exist on disk,
            // or the format is reported as failed.
            var artifacts = CollectOutputLeaves(source, outputFolder, format);
            if (artifacts.Count == 0)
            {
                return PartialFail(
                    "conversion_failed",
                    $"Converted {format} output was not found.",
                    source,
                    outputFolder,
                    request.Formats,
                    outputLeaves);
            }

            outputLeaves.AddRange(artifacts);
            // Pins progress to the exact format boundary. An inner callback that never reached
            // 100% still ends at (i + 1) / n * 100.
            lastOverall = (i + 1.0) / formatCount * 100.0;
            reportProgress?.Invoke(lastOverall, $"Finished {format}");
        }

        if (request.Zip)
        {
            try
            {
                // The zip sits next to the output folder, not inside it, so the archive never
                // includes itself.
                var zipPath = UniquePath(Path.Combine(
                    Path.GetDirectoryName(outputFolder) ?? destinationDir,
                    Path.GetFileName(outputFolder) + ".zip"));
                // UniquePath already picked a name that did not exist. This delete only matters if
                // the file appeared in the meantime.
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                // Release shared-file handles from native PDF/IDML extraction before zipping.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                Thread.Sleep(250);

                // If the zip cannot be created, the output folder stays in place and the error
                // returns the leaves gathered so far.
                CreateZipWithRetry(outputFolder, zipPath);
                // Both the zip and the individual leaf paths are reported. The leaves point into
                // the folder that is deleted on the next line.
                outputLeaves.Add(zipPath);
                // Failure to delete is ignored, so a successful zip can leave the folder behind.
                TryDeleteDirectory(outputFolder);
            }
            catch (Exception ex)
            {
                return PartialFail("zip_error", ex.Message, source, outputFolder, request.Formats, outputLeaves);
            }
        }

        return new
        {
            ok = true,
            status = "success",
            source,
            destination = outputFolder,
            formats = request.Formats,
            outputs = outputLeaves
        };
    }

    /// <summary>
    /// With Subfolder off, output goes straight into the destination directory and may overwrite
    /// existing files there.
    /// </summary>
    private static string ResolveOutputFolder(string source, string destinationDir, ConvertRequest request)
    {
        if (!request.Subfolder)
            return destinationDir;

        var stem = Path.GetFileNameWithoutExtension(source);
        // The folder name joins the source stem with each format's token, in request order.
        // Existing files and folders are never reused.
        var tokenPart = string.Join("-", request.Formats.Select(ConversionFormats.SubfolderToken));
        var folderName = $"{stem}_{tokenPart}";
        var candidate = Path.Combine(destinationDir, folderName);
        if (!Directory.Exists(candidate) && !File.Exists(candidate))
            return candidate;

        // Tries suffixes _1 to _999 first, then falls back to a GUID, so a name is always returned
        // even when every suffix is taken.
        for (var n = 1; n < 1000; n++)
        {
            candidate = Path.Combine(destinationDir, $"{folderName}_{n}");
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
                return candidate;
        }

        return Path.Combine(destinationDir, $"{folderName}_{Guid.NewGuid():N}");
    }

    /// <summary>
    /// Up to 8 attempts, with linear backoff of 150, 300 … 1200 ms, about 5.4 s in total. Only IO
    /// and access errors are retried; any other exception fails at once.
    /// </summary>
    private static void CreateZipWithRetry(string outputFolder, string zipPath)
    {
        Exception? lastError = null;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                CreateZipSharingReads(outputFolder, zipPath);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                Thread.Sleep(150 * (attempt + 1));
            }
        }

        // lastError is always set after the loop. The fallback only keeps the throw expression
        // non-null.
        throw lastError ?? new IOException($"Unable to create zip at {zipPath}");
    }

    private static void CreateZipSharingReads(string outputFolder, string zipPath)
    {
        // Trailing separators are trimmed so the prefix has exactly one separator, and entry names
        // come out relative with no leading slash.
        var rootPath = Path.GetFullPath(outputFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = rootPath + Path.DirectorySeparatorChar;

        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(outputFolder, "*", SearchOption.AllDirectories))
        {
            var fullPath = Path.GetFullPath(file);
            // Skips any enumerated path that does not resolve under the root.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            // Zip entries use forward slashes whatever the platform separator is.
            var entryName = fullPath.Substring(prefix.Length).Replace('\\', '/');
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            // Opening with ReadWrite | Delete sharing lets the zip read files that another handle
            // still holds open.
            using var source = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var destination = entry.Open();
            source.CopyTo(destination);
        }
    }

    /// <summary>
    /// Best effort only: five tries with 100-500 ms waits, and the last failure is dropped
    /// silently.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, recursive: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(100 * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// Returns the file named exactly stem + extension first, then any stem[...] variants sorted by
    /// name. Both the format test and the de-duplication ignore case.
    /// </summary>
    internal static IReadOnlyList<string> CollectOutputLeaves(string source, string outputFolder, string format)
    {
        var ext = format.Equals("mzjson", StringComparison.OrdinalIgnoreCase)
            ? ".mzjson"
            : ".idml";

        var stem = Path.GetFileNameWithoutExtension(source);
        var leaves = new List<string>();
        // An empty stem would match unrelated files, so it returns no leaves.
        if (!Directory.Exists(outputFolder) || string.IsNullOrEmpty(stem))
            return leaves;

        var primary = Path.Combine(outputFolder, stem + ext);
        if (File.Exists(primary))
            leaves.Add(primary);

        // Brackets are literal in the search pattern, so this matches names like "stem[2].idml".
        foreach (var pattern in new[] { stem + "[*]" + ext })
        {
            foreach (var path in Directory.EnumerateFiles(outputFolder, pattern)
                         .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
            {
                if (!leaves.Contains(path, StringComparer.OrdinalIgnoreCase))
                    leaves.Add(path);
            }
        }

        return leaves;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
            return path;

        var dir = Path.GetDirectoryName(path) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var n = 1; n < 1000; n++)
        {
            var candidate = Path.Combine(dir, $"{stem}_{n}{ext}");
            if (!File.Exists(candidate))
                return candidate;
        }

        return Path.Combine(dir, $"{stem}_{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Writes and deletes a uniquely named probe file. Any failure, of any kind, counts as not
    /// writable.
    /// </summary>
    private static bool IsDirectoryWritable(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, $".caldenix_mcp_write_{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static object Fail(string code, string message) => new
    {
        ok = false,
        status = "error",
        code,
        message
    };

    /// <summary>
    /// Errors raised after the output folder exists also carry source, folder, formats and the
    /// leaves produced so far, so the caller can find partial results.
    /// </summary>
    private static object PartialFail(
        string code,
        string message,
        string source,
        string destination,
        IReadOnlyList<string> formats,
        IReadOnlyList<string> outputs) => new
    {
        ok = false,
        status = "error",
        code,
        message,
        source,
        destination,
        formats,
        outputs
    };
}
