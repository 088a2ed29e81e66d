/*
 * Why a wizard search stopped, and whether it covers everything or only chosen folders.
 */
namespace Convert2IDML.ConversionWizard;

public enum ConversionWizardSearchCancelReason
{
    CancelSearch,
    NewSearch,
    WindowClose
}

public enum ConversionWizardSearchScope
{
    EntireSystem,
    SelectedFolders
}
