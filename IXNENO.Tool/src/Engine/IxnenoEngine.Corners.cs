/*
 * The small value types the distance-plane builder passes around: PlaneSink collects the plates
 * and their counters, ConeCorner maps a re-entrant corner's rule (metres, from the corner's ground
 * point) into model feet, and ShadowCorner gives the side test and the far points of the shadows
 * other boundary lines cast over a corner.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace IXNENO.Tool.Engine;

public static partial class IxnenoEngine
{
    /// <summary>Plates made so far and their tallies; passed by ref so every caller adds to one copy.</summary>
    private struct PlaneSink
    {
        public List<GeometryObject> result;
        public int made;
        public int warned;
        public int slivers;
        /// <summary>Plate thickness in feet.</summary>
        public double thickness;
        public SolidOptions opts;
        /// <summary>How far (feet) shadow regions reach past the boundary lines.</summary>
        public double far;
    }

    /// <summary>A re-entrant corner: its point V, the ground height there and the point on the ground.</summary>
    private struct ConeCorner
    {
        public XYZ V;
        public double GroundZ;
        public XYZ Vg;

        /// <summary>A ledge point (x, y along the model axes, z up; metres from the corner's ground point).</summary>
        public XYZ FromLedge(double[] p) =>
            new XYZ(V.X + p[0] * FeetPerMetre, V.Y + p[1] * FeetPerMetre, GroundZ + p[2] * FeetPerMetre);

        /// <summary>The point dMetres out along dir and zMetres above the corner's ground point.</summary>
        public XYZ At(XYZ dir, double dMetres, double zMetres) =>
            Vg + dir * (dMetres * FeetPerMetre) + new XYZ(0, 0, zMetres * FeetPerMetre);
    }

    /// <summary>A re-entrant corner seen as a light: other lines in front of it cast radial shadows.</summary>
    private struct ShadowCorner
    {
        public XYZ V;
        /// <summary>Unit plan bisector of the corner's inward normals.</summary>
        public XYZ mid;

        /// <summary>How far a point lies in front of the corner along the bisector.</summary>
        public double Along(XYZ p) => mid.DotProduct(new XYZ(p.X - V.X, p.Y - V.Y, 0));

        /// <summary>The point pushed straight away from the corner, in plan, by the sink's far distance.</summary>
        public XYZ Far(XYZ p, ref PlaneSink sink) =>
            p + new XYZ(p.X - V.X, p.Y - V.Y, 0).Normalize() * sink.far;
    }
}
