// Stand-in for Revit: internal polygon helpers behind the stand-in's solids (areas, ear-clipping, point-in-solid).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal static class PolyMath
    {
        /// <summary>Newell's vector: normal direction of the polygon, length twice its area.</summary>
        internal static XYZ Newell(IList<XYZ> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ a = p[i], b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        internal static double Area(IList<XYZ> p) => Newell(p).GetLength() / 2;

        internal static BoundingBoxXYZ Box(IEnumerable<XYZ> pts)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            foreach (var p in pts)
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            return new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
        }

        /// <summary>Two unit vectors u, v with u x v = normal, so counter-clockwise about normal is counter-clockwise in (u, v).</summary>
        internal static (XYZ u, XYZ v) Frame(XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ u = (Math.Abs(n.Z) > 0.9 ? XYZ.BasisY.CrossProduct(n) : XYZ.BasisZ.CrossProduct(n)).Normalize();
            return (u, n.CrossProduct(u));
        }

        /// <summary>The points in order, without any within tol of the point kept before it.</summary>
        internal static List<XYZ> WithoutRepeats(IEnumerable<XYZ> input, double tol)
        {
            var pts = new List<XYZ>();
            foreach (var p in input) if (pts.Count == 0 || pts[^1].DistanceTo(p) > tol) pts.Add(p);
            return pts;
        }

        /// <summary>Drops repeated points (also first == last) and points on a straight run.</summary>
        internal static List<XYZ> Simplify(IEnumerable<XYZ> input, double tol = 1e-7)
        {
            var pts = WithoutRepeats(input, tol);
            while (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) <= tol) pts.RemoveAt(pts.Count - 1);
            bool changed = true;
            while (changed && pts.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
                {
                    XYZ a = pts[(i + pts.Count - 1) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                    XYZ ab = b - a, bc = c - b;
                    double l = ab.GetLength() * bc.GetLength();
                    if (ab.CrossProduct(bc).GetLength() <= 1e-9 * Math.Max(l, 1e-12) + tol * tol)
                    {
                        pts.RemoveAt(i); changed = true; i--;
                    }
                }
            }
            return pts;
        }

        private static double Cross(double ax, double ay, double bx, double by, double cx, double cy) =>
            (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

        /// <summary>
        /// Ear-clips a simple polygon (given as a closed ring, counter-clockwise about normal or not) and
        /// returns index triples counter-clockwise about normal.
        /// </summary>
        internal static List<int[]> Triangulate(IList<XYZ> pts, XYZ normal)
        {
            var (u, v) = Frame(normal);
            var x = pts.Select(p => p.DotProduct(u)).ToArray();
            var y = pts.Select(p => p.DotProduct(v)).ToArray();
            var idx = Enumerable.Range(0, pts.Count).ToList();
            double signed = 0;
            for (int i = 0; i < idx.Count; i++) { int j = (i + 1) % idx.Count; signed += x[i] * y[j] - x[j] * y[i]; }
            bool reversed = signed < 0;
            if (reversed) idx.Reverse();
            double scale = 0;
            for (int i = 0; i < pts.Count; i++) scale = Math.Max(scale, Math.Max(Math.Abs(x[i] - x[0]), Math.Abs(y[i] - y[0])));
            double eps = 1e-12 * Math.Max(1, scale * scale);

            var tris = new List<int[]>();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                int n = idx.Count, ear = -1;
                // Points on a straight run or doubling back add no area: drop them first.
                for (int i = 0; i < n; i++)
                {
                    int a = idx[(i + n - 1) % n], b = idx[i], c = idx[(i + 1) % n];
                    if (Math.Abs(Cross(x[a], y[a], x[b], y[b], x[c], y[c])) <= eps)
                    { ear = i; break; }
                }
                if (ear >= 0) { idx.RemoveAt(ear); continue; }
                for (int i = 0; i < n && ear < 0; i++)
                {
                    int a = idx[(i + n - 1) % n], b = idx[i], c = idx[(i + 1) % n];
                    if (Cross(x[a], y[a], x[b], y[b], x[c], y[c]) <= eps) continue;
                    bool blocked = false;
                    for (int k = 0; k < n && !blocked; k++)
                    {
                        int p = idx[k];
                        if (p == a || p == b || p == c) continue;
                        if (SameXY(x, y, p, a) || SameXY(x, y, p, b) || SameXY(x, y, p, c)) continue;
                        if (Cross(x[a], y[a], x[b], y[b], x[p], y[p]) >= -eps &&
                            Cross(x[b], y[b], x[c], y[c], x[p], y[p]) >= -eps &&
                            Cross(x[c], y[c], x[a], y[a], x[p], y[p]) >= -eps) blocked = true;
                    }
                    if (!blocked) ear = i;
                }
                if (ear < 0)
                {
                    // Not a simple polygon (or numerically borderline): clip the most convex corner.
                    double best = double.MinValue;
                    for (int i = 0; i < n; i++)
                    {
                        int a = idx[(i + n - 1) % n], b = idx[i], c = idx[(i + 1) % n];
                        double cr = Cross(x[a], y[a], x[b], y[b], x[c], y[c]);
                        if (cr > best) { best = cr; ear = i; }
                    }
                }
                {
                    int a = idx[(ear + n - 1) % n], b = idx[ear], c = idx[(ear + 1) % n];
                    if (Cross(x[a], y[a], x[b], y[b], x[c], y[c]) > eps) tris.Add(new[] { a, b, c });
                    idx.RemoveAt(ear);
                }
            }
            if (idx.Count == 3 && Cross(x[idx[0]], y[idx[0]], x[idx[1]], y[idx[1]], x[idx[2]], y[idx[2]]) > eps)
                tris.Add(new[] { idx[0], idx[1], idx[2] });
            return tris;
        }

        private static bool SameXY(double[] x, double[] y, int i, int j) => Math.Abs(x[i] - x[j]) < 1e-12 && Math.Abs(y[i] - y[j]) < 1e-12;

        /// <summary>
        /// Triangulates a face bounded by an outer ring with holes, all in one plane; triangles come back
        /// counter-clockwise about normal. The holes are joined to the outer ring by bridge edges first.
        /// </summary>
        internal static List<XYZ[]> TriangulateWithHoles(IList<XYZ> outer, IList<IList<XYZ>> holes, XYZ normal)
        {
            var (u, v) = Frame(normal);
            var ring = outer.ToList();
            if (Newell(ring).DotProduct(normal) < 0) ring.Reverse();
            var hs = holes.Select(h => { var l = h.ToList(); if (Newell(l).DotProduct(normal) > 0) l.Reverse(); return l; })
                          .OrderByDescending(h => h.Max(p => p.DotProduct(u))).ToList();
            for (int hi = 0; hi < hs.Count; hi++)
            {
                var hole = hs[hi];
                int hv = 0;
                for (int i = 1; i < hole.Count; i++) if (hole[i].DotProduct(u) > hole[hv].DotProduct(u)) hv = i;
                XYZ h = hole[hv];
                int bridge = -1;
                foreach (int cand in Enumerable.Range(0, ring.Count).OrderBy(i => ring[i].DistanceTo(h)))
                {
                    XYZ mid = (h + ring[cand]) / 2;
                    if (!SegmentBlocked(h, ring[cand], ring, u, v) &&
                        !hs.Skip(hi).Any(other => SegmentBlocked(h, ring[cand], other, u, v) || ContainsInPlane(other, normal, mid, 0))) { bridge = cand; break; }
                }
                if (bridge < 0) bridge = Enumerable.Range(0, ring.Count).OrderBy(i => ring[i].DistanceTo(h)).First();
                var merged = new List<XYZ>();
                merged.AddRange(ring.Take(bridge + 1));
                for (int k = 0; k <= hole.Count; k++) merged.Add(hole[(hv + k) % hole.Count]);
                merged.Add(ring[bridge]);
                merged.AddRange(ring.Skip(bridge + 1));
                ring = merged;
            }
            return Triangulate(ring, normal).Select(t => new[] { ring[t[0]], ring[t[1]], ring[t[2]] }).ToList();
        }

        /// <summary>True when segment p-q properly crosses an edge of ring (edges touching p or q are ignored).</summary>
        private static bool SegmentBlocked(XYZ p, XYZ q, IList<XYZ> ring, XYZ u, XYZ v)
        {
            double px = p.DotProduct(u), py = p.DotProduct(v), qx = q.DotProduct(u), qy = q.DotProduct(v);
            for (int i = 0; i < ring.Count; i++)
            {
                XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                if (a.DistanceTo(p) < 1e-9 || a.DistanceTo(q) < 1e-9 || b.DistanceTo(p) < 1e-9 || b.DistanceTo(q) < 1e-9) continue;
                double ax = a.DotProduct(u), ay = a.DotProduct(v), bx = b.DotProduct(u), by = b.DotProduct(v);
                double d1 = Cross(px, py, qx, qy, ax, ay), d2 = Cross(px, py, qx, qy, bx, by);
                double d3 = Cross(ax, ay, bx, by, px, py), d4 = Cross(ax, ay, bx, by, qx, qy);
                if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
                // A vertex lying on the segment blocks it too.
                double len = Math.Sqrt((qx - px) * (qx - px) + (qy - py) * (qy - py));
                double s = ((ax - px) * (qx - px) + (ay - py) * (qy - py)) / (len * len);
                if (Math.Abs(d1) <= 1e-9 * len && s > 0 && s < 1) return true;
            }
            return false;
        }

        /// <summary>Whether a point of the polygon's plane lies inside it or within tol of its boundary.</summary>
        internal static bool ContainsInPlane(IList<XYZ> poly, XYZ normal, XYZ point, double tol)
        {
            var (u, v) = Frame(normal);
            double px = point.DotProduct(u), py = point.DotProduct(v);
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i].DotProduct(u), yi = poly[i].DotProduct(v), xj = poly[j].DotProduct(u), yj = poly[j].DotProduct(v);
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
                // Near an edge counts as on it.
                double ex = xj - xi, ey = yj - yi, l2 = ex * ex + ey * ey;
                double t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((px - xi) * ex + (py - yi) * ey) / l2));
                double dx = xi + t * ex - px, dy = yi + t * ey - py;
                if (dx * dx + dy * dy <= tol * tol) return true;
            }
            return inside;
        }

        /// <summary>Generalised winding number of a closed outward-wound polyhedron about a point (1 inside, 0 outside).</summary>
        internal static double Winding(IEnumerable<XYZ[]> polygons, XYZ point)
        {
            double total = 0;
            foreach (var poly in polygons)
            {
                XYZ a = poly[0] - point;
                for (int i = 1; i + 1 < poly.Length; i++)
                {
                    XYZ b = poly[i] - point, c = poly[i + 1] - point;
                    double la = a.GetLength(), lb = b.GetLength(), lc = c.GetLength();
                    double num = a.DotProduct(b.CrossProduct(c));
                    // A triangle in the point's own plane adds nothing (the point is beside it, or on
                    // the surface, which leaves one half): atan2 of a zero numerator would add ±1/2.
                    if (Math.Abs(num) <= 1e-10 * la * lb * lc) continue;
                    double den = la * lb * lc + a.DotProduct(b) * lc + b.DotProduct(c) * la + c.DotProduct(a) * lb;
                    total += 2 * Math.Atan2(num, den);
                }
            }
            return total / (4 * Math.PI);
        }
    }
}
