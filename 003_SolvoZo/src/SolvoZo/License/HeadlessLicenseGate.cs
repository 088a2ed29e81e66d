using System.Text.Json;
using Convert2IDML.Melrenex;

namespace SolvoZo.License;

/// <summary>
/// The outcome of one licence check. CertificateId is the licence id the native converters get;
/// it stays null unless the status is Licensed.
/// </summary>
internal sealed record LicenseEvaluation(
    LicenseOverallStatus Status,
    string? CertificateId,
    string TokenDirectory,
    string Message);

/// <summary>
/// Read-only licence check for the helper: it reads the token the desktop app stores at activation
/// through the app's own Melrenex classes and never activates, writes or contacts a licence server.
/// </summary>
internal static class HeadlessLicenseGate
{
    /// <summary>
    /// The document folder of the OmniCaldenix SE build the helper ships with
    /// (app ConversionWizardHostIdentifier.OmniCaldenixSE).
    /// </summary>
    private const string DocumentDirectoryName = "OmniCaldenixSE";

    /// <summary>
    /// The app's token folder (App.GetAppSettingsDirectory, MzUtilities): the roaming AppData path
    /// with "Roaming" replaced by "LocalLow", then Talvevia\&lt;document folder&gt;.
    /// </summary>
    public static string TokenDirectory()
    {
        var localLow = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            .Replace("Roaming", "LocalLow");
        return Path.Combine(localLow, "Talvevia", DocumentDirectoryName);
    }

    /// <summary>
    /// Reads the token as the app does at start (App.isFenleLioLicenseValid): the serial token
    /// through MzValidation, then the enterprise one when that is unreadable. Any exception, such
    /// as WindowsIdentity's off Windows, counts as unreadable. As in the app's startup routing, a
    /// readable token that is neither date-expired nor hard-expired is licensed; a readable one
    /// that is either is expired; an unreadable one leaves no licence.
    /// </summary>
    public static LicenseEvaluation Evaluate()
    {
        var directory = TokenDirectory();
        var validation = new MzValidation();
        var result = Read(() => validation.IsFenleLioLicenseActive(directory));
        if (!result.tokenIsReadable)
            result = Read(() => validation.IsFenleLioEnterpriseLicenseActive(directory));

        if (result.tokenIsReadable && !result.dateIsExpired && !result.isHardExpired)
            return new LicenseEvaluation(
                LicenseOverallStatus.Licensed,
                validation.LicenseId,
                directory,
                "The OmniCaldenix SE licence on this computer is active.");

        if (result.tokenIsReadable)
            return new LicenseEvaluation(
                LicenseOverallStatus.LicenseExpired,
                null,
                directory,
                "The OmniCaldenix SE licence on this computer has expired. Renew it in the OmniCaldenix SE app.");

        var tokens = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.mztok") : [];
        if (tokens.Length == 0)
            return new LicenseEvaluation(
                LicenseOverallStatus.LicenseRequired,
                null,
                directory,
                "No OmniCaldenix SE licence is activated on this computer. Activate it in the OmniCaldenix SE app.");

        return new LicenseEvaluation(
            LicenseOverallStatus.LicenseUnavailable,
            null,
            directory,
            "A licence token was found, but this helper cannot read it. Open the OmniCaldenix SE app to check the licence.");
    }

    private static MzActivationResults Read(Func<MzActivationResults> check)
    {
        try
        {
            return check();
        }
        catch (Exception)
        {
            return new MzActivationResults { tokenIsReadable = false };
        }
    }

    public static object StatusPayload(LicenseEvaluation evaluation) =>
        new
        {
            ok = true,
            licensed = evaluation.Status == LicenseOverallStatus.Licensed,
            licenseStatus = StatusName(evaluation.Status),
            certificateId = evaluation.CertificateId,
            tokenDirectory = evaluation.TokenDirectory,
            message = evaluation.Message
        };

    /// <summary>
    /// Null lets the convert go on; anything but Licensed gives an error payload whose errorCode
    /// names the status, e.g. "license_required", before any native call.
    /// </summary>
    public static object? ConvertPreflightError(LicenseEvaluation evaluation, IReadOnlyList<string> formats)
    {
        if (evaluation.Status == LicenseOverallStatus.Licensed)
            return null;

        return new
        {
            ok = false,
            status = "error",
            errorCode = StatusName(evaluation.Status),
            message = evaluation.Message,
            formats
        };
    }

    private static string StatusName(LicenseOverallStatus status) =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(status.ToString());
}
