/*
 * Gives native engines a source path whose file name they accept. RequiresStaging flags a basename
 * that holds characters invalid in file names or one of several colon-like characters, or that
 * differs from its form after ConversionDestinationURL.SanitizeOutputBasename. Create then finds a
 * readable source file and hard-links or copies it under the sanitized name into the output
 * directory or a new temporary directory, exposing the result as PathForNative. Callers use
 * PathForNative while the native work runs and dispose afterwards, which deletes the temporary
 * directory or just the staged file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Convert2IDML.ConversionWizard;

namespace Convert2IDML.Utilities;

/// <summary>
/// Stages a source document at a filesystem path whose basename native engines accept.
/// </summary>
public sealed class NativeConversionSourceStaging : IDisposable
{
    /// <summary>
    /// Colon look-alikes, checked in addition to the platform's invalid file name characters.
    /// </summary>
    private static readonly char[] AdditionalUnsafeBasenameChars =
    {
        '：', '﹕', 'ː', '꞉', '∶'
    };

    private readonly string _stagedSourceFile;
    private readonly string _stagingDirectory;
    private bool _disposed;

    private NativeConversionSourceStaging(string pathForNative, string stagedSourceFile, string stagingDirectory)
    {
        PathForNative = pathForNative;
        _stagedSourceFile = stagedSourceFile;
        _stagingDirectory = stagingDirectory;
        // Both unstaged returns from Create pass null here, so WasStaged is false and Dispose has
        // nothing to delete.
        WasStaged = !string.IsNullOrEmpty(stagedSourceFile);
    }

    /// <summary>Path to pass to native engines and repair features.</summary>
    public string PathForNative { get; }

    /// <summary>True when a temporary copy/link of the source exists on disk.</summary>
    public bool WasStaged { get; }

    /// <summary>True when the basename contains unsafe characters or differs from its sanitized form.</summary>
    public static bool RequiresStaging(string sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath))
        {
            return false;
        }

        // Trailing separators are trimmed first, so "C:\docs\a.pdf\" still yields "a.pdf". A path
        // that is only separators gives an empty name and false.
        var fileName = Path.GetFileName(
            sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        var baseFileName = Path.GetFileNameWithoutExtension(fileName);
        if (BasenameContainsUnsafeCharacters(baseFileName))
        {
            return true;
        }

        // The extension is passed without its dot. A basename already equal to its sanitized form
        // needs no staging.
        var extension = Path.GetExtension(fileName).TrimStart('.');
        var sanitized = ConversionDestinationURL.SanitizeOutputBasename(baseFileName, extension, "idml");
        return !string.Equals(baseFileName, sanitized, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates a native-safe staging context. When staging is required, links or copies the readable
    /// source under a sanitized basename. When <paramref name="outputDirectory"/> is set, reuses it as
    /// the staging directory; otherwise a temporary directory is created.
    /// </summary>
    public static NativeConversionSourceStaging Create(string sourcePath, string? outputDirectory = null)
    {
        if (string.IsNullOrEmpty(sourcePath))
        {
            throw new ArgumentException("Source path is required.", nameof(sourcePath));
        }

        // Paths that need no staging are returned as given and not resolved, so a missing file
        // surfaces only in the native engine.
        if (!RequiresStaging(sourcePath))
        {
            return new NativeConversionSourceStaging(sourcePath, null, null);
        }

        // Resolution may return a different directory entry found by a name scan, and the staged
        // name is then built from that entry's name.
        var readablePath = ResolveReadableSourcePath(sourcePath);
        var fileName = Path.GetFileName(readablePath);
        var baseFileName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var extensionNoDot = extension.TrimStart('.');
        var sanitizedBase = ConversionDestinationURL.SanitizeOutputBasename(
            baseFileName, extensionNoDot, "idml");
        string? createdStagingDirectory = null;
        string stagedPath;
        var normalizedOutputDirectory = string.IsNullOrEmpty(outputDirectory)
            ? null
            : outputDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // A given output directory is created if missing and receives the staged file directly; no
        // temporary directory is made in that case.
        if (!string.IsNullOrEmpty(normalizedOutputDirectory))
        {
            Directory.CreateDirectory(normalizedOutputDirectory);
            stagedPath = Path.Combine(normalizedOutputDirectory, sanitizedBase + extension);
        }
        else
        {
            // A fresh GUID folder under the temp path keeps concurrent stagings apart.
            createdStagingDirectory = Path.Combine(
                Path.GetTempPath(),
                "TalveviaNativeStaging",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(createdStagingDirectory);
            stagedPath = Path.Combine(createdStagingDirectory, sanitizedBase + extension);
        }

        // When the readable file already sits at the staged path, compared ignoring case, it is
        // used in place and not marked staged, so Dispose will not delete it.
        if (string.Equals(
            Path.GetFullPath(readablePath),
            Path.GetFullPath(stagedPath),
            StringComparison.OrdinalIgnoreCase))
        {
            return new NativeConversionSourceStaging(readablePath, null, null);
        }

        try
        {
            // A leftover file with the staged name is removed first, because the hard link and
            // both copy routes fail when the target exists.
            if (File.Exists(stagedPath))
            {
                File.Delete(stagedPath);
            }

            // A hard link avoids copying the data, but it works only on the same volume; when it
            // fails the file is copied.
            if (!TryCreateHardLink(stagedPath, readablePath))
            {
                CopySourceFile(readablePath, stagedPath);
            }
        }
        catch
        {
            // On failure only what this call created is removed: the whole temporary directory, or
            // in a caller's output directory just the staged file. The exception is then rethrown.
            if (createdStagingDirectory != null)
                TryDeleteDirectory(createdStagingDirectory);
            else
                TryDeleteFile(stagedPath);
            throw;
        }

        return new NativeConversionSourceStaging(stagedPath, stagedPath, createdStagingDirectory);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // A temporary directory is removed with everything in it. With an output directory only
        // the staged file goes and the directory stays.
        if (!string.IsNullOrEmpty(_stagingDirectory))
        {
            TryDeleteDirectory(_stagingDirectory);
        }
        else
        {
            TryDeleteFile(_stagedSourceFile);
        }
    }

    public static bool BasenameContainsUnsafeCharacters(string basename)
    {
        if (string.IsNullOrEmpty(basename))
        {
            return false;
        }

        // Path.GetInvalidFileNameChars depends on the platform; on Windows it includes ':', so a
        // basename like "a:b" is unsafe there.
        if (basename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return true;
        }

        return basename.IndexOfAny(AdditionalUnsafeBasenameChars) >= 0;
    }

    /// <summary>Resolves a readable source: raw path, then directory scan for the exact or sanitized basename.</summary>
    public static string ResolveReadableSourcePath(string sourcePath)
    {
        try
        {
            if (File.Exists(sourcePath))
            {
                return sourcePath;
            }
        }
        catch (Exception)
        {
            // invalid path for File.Exists — try scan below
        }

        var directory = Path.GetDirectoryName(sourcePath);
        var fileName = Path.GetFileName(sourcePath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName) || !Directory.Exists(directory))
        {
            throw new FileNotFoundException(
                "Source file not found for native path staging.", sourcePath);
        }

        // The first scan matches the given name ignoring case and returns the name the file system
        // reports for it.
        foreach (var filePath in Directory.EnumerateFiles(directory))
        {
            if (string.Equals(Path.GetFileName(filePath), fileName, StringComparison.OrdinalIgnoreCase))
            {
                return filePath;
            }
        }

        // The second scan looks for a file already saved under the sanitized name plus the
        // original extension.
        var baseFileName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var sanitizedBase = ConversionDestinationURL.SanitizeOutputBasename(
            baseFileName, extension.TrimStart('.'), "idml");
        var sanitizedFileName = sanitizedBase + extension;
        foreach (var filePath in Directory.EnumerateFiles(directory))
        {
            if (string.Equals(
                Path.GetFileName(filePath), sanitizedFileName, StringComparison.OrdinalIgnoreCase))
            {
                return filePath;
            }
        }

        throw new FileNotFoundException(
            "Source file not found for native path staging (colon/ADS path resolution failed).",
            sourcePath);
    }

    private static void CopySourceFile(string sourcePath, string destinationPath)
    {
        // Tries the Windows copy API first, refusing to overwrite. If it reports failure,
        // File.Copy retries, also without overwriting.
        if (CopyFileW(sourcePath, destinationPath, bFailIfExists: true))
        {
            return;
        }

        File.Copy(sourcePath, destinationPath, overwrite: false);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CopyFileW(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

    private static bool TryCreateHardLink(string newPath, string existingPath)
    {
        try
        {
            // Any exception, such as the API being unavailable, is reported as false, so the
            // caller falls back to copying.
            return CreateHardLinkW(newPath, existingPath, IntPtr.Zero);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Null or empty paths are ignored; unstaged instances rely on this in Dispose.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // best effort
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception)
        {
            // best effort
        }
    }
}
