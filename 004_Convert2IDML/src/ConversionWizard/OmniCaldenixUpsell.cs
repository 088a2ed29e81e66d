/*
 * Two enums naming where an upsell is shown and what triggered it.
 */
namespace Convert2IDML.ConversionWizard;

public enum OmniCaldenixUpsellContextKind
{
    FileType,
    BatchConversion
}

public enum OmniCaldenixUpsellSource
{
    FileTypeToggle,
    BatchConversion
}
