/*
 * Shapes a Revit solid into the permitted envelope and handles the planar polygons used for
 * footprints. PlaneEnvelope cuts at the ground plane, runs the corner-cone pass before and after
 * the slope cuts when no segment has steps, then applies the optional height cap. SubtractTerrain
 * removes the terrain blocks, and DropStrayLumps discards tiny detached pieces. The polygon
 * helpers split convex polygons by planes, chain those splits, drop collinear vertices and measure
 * area. PlaneEnvelope also stores its ground model in the static _skyModel field, so anything that
 * reads that field sees the model from the latest call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;

namespace IXNENO.Tool.Engine
{
    public static partial class IxnenoEngine
    {
        /// <summary>
        /// Keeps the biggest body and drops small detached ones.
        /// It only acts when every other body is less than 2% of the biggest, so a stray volume left
        /// by an almost-flat cut corner is removed while real lumps are never touched.
        /// </summary>
        private static Solid DropStrayLumps(Solid s)
        {
            // Any failure while splitting or measuring returns the solid unchanged, so this check
            // can remove pieces but cannot lose the envelope.
            try
            {
                var vols = SolidUtils.SplitVolumes(s);
                if (vols.Count < 2) return s;
                var big = vols.OrderByDescending(v => v.Volume).First();
                // With a biggest body of 1000 ft3 the threshold is 20 ft3, so a 15 ft3 piece is
                // dropped and a 25 ft3 piece is kept.
                var keep = vols.Where(v => v.Volume >= big.Volume * 0.02).ToList();
                int drop = vols.Count - keep.Count;
                // With two or more lumps over the threshold, nothing is dropped even when tiny
                // pieces are also present.
                if (drop == 0 || keep.Count != 1)
                {
                    Log.Info($"IXNENO: {vols.Count} separate lumps, {drop} small ({keep.Count} kept) - left as they are.");
                    return s;
                }
                foreach (var v in vols.Where(v => !keep.Contains(v)))
                {
                    var b = SolidTools.WorldBounds(v, null);
                    Log.Info($"IXNENO: stray lump dropped: {v.Volume:0.0} ft3 at x {b.MinX:0}..{b.MaxX:0}, " +
                        $"y {b.MinY:0}..{b.MaxY:0}, z {b.MinZ:0.0}..{b.MaxZ:0.0}.");
                }
                // Only one body passed the threshold, and since the biggest always passes, this is
                // the biggest body.
                return keep[0];
            }
            catch (Exception ex)
            {
                Log.Info("IXNENO: stray-lump check failed: " + ex.Message);
                return s;
            }
        }

        /// <summary>
        /// Plane envelope: the solid is cut at the ground plane, then the corner cones (only when no
        /// segment has steps) and the slope cuts are applied, and finally the optional max-height cap.
        /// </summary>
        private static Solid PlaneEnvelope(Solid flat, IList<SegmentInput> segments, bool isCcw,
            GroundPlane ground, IxnenoRequest request, Func<XYZ, double> heightAt, CutStats stats,
            List<string> warnings)
        {
            Solid result = flat;

            try
            {
                var groundPlane = Plane.CreateByNormalAndOrigin(
                    new XYZ(ground.NormalX, ground.NormalY, ground.NormalZ),
                    new XYZ(ground.OriginX, ground.OriginY, ground.OriginZ));
                // CutWithHalfSpace keeps the part on the side the plane normal points to, which
                // here is the side the ground normal faces.
                Solid cut = BooleanOperationsUtils.CutWithHalfSpace(result, groundPlane);
                // A null or empty result leaves the uncut solid in place instead of an empty one.
                if (cut != null && cut.Volume > 0) result = cut;
            }
            catch (Exception ex)
            {
                Log.Warn("IXNENO: ground plane cut failed. " + ex.Message);
                // Unlike the later steps, a failure here stops the whole envelope with a
                // user-facing error.
                throw new IxnenoUserException("The base plane could not be applied to the boundary: " + ex.Message);
            }

            var groundModel = GroundModel(segments, ground);
            _skyModel = groundModel;

            // The same set is passed to both cone passes, so anything the first pass records is
            // visible to the second.
            var cutSegments = new HashSet<int>();
            // If any single segment has Steps, both cone passes are skipped and only the slope
            // cuts run.
            bool anySteps = segments.Any(x => x.Steps != null);
            if (!anySteps)
                result = ApplyCornerCones(result, segments, isCcw, request, groundModel, stats, 1, cutSegments);

            result = ApplySlopeCuts(result, segments, isCcw, heightAt, stats);

            if (!anySteps)
                result = ApplyCornerCones(result, segments, isCcw, request, groundModel, stats, 2, cutSegments);

            // The cap runs when ApplyMaxHeight is set, or in surfaces-only mode when a positive
            // height is given.
            if (request.ApplyMaxHeight || (request.SurfacesOnly && request.MaxHeightMetres > 0))
            {
                try
                {
                    double maxH = request.MaxHeightMetres * FeetPerMetre;
                    // The normal is flipped so the part below is kept. The plane stays parallel to
                    // the ground but is raised only in Z from the ground origin, so on tilted
                    // ground the vertical gap stays maxH at every point.
                    var cap = Plane.CreateByNormalAndOrigin(
                        new XYZ(-ground.NormalX, -ground.NormalY, -ground.NormalZ),
                        new XYZ(ground.OriginX, ground.OriginY, ground.OriginZ + maxH));
                    Solid capped = BooleanOperationsUtils.CutWithHalfSpace(result, cap);
                    // A cap that leaves nothing is kept, and the caller reports the envelope as
                    // trimmed away.
                    if (capped != null) result = capped;
                }
                catch (Exception ex)
                {
                    Log.Warn("IXNENO: max-height cut failed. " + ex.Message);
                    // Failure only adds a warning, and the uncapped solid is returned.
                    warnings.Add("Max-height cut failed: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Subtracts the site blocks from the solid, one at a time, and drops the lumps reaching
        /// below the terrain: the base left under it.
        /// </summary>
        private static Solid SubtractTerrain(Solid solid, IList<Solid> terrains, List<string> warnings)
        {
            try
            {
                Solid current = solid;
                foreach (var t in terrains)
                {
                    // Each difference starts from the previous result. A null or empty result
                    // skips that block, so a block that would consume everything is ignored.
                    Solid next = BooleanOperationsUtils.ExecuteBooleanOperation(current, t, BooleanOperationsType.Difference);
                    if (next != null && next.Volume > 0) current = next;
                }
                var lumps = SolidUtils.SplitVolumes(current);
                if (lumps.Count > 1)
                {
                    // The envelope stands on the terrain, and a stepped rule can leave it (and the
                    // base) in parts, so every lump above the terrain's bottom is kept.
                    double floor = terrains.Min(t => SolidTools.WorldBounds(t, null).MinZ);
                    var above = lumps.Where(l => SolidTools.WorldBounds(l, null).MinZ >= floor).ToList();
                    if (above.Count > 0) current = above.Aggregate((a, b) => BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Union));
                }
                return current;
            }
            catch (Exception ex)
            {
                Log.Warn("IXNENO: bottom trim failed. " + ex.Message);
                warnings.Add("Bottom trim against the terrain failed: " + ex.Message);
                // Returns the original input, discarding every subtraction already made.
                return solid;
            }
        }

        /// <summary>
        /// Splits a convex polygon (CCW for an upward normal) by the plane n.x - d = 0 into the
        /// part inside (n.x - d &lt;= 0, i.e. below) and the part above (n.x - d &gt;= 0).
        /// </summary>
        private static void SplitPoly(List<XYZ> poly, XYZ n, double d, out List<XYZ> inside, out List<XYZ> outside)
        {
            int count = poly.Count;
            double[] f = new double[count];
            bool hasIn = false, hasOut = false;
            for (int k = 0; k < count; k++)
            {
                // This is the plane value scaled by the normal's length. Values within 1e-7 snap
                // to zero, so vertices on the plane count as both inside and outside.
                f[k] = n.X * poly[k].X + n.Y * poly[k].Y + n.Z * poly[k].Z - d;
                if (Math.Abs(f[k]) < 1e-7) f[k] = 0;
                if (f[k] > 0) hasOut = true;
                else if (f[k] < 0) hasIn = true;
            }
            // When no vertex is above, the same list instance comes back as inside; a polygon
            // lying wholly in the plane ends up here.
            if (!hasOut) { inside = poly; outside = null; return; }
            if (!hasIn) { inside = null; outside = poly; return; }

            var inL = new List<XYZ>();
            var outL = new List<XYZ>();
            for (int k = 0; k < count; k++)
            {
                XYZ a = poly[k];
                XYZ b = poly[(k + 1) % count];
                double fa = f[k], fb = f[(k + 1) % count];
                // A vertex with fa = 0 goes to both lists, and no crossing point is added for it.
                if (fa <= 0) inL.Add(a);
                if (fa >= 0) outL.Add(a);
                if ((fa < 0 && fb > 0) || (fa > 0 && fb < 0))
                {
                    // For example, fa = -1 and fb = 3 give t = 0.25, so the crossing lies a
                    // quarter of the way from a to b.
                    double t = fa / (fa - fb);
                    var p = new XYZ(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
                    inL.Add(p);
                    outL.Add(p);
                }
            }
            // Fewer than three points cannot form a region, so a degenerate sliver becomes null.
            inside = inL.Count >= 3 ? inL : null;
            outside = outL.Count >= 3 ? outL : null;
        }

        /// <summary>
        /// Keeps only the part of the polygon below the plane (null when it is entirely above).
        /// </summary>
        private static List<XYZ> KeepInside(List<XYZ> poly, XYZ n, double d)
        {
            // Null passes straight through, so calls can be chained after a cut that removed
            // everything.
            if (poly == null) return null;
            SplitPoly(poly, n, d, out var inside, out var ignored);
            return inside;
        }

        /// <summary>
        /// Cuts the polygon along the consecutive plane chain: the part above each plane is added to
        /// the kept regions and the part below goes on to the next plane.
        /// </summary>
        private static void SubtractRegion(List<XYZ> poly, (XYZ N, double D)[] planes, List<List<XYZ>> keep)
        {
            // Pieces above any plane are kept, and whatever remains below every plane is
            // discarded. The input must not be null, because SplitPoly reads its Count.
            List<XYZ> current = poly;
            foreach (var pl in planes)
            {
                SplitPoly(current, pl.N, pl.D, out var inside, out var outside);
                if (outside != null) keep.Add(outside);
                current = inside;
                if (current == null) return;
            }
        }

        /// <summary>
        /// Removes points that sit in a straight line.
        /// A boundary vertex that lies on a segment between two neighbouring points (for example a
        /// click placed by mistake on one of the bays of a step) otherwise becomes an extra vertex of
        /// the footprint and an extra corner of the solid. Removing repeatedly keeps the polygon
        /// convex, which the cutting code relies on.
        /// </summary>
        private static List<XYZ> SimplifyCollinear(List<XYZ> p)
        {
            // Works on a copy, so the caller's list is never changed.
            var res = new List<XYZ>(p);
            // Runs at most three passes, each testing vertices against the previous pass's list.
            for (int pass = 0; pass < 3; pass++)
            {
                var next = new List<XYZ>();
                int changed = 0;
                for (int i = 0; i < res.Count; i++)
                {
                    XYZ prev = res[(i + res.Count - 1) % res.Count];
                    XYZ cur = res[i];
                    XYZ nxt = res[(i + 1) % res.Count];
                    XYZ a = cur - prev, b = nxt - cur;
                    double cross = a.CrossProduct(b).GetLength();
                    double scale = Math.Max(1e-9, a.GetLength() * b.GetLength());
                    // Straight means the turn's sine is below 1e-3 and the direction keeps going
                    // forward. A reversal (a spike) is kept, and so is a duplicate point, because
                    // its zero-length edge makes the dot product 0.
                    bool straight = (cross / scale) < 1e-3 && a.DotProduct(b) > 0;
                    if (straight) { changed++; continue; }
                    next.Add(cur);
                }
                // Stops when nothing changed. If removal would leave fewer than three points, the
                // previous list is kept.
                if (changed == 0 || next.Count < 3) { if (next.Count >= 3) res = next; break; }
                res = next;
            }
            return res;
        }

        /// <summary>
        /// Sums the cross products of consecutive vertices and halves the length of the total,
        /// which gives the unsigned area of a planar polygon in any orientation. A unit square in
        /// XY sums to (0,0,2), giving area 1.
        /// </summary>
        private static double PolyArea(List<XYZ> p)
        {
            double ax = 0, ay = 0, az = 0;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ c = p[i].CrossProduct(p[(i + 1) % p.Count]);
                ax += c.X; ay += c.Y; az += c.Z;
            }
            return 0.5 * Math.Sqrt(ax * ax + ay * ay + az * az);
        }
    }
}
