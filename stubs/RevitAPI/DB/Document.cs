// Stand-in for Revit: Autodesk.Revit.DB.Document (an in-memory element table) and Autodesk.Revit.Creation.Document (doc.Create).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document : APIObject
    {
        private readonly SortedDictionary<long, Element> _elements = new();
        private readonly Dictionary<XYZ[], ElementId> _paint = new(ReferenceEqualityComparer.Instance);
        private long _nextId = 1;

        internal readonly List<FailureMessage> PendingFailures = new();
        internal readonly List<ElementId> SelectedIds = new();
        internal Transaction OpenTransaction;

        internal Document(string title, bool isFamily = false)
        {
            Title = title;
            IsFamilyDocument = isFamily;
            Create = new Autodesk.Revit.Creation.Document(this);

            // What Revit's default project template brings: two phases, two levels, a plan and a 3-D view.
            AddElement(new Phase(this, "Existing"));
            var newConstruction = new Phase(this, "New Construction");
            AddElement(newConstruction);
            AddElement(new Level(this, 0.0) { Name = "Level 1" });
            AddElement(new Level(this, 10.0) { Name = "Level 2" });
            var plan = new ViewPlan(this, "Level 1");
            plan.get_Parameter(BuiltInParameter.VIEW_PHASE).SetValue(newConstruction.Id);
            AddElement(plan);
            var view3D = new View3D(this, "{3D}");
            view3D.get_Parameter(BuiltInParameter.VIEW_PHASE).SetValue(newConstruction.Id);
            AddElement(view3D);
            ActiveView = plan;
        }

        public Autodesk.Revit.Creation.Document Create { get; }
        public string Title { get; }
        public bool IsFamilyDocument { get; }
        /// <summary>
        /// Fixed at true in this stub; in Revit it turns false once the document has been closed.
        /// </summary>
        public bool IsValidObject => true;
        /// <summary>A transaction is open exactly while it is started: Start sets OpenTransaction, Commit and rollback clear it.</summary>
        public bool IsModifiable => OpenTransaction != null;

        /// <summary>The view shown in the (absent) UI; a new project starts in the "Level 1" floor plan.</summary>
        public View ActiveView { get; internal set; }

        public PhaseArray Phases => new PhaseArray(_elements.Values.OfType<Phase>());

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        /// <summary>
        /// Only checks that a transaction is open, and nothing is recomputed here; Revit also
        /// updates the model's geometry and dependent elements.
        /// </summary>
        public void Regenerate() => EnsureModifiable();

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            EnsureModifiable();
            if (face == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("face");
            if (!(GetElement(materialId) is Material))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The material id is not a material.", "materialId");
            if (!OwnsFace(elementId, face))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The face does not belong to the element.", "face");
            _paint[face.Polygon] = materialId;
        }

        public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
            face != null && OwnsFace(elementId, face) && _paint.TryGetValue(face.Polygon, out var m) ? m : ElementId.InvalidElementId;

        private bool OwnsFace(ElementId elementId, Face face)
        {
            var geometry = GetElement(elementId)?.get_Geometry(new Options());
            return geometry != null && Solids(geometry).Any(s => s.Polygons.Any(p => ReferenceEquals(p, face.Polygon)));
        }

        private static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            foreach (var o in geometry)
            {
                if (o is Solid s) yield return s;
                else if (o is GeometryInstance gi) foreach (var t in Solids(gi.GetSymbolGeometry())) yield return t;
            }
        }

        /// <summary>Posts a failure to the open transaction; the failures preprocessor sees it at Commit.</summary>
        public FailureMessageKey PostFailure(FailureMessage failure)
        {
            if (failure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("failure");
            EnsureModifiable();
            PendingFailures.Add(failure);
            return new FailureMessageKey(PendingFailures.Count);
        }

        public bool Equals(Document other) => ReferenceEquals(this, other);

        internal IEnumerable<Element> AllElements => _elements.Values;

        internal void EnsureModifiable()
        {
            if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        }

        /// <summary>Adds a new element under a fresh id. Outside the constructor a transaction must be open.</summary>
        internal T AddElement<T>(T element) where T : Element
        {
            if (ActiveView != null) EnsureModifiable();
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        internal ElementId CurrentPhaseId =>
            ActiveView?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() ?? ElementId.InvalidElementId;

        internal (Dictionary<long, Element> elements, Dictionary<XYZ[], ElementId> paint) Snapshot() =>
            (new Dictionary<long, Element>(_elements), new Dictionary<XYZ[], ElementId>(_paint, ReferenceEqualityComparer.Instance));

        internal void Restore((Dictionary<long, Element> elements, Dictionary<XYZ[], ElementId> paint) snapshot)
        {
            _elements.Clear();
            foreach (var kv in snapshot.elements) _elements[kv.Key] = kv.Value;
            _paint.Clear();
            foreach (var kv in snapshot.paint) _paint[kv.Key] = kv.Value;
        }
    }

    public class PhaseArray : ItemArray<Phase> { internal PhaseArray(IEnumerable<Phase> items) : base(items) { } }

    public class FailureMessageKey
    {
        internal FailureMessageKey(int key) { Key = key; }
        internal int Key { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            if (bubbleEnd == null || freeEnd == null || cutVec == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("bubbleEnd/freeEnd/cutVec");
            XYZ dir = freeEnd - bubbleEnd;
            if (dir.GetLength() < Line.ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The bubble end and free end are too close.", "freeEnd");
            XYZ normal = dir.CrossProduct(cutVec);
            if (normal.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The cut vector is parallel to the plane's direction.", "cutVec");
            return _doc.AddElement(new ReferencePlane(_doc, bubbleEnd, normal.Normalize()));
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            if (geometryCurve == null || sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(geometryCurve == null ? "geometryCurve" : "sketchPlane");
            var plane = sketchPlane.GetPlane();
            foreach (var p in geometryCurve.Tessellate())
                if (Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not lie in the sketch plane.", "geometryCurve");
            return _doc.AddElement(new ModelCurve(_doc, geometryCurve));
        }
    }
}
