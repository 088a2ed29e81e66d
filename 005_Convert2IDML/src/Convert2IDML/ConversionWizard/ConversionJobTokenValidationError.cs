namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Named failure reason for conversion-job token validation.
/// </summary>
public enum ConversionJobTokenValidationError
{
    /// <summary>The token has expired.</summary>
    Expired,

    /// <summary>The token was already used.</summary>
    Reused,

    /// <summary>The token signature did not match.</summary>
    InvalidSignature,

    /// <summary>The payload digest did not match.</summary>
    DigestMismatch,

    /// <summary>Required fields are missing or malformed.</summary>
    Malformed
}
