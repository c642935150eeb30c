/*
 * Measures and probes Revit solids, mainly terrain, and rebuilds them as tessellated shapes.
 * WorldBounds turns a solid's own bounding box into world extents. Each vertical probe
 * (CrossesVertically, IsOverTerrain, TryTerrainHeight) first rejects points outside those XY
 * extents, then intersects the solid with a vertical line spanning its Z extent plus 10 at each
 * end. SamplePoints and InteriorPoints produce the XY points such probes consume: points along
 * boundary curves, and grid points inside a polygon outline. StripMaterials and Rebuild both feed
 * triangulated faces to a TessellatedShapeBuilder; Rebuild retries through CollectFaces,
 * TryPolygon and vertex welding at growing tolerances, while StripMaterials returns the input
 * solid when rebuilding fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;

namespace IXNENO.Tool.Engine;

/// <summary>
/// Stateless: every member is static and no fields are shared, so calls may happen in any order.
/// </summary>
internal static class SolidTools
{
    /// <summary>Bounding box of a solid in WORLD coordinates.</summary>
    /// <remarks>
    /// Solid.GetBoundingBox() carries its own transform, so its Min/Max are not necessarily world
    /// coordinates. This helper transforms all eight corners so the result is uniformly in world feet.
    /// </remarks>
    public static WorldBox WorldBounds(Solid solid, string? label)
    {
        // bb.Min and bb.Max are in the box's local frame, and bb.Transform maps them to world; a
        // null transform is treated as identity.
        var bb = solid.GetBoundingBox();
        Transform t = bb.Transform ?? Transform.Identity;

        // Starting at opposite infinities lets the first transformed corner set both min and max
        // on every axis.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;

        // Transform the 8 corners; for an identity transform this collapses to Min/Max directly.
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose Min or Max for X, Y and Z, so i=0 is the Min corner, i=5
            // (binary 101) is (Max.X, Min.Y, Max.Z), and i=7 is the Max corner; each of the eight
            // corners is visited once.
            var c = new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                            (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                            (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
            // Under a rotation the world extremes can come from any corner, which is why all eight
            // are transformed rather than only Min and Max.
            var w = t.OfPoint(c);
            if (w.X < minX) minX = w.X;
            if (w.X > maxX) maxX = w.X;
            if (w.Y < minY) minY = w.Y;
            if (w.Y > maxY) maxY = w.Y;
            if (w.Z < minZ) minZ = w.Z;
            if (w.Z > maxZ) maxZ = w.Z;
        }

        // Passing null as label silences this log; every call inside this class passes null.
        if (!t.IsIdentity && label != null)
        {
            Log.Info($"IXNENO: {label} bbox transform not identity " +
                     $"(local Z {bb.Min.Z:0.###}..{bb.Max.Z:0.###} ft, world Z {minZ:0.###}..{maxZ:0.###} ft).");
        }

        return new WorldBox(minX, maxX, minY, maxY, minZ, maxZ);
    }

    /// <summary>
    /// Collects solids from the element's fine-detail geometry one level deep: those directly in
    /// the geometry and those inside GeometryInstance objects, taken from GetInstanceGeometry.
    /// Returns an empty list, never null, when the element has no geometry.
    /// </summary>
    public static List<Solid> GetAllSolids(Element element)
    {
        var solids = new List<Solid>();
        var opts = new Options { DetailLevel = ViewDetailLevel.Fine };
        var geom = element.get_Geometry(opts);
        if (geom == null) return solids;
        foreach (GeometryObject obj in geom)
        {
            if (obj is Solid s && s.Volume > 0) solids.Add(s);
            else if (obj is GeometryInstance gi)
            {
                foreach (GeometryObject go in gi.GetInstanceGeometry())
                    if (go is Solid s2 && s2.Volume > 0) solids.Add(s2);
            }
        }
        return solids;
    }

    /// <summary>Returns the largest-volume geometry solid of the element.</summary>
    public static Solid GetLargestSolid(Element element)
    {
        // Same traversal as GetAllSolids, but only the running best is kept; ties keep the first
        // solid met because the comparison is strict.
        var opts = new Options { DetailLevel = ViewDetailLevel.Fine };
        var geom = element.get_Geometry(opts);
        double bestVol = -1;
        Solid best = null;
        // Returns null when the element has no geometry, and likewise when no solid was picked,
        // since best stays null.
        if (geom == null) return null;
        foreach (GeometryObject obj in geom)
        {
            if (obj is Solid s && s.Volume > 0)
            {
                if (s.Volume > bestVol) { bestVol = s.Volume; best = s; }
            }
            else if (obj is GeometryInstance gi)
            {
                foreach (GeometryObject go in gi.GetInstanceGeometry())
                    if (go is Solid s2 && s2.Volume > 0 && s2.Volume > bestVol) { bestVol = s2.Volume; best = s2; }
            }
        }
        return best;
    }

    /// <summary>True if a vertical line at any sample point along the footprint boundary pierces the
    /// terrain solid. The line spans the terrain's world Z extent plus a margin.</summary>
    public static bool CrossesVertically(Solid terrain, IList<Curve> boundary, out string? note)
    {
        note = null;
        // World extents are computed once per call and reused for every sample point.
        var tb = WorldBounds(terrain, null);
        var opts = new SolidCurveIntersectionOptions();
        foreach (var curve in boundary)
        {
            // One step per 3.2808 units of curve length, clamped to 1..40. A 10-unit edge gives
            // ceil(3.05)=4 steps, i.e. five points at normalized parameters 0, 0.25, 0.5, 0.75 and
            // 1; any edge longer than about 131 units is capped at 40 steps.
            int steps = (int)Math.Max(1, Math.Min(40, Math.Ceiling(curve.Length / 3.2808)));
            for (int i = 0; i <= steps; i++)
            {
                // The true flag means normalized parameters, so 0 and 1 are the curve ends, and
                // corners shared by consecutive curves are sampled twice.
                var p = curve.Evaluate(i / (double)steps, true);
                // Points outside the terrain's world XY extents cannot hit it, so they are skipped
                // without a kernel call.
                if (p.X < tb.MinX || p.X > tb.MaxX || p.Y < tb.MinY || p.Y > tb.MaxY) continue;
                try
                {
                    // The 10-unit margin below MinZ and above MaxZ makes the line span the whole
                    // height of the solid at this XY.
                    var up = Line.CreateBound(new XYZ(p.X, p.Y, tb.MinZ - 10), new XYZ(p.X, p.Y, tb.MaxZ + 10));
                    var res = terrain.IntersectWithCurve(up, opts);
                    // The first hit ends the test; later points and curves are not probed.
                    if (res != null && res.SegmentCount > 0) return true;
                }
                catch (Exception ex)
                {
                    // Exact test unavailable for this terrain element; the footprint box counts as crossing.
                    note = "exact terrain test unavailable (" + ex.Message + "); footprint box used";
                    return true;
                }
            }
        }
        // Also false for an empty boundary, or when every sample lies outside the terrain's XY
        // extents.
        return false;
    }

    /// <summary>
    /// Uses the same step rule as CrossesVertically, so it yields the same points that test probes,
    /// including repeated points where consecutive curves meet.
    /// </summary>
    public static List<XYZ> SamplePoints(IList<Curve> boundary)
    {
        var points = new List<XYZ>();
        foreach (var curve in boundary)
        {
            int steps = (int)Math.Max(1, Math.Min(40, Math.Ceiling(curve.Length / 3.2808)));
            for (int i = 0; i <= steps; i++) points.Add(curve.Evaluate(i / (double)steps, true));
        }
        return points;
    }

    public static List<XYZ> InteriorPoints(IList<XYZ> outline, int n)
    {
        var generated = new List<XYZ>();
        // Fewer than three vertices cannot enclose an area; an n of zero or less also yields an
        // empty list, because the grid loops never run.
        if (outline.Count < 3) return generated;
        double minX = outline.Min(p => p.X), maxX = outline.Max(p => p.X);
        double minY = outline.Min(p => p.Y), maxY = outline.Max(p => p.Y);
        for (int xi = 0; xi < n; xi++)
        for (int yi = 0; yi < n; yi++)
        {
            // Cell centres of an n-by-n grid over the outline's bounding box; with n=2 over X from
            // 0 to 10, x takes 2.5 and 7.5.
            double x = minX + (maxX - minX) * (xi + 0.5) / n;
            double y = minY + (maxY - minY) * (yi + 0.5) / n;
            // Ray cast inside footprint outline.
            bool inside = false;
            // Even-odd rule: j trails i, so each pass tests the edge from outline[j] to
            // outline[i], starting with the closing edge from the last vertex back to the first.
            int j = outline.Count - 1;
            for (int i = 0; i < outline.Count; j = i++)
            {
                var oi = outline[i]; var oj = outline[j];
                // An edge counts only when it straddles the horizontal line at y; the strict
                // comparison on both ends counts a vertex lying exactly at y for just one of its
                // edges, and guarantees oj.Y differs from oi.Y, so the division below is never by
                // zero.
                if ((oi.Y > y) != (oj.Y > y))
                {
                    // xCross is where the edge meets that line; a crossing to the right of the
                    // point flips inside. For edge (0,0)-(0,10) at y=5, xCross is 0, so a point at
                    // x=-1 flips.
                    double xCross = (oj.X - oi.X) * (y - oi.Y) / (oj.Y - oi.Y) + oi.X;
                    if (x < xCross) inside = !inside;
                }
            }
            // Z is always 0: only the outline's X and Y are used, so the results are plan
            // positions.
            if (inside) generated.Add(new XYZ(x, y, 0));
        }
        return generated;
    }

    /// <summary>True if a vertical line at this XY crosses the terrain solid (ray-cast footprint test).</summary>
    public static bool IsOverTerrain(Solid terrain, XYZ p)
    {
        // Extents are recomputed on every call, unlike CrossesVertically, which computes them once
        // for all its samples.
        var tb = WorldBounds(terrain, null);
        if (p.X < tb.MinX || p.X > tb.MaxX || p.Y < tb.MinY || p.Y > tb.MaxY) return false;
        try
        {
            var up = Line.CreateBound(new XYZ(p.X, p.Y, tb.MinZ - 10), new XYZ(p.X, p.Y, tb.MaxZ + 10));
            var res = terrain.IntersectWithCurve(up, new SolidCurveIntersectionOptions());
            return res != null && res.SegmentCount > 0;
        }
        catch (Exception) { return true; } // conservative: don't attach if we can't check
    }

    /// <summary>Topmost terrain surface Z over a world XY point, or false if no terrain is under it.</summary>
    public static bool TryTerrainHeight(IList<Solid> terrains, double x, double y, out double z)
    {
        // z starts at negative infinity so the first segment top always replaces it; when nothing
        // is found, z stays there and the result is false.
        z = double.NegativeInfinity;
        bool found = false;
        foreach (var solid in terrains)
        {
            var tb = WorldBounds(solid, null);
            // Each solid whose XY extents contain the point is probed on its own, and the highest
            // value over all of them is kept.
            if (x < tb.MinX || x > tb.MaxX || y < tb.MinY || y > tb.MaxY) continue;
            try
            {
                var up = Line.CreateBound(new XYZ(x, y, tb.MinZ - 10), new XYZ(x, y, tb.MaxZ + 10));
                var res = solid.IntersectWithCurve(up, new SolidCurveIntersectionOptions());
                if (res == null) continue;
                for (int i = 0; i < res.SegmentCount; i++)
                {
                    var seg = res.GetCurveSegment(i);
                    // Each segment is a run of the vertical line inside the solid, and its higher
                    // endpoint is where the line leaves it; two stacked terrain solids with tops
                    // at 12 and 30 give z = 30.
                    double segTop = Math.Max(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                    z = Math.Max(z, segTop);
                    found = true;
                }
            }
            catch (Exception ex) { Log.Warn($"IXNENO: terrain height probe failed at ({x:0.###}, {y:0.###}) ft. {ex.Message}"); }
        }
        return found;
    }

    /// <summary>
    /// Re-tessellates a terrain solid's faces into a clean TessellatedFace solid. Per-face material
    /// assignments are dropped in the rebuild. Falls back to the original solid on any failure
    /// so the caller never loses geometry.
    /// </summary>
    public static Solid StripMaterials(Solid solid)
    {
        try
        {
            var builder = new TessellatedShapeBuilder();
            // The argument false opens the face set without requiring it to form a closed volume.
            builder.OpenConnectedFaceSet(false);

            foreach (Face face in solid.Faces)
            {
                // Every kernel triangle becomes its own TessellatedFace carrying InvalidElementId,
                // which is how per-face materials are lost.
                Mesh mesh = face.Triangulate();
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    MeshTriangle tri = mesh.get_Triangle(i);
                    var pts = new List<XYZ> { tri.get_Vertex(0), tri.get_Vertex(1), tri.get_Vertex(2) };
                    builder.AddFace(new TessellatedFace(pts, ElementId.InvalidElementId));
                }
            }

            builder.CloseConnectedFaceSet();
            builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            // Salvage lets the builder return what it can, possibly a mesh rather than a solid,
            // instead of failing; the check below handles that outcome.
            builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
            builder.Build();

            var result = builder.GetBuildResult();
            var geoms = result.GetGeometricalObjects();
            // Only the first geometric object is examined; if it is not a Solid, the input is
            // returned unchanged.
            if (geoms.Count > 0 && geoms[0] is Solid rebuilt) return rebuilt;

            Log.Warn("IXNENO: terrain re-tessellation produced a mesh, not a solid; using original terrain solid.");
            return solid;
        }
        catch (Exception ex)
        {
            Log.Warn("IXNENO: StripMaterials failed, using original terrain solid. " + ex.Message);
            return solid;
        }
    }

    /// <summary>
    /// Rebuilds a solid as a closed tessellated solid from its faces, optionally welding nearby
    /// vertices and dropping sliver faces. Several tolerances are tried in turn; if none yields a
    /// solid, null is returned and the last reason is reported in the note.
    /// </summary>
    public static Solid Rebuild(Solid solid, ElementId materialId, out string? note)
    {
        note = null;
        // Attempts run from strictest to loosest: no welding with planar polygons, welding at
        // 0.004 with polygons, then welding at 0.004 and 0.012 with triangles only; the first
        // positive-volume solid wins.
        var attempts = new[]
        {
            (eps: 0d, polygons: true),
            (eps: 0.004, polygons: true),
            (eps: 0.004, polygons: false),
            (eps: 0.012, polygons: false),
        };
        // Holds the reason from the latest failed attempt; the caller sees it in note when every
        // attempt fails.
        string lastReason = "the kernel could not close the shell";
        foreach (var attempt in attempts)
        {
            try
            {
                // Faces are collected afresh from the input solid each time, so welding from one
                // attempt never carries into the next.
                var faces = CollectFaces(solid, attempt.polygons, out int polygonFaces, out int triangleFaces);
                int moved = 0, dropped = 0;
                if (attempt.eps > 0)
                {
                    // Points go to VertexWelder.Weld as X, Y, Z arrays and come back as XYZ; moved
                    // and dropped give the counts later shown in the note.
                    faces = VertexWelder.Weld(faces.Select(f => f.Select(p => new[] { p.X, p.Y, p.Z }).ToList()).ToList(),
                                              attempt.eps, out moved, out dropped)
                        .Select(f => f.Select(q => new XYZ(q[0], q[1], q[2])).ToList()).ToList();
                    // A polygon attempt whose welding changed nothing would rebuild the first
                    // attempt's faces exactly, so it is skipped; triangle-only attempts still
                    // build, since their face sets differ.
                    if (moved == 0 && dropped == 0 && attempt.polygons) { lastReason = "nothing to merge"; continue; }
                }
                var builder = new TessellatedShapeBuilder();
                builder.OpenConnectedFaceSet(false);
                foreach (var pts in faces) builder.AddFace(new TessellatedFace(pts, materialId));
                builder.CloseConnectedFaceSet();
                builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                // Abort, unlike the Salvage used in StripMaterials, gives no partial result, so
                // only a genuine Solid outcome passes the check below.
                builder.Fallback = TessellatedShapeBuilderFallback.Abort;
                builder.Build();
                var result = builder.GetBuildResult();
                if (result.Outcome != TessellatedShapeBuilderOutcome.Solid)
                {
                    lastReason = "the kernel could not close the shell";
                    continue;
                }
                foreach (var obj in result.GetGeometricalObjects())
                    if (obj is Solid rebuilt && rebuilt.Volume > 0)
                    {
                        // Example: 6 planar faces read as polygons plus 0 triangles give "6 flat
                        // faces + 0 triangles"; with eps 0.004 the suffix shows 0.004 * 304.8 =
                        // 1.2192, printed as 1.2 mm.
                        note = attempt.polygons
                            ? $"{polygonFaces} flat faces + {triangleFaces} triangles"
                            : $"{faces.Count} triangles";
                        if (attempt.eps > 0)
                            note += $", merged {moved} points within {attempt.eps * 304.8:0.#} mm, dropped {dropped} sliver faces";
                        return rebuilt;
                    }
                lastReason = "the kernel returned no solid";
            }
            catch (Exception ex) { lastReason = ex.Message; }
        }
        // Every attempt failed, so callers must handle a null result and read the reason from
        // note.
        note = lastReason;
        return null;
    }

    /// <summary>Enumerates the shell's faces; when asked, planar faces ride as their own boundary
    /// polygon (oriented outward) instead of as kernel triangles.</summary>
    private static List<List<XYZ>> CollectFaces(Solid solid, bool asPolygons, out int polygons, out int triangles)
    {
        polygons = 0; triangles = 0;
        var faces = new List<List<XYZ>>();
        foreach (Face face in solid.Faces)
        {
            // A planar face becomes one polygon only when TryPolygon accepts it; otherwise, and
            // for every curved face, the kernel's triangles are used.
            if (asPolygons && face is PlanarFace pf && TryPolygon(pf, out var pts))
            {
                faces.Add(pts);
                polygons++;
                continue;
            }
            Mesh mesh = face.Triangulate();
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle tri = mesh.get_Triangle(i);
                faces.Add(new List<XYZ> { tri.get_Vertex(0), tri.get_Vertex(1), tri.get_Vertex(2) });
                triangles++;
            }
        }
        return faces;
    }

    /// <summary>Reads a single-loop planar face as its boundary polygon, reversed where needed so
    /// that its winding agrees with the face normal.</summary>
    private static bool TryPolygon(PlanarFace face, out List<XYZ> points)
    {
        points = null;
        var loops = face.GetEdgesAsCurveLoops();
        if (loops == null || loops.Count != 1) return false; // holes need a triangle split
        var outline = new List<XYZ>();
        foreach (Curve curve in loops[0])
        {
            // Tessellate yields points from start to end; each curve's last point is skipped
            // because it begins the next curve, and AddDistinct drops any remaining repeats.
            var steps = curve.Tessellate();
            for (int i = 0; i < steps.Count - 1; i++) AddDistinct(outline, steps[i]);
        }
        // The last point can still coincide with the first when the loop ends back at its start,
        // so it is removed to keep the polygon from repeating a vertex.
        if (outline.Count > 1 && outline[0].DistanceTo(outline[^1]) < 1e-6) outline.RemoveAt(outline.Count - 1);
        if (outline.Count < 3) return false;
        double vx = 0, vy = 0, vz = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            var p = outline[i];
            var q = outline[(i + 1) % outline.Count];
            // Newell's method: these sums give a vector normal to the polygon that follows its
            // winding. For the square (0,0,0), (1,0,0), (1,1,0), (0,1,0), only the third edge
            // contributes to vz, (1-0)*(1+1) = 2, so a counter-clockwise plan loop points +Z.
            vx += (p.Y - q.Y) * (p.Z + q.Z);
            vy += (p.Z - q.Z) * (p.X + q.X);
            vz += (p.X - q.X) * (p.Y + q.Y);
        }
        var n = face.FaceNormal;
        // If that square's FaceNormal were (0,0,-1), the dot product would be -2 and its points
        // would be reversed.
        if (vx * n.X + vy * n.Y + vz * n.Z < 0) outline.Reverse();
        points = outline;
        return true;
    }

    private static void AddDistinct(List<XYZ> pts, XYZ p)
    {
        // Only the last kept point is compared, so repeats that are not consecutive remain in the
        // list.
        if (pts.Count > 0 && pts[^1].DistanceTo(p) < 1e-6) return;
        pts.Add(p);
    }
}
