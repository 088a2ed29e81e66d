/*
 * Decides which wizard document types can be used: the searchable types intersected with a fixed
 * Indd and Idml set. The rest count as unsupported and drive the locked toggles and the upsell
 * hint. Each property builds a new set on every access, so a caller can change a returned set
 * without affecting later reads.
 */
using System.Collections.Generic;
using System.Linq;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Document types included in FenleLio SE-only wizard conversions.
/// Additional types ship with OmniCaldenix SE.
/// </summary>
public static class ConversionWizardSupportedDocumentTypes
{
    private static HashSet<WizardDocumentType> ConfiguredTypes =>
        new()
        {
            WizardDocumentType.Indd,
            WizardDocumentType.Idml
        };

    public static HashSet<WizardDocumentType> SupportedTypes =>
        ConversionWizardSearchableDocumentType.AllCases
            .Select(t => t.DocumentType)
            .ToHashSet()
            .Intersect(ConfiguredTypes)
            .ToHashSet();

    /// <summary>
    /// For example, if AllCases holds Indd, Idml and two other types, this returns those two, and
    /// ShowsOmniCaldenixUpsell is true because 2 &lt; 4.
    /// </summary>
    public static HashSet<WizardDocumentType> UnsupportedTypes =>
        ConversionWizardSearchableDocumentType.AllCases
            .Select(t => t.DocumentType)
            .ToHashSet()
            .Except(SupportedTypes)
            .ToHashSet();

    /// <summary>
    /// The default selection is a copy of the supported set, so changing it leaves SupportedTypes
    /// untouched.
    /// </summary>
    public static HashSet<WizardDocumentType> DefaultSelection => new(SupportedTypes);

    /// <summary>Whether the setup screen should show OmniCaldenix SE messaging.</summary>
    public static bool ShowsOmniCaldenixUpsell =>
        SupportedTypes.Count < ConversionWizardSearchableDocumentType.AllCases.Count;

    public static bool IsSupported(WizardDocumentType documentType) =>
        SupportedTypes.Contains(documentType);
}
