/*
 * Turns each boundary segment into thin slabs for a height-limit envelope over the terrain,
 * returning the solids and their count. Segments are cut into plan chords, and each chord becomes
 * pieces along the terrain profile. Each piece may carry a stack of stage planes for offsets,
 * steps and slopes. The pieces are then linked, grouped into chains and given plan clip regions.
 * The vertical faces, stage planes and ceiling are emitted, trimmed against other pieces, and the
 * gaps at convex corners between chains are filled. The local helpers share the pieces list and
 * the result and made counters, so Trim and ChainZ only see correct data after the clip pass has
 * run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using IXNENO.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXNENO.Tool.Engine;

public static partial class IxnenoEngine
{
    // ================================================================
    // OPEN PLANES
    // ================================================================
    private static List<GeometryObject> BuildOpenPlanes(IList<SegmentInput> segments, bool isCcw,
        TerrainModel model, GroundPlane ground, IxnenoRequest request, Func<XYZ, double> heightAt,
        ElementId matId, out int count)
    {
        List<GeometryObject> result = new();
        int made = 0, warned = 0;
        // The requested thickness is clamped to 0.25–1.0 mm before it is converted to feet, so 2
        // mm becomes 1 mm, or about 0.00328 ft.
        double thickness = Math.Max(0.25, Math.Min(1.0, request.PlaneThicknessMm)) / 304.8;
        SolidOptions opts = new(matId, ElementId.InvalidElementId);
        List<PlanePiece> pieces = new();

        // Two pieces are joined when the end of one meets the start of the next in plan.
        bool Joined(PlanePiece a, PlanePiece b)
        {
            // This uses the Manhattan distance in plan with a 0.05 ft tolerance and ignores Z, so
            // pieces at different heights still join.
            return Math.Abs(a.G1.X - b.G0.X) + Math.Abs(a.G1.Y - b.G0.Y) < 0.05;
        }

        // A common mitre normal for two adjacent facets of one curve.
        XYZ Bisector(PlanePiece a, PlanePiece b)
        {
            XYZ m = a.U + b.U;
            // Opposed directions sum to nearly zero, so the code falls back to the second piece's
            // direction rather than normalising a zero vector.
            if (m.GetLength() < 1e-6) m = b.U;
            return m.Normalize();
        }

        // Height of a piece at a point: the plain height above ground, or the height of the stage
        // whose band holds the point.
        double SlopeZ(PlanePiece p, double x, double y, double gz)
        {
            if (!p.HasStages) return gz + p.H;
            // This is the inward distance of the point from the piece's ground line.
            double dist = p.NIn.X * (x - p.G0.X) + p.NIn.Y * (y - p.G0.Y);
            // A point beyond every band uses the last stage, which extends that plane outward.
            var st = p.Stages[p.Stages.Count - 1];
            foreach (var stage in p.Stages)
                if (dist <= stage.D1 + 1e-6) { st = stage; break; }
            // This solves N·(P−S0)=0 for z, and N.Z is never below 1e-3 because AddStage rejects
            // steeper stages.
            return st.S0.Z - (st.N.X * (x - st.S0.X) + st.N.Y * (y - st.S0.Y)) / st.N.Z;
        }

        // Extrudes one planar polygon by the plane thickness; degenerate and sliver polygons are skipped.
        void AddThin(List<XYZ> poly, XYZ dir)
        {
            // Consecutive points closer than 0.004 ft are merged, and a closing point that repeats
            // the first is dropped.
            var pts = new List<XYZ>();
            foreach (XYZ q in poly)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(q) > 0.004) pts.Add(q);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 0.004) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3 || PolyArea(pts) < 1e-4) return;
            double perimeter = 0;
            for (int i = 0; i < pts.Count; i++) perimeter += pts[i].DistanceTo(pts[(i + 1) % pts.Count]);
            // For a long strip of width w, 2·area/perimeter is about w, so strips narrower than
            // about 0.03 ft are skipped.
            if (perimeter > 1e-9 && 2.0 * PolyArea(pts) / perimeter < 0.03) return;
            try
            {
                var edges = new List<Curve>();
                for (int i = 0; i < pts.Count; i++) edges.Add(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                result.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { CurveLoop.Create(edges) }, dir, thickness, opts));
                made++;
            }
            catch (Exception ex)
            {
                // The first five failures are logged and later ones are dropped silently; the
                // piece is not counted in made.
                if (warned++ < 5) Log.Warn("IXNENO: a plane piece was skipped. " + ex.Message);
            }
        }

        // Cuts a polygon against the masses of the pieces that are not its direct neighbours.
        List<List<XYZ>> Trim(List<XYZ> poly, PlanePiece own, bool top)
        {
            List<List<XYZ>> Cut(List<List<XYZ>> polys, (XYZ, double)[] region, PlanePiece other, double pad)
            {
                var kept = new List<List<XYZ>>();
                foreach (var pl in polys)
                {
                    double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity;
                    double y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
                    foreach (var q in pl)
                    {
                        x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X);
                        y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y);
                    }
                    // Regions are lists of (n, d) half-planes, and a point is inside when n·p ≤ d.
                    // Polygons wholly outside the other piece's padded box are kept whole without
                    // subtraction.
                    if (x1 < other.MinX - pad || x0 > other.MaxX + pad || y1 < other.MinY - pad || y0 > other.MaxY + pad)
                        kept.Add(pl);
                    else
                        SubtractRegion(pl, region, kept);
                }
                return kept;
            }

            // Pieces are visited in list order, and each cut feeds the next, so the result depends
            // on that order.
            var parts = new List<List<XYZ>> { poly };
            foreach (var other in pieces)
            {
                // Direct neighbours on the same chain are skipped because they already meet on
                // their shared mitre planes.
                if (other.ChainId == own.ChainId && Math.Abs(other.LineId - own.LineId) <= 1) continue;
                // Earlier applies only to top surfaces. An earlier piece wins, so each overlap of
                // ceiling slabs is kept once.
                bool earlier = top && (other.ChainId < own.ChainId || other.ChainId == own.ChainId && other.LineId < own.LineId);
                // Top surfaces are also cut out of every other piece's full band, from its ground
                // line to its depth, padded by that depth.
                if (top && other.Depth > 0)
                {
                    var band = new[] { (other.NIn, other.NIn.DotProduct(other.G0)),
                                       (-other.NIn, -other.NIn.DotProduct(other.G0) + other.Depth),
                                       other.Lat[0], other.Lat[1] };
                    parts = Cut(parts, band, other, other.Depth);
                    if (parts.Count == 0) return parts;
                }
                // Non-top polygons are cut only by other pieces' regions above their stage planes.
                if (earlier || other.HasStages)
                {
                    var regions = earlier
                        ? new List<(XYZ, double)[]> { other.Clip }
                        : other.Stages.Select(st => st.Above).ToList();
                    foreach (var region in regions)
                    {
                        parts = Cut(parts, region, other, 0);
                        if (parts.Count == 0) return parts;
                    }
                }
            }
            return parts;
        }

        // Lowest height of a chain's pieces at a plan point, or null where no piece covers it.
        double? ChainZ(int chain, double x, double y, double gz)
        {
            double? best = null;
            foreach (var p in pieces)
            {
                // The bounding box and clip tests both use a 0.02 ft tolerance, so points on
                // shared edges are covered by both pieces.
                if (p.ChainId != chain || x < p.MinX - 0.02 || x > p.MaxX + 0.02 || y < p.MinY - 0.02 || y > p.MaxY + 0.02) continue;
                bool inside = true;
                foreach (var (n, d) in p.Clip)
                    if (n.X * x + n.Y * y - d > 0.02) { inside = false; break; }
                if (!inside) continue;
                double z = SlopeZ(p, x, y, gz);
                if (best == null || z < best.Value) best = z;
            }
            return best;
        }

        XYZ OnGround(double x, double y) => new XYZ(x, y, ground.ZAt(x, y));

        // Without ApplyMaxHeight, maxH is infinite and no ceiling or cap is built.
        double maxH = request.ApplyMaxHeight ? request.MaxHeightMetres * FeetPerMetre : double.PositiveInfinity;
        // A positive MaxHeightMetres limits the planes even when ApplyMaxHeight is off.
        double heightLimit = request.MaxHeightMetres > 0 ? request.MaxHeightMetres * FeetPerMetre : maxH;

        // Without terrain the planes stand on the base plane: two triangles reaching 300 m past the segments.
        if (model == null || model.TriangleCount == 0)
        {
            // The fallback needs a base plane, so a missing terrain and a missing ground both stop
            // the build with a user error.
            if (ground == null) throw new IxnenoUserException("No terrain or base plane to build the planes on.");
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            foreach (var sg in segments)
            {
                foreach (var q in new[] { sg.Curve.GetEndPoint(0), sg.Curve.GetEndPoint(1) })
                {
                    minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X);
                    minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                }
            }
            double pad = 300 * FeetPerMetre;
            minX -= pad; maxX += pad; minY -= pad; maxY += pad;
            // Only segment endpoints set the box, and the pad keeps curved bulges and inward depth
            // on the fallback terrain.
            model = TerrainModel.FromTriangles(new[]
            {
                new[] { OnGround(minX, minY), OnGround(maxX, minY), OnGround(maxX, maxY) },
                new[] { OnGround(minX, minY), OnGround(maxX, maxY), OnGround(minX, maxY) }
            });
        }

        int chordCount = 0;
        foreach (var seg in segments)
        {
            Curve curve = seg.Curve;
            // s is the index of the first entry equal to this segment.
            int s = segments.IndexOf(seg);
            double off = Math.Max(0, seg.OffsetMetres) * FeetPerMetre, ang = seg.AngleDegrees;
            // The skirt: horizontal offset first, then a rise at the first angle and a slope at the second.
            double rise = Math.Max(0, seg.RiseMetres) * FeetPerMetre, ang2 = seg.Angle2Degrees;
            // A near-vertical angle with no offset yields only the vertical face and no stages.
            bool straight = ang >= 89.9 && off <= 1e-6;
            double hlim = Math.Min(straight
                ? (double.IsInfinity(heightLimit) ? 100 * FeetPerMetre : heightLimit)
                : seg.VerticalHeightMetres * FeetPerMetre, heightLimit);
            // A curve is split into chords of about 1.5 m (at most 60); a line stays whole.
            int divs = curve is Line ? 1
                : Math.Max(Math.Max(1, seg.Divisions), Math.Min(60, (int)Math.Ceiling(curve.Length * 0.3048 / 1.5)));
            for (int d = 0; d < divs; d++)
            {
                // Curves get the larger of the requested Divisions and the automatic count. A
                // 9.144 m curve gives ceil(6.096)=7, and an explicit Divisions above 60 is kept.
                XYZ a = curve.Evaluate((double)d / divs, normalized: true);
                XYZ b = curve.Evaluate((double)(d + 1) / divs, normalized: true);
                // Chords are flattened to plan, so the heights come only from the terrain profile.
                XYZ chord = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                if (chord.GetLength() < 1e-3) continue;
                XYZ udir = chord.Normalize();
                XYZ nIn = InwardNormal(udir, isCcw, request, seg);
                // Profile keys are fractions along the chord, and their values are ground heights,
                // as the G0/G1 construction shows.
                var runs = model.Profile(a, b);
                // The line number only advances for chords that were kept, so LineId numbers
                // chords in order across all segments.
                int line = chordCount++;
                for (int k = 0; k + 1 < runs.Count; k++)
                {
                    XYZ G0 = new XYZ(a.X + runs[k].Key * chord.X, a.Y + runs[k].Key * chord.Y, runs[k].Value);
                    XYZ G1 = new XYZ(a.X + runs[k + 1].Key * chord.X, a.Y + runs[k + 1].Key * chord.Y, runs[k + 1].Value);
                    // Sub-runs shorter in plan than MinVolume are dropped.
                    if (Math.Sqrt((G1.X - G0.X) * (G1.X - G0.X) + (G1.Y - G0.Y) * (G1.Y - G0.Y)) < MinVolume) continue;
                    var pc = new PlanePiece { Seg = s, LineId = line, G0 = G0, G1 = G1, NIn = nIn, U = udir, H = hlim, Up = new XYZ(0, 0, hlim) };
                    // SP gives a point above the face top, d0 inward and lift higher.
                    XYZ SP(XYZ u, double d0, double lift) => u + pc.Up + nIn * d0 + new XYZ(0, 0, lift);
                    // Depth is at least 1 ft and reaches the farthest terrain extent inward from
                    // either end.
                    pc.Depth = Math.Max(1.0, Math.Max(model.FarExtent(G0, nIn), model.FarExtent(G1, nIn)));
                    // Stages exist only for sloped segments whose face stops below the height
                    // limit.
                    if (!straight && hlim < heightLimit - 1e-6)
                    {
                        var steps = new List<(double H, double V)>();
                        // An offset is a flat ledge at the top of the face.
                        if (off > 1e-6) steps.Add((off, 0));
                        double a1 = ang;
                        // For example, a rise of 3 m at 45° gives a step 3 m across and 3 m up,
                        // and the final slope then uses the second angle.
                        if (rise > 1e-6 && ang2 > 1e-6 && ang < 89.9)
                        {
                            steps.Add((rise / Math.Tan(ang * Math.PI / 180.0), rise));
                            a1 = ang2;
                        }
                        // pd and pz track the inward distance and lift already used by earlier
                        // stages.
                        double pd = 0, pz = 0;
                        void AddStage(double dEnd, double zEnd)
                        {
                            XYZ axis = G1 - G0;
                            var stage = new PlaneStage { D0 = pd, D1 = dEnd, S0 = SP(G0, pd, pz), S1 = SP(G1, pd, pz), T0 = SP(G0, dEnd, zEnd), T1 = SP(G1, dEnd, zEnd) };
                            // The stage normal is perpendicular to the piece axis and to the
                            // band's rise. A flat ledge gives a straight-up normal.
                            XYZ normal = axis.CrossProduct(stage.T0 - stage.S0);
                            if (normal.GetLength() < 1e-9) return;
                            // Normals are flipped to point upward, which the Above regions and
                            // ceiling cuts rely on.
                            normal = normal.Normalize(); if (normal.Z < 0) normal = -normal;
                            if (normal.Z < 1e-3) return;              // close to vertical
                            stage.N = normal; pc.Stages.Add(stage);
                        }
                        // pd and pz advance even when AddStage rejects a stage, so the following
                        // stages keep their true offsets.
                        foreach (var (H, V) in steps) { AddStage(pd + H, pz + V); pd += H; pz += V; }
                        if (a1 < 89.9)
                        {
                            // An angle at or below MinVolume gives a flat final stage.
                            double rt = a1 <= MinVolume ? 0 : Math.Tan(a1 * Math.PI / 180.0);
                            // The last slope runs to the piece depth, or at least 1 ft past the
                            // steps.
                            double dEnd = Math.Max(pc.Depth, pd + 1.0);
                            AddStage(dEnd, pz + (dEnd - pd) * rt);
                        }
                        pc.HasStages = pc.Stages.Count > 0;
                    }
                    pieces.Add(pc);
                }
            }
        }
        Log.Info($"IXNENO: planes: {pieces.Count} line pieces on {chordCount} chords.");
        for (int i = 0; i < pieces.Count; i++)
        {
            // Links are made only between list neighbours, so pieces are joined only when they are
            // consecutive in segment order.
            if (i > 0 && Joined(pieces[i - 1], pieces[i])) pieces[i].Prev = pieces[i - 1];
            if (i + 1 < pieces.Count && Joined(pieces[i], pieces[i + 1])) pieces[i].Next = pieces[i + 1];
        }

        // A new chain starts where a piece has no predecessor or turns sharply against it.
        int nChain = 0;
        for (int i = 0; i < pieces.Count; i++)
        {
            var p = pieces[i];
            // A line change with a direction dot below 0.94, about 20°, starts a new chain. Pieces
            // from one chord stay together when joined.
            if (p.Prev == null || (p.Prev.LineId != p.LineId
                && p.Prev.U.DotProduct(p.U) < 0.94)) nChain++;
            p.ChainId = nChain;
        }
        // A run of joined pieces spanning several lines gets end planes at its first and last piece.
        for (int i = 0; i < pieces.Count; i++)
        {
            // Each run starts at a piece with no predecessor and follows Next links while they
            // point at the following list entry.
            if (pieces[i].Prev != null) continue;
            int end = i;
            while (end + 1 < pieces.Count && pieces[end].Next == pieces[end + 1]) end++;
            var first = pieces[i]; var last = pieces[end];
            bool many = false; for (int k = i; k <= end; k++) if (pieces[k].LineId != first.LineId) { many = true; break; }
            (XYZ, double)[] chainPlane = null;
            // The dot product must exceed -0.98, so runs that turn back on themselves get an empty
            // Chain.
            if (many && first.U.DotProduct(last.U) > -0.98)
            {
                // A U-turn has no unique across-direction, so it gets no end planes.
                chainPlane = new[] { (-first.U, -first.U.DotProduct(first.G0)),
                                     (last.U, last.U.DotProduct(last.G1)) };
            }
            for (int k = i; k <= end; k++)
            {
                pieces[k].Chain = chainPlane ?? System.Array.Empty<(XYZ, double)>();
            }
        }

        // The lateral planes of each piece: a bisector where it meets a neighbour of another line in
        // its chain, otherwise a plane square to the piece at its end.
        foreach (var p in pieces)
        {
            var half = new List<(XYZ, double)>();
            // A start entry of (-U, -U·G0) keeps points at or past G0 along U. The bisector
            // entries make neighbouring pieces meet on one mitre plane.
            if (p.Prev != null && p.Prev.ChainId == p.ChainId && p.Prev.LineId != p.LineId)
            { var b = Bisector(p.Prev, p); half.Add((-b, -b.DotProduct(p.G0))); }
            else half.Add((-p.U, -p.U.DotProduct(p.G0)));
            if (p.Next != null && p.Next.ChainId == p.ChainId && p.Next.LineId != p.LineId)
            { var b = Bisector(p, p.Next); half.Add((b, b.DotProduct(p.G1))); }
            else half.Add((p.U, p.U.DotProduct(p.G1)));
            p.Lat = half.ToArray();
            // Plan bounding box, padded along the piece by 0.6 of its depth.
            double ux = 0.6 * p.Depth;
            // The box spans from the two padded ends on the ground line to their points one depth
            // inward.
            var aFar = p.G0 - p.U * ux; var bFar = p.G1 + p.U * ux;
            var aIn = bFar + p.NIn * p.Depth; var bIn = aFar + p.NIn * p.Depth;
            p.MinX = Math.Min(Math.Min(aFar.X, bFar.X), Math.Min(aIn.X, bIn.X));
            p.MaxX = Math.Max(Math.Max(aFar.X, bFar.X), Math.Max(aIn.X, bIn.X));
            p.MinY = Math.Min(Math.Min(aFar.Y, bFar.Y), Math.Min(aIn.Y, bIn.Y));
            p.MaxY = Math.Max(Math.Max(aFar.Y, bFar.Y), Math.Max(aIn.Y, bIn.Y));
            // The full clip adds the ground line and the inward depth limit to the lateral planes.
            p.Clip = half.Concat(new[] { (p.NIn, p.NIn.DotProduct(p.G0) + p.Depth), (-p.NIn, -p.NIn.DotProduct(p.G0)) }).ToArray();
            // Each stage is clipped to its own band across the piece.
            foreach (var st in p.Stages)
                st.Clip = half.Concat(new[] { (-p.NIn, -(p.NIn.DotProduct(p.G0) + st.D0)),
                                              (p.NIn, p.NIn.DotProduct(p.G0) + st.D1) }).ToArray();
            // The region above a stage: its band, above its plane.
            foreach (var st in p.Stages) st.Above = st.Clip.Concat(new[] { (-st.N, -st.N.DotProduct(st.S0)) }).ToArray();
        }
        Log.Info($"IXNENO: planes: {pieces.Select(p => p.ChainId).Distinct().Count()} smooth chains, {pieces.Sum(p => p.Stages.Count)} profile stages.");

        // Emission needs the Lat, Clip and box data from the pass above for every piece, because
        // Trim reads other pieces too.
        foreach (var p in pieces)
        {
            // The vertical face of the piece, from the ground line up by its height.
            var raw = new List<XYZ> { p.G0, p.G1, p.G1 + p.Up, p.G0 + p.Up };
            // The face is extruded outward, away from the inward normal.
            foreach (var kept in Trim(raw, p, top: false)) AddThin(kept, -p.NIn);
            List<double[]> tris = null;
            // tris is loaded whenever there are stages or a finite limit, and a finite maxH always
            // implies a finite heightLimit, so both later loops see it loaded.
            if (p.HasStages || !double.IsInfinity(heightLimit))
                tris = model.TrianglesIn(p.MinX, p.MaxX, p.MinY, p.MaxY);
            // Each stage plane, cut per terrain triangle: above the ground, below the height limit
            // and inside the stage's own band.
            foreach (var st in p.Stages)
            {
                XYZ axis = (p.G1 - p.G0).Normalize() * p.Depth;
                // The stage quad is stretched one depth past each end, and the triangle, band and
                // Trim cuts then shape it.
                var over = new List<XYZ> { st.S0 - axis, st.S1 + axis, st.T1 + axis, st.T0 - axis };
                foreach (var tri in tris!)
                {
                    List<XYZ> cut = over;
                    for (int e = 0; e < 3 && cut != null; e++)
                    {
                        double ax = tri[e * 3], ay = tri[e * 3 + 1];
                        // out2 is the edge direction turned in plan, so each of the three cuts
                        // keeps one side of a triangle edge.
                        XYZ out2 = new XYZ(tri[((e + 1) % 3) * 3 + 1] - ay, -(tri[((e + 1) % 3) * 3] - ax), 0);
                        cut = KeepInside(cut, out2, out2.X * ax + out2.Y * ay);
                    }
                    if (cut == null) continue;
                    var a = new XYZ(tri[0], tri[1], tri[2]); var n = (new XYZ(tri[3], tri[4], tri[5]) - a).CrossProduct(new XYZ(tri[6], tri[7], tri[8]) - a).Normalize();
                    if (n.Z < 0) n = -n;
                    // This keeps the part on or above the terrain triangle's plane.
                    cut = KeepInside(cut, -n, -n.DotProduct(a));
                    if (cut != null && !double.IsInfinity(heightLimit))
                        cut = KeepInside(cut, n, n.DotProduct(a + new XYZ(0, 0, heightLimit)));
                    if (cut == null) continue;
                    cut = ClipToPiece(st.Clip, p, cut);
                    if (cut == null) continue;
                    // Stage slabs are extruded downward along the stage normal, so the top of the
                    // slab lies on the stage plane.
                    foreach (var kept in Trim(cut, p, top: false)) AddThin(kept, -st.N);
                }
            }
            if (!double.IsInfinity(maxH))
            {
                // The ceiling: each terrain triangle raised by the maximum height, clipped to the piece.
                foreach (var tri in tris)
                {
                    // The ceiling follows the terrain at a constant height of maxH above each
                    // triangle.
                    var ceiling = new List<XYZ> { new XYZ(tri[0], tri[1], tri[2] + maxH), new XYZ(tri[3], tri[4], tri[5] + maxH), new XYZ(tri[6], tri[7], tri[8] + maxH) };
                    var nn = (new XYZ(tri[3], tri[4], tri[5]) - new XYZ(tri[0], tri[1], tri[2])).CrossProduct(new XYZ(tri[6], tri[7], tri[8]) - new XYZ(tri[0], tri[1], tri[2])).Normalize();
                    if (nn.Z < 0) nn = -nn;
                    // With no stages, the ceiling covers the whole piece clip.
                    if (!p.HasStages)
                    {
                        var overhang = ClipToPiece(p.Clip, p, ceiling);
                        if (overhang != null) foreach (var kept in Trim(overhang, p, top: true)) AddThin(kept, -nn);
                        continue;
                    }
                    // With stages, only the part of each band above its stage plane.
                    {
                        foreach (var st in p.Stages)
                        {
                            var overhang = ClipToPiece(st.Clip, p, ceiling);
                            if (overhang == null) continue;
                            // This keeps the part where N·p ≥ N·S0, which is above the stage
                            // plane, so the ceiling only covers the space where the stage rises
                            // past it.
                            overhang = KeepInside(overhang, st.N, st.N.DotProduct(st.S0));
                            if (overhang == null) continue;
                            foreach (var kept in Trim(overhang, p, top: true)) AddThin(kept, -nn);
                        }
                    }
                }
            }
        }

        // Corner fill: where two chains meet at a convex corner, the gap between their heights is
        // closed by vertical strips sampled along each chain's inward direction.
        int fills = 0;
        double fillStep = 0.35 * FeetPerMetre;   // 350 mm
        for (int i = 0; i < pieces.Count; i++)
        {
            var p = pieces[i];
            var next = p.Next;
            // Only list neighbours joined across different chains are corners.
            if (next == null || next.ChainId == p.ChainId) continue;
            // The next piece must turn inward by more than about 1°, which marks a convex corner.
            if (p.NIn.DotProduct(next.U) <= 0.017) continue;
            var A = p.G1;
            for (int side = 0; side < 2; side++)
            {
                var dir = side == 0 ? next.NIn : p.NIn;
                var across = new XYZ(-dir.Y, dir.X, 0);
                // The walk covers the larger of the two depths in 350 mm steps.
                int n = (int)(Math.Max(p.Depth, next.Depth) / fillStep) + 1;
                var runB = new List<XYZ>();
                var runT = new List<XYZ>();
                void Flush()
                {
                    if (runB.Count > 1)
                    {
                        var quad = new List<XYZ>(runB);
                        // The bottom points run forward and the top points run back, which closes
                        // one polygon around the strip.
                        for (int k = runT.Count - 1; k >= 0; k--) quad.Add(runT[k]);
                        AddThin(SimplifyCollinear(quad), across);
                    }
                    runB.Clear(); runT.Clear();
                }
                for (int k = 0; k <= n; k++)
                {
                    // Samples walk inward from the shared corner point along the chosen chain's
                    // normal.
                    double zx = A.X + dir.X * fillStep * k, zy = A.Y + dir.Y * fillStep * k;
                    // Leaving the terrain ends this side.
                    if (!model.TryHeight(zx, zy, out double cz)) break;
                    double? b1 = ChainZ(p.ChainId, zx, zy, cz), b2 = ChainZ(next.ChainId, zx, zy, cz);
                    // Gaps in the first four samples (k ≤ 3) are skipped, which tolerates the
                    // corner mitre, and later gaps end the walk.
                    if (b1 == null || b2 == null) { Flush(); if (k <= 3) continue; break; }
                    double v1 = b1.Value, v2 = b2.Value;
                    double cap = double.IsInfinity(maxH) ? double.PositiveInfinity : cz + maxH;
                    double hi = side == 0 ? v2 : v1, lo = side == 0 ? v1 : v2;
                    // With cz=100, v1=130, v2=120 and cap 125, side 0 gives b=120 and t=125, so
                    // the strip spans 120 to 125. The bottom is kept at or above the ground.
                    double b = Math.Max(Math.Min(hi, cap), cz);
                    double t = Math.Min(lo, cap);
                    if (t - b > 0.003) { runB.Add(new(zx, zy, b)); runT.Add(new(zx, zy, t)); fills++; }
                    else Flush();
                    // Once both chains reach the cap, nothing can remain to fill beyond it.
                    if (!double.IsInfinity(cap) && v1 >= cap && v2 >= cap) { Flush(); break; }
                }
                Flush();
            }
        }
        Log.Info($"IXNENO: planes: {fills} corner fill samples.");
        Log.Info($"IXNENO: planes: {made} plane solids ({thickness * 304.8:0.##} mm).");
        // The count is the number of solids created. Skipped or failed pieces are not included.
        count = made;
        return result;
    }
}
