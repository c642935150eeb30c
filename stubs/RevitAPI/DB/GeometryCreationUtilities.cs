// Stand-in for Revit: GeometryCreationUtilities.CreateExtrusionGeometry, building the prism of planar loops as a polyhedral Solid.
using System;
using System.Collections.Generic;
using System.Linq;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions solidOptions)
        {
            const string badLoops = "The profile CurveLoops do not satisfy the input requirements.";
            if (profileLoops == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profileLoops");
            if (extrusionDir == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("extrusionDir");
            if (profileLoops.Count == 0 || profileLoops.Any(l => l == null || l.NumberOfCurves() == 0 || l.IsOpen()))
                throw new RevitArgumentException(badLoops, "profileLoops");
            if (extrusionDir.GetLength() < 1e-9)
                throw new RevitArgumentException("The Input extrusionDir must be a non-zero vector.", "extrusionDir");
            if (!(extrusionDist > 1e-9))
                throw new RevitArgumentException("The input argument extrusionDist must be positive.", "extrusionDist");

            var rings = profileLoops.Select(l => PolyMath.Simplify(l.Points())).ToList();
            if (rings.Any(r => r.Count < 3)) throw new RevitArgumentException(badLoops, "profileLoops");
            XYZ n = PolyMath.Newell(rings[0]);
            if (n.GetLength() / 2 < 1e-9) throw new RevitArgumentException(badLoops, "profileLoops");
            n = n.Normalize();
            XYZ origin = rings[0][0];
            var box = PolyMath.Box(rings[0]);
            double size = box.Min.DistanceTo(box.Max);
            double planeTol = Math.Max(1e-6, 1e-9 * size);
            if (rings.Any(r => r.Any(p => Math.Abs((p - origin).DotProduct(n)) > planeTol) || PolyMath.Area(r) < 1e-9))
                throw new RevitArgumentException(badLoops, "profileLoops");

            XYZ dir = extrusionDir.Normalize();
            if (Math.Abs(dir.DotProduct(n)) < 1e-6)
                throw new RevitArgumentException("The normal of the loop plane should not be perpendicular to the given extrusionDir.", "extrusionDir");
            if (dir.DotProduct(n) < 0) n = -n;
            XYZ d = dir * extrusionDist;

            // Loops nest: one inside an even number of others bounds material (an outer ring), one inside an
            // odd number is a hole in the smallest ring around it. Outer rings run counter-clockwise about n
            // (n points along the extrusion), holes clockwise.
            var order = rings.OrderByDescending(r => PolyMath.Area(r)).ToList();
            var depth = new int[order.Count];
            var parent = new int[order.Count];
            for (int i = 0; i < order.Count; i++)
            {
                parent[i] = -1;
                for (int j = 0; j < i; j++)
                    if (PolyMath.ContainsInPlane(order[j], n, order[i][0], 0))
                    {
                        depth[i]++;
                        parent[i] = j; // later (smaller) containers overwrite earlier ones
                    }
            }
            var polygons = new List<XYZ[]>();
            for (int i = 0; i < order.Count; i++)
            {
                if (depth[i] % 2 == 1) continue;
                var outer = order[i];
                if (PolyMath.Newell(outer).DotProduct(n) < 0) outer.Reverse();
                var holes = Enumerable.Range(0, order.Count).Where(k => depth[k] % 2 == 1 && parent[k] == i).Select(k =>
                {
                    var h = order[k];
                    if (PolyMath.Newell(h).DotProduct(n) > 0) h.Reverse();
                    return h;
                }).ToList();
                AddPrism(polygons, outer, holes, n, d);
            }

            var solid = new Solid(polygons);
            if (!(solid.Volume > 0))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to create the extrusion.");
            // Only MaterialId is taken from the options, while Revit also applies their
            // GraphicsStyleId.
            if (solidOptions?.MaterialId != null) foreach (var p in polygons) solid.Materials[p] = solidOptions.MaterialId;
            return solid;
        }

        private static void AddPrism(List<XYZ[]> polygons, List<XYZ> outer, List<List<XYZ>> holes, XYZ n, XYZ d)
        {
            if (holes.Count == 0)
            {
                polygons.Add(outer.AsEnumerable().Reverse().ToArray());     // bottom, facing -n
                polygons.Add(outer.Select(p => p + d).ToArray());           // top, facing +n
            }
            else
            {
                // A face with holes cannot be one simple polygon: the caps go in as triangles.
                foreach (var t in PolyMath.TriangulateWithHoles(outer, holes.Cast<IList<XYZ>>().ToList(), n))
                {
                    polygons.Add(new[] { t[0], t[2], t[1] });
                    polygons.Add(new[] { t[0] + d, t[1] + d, t[2] + d });
                }
            }
            foreach (var ring in new[] { outer }.Concat(holes))
                for (int i = 0; i < ring.Count; i++)
                {
                    XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                    polygons.Add(new[] { a, b, b + d, a + d });
                }
        }
    }
}
