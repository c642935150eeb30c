/*
 * Cuts wedge-shaped volumes out of a terrain solid along each boundary segment so the remaining
 * ground climbs by that segment's slope or stepped rule. There are two passes. The profile pass
 * follows the sampled ground under every chord, and the slope pass uses only the ground heights at
 * the division ends. Both build a wedge polygon, extrude it along the chord and subtract it from
 * the solid. Concave corners between touching segments get Mitre clips, computed from chord-level
 * end directions, and wedges are pushed past their ends so the clip can trim them. Failed cuts are
 * retried with small shifts, then without the mitre or in two halves, and CutStats and the log
 * record each outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine
{
    /// <summary>
    /// Orchestrates the boolean cutting: terrain solid → base cut → slope wedges → final solid.
    /// </summary>
    public static partial class IxnenoEngine
    {
        // The profile wedges: one thin solid per chord piece of the ground
        // profile, so the rule survives any sampling of the centreline.
        private static Solid ApplyProfileWedges(Solid solid, IList<SegmentInput> segments,
            bool isCcw, TerrainModel model, IxnenoRequest request, CutStats stats)
        {
            // The profile is capped at the user's max height (100 m when the
            // cap is switched off).
            double wedgeMax = request.ApplyMaxHeight ? request.MaxHeightMetres : 100.0;
            int total = 0;

            // Corner cones are used without steps; with steps the concave
            // corners are mitred at the bisector instead.
            var seen = new HashSet<int>();
            // One stepped segment anywhere switches every corner in the run from cones to mitres.
            bool anySteps = segments.Any(x => x.Steps != null);
            // The cone pass runs once before the wedges (stage 1) and once after them (stage 2),
            // and both calls share the same seen set.
            if (!anySteps)
                solid = ApplyCornerCones(solid, segments, isCcw, request, model, stats, 1, seen);
            // Without steps, both arrays hold only nulls, so every wedge end stays plain. Closed
            // loops are clipped at the bisector using the loop orientation. Open paths get
            // straight clips, with the orientation taken from the first segment's InwardLeft flag
            // (false on an empty list).
            var (mitreStart, mitreEnd) = !anySteps
                ? (new Mitre[segments.Count], new Mitre[segments.Count])
                : (request.IsClosedLoop
                    ? ComputeMitres(segments, isCcw)
                    : ComputeMitres(segments, segments.Count > 0 && segments[0].InwardLeft, perp: true));

            foreach (var seg in segments)
            {
                // IndexOf gives the segment's 1-based number for the logs; if the same instance
                // appears twice, both get the first index.
                int segNumber = segments.IndexOf(seg) + 1;

                // Vertical limit: a vertical wall on the true centreline means
                // NO slope: there is no level-to-ground line there, and
                // offset=0 has nowhere to spread laterally. Skip the entire
                // heavy sampling/polygon computation for this segment.
                if (seg.Steps == null && seg.AngleDegrees >= 89.9 && seg.OffsetMetres <= 0.000001)
                {
                    Log.Info($"IXNENO: segment {segNumber}: vertical limit, no slope.");
                    continue;
                }

                // chords come from the shape
                var curve = seg.Curve;
                // Curves get at least Divisions chords, and also about one per 1.5 m of length,
                // capped at 60 by that rule. Example: a 30 ft arc is 9.144 m, 9.144/1.5 = 6.096,
                // ceil gives 7, and with Divisions 3 the result is max(3, 7) = 7 chords.
                int chords = curve is Line ? 1
                    : Math.Max(Math.Max(1, seg.Divisions), Math.Min(60, (int)Math.Ceiling(curve.Length * 0.3048 / 1.5)));
                // Either rule kind yields ProfilePoint entries (D out from the line, Z up, both in
                // metres) capped at wedgeMax, with the same 300.0 argument passed to both
                // builders.
                var poly = seg.Steps != null ? seg.Steps.WedgePolygon(wedgeMax, 300.0)
                    : IxnenoRules.WedgePolygon(seg.VerticalHeightMetres, seg.OffsetMetres, seg.AngleDegrees,
                        seg.RiseMetres, seg.Angle2Degrees, wedgeMax, 300.0);
                if (seg.Steps != null)
                {
                    // Each step adds two profile points, so the limit of 400 points reports as 200
                    // steps; for example, 450 points is reported as 225 steps.
                    if (poly.Count > 400)
                        throw new IxnenoUserException($"Segment {segNumber}: this stepped rule makes {poly.Count / 2} steps up to the max height, which is too many. Use a larger 'every' value or a lower max height.");
                    Log.Info($"IXNENO: segment {segNumber}: stepped rule ({seg.Steps.Rows.Count} rows, {poly.Count} profile points): {seg.Steps.Summary()}");
                }
                // This index matches segNumber - 1 and selects this segment's own entries in the
                // per-segment mitre arrays.
                int mIdx = segments.IndexOf(seg);
                var mS = mitreStart[mIdx];
                var mE = mitreEnd[mIdx];
                // MitreExt returns 0 for a null mitre, so only ends that meet a concave corner are
                // extended. The extension uses request.MaxHeightMetres even when the height cap is
                // off.
                double extS = MitreExt(mS, poly, request.MaxHeightMetres);
                double extE = MitreExt(mE, poly, request.MaxHeightMetres);

                for (int k = 0; k < chords; k++)
                {
                    // Normalized parameters split the curve evenly: with 3 chords, chord 1 spans 0
                    // to 1/3 and chord 3 spans 2/3 to 1.
                    var p1 = curve.Evaluate((double)k / chords, normalized: true);
                    var p2 = curve.Evaluate((double)(k + 1) / chords, normalized: true);
                    // The chord is flattened to XY, and chords shorter than 0.001 ft are skipped.
                    var dv = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0);
                    if (dv.GetLength() < 0.001) continue;
                    var t = dv.Normalize();
                    XYZ nIn = InwardNormal(t, isCcw, request, seg);

                    // ground profile along the centreline chord
                    var profile = model.Profile(p1, p2);
                    // Only stepped rules whose polygon has real steps may move the sampling line.
                    if (seg.Steps != null && poly.Count > 2)
                    {
                        // vertical first wall: the ground at the inner side of
                        // the first wall decides the profile, where the step
                        // stack starts
                        double clearance = seg.Steps.FirstWallClearance() * FeetPerMetre;
                        // The clearance is converted from metres to internal feet, and MinVolume
                        // serves here as a small length threshold.
                        if (clearance > MinVolume)
                        {
                            try
                            {
                                // The profile is sampled along a copy of the chord moved inward by
                                // the first-wall clearance. If that copy is off the Toposolid, or
                                // yields fewer than two points, the ground under the drawn line is
                                // kept.
                                var shifted = model.Profile(p1 + nIn * clearance, p2 + nIn * clearance);
                                if (shifted.Count >= 2) profile = shifted;
                            }
                            catch (IxnenoUserException)
                            {
                                Log.Warn($"IXNENO: segment {segNumber}: the first wall is not over the Toposolid, so the ground at the line you drew is used.");
                            }
                        }
                    }
                    // Up to 60 vertices are logged with the invariant culture, so the decimal
                    // separator stays a dot on any locale.
                    Log.Info($"IXNENO: segment {segNumber} chord {k + 1}/{chords}: {profile.Count} profile vertices, "
                        + "ground (m) " + string.Join(" ", profile.Take(60).Select(q => $"{q.Key.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}/{q.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}"))
                        + (profile.Count > 60 ? " ..." : ""));

                    for (int i = 0; i + 1 < profile.Count; i++)
                    {
                        // Each profile Key scales the flat chord vector, so it acts as a fraction
                        // along the chord, and each Value becomes the point's Z.
                        var a = new XYZ(p1.X + profile[i].Key * dv.X, p1.Y + profile[i].Key * dv.Y, profile[i].Value);
                        var b = new XYZ(p1.X + profile[i + 1].Key * dv.X, p1.Y + profile[i + 1].Key * dv.Y, profile[i + 1].Value);
                        // Pieces shorter than MinVolume are not cut.
                        if ((b - a).GetLength() < MinVolume) continue;
                        // a failed piece is retried in two halves so a thin
                        // sliver is not silently dropped. The mitre stays on
                        // the outer ends of the segment's first and last pieces.
                        Exception last = null;
                        // Only the first piece of the first chord carries the start-end flag, and
                        // only the last piece of the last chord carries the end flag.
                        bool applied = TrySlopeWedge(a, b,
                            k == 0 && i == 0, k == chords - 1 && i == profile.Count - 2);
                        if (!applied)
                        {
                            // The piece is split at its midpoint, and each half keeps only the
                            // outer-end flag it owns.
                            var mid = a + (b - a) * 0.5;
                            bool h1 = TrySlopeWedge(a, mid, k == 0 && i == 0, false);
                            bool h2 = TrySlopeWedge(mid, b, false, k == chords - 1 && i == profile.Count - 2);
                            // A piece counts as applied only when both halves cut; if just one
                            // half succeeds, the piece is still counted as failed.
                            if (h1 && h2)
                            {
                                applied = true;
                                Log.Info($"IXNENO: slope wedge (segment {segNumber}, chord {k + 1}, piece {i + 1}) cut in two halves.");
                            }
                        }
                        if (!applied)
                        {
                            stats.Failed++;
                            Log.Warn($"IXNENO: slope wedge failed (segment {segNumber}, chord {k + 1}, piece {i + 1}). {last?.Message}");
                        }

                        // Lays the rule's wedge polygon out at the piece's start (D along the
                        // inward normal, Z above its ground), cuts it along the piece and keeps
                        // the result; mitres and their extensions only on the segment's outer ends.
                        bool TrySlopeWedge(XYZ from, XYZ to, bool outerStart, bool outerEnd)
                        {
                            var pts = LayOutWedge(poly, from, from.Z, nIn);
                            try
                            {
                                solid = CutWedge(solid, pts, to - from, segNumber, k + 1, i + 1,
                                    outerStart ? extS : 0, outerEnd ? extE : 0, outerStart ? mS : null, outerEnd ? mE : null);
                                total++;
                                stats.Made++;
                                return true;
                            }
                            catch (Exception ex)
                            {
                                last = ex;
                                return false;
                            }
                        }
                    }
                }
            }
            Log.Info($"IXNENO: {total} slope wedges applied.");

            // The second cone pass runs after all wedges have been subtracted.
            if (!anySteps)
                solid = ApplyCornerCones(solid, segments, isCcw, request, model, stats, 2, seen);
            else
                Log.Info("IXNENO: stepped rule(s): concave corners mitred (steps extended until they meet), concave-corner setting ignored.");
            return solid;
        }

        // number of straight pieces one segment is split into: several
        // chords for a curve, one for a straight segment.
        private static int ChordCountFor(Curve c, SegmentInput seg)
        {
            // This is the same chord count as the profile pass, so the corner directions match the
            // chords that are actually cut.
            return c is Line ? 1 : Math.Max(Math.Max(1, seg.Divisions), Math.Min(60, (int)Math.Ceiling(c.Length * 0.3048 / 1.5)));
        }

        // The unit direction of the polyline chord where it leaves one end of a
        // segment. Rules use chord-level directions (matching the per-chord
        // scan), not the whole-arc tangent. Returns nulls for a
        // degenerate segment.
        private static (XYZ A0, XYZ B1) EndChordDirs(SegmentInput seg)
        {
            var c = seg.Curve;
            // Dir returns null when the chord between two normalized parameters is shorter than
            // 0.001 ft in plan.
            XYZ Dir(double a, double b)
            {
                var p = c.Evaluate(a, true); var q = c.Evaluate(b, true);
                var v = new XYZ(q.X - p.X, q.Y - p.Y, 0);
                return v.GetLength() < 0.001 ? null : v.Normalize();
            }
            int n = ChordCountFor(c, seg);
            // A0 is the direction of the first chord and B1 of the last; for a Line (n = 1), both
            // span the whole segment.
            return (Dir(0, 1.0 / n), Dir((n - 1.0) / n, 1));
        }

        // For each shared vertex between segments s and s+1, the mitre at
        // the start of s+1 and at the end of s, for concave corners only.
        // perp=true gives each end a straight clip (used for open paths);
        // otherwise both ends are clipped at the bisector.
        private static (Mitre[] ForStart, Mitre[] ForEnd) ComputeMitres(IList<SegmentInput> segs, bool isCcw, bool perp = false)
        {
            XYZ Left(XYZ v) { return new XYZ(-v.Y, v.X, 0); }
            int n = segs.Count;
            var forEnd = new Mitre[n];
            var forStart = new Mitre[n];
            // With fewer than two segments there are no corners, and both arrays stay all null.
            if (n < 2) return (forStart, forEnd);
            var dirs = segs.Select(EndChordDirs).ToList();
            int mitred = 0;
            for (int s = 0; s < n; s++)
            {
                // The index wraps around, so a closed loop's last-to-first corner is checked; on
                // an open path that pair is usually too far apart and is skipped below.
                int s1 = (s + 1) % n;
                var pa = segs[s].Curve.GetEndPoint(1);
                var pb = segs[s1].Curve.GetEndPoint(0);
                // Endpoints count as shared when their plan Manhattan distance is at most 0.05 ft.
                if (Math.Abs(pa.X - pb.X) + Math.Abs(pa.Y - pb.Y) > 0.05) continue;
                var t1 = dirs[s].B1; var t2 = dirs[s1].A0;
                if (t1 == null || t2 == null) continue;
                // Z of the cross product is the turn direction. Example: t1=(1,0), t2=(0,-1) gives
                // -1, a right turn, which is concave on a CCW path and is kept; positive or
                // near-zero turns along the orientation are treated as convex.
                double crossv = t1.X * t2.Y - t1.Y * t2.X;
                if ((isCcw ? crossv : -crossv) > -0.001) continue; // convex
                // nL and nR are the inward normals of the two chords, and their sum points along
                // the inward bisector.
                var nL = isCcw ? Left(t1) : -Left(t1);
                var nR = isCcw ? Left(t2) : -Left(t2);
                var bis = nL + nR;
                // short-circuit so a zero-length bisector cannot hit
                // Normalize() (which throws on a zero vector)
                if (bis.GetLength() < 0.05) continue;
                bis = bis.Normalize();
                // v is the horizontal direction perpendicular to the bisector; a mitre's Keep
                // becomes the normal of the clipping plane.
                var v = new XYZ(-bis.Y, bis.X, 0);
                XYZ KeepToward(XYZ original) { return v.DotProduct(original) >= 0 ? v : -v; }
                XYZ Toward(XYZ u) { return u.DotProduct(bis) >= 0 ? u : -u; }
                // The corner point is the midpoint of the two nearly coincident endpoints.
                var vEnd = new XYZ((pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2, 0);
                if (perp)
                {
                    // straight clip for open paths: each end keeps the side
                    // along the other segment's direction
                    double tanPerp = Math.Tan(Math.Min(Math.Acos(Math.Max(-1, Math.Min(1, t1.DotProduct(t2)))), 80.0 * Math.PI / 180.0));
                    // Toward flips each chord direction onto the bisector side.
                    forEnd[s] = new Mitre { V = vEnd, Keep = Toward(t2), TanHalf = tanPerp };
                    forStart[s1] = new Mitre { V = vEnd, Keep = Toward(t1), TanHalf = tanPerp };
                    mitred++;
                    continue;
                }
                // The tangent is taken from half the turn angle, capped at 87.5°; a 90° corner
                // gives 45°, so TanHalf = 1.
                double tanHalf = Math.Tan(Math.Min(Math.Acos(Math.Max(-1, Math.Min(1, t1.DotProduct(t2)))) / 2.0, 87.5 * Math.PI / 180.0));
                // KeepToward picks the sign of v that points back into each segment's own body:
                // along -t1 for the end of s, and along t2 for the start of s1.
                forEnd[s] = new Mitre { V = vEnd, Keep = KeepToward(-t1), TanHalf = tanHalf };
                forStart[s1] = new Mitre { V = vEnd, Keep = KeepToward(t2), TanHalf = tanHalf };
                mitred++;
            }
            if (mitred > 0) Log.Info($"IXNENO: {mitred} concave corner(s): the wedges are mitred at the bisector.");
            return (forStart, forEnd);
        }

        // extension to push the wedge past its end before the mitre clips it,
        // so the mitre does not clip off part of the profile.
        private static double MitreExt(Mitre m, List<IXNENO.Tool.Models.ProfilePoint> poly, double maxHeightMetres)
        {
            // A missing mitre or an empty polygon gives no extension.
            if (m == null || poly == null || poly.Count == 0) return 0;
            // The wedge depth is the smaller of the polygon's largest D and 2·max(maxHeight,1)+20
            // m; that depth × FeetPerMetre × TanHalf, plus 1 ft, is capped at 300. Example: D max
            // 30 m with max height 10 m gives a limit of 40, so 30 m is used; with TanHalf 1 that
            // is 30·FeetPerMetre + 1 ft.
            return Math.Min(Math.Min(poly.Max(q => q.D), 2.0 * Math.Max(maxHeightMetres, 1.0) + 20.0) * FeetPerMetre * m.TanHalf + 1.0, 300.0);
        }

        /// <summary>
        /// An exception on either sign is swallowed, and the other sign is still tried. It returns
        /// null when neither piece has volume on the keep side, within a tolerance of 1e-6.
        /// </summary>
        private static Solid KeepSide(Solid s, Mitre m)
        {
            // cut with both signs of the keep axis through V and take the
            // piece whose centroid lies on the keep side (a sign mistake
            // would otherwise throw the corner away and leave a hole).
            var keep = m.Keep;
            foreach (var sign in new[] { 1.0, -1.0 }) try
            {
                var q = BooleanOperationsUtils.CutWithHalfSpace(s,
                    Plane.CreateByNormalAndOrigin(keep * sign, m.V));
                if (q == null || q.Volume <= MinVolume) continue;
                var c = q.ComputeCentroid();
                if (new XYZ(c.X - m.V.X, c.Y - m.V.Y, 0).DotProduct(keep) < -0.000001) continue;
                return q;
            }
            catch { }
            return null;
        }

        // Extrudes a thin chord wedge, clipping each end to its corner mitre.
        // A null mitre or a zero extension means a plain end.
        private static Solid ExtrudeMitred(List<XYZ> pts, XYZ shift, XYZ dn, double length,
            double extStart, double extEnd, Mitre mStart, Mitre mEnd)
        {
            // An end is extended only when it has a mitre to trim it back.
            double eS = mStart != null ? extStart : 0;
            double eE = mEnd != null ? extEnd : 0;
            var curves = new List<Curve>();
            for (int i = 0; i < pts.Count; i++)
                curves.Add(Line.CreateBound(pts[i] + shift - dn * eS, pts[(i + 1) % pts.Count] + shift - dn * eS));
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { CurveLoop.Create(curves) }, dn, length + eS + eE);
            if (eS > 0)
            {
                // The start is clipped before the end; a failed clip throws so callers can fall
                // back to a plain wedge.
                solid = KeepSide(solid, mStart);
                if (solid == null) throw new InvalidOperationException("the corner clip failed");
            }
            if (eE > 0)
            {
                solid = KeepSide(solid, mEnd);
                if (solid == null) throw new InvalidOperationException("the corner clip failed");
            }
            return solid;
        }

        private static Solid CutWedge(Solid solid, List<XYZ> pts, XYZ dir, int seg, int chord, int piece, double extStart = 0, double extEnd = 0, Mitre mStart = null, Mitre mEnd = null)
        {
            // dir carries the full chord length, while d is its unit direction.
            var d = dir.Normalize();
            double len = dir.GetLength();
            // along moves the start back and lengthens the wedge by twice that amount, so it
            // overhangs both ends equally; drop moves the wedge up or down. The first entry is the
            // unshifted attempt.
            var jitters = new (double along, double drop)[]
            {
                (0, 0), (0.003, 0), (0.003, 0.0015), (0.006, -0.0015), (0.012, 0.003),
            };
            Exception last = null;
            bool mitreAvailable = (mStart != null && extStart > 0) || (mEnd != null && extEnd > 0);
            // First the mitred wedge, then the plain one: a failed mitred
            // attempt is not fatal, the plain wedge is used and the warning
            // says so.
            for (int pass = mitreAvailable ? 0 : 1; pass < 2; pass++)
            {
                var mStartE = pass == 0 ? mStart : null;
                var mEndE = pass == 0 ? mEnd : null;
                for (int i = 0; i < jitters.Length; i++)
                {
                    try
                    {
                        var shift = -d * jitters[i].along + new XYZ(0, 0, jitters[i].drop);
                        var wedge = ExtrudeMitred(pts, shift, d, len + jitters[i].along * 2, extStart, extEnd, mStartE, mEndE);
                        var cut = BooleanOperationsUtils.ExecuteBooleanOperation(solid, wedge, BooleanOperationsType.Difference);
                        if (i > 0) Log.Info($"IXNENO: slope wedge (segment {seg}, chord {chord}, piece {piece}) worked on retry {i}.");
                        if (pass == 0 && mitreAvailable) Log.Info($"IXNENO: segment {seg} chord {chord} piece {piece}: concave corner mitred at the bisector.");
                        return cut;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                    }
                }
                if (pass == 0) Log.Warn($"IXNENO: the mitred wedge failed (segment {seg}, chord {chord}); using the plain wedge. {last?.Message}");
            }
            // After every jitter of every pass has failed, the last exception goes to the caller.
            throw last ?? new InvalidOperationException("wedge cut failed");
        }

        /// <summary>
        /// Uses ground heights from heightAt at the division ends rather than a sampled profile. A
        /// division whose cut throws is counted as failed and leaves the solid as it was.
        /// </summary>
        private static Solid ApplySlopeCuts(Solid solid, IList<SegmentInput> segments, bool isCcw, Func<XYZ, double> heightAt, CutStats stats)
        {
            var cur = solid;

            // the same per-end mitre sets as the profile pass, computed once
            bool anySteps = segments.Any(x => x.Steps != null);
            // This pass always clips at the bisector, even on open paths.
            var (mStarts, mEnds) = anySteps ? ComputeMitres(segments, isCcw)
                : (new Mitre[segments.Count], new Mitre[segments.Count]);

            foreach (var seg in segments)
            {
                var curve = seg.Curve;
                // Only Divisions sets the chord count here; curve length is not considered.
                int chords = Math.Max(1, seg.Divisions);

                int segNumber = segments.IndexOf(seg) + 1;
                var mS = mStarts[segNumber - 1]; // mitre at this segment's own START
                var mE = mEnds[segNumber - 1];   // mitre at this segment's END
                // Only stepped segments get an extension, so plain-rule ends stay unclipped even
                // if a mitre exists.
                var polyT = seg.Steps != null ? seg.Steps.WedgePolygon(seg.MaxHeightMetres, 300.0) : null;
                double extS = polyT == null ? 0 : MitreExt(mS, polyT, seg.MaxHeightMetres);
                double extE = polyT == null ? 0 : MitreExt(mE, polyT, seg.MaxHeightMetres);

                for (int k = 0; k < chords; k++)
                {
                    var p1 = curve.Evaluate((double)k / chords, normalized: true);
                    var p2 = curve.Evaluate((double)(k + 1) / chords, normalized: true);
                    double z1 = heightAt(p1);
                    double z2 = heightAt(p2);
                    // Heights are logged in metres by converting from feet with 0.3048.
                    Log.Info($"IXNENO: segment {segNumber} division {k + 1}/{chords}: ground {z1 * 0.3048:0.00} m -> {z2 * 0.3048:0.00} m.");
                    var dv = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0);
                    if (dv.GetLength() < 0.001) continue;
                    var t = dv.Normalize();
                    // left-hand normal of the division for CCW paths,
                    // right-hand normal for CW ones
                    XYZ n = isCcw ? new XYZ(-t.Y, t.X, 0) : new XYZ(t.Y, -t.X, 0);

                    try
                    {
                        Solid wedge = MakeWedge(seg, p1, p2, z1, z2, t, n,
                            k == 0 ? extS : 0, k == chords - 1 ? extE : 0, mS, mE);
                        Solid next = BooleanOperationsUtils.ExecuteBooleanOperation(cur, wedge,
                            BooleanOperationsType.Difference);
                        // A null or near-empty result is ignored, so cur never becomes empty, and
                        // Made counts only the results that are kept.
                        if (next != null && next.Volume > MinVolume) { cur = next; stats.Made++; }
                    }
                    catch (Exception ex)
                    {
                        stats.Failed++;
                        Log.Warn($"IXNENO: wedge cut failed (segment {segNumber}, division {k + 1}). {ex.Message}");
                    }
                }
            }
            return cur;
        }

        // The wedge polygon laid out at p1: D along the inward normal, Z above the ground z1.
        private static List<XYZ> LayOutWedge(List<ProfilePoint> poly, XYZ p1, double z1, XYZ nIn)
        {
            var pts = new List<XYZ>();
            foreach (var pp in poly)
            {
                // D is laid out along the inward normal and Z is added above the start-point
                // ground, both converted from metres to feet.
                var off = nIn * (pp.D * FeetPerMetre);
                var v = new XYZ(p1.X + off.X, p1.Y + off.Y, z1 + pp.Z * FeetPerMetre);
                // Consecutive points closer than 0.005 ft are merged, so no near-zero edge reaches
                // Line.CreateBound.
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(v) > 0.005) pts.Add(v);
            }
            // drop a closing point that repeats the first one
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 0.005) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        // Volume whose boundary climbs at the slope rule from the division
        // profile.
        private static Solid MakeWedge(SegmentInput seg, XYZ p1, XYZ p2, double z1, double z2,
            XYZ t, XYZ nIn, double extStart = 0, double extEnd = 0, Mitre mStart = null, Mitre mEnd = null)
        {
            // the wedge polygon is laid out from the line along the inward
            // normal, with heights relative to the ground at the start point.
            var poly = seg.Steps != null ? seg.Steps.WedgePolygon(seg.MaxHeightMetres, 300.0)
                : IxnenoRules.WedgePolygon(seg.VerticalHeightMetres, seg.OffsetMetres,
                    seg.AngleDegrees, seg.RiseMetres, seg.Angle2Degrees, seg.MaxHeightMetres, 300.0);
            var pts = LayOutWedge(poly, p1, z1, nIn);

            // The direction includes z2 - z1, so the extrusion follows the ground's rise between
            // the division ends.
            var dv = new XYZ(p2.X - p1.X, p2.Y - p1.Y, z2 - z1);
            if (mStart != null && extStart > 0 || mEnd != null && extEnd > 0)
                try { return ExtrudeMitred(pts, XYZ.Zero, dv.Normalize(), dv.GetLength(), extStart, extEnd, mStart, mEnd); }
                catch (Exception ex) { Log.Warn("IXNENO: the mitred wedge failed; using the plain wedge. " + ex.Message); }
            // The plain wedge is built when there is no mitre, or after the mitred attempt has
            // thrown.
            return ExtrudeMitred(pts, XYZ.Zero, dv.Normalize(), dv.GetLength(), 0, 0, null, null);
        }
    }
}
