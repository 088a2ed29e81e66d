using Convert2IDML.Entities;

namespace Convert2IDML.Utilities;

/// <summary>Immutable overwrite choice captured for a conversion run (or display summary).</summary>
public sealed class OverwriteConversionOptions
{
    /// <summary>True replaces an earlier output of the same source; false writes beside it under a new folder name.</summary>
    public bool Overwrite { get; init; }

    public static OverwriteConversionOptions FromPreferences(xxCaldenixSE settings)
    {
        return new OverwriteConversionOptions
        {
            Overwrite = settings.OverwriteUponConversion
        };
    }

    public static string FormatDisplaySummary(OverwriteConversionOptions options)
    {
        var modeText = options.Overwrite ? "Overwrite" : "Rename";
        return $"When a converted file already exists: {modeText}";
    }
}
