// Stand-in for Revit: the solid-modelling kernel behind BooleanOperationsUtils, SolidUtils and
// TessellatedShapeBuilder. Revit's kernel is not available, so this file does polyhedral booleans on
// the polygon boundary of Solid (planar polygons wound counter-clockwise seen from outside).
//
// Method (split and classify):
//   1. Every input polygon is cut into convex pieces.
//   2. Each polygon of one solid is split along the lines where the other solid's polygons cross its
//      plane (and along the edges of the other solid's polygons lying in the same plane), so that no
//      fragment crosses the other solid's boundary.
//   3. Each fragment is classified by an interior point: inside / outside the other solid (generalised
//      winding number), or lying on a coplanar face of it with the same or the opposite orientation.
//   4. The fragments wanted by the operation are kept (those of the second solid reversed for a
//      difference), then cleaned: vertices are welded, slivers dropped, T-junctions closed, coplanar
//      neighbours merged back into larger polygons and straight-line vertices removed.
// Tolerances scale with the size of the model (1e-9 ft at small sizes, at most 1e-6 ft).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Handles only solids bounded by flat polygons, while Revit's kernel also works with curved
    /// faces such as cylinders and cones, which this kernel cannot represent.
    /// </summary>
    internal static class Csg
    {
        // ------------------------------------------------------------------ public entry points

        /// <summary>Boundary of A ∪ B.</summary>
        public static List<XYZ[]> Union(List<XYZ[]> a, List<XYZ[]> b) => Boolean(a, b, Op.Union);

        /// <summary>Boundary of A − B.</summary>
        public static List<XYZ[]> Difference(List<XYZ[]> a, List<XYZ[]> b) => Boolean(a, b, Op.Difference);

        /// <summary>Boundary of A ∩ B.</summary>
        public static List<XYZ[]> Intersect(List<XYZ[]> a, List<XYZ[]> b) => Boolean(a, b, Op.Intersect);

        /// <summary>The part of the solid on the side of the plane that <paramref name="planeNormal"/> points to, closed by a cap.</summary>
        public static List<XYZ[]> CutWithHalfSpace(List<XYZ[]> polys, XYZ planeOrigin, XYZ planeNormal)
        {
            var solid = ToInternal(polys);
            if (solid.Count == 0) return new List<XYZ[]>();
            var n = V.From(planeNormal).Normalized();
            if (n.Length() < 0.5) throw new ArgumentException("The plane normal is zero.");
            var o = V.From(planeOrigin);
            Bounds(solid, out V min, out V max);
            double eps = ToleranceFor(min, max);
            bool anyBelow = false, anyAbove = false;
            foreach (var p in solid)
                foreach (var v in p)
                {
                    double d = n.Dot(v - o);
                    if (d < -eps) anyBelow = true;
                    if (d > eps) anyAbove = true;
                }
            if (!anyBelow) return Copy(polys);
            if (!anyAbove) return new List<XYZ[]>();

            // Intersect with a box (much larger than the solid) cut by the plane: a convex solid whose
            // only face near the input is the cap lying in the plane.
            double margin = (max - min).Length() * 0.5 + 1.0;
            var bmin = min - new V(margin, margin, margin);
            var bmax = max + new V(margin, margin, margin);
            var box = BoxPolygons(bmin, bmax);
            var half = new List<V[]>();
            double od = n.Dot(o);
            foreach (var f in box)
            {
                var front = new List<V[]>(); var back = new List<V[]>();
                SplitConvex(f, Distances(f, n, od), 0, front, back);
                half.AddRange(front);
            }
            // Cap: a huge square in the plane facing -n, clipped to the box.
            var u = AnyPerpendicular(n);
            var w = n.Cross(u);
            var c = (bmin + bmax) * 0.5;
            c = c - n * (n.Dot(c) - od);
            double h = (bmax - bmin).Length() * 2;
            // Counter-clockwise seen from -n: order the corners as (u, -w) basis.
            var cap = new[] { c + u * h + w * h, c + u * h - w * h, c - u * h - w * h, c - u * h + w * h };
            if (Newell(cap).Dot(n) > 0) Array.Reverse(cap);
            foreach (var f in box)
            {
                var fn = Newell(f).Normalized();
                double fd = fn.Dot(f[0]);
                var front = new List<V[]>(); var back = new List<V[]>();
                SplitConvex(cap, Distances(cap, fn, fd), 0, front, back);
                cap = back.Count > 0 ? back[0] : null;
                if (cap == null) break;
            }
            if (cap != null) half.Add(cap);
            return ToXyz(BooleanInternal(solid, half, Op.Intersect));
        }

        /// <summary>Connected lumps; inner void shells go with the lump that encloses them.</summary>
        public static List<List<XYZ[]>> Split(List<XYZ[]> polys)
        {
            var result = new List<List<XYZ[]>>();
            var input = ToInternal(polys);
            if (input.Count == 0) return result;
            Bounds(input, out V min, out V max);
            double tol = ToleranceFor(min, max);
            var mesh = CleanMesh(input, tol);
            int n = mesh.Polys.Count;
            if (n == 0) return result;

            // Polygons are connected through edges shared by exactly two polygons, so lumps that only
            // touch along an edge or at a vertex stay apart.
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            var users = new Dictionary<long, List<int>>(EdgeKeyComparer.Instance);
            for (int i = 0; i < n; i++)
            {
                var p = mesh.Polys[i];
                for (int k = 0; k < p.Length; k++)
                {
                    long key = UnorderedEdgeKey(p[k], p[(k + 1) % p.Length]);
                    if (!users.TryGetValue(key, out var l)) users[key] = l = new List<int>(2);
                    l.Add(i);
                }
            }
            foreach (var l in users.Values)
                if (l.Count == 2) { int ra = Find(l[0]), rb = Find(l[1]); if (ra != rb) parent[ra] = rb; }
            var groups = new Dictionary<int, List<V[]>>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!groups.TryGetValue(r, out var list)) groups[r] = list = new List<V[]>();
                list.Add(mesh.Polys[i].Select(k => mesh.Verts[k]).ToArray());
            }
            var shells = groups.Values.Select(g => (polys: g, vol: SignedVolume(g))).ToList();
            var outer = shells.Where(s => s.vol > 0).OrderBy(s => s.vol).ToList();
            var outerTris = outer.Select(s => Triangles(s.polys)).ToList();
            var lumps = outer.Select(s => new List<V[]>(s.polys)).ToList();
            foreach (var voidShell in shells.Where(s => s.vol <= 0))
            {
                if (lumps.Count == 0) break;
                // A void goes to the smallest outer shell enclosing it, judged at face centres of the void
                // (skipping any that lie on the outer shell itself).
                int owner = -1;
                for (int i = 0; i < outer.Count && owner < 0; i++)
                    foreach (var vp in voidShell.polys.Take(8))
                    {
                        double w = Winding(outerTris[i], Average(vp));
                        if (w > 0.75) { owner = i; break; }
                        if (w < 0.25) break;
                    }
                if (owner < 0) owner = outer.Count - 1; // should not happen: give it to the largest lump
                lumps[owner].AddRange(voidShell.polys);
            }
            foreach (var l in lumps) result.Add(ToXyz(l));
            return result;
        }

        /// <summary>Volume enclosed by outward-wound polygons (divergence theorem).</summary>
        public static double Volume(IEnumerable<XYZ[]> polys) => SignedVolume(ToInternal(polys));

        /// <summary>Polygons with vertices within <paramref name="tolerance"/> made identical; repeated
        /// neighbours and spikes removed; polygons left with fewer than 3 vertices dropped.
        /// <paramref name="kept"/> receives the input index of each polygon returned.</summary>
        public static List<XYZ[]> Weld(List<XYZ[]> polys, double tolerance, List<int> kept)
        {
            var weld = new Welder(tolerance);
            var result = new List<int[]>();
            for (int i = 0; i < polys.Count; i++)
            {
                if (polys[i] == null || polys[i].Length < 3) continue;
                var idx = Despike(polys[i].Select(V.From).Select(weld.Add).ToList());
                if (idx != null) { result.Add(idx); kept.Add(i); }
            }
            return result.Select(p => p.Select(k => weld.Verts[k].ToXyz()).ToArray()).ToList();
        }

        /// <summary>Largest distance of a polygon's vertices from its best-fit (Newell) plane.</summary>
        public static double PlanarityError(XYZ[] poly)
        {
            var p = poly.Select(V.From).ToArray();
            if (p.Length < 4) return 0;
            var n = Newell(p).Normalized();
            var c = Average(p);
            return p.Max(v => Math.Abs(n.Dot(v - c)));
        }

        /// <summary>Number of directed edges without a matching reverse edge (0 for a closed, consistently wound surface).</summary>
        public static int OpenEdgeCount(List<XYZ[]> polys, double tolerance)
        {
            var input = ToInternal(polys);
            var weld = new Welder(tolerance);
            var count = new Dictionary<long, int>(EdgeKeyComparer.Instance);
            foreach (var p in input)
            {
                var idx = p.Select(weld.Add).ToArray();
                for (int k = 0; k < idx.Length; k++)
                {
                    int a = idx[k], b = idx[(k + 1) % idx.Length];
                    if (a == b) continue;
                    long key = EdgeKey(a, b);
                    count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }
            int open = 0;
            foreach (var kv in count)
            {
                long rev = EdgeKey((int)kv.Key, (int)(kv.Key >> 32)); // b→a for the key of a→b
                count.TryGetValue(rev, out int r);
                if (r != kv.Value) open++;
            }
            return open;
        }

        /// <summary>The working tolerance used for a model with this bounding box.</summary>
        public static double Tolerance(IEnumerable<XYZ[]> polys)
        {
            var list = ToInternal(polys);
            if (list.Count == 0) return 1e-9;
            Bounds(list, out V min, out V max);
            return ToleranceFor(min, max);
        }

        // ------------------------------------------------------------------ boolean core

        private enum Op { Union, Difference, Intersect }
        private enum Where { Outside, Inside, SameOn, OppositeOn }

        private static List<XYZ[]> Boolean(List<XYZ[]> a, List<XYZ[]> b, Op op)
        {
            var ia = ToInternal(a);
            var ib = ToInternal(b);
            if (ia.Count == 0)
                return op == Op.Union ? Copy(b) : new List<XYZ[]>();
            if (ib.Count == 0)
                return op == Op.Intersect ? new List<XYZ[]>() : Copy(a);
            Bounds(ia, out V amin, out V amax);
            Bounds(ib, out V bmin, out V bmax);
            double eps = ToleranceFor(V.Min(amin, bmin), V.Max(amax, bmax));
            if (!BoxesOverlap(amin, amax, bmin, bmax, eps))
            {
                switch (op)
                {
                    case Op.Union: var u = Copy(a); u.AddRange(Copy(b)); return u;
                    case Op.Difference: return Copy(a);
                    default: return new List<XYZ[]>();
                }
            }
            return ToXyz(BooleanInternal(ia, ib, op));
        }

        private static List<V[]> BooleanInternal(List<V[]> a, List<V[]> b, Op op)
        {
            Bounds(a, out V amin, out V amax);
            Bounds(b, out V bmin, out V bmax);
            double eps = ToleranceFor(V.Min(amin, bmin), V.Max(amax, bmax));

            var pa = Prepare(a, eps);
            var pb = Prepare(b, eps);
            var ta = Triangles(pa.Select(p => p.P));
            var tb = Triangles(pb.Select(p => p.P));

            var result = new List<V[]>();
            foreach (var (frag, where) in SplitAndClassify(pa, pb, tb, bmin, bmax, eps))
            {
                bool keep = op switch
                {
                    Op.Union => where == Where.Outside || where == Where.SameOn,
                    Op.Intersect => where == Where.Inside || where == Where.SameOn,
                    _ => where == Where.Outside || where == Where.OppositeOn,
                };
                if (keep) result.Add(frag);
            }
            foreach (var (frag, where) in SplitAndClassify(pb, pa, ta, amin, amax, eps))
            {
                switch (op)
                {
                    case Op.Union: if (where == Where.Outside) result.Add(frag); break;
                    case Op.Intersect: if (where == Where.Inside) result.Add(frag); break;
                    default:
                        if (where == Where.Inside) { var r = (V[])frag.Clone(); Array.Reverse(r); result.Add(r); }
                        break;
                }
            }
            if (result.Count == 0) return result;
            return CleanMesh(result, eps).ToPolygons();
        }

        private sealed class Poly
        {
            public V[] P;
            public V N;        // unit normal
            public double D;   // plane: N·x = D
            public V Min, Max;
            public Poly(V[] p, V n, double d)
            {
                P = p; N = n; D = d;
                Min = p[0]; Max = p[0];
                foreach (var v in p) { Min = V.Min(Min, v); Max = V.Max(Max, v); }
            }
        }

        /// <summary>Convex pieces with their planes; degenerate polygons are dropped.</summary>
        private static List<Poly> Prepare(List<V[]> polys, double eps)
        {
            var list = new List<Poly>();
            foreach (var p in polys)
            {
                var clean = RemoveDuplicates(p, eps);
                if (clean.Length < 3) continue;
                var nn = Newell(clean);
                double len = nn.Length();
                if (len < 1e-300) continue;
                var n = nn * (1.0 / len);
                var c0 = Average(clean);
                bool planar = clean.All(v => Math.Abs(n.Dot(v - c0)) <= eps);
                // A convex face is one piece, or, when it is not flat, the fan of triangles from its first
                // vertex (as Volume reads it); any other face is ear-clipped into triangles.
                IEnumerable<V[]> pieces = !IsConvex(clean, n, eps) ? EarClip(clean, n, eps) : planar ? new[] { clean } : Fan(clean);
                foreach (var piece in pieces)
                {
                    var pn = Newell(piece);
                    double pl = pn.Length();
                    if (pl <= eps * Perimeter(piece)) continue; // sliver
                    pn = pn * (1.0 / pl);
                    var c = Average(piece);
                    list.Add(new Poly(piece, pn, pn.Dot(c)));
                }
            }
            return list;
        }

        private static IEnumerable<(V[] frag, Where where)> SplitAndClassify(List<Poly> mine, List<Poly> other, List<V[]> otherTris, V omin, V omax, double eps)
        {
            foreach (var f in mine)
            {
                var frags = new List<V[]> { f.P };
                var coplanar = new List<Poly>();
                if (BoxesOverlap(f.Min, f.Max, omin, omax, eps))
                {
                    foreach (var g in other)
                    {
                        if (!BoxesOverlap(f.Min, f.Max, g.Min, g.Max, eps)) continue;
                        if (IsCoplanar(f, g, eps))
                        {
                            coplanar.Add(g);
                            for (int k = 0; k < g.P.Length; k++)
                            {
                                var a = g.P[k]; var b = g.P[(k + 1) % g.P.Length];
                                var e = b - a;
                                var sn = e.Cross(g.N);
                                double sl = sn.Length();
                                if (sl < 1e-300) continue;
                                sn = sn * (1.0 / sl);
                                SplitRestricted(frags, f.N, sn, sn.Dot(a), a, b, eps);
                            }
                        }
                        else if (SegmentOnPlane(g, f.N, f.D, eps, out V s0, out V s1))
                        {
                            SplitRestricted(frags, f.N, g.N, g.D, s0, s1, eps);
                        }
                    }
                }
                foreach (var fr in frags)
                {
                    var p = Average(fr);
                    var where = Where.Outside;
                    if (PointInBox(p, omin, omax, eps))
                    {
                        var on = coplanar.Find(g => PointInConvex(g, p));
                        if (on != null) where = on.N.Dot(f.N) > 0 ? Where.SameOn : Where.OppositeOn;
                        else if (Winding(otherTris, p) > 0.5) where = Where.Inside;
                    }
                    yield return (fr, where);
                }
            }
        }

        private static bool IsCoplanar(Poly f, Poly g, double eps)
        {
            if (Math.Abs(f.N.Dot(g.N)) < 0.5) return false;
            foreach (var v in g.P) if (Math.Abs(f.N.Dot(v) - f.D) > eps) return false;
            foreach (var v in f.P) if (Math.Abs(g.N.Dot(v) - g.D) > eps) return false;
            return true;
        }

        /// <summary>Where convex polygon g meets the plane (n, d): a segment, if any.</summary>
        private static bool SegmentOnPlane(Poly g, V n, double d, double eps, out V s0, out V s1)
        {
            s0 = s1 = default;
            var dist = Distances(g.P, n, d);
            bool pos = dist.Any(x => x > eps), neg = dist.Any(x => x < -eps);
            // Touching only: an edge lying in the plane still bounds the other solid there.
            if (pos != neg && dist.Count(x => Math.Abs(x) <= eps) < 2) return false;
            var pts = PointsOnPlane(g.P, dist, eps);
            if (pts.Count < 2) return false;
            var dir = n.Cross(g.N);
            if (dir.Length() < 1e-12)
            {
                // Nearly parallel planes: use the farthest pair.
                double best = -1;
                for (int i = 0; i < pts.Count; i++)
                    for (int j = i + 1; j < pts.Count; j++)
                    {
                        double l = (pts[i] - pts[j]).Length();
                        if (l > best) { best = l; s0 = pts[i]; s1 = pts[j]; }
                    }
                return best > eps;
            }
            dir = dir.Normalized();
            double tmin = double.MaxValue, tmax = double.MinValue;
            foreach (var p in pts)
            {
                double t = dir.Dot(p);
                if (t < tmin) { tmin = t; s0 = p; }
                if (t > tmax) { tmax = t; s1 = p; }
            }
            return tmax - tmin > eps;
        }

        /// <summary>
        /// Splits, by the plane (cn, cd), those convex fragments (lying in a plane with normal fn) whose
        /// chord on that plane overlaps the segment s0–s1.
        /// </summary>
        private static void SplitRestricted(List<V[]> frags, V fn, V cn, double cd, V s0, V s1, double eps)
        {
            var dir = fn.Cross(cn);
            double dl = dir.Length();
            if (dl < 1e-300) return;
            dir = dir * (1.0 / dl);
            double a0 = dir.Dot(s0), a1 = dir.Dot(s1);
            if (a0 > a1) (a0, a1) = (a1, a0);
            for (int i = frags.Count - 1; i >= 0; i--)
            {
                var f = frags[i];
                var dist = Distances(f, cn, cd);
                if (!(dist.Any(x => x > eps) && dist.Any(x => x < -eps))) continue;
                double tmin = double.MaxValue, tmax = double.MinValue;
                foreach (var p in PointsOnPlane(f, dist, eps))
                {
                    double t = dir.Dot(p);
                    tmin = Math.Min(tmin, t); tmax = Math.Max(tmax, t);
                }
                double overlap = Math.Min(tmax, a1) - Math.Max(tmin, a0);
                if (overlap <= eps) continue;
                var front = new List<V[]>(); var back = new List<V[]>();
                SplitConvex(f, dist, eps, front, back);
                if (front.Count == 0 || back.Count == 0) continue;
                frags.RemoveAt(i);
                frags.AddRange(front);
                frags.AddRange(back);
            }
        }

        /// <summary>Signed distances of the polygon's vertices from the plane (n, d).</summary>
        private static double[] Distances(V[] poly, V n, double d)
        {
            var dist = new double[poly.Length];
            for (int i = 0; i < poly.Length; i++) dist[i] = n.Dot(poly[i]) - d;
            return dist;
        }

        /// <summary>Where a polygon meets a plane, from its vertices' distances to it: in order, the vertices
        /// within eps of the plane and the points where edges cross from one side to the other.</summary>
        private static List<V> PointsOnPlane(V[] poly, double[] dist, double eps)
        {
            var pts = new List<V>();
            for (int i = 0; i < poly.Length; i++)
            {
                int j = (i + 1) % poly.Length;
                if (Math.Abs(dist[i]) <= eps) pts.Add(poly[i]);
                if (dist[i] > eps && dist[j] < -eps || dist[i] < -eps && dist[j] > eps)
                    pts.Add(EdgePoint(poly[i], poly[j], dist[i], dist[j]));
            }
            return pts;
        }

        /// <summary>Splits a convex polygon by a plane, given its vertices' distances to it; vertices within
        /// eps of the plane go to both sides.</summary>
        private static void SplitConvex(V[] poly, double[] dist, double eps, List<V[]> front, List<V[]> back)
        {
            int m = poly.Length;
            var side = new int[m];
            bool pos = false, neg = false;
            for (int i = 0; i < m; i++)
            {
                side[i] = dist[i] > eps ? 1 : dist[i] < -eps ? -1 : 0;
                if (side[i] > 0) pos = true; else if (side[i] < 0) neg = true;
            }
            if (!neg) { if (pos) front.Add(poly); return; }
            if (!pos) { back.Add(poly); return; }
            var f = new List<V>(m + 2); var b = new List<V>(m + 2);
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % m;
                if (side[i] >= 0) f.Add(poly[i]);
                if (side[i] <= 0) b.Add(poly[i]);
                if (side[i] * side[j] < 0)
                {
                    var x = EdgePoint(poly[i], poly[j], dist[i], dist[j]);
                    f.Add(x); b.Add(x);
                }
            }
            if (f.Count >= 3) front.Add(f.ToArray());
            if (b.Count >= 3) back.Add(b.ToArray());
        }

        /// <summary>Point where edge p–q crosses the plane; computed in a fixed endpoint order so both
        /// polygons sharing the edge get the identical point.</summary>
        private static V EdgePoint(V p, V q, double dp, double dq)
        {
            if (V.Less(q, p)) { (p, q) = (q, p); (dp, dq) = (dq, dp); }
            double t = dp / (dp - dq);
            return p + (q - p) * t;
        }

        private static bool PointInConvex(Poly g, V p)
        {
            int m = g.P.Length;
            for (int k = 0; k < m; k++)
            {
                var a = g.P[k]; var b = g.P[(k + 1) % m];
                if ((b - a).Cross(p - a).Dot(g.N) < 0) return false;
            }
            return true;
        }

        private static List<V[]> Triangles(IEnumerable<V[]> polys) => polys.SelectMany(Fan).ToList();

        /// <summary>Generalised winding number of a closed outward-wound triangle surface at p (1 inside, 0 outside).</summary>
        private static double Winding(List<V[]> tris, V p)
        {
            double sum = 0;
            foreach (var t in tris)
            {
                var a = t[0] - p; var b = t[1] - p; var c = t[2] - p;
                double la = a.Length(), lb = b.Length(), lc = c.Length();
                double det = a.Dot(b.Cross(c));
                double den = la * lb * lc + a.Dot(b) * lc + a.Dot(c) * lb + b.Dot(c) * la;
                sum += 2 * Math.Atan2(det, den);
            }
            return sum / (4 * Math.PI);
        }

        // ------------------------------------------------------------------ convex decomposition

        private static IEnumerable<V[]> Fan(V[] p)
        {
            for (int i = 1; i + 1 < p.Length; i++) yield return new[] { p[0], p[i], p[i + 1] };
        }

        private static bool IsConvex(V[] p, V n, double eps)
        {
            int m = p.Length;
            for (int i = 0; i < m; i++)
            {
                var a = p[(i + m - 1) % m]; var b = p[i]; var c = p[(i + 1) % m];
                var e1 = b - a; var e2 = c - b;
                double cr = e1.Cross(e2).Dot(n);
                // Reflex beyond tolerance: the turn moves c off the line a-b to the right by more than eps.
                if (cr < 0 && -cr / Math.Max(e1.Length(), 1e-300) > eps) return false;
            }
            return true;
        }

        private static List<V[]> EarClip(V[] poly, V n, double eps)
        {
            var tris = new List<V[]>();
            var idx = Enumerable.Range(0, poly.Length).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10 * poly.Length * poly.Length + 100)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    var a = poly[ia]; var b = poly[ib]; var c = poly[ic];
                    double cr = (b - a).Cross(c - b).Dot(n);
                    double scale = Math.Max((b - a).Length() * (c - b).Length(), 1e-300);
                    if (Math.Abs(cr) <= 1e-12 * scale)
                    {
                        // Straight or folded-back vertex: drop it without a triangle.
                        idx.RemoveAt(i); clipped = true; break;
                    }
                    if (cr < 0) continue;
                    bool empty = true;
                    foreach (int k in idx)
                    {
                        if (k == ia || k == ib || k == ic) continue;
                        var q = poly[k];
                        if ((q - a).Length() <= eps || (q - b).Length() <= eps || (q - c).Length() <= eps) continue;
                        if ((b - a).Cross(q - a).Dot(n) >= 0 && (c - b).Cross(q - b).Dot(n) >= 0 && (a - c).Cross(q - c).Dot(n) >= 0)
                        { empty = false; break; }
                    }
                    if (!empty) continue;
                    tris.Add(new[] { a, b, c });
                    idx.RemoveAt(i); clipped = true; break;
                }
                if (!clipped)
                {
                    // Numerical trouble: fan the rest.
                    tris.AddRange(Fan(idx.Select(k => poly[k]).ToArray()));
                    return tris;
                }
            }
            if (idx.Count == 3) tris.Add(new[] { poly[idx[0]], poly[idx[1]], poly[idx[2]] });
            return tris;
        }

        // ------------------------------------------------------------------ cleaning

        private sealed class Mesh
        {
            public List<V> Verts = new List<V>();
            public List<int[]> Polys = new List<int[]>();
            public List<V[]> ToPolygons() => Polys.Select(p => p.Select(k => Verts[k]).ToArray()).ToList();
        }

        private sealed class Welder
        {
            private readonly double tol;
            private readonly Dictionary<(long, long, long), List<int>> cells = new Dictionary<(long, long, long), List<int>>();
            public readonly List<V> Verts = new List<V>();
            public Welder(double tol) { this.tol = Math.Max(tol, 1e-300); }
            public int Add(V v)
            {
                long cx = (long)Math.Floor(v.X / tol), cy = (long)Math.Floor(v.Y / tol), cz = (long)Math.Floor(v.Z / tol);
                int best = -1; double bestD = tol;
                for (long x = cx - 1; x <= cx + 1; x++)
                    for (long y = cy - 1; y <= cy + 1; y++)
                        for (long z = cz - 1; z <= cz + 1; z++)
                            if (cells.TryGetValue((x, y, z), out var list))
                                foreach (int k in list)
                                {
                                    double d = (Verts[k] - v).Length();
                                    if (d <= bestD) { bestD = d; best = k; }
                                }
                if (best >= 0) return best;
                Verts.Add(v);
                var key = (cx, cy, cz);
                if (!cells.TryGetValue(key, out var l)) cells[key] = l = new List<int>();
                l.Add(Verts.Count - 1);
                return Verts.Count - 1;
            }
        }

        private static Mesh CleanMesh(List<V[]> polys, double tol)
        {
            var weld = new Welder(tol);
            var mesh = new Mesh();
            var raw = new List<int[]>();
            foreach (var p in polys)
            {
                var idx = p.Select(weld.Add).ToList();
                var clean = Despike(idx);
                if (clean != null) raw.Add(clean);
            }
            mesh.Verts = weld.Verts;
            // Drop slivers thinner than the tolerance (their vertices still seal the neighbours below).
            raw = raw.Where(p => !IsSliver(mesh.Verts, p, tol)).ToList();
            raw = FixTJunctions(mesh.Verts, raw, tol);
            raw = raw.Select(Despike).Where(p => p != null).ToList();
            raw = MergeCoplanar(mesh.Verts, raw, tol);
            raw = RemoveStraightVertices(mesh.Verts, raw, tol);
            mesh.Polys = raw.Where(p => p.Length >= 3 && !IsSliver(mesh.Verts, p, tol)).ToList();
            Compact(mesh);
            return mesh;
        }

        private static void Compact(Mesh mesh)
        {
            var map = new Dictionary<int, int>();
            var verts = new List<V>();
            var polys = new List<int[]>();
            foreach (var p in mesh.Polys)
            {
                var q = new int[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    if (!map.TryGetValue(p[i], out int k)) { k = verts.Count; verts.Add(mesh.Verts[p[i]]); map[p[i]] = k; }
                    q[i] = k;
                }
                polys.Add(q);
            }
            mesh.Verts = verts; mesh.Polys = polys;
        }

        /// <summary>Removes repeated neighbours and back-and-forth spikes; null when fewer than 3 vertices remain.</summary>
        private static int[] Despike(IList<int> poly)
        {
            var l = new List<int>(poly);
            bool changed = true;
            while (changed && l.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < l.Count && l.Count >= 3; i++)
                {
                    int n = l.Count;
                    if (l[i] == l[(i + 1) % n]) { l.RemoveAt(i); changed = true; i--; continue; }
                    int prev = l[(i + n - 1) % n], next = l[(i + 1) % n];
                    if (prev == next)
                    {
                        // ... prev, i, prev ... -> ... prev ...
                        int ni = (i + 1) % n;
                        if (ni > i) { l.RemoveAt(ni); l.RemoveAt(i); }
                        else { l.RemoveAt(i); l.RemoveAt(ni); }
                        changed = true; i = -1;
                    }
                }
            }
            if (l.Count >= 2 && l[0] == l[l.Count - 1]) l.RemoveAt(l.Count - 1);
            return l.Count >= 3 ? l.ToArray() : null;
        }

        private static bool IsSliver(List<V> verts, int[] p, double tol)
        {
            var pts = p.Select(k => verts[k]).ToArray();
            double area2 = Newell(pts).Length();
            double per = Perimeter(pts);
            // Twice the area over the perimeter is about the polygon's width.
            return area2 <= tol * per;
        }

        private static List<int[]> FixTJunctions(List<V> verts, List<int[]> polys, double tol)
        {
            int nv = verts.Count;
            var order = new int[3][];
            var keys = new double[3][];
            for (int ax = 0; ax < 3; ax++)
            {
                order[ax] = Enumerable.Range(0, nv).ToArray();
                keys[ax] = order[ax].Select(k => verts[k][ax]).ToArray();
                Array.Sort(keys[ax], order[ax]);
            }
            var cache = new Dictionary<long, List<int>>(EdgeKeyComparer.Instance);
            var result = new List<int[]>(polys.Count);
            foreach (var p in polys)
            {
                List<int> outp = null;
                for (int i = 0; i < p.Length; i++)
                {
                    int a = p[i], b = p[(i + 1) % p.Length];
                    long key = UnorderedEdgeKey(a, b);
                    if (!cache.TryGetValue(key, out var inner))
                    {
                        inner = VerticesOnSegment(verts, order, keys, Math.Min(a, b), Math.Max(a, b), tol);
                        cache[key] = inner;
                    }
                    if (inner.Count > 0 && outp == null) { outp = new List<int>(); for (int k = 0; k < i; k++) outp.Add(p[k]); }
                    if (outp != null)
                    {
                        outp.Add(a);
                        // inner runs from min(a,b) to max(a,b)
                        if (a < b) outp.AddRange(inner);
                        else for (int k = inner.Count - 1; k >= 0; k--) outp.Add(inner[k]);
                    }
                }
                result.Add(outp == null ? p : outp.ToArray());
            }
            return result;
        }

        private static List<int> VerticesOnSegment(List<V> verts, int[][] order, double[][] keys, int a, int b, double tol)
        {
            var found = new List<(double t, int k)>();
            var pa = verts[a]; var pb = verts[b];
            var e = pb - pa;
            double len2 = e.Dot(e);
            if (len2 <= tol * tol) return new List<int>();
            double len = Math.Sqrt(len2);
            int ax = 0; double best = double.MaxValue;
            for (int k = 0; k < 3; k++) { double ext = Math.Abs(e[k]); if (ext < best) { best = ext; ax = k; } }
            double lo = Math.Min(pa[ax], pb[ax]) - tol, hi = Math.Max(pa[ax], pb[ax]) + tol;
            int start = LowerBound(keys[ax], lo);
            var bmin = V.Min(pa, pb); var bmax = V.Max(pa, pb);
            for (int s = start; s < keys[ax].Length && keys[ax][s] <= hi; s++)
            {
                int k = order[ax][s];
                if (k == a || k == b) continue;
                var q = verts[k];
                if (q.X < bmin.X - tol || q.X > bmax.X + tol || q.Y < bmin.Y - tol || q.Y > bmax.Y + tol || q.Z < bmin.Z - tol || q.Z > bmax.Z + tol) continue;
                double t = (q - pa).Dot(e) / len2;
                if (t * len <= tol || (1 - t) * len <= tol) continue;
                var foot = pa + e * t;
                if ((q - foot).Length() > tol) continue;
                found.Add((t, k));
            }
            found.Sort((x, y) => x.t.CompareTo(y.t));
            return found.Select(f => f.k).ToList();
        }

        private static int LowerBound(double[] arr, double v)
        {
            int lo = 0, hi = arr.Length;
            while (lo < hi) { int mid = (lo + hi) >> 1; if (arr[mid] < v) lo = mid + 1; else hi = mid; }
            return lo;
        }

        private static List<int[]> MergeCoplanar(List<V> verts, List<int[]> input, double tol)
        {
            var polys = new List<int[]>(input);
            var normal = new V[polys.Count];
            var dval = new double[polys.Count];
            void Plane(int i)
            {
                var pts = polys[i].Select(k => verts[k]).ToArray();
                var n = Newell(pts).Normalized();
                normal[i] = n; dval[i] = n.Dot(Average(pts));
            }
            for (int i = 0; i < polys.Count; i++) Plane(i);
            var owner = new Dictionary<long, int>(EdgeKeyComparer.Instance);
            for (int i = 0; i < polys.Count; i++)
            {
                var p = polys[i];
                for (int k = 0; k < p.Length; k++) owner[EdgeKey(p[k], p[(k + 1) % p.Length])] = i;
            }
            bool Has(int[] p, int a, int b)
            {
                for (int k = 0; k < p.Length; k++) if (p[k] == a && p[(k + 1) % p.Length] == b) return true;
                return false;
            }
            bool Coplanar(int i, int j)
            {
                if (normal[i].Dot(normal[j]) <= 0) return false;
                foreach (int k in polys[j]) if (Math.Abs(normal[i].Dot(verts[k]) - dval[i]) > tol) return false;
                foreach (int k in polys[i]) if (Math.Abs(normal[j].Dot(verts[k]) - dval[j]) > tol) return false;
                return true;
            }
            var stack = new Stack<int>(Enumerable.Range(0, polys.Count));
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                var p = polys[i];
                if (p == null) continue;
                for (int k = 0; k < p.Length; k++)
                {
                    int a = p[k], b = p[(k + 1) % p.Length];
                    if (!owner.TryGetValue(EdgeKey(b, a), out int j) || j == i || polys[j] == null) continue;
                    if (!Has(polys[j], b, a) || !Coplanar(i, j)) continue;
                    var merged = TryMerge(p, polys[j], a, b);
                    if (merged == null) continue;
                    polys[i] = merged; polys[j] = null;
                    Plane(i);
                    for (int m = 0; m < merged.Length; m++) owner[EdgeKey(merged[m], merged[(m + 1) % merged.Length])] = i;
                    stack.Push(i);
                    break;
                }
            }
            return polys.Where(q => q != null).ToList();
        }

        /// <summary>Joins p (with edge a→b) and q (with edge b→a) into one loop; null if that loop would touch itself.</summary>
        private static int[] TryMerge(int[] p, int[] q, int a, int b)
        {
            int ip = Array.IndexOf(p, b);          // p: ... a, b ...  -> start at b, end at a
            while (p[(ip + p.Length - 1) % p.Length] != a) { ip = Array.IndexOf(p, b, ip + 1); if (ip < 0) return null; }
            int iq = Array.IndexOf(q, a);          // q: ... b, a ...  -> start at a, end at b
            while (q[(iq + q.Length - 1) % q.Length] != b) { iq = Array.IndexOf(q, a, iq + 1); if (iq < 0) return null; }
            var l = new List<int>(p.Length + q.Length);
            for (int k = 0; k < p.Length; k++) l.Add(p[(ip + k) % p.Length]);        // b ... a
            for (int k = 1; k < q.Length - 1; k++) l.Add(q[(iq + k) % q.Length]);    // after a ... before b
            var r = Despike(l);
            if (r == null) return null;
            if (r.Distinct().Count() != r.Length) return null;
            return r;
        }

        private static List<int[]> RemoveStraightVertices(List<V> verts, List<int[]> polys, double tol)
        {
            for (int pass = 0; pass < 20; pass++)
            {
                var nb = new Dictionary<int, HashSet<int>>();
                foreach (var p in polys)
                    for (int k = 0; k < p.Length; k++)
                    {
                        int a = p[k], b = p[(k + 1) % p.Length];
                        if (!nb.TryGetValue(a, out var sa)) nb[a] = sa = new HashSet<int>();
                        if (!nb.TryGetValue(b, out var sb)) nb[b] = sb = new HashSet<int>();
                        sa.Add(b); sb.Add(a);
                    }
                var remove = new HashSet<int>();
                var blocked = new HashSet<int>();
                foreach (var kv in nb)
                {
                    if (kv.Value.Count != 2 || blocked.Contains(kv.Key)) continue;
                    var two = kv.Value.ToArray();
                    var u = verts[two[0]]; var w = verts[two[1]]; var v = verts[kv.Key];
                    var e = w - u;
                    double len2 = e.Dot(e);
                    if (len2 < 1e-300) continue;
                    double t = (v - u).Dot(e) / len2;
                    if (t <= 0 || t >= 1) continue;
                    if ((u + e * t - v).Length() > tol) continue;
                    remove.Add(kv.Key);
                    blocked.Add(two[0]); blocked.Add(two[1]);
                }
                if (remove.Count == 0) break;
                polys = polys.Select(p => p.Where(k => !remove.Contains(k)).ToArray()).Where(p => p.Length >= 3).ToList();
            }
            return polys;
        }

        // ------------------------------------------------------------------ helpers

        private static double ToleranceFor(V min, V max)
        {
            double size = Math.Max(Math.Max(Math.Abs(min.X), Math.Abs(max.X)), Math.Max(Math.Max(Math.Abs(min.Y), Math.Abs(max.Y)), Math.Max(Math.Abs(min.Z), Math.Abs(max.Z))));
            size = Math.Max(size, (max - min).Length());
            // The tolerance grows with the larger of the biggest absolute coordinate and the box
            // diagonal, and is kept between 1e-9 and 1e-6 ft. For example, a box from the origin
            // to (100, 100, 100) has a diagonal of about 173.2, which gives about 1.7e-8 ft. Revit
            // instead applies fixed tolerances, such as Application.VertexTolerance and
            // ShortCurveTolerance, which are far coarser than either bound.
            return Math.Min(1e-6, Math.Max(1e-9, size * 1e-10));
        }

        private static bool BoxesOverlap(V amin, V amax, V bmin, V bmax, double eps) =>
            amin.X <= bmax.X + eps && bmin.X <= amax.X + eps &&
            amin.Y <= bmax.Y + eps && bmin.Y <= amax.Y + eps &&
            amin.Z <= bmax.Z + eps && bmin.Z <= amax.Z + eps;

        private static bool PointInBox(V p, V min, V max, double eps) =>
            p.X >= min.X - eps && p.X <= max.X + eps && p.Y >= min.Y - eps && p.Y <= max.Y + eps && p.Z >= min.Z - eps && p.Z <= max.Z + eps;

        private static void Bounds(List<V[]> polys, out V min, out V max)
        {
            min = new V(double.MaxValue, double.MaxValue, double.MaxValue);
            max = new V(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in polys) foreach (var v in p) { min = V.Min(min, v); max = V.Max(max, v); }
        }

        private static List<V[]> BoxPolygons(V a, V b)
        {
            V P(int i) => new V((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
            int[][] faces =
            {
                new[] { 0, 2, 3, 1 }, // z min (normal -z)
                new[] { 4, 5, 7, 6 }, // z max
                new[] { 0, 1, 5, 4 }, // y min
                new[] { 2, 6, 7, 3 }, // y max
                new[] { 0, 4, 6, 2 }, // x min
                new[] { 1, 3, 7, 5 }, // x max
            };
            return faces.Select(f => f.Select(P).ToArray()).ToList();
        }

        private static V AnyPerpendicular(V n)
        {
            var t = Math.Abs(n.X) < 0.9 ? new V(1, 0, 0) : new V(0, 1, 0);
            return n.Cross(t).Normalized();
        }

        private static V Newell(IList<V> p)
        {
            V n = new V(0, 0, 0);
            var r = p[0];
            for (int i = 1; i + 1 < p.Count; i++) n = n + (p[i] - r).Cross(p[i + 1] - r);
            return n;
        }

        private static V Average(IList<V> p)
        {
            V s = new V(0, 0, 0);
            foreach (var v in p) s = s + v;
            return s * (1.0 / p.Count);
        }

        private static double Perimeter(IList<V> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++) s += (p[(i + 1) % p.Count] - p[i]).Length();
            return s;
        }

        private static V[] RemoveDuplicates(V[] p, double eps)
        {
            var l = new List<V>();
            foreach (var v in p) if (l.Count == 0 || (l[l.Count - 1] - v).Length() > eps) l.Add(v);
            while (l.Count > 1 && (l[0] - l[l.Count - 1]).Length() <= eps) l.RemoveAt(l.Count - 1);
            return l.ToArray();
        }

        private static double SignedVolume(List<V[]> polys)
        {
            if (polys.Count == 0) return 0;
            var r = polys[0][0];
            double vol = 0;
            foreach (var p in polys)
                for (int i = 1; i + 1 < p.Length; i++)
                    vol += (p[0] - r).Dot((p[i] - r).Cross(p[i + 1] - r));
            return vol / 6;
        }

        private static List<V[]> ToInternal(IEnumerable<XYZ[]> polys)
        {
            var l = new List<V[]>();
            if (polys == null) return l;
            foreach (var p in polys) if (p != null && p.Length >= 3) l.Add(p.Select(V.From).ToArray());
            return l;
        }

        private static List<XYZ[]> ToXyz(List<V[]> polys) => polys.Select(p => p.Select(v => v.ToXyz()).ToArray()).ToList();

        private static List<XYZ[]> Copy(List<XYZ[]> polys) => polys.Select(p => (XYZ[])p.Clone()).ToList();

        /// <summary>The key of the edge from vertex a to vertex b: a in the high half of a long, b in the low half.</summary>
        private static long EdgeKey(int a, int b) => ((long)a << 32) | (uint)b;

        /// <summary>The key of the edge between a and b in either direction (the smaller index first).</summary>
        private static long UnorderedEdgeKey(int a, int b) => a < b ? EdgeKey(a, b) : EdgeKey(b, a);

        /// <summary>Hashes an edge key (two vertex indices packed in a long) with good mixing: the default
        /// hash (low XOR high half) collides for nearby indices and makes dictionaries quadratic.</summary>
        private sealed class EdgeKeyComparer : IEqualityComparer<long>
        {
            public static readonly EdgeKeyComparer Instance = new EdgeKeyComparer();
            public bool Equals(long x, long y) => x == y;
            public int GetHashCode(long k) => (int)(((ulong)k * 0x9E3779B97F4A7C15UL) >> 32);
        }

        private readonly struct V
        {
            public readonly double X, Y, Z;
            public V(double x, double y, double z) { X = x; Y = y; Z = z; }
            public static V From(XYZ p) => new V(p.X, p.Y, p.Z);
            public XYZ ToXyz() => new XYZ(X, Y, Z);
            public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
            public static V operator +(V a, V b) => new V(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            public static V operator -(V a, V b) => new V(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
            public static V operator *(V a, double s) => new V(a.X * s, a.Y * s, a.Z * s);
            public double Dot(V o) => X * o.X + Y * o.Y + Z * o.Z;
            public V Cross(V o) => new V(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
            public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
            public V Normalized() { double l = Length(); return l < 1e-300 ? new V(0, 0, 0) : this * (1.0 / l); }
            public static V Min(V a, V b) => new V(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
            public static V Max(V a, V b) => new V(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
            public static bool Less(V a, V b) => a.X != b.X ? a.X < b.X : a.Y != b.Y ? a.Y < b.Y : a.Z < b.Z;
        }
    }
}
