/*
 * Connects Revit curves to the coordinate-only BoundaryMath.Clean. Each segment's ends become a
 * Seg, the returned ends are turned back into Revit lines at their old heights, and a TidyReport
 * plus log lines describe what moved. Arcs and other non-line curves pass through untouched, and
 * any failure returns the input list as the answer.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace IXNENO.Tool.Engine;

/// <summary>
/// What BoundaryTidy.Clean changed, for anything that wants to report it.
/// </summary>
internal sealed class TidyReport
{
    public int MovedCorners;
    /// <summary>
    /// Largest end movement in millimetres, converted from feet at 304.8 mm per foot.
    /// </summary>
    public double MaxMoveMm;
    public List<string> NearMisses = new List<string>();
}

/// <summary>
/// Revit-API-typed wrapper around <see cref="BoundaryMath"/> - converts
/// curves to/from the plain-number Seg list that file's logic needs, and
/// writes the result back onto the curves. Revit <b>lines only</b>: an
/// arc is returned unchanged (see BoundaryMath's summary for why).
/// </summary>
internal static class BoundaryTidy
{
    /// <summary>
    /// Returns a cleaned-up copy of <paramref name="segments"/> (same
    /// count, same order, same attributes) with only its <b>line</b> curves
    /// re-made so near square/straight connections are exact - or the same
    /// list unchanged if nothing needed tidying or anything went wrong.
    /// This method never throws: any failure is logged and the input is
    /// returned as-is, so a caller can always just use what comes back.
    /// </summary>
    public static IList<SegmentInput> Clean(
        IList<SegmentInput> segments, bool closed, out TidyReport report)
    {
        report = new TidyReport();
        try
        {
            var segs = segments.Select(s =>
            {
                var a = s.Curve.GetEndPoint(0);
                var b = s.Curve.GetEndPoint(1);
                // Only plan X and Y go in. Heights are restored from the original ends when lines
                // are rebuilt.
                return new BoundaryMath.Seg(a.X, a.Y, b.X, b.Y, s.Curve is Line);
            }).ToList();

            var result = BoundaryMath.Clean(segs, closed);
            foreach (var nm in result.NearMisses)
            {
                // Invariant culture keeps the decimal point fixed in the log, and line numbers are
                // shown counting from one.
                report.NearMisses.Add($"{nm.AngleDeg.ToString("0.###", CultureInfo.InvariantCulture)}° between lines {nm.A + 1} and {nm.B + 1}");
            }
            report.MovedCorners = result.MovedCorners;
            report.MaxMoveMm = result.MaxMoveFt * 304.8;

            if (!result.Changed)
            {
                // Nothing to do beyond reporting near misses.
                if (report.NearMisses.Count > 0) { Core.Logging.Log.Info($"IXNENO: corners close to but not exactly square/straight: {string.Join("; ", report.NearMisses)}"); }
                // The caller's own list instance comes back, not a copy.
                return segments;
            }

            var rebuilt = new List<SegmentInput>(segments.Count);
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                if (!(s.Curve is Line))
                {
                    rebuilt.Add(s); // left exactly as drawn - see BoundaryMath
                    continue;
                }
                var oldStart = s.Curve.GetEndPoint(0);
                var oldEnd = s.Curve.GetEndPoint(1);
                // Ends matches segments by index, because BoundaryMath copies one entry per input,
                // in order.
                var ends = result.Ends[i];
                Curve rebuiltCurve;
                try
                {
                    // Each end keeps its own old Z, so a line sloped in height stays sloped while
                    // its plan position is tidied.
                    rebuiltCurve = Line.CreateBound(
                        new XYZ(ends[0], ends[1], oldStart.Z),
                        new XYZ(ends[2], ends[3], oldEnd.Z));
                }
                catch
                {
                    // A tidied line could not be made into a Revit line -
                    // keep this one as drawn rather than faulting the whole
                    // boundary over a tiny change.
                    rebuilt.Add(s);
                    continue;
                }
                // The new curve goes in through the segment's WithCurve, so the rebuilt list keeps
                // one entry per input, in order.
                rebuilt.Add(s.WithCurve(rebuiltCurve));
            }

            var summary = $"IXNENO: boundary tidied: {result.MovedCorners} corner(s) moved by up to {report.MaxMoveMm:0.0} mm so connected lines are exactly square/straight";
            if (result.SkippedCorners > 0)
            {
                summary += $"; {result.SkippedCorners} corner(s) left as drawn (would move too far).";
            }
            else
            {
                summary += ".";
            }
            Core.Logging.Log.Info(summary);
            if (report.NearMisses.Count > 0)
            {
                Core.Logging.Log.Info($"IXNENO: corners still close to but not exactly square/straight: {string.Join("; ", report.NearMisses)}");
            }
            return rebuilt;
        }
        catch (Exception ex)
        {
            // Any exception, including one from reading a curve's ends, is logged as a warning and
            // the untouched input is returned.
            Core.Logging.Log.Warn($"IXNENO: boundary tidy-up skipped. {ex.Message}");
            return segments;
        }
    }
}
