/*
 * Decides phase existence by number: created at or before the current phase and demolished only
 * after it; created 1, demolished 3 exists in 1 and 2.
 */
namespace IXNENO.Tool.Engine;

internal static class PhaseLogic
{
    /// <summary>
    /// Whether an element created in phase <paramref name="created"/> and demolished in phase
    /// <paramref name="demolished"/> exists in phase <paramref name="current"/>.
    /// A negative value means no phase.
    /// </summary>
    public static bool ExistsIn(int current, int created, int demolished)
        => current < 0 || ((created < 0 || created <= current) && (demolished < 0 || demolished > current));
}
