/*
 * Members take implicit values from zero, so default(LicenseState) equals Licensed.
 */
namespace IXNENO.Licensing;

public enum LicenseState
{
    Licensed,
    Trial,
    Developer,
    NotActivated,
    Expired,
    TrialExpired,
    Suspended,
    Revoked,
    GracePeriodOver,
    FeatureNotIncluded,
    NotConfigured,
    Error
}
