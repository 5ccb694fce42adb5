/*
 * License statuses and the policy for running without a license.
 */
namespace ZaltaTro.Core.Licensing;

public enum LicenseStatus
{
    Valid,
    Expired,
    Invalid,
    Unlicensed,
}

public enum UnlicensedPolicy
{
    GraceAllowWithBanner,
    Deny,
}
