using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Tool.Engine;
using IXNENO.Tool.Models;
using Xunit;

namespace IXNENO.Tests.Engine;

/// <summary>
/// The envelope's surface jobs as the dashboard runs them: IxnenoEngine.Probe, then
/// IxnenoEngine.Generate with a request filled as IxnenoDashboard.TryBuildRequest fills it.
/// The site is a Toposolid over 60 x 40 m whose ground rises 1 in 10 eastward and 1 in 20 northward.
/// </summary>
[Collection("Engine")]
public class SurfaceJobTests
{
    private const double Ft = Scene.FeetPerMetre;
    private const double MaxHeight = 10, Vertical = 2.5;   // the request's max height; IXNENO Standard: 2.5 m, then 45°
    private const double Thickness = 0.25 / 304.8;          // the request's plate thickness, feet

    private static double Ground(double x, double y) => 10 + 0.1 * x + 0.05 * y;

    private static (Scene Site, ElementId Topo) Site()
    {
        var s = new Scene();
        return (s, s.AddTerrain(0, 0, 60, 40, Ground));
    }

    [Fact]
    public void Probe_FindsTheTerrainUnderALoop_OffersBasePlanesBesideIt_AndRefusesALoopPartlyOverIt()
    {
        var (s, topo) = Site();
        var flat = s.Edit(() => s.Doc.Create.NewReferencePlane(Scene.M(0, 0, 3), Scene.M(10, 0, 3), XYZ.BasisY, s.Doc.ActiveView));
        s.Edit(() => s.Doc.Create.NewReferencePlane(Scene.M(0, 0, 0), Scene.M(10, 0, 0), XYZ.BasisZ, s.Doc.ActiveView)); // upright: not a base
        var over = s.AddLines(true, (10, 10), (30, 10), (30, 30), (10, 30));
        var beside = s.AddLines(true, (70, 10), (90, 10), (90, 30), (70, 30));
        var across = s.AddLines(true, (50, 10), (70, 10), (70, 30), (50, 30));

        var found = IxnenoEngine.Probe(s.Doc, over);
        Assert.True(found.HasTerrain);
        Assert.Equal(new[] { topo }, found.TerrainIds);
        Assert.Empty(found.BasePlanes);

        var none = IxnenoEngine.Probe(s.Doc, beside);
        Assert.False(none.HasTerrain);
        Assert.Empty(none.TerrainIds);
        Assert.Equal("The boundary lines do not cross any Toposolid.", none.NoTerrainReason);
        var levels = new FilteredElementCollector(s.Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
        Assert.Equal(levels.Select(l => l.Id).Append(flat.Id), none.BasePlanes.Select(b => b.Id));
        Assert.Equal(levels.Select(l => FormattableString.Invariant($"{l.ProjectElevation * 0.3048:0.00} m")).Append("3.00 m"), none.BasePlanes.Select(b => b.Detail));

        Assert.Throws<IxnenoUserException>(() => IxnenoEngine.Probe(s.Doc, across));
    }

    [Fact]
    public void MaxHeight_PlatesLieAtGroundPlusMaxHeight_OverTheDrawnLoop_OrOverTheWholePickedTerrain()
    {
        var (s, topo) = Site();
        // An L-shaped loop, 30 x 20 m less 15 x 10 m: the cut from (12, 32) to (42, 12) runs through
        // its inner corner, and the one from (12, 32) to (27, 22) through the terrain vertex (15, 30).
        var loop = s.AddLines(true, (12, 12), (42, 12), (42, 22), (27, 22), (27, 32), (12, 32));
        var drawn = Run(s, Request(loop, closed: true, maxHeightMode: true));
        AssertCap(drawn, 30 * 20 - 15 * 10);

        var whole = Request(new List<Curve>(), closed: true, maxHeightMode: true);
        var all = Run(s, whole, picked: new List<ElementId> { topo });
        AssertCap(all, 60 * 40);

        void AssertCap(List<Solid> plates, double areaM2)
        {
            Assert.All(plates.SelectMany(Vertices), v => Assert.InRange(v.Z / Ft - Ground(v.X / Ft, v.Y / Ft), MaxHeight - 1e-6, MaxHeight + Thickness / Ft + 1e-6));
            // Each plate is its piece extruded straight up by the plate thickness: volume / thickness is its plan area.
            Assert.Equal(areaM2, plates.Sum(p => p.Volume) / Thickness / (Ft * Ft), 3);
        }
    }

    [Fact]
    public void Planes_ClosedLoop_StandAtTheRuleHeights_UnderTheMaxHeight()
    {
        var (s, _) = Site();
        var corners = new[] { (10.0, 10.0), (40.0, 10.0), (40.0, 30.0), (10.0, 30.0) };
        var loop = s.AddLines(true, corners);
        var plates = Run(s, Request(loop, closed: true));

        // Inside, the envelope is the lowest of each line's rule (ground at the line + 2.5 m + the
        // distance in) and the max height over the ground there.
        foreach (var (x, y) in new[] { (11.0, 20.0), (13.0, 14.0), (25.0, 12.5), (38.0, 27.0), (25.0, 20.0), (20.0, 21.0) })
        {
            double expected = Scene.ExpectedTop(corners, i => d => Vertical + d, 0, false, Ground, MaxHeight, x, y);
            Assert.Equal(expected, Lowest(plates, x, y), 2);
        }
        // At the lines, all round, the planes rise 2.5 m straight up from the ground: upright plates
        // of plan length x 2.5 m x the plate thickness.
        var walls = plates.Where(p => Vertices(p).All(v => OnLoop(corners, v))).ToList();
        Assert.All(walls.SelectMany(Vertices), v => Assert.Contains(Math.Round(v.Z / Ft - Ground(v.X / Ft, v.Y / Ft), 4), new[] { 0, Vertical }));
        Assert.Equal(2 * (30 + 20), walls.Sum(p => p.Volume) / (Thickness * Vertical * Ft) / Ft, 3);
    }

    [Fact]
    public void Planes_OpenLines_CapOnlyInsideTheCropLoop()
    {
        var (s, _) = Site();
        var lines = s.AddLines(false, (10, 10), (40, 10), (40, 30));          // inward: north of the first, west of the second
        var crop = new List<XYZ> { Scene.M(5, 5, 0), Scene.M(45, 5, 0), Scene.M(45, 35, 0), Scene.M(5, 35, 0) };
        var plates = Run(s, Request(lines, closed: false, crop: crop));

        // Near the lines: the rule from the nearer line; deep inside the crop: the max height.
        Assert.Equal(Ground(25, 10) + Vertical + 3, Lowest(plates, 25, 13), 2);
        Assert.Equal(Ground(40, 20) + Vertical + 3, Lowest(plates, 37, 20), 2);
        Assert.Equal(Ground(20, 25) + MaxHeight, Lowest(plates, 20, 25), 2);
        // North of the crop loop the first line's rule is above the max height, and no cap is drawn.
        Assert.Empty(Scene.ZAt(plates, 20, 38));
    }

    [Fact]
    public void Run_NamesItsElementNextInSequence_AndMakesItsMaterialInTheRequestColour()
    {
        var (s, topo) = Site();
        s.Edit(() => { DirectShape.CreateElement(s.Doc, new ElementId(BuiltInCategory.OST_GenericModel)).SetName("IXNENO 07"); return 0; });
        var request = Request(new List<Curve>(), closed: true, maxHeightMode: true);
        Run(s, request, picked: new List<ElementId> { topo }, out var result);

        Assert.Equal("IXNENO 08", result.ElementName);
        var shape = (DirectShape)s.Doc.GetElement(result.ElementId);
        Assert.Equal(("IXNENO 08", BuiltInCategory.OST_Mass), (shape.Name, shape.Category.BuiltInCategory));
        var material = s.RunMaterial(result);
        Assert.Equal((200, 30, 90), (material.Color.Red, material.Color.Green, material.Color.Blue));
        Assert.Equal(35, material.Transparency);
    }

    // ------------------------------------------------------------------ the dashboard's side

    /// <summary>The request as TryBuildRequest fills it, with one row per curve on its default rule (IXNENO Standard).</summary>
    private static IxnenoRequest Request(IList<Curve> curves, bool closed, bool maxHeightMode = false, List<XYZ>? crop = null)
    {
        var request = new IxnenoRequest
        {
            ApplyMaxHeight = true, MaxHeightMetres = MaxHeight, TransparencyPercent = 35,
            ColorRed = 200, ColorGreen = 30, ColorBlue = 90,
        };
        Scene.AddSegments(request, curves.Select((c, i) => new SegmentRow(i, c)));
        request.IsClosedLoop = closed;
        request.CropLoop = !closed ? crop : null;
        request.MaxHeightOnly = maxHeightMode;
        request.SurfacesOnly = true;                 // Max Height mode, open lines, or "Planes instead of cuts"
        request.PlaneThicknessMm = 0.25;
        return request;
    }

    private static List<Solid> Run(Scene s, IxnenoRequest request, List<ElementId>? picked = null) => Run(s, request, picked, out _);

    /// <summary>OnGenerate: the probe (or, with no lines, the picked Toposolids), then Generate; returns the plates.</summary>
    private static List<Solid> Run(Scene s, IxnenoRequest request, List<ElementId>? picked, out IxnenoResult result)
    {
        s.Probe(request, picked);
        result = IxnenoEngine.Generate(s.Doc, request);
        Assert.True(result.IsSurfaces);
        return s.Doc.GetElement(result.ElementId).get_Geometry(new Options()).OfType<Solid>().ToList();
    }

    // ------------------------------------------------------------------ reading the plates

    private static IEnumerable<XYZ> Vertices(Solid plate) =>
        plate.Faces.Cast<Face>().SelectMany(f => f.Triangulate().Vertices);

    private static double Lowest(IEnumerable<Solid> plates, double x, double y)
    {
        var zs = Scene.ZAt(plates, x, y);
        Assert.NotEmpty(zs);
        return zs.Min();
    }

    private static bool OnLoop((double X, double Y)[] corners, XYZ v)
    {
        double x = v.X / Ft, y = v.Y / Ft;
        for (int i = 0; i < corners.Length; i++)
        {
            var (a, b) = (corners[i], corners[(i + 1) % corners.Length]);
            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            double along = ((x - a.X) * (b.X - a.X) + (y - a.Y) * (b.Y - a.Y)) / len;
            double off = Math.Abs((x - a.X) * (b.Y - a.Y) - (y - a.Y) * (b.X - a.X)) / len;
            if (off < 0.001 && along > -0.001 && along < len + 0.001) return true;
        }
        return false;
    }
}
