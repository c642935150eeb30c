/*
 * Holds an axis-aligned box as six read-only extents, each set once from the matching
 * primary-constructor parameter and never changed afterwards.
 */
namespace IXNENO.Tool.Engine;

/// <summary>
/// An axis-aligned box in Revit internal coordinates (feet).
/// </summary>
internal readonly struct WorldBox(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
{
    public double MinX { get; } = minX;
    public double MaxX { get; } = maxX;
    public double MinY { get; } = minY;
    public double MaxY { get; } = maxY;
    public double MinZ { get; } = minZ;
    public double MaxZ { get; } = maxZ;
}
