/*
 * Runs the About and Licence account commands through their IExternalCommand entry point against a
 * bare Revit application object, and checks each result code and the dialog text it shows. The Run
 * helper captures only the TaskDialog texts raised during the call.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXNENO.App.Commands;
using IXNENO.Licensing;
using Xunit;

namespace IXNENO.Tests.Licensing;

[Collection(SharedState.Collection)]
public class AccountCommandsTests
{
    private static (Result, string) Run(IExternalCommand command, Autodesk.Revit.ApplicationServices.Application revit)
    {
        // The number of texts already shown is counted before Execute, so Skip returns only this
        // command's dialogs, and earlier tests in the shared collection do not leak into the
        // assertion. The separator keeps several dialogs apart in one string.
        int shown = TaskDialog.ShownTexts.Count;
        var data = new ExternalCommandData { Application = new UIApplication(revit) };
        string message = "";
        var result = command.Execute(data, ref message, new ElementSet());
        return (result, string.Join("\n---\n", TaskDialog.ShownTexts.Skip(shown)));
    }

    [Fact]
    public void About_shows_the_add_in_version_Revit_version_and_licence_summary()
    {
        var revit = new Autodesk.Revit.ApplicationServices.Application();
        // ToString(3) keeps major, minor and build, the form the About text is expected to
        // contain.
        string version = typeof(AboutCommand).Assembly.GetName().Version.ToString(3);

        var (result, text) = Run(new AboutCommand(), revit);

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("About IXNENO", text);
        Assert.Contains("IXNENO Planning Envelope " + version, text);
        Assert.Contains("Revit " + revit.VersionNumber, text);
        Assert.Contains("Licence: " + LicenseManager.Current.GetStatus().Summary, text);
    }

    [Fact]
    public void Licence_fails_with_a_message_when_the_licence_window_cannot_open()
    {
        // No WPF runtime here, so ActivationWindow cannot be built.
        var (result, text) = Run(new LicenceCommand(), new Autodesk.Revit.ApplicationServices.Application());

        Assert.Equal(Result.Failed, result);
        Assert.Contains("The licence window could not be opened:", text);
    }
}
