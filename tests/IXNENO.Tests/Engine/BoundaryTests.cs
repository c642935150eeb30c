using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXNENO.Tool.Engine;
using IXNENO.Tool.Models;
using Xunit;

namespace IXNENO.Tests.Engine;

/// <summary>The boundary as the dashboard's Pick Boundary Lines takes it, and the tidy-up Generate gives it.</summary>
public class BoundaryTests
{
    [Fact]
    public void SelectedLines_AreTakenInOrderEndToEnd_AndANearlySquareCornerIsSquaredAndReported()
    {
        var s = new Scene();
        // A 30 x 20 m loop whose west line leans 10 mm over its 20 m (0.03°), drawn out of order,
        // two lines against the run.
        s.AddLines(false, (30, 0), (30, 20));
        s.AddLines(false, (0, 0), (30, 0));
        s.AddLines(false, (0.01, 20), (30, 20));
        s.AddLines(false, (0, 0), (0.01, 20));
        var ui = new UIDocument(s.Doc);
        ui.Selection.SetElementIds(new FilteredElementCollector(s.Doc).OfClass(typeof(ModelCurve)).ToElementIds());

        var curves = BoundaryCurves.ExtractFromSelection(ui);
        Assert.Equal(4, curves.Count);
        var ordered = BoundaryCurves.Arrange(curves, out bool closed);
        Assert.True(closed);
        for (int i = 0; i < 4; i++)
            Assert.True(ordered[i].GetEndPoint(1).DistanceTo(ordered[(i + 1) % 4].GetEndPoint(0)) < BoundaryCurves.JoinTolerance);
        BoundaryCurves.Arrange(curves.Skip(1).ToList(), out bool threeClosed);
        Assert.False(threeClosed);

        // The rows the dashboard makes of them, on their default rule.
        var request = new IxnenoRequest { MaxHeightMetres = 10 };
        Scene.AddSegments(request, ordered.Select((c, i) => new SegmentRow(i, c)));
        var tidy = BoundaryTidy.Clean(request.Segments, closed, out var report);

        // The west line turns upright about its midpoint (x = 5 mm): its two corners move 5 mm each.
        var west = tidy.Select(t => t.Curve).Single(c => c.GetEndPoint(0).X < 1 && c.GetEndPoint(1).X < 1);
        Assert.Equal(0.005 * Scene.FeetPerMetre, west.GetEndPoint(0).X, 9);
        Assert.Equal(0.005 * Scene.FeetPerMetre, west.GetEndPoint(1).X, 9);
        Assert.Equal(2, report.MovedCorners);
        Assert.Equal(5, report.MaxMoveMm, 6);
        Assert.Empty(report.NearMisses);
    }

    // A long, nearly square corner whose new meeting point lies 0.15 ft from the drawn corner, past
    // the 0.1 ft move limit: the corner is left as drawn, so the two lines still meet.
    [Fact]
    public void ACornerTooFarToMoveIsLeftAsDrawn()
    {
        var result = BoundaryMath.Clean(new[]
        {
            new BoundaryMath.Seg(-200, 0, 100, 0, true),
            new BoundaryMath.Seg(100, 0, 100.3, 200, true),
        }, false);

        Assert.Equal((1, 0), (result.SkippedCorners, result.MovedCorners));
        Assert.Equal((100.0, 0.0), (result.Ends[0][2], result.Ends[0][3]));
        Assert.Equal((100.0, 0.0), (result.Ends[1][0], result.Ends[1][1]));
    }
}
