/*
 * Keeps the fixed table of output formats, each with an id, aliases and license feature code. The
 * table is exposed as a listing payload, as a lookup from user text to canonical id and feature
 * code, and as the token used in output folder names.
 */
namespace SolvoZo.Formats;

internal sealed record FormatDetail(string Id, string[] Aliases, string FeatureCode);

internal static class ConversionFormats
{
    public static readonly FormatDetail[] Details =
    [
        new("idml", [], "idmlout"),
        new("mzjson", [], "mzjsonout")
    ];

    public static IReadOnlyList<string> CanonicalIds { get; } =
        Details.Select(d => d.Id).ToArray();

    public static object ListPayload() =>
        new
        {
            formats = CanonicalIds,
            details = Details.Select(d => new
            {
                id = d.Id,
                aliases = d.Aliases,
                featureCode = d.FeatureCode
            }).ToArray(),
            v1OptionNames = true,
            notes = "Password-protected PDFs are unsupported in v1."
        };

    public static bool TryNormalize(
        string? raw,
        out string canonical,
        out string featureCode)
    {
        canonical = string.Empty;
        featureCode = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // Input is trimmed and lowercased before ordinal matching, so " IDML " resolves to idml
        // with feature code idmlout.
        var normalized = raw.Trim().ToLowerInvariant();
        foreach (var detail in Details)
        {
            if (detail.Id == normalized || detail.Aliases.Contains(normalized, StringComparer.Ordinal))
            {
                canonical = detail.Id;
                featureCode = detail.FeatureCode;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only jpeg is rewritten, to jpg; idml and mzjson pass through unchanged.
    /// </summary>
    public static string SubfolderToken(string canonicalId) =>
        string.Equals(canonicalId, "jpeg", StringComparison.OrdinalIgnoreCase) ? "jpg" : canonicalId;
}
