/*
 * Provides the fixed set of document types offered as search checkboxes. Each type is wrapped in
 * an object whose Title comes from DocumentType.Title().
 */
using System.Collections.Generic;
using System.Linq;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>Stable identity for searchable document-type checkboxes (order = display order).</summary>
    public sealed class ConversionWizardSearchableDocumentType
    {
        public WizardDocumentType DocumentType { get; init; }

        public string Title => DocumentType.Title();

        /// <summary>
        /// Built once by the static initializer, so every access returns the same eight-entry list.
        /// The array order sets the checkbox display order.
        /// </summary>
        public static IReadOnlyList<ConversionWizardSearchableDocumentType> AllCases { get; } =
            new[] { WizardDocumentType.Affinity, WizardDocumentType.Idml, WizardDocumentType.Illustrator, WizardDocumentType.Indd, WizardDocumentType.Publisher, WizardDocumentType.Pdf, WizardDocumentType.Photoshop, WizardDocumentType.Qxp }
                .Select(t => new ConversionWizardSearchableDocumentType { DocumentType = t })
                .ToList();
    }
}
