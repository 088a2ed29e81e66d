namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Identifies which entry point opened the Conversion Wizard.
/// </summary>
public enum ConversionWizardOpenSource
{
    /// <summary>
    /// The wizard was opened automatically at application startup.
    /// </summary>
    Startup,

    Menu
}
