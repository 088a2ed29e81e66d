using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;

using System.Windows;

namespace Convert2IDML.Melrenex
{
    /// <summary>
    /// Reads the first token file in a given folder and reports readability, date expiry and hard
    /// expiry (MzValidationToken.cs). As a side effect it stores the certificate id under
    /// "licenseID" in the WPF application properties.
    /// </summary>
    public partial class MzValidation
    {
        IC2IdmlBase _c2IdmlApplication;
        xxCaldenixSE _applicationPreferences;

        partial void StoreLicenseId(string licenseId)
        {
            Application.Current.Properties["licenseID"] = licenseId;
        }
    }
}
