/*
 * Snaps nearly square or nearly straight boundary lines to exact angles and re-joins their
 * corners, working on plain coordinates only. Clean first gives each straight line a target
 * direction taken from the longest line it is nearly square or parallel to. It then lines up
 * same-direction neighbours, redraws each turned line about its midpoint, and moves each shared
 * corner to the new crossing point when that stays within maxMoveFt. The Seg list must already be
 * in end-to-end order, because only a line's end meeting the next line's start counts as a corner.
 */
namespace IXNENO.Tool.Engine;

/// <summary>
/// Plain-number core of the boundary tidy-up, with no Revit calls and no
/// side effects. Angles are in degrees rather than radians.
/// </summary>
internal static class BoundaryMath
{
    /// <summary>
    /// Within this many degrees of square or straight a connection is
    /// treated as the person meaning it to be exact.
    /// 0.1 degree is about 30 mm over a 17 m room.
    /// </summary>
    public const double TolDeg = 0.1;

    /// <summary>Join gap, feet, as BoundaryCurves.JoinTolerance's value.</summary>
    public const double JoinFt = BoundaryCurves.JoinTolerance;

    /// <summary>
    /// No corner is ever moved more than this (about 30 mm): a corner that
    /// would need more is left as drawn, so the tidy-up can never visibly
    /// displace a wall.
    /// </summary>
    public const double MaxMoveFt = 0.1;

    /// <summary>
    /// A corner within this many degrees of square or straight, but not
    /// exact, is reported as a near miss.
    /// </summary>
    public const double NearMissDeg = 2.0;

    /// <summary>One boundary piece: its endpoints in feet, and whether it is a straight line.</summary>
    public sealed class Seg
    {
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// Non-straight pieces are never anchors, never turned and never part of a corner, so their
        /// ends come back unchanged.
        /// </summary>
        public bool Straight;
        public Seg(double x0, double y0, double x1, double y1, bool straight)
        { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Straight = straight; }
    }

    /// <summary>
    /// Result of Clean: the new endpoints (parallel to the input, as
    /// [X0,Y0,X1,Y1]), counts of corners moved and lines adjusted, plus
    /// near misses for a log to use. Changed is false when nothing needed
    /// doing, so the caller knows not to rebuild a boundary that was
    /// already tidy.
    /// </summary>
    public sealed class Result
    {
        public int MovedCorners, LinesAdjusted;
        /// <summary>
        /// Largest distance, in feet, that any line end finished from where it was drawn, counting
        /// both the redraw and the corner moves.
        /// </summary>
        public double MaxMoveFt;
        public bool Changed => MovedCorners > 0 || LinesAdjusted > 0;
        public List<double[]> Ends = new List<double[]>();
        public List<NearMiss> NearMisses = new List<NearMiss>();
        /// <summary>
        /// Corners whose new meeting point lay further than maxMoveFt from the drawn corner. These
        /// do not count towards Changed.
        /// </summary>
        public int SkippedCorners;
    }

    /// <summary>
    /// One corner that is nearly but not exactly square or straight,
    /// between line A and line B.
    /// </summary>
    public sealed class NearMiss
    {
        /// <summary>
        /// Zero-based indices into the input list. B is A + 1, or 0 at a closed loop's wrap-around
        /// corner.
        /// </summary>
        public int A, B;
        /// <summary>The angle between the two lines at the corner, in degrees.</summary>
        public double AngleDeg;
    }

    // The angle a direction is, in degrees, wrapped into (-180, 180].
    private static double Wrap180(double a)
    {
        // C# % keeps the dividend's sign, so -270 % 360 is -270 and the second test lifts it to
        // 90, while 190 becomes -170.
        a = a % 360.0;
        if (a > 180.0) { a -= 360.0; }
        if (a <= -180.0) { a += 360.0; }
        return a;
    }

    // How far a direction is from straight or square, wrapped into
    // (-45, 45]: a direction exactly square to another comes out as 0
    // here, because 90 degrees folds back into 0 modulo a quarter turn.
    private static double Wrap90(double a)
    {
        // Example: a difference of 89.95 becomes -0.05 and one of 30 stays 30, so only the first
        // counts as nearly square at the default tolerance.
        a = a % 90.0;
        if (a > 45.0) { a -= 90.0; }
        if (a <= -45.0) { a += 90.0; }
        return a;
    }

    private static double Deg(double r) => r * 180.0 / Math.PI;

    /// <summary>
    /// The tidy-up itself. Straight lines only: an arc's direction changes
    /// along its length, so arcs are left exactly as drawn rather than
    /// guessed at.
    /// </summary>
    public static Result Clean(IList<Seg> segs, bool closed, double tolDeg = TolDeg,
                               double joinFt = JoinFt, double maxMoveFt = MaxMoveFt)
    {
        int n = segs.Count;
        var result = new Result();
        for (int i = 0; i < n; i++) { result.Ends.Add(new double[] { segs[i].X0, segs[i].Y0, segs[i].X1, segs[i].Y1 }); }
        if (n == 0) { return result; }

        var len = new double[n];
        var dirDeg = new double[n];
        var newDir = new double[n];
        var dirChanged = new bool[n];
        for (int i = 0; i < n; i++)
        {
            double dx = segs[i].X1 - segs[i].X0, dy = segs[i].Y1 - segs[i].Y0;
            len[i] = Math.Sqrt(dx * dx + dy * dy);
            // Direction in degrees from Atan2. newDir starts as a copy and changes only for lines
            // snapped to an anchor.
            dirDeg[i] = newDir[i] = Deg(Math.Atan2(dy, dx));
        }

        // Longest straight line's direction wins over the rest: each line
        // within tolDeg of square or straight to a longer one takes that
        // line's direction.
        var order = Enumerable.Range(0, n)
            .Where(i => segs[i].Straight && len[i] > 1e-9)
            .OrderByDescending(i => len[i]).ToList();
        var assigned = new bool[n];
        // An anchor keeps its own direction. A line that has already been snapped is never used as
        // an anchor, so snapping does not pass from line to line.
        foreach (int anchor in order)
        {
            if (assigned[anchor]) { continue; }
            assigned[anchor] = true;
            foreach (int other in order)
            {
                if (assigned[other]) { continue; }
                double d = Wrap90(dirDeg[other] - dirDeg[anchor]);
                if (Math.Abs(d) > tolDeg) { continue; }
                assigned[other] = true;
                // Example: anchor at 0 and other at 89.95. Wrap180 gives 89.95, dividing by 90
                // rounds to 1, and the line turns to exactly 90, keeping its own quarter-turn
                // instead of flipping direction.
                newDir[other] = dirDeg[anchor] + 90.0 * Math.Round(Wrap180(dirDeg[other] - dirDeg[anchor]) / 90.0);
            }
        }
        // Anchors, arcs, near-zero-length lines and lines outside tolerance keep newDir equal to
        // dirDeg and are not redrawn.
        for (int i = 0; i < n; i++) { dirChanged[i] = Math.Abs(Wrap180(newDir[i] - dirDeg[i])) > 1e-9; }

        // Each line keeps its midpoint and takes its new direction.
        var midX = new double[n]; var midY = new double[n];
        var ux = new double[n]; var uy = new double[n];
        for (int i = 0; i < n; i++)
        {
            midX[i] = (segs[i].X0 + segs[i].X1) / 2.0;
            midY[i] = (segs[i].Y0 + segs[i].Y1) / 2.0;
            ux[i] = Math.Cos(newDir[i] * Math.PI / 180.0);
            uy[i] = Math.Sin(newDir[i] * Math.PI / 180.0);
        }
        // Adjacency uses the drawn coordinates, the sum of the x and y gaps, and list order only:
        // a's end must meet b's start.
        bool Adjacent(int a, int b) =>
            a != b && segs[a].Straight && segs[b].Straight
            && Math.Abs(segs[a].X1 - segs[b].X0) + Math.Abs(segs[a].Y1 - segs[b].Y0) < joinFt;

        // Pass 1: where two joined lines now run the same way, put the
        // second one's midpoint on the first one's line, so the pair forms
        // one straight run rather than two offset ones.
        for (int i = 0; i + 1 < n; i++)
        {
            int next = i + 1;
            if (!Adjacent(i, next)) { continue; }
            if (!dirChanged[i] && !dirChanged[next]) { continue; }
            double cross = ux[i] * uy[next] - uy[i] * ux[next];
            double dot = ux[i] * ux[next] + uy[i] * uy[next];
            // Skips pairs that are not parallel, and pairs that run back on themselves (dot not
            // positive).
            if (Math.Abs(cross) > 1e-6 || dot <= 0) { continue; }
            // t measures the next line's midpoint along line i's direction, so the new midpoint is
            // its foot on line i and any sideways offset is dropped. Both lines are then marked
            // for redraw.
            double t = (midX[next] - midX[i]) * ux[i] + (midY[next] - midY[i]) * uy[i];
            midX[next] = midX[i] + t * ux[i];
            midY[next] = midY[i] + t * uy[i];
            dirChanged[i] = dirChanged[next] = true;
        }
        // Redraw each turned line through its midpoint along its new direction.
        for (int i = 0; i < n; i++)
        {
            if (!dirChanged[i]) { continue; }
            for (int end = 0; end < 4; end += 2)
            {
                // Each drawn end is projected onto the new line through the midpoint. Example:
                // (0,0)-(10,0.01) snapped to 0 degrees becomes (0,0.005)-(10,0.005).
                double t = (result.Ends[i][end] - midX[i]) * ux[i] + (result.Ends[i][end + 1] - midY[i]) * uy[i];
                result.Ends[i][end] = midX[i] + t * ux[i];
                result.Ends[i][end + 1] = midY[i] + t * uy[i];
            }
            result.LinesAdjusted++;
        }

        // Pass 2: move each corner next to a turned line to where the two
        // lines now meet, unless that would move it further than maxMoveFt -
        // then it is left as drawn.
        int last = closed ? n : n - 1;
        for (int i = 0; i < last; i++)
        {
            int j = (i + 1) % n;
            if (!Adjacent(i, j)) { continue; }
            if (!dirChanged[i] && !dirChanged[j]) { continue; }
            double px = segs[i].X1, py = segs[i].Y1;
            double cross = ux[i] * uy[j] - uy[i] * ux[j];
            double cx, cy;
            // Near-parallel lines have no usable crossing point, so the drawn corner is projected
            // onto line i instead.
            if (Math.Abs(cross) < 1e-6)
            {
                // Parallel lines: the point on the first line nearest its drawn end.
                double t = (px - midX[i]) * ux[i] + (py - midY[i]) * uy[i];
                cx = midX[i] + t * ux[i];
                cy = midY[i] + t * uy[i];
            }
            else
            {
                // Solving midI + t·uI = midJ + s·uJ and crossing both sides with uJ leaves t =
                // ((midJ − midI) × uJ) / (uI × uJ).
                double t = ((midX[j] - midX[i]) * uy[j] - (midY[j] - midY[i]) * ux[j]) / cross;
                cx = midX[i] + t * ux[i];
                cy = midY[i] + t * uy[i];
            }
            // The move is measured from the drawn corner, not from the redrawn ends.
            if (Math.Sqrt((cx - px) * (cx - px) + (cy - py) * (cy - py)) > maxMoveFt)
            {
                // Both redrawn ends go back to the drawn corner, so the lines still meet there.
                result.Ends[i][2] = px; result.Ends[i][3] = py;
                result.Ends[j][0] = segs[j].X0; result.Ends[j][1] = segs[j].Y0;
                result.SkippedCorners++;
                continue;
            }
            // Both lines that share the corner get the same point, so they stay exactly joined.
            result.Ends[i][2] = cx; result.Ends[i][3] = cy;
            result.Ends[j][0] = cx; result.Ends[j][1] = cy;
            result.MovedCorners++;
        }

        // Compares every line's start and end against where they were drawn, whichever step moved
        // them.
        for (int i = 0; i < n; i++)
        {
            double before = Math.Sqrt(Math.Pow(result.Ends[i][0] - segs[i].X0, 2) + Math.Pow(result.Ends[i][1] - segs[i].Y0, 2));
            double after = Math.Sqrt(Math.Pow(result.Ends[i][2] - segs[i].X1, 2) + Math.Pow(result.Ends[i][3] - segs[i].Y1, 2));
            result.MaxMoveFt = Math.Max(result.MaxMoveFt, Math.Max(before, after));
        }

        // Near misses, measured on the tidied lines: corners still within
        // NearMissDeg of square or straight but not exactly so.
        for (int i = 0; i < last; i++)
        {
            int j = (i + 1) % n;
            if (!Adjacent(i, j)) { continue; }
            double dirI = Deg(Math.Atan2(result.Ends[i][3] - result.Ends[i][1], result.Ends[i][2] - result.Ends[i][0]));
            double turn = Wrap180(Deg(Math.Atan2(result.Ends[j][3] - result.Ends[j][1], result.Ends[j][2] - result.Ends[j][0])) - dirI);
            // dev is how far the corner's turn is from the nearest multiple of 90. The 0.0001
            // floor keeps exact corners out of the list.
            double dev = Math.Abs(Wrap90(turn));
            if (dev > 0.0001 && dev <= NearMissDeg)
            {
                // AngleDeg is the angle between the lines at the corner: a turn of 91 degrees is
                // logged as 89, and a turn of 0.5 as 179.5.
                result.NearMisses.Add(new NearMiss { A = i, B = j, AngleDeg = 180.0 - Math.Abs(turn) });
            }
        }
        return result;
    }
}
