/*
 * Carries one conversion request from input checks to the final result. It resolves and allowlists
 * the source and destination, probes that the destination is writable and runs the license
 * preflight. It then calls a native converter once per requested format into a single output
 * folder, collecting the files each produced and reporting progress that only rises, and can
 * optionally zip the results. Every outcome is an anonymous object with ok, status and errorCode;
 * once the output folder exists, failures use PartialFail so outputs made so far are still
 * reported. The cancellation token is only polled between steps and is not handed to the
 * converters.
 */
using System.IO.Compression;
using SolvoZo.Formats;
using SolvoZo.License;
using SolvoZo.Paths;

namespace SolvoZo.Convert;

internal sealed class ConvertEngine
{
    public object Run(
        ConvertRequest request,
        CancellationToken cancellationToken,
        Action<double, string>? reportProgress)
    {
        // Read once because the progress math divides by it. With no formats the loop is skipped
        // and the run reports success with no converted files.
        var formatCount = request.Formats.Count;
        if (!PathValidation.TryResolveAbsolute(request.Source, out var sourcePath, out var sourceError))
            return Fail("invalid_source", sourceError);
        if (!File.Exists(sourcePath))
            return Fail("invalid_source", "Source path does not exist or is not a file.");
        if (!PathAllowlist.IsPathAllowed(sourcePath))
            return Fail("allowlist_rejected", "Source path is outside CALDENIX_MCP_ALLOWED_ROOTS.");

        string destinationDir;
        if (string.IsNullOrWhiteSpace(request.Destination))
        {
            // A blank destination means the source's own directory. A path with no parent gives an
            // empty string, which then fails the Directory.Exists check as invalid_destination.
            destinationDir = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        }
        else if (!PathValidation.TryResolveAbsolute(request.Destination, out destinationDir, out var destinationError))
        {
            return Fail("invalid_destination", destinationError);
        }

        if (!Directory.Exists(destinationDir))
            return Fail("invalid_destination", "Destination directory must already exist.");
        if (!PathAllowlist.IsPathAllowed(destinationDir))
            return Fail("allowlist_rejected", "Destination path is outside CALDENIX_MCP_ALLOWED_ROOTS.");
        if (!IsDirectoryWritable(destinationDir))
            return Fail("permission_denied", "Destination directory is not writable.");
        // Checked before the license step, so a request that is already cancelled does no license
        // evaluation or folder creation.
        if (cancellationToken.IsCancellationRequested)
            return Fail("cancelled", "Conversion was cancelled.");

        // The license is evaluated once per request. Its certificate id is passed to every
        // converter call, or an empty string when there is none.
        var evaluation = HeadlessLicenseGate.Evaluate();
        var licensePayload = HeadlessLicenseGate.ConvertPreflightError(
            evaluation,
            request.Formats);
        if (licensePayload is not null)
            return licensePayload;

        var certificateId = evaluation.CertificateId ?? string.Empty;
        // Either the destination itself or a new, not yet existing subfolder. It is created here
        // so that a failure surfaces as permission_denied before any conversion.
        var outputFolder = ResolveOutputFolder(sourcePath, destinationDir, request);
        try
        {
            Directory.CreateDirectory(outputFolder);
        }
        catch (Exception ex)
        {
            return Fail("permission_denied", "Unable to create output folder: " + ex.Message);
        }

        var outputs = new List<string>();
        double lastOverall = 0;
        for (var formatIndex = 0; formatIndex < formatCount; formatIndex++)
        {
            if (cancellationToken.IsCancellationRequested)
                return PartialFail("cancelled", "Conversion was cancelled.", sourcePath, outputFolder, request.Formats, outputs);

            var format = request.Formats[formatIndex];
            int status;

            // Overall percent = (formatIndex + pct/100) / formatCount * 100. Example: with 2
            // formats and the second at 50%, (1 + 0.5) / 2 * 100 = 75. It never steps back, so a
            // reader that reports a lower percentage keeps the last value.
            void OnFormatProgress(int pct)
            {
                lastOverall = Math.Max(lastOverall, (formatIndex + Math.Clamp(pct, 0, 100) / 100d) / formatCount * 100d);
                reportProgress?.Invoke(lastOverall, "Converting " + format);
            }

            switch (format)
            {
                case "idml":
                    status = NativeConverters.ConvertToIdml(
                        sourcePath,
                        outputFolder,
                        certificateId,
                        request.LoResPreviews,
                        request.Relink,
                        OnFormatProgress,
                        request.AllLayouts);
                    break;
                case "mzjson":
                    status = NativeConverters.ConvertToMzjson(
                        sourcePath,
                        outputFolder,
                        certificateId,
                        request.LoResPreviews,
                        request.Relink,
                        OnFormatProgress,
                        request.AllLayouts);
                    break;
                default:
                    // -1000 marks a format with no converter here and is reported below as an
                    // unsupported or invalid source.
                    status = -1000;
                    break;
            }
            // The password status is only named as such for .pdf sources. For other sources it
            // goes through the generic success check below.
            if (status == NativeConverters.PasswordProtectedStatus && sourcePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return PartialFail("password_unsupported", "Password-protected PDFs are unsupported in v1.", sourcePath, outputFolder, request.Formats, outputs);
            // Checked again after the converter returns, so a cancel that arrived during
            // conversion reports cancelled and this format's files are left out of outputs.
            if (cancellationToken.IsCancellationRequested)
                return PartialFail("cancelled", "Conversion was cancelled.", sourcePath, outputFolder, request.Formats, outputs);
            // A failed format ends the whole request; files from formats finished earlier stay in
            // the payload's outputs.
            if (!Convert2IDML.ConversionWizard.ConversionNativeWarningStatuses.IsSuccessStatus(status))
            {
                var detail = status == -1000
                    ? "Unsupported or invalid source file for conversion."
                    : $"Conversion failed (status {status}).";
                return PartialFail("conversion_failed", detail, sourcePath, outputFolder, request.Formats, outputs);
            }

            // A converter that reports success but leaves no matching file is still treated as a
            // failure.
            var outputLeaves = CollectOutputLeaves(sourcePath, outputFolder, format);
            if (outputLeaves.Count == 0)
                return PartialFail("conversion_failed", "Converted " + format + " output was not found.", sourcePath, outputFolder, request.Formats, outputs);

            outputs.AddRange(outputLeaves);
            // Progress ends each format exactly at its boundary, even when the reader never
            // reported 100%.
            lastOverall = (formatIndex + 1d) / formatCount * 100d;
            reportProgress?.Invoke(lastOverall, "Finished " + format);
        }

        if (request.Zip)
        {
            try
            {
                // The zip is placed in the destination and named after the output folder (or the
                // folder it would have had), with a free name chosen by UniquePath.
                var zipPath = UniquePath(Path.Combine(destinationDir, (request.Subfolder ? Path.GetFileName(outputFolder) : OutputFolderName(sourcePath, request)) + ".zip"));
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
                // Release shared-file handles from native PDF/IDML extraction before zipping.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                Thread.Sleep(250);
                // A created subfolder is zipped whole. Without one, outputFolder is the destination
                // itself, so only this conversion's outputs go into the zip.
                CreateZipWithRetry(outputFolder, request.Subfolder ? Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories) : outputs.ToArray(), zipPath);
                // The created subfolder is deleted, and the result then names the zip alone; a
                // folder that cannot be deleted stays.
                if (request.Subfolder)
                {
                    TryDeleteDirectory(outputFolder);
                    outputs.Clear();
                    outputFolder = destinationDir;
                }
                outputs.Add(zipPath);
            }
            catch (Exception ex)
            {
                return PartialFail("zip_error", ex.Message, sourcePath, outputFolder, request.Formats, outputs);
            }
        }

        // On success, destination is the folder holding the outputs, or the destination directory
        // when a zipped subfolder was removed.
        return new
        {
            ok = true,
            status = "success",
            source = sourcePath,
            destination = outputFolder,
            formats = request.Formats,
            outputs
        };
    }

    /// <summary>
    /// Without a subfolder, files go straight into the destination. Otherwise the base name is
    /// tried, then name_1 through name_999, then a GUID suffix. A name taken by either a file or a
    /// folder is skipped, so an existing report_idml gives report_idml_1.
    /// </summary>
    private static string ResolveOutputFolder(
        string source,
        string destinationDir,
        ConvertRequest request)
    {
        if (!request.Subfolder)
            return destinationDir;

        var candidateName = OutputFolderName(source, request);
        var candidate = Path.Combine(destinationDir, candidateName);
        if (!Directory.Exists(candidate) && !File.Exists(candidate))
            return candidate;

        for (var i = 1; i < 1000; i++)
        {
            var next = Path.Combine(destinationDir, $"{candidateName}_{i}");
            if (!Directory.Exists(next) && !File.Exists(next))
                return next;
        }

        return Path.Combine(destinationDir, $"{candidateName}_{Guid.NewGuid():N}");
    }

    /// <summary>
    /// Source base name plus the format tokens joined with hyphens in request order: report.pdf
    /// with idml then mzjson gives report_idml-mzjson.
    /// </summary>
    private static string OutputFolderName(string source, ConvertRequest request) =>
        Path.GetFileNameWithoutExtension(source) + "_" + string.Join("-", request.Formats.Select(ConversionFormats.SubfolderToken));

    /// <summary>
    /// Returns the source base name with the format's extension first, then its per-layout files
    /// stem[...].ext sorted by name (both compared without case). Only when neither exists does it
    /// fall back to the newest matching file in the folder. A missing folder or an empty stem gives
    /// no leaves.
    /// </summary>
    internal static IReadOnlyList<string> CollectOutputLeaves(string source, string outputFolder, string format)
    {
        // Any format other than mzjson is looked up with the .idml extension.
        var projectExtension = format.Equals("mzjson", StringComparison.OrdinalIgnoreCase)
            ? ".mzjson"
            : ".idml";
        var stem = Path.GetFileNameWithoutExtension(source);
        var leaves = new List<string>();
        if (!Directory.Exists(outputFolder) || string.IsNullOrEmpty(stem))
            return leaves;
        var preferred = Path.Combine(outputFolder, stem + projectExtension);
        if (File.Exists(preferred))
            leaves.Add(preferred);

        // Square brackets are literal in .NET search patterns, so for stem report this matches
        // names such as report[Layout 2].idml.
        foreach (var path in Directory.EnumerateFiles(outputFolder, stem + "[*]" + projectExtension)
                     .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
        {
            if (!leaves.Contains(path, StringComparer.OrdinalIgnoreCase))
                leaves.Add(path);
        }

        if (leaves.Count > 0)
            return leaves;

        // At most one file is returned here, chosen by latest write time and not tied to the stem.
        return Directory.GetFiles(outputFolder, "*" + projectExtension)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(1)
            .ToList();
    }

    /// <summary>
    /// Up to 8 attempts, waiting 150, 300, ... 1200 ms after each failure, about 5.4 s in all. Only
    /// IO and access errors are retried. Anything else propagates at once, and Run reports it as
    /// zip_error, as it does the last retried error.
    /// </summary>
    private static void CreateZipWithRetry(string outputFolder, IReadOnlyList<string> files, string zipPath)
    {
        Exception? lastError = null;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                // A zip left by a failed attempt is removed so the next attempt starts from
                // scratch.
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
                CreateZipSharingReads(outputFolder, files, zipPath);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                Thread.Sleep(150 * (attempt + 1));
            }
        }

        throw lastError ?? new IOException("Unable to create zip at " + zipPath);
    }

    /// <summary>
    /// Entry names are relative to the folder with forward slashes. Files are opened with
    /// ReadWrite | Delete sharing, so a file another handle still holds open can be read.
    /// </summary>
    private static void CreateZipSharingReads(string outputFolder, IReadOnlyList<string> files, string zipPath)
    {
        // The trailing separator keeps a sibling such as C:\out2 from matching folder C:\out. With
        // that folder, C:\out\sub\a.idml becomes entry sub/a.idml.
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputFolder)) + Path.DirectorySeparatorChar;
        // The archive is disposed when the method exits, even on an exception, so the zip file is
        // closed before the retry loop deletes and rebuilds it.
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var file in files)
        {
            var fullPath = Path.GetFullPath(file);
            // Files outside the folder are skipped without error.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var entry = archive.CreateEntry(fullPath.Substring(prefix.Length).Replace('\\', '/'), CompressionLevel.Optimal);
            using var source = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var destination = entry.Open();
            source.CopyTo(destination);
        }
    }

    /// <summary>
    /// Five attempts with waits of 100 to 500 ms, about 1.5 s in all. If all of them fail, the
    /// folder stays and no error is raised.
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
    /// Returns the path unchanged if it is free. Otherwise it inserts _1 through _999 before the
    /// extension (out.zip becomes out_1.zip), with a GUID as last resort.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
            return path;
        var dir = Path.GetDirectoryName(path) ?? ".";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 1; i < 1000; i++)
        {
            var next = Path.Combine(dir, $"{name}_{i}{ext}");
            if (!File.Exists(next))
                return next;
        }

        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Writes and deletes a randomly named probe file in the directory; any exception yields false.
    /// </summary>
    internal static bool IsDirectoryWritable(string directory)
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

    private static object Fail(string code, string message) =>
        new { ok = false, status = "error", errorCode = code, message };

    /// <summary>
    /// Same shape as Fail plus source, destination, formats and the outputs collected so far.
    /// </summary>
    private static object PartialFail(
        string code,
        string message,
        string? source,
        string? destination,
        IReadOnlyList<string>? formats,
        IReadOnlyList<string> outputs) =>
        new
        {
            ok = false,
            status = "error",
            errorCode = code,
            message,
            source,
            destination,
            formats,
            outputs
        };
}
