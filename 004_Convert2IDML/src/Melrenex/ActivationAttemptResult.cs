/*
 * Outcomes of an activation attempt; Success comes first, so a default value reads as Success.
 */
namespace Convert2IDML.Melrenex;

public enum ActivationAttemptResult
{
    Success,
    NotAccepted,
    ServerUnreachable,
    SaveFailed,
    Failed
}
