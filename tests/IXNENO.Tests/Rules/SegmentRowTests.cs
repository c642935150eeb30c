using Autodesk.Revit.DB;
using IXNENO.Tool.Models;
using Xunit;

namespace IXNENO.Tests.Rules;

[Collection(RulesCollection.Name)]
public sealed class SegmentRowTests : UserRulesScope
{
    static SegmentRow NewRow() => new(0, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)));

    static string Numbers(SegmentRow r) => $"{r.VerticalHeight} {r.Offset} {r.Angle} {r.Rise} {r.Angle2}";

    void SaveUserRules(params RuleDef[] rules)
    {
        foreach (var r in rules) Assert.True(RuleCatalog.SaveUser(r, out var e, out _, Dir), e);
        RuleCatalog.LoadUser(Dir);
    }

    static RuleDef Sloping(string name, double v, double angle) => new()
    { Name = name, Numbers = new IxnenoRules.Preset { Vertical = v, Angle = angle } };

    // Job: choosing THAB first 20 m loads 8 m and 60°; a 2 m offset makes it THAB beyond 20 m;
    // an angle no rule has makes it Custom.
    [Fact]
    public void ChoosingARuleLoadsItsNumbersAndEditsRenameTheRow()
    {
        RuleCatalog.LoadUser(Dir);
        var row = NewRow();
        row.Rule = IxnenoRules.ThabFirst20m;
        Assert.Equal("8.00 0.00 60 0.00 0", Numbers(row));
        row.Offset = "2";
        Assert.Equal(IxnenoRules.ThabBeyond20m, row.Rule);
        row.Angle = "50";
        Assert.Equal(IxnenoRules.Custom, row.Rule);
    }

    // A stepped rule brings a copy of its steps; the maximum height is not a rule number, but
    // any of the five numbers drops the steps and names the row from the numbers.
    [Fact]
    public void ASteppedRuleIsCopiedAndANumberEditDropsIt()
    {
        RuleCatalog.LoadUser(Dir);
        var row = NewRow();
        row.Rule = RuleCatalog.QldRule;
        var catalogue = RuleCatalog.Find(RuleCatalog.QldRule).Steps;
        Assert.True(row.Steps.ValueEquals(catalogue));
        row.Steps.Rows[0].Value = 9;
        Assert.Equal(1.5, catalogue.Rows[0].Value);

        row.MaxHeight = "16";
        Assert.Equal((true, RuleCatalog.QldRule, true), (row.IsStepped, row.Rule, row.MaxHeightStd));
        row.VerticalHeight = "3";
        Assert.Equal((false, IxnenoRules.Ixneno), (row.IsStepped, row.Rule));
    }

    // Numbers are matched against the built-in rules first, then the user's, else Custom.
    [Fact]
    public void EditsMatchBuiltInRulesBeforeUserRules()
    {
        SaveUserRules(Sloping("Site slope", 4, 40), Sloping("My THAB", 8, 60));
        var row = NewRow();
        row.VerticalHeight = "4";
        Assert.Equal(IxnenoRules.Custom, row.Rule);
        row.Angle = "40";
        Assert.Equal("Site slope", row.Rule);

        row.Rule = "My THAB";
        Assert.Equal(("My THAB", "8.00 0.00 60 0.00 0"), (row.Rule, Numbers(row)));
        row.Rise = "0";
        Assert.Equal(IxnenoRules.ThabFirst20m, row.Rule);
    }

    // An unknown name reads as Custom and drops the steps, keeping the numbers; null changes nothing.
    [Theory]
    [InlineData("Nobody's rule", "Custom", false)]
    [InlineData(null, "QDC MP1.1 side/rear", true)]
    public void UnknownOrNullNamesKeepTheNumbers(string? name, string expected, bool stepped)
    {
        RuleCatalog.LoadUser(Dir);
        var row = NewRow();
        row.Rule = RuleCatalog.QldRule;
        row.Rule = name;
        Assert.Equal((expected, stepped, "2.50 0.00 45 0.00 0"), (row.Rule, row.IsStepped, Numbers(row)));
    }

    // Steps from the step editor are named after the rule with those rows, built-in then user.
    [Theory]
    [InlineData("S4.5:1.5 S7.5:2 R3:0.5", "QDC MP1.1 side/rear")]
    [InlineData("S3:1 R1:0.5", "Site steps")]
    [InlineData("S10:2", "Stepped (custom)")]
    public void AppliedStepsTakeTheMatchingName(string rows, string expected)
    {
        SaveUserRules(new RuleDef { Name = "Site steps", Steps = Profile("S3:1 R1:0.5") });
        var row = NewRow();
        row.ApplySteps(Profile(rows));
        Assert.Equal((expected, true), (row.Rule, row.IsStepped));
    }

    [Theory]
    [InlineData("VerticalHeight", "2,5", "2.50")]   // comma decimal
    [InlineData("Offset", "-2", "0.00")]            // negative to 0
    [InlineData("Rise", "1.5x", "1.5x")]            // not yet a number: kept as typed
    [InlineData("Angle", "120", "90")]              // angles clamped to 0-90
    [InlineData("Angle2", "-5", "0")]
    [InlineData("Angle", "33.3333", "33.33")]
    [InlineData("MaxHeight", "0", "10.00")]         // no height: the default
    [InlineData("Definition", "12", "10")]          // definition clamped to 1-10
    [InlineData("Definition", "-4", "1")]
    [InlineData("Definition", "3.5", "1")]          // not a whole number: the default
    public void ValuesAreNormalised(string field, string typed, string expected)
    {
        var row = NewRow();
        switch (field)
        {
            case "VerticalHeight": row.VerticalHeight = typed; break;
            case "Offset": row.Offset = typed; break;
            case "Rise": row.Rise = typed; break;
            case "Angle": row.Angle = typed; break;
            case "Angle2": row.Angle2 = typed; break;
            case "MaxHeight": row.MaxHeight = typed; break;
            default: row.Definition = typed; break;
        }
        var stored = field switch
        {
            "VerticalHeight" => row.VerticalHeight, "Offset" => row.Offset, "Rise" => row.Rise,
            "Angle" => row.Angle, "Angle2" => row.Angle2, "MaxHeight" => row.MaxHeight, _ => row.Definition,
        };
        Assert.Equal(expected, stored);
    }
}
