namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Hardcoded operational constants for the Wizard.
/// </summary>
public static class ConversionWizardConfig
{
    /// <summary>
    /// Compile-time constants, so changing them requires a rebuild.
    /// </summary>
    public const bool Enabled = true;

    /// <summary>
    /// Upper bound on conversions run at the same time.
    /// </summary>
    public const int MaxParallelConversions = 8;
}
