/*
 * Provides the geometry helpers for the envelope. MakeFacet turns a 3D polygon into an
 * upward-facing plane, and PlanEdges gives it the plan half-planes that bound it. The profile
 * builders produce lists of (distance, height) points sorted by distance, and ProfileAt
 * interpolates them. ProfileAt returns positive infinity outside a profile's span, which
 * LowerProfile relies on to stop its pointwise minimum. GroundModel pads the segments' plan extent
 * by 300 m, and Hull2D gives a convex plan outline. The thread-static fields hold a separate copy
 * for each calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine;

public static partial class IxnenoEngine
{
    private const double FeetPerMetre = 3.280839895013123;
    private const double MinVolume = 0.01;
    public const string MaterialName = "IXNENO Envelope Material";
    public const string NamePrefix = "IXNENO ";
    [ThreadStatic] private static bool _openRegion;
    [ThreadStatic] private static TerrainModel? _skyModel;
    /// <summary>
    /// These equal 0.1 mm and 1 mm expressed in feet.
    /// </summary>
    private const double PlaneThicknessFeet = 0.00032808398950131233;
    private const double PlaneThicknessFallbackFeet = 0.0032808398950131233;

    /// <summary>
    /// Uses the shoelace sum for the signed plan area, then flips each edge normal by its sign so
    /// the normals point outward whichever way the polygon winds. A plan point lies inside when a·p
    /// &lt;= rhs for every edge. For the unit square (0,0),(1,0),(1,1),(0,1) the area is 1, and the
    /// first edge gives a=(0,-1) with rhs=0.
    /// </summary>
    private static (Autodesk.Revit.DB.XYZ a, double rhs)[] PlanEdges(List<Autodesk.Revit.DB.XYZ> pts, out double area)
    {
        area = 0.0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            area += p.X * q.Y - q.X * p.Y;
        }
        area *= 0.5;
        double orient = area >= 0 ? 1.0 : -1.0;
        var edges = new List<(Autodesk.Revit.DB.XYZ, double)>();
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            double dx = q.X - p.X; double dy = q.Y - p.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Drops edges shorter than 1e-7 ft, since they have no usable direction and
            // normalising them would divide by almost zero.
            if (len < 1e-7) continue;
            var a = new Autodesk.Revit.DB.XYZ(orient * dy / len, -orient * dx / len, 0.0);
            edges.Add((a, a.X * p.X + a.Y * p.Y));
        }
        return edges.ToArray();
    }

    private static DFacet? MakeFacet(List<Autodesk.Revit.DB.XYZ>? poly, string kind)
    {
        if (poly is null) return null;
        var pts = new List<Autodesk.Revit.DB.XYZ>();
        // Removes consecutive repeats and a closing copy of the first point, so the Newell sum and
        // the edges see each vertex once.
        foreach (var p in poly) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-6) pts.Add(p);
        if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3) return null;
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            // Newell's method gives a normal that stays stable when the polygon is slightly
            // non-planar.
            nx += (p.Y - q.Y) * (p.Z + q.Z);
            ny += (p.Z - q.Z) * (p.X + q.X);
            nz += (p.X - q.X) * (p.Y + q.Y);
        }
        var n = new Autodesk.Revit.DB.XYZ(nx, ny, nz);
        if (n.GetLength() < 1e-12) return null;
        n = n.Normalize();
        if (n.Z < 0) n = -n;          // upward-facing plane
        // Rejects near-vertical facets whose normal has an up component below 0.01, because they
        // cannot act as a height surface.
        if (n.Z < MinVolume) return null;
        var edges = PlanEdges(pts, out double area);
        // A facet with almost no plan area gives no containment test, so it is discarded.
        if (Math.Abs(area) < 1e-6 || edges.Length < 3) return null;
        return new DFacet
        {
            Poly = pts, N = n, D = n.DotProduct(pts[0]), Edges = edges, Kind = kind,
            MinX = pts.Min(q => q.X), MaxX = pts.Max(q => q.X),
            MinY = pts.Min(q => q.Y), MaxY = pts.Max(q => q.Y),
        };
    }
    /// <summary>
    /// Clamps offset and rise to zero or more, leaves the height uncapped, and walks at least 1 m
    /// of distance.
    /// </summary>
    private static List<ProfilePoint> DistanceProfile(SegmentInput seg, double dMaxM)
    {
        return IxnenoRules.Walk(seg.VerticalHeightMetres, Math.Max(0, seg.OffsetMetres),
            seg.AngleDegrees, Math.Max(0, seg.RiseMetres), seg.Angle2Degrees, double.PositiveInfinity, Math.Max(dMaxM, 1.0));
    }

    private static List<ProfilePoint> CornerProfile(SegmentInput seg, double dMaxM)
    {
        if (seg.Steps is null) return DistanceProfile(seg, dMaxM);
        // Caps the outline 200 m above the larger of the maximum height and 1 m.
        var pr = seg.Steps.Outline(Math.Max(seg.MaxHeightMetres, 1.0) + 200.0);
        var outp = new List<ProfilePoint>();
        if (pr.Count == 0) return outp;
        if (pr[0].D > 1e-9) outp.Add(new ProfilePoint(0, 0));       // normal starts at the corner
        outp.AddRange(pr);
        var t = outp[outp.Count - 1];
        if (t.D < dMaxM) outp.Add(new ProfilePoint(dMaxM, t.Z));    // cap the outer tail edge
        return outp;
    }

    private static List<ProfilePoint> ChordProfile(SegmentInput seg, double dMaxM, double capM)
    {
        if (seg.Steps is null) return DistanceProfile(seg, dMaxM);
        // A finite cap gets 1 m of headroom, so capM=30 outlines up to 31.
        double cap = double.IsInfinity(capM) ? Math.Max(seg.MaxHeightMetres, 1.0) + 200.0 : capM + 1.0;
        var pr = seg.Steps.Outline(cap);
        var outp = new List<ProfilePoint>();
        if (pr.Count == 0) return outp;
        if (pr[0].D > 1e-9) outp.Add(new ProfilePoint(0, 0));
        outp.AddRange(pr);
        var t = outp[outp.Count - 1];
        // Makes the tail at least 1 m long: a last point at 9.5 with dMaxM=10 extends to 10.5, not
        // 10.
        if (t.D < dMaxM) outp.Add(new ProfilePoint(Math.Max(dMaxM, t.D + 1.0), t.Z));
        return outp;
    }

    /// <summary>True when both profiles hold the same points within tolerance.</summary>
    private static bool SameProfile(List<ProfilePoint> a, List<ProfilePoint> b)
    {
        // Empty lists compare equal, and lists of different length never do.
        return a.Count == b.Count
            && a.Zip(b, (p, q) => Math.Abs(p.D - q.D) < 1e-6 && Math.Abs(p.Z - q.Z) < 1e-6).All(x => x);
    }

    /// <summary>
    /// Linearly interpolates the first segment that spans d and skips zero-width vertical steps.
    /// With (0,0),(10,5), d=4 gives 2, while d=12 gives infinity.
    /// </summary>
    private static double ProfileAt(List<ProfilePoint>? pr, double d)
    {
        if (pr is null || pr.Count == 0) return double.PositiveInfinity;
        if (d <= 1e-9) return pr[0].Z;
        for (int i = 0; i + 1 < pr.Count; i++)
        {
            var a = pr[i]; var b = pr[i + 1];
            if (b.D - a.D <= 1e-9) continue;
            if (d >= a.D - 1e-9 && d <= b.D + 1e-9) return a.Z + (b.Z - a.Z) * (d - a.D) / (b.D - a.D);
        }
        return double.PositiveInfinity;
    }

    /// <summary>
    /// Gathers breakpoints from both profiles inside [0, dMaxM], rounded to 9 places so near-equal
    /// distances merge. Between each pair of neighbours it samples just inside both ends, and where
    /// the difference changes sign it adds the linear crossing.
    /// </summary>
    private static List<ProfilePoint> LowerProfile(List<ProfilePoint> a, List<ProfilePoint> b, double dMaxM)
    {
        var breaks = new SortedSet<double> { 0.0, dMaxM };
        foreach (var p in a.Concat(b)) if (p.D >= 0 && p.D <= dMaxM) breaks.Add(Math.Round(p.D, 9));
        var bl = breaks.ToList();
        var extra = new List<double>();
        for (int i = 0; i < bl.Count; i++)
        {
            extra.Add(bl[i]);
            if (i + 1 >= bl.Count) break;
            double lo = bl[i]; double hi = bl[i + 1];
            double da = ProfileAt(a, lo + 1e-7); double db = ProfileAt(b, lo + 1e-7);
            double ea = ProfileAt(a, hi - 1e-7); double eb = ProfileAt(b, hi - 1e-7);
            if (double.IsInfinity(da) || double.IsInfinity(db) || double.IsInfinity(ea) || double.IsInfinity(eb)) continue;
            double fa = da - db; double fb = ea - eb;
            // For example, if a rises 0→10 over [0,10] and b stays at 6, then fa=-6 and fb=4,
            // which puts the crossing at 6.
            if (fa * fb < 0) extra.Add(lo + (hi - lo) * fa / (fa - fb));
        }
        var outp = new List<ProfilePoint>();
        foreach (var d in extra.Distinct().OrderBy(v => v))
        {
            double z = Math.Min(ProfileAt(a, d), ProfileAt(b, d));
            // Once either profile has ended its height is infinite, so the merged profile stops
            // there.
            if (double.IsInfinity(z)) break;
            if (outp.Count > 0 && d - outp[outp.Count - 1].D <= 1e-9) continue;
            outp.Add(new ProfilePoint(d, z));
        }
        return outp;
    }

    /// <summary>
    /// Rotates counter-clockwise about the origin by ang radians in plan, and the result has Z set
    /// to 0.
    /// </summary>
    private static XYZ RotateZ(XYZ v, double ang) => new(v.X * Math.Cos(ang) - v.Y * Math.Sin(ang),
        v.X * Math.Sin(ang) + v.Y * Math.Cos(ang), 0);

    /// <summary>
    /// Builds the extent from segment endpoints only. It samples the ground at just the four padded
    /// corners, so the surface is two planar triangles between those heights.
    /// </summary>
    private static TerrainModel GroundModel(IList<SegmentInput> segments, GroundPlane? ground)
    {
        if (ground is null) throw new IxnenoUserException("No terrain or base plane to build on.");
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity,
               minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (var s in segments)
        {
            var a = s.Curve.GetEndPoint(0); var b = s.Curve.GetEndPoint(1);
            minX = Math.Min(minX, a.X); maxX = Math.Max(maxX, a.X); minY = Math.Min(minY, a.Y); maxY = Math.Max(maxY, a.Y);
            minX = Math.Min(minX, b.X); maxX = Math.Max(maxX, b.X); minY = Math.Min(minY, b.Y); maxY = Math.Max(maxY, b.Y);
        }
        double margin = 300 * FeetPerMetre; // 300 m surround
        minX -= margin; maxX += margin; minY -= margin; maxY += margin;
        XYZ V(double x, double y) => new(x, y, ground.ZAt(x, y));
        return TerrainModel.FromTriangles(new[]
        {
            new[] { V(minX, minY), V(maxX, minY), V(maxX, maxY) },
            new[] { V(minX, minY), V(maxX, maxY), V(minX, maxY) },
        });
    }
    /// <summary>
    /// Uses a monotone chain, with the lower hull followed by the upper hull, to give a
    /// counter-clockwise outline at Z=0. Turns within 1e-9 of straight are dropped, so collinear
    /// points vanish.
    /// </summary>
    private static List<XYZ> Hull2D(IEnumerable<XYZ> pts)
    {
        var P = pts.Select(q => new XYZ(q.X, q.Y, 0)).OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        double Cr(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        // With fewer than 3 points the sorted input comes back as it is.
        if (P.Count < 3) return P;
        var h = new List<XYZ>();
        foreach (var p in P) { while (h.Count >= 2 && Cr(h[h.Count - 2], h[h.Count - 1], p) <= 1e-9) h.RemoveAt(h.Count - 1); h.Add(p); }
        int t = h.Count + 1;
        for (int i = P.Count - 2; i >= 0; i--)
        { var p = P[i]; while (h.Count >= t && Cr(h[h.Count - 2], h[h.Count - 1], p) <= 1e-9) h.RemoveAt(h.Count - 1); h.Add(p); }
        // Removes the last point, which repeats the first.
        h.RemoveAt(h.Count - 1); return h;
    }

}
