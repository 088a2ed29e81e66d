/*
 * Keeps one running process per mutex name. A later launch sends its command-line file paths, as a
 * JSON string array, over a named pipe whose name comes from the same mutex name, and then tries
 * to bring another same-named process's window to the front. The owning process runs a background
 * pipe server that decodes each message and queues the paths to a UI-thread callback. The mutex
 * and the server's cancellation source are shared static state. Call TryAcquireSingleInstance
 * first, StartFileHandoffServer only while owning the mutex, and Release on exit, which also stops
 * the server.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Convert2IDML.Utilities
{
    internal static class SingleInstanceHelper
    {
        /// <summary>
        /// Both the client and the server append this to the mutex name, so they agree on the pipe
        /// name without any other coordination.
        /// </summary>
        const string FileHandoffPipeSuffix = "_filehandoff";
        /// <summary>
        /// Holds the named mutex handle for the process lifetime; while it exists, later launches
        /// get createdNew false. Release disposes it and clears it.
        /// </summary>
        static Mutex? _instanceMutex;
        /// <summary>
        /// Non-null only while a handoff loop may be running; StopFileHandoffServer cancels,
        /// disposes and nulls it.
        /// </summary>
        static CancellationTokenSource? _fileHandoffServerCts;

        /// <summary>
        /// Win32 imports used to find a process's visible top-level window and bring it to the
        /// foreground.
        /// </summary>
        [DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow", SetLastError = true)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        static extern bool EnumWindows(EnumWindowsProc? lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Acquires the application single-instance mutex.
        /// When another instance already owns the mutex, optionally forwards
        /// <paramref name="commandLineFiles"/> over a named pipe for the first instance
        /// to open in the same window (e.g. Windows Explorer "Open with", drag onto the exe).
        /// </summary>
        public static bool TryAcquireSingleInstance(
            string mutexName,
            string[]? commandLineFiles,
            out bool activatedExisting)
        {
            activatedExisting = false;
            // With initiallyOwned true, this thread owns the mutex only when createdNew is true;
            // if the mutex already existed, the handle is kept but not owned.
            _instanceMutex = new Mutex(initiallyOwned: true, mutexName, out bool createdNew);

            if (createdNew)
                return true;

            // Forwarding comes before window activation, so the paths are sent whether or not a
            // window is found later; its result is ignored.
            if (commandLineFiles != null && commandLineFiles.Length > 0)
                TryForwardFilesToRunningInstance(GetFileHandoffPipeName(mutexName), commandLineFiles);

            var current = Process.GetCurrentProcess();
            // Other processes are matched by process name; the first one whose window can be
            // activated ends the search, returning false with activatedExisting true.
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id == current.Id)
                    continue;

                if (TryActivateProcessWindow(process))
                {
                    activatedExisting = true;
                    return false;
                }
            }

            // Reached when no other same-named process has a window that could be brought forward;
            // the message assumes that process is still starting.
            MessageBox.Show(
                "The application is already starting. Please wait for it to finish loading.",
                current.ProcessName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Another instance exists in every path that reaches here, so the caller tells the
            // cases apart through activatedExisting.
            return false;
        }

        /// <summary>
        /// Listens for file paths from a second instance forwarded while this instance owns the mutex.
        /// </summary>
        public static void StartFileHandoffServer(string mutexName, Action<string[]>? onFilesReceived)
        {
            // Stopping first means repeated calls never leave two loops reading the same pipe
            // name.
            StopFileHandoffServer();

            // A null callback leaves no server running, because any earlier one was already
            // stopped.
            if (onFilesReceived == null)
                return;

            string pipeName = GetFileHandoffPipeName(mutexName);
            _fileHandoffServerCts = new CancellationTokenSource();
            CancellationToken cancelToken = _fileHandoffServerCts.Token;

            // Each iteration creates a fresh pipe instance, accepts one client, reads its whole
            // payload and loops; the task is not awaited.
            _ = Task.Run(async () =>
            {
                while (!cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        using NamedPipeServerStream pipeServer = new(
                            pipeName,
                            PipeDirection.In,
                            maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);

                        // Cancelling the token here throws OperationCanceledException, which ends
                        // the loop.
                        await pipeServer.WaitForConnectionAsync(cancelToken).ConfigureAwait(false);

                        using StreamReader reader = new(pipeServer);
                        // Ends when the client disposes its writer and pipe, so each connection
                        // carries one JSON array.
                        string payload = await reader.ReadToEndAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(payload))
                            continue;

                        // Expects a JSON string array such as ["C:\\a.indd","C:\\b.indt"];
                        // malformed text raises JsonException and that message is skipped.
                        string[]? paths = JsonSerializer.Deserialize<string[]>(payload);
                        if (paths == null || paths.Length == 0)
                            continue;

                        // The loop runs on a thread-pool thread, so the callback is queued on the
                        // UI dispatcher; with no Application the paths are dropped.
                        Application.Current?.Dispatcher?.BeginInvoke(() => onFilesReceived(paths));
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (IOException)
                    {
                    }
                    catch (JsonException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }
            }, cancelToken);
        }

        public static void StopFileHandoffServer()
        {
            if (_fileHandoffServerCts == null)
                return;

            try
            {
                // Exceptions from Cancel are swallowed so that Dispose and the reset below still
                // run.
                _fileHandoffServerCts.Cancel();
            }
            catch
            {
            }

            _fileHandoffServerCts.Dispose();
            // Cleared so that a later call returns at the null check.
            _fileHandoffServerCts = null;
        }

        static bool TryForwardFilesToRunningInstance(string pipeName, string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
                return false;

            try
            {
                using NamedPipeClientStream pipeClient = new(".", pipeName, PipeDirection.Out);
                // Waits up to 5000 ms for a server; if none is listening yet, the timeout is
                // caught below and false is returned.
                pipeClient.Connect(timeout: 5000);
                using StreamWriter writer = new(pipeClient) { AutoFlush = true };
                // AutoFlush sends the text at once, and disposing the writer and pipe at scope end
                // gives the reader its end of stream.
                writer.Write(JsonSerializer.Serialize(filePaths));
                return true;
            }
            catch
            {
                return false;
            }
        }

        static string GetFileHandoffPipeName(string mutexName)
        {
            // Backslashes are replaced, e.g. "Local\\App" becomes "Local_App_filehandoff".
            return mutexName.Replace('\\', '_') + FileHandoffPipeSuffix;
        }

        public static void Release()
        {
            StopFileHandoffServer();

            if (_instanceMutex == null)
                return;

            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, as in a launch that found it already existing; that is ignored so
                // Dispose still runs.
                _instanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _instanceMutex.Dispose();
            _instanceMutex = null;
        }

        /// <summary>
        /// Tries the process's main window handle first, then falls back to the first visible
        /// top-level window owned by the process; any exception yields false.
        /// </summary>
        public static bool TryActivateProcessWindow(Process process)
        {
            if (process == null)
                return false;

            try
            {
                // Refresh drops cached process data so MainWindowHandle reflects the current
                // window.
                process.Refresh();

                if (process.MainWindowHandle != IntPtr.Zero &&
                    IsWindowVisible(process.MainWindowHandle) &&
                    SetForegroundWindow(process.MainWindowHandle))
                {
                    return true;
                }

                // Used when the main handle is zero, hidden, or SetForegroundWindow refused it.
                IntPtr hWnd = FindVisibleTopLevelWindow(process.Id);
                if (hWnd != IntPtr.Zero)
                    return SetForegroundWindow(hWnd);
            }
            catch
            {
            }

            return false;
        }

        static IntPtr FindVisibleTopLevelWindow(int processId)
        {
            IntPtr found = IntPtr.Zero;

            // EnumWindows is synchronous, so the captured local is set before it returns;
            // returning false stops enumeration at the first visible match.
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                if (pid == (uint)processId && IsWindowVisible(hWnd))
                {
                    found = hWnd;
                    return false;
                }

                return true;
            }, IntPtr.Zero);

            return found;
        }

        /// <summary>
        /// Callback signature that EnumWindows invokes once per top-level window.
        /// </summary>
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
