/*
 * Passes the wizard's license checks to ApplicationLicenseHelper; formats count as locked whenever
 * preview mode is on, and activation opens with a false argument.
 */
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    public static class ConversionWizardLicenseHelper
    {
        public static bool IsConversionLicensed()
        {
            return ApplicationLicenseHelper.IsLicensed();
        }

        public static bool IsFormatLocked()
        {
            return ApplicationLicenseHelper.IsPreviewMode();
        }

        public static void ShowActivation()
        {
            ApplicationLicenseHelper.ShowActivation(false);
        }
    }
}
