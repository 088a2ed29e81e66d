/*
 * Derives three license-related UI flags from an activation flag and an optional
 * MzActivationResults. In the two methods that take the flag, a set flag decides the result alone.
 */
using Convert2IDML.Melrenex;

namespace Convert2IDML.Utilities;

public static class LicensePreviewState
{
    public static bool IsLicensed(bool licenseActivated, MzActivationResults licenseStatus)
    {
        if (licenseActivated)
        {
            return true;
        }

        if (licenseStatus == null)
        {
            return false;
        }

        return licenseStatus.tokenIsReadable && !licenseStatus.dateIsExpired && !licenseStatus.isHardExpired;
    }

    public static bool IsPreviewMode(bool licenseActivated, MzActivationResults licenseStatus)
    {
        if (licenseActivated)
        {
            return false;
        }

        // A null status gives null == false, which is false. So with no activation and no status,
        // the app counts as neither licensed nor in preview.
        return licenseStatus?.tokenIsReadable == false;
    }

    public static bool ShowsDeactivateMenu(MzActivationResults licenseStatus)
    {
        return licenseStatus?.tokenIsReadable == true;
    }
}
