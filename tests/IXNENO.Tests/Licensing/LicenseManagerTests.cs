using IXNENO.Licensing;
using IXNENO.Licensing.Providers;
using Xunit;

namespace IXNENO.Tests.Licensing;

[Collection(SharedState.Collection)]
public class LicenseManagerTests
{
    [Fact]
    public void Current_builds_the_licence_server_service_which_with_nothing_stored_refuses_every_tool()
    {
        // The store is the user's LocalApplicationData folder. Nothing there can count as a
        // licence on this platform: both files are DPAPI-protected, and on Linux ProtectedData
        // throws, which the service reads as "no licence" and "no trial". Only reads happen here.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.Equal(Path.Combine(local, "IXNENO", "license.dat"), LemonSqueezyLicenseService.DefaultStorePath());

        var before = LicenseManager.Current;
        LicenseManager.Override(null); // the next read builds a fresh service
        try
        {
            var svc = LicenseManager.Current;

            Assert.IsType<LemonSqueezyLicenseService>(svc);
            Assert.Same(svc, LicenseManager.Current);
            var status = svc.GetStatus();
            Assert.Equal(LicenseState.NotActivated, status.State);
            Assert.Equal("Enter the licence key from your purchase email, or start the free trial.", status.Message);
            Assert.False(status.IsAllowed);
            Assert.False(svc.CheckFeature(null).IsAllowed);
            Assert.False(svc.CheckFeature("ixneno.envelope").IsAllowed);
        }
        finally
        {
            LicenseManager.Override(before);
        }
    }
}
