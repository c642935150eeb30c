/*
 * Two ribbon commands each keep at most one IXNENO dashboard, tied to the document it was opened
 * for. Running a command again in that same document brings its window forward. Running it in a
 * different document closes the old window and builds a new one. Each command subscribes once to
 * the application's DocumentClosing event, so its dashboard is force-closed along with its
 * document. The classes differ only in tool name, log text and the IxnenoMode given to the
 * dashboard. Each has its own static window slot, so a standard and a max-height dashboard can be
 * open at once.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXNENO.Core.Commands;
using IXNENO.Core.Logging;
using IXNENO.Core.Modules;
using IXNENO.Core.Revit;
using IXNENO.Tool.Engine;
using IXNENO.Tool.Models;
using IXNENO.Tool.UI;

namespace IXNENO.Tool.Commands;

/// <summary>
/// Enables the IXNENO ribbon button. Disabled without a project document.
/// </summary>
public sealed class IxnenoAvailability : ProjectDocumentAvailability
{
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class IxnenoCommand : LicensedCommand
{
    /// <summary>
    /// Static, so the window reference survives between invocations of the command for the whole
    /// session.
    /// </summary>
    private static readonly SingleWindow<IxnenoDashboard> Window = new();
    /// <summary>
    /// Guards the subscription below; without it every run would add the handler again and it would
    /// fire repeatedly per closing document.
    /// </summary>
    private static bool _documentClosingHooked;

    protected override string FeatureKey => "ixneno";
    protected override string ToolName => "IXNENO";

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiapp = commandData.Application;
        UIDocument uidoc = uiapp.ActiveUIDocument;
        // With no active document there is nothing to attach a dashboard to, so the command ends
        // without opening anything.
        if (uidoc is null) return Result.Cancelled;
        RevitTask.Initialize();
        HookDocumentClosing(uiapp);

        Document doc = uidoc.Document;
        // The main window handle is used both as the owner for showing the window and as a
        // constructor argument of the dashboard.
        nint owner = uiapp.MainWindowHandle;
        if (Window.IsOpen)
        {
            // Reuse is chosen only when the open dashboard was built for this same document.
            if (Window.Current!.SourceDocument.Equals(doc))
            {
                // No factory is passed because the existing window is reused rather than rebuilt.
                Window.ShowOrActivate(null, owner);
                return Result.Succeeded;
            }
            // The open dashboard belongs to another document, so it is closed before one is built
            // for the active document.
            Window.Close();
        }

        Log.Info($"IXNENO: dashboard opened in \"{doc.Title}\".");
        // The factory lambda captures doc and owner and requests Standard mode; the max-height
        // command passes MaxHeight instead.
        Window.ShowOrActivate(() => new IxnenoDashboard(doc, owner, IxnenoMode.Standard), owner);
        return Result.Succeeded;
    }

    private static void HookDocumentClosing(UIApplication uiapp)
    {
        if (_documentClosingHooked) return;
        uiapp.Application.DocumentClosing += OnDocumentClosing;
        _documentClosingHooked = true;
    }

    private static void OnDocumentClosing(object? sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
    {
        IxnenoDashboard? win = Window.Current;
        // Closing some other document leaves the dashboard open; only its own document's closing
        // shuts it.
        if (win is not null && win.SourceDocument.Equals(e.Document))
        {
            win.ForceClose();
            Window.Close();
        }
    }
}

/// <summary>
/// Enables the IXNENO Max Height ribbon button. Disabled without a project document.
/// </summary>
public sealed class IxnenoMaxHeightAvailability : ProjectDocumentAvailability
{
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class IxnenoMaxHeightCommand : LicensedCommand
{
    /// <summary>
    /// A separate slot from IxnenoCommand's, so this mode keeps its own dashboard independent of the
    /// standard one.
    /// </summary>
    private static readonly SingleWindow<IxnenoDashboard> Window = new();
    private static bool _documentClosingHooked;

    protected override string FeatureKey => "ixneno";
    protected override string ToolName => "IXNENO Max Height";

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiapp = commandData.Application;
        UIDocument uidoc = uiapp.ActiveUIDocument;
        if (uidoc is null) return Result.Cancelled;
        RevitTask.Initialize();
        HookDocumentClosing(uiapp);

        Document doc = uidoc.Document;
        nint owner = uiapp.MainWindowHandle;
        if (Window.IsOpen)
        {
            if (Window.Current!.SourceDocument.Equals(doc))
            {
                Window.ShowOrActivate(null, owner);
                return Result.Succeeded;
            }
            Window.Close();
        }

        Log.Info($"IXNENO Max Height: dashboard opened in \"{doc.Title}\".");
        // Same flow as the standard command, with the dashboard built in MaxHeight mode.
        Window.ShowOrActivate(() => new IxnenoDashboard(doc, owner, IxnenoMode.MaxHeight), owner);
        return Result.Succeeded;
    }

    private static void HookDocumentClosing(UIApplication uiapp)
    {
        if (_documentClosingHooked) return;
        uiapp.Application.DocumentClosing += OnDocumentClosing;
        _documentClosingHooked = true;
    }

    private static void OnDocumentClosing(object? sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
    {
        IxnenoDashboard? win = Window.Current;
        if (win is not null && win.SourceDocument.Equals(e.Document))
        {
            win.ForceClose();
            Window.Close();
        }
    }
}
