using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// One worker process started with <see cref="ValidationWorkerRequest.WorkerSwitch"/> answers many
/// validations, one JSON line each way. A worker that does not answer in time is killed
/// ("timeout"), one that dies is "crashed", and one that cannot be started or a disposed session is
/// "unavailable"; the next request starts a fresh worker. Dispose may run on another thread while a
/// request waits.
/// </summary>
public sealed class ValidationWorkerSession : IDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly object _gate = new object();
    private readonly object _requestGate = new object();
    private Process _process;
    private bool _disposed;
    private int _couldntValidateCount;

    /// <summary>Requests that ended in timeout, crashed or unavailable.</summary>
    public int CouldntValidateCount => Volatile.Read(ref _couldntValidateCount);

    public ValidationWorkerResponse Validate(string path, WizardDocumentType documentType)
    {
        lock (_requestGate)
        {
            Process process;
            lock (_gate)
            {
                if (_disposed)
                {
                    return Interrupted(path, ValidationWorkerClassification.Unavailable);
                }

                process = _process ??= StartWorker();
                if (process == null)
                {
                    return Interrupted(path, ValidationWorkerClassification.Unavailable);
                }
            }

            string line;
            try
            {
                process.StandardInput.WriteLine(JsonSerializer.Serialize(
                    new ValidationWorkerRequest { Path = path, DocumentType = documentType },
                    ValidationWorkerRequest.WireOptions));
                process.StandardInput.Flush();
                var read = process.StandardOutput.ReadLineAsync();
                if (!read.Wait(RequestTimeout))
                {
                    DropWorker(process);
                    return Interrupted(path, ValidationWorkerClassification.Timeout);
                }

                line = read.Result;
            }
            catch (Exception)
            {
                line = null;
            }

            ValidationWorkerResponse response = null;
            try
            {
                response = line == null
                    ? null
                    : JsonSerializer.Deserialize<ValidationWorkerResponse>(line, ValidationWorkerRequest.WireOptions);
            }
            catch (JsonException)
            {
                // Treated like a dead worker below.
            }

            if (response == null || !string.Equals(response.Path, path, StringComparison.Ordinal))
            {
                DropWorker(process);
                return Interrupted(path, Volatile.Read(ref _disposed)
                    ? ValidationWorkerClassification.Unavailable
                    : ValidationWorkerClassification.Crashed);
            }

            var valid = response.Classification == ValidationWorkerClassification.Ok;
            return new ValidationWorkerResponse
            {
                Path = path,
                Valid = valid,
                Classification = valid ? ValidationWorkerClassification.Ok : ValidationWorkerClassification.Invalid,
                Version = valid ? response.Version : null
            };
        }
    }

    public void Dispose()
    {
        Process process;
        lock (_gate)
        {
            _disposed = true;
            process = _process;
            _process = null;
        }

        Stop(process);
    }

    private ValidationWorkerResponse Interrupted(string path, string classification)
    {
        Interlocked.Increment(ref _couldntValidateCount);
        return new ValidationWorkerResponse { Path = path, Valid = false, Classification = classification };
    }

    private static Process StartWorker()
    {
        var workerPath = ConversionWizardProcessPool.WorkerExecutablePath();
        if (workerPath == null)
        {
            return null;
        }

        try
        {
            var process = Process.Start(
                ConversionWizardProcessPool.WorkerStartInfo(workerPath, ValidationWorkerRequest.WorkerSwitch));
            // Drained so a chatty reader cannot fill the pipe and stall the worker.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            return process;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Forgets the worker, if it is still the session's, and stops it.</summary>
    private void DropWorker(Process process)
    {
        lock (_gate)
        {
            if (_process == process)
            {
                _process = null;
            }
        }

        Stop(process);
    }

    private static void Stop(Process process)
    {
        if (process == null)
        {
            return;
        }

        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
            // Already exited.
        }

        process.Dispose();
    }
}
