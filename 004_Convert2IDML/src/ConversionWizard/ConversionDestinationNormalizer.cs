using System;
using System.IO;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// A native reader writes "&lt;output folder&gt;/&lt;source basename&gt;.idml". These checks put that file at
/// the path the caller asked for. Used by the conversion worker and the app, so it uses no WPF.
/// </summary>
public static class ConversionDestinationNormalizer
{
    /// <summary>
    /// Succeeds when <paramref name="destinationPath"/> holds the output after the reader ran. A
    /// reader output under another name in the same folder is moved there; an existing destination
    /// is replaced only with <paramref name="overwrite"/>.
    /// </summary>
    public static bool TryEnsureDestinationExists(string sourcePath, string destinationPath, bool overwrite, out string error)
    {
        error = null;
        if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destinationPath))
        {
            error = "Missing source or destination path";
            return false;
        }

        var readerOutput = ReaderOutputBesides(sourcePath, destinationPath);
        if (readerOutput == null)
        {
            if (File.Exists(destinationPath))
            {
                return true;
            }

            error = "Converted file was not found at the resolved destination";
            return false;
        }

        try
        {
            if (File.Exists(destinationPath))
            {
                if (!overwrite)
                {
                    error = $"Destination already exists: {destinationPath}";
                    return false;
                }

                File.Delete(destinationPath);
            }

            File.Move(readerOutput, destinationPath);
            return true;
        }
        catch (Exception ex)
        {
            error = $"Unable to move '{readerOutput}' to '{destinationPath}': {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// The same for the main window, which knows only the output folder: the IDML ends up at
    /// <see cref="ConversionDestinationURL.IdmlLeafPathInDirectory"/>, returned in
    /// <paramref name="finalIdmlPath"/>.
    /// </summary>
    public static bool TryEnsureIdmlInOutputDirectory(
        string sourcePath,
        string outputDirectory,
        bool overwrite,
        out string finalIdmlPath,
        out string error)
    {
        finalIdmlPath = ConversionDestinationURL.IdmlLeafPathInDirectory(outputDirectory, sourcePath);
        if (finalIdmlPath == null)
        {
            error = "Unable to resolve destination path";
            return false;
        }

        return TryEnsureDestinationExists(sourcePath, finalIdmlPath, overwrite, out error);
    }

    /// <summary>The reader's output named after the raw source basename, when it differs from the destination.</summary>
    private static string ReaderOutputBesides(string sourcePath, string destinationPath)
    {
        var folder = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }

        try
        {
            var candidate = Path.Combine(
                folder,
                Path.GetFileNameWithoutExtension(sourcePath) + Path.GetExtension(destinationPath));
            var sameFile = string.Equals(
                Path.GetFullPath(candidate), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase);
            return !sameFile && File.Exists(candidate) ? candidate : null;
        }
        catch (Exception)
        {
            // A basename the file system refuses cannot have been written by the reader.
            return null;
        }
    }
}
