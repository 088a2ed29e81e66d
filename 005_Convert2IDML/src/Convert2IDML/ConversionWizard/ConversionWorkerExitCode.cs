namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Exit codes emitted by the conversion worker process.
/// </summary>
public enum ConversionWorkerExitCode
{
    /// <summary>
    /// These numbers are the worker's process exit codes, so keep them stable.
    /// </summary>
    Success = 0,
    ConversionError = 1,
    Unauthorized = 2,
    MalformedJob = 3,
    SpawnFailure = 4
}
