using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Convert2IDML.Utilities;

/// <summary>
/// Opens web pages in the user's default browser.
/// </summary>
public class BrowserUtilities
{
    private const string HttpUserChoiceKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

    private string? _defaultBrowserPath;

    /// <summary>
    /// The executable registered as the user's http handler, or null when none can be read. It is
    /// remembered for <see cref="OpenInDefaultBrowser"/>.
    /// </summary>
    public string? GetSystemDefaultBrowser()
    {
        using var userChoice = Registry.CurrentUser.OpenSubKey(HttpUserChoiceKey);
        var progId = userChoice?.GetValue("ProgId") as string;
        if (string.IsNullOrEmpty(progId))
        {
            return _defaultBrowserPath = null;
        }

        using var openCommand = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
        return _defaultBrowserPath = ExecutableOf(openCommand?.GetValue(null) as string);
    }

    /// <summary>
    /// Starts the browser found by <see cref="GetSystemDefaultBrowser"/> with the URL; without one
    /// the shell picks the handler for the URL.
    /// </summary>
    public void OpenInDefaultBrowser(string url)
    {
        if (!string.IsNullOrEmpty(_defaultBrowserPath) && File.Exists(_defaultBrowserPath))
        {
            Process.Start(new ProcessStartInfo(_defaultBrowserPath, $"\"{url}\""));
            return;
        }

        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>The program part of a registered command line, e.g. <c>"C:\b\b.exe" --x "%1"</c> gives <c>C:\b\b.exe</c>.</summary>
    private static string? ExecutableOf(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }

        commandLine = commandLine.Trim();
        if (commandLine.StartsWith('"'))
        {
            var closingQuote = commandLine.IndexOf('"', 1);
            return closingQuote > 1 ? commandLine.Substring(1, closingQuote - 1) : null;
        }

        var exeEnd = commandLine.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase);
        return exeEnd > 0 ? commandLine.Substring(0, exeEnd + 4) : null;
    }
}
