/*
 * Counts Windows Search rows for a batch of query statements by running an exported function of a
 * native filter dll under rundll32 and reading its answer back from a file. CountAll writes the
 * statements, one per line, to a uniquely named temp file, starts rundll32 with the dll path, the
 * export name and that file, then waits while polling for cancellation. It then parses a sibling
 * .count file that must hold one non-negative integer per statement. FindFilterDll and
 * FindRundll32 pick binaries matching the OS architecture, and both temp files are deleted
 * whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Convert2IDML.Search
{
    /// <summary>
    /// Runs index queries through the search filter dll inside a temporary 64-bit
    /// rundll32 process.
    /// </summary>
    public static class SearchIndexCounter
    {
        /// <summary>
        /// Counts each statement's rows in one filter run for the whole batch.
        /// Anything but a clean count for every statement is an error.
        /// </summary>
        public static int[] CountAll(System.Collections.Generic.IReadOnlyList<string> statements,
            CancellationToken cancel)
        {
            // An empty batch is rejected before any file or process is created.
            if (statements == null || statements.Count == 0)
            {
                throw new InvalidOperationException("No index query.");
            }

            string dll = FindFilterDll();
            string rundll = FindRundll32();

            // A fresh GUID per call keeps concurrent runs from sharing query or result files; the
            // dll is expected to write its result to this path plus .count.
            string queryPath = Path.Combine(Path.GetTempPath(),
                "mzsearch-" + Guid.NewGuid().ToString("N") + ".sql");
            string countPath = queryPath + ".count";
            var lines = new StringBuilder();
            for (int i = 0; i < statements.Count; i++)
            {
                if (i > 0)
                    lines.Append('\n');
                lines.Append(statements[i]);
            }

            // Written as UTF-8 without a byte order mark, so the first statement starts at the
            // file's first byte.
            File.WriteAllText(queryPath, lines.ToString(), new UTF8Encoding(false));
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = rundll,
                    Arguments = "\"" + dll + "\",CountCaldenixSearchIndexed \"" + queryPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo)
                    ?? throw new InvalidOperationException("Couldn’t start the index query."))
                {
                    // Polls every 200 ms instead of blocking, so a cancel request is noticed
                    // within about that interval; on cancel the process is killed, a failed kill
                    // is ignored, and OperationCanceledException still passes through the finally
                    // cleanup.
                    while (!process.WaitForExit(200))
                    {
                        if (cancel.IsCancellationRequested)
                        {
                            try
                            {
                                process.Kill();
                            }
                            catch
                            {
                            }

                            throw new OperationCanceledException(cancel);
                        }
                    }

                    if (!File.Exists(countPath))
                    {
                        throw new InvalidOperationException("Couldn’t read the Windows Search index.");
                    }

                    string text = File.ReadAllText(countPath).Trim();
                    if (text == "fail" || text.Length == 0)
                    {
                        throw new InvalidOperationException("Couldn’t read the Windows Search index.");
                    }

                    string[] parts = text.Split(
                        new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != statements.Count)
                    {
                        throw new InvalidOperationException("Couldn’t read the Windows Search index.");
                    }

                    var counts = new int[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Negative or non-integer lines are errors, so callers only ever see
                        // counts of zero or more.
                        if (!int.TryParse(parts[i], out counts[i]) || counts[i] < 0)
                        {
                            throw new InvalidOperationException("Couldn’t read the Windows Search index.");
                        }
                    }

                    return counts;
                }
            }
            finally
            {
                // Both deletes run on success, error and cancel; TryDelete swallows its own
                // failures so cleanup cannot replace the exception already in flight.
                TryDelete(queryPath);
                TryDelete(countPath);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        private static string FindRundll32()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows only reaches the real 64-bit tree
            // through the Sysnative alias; a 64-bit process must use System32.
            if (!Environment.Is64BitProcess)
            {
                string sysnative = Path.Combine(windows, "Sysnative", "rundll32.exe");
                if (File.Exists(sysnative))
                    return sysnative;
            }

            // Reached by a 64-bit process, or by a 32-bit one on a system where the Sysnative path
            // does not exist.
            string system32 = Path.Combine(windows, "System32", "rundll32.exe");
            if (File.Exists(system32))
                return system32;

            throw new InvalidOperationException("Couldn’t read the Windows Search index.");
        }

        private static string FindFilterDll()
        {
            // The query runs in the 64-bit host, so it needs the filter build for the OS architecture.
            string name = RuntimeInformation.OSArchitecture == Architecture.Arm64
                ? "CaldenixSearchFilter-arm64.dll"
                : "CaldenixSearchFilter-x64.dll";
            // The installed copy under the common program files folder takes priority over one
            // shipped beside the app.
            string installed = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                "Talvevia", "Search", name);
            if (File.Exists(installed))
            {
                return installed;
            }

            // Fallback: the dll next to the app itself.
            string local = Path.Combine(AppContext.BaseDirectory, name);
            if (File.Exists(local))
            {
                return local;
            }

            throw new InvalidOperationException("Couldn’t read the Windows Search index.");
        }
    }
}
