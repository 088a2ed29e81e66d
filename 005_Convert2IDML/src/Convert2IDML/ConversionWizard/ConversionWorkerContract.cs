/*
 * Describes a conversion job that a host hands to a worker, and the signed token that vouches for
 * it. The host builds a ConversionJobSpec with Make. ConversionJobTokenIssuer.Issue then hashes
 * the spec's JobDigestMaterial into a digest, puts it in claims with a 90-second expiry, and signs
 * them with a key derived from the host bundle identifier and a process secret. The worker
 * recomputes the digest from the spec it received and checks expiry, host, digest and signature
 * through ConversionJobTokenValidator.Validate. It also records the token id, so a token validates
 * only once per process. Native engine status codes are mapped here to success, warning and cancel
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Convert2IDML.Utilities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Known values for the source document type hint of a conversion job.
/// </summary>
public static class ConversionSourceDocumentType
{
	public const string Indd = "indd";
	public const string Pdf = "pdf";
	public const string Qxp = "qxp";
	public const string Publisher = "publisher";
	public const string Affinity = "affinity";
	public const string Mzjson = "mzjson";

	/// <summary>
	/// Compares case-insensitively against the six constants, so "PDF" and "pdf" are both known.
	/// Null or empty is unknown.
	/// </summary>
	public static bool IsKnown(string? value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return false;
		}

		return string.Equals(value, Indd, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(value, Pdf, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(value, Qxp, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(value, Publisher, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(value, Affinity, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(value, Mzjson, StringComparison.OrdinalIgnoreCase);
	}
}

/// <summary>
/// Maps a source document type hint to a known engine name.
/// </summary>
public static class ConversionWorkerEngineSelection
{
	/// <summary>
	/// Trims and lowercases the hint before checking it, so " Qxp " yields engine "qxp" and true. A
	/// blank hint, or an unknown one such as "docx", returns false with engine left null.
	/// </summary>
	public static bool TryGetHintedEngine(string? sourceDocumentType, out string? engine)
	{
		engine = null;
		if (string.IsNullOrWhiteSpace(sourceDocumentType))
		{
			return false;
		}

		var normalized = sourceDocumentType.Trim().ToLowerInvariant();
		if (!ConversionSourceDocumentType.IsKnown(normalized))
		{
			return false;
		}

		engine = normalized;
		return true;
	}
}

/// <summary>
/// Every field except LicenseId feeds JobDigestMaterial, so changing any of them after a token is
/// issued makes validation fail with DigestMismatch. LicenseId is bound through the signed claims
/// instead.
/// </summary>
public sealed class ConversionJobSpec
{
	public required string SourcePath { get; init; }
	public required string DestinationPath { get; init; }
	public required string Format { get; init; }
	public Dictionary<string, bool> Options { get; init; }
	public string? LicenseId { get; init; }
	public required string HostBundleIdentifier { get; init; }
	/// <summary>
	/// Low resolution preference of the host; decodes to the default when omitted.
	/// </summary>
	public LowResolutionPreferenceStates LowResolutionPreferences { get; init; }
	/// <summary>
	/// Whether output links to low resolution images; decodes to false when omitted.
	/// </summary>
	public bool LinkToLowResolutionImages { get; init; }

	/// <summary>
	/// Make stores this trimmed and lowercased, or null. It enters the digest only when non-empty.
	/// </summary>
	public required string? SourceDocumentType { get; init; }

	/// <summary>
	/// Returns null rather than throwing when any of the four required strings is null or empty.
	/// Format is lowercased and the hint is trimmed and lowercased, with a blank hint stored as
	/// null; for example " PDF " becomes "pdf". The hint is not checked against the known types
	/// here. Options always starts as the single entry AllLayouts=true.
	/// </summary>
	public static ConversionJobSpec? Make(
		string sourcePath,
		string destinationPath,
		string format,
		string? licenseId,
		string hostBundleIdentifier,
		LowResolutionPreferenceStates lowResolutionPreferences,
		bool linkToLowResolutionImages,
		string? sourceDocumentType = null)
	{
		if (string.IsNullOrEmpty(sourcePath) ||
			string.IsNullOrEmpty(destinationPath) ||
			string.IsNullOrEmpty(format) ||
			string.IsNullOrEmpty(hostBundleIdentifier))
		{
			return null;
		}

		var normalizedDocumentType = string.IsNullOrWhiteSpace(sourceDocumentType)
			? null
			: sourceDocumentType.Trim().ToLowerInvariant();

		return new ConversionJobSpec
		{
			SourcePath = sourcePath,
			DestinationPath = destinationPath,
			Format = format.ToLowerInvariant(),
			Options = new Dictionary<string, bool> { ["AllLayouts"] = true },
			LicenseId = licenseId,
			HostBundleIdentifier = hostBundleIdentifier,
			LowResolutionPreferences = lowResolutionPreferences,
			LinkToLowResolutionImages = linkToLowResolutionImages,
			SourceDocumentType = normalizedDocumentType
		};
	}

	/// <summary>
	/// Canonical UTF-8 material that gets hashed into the token digest. Must be stable
	/// across issuer and validator so a wire round-trip preserves the digest.
	/// </summary>
	public string JobDigestMaterial()
	{
		// Keys are sorted ordinally, so the same options give the same text whatever the
		// dictionary order. Each key becomes key=1 or key=0, joined with "&"; for example
		// {AllLayouts=true} gives "AllLayouts=1".
		var optionsPart = string.Join("&", Options.Keys.OrderBy(k => k, StringComparer.Ordinal)
			.Select(key => $"{key}={(Options[key] ? "1" : "0")}"));
		// The order and spelling of these parts are part of the digest, so issuer and validator
		// must build them identically. For example the material reads
		// "src|dst|idml|AllLayouts=1|LowResMode=0|LinkLoRes=0|host".
		List<string> parts =
			[
				SourcePath,
				DestinationPath,
				Format,
				optionsPart,
				$"LowResMode={(int)LowResolutionPreferences}",
				$"LinkLoRes={ (LinkToLowResolutionImages ? 1 : 0) }",
				HostBundleIdentifier
			];
		// Appended only when present, so a spec without a hint keeps the seven-part material.
		if (!string.IsNullOrEmpty(SourceDocumentType))
		{
			parts.Add("SourceDocumentType=" + SourceDocumentType);
		}

		return string.Join("|", parts);
	}

	/// <summary>
	/// Required fields cannot be silently defaulted on decode.
	/// Returns null on success, a human-readable message on failure.
	/// </summary>
	public static string? ValidateLoResFields(JsonElement jobElement, ConversionJobSpec job)
	{
		// Property names are matched exactly against the raw JSON, because a missing property
		// would otherwise decode silently to the enum default or to false.
		if (!jobElement.TryGetProperty("lowResolutionPreferences", out _))
		{
			return "Missing lowResolutionPreferences";
		}

		if (!jobElement.TryGetProperty("linkToLowResolutionImages", out _))
		{
			return "Missing linkToLowResolutionImages";
		}

		// The value is read from the decoded job, not from jobElement, so the caller must pass the
		// spec decoded from that same element. Integers that are not a defined member of the enum
		// are rejected.
		var rawLoRes = (int)job.LowResolutionPreferences;
		if (!Enum.IsDefined(typeof(LowResolutionPreferenceStates), rawLoRes))
		{
			return "Invalid lowResolutionPreferences";
		}

		return null;
	}
}

/// <summary>
/// Jti is a per-token GUID, Exp is Unix seconds, and JobDigest is the lowercase hex SHA-256 of the
/// spec's digest material; all five fields are signed.
/// </summary>
public sealed class ConversionJobTokenClaims
{
	public required string Jti { get; init; }
	public required int Exp { get; init; }
	public required string HostBundleIdentifier { get; init; }
	public required string? LicenseId { get; init; }
	public required string JobDigest { get; init; }
}

public sealed class ConversionJobToken
{
	public required ConversionJobTokenClaims Claims { get; init; }
	/// <summary>
	/// Lowercase hex of the HMAC-SHA256 over the claims.
	/// </summary>
	public required string Signature { get; init; }
}

/// <summary>
/// HMAC-SHA256 signing of conversion job tokens.
/// </summary>
public static class ConversionJobTokenSigner
{
	/// <summary>The environment variable through which the host hands its signing secret to the worker it starts.</summary>
	public const string SecretVariable = "CONVERSION_JOB_TOKEN_SECRET";

	// A random secret per host run; a worker reads the one its host put in its environment.
	private static readonly byte[] Secret =
		TryDataFromHex(Environment.GetEnvironmentVariable(SecretVariable), out var secret) ? secret : RandomNumberGenerator.GetBytes(32);

	/// <summary>
	/// Returns 64 lowercase hex characters. The validator compares this string ordinally with the
	/// claim, so the lowercasing matters.
	/// </summary>
	public static string Digest(ConversionJobSpec job)
	{
		var material = Encoding.UTF8.GetBytes(job.JobDigestMaterial());
		var hash = SHA256.HashData(material);
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>
	/// The key depends on the claimed host, so a token signed for one host bundle identifier does
	/// not verify under another.
	/// </summary>
	public static string Sign(ConversionJobTokenClaims claims)
	{
		var key = SigningKey(claims.HostBundleIdentifier);
		using var hmac = new HMACSHA256(key);
		var data = SignableClaimsData(claims);
		var digest = hmac.ComputeHash(data);
		return Convert.ToHexString(digest).ToLowerInvariant();
	}

	/// <summary>
	/// A signature that is empty, of odd length or not hex is rejected before any hashing.
	/// Otherwise the HMAC is recomputed over the claims and compared byte by byte in fixed time; a
	/// signature of the wrong length compares unequal.
	/// </summary>
	public static bool Verify(ConversionJobToken token)
	{
		if (!TryDataFromHex(token.Signature, out var sigBytes))
		{
			return false;
		}

		var key = SigningKey(token.Claims.HostBundleIdentifier);
		using var hmac = new HMACSHA256(key);
		var expected = hmac.ComputeHash(SignableClaimsData(token.Claims));

		return CryptographicOperations.FixedTimeEquals(sigBytes, expected);
	}

	private static byte[] SignableClaimsData(ConversionJobTokenClaims claims)
	{
		// Sign and Verify share this field order and the "|" separator. A null LicenseId is
		// written as empty, so null and "" sign identically.
		var composite = string.Join("|", new[]
		{
			claims.Jti,
			claims.Exp.ToString(),
			claims.HostBundleIdentifier,
			claims.LicenseId ?? string.Empty,
			claims.JobDigest
		});
		return Encoding.UTF8.GetBytes(composite);
	}

	private static byte[] SigningKey(string hostBundleIdentifier)
	{
		// The key is SHA-256 of the UTF-8 host id followed by Secret. A worker reproduces it only
		// when it received the same secret through SecretVariable.
		return SHA256.HashData([.. Encoding.UTF8.GetBytes(hostBundleIdentifier), .. Secret]);
	}

	private static bool TryDataFromHex(string hex, out byte[] data)
	{
		data = [];
		// Odd lengths such as "abc" are rejected up front. Non-hex characters make
		// Convert.FromHexString throw, which is turned into false.
		if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
		{
			return false;
		}

		try
		{
			data = Convert.FromHexString(hex);
			return true;
		}
		catch
		{
			return false;
		}
	}
}

/// <summary>
/// Issuer holding a per-process set of the tokens it issued; MarkConsumed revokes one in the validator's replay set.
/// </summary>
public static class ConversionJobTokenIssuer
{
	/// <summary>
	/// Each issued Jti is recorded here under Lock. MarkConsumed does not touch this set.
	/// </summary>
	private static readonly HashSet<string> IssuedJtis = [];
	private static readonly object Lock = new();
	/// <summary>
	/// Issued at Unix time 1000, a token gets Exp 1090.
	/// </summary>
	private const int TokenLifetimeSeconds = 90;

	public static ConversionJobToken Issue(ConversionJobSpec job)
	{
		var jti = Guid.NewGuid().ToString();
		var exp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenLifetimeSeconds;
		var jobDigest = ConversionJobTokenSigner.Digest(job);

		var claims = new ConversionJobTokenClaims
		{
			Jti = jti,
			Exp = exp,
			HostBundleIdentifier = job.HostBundleIdentifier,
			LicenseId = job.LicenseId,
			JobDigest = jobDigest
		};

		// Signing runs after JobDigest is set, because the digest is one of the signed fields.
		var signature = ConversionJobTokenSigner.Sign(claims);

		lock (Lock)
		{
			IssuedJtis.Add(jti);
		}

		return new ConversionJobToken
		{
			Claims = claims,
			Signature = signature
		};
	}

	/// <summary>
	/// Forwards to the validator's per-process replay set, so it blocks the token only for
	/// validation within this process.
	/// </summary>
	public static void MarkConsumed(string jti) => ConversionJobTokenValidator.MarkConsumed(jti);
}

public static class ConversionJobTokenValidator
{
	private static readonly HashSet<string> ConsumedJtis = [];
	private static readonly object Lock = new();

	/// <summary>
	/// Returns null on success, or a failure reason. Marks the jti as consumed on success.
	/// </summary>
	public static ConversionJobTokenValidationError? Validate(ConversionJobToken? token, ConversionJobSpec? job)
	{
		if (token?.Claims == null || job == null)
		{
			return ConversionJobTokenValidationError.Malformed;
		}

		// The comparison is strict, so a token is still accepted during the second equal to Exp.
		if (token.Claims.Exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
		{
			return ConversionJobTokenValidationError.Expired;
		}

		// A host mismatch reports DigestMismatch, the same error as a changed spec.
		if (!string.Equals(token.Claims.HostBundleIdentifier, job.HostBundleIdentifier, StringComparison.Ordinal))
		{
			return ConversionJobTokenValidationError.DigestMismatch;
		}

		// The digest is recomputed from the job being validated, so any change to a digested field
		// since issue fails here, before the signature is checked.
		if (!string.Equals(token.Claims.JobDigest, ConversionJobTokenSigner.Digest(job), StringComparison.Ordinal))
		{
			return ConversionJobTokenValidationError.DigestMismatch;
		}

		if (!ConversionJobTokenSigner.Verify(token))
		{
			return ConversionJobTokenValidationError.InvalidSignature;
		}

		// The lookup and the add share one lock, so when two threads validate the same token at
		// once only one succeeds and the other gets Reused. The jti is recorded only after every
		// other check passed, so a rejected attempt does not use up the token.
		lock (Lock)
		{
			if (ConsumedJtis.Contains(token.Claims.Jti))
			{
				return ConversionJobTokenValidationError.Reused;
			}

			ConsumedJtis.Add(token.Claims.Jti);
		}

		return null;
	}

	/// <summary>
	/// Adds a jti to the replay set, so the token is refused as reused.
	/// </summary>
	internal static void MarkConsumed(string jti)
	{
		lock (Lock)
		{
			ConsumedJtis.Add(jti);
		}
	}

	/// <summary>
	/// For unit tests only: clears the per-process replay set.
	/// </summary>
	public static void ResetForTesting()
	{
		lock (Lock)
		{
			ConsumedJtis.Clear();
		}
	}
}

public sealed class ConversionWorkerInput
{
	public required ConversionJobSpec Job { get; init; }
	public required ConversionJobToken Token { get; init; }
}

public sealed class ConversionWorkerResult
{
	public required bool Success { get; init; }
	public string? OutputPath { get; init; }
	public string? Error { get; init; }
	public string? Warning { get; init; }
	public string? DocumentType { get; init; }
	public bool? Canceled { get; init; }
	/// <summary>
	/// False when Canceled is null or false.
	/// </summary>
	public bool WasCanceled => Canceled == true;
}

public static class ConversionNativeWarningStatuses
{
	public const int GlyphNotPresent = -1001;
	public const int DocumentHasNoText = -1002;

	public const string GlyphSubstitutionMessage =
		"Conversion Completed but Glyph Characters Substituted with Tilde (~)";

	public const string DocumentHasNoTextMessage = "This PDF document contains no text";

	/// <summary>
	/// Only the two codes above count as warnings.
	/// </summary>
	public static bool IsWarningStatus(int status) =>
		status is GlyphNotPresent or DocumentHasNoText;

	/// <summary>
	/// Success means exactly 0, -1001 or -1002. Any other value, including the cancel code -2, is
	/// not success.
	/// </summary>
	public static bool IsSuccessStatus(int status) =>
		status is 0 || IsWarningStatus(status);

	/// <summary>
	/// Returns the message for either warning code. Anything else, including 0, gives false and a
	/// null message.
	/// </summary>
	public static bool TryGetWarningMessage(int status, out string? message)
	{
		switch (status)
		{
			case DocumentHasNoText:
				message = DocumentHasNoTextMessage;
				return true;
			case GlyphNotPresent:
				message = GlyphSubstitutionMessage;
				return true;
			default:
				message = null;
				return false;
		}
	}
}

public static class ConversionNativeCancelStatus
{
	public const int CancelProcess = -2;

	public static bool IsCancelStatus(int status) => status == CancelProcess;

	/// <summary>
	/// Builds a failed result marked canceled, with no output path or error, so callers can tell a
	/// cancel from a failure through WasCanceled.
	/// </summary>
	public static ConversionWorkerResult CreateCanceledResult(string? documentType = null) =>
		new()
		{
			Success = false,
			Canceled = true,
			DocumentType = documentType
		};
}
