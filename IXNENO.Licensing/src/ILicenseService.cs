/*
 * Licensing operations the application calls: synchronous status and feature checks, plus
 * asynchronous activation, trial start and deactivation, each answering with a LicenseStatus
 * rather than throwing.
 */
using System.Threading.Tasks;

namespace IXNENO.Licensing
{
    /// <summary>
    /// Licence/trial state plus activate, trial and deactivate actions.
    /// Every outcome is reported as a LicenseStatus.
    /// </summary>
    public interface ILicenseService
    {
        string ProviderName { get; }
        bool SupportsTrial { get; }

        LicenseStatus GetStatus();
        LicenseStatus CheckFeature(string featureKey);
        Task<LicenseStatus> ActivateAsync(string licenseKey);
        Task<LicenseStatus> StartTrialAsync();
        Task<LicenseStatus> DeactivateAsync();
    }
}
