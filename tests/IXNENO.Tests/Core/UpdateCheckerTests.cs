/*
 * Tests the update checker against a fake feed, giving it a fixed clock and a settings file in a
 * fresh temp directory. Each test calls CheckAsync with the running version, the feed and a time.
 * It then reads the stored offer back through Available, or counts the feed's requested paths to
 * see whether a read happened. The static TestPath and Enabled carry state between calls, so each
 * test sets the path in its constructor and clears it in Dispose.
 */
using System.Net;
using IXNENO.Core.Updates;
using Xunit;

namespace IXNENO.Tests.Core;

/// <summary>
/// Classes in this collection never run in parallel, because UpdateChecker keeps static state that
/// all of them change.
/// </summary>
[Collection(SharedState.Collection)]
public sealed class UpdateCheckerTests : IDisposable
{
    /// <summary>
    /// A fixed UTC instant is passed to CheckAsync as the current time, so the 24-hour spacing can
    /// be checked exactly.
    /// </summary>
    private static readonly DateTime T0 = new(2030, 1, 10, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty directory and starts
    /// with no settings file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixneno-upd-").FullName;

    public UpdateCheckerTests() => UpdateChecker.TestPath = Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        UpdateChecker.TestPath = null; // back to the default path, built again on next use
        // The recursive delete also removes the settings file the checker wrote.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The feed answers 200 with version, notes and url fields; the default url lies on the vendor
    /// site, so it is kept as given.
    /// </summary>
    private static FakeLicenceServer Offer(string version, string url = "https://vendor.example/download/") =>
        FakeLicenceServer.Answering("{\"version\":\"" + version + "\",\"notes\":\"Faster.\",\"url\":\"" + url + "\"}", HttpStatusCode.OK);

    [Fact]
    public async Task A_newer_version_in_the_feed_is_stored_and_reported_until_it_is_installed()
    {
        var feed = Offer("v1.2.0", "https://vendor.example/download/1.2");

        await UpdateChecker.CheckAsync("1.0.0", feed, T0);

        var offer = UpdateChecker.Available("1.0.0");
        // One recorded path means the feed was read exactly once.
        Assert.Equal(1, feed.Paths.Count);
        Assert.Equal(("v1.2.0", "Faster.", "https://vendor.example/download/1.2"), (offer.Version, offer.Notes, offer.Url));
        // Once the running version equals the offered one, the leading "v" is ignored and nothing
        // is reported.
        Assert.Null(UpdateChecker.Available("1.2.0"));
    }

    [Fact]
    public async Task An_off_site_link_is_stored_as_the_download_page()
    {
        // The host is not the vendor's, so the link is replaced rather than stored.
        await UpdateChecker.CheckAsync("1.0.0", Offer("2.0", "https://evil.example/ixneno.exe"), T0);

        Assert.Equal(UpdateChecker.DownloadPage, UpdateChecker.Available("1.0.0").Url);
    }

    // After an offer of 2.0 at T0, a read 25 hours later that is not newer clears it and stamps the
    // time; an unreachable feed or a bad file changes nothing, so the next start reads again.
    [Theory]
    [InlineData("{\"version\":\"1.0.0\"}", null, true)]
    [InlineData(null, "2.0", false)]
    [InlineData("<html>moved</html>", "2.0", false)]
    public async Task A_feed_without_a_newer_version_clears_the_offer_and_a_failed_read_leaves_everything(
        string json, string offerAfter, bool stamped)
    {
        await UpdateChecker.CheckAsync("1.0.0", Offer("2.0"), T0);

        // A null json case stands for a feed that cannot be reached at all.
        var feed = json == null ? FakeLicenceServer.Unreachable() : FakeLicenceServer.Answering(json, HttpStatusCode.OK);
        await UpdateChecker.CheckAsync("1.0.0", feed, T0.AddHours(25));
        Assert.Equal(offerAfter, UpdateChecker.Available("1.0.0")?.Version);

        var next = Offer("3.0");
        await UpdateChecker.CheckAsync("1.0.0", next, T0.AddHours(26));
        // If the clearing read stamped 25 h, the read at 26 h comes 1 h later and is skipped;
        // otherwise the last stamp is T0, 26 h earlier, so the feed is read.
        Assert.Equal(stamped ? 0 : 1, next.Paths.Count);
    }

    // The feed is read at most once a day, but a clock set back does not block the check.
    [Theory]
    [InlineData(10, false)]
    [InlineData(24, true)]
    [InlineData(-1, true)]
    public async Task The_feed_is_read_again_only_after_24_hours_or_when_the_clock_went_back(int hours, bool read)
    {
        await UpdateChecker.CheckAsync("1.0.0", Offer("2.0"), T0);
        var later = Offer("3.0");

        // With -1 hours the new time is earlier than the stored stamp, which counts as a clock set
        // back.
        await UpdateChecker.CheckAsync("1.0.0", later, T0.AddHours(hours));

        Assert.Equal(read ? 1 : 0, later.Paths.Count);
        Assert.Equal(read ? "3.0" : "2.0", UpdateChecker.Available("1.0.0").Version);
    }

    [Fact]
    public async Task Switching_checks_off_forgets_the_offer_and_stops_reading_the_feed()
    {
        await UpdateChecker.CheckAsync("1.0.0", Offer("2.0"), T0);

        UpdateChecker.Enabled = false;
        var feed = Offer("3.0");
        await UpdateChecker.CheckAsync("1.0.0", feed, T0.AddDays(2));

        Assert.Equal(0, feed.Paths.Count);
        Assert.Null(UpdateChecker.Available("1.0.0"));
        UpdateChecker.Enabled = true;
        Assert.True(UpdateChecker.Enabled);
        Assert.Null(UpdateChecker.Available("1.0.0")); // not resurrected
    }

    [Fact]
    public async Task An_unreadable_settings_file_reads_as_defaults()
    {
        // Garbage is written before the checker first reads this path.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");

        Assert.True(UpdateChecker.Enabled);
        Assert.Null(UpdateChecker.Available("1.0.0"));
        await UpdateChecker.CheckAsync("1.0.0", Offer("2.0"), T0);
        Assert.Equal("2.0", UpdateChecker.Available("1.0.0").Version);
    }

    /// <summary>
    /// Missing parts count as zero, so 1.4 equals 1.4.0.0. A null or non-numeric version never
    /// counts as newer.
    /// </summary>
    [Theory]
    [InlineData("v1.4.2", "1.4.1", true)]
    [InlineData("V2.0.0", "1.9", true)]
    [InlineData("1.4", "1.3.9", true)]
    [InlineData("1.4.2.1", "1.4.2", true)]
    [InlineData("1.4.2", "v1.4.2", false)]
    [InlineData("1.4.0", "1.4", false)]
    [InlineData("1.4", "1.4.0.0", false)]
    [InlineData("1.3.9", "1.4", false)]
    [InlineData(null, "1.0.0", false)]
    [InlineData("2.0.0", "dev", false)]
    public void IsNewer_compares_versions_of_two_to_four_parts_with_or_without_a_v(string latest, string current, bool newer)
    {
        Assert.Equal(newer, UpdateChecker.IsNewer(latest, current));
    }

    /// <summary>
    /// Only https links, in any letter case, whose host is exactly vendor.example are kept. A
    /// lookalike host suffix, the vendor host inside a query, plain http or null all give
    /// DownloadPage.
    /// </summary>
    [Theory]
    [InlineData("https://vendor.example/download/2.0", "https://vendor.example/download/2.0")]
    [InlineData("HTTPS://VENDOR.EXAMPLE/notes", "HTTPS://VENDOR.EXAMPLE/notes")]
    [InlineData("http://vendor.example/download/", UpdateChecker.DownloadPage)]
    [InlineData("https://vendor.example.evil.test/x", UpdateChecker.DownloadPage)]
    [InlineData("https://evil.test/?https://vendor.example/", UpdateChecker.DownloadPage)]
    [InlineData(null, UpdateChecker.DownloadPage)]
    public void SafeUrl_keeps_only_links_on_the_vendor_site(string url, string expected)
    {
        Assert.Equal(expected, UpdateChecker.SafeUrl(url));
    }
}
