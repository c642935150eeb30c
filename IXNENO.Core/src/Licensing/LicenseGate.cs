/*
 * Ensure obtains the licence service, checks the requested feature, and returns true at once if it
 * is allowed. Otherwise it shows the activation window and checks once more. Failing to get the
 * service counts as a refusal, and every refusal is logged with the tool's name.
 */
using System;
using IXNENO.Licensing;
using IXNENO.Licensing.UI;

namespace IXNENO.Core.Licensing;

/// <summary>
/// Licence check for IXNENO tool commands. Every command that ships as part of IXNENO passes through
/// here before it does anything, so an unlicensed install shows a dialog instead of running tools.
///
/// Fail-safe by construction: if the licence machinery itself throws, the tool does not run. A
/// defective licence gate must refuse to run, not wave everything through.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// The feature key for the whole suite: null, which allows any verified licence.
    /// </summary>
    public const string? SuiteFeature = null;

    /// <summary>
    /// Checks the licence for <paramref name="featureKey"/> and, if it is missing, offers the activation
    /// window once. True only if the tool may run.
    /// </summary>
    public static bool Ensure(string? featureKey, IntPtr ownerHandle, string toolName)
    {
        ILicenseService svc;
        try
        {
            // Any exception thrown while obtaining the service is caught below and turned into a
            // refusal.
            svc = LicenseManager.Current;
        }
        catch (Exception ex)
        {
            IXNENO.Core.Logging.Log.Error("Licence service failed to initialise.", ex);
            return false;   // refuse to run - a defective licence gate must never wave a tool through
        }

        // Outside the try: an exception thrown by CheckFeature reaches the caller, where
        // LicensedCommand's catch reports it as a failed command.
        var status = svc.CheckFeature(featureKey);
        if (status.IsAllowed)
        {
            // Development mode is allowed, but each run is logged so it shows up in the file.
            if (status.State == LicenseState.Developer)
                IXNENO.Core.Logging.Log.Info($"{toolName}: running in developer licensing mode.");
            return true;
        }

        IXNENO.Core.Logging.Log.Warn($"{toolName}: licence check failed - {status}");
        var detail = $"{toolName} needs an active IXNENO licence.\n{status}";
        // A false result from the window refuses at once, without checking the licence again.
        if (!ActivationWindow.ShowFor(svc, ownerHandle, detail))
            return false;

        // Activation may have succeeded for a different feature; re-check once.
        var recheck = svc.CheckFeature(featureKey);
        if (!recheck.IsAllowed)
            IXNENO.Core.Logging.Log.Warn($"{toolName}: still not licensed after activation window - {recheck}");
        // Exactly one re-check follows the window; the window is never offered a second time in
        // the same call.
        return recheck.IsAllowed;
    }
}
