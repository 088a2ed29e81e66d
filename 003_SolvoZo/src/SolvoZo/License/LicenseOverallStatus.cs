/*
 * Four overall license states, numbered implicitly from 0 for Licensed to 3.
 */
namespace SolvoZo.License;

internal enum LicenseOverallStatus
{
    Licensed,
    LicenseRequired,
    LicenseExpired,
    LicenseUnavailable
}
