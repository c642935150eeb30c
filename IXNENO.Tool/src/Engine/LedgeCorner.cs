/*
 * Turns a section profile into a ledge corner cutter described as plain data. TryGetLedge checks
 * the profile and splits it into a ledge length and a slope polyline whose depths start at the
 * ledge end. Build takes those two outputs plus a first-leg direction and a turn angle, and uses
 * Rot to get the second leg and the bisector. It then lays out the flat top, the straight sloped
 * strips and the fan of wedges as point lists. Finally it groups slope segments into runs of
 * steepening gradient and emits the bounding planes for each run. No state is kept between calls.
 */
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine;

/// <summary>
/// Builds the cutter of a ledge corner from a section profile: a flat top at the ledge height,
/// sloped strips along both legs of the corner, a fan of wedges around the inner corner (the
/// pivot), and for every run of slopes the planes that bound it.
///
/// The result is described, not meshed: plain points and planes, so the caller decides
/// how to construct it.
/// </summary>
public static class LedgeCorner
{
    /// <summary>
    /// Tolerance a step in depth or height must exceed to count as positive, and that a gradient
    /// drop must exceed to start a new run.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// A profile qualifies as a ledge if it starts at depth 0, runs flat to the end of the
    /// ledge, and then only rises.  Returns the ledge length and the slope polyline measured
    /// from the ledge end.
    /// </summary>
    public static bool TryGetLedge(IList<ProfilePoint> pr, out double ledge, out List<ProfilePoint>? slopes)
    {
        ledge = 0;
        slopes = null;

        // Need the start point, the end of the flat ledge, and at least one rising point.
        if (pr == null || pr.Count < 3)
        {
            return false;
        }

        // Only an upper bound is checked, so the first point must lie at depth 1e-6 or less.
        if (pr[0].D > 1e-6)
        {
            return false;
        }

        // The second point must stay at the first point's height and lie deeper; the gap between
        // them becomes the ledge length.
        if (System.Math.Abs(pr[1].Z - pr[0].Z) > 1e-6 || pr[1].D - pr[0].D <= 1e-6)
        {
            return false;
        }

        double ledgeLength = pr[1].D - pr[0].D;
        // Depths are shifted so the ledge end becomes 0 while heights are kept:
        // (0,0),(0.1,0),(0.3,0.05),(0.5,0.2) gives ledge 0.1 and slopes
        // (0,0),(0.2,0.05),(0.4,0.2).
        List<ProfilePoint> slopePoints = new() { new ProfilePoint(0, pr[1].Z) };

        for (int i = 2; i < pr.Count; i++)
        {
            double dd = pr[i].D - pr[i - 1].D;
            double dz = pr[i].Z - pr[i - 1].Z;

            // Every later point must be both deeper and higher than the one before, so each slope
            // segment has a positive, finite gradient.
            if (dd <= Eps || dz <= Eps)
            {
                return false; // Flat or downward — not a rising section
            }

            slopePoints.Add(new ProfilePoint(pr[i].D - pr[1].D, pr[i].Z)); // depth from the ledge end
        }

        if (slopePoints.Count < 2)
        {
            return false;
        }

        ledge = ledgeLength;
        slopes = slopePoints;
        return true;
    }

    /// <summary>
    /// Rotates a 2D vector counterclockwise by ang radians, reading only v[0] and v[1]; (1,0) by
    /// π/2 gives about (0,1).
    /// </summary>
    public static double[] Rot(double[] v, double ang) =>
        new[] { (v[0] * System.Math.Cos(ang)) - (v[1] * System.Math.Sin(ang)), (v[0] * System.Math.Sin(ang)) + (v[1] * System.Math.Cos(ang)) };

    /// <summary>
    /// The ledge corner cutter, built from the ledge length and the slope polyline measured
    /// from the ledge end, for a corner turning by <paramref name="phi"/> from (ax, ay).
    /// </summary>
    public static LedgeGeometry Build(
        double ledge, IList<ProfilePoint> slopes,
        double ax, double ay, double phi,
        int slices, double rFar)
    {
        // Point helper: (x, y, z).
        double[] P(double x, double y, double z) => new[] { x, y, z };
        LedgeGeometry g = new() { Ledge = ledge };

        var absPhi = System.Math.Abs(phi);
        // At least one slice, so the fan and the slice angle phi/slices are always defined.
        slices = System.Math.Max(1, slices);
        // On: the first leg's direction; E: the second leg's direction; O: the bisector.
        double[] On = { ax, ay }, E = Rot(On, phi), O = Rot(On, phi / 2);
        // Rpiv puts the pivot on the bisector where its projection onto each leg equals the ledge:
        // with phi 90°, ledge 1 and On (1,0), Rpiv ≈ 1.414, the pivot is (1,1) and the flat top is
        // the square (0,0),(1,0),(1,1),(0,1).
        double Rpiv = ledge / System.Math.Cos(absPhi / 2);
        // Inner corner, and the ledge ends along both legs:
        double[] Pivot = { O[0] * Rpiv, O[1] * Rpiv };
        double[] pa = { On[0] * ledge, On[1] * ledge };
        double[] pb = { E[0] * ledge, E[1] * ledge };
        g.PivotX = Pivot[0];
        g.PivotY = Pivot[1];
        // The ledge height, since slopes[0] sits at depth 0 at the ledge end.
        double ledgeZ = slopes[0].Z;
        // Cosine of half a slice's angle, linking a slice's straight chord to its middle
        // direction.
        double wC = System.Math.Cos(absPhi / slices / 2);

        var S = new List<ProfilePoint>(slopes);
        // Needs at least two slope points with rising depth. At radius fFar a slice chord lies
        // fFar·wC from the pivot at its middle, which is at least rFar; the 0.05 floor keeps the
        // division bounded when a slice nears a half-turn.
        double fFar = rFar / System.Math.Max(wC, 0.05) + Rpiv, rLast = S[S.Count - 1].D, rPrev = S[S.Count - 2].D;
        // Extend the last slope if the drawn polyline doesn't reach fFar.
        if (rLast < fFar)
        {
            // Extends the last segment linearly on a copy, not the caller's list: last points
            // (0.2,0.05),(0.4,0.2) with fFar 1.0 become (1.0, 0.05 + 0.15·0.8/0.2) = (1.0, 0.65).
            S[S.Count - 1] = new ProfilePoint(fFar, S[S.Count - 2].Z + ((S[S.Count - 1].Z - S[S.Count - 2].Z) * (fFar - rPrev) / (rLast - rPrev)));
        }

        int n = S.Count - 1;
        double[] grad = new double[n], z0 = new double[n];
        var run = new int[n]; // run number; a new run starts where the slope gets flatter
        for (int i = 0; i < n; i++)
        {
            // grad is the segment's gradient and z0 its line's height at depth 0, so height = z0 +
            // grad·d along that segment.
            grad[i] = (S[i + 1].Z - S[i].Z) / (S[i + 1].D - S[i].D);
            z0[i] = S[i].Z - (grad[i] * S[i].D);
            // Gradients 0.25, 0.75, 0.5 give runs 0, 0, 1; within a run the gradient never drops
            // by more than Eps, so up to Eps the run's polyline is the highest of its segment
            // lines at each depth.
            run[i] = i == 0 ? 0 : run[i - 1] + (grad[i] < grad[i - 1] - Eps ? 1 : 0);
        }

        // Flat top of the ledge: origin, first ledge end, pivot, second ledge end.
        var flat = new LedgePiece { Stage = -1 };
        flat.Pts.Add(P(0, 0, ledgeZ));
        flat.Pts.Add(P(pa[0], pa[1], ledgeZ));
        flat.Pts.Add(P(Pivot[0], Pivot[1], ledgeZ));
        flat.Pts.Add(P(pb[0], pb[1], ledgeZ));
        g.Pieces.Add(flat);
        // Each leg gets one strip per slope segment, reaching outward along the leg from the edge
        // between its ledge end and the pivot; Stage is the segment index.
        foreach (var (legDir, ledgeEnd) in new[] { (On, pa), (E, pb) })
        {
            for (int i = 0; i < n; i++)
            {
                double d0 = S[i].D, d1 = S[i + 1].D;
                var rung = new LedgePiece { Stage = i };
                rung.Pts.Add(P(ledgeEnd[0] + (legDir[0] * d0), ledgeEnd[1] + (legDir[1] * d0), z0[i] + (grad[i] * d0)));
                rung.Pts.Add(P(Pivot[0] + (legDir[0] * d0), Pivot[1] + (legDir[1] * d0), z0[i] + (grad[i] * d0)));
                rung.Pts.Add(P(Pivot[0] + (legDir[0] * d1), Pivot[1] + (legDir[1] * d1), z0[i] + (grad[i] * d1)));
                rung.Pts.Add(P(ledgeEnd[0] + (legDir[0] * d1), ledgeEnd[1] + (legDir[1] * d1), z0[i] + (grad[i] * d1)));
                g.Pieces.Add(rung);
            }
        }
        // Fan of wedges around the pivot, one per slice and slope segment.
        for (int s = 0; s < slices; s++)
        {
            // Slice s spans angles phi·s/slices to phi·(s+1)/slices from the first leg, so the fan
            // sweeps from On to E around the pivot.
            double[] dir0 = Rot(On, phi * s / slices), dir1 = Rot(On, phi * (s + 1) / slices);
            for (int i = 0; i < n; i++)
            {
                double d0 = S[i].D, d1 = S[i + 1].D;
                var wedge = new LedgePiece { Stage = i };
                // The first segment starts at depth 0, so its wedge collapses to a triangle with
                // its apex at the pivot.
                if (d0 <= Eps)
                {
                    wedge.Pts.Add(P(Pivot[0], Pivot[1], S[i].Z));
                    wedge.Pts.Add(P(Pivot[0] + (dir0[0] * d1), Pivot[1] + (dir0[1] * d1), S[i + 1].Z));
                    wedge.Pts.Add(P(Pivot[0] + (dir1[0] * d1), Pivot[1] + (dir1[1] * d1), S[i + 1].Z));
                }
                else
                {
                    wedge.Pts.Add(P(Pivot[0] + (dir0[0] * d0), Pivot[1] + (dir0[1] * d0), S[i].Z));
                    wedge.Pts.Add(P(Pivot[0] + (dir1[0] * d0), Pivot[1] + (dir1[1] * d0), S[i].Z));
                    wedge.Pts.Add(P(Pivot[0] + (dir1[0] * d1), Pivot[1] + (dir1[1] * d1), S[i + 1].Z));
                    wedge.Pts.Add(P(Pivot[0] + (dir0[0] * d1), Pivot[1] + (dir0[1] * d1), S[i + 1].Z));
                }

                g.Pieces.Add(wedge);
            }
        }

        // Run numbers never decrease, so the last one plus one is the run count.
        var numRuns = run.Length == 0 ? 0 : run[n - 1] + 1;
        for (int k = 0; k < numRuns; k++)
        {
            LedgeRun runset = new();
            var idx = Enumerable.Range(0, n).Where(j => run[j] == k).ToList();
            // The horizontal plane sits at the depth-0 height of the run's first segment line.
            runset.Planes.Add(new LedgePlane { Ox = 0, Oy = 0, Oz = z0[idx[0]], Nx = 0, Ny = 0, Nz = 1 });
            foreach (int i in idx)
            {
                foreach (var (legDir, ledgeEnd) in new[] { (On, pa), (E, pb) })
                {
                    // Gives z = z0 + grad·(distance from the ledge end along the leg), the same
                    // heights the strip points use.
                    runset.Planes.Add(new LedgePlane
                    {
                        Ox = ledgeEnd[0], Oy = ledgeEnd[1], Oz = z0[i],
                        Nx = -grad[i] * legDir[0], Ny = -grad[i] * legDir[1], Nz = 1,
                    });
                }

                for (int s = 0; s < slices; s++)
                {
                    double[] th = Rot(On, phi * (s + 0.5) / slices);
                    // The slice-middle plane is made steeper by 1/wC, because the slice edges lie
                    // at cosine wC from the middle; along those edges its height becomes z0 + grad·d
                    // again, matching the wedge corners.
                    double rl = grad[i] / wC;
                    runset.Planes.Add(new LedgePlane
                    {
                        Ox = Pivot[0], Oy = Pivot[1], Oz = z0[i],
                        Nx = -rl * th[0], Ny = -rl * th[1], Nz = 1,
                    });
                }
            }

            g.Runs.Add(runset);
        }

        return g;
    }
}
