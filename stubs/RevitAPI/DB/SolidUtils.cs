// Stand-in for Revit: Autodesk.Revit.DB.SolidUtils, utilities on solids (splitting into separate
// volumes, transforming), working on the polygon boundary of Solid.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        /// <summary>
        /// The solid's separate volumes (connected lumps), each a new solid; an inner void stays with the
        /// lump that encloses it. An empty solid gives an empty list.
        /// </summary>
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            if (solid == null) throw new ArgumentNullException(nameof(solid));
            return Csg.Split(solid.Polygons).Select(l => new Solid(l)).ToList();
        }

        /// <summary>A copy of the solid moved by the transform (a mirroring transform keeps faces outward).</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            if (solid == null) throw new ArgumentNullException(nameof(solid));
            if (transform == null) throw new ArgumentNullException(nameof(transform));
            var o = transform.OfPoint(XYZ.Zero);
            var ex = transform.OfPoint(XYZ.BasisX) - o;
            var ey = transform.OfPoint(XYZ.BasisY) - o;
            var ez = transform.OfPoint(XYZ.BasisZ) - o;
            bool mirrored = ex.DotProduct(ey.CrossProduct(ez)) < 0;
            return new Solid(solid.Polygons.Select(p =>
            {
                var q = p.Select(transform.OfPoint).ToArray();
                if (mirrored) Array.Reverse(q);
                return q;
            }));
        }
    }
}
