using IXNENO.Tool.Models;
using Xunit;
using static IXNENO.Tests.Rules.UserRulesScope;

namespace IXNENO.Tests.Rules;

public sealed class StepProfileTests
{
    // Job: the Queensland rule as its source reads it: 1.5 m up to 4.5 m, 2 m up to 7.5 m, then
    // 0.5 m more for every 3 m or part of it (10.5 m, then 12 m is part of the next band).
    [Fact]
    public void QueenslandRuleValidatesOutlinesAndSummarises()
    {
        var q = RuleCatalog.Find(RuleCatalog.QldRule).Steps;
        Assert.True(q.Validate(out var error), error);
        Assert.Equal("(1.5,0) (1.5,4.5) (2,4.5) (2,7.5) (2.5,7.5) (2.5,10.5) (3,10.5) (3,12)", Pts(q.Outline(12)));
        Assert.Equal("to 4.5 m: 1.5 m  ·  to 7.5 m: 2 m  ·  then +0.5 m every 3 m", q.Summary());
    }

    [Theory]
    [InlineData("S4:1 S4:2", 0, "Row 2: the height (4 m) must be above the previous row (4 m).")]
    [InlineData("S0:1", 0, "Row 1: the height (0 m) must be above the previous row (0 m).")]
    [InlineData("S4:1 R3:0.5 S8:2", 0, "Row 2: a Repeat row must be the last row.")]
    [InlineData("R3:0.5", 0, "Start with a Step row: a Repeat row needs a step before it.")]
    [InlineData("S4:1 R0.05:0.5", 0, "Row 2: 'every' must be at least 0.1 m.")]
    [InlineData("S4:1 S6:-1", 0, "Row 2: the setback cannot be negative.")]
    [InlineData("S4:201", 0, "Row 1: the setback is unreasonably large.")]
    [InlineData("S1001:1", 0, "Row 1: the height is unreasonably large.")]
    [InlineData("S4:NaN", 0, "Row 1: a value is not a number.")]
    [InlineData("", 0, "Add at least one row.")]
    [InlineData("S4:1", -0.5, "The setback cannot be negative.")]
    [InlineData("S4:1", double.NaN, "The setback cannot be negative.")]
    [InlineData("S4:1", 201, "The setback is unreasonably large.")]
    [InlineData("L4:1 S6:2 R0.1:0.5", 0, null)]   // a slope may come first; 'every' 0.1 m is allowed
    public void ValidateRefusesBadRows(string rows, double offset, string? expected)
    {
        Assert.Equal(expected == null, Profile(rows, offset).Validate(out var error));
        Assert.Equal(expected, error);
    }

    [Theory]
    [InlineData(40, null)]
    [InlineData(41, "A rule can have at most 40 rows.")]
    public void ValidateLimitsTheRowCount(int count, string? expected)
    {
        var p = new StepProfile(Enumerable.Range(1, count).Select(i => new StepRow(StepKind.Step, i, 1)));
        Assert.Equal(expected == null, p.Validate(out var error));
        Assert.Equal(expected, error);
    }

    [Theory]
    // A slope cut at zTop ends part-way: (4 - 2) / (6 - 2) = 0.5 of the way from 1 m to 3 m.
    [InlineData("S2:1 L6:3", 0, 4, "(1,0) (1,2) (2,4)")]
    // A repeat adds its value, then rises its length, clipped at zTop.
    [InlineData("S2:1 R0.6:1", 0, 3.2, "(1,0) (1,2) (2,2) (2,2.6) (3,2.6) (3,3.2)")]
    // The offset goes under every row; a first slope starts at the bare offset.
    [InlineData("L4:2 S6:2", 0.5, 8, "(0.5,0) (2.5,4) (2.5,6) (2.5,8)")]
    [InlineData("S2:1", 0, 0, "")]
    public void OutlineClimbsTheRows(string rows, double offset, double zTop, string expected)
        => Assert.Equal(expected, Pts(Profile(rows, offset).Outline(zTop)));

    // Folding adds the offset to Step and Slope values (a Repeat adds to where it has reached),
    // so the outline does not move; a first Slope starts at the bare offset, so it keeps it.
    [Theory]
    [InlineData("S1:1 L3:2 R1:0.5", 0.0, "S1:1.5 L3:2.5 R1:0.5")]
    [InlineData("L4:2 S6:2", 0.5, "L4:2 S6:2")]
    public void FoldOffsetKeepsTheOutline(string rows, double offset, string folded)
    {
        var p = Profile(rows, 0.5);
        var before = Pts(p.Outline(6));
        p.FoldOffset();
        Assert.Equal((offset, folded), (p.Offset, Spec(p)));
        Assert.Equal(before, Pts(p.Outline(6)));
    }

    [Fact]
    public void SummaryListsTheSetbackThenTheRows()
        => Assert.Equal("setback 0.5 m  ·  slope to 3 m: 2 m  ·  to 4.25 m: 2.5 m",
                        Profile("L3:2 S4.25:2.5", 0.5).Summary());
}
