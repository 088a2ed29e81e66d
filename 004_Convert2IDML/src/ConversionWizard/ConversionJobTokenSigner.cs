using System;
using System.Security.Cryptography;
using System.Text;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// HMAC-SHA256 sign + constant-time verify of <see cref="ConversionJobTokenClaims"/>.
/// The signature is hex-encoded, and Verify uses
/// <see cref="CryptographicOperations.FixedTimeEquals"/> (no ==) so the result
/// is resistant to timing side channels. The signing key is derived from the host bundle
/// identifier plus a random secret of this run, which the worker gets in its environment.
/// </summary>
public static class ConversionJobTokenSigner
{
    /// <summary>The environment variable through which the host hands its signing secret to the worker it starts.</summary>
    public const string SecretVariable = "CONVERSION_JOB_TOKEN_SECRET";

    // A random secret per host run; a worker reads the one its host put in its environment.
    private static readonly byte[] Secret =
        TryDataFromHex(Environment.GetEnvironmentVariable(SecretVariable), out var secret) ? secret : RandomNumberGenerator.GetBytes(32);

    /// <summary>The secret as the worker's environment carries it.</summary>
    internal static string SecretHex => Convert.ToHexString(Secret);

    /// <summary>Canonical digest of a job, hex-encoded. Exposed so the broker can compare
    /// against an incoming token's JobDigest without re-signing.</summary>
    public static string Digest(ConversionJobSpec job)
    {
        // SHA-256 of the UTF-8 material, giving 32 bytes and 64 hex characters.
        var digestBytes = SHA256.HashData(Encoding.UTF8.GetBytes(job.JobDigestMaterial()));
        // Convert.ToHexString emits uppercase; lowercase here keeps the validator's ordinal
        // comparison consistent.
        return Convert.ToHexString(digestBytes).ToLowerInvariant();
    }

    /// <summary>Sign with the per-host derived key. The host bundle id is part of the key input,
    /// so two apps that hold different host bundle ids cannot mint/verify each other's tokens.</summary>
    public static string Sign(ConversionJobTokenClaims claims)
    {
        using var hmac = new HMACSHA256(SigningKey(claims.HostBundleIdentifier));
        // Lowercase hex. Verify parses the hex back to bytes, so case does not matter there.
        return Convert.ToHexString(hmac.ComputeHash(SignableClaimsData(claims))).ToLowerInvariant();
    }

    /// <summary>Constant-time verify via CryptographicOperations.FixedTimeEquals.</summary>
    public static bool Verify(ConversionJobToken token)
    {
        // Null, empty, odd-length or non-hex signatures are rejected before any HMAC work.
        if (!TryDataFromHex(token.Signature, out var signatureBytes)) return false;

        using var hmac = new HMACSHA256(SigningKey(token.Claims.HostBundleIdentifier));
        var expectedBytes = hmac.ComputeHash(SignableClaimsData(token.Claims));

        // Returns false when lengths differ, so a truncated signature fails.
        return CryptographicOperations.FixedTimeEquals(signatureBytes, expectedBytes);
    }

    /// <summary>Deterministic byte serialization of claims for signing.
    /// Field order and delimiter must match the broker-side reconstruction exactly.</summary>
    private static byte[] SignableClaimsData(ConversionJobTokenClaims claims)
    {
        // Pipe-delimited string; the broker mirrors this serialization when re-signing for verify.
        var payload = string.Join("|", new[]
        {
            claims.Jti,
            claims.Exp.ToString(),
            claims.HostBundleIdentifier,
            claims.LicenseId ?? string.Empty,
            claims.JobDigest
        });
        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>Derive the per-host signing key. The host bundle id being baked in
    /// means a token signed by one host id can never be verified under another's derived key.</summary>
    private static byte[] SigningKey(string hostBundleIdentifier)
    {
        // The key is SHA-256 of the host id bytes followed by Secret, always 32 bytes. A null host
        // id throws in GetBytes.
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(hostBundleIdentifier), .. Secret]);
    }

    /// <summary>
    /// Parses both the environment secret and incoming signatures.
    /// </summary>
    private static bool TryDataFromHex(string hex, out byte[] data)
    {
        data = null;
        // Odd length is rejected up front; each byte needs two hex digits.
        if (string.IsNullOrEmpty(hex) || (hex.Length % 2) != 0) return false;
        try
        {
            data = Convert.FromHexString(hex);
            return true;
        }
        catch
        {
            // Non-hex characters make FromHexString throw; that is reported as a parse failure,
            // not an exception.
            return false;
        }
    }
}
