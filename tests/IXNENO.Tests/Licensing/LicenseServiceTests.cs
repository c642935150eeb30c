/*
 * Drives the licence service through activation, trial start and deactivation against a scripted
 * HTTP handler. Each test checks the returned state and message, which server paths were hit, and
 * that nothing was written to disk. Every test builds its own service whose licence and trial
 * files sit in a fresh temporary folder, deleted on Dispose, so tests share no stored state. The
 * failures covered are an unreachable host, a timeout, a non-JSON body, refusal JSON, and success
 * replies whose token fails verification.
 */
using System.Net;
using System.Security.Cryptography;
using IXNENO.Licensing;
using IXNENO.Licensing.Providers;
using Xunit;

namespace IXNENO.Tests.Licensing;

/// <summary>
/// LemonSqueezyLicenseService against a licence server played by FakeLicenceServer, with its
/// licence and trial files in a temporary folder. The server only ever refuses, fails or answers
/// with a token the service must not trust, so no status here lets a tool run.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// These are the exact texts the service returns for a transport failure and for a claimed
    /// success whose token does not verify; several tests compare against them.
    /// </summary>
    private const string Unreachable = "Could not reach the licensing server. Check your internet connection or proxy.";
    private const string Unverified = "The licensing server's reply could not be verified. Check your internet connection and update IXNENO if this keeps happening.";

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder from
    /// CreateTempSubdirectory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixneno-lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Uses the fake handler as the HTTP transport, puts the licence and trial files in the temp
    /// folder, and sets a fixed machine id. The verification key is optional: with null, tokens
    /// signed here by a fresh key are refused, as the last theory checks.
    /// </summary>
    private LemonSqueezyLicenseService Service(FakeLicenceServer server, ECParameters? verifyKey = null) =>
        new("1.0.0", server, Path.Combine(_dir, "license.dat"), null, verifyKey, "test-machine", "web",
            Path.Combine(_dir, "trial.dat"));

    [Fact]
    public async Task Without_the_server_activate_and_trial_report_it_unreachable_and_deactivate_has_nothing_to_release()
    {
        var server = FakeLicenceServer.Unreachable();
        var svc = Service(server);

        // All three calls run in order on one service. Deactivation comes after the failed
        // activation, so there is no instance to release.
        var activated = await svc.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
        var trial = await svc.StartTrialAsync();
        var released = await svc.DeactivateAsync();

        Assert.Equal((LicenseState.Error, Unreachable), (activated.State, activated.Message));
        Assert.Equal((LicenseState.Error, Unreachable), (trial.State, trial.Message));
        Assert.Equal((LicenseState.NotActivated, "Nothing is activated on this computer."), (released.State, released.Message));
        // Deactivate asked nothing: only activate and the trial went to the server.
        Assert.Equal(new[] { "/v1/licenses/activate", "/v1/trial/start" }, server.Paths);
        var status = svc.GetStatus();
        Assert.Equal(LicenseState.NotActivated, status.State);
        Assert.False(status.IsAllowed);
        // The empty folder shows that neither the failed activation nor the failed trial wrote the
        // licence or trial file.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task An_empty_key_is_refused_before_any_request()
    {
        var server = FakeLicenceServer.Unreachable();

        // The key is whitespace only, and the handler records no path at all. So the refusal comes
        // from checking the input, not from the server.
        var status = await Service(server).ActivateAsync("   ");

        Assert.Equal((LicenseState.Error, "Paste your licence key first."), (status.State, status.Message));
        Assert.Empty(server.Paths);
    }

    // A silent server and a reply that is not JSON are network errors too, each with its own text.
    [Theory]
    [InlineData("timeout", "The licensing server did not respond in time. Check your internet connection or proxy.")]
    [InlineData("<html>Bad gateway</html>", "The licensing server returned an unexpected response. Please try again later.")]
    public async Task A_missing_or_unreadable_reply_is_a_network_error(string reply, string message)
    {
        // Throwing TaskCanceledException imitates an HttpClient timeout. The other case returns
        // HTML with status 502, so the body cannot be parsed as JSON.
        var server = reply == "timeout"
            ? new FakeLicenceServer(() => throw new TaskCanceledException())
            : FakeLicenceServer.Answering(reply, HttpStatusCode.BadGateway);

        var status = await Service(server).ActivateAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.Equal((LicenseState.Error, message), (status.State, status.Message));
    }

    // Refusals as FromServerError reads them: the key status and the error text, first match wins.
    [Theory]
    [InlineData("{\"activated\":false,\"error\":\"activation limit reached\",\"license_key\":{\"status\":\"expired\"}}",
        LicenseState.Expired, "This licence key has expired. Renew it at https://vendor.example.")]
    [InlineData("{\"activated\":false,\"error\":\"This license key has been disabled.\"}",
        LicenseState.Revoked, "This licence key has been disabled. Contact support@vendor.example.")]
    [InlineData("{\"activated\":false,\"error\":\"Instance not found: this seat was Moved to another computer.\"}",
        LicenseState.Error, "Instance not found: this seat was Moved to another computer.")]
    [InlineData("{\"activated\":false,\"error\":\"This license key has reached the activation limit.\"}",
        LicenseState.Error, "This licence is already active on the maximum number of computers. Use \"Deactivate this PC\" on one of them first.")]
    [InlineData("{\"activated\":false,\"error\":\"license_key not found.\"}",
        LicenseState.Error, "That licence key was not recognised. Check it and try again.")]
    [InlineData("{\"activated\":false,\"error\":\"Store is closed for maintenance.\"}",
        LicenseState.Error, "Store is closed for maintenance.")]
    [InlineData("{\"activated\":false}",
        LicenseState.Error, "The licence could not be activated.")]
    public async Task Activation_refusals_become_their_states_and_messages(string reply, LicenseState state, string message)
    {
        // Answering defaults to status 400. In the first row the error text mentions the
        // activation limit but the key status is expired, and Expired wins, so the key status is
        // read first. The "Instance not found" row shows that "not found" alone in the text does
        // not produce the unrecognised-key message. An unknown text passes through unchanged, and
        // a reply with no error field gets the fixed fallback.
        var server = FakeLicenceServer.Answering(reply);
        var svc = Service(server);

        var status = await svc.ActivateAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.Equal((state, message), (status.State, status.Message));
        // After any refusal the stored status stays NotActivated and the folder stays empty, so a
        // refused activation keeps nothing.
        Assert.Equal(LicenseState.NotActivated, svc.GetStatus().State);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Theory]
    [InlineData("{\"started\":false,\"error\":\"A trial has already been used on this computer.\"}", "A trial has already been used on this computer.")]
    [InlineData("{\"started\":false}", "The free trial could not be started.")]
    public async Task A_refused_trial_is_an_error_with_the_servers_reason(string reply, string message)
    {
        // A refused trial passes the server's error text through unchanged, or uses a fixed
        // fallback when the reply has no error field.
        var status = await Service(FakeLicenceServer.Answering(reply)).StartTrialAsync();

        Assert.Equal((LicenseState.Error, message), (status.State, status.Message));
    }

    // A claimed success counts only with a token signed by the service's key that echoes the nonce
    // just sent. The replies carry no store/product binding, so nothing here could be accepted.
    [Theory]
    [InlineData("activate", "unsigned")]
    [InlineData("activate", "signed by another key")]
    [InlineData("activate", "stale nonce")]
    [InlineData("trial", "unsigned")]
    [InlineData("trial", "signed by another key")]
    public async Task A_success_without_a_proper_token_is_treated_as_no_answer(string action, string kind)
    {
        // This is a fresh P-256 key, not the service's own. Its signatures are refused unless the
        // service is given its public half, which happens only for the stale-nonce case.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Both payloads carry the fixed nonce "stale" rather than one taken from the request.
        string payload = action == "trial"
            ? "{\"typ\":\"trial\",\"nonce\":\"stale\",\"mach\":\"test-machine\",\"expires_at\":\"2099-01-01T00:00:00Z\"}"
            : "{\"typ\":\"activate\",\"nonce\":\"stale\",\"key\":\"ABCD-EFGH-IJKL-MNOP\",\"instance\":\"inst-1\",\"status\":\"active\"}";
        // "unsigned" drops the token field from the reply entirely; the other kinds sign with the
        // foreign key.
        string token = kind == "unsigned" ? null : TestTokens.Sign(other, payload);
        string flag = action == "trial" ? "started" : "activated";
        // Example for activate with unsigned:
        // {"activated":true,"license_key":{"status":"active"},"instance":{"id":"inst-1"}}. This is
        // a claimed success with nothing to verify.
        string reply = "{\"" + flag + "\":true" + (token == null ? "" : ",\"token\":\"" + token + "\"")
            + ",\"license_key\":{\"status\":\"active\"},\"instance\":{\"id\":\"inst-1\"}}";
        // For the stale nonce the service trusts the test key, so the nonce alone must refuse it.
        var svc = Service(FakeLicenceServer.Answering(reply, HttpStatusCode.OK),
            kind == "stale nonce" ? other.ExportParameters(false) : null);

        var status = action == "trial" ? await svc.StartTrialAsync() : await svc.ActivateAsync("ABCD-EFGH-IJKL-MNOP");

        // All five replies end in the same Unverified error with NotActivated still stored, so a
        // success flag alone does not activate.
        Assert.Equal((LicenseState.Error, Unverified), (status.State, status.Message));
        Assert.Equal(LicenseState.NotActivated, svc.GetStatus().State);
    }
}
