/*
 * Reads the lo-res preview mode and link setting from an xxCaldenixSE object into an options
 * value, and turns such a value into a one-line text for display.
 */
using Convert2IDML.Entities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Utilities;

/// <summary>Immutable lo-res values captured for a conversion run (or display summary).</summary>
public sealed class LoResConversionOptions
{
    public LowResolutionPreferenceStates Mode { get; init; }

    /// <summary>0 = original images, 1 = lo-res images. Derived from mode and the link setting.</summary>
    public int LinkLoRes { get; init; }

    public static LoResConversionOptions FromPreferences(xxCaldenixSE settings)
    {
        var mode = settings.LowResolutionPreferences;
        // The link setting counts only when a lo-res mode is on. Mode None with
        // LinkToLowResolutionImages true still gives 0.
        var linkLoRes = (mode != LowResolutionPreferenceStates.None && settings.LinkToLowResolutionImages) ? 1 : 0;

        return new LoResConversionOptions
        {
            Mode = mode,
            LinkLoRes = linkLoRes
        };
    }

    public static string FormatDisplaySummary(LoResConversionOptions options)
    {
        var modeText = options.Mode switch
        {
            LowResolutionPreferenceStates.MissingImages => "For Missing Images Only",
            LowResolutionPreferenceStates.All => "For All Images",
            _ => "None"
        };

        // For None the link part is left out. Mode All with LinkLoRes 1 gives Lo-Res previews: For
        // All Images · Link to Lo-Res: On. A mode outside the three named values prints None but
        // still gets the link part.
        if (options.Mode == LowResolutionPreferenceStates.None)
        {
            return $"Lo-Res previews: {modeText}";
        }

        var linkText = options.LinkLoRes == 1 ? "On" : "Off";
        return $"Lo-Res previews: {modeText} · Link to Lo-Res: {linkText}";
    }
}
