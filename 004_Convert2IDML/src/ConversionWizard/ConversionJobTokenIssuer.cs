using System;
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard;

/// <summary>Issues and tracks replay-protected job tokens.
/// We keep a small in-memory jti set of every token issued by this process.</summary>
public static class ConversionJobTokenIssuer
{
    /// <summary>90 seconds is well above any realistic jump-start overhead, but small enough that
    /// an accidentally-logged token loses its replay window in minutes.</summary>
    private const int TokenLifetimeSeconds = 90;

    private static readonly HashSet<string> IssuedJtis = new HashSet<string>();
    private static readonly object Lock = new object();

    /// <summary>
    /// Every call makes a new token with a new jti. The job must be non-null because Digest
    /// dereferences it.
    /// </summary>
    public static ConversionJobToken Issue(ConversionJobSpec job)
    {
        string jti = Guid.NewGuid().ToString();
        // Unix seconds narrowed to int; issued at 1,700,000,000 this gives Exp 1,700,000,090.
        int expSeconds = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenLifetimeSeconds;
        string digest = ConversionJobTokenSigner.Digest(job);

        var claims = new ConversionJobTokenClaims
        {
            Jti = jti,
            Exp = expSeconds,
            HostBundleIdentifier = job.HostBundleIdentifier,
            LicenseId = job.LicenseId,
            JobDigest = digest
        };

        // Sign only after every claim is set, since all five fields are in the signature.
        string signature = ConversionJobTokenSigner.Sign(claims);

        // Issue can run on several threads and HashSet is not thread-safe.
        lock (Lock)
        {
            IssuedJtis.Add(jti);
        }

        var token = new ConversionJobToken { Claims = claims, Signature = signature };
        return token;
    }

    /// <summary>Idempotently mark a jti as consumed in the validator's replay set. Safe against double-calls.</summary>
    public static void MarkConsumed(string jti) => ConversionJobTokenValidator.MarkConsumed(jti);
}
