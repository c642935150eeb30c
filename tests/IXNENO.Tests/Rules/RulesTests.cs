using IXNENO.Tool.Models;
using Xunit;
using static IXNENO.Tests.Rules.UserRulesScope;

namespace IXNENO.Tests.Rules;

[Collection(RulesCollection.Name)]
public sealed class RulesTests : UserRulesScope
{
    // Job: the built-in rules are listed, their numbers match back to their names, and
    // IXNENO Standard (2.5 m then 45°) under a 10 m cap climbs 7.5 m over 7.5 m.
    [Fact]
    public void BuiltInRulesAreListedMatchBackAndTraceTheEnvelope()
    {
        RuleCatalog.LoadUser(Dir);   // no folder: no user rules
        Assert.Equal(new[] { "IXNENO Standard", "AHIRB Mixed Housing", "THAB first 20 m", "THAB beyond 20 m",
                             "QDC MP1.1 side/rear", "Stepped (custom)", "Custom" }, RuleCatalog.NamesFor());
        foreach (var name in IxnenoRules.Names.Where(n => n != IxnenoRules.Custom))
        {
            var p = RuleCatalog.Find(name).Numbers;
            Assert.Equal(name, IxnenoRules.Match(p.Vertical, p.Offset, p.Angle, p.Rise, p.Angle2));
        }
        var std = RuleCatalog.Find(IxnenoRules.Ixneno).Numbers;
        Assert.Equal("(0,2.5) (7.5,10)", Pts(IxnenoRules.Walk(std.Vertical, std.Offset, std.Angle, std.Rise, std.Angle2, 10, 300)));
    }

    // IXNENO Standard takes any of 2.5/3 m with 35/45/55°; the other rules need every number.
    [Theory]
    [InlineData(3, 0, 55, 0, 0, "IXNENO Standard")]
    [InlineData(2.5, 0, 50, 0, 0, "Custom")]
    [InlineData(2.5, 0, 45, 1, 45, "Custom")]
    [InlineData(3.6, 1, 73.3, 3.3, 0, "Custom")]
    [InlineData(8, 1, 60, 0, 0, "Custom")]
    public void MatchNamesOnlyAWholeRule(double v, double offset, double angle, double rise, double angle2, string expected)
        => Assert.Equal(expected, IxnenoRules.Match(v, offset, angle, rise, angle2));

    // Points worked out from the rule: flat across the offset, then each stage climbs at its angle
    // (run = rise / tan angle) until its rise, the cap or dMax.
    [Theory]
    // AHIRB: 1 m flat, 3.3 m at 73.3° (run 3.3 / tan 73.3° = 0.990), then 45° from 6.9 m to 20 m.
    [InlineData(3.6, 1, 73.3, 3.3, 45, 20, 300, "(0,3.6) (1,3.6) (1.99,6.9) (15.09,20)")]
    [InlineData(2.5, 0, 45, 3, 0, 10, 300, "(0,2.5) (7.5,10)")]              // rise without angle2: one stage
    [InlineData(12, 0, 45, 0, 0, 10, 300, "(0,10)")]                        // starts at the cap
    [InlineData(-1, 0, 45, 0, 0, 5, 300, "(0,0) (5,5)")]                    // negative vertical from 0
    [InlineData(2, 0, 90, 3, 45, 10, 300, "(0,2) (0,5) (5,10)")]            // vertical stage up its rise
    [InlineData(2, 0, 90, 0, 0, double.PositiveInfinity, 300, "(0,2) (0,302)")] // uncapped vertical: 300
    [InlineData(2.5, 2, 0, 0, 0, 10, 50, "(0,2.5) (2,2.5) (50,2.5)")]       // flat stage runs to dMax
    [InlineData(2.5, 0, 45, 0, 0, 10, 5, "(0,2.5) (5,7.5)")]                // dMax cuts the slope
    [InlineData(2.5, 8, 45, 0, 0, 10, 5, "(0,2.5) (5,2.5)")]                // dMax cuts the offset
    public void WalkTracesEachStage(double v, double offset, double angle, double rise, double angle2,
                                    double zCap, double dMax, string expected)
        => Assert.Equal(expected, Pts(IxnenoRules.Walk(v, offset, angle, rise, angle2, zCap, dMax)));

    // The region reaches 30 m above the maximum height and closes behind the line at -1.
    [Theory]
    [InlineData(300, "(-1,2.5) (0,2.5) (37.5,40) (-1,40)")]
    [InlineData(5, "(-1,2.5) (0,2.5) (5,7.5) (5,40) (-1,40)")]   // cut by dMax: rises to the top
    public void WedgePolygonClosesAboveTheMaximum(double dMax, string expected)
        => Assert.Equal(expected, Pts(IxnenoRules.WedgePolygon(2.5, 0, 45, 0, 0, 10, dMax)));

    [Theory]
    [InlineData(2.5, 10.0, 20, "(0,0) (0,2.5) (7.5,10) (20,10)")]   // flat at the maximum out to dFar
    [InlineData(2.5, 10.0, 5, "(0,0) (0,2.5) (5,7.5)")]             // dFar first: no flat part
    [InlineData(2.5, null, 400, "(0,0) (0,2.5) (150,152.5)")]       // no maximum: at most 150 m out
    [InlineData(0, 10.0, 20, "(0,0) (10,10) (20,10)")]              // ground start not repeated
    public void SurfaceProfileStartsOnTheGround(double v, double? maxHeight, double dFar, string expected)
        => Assert.Equal(expected, Pts(IxnenoRules.SurfaceProfile(v, 0, 45, 0, 0, maxHeight, dFar)));

    [Theory]
    [InlineData("THAB first 20 m", "MaxHeight", 16, true)]
    [InlineData("THAB first 20 m", "MaxHeight", 12, false)]
    [InlineData("THAB first 20 m", "Offset", 2, false)]
    [InlineData("THAB beyond 20 m", "Offset", 2, true)]
    [InlineData("AHIRB Mixed Housing", "Angle2", 45, true)]
    [InlineData("Custom", "Vertical", 3, true)]
    [InlineData("Custom", "Rise", 1, false)]
    public void IsStandardComparesWithTheRule(string rule, string column, double value, bool expected)
        => Assert.Equal(expected, IxnenoRules.IsStandard(rule, column, value));

    // Built-in stepped rules are found by their rows, except the "Stepped (custom)" starter.
    [Theory]
    [InlineData("S4.5:1.5 S7.5:2 R3:0.5", "QDC MP1.1 side/rear")]
    [InlineData("S4.5:1.5 S7.5:2", null)]
    [InlineData("S10:2", null)]
    public void MatchSteppedNamesBuiltInProfiles(string rows, string? expected)
    {
        RuleCatalog.LoadUser(Dir);
        Assert.Equal(expected, RuleCatalog.MatchStepped(Profile(rows)));
    }
}
