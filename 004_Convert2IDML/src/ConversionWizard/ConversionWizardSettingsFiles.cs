/*
 * Decides where the wizard settings file is read and written. The file in the local-low product
 * folder is preferred. A file found only in the Documents product folder is moved there once. If
 * that move fails, the Documents copy is read and writing is turned off.
 */
using System.IO;

namespace Convert2IDML.ConversionWizard;

public static class ConversionWizardSettingsFiles
{
    public const string FileName = "conversionWizardSettings.json";

    public readonly struct Resolution
    {
        public Resolution(string readPath, string localLowPath, bool allowWrite)
        {
            ReadPath = readPath;
            LocalLowPath = localLowPath;
            AllowWrite = allowWrite;
        }

        public string ReadPath { get; }
        public string LocalLowPath { get; }
        public bool AllowWrite { get; }
    }

    public static Resolution Resolve(string localLowProductDirectory, string documentsProductDirectory)
        => Resolve(localLowProductDirectory, documentsProductDirectory, CopyThenDelete);

    /// <summary>
    /// copyDocumentsFile lets the caller replace the move step, and null means CopyThenDelete; any
    /// exception it throws counts as a failed move.
    /// </summary>
    public static Resolution Resolve(
        string localLowProductDirectory,
        string documentsProductDirectory,
        Func<string, string, bool>? copyDocumentsFile)
    {
        var localLowPath = Path.Combine(localLowProductDirectory, FileName);
        var documentsPath = Path.Combine(documentsProductDirectory, FileName);
        if(File.Exists(localLowPath))
            return new Resolution(localLowPath, localLowPath, allowWrite: true);

        // When neither file exists, the local-low path is returned as writable, so the first save
        // creates the file there.
        if(!File.Exists(documentsPath))
            return new Resolution(localLowPath, localLowPath, allowWrite: true);

        var migratedFromDocuments = false;

        try
        {
            migratedFromDocuments = (copyDocumentsFile ?? CopyThenDelete)(documentsPath, localLowPath);
        }
        catch
        {
            migratedFromDocuments = false;
        }

        if(migratedFromDocuments && File.Exists(localLowPath))
            return new Resolution(localLowPath, localLowPath, allowWrite: true);

        // A failed move can leave a copy in local-low; it is deleted so the next resolve tries the
        // move again, and if that delete fails, the copy is used as the settings file.
        if(File.Exists(localLowPath))
        {
            try
            {
                File.Delete(localLowPath);
            }
            catch
            {
                return new Resolution(localLowPath, localLowPath, allowWrite: true);
            }
        }

        return new Resolution(documentsPath, localLowPath, allowWrite: false);
    }

    /// <summary>
    /// Returns false without writing when writing is off; otherwise it creates the folder first and
    /// lets write errors propagate.
    /// </summary>
    public static bool TryWrite(Resolution resolution, string json)
    {
        if(!resolution.AllowWrite)
            return false;

        var directory = Path.GetDirectoryName(resolution.LocalLowPath) ?? string.Empty;
        if(directory.Length > 0)
            Directory.CreateDirectory(directory);
        File.WriteAllText(resolution.LocalLowPath, json);
        return true;
    }

    /// <summary>
    /// The copy throws when the destination already exists. A failed delete of the source is
    /// ignored, so the move still counts as done with both copies left in place.
    /// </summary>
    private static bool CopyThenDelete(string source, string destination)
    {
        var directory = Path.GetDirectoryName(destination) ?? string.Empty;
        if(directory.Length > 0)
            Directory.CreateDirectory(directory);

        File.Copy(source, destination, overwrite: false);
        try
        {
            File.Delete(source);
        }
        catch
        {
        }

        return true;
    }
}
