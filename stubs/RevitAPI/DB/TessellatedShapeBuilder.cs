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
        Mesh = 2,
    }

    public enum TessellatedShapeBuilderFallback
    {
        Abort = 0,
        Salvage = 1,
        Mesh = 2,
    }

    public enum TessellatedShapeBuilderOutcome
    {
        Mesh = 1,
        Mixed = 2,
        Nothing = 3,
        Solid = 4,
        Sheet = 5,
    }

    /// <summary>One planar face given by its boundary loop(s) of vertices.</summary>
    public class TessellatedFace
    {
        private readonly List<IList<XYZ>> loops;

        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            if (outerLoopVertices == null) throw new ArgumentNullException(nameof(outerLoopVertices));
            loops = new List<IList<XYZ>> { outerLoopVertices.ToList() };
            MaterialId = materialId;
        }

        /// <summary>Loops of the face; the stand-in supports only the outer loop (no holes).</summary>
        public TessellatedFace(IList<IList<XYZ>> loopVertices, ElementId materialId)
        {
            if (loopVertices == null) throw new ArgumentNullException(nameof(loopVertices));
            loops = loopVertices.Select(l => (IList<XYZ>)l.ToList()).ToList();
            MaterialId = materialId;
        }

        public ElementId MaterialId { get; set; }

        public IList<IList<XYZ>> GetBoundaryLoops() => loops.Select(l => (IList<XYZ>)l.ToList()).ToList();

        internal List<IList<XYZ>> Loops => loops;
    }

    public class TessellatedShapeBuilder : IDisposable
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
        public ElementId GraphicsStyleId { get; set; }
        public string LogString { get; set; }
        public int LogInteger { get; set; }

        /// <summary>Whether a connected face set is open and accepts faces.</summary>
        public bool IsFaceSetOpen => openSet != null;

        public bool IsValidObject => true;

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
            return face.Loops.Count >= 1 && face.Loops.All(l => l != null && l.Count >= 3 && l.All(p => p != null));
        }

        public void CloseConnectedFaceSet()
        {
            if (openSet == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no open connected face set.");
            closedSets.Add(openSet);
            openSet = null;
        }

        public void CancelConnectedFaceSet() => openSet = null;

        /// <summary>Erases all face sets and any stored result.</summary>
        public void Clear()
        {
            closedSets.Clear();
            openSet = null;
            result = null;
        }

        /// <summary>Builds geometry from the closed face sets and stores the result; the face sets are kept.</summary>
        public void Build()
        {
            if (openSet != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connected face set is still open; close it before building.");

            bool invalid = false;
            bool allClosed = closedSets.Count > 0;
            var polygons = new List<XYZ[]>();
            var materials = new List<ElementId>();   // each polygon's face material, in step with polygons
            foreach (var set in closedSets)
            {
                var polys = new List<XYZ[]>();
                var mats = new List<ElementId>();
                foreach (var face in set)
                {
                    if (face.Loops.Count != 1) { invalid = true; allClosed = false; continue; } // holes not supported
                    polys.Add(face.Loops[0].ToArray());
                    mats.Add(face.MaterialId);
                }
                if (polys.Count < 4) { allClosed = false; invalid = true; continue; }

                double tol = Csg.Tolerance(polys);
                var kept = new List<int>();
                polys = Csg.Weld(polys, tol, out int dropped, kept);
                mats = kept.Select(k => mats[k]).ToList();
                if (dropped > 0) invalid = true;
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

                if (Csg.OpenEdgeCount(polys, tol) != 0) { allClosed = false; invalid = true; continue; }
                double volume = Csg.Volume(polys);
                if (Math.Abs(volume) <= tol) { allClosed = false; invalid = true; continue; }
                if (volume < 0)
                    polys = polys.Select(p => { var q = (XYZ[])p.Clone(); Array.Reverse(q); return q; }).ToList();
                polygons.AddRange(polys);
                materials.AddRange(planarMats);
            }

            var objects = new List<GeometryObject>();
            var outcome = TessellatedShapeBuilderOutcome.Nothing;
            if (allClosed && Target != TessellatedShapeBuilderTarget.Mesh)
            {
                var solid = new Solid(polygons);
                for (int i = 0; i < polygons.Count; i++)
                    if (materials[i] != null) solid.Materials[polygons[i]] = materials[i];
                objects.Add(solid);
                outcome = TessellatedShapeBuilderOutcome.Solid;
            }
            result = new TessellatedShapeBuilderResult(outcome, objects, invalid, closedSets.Count);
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

        public void Dispose() { }
    }

    public class TessellatedShapeBuilderResult : IDisposable
    {
        private List<GeometryObject> objects;
        private readonly int faceSets;

        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects, bool hasInvalidData, int faceSets)
        {
            Outcome = outcome;
            this.objects = objects;
            HasInvalidData = hasInvalidData;
            this.faceSets = faceSets;
        }

        /// <summary>What kinds of geometrical objects were built.</summary>
        public TessellatedShapeBuilderOutcome Outcome { get; }

        /// <summary>Whether some face set was inconsistent (open, degenerate faces, holes).</summary>
        public bool HasInvalidData { get; }

        /// <summary>True until GetGeometricalObjects has been called.</summary>
        public bool AreObjectsAvailable => objects != null;

        public bool IsValidObject => true;

        /// <summary>The built objects; only the first call succeeds.</summary>
        public IList<GeometryObject> GetGeometricalObjects()
        {
            if (objects == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The geometrical objects have already been taken from this result.");
            var r = objects;
            objects = null;
            return r;
        }

        public int GetNumberOfFaceSets() => faceSets;

        public void Dispose() { }
    }
}
