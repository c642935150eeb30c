// Stand-in for Revit: GeometryObject and the containers an element's geometry comes in (GeometryElement, GeometryInstance).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GeometryObject : APIObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_objects.Select(o => GeometryTransforms.Transformed(o, transform)));

        public BoundingBoxXYZ GetBoundingBox()
        {
            var pts = new List<XYZ>();
            foreach (var o in _objects)
            {
                if (o is Solid s) pts.AddRange(s.Polygons.SelectMany(p => p));
                else if (o is Curve c) pts.AddRange(c.Tessellate());
                else if (o is GeometryInstance gi) { var b = gi.GetInstanceGeometry().GetBoundingBox(); if (b != null) { pts.Add(b.Min); pts.Add(b.Max); } }
            }
            return pts.Count == 0 ? null : PolyMath.Box(pts);
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbol;
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbol = symbolGeometry; Transform = transform; }

        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbol;
        public GeometryElement GetInstanceGeometry() => _symbol.GetTransformed(Transform);
    }

    internal static class GeometryTransforms
    {
        /// <summary>
        /// Objects of any other kind, such as a Mesh, come back unmoved, whereas Revit's
        /// GetTransformed transforms all the geometry it holds.
        /// </summary>
        internal static GeometryObject Transformed(GeometryObject o, Transform t) => o switch
        {
            Solid s => SolidUtils.CreateTransformed(s, t),
            Curve c => c.CreateTransformed(t),
            GeometryInstance gi => new GeometryInstance(gi.GetSymbolGeometry(), t.Multiply(gi.Transform)),
            GeometryElement ge => ge.GetTransformed(t),
            _ => o,
        };
    }
}
