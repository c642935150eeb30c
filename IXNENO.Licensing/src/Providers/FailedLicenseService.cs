/*
 * Reports one fixed Error status built from the reason it was given. Every query and action
 * returns that same object. Since Error is not an allowed state, every tool refuses to run. The
 * activation window shows the reason with the trial button hidden and Deactivate disabled.
 */
namespace IXNENO.Licensing.Providers;

/// <summary>Service that always reports <see cref="LicenseState.Error"/>.</summary>
/// <remarks>
/// Used when LicenseManager's factory threw while constructing the
/// real provider.
/// </remarks>
internal sealed class FailedLicenseService : ILicenseService
{
    /// <summary>
    /// Built once per instance; every method returns this same reference.
    /// </summary>
    private readonly LicenseStatus _status;

    /// <summary>Builds the failed service with the creator's reason.</summary>
    public FailedLicenseService(string reason)
    {
        // The reason becomes Message, and a null reason becomes empty. Summary reads "Licensing
        // error", so ToString gives "Licensing error: " followed by the reason.
        _status = new LicenseStatus(LicenseState.Error, reason);
    }

    /// <summary>Short vendor label shown in the activation window.</summary>
    public string ProviderName { get { return "Licensing (failed to start)"; } }
    /// <summary>Whether the trial button on the activation window can be shown.</summary>
    public bool SupportsTrial { get { return false; } }

    /// <summary>Status probe.</summary>
    public LicenseStatus GetStatus() { return _status; }
    /// <summary>Single-tool feature gate probe.</summary>
    public LicenseStatus CheckFeature(string featureKey) { return _status; }
    /// <summary>Activation entry point - always fails.</summary>
    public System.Threading.Tasks.Task<LicenseStatus> ActivateAsync(string licenseKey)
        { return System.Threading.Tasks.Task.FromResult(_status); }
    /// <summary>Trial entry point - always fails.</summary>
    public System.Threading.Tasks.Task<LicenseStatus> StartTrialAsync()
        { return System.Threading.Tasks.Task.FromResult(_status); }
    /// <summary>Deactivate entry point - always fails.</summary>
    public System.Threading.Tasks.Task<LicenseStatus> DeactivateAsync()
        { return System.Threading.Tasks.Task.FromResult(_status); }
}
