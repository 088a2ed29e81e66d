using System.IO;
using System.Windows;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// The product folders the wizard settings live in, named by the host application as App does for
/// its own settings: Talvevia\&lt;document folder&gt; under LocalLow, and the older copy under
/// Documents.
/// </summary>
public static partial class ConversionWizardPreferences
{
    private static string LocalLowProductDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow"),
            "Talvevia",
            ProductDirectoryName());

    private static string DocumentsProductDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Talvevia",
            ProductDirectoryName());

    /// <summary>
    /// Requires the application property to hold an IC2IdmlBase, as
    /// ConversionWizardHostIdentifier.CurrentHostIdentifier does.
    /// </summary>
    private static string ProductDirectoryName() =>
        ((IC2IdmlBase)Application.Current.Properties[FenleLioSeConstants.APP_PROPERTY_NAME]).DocumentDirectoryName();
}
