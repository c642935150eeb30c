// Stand-in for Revit: Autodesk.Revit.DB.TessellatedShapeBuilder and its companions (TessellatedFace,
// TessellatedShapeBuilderResult and the Target / Fallback / Outcome enumerations), which build a
// solid from a set of planar polygonal faces. The stand-in builds a Solid when every face set is
// closed (after welding vertices closer than a tiny tolerance, every edge is used exactly twice, once
// in each direction); faces all wound inward are turned outward, and each built face keeps the
// material of the TessellatedFace it came from. It has no mesh or sheet geometry,
// so any other input gives the outcome Nothing with no objects, whatever the fallback.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget
    {
        Solid = 0,
        AnyGeometry = 1,
    }

    public enum TessellatedShapeBuilderFallback
    {
        Abort = 0,
        Salvage = 1,
    }

    public enum TessellatedShapeBuilderOutcome
    {
        Nothing = 3,
        Solid = 4,
    }

    /// <summary>One planar face given by its boundary loop of vertices (the stand-in has no holes).</summary>
    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            if (outerLoopVertices == null) throw new ArgumentNullException(nameof(outerLoopVertices));
            Vertices = outerLoopVertices.ToList();
            MaterialId = materialId;
        }

        public ElementId MaterialId { get; }

        internal List<XYZ> Vertices { get; }
    }

    public class TessellatedShapeBuilder
    {
        private readonly List<List<TessellatedFace>> closedSets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> openSet;
        private TessellatedShapeBuilderResult result;

        public TessellatedShapeBuilder()
        {
            Target = TessellatedShapeBuilderTarget.Solid;
            Fallback = TessellatedShapeBuilderFallback.Abort;
        }

        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }

        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (openSet != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connected face set is already open.");
            openSet = new List<TessellatedFace>();
        }

        public void AddFace(TessellatedFace face)
        {
            if (face == null) throw new ArgumentNullException(nameof(face));
            if (openSet == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is closed and faces cannot be added to it.");
            if (!DoesFaceHaveEnoughLoopsAndVertices(face))
                throw new ArgumentException("The 'face' does not have enough loops and/or vertices to be valid.", nameof(face));
            openSet.Add(face);
        }

        public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face)
        {
            if (face == null) throw new ArgumentNullException(nameof(face));
            return face.Vertices.Count >= 3 && face.Vertices.All(p => p != null);
        }

        public void CloseConnectedFaceSet()
        {
            if (openSet == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no open connected face set.");
            closedSets.Add(openSet);
            openSet = null;
        }

        /// <summary>Builds geometry from the closed face sets and stores the result; the face sets are kept.</summary>
        public void Build()
        {
            if (openSet != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connected face set is still open; close it before building.");

            bool allClosed = closedSets.Count > 0;
            var polygons = new List<XYZ[]>();
            var materials = new List<ElementId>();   // each polygon's face material, in step with polygons
            foreach (var set in closedSets)
            {
                var polys = new List<XYZ[]>();
                var mats = new List<ElementId>();
                foreach (var face in set)
                {
                    polys.Add(face.Vertices.ToArray());
                    mats.Add(face.MaterialId);
                }
                if (polys.Count < 4) { allClosed = false; continue; }

                double tol = Csg.Tolerance(polys);
                var kept = new List<int>();
                polys = Csg.Weld(polys, tol, kept);
                mats = kept.Select(k => mats[k]).ToList();
                // A face that is not flat becomes a fan of triangles so every polygon is planar.
                var planar = new List<XYZ[]>();
                var planarMats = new List<ElementId>();
                for (int j = 0; j < polys.Count; j++)
                {
                    var p = polys[j];
                    if (p.Length > 3 && Csg.PlanarityError(p) > tol)
                        for (int i = 1; i + 1 < p.Length; i++) { planar.Add(new[] { p[0], p[i], p[i + 1] }); planarMats.Add(mats[j]); }
                    else { planar.Add(p); planarMats.Add(mats[j]); }
                }
                polys = planar;

                if (Csg.OpenEdgeCount(polys, tol) != 0) { allClosed = false; continue; }
                double volume = Csg.Volume(polys);
                if (Math.Abs(volume) <= tol) { allClosed = false; continue; }
                if (volume < 0)
                    polys = polys.Select(p => { var q = (XYZ[])p.Clone(); Array.Reverse(q); return q; }).ToList();
                polygons.AddRange(polys);
                materials.AddRange(planarMats);
            }

            var objects = new List<GeometryObject>();
            var outcome = TessellatedShapeBuilderOutcome.Nothing;
            if (allClosed)
            {
                var solid = new Solid(polygons);
                for (int i = 0; i < polygons.Count; i++)
                    if (materials[i] != null) solid.Materials[polygons[i]] = materials[i];
                objects.Add(solid);
                outcome = TessellatedShapeBuilderOutcome.Solid;
            }
            result = new TessellatedShapeBuilderResult(outcome, objects);
        }

        /// <summary>The result of the last Build; the builder forgets it.</summary>
        public TessellatedShapeBuilderResult GetBuildResult()
        {
            if (result == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not been called, or its result was already taken.");
            var r = result;
            result = null;
            return r;
        }
    }

    public class TessellatedShapeBuilderResult
    {
        private List<GeometryObject> objects;

        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects)
        {
            Outcome = outcome;
            this.objects = objects;
        }

        /// <summary>What kinds of geometrical objects were built.</summary>
        public TessellatedShapeBuilderOutcome Outcome { get; }

        /// <summary>The built objects; only the first call succeeds.</summary>
        public IList<GeometryObject> GetGeometricalObjects()
        {
            if (objects == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The geometrical objects have already been taken from this result.");
            var r = objects;
            objects = null;
            return r;
        }
    }
}
