/*
 * Reports the wizard as always enabled, and opens it through the shared ConversionWizardService
 * instance with Menu as the default open source.
 */
using System.Windows;

namespace Convert2IDML.ConversionWizard;

    public static class ConversionWizardAvailability
    {
        public static bool IsEnabled => true;

        public static void ShowWizard(Window owner, ConversionWizardOpenSource source = ConversionWizardOpenSource.Menu)
        {
            ConversionWizardService.Instance.ShowWizard(owner, source);
        }
    }
