/*
 * Keeps tools in registration order in one static list; All hands out that same list as read-only.
 */
using System.Collections.Generic;
using System.Linq;

namespace IXNENO.Core.Modules;

/// <summary>
/// The tool catalogue. Registering null or a tool whose id is already known does nothing.
/// </summary>
public static class ToolRegistry
{
    public static IReadOnlyList<IIxnenoTool> All => Tools;

    public static void Register(IIxnenoTool tool)
    {
        if (tool == null) return;
        // Ids are compared with ordinal, case-sensitive string equality, and the first tool
        // registered under an id wins.
        if (Tools.Any(t => t.Id == tool.Id)) return;
        Tools.Add(tool);
    }

    private static readonly List<IIxnenoTool> Tools = new();
}
