/*
 * Cuts the inward-turning corners of a cut or fill solid by subtracting cutter solids whose tops
 * follow a slope profile swept around each corner point. ApplyCornerCones walks the consecutive
 * boundary segments. It picks the corners that turn inward and lie over the terrain, and builds
 * one profile for each corner. It tries TryLedgeCornerCutter for profiles with a ledge, then
 * TryCornerCutter as one piece, and finally cuts each slice and profile step on its own. Both
 * helpers retry with wider angles and replace the solid only when every cut of an attempt
 * succeeds; all paths add to the shared CutStats.
 */
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine;

public static partial class IxnenoEngine
{
    /// <summary>
    /// Returns the solid with every qualifying corner cut, or the input unchanged when there are
    /// fewer than two segments or no terrain model. Phase 1 handles only ledge corners and records
    /// the segment indices that succeed in ledgeDone; phase 2 skips those indices; phase 0 handles
    /// every corner.
    /// </summary>
    private static Solid ApplyCornerCones(Solid solid, IList<SegmentInput> segments, bool isCcw, IxnenoRequest request,
        TerrainModel model, CutStats stats, int phase = 0, HashSet<int> ledgeDone = null)
    {
        Solid result = solid;
        int count = segments.Count;
        if (count < 2 || model == null) return result;
        bool connect = request.ConcaveConnect;
        // Cone reach in feet is 1.2 times the terrain diagonal, with a floor of 100: a diagonal of
        // 50 gives 100, and 200 gives 240.
        double farFt = Math.Max(Math.Max(1.0, model.Diagonal) * 1.2, 100.0);
        int corners = 0, cuts = 0, failed = 0;
        for (int i = 0; i < count; i++)
        {
            int next = i + 1;
            // The last segment pairs with the first only for a closed loop, so an open chain has
            // count - 1 corners.
            if (next >= count)
            {
                if (!request.IsClosedLoop) break;
                next = 0;
            }
            SegmentInput segA = segments[i], segB = segments[next];
            XYZ end = segA.Curve.GetEndPoint(1);
            XYZ start = segB.Curve.GetEndPoint(0);
            // The segments must meet within 0.05 of summed X and Y distance; otherwise they share
            // no corner.
            if (Math.Abs(end.X - start.X) + Math.Abs(end.Y - start.Y) > 0.05) continue;
            XYZ uA = EndChordDirs(segA).Item2;
            XYZ uB = EndChordDirs(segB).Item1;
            if (uA is null || uB is null) continue;
            XYZ nA = InwardNormal(uA, isCcw, request, segA);
            XYZ nB = InwardNormal(uB, isCcw, request, segB);
            // Only corners where B's starting direction points against A's inward normal go on; a
            // straight or outward turn gives a non-negative dot product and is skipped.
            if (nA.DotProduct(uB) >= -0.0001) continue;
            // Signed turn from nA to nB, positive counterclockwise: nA = (0,1) and nB = (1,0) give
            // atan2(-1, 0) = -π/2.
            double phi = Math.Atan2(nA.X * nB.Y - nA.Y * nB.X, nA.DotProduct(nB));
            if (Math.Abs(phi) < 0.001) continue;
            XYZ V = new XYZ(end.X, end.Y, 0.0);
            double gz;
            // gz is the ground height at the corner in feet, the base to which profile heights are
            // added.
            if (!model.TryHeight(V.X, V.Y, out gz))
            {
                Log.Warn("IXNENO: a re-entrant corner is not over the Toposolid; its cone was skipped.");
                continue;
            }
            corners++;
            // The same reach in metres, to match the profile units: 100 ft gives 30.48 m.
            double rFarM = farFt * 0.3048;
            bool plainA = segA.Steps == null && segA.AngleDegrees >= 89.9 && segA.OffsetMetres <= 1e-6;
            bool plainB = segB.Steps == null && segB.AngleDegrees >= 89.9 && segB.OffsetMetres <= 1e-6;
            // A corner between two plain segments has no slope to sweep, but it still counts in
            // corners.
            if (plainA && plainB) continue;
            List<ProfilePoint> prA = plainA ? null : CornerProfile(segA, rFarM);
            List<ProfilePoint> prB = plainB ? null : CornerProfile(segB, rFarM);
            // A single non-plain side supplies the profile on its own, and two different profiles
            // are merged by LowerProfile.
            List<ProfilePoint> pr = prA == null ? prB : prB == null ? prA : SameProfile(prA, prB) ? prA : LowerProfile(prA, prB, rFarM);
            if (pr == null || pr.Count < 2) continue;
            // A connected corner uses one wedge; otherwise there is about one slice per 5 degrees,
            // with at least two, so 90 degrees gives 18 slices and 7 degrees gives 2.
            int slices = connect ? 1 : Math.Max(2, (int)Math.Ceiling(Math.Abs(phi) / (5.0 * Math.PI / 180.0)));

            bool hasLedge = false;
            double ledgeWidth = 0.0;
            List<ProfilePoint> ledgeRest = null;
            // The ledge path needs both sides to share one step-free profile and a turn under 170
            // degrees.
            if (LedgePivot && !plainA && !plainB && segA.Steps == null && segB.Steps == null && SameProfile(prA, prB)
                && Math.Abs(phi) < 170.0 * Math.PI / 180.0)
                hasLedge = LedgeCorner.TryGetLedge(prA, out ledgeWidth, out ledgeRest);

            // Corners that this phase does not handle are taken back out of the count, so the
            // summary reports only the corners worked here.
            if ((phase == 1 && !hasLedge) || (phase == 2 && hasLedge && ledgeDone != null && ledgeDone.Contains(i)))
            {
                corners--;
                continue;
            }

            if (hasLedge)
            {
                LedgeGeometry lg = LedgeCorner.Build(ledgeWidth, ledgeRest, nA.X, nA.Y, phi, slices, rFarM);
                if (TryLedgeCornerCutter(ref result, V, gz, nA, phi, slices, lg, rFarM, stats))
                {
                    cuts++;
                    ledgeDone?.Add(i);
                    Log.Info($"IXNENO: corner at ({V.X:0.0}, {V.Y:0.0}) has a {ledgeWidth:0.##} m ledge: mitred ledge, slope around its mitre point ({(connect ? "connected" : $"{slices} slices")}, {lg.Runs.Count} cutter(s)).");
                    continue;
                }
                Log.Warn($"IXNENO: the ledge corner cutter failed at ({V.X:0.0}, {V.Y:0.0}); {(phase == 1 ? "trying again after the wedges" : "using the rotation around the corner point instead")}.");
                // In phase 1 the corner is left for a later pass; in other phases it falls through
                // to the rotated cutter below.
                if (phase == 1)
                {
                    corners--;
                    continue;
                }
            }

            // A slice polygon's edge midpoints lie at cos(half slice angle) of its vertex
            // distance, so distances are divided by reach to cover the full radius. One 90 degree
            // slice gives 0.707, so dFar is about 1.41 times rFarM, and it is capped at 20 times.
            double reach = Math.Cos(Math.Abs(phi) / slices / 2.0);
            ProfilePoint last = pr[pr.Count - 1], prev = pr[pr.Count - 2];
            double dFar = Math.Min(rFarM / Math.Max(reach, 0.05), rFarM * 20.0);
            // The last profile step is extended along its own slope out to dFar, so the cone still
            // reaches the widened polygon's corners; the list's last point is replaced in place.
            if (dFar > last.D + 1e-6 && last.D - prev.D > 1e-9)
                pr[pr.Count - 1] = new ProfilePoint(dFar, prev.Z + (last.Z - prev.Z) * (dFar - prev.D) / (last.D - prev.D));
            // Cutters start 600 ft below the corner ground and rise 3000 ft, so the half-space
            // cuts, not the prism ends, shape the solid.
            double zLow = gz - 600.0;
            double height = 3000.0;
            if (TryCornerCutter(ref result, V, gz, nA, nB, uA, uB, phi, slices, pr, zLow, height, stats))
            {
                cuts++;
                Log.Info($"IXNENO: corner at ({V.X:0.0}, {V.Y:0.0}) cut in one piece ({slices} slices).");
                continue;
            }
            Log.Warn($"IXNENO: the one-piece corner cutter failed at ({V.X:0.0}, {V.Y:0.0}); cutting the corner slice by slice.");

            // C places a profile point at distance dM and height zM along a plan direction,
            // converted to feet; Pl places the matching footprint point at zLow.
            XYZ C(XYZ dir, double dM, double zM) => new XYZ(V.X, V.Y, gz) + dir * (dM * FeetPerMetre) + new XYZ(0, 0, zM * FeetPerMetre);
            XYZ Pl(XYZ dir, double dM) => new XYZ(V.X, V.Y, zLow) + dir * (dM * FeetPerMetre);
            XYZ mid = RotateZ(nA, phi / 2.0);
            for (int k = 0; k < slices; k++)
            {
                XYZ d1 = RotateZ(nA, phi * k / slices), d2 = RotateZ(nA, phi * (k + 1) / slices);
                for (int j = 0; j + 1 < pr.Count; j++)
                {
                    ProfilePoint p0 = pr[j], p1 = pr[j + 1];
                    if (p1.D - p0.D <= 1e-9) continue;
                    // q0 and q2 lie on the slice's first edge and q1 on its second, so the plane
                    // through them is the slope face of this slice and profile step.
                    XYZ q0 = C(d1, p0.D, p0.Z), q1 = C(d2, p1.D, p1.Z), q2 = C(d1, p1.D, p1.Z);
                    XYZ nrm = (q1 - q0).CrossProduct(q2 - q0);
                    if (nrm.GetLength() < 1e-12) continue;
                    nrm = nrm.Normalize();
                    // The normal is turned upward because CutWithHalfSpace keeps the side the
                    // normal points to, which makes the cutter the part of the prism above the
                    // slope face.
                    if (nrm.Z < 0) nrm = -nrm;
                    bool done = false;
                    Exception lastError = null;
                    foreach (double grow in new double[] { 0.25, 0.5, 1.0 })
                    {
                        try
                        {
                            // Only the outer slices widen past the corner edges by grow degrees;
                            // inner edges widen by 0.02 degrees, so neighbouring slices overlap
                            // slightly.
                            double growA = k == 0 ? grow : 0.02;
                            double growB = k == slices - 1 ? grow : 0.02;
                            XYZ e0 = RotateZ(d1, -growA * Math.Sign(phi) * Math.PI / 180.0);
                            XYZ e1 = RotateZ(d2, growB * Math.Sign(phi) * Math.PI / 180.0);
                            XYZ tip = new XYZ(V.X, V.Y, zLow) - mid * 0.05;
                            // A step that starts at the corner gets a triangle whose tip sits 0.05
                            // ft behind V, against the mid direction; other steps get a band
                            // between radii p0.D and p1.D.
                            var cl = p0.D <= 1e-9
                                ? new List<XYZ> { tip, Pl(e0, p1.D), Pl(e1, p1.D) }
                                : new List<XYZ> { Pl(e0, p0.D), Pl(e0, p1.D), Pl(e1, p1.D), Pl(e1, p0.D) };
                            var lines = new List<Curve>();
                            for (int m = 0; m < cl.Count; m++)
                                lines.Add(Line.CreateBound(cl[m], cl[(m + 1) % cl.Count]));
                            Solid cutter = BooleanOperationsUtils.CutWithHalfSpace(
                                GeometryCreationUtilities.CreateExtrusionGeometry(new[] { CurveLoop.Create(lines) }, XYZ.BasisZ, height),
                                Plane.CreateByNormalAndOrigin(nrm, q0));
                            // An empty cutter means nothing lies above this face, which counts as
                            // done, not as failed.
                            if (cutter == null || cutter.Volume <= MinVolume) { done = true; break; }
                            // A centroid on the wrong side throws, so the next, wider attempt
                            // runs.
                            if (nrm.DotProduct(cutter.ComputeCentroid() - q0) < 0)
                                throw new InvalidOperationException("the slice cutter kept the wrong side");
                            Solid sub = BooleanOperationsUtils.ExecuteBooleanOperation(result, cutter, BooleanOperationsType.Difference);
                            // A difference that leaves no volume is ignored, and the solid is
                            // kept.
                            if (sub != null && sub.Volume > MinVolume)
                            {
                                result = sub;
                                cuts++;
                                stats.Made++;
                            }
                            done = true;
                            break;
                        }
                        catch (Exception ex) { lastError = ex; }
                    }
                    // A failure is counted only after all three widths have thrown, and the solid
                    // stays as it was.
                    if (!done)
                    {
                        failed++;
                        stats.Failed++;
                        Log.Warn("IXNENO: a corner cone slice could not be cut. " + lastError?.Message);
                    }
                }
            }
        }
        if (corners > 0)
            Log.Info($"IXNENO: {corners} re-entrant corner(s) of the volume: {(connect ? "edges connected by flat faces" : "profile rotated around the corner point")}, {cuts} cuts, {failed} failed.");
        return result;
    }

    /// <summary>
    /// Subtracts the ledge cutters for one corner, trying each width in LedgeGrow until all runs
    /// succeed. Each run clips the same fan-shaped prism with its own planes and is subtracted from
    /// a working copy. Only a fully successful attempt replaces s and adds one to stats.Made. A run
    /// that empties the solid, or that throws, fails that width.
    /// </summary>
    private static bool TryLedgeCornerCutter(ref Solid s, XYZ V, double gz, XYZ nA, double phi, int slices,
        LedgeGeometry lg, double rFarM, CutStats stats)
    {
        int sig    = Math.Sign(phi);
        double zLow = gz - 600.0;

        XYZ Mid = RotateZ(nA, phi / 2.0);
        // The ledge pivot's distance from the corner in metres, added twice to the fan radius.
        double rMaxM = Math.Sqrt(lg.PivotX * lg.PivotX + lg.PivotY * lg.PivotY);

        foreach (double grow in LedgeGrow)
        {
            Solid cur = s; bool ok = true;
            try
            {
                // The fan directions start at nA widened by grow degrees, pass each inner slice
                // edge, and end at nA turned by phi plus grow.
                var dl = new List<XYZ> { RotateZ(nA, -sig * grow * Math.PI / 180.0) };
                for (int i = 1; i < slices; i++) dl.Add(RotateZ(nA, phi * i / slices));
                dl.Add(RotateZ(nA, phi + sig * grow * Math.PI / 180.0));
                double reach = Math.Cos(Math.Abs(phi) / slices / 2.0 + grow * Math.PI / 180.0);
                // Fan radius in feet, divided by reach so that the polygon edges clear the radius,
                // plus a 0.03 ft margin.
                double Lf = (rFarM + 2.0 * rMaxM) * FeetPerMetre / Math.Max(reach, 0.05) + 3.0 * 0.01;
                var cl = new List<XYZ>();
                foreach (XYZ d in dl) cl.Add(new XYZ(V.X, V.Y, zLow) + d * Lf);
                cl.Add(new XYZ(V.X, V.Y, zLow) - Mid * LedgeBack);
                // Reversing the points for a clockwise turn keeps the loop turning the same way
                // whatever the sign of phi.
                if (sig < 0) cl.Reverse();
                var lines = new List<Curve>();
                for (int i = 0; i < cl.Count; i++)
                    lines.Add(Line.CreateBound(cl[i], cl[(i + 1) % cl.Count]));
                Solid baseC = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { CurveLoop.Create(lines) }, XYZ.BasisZ, 3000.0);

                for (int ri = 0; ri < lg.Runs.Count; ri++)
                {
                    LedgeRun r = lg.Runs[ri];
                    Solid run = baseC;
                    foreach (LedgePlane pl in r.Planes)
                    {
                        var nrm = new XYZ(pl.Nx, pl.Ny, pl.Nz).Normalize();
                        // Plane origins are offsets in metres from the corner's ground point,
                        // lowered by LedgeLower in feet.
                        var org = new XYZ(V.X + pl.Ox * FeetPerMetre, V.Y + pl.Oy * FeetPerMetre,
                            gz + pl.Oz * FeetPerMetre - LedgeLower);
                        run = BooleanOperationsUtils.CutWithHalfSpace(run, Plane.CreateByNormalAndOrigin(nrm, org));
                        if (run == null || run.Volume <= MinVolume) break;
                    }
                    // A run clipped to nothing is skipped rather than failed.
                    if (run == null || run.Volume <= MinVolume) continue;
                    Solid sub;
                    try { sub = BooleanOperationsUtils.ExecuteBooleanOperation(cur, run, BooleanOperationsType.Difference); }
                    catch (Exception exB)
                    {
                        Log.Warn($"IXNENO: ledge corner cutter run {ri + 1}/{lg.Runs.Count} ({r.Planes.Count} planes, cutter volume {run.Volume:0.0}): the subtraction failed. " +
                            exB.Message.Substring(0, Math.Min(60, exB.Message.Length)));
                        // The error is logged with its run number and rethrown, so the outer catch
                        // fails this width.
                        throw;
                    }
                    if (sub == null || sub.Volume <= MinVolume) { ok = false; break; }
                    cur = sub;
                }
            }
            catch (Exception ex) { ok = false; Log.Warn($"IXNENO: ledge corner cutter (widened {grow} deg) failed: {ex.Message}"); }
            if (ok) { s = cur; stats.Made++; return true; }
        }
        return false;
    }

    /// <summary>
    /// Cuts a whole corner with one cutter per profile step, trying widening angles of 0.5, 1 and 2
    /// degrees. Each step's fan prism is clipped to lie above every slice's slope plane and is
    /// subtracted from a working copy. s and stats.Made change only when all steps at one width
    /// succeed.
    /// </summary>
    private static bool TryCornerCutter(ref Solid s, XYZ V, double gz, XYZ nA, XYZ nB, XYZ uA, XYZ uB, double phi, int slices,
        List<ProfilePoint> pr, double zLow, double height, CutStats stats)
    {
        XYZ C(XYZ dir, double dM, double zM) => new XYZ(V.X, V.Y, gz) + dir * (dM * FeetPerMetre) + new XYZ(0, 0, zM * FeetPerMetre);
        XYZ P(XYZ dir, double dM) => new XYZ(V.X, V.Y, zLow) + dir * (dM * FeetPerMetre);
        int sig = Math.Sign(phi);
        XYZ Mid = RotateZ(nA, phi / 2.0);
        foreach (double grow in new double[] { 0.5, 1.0, 2.0 })
        {
            Solid cur = s; bool ok = true;
            try
            {
                for (int i = 0; i + 1 < pr.Count && ok; i++)
                {
                    ProfilePoint p0 = pr[i], p1 = pr[i + 1];
                    if (p1.D - p0.D <= 1e-9) continue;
                    var dl = new List<XYZ>();
                    dl.Add(RotateZ(nA, -sig * grow * Math.PI / 180.0));
                    for (int k = 1; k < slices; k++) dl.Add(RotateZ(nA, phi * k / slices));
                    // The last edge is nB widened, which lies at nA turned by phi.
                    dl.Add(RotateZ(nB, sig * grow * Math.PI / 180.0));
                    double reach = Math.Cos(Math.Abs(phi) / slices / 2.0 + grow * Math.PI / 180.0);
                    // The band runs from just inside p0.D out to p1.D divided by reach, with
                    // MinVolume used as a small distance margin.
                    double dTop = Math.Max(0.0, p0.D - MinVolume);
                    double dBot = p1.D / Math.Max(reach, 0.05) + MinVolume;
                    var cl = new List<XYZ>();
                    foreach (XYZ d in dl) cl.Add(P(d, dBot));
                    // A step that starts at the corner closes to a tip just behind V instead of an
                    // inner arc.
                    if (dTop <= 1e-9)
                        cl.Add(new XYZ(V.X, V.Y, zLow) - Mid * 0.05);
                    else
                        for (int k = dl.Count - 1; k >= 0; k--) cl.Add(P(dl[k], dTop));
                    if (sig < 0) cl.Reverse();
                    var lines = new List<Curve>();
                    for (int k = 0; k < cl.Count; k++)
                        lines.Add(Line.CreateBound(cl[k], cl[(k + 1) % cl.Count]));
                    Solid run = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { CurveLoop.Create(lines) }, XYZ.BasisZ, height);
                    var slab = new List<(XYZ n, XYZ o)>();
                    for (int k = 0; k < slices; k++)
                    {
                        XYZ d1 = RotateZ(nA, phi * k / slices), d2 = RotateZ(nA, phi * (k + 1) / slices);
                        XYZ q0 = C(d1, p0.D, p0.Z), q1 = C(d2, p1.D, p1.Z), q2 = C(d1, p1.D, p1.Z);
                        XYZ nrm = (q1 - q0).CrossProduct(q2 - q0);
                        if (nrm.GetLength() < 1e-12) continue;
                        nrm = nrm.Normalize();
                        if (nrm.Z < 0) nrm = -nrm;
                        // Lowering each origin by MinVolume makes the cutter reach slightly below
                        // the slope face.
                        slab.Add((nrm, q0 - new XYZ(0, 0, MinVolume)));
                    }
                    // Intersecting the upper half-space of every slice leaves the part of the
                    // prism above the faceted cone for this step.
                    foreach (var (n, o) in slab)
                    {
                        run = BooleanOperationsUtils.CutWithHalfSpace(run, Plane.CreateByNormalAndOrigin(n, o));
                        if (run == null || run.Volume <= MinVolume) break;
                    }
                    // A step with nothing above the cone is skipped.
                    if (run == null || run.Volume <= MinVolume) continue;
                    Solid sub = BooleanOperationsUtils.ExecuteBooleanOperation(cur, run, BooleanOperationsType.Difference);
                    if (sub == null || sub.Volume <= MinVolume) { ok = false; break; }
                    cur = sub;
                }
            }
            catch (Exception ex) { ok = false; Log.Warn($"IXNENO: corner cutter (widened {grow} deg) failed: {ex.Message}"); }
            if (ok) { s = cur; stats.Made++; return true; }
        }
        return false;
    }
}
