/*
 * Takes polygon faces as lists of xyz arrays and returns new faces whose corners are shared
 * representative arrays, reporting how many points moved and how many faces were dropped. The
 * local Map function resolves each point first through a rounded-coordinate memo, then through a
 * spatial hash of representatives. The face loop then strips repeated corners from each mapped
 * polygon. Because welded corners become the same array instance, the later duplicate checks can
 * compare references.
 */
namespace IXNENO.Tool.Engine;

/// <summary>
/// Snaps vertices that lie within <paramref name="tol"/> of each other onto one shared vertex.
///
/// Vertices are keyed through a uniform grid (cell = tol): each query inspects only the 27
/// neighbouring cells for the nearest existing representative instead of scanning every vertex.
/// A per-vertex memo makes the search run once per distinct source point; polygons made
/// degenerate by welding (consecutive-equal or fewer than three distinct vertices) are dropped.
/// </summary>
internal static class VertexWelder
{
    public static List<List<double[]>> Weld(IList<List<double[]>> faces, double tol,
        out int movedPoints, out int droppedFaces)
    {
        movedPoints = 0;
        droppedFaces = 0;
        // The memo key rounds coordinates to 1e-7, so points that agree at that precision share
        // one lookup, and moved counts each distinct key once, not each occurrence.
        var memo = new Dictionary<(long, long, long), double[]>();
        var reps = new Dictionary<(long, long, long), List<double[]>>();
        // The 1e-9 floor keeps the division finite when tol is zero; then best starts at 0 and
        // only exact matches weld.
        double cell = Math.Max(tol, 1e-9);
        int moved = 0;
        double[] Map(double[] p)
        {
            var key = ((long)Math.Round(p[0] * 1e7), (long)Math.Round(p[1] * 1e7), (long)Math.Round(p[2] * 1e7));
            if (memo.TryGetValue(key, out var memVal)) return memVal;
            // Example: with tol 0.01, x = 0.025 gives cell index floor(2.5) = 2; since cell is at
            // least tol, any point within tol lies in this cell or an adjacent one.
            long cx = (long)Math.Floor(p[0] / cell), cy = (long)Math.Floor(p[1] / cell), cz = (long)Math.Floor(p[2] / cell);
            double[]? rep = null; double best = tol * tol;
            for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++) for (long dz = -1; dz <= 1; dz++)
            {
                if (!reps.TryGetValue((cx + dx, cy + dy, cz + dz), out var bucket)) continue;
                foreach (var r in bucket)
                {
                    double d = (r[0] - p[0]) * (r[0] - p[0]) + (r[1] - p[1]) * (r[1] - p[1]) + (r[2] - p[2]) * (r[2] - p[2]);
                    // Keeps the closest representative; on an exact tie the one scanned later
                    // wins.
                    if (d <= best) { best = d; rep = r; }
                }
            }
            if (rep is null)
            {
                // A copy becomes the representative, so the caller's input arrays are never
                // returned or changed.
                rep = new[] { p[0], p[1], p[2] };
                if (!reps.TryGetValue((cx, cy, cz), out var bucket)) reps[(cx, cy, cz)] = bucket = new List<double[]>();
                bucket.Add(rep);
            }
            else moved++;
            return memo[key] = rep;
        }
        var result = new List<List<double[]>>(faces.Count);
        foreach (var f in faces)
        {
            var pts = new List<double[]>(f.Count);
            // The != here compares references, which works because Map returns shared instances;
            // e.g. [A,B,B',C] with B' welded to B becomes [A,B,C].
            foreach (var p in f) { var q = Map(p); if (pts.Count == 0 || pts[^1] != q) pts.Add(q); }
            while (pts.Count > 1 && pts[0] == pts[^1]) pts.RemoveAt(pts.Count - 1);
            // DistinctCount catches non-adjacent repeats such as [A,B,A,B], which survive the
            // consecutive check.
            if (pts.Count < 3 || DistinctCount(pts) < 3) { droppedFaces++; continue; }
            result.Add(pts);
        }
        movedPoints = moved;
        return result;
    }

    private static int DistinctCount(List<double[]> pts)
    {
        // Arrays hash and compare by reference, so this counts distinct representatives.
        var set = new HashSet<double[]>();
        foreach (var p in pts) set.Add(p);
        return set.Count;
    }
}
