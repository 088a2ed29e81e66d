using System.Windows;
using Convert2IDML.Convert2IdmlBase;

namespace Convert2IDML.ConversionWizard;

public static class ConversionWizardBranding
{
    /// <summary>
    /// Marketing name for the wizard surface. Unlike its namespace, the user-visible name is
    /// "Conversion Center" — kept in one place so copy on the main window, home, onboarding,
    /// and tooltips does not drift.
    /// </summary>
    public const string CenterName = "Conversion Center";

    /// <summary>
    /// Title-bar text for the Conversion Center window, prefixed with the host app's display
    /// name. Falls back to the bare <see cref="CenterName"/> when the host app cannot be resolved.
    /// </summary>
    public static string WindowTitle(IC2IdmlBase app)
    {
        // With no host app, the title is the bare center name.
        if (app == null)
        {
            return CenterName;
        }

        // A display name "X" gives "X - Conversion Center".
        return $"{app.ApplicationDisplayName()} - {CenterName}";
    }

    /// <summary>
    /// Resolves the host application so the wizard title can carry the right display name,
    /// via the shared <c>WindowBranding</c> mapping. A <c>null</c> result is treated by
    /// callers as "use the base title".
    /// </summary>
    public static IC2IdmlBase TryGetHostApp()
    {
        // May return null; WindowTitle accepts that and falls back to the base title.
        return Convert2IDML.Utilities.WindowBranding.TryGetHostApp();
    }
}
