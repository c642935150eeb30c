// Stand-in for Revit: Autodesk.Revit.DB.BooleanOperationsType and BooleanOperationsUtils, boolean
// operations between solids, computed by the polygon kernel in Csg.cs. An empty result is a Solid
// without faces (Volume 0), as Revit returns.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType
    {
        Union = 0,
        Difference = 1,
        Intersect = 2,
    }

    public static class BooleanOperationsUtils
    {
        /// <summary>A new solid: solid0 ∪ solid1, solid0 − solid1 or solid0 ∩ solid1.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null) throw new ArgumentNullException(nameof(solid0));
            if (solid1 == null) throw new ArgumentNullException(nameof(solid1));
            return new Solid(Run(solid0.Polygons, solid1.Polygons, booleanType));
        }

        /// <summary>A new solid: the part of the solid on the side of the plane its normal points to.</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            if (solid == null) throw new ArgumentNullException(nameof(solid));
            if (plane == null) throw new ArgumentNullException(nameof(plane));
            return new Solid(Cut(solid.Polygons, plane));
        }

        private static List<XYZ[]> Run(List<XYZ[]> a, List<XYZ[]> b, BooleanOperationsType op)
        {
            if (op != BooleanOperationsType.Union && op != BooleanOperationsType.Difference && op != BooleanOperationsType.Intersect)
                throw new ArgumentOutOfRangeException(nameof(op));
            try
            {
                switch (op)
                {
                    case BooleanOperationsType.Union: return Csg.Union(a, b);
                    case BooleanOperationsType.Difference: return Csg.Difference(a, b);
                    default: return Csg.Intersect(a, b);
                }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.InvalidOperationException))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids. " + ex.Message);
            }
        }

        private static List<XYZ[]> Cut(List<XYZ[]> polys, Plane plane)
        {
            try { return Csg.CutWithHalfSpace(polys, plane.Origin, plane.Normal); }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.InvalidOperationException))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to cut the solid with the half-space. " + ex.Message);
            }
        }
    }
}
