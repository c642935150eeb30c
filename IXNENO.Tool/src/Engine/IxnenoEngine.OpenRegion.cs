/*
 * Turns boundary segments and a terrain model into solid geometry for the height shield.
 * BuildMaxHeightPlane ear-clips the drawn loop into triangles with EarClip, has the terrain model
 * clip each triangle at the cap height, and extrudes every clipped piece into a thin plate; with
 * no loop it clips a box around the whole terrain instead. BuildOpenRegion unions one inward prism
 * per chord of the open lines, adds corner fills where the lines turn away, and trims the result
 * to the terrain footprint. ExtractPlanes thickens the kept faces of a solid into plates, and
 * ApplyEdgeOverride colours a DirectShape's edges in the active view. Single failing triangles,
 * corners or faces are logged and skipped, while unusable input raises IxnenoUserException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using IXNENO.Core.Logging;
using IXNENO.Tool.Models;
#pragma warning disable CS1591

namespace IXNENO.Tool.Engine
{
    public static partial class IxnenoEngine
    {
        /// <summary>Triangulate a single ring (either winding) into triangle index triples.</summary>
        // Simple ear-clipping for a single ring (no holes). A clockwise ring is reversed
        // first, so every triangle comes out counter-clockwise.
        private static List<int[]> EarClip(List<XYZ> p)
        {
            // With fewer than three points neither loop produces anything and an empty list is
            // returned; exactly three points give one triangle.
            int n = p.Count;
            List<int> cur = new List<int>();
            for (int i = 0; i < n; i++) cur.Add(i);
            // Shoelace sum of twice the signed area, positive for a counter-clockwise ring: the
            // square (0,0),(1,0),(1,1),(0,1) gives 0+1+1+0 = 2, so it is kept in order.
            double area2 = 0;
            for (int i = 0; i < n; i++)
            {
                XYZ a = p[i], b = p[(i + 1) % n];
                area2 += a.X * b.Y - b.X * a.Y;
            }
            if (area2 < 0) cur.Reverse();
            var tris = new List<int[]>();
            // Each pass removes at most one vertex; guard bounds the number of passes so the loop
            // always ends.
            int guard = 0;
            while (cur.Count > 3 && guard++ < 100000)
            {
                // A pass takes the first convex vertex whose triangle holds no other remaining
                // vertex, records that ear, removes the vertex and restarts the scan from the
                // front.
                bool clipped = false;
                for (int i = 0; i < cur.Count; i++)
                {
                    int ia = cur[(i + cur.Count - 1) % cur.Count], ib = cur[i], ic = cur[(i + 1) % cur.Count];
                    double cross = (p[ib].X - p[ia].X) * (p[ic].Y - p[ia].Y) - (p[ib].Y - p[ia].Y) * (p[ic].X - p[ia].X);
                    // A cross product at or below 1e-12 means a reflex or collinear vertex, which
                    // cannot be an ear of a counter-clockwise ring.
                    if (cross <= 1e-12) continue;
                    bool ear = true;
                    foreach (int t in cur)
                    {
                        if (t == ia || t == ib || t == ic) continue;
                        if (InTri(p[ia], p[ib], p[ic], p[t])) { ear = false; break; }
                    }
                    if (!ear) continue;
                    tris.Add(new[] { ia, ib, ic });
                    cur.RemoveAt(i); clipped = true; break;
                }
                // A full pass with no ear ends clipping; the triangles found so far are returned
                // and the leftover vertices get no triangle.
                if (!clipped) break;
            }
            if (cur.Count == 3) tris.Add(new[] { cur[0], cur[1], cur[2] });
            return tris;
            // Inside test: the two ring edges' cross products must exceed 1e-9, so a point lying
            // on one of them or at a corner does not block an ear; a point on the cut c-a does,
            // since the ear would then reach past that vertex of the ring.
            static bool InTri(XYZ a, XYZ b, XYZ c, XYZ q)
            {
                double d1 = (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
                double d2 = (c.X - b.X) * (q.Y - b.Y) - (c.Y - b.Y) * (q.X - b.X);
                double d3 = (a.X - c.X) * (q.Y - c.Y) - (a.Y - c.Y) * (q.X - c.X);
                return d1 > 1e-9 && d2 > 1e-9 && d3 > -1e-9;
            }
        }

        /// <summary>The max-height plane, straight from the TERRAIN: triangles of the drawn
        /// loop, or of a box around the whole terrain when none is drawn, each clipped by
        /// the terrain model at the chosen height and turned into thin solids.</summary>
        private static List<GeometryObject> BuildMaxHeightPlane(
            IList<SegmentInput> segments, TerrainModel? model, GroundPlane? ground, IxnenoRequest request,
            ElementId matId, out int count)
        {
            if (!request.ApplyMaxHeight)
                throw new IxnenoUserException(
                    "Tick \"Apply Max Height Plane\" and enter a height.");   // the plane is the point of this tool - not built silently
            var result = new List<GeometryObject>();
            int made = 0;
            // The request height is in metres, while ClipTo and the geometry work in feet.
            double maxFt = request.MaxHeightMetres * FeetPerMetre;
            // The thickness is clamped to 0.25–1.0 mm before conversion, so a request of 5 gives
            // 1.0 mm, about 0.00328 ft.
            double thickness = System.Math.Max(0.25, System.Math.Min(1.0, request.PlaneThicknessMm)) / 304.8;   // mm -> ft
            var opts = new SolidOptions(matId, ElementId.InvalidElementId);
            // Each clipped piece (3 to 6 points) becomes one thin solid of the plane.
            void TriIntoPlane(List<XYZ> tp, XYZ _)
            {
                // The second argument is not used. A point within 0.004 ft of the next one is
                // dropped (a clip through a terrain vertex repeats it), as Revit refuses such lines.
                tp = tp.Where((p, i) => p.DistanceTo(tp[(i + 1) % tp.Count]) > 0.004).ToList();
                if (tp.Count < 3) return;
                // Twice the plan area of the piece; slivers under 1e-7 are skipped so no extrusion
                // is tried on a near-degenerate loop.
                double area = System.Math.Abs(tp.Select((p, i) => p.X * tp[(i + 1) % tp.Count].Y - tp[(i + 1) % tp.Count].X * p.Y).Sum());
                if (area < 1e-7) return;
                try
                {
                    // The piece is extruded straight up by the thickness from the points ClipTo
                    // produced, carrying the material given by matId.
                    result.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { CurveLoop.Create(tp.Select((p, i) => (Curve)Line.CreateBound(p, tp[(i + 1) % tp.Count])).ToList()) },
                        XYZ.BasisZ, thickness, opts));
                    made++;
                }
                catch (System.Exception ex) { Log.Warn("IXNENO: a max-height plane triangle failed: " + ex.Message); }
            }
            if (segments.Count == 0)
            {
                // Nothing drawn: the whole terrain, cut at the chosen height.
                if (model == null || model.TriangleCount == 0)
                    throw new IxnenoUserException(
                        "The selected Toposolid has no usable top surface.");
                // The four corners are listed counter-clockwise, (min,min), (max,min), (max,max),
                // (min,max), and passed to ClipTo as one polygon at the cap height.
                WorldBox b = model.Bounds(1.0);
                var cx = new double[] { b.MinX, b.MaxX, b.MaxX, b.MinX };
                var cy = new double[] { b.MinY, b.MinY, b.MaxY, b.MaxY };
                model.ClipTo(cx, cy, maxFt, TriIntoPlane);
                // count is assigned on each return path because it is an out parameter; it counts
                // solids made, not triangles tried.
                count = made;
                Log.Info($"IXNENO: max height plane over the whole terrain: {made} solids.");
                return result;
            }
            // The drawn loop, tessellated + deduplicated.
            var outline = new List<XYZ>();
            foreach (SegmentInput s in segments)
            {
                // The last tessellated point of each curve is skipped because the next segment
                // begins there, and a point is kept only when its summed |dX|+|dY| from the
                // previous kept point exceeds 0.004 ft; Z is set to 0.
                IList<XYZ> tp = s.Curve.Tessellate();
                for (int i = 0; i + 1 < tp.Count; i++)
                    if (outline.Count == 0 || System.Math.Abs(outline[outline.Count - 1].X - tp[i].X) + System.Math.Abs(outline[outline.Count - 1].Y - tp[i].Y) > 4.0 / 1000.0)
                        outline.Add(new XYZ(tp[i].X, tp[i].Y, 0));
            }
            // When the last point repeats the first within the same tolerance, it is removed so
            // EarClip sees each vertex once.
            if (outline.Count > 1 && System.Math.Abs(outline[0].X - outline[outline.Count - 1].X) + System.Math.Abs(outline[0].Y - outline[outline.Count - 1].Y) < 4.0 / 1000.0) outline.RemoveAt(outline.Count - 1);
            // Fewer than three distinct points cannot form a triangle.
            if (outline.Count < 3) throw new IxnenoUserException("The boundary is too small.");
            if (model == null || model.TriangleCount == 0)
            {
                // No terrain model handy: a flat sheet on the ground plane, 1 ft larger than
                // the drawn loop on every side, stands in so the plane is still built.
                if (ground == null) throw new IxnenoUserException("No terrain or base plane to build the plane on.");
                // The sheet reaches 1 ft past the loop on each side: a loop spanning X 10–20 gives
                // a sheet from X 9 to 21.
                double fx0 = outline.Min(q => q.X) - 1, fx1 = outline.Max(q => q.X) + 1;
                double fy0 = outline.Min(q => q.Y) - 1, fy1 = outline.Max(q => q.Y) + 1;
                // fp gives the ground plane's height at a plan point.
                XYZ fp(double fx, double fy) => new XYZ(fx, fy, ground!.ZAt(fx, fy));
                model = TerrainModel.FromTriangles(new[]
                {
                    new[] { fp(fx0, fy0), fp(fx1, fy0), fp(fx1, fy1) },
                    new[] { fp(fx0, fy0), fp(fx1, fy1), fp(fx0, fy1) }
                });
            }
            // Each loop triangle is clipped on its own, so a terrain triangle lying under several
            // loop triangles yields one piece per loop triangle.
            var tris = EarClip(outline);
            foreach (int[] ix in tris)
            {
                var cx = new[] { outline[ix[0]].X, outline[ix[1]].X, outline[ix[2]].X };
                var cy = new[] { outline[ix[0]].Y, outline[ix[1]].Y, outline[ix[2]].Y };
                model.ClipTo(cx, cy, maxFt, TriIntoPlane);
            }
            count = made;
            Log.Info($"IXNENO: max height plane: {tris.Count} loop triangles, {made} solids.");
            return result;
        }

        /// <summary>The INWARD normal of a segment's chord in plan (left or right of its
        /// direction per InwardLeft), used by the cutter, the line box and the fill panels.</summary>
        private static XYZ InwardNormal(XYZ u, bool isCcw, IxnenoRequest request, SegmentInput seg)
        {
            // left is u turned 90° counter-clockwise in plan; it is unit length only when u is a
            // unit plan vector.
            XYZ left = new XYZ(-u.Y, u.X, 0);
            // For open lines each segment chooses its own side, and isCcw plays no part.
            if (!request.IsClosedLoop) return seg.InwardLeft ? left : -left;
            // A CCW ring's inside lies to the LEFT of each edge; a clockwise ring's to the right.
            return isCcw ? left : -left;
        }

        /// <summary>The OPEN-scope region: every segment chord's inward footprint, summed
        /// into ONE solid, with corner fills where the lines turn away, clipped to the
        /// terrain footprint when there is terrain.</summary>
        private static Solid BuildOpenRegion(IList<SegmentInput> segments, TerrainModel? model, bool hasTerrain, double zStart, double maxHeightMetres)
        {
            // Each chord's prism reaches inward 1.05 times the terrain diagonal, so it crosses the
            // whole terrain from any edge; with no usable terrain (diagonal at most 1 ft) the
            // fixed reach of 328.08 ft is used.
            double farExtent = hasTerrain && model!.Diagonal > 1.0 ? model.Diagonal * 1.05 : 100 * FeetPerMetre;
            // One parallelogram PER CHORD, then summed into a single region.
            var chords = new List<(XYZ A, XYZ B, XYZ In)>();          // a = start, b = end, in = inward normal
            // A vertex shared with another chord (a corner) gets grown past on both chords.
            bool Shared(XYZ lg, int self)
            {
                // Two endpoints count as the same point when their summed |dX|+|dY| is below
                // MinVolume; a chord's own endpoints are excluded by index.
                for (int j = 0; j < chords.Count; j++)
                    if (j != self && (System.Math.Abs(chords[j].A.X - lg.X) + System.Math.Abs(chords[j].A.Y - lg.Y) < MinVolume || System.Math.Abs(chords[j].B.X - lg.X) + System.Math.Abs(chords[j].B.Y - lg.Y) < MinVolume)) return true;
                return false;
            }
            // Each SEGMENT is split into chords. For a straight line the subdivision is 1:
            // the region is a single parallelogram. Curves use at least their own
            // Divisions, up to 60 chords of about 1.5 m.
            foreach (SegmentInput seg in segments)
            {
                Curve cv = seg.Curve;
                // A straight line stays one chord. A 50 ft arc is 15.24 m, giving ceil(15.24 /
                // 1.5) = 11 chords unless Divisions asks for more; a very long curve is capped at
                // 60 unless Divisions is larger.
                int div = cv is Line ? 1
                    : System.Math.Max(System.Math.Max(1, seg.Divisions), System.Math.Min(60, (int)System.Math.Ceiling(cv.Length * 0.3048 / 1.5)));
                for (int k = 0; k < div; k++)
                {
                    // Passing true makes Evaluate use normalized parameters, so k/div walks from
                    // the start to the end in equal parameter steps.
                    XYZ va = cv.Evaluate((double)k / div, true);
                    XYZ vb = cv.Evaluate((double)(k + 1) / div, true);
                    XYZ d = new XYZ(vb.X - va.X, vb.Y - va.Y, 0);
                    // Chords under 0.001 ft have no usable direction and are left out, and so are
                    // never grown or filled.
                    if (d.GetLength() < 0.001) continue;
                    XYZ u = d.Normalize();
                    // left is u turned 90° counter-clockwise, the same vector InwardNormal calls
                    // left.
                    XYZ left = new XYZ(-u.Y, u.X, 0);
                    // This chord's INWARD normal: left or right of its own direction, per its side.
                    chords.Add((va, vb, seg.InwardLeft ? left : -left));
                }
            }
            // A chord's start or end that meets another chord is grown a little PAST the
            // corner so the two parallelograms overlap there; free ends keep their exact box.
            Solid? region = null;
            // Each chord becomes a prism 2000 m tall starting at zStart and is unioned into region
            // one at a time; exceptions from creation or union here go to the caller.
            for (int i = 0; i < chords.Count; i++)
            {
                var (va, vb, inw) = chords[i];
                XYZ u = new XYZ(vb.X - va.X, vb.Y - va.Y, 0).Normalize();
                // Grown by 0.07 ft past a shared corner.
                XYZ start = Shared(va, i) ? new XYZ(va.X - u.X * 0.07, va.Y - u.Y * 0.07, zStart) : new XYZ(va.X, va.Y, zStart);
                XYZ end = Shared(vb, i) ? new XYZ(vb.X + u.X * 0.07, vb.Y + u.Y * 0.07, zStart) : new XYZ(vb.X, vb.Y, zStart);
                // Corners run start, end, then inward by farExtent from each end, giving a
                // rectangle on the inward side of the chord.
                var p = new XYZ[] { start, end, end + inw * farExtent, start + inw * farExtent };
                var curves = new List<Curve>();
                for (int k = 0; k < 4; k++) curves.Add(Line.CreateBound(p[k], p[(k + 1) % 4]));
                Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(curves) }, XYZ.BasisZ, 2000 * FeetPerMetre);
                region = region == null ? s : BooleanOperationsUtils.ExecuteBooleanOperation(region, s, BooleanOperationsType.Union);
            }
            // Reached when there are no segments or every chord was shorter than 0.001 ft.
            if (region == null) throw new IxnenoUserException("No usable boundary lines.");
            // The corner fills reach as far as the widest wedge span of any segment at the
            // max height (100 m when none is set), scaled up and capped at the chord box's span.
            double farHalf = 0;
            // farHalf is in metres: the widest horizontal distance D at which any segment's wedge
            // profile reaches the height mhh. A segment whose wedge throws adds nothing.
            foreach (SegmentInput seg in segments)
            {
                try
                {
                    double mhh = maxHeightMetres > 0 ? maxHeightMetres : 100.0;
                    var poly = seg.Steps != null ? seg.Steps.WedgePolygon(mhh, 300.0)
                                                : IxnenoRules.WedgePolygon(seg.VerticalHeightMetres, seg.OffsetMetres, seg.AngleDegrees, seg.RiseMetres, seg.Angle2Degrees, mhh, 300.0);
                    double spanM = 0;
                    // An edge that crosses mhh upward is interpolated there: a = (D 10, Z 20) and
                    // b = (D 30, Z 60) with mhh 40 give 10 + 20·20/40 = 20 m. Otherwise a point at
                    // or below mhh counts with its own D.
                    for (int pi = 0; pi + 1 < poly.Count; pi++)
                    {
                        ProfilePoint a = poly[pi], b = poly[pi + 1];
                        if (a.Z <= mhh + 1e-9 && b.Z >= mhh - 1e-9 && System.Math.Abs(b.Z - a.Z) > 1e-9 && a.Z >= 0)
                            spanM = System.Math.Max(spanM, a.D + (b.D - a.D) * (mhh - a.Z) / (b.Z - a.Z));
                        else if (a.Z >= 0 && a.Z <= mhh + 1e-9)
                            spanM = System.Math.Max(spanM, a.D);
                    }
                    farHalf = System.Math.Max(farHalf, spanM);
                }
                catch (System.Exception) { }
            }
            // The metre span is converted to feet, scaled by 1.6 and padded by 10 ft, but never
            // exceeds farExtent.
            double sqHalf = System.Math.Min(farExtent, farHalf * FeetPerMetre * 1.6 + 10.0);
            int fills = 0;
            if (farHalf > 1e-6)
            {
                // Only neighbouring chords in list order are paired, so the join between the last
                // chord and the first one gets no fill.
                for (int i = 0; i + 1 < chords.Count; i++)
                {
                    var (a1, b1, in1) = chords[i];
                    var (a2, b2, in2) = chords[i + 1];
                    // Chord i must end within 0.05 ft (summed |dX|+|dY|) of where chord i+1
                    // starts.
                    if (System.Math.Abs(b1.X - a2.X) + System.Math.Abs(b1.Y - a2.Y) > 0.05) continue;        // not a true corner
                    // Only corners where the next line turns away from the inside get a fill.
                    var u2 = new XYZ(b2.X - a2.X, b2.Y - a2.Y, 0).Normalize();
                    // A dot product below -0.017 means the next chord heads away from chord 1's
                    // inside; straight and inward-turning joins are skipped.
                    if (in1.DotProduct(u2) >= -0.017) continue;
                    var bis = in1 + in2;
                    if (bis.GetLength() < 0.05) continue;                                                   // a spike the fill can't bridge
                    // half is |in1+in2|/2, the cosine of half the angle between the normals. At
                    // distance sqHalf/half the bisector point meets the perpendiculars raised at
                    // both arm ends, making a kite; for normals 90° apart, half is about 0.707 and
                    // the reach is about 1.41·sqHalf. The 0.2 floor limits that reach to five
                    // times sqHalf.
                    double half = bis.GetLength() / 2.0;
                    bis = bis.Normalize();
                    var c0 = new XYZ(b1.X, b1.Y, zStart);
                    var p = new XYZ[] { c0, c0 + in1 * sqHalf, c0 + bis * (sqHalf / System.Math.Max(half, 0.2)), c0 + in2 * sqHalf };
                    try
                    {
                        var curves = new List<Curve>();
                        for (int k = 0; k < 4; k++) curves.Add(Line.CreateBound(p[k], p[(k + 1) % 4]));
                        Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { CurveLoop.Create(curves) }, XYZ.BasisZ, 2000 * FeetPerMetre);
                        region = BooleanOperationsUtils.ExecuteBooleanOperation(region, s, BooleanOperationsType.Union);
                        fills++;
                    }
                    catch (System.Exception ex)
                    {
                        // One corner's solid failing must not cost the run - the rest still built.
                        Log.Warn("IXNENO: a corner fill could not be added to the region. " + ex.Message);
                    }
                }
            }
            if (fills > 0)
                Log.Info($"IXNENO: {fills} corner fill(s) added where the lines turn away, so the slopes can meet at the bisector.");
            if (hasTerrain)
            {
                // Keep only the part over the terrain footprint. If intersecting empties the
                // region, keep the unclipped region so nothing is silently left out.
                Solid clip = model!.FootprintPrism(zStart, 2000 * FeetPerMetre);
                Solid clipped = BooleanOperationsUtils.ExecuteBooleanOperation(region, clip, BooleanOperationsType.Intersect);
                // A result that is null or no larger than MinVolume counts as empty, so the
                // unclipped region is returned.
                if (clipped != null && clipped.Volume > MinVolume) region = clipped;
            }
            return region;
        }

        /// <summary>
        /// Each planar face that passes the filters is extruded inward by the clamped thickness
        /// into a plate; when that fails, its triangles are extruded one by one instead.
        /// </summary>
        private static List<GeometryObject> ExtractPlanes(Solid solid, object? unused,
            IList<SegmentInput> segments, IxnenoRequest request, ElementId matId, out int count)
        {
            var result = new List<GeometryObject>();
            count = 0;
            // Same 0.25–1.0 mm clamp as the max-height plane, converted to feet.
            double thickness = System.Math.Max(0.25, System.Math.Min(1.0, request.PlaneThicknessMm)) / 304.8;   // mm -> ft
            var opts = new SolidOptions(matId, ElementId.InvalidElementId);
            // Boundary curves are flattened to Z 0 so face points, also flattened, can be
            // projected onto them in plan.
            var flatLines = segments.Select(s => BoundaryCurves.FlattenToZ(s.Curve, 0.0)).ToList();
            // With any stepped segment every vertical face is kept; otherwise only vertical
            // faces lying entirely on the boundary lines are.
            bool anySteps = segments.Any(s => s.Steps != null);
            // A face lies on the boundary only if every tessellated point of every edge is within
            // 0.05 ft in plan of some boundary curve; a single point off all curves rejects it.
            bool OnBoundaryLine(Face f)
            {
                foreach (EdgeArray loop in f.EdgeLoops)
                    foreach (Edge e in loop)
                        foreach (XYZ ep in e.Tessellate())
                        {
                            var fp = new XYZ(ep.X, ep.Y, 0.0);
                            bool contained = false;
                            foreach (Curve c in flatLines)
                            {
                                IntersectionResult? r = c.Project(fp);
                                if (r != null && r.Distance < 0.05) { contained = true; break; }
                            }
                            if (!contained) return false;
                        }
                return true;
            }
            int extruded = 0, skipped = 0, fellBack = 0;
            foreach (Face f in solid.Faces)
            {
                PlanarFace? pf = f as PlanarFace;
                // Non-planar faces are counted as failed and produce no plate.
                if (pf == null) { fellBack++; continue; }
                XYZ n = pf.FaceNormal;
                // Faces whose normal Z is below -0.02 point downward and are dropped.
                if (n.Z < -0.02) { skipped++; continue; }                 // the downward faces
                // Vertical means |n.Z| under 0.001; slightly downward faces with n.Z between -0.02
                // and -0.001 pass both tests and are kept.
                if (System.Math.Abs(n.Z) < 0.001 && !anySteps && !OnBoundaryLine(f)) { skipped++; continue; }   // vertical faces off the boundary lines
                // A TOP face that lies ON the sky-limit cap (its every edge at the cap
                // height over the terrain) is dropped. A top face with ANY edge off the cap
                // is kept. Only while the cap is in effect.
                if (!request.ApplyMaxHeight && request.MaxHeightMetres > 0 && _skyModel != null && n.Z > 0.2)
                {
                    // The face is at the cap only when the start point of every curve in its first
                    // loop is within 0.05 ft of terrain height plus cap height; a point where
                    // TryHeight fails keeps the face.
                    bool atCap = true;
                    double capZ = request.MaxHeightMetres * FeetPerMetre;
                    foreach (Curve c in pf.GetEdgesAsCurveLoops()[0])
                    {
                        XYZ p = c.GetEndPoint(0);
                        if (!_skyModel.TryHeight(p.X, p.Y, out double terrainZ) || System.Math.Abs(p.Z - (terrainZ + capZ)) > 0.05)
                        { atCap = false; break; }
                    }
                    if (atCap) { skipped++; continue; }
                }
                try
                {
                    // Thicken the planar face along its INWARD normal (-n).
                    Solid sheet = GeometryCreationUtilities.CreateExtrusionGeometry(
                        pf.GetEdgesAsCurveLoops(), -n, thickness, opts);
                    // count counts solids while extruded counts faces; they differ when the
                    // fallback splits a face into triangles.
                    result.Add(sheet);
                    count += 1;
                    extruded++;
                }
                catch
                {
                    // Fallback: triangulate this planar face and extrude each triangle.
                    try
                    {
                        // Each mesh triangle is extruded along the same -n. If one triangle fails,
                        // the triangles already added stay in result and the face is also counted
                        // as failed.
                        Mesh mesh = pf.Triangulate();
                        for (int ti = 0; ti < mesh.NumTriangles; ti++)
                        {
                            MeshTriangle tri = mesh.get_Triangle(ti);
                            var curves = new List<Curve>();
                            for (int k = 0; k < 3; k++) curves.Add(Line.CreateBound(tri.get_Vertex(k), tri.get_Vertex((k + 1) % 3)));
                            result.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                                new List<CurveLoop> { CurveLoop.Create(curves) }, -n, thickness, opts));
                            count += 1;
                        }
                        extruded++;
                    }
                    catch (System.Exception ex)
                    {
                        fellBack++;
                        Log.Warn("IXNENO: a plane face could not be thickened. " + ex.Message);
                    }
                }
            }
            // The kept-face total includes faces built through the triangle fallback.
            Log.Info($"IXNENO: planes: {extruded} faces kept ({count} solids, {thickness * 304.8:0.##} mm), {skipped} dropped, {fellBack} failed.");
            return result;
        }

        /// <summary>Outline the shape's edges in the request's RGB colour with weight-1
        /// lines, in the ACTIVE view only. Schedules and the project browser are skipped;
        /// a view that refuses element overrides is logged and skipped.</summary>
        private static void ApplyEdgeOverride(Document doc, DirectShape ds, IxnenoRequest request)
        {
            try
            {
                View? v = doc.ActiveView;
                // With no active view, or a schedule or project browser, the method returns
                // without changes.
                if (v == null || v.ViewType == ViewType.Schedule || v.ViewType == ViewType.ProjectBrowser) return;
                var o = new OverrideGraphicSettings();
                // The override sets only colour and weight for this one element in this one view;
                // the element looks the same in every other view.
                o.SetProjectionLineColor(new Color(request.EdgeColorRed, request.EdgeColorGreen, request.EdgeColorBlue));
                o.SetProjectionLineWeight(1);
                v.SetElementOverrides(ds.Id, o);
            }
            catch (System.Exception ex)
            {
                // Any failure, including a view that rejects element overrides, is only logged,
                // and the shape stays without coloured edges.
                Log.Warn("IXNENO: edge override could not be applied in the active view. " + ex.Message);
            }
        }
    }
}
