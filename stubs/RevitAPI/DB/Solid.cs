// Stand-in for Revit: Autodesk.Revit.DB.Solid, a closed polyhedron held as planar polygons.
// Each polygon's vertices run counter-clockwise seen from outside (right-hand rule gives the outward normal).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<XYZ[]> polygons) { Polygons = polygons.ToList(); }

        /// <summary>The boundary polygons, outward-wound.</summary>
        internal List<XYZ[]> Polygons { get; }
    }

    public class GeometryObject
    {
    }
}
