/*
 * Selects which kind of text a middle truncation is applied to.
 */
namespace Convert2IDML.ConversionWizard;

public enum MiddleTruncateMode
{
    Generic,
    FileName,
    OutputLocationSummary
}
