/*
 * Implements the two Account buttons. Licence opens the activation window for the current licence,
 * owned by Revit's main window. About shows a dialog with the suite and Revit versions, the
 * licence status summary, support details and the log folder. Both handle their own failures, so
 * errors become a message rather than an unhandled exception.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXNENO.Core.Logging;
using IXNENO.Core.Modules;
using IXNENO.Licensing;
using IXNENO.Licensing.UI;

namespace IXNENO.App.Commands;

/// <summary>
/// The Account buttons name this type as their availability class; it adds nothing to
/// AlwaysAvailable.
/// </summary>
public sealed class AccountAvailability : AlwaysAvailable { }

/// <summary>Single Account &gt; Licence command: opens the licence window.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class LicenceCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            ShowWindow(commandData);
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            Log.Error("Licence window failed.", ex);
            // Shows the reason to the user as well as logging it, then reports Failed to Revit.
            TaskDialog.Show("IXNENO", $"The licence window could not be opened:\n{ex.Message}");
            return Result.Failed;
        }
    }

    // A method of its own, so a licence window whose types cannot even load fails inside the try.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowWindow(ExternalCommandData commandData) =>
        ActivationWindow.ShowFor(LicenseManager.Current, commandData.Application.MainWindowHandle, null);
}

[Transaction(TransactionMode.Manual)]
public sealed class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        string status;
        // A failure while reading the status becomes part of the text, so the About dialog still
        // opens.
        try { status = LicenseManager.Current.GetStatus().Summary; }
        catch (System.Exception ex) { status = "error: " + ex.Message; }

        var dialog = new TaskDialog("About IXNENO")
        {
            MainInstruction = $"IXNENO Planning Envelope {Application.Version}",
            MainContent =
                $"By RalroLia  |  Revit {commandData.Application.Application.VersionNumber}\n" +
                $"Licence: {status}\n\n" +
                "Support: support@envelope-tools.example\n" +
                "Privacy: https://envelope-tools.example/privacy\n" +
                "Terms: https://envelope-tools.example/terms",
            ExpandedContent = "Logs: " + Log.Directory
        };
        dialog.Show();
        return Result.Succeeded;
    }
}
