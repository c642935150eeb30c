/*
 * Collects the solids of the given elements and keeps, for each, its world box plus the triangles
 * of its faces that face upward, stored with their plan bounds and plan determinant. The height,
 * clip and range queries all read these triangles through a uniform plan grid that is built on
 * first use and never rebuilt, so triangles are only added by Create or FromTriangles before any
 * query. Profile scans the triangle list directly instead of the grid. When no triangles were
 * kept, TryHeight falls back to vertical ray tests against the solids. FootprintPrism, Bounds,
 * Diagonal and FarExtent work from the boxes.
 */
using System;
using System.Collections.Generic;
using IXNENO.Core;
using IXNENO.Core.Logging;
using Autodesk.Revit.DB;

namespace IXNENO.Tool.Engine
{
    /// <summary>Upward-facing terrain triangles with a grid index, used for height queries,
    /// section profiles and clipped terrain meshes.</summary>
    internal sealed class TerrainModel
    {
        /// <summary>
        /// Det is twice the signed plan area of A, B, C: positive when the vertices run
        /// counterclockwise seen from above. It is the shared denominator of the barycentric
        /// weights in ZInTriangle.
        /// </summary>
        struct Tri
        {
            public double Ax, Ay, Az, Bx, By, Bz, Cx, Cy, Cz, MinX, MaxX, MinY, MaxY, Det;
        }

        /// <summary>
        /// Each entry in _boxes is the world bounds of the solid at the same index in _solids.
        /// FromTriangles adds one box with no solid, so members driven by the boxes work for either
        /// factory.
        /// </summary>
        readonly List<Solid> _solids = new List<Solid>();
        readonly List<WorldBox> _boxes = new List<WorldBox>();
        readonly List<Tri> _tris = new List<Tri>();
        public IList<Solid> Solids => _solids;
        public int TriangleCount => _tris.Count;
        /// <summary>
        /// MinZ and MaxZ stay infinite when nothing was added.
        /// </summary>
        public double MinZ { get; private set; } = double.PositiveInfinity;
        public double MaxZ { get; private set; } = double.NegativeInfinity;

        /// <summary>
        /// Ids that resolve to no element are skipped. Every solid found on the remaining elements
        /// goes through Add.
        /// </summary>
        public static TerrainModel Create(Document doc, IEnumerable<ElementId> ids)
        {
            var m = new TerrainModel();
            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                if (e == null) continue;
                foreach (Solid s in SolidTools.GetAllSolids(e)) m.Add(s);
            }
            Log.Info($"IXNENO: terrain model: {m._solids.Count} solid(s), {m._tris.Count} upward triangles.");
            return m;
        }

        /// <summary>
        /// A face that throws during triangulation is logged and skipped, so the model holds
        /// whatever the other faces produced. A triangle is kept only if its winding normal points
        /// up with n.Z/len of at least 0.02, which drops vertical and downward faces. It must also
        /// have a plan area that is not near zero.
        /// </summary>
        void Add(Solid s)
        {
            WorldBox b = SolidTools.WorldBounds(s, null);
            _solids.Add(s);
            _boxes.Add(b);
            MinZ = Math.Min(MinZ, b.MinZ);
            MaxZ = Math.Max(MaxZ, b.MaxZ);
            foreach (Face f in s.Faces)
            {
                Mesh m;
                try { m = f.Triangulate(); } catch (Exception ex) { Log.Warn("IXNENO: terrain face could not be triangulated. " + ex.Message); continue; }
                if (m == null) continue;
                for (int i = 0; i < m.NumTriangles; i++)
                {
                    MeshTriangle t = m.get_Triangle(i);
                    XYZ a = t.get_Vertex(0), b2 = t.get_Vertex(1), c = t.get_Vertex(2);
                    XYZ n = (b2 - a).CrossProduct(c - a);
                    double len = n.GetLength();
                    if (len < 1e-12 || n.Z / len < 0.02) continue;   // ~1 deg tolerance
                    var tri = new Tri { Ax = a.X, Ay = a.Y, Az = a.Z, Bx = b2.X, By = b2.Y, Bz = b2.Z, Cx = c.X, Cy = c.Y, Cz = c.Z,
                        MinX = Math.Min(a.X, Math.Min(b2.X, c.X)), MaxX = Math.Max(a.X, Math.Max(b2.X, c.X)),
                        MinY = Math.Min(a.Y, Math.Min(b2.Y, c.Y)), MaxY = Math.Max(a.Y, Math.Max(b2.Y, c.Y)),
                        Det = (b2.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b2.Y - a.Y) };
                    // A near-zero Det would make the barycentric division in ZInTriangle blow up.
                    if (Math.Abs(tri.Det) < 1e-12) continue;
                    _tris.Add(tri);
                }
            }
        }

        /// <summary>
        /// Computes barycentric weights in plan: l1 for A and l2 for B, each from Det, with l3 as
        /// the remainder. Points up to Eps outside an edge still count, so a point on a shared edge
        /// hits both neighbours. Example: A(0,0,0), B(1,0,0), C(0,1,3) gives Det 1; at (0.25,0.25)
        /// the weights are 0.5, 0.25 and 0.25, so z is 0.75.
        /// </summary>
        static bool ZInTriangle(ref Tri t, double x, double y, out double z)
        {
            double l1 = ((t.Bx - x) * (t.Cy - y) - (t.Cx - x) * (t.By - y)) / t.Det;
            double l2 = ((t.Cx - x) * (t.Ay - y) - (t.Ax - x) * (t.Cy - y)) / t.Det;
            double l3 = 1 - l1 - l2;
            z = 0;
            if (l1 < -Eps || l2 < -Eps || l3 < -Eps) return false;
            z = l1 * t.Az + l2 * t.Bz + l3 * t.Cz;
            return true;
        }

        /// <summary>
        /// The grid maps the key cx + cy*_gnx to the indices of the triangles whose padded plan box
        /// touches that cell. _gx0 and _gy0 are the grid origin, and _cell is the side length of a
        /// cell.
        /// </summary>
        Dictionary<long, List<int>> _grid;
        double _gx0, _gy0, _cell;
        int _gnx, _gny;
        /// <summary>
        /// The cell size aims for roughly one cell per 0.5 triangles along the longer axis: extent
        /// divided by sqrt(count)*0.7, at least 0.01. Example: 64 triangles spanning 56 by 35 give
        /// a divisor of 5.6, so cells of 10 and a 7 by 5 grid. The +2 keeps points on the max edge
        /// inside the grid.
        /// </summary>
        void EnsureGrid()
        {
            if (_grid != null) return;
            _grid = new Dictionary<long, List<int>>();
            if (_tris.Count == 0) return;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (Tri t in _tris) { minX = Math.Min(minX, t.MinX); minY = Math.Min(minY, t.MinY); maxX = Math.Max(maxX, t.MaxX); maxY = Math.Max(maxY, t.MaxY); }
            _cell = Math.Max(Math.Max(maxX - minX, maxY - minY) / Math.Max(1.0, Math.Sqrt(_tris.Count) * 0.7), 0.01);
            _gx0 = minX; _gy0 = minY;
            _gnx = (int)((maxX - minX) / _cell) + 2; _gny = (int)((maxY - minY) / _cell) + 2;
            for (int i = 0; i < _tris.Count; i++)
            {
                Tri t = _tris[i];
                // Boxes are padded by Eps so that points accepted by the tolerant ZInTriangle test
                // near a cell border still find the triangle.
                int c0 = (int)Math.Floor((t.MinX - Eps - _gx0) / _cell), c1 = (int)Math.Floor((t.MaxX + Eps - _gx0) / _cell);
                int r0 = (int)Math.Floor((t.MinY - Eps - _gy0) / _cell), r1 = (int)Math.Floor((t.MaxY + Eps - _gy0) / _cell);
                for (int cx = Math.Max(0, c0); cx <= Math.Min(_gnx - 1, c1); cx++)
                    for (int cy = Math.Max(0, r0); cy <= Math.Min(_gny - 1, r1); cy++)
                    {
                        long key = cx + (long)cy * _gnx;
                        if (!_grid.TryGetValue(key, out List<int> l)) _grid[key] = l = new List<int>();
                        l.Add(i);
                    }
            }
        }

        const double Eps = 1e-7;

        /// <summary>Highest surface z at (x, y), or false if nothing is there (void).</summary>
        public bool TryHeight(double x, double y, out double z)
        {
            // z is only meaningful when the method returns true; otherwise it stays at negative
            // infinity.
            z = double.NegativeInfinity; bool any = false;
            if (_tris.Count > 0)
            {
                EnsureGrid();
                // Only the single cell holding the point is scanned, which is enough because every
                // triangle was registered in every cell its box touches. Points outside the grid,
                // or in empty cells, return false.
                int cx = (int)Math.Floor((x - _gx0) / _cell), cy = (int)Math.Floor((y - _gy0) / _cell);
                if (cx < 0 || cy < 0 || cx >= _gnx || cy >= _gny) return false;
                if (!_grid.TryGetValue(cx + (long)cy * _gnx, out List<int> l)) return false;
                foreach (int i in l)
                {
                    Tri t = _tris[i];
                    if (x < t.MinX - Eps || x > t.MaxX + Eps || y < t.MinY - Eps || y > t.MaxY + Eps) continue;
                    if (ZInTriangle(ref t, x, y, out double zz))
                    {
                        // Where triangles overlap in plan, the highest one wins.
                        z = Math.Max(z, zz); any = true;
                    }
                }
                return any;
            }
            // This path is only reached when no upward triangles were kept. Each solid whose plan
            // box contains the point is pierced by a vertical line running from 10 below its box
            // to 10 above. The top end of the highest intersection segment is used. A solid whose
            // test throws is logged and skipped.
            for (int i = 0; i < _solids.Count; i++)
            {
                WorldBox b = _boxes[i];
                if (x < b.MinX || x > b.MaxX || y < b.MinY || y > b.MaxY) continue;
                try
                {
                    Line ln = Line.CreateBound(new XYZ(x, y, b.MinZ - 10), new XYZ(x, y, b.MaxZ + 10));
                    SolidCurveIntersection ix = _solids[i].IntersectWithCurve(ln, new SolidCurveIntersectionOptions());
                    if (ix == null) continue;
                    for (int s = 0; s < ix.SegmentCount; s++)
                    {
                        Curve c = ix.GetCurveSegment(s);
                        z = Math.Max(z, Math.Max(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z));
                        any = true;
                    }
                }
                catch (Exception ex) { Log.Warn("IXNENO: terrain height query failed on one solid. " + ex.Message); }
            }
            return any;
        }

        /// <summary>Sample the terrain along a segment; breakpoints follow the facet edges on the
        /// segment, so the profile is exact at the facet edges. Returns (parameter, z) pairs.</summary>
        public List<KeyValuePair<double, double>> Profile(XYZ p1, XYZ p2)
        {
            // The profile parameter runs from 0 at p1 to 1 at p2, measured in plan; the z values
            // of p1 and p2 are ignored. Candidate triangles are those whose plan box overlaps the
            // segment's box padded by Eps.
            double ox = p1.X, oy = p1.Y, dx = p2.X - p1.X, dy = p2.Y - p1.Y, len = Math.Sqrt(dx * dx + dy * dy);
            double minX = Math.Min(p1.X, p2.X) - Eps, maxX = Math.Max(p1.X, p2.X) + Eps;
            double minY = Math.Min(p1.Y, p2.Y) - Eps, maxY = Math.Max(p1.Y, p2.Y) + Eps;
            var cand = new List<int>();
            for (int i = 0; i < _tris.Count; i++)
            {
                Tri t = _tris[i];
                if (t.MaxX < minX || t.MinX > maxX || t.MaxY < minY || t.MinY > maxY) continue;
                cand.Add(i);
            }
            var breaks = new List<double> { 0.0, 1.0 };
            foreach (int i in cand)
            {
                Tri t = _tris[i];
                // Clips the parameter range [t0, t1] against each triangle edge. s flips the sign
                // for clockwise triangles so that the inside of every edge is non-negative. A
                // segment with both ends outside the same edge misses the triangle.
                double t0 = 0, t1 = 1; double s = t.Det > 0 ? 1 : -1; bool hit = true;
                for (int k = 0; k < 3 && hit; k++)
                {
                    double ax, ay, bx, by;
                    if (k == 0) { ax = t.Ax; ay = t.Ay; bx = t.Bx; by = t.By; }
                    else if (k == 1) { ax = t.Bx; ay = t.By; bx = t.Cx; by = t.Cy; }
                    else { ax = t.Cx; ay = t.Cy; bx = t.Ax; by = t.Ay; }
                    double ey = by - ay, ex = bx - ax;
                    double h0 = s * (ex * (oy - ay) - ey * (ox - ax));
                    double h1 = s * (ex * (oy + dy - ay) - ey * (ox + dx - ax));
                    if (h0 < -Eps && h1 < -Eps) { hit = false; break; }
                    // When one end is inside and the other outside, h0/(h0-h1) is where the
                    // segment crosses the edge line. An entering crossing raises t0, and a leaving
                    // crossing lowers t1.
                    if (h0 < 0 && h1 >= 0) t0 = Math.Max(t0, h0 / (h0 - h1));
                    else if (h0 >= 0 && h1 < 0) t1 = Math.Min(t1, h0 / (h0 - h1));
                }
                // The entry and exit parameters of each crossed triangle become breakpoints.
                // Between breakpoints the surface is a single plane per triangle, so straight
                // lines between samples follow it.
                if (hit && t1 - t0 >= 1e-9) { breaks.Add(t0); breaks.Add(t1); }
            }
            breaks.Sort();
            // Breakpoints closer than 0.003 length units to the previously kept one are merged
            // into it. Example: a segment of length 30 gives minSeg = 1e-4. The last kept value is
            // then forced to 1.0 so the profile always ends at p2.
            double minSeg = 0.003 / Math.Max(len, 1e-6);
            var clean = new List<double>();
            foreach (double b in breaks) if (clean.Count == 0 || b - clean[clean.Count - 1] > minSeg) clean.Add(b);
            clean[clean.Count - 1] = 1.0;
            var pts = new List<KeyValuePair<double, double>>();
            foreach (double b in clean)
            {
                // Each breakpoint takes the highest z among the candidate triangles, or NaN if
                // none covers it.
                double x = ox + b * dx, y = oy + b * dy, zmax = double.NaN;
                foreach (int i in cand)
                {
                    Tri t = _tris[i];
                    if (ZInTriangle(ref t, x, y, out double z))
                        if (double.IsNaN(zmax) || z > zmax) zmax = z;
                }
                pts.Add(new KeyValuePair<double, double>(b, zmax));
            }
            if (pts.FindIndex(p => !double.IsNaN(p.Value)) < 0)
                throw new IxnenoUserException("A boundary line is not over the terrain surface.");
            // A gap takes the value of the nearest valid sample to its left. Only a gap at the
            // very start falls back to the first valid sample on the right. Because earlier gaps
            // are filled as the loop goes, a run of NaNs copies one value across.
            for (int i = 0; i < pts.Count; i++)
                if (double.IsNaN(pts[i].Value))
                {
                    int l = i; while (l >= 0 && double.IsNaN(pts[l].Value)) l--;
                    int r = i; while (r < pts.Count && double.IsNaN(pts[r].Value)) r++;
                    double v = l >= 0 ? pts[l].Value : pts[r].Value;
                    pts[i] = new KeyValuePair<double, double>(pts[i].Key, v);
                }
            // simplify: drop interior points within the tolerance, raising it tenfold if more than 300 remain
            return Simplify(pts, len, 0.001);
        }

        /// <summary>
        /// Walks the interior points and keeps one only if it lies more than tol in z off the chord
        /// from the last kept point to the next input point. Both endpoints are always kept.
        /// Example: with tol 0.001, (0.5, 0.0005) between (0,0) and (1,0) is dropped. A second pass
        /// at ten times the tolerance runs on the first result if more than 300 points remain, and
        /// that result is returned whatever its size.
        /// </summary>
        static List<KeyValuePair<double, double>> Simplify(List<KeyValuePair<double, double>> pts, double len, double tol)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                var r = new List<KeyValuePair<double, double>> { pts[0] };
                for (int i = 1; i < pts.Count - 1; i++)
                {
                    var a = r[r.Count - 1]; var q = pts[i]; var next = pts[i + 1];
                    double u = (q.Key - a.Key) / (next.Key - a.Key);
                    if (Math.Abs(a.Value + u * (next.Value - a.Value) - q.Value) > tol) r.Add(q);
                }
                r.Add(pts[pts.Count - 1]);
                if (r.Count <= 300) return r;
                pts = r; tol *= 10;
            }
            return pts;
        }
        /// <summary>
        /// For each solid, takes its largest planar face whose normal points down. It flattens that
        /// face's loops to zStart and extrudes them upward by height, then unions the results.
        /// Solids without such a face add nothing.
        /// </summary>
        public Solid FootprintPrism(double zStart, double height)
        {
            Solid combo = null;
            foreach (Solid s in _solids)
            {
                try
                {
                    PlanarFace top = null; double topArea = 0;
                    foreach (Face f in s.Faces) if (f is PlanarFace pf && pf.FaceNormal.Z < -0.99 && f.Area > topArea) { top = pf; topArea = f.Area; }
                    if (top == null) continue;
                    var loops = new List<CurveLoop>();
                    foreach (CurveLoop loop in top.GetEdgesAsCurveLoops())
                    {
                        var flat = new List<Curve>();
                        foreach (Curve c in loop) flat.Add(BoundaryCurves.FlattenToZ(c, zStart));
                        loops.Add(CurveLoop.Create(flat));
                    }
                    Solid ext = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, height);
                    // One failed solid discards the whole union, so the result is either every
                    // outline or the fallback below.
                    combo = combo == null ? ext : BooleanOperationsUtils.ExecuteBooleanOperation(combo, ext, BooleanOperationsType.Union);
                }
                catch (Exception ex) { Log.Warn("IXNENO: terrain footprint outline unavailable. " + ex.Message); combo = null; break; }
            }
            if (combo != null) return combo;
            // The fallback is a rectangle covering all boxes, extruded from zStart. With only a
            // FromTriangles model, _solids is empty and this path is always taken.
            double bx0 = double.PositiveInfinity, by0 = double.PositiveInfinity, bx1 = double.NegativeInfinity, by1 = double.NegativeInfinity;
            foreach (WorldBox b in _boxes) { bx0 = Math.Min(bx0, b.MinX); by0 = Math.Min(by0, b.MinY); bx1 = Math.Max(bx1, b.MaxX); by1 = Math.Max(by1, b.MaxY); }
            XYZ[] p = { new XYZ(bx0, by0, zStart), new XYZ(bx1, by0, zStart), new XYZ(bx1, by1, zStart), new XYZ(bx0, by1, zStart) };
            var outline = new List<Curve>(); for (int i = 0; i < 4; i++) outline.Add(Line.CreateBound(p[i], p[(i + 1) % 4]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(outline) }, XYZ.BasisZ, height);
        }

        /// <summary>
        /// Clips every triangle to the plan outline qx/qy and passes each surviving piece, raised
        /// by zOffset, to emit along with its upward unit normal. A clockwise outline, detected by
        /// a negative shoelace sum, is reversed in place in the caller's arrays. Only grid cells
        /// under the outline's box are visited, and seen stops a triangle that spans several cells
        /// from being emitted twice.
        /// </summary>
        public void ClipTo(double[] qx, double[] qy, double zOffset, Action<List<XYZ>, XYZ> emit)
        {
            if (_tris.Count == 0) return;
            EnsureGrid();
            int m = qx.Length;
            double area = 0;
            for (int i = 0; i < m; i++) { int j = (i + 1) % m; area += qx[i] * qy[j] - qx[j] * qy[i]; }
            if (area < 0) { Array.Reverse(qx); Array.Reverse(qy); }   // clip polygon must be CCW
            double qMinX = qx[0], qMaxX = qx[0], qMinY = qy[0], qMaxY = qy[0];
            for (int i = 1; i < m; i++) { qMinX = Math.Min(qMinX, qx[i]); qMaxX = Math.Max(qMaxX, qx[i]); qMinY = Math.Min(qMinY, qy[i]); qMaxY = Math.Max(qMaxY, qy[i]); }
            int c0 = Math.Max(0, (int)Math.Floor((qMinX - _gx0) / _cell)), c1 = Math.Min(_gnx - 1, (int)Math.Floor((qMaxX - _gx0) / _cell));
            int r0 = Math.Max(0, (int)Math.Floor((qMinY - _gy0) / _cell)), r1 = Math.Min(_gny - 1, (int)Math.Floor((qMaxY - _gy0) / _cell));
            var seen = new HashSet<int>();
            for (int cx = c0; cx <= c1; cx++)
                for (int cy = r0; cy <= r1; cy++)
                {
                    if (!_grid.TryGetValue(cx + (long)cy * _gnx, out List<int> list)) continue;
                    foreach (int ti in list)
                    {
                        if (!seen.Add(ti)) continue;
                        Tri t = _tris[ti];
                        if (t.MaxX < qMinX || t.MinX > qMaxX || t.MaxY < qMinY || t.MinY > qMaxY) continue;
                        var poly = new List<XYZ> { new XYZ(t.Ax, t.Ay, t.Az), new XYZ(t.Bx, t.By, t.Bz), new XYZ(t.Cx, t.Cy, t.Cz) };
                        // The triangle is cut by one outline edge at a time, keeping the part on
                        // the left of each edge. This yields the exact overlap when the outline is
                        // convex. Once fewer than three vertices remain, the piece is empty and
                        // the loop stops.
                        for (int e = 0; e < m && poly.Count >= 3; e++)
                        {
                            double ax = qx[e], ay = qy[e], bx = qx[(e + 1) % m], by = qy[(e + 1) % m];
                            double Side(XYZ p) => (bx - ax) * (p.Y - ay) - (by - ay) * (p.X - ax);
                            var clipped = new List<XYZ>();
                            for (int i = 0; i < poly.Count; i++)
                            {
                                XYZ a = poly[i], b = poly[(i + 1) % poly.Count];
                                double sa = Side(a), sb = Side(b);
                                if (sa >= 0) clipped.Add(a);
                                // u puts the new vertex where Side is zero along a to b, and z is
                                // interpolated with it so that the piece stays on the triangle's
                                // plane.
                                if (sa >= 0 != sb >= 0) { double u = sa / (sa - sb); clipped.Add(new XYZ(a.X + u * (b.X - a.X), a.Y + u * (b.Y - a.Y), a.Z + u * (b.Z - a.Z))); }
                            }
                            poly = clipped;
                        }
                        if (poly.Count < 3) continue;
                        XYZ n = new XYZ(t.Bx - t.Ax, t.By - t.Ay, t.Bz - t.Az).CrossProduct(new XYZ(t.Cx - t.Ax, t.Cy - t.Ay, t.Cz - t.Az)).Normalize();
                        if (n.Z < 0) n = -n;
                        var lifted = new List<XYZ>();
                        foreach (XYZ p in poly) lifted.Add(new XYZ(p.X, p.Y, p.Z + zOffset));
                        emit(lifted, n);
                    }
                }
        }

        /// <summary>
        /// Builds a model with no solids from raw vertex triples, using the first three points of
        /// each array. Every vertex widens the single box and the z range, including vertices of
        /// triangles that AddTriangle drops. Unlike Add, no test on facing direction is made here.
        /// </summary>
        public static TerrainModel FromTriangles(IEnumerable<XYZ[]> tris)
        {
            var m = new TerrainModel();
            double bx0 = double.PositiveInfinity, bx1 = double.NegativeInfinity, by0 = double.PositiveInfinity, by1 = double.NegativeInfinity;
            foreach (XYZ[] t in tris)
            {
                m.AddTriangle(t[0], t[1], t[2]);
                foreach (XYZ v in t)
                {
                    bx0 = Math.Min(bx0, v.X); bx1 = Math.Max(bx1, v.X); by0 = Math.Min(by0, v.Y); by1 = Math.Max(by1, v.Y);
                    m.MinZ = Math.Min(m.MinZ, v.Z); m.MaxZ = Math.Max(m.MaxZ, v.Z);
                }
            }
            m._boxes.Add(new WorldBox(bx0, bx1, by0, by1, m.MinZ, m.MaxZ));
            return m;
        }

        void AddTriangle(XYZ a, XYZ b, XYZ c)
        {
            Tri t = new Tri { Ax = a.X, Ay = a.Y, Az = a.Z, Bx = b.X, By = b.Y, Bz = b.Z, Cx = c.X, Cy = c.Y, Cz = c.Z,
                MinX = Math.Min(a.X, Math.Min(b.X, c.X)), MaxX = Math.Max(a.X, Math.Max(b.X, c.X)),
                MinY = Math.Min(a.Y, Math.Min(b.Y, c.Y)), MaxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)),
                Det = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y) };
            if (Math.Abs(t.Det) < 1e-12) return;
            _tris.Add(t);
        }

        /// <summary>
        /// Returns the triangles whose plan box overlaps the given rectangle, found through the
        /// grid and deduplicated. A triangle may be returned without actually meeting the
        /// rectangle. Each comes back as nine coordinates with B and C swapped when Det is
        /// negative, so every result runs counterclockwise in plan.
        /// </summary>
        public List<double[]> TrianglesIn(double minX, double maxX, double minY, double maxY)
        {
            var found = new List<double[]>();
            if (_tris.Count == 0) return found;
            EnsureGrid();
            int c0 = Math.Max(0, (int)Math.Floor((minX - _gx0) / _cell)), c1 = Math.Min(_gnx - 1, (int)Math.Floor((maxX - _gx0) / _cell));
            int r0 = Math.Max(0, (int)Math.Floor((minY - _gy0) / _cell)), r1 = Math.Min(_gny - 1, (int)Math.Floor((maxY - _gy0) / _cell));
            var seen = new HashSet<int>();
            for (int cx = c0; cx <= c1; cx++)
                for (int cy = r0; cy <= r1; cy++)
                {
                    if (!_grid.TryGetValue(cx + (long)cy * _gnx, out List<int> l)) continue;
                    foreach (int i in l)
                    {
                        if (!seen.Add(i)) continue;
                        Tri t = _tris[i];
                        if (t.MaxX < minX || t.MinX > maxX || t.MaxY < minY || t.MinY > maxY) continue;
                        found.Add(t.Det > 0
                            ? new double[] { t.Ax, t.Ay, t.Az, t.Bx, t.By, t.Bz, t.Cx, t.Cy, t.Cz }
                            : new double[] { t.Ax, t.Ay, t.Az, t.Cx, t.Cy, t.Cz, t.Bx, t.By, t.Bz });
                    }
                }
            return found;
        }

        /// <summary>
        /// Pads only the plan extent by margin; the z range is the unpadded MinZ to MaxZ.
        /// </summary>
        public WorldBox Bounds(double margin)
        {
            double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
            foreach (WorldBox b in _boxes)
            {
                x0 = Math.Min(x0, b.MinX); y0 = Math.Min(y0, b.MinY); x1 = Math.Max(x1, b.MaxX); y1 = Math.Max(y1, b.MaxY);
            }
            return new WorldBox(x0 - margin, x1 + margin, y0 - margin, y1 + margin, MinZ, MaxZ);
        }

        /// <summary>
        /// Plan diagonal of the union of all boxes, or 0 when there are none. Example: a union
        /// spanning 30 by 40 gives 50.
        /// </summary>
        public double Diagonal
        {
            get
            {
                double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
                foreach (WorldBox b in _boxes)
                {
                    x0 = Math.Min(x0, b.MinX); y0 = Math.Min(y0, b.MinY); x1 = Math.Max(x1, b.MaxX); y1 = Math.Max(y1, b.MaxY);
                }
                return double.IsInfinity(x0) ? 0 : Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            }
        }

        /// <summary>
        /// Largest projection onto dir of any box corner measured from origin, never below 0. The
        /// result scales with the length of dir. Example: origin (0,0), dir (1,0) and a box from x
        /// 5 to 20 give 20.
        /// </summary>
        public double FarExtent(XYZ origin, XYZ dir)
        {
            double m = 0;
            foreach (WorldBox b in _boxes)
                foreach (double x in new[] { b.MinX, b.MaxX })
                    foreach (double y in new[] { b.MinY, b.MaxY })
                        m = Math.Max(m, (x - origin.X) * dir.X + (y - origin.Y) * dir.Y);
            return m;
        }
    }
}
