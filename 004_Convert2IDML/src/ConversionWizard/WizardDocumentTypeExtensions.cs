/*
 * Maps WizardDocumentType values to file extensions and display titles, and parses an extension
 * back to a type. Extension and Title are plain switch lookups. TryParseExtension walks every enum
 * value in declaration order and compares against Extension plus a few alias extensions, so a new
 * member with an extension becomes parseable with no further change.
 */
namespace Convert2IDML.ConversionWizard;

public static class WizardDocumentTypeExtensions
{
    /// <summary>
    /// Extensions are lowercase with no leading dot; an undefined value gives an empty string.
    /// </summary>
    public static string Extension(this WizardDocumentType type) => type switch
    {
        WizardDocumentType.Affinity => "afpub",
        WizardDocumentType.Idml => "idml",
        WizardDocumentType.Illustrator => "ai",
        WizardDocumentType.Indd => "indd",
        WizardDocumentType.Publisher => "pub",
        WizardDocumentType.Pdf => "pdf",
        WizardDocumentType.Photoshop => "psd",
        WizardDocumentType.Qxp => "qxp",
        WizardDocumentType.QxpTemplate => "qxt",
        _ => string.Empty
    };

    /// <summary>
    /// An undefined value falls back to ToString, which for a number outside the enum prints that
    /// number.
    /// </summary>
    public static string Title(this WizardDocumentType type) => type switch
    {
        WizardDocumentType.Affinity => "Affinity (beta)",
        WizardDocumentType.Idml => "IDML",
        WizardDocumentType.Illustrator => "Illustrator",
        WizardDocumentType.Indd => "InDesign",
        WizardDocumentType.Publisher => "Microsoft Publisher",
        WizardDocumentType.Pdf => "PDF",
        WizardDocumentType.Photoshop => "Photoshop",
        WizardDocumentType.Qxp => "QuarkXPress",
        WizardDocumentType.QxpTemplate => "QuarkXPress Template",
        _ => type.ToString()
    };

    /// <summary>
    /// On false, documentType is left at its default, WizardDocumentType.Affinity, so callers must
    /// check the return value.
    /// </summary>
    public static bool TryParseExtension(string? extension, out WizardDocumentType documentType)
    {
        documentType = default;
        if (string.IsNullOrEmpty(extension))
        {
            return false;
        }

        // All leading dots are removed and the case is folded, so ".QXD" becomes qxd. That fails
        // the Qxp extension check but matches its alias.
        var normalized = extension.TrimStart('.').ToLowerInvariant();
        foreach (var type in Enum.GetValues<WizardDocumentType>())
        {
            if (string.Equals(type.Extension(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                documentType = type;
                return true;
            }

            if (type is WizardDocumentType.Qxp && normalized == "qxd")
            {
                documentType = type;
                return true;
            }

            if (type is WizardDocumentType.QxpTemplate && normalized == "qpt")
            {
                documentType = type;
                return true;
            }

            if (type is WizardDocumentType.Affinity && (normalized == "af" || normalized == "afdesign" || normalized == "afpub"))
            {
                documentType = type;
                return true;
            }
        }

        return false;
    }
}
