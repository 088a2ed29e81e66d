/*
 * Base for per-build configuration: the setters and getters only store and return references, with
 * no loading, saving or validation, so the getters return null until startup code has called both
 * setters. Every other member is abstract, so each derived build must supply all of them.
 */
using Convert2IDML.Entities;
using TalveviaRSACryptoLibrary;

namespace Convert2IDML.Convert2IdmlBase;

/// <summary>
/// What every build shares: the current settings object and the path of the settings file it was
/// read from, where later saves go. Each build supplies its own names, texts, images and links.
/// </summary>
public abstract class C2IdmlBase : IC2IdmlBase
{
    private string _appSettingsFilePathName;
    private xxCaldenixSE _currentApplicationSettings;

    /// <summary>
    /// The path and the settings object are stored separately and nothing here keeps them
    /// consistent: setting one leaves the other as it was.
    /// </summary>
    public void SetAppSettingsFilePathName(string filePathName) => _appSettingsFilePathName = filePathName;
    public string GetAppSettingsFilePathName() => _appSettingsFilePathName;
    /// <summary>
    /// The object is kept by reference, so a caller that changes it through the getter changes the
    /// one copy every other reader sees.
    /// </summary>
    public void SetCurrentApplicationSettings(xxCaldenixSE currentSettings) => _currentApplicationSettings = currentSettings;
    public xxCaldenixSE GetCurrentApplicationSettings() => _currentApplicationSettings;

    /// <summary>
    /// These abstract members give each build its display texts, image paths, file filters, links
    /// and licence name; a derived build overrides every one of them.
    /// </summary>
    public abstract string DocumentDirectoryName();
    public abstract string ApplicationDisplayName();
    public abstract string SettingsPreferenceName();
    public abstract string AppSettingsFileName();
    public abstract string AppSettingsSectionName();
    public abstract string LogFileName();
    public abstract string ImageMainForm();
    public abstract string FileOpenFileTypeMask();
    public abstract string ApplicationBuildName();
    public abstract AppConstantsEnums.ApplicationsVersions GetLicenseApplicationName();
    public abstract string DisplayStringForDragAndDropArea();
    public abstract string AboutScreenDisplayText();
    public abstract string AboutScreenDisplayImage();
    public abstract string DeactivationScreenDisplayText();
    public abstract string ImagePrimaryForDialogs();
    public abstract string LicenseRegistrationMainCaptionText();
    public abstract string LicenseRegistrationSubCaptionText();
    public abstract string UpgradeNotificationDialogMainCaptionText();
    public abstract string UpgradeNotificationDialogSubCaptionText();
    public abstract string UpgradeNotificationURLText();
    public abstract string ApplicationNameForEmbeddingInStrings();
    public abstract string DocumentationLinkURLString();
    public abstract string CustomerSupportLinkURLString();
    public abstract string TutorialLinkURLString();
    public abstract string ProductNameForTalveviaCustomerSupport();
    public abstract string IDMLOutputLocationDefaultTalveviaDirectory();
    public abstract string UserDocumentsSettingsDirectoryName();
    public abstract string UpgradeUrl();
    public abstract string DisplayStringForDragAndDropAreaLineTwo();
}
