using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Tool.Engine;
using IXNENO.Tool.Models;
using Xunit;

namespace IXNENO.Tests.Engine;

/// <summary>
/// The envelope's solid jobs, run through IxnenoEngine.Generate on the Revit stand-in with requests
/// filled as the dashboard fills them for a closed loop ("Planes instead of cuts" off unless said).
/// Heights are checked with vertical lines over a 1 m grid inside the loop against the rules'
/// outlines, worked out here from the rule texts.
/// </summary>
[Collection("Engine")]
public class SolidJobTests
{
    private const double Ft = Scene.FeetPerMetre;
    private const double MaxHeight = 10;
    private const double Tol = 0.05;

    private static readonly (double X, double Y)[] Square = { (10, 5), (30, 5), (30, 25), (10, 25) };
    private static readonly (double X, double Y)[] LShape = { (10, 5), (30, 5), (30, 15), (20, 15), (20, 25), (10, 25) };

    /// <summary>A site sloping up 1 in 10 towards +x and 1 in 20 towards +y (metres).</summary>
    private static double Sloped(double x, double y) => 0.1 * x + 0.05 * y;

    // The rules: height (m) allowed at distance d (m) in from the line, over the ground there.

    /// <summary>IXNENO Standard: 2.5 m at the line, then 45°.</summary>
    private static double Standard(double d) => 2.5 + d;

    /// <summary>AHIRB Mixed Housing: 3.6 m for the first 1 m, then 73.3° for 3.3 m, then 45°.</summary>
    private static double Ahirb(double d)
    {
        double steep = Math.Tan(73.3 * Math.PI / 180), kink = 1 + 3.3 / steep;
        return d <= 1 ? 3.6 : d <= kink ? 3.6 + (d - 1) * steep : 6.9 + (d - kink);
    }

    /// <summary>QDC MP1.1 side/rear: nothing within 1.5 m, 4.5 m from 1.5 m, 7.5 m from 2 m, then 3 m more every 0.5 m.</summary>
    private static double Qdc(double d) => d < 1.5 ? double.NaN : d < 2 ? 4.5 : d < 2.5 ? 7.5 : 10.5 + 3 * Math.Floor((d - 2.5) / 0.5);

    // ------------------------------------------------------------------ the jobs

    [Fact]
    public void StandardRuleOverASlopedToposolidIsOneSolidRisingFromTheLinesToTheMaxHeight()
    {
        var scene = new Scene();
        scene.AddTerrain(0, 0, 40, 30, Sloped);
        var request = Request(scene, scene.AddLines(true, Square), false, IxnenoRules.Ixneno);

        var result = IxnenoEngine.Generate(scene.Doc, request);

        Assert.False(result.IsSurfaces);
        Assert.True(result.CutsMade > 0);
        Assert.Equal(0, result.CutsFailed);
        var shape = Assert.Single(new FilteredElementCollector(scene.Doc).OfClass(typeof(DirectShape)).ToElements());
        var solid = Assert.IsType<Solid>(Assert.Single(shape.get_Geometry(new Options())));
        AssertEnvelope(Square, (x, y) => Column(solid, x, y), Sloped,
            (x, y) => Scene.ExpectedTop(Square, i => Standard, 0, false, Sloped, MaxHeight, x, y));
    }

    [Fact]
    public void EachLineFollowsItsOwnRuleAndTheReEntrantCornerGetsItsCone()
    {
        var scene = new Scene();
        scene.AddTerrain(0, 0, 40, 30, Sloped);
        // AHIRB Mixed Housing on the first (south) line, IXNENO Standard on the others.
        var request = Request(scene, scene.AddLines(true, LShape), false,
            IxnenoRules.AhirbMixedHousing, IxnenoRules.Ixneno, IxnenoRules.Ixneno, IxnenoRules.Ixneno, IxnenoRules.Ixneno, IxnenoRules.Ixneno);

        var result = IxnenoEngine.Generate(scene.Doc, request);

        Assert.Equal(0, result.CutsFailed);
        var solid = ShapeSolid(scene, result);
        AssertEnvelope(LShape, (x, y) => Column(solid, x, y), Sloped,
            (x, y) => Scene.ExpectedTop(LShape, i => i == 0 ? Ahirb : Standard, 0, false, Sloped, MaxHeight, x, y));
        // Near the corner (20, 15) the rule turned around the corner is the lowest limit.
        double r = Math.Sqrt(2 * 1.5 * 1.5);
        Assert.Equal(Sloped(20, 15) + Standard(r), Column(solid, 18.5, 13.5)!.Value.Top, Tol);
    }

    [Fact]
    public void SteppedRuleStepsBackAsItsOutlineSaysAndPlanesAreTheSolidsFacesAsPlates()
    {
        var scene = new Scene();
        scene.AddTerrain(0, 0, 40, 30, Sloped);
        var lines = scene.AddLines(true, Square);
        // Step heights count from the ground at the first wall, 1.5 m in from the line.
        Func<double, double, double> expected = (x, y) => Scene.ExpectedTop(Square, i => Qdc, 1.5, true, Sloped, MaxHeight, x, y);

        var solidRun = IxnenoEngine.Generate(scene.Doc, Request(scene, lines, false, RuleCatalog.QldRule));
        var planesRun = IxnenoEngine.Generate(scene.Doc, Request(scene, lines, true, RuleCatalog.QldRule));

        Assert.Equal(0, solidRun.CutsFailed);
        var solid = ShapeSolid(scene, solidRun);
        AssertEnvelope(Square, (x, y) => Column(solid, x, y), Sloped, expected);

        Assert.True(planesRun.IsSurfaces);
        var plates = scene.Doc.GetElement(planesRun.ElementId).get_Geometry(new Options()).Cast<Solid>().ToList();
        Assert.Equal(planesRun.FacesMade, plates.Count);
        // Each plate is one face thickened by the requested 0.5 mm.
        Assert.All(plates, p => Assert.Equal(0.5 / 304.8, p.Volume / p.Faces.Cast<Face>().Max(f => f.Area), 6));
        // A plate is too thin for a vertical line: its top is the highest face over the point.
        AssertEnvelope(Square, (x, y) => Scene.ZAt(plates, x, y) is { Count: > 0 } zs ? (null, zs.Max()) : null, Sloped, expected);
    }

    [Fact]
    public void WithoutAToposolidTheEnvelopeIsBuiltFromTheChosenLevelAndSaysSo()
    {
        // The L drawn on Level 1 with no Toposolid under it, under the stepped QDC rule: the base-plane
        // build, whose wedges are mitred at the re-entrant corner.
        var scene = new Scene();
        var level = new FilteredElementCollector(scene.Doc).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == "Level 1");
        double Ground(double x, double y) => level.ProjectElevation / Ft;

        var result = IxnenoEngine.Generate(scene.Doc, Request(scene, scene.AddLines(true, LShape), false, level.Id, RuleCatalog.QldRule));

        Assert.Equal(new[]
        {
            $"Built from Level '{level.Name}' (0.00 m) (no terrain used).",
            "Note: step heights are measured up from the ground at the boundary line, so every step follows the terrain. " +
            "On a site with cut and fill, build on the Toposolid of the original (existing) ground.",
        }, result.Warnings);
        Assert.True(result.CutsMade > 0);
        Assert.Equal(0, result.CutsFailed);
        var solid = ShapeSolid(scene, result);
        AssertEnvelope(LShape, (x, y) => Column(solid, x, y), Ground, (x, y) => Scene.ExpectedTop(LShape, i => Qdc, 1.5, true, Ground, MaxHeight, x, y));
        // The one, healthy, candidate is used as it was built, and painted in the run's material.
        var material = scene.RunMaterial(result).Id;
        Assert.All(solid.Faces.Cast<Face>(), f => Assert.Equal(material, scene.Doc.GetPaintedMaterial(result.ElementId, f)));
    }

    [Fact]
    public void ACandidateWithShortEdgesIsRebuiltFromItsFacesAndTheHealthyRebuildIsUsed()
    {
        var scene = new Scene();
        scene.AddTerrain(0, 0, 40, 30, Sloped);
        // A 1.2 mm jog in the south line leaves edges shorter than 1/32 in where the wedges meet it.
        var jogged = new[] { (10.0, 5.0), (20.0, 5.0), (20.0, 5.0012), (30.0, 5.0012), (30.0, 25.0), (10.0, 25.0) };

        var result = IxnenoEngine.Generate(scene.Doc, Request(scene, scene.AddLines(true, jogged), false, IxnenoRules.Ixneno));

        var solid = ShapeSolid(scene, result);
        var health = SolidHealth.Measure(solid);
        Assert.Equal(0, health.ShortEdges);
        Assert.True(health.Healthy, health.ToString());
        // A verified solid cut to the terrain: no note about an unverified solid or a flat bottom.
        Assert.Empty(result.Warnings);
        // The rebuild carries the run's material in its faces, so nothing is painted.
        var material = scene.RunMaterial(result).Id;
        Assert.All(solid.Faces.Cast<Face>(), f => Assert.Equal(material, f.MaterialElementId));
        AssertEnvelope(jogged, (x, y) => Column(solid, x, y), Sloped, (x, y) => Scene.ExpectedTop(jogged, i => Standard, 0, false, Sloped, MaxHeight, x, y));
    }

    // ------------------------------------------------------------------ faults in the paths the jobs rest on

    [Fact]
    public void AStepRuleThatLeavesNothingUnderTheMaxHeightEndsTheRunAsTrimmedAway()
    {
        // QDC allows nothing within 1.5 m of a line, so a 2 m square site has no envelope. The wedges
        // reach 30 m over the max height; the top cut (raised terrain, or the base plane raised) must
        // take what is left above them, even when that empties the solid.
        var site = new[] { (10.0, 5.0), (12.0, 5.0), (12.0, 7.0), (10.0, 7.0) };
        var overTerrain = new Scene();
        overTerrain.AddTerrain(0, 0, 40, 30, Sloped);
        var onLevel = new Scene();
        var level = new FilteredElementCollector(onLevel.Doc).OfClass(typeof(Level)).First().Id;

        foreach (var (scene, basePlane) in new[] { (overTerrain, (ElementId)null), (onLevel, level) })
        {
            var request = Request(scene, scene.AddLines(true, site), false, basePlane, RuleCatalog.QldRule);
            var error = Assert.Throws<IxnenoUserException>(() => IxnenoEngine.Generate(scene.Doc, request));
            Assert.Equal("The envelope was completely trimmed away! Check your limits and angles.", error.Message);
            Assert.Empty(new FilteredElementCollector(scene.Doc).OfClass(typeof(DirectShape)).ToElements());
        }
    }

    [Fact]
    public void AStepRuleThatSplitsTheEnvelopeInTwoKeepsBothParts()
    {
        // Two 10 m squares joined by a 2 m neck: QDC allows nothing within 1.5 m of a line, so the
        // envelope is two lumps. Cutting it to the Toposolid leaves the base under the terrain as a
        // third lump, and only that one goes.
        var scene = new Scene();
        scene.AddTerrain(0, 0, 40, 30, Sloped);
        var site = new[] { (5.0, 5.0), (15.0, 5.0), (15.0, 9.0), (25.0, 9.0), (25.0, 5.0), (35.0, 5.0), (35.0, 15.0), (25.0, 15.0), (25.0, 11.0), (15.0, 11.0), (15.0, 15.0), (5.0, 15.0) };

        var result = IxnenoEngine.Generate(scene.Doc, Request(scene, scene.AddLines(true, site), false, RuleCatalog.QldRule));

        var solid = ShapeSolid(scene, result);
        Assert.Equal(2, SolidUtils.SplitVolumes(solid).Count);
        AssertEnvelope(site, (x, y) => Column(solid, x, y), Sloped, (x, y) => Scene.ExpectedTop(site, i => Qdc, 1.5, true, Sloped, MaxHeight, x, y));
    }

    // ------------------------------------------------------------------ the request, as the dashboard makes it

    private static IxnenoRequest Request(Scene scene, List<Curve> lines, bool planes, params string[] rules) =>
        Request(scene, lines, planes, null, rules);

    private static IxnenoRequest Request(Scene scene, List<Curve> lines, bool planes, ElementId basePlane, params string[] rules)
    {
        // Picking: the lines arranged end to end, one row each, with its rule chosen.
        var curves = BoundaryCurves.Arrange(lines, out bool closed);
        var rows = curves.Select((c, i) => new SegmentRow(i, c) { Rule = rules[i % rules.Length] }).ToList();
        // TryBuildRequest: a closed loop ticks and locks Max height; the plane thickness is the
        // dashboard's default, and the colour, transparency and category are left at the request's
        // own (0, 160, 213; 50 %; Mass). Edges are not overridden, so their colour is unused.
        var request = new IxnenoRequest { ApplyMaxHeight = true, MaxHeightMetres = MaxHeight };
        Scene.AddSegments(request, rows);
        request.IsClosedLoop = closed && rows.Count > 1;
        Assert.True(request.IsClosedLoop);
        request.SurfacesOnly = planes;
        request.PlaneThicknessMm = 0.5;
        // Generate's caller: the probe finds the Toposolids under the lines, or the user chooses a base plane.
        Assert.Equal(basePlane == null, scene.Probe(request, basePlane: basePlane).HasTerrain);
        return request;
    }

    // ------------------------------------------------------------------ reading the result

    private static Solid ShapeSolid(Scene scene, IxnenoResult result) =>
        Assert.IsType<Solid>(Assert.Single(scene.Doc.GetElement(result.ElementId).get_Geometry(new Options())));

    /// <summary>Lowest and highest point (m) of the solid on the vertical line over (x, y), or null.</summary>
    private static (double? Bottom, double Top)? Column(Solid solid, double x, double y)
    {
        var hits = solid.IntersectWithCurve(Line.CreateBound(Scene.M(x, y, -200), Scene.M(x, y, 200)), new SolidCurveIntersectionOptions());
        if (hits.SegmentCount == 0) return null;
        var z = Enumerable.Range(0, hits.SegmentCount).SelectMany(i => new[] { hits.GetCurveSegment(i).GetEndPoint(0).Z, hits.GetCurveSegment(i).GetEndPoint(1).Z }).ToList();
        return (z.Min() / Ft, z.Max() / Ft);
    }

    /// <summary>
    /// Over a 1 m grid inside the loop (a quarter metre off the lines), the column is the expected top
    /// down to the ground, or absent where the rule allows nothing.
    /// </summary>
    private static void AssertEnvelope((double X, double Y)[] loop, Func<double, double, (double? Bottom, double Top)?> column,
        Func<double, double, double> ground, Func<double, double, double> expected)
    {
        var wrong = new List<string>();
        for (double x = loop.Min(p => p.X) + 0.25; x < loop.Max(p => p.X); x += 1)
            for (double y = loop.Min(p => p.Y) + 0.25; y < loop.Max(p => p.Y); y += 1)
            {
                if (!Scene.Inside(loop, x, y)) continue;
                double g = ground(x, y), e = expected(x, y);
                var c = column(x, y);
                bool ok = e <= g + Tol
                    ? c == null
                    : c != null && Math.Abs(c.Value.Top - e) <= Tol && (c.Value.Bottom == null || Math.Abs(c.Value.Bottom.Value - g) <= Tol);
                if (!ok) wrong.Add($"({x}, {y}): {(c == null ? "nothing" : $"{c.Value.Bottom:0.00}..{c.Value.Top:0.00}")}, expected {(e <= g + Tol ? "nothing" : $"{g:0.00}..{e:0.00}")}");
            }
        Assert.Empty(wrong);
    }
}
