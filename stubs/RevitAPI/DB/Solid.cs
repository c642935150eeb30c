// Stand-in for Revit: Autodesk.Revit.DB.Solid, a closed polyhedron held as planar polygons.
// Each polygon's vertices run counter-clockwise seen from outside (right-hand rule gives the outward normal).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<XYZ[]> polygons) { Polygons = polygons.ToList(); }

        /// <summary>The boundary polygons, outward-wound.</summary>
        internal List<XYZ[]> Polygons { get; }

        /// <summary>The material each polygon was made with (SolidOptions, TessellatedFace), by polygon; operations that make new polygons leave them out.</summary>
        internal Dictionary<XYZ[], ElementId> Materials { get; } = new Dictionary<XYZ[], ElementId>();

        private FaceArray _faces;
        private EdgeArray _edges;

        public FaceArray Faces => _faces ??= new FaceArray(Polygons.Select(p =>
            (Face)new PlanarFace(p) { MaterialElementId = Materials.TryGetValue(p, out var m) ? m : ElementId.InvalidElementId }));

        public EdgeArray Edges
        {
            get
            {
                if (_edges != null) return _edges;
                var seen = new HashSet<(long, long, long, long, long, long)>();
                var list = new List<Edge>();
                foreach (var poly in Polygons)
                    for (int i = 0; i < poly.Length; i++)
                    {
                        XYZ a = poly[i], b = poly[(i + 1) % poly.Length];
                        if (a.DistanceTo(b) < 1e-9) continue;
                        var ka = Key(a); var kb = Key(b);
                        var key = ka.CompareTo(kb) <= 0 ? (ka.Item1, ka.Item2, ka.Item3, kb.Item1, kb.Item2, kb.Item3)
                                                       : (kb.Item1, kb.Item2, kb.Item3, ka.Item1, ka.Item2, ka.Item3);
                        if (seen.Add(key)) list.Add(new Edge(a, b));
                    }
                return _edges = new EdgeArray(list);
            }
        }

        private static (long, long, long) Key(XYZ p) =>
            ((long)Math.Round(p.X * 1e7), (long)Math.Round(p.Y * 1e7), (long)Math.Round(p.Z * 1e7));

        /// <summary>Enclosed volume by the divergence theorem (sum of signed tetrahedra from the origin).</summary>
        public double Volume
        {
            get
            {
                double v = 0;
                foreach (var p in Polygons)
                    for (int i = 1; i + 1 < p.Length; i++) v += p[0].DotProduct(p[i].CrossProduct(p[i + 1]));
                return v / 6;
            }
        }

        public XYZ ComputeCentroid()
        {
            double vol = 0, cx = 0, cy = 0, cz = 0;
            XYZ o = Polygons.Count > 0 ? Polygons[0][0] : XYZ.Zero; // a nearby origin keeps the sums well conditioned
            foreach (var p in Polygons)
                for (int i = 1; i + 1 < p.Length; i++)
                {
                    XYZ a = p[0] - o, b = p[i] - o, c = p[i + 1] - o;
                    double v = a.DotProduct(b.CrossProduct(c)) / 6;
                    vol += v;
                    cx += v * (a.X + b.X + c.X) / 4; cy += v * (a.Y + b.Y + c.Y) / 4; cz += v * (a.Z + b.Z + c.Z) / 4;
                }
            if (Math.Abs(vol) < 1e-15)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to calculate the centroid of the solid.");
            return o + new XYZ(cx / vol, cy / vol, cz / vol);
        }

        public BoundingBoxXYZ GetBoundingBox() =>
            Polygons.Count == 0 ? new BoundingBoxXYZ() : PolyMath.Box(Polygons.SelectMany(p => p));

        /// <summary>
        /// options is ignored, so the result is always the segments inside the solid; Revit's
        /// SolidCurveIntersectionOptions can also ask for the segments outside through its
        /// ResultType.
        /// </summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.", "curve");
            var segments = new List<Curve>();
            if (curve is Line line) Clip(line.GetEndPoint(0), line.GetEndPoint(1), segments);
            else
            {
                // Other curves are followed as their tessellation; the pieces come back as lines.
                var pts = curve.Tessellate();
                for (int i = 0; i + 1 < pts.Count; i++) Clip(pts[i], pts[i + 1], segments);
            }
            return new SolidCurveIntersection(segments);
        }

        /// <summary>Adds the runs of segment a–b inside the solid to output.</summary>
        private void Clip(XYZ a, XYZ b, List<Curve> output)
        {
            double len = a.DistanceTo(b);
            if (len < 1e-12) return;
            XYZ dir = (b - a) / len;
            var cuts = new List<double> { 0, len };
            foreach (var poly in Polygons)
            {
                XYZ n = PolyMath.Newell(poly);
                if (n.GetLength() < 1e-15) continue;
                n = n.Normalize();
                double den = n.DotProduct(dir);
                if (Math.Abs(den) < 1e-12) continue; // parallel: the crossings of its neighbours bound the run
                double t = n.DotProduct(poly[0] - a) / den;
                if (t <= 1e-9 || t >= len - 1e-9) continue;
                if (PolyMath.ContainsInPlane(poly, n, a + dir * t, 1e-7)) cuts.Add(t);
            }
            cuts.Sort();
            var distinct = new List<double>();
            foreach (var t in cuts) if (distinct.Count == 0 || t - distinct[^1] > 1e-9) distinct.Add(t);
            double? runStart = null;
            for (int i = 0; i + 1 < distinct.Count; i++)
            {
                double mid = (distinct[i] + distinct[i + 1]) / 2;
                bool inside = PolyMath.Winding(Polygons, a + dir * mid) > 0.49; // on a face counts as inside
                if (inside) runStart ??= distinct[i];
                else if (runStart.HasValue) { Emit(a, dir, runStart.Value, distinct[i], output); runStart = null; }
            }
            if (runStart.HasValue) Emit(a, dir, runStart.Value, distinct[^1], output);
        }

        private static void Emit(XYZ a, XYZ dir, double t0, double t1, List<Curve> output)
        {
            if (t1 - t0 < Line.ShortCurveTolerance) return;
            output.Add(Line.CreateBound(a + dir * t0, a + dir * t1));
        }
    }

    /// <summary>Options for IntersectWithCurve; the stand-in gives the segments inside the solid, Revit's default.</summary>
    public class SolidCurveIntersectionOptions : APIObject { }

    public class SolidCurveIntersection : APIObject
    {
        private readonly List<Curve> _segments;
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }

    public class SolidOptions : APIObject
    {
        /// <summary>
        /// graphicsStyleId is dropped here and no GraphicsStyleId property exists, unlike Revit's
        /// SolidOptions, which keeps and exposes both ids.
        /// </summary>
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; }
        public ElementId MaterialId { get; }
    }
}
