/*
 * Execute is Revit's entry point for each tool command. It takes Revit's main window handle, runs
 * LicenseGate.Ensure, logs the start and then calls the subclass's ExecuteLicensed. Every
 * exception is turned into a Result, so nothing escapes to Revit.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXNENO.Core.Licensing;

namespace IXNENO.Core.Commands;

/// <summary>
/// Base for every IXNENO tool command: licence check, then run, with no command able to crash Revit.
///
/// A command subclasses this instead of <c>IExternalCommand</c>, overrides <see cref="ExecuteLicensed"/>,
/// and keeps its own <c>[Transaction]</c> attribute - attributes are not inherited, and Revit reads
/// them from the concrete type.
/// </summary>
public abstract class LicensedCommand : IExternalCommand
{
    /// <summary>
    /// Feature key passed to <see cref="LicenseGate.Ensure"/>. Null (<see cref="LicenseGate.SuiteFeature"/>)
    /// means any verified licence.
    /// </summary>
    protected abstract string? FeatureKey { get; }

    /// <summary>Name shown in the activation window and the error dialog.</summary>
    protected abstract string ToolName { get; }

    /// <summary>The tool itself. Runs only once the licence check has passed.</summary>
    protected abstract Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements);

    /// <summary>
    /// Subclasses override ExecuteLicensed rather than this method, so the licence check always
    /// comes first.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var handle = commandData.Application.MainWindowHandle;
            // A refusal returns Cancelled rather than Failed, so Revit reports no error when the
            // user declines or lacks a licence.
            if (!LicenseGate.Ensure(FeatureKey, handle, ToolName))
                return Result.Cancelled;

            Logging.Log.Info($"{ToolName}: started.");
            // message and elements are passed through by reference, so text a subclass sets in
            // message reaches Revit.
            return ExecuteLicensed(commandData, ref message, elements);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // A clean user abort is not an error.
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            // Every unhandled exception in a command is logged and shown with the path of the log
            // file a licensee can send.
            Logging.Log.Error($"{ToolName}: unhandled error.", ex);
            // The dialog's expanded section holds the full exception text followed by today's log
            // path, so the licensee can find the file to send.
            var td = new TaskDialog(ToolName)
            {
                MainInstruction = "Something went wrong.",
                MainContent = ex.Message,
                ExpandedContent = ex + "\n\nLog: " + Logging.Log.CurrentFile,
                MainIcon = TaskDialogIcon.TaskDialogIconError,
            };
            td.Show();
            // Returned after the dialog closes; message is left exactly as the subclass set it.
            return Result.Failed;
        }
    }
}
