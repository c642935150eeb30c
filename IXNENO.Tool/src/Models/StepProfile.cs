/*
 * Models a stepped set-back rule as an ordered list of rows plus a base offset, and turns it into
 * geometry. Validate checks the rows' order and ranges; Outline walks the rows from the ground up
 * into a chain of (set-back, height) points, which SetbackAt interpolates and WedgePolygon closes
 * into a polygon after Simplify merges redundant corners. Rows are copied on every construction
 * and Clone, so profiles never share StepRow objects. FoldOffset merges the offset into the rows,
 * and Summary describes them as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXNENO.Tool.Models
{
    /// <summary>One row of a stepped rule: a step to a height, a sloping section, or
    /// a repeat. Height is metres on the cumulative scale (the height each step rises
    /// to), except on a repeat row, where it is the length of one repeat.</summary>
    public sealed class StepRow
    {
        public StepKind Kind { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// For Step and Slope rows Value is a set-back in metres from the offset; on a Repeat row
        /// it is the amount added at each repeat.
        /// </summary>
        public double Value { get; set; }

        public StepRow() { }

        public StepRow(StepKind kind, double height, double value)
        {
            Kind = kind;
            Height = height;
            Value = value;
        }

        /// <summary>
        /// StepRow is mutable and FoldOffset edits rows in place, so profiles clone rows rather
        /// than share them.
        /// </summary>
        public StepRow Clone() => new(Kind, Height, Value);
    }

    /// <summary>An ordered set of rows defining how a boundary's set-back changes with
    /// height: a Step moves the set-back to its value and rises straight to its height;
    /// a Slope climbs from the height below it to its own height, outward; a Repeat
    /// (last only) then goes on outward by a fixed amount every so often. Heights up
    /// to 1000 m are accepted on the steps.</summary>
    public sealed class StepProfile
    {
        public const int MaxRows = 40;
        private const double Eps = 1e-6;      // metres

        /// <summary>A base set-back (metres) added under every Step and Slope row.</summary>
        public double Offset { get; set; }

        /// <summary>
        /// Rows can be edited freely; only Validate enforces their order and ranges.
        /// </summary>
        public List<StepRow> Rows { get; } = new();

        public StepProfile() { }

        public StepProfile(IEnumerable<StepRow>? rows, double offset = 0)
        {
            // Each row is cloned, so the caller's rows and this profile stay independent.
            if (rows != null) Rows.AddRange(rows.Select(r => r.Clone()));
            Offset = offset;
        }

        public StepProfile Clone() => new(Rows, Offset);

        /// <summary>True when both profiles are the same shape, offset included.</summary>
        public bool ValueEquals(StepProfile? o)
        {
            if (o == null) return false;
            // Offset and every row field are compared within 1e-9, a much tighter tolerance than
            // the 1e-6 Eps used for geometry.
            return Math.Abs(o.Offset - Offset) <= 1e-9 && RowsEqual(o);
        }

        /// <summary>True when the section rows are the same, ignoring the offset.</summary>
        public bool RowsEqual(StepProfile? o)
        {
            if (o == null || o.Rows.Count != Rows.Count) return false;
            for (var i = 0; i < Rows.Count; i++)
            {
                var a = Rows[i];
                var b = o.Rows[i];
                if (a.Kind != b.Kind ||
                    Math.Abs(a.Height - b.Height) > 1e-9 ||
                    Math.Abs(a.Value - b.Value) > 1e-9)
                {
                    return false;
                }
            }

            return true;
        }

        private static string FormatNumber(double v)
            => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Checks that the rows form a valid profile: heights strictly increase,
        /// values from 0 to 200 m, a repeat row last with 'every' at least 0.1 m.</summary>
        public bool Validate(out string? error)
        {
            error = null;
            // NaN and infinity are tested first because every comparison with NaN is false, so a
            // NaN offset would pass both range checks.
            if (double.IsNaN(Offset) || double.IsInfinity(Offset) || Offset < 0)
            {
                error = "The setback cannot be negative."; return false;
            }
            if (Offset > 200)
            {
                error = "The setback is unreasonably large."; return false;
            }
            if (Rows.Count == 0)
            {
                error = "Add at least one row."; return false;
            }
            if (Rows.Count > MaxRows)
            {
                error = $"A rule can have at most {MaxRows} rows."; return false;
            }

            var prev = 0.0;   // sections climb from the ground
            for (var i = 0; i < Rows.Count; i++)
            {
                var r = Rows[i];
                var n = i + 1;
                if (double.IsNaN(r.Height) || double.IsInfinity(r.Height) ||
                    double.IsNaN(r.Value) || double.IsInfinity(r.Value))
                {
                    error = $"Row {n}: a value is not a number."; return false;
                }
                if (r.Value < 0)
                {
                    error = $"Row {n}: the setback cannot be negative."; return false;
                }
                if (r.Value > 200)
                {
                    error = $"Row {n}: the setback is unreasonably large."; return false;
                }
                // A repeat's Height is a spacing, not a level, so it skips the rising-height check
                // and does not advance prev.
                if (r.Kind == StepKind.Repeat)
                {
                    if (i == 0) { error = "Start with a Step row: a Repeat row needs a step before it."; return false; }
                    if (i != Rows.Count - 1) { error = $"Row {n}: a Repeat row must be the last row."; return false; }
                    if (r.Height < 0.1) { error = $"Row {n}: 'every' must be at least 0.1 m."; return false; }
                }
                else
                {
                    // Each height must rise by more than Eps: a first row at 0 m, or two rows at 2
                    // m, are refused, with rows counted from 1 in the message.
                    if (r.Height <= prev + Eps)
                    { error = $"Row {n}: the height ({FormatNumber(r.Height)} m) must be above the previous row ({FormatNumber(prev)} m)."; return false; }
                    if (r.Height > 1000) { error = $"Row {n}: the height is unreasonably large."; return false; }
                    prev = r.Height;
                }
            }

            return true;
        }

        /// <summary>The profile's outline from the ground up to zTop, as connected points
        /// (first number the outward set-back, second height). Each Step moves outward
        /// then rises to its height; each Slope climbs in a straight line from the
        /// height below it to its own height; a Repeat then goes on outward by a fixed
        /// amount every so often.</summary>
        public List<ProfilePoint> Outline(double zTop)
        {
            var pts = new List<ProfilePoint>();
            // No rows, or a top at ground level, gives an empty outline, which SetbackAt reads as
            // 0 and WedgePolygon as an empty polygon.
            if (Rows.Count == 0 || zTop <= Eps) return pts;

            var setback = Offset;
            var first = Rows[0];
            // The outline starts at ground level at the offset plus the first Step's value; a
            // first Slope starts at the bare offset and climbs away from it.
            var d = setback + (first.Kind == StepKind.Step ? first.Value : 0);   // current set-back
            var prevH = 0.0;                              // lowest section climbs from the ground
            // Add drops a point within Eps of the previous one, so sections that meet leave no
            // duplicate vertices.
            void Add(double dd, double zz)
            {
                if (pts.Count > 0 &&
                    Math.Abs(pts[pts.Count - 1].D - dd) < Eps &&
                    Math.Abs(pts[pts.Count - 1].Z - zz) < Eps)
                {
                    return;
                }
                pts.Add(new ProfilePoint(dd, zz));
            }
            Add(d, 0);

            foreach (var r in Rows)
            {
                // Once the outline has reached zTop, the remaining rows are ignored.
                if (prevH >= zTop - Eps) break;
                switch (r.Kind)
                {
                    case StepKind.Step:
                        // The set-back moves to Value, then rises straight to the step's height.
                        var top = Math.Min(r.Height, zTop);
                        // A Step whose height is not above the current level adds nothing; rows
                        // out of order are skipped, not reordered.
                        if (top > prevH + Eps)
                        {
                            var next = setback + r.Value;
                            // The move is drawn at the old height only when the set-back changes,
                            // so a Step with the same value just extends the vertical line.
                            if (Math.Abs(next - d) > Eps) Add(next, prevH);   // the move outward
                            Add(next, top);                                   // straight up to the height
                            d = next;
                            prevH = top;
                        }
                        break;

                    case StepKind.Slope:
                        // Climb from the height below it to its own height.
                        var topS = Math.Min(r.Height, zTop);
                        if (topS > prevH + Eps)
                        {
                            // f is the share of the slope lying below zTop, and a slope cut off
                            // there ends at a proportionally scaled set-back. Example: from (1 m,
                            // 2 m) with offset 0, a Slope to 6 m with value 3 and zTop 4 gives f =
                            // 2 / 4 = 0.5 and ends at (2 m, 4 m).
                            var f = (topS - prevH) / (r.Height - prevH);
                            var next = d + (setback + r.Value - d) * f;
                            Add(next, topS);
                            d = next;
                            prevH = topS;
                        }
                        break;

                    case StepKind.Repeat: // every r.Height up the wall, the set-back grows by r.Value
                        // Each repeat first adds Value at the current level, then rises by Height,
                        // clipped at zTop. Example: from (1 m, 2 m), +1 every 0.6 to zTop 3.2 adds
                        // (2, 2), (2, 2.6), (3, 2.6), (3, 3.2). The k counter stops after 2000
                        // repeats, which also ends the loop when Height is zero and prevH never
                        // rises.
                        for (var k = 0; prevH < zTop - Eps && k++ < 2000; )
                        {
                            d += r.Value;
                            if (r.Value > Eps) Add(d, prevH);
                            var next = Math.Min(prevH + r.Height, zTop);
                            Add(d, next);
                            prevH = next;
                        }
                        break;
                }
            }

            // When the rows end below zTop, the last set-back is carried straight up, so a
            // non-empty outline always reaches zTop.
            if (prevH < zTop - Eps) Add(d, zTop);
            return pts;
        }

        /// <summary>The clearance to the first section, the minimum of the profile.</summary>
        public double FirstWallClearance()
        {
            if (Rows.Count == 0) return 0;
            // Slopes start from the bare offset at ground level, matching the first point of
            // Outline.
            return Offset + (Rows[0].Kind == StepKind.Step ? Rows[0].Value : 0);
        }

        /// <summary>The outward distance (metres) the rule allows at a height z: the
        /// outline's piecewise-linear boundary read at z.</summary>
        public double SetbackAt(double z, double zTop = 200)
        {
            // The outline is built to at least one metre above z so the height asked for lies
            // inside it; at or below ground, the ground set-back is returned.
            var outline = Outline(Math.Max(zTop, z + 1));
            if (outline.Count == 0) return 0;
            if (z <= Eps) return outline[0].D;
            for (var i = 0; i + 1 < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[i + 1];
                // Level segments are skipped, and an exact section height falls on the lower
                // section: with points (1,0), (1,2), (3,2), (3,5), z = 2 gives 1 and z = 3 gives
                // 3.
                if (b.Z <= a.Z + Eps || z <= a.Z + Eps || z > b.Z + Eps) continue;
                return a.D + (b.D - a.D) * ((z - a.Z) / (b.Z - a.Z));
            }
            return outline[outline.Count - 1].D;
        }

        /// <summary>The drawn set-back profile as a polygon: from below the ground up the
        /// outline to 30 m above maxHeight, closed back just behind the boundary line.
        /// Repeated and collinear vertices are merged so a single-section rule is the
        /// familiar triangle.</summary>
        public List<ProfilePoint> WedgePolygon(double maxHeight, double below = 300)
        {
            // The outline runs 30 m past the maximum height, so the shape continues above it.
            var top = maxHeight + 30;
            var outline = Outline(top);
            var poly = new List<ProfilePoint>();
            if (outline.Count == 0) return poly;

            // The polygon starts 1 m behind the boundary line at the given depth below ground,
            // runs out under the outline's first point, climbs the outline, and returns behind the
            // line at the top, closing implicitly back to the start.
            poly.Add(new ProfilePoint(-1, -below));
            poly.Add(new ProfilePoint(outline[0].D, -below));
            poly.AddRange(outline);
            poly.Add(new ProfilePoint(-1, top));
            return Simplify(poly);
        }

        private static List<ProfilePoint> Simplify(List<ProfilePoint> pts)
        {
            var result = new List<ProfilePoint>();
            foreach (var p in pts)
            {
                if (result.Count > 0)
                {
                    var last = result[result.Count - 1];
                    // The first pass drops a point lying within Eps of the one before it in both D
                    // and Z.
                    if (!(Math.Abs(last.D - p.D) > Eps) && !(Math.Abs(last.Z - p.Z) > Eps)) continue;
                }
                result.Add(p);
            }

            var removed = true;
            // The second pass treats the list as closed, wrapping at both ends, and removes a
            // point lying on a straight line with its neighbours while the path keeps going
            // forward through it (dot > 0); a point where the path doubles back is kept. It
            // restarts after each removal and never goes below three points.
            while (removed && result.Count > 3)
            {
                removed = false;
                for (var i = 0; i < result.Count; i++)
                {
                    var prev = result[(i + result.Count - 1) % result.Count];
                    var cur = result[i];
                    var next = result[(i + 1) % result.Count];
                    var cross = (cur.D - prev.D) * (next.Z - cur.Z) - (cur.Z - prev.Z) * (next.D - cur.D);
                    var dot = (cur.D - prev.D) * (next.D - cur.D) + (cur.Z - prev.Z) * (next.Z - cur.Z);
                    if (Math.Abs(cross) < 1e-9 && dot > 0)
                    {
                        result.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>Adds the offset to every Step and Slope row, then clears it. A profile
        /// whose first row is a Slope keeps its offset: that slope starts at the bare offset,
        /// which no row can carry.</summary>
        public void FoldOffset()
        {
            // A near-zero offset is simply reset, leaving the rows untouched.
            if (Math.Abs(Offset) < 1e-12)
            {
                Offset = 0;
                return;
            }
            if (Rows.Count > 0 && Rows[0].Kind == StepKind.Slope) return;

            foreach (var r in Rows)
            {
                // Repeat rows are left alone because their Value is added to the set-back already
                // reached. Example: offset 0.5 with a Step of 1 m becomes a Step of 1.5 m with
                // offset 0, giving the same outline.
                if (r.Kind != StepKind.Repeat) r.Value += Offset;
            }

            Offset = 0;
        }

        /// <summary>Human readable summary, as shown in the form and the segment table,
        /// e.g. "to 2 m: 1 m" or "to 1 m: 1.5 m  ·  then +1 m every 0.6 m".</summary>
        public string Summary()
        {
            var parts = new List<string>();
            // The offset is listed only when positive, ahead of the rows in their stored order.
            if (Offset > 1e-9) parts.Add($"setback {FormatNumber(Offset)} m");
            foreach (var r in Rows)
            {
                if (r.Kind == StepKind.Step)
                    parts.Add($"to {FormatNumber(r.Height)} m: {FormatNumber(r.Value)} m");
                else if (r.Kind == StepKind.Slope)
                    parts.Add($"slope to {FormatNumber(r.Height)} m: {FormatNumber(r.Value)} m");
                else
                    parts.Add($"then +{FormatNumber(r.Value)} m every {FormatNumber(r.Height)} m");
            }

            return string.Join("  ·  ", parts);
        }
    }
}
