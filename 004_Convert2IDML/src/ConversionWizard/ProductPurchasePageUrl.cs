namespace Convert2IDML.ConversionWizard;

/// <summary>
/// The web page where the running product is bought. The address names only the product; it
/// carries no licence, account or machine data, and opening it changes nothing here: the app stays
/// in preview until a licence is activated.
/// </summary>
public static class ProductPurchasePageUrl
{
    private const string PurchasePageRoot = "https://licensing.example/purchase/";

    /// <summary>
    /// Uses ConversionWizardHostIdentifier.CurrentHostIdentifier, so it needs the host application
    /// property set at startup.
    /// </summary>
    public static string ForCurrentHost() =>
        PurchasePageRoot + Uri.EscapeDataString(ConversionWizardHostIdentifier.CurrentHostIdentifier().ToLowerInvariant());
}
