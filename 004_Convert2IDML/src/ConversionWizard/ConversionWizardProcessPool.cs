using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Runs each conversion job in its own worker process: the signed job goes to the worker's stdin as
/// one <see cref="ConversionWorkerInput"/> JSON, the worker answers with one
/// <see cref="ConversionWorkerResult"/> JSON on stdout and a <see cref="ConversionWorkerExitCode"/>.
/// Every <see cref="StartJob"/> ends in exactly one completion, delivered on a pool thread.
/// </summary>
public sealed class ConversionWizardProcessPool
{
    private static readonly string[] WorkerFileNames = { "ConversionWorker.exe", "ConversionWorker" };

    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web)
    {
        IgnoreReadOnlyProperties = true
    };

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Action<ConversionWizardWorkerCompletion> _onCompletion;
    private readonly object _gate = new object();
    private readonly Dictionary<Guid, RunningJob> _inFlight = new Dictionary<Guid, RunningJob>();

    public ConversionWizardProcessPool(Action<ConversionWizardWorkerCompletion> onCompletion)
    {
        _onCompletion = onCompletion ?? throw new ArgumentNullException(nameof(onCompletion));
    }

    /// <summary>
    /// The worker beside the app's own assembly: ConversionWorker.exe on Windows, the apphost
    /// without suffix elsewhere. Null when neither is there.
    /// </summary>
    public static string WorkerExecutablePath()
    {
        var folder = Path.GetDirectoryName(typeof(ConversionWizardProcessPool).Assembly.Location);
        if (string.IsNullOrEmpty(folder))
        {
            folder = AppContext.BaseDirectory;
        }

        return WorkerFileNames
            .Select(name => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>A hidden worker with its standard streams redirected as UTF-8 without a BOM, and this run's
    /// token signing secret in its environment.</summary>
    internal static ProcessStartInfo WorkerStartInfo(string workerPath, string arguments) =>
        new ProcessStartInfo(workerPath, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
            Environment = { [ConversionJobTokenSigner.SecretVariable] = ConversionJobTokenSigner.SecretHex }
        };

    public void StartJob(Guid itemId, ConversionJobSpec job, ConversionJobToken token)
    {
        var running = new RunningJob { ItemId = itemId, Job = job };
        lock (_gate)
        {
            _inFlight[itemId] = running;
        }

        Task.Run(() =>
        {
            ConversionWizardWorkerCompletion completion;
            try
            {
                completion = Run(running, token);
            }
            catch (Exception ex)
            {
                completion = Failed(running, $"Conversion worker failed: {ex.Message}");
            }

            lock (_gate)
            {
                // A later StartJob with the same id owns the entry now; leave it.
                if (_inFlight.TryGetValue(itemId, out var current) && current == running)
                {
                    _inFlight.Remove(itemId);
                }
            }

            _onCompletion(completion);
        });
    }

    /// <summary>Stops the item's worker; its completion then reports Canceled.</summary>
    public void CancelInFlight(Guid itemId)
    {
        lock (_gate)
        {
            if (_inFlight.TryGetValue(itemId, out var running))
            {
                Cancel(running);
            }
        }
    }

    public void CancelAllInFlight()
    {
        lock (_gate)
        {
            foreach (var running in _inFlight.Values)
            {
                Cancel(running);
            }
        }
    }

    /// <summary>The caller holds _gate.</summary>
    private static void Cancel(RunningJob running)
    {
        running.CancelRequested = true;
        try
        {
            running.Process?.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
            // Already exited; its result is read as usual.
        }
    }

    private ConversionWizardWorkerCompletion Run(RunningJob running, ConversionJobToken token)
    {
        var workerPath = WorkerExecutablePath();
        if (workerPath == null)
        {
            return Failed(running, "Conversion worker not found in app bundle");
        }

        var startInfo = WorkerStartInfo(workerPath, string.Empty);
        Process process;
        lock (_gate)
        {
            // Canceled before its worker started.
            if (running.CancelRequested)
            {
                return Canceled(running, null);
            }

            try
            {
                process = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                return Failed(running, $"Unable to start conversion worker (exit code {(int)ConversionWorkerExitCode.SpawnFailure}): {ex.Message}");
            }

            running.Process = process;
        }

        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            try
            {
                process.StandardInput.Write(JsonSerializer.Serialize(
                    new ConversionWorkerInput { Job = running.Job, Token = token }, WireOptions));
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The worker is gone; its exit code says why.
            }

            process.WaitForExit();
            return ToCompletion(running, process.ExitCode, stdout.Result, stderr.Result);
        }
    }

    private static ConversionWizardWorkerCompletion ToCompletion(RunningJob running, int exitCode, string stdout, string stderr)
    {
        ConversionWorkerResult result = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                result = JsonSerializer.Deserialize<ConversionWorkerResult>(stdout, WireOptions);
            }
        }
        catch (JsonException)
        {
            // Not a result: the worker died while writing or wrote something else.
        }

        if (result is { Success: true })
        {
            return new ConversionWizardWorkerCompletion
            {
                ItemId = running.ItemId,
                Succeeded = true,
                DocumentType = result.DocumentType,
                ExportType = running.Job?.Format,
                Warning = result.Warning
            };
        }

        if (running.CancelRequested || result is { WasCanceled: true })
        {
            return Canceled(running, result?.DocumentType);
        }

        var error = result?.Error;
        if (string.IsNullOrEmpty(error))
        {
            var detail = stderr?.Trim();
            error = $"Conversion worker exited with code {exitCode} without a result"
                    + (string.IsNullOrEmpty(detail) ? string.Empty : $": {detail.Split('\n')[0].Trim()}");
        }

        return Failed(running, error, result?.DocumentType);
    }

    private static ConversionWizardWorkerCompletion Failed(RunningJob running, string error, string documentType = null) => new()
    {
        ItemId = running.ItemId,
        DocumentType = documentType,
        ExportType = running.Job?.Format,
        ErrorMessage = error
    };

    private static ConversionWizardWorkerCompletion Canceled(RunningJob running, string documentType) => new()
    {
        ItemId = running.ItemId,
        Canceled = true,
        DocumentType = documentType,
        ExportType = running.Job?.Format
    };

    private sealed class RunningJob
    {
        public Guid ItemId { get; init; }
        public ConversionJobSpec Job { get; init; }
        public Process Process { get; set; }
        public bool CancelRequested { get; set; }
    }
}
