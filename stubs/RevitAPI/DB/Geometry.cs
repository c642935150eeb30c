// Stand-in for Revit: the faces, edges and meshes of a Solid (Face, PlanarFace, Edge, Mesh and their arrays).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Face : GeometryObject
    {
        internal readonly XYZ[] Polygon;
        internal Face(XYZ[] polygon) { Polygon = polygon; }

        public double Area => PolyMath.Area(Polygon);
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Faces here are single polygons, so this always yields one loop and GetEdgesAsCurveLoops
        /// one CurveLoop, while Revit gives one loop for each boundary of a face, inner loops of
        /// holes included.
        /// </summary>
        public EdgeArrayArray EdgeLoops =>
            new EdgeArrayArray(new[] { new EdgeArray(Enumerable.Range(0, Polygon.Length)
                .Select(i => new Edge(Polygon[i], Polygon[(i + 1) % Polygon.Length]))) });

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var pts = PolyMath.WithoutRepeats(Polygon, 1e-9);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
            var curves = new List<Curve>();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                if (a.DistanceTo(b) >= Line.ShortCurveTolerance) curves.Add(Line.CreateBound(a, b));
                else if (curves.Count > 0) curves[^1] = Line.CreateBound(curves[^1].GetEndPoint(0), b);
            }
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return new List<CurveLoop> { loop };
        }

        public Mesh Triangulate()
        {
            XYZ n = PolyMath.Newell(Polygon);
            var tris = PolyMath.Triangulate(Polygon, n);
            return new Mesh(Polygon.ToList(), tris);
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ[] polygon) : base(polygon)
        {
            FaceNormal = PolyMath.Newell(polygon).Normalize();
            Origin = polygon.Length > 0 ? polygon[0] : XYZ.Zero;
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
    }

    public class Edge : GeometryObject
    {
        private readonly XYZ _a, _b;
        internal Edge(XYZ a, XYZ b) { _a = a; _b = b; }

        public double ApproximateLength => _a.DistanceTo(_b);
        public Curve AsCurve() => Line.CreateBound(_a, _b);
        public IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
    }

    /// <summary>The body the read-only arrays share: a list their callers count and walk.</summary>
    public abstract class ItemArray<T> : APIObject, IEnumerable
    {
        private readonly List<T> _items;
        internal ItemArray(IEnumerable<T> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class FaceArray : ItemArray<Face> { internal FaceArray(IEnumerable<Face> items) : base(items) { } }

    public class EdgeArray : ItemArray<Edge> { internal EdgeArray(IEnumerable<Edge> items) : base(items) { } }

    public class EdgeArrayArray : ItemArray<EdgeArray> { internal EdgeArrayArray(IEnumerable<EdgeArray> items) : base(items) { } }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> _vertices;
        private readonly List<int[]> _triangles;
        internal Mesh(List<XYZ> vertices, List<int[]> triangles) { _vertices = vertices; _triangles = triangles; }

        public int NumTriangles => _triangles.Count;
        public IList<XYZ> Vertices => _vertices;
        public MeshTriangle get_Triangle(int index)
        {
            var t = _triangles[index];
            return new MeshTriangle(t.Select(i => _vertices[i]).ToArray());
        }
    }

    public class MeshTriangle : APIObject
    {
        private readonly XYZ[] _v;
        internal MeshTriangle(XYZ[] vertices) { _v = vertices; }
        public XYZ get_Vertex(int idx) => _v[idx];
    }
}
