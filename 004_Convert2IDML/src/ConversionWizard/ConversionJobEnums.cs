/*
 * Enums for conversion job tokens, worker exit codes and the wizard's columns. Only the exit codes
 * carry explicit numbers, with 0 for success.
 */
namespace Convert2IDML.ConversionWizard;

public enum ConversionJobTokenValidationError
{
    Expired,
    Reused,
    InvalidSignature,
    DigestMismatch,
    Malformed
}

public enum ConversionWorkerExitCode
{
    Success           = 0,
    ConversionError   = 1,
    Unauthorized      = 2,
    MalformedJob      = 3,
    SpawnFailure      = 4
}

public enum ConversionWizardColumn
{
    Checkbox,
    FileName,
    ParentPath,
    FileType,
    LastModified,
    SourceSize,
    OutputSize,
    Status,
    ConversionTime
}
