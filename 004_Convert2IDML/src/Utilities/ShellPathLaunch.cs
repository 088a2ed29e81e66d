using System.Diagnostics;
using System.IO;

namespace Convert2IDML.Utilities;

/// <summary>
/// Hands paths to the Windows shell. Failures surface as exceptions, which the callers show.
/// </summary>
public static class ShellPathLaunch
{
    /// <summary>Opens a file or folder the way a double-click in Explorer would.</summary>
    public static void OpenWithShell(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Opens Explorer with a file selected, or a folder's contents shown.</summary>
    public static void RevealInExplorer(string path)
    {
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            return;
        }

        if (Directory.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            return;
        }

        throw new FileNotFoundException("The path no longer exists.", path);
    }
}
