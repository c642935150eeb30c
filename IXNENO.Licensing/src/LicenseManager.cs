/*
 * Holds one process-wide licensing service. It is created lazily on the first read of Current and
 * then shared by every caller. Initialize only stores the version string, and Create reads it when
 * the service is first built. Initialize must therefore run before the first Current read, or the
 * service is built with "0.0.0". Override swaps the shared service under the same lock.
 */
using IXNENO.Licensing.Providers;

namespace IXNENO.Licensing;

/// <summary>
/// App-wide licensing entry point. The app's OnStartup calls
/// <see cref="Initialize"/> once with its version, then every tool
/// window reads <see cref="Current"/>.
///
/// <c>Create()</c> returns either:
///   • <see cref="NotConfiguredLicenseService"/> if the build has no
///     licensing configuration, OR
///   • <see cref="LemonSqueezyLicenseService"/> against the Lemon
///     Squeezy licence API.
/// </summary>
public static class LicenseManager
{
    private static readonly object Gate = new object();
    private static string _appVersion = "0.0.0";
    private static ILicenseService _current;

    /// <summary>Call once at app start with the bundle version string.</summary>
    public static void Initialize(string appVersion)
    {
        _appVersion = appVersion;
    }

    /// <summary>The active licensing service. Thread-safe lazy creation.</summary>
    public static ILicenseService Current
    {
        get
        {
            // Once a service exists, reads skip the lock. The second null check inside the lock
            // keeps two racing first readers from each building a service.
            if (_current != null) { return _current; }
            lock (Gate)
            {
                if (_current == null) { _current = Create(); }
                return _current;
            }
        }
    }

    internal static void Override(ILicenseService service)
    {
        // Uses the same lock as creation, so every later Current read returns the replacement.
        lock (Gate) { _current = service; }
    }

    private static ILicenseService Create()
    {
        if (!LicensingConfig.IsConfigured)
        {
            return new NotConfiguredLicenseService();
        }
        try
        {
            return new LemonSqueezyLicenseService(_appVersion);
        }
        catch (System.Exception ex)
        {
            // Any constructor exception becomes an Error-state service, so reading Current never
            // throws.
            return new FailedLicenseService(
                "The licensing component could not start: " + ex.Message);
        }
    }
}
