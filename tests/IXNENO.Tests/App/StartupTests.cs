using System.Linq;
using Autodesk.Revit.UI;
using IXNENO.Core.Modules;
using IXNENO.Tool.Commands;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace IXNENO.Tests.App;

[Collection(SharedState.Collection)]
public class StartupTests
{
    [Fact]
    public void OnStartupRegistersBothToolsWithTheirCommandAndAvailabilityTypes()
    {
        var app = new UIControlledApplication(new UIApplication(new RevitApplication()));

        // The ribbon's colours and icons need WPF, which does not run here, so the start-up ends
        // Failed at the ribbon; the tools are registered before it.
        new IXNENO.App.Application().OnStartup(app);

        var tools = ToolRegistry.All.ToDictionary(t => t.Id);
        Assert.Equal(typeof(IxnenoCommand), tools["ixneno.planning-envelope"].CommandType);
        Assert.Equal(typeof(IxnenoAvailability), tools["ixneno.planning-envelope"].AvailabilityType);
        Assert.Equal(typeof(IxnenoMaxHeightCommand), tools["ixneno.max-height"].CommandType);
        Assert.Equal(typeof(IxnenoMaxHeightAvailability), tools["ixneno.max-height"].AvailabilityType);
    }
}
