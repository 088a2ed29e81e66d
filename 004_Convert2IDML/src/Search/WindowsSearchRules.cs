using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Convert2IDML.Search;

/// <summary>
/// Pure policy logic for the Talvevia Windows Search integration: which product claims which
/// extension, the policy checksum, per-user record locations and the indexed text value.
/// </summary>
public static class WindowsSearchRules
{
    /// <summary>Public Caldenix files larger than this are never indexed (1 GiB).</summary>
    public const long SizeCeilingBytes = 1024L * 1024L * 1024L;

    /// <summary>Hard ceiling in seconds for one helper invocation.</summary>
    public const int HelperTimeoutSeconds = 60;

    /// <summary>Maximum indexed Unicode scalar values per text value.</summary>
    public const int TextScalarCap = 1_000_000;

    /// <summary>Domain separator mixed into the policy checksum; carries no secret.</summary>
    public const string CheckPrefix = "TalveviaSearch|";

    /// <summary>Directory name (e.g. OmniCaldenixSE) to catalog product, or None.</summary>
    public static WindowsSearchProduct FromDirectoryName(string directoryName)
    {
        // The comparison ignores case, so "omnicaldenixSE" maps the same as "OmniCaldenixSE"; any
        // other name, including null, falls through to None.
        if (string.Equals(directoryName, "OmniCaldenixSE", StringComparison.OrdinalIgnoreCase))
            return WindowsSearchProduct.OmniCaldenix;
        if (string.Equals(directoryName, "FenleLioSE", StringComparison.OrdinalIgnoreCase))
            return WindowsSearchProduct.FenleLio;
        if (string.Equals(directoryName, "QXPCaldenixSE", StringComparison.OrdinalIgnoreCase))
            return WindowsSearchProduct.QXPCaldenix;
        return WindowsSearchProduct.None;
    }

    /// <summary>Stable lowercase name used for per-product registry values.</summary>
    public static string RegistryName(WindowsSearchProduct product) => product switch
    {
        WindowsSearchProduct.OmniCaldenix => "omnimarkz",
        WindowsSearchProduct.FenleLio => "fenlelio",
        WindowsSearchProduct.QXPCaldenix => "qxpmarkz",
        _ => ""
    };

    /// <summary>True when the product activates on the given extension (dot optional).</summary>
    public static bool Claims(WindowsSearchProduct product, string extension) => NormalizeExtension(extension) switch
    {
        "indd" or "idml" => product == WindowsSearchProduct.OmniCaldenix || product == WindowsSearchProduct.FenleLio,
        "indt" => product == WindowsSearchProduct.FenleLio,
        "qxp" or "qxd" => product == WindowsSearchProduct.OmniCaldenix || product == WindowsSearchProduct.QXPCaldenix,
        "qxt" or "qpt" => product == WindowsSearchProduct.QXPCaldenix,
        "psd" or "pub" or "ai" or "af" or "afdesign" or "afpub" or "mzjson" => product == WindowsSearchProduct.OmniCaldenix,
        _ => false
    };

    /// <summary>Extensions the product catalogs.</summary>
    public static string[] ExtensionsFor(WindowsSearchProduct product) => product switch
    {
        WindowsSearchProduct.OmniCaldenix =>
            new[] { "indd", "idml", "qxp", "qxd", "ai", "psd", "pub", "af", "afdesign", "afpub", "mzjson" },
        WindowsSearchProduct.FenleLio => new[] { "indd", "indt", "idml" },
        WindowsSearchProduct.QXPCaldenix => new[] { "qxp", "qxd", "qxt", "qpt" },
        _ => Array.Empty<string>()
    };

    /// <summary>True when any Caldenix product claims the extension.</summary>
    public static bool AnyClaim(string extension)
        => Claims(WindowsSearchProduct.OmniCaldenix, extension)
        || Claims(WindowsSearchProduct.FenleLio, extension)
        || Claims(WindowsSearchProduct.QXPCaldenix, extension);

    /// <summary>
    /// Reduces "report.INDD", ".indd" or "indd" to "indd": only the text after the last dot counts,
    /// so "a.b.idml" yields "idml". Null, empty or whitespace input gives "", which no product
    /// claims.
    /// </summary>
    public static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return "";
        var value = extension.Trim();
        var index = value.LastIndexOf('.');
        if (index >= 0) value = value[(index + 1)..];
        return value.ToLowerInvariant();
    }

    /// <summary>Public Caldenix files larger than <see cref="SizeCeilingBytes"/> are never indexed.</summary>
    public static bool IsWithinCeiling(long byteCount) => byteCount >= 0 && byteCount <= SizeCeilingBytes;

    /// <summary>FNV-1a over the domain-separated decimal expiration value.</summary>
    public static ulong Checksum(long expirationUnixSeconds)
    {
        // Standard 64-bit FNV-1a offset basis and prime; the multiply wraps modulo 2^64 because
        // the code runs unchecked by default.
        const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
        // Invariant culture keeps the decimal digits free of group separators, so the same expiry
        // always hashes to the same value on any locale. A negative expiry hashes its leading
        // minus sign too.
        var text = Encoding.UTF8.GetBytes(CheckPrefix + expirationUnixSeconds.ToString(CultureInfo.InvariantCulture));
        var hash = offset;
        foreach (var b in text) { hash = (hash ^ b) * prime; }
        return hash;
    }

    /// <summary>
    /// Fixed-width lowercase hex of the checksum.
    /// </summary>
    public static string ChecksumHex(long expirationUnixSeconds)
        => Checksum(expirationUnixSeconds).ToString("x16", CultureInfo.InvariantCulture);

    /// <summary>True when a record's check digit matches and its expiry has not passed.</summary>
    public static bool RecordIsInForce(long expirationUnixSeconds, string storedCheck, long utcNowUnixSeconds)
        => string.Equals(storedCheck, ChecksumHex(expirationUnixSeconds), StringComparison.Ordinal)
           && expirationUnixSeconds > utcNowUnixSeconds;

    /// <summary>
    /// Decides whether a registration cycle should rewrite per-user records. An
    /// already-expired token neither refreshes nor erases prior records.
    /// </summary>
    public static bool ShouldWriteRecord(bool tokenReadable, bool hardExpired,
                                         long expirationUnixSeconds, long utcNowUnixSeconds)
        => tokenReadable && !hardExpired && expirationUnixSeconds > utcNowUnixSeconds;

    /// <summary>
    /// Selects the non-service profile root for a canonical file path. Paths outside the Users
    /// hierarchy fall back to the impersonated-user profile, or null when that is blank.
    /// </summary>
    public static string SelectUserProfile(string canonicalPath, string impersonatedProfile, string usersRoot)
    {
        // A profile taken from the file's own path wins over the impersonated one, so a file under
        // another user's folder is recorded for that user.
        var fromFile = ProfileFromPath(canonicalPath, usersRoot);
        if (!string.IsNullOrEmpty(fromFile)) return fromFile;
        return string.IsNullOrWhiteSpace(impersonatedProfile) ? null : impersonatedProfile;
    }

    /// <summary>
    /// Per-user receipt directory: {profile}\AppData\Local\Talvevia\Search.
    /// </summary>
    public static string RecordsDirectory(string userProfile)
        => Path.Combine(userProfile, "AppData", "Local", "Talvevia", "Search");

    /// <summary>
    /// Assembles the one text value per hit: caller-ordered trusted pieces and deduplicated
    /// untrusted candidate evidence, joined with U+000A, soft hyphens removed, and capped.
    /// Empty when nothing surfaces.
    /// </summary>
    public static string AssembleIndexedText(IReadOnlyList<SearchTextPiece> pieces)
    {
        // Trusted pieces are emitted in caller order and deduplicated case-sensitively.
        var trusted = new List<string>();
        // Ordered candidate: trusted values (case-sensitive dedup) then untrusted evidence,
        // skipping any candidate text that is a substring of an already-present value.
        var candidate = new List<string>();
        // A null list is treated like an empty one and yields "".
        if (pieces != null)
        {
            for (var index = 0; index < pieces.Count; index++)
            {
                // Null and empty texts are dropped before any dedup, so they never add a blank
                // line to the joined value.
                var text = pieces[index].Text ?? "";
                if (text.Length == 0) continue;
                if (pieces[index].Kind == SearchTextKind.Story)
                {
                    if (!trusted.Contains(text))
                    {
                        trusted.Add(text);
                        candidate.Add(text);
                    }
                    continue;
                }
                // Untrusted text is dropped when it is contained in any value already present,
                // trusted or not; e.g. "Spring" after "Spring Sale" is skipped, but "Spring Sale"
                // after "Spring" is still added.
                if (candidate.Any(existing => existing.Contains(text, StringComparison.Ordinal)))
                    continue; // First occurrence order wins under substring overlap.
                candidate.Add(text);
            }
        }

        var joined = string.Join("\n", candidate);
        // Soft hyphens are stripped after joining, so the cap counts only visible scalars; a value
        // of 1,000,005 scalars is cut to the first 1,000,000.
        return CapScalars(joined.Replace("\u00ad", ""), TextScalarCap);
    }

    /// <summary>
    /// Caps the value at a count of Unicode scalar values: a surrogate pair counts once; an
    /// unpaired surrogate counts as one invalid Rune.
    /// </summary>
    public static string CapScalars(string value, int cap)
    {
        if (string.IsNullOrEmpty(value) || cap <= 0) return "";
        var builder = new StringBuilder();
        var count = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            // Counts runes rather than chars, so a cap of 1 on an emoji made of a surrogate pair
            // keeps both chars instead of splitting it.
            if (count >= cap) break;
            builder.Append(rune.ToString());
            count++;
        }
        return builder.ToString();
    }

    private static string ProfileFromPath(string canonicalPath, string usersRoot)
    {
        if (string.IsNullOrWhiteSpace(canonicalPath) || string.IsNullOrWhiteSpace(usersRoot))
            return null;
        // Forward slashes and the \\?\ long-path prefix are normalized away so "C:/Users/ann/x"
        // and "\\?\C:\Users\ann\x" match the same root.
        var normalized = canonicalPath.Replace('/', '\\');
        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
            normalized = normalized.Substring(4);
        // Appending exactly one backslash stops a root of "C:\Users" from matching
        // "C:\UsersOld\...".
        var rootNormalized = usersRoot.TrimEnd('\\') + "\\";
        if (!normalized.StartsWith(rootNormalized, StringComparison.OrdinalIgnoreCase))
            return null;
        var rest = normalized.Substring(rootNormalized.Length);
        var separator = rest.IndexOf('\\');
        var profileName = separator >= 0 ? rest.Substring(0, separator) : rest;
        // A path that is the root itself, or has an empty first segment, names no profile.
        if (profileName.Length == 0) return null;
        // Shared and template profiles are not real users and so get no per-user record.
        if (profileName.Equals("Public", StringComparison.OrdinalIgnoreCase)
            || profileName.Equals("Default", StringComparison.OrdinalIgnoreCase)
            || profileName.Equals("Default User", StringComparison.OrdinalIgnoreCase)
            || profileName.Equals("All Users", StringComparison.OrdinalIgnoreCase))
            return null;
        // The result keeps the root's spelling plus the path's profile segment, e.g. "C:\Users\" +
        // "ann".
        return rootNormalized + profileName;
    }
}
