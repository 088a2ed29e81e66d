using Convert2IDML.Utilities;
using SolvoZo.Convert;

namespace SolvoZo.License;

/// <summary>
/// Zero is Licensed, so a default-initialised value reads as licensed.
/// </summary>
internal enum LicenseOverallStatus
{
    Licensed = 0,
    LicenseRequired = 1,
    LicenseExpired = 2,
    LicenseUnavailable = 3,
}
