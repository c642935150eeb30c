using System.Threading.Tasks;

namespace IXNENO.Licensing.Providers;

/// <summary>
/// Licensing service used when the build has no licensing
/// configuration (<see cref="LicensingConfig.IsConfigured"/> is false).
/// It reports "not configured" instead of throwing or pretending it's
/// a free pass.
/// </summary>
internal sealed class NotConfiguredLicenseService : ILicenseService
{
    // One shared snapshot: there are no per-install fields to vary
    // across a fresh "not configured" instance.
    private static readonly LicenseStatus Status = new LicenseStatus(
        LicenseState.NotConfigured,
        "This build was shipped without licensing configuration. " +
        "Please contact support.");

    /// <summary>Short vendor label shown in the activation window.</summary>
    public string ProviderName { get { return "Not configured"; } }
    /// <summary>Whether the trial button on the activation window can be shown.</summary>
    public bool SupportsTrial { get { return false; } }

    /// <summary>Status probe - always returns <see cref="LicenseState.NotConfigured"/>.</summary>
    public LicenseStatus GetStatus() { return Status; }
    /// <summary>Single-tool feature gate probe - same response as <see cref="GetStatus"/>.</summary>
    public LicenseStatus CheckFeature(string featureKey) { return Status; }

    /// <summary>Activation entry point - no-op until configured.</summary>
    public Task<LicenseStatus> ActivateAsync(string licenseKey) { return Task.FromResult(Status); }

    /// <summary>Trial entry point - no-op until configured.</summary>
    public Task<LicenseStatus> StartTrialAsync() { return Task.FromResult(Status); }

    /// <summary>Deactivate entry point - no-op until configured.</summary>
    public Task<LicenseStatus> DeactivateAsync() { return Task.FromResult(Status); }
}
