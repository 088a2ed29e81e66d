/*
 * Turns the JSON arguments object of a convert call into an immutable ConvertRequest. TryParse
 * checks source first, then reads an optional destination, then hands formats to TryParseFormats,
 * then reads the booleans with their defaults, and last validates resolution. It stops at the
 * first failure. The error out-parameter then holds an anonymous object with success, status,
 * errorCode and message, which ConvertService wraps with ToolResultBuilder.Error.
 */
using System.Text.Json;
using SolvoZo.Formats;

namespace SolvoZo.Convert;

internal sealed class ConvertRequest
{
    public string Source { get; init; } = string.Empty;
    public string? Destination { get; init; }
    public IReadOnlyList<string> Formats { get; init; } = Array.Empty<string>();
    public bool Subfolder { get; init; } = true;
    public bool LoResPreviews { get; init; }
    public bool Relink { get; init; }
    public bool Zip { get; init; }
    public int? Resolution { get; init; }
    /// <summary>
    /// Defaults to true; the Quark reader then converts every layout of the project.
    /// </summary>
    public bool AllLayouts { get; init; } = true;

    /// <summary>
    /// On failure, request is a default instance with empty Source and Formats, not null, so
    /// callers must check the return value.
    /// </summary>
    public static bool TryParse(JsonElement arguments, out ConvertRequest request, out object? error)
    {
        request = new ConvertRequest();
        error = null;

        // A missing source, a non-string source or a blank one such as "   " all give the same
        // invalid_arguments error.
        if (!arguments.TryGetProperty("source", out var sourceElement) ||
            sourceElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(sourceElement.GetString()))
        {
            error = ArgError("source is required.");
            return false;
        }

        string? destination = null;
        // A destination that is not a string or is blank is ignored rather than rejected, so
        // Destination stays null.
        if (arguments.TryGetProperty("destination", out var destinationElement) &&
            destinationElement.ValueKind == JsonValueKind.String)
        {
            var destinationText = destinationElement.GetString();
            if (!string.IsNullOrWhiteSpace(destinationText))
            {
                destination = destinationText;
            }
        }

        // Formats are checked before the remaining fields, so a bad format is reported even when
        // the later fields are valid.
        if (!TryParseFormats(arguments, out var formats, out error))
        {
            return false;
        }

        // The default is true. Only a JSON true or false overrides it; a value such as "yes" keeps
        // the default. This is the same behaviour as ReadBool with true.
        var subfolder = true;
        if (arguments.TryGetProperty("subfolder", out var subfolderElement) &&
            (subfolderElement.ValueKind == JsonValueKind.True || subfolderElement.ValueKind == JsonValueKind.False))
        {
            subfolder = subfolderElement.GetBoolean();
        }

        var loResPreviews = ReadBool(arguments, "lo_res_previews", false);
        var relink = ReadBool(arguments, "relink", false);
        var zip = ReadBool(arguments, "zip", false);
        var allLayouts = ReadBool(arguments, "all_layouts", true);

        int? resolution = null;
        // A resolution of another JSON kind, such as the string "300", is ignored and Resolution
        // stays null. Only a numeric value is validated.
        if (arguments.TryGetProperty("resolution", out var resolutionElement) &&
            resolutionElement.ValueKind == JsonValueKind.Number)
        {
            // A fraction or a value outside the int range, such as 1.5 or 3000000000, is an
            // argument error.
            if (!resolutionElement.TryGetInt32(out var resolutionValue))
            {
                error = ArgError("resolution must be an integer.");
                return false;
            }

            resolution = resolutionValue;
        }

        request = new ConvertRequest
        {
            Source = sourceElement.GetString()!,
            Destination = destination,
            Formats = formats,
            Subfolder = subfolder,
            LoResPreviews = loResPreviews,
            Relink = relink,
            Zip = zip,
            Resolution = resolution,
            AllLayouts = allLayouts
        };

        return true;
    }

    /// <summary>
    /// Accepts either a comma-separated string or an array of strings. Each entry is normalized to
    /// a canonical id, and duplicate ids are dropped while the first-seen order is kept.
    /// </summary>
    private static bool TryParseFormats(JsonElement arguments, out List<string> formats, out object? error)
    {
        formats = new List<string>();
        error = null;

        if (!arguments.TryGetProperty("formats", out var formatsElement))
        {
            error = ArgError("formats is required.");
            return false;
        }

        var rawFormats = new List<string>();
        if (formatsElement.ValueKind == JsonValueKind.String)
        {
            // Empty pieces and surrounding spaces are dropped. For example, "idml, mzjson,,"
            // yields idml and mzjson.
            rawFormats.AddRange(formatsElement.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        else if (formatsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in formatsElement.EnumerateArray())
            {
                // Array items that are not strings, or are blank, are skipped silently rather than
                // reported.
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    rawFormats.Add(item.GetString()!);
                }
            }
        }
        else
        {
            error = ArgError("formats must be a string or array of strings.");
            return false;
        }

        // Reached when the string held only commas and spaces, or the array held no usable
        // strings.
        if (rawFormats.Count == 0)
        {
            error = ArgError("formats must not be empty.");
            return false;
        }

        foreach (var raw in rawFormats)
        {
            // The first unsupported entry aborts the whole list. Its error uses errorCode
            // unsupported_format and lists the canonical ids.
            if (!ConversionFormats.TryNormalize(raw, out var id, out _))
            {
                error = new
                {
                    success = false,
                    status = "error",
                    errorCode = "unsupported_format",
                    message = $"Unsupported format '{raw}'. Windows v1 supports: {string.Join(", ", ConversionFormats.CanonicalIds)}."
                };
                return false;
            }

            // Duplicates are detected on the normalized id, ignoring case, so two spellings that
            // normalize to the same id are kept once.
            if (!formats.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                formats.Add(id);
            }
        }

        return true;
    }

    /// <summary>
    /// Only a JSON true or false is read. A string "true" or the number 1 falls back to
    /// defaultValue.
    /// </summary>
    private static bool ReadBool(JsonElement arguments, string name, bool defaultValue)
    {
        if (arguments.TryGetProperty(name, out var element) &&
            (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False))
        {
            return element.GetBoolean();
        }

        return defaultValue;
    }

    /// <summary>
    /// Builds the error object for argument problems. Its shape matches the unsupported_format
    /// object apart from errorCode.
    /// </summary>
    private static object ArgError(string message) => new
    {
        success = false,
        status = "error",
        errorCode = "invalid_arguments",
        message = message
    };
}
