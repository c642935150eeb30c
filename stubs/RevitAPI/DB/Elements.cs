// Stand-in for Revit: Element and the element classes the add-in touches (DirectShape, Material, Level, views, curves, Toposolid ...).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element : APIObject
    {
        private readonly Dictionary<BuiltInParameter, Parameter> _parameters = new();
        private string _name = "";

        internal Element(Document document, BuiltInCategory category)
        {
            Document = document;
            BuiltInCategoryId = category;
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; }
        internal BuiltInCategory BuiltInCategoryId { get; set; }
        public Category Category => Category.Get(BuiltInCategoryId);
        public virtual string Name { get => _name; set => _name = value ?? ""; }

        public ElementId CreatedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => RequireParameter(BuiltInParameter.PHASE_CREATED).Set(value);
        }

        public ElementId DemolishedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => RequireParameter(BuiltInParameter.PHASE_DEMOLISHED).Set(value);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) => _parameters.TryGetValue(parameterId, out var p) ? p : null;

        /// <summary>
        /// Only the null check looks at the options: the detail level, view and other settings that
        /// shape Revit's result make no difference here.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            var objects = GeometryObjects();
            return objects == null ? null : new GeometryElement(objects);
        }

        internal virtual IEnumerable<GeometryObject> GeometryObjects() => null;

        internal Parameter AddParameter(BuiltInParameter id, StorageType type)
        {
            var p = new Parameter(this, type);
            _parameters[id] = p;
            return p;
        }

        private Parameter RequireParameter(BuiltInParameter id) =>
            get_Parameter(id) ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element has no such parameter.");

        /// <summary>Model elements carry a Mark and the phases they were created and demolished in.</summary>
        internal void AddModelParameters()
        {
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            AddParameter(BuiltInParameter.PHASE_CREATED, StorageType.ElementId).SetValue(Document.CurrentPhaseId);
            AddParameter(BuiltInParameter.PHASE_DEMOLISHED, StorageType.ElementId).SetValue(ElementId.InvalidElementId);
        }

        internal void Modify() => Document.EnsureModifiable();
    }

    public class Parameter : APIObject
    {
        private object _value;
        internal Parameter(Element element, StorageType type)
        {
            Element = element; StorageType = type;
            _value = type == StorageType.ElementId ? ElementId.InvalidElementId : null;
        }

        public Element Element { get; }
        public StorageType StorageType { get; }

        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)_value : ElementId.InvalidElementId;

        public bool Set(string value) => SetChecked(StorageType.String, value);
        public bool Set(ElementId value) => SetChecked(StorageType.ElementId, value ?? ElementId.InvalidElementId);

        private bool SetChecked(StorageType type, object value)
        {
            Element.Modify();
            if (type != StorageType) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter's storage type does not match.");
            _value = value;
            return true;
        }

        internal void SetValue(object value) => _value = value;
    }

    public class DirectShape : Element
    {
        private readonly List<GeometryObject> _shape = new();
        private DirectShape(Document doc, BuiltInCategory category) : base(doc, category) { AddModelParameters(); }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (!IsValidCategoryId(categoryId, document))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category id is not valid for a DirectShape.", "categoryId");
            return document.AddElement(new DirectShape(document, (BuiltInCategory)categoryId.Value));
        }

        public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
            categoryId != null && Category.Get((BuiltInCategory)categoryId.Value) is Category c && c.CategoryType == CategoryType.Model
            && c.BuiltInCategory is not (BuiltInCategory.OST_Lines or BuiltInCategory.OST_Views or BuiltInCategory.OST_Levels or BuiltInCategory.OST_Materials
                or BuiltInCategory.OST_Phases or BuiltInCategory.OST_SketchPlanes or BuiltInCategory.OST_SiteProperty);

        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public void SetShape(IList<GeometryObject> shape)
        {
            Modify();
            if (shape == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("shape");
            if (shape.Any(g => g == null || g is Face || g is Edge))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The shape holds geometry a DirectShape cannot take.", "shape");
            _shape.Clear();
            _shape.AddRange(shape);
        }

        public void SetName(string name) { Modify(); Name = name; }

        internal override IEnumerable<GeometryObject> GeometryObjects() => _shape;
    }

    public class Material : Element
    {
        private Color _color = new Color(127, 127, 127);
        private int _transparency;
        private Material(Document doc, string name) : base(doc, BuiltInCategory.OST_Materials) { Name = name; }

        public static ElementId Create(Document document, string name)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.", "name");
            if (document.AllElements.OfType<Material>().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use for a material.", "name");
            return document.AddElement(new Material(document, name)).Id;
        }

        public Color Color
        {
            get => _color;
            set { Modify(); _color = value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("value"); }
        }

        public int Transparency
        {
            get => _transparency;
            set
            {
                Modify();
                if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Transparency must be 0 to 100.", "value");
                _transparency = value;
            }
        }
    }

    public class Level : Element
    {
        internal Level(Document doc, double elevation) : base(doc, BuiltInCategory.OST_Levels) { ProjectElevation = elevation; }

        /// <summary>Elevation above the project base point, which sits at the internal origin here.</summary>
        public double ProjectElevation { get; }
    }

    public class Phase : Element
    {
        internal Phase(Document doc, string name) : base(doc, BuiltInCategory.OST_Phases) { Name = name; }
    }

    public class SketchPlane : Element
    {
        private readonly Plane _plane;
        private SketchPlane(Document doc, Plane plane) : base(doc, BuiltInCategory.OST_SketchPlanes) { _plane = plane; }

        public static SketchPlane Create(Document document, Plane plane)
        {
            if (document == null || plane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(document == null ? "document" : "plane");
            return document.AddElement(new SketchPlane(document, plane));
        }

        public Plane GetPlane() => _plane;
    }

    public class ReferencePlane : Element
    {
        internal ReferencePlane(Document doc, XYZ bubbleEnd, XYZ normal) : base(doc, BuiltInCategory.OST_CLines)
        {
            BubbleEnd = bubbleEnd; Normal = normal; Name = "Reference Plane";
        }

        public XYZ BubbleEnd { get; }
        public XYZ Normal { get; }
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
    }

    public abstract class CurveElement : Element
    {
        private Curve _curve;
        internal CurveElement(Document doc, Curve curve) : base(doc, BuiltInCategory.OST_Lines) { _curve = curve; }

        public Curve GeometryCurve
        {
            get => _curve;
            set { Modify(); _curve = value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("value"); }
        }

        internal override IEnumerable<GeometryObject> GeometryObjects() => new GeometryObject[] { _curve };
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Document doc, Curve curve) : base(doc, curve)
        {
            Name = "Model Lines"; AddModelParameters();
        }
    }

    /// <summary>The add-in's boundary filter names detail curves; nothing in the stand-in makes one.</summary>
    public class DetailCurve : CurveElement
    {
        private DetailCurve(Document doc, Curve curve) : base(doc, curve) { }
    }

    /// <summary>The add-in's boundary filter names property lines; nothing in the stand-in makes one.</summary>
    public class PropertyLine : Element
    {
        private PropertyLine(Document doc) : base(doc, BuiltInCategory.OST_SiteProperty) { }
    }

    /// <summary>Nothing draws or reads back overrides in the stand-in, so the settings are checked and not kept.</summary>
    public class OverrideGraphicSettings : APIObject
    {
        public OverrideGraphicSettings SetProjectionLineColor(Color color) => this;
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight)
        {
            if (lineWeight != -1 && (lineWeight < 1 || lineWeight > 16))
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The line weight must be 1 to 16, or -1 for no override.", "lineWeight");
            return this;
        }
    }

    public class View : Element
    {
        internal View(Document doc, string name, ViewType type) : base(doc, BuiltInCategory.OST_Views)
        {
            Name = name; ViewType = type;
            AddParameter(BuiltInParameter.VIEW_PHASE, StorageType.ElementId);
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; internal set; }

        /// <summary>
        /// Checks the transaction and the element id, then keeps nothing; in Revit the overrides
        /// are applied to the element in this view and can be read back with GetElementOverrides.
        /// </summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Modify();
            if (Document.GetElement(elementId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.", "elementId");
        }
    }

    public class ViewPlan : View
    {
        internal ViewPlan(Document doc, string name) : base(doc, name, ViewType.FloorPlan) { }
    }

    public class View3D : View
    {
        internal View3D(Document doc, string name) : base(doc, name, ViewType.ThreeD) { }
        public bool IsPerspective { get; internal set; }
    }

    public class Toposolid : Element
    {
        /// <summary>How far the flat bottom lies below the lowest point, in feet.</summary>
        internal const double Thickness = 1.0;
        private readonly Solid _solid;

        private Toposolid(Document doc, Solid solid) : base(doc, BuiltInCategory.OST_Toposolid)
        {
            _solid = solid; Name = "Toposolid"; AddModelParameters();
        }

        /// <summary>Nothing reads a toposolid's type or level back, so neither is kept.</summary>
        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            if (document == null || points == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(document == null ? "document" : "points");
            // The body's depth is always the fixed Thickness constant in this stub; in Revit a
            // toposolid's thickness comes from the structure of its type.
            var solid = TerrainMesh.Build(points, Thickness);
            return document.AddElement(new Toposolid(document, solid));
        }

        internal override IEnumerable<GeometryObject> GeometryObjects() => new GeometryObject[] { _solid };
    }

    /// <summary>Builds a toposolid's body: a Delaunay top over the points' plan positions, walls along the hull, a flat bottom.</summary>
    internal static class TerrainMesh
    {
        internal static Solid Build(IList<XYZ> input, double thickness)
        {
            // One point per plan position (the last height given wins).
            var pts = new List<XYZ>();
            foreach (var p in input)
            {
                int k = pts.FindIndex(q => Math.Abs(q.X - p.X) < 1e-6 && Math.Abs(q.Y - p.Y) < 1e-6);
                if (k >= 0) pts[k] = p; else pts.Add(p);
            }
            var hull = Hull(pts);
            if (hull.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The points must span an area in plan (three or more, not collinear).", "points");

            // Fan over the hull, then insert the other points one by one, then flip to Delaunay.
            var tris = new List<int[]>();
            for (int i = 1; i + 1 < hull.Count; i++) tris.Add(new[] { hull[0], hull[i], hull[i + 1] });
            foreach (int p in Enumerable.Range(0, pts.Count).Where(i => !hull.Contains(i))) Insert(pts, tris, p);
            Flip(pts, tris);

            double bottom = pts.Min(p => p.Z) - thickness;
            var polygons = tris.Select(t => new[] { pts[t[0]], pts[t[1]], pts[t[2]] }).ToList();
            // Walls along the boundary edges of the top (the hull, split at any point lying on it).
            var boundary = BoundaryLoop(tris);
            for (int i = 0; i < boundary.Count; i++)
            {
                XYZ a = pts[boundary[i]], b = pts[boundary[(i + 1) % boundary.Count]];
                polygons.Add(new[] { new XYZ(a.X, a.Y, bottom), new XYZ(b.X, b.Y, bottom), b, a });
            }
            polygons.Add(boundary.AsEnumerable().Reverse().Select(i => new XYZ(pts[i].X, pts[i].Y, bottom)).ToArray());
            return new Solid(polygons);
        }

        private static double Orient(XYZ a, XYZ b, XYZ c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>Convex hull in plan, counter-clockwise, without collinear points (monotone chain).</summary>
        private static List<int> Hull(List<XYZ> pts)
        {
            var order = Enumerable.Range(0, pts.Count).OrderBy(i => pts[i].X).ThenBy(i => pts[i].Y).ToList();
            if (order.Count < 3) return order;
            var h = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = h.Count;
                foreach (int i in order)
                {
                    while (h.Count >= start + 2 && Orient(pts[h[^2]], pts[h[^1]], pts[i]) <= 1e-12) h.RemoveAt(h.Count - 1);
                    h.Add(i);
                }
                h.RemoveAt(h.Count - 1);
                order.Reverse();
            }
            return h;
        }

        private static void Insert(List<XYZ> pts, List<int[]> tris, int p)
        {
            XYZ q = pts[p];
            for (int t = 0; t < tris.Count; t++)
            {
                int a = tris[t][0], b = tris[t][1], c = tris[t][2];
                double o1 = Orient(pts[a], pts[b], q), o2 = Orient(pts[b], pts[c], q), o3 = Orient(pts[c], pts[a], q);
                double e = 1e-9 * Orient(pts[a], pts[b], pts[c]);   // relative to the triangle: a point on an edge sits within roundoff of it
                if (o1 < -e || o2 < -e || o3 < -e) continue;
                tris.RemoveAt(t);
                // On an edge: split this triangle in two and the neighbour across that edge too.
                var edge = Math.Abs(o1) <= e ? (a, b, c) : Math.Abs(o2) <= e ? (b, c, a) : Math.Abs(o3) <= e ? (c, a, b) : ((int, int, int)?)null;
                if (edge is (int u, int v, int w))
                {
                    tris.Add(new[] { u, p, w }); tris.Add(new[] { p, v, w });
                    int n = tris.FindIndex(x => Has(x, v, u));
                    if (n >= 0)
                    {
                        int other = tris[n].First(x => x != u && x != v);
                        tris.RemoveAt(n);
                        tris.Add(new[] { v, p, other }); tris.Add(new[] { p, u, other });
                    }
                }
                else { tris.Add(new[] { a, b, p }); tris.Add(new[] { b, c, p }); tris.Add(new[] { c, a, p }); }
                return;
            }
        }

        /// <summary>Whether the triangle has the directed edge u->v.</summary>
        private static bool Has(int[] t, int u, int v) =>
            (t[0] == u && t[1] == v) || (t[1] == u && t[2] == v) || (t[2] == u && t[0] == v);

        private static void Flip(List<XYZ> pts, List<int[]> tris)
        {
            for (int round = 0; round < 1000; round++)
            {
                bool flipped = false;
                for (int t = 0; t < tris.Count && !flipped; t++)
                    for (int k = 0; k < 3 && !flipped; k++)
                    {
                        int u = tris[t][k], v = tris[t][(k + 1) % 3], w = tris[t][(k + 2) % 3];
                        int n = tris.FindIndex(x => Has(x, v, u));
                        if (n < 0) continue;
                        int o = tris[n].First(x => x != u && x != v);
                        if (!InCircle(pts[u], pts[v], pts[w], pts[o])) continue;
                        // Flip only if the quad u-o-v-w is convex, which the in-circle test implies for a valid pair.
                        if (Orient(pts[w], pts[u], pts[o]) <= 1e-12 || Orient(pts[o], pts[v], pts[w]) <= 1e-12) continue;
                        tris[t] = new[] { w, u, o };
                        tris[n] = new[] { o, v, w };
                        flipped = true;
                    }
                if (!flipped) return;
            }
        }

        private static bool InCircle(XYZ a, XYZ b, XYZ c, XYZ d)
        {
            double ax = a.X - d.X, ay = a.Y - d.Y, bx = b.X - d.X, by = b.Y - d.Y, cx = c.X - d.X, cy = c.Y - d.Y;
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
            double scale = (ax * ax + ay * ay + bx * bx + by * by + cx * cx + cy * cy);
            return det > 1e-12 * scale * scale;
        }

        /// <summary>The edges used by one triangle only, chained into the counter-clockwise outline.</summary>
        private static List<int> BoundaryLoop(List<int[]> tris)
        {
            var next = new Dictionary<int, int>();
            foreach (var t in tris)
                for (int k = 0; k < 3; k++)
                {
                    int u = t[k], v = t[(k + 1) % 3];
                    if (!tris.Any(x => Has(x, v, u))) next[u] = v;
                }
            var loop = new List<int>();
            int start = next.Keys.First(), cur = start;
            do { loop.Add(cur); cur = next[cur]; } while (cur != start && loop.Count <= next.Count);
            return loop;
        }
    }
}
