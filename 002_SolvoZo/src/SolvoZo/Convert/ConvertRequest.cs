using System.Text.Json;
using SolvoZo.Formats;
using SolvoZo.Tools;

namespace SolvoZo.Convert;

internal sealed class ConvertRequest
{
    public string Source { get; init; } = string.Empty;

    public string? Destination { get; init; }

    /// <summary>
    /// Filled by TryParse with canonical ids, no duplicates, in first-seen order, and never empty.
    /// </summary>
    public IReadOnlyList<string> Formats { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to true, so output goes into a new subfolder unless the caller turns it off.
    /// </summary>
    public bool Subfolder { get; init; } = true;

    public bool LoResPreviews { get; init; }

    public bool Relink { get; init; }

    public bool Zip { get; init; }

    public int? Resolution { get; init; }

    public bool AllLayouts { get; init; } = true;

    public static bool TryParse(JsonElement arguments, out ConvertRequest request, out object? error)
    {
        request = new ConvertRequest();
        error = null;

        if (!arguments.TryGetProperty("source", out var sourceEl) || sourceEl.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(sourceEl.GetString()))
        {
            error = ArgError("source is required.");
            return false;
        }

        string? destination = null;
        // A missing, non-string or blank destination leaves this null. The engine then writes next
        // to the source.
        if (arguments.TryGetProperty("destination", out var dirEl) && dirEl.ValueKind == JsonValueKind.String)
        {
            var d = dirEl.GetString();
            if (!string.IsNullOrWhiteSpace(d))
                destination = d;
        }

        if (!TryParseFormats(arguments, out var formats, out error))
            return false;

        var subfolder = true;
        // Only JSON true or false is accepted. Any other kind, including the strings "false" or 0,
        // keeps the default of true.
        if (arguments.TryGetProperty("subfolder", out var subEl) &&
            (subEl.ValueKind == JsonValueKind.True || subEl.ValueKind == JsonValueKind.False))
        {
            subfolder = subEl.GetBoolean();
        }

        var loRes = ReadBool(arguments, "lo_res_previews", false);
        var relink = ReadBool(arguments, "relink", false);
        var zip = ReadBool(arguments, "zip", false);
        var allLayouts = ReadBool(arguments, "all_layouts", true);

        int? resolution = null;
        // GetInt32 throws for non-integer numbers or values outside the int range. Nothing here
        // catches it.
        if (arguments.TryGetProperty("resolution", out var resEl) && resEl.ValueKind == JsonValueKind.Number)
            resolution = resEl.GetInt32();

        request = new ConvertRequest
        {
            Source = sourceEl.GetString()!,
            Destination = destination,
            Formats = formats,
            Subfolder = subfolder,
            LoResPreviews = loRes,
            Relink = relink,
            Zip = zip,
            AllLayouts = allLayouts,
            Resolution = resolution
        };
        return true;
    }

    private static bool TryParseFormats(JsonElement arguments, out List<string> formats, out object? error)
    {
        formats = new List<string>();
        error = null;

        if (!arguments.TryGetProperty("formats", out var el))
        {
            error = ArgError("formats is required.");
            return false;
        }

        var raw = new List<string>();
        if (el.ValueKind == JsonValueKind.String)
        {
            // The string form is a comma list. "idml, ,mzjson" gives two tokens, since blank
            // entries are dropped after trimming.
            raw.AddRange(el.GetString()!.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                // Array items that are not strings, or are blank, are skipped quietly rather than
                // rejected.
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    raw.Add(item.GetString()!);
            }
        }
        else
        {
            error = ArgError("formats must be a string or array of strings.");
            return false;
        }

        // Also catches input that only held blanks or non-string items.
        if (raw.Count == 0)
        {
            error = ArgError("formats must not be empty.");
            return false;
        }

        foreach (var token in raw)
        {
            // Stops at the first unknown token and lists the supported canonical ids in the error.
            if (!ConversionFormats.TryNormalize(token, out var id, out _))
            {
                error = new
                {
                    ok = false,
                    status = "error",
                    code = "unsupported_format",
                    message = $"Unsupported format '{token}'. Windows v1 supports: {string.Join(", ", ConversionFormats.CanonicalIds)}."
                };
                return false;
            }

            // Aliases that normalize to the same id count once, so a format is never converted
            // twice.
            if (!formats.Contains(id, StringComparer.OrdinalIgnoreCase))
                formats.Add(id);
        }

        return true;
    }

    private static bool ReadBool(JsonElement arguments, string name, bool defaultValue)
    {
        return arguments.TryGetProperty(name, out var el) &&
               (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
            ? el.GetBoolean()
            : defaultValue;
    }

    private static object ArgError(string message) => new
    {
        ok = false,
        status = "error",
        code = "invalid_arguments",
        message
    };
}
