/*
 * Turns each boundary line into sloped height-limit plates over the terrain and returns them as
 * geometry objects, with the number of solids made. Curves are cut into plan chords, each carrying
 * the ground profile beneath it. Corners between chords are then classified: re-entrant ones get a
 * rotated copy of the rule, and stepped ones get extended strips instead. Sloped strips and cone
 * pieces become facets. These are cut first by the shadows that other boundary lines cast, then
 * against each other, so that only the lowest surface remains. Vertical faces, slopes split per
 * terrain triangle and the optional maximum-height cap are finally written as thin plates through
 * the shared PlaneSink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine;

public static partial class IxnenoEngine
{
    // ---------------------------------------------------------------------
    //  Distance planes: every chord of a boundary line gets sloped strips from
    //  its own rule over the ground under it. Re-entrant corners are filled by
    //  turning the rule around the corner (or by flat faces in connect mode),
    //  strips are cut by the shadows of other boundary lines, and the result is
    //  emitted as thin plates, optionally capped at the maximum height.
    // ---------------------------------------------------------------------
    private static List<GeometryObject> BuildDistancePlanes(IList<SegmentInput> segments, bool isCcw, TerrainModel model, GroundPlane ground, IxnenoRequest request, ElementId matId, out int count)
    {
        // Trims segment p–q to the part where side() is at least min, moving the outside end by
        // linear interpolation; returns null when both ends lie below min. Example: side(p) = -1,
        // side(q) = 3 and min = 0 move p a quarter of the way towards q.
        List<XYZ> ClipSeg(XYZ p, XYZ q, Func<XYZ, double> side, double min)
        {
            double sp = side(p);
            double sq = side(q);
            if (sp < min && sq < min)
                return null;
            if (sp < min)
                p += (q - p) * ((min - sp) / (sq - sp));
            else if (sq < min)
                q = p + (q - p) * ((min - sp) / (sq - sp));
            return new List<XYZ> { p, q };
        }

        // Plan bounding-box overlap test between a polygon and the given box; boxes that only
        // touch count as a hit. It only serves to skip subtractions that cannot change the piece.
        bool BoxHit(List<XYZ> poly, double minX, double maxX, double minY, double maxY)
        {
            double loX = double.PositiveInfinity, hiX = double.NegativeInfinity;
            double loY = double.PositiveInfinity, hiY = double.NegativeInfinity;
            foreach (XYZ pt in poly)
            {
                loX = Math.Min(loX, pt.X);
                hiX = Math.Max(hiX, pt.X);
                loY = Math.Min(loY, pt.Y);
                hiY = Math.Max(hiY, pt.Y);
            }
            return !(hiX < minX) && !(loX > maxX) && !(hiY < minY) && !(loY > maxY);
        }

        // The sink collects every emitted solid and its counters; it is passed by ref to AddPlanePiece
        // and ShadowCorner.Far, so all of them add to the same list and tallies.
        PlaneSink sink = default;
        sink.result = new List<GeometryObject>();
        sink.made = 0;
        sink.warned = 0;
        sink.slivers = 0;
        // The plate thickness is clamped to 0.25–1.0 mm and then converted to feet; a request of 2
        // mm gives 1 mm, about 0.00328 ft.
        sink.thickness = Math.Max(0.25, Math.Min(1.0, request.PlaneThicknessMm)) / 304.8;
        sink.opts = new SolidOptions(matId, ElementId.InvalidElementId);

        // A non-positive height means no limit. A positive height still clips walls and slopes
        // even when ApplyMaxHeight is off; that flag only controls the separate cap surface.
        double maxHeight = request.MaxHeightMetres > 0 ? request.MaxHeightMetres * FeetPerMetre : double.PositiveInfinity;
        bool capHeight = request.ApplyMaxHeight && !double.IsInfinity(maxHeight);
        bool connect = request.ConcaveConnect;
        // Without usable terrain, a ground model is built from the segments and the ground plane,
        // so every later Profile, FarExtent and TrianglesIn call has triangles to work with.
        if (model == null || model.TriangleCount == 0)
            model = GroundModel(segments, ground);

        // Chords along every boundary line, with the ground profile under each.
        var chords = new List<DChord>();
        for (int si = 0; si < segments.Count; si++)
        {
            SegmentInput seg = segments[si];
            Curve curve = seg.Curve;
            // A straight line gives one chord; a curve gets at least its Divisions, or one chord
            // per 1.5 m of length up to 60. Example: a 30 m arc gives ceil(30 / 1.5) = 20 chords
            // unless Divisions is larger.
            int parts = curve is Line
                ? 1
                : Math.Max(Math.Max(1, seg.Divisions), Math.Min(60, (int)Math.Ceiling(curve.Length * 0.3048 / 1.5)));
            for (int pi = 0; pi < parts; pi++)
            {
                // The parameter is normalized, so pi / parts runs from 0 to 1 along the whole
                // curve.
                XYZ a0 = curve.Evaluate((double)pi / parts, true);
                XYZ b0 = curve.Evaluate((double)(pi + 1) / parts, true);
                var flat = new XYZ(b0.X - a0.X, b0.Y - a0.Y, 0);
                // Chords shorter than 0.001 ft in plan are skipped, because they give no usable
                // direction for the inward normal.
                if (flat.GetLength() < 0.001)
                    continue;
                XYZ dir = flat.Normalize();
                XYZ nIn = InwardNormal(dir, isCcw, request, seg);
                // The ground profile pairs a position along the chord (Key, used below as a
                // fraction of Len) with the ground height (Value).
                var groundProfile = model.Profile(a0, b0);
                if (seg.Steps != null)
                {
                    // For a stepped rule whose first-wall clearance exceeds MinVolume, the ground
                    // is read along a line moved inward by that clearance. The shifted profile is
                    // used only when it has at least two points; otherwise the ground at the
                    // boundary line stays.
                    double clearance = seg.Steps.FirstWallClearance() * FeetPerMetre;
                    if (clearance > MinVolume)
                    {
                        try
                        {
                            var shifted = model.Profile(a0 + nIn * clearance, b0 + nIn * clearance);
                            if (shifted.Count >= 2)
                                groundProfile = shifted;
                        }
                        catch (IxnenoUserException)
                        {
                            // A failed read of the shifted ground is not fatal: the warning is
                            // logged and the profile at the line is kept.
                            Log.Warn($"IXNENO: segment {si + 1}: the first wall is not over the Toposolid, so the ground at the line is used.");
                        }
                    }
                }
                // A and B are flattened to z = 0 and heights come only from Ground, so every later
                // plan test works on these flat points.
                chords.Add(new DChord
                {
                    Seg = seg,
                    SegIndex = si,
                    A = new XYZ(a0.X, a0.Y, 0),
                    B = new XYZ(b0.X, b0.Y, 0),
                    U = dir,
                    Len = flat.GetLength(),
                    NIn = nIn,
                    Ground = groundProfile
                });
            }
        }
        if (chords.Count == 0)
            throw new IxnenoUserException("No usable boundary lines.");

        // Corners between consecutive chords.
        var cones = new List<(DChord In, DChord Out, XYZ V, double GroundZ)>();
        int convex = 0;
        var extendStart = new double[chords.Count];
        var extendEnd = new double[chords.Count];
        var clipStart = new (XYZ, double)?[chords.Count];
        var clipEnd = new (XYZ, double)?[chords.Count];
        int stepped = 0;
        // Stepped corners extend strips by this reach, at least 10 ft and slightly more than the
        // model diagonal, so an extension can span the whole model.
        double reach = Math.Max(10.0, model.Diagonal * 1.05);
        // An open chain has Count - 1 corners; a closed loop of more than two chords also joins
        // the last chord back to the first.
        int pairs = chords.Count - 1 + (request.IsClosedLoop && chords.Count > 2 ? 1 : 0);
        for (int ci = 0; ci < pairs; ci++)
        {
            DChord cur = chords[ci];
            DChord next = chords[(ci + 1) % chords.Count];
            // Two chords form a corner only when the end of one and the start of the next coincide
            // within 0.05 ft (sum of X and Y gaps), so gaps between separate lines produce no
            // corner.
            if (Math.Abs(cur.B.X - next.A.X) + Math.Abs(cur.B.Y - next.A.Y) > 0.05)
                continue;
            // turn is the current chord's inward normal dotted with the next chord's direction.
            // Going east with the interior to the north, a next chord heading north gives +1
            // (convex), and one heading south gives -1 (re-entrant). The re-entrant case also
            // needs the two normals to differ, so a straight continuation is not a corner.
            double turn = cur.NIn.DotProduct(next.U);
            if (turn < -0.0001 && cur.NIn.DotProduct(next.NIn) < 0.999999999)
            {
                // When either side follows a stepped rule, no cone is built. Instead, the end of
                // this chord and the start of the next are each extended by reach. Each extension
                // is clipped by a plane through the corner point whose normal is the other chord's
                // inward normal reversed, so the two surfaces run until they meet.
                if (cur.Seg.Steps != null || next.Seg.Steps != null)
                {
                    int ni = (ci + 1) % chords.Count;
                    extendEnd[ci] = reach;
                    clipEnd[ci] = (-next.NIn, -next.NIn.DotProduct(cur.B));
                    extendStart[ni] = reach;
                    clipStart[ni] = (-cur.NIn, -cur.NIn.DotProduct(cur.B));
                    stepped++;
                }
                else
                {
                    // The cone pivots at the shared corner point, using the ground height at the
                    // end of the incoming chord's profile.
                    cones.Add((cur, next, cur.B, cur.Ground[cur.Ground.Count - 1].Value));
                }
            }
            else if (turn > 0.0001)
            {
                convex++;
            }
        }

        // Strips and vertical faces over every chord.
        var facets = new List<DFacet>();
        var walls = new List<(List<XYZ> Poly, XYZ Dir, int Chord)>();
        double maxHeightM = double.IsInfinity(maxHeight) ? double.PositiveInfinity : maxHeight / FeetPerMetre;
        for (int ci = 0; ci < chords.Count; ci++)
        {
            DChord ch = chords[ci];
            // P maps a ground point to a point dM metres inward along this chord's normal and zM
            // metres above that ground point.
            XYZ P(XYZ gpt, double dM, double zM) =>
                gpt + ch.NIn * (dM * FeetPerMetre) + new XYZ(0, 0, zM * FeetPerMetre);

            var groundProfile = ch.Ground;
            // A sheer line (no steps, near-vertical angle, no offset) produces only a vertical
            // wall and no sloped strips.
            bool sheer = ch.Seg.Steps == null && ch.Seg.AngleDegrees >= 89.9 && ch.Seg.OffsetMetres <= 1e-6;
            var runs = new List<(XYZ From, XYZ To, (XYZ, double)? Clip, bool Extension)>();
            // Each ground-profile interval gives one run following the terrain between its two
            // points; intervals shorter than MinVolume along the chord are dropped.
            for (int gi = 0; gi + 1 < groundProfile.Count; gi++)
            {
                double t0 = groundProfile[gi].Key;
                double t1 = groundProfile[gi + 1].Key;
                if ((t1 - t0) * ch.Len < MinVolume)
                    continue;
                runs.Add((
                    ch.A + ch.U * (t0 * ch.Len) + new XYZ(0, 0, groundProfile[gi].Value),
                    ch.A + ch.U * (t1 * ch.Len) + new XYZ(0, 0, groundProfile[gi + 1].Value),
                    null,
                    false));
            }
            if (runs.Count == 0)
                continue;

            // The start extension is flat at the first ground height and runs backwards along the
            // chord.
            if (extendStart[ci] > 0)
            {
                XYZ first = runs[0].From;
                runs.Add((first - ch.U * extendStart[ci], first, clipStart[ci], true));
            }
            // The start extension has already been appended at the end of runs, so the end
            // extension starts from the To of the last non-extension run rather than from the last
            // list entry.
            if (extendEnd[ci] > 0)
            {
                XYZ last = runs[runs.Count - 1].To;
                foreach (var run in runs)
                {
                    if (!run.Extension)
                        last = run.To;
                }
                runs.Add((last, last + ch.U * extendEnd[ci], clipEnd[ci], true));
            }

            foreach (var run in runs)
            {
                XYZ from = run.From;
                XYZ to = run.To;
                var clip = run.Clip;
                List<XYZ> Clip(List<XYZ> q) =>
                    clip.HasValue && q != null ? KeepInside(q, clip.Value.Item1, clip.Value.Item2) : q;

                // depth is the farthest model extent inward from either run end, at least 1 ft,
                // and is handed to ChordProfile in metres.
                double depth = Math.Max(1.0, Math.Max(model.FarExtent(from, ch.NIn), model.FarExtent(to, ch.NIn)));
                List<ProfilePoint> profile = ChordProfile(ch.Seg, depth * 0.3048, maxHeightM);
                if (profile.Count < 2)
                    continue;

                // Extension runs add no wall. A real run gets a vertical face at the line: for a
                // sheer line it is the maximum height, or 100 m without one; otherwise it is the
                // rule's height at distance zero, never above maxHeight. Owner -1 exempts it from
                // the shadow cuts below.
                if (!run.Extension)
                {
                    double wallM = sheer
                        ? (double.IsInfinity(maxHeight) ? 100.0 : maxHeight / FeetPerMetre)
                        : profile[0].Z;
                    double wallFt = Math.Min(wallM * FeetPerMetre, maxHeight);
                    if (wallFt > MinVolume)
                    {
                        walls.Add((new List<XYZ>
                        {
                            from,
                            to,
                            to + new XYZ(0, 0, wallFt),
                            from + new XYZ(0, 0, wallFt)
                        }, -ch.NIn, -1));
                    }
                }
                if (sheer)
                    continue;

                for (int k = 0; k + 1 < profile.Count; k++)
                {
                    ProfilePoint p0 = profile[k];
                    ProfilePoint p1 = profile[k + 1];
                    // Two profile points at the same distance mean a vertical step in the rule.
                    // Its face is capped at the maximum height and dropped when it is under 0.003
                    // m tall.
                    if (p1.D - p0.D <= 1e-9)
                    {
                        double top = Math.Min(p1.Z, double.IsInfinity(maxHeightM) ? p1.Z : maxHeightM);
                        if (top - p0.Z > 0.003)
                        {
                            var step = Clip(new List<XYZ>
                            {
                                P(from, p0.D, p0.Z), P(to, p0.D, p0.Z), P(to, p0.D, top), P(from, p0.D, top)
                            });
                            if (step != null)
                                walls.Add((step, -ch.NIn, ci));
                        }
                    }
                    else
                    {
                        // Each pair of profile points becomes a quad between the two run ends.
                        // Clip only changes it on extension runs, where it trims against the
                        // corner plane.
                        var strip = Clip(new List<XYZ>
                        {
                            P(from, p0.D, p0.Z), P(to, p0.D, p0.Z), P(to, p1.D, p1.Z), P(from, p1.D, p1.Z)
                        });
                        if (strip != null)
                        {
                            DFacet facet = MakeFacet(strip, "strip");
                            if (facet != null)
                            {
                                // The chord index selects which shadow set is applied to this
                                // facet later.
                                facet.Chord = ci;
                                facets.Add(facet);
                            }
                        }
                    }
                }
            }
        }
        if (stepped > 0)
            Log.Info($"IXNENO: distance planes: {stepped} concave corner(s) with a stepped rule: surfaces extended until they meet.");

        // Re-entrant corners: the rule turned around the corner point.
        int coneFacets = 0;
        for (int ki = 0; ki < cones.Count; ki++)
        {
            var corner = new ConeCorner();
            var (cIn, cOut, cv, cgz) = cones[ki];
            corner.V = cv;
            corner.GroundZ = cgz;
            // Corner depth, here already in metres, is the farthest model extent from the corner
            // along either inward normal or their bisector.
            double depth = Math.Max(1.0, Math.Max(model.FarExtent(corner.V, cIn.NIn),
                Math.Max(model.FarExtent(corner.V, cOut.NIn), model.FarExtent(corner.V, (cIn.NIn + cOut.NIn).Normalize())))) * 0.3048;
            // Sheer sides contribute no slope: if both are sheer the corner is skipped, otherwise
            // the other side's profile is used alone. Two differing profiles are merged with
            // LowerProfile.
            bool sheerIn = cIn.Seg.AngleDegrees >= 89.9 && cIn.Seg.OffsetMetres <= 1e-6;
            bool sheerOut = cOut.Seg.AngleDegrees >= 89.9 && cOut.Seg.OffsetMetres <= 1e-6;
            if (sheerIn && sheerOut)
                continue;

            List<ProfilePoint> profIn = sheerIn ? new List<ProfilePoint>() : DistanceProfile(cIn.Seg, depth);
            List<ProfilePoint> profOut = sheerOut ? new List<ProfilePoint>() : DistanceProfile(cOut.Seg, depth);
            List<ProfilePoint> prof = sheerIn ? profOut
                : sheerOut ? profIn
                : SameProfile(profIn, profOut) ? profIn
                : LowerProfile(profIn, profOut, depth);
            if (prof.Count < 2)
                continue;

            // sweep is the signed angle from the incoming to the outgoing inward normal, taken
            // from the z-component of their cross product and their dot product.
            double sweep = Math.Atan2(cIn.NIn.X * cOut.NIn.Y - cIn.NIn.Y * cOut.NIn.X, cIn.NIn.DotProduct(cOut.NIn));
            // Connect mode uses one flat wedge; otherwise there are at least two, one per 0.0873
            // rad of sweep. Example: a quarter-turn sweep of 1.5708 rad gives ceil(18.0) = 18
            // wedges.
            int wedges = connect ? 1 : Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / 0.08726646259971647));

            // The ledge path needs LedgePivot, two non-sheer, unstepped sides with identical
            // profiles, a sweep below 2.967 rad and a ledge found by TryGetLedge. Its pieces are
            // built in a local frame and mapped back with corner.FromLedge.
            if (!sheerIn && !sheerOut && cIn.Seg.Steps == null && cOut.Seg.Steps == null && LedgePivot
                && SameProfile(profIn, profOut) && Math.Abs(sweep) < 2.9670597283903604
                && LedgeCorner.TryGetLedge(profIn, out double ledge, out var ledgeProfile))
            {
                foreach (LedgePiece piece in LedgeCorner.Build(ledge, ledgeProfile, cIn.NIn.X, cIn.NIn.Y, sweep, wedges, depth).Pieces)
                {
                    DFacet facet = MakeFacet(piece.Pts.Select(corner.FromLedge).ToList(), connect ? "connect" : "cone");
                    if (facet != null)
                    {
                        facet.Corner = ki;
                        facets.Add(facet);
                        coneFacets++;
                    }
                }
                Log.Info($"IXNENO: re-entrant corner at ({corner.V.X:0.0}, {corner.V.Y:0.0}) has a {ledge:0.##} m ledge: the ledge is mitred and the slope turns around its mitre point ({(connect ? "connected by flat faces" : "cone")}).");
            }
            else
            {
                // Each wedge's outer edge is a straight chord whose middle lies only halfCos times
                // as far out as its ends. The last profile point is therefore pushed out to depth
                // / halfCos (at most 20 times depth, with the cosine floored at 0.05), and its
                // height is extrapolated along the last slope. Example: one 90° wedge gives
                // halfCos 0.707, so the rim moves to 1.414 × depth.
                double halfCos = Math.Cos(Math.Abs(sweep) / wedges / 2);
                ProfilePoint last = prof[prof.Count - 1];
                ProfilePoint prev = prof[prof.Count - 2];
                double stretched = Math.Min(depth / Math.Max(halfCos, 0.05), depth * 20);
                if (stretched > last.D + 1e-6 && last.D - prev.D > 1e-9)
                    prof[prof.Count - 1] = new ProfilePoint(stretched, prev.Z + (last.Z - prev.Z) * (stretched - prev.D) / (last.D - prev.D));

                corner.Vg = new XYZ(corner.V.X, corner.V.Y, corner.GroundZ);
                for (int w = 0; w < wedges; w++)
                {
                    // d0 and d1 are the incoming inward normal rotated to the start and end angles
                    // of wedge w.
                    XYZ d0 = RotateZ(cIn.NIn, sweep * w / wedges);
                    XYZ d1 = RotateZ(cIn.NIn, sweep * (w + 1) / wedges);
                    for (int k = 0; k + 1 < prof.Count; k++)
                    {
                        ProfilePoint p0 = prof[k];
                        ProfilePoint p1 = prof[k + 1];
                        if (p1.D - p0.D <= 1e-9)
                            continue;
                        // A ring starting at distance zero collapses to a triangle with its tip at
                        // the corner point.
                        List<XYZ> poly = p0.D <= 1e-9
                            ? new List<XYZ>
                            {
                                corner.At(d0, 0, p0.Z), corner.At(d1, p1.D, p1.Z), corner.At(d0, p1.D, p1.Z)
                            }
                            : new List<XYZ>
                            {
                                corner.At(d0, p0.D, p0.Z), corner.At(d1, p0.D, p0.Z), corner.At(d1, p1.D, p1.Z), corner.At(d0, p1.D, p1.Z)
                            };
                        DFacet facet = MakeFacet(poly, connect ? "connect" : "cone");
                        if (facet != null)
                        {
                            facet.Corner = ki;
                            facets.Add(facet);
                            coneFacets++;
                        }
                    }
                }
            }
        }
        Log.Info($"IXNENO: distance planes: {chords.Count} chords, {cones.Count} re-entrant corner(s) ({(connect ? "edges connected by flat faces" : "profile rotated around the corner")}), {convex} convex corner(s), {facets.Count} facets ({coneFacets} cone).");

        // Shadows that other boundary lines cast over each chord and corner.
        sink.far = Math.Max(Math.Max(1.0, model.Diagonal) * 2, 3000.0);
        var chordShadows = new List<(XYZ, double)[]>[chords.Count];
        for (int ci = 0; ci < chords.Count; ci++)
        {
            DChord me = chords[ci];
            var shadows = new List<(XYZ, double)[]>();
            foreach (DChord other in chords)
            {
                if (ReferenceEquals(other, me))
                    continue;
                // Only the part of another chord lying strictly on this chord's inward side can
                // shade it. That part is swept inward by far to form the shadow region; when
                // QuadPlanes returns null, no shadow is added.
                var part = ClipSeg(other.A, other.B, x => me.NIn.DotProduct(x - me.A), 1e-6);
                if (part == null)
                    continue;
                var edges = QuadPlanes(new List<XYZ>
                {
                    part[0], part[1], part[1] + me.NIn * sink.far, part[0] + me.NIn * sink.far
                });
                if (edges != null)
                    shadows.Add(edges);
            }
            chordShadows[ci] = shadows;
        }

        var cornerShadows = new List<(XYZ, double)[]>[cones.Count];
        for (int ki = 0; ki < cones.Count; ki++)
        {
            var corner = new ShadowCorner();
            var (cIn, cOut, cv, _) = cones[ki];
            corner.V = cv;
            // The bisector of both inward normals falls back to the incoming normal when the two
            // cancel.
            corner.mid = cIn.NIn + cOut.NIn;
            corner.mid = corner.mid.GetLength() < 1e-9 ? cIn.NIn : corner.mid.Normalize();
            var shadows = new List<(XYZ, double)[]>();
            foreach (DChord other in chords)
            {
                // Chords touching the corner point within 0.02 ft are its own sides and cast no
                // shadow on it.
                if (other.A.DistanceTo(corner.V) < 0.02 || other.B.DistanceTo(corner.V) < 0.02)
                    continue;
                var part = ClipSeg(other.A, other.B, corner.Along, MinVolume);
                if (part == null)
                    continue;
                var edges = QuadPlanes(new List<XYZ>
                {
                    part[0], part[1], corner.Far(part[1], ref sink), corner.Far(part[0], ref sink)
                });
                if (edges != null)
                    shadows.Add(edges);
            }
            cornerShadows[ki] = shadows;
        }

        var shaded = new List<DFacet>();
        int cuts = 0;
        foreach (DFacet facet in facets)
        {
            // Strips use their chord's shadows and cone pieces use their corner's; a facet with
            // neither is kept whole.
            var shadows = facet.Chord >= 0 ? chordShadows[facet.Chord]
                : facet.Corner >= 0 ? cornerShadows[facet.Corner]
                : null;
            var pieces = new List<List<XYZ>> { facet.Poly };
            if (shadows != null)
            {
                foreach (var shadow in shadows)
                {
                    var left = new List<List<XYZ>>();
                    foreach (var piece in pieces)
                        SubtractRegion(piece, shadow, left);
                    // A cut is counted whenever a shadow leaves anything other than the single
                    // original piece.
                    if (left.Count != 1 || !ReferenceEquals(left[0], pieces[0]))
                        cuts++;
                    pieces = left;
                    if (pieces.Count == 0)
                        break;
                }
            }
            foreach (var piece in pieces)
            {
                // A piece still reference-equal to facet.Poly was untouched by every shadow, so
                // the original facet is kept instead of being rebuilt.
                if (ReferenceEquals(piece, facet.Poly))
                {
                    shaded.Add(facet);
                }
                else
                {
                    // Cut pieces become new facets that inherit kind, chord and corner; a piece
                    // that MakeFacet rejects is dropped.
                    DFacet cut = MakeFacet(piece, facet.Kind);
                    if (cut != null)
                    {
                        cut.Chord = facet.Chord;
                        cut.Corner = facet.Corner;
                        shaded.Add(cut);
                    }
                }
            }
        }
        Log.Info($"IXNENO: distance planes: {facets.Count} facets -> {shaded.Count} after the shadows of other boundary lines ({cuts} cuts).");
        facets = shaded;

        // Envelope: the part of each facet not lying above another facet.
        var envelope = new List<(DFacet Facet, List<XYZ> Poly)>();
        foreach (DFacet facet in facets)
        {
            var pieces = new List<List<XYZ>> { facet.Poly };
            foreach (DFacet other in facets)
            {
                if (pieces.Count == 0)
                    break;
                // Facets whose plan boxes do not overlap are skipped, and pieces outside the other
                // box pass through unchanged, since this subtraction runs for every pair of
                // facets.
                if (ReferenceEquals(other, facet) || other.MaxX < facet.MinX || other.MinX > facet.MaxX
                    || other.MaxY < facet.MinY || other.MinY > facet.MaxY)
                    continue;
                // The region removed is the other facet's plan footprint combined with the
                // half-space (-N, -D - 0.0003), which puts a 0.0003 ft tolerance on that facet's
                // plane.
                var under = other.Edges.Concat(new[] { (-other.N, -other.D - 0.0003) }).ToArray();
                var left = new List<List<XYZ>>();
                foreach (var piece in pieces)
                {
                    if (!BoxHit(piece, other.MinX, other.MaxX, other.MinY, other.MaxY))
                        left.Add(piece);
                    else
                        SubtractRegion(piece, under, left);
                }
                pieces = left;
            }
            foreach (var piece in pieces)
                envelope.Add((facet, piece));
        }

        // Vertical faces, cut by shadows and by the facets above them.
        int wallPieces = 0;
        foreach (var (poly, dir, owner) in walls)
        {
            var pieces = new List<List<XYZ>> { poly };
            // Step faces (owner >= 0) are first cut by their chord's shadows; line walls with
            // owner -1 skip this step.
            if (owner >= 0)
            {
                foreach (var shadow in chordShadows[owner])
                {
                    var left = new List<List<XYZ>>();
                    foreach (var piece in pieces)
                        SubtractRegion(piece, shadow, left);
                    pieces = left;
                    if (pieces.Count == 0)
                        break;
                }
            }
            foreach (DFacet facet in facets)
            {
                // A step face is never cut by its own chord's strips. Every other facet removes
                // its footprint-and-plane region from the wall, as in the envelope step.
                if (owner >= 0 && facet.Chord == owner)
                    continue;
                var under = facet.Edges.Concat(new[] { (-facet.N, -facet.D - 0.0003) }).ToArray();
                var left = new List<List<XYZ>>();
                foreach (var piece in pieces)
                    SubtractRegion(piece, under, left);
                pieces = left;
                if (pieces.Count == 0)
                    break;
            }
            foreach (var piece in pieces)
            {
                // Each remaining wall piece becomes one plate facing dir, which is the chord's
                // inward normal reversed.
                AddPlanePiece(piece, dir, ref sink);
                wallPieces++;
            }
        }

        // Crop loop for the maximum height surface.
        var cropTris = new List<(XYZ, double)[]>();
        List<XYZ> crop = request.CropLoop;
        // Without a crop loop of at least three points, a closed loop uses the chord start points
        // as its outline; an open chain gets no crop.
        if ((crop == null || crop.Count < 3) && request.IsClosedLoop)
            crop = chords.Select(c => c.A).ToList();
        if (capHeight && crop != null && crop.Count >= 3)
        {
            var flatCrop = crop.Select(q => new XYZ(q.X, q.Y, 0)).ToList();
            // The crop outline is ear-clipped into plan triangles, and degenerate ones (area near
            // zero, or not three edges) are dropped. Each kept triangle is stored as its three
            // edge half-planes.
            foreach (int[] tri in EarClip(flatCrop))
            {
                var edges = PlanEdges(new List<XYZ> { flatCrop[tri[0]], flatCrop[tri[1]], flatCrop[tri[2]] }, out double area);
                if (Math.Abs(area) > 1e-6 && edges.Length == 3)
                    cropTris.Add(edges);
            }
            Log.Info($"IXNENO: distance planes: max height surface cropped to a loop of {flatCrop.Count} points ({cropTris.Count} triangles).");
        }

        // Slopes over the terrain triangles, and the maximum height cap.
        int slopePieces = 0;
        int capPieces = 0;
        foreach (var (facet, poly) in envelope)
        {
            double minX = poly.Min(q => q.X);
            double maxX = poly.Max(q => q.X);
            double minY = poly.Min(q => q.Y);
            double maxY = poly.Max(q => q.Y);
            // Cap edges are the plan edges of this envelope piece, computed only when a cap is
            // wanted.
            var capEdges = capHeight ? PlanEdges(poly, out _) : null;
            // tr holds a terrain triangle as nine numbers: x, y and z for each of its three
            // corners.
            foreach (double[] tr in model.TrianglesIn(minX, maxX, minY, maxY))
            {
                // InTri clips a polygon against the three plan edges of tr, each given by the edge
                // normal (dy, -dx) and the line through the edge's first corner.
                List<XYZ> InTri(List<XYZ> q)
                {
                    for (int edge = 0; edge < 3 && q != null; edge++)
                    {
                        double x0 = tr[edge * 3];
                        double y0 = tr[edge * 3 + 1];
                        double x1 = tr[(edge + 1) % 3 * 3];
                        double y1 = tr[(edge + 1) % 3 * 3 + 1];
                        var n = new XYZ(y1 - y0, -(x1 - x0), 0);
                        q = KeepInside(q, n, n.X * x0 + n.Y * y0);
                    }
                    return q;
                }

                var v0 = new XYZ(tr[0], tr[1], tr[2]);
                XYZ normal = (new XYZ(tr[3], tr[4], tr[5]) - v0).CrossProduct(new XYZ(tr[6], tr[7], tr[8]) - v0);
                // Degenerate terrain triangles are skipped, and the normal is flipped to point
                // upwards so that both plane clips below act on consistent sides.
                if (normal.GetLength() < 1e-12)
                    continue;
                normal = normal.Normalize();
                if (normal.Z < 0)
                    normal = -normal;

                // The slope plate is the envelope piece within this triangle in plan, clipped to
                // the terrain plane through v0 and, with a finite maximum, to that plane raised by
                // maxHeight.
                var slope = InTri(poly);
                if (slope != null)
                    slope = KeepInside(slope, -normal, -normal.DotProduct(v0));
                if (slope != null && !double.IsInfinity(maxHeight))
                    slope = KeepInside(slope, normal, normal.DotProduct(v0 + new XYZ(0, 0, maxHeight)));
                if (slope != null)
                {
                    AddPlanePiece(slope, -facet.N, ref sink);
                    slopePieces++;
                }

                if (!capHeight)
                    continue;
                // The cap is the terrain triangle lifted by maxHeight, so it follows the ground
                // rather than being level. It is clipped to this piece's plan edges and to the
                // facet's plane.
                var cap = new List<XYZ>
                {
                    new XYZ(tr[0], tr[1], tr[2] + maxHeight),
                    new XYZ(tr[3], tr[4], tr[5] + maxHeight),
                    new XYZ(tr[6], tr[7], tr[8] + maxHeight)
                };
                foreach (var edge in capEdges)
                {
                    cap = KeepInside(cap, edge.Item1, edge.Item2);
                    if (cap == null)
                        break;
                }
                if (cap != null)
                    cap = KeepInside(cap, facet.N, facet.D);
                if (cap == null)
                    continue;

                // Without crop triangles the whole cap piece is emitted; otherwise one plate is
                // emitted for its overlap with each crop triangle.
                if (cropTris.Count == 0)
                {
                    AddPlanePiece(cap, -normal, ref sink);
                    capPieces++;
                }
                else
                {
                    foreach (var cropTri in cropTris)
                    {
                        var piece = cap;
                        foreach (var edge in cropTri)
                        {
                            piece = KeepInside(piece, edge.Item1, edge.Item2);
                            if (piece == null)
                                break;
                        }
                        if (piece != null)
                        {
                            AddPlanePiece(piece, -normal, ref sink);
                            capPieces++;
                        }
                    }
                }
            }
        }
        Log.Info($"IXNENO: distance planes: {envelope.Count} envelope pieces, {wallPieces} wall, {slopePieces} slope and {capPieces} max-height pieces, {sink.slivers} slivers dropped, {sink.made} solids ({sink.thickness * 304.8:0.##} mm).");

        // count is the number of solids the sink made, not the number of pieces passed to
        // AddPlanePiece.
        count = sink.made;
        return sink.result;
    }
}
