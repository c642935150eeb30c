namespace IXNENO.Licensing;

/// <summary>
/// The licence states a licensing service reports.
/// </summary>
public enum LicenseState
{
    /// <summary>A valid paid licence bound to this computer.</summary>
    Licensed = 0,

    /// <summary>The embedded trial period is running.</summary>
    Trial,

    /// <summary>Developer override: tools run without a production licence.</summary>
    Developer,

    /// <summary>No activation has happened yet (fresh install).</summary>
    NotActivated,

    /// <summary>The licence's expiry date has passed.</summary>
    Expired,

    /// <summary>The trial has ended.</summary>
    TrialExpired,

    /// <summary>The licence is temporarily suspended (refund / dispute).</summary>
    Suspended,

    /// <summary>The licence has been revoked.</summary>
    Revoked,

    /// <summary>
    /// The cached revalidation is older than the grace period and the
    /// licensing server could not be reached. Connect to the internet
    /// to carry on.
    /// </summary>
    GracePeriodOver,

    /// <summary>The licence is valid but does not include this tool.</summary>
    FeatureNotIncluded,

    /// <summary>
    /// No licensing configuration has been compiled into this build.
    /// Every tool will refuse to run.
    /// </summary>
    NotConfigured,

    /// <summary>
    /// The licensing service itself failed to start. Rare.
    /// </summary>
    Error,
}
