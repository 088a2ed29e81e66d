/*
 * Document formats the wizard knows; WizardDocumentTypeExtensions maps each one to an extension
 * and a title.
 */
namespace Convert2IDML.ConversionWizard;

public enum WizardDocumentType
{
    Affinity,
    Idml,
    Illustrator,
    Indd,
    Publisher,
    Pdf,
    Photoshop,
    Qxp,
    QxpTemplate
}
