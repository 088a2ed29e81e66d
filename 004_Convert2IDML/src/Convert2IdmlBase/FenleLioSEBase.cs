/*
 * Fills in the base class for one build, mostly by returning constants. A few values are composed
 * at call time: the open-dialog filter and the drop area's second line are both built from the
 * same valid file-type list, and the folder labels join constant folder names with backslashes.
 * Changing that file-type list therefore changes the dialog filter and the accepted-types text
 * together.
 */
using System.Linq;
using Convert2IDML.SettingUtilities;
using Convert2IDML.Utilities;
using TalveviaRSACryptoLibrary;

namespace Convert2IDML.Convert2IdmlBase;

/// <summary>
/// The FenleLio SE build: converts InDesign documents (the types in ValidFileTypes) and is
/// licensed as FenleLioSE.
/// </summary>
public class FenleLioSEBase : C2IdmlBase
{
    /// <summary>
    /// Returned by AppSettingsFileName; the pack URIs below point at images compiled into the
    /// application's resources.
    /// </summary>
    private const string SettingsFileName = "FenleLioSE_appsettings.json";
    private const string ProductIconImage = "pack://application:,,,/Assets/Images/FenleLioSEIcon.png";
    private const string ProductLogoImage = "pack://application:,,,/Assets/Images/FenleLioSELogo.png";
    private const string DocumentationUrl = "https://docs.vendor.example/guide/";
    private const string SupportUrl = "https://docs.vendor.example/support/";
    private const string DownloadUrl = "https://docs.vendor.example/download/";

    public override string DocumentDirectoryName() => FenleLioSeConstants.APPLICATION_FENLELIOSE_FILE_OUTPUT_DIRECTORY_NAME;
    public override string ApplicationDisplayName() => FenleLioSeConstants.APPLICATION_NAME;
    public override string SettingsPreferenceName() => FenleLioSeConstants.APP_PROPERTY_NAME;
    public override string AppSettingsFileName() => SettingsFileName;
    public override string AppSettingsSectionName() => PreferencesManager.SettingsSectionName;
    public override string LogFileName() => FenleLioSeConstants.LOG_FILE_NAME;
    public override string ImageMainForm() => ProductIconImage;

    /// <summary>An open-dialog filter such as "InDesign Documents (*.indd;*.indt)|*.indd;*.indt".</summary>
    public override string FileOpenFileTypeMask()
    {
        // Each extension is lower-cased, prefixed with an asterisk and joined with semicolons; for
        // the types ".INDD" and ".INDT" this gives "*.indd;*.indt", which serves both as the
        // label's list and as the filter after the bar. No dot is added here, so the list's
        // entries must already start with one.
        var patterns = string.Join(";", ValidFileTypes.ValidFenleLioSEFileTypes().Select(t => "*" + t.ToLowerInvariant()));
        // The label word comes from ApplicationNameForEmbeddingInStrings, so changing that text
        // changes this filter's label too.
        return $"{ApplicationNameForEmbeddingInStrings()} Documents ({patterns})|{patterns}";
    }

    public override string ApplicationBuildName() => FenleLioSeConstants.BUILD_NAME_FENLELIOSE;
    /// <summary>
    /// Returns an enum value rather than display text, so the product's shown names can change
    /// without touching it.
    /// </summary>
    public override AppConstantsEnums.ApplicationsVersions GetLicenseApplicationName() => AppConstantsEnums.ApplicationsVersions.FenleLioSE;
    public override string DisplayStringForDragAndDropArea() => FenleLioSeConstants.MAIN_WINDOW_FILE_DROP_USER_DISPLAY_MESSAGE_WHEN_READY;

    /// <summary>
    /// Uses the same list lower-cased but without asterisks and separated by commas, giving ".indd,
    /// .indt" for the example above.
    /// </summary>
    public override string DisplayStringForDragAndDropAreaLineTwo() =>
        "Accepted file types: " + string.Join(", ", ValidFileTypes.ValidFenleLioSEFileTypes().Select(t => t.ToLowerInvariant()));

    public override string AboutScreenDisplayText() => FenleLioSeConstants.APPLICATION_NAME_VERSION;
    public override string AboutScreenDisplayImage() => ProductLogoImage;

    /// <summary>
    /// Matches LicenseRegistrationSubCaptionText, which asks for the email address and license id
    /// needed to activate again.
    /// </summary>
    public override string DeactivationScreenDisplayText() =>
        $"Deactivating removes the {FenleLioSeConstants.APPLICATION_NAME} license from this computer. " +
        "You can activate it again later, here or on another computer, with your license id.";

    public override string ImagePrimaryForDialogs() => ProductLogoImage;
    public override string LicenseRegistrationMainCaptionText() => $"Activate {FenleLioSeConstants.APPLICATION_NAME}";
    public override string LicenseRegistrationSubCaptionText() => "Enter the email address and the license id you received with your purchase.";
    public override string UpgradeNotificationDialogMainCaptionText() => $"A new version of {FenleLioSeConstants.APPLICATION_NAME} is available";
    public override string UpgradeNotificationDialogSubCaptionText() => "Upgrade to get the latest features and fixes.";
    public override string UpgradeNotificationURLText() => $"Download the latest {FenleLioSeConstants.APPLICATION_NAME}";
    /// <summary>
    /// This single word is embedded in the open-dialog label, where it reads as "… Documents (…)".
    /// </summary>
    public override string ApplicationNameForEmbeddingInStrings() => "InDesign";
    public override string DocumentationLinkURLString() => DocumentationUrl;
    public override string CustomerSupportLinkURLString() => SupportUrl;
    // The tutorials live in the user guide, as the Help menu's tutorial command opens it too.
    public override string TutorialLinkURLString() => DocumentationUrl;
    public override string ProductNameForTalveviaCustomerSupport() => FenleLioSeConstants.APPLICATION_NAME_SUPPORT;

    /// <summary>The label for the default output folder, Documents\Talvevia\FenleLioSE.</summary>
    public override string IDMLOutputLocationDefaultTalveviaDirectory() =>
        $"Documents\\{FenleLioSeConstants.WINDOWS_SYSTEM_USER_DOCUMENT_TALVEVIA_DIRECTORY}\\{FenleLioSeConstants.APPLICATION_FENLELIOSE_FILE_OUTPUT_DIRECTORY_NAME}";

    /// <summary>The folder under the user's documents that holds this product's files, Talvevia\FenleLioSE.</summary>
    public override string UserDocumentsSettingsDirectoryName() =>
        $"{FenleLioSeConstants.WINDOWS_SYSTEM_USER_DOCUMENT_TALVEVIA_DIRECTORY}\\{DocumentDirectoryName()}";

    public override string UpgradeUrl() => DownloadUrl;
}
