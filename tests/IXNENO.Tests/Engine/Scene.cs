using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Tool.Engine;
using IXNENO.Tool.Models;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace IXNENO.Tests.Engine;

/// <summary>A project document built through Revit's own creation calls: terrain and boundary lines.</summary>
internal sealed class Scene
{
    public const double FeetPerMetre = 1 / 0.3048;

    public Document Doc { get; } = new RevitApplication().NewProjectDocument("");

    /// <summary>A Toposolid over the plan rectangle (metres), its height (metres) given by ground(x, y), sampled every step metres.</summary>
    public ElementId AddTerrain(double x0, double y0, double x1, double y1, Func<double, double, double> ground, double step = 5)
    {
        var points = new List<XYZ>();
        for (double x = x0; x <= x1 + 1e-9; x += step)
            for (double y = y0; y <= y1 + 1e-9; y += step)
                points.Add(M(x, y, ground(x, y)));
        ElementId level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).First().Id;
        return Edit(() => Toposolid.Create(Doc, points, ElementId.InvalidElementId, level).Id);
    }

    /// <summary>Model lines from corner to corner (plan metres, at z = 0); closed joins the last corner to the first.</summary>
    public List<Curve> AddLines(bool closed, params (double X, double Y)[] corners)
    {
        int count = closed ? corners.Length : corners.Length - 1;
        var curves = Enumerable.Range(0, count)
            .Select(i => (Curve)Line.CreateBound(M(corners[i].X, corners[i].Y, 0), M(corners[(i + 1) % corners.Length].X, corners[(i + 1) % corners.Length].Y, 0)))
            .ToList();
        Edit(() =>
        {
            var plane = SketchPlane.Create(Doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
            foreach (Curve c in curves) Doc.Create.NewModelCurve(c, plane);
            return 0;
        });
        return curves;
    }

    /// <summary>The grid's rows as TryBuildRequest sends them: a stepped row with a copy of its steps, else its five numbers.</summary>
    public static void AddSegments(IxnenoRequest request, IEnumerable<SegmentRow> rows)
    {
        foreach (var row in rows)
        {
            int def = int.Parse(SegmentValueRules.NormaliseDefinition(row.Definition));
            if (row.IsStepped)
            {
                request.Segments.Add(new SegmentInput(row.CurveObj, 0, 0, 90, 0, 0, request.MaxHeightMetres, def, true) { Steps = row.Steps!.Clone() });
                continue;
            }
            SegmentValueRules.TryParseNumber(row.VerticalHeight, out double v);
            SegmentValueRules.TryParseNumber(row.Angle, out double a);
            SegmentValueRules.TryParseNumber(row.Offset, out double o);
            SegmentValueRules.TryParseNumber(row.Rise, out double r2);
            SegmentValueRules.TryParseNumber(row.Angle2, out double a2);
            request.Segments.Add(new SegmentInput(row.CurveObj, v, o, a, r2, a2, request.MaxHeightMetres, def, true));
        }
    }

    /// <summary>
    /// OnGenerate before Generate: with no lines the picked Toposolids are the terrain, else the probe
    /// of the request's lines (and any picks) finds it; with none found, the base plane is the one
    /// chosen from those the probe offers. Returns the probe.
    /// </summary>
    public IxnenoProbe Probe(IxnenoRequest request, List<ElementId>? picked = null, ElementId? basePlane = null)
    {
        IxnenoProbe probe;
        if (request.Segments.Count == 0)
        {
            probe = new IxnenoProbe { HasTerrain = true };
            probe.TerrainIds.AddRange(picked ?? new List<ElementId>());
        }
        else probe = IxnenoEngine.Probe(Doc, request.Segments.Select(x => x.Curve).ToList(), picked);
        if (probe.HasTerrain) request.TerrainElementIds.AddRange(probe.TerrainIds);
        else request.BasePlaneId = probe.BasePlanes.Single(b => b.Id == basePlane).Id;
        return probe;
    }

    /// <summary>The material a run makes for its element: IxnenoEngine.MaterialName, then the element's name.</summary>
    public Material RunMaterial(IxnenoResult result) =>
        new FilteredElementCollector(Doc).OfClass(typeof(Material)).Cast<Material>()
            .Single(m => m.Name == IxnenoEngine.MaterialName + " - " + result.ElementName);

    /// <summary>Heights (m) where the plates' faces pass over the plan point (x, y) in metres.</summary>
    public static List<double> ZAt(IEnumerable<Solid> plates, double x, double y)
    {
        double px = x * FeetPerMetre, py = y * FeetPerMetre;
        var zs = new List<double>();
        foreach (var plate in plates)
            foreach (Face f in plate.Faces)
            {
                var mesh = f.Triangulate();
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var t = mesh.get_Triangle(i);
                    XYZ a = t.get_Vertex(0), b = t.get_Vertex(1), c = t.get_Vertex(2);
                    double det = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
                    if (Math.Abs(det) < 1e-9) continue;                  // an upright face
                    double l1 = ((b.X - px) * (c.Y - py) - (c.X - px) * (b.Y - py)) / det;
                    double l2 = ((c.X - px) * (a.Y - py) - (a.X - px) * (c.Y - py)) / det;
                    double l3 = 1 - l1 - l2;
                    if (l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9) zs.Add((l1 * a.Z + l2 * b.Z + l3 * c.Z) / FeetPerMetre);
                }
            }
        return zs;
    }

    public static bool Inside((double X, double Y)[] loop, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
            if ((loop[i].Y > y) != (loop[j].Y > y) && x < (loop[j].X - loop[i].X) * (y - loop[i].Y) / (loop[j].Y - loop[i].Y) + loop[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// The envelope's top (m) over (x, y) inside a loop: each line's rule, counted from the ground a
    /// distance clear in from the foot of the point on that line; past a re-entrant corner, for slopes
    /// the lower of its two lines' rules turned around the corner point, from the ground there, and for
    /// steps each line's steps carried on until they meet the other's (the rule of the line farther
    /// away); never above the ground plus the max height. -infinity where a rule allows nothing (NaN).
    /// </summary>
    public static double ExpectedTop((double X, double Y)[] loop, Func<int, Func<double, double>> rule, double clear, bool steps,
        Func<double, double, double> ground, double maxHeight, double x, double y)
    {
        int n = loop.Length;
        double area = 0;
        for (int i = 0; i < n; i++) area += loop[i].X * loop[(i + 1) % n].Y - loop[(i + 1) % n].X * loop[i].Y;
        (double X, double Y, double Nx, double Ny) Dir(int i)
        {
            var a = loop[i % n]; var b = loop[(i + 1) % n];
            double ux = b.X - a.X, uy = b.Y - a.Y, len = Math.Sqrt(ux * ux + uy * uy);
            return (ux / len, uy / len, -Math.Sign(area) * uy / len, Math.Sign(area) * ux / len);
        }
        double top = ground(x, y) + maxHeight;
        void Limit(double z) => top = double.IsNaN(z) ? double.NegativeInfinity : Math.Min(top, z);
        for (int i = 0; i < n; i++)
        {
            var a = loop[i]; var b = loop[(i + 1) % n]; var u = Dir(i); var v = Dir(i + 1);
            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            double t = (x - a.X) * u.X + (y - a.Y) * u.Y, d = (x - a.X) * u.Nx + (y - a.Y) * u.Ny;
            if (t >= 0 && t <= len && d >= 0)
                Limit(ground(a.X + u.X * t + u.Nx * clear, a.Y + u.Y * t + u.Ny * clear) + rule(i)(d));
            // A re-entrant corner at b, with the point past the end of line i and before the start of the next.
            double px = x - b.X, py = y - b.Y;
            if (Math.Sign(area) * (u.X * v.Y - u.Y * v.X) >= 0 || px * u.X + py * u.Y < 0 || px * v.X + py * v.Y > 0) continue;
            double r = Math.Sqrt(px * px + py * py), dA = px * u.Nx + py * u.Ny, dB = px * v.Nx + py * v.Ny;
            double tA = px * u.X + py * u.Y, tB = px * v.X + py * v.Y;
            if (!steps) Limit(ground(b.X, b.Y) + Math.Min(rule(i)(r), rule((i + 1) % n)(r)));
            else if (dA >= dB) Limit(ground(b.X + u.X * tA + u.Nx * clear, b.Y + u.Y * tA + u.Ny * clear) + rule(i)(dA));
            else Limit(ground(b.X + v.X * tB + v.Nx * clear, b.Y + v.Y * tB + v.Ny * clear) + rule((i + 1) % n)(dB));
        }
        return top;
    }

    public T Edit<T>(Func<T> work)
    {
        using var t = new Transaction(Doc, "test");
        t.Start();
        T result = work();
        t.Commit();
        return result;
    }

    public static XYZ M(double x, double y, double z) => new XYZ(x * FeetPerMetre, y * FeetPerMetre, z * FeetPerMetre);
}
