using System;
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Composite C# validator: expiry + host binding + digest match + signature + replay.
/// The replay check keeps an in-memory jti set of every token that passed validation.
/// </summary>
public static class ConversionJobTokenValidator
{
    /// <summary>
    /// Lives for the process. Entries are removed only by ResetForTesting.
    /// </summary>
    private static readonly HashSet<string> ConsumedJtis = new HashSet<string>();
    private static readonly object Lock = new object();

    /// <summary>Validate; returns null on success, or a typed error. Successful validation
    /// also records the jti so a second validation of the same token returns Reused.</summary>
    public static ConversionJobTokenValidationError? Validate(ConversionJobToken token, ConversionJobSpec job)
    {
        // A null token, claims or job is Malformed instead of throwing.
        if (token?.Claims == null || job == null) return ConversionJobTokenValidationError.Malformed;

        // Exp equal to the current second still passes; only a strictly earlier Exp is expired.
        if (token.Claims.Exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return ConversionJobTokenValidationError.Expired;

        // A host id mismatch is reported as DigestMismatch, the same code as a job mismatch.
        if (!string.Equals(token.Claims.HostBundleIdentifier, job.HostBundleIdentifier, StringComparison.Ordinal))
            return ConversionJobTokenValidationError.DigestMismatch;

        // The digest is recomputed from the job passed in, so a token cannot be used for a
        // different job spec.
        if (!string.Equals(token.Claims.JobDigest, ConversionJobTokenSigner.Digest(job), StringComparison.Ordinal))
            return ConversionJobTokenValidationError.DigestMismatch;

        // The HMAC check runs after the cheaper field checks.
        if (!ConversionJobTokenSigner.Verify(token))
            return ConversionJobTokenValidationError.InvalidSignature;

        // Replay last so a malformed token doesn't pollute the in-memory jti set.
        lock (Lock)
        {
            // Check and add under one lock so two concurrent validations of one token cannot both
            // succeed.
            if (ConsumedJtis.Contains(token.Claims.Jti)) return ConversionJobTokenValidationError.Reused;
            ConsumedJtis.Add(token.Claims.Jti);
        }
        return null;
    }

    /// <summary>Adds a jti to the replay set, so the token is refused as reused.</summary>
    internal static void MarkConsumed(string jti)
    {
        // Adding a jti that is already present does nothing, so repeated calls are harmless.
        lock (Lock) { ConsumedJtis.Add(jti); }
    }

    public static void ResetForTesting()
    {
        lock (Lock) { ConsumedJtis.Clear(); }
    }
}
