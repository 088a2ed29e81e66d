namespace Convert2IDML.ConversionWizard;

/// <summary>
/// What an upsell prompt is about: a document type this build does not convert, or batch
/// conversion. DocumentType is set only for the FileType kind.
/// </summary>
public sealed class OmniCaldenixUpsellContext
{
    public OmniCaldenixUpsellContextKind Kind { get; init; }

    public WizardDocumentType? DocumentType { get; init; }
}
