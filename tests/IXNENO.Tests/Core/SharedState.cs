namespace IXNENO.Tests;

/// <summary>
/// Tests that read or change process-wide state (LicenseManager, UpdateChecker, RevitTask,
/// ToolRegistry, the stand-in's ExternalEvent hooks and TaskDialog list, the Log folder) join this
/// collection by name, so they never run at the same time; each restores what it changed.
/// </summary>
internal static class SharedState
{
    public const string Collection = "Shared static state";
}
