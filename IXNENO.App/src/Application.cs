/*
 * Starts the suite when Revit loads: it logs the add-in and Revit versions, initialises licensing,
 * starts a background update check, initialises RevitTask, registers the shipped tools and then
 * builds the ribbon from them. Any exception during these steps is logged and reported to Revit as
 * Failed instead of escaping the add-in.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;
using IXNENO.App.Ribbon;
using IXNENO.Core.Logging;
using IXNENO.Core.Modules;
using IXNENO.Core.Revit;
using IXNENO.Licensing;

namespace IXNENO.App;

/// <summary>One IExternalApplication for the entire suite (one ribbon tab).</summary>
public sealed class Application : IExternalApplication
{
    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            Log.Info($"IXNENO {Version} starting in Revit {application.ControlledApplication.VersionNumber} ({application.ControlledApplication.VersionBuild}).");

            LicenseManager.Initialize(Version);
            Core.Updates.UpdateChecker.StartBackgroundCheck(Version);
            RevitTask.Initialize();

            // Must run before RibbonBuilder.Build, which adds one button per tool in
            // ToolRegistry.All; without it only the Account panel would appear.
            ToolCatalog.RegisterAll();
            RibbonBuilder.Build(application);

            Log.Info("IXNENO ribbon ready.");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("IXNENO failed to start.", ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        Log.Info("IXNENO shutting down.");
        return Result.Succeeded;
    }
}

/// <summary>The catalog of tools. Add a line here to ship a new calculator.</summary>
internal static class ToolCatalog
{
    /// <summary>Registers every tool shipped with the suite.</summary>
    public static void RegisterAll()
    {
        ToolRegistry.Register(new global::IXNENO.Tool.IxnenoTool());
        ToolRegistry.Register(new global::IXNENO.Tool.IxnenoMaxHeightTool());
    }
}
