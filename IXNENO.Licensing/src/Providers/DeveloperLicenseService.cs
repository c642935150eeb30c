using System.Threading.Tasks;

namespace IXNENO.Licensing.Providers;

/// <summary>
/// Developer-override licensing service. It signals
/// <see cref="LicenseState.Developer"/>, which lets every tool run
/// while making clear this is not a production licence.
/// </summary>
internal sealed class DeveloperLicenseService : ILicenseService
{
    // One shared snapshot: the dev override has no per-install state.
    private static readonly LicenseStatus Status = new LicenseStatus(
        LicenseState.Developer,
        "Debug build - developer licence override (RALROLIA_DEV_LICENSE=1).");

    /// <summary>Short vendor label shown in the activation window.</summary>
    public string ProviderName { get { return "Developer (no licensing)"; } }
    /// <summary>Whether the trial button on the activation window can be shown.</summary>
    public bool SupportsTrial { get { return false; } }

    /// <summary>Status probe.</summary>
    public LicenseStatus GetStatus() { return Status; }
    /// <summary>Single-tool feature gate probe.</summary>
    public LicenseStatus CheckFeature(string featureKey) { return Status; }
    /// <summary>Activation entry point - no-op on the dev-override path.</summary>
    public Task<LicenseStatus> ActivateAsync(string licenseKey) { return Task.FromResult(Status); }
    /// <summary>Trial entry point - no-op on the dev-override path.</summary>
    public Task<LicenseStatus> StartTrialAsync() { return Task.FromResult(Status); }
    /// <summary>Deactivate entry point - no-op on the dev-override path.</summary>
    public Task<LicenseStatus> DeactivateAsync() { return Task.FromResult(Status); }
}
