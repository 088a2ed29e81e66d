/*
 * Contract for per-build branding and settings: each build supplies its names, file names, image
 * paths, dialog and about texts, and link strings through these methods. Two set/get pairs carry
 * state rather than constants: the settings file path and the current xxCaldenixSE settings.
 */
using Convert2IDML.Entities;
using TalveviaRSACryptoLibrary;

namespace Convert2IDML.Convert2IdmlBase;

public interface IC2IdmlBase
{
    string DocumentDirectoryName();
    string ApplicationDisplayName();
    string SettingsPreferenceName();
    string AppSettingsFileName();
    string AppSettingsSectionName();
    string LogFileName();
    string ImageMainForm();
    string FileOpenFileTypeMask();
    string ApplicationBuildName();
    void SetAppSettingsFilePathName(string filePathName);
    string GetAppSettingsFilePathName();
    void SetCurrentApplicationSettings(xxCaldenixSE currentSettings);
    xxCaldenixSE GetCurrentApplicationSettings();
    /// <summary>
    /// The only member that returns an enum value instead of a string or a settings object.
    /// </summary>
    AppConstantsEnums.ApplicationsVersions GetLicenseApplicationName();
    string DisplayStringForDragAndDropArea();
    string AboutScreenDisplayText();
    string AboutScreenDisplayImage();
    string DeactivationScreenDisplayText();
    string ImagePrimaryForDialogs();
    string LicenseRegistrationMainCaptionText();
    string LicenseRegistrationSubCaptionText();
    string UpgradeNotificationDialogMainCaptionText();
    string UpgradeNotificationDialogSubCaptionText();
    string UpgradeNotificationURLText();
    string ApplicationNameForEmbeddingInStrings();
    string DocumentationLinkURLString();
    string CustomerSupportLinkURLString();
    string TutorialLinkURLString();
    string ProductNameForTalveviaCustomerSupport();
    string IDMLOutputLocationDefaultTalveviaDirectory();
    string UserDocumentsSettingsDirectoryName();
    string UpgradeUrl();
    string DisplayStringForDragAndDropAreaLineTwo();
}
