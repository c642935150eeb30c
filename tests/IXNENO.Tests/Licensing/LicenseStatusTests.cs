/*
 * Pins down LicenseStatus's summary text and allow verdict for each LicenseState value, including
 * an out-of-range cast, and how an expiry date joins the summary. Both theories construct statuses
 * directly, so no service or storage is involved.
 */
using IXNENO.Licensing;
using Xunit;

namespace IXNENO.Tests.Licensing;

public class LicenseStatusTests
{
    // Summary texts as LicenseStatus.Summary's switch defines them; only Licensed, Trial and
    // Developer let tools run.
    [Theory]
    [InlineData(LicenseState.Licensed, "Licensed", true)]
    [InlineData(LicenseState.Trial, "Trial", true)]
    [InlineData(LicenseState.Developer, "Developer mode (licensing not configured)", true)]
    [InlineData(LicenseState.NotActivated, "Not activated", false)]
    [InlineData(LicenseState.Expired, "Licence expired", false)]
    [InlineData(LicenseState.TrialExpired, "Trial expired", false)]
    [InlineData(LicenseState.Suspended, "Licence suspended", false)]
    [InlineData(LicenseState.Revoked, "Licence revoked", false)]
    [InlineData(LicenseState.GracePeriodOver, "Offline too long - connect to the internet", false)]
    [InlineData(LicenseState.FeatureNotIncluded, "Tool not included in your licence", false)]
    [InlineData(LicenseState.NotConfigured, "Licensing not configured", false)]
    [InlineData(LicenseState.Error, "Licensing error", false)]
    [InlineData((LicenseState)99, "Licensing error", false)]
    public void Each_state_has_its_summary_its_verdict_and_a_ToString_of_summary_then_message(
        LicenseState state, string summary, bool allowed)
    {
        // The same state is built with and without a message. ToString appends ": " and the
        // message only when one is given; otherwise it equals Summary.
        var withMessage = new LicenseStatus(state, "the reason");
        var withoutMessage = new LicenseStatus(state, null);

        // The value 99 in the last row matches no named state, yet it still gets the error summary
        // and is refused. So an unknown state does not let a tool run.
        Assert.Equal(summary, withMessage.Summary);
        Assert.Equal(allowed, withMessage.IsAllowed);
        Assert.Equal(summary + ": the reason", withMessage.ToString());
        Assert.Equal(summary, withoutMessage.ToString());
    }

    // The expiry day is added for Licensed and Trial only; an Expired status keeps its date unshown.
    [Theory]
    [InlineData(LicenseState.Licensed, "Licensed", true)]
    [InlineData(LicenseState.Trial, "Trial", true)]
    [InlineData(LicenseState.Expired, "Licence expired", false)]
    public void Expiry_day_is_shown_only_for_a_running_licence_or_trial(LicenseState state, string summary, bool shown)
    {
        // The instant is given in UTC, and the expected text converts it to local time before
        // formatting it as day, short month and year. Expected and actual therefore agree whatever
        // the machine's time zone.
        var expires = new DateTime(2031, 3, 15, 12, 0, 0, DateTimeKind.Utc);
        // The message is empty, so the date can only have come from Summary itself, not from a
        // message part.
        var status = new LicenseStatus(state, "", expires);

        string expected = shown
            ? summary + " - expires " + expires.ToLocalTime().ToString("dd MMM yyyy")
            : summary;
        Assert.Equal(expected, status.Summary);
    }
}
