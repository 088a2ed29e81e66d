/*
 * The explicit values keep Continue at 0, the enum's default value.
 */
namespace Convert2IDML.ConversionWizard;

public enum SearchCompleteDialogCloseAction
{
    Continue = 0,
    NewSearch = 1
}
