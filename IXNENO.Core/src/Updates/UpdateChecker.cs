/*
 * Keeps a small JSON settings file under local application data that records whether update checks
 * are on, when the feed was last read, and any newer version the feed reported.
 * StartBackgroundCheck hands CheckAsync to the thread pool. At most once every 24 hours,
 * CheckAsync fetches the feed, passes its link through SafeUrl, and stores the offer only if
 * IsNewer says it beats the running version. Available then answers from that file without
 * touching the network. Every read-modify-write of the settings takes the same lock. Read and
 * write failures are logged and replaced by defaults, so no caller sees an exception.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using IXNENO.Core.Logging;

namespace IXNENO.Core.Updates;

/// <summary>
/// What the feed file holds. Three fields and no more.
/// Keep this in step with the JSON on the server.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// May carry a leading "v" and two to four dot segments. Anything Version.TryParse rejects
    /// after Normalize makes IsNewer false, so no update is offered.
    /// </summary>
    public string? Version { get; set; }
    public string? Notes   { get; set; }
    /// <summary>
    /// CheckAsync stores this only after SafeUrl, so a cached offer never holds a link off the
    /// vendor site.
    /// </summary>
    public string? Url     { get; set; }
}

/// <summary>What is remembered between Revit sessions.</summary>
internal sealed class UpdateSettings
{
    public bool     CheckForUpdates { get; set; } = true;
    /// <summary>
    /// A fresh or unreadable file leaves this at DateTime.MinValue, so the 24-hour test in
    /// CheckAsync lets the first check through.
    /// </summary>
    public DateTime LastCheckUtc    { get; set; }

    /// <summary>The newest version the feed reported, if one was newer than ours. Null if not, or not yet known.</summary>
    public UpdateInfo? Latest { get; set; }
}

/// <summary>
/// Tells a licensee a new build has been published, so they are not left on a stale one.
///
/// It only *tells* them. It downloads nothing and installs nothing: the page it opens is where they
/// already go for every build, with release notes.
/// </summary>
public static class UpdateChecker
{
    /// <summary>The feed.</summary>
    public const string FeedUrl = "https://vendor.example/version.json";

    /// <summary>Where the licensee gets the new build. The full installer, with release notes.</summary>
    public const string DownloadPage = "https://vendor.example/download/";

    /// <summary>
    /// Cached after the first build of the path. TestPath overwrites it, and a path set that way
    /// skips the directory creation below.
    /// </summary>
    private static string? _path;
    private static string SettingsPath
    {
        get
        {
            if (_path != null) return _path;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXNENO");
            // CreateDirectory does nothing if the folder exists. It is needed so the first Save
            // has somewhere to write.
            Directory.CreateDirectory(dir);
            return _path = Path.Combine(dir, "settings.json");
        }
    }
    internal static string TestPath
    {
        set { _path = value; }
    }

    /// <summary>
    /// Serialises each Load/Save pair across Enabled, Available and the background check, so one
    /// writer cannot overwrite another's change made between its load and its save.
    /// </summary>
    private static readonly object Gate = new();

    private static UpdateSettings Load()
    {
        try
        {
            // A missing file, a file that deserialises to null, or any read or parse exception all
            // end in defaults: checks on, nothing known.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(SettingsPath)) ?? new UpdateSettings();
        }
        catch (Exception ex)
        {
            Log.Warn("IXNENO: settings could not be read. " + ex.Message);
        }
        return new UpdateSettings();
    }

    private static void Save(UpdateSettings settings)
    {
        try
        {
            // The whole file is rewritten each time. The setter and CheckAsync therefore always
            // load first and save the complete object.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Warn("IXNENO: settings could not be saved. " + ex.Message);
        }
    }

    /// <summary>Whether IXNENO should ask the feed. Switching it off also forgets a known update.</summary>
    public static bool Enabled
    {
        get { lock (Gate) return Load().CheckForUpdates; }
        set
        {
            lock (Gate)
            {
                var settings = Load();
                settings.CheckForUpdates = value;
                // Clearing Latest means re-enabling cannot resurrect a stale offer. LastCheckUtc
                // is kept, so within 24 hours of the last read nothing is shown until the next
                // feed read.
                if (!value) settings.Latest = null;
                Save(settings);
            }
        }
    }

    /// <summary>"1.4.2", "v1.4.2" and versions of two to four segments all compare properly.</summary>
    public static bool IsNewer(string? latest, string current)
    {
        // If either side fails to parse, the answer is "not newer", so a malformed feed or current
        // version never produces an offer.
        if (!Version.TryParse(Normalize(latest), out var l) || !Version.TryParse(Normalize(current), out var c))
            return false;
        return l > c;
    }

    private static string Normalize(string? v)
    {
        v = (v ?? "").Trim().TrimStart('v', 'V');
        var parts = v.Split('.');
        return parts.Length switch { 3 => v + ".0", 2 => v + ".0.0", _ => v };
    }

    /// <summary>
    /// The link is opened in a browser, so it must not hand away anything dressed up as IXNENO's. Only
    /// links on our own site are followed; anything else falls back to the download page.
    /// </summary>
    public static string SafeUrl(string? url) =>
        string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://vendor.example/", StringComparison.OrdinalIgnoreCase)
            ? DownloadPage
            : url;

    /// <summary>
    /// The newest version the feed reported, if it was newer than <paramref name="currentVersion"/> -
    /// from the cache, no network. Null if not newer, not checked yet, or the checks are switched off.
    /// </summary>
    public static UpdateInfo? Available(string currentVersion)
    {
        lock (Gate)
        {
            var settings = Load();
            // The cached offer is compared against currentVersion on every call, so once the
            // offered build is installed it stops being reported, even before the next feed read.
            return settings.CheckForUpdates && settings.Latest != null && IsNewer(settings.Latest.Version, currentVersion)
                ? settings.Latest
                : null;
        }
    }

    /// <summary>
    /// Runs in the background after IXNENO has loaded. Never blocks, never throws, and fails silently -
    /// no network, a timeout, a moved site and a bad JSON file are all just left alone.
    /// </summary>
    public static void StartBackgroundCheck(string currentVersion) =>
        Task.Run(() => CheckAsync(currentVersion, handler: null, nowUtc: DateTime.UtcNow));

    /// <summary>Body of the background check. Internal for tests; the timestamp and handler are injectable for the same reason.</summary>
    internal static async Task CheckAsync(string currentVersion, HttpMessageHandler? handler, DateTime nowUtc)
    {
        try
        {
            UpdateSettings settings;
            // The lock covers only this load, not the network wait; the file is loaded again
            // before writing.
            lock (Gate) settings = Load();

            if (!settings.CheckForUpdates) { Log.Info("IXNENO: update check is switched off."); return; }
            // Skips when the last read is under 24 hours old. Example: last read at 10:00, now
            // 20:00 gives 10 hours, so the check is skipped. A LastCheckUtc in the future fails
            // the second test, so a clock moved backwards does not block checks.
            if (nowUtc - settings.LastCheckUtc < TimeSpan.FromHours(24) && nowUtc >= settings.LastCheckUtc) return;

            // Six seconds, and any HTTP error, is just no change. Short cap so a dead network never holds Revit.
            using var http = handler == null ? new HttpClient() : new HttpClient(handler);
            // GetStringAsync throws on a timeout or a non-success status. Both land in the catch
            // below.
            http.Timeout = TimeSpan.FromSeconds(6);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("IXNENO/" + currentVersion);

            var json = await http.GetStringAsync(FeedUrl).ConfigureAwait(false);
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Returns null when the property is missing or not a JSON string, so a numeric
            // "version" yields no offer. A root that is not an object makes TryGetProperty throw,
            // which is caught below.
            static string? Field(string n, JsonElement e) => e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

            var offer = new UpdateInfo { Version = Field("version", root), Notes = Field("notes", root), Url = SafeUrl(Field("url", root)) };

            lock (Gate)
            {
                // Loaded again because Enabled may have rewritten the file during the await.
                // Saving the earlier copy would undo that change.
                var fresh = Load();
                if (!fresh.CheckForUpdates) return;     // switched off while we were waiting
                // Stamped only after a successful fetch and parse, so a failed attempt leaves the
                // time unchanged and the next start tries again.
                fresh.LastCheckUtc = nowUtc;
                // An offer that is not newer also clears any older cached one.
                fresh.Latest       = IsNewer(offer.Version, currentVersion) ? offer : null;
                Save(fresh);
            }
            Log.Info(IsNewer(offer.Version, currentVersion) ? "IXNENO: update " + offer.Version + " is available." : "IXNENO: this is the latest version.");
        }
        catch (Exception ex)
        {
            // Any failure, from the network to the file, ends here as an Info line. Nothing is
            // rethrown to the thread pool.
            Log.Info("IXNENO: update check skipped. " + ex.Message);
        }
    }
}
