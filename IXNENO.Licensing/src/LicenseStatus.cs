/*
 * Carries one licence result as read-only data: a state and message, plus optional expiry, email
 * and masked key. IsAllowed reduces the state to a run-or-refuse decision, and Summary turns it
 * into a display line. WithState copies the other fields under a new state, so a provider can
 * change the verdict without losing the details.
 */
using System;

namespace IXNENO.Licensing;

/// <summary>
/// Immutable snapshot of the current licence state, returned by every
/// licensing call.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>Current state - the thing tool code switches on.</summary>
    public LicenseState State { get; }

    /// <summary>Short human-readable explanation (may be empty when Licensed).</summary>
    public string Message { get; }

    /// <summary>Expiry date in UTC when known; <c>null</c> for a non-expiring licence.</summary>
    public DateTime? ExpiresUtc { get; }

    /// <summary>Customer email (from the licence server), if returned.</summary>
    public string UserEmail { get; }

    /// <summary>The licence key as last asked about, with the middle masked for display.</summary>
    public string LicenseKeyMasked { get; }

    /// <summary>True when tools are allowed to run.</summary>
    public bool IsAllowed
    {
        get
        {
            // Every other state refuses, including NotConfigured and Error.
            return State == LicenseState.Licensed
                || State == LicenseState.Trial
                // Developer state is explicit so it's distinguishable
                // from Licensed, but it still lets tools run.
                || State == LicenseState.Developer;
        }
    }

    /// <summary>Builds an immutable snapshot. Used by every licensing provider + the dev override path.</summary>
    public LicenseStatus(LicenseState state, string message,
        DateTime? expiresUtc = null, string userEmail = null,
        string licenseKeyMasked = null)
    {
        State = state;
        // Null becomes empty, so ToString's empty check and callers appending to Message never
        // meet null.
        Message = message ?? string.Empty;
        ExpiresUtc = expiresUtc;
        UserEmail = userEmail;
        LicenseKeyMasked = licenseKeyMasked;
    }

    /// <summary>One-line summary for the environment window title.</summary>
    public string Summary
    {
        get
        {
            string s;
            switch (State)
            {
                case LicenseState.Licensed:          s = "Licensed"; break;
                case LicenseState.Trial:             s = "Trial"; break;
                case LicenseState.Developer:         s = "Developer mode (licensing not configured)"; break;
                case LicenseState.NotActivated:      s = "Not activated"; break;
                case LicenseState.Expired:           s = "Licence expired"; break;
                case LicenseState.TrialExpired:      s = "Trial expired"; break;
                case LicenseState.Suspended:         s = "Licence suspended"; break;
                case LicenseState.Revoked:           s = "Licence revoked"; break;
                case LicenseState.GracePeriodOver:   s = "Offline too long - connect to the internet"; break;
                case LicenseState.FeatureNotIncluded:s = "Tool not included in your licence"; break;
                case LicenseState.NotConfigured:     s = "Licensing not configured"; break;
                // Error and any number outside the named enum values land here.
                default:                             s = "Licensing error"; break;
            }

            // The expiry suffix is added only for Licensed and Trial; an Expired status keeps its
            // date but does not show it here. For a Trial with an expiry, the result reads "Trial
            // - expires " followed by the day, short month name and four-digit year.
            if (ExpiresUtc.HasValue && (State == LicenseState.Licensed || State == LicenseState.Trial))
            {
                // ToLocalTime treats a value of Unspecified kind as UTC, so the displayed day is
                // in the user's time zone.
                s += string.Format(" - expires {0:dd MMM yyyy}", ExpiresUtc.Value.ToLocalTime());
            }
            return s;
        }
    }

    /// <summary>Diagnostic-friendly debug representation.</summary>
    public override string ToString()
    {
        // An empty Message yields just the summary; otherwise the result is the summary, a colon,
        // then the message.
        return string.IsNullOrEmpty(Message) ? Summary : Summary + ": " + Message;
    }

    internal LicenseStatus WithState(LicenseState state, string message)
    {
        // Expiry, email and masked key carry over unchanged; only the state and message differ.
        return new LicenseStatus(state, message, ExpiresUtc, UserEmail, LicenseKeyMasked);
    }
}
