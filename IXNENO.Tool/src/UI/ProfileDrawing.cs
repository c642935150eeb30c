/*
 * Draws a height profile onto a WPF canvas, rebuilding it from scratch on every call. Draw clears
 * the canvas and scales distance and height from the points into canvas pixels. It then stacks the
 * drawing in layers: the ground band, a tinted body under the profile, dashed level and distance
 * guides, the vertical line at distance 0 and the profile polyline. After those come the height
 * and distance dimension chains, angle arcs and footer text. Most labels share one list of
 * occupied boxes, so a label that would overlap an earlier one is dropped, and the order of calls
 * decides which text survives. Sizes come from ActualWidth and ActualHeight, so the host has to
 * call Draw again after a resize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.UI;

/// <summary>
/// The section drawing that responds to how you take the line: it draws construction lines and angle
/// text for slope rules, tread and riser lines for staircase rules, and an optional note under the drawing.
/// </summary>
internal static class ProfileDrawing
{
    private static readonly Brush Dark = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    private static readonly Brush Grey = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
    private static readonly Brush Light = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xE4));
    private const double Eps = 1e-6;
    private static readonly DoubleCollection Dash = new DoubleCollection { 4, 3 };

    /// <summary>
    /// Formats with up to two decimals in invariant culture, so 3 gives "3", 2.5 gives "2.5" and
    /// 1.456 gives "1.46".
    /// </summary>
    private static string Format(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static Line Ln(double x1, double y1, double x2, double y2, Brush b, double t = 1, DoubleCollection dash = null)
    {
        var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = t, SnapsToDevicePixels = true };
        if (dash != null) l.StrokeDashArray = dash;
        return l;
    }

    /// <summary>
    /// Measures the text and centres it on (cx, cy), then grows its box by 1.5 px on each side.
    /// With a placed list, it returns null and adds nothing when the grown box hits an earlier one.
    /// A null list skips the check and reserves no space.
    /// </summary>
    private static TextBlock Label(Canvas c, string s, double cx, double cy, Brush b,
                                   List<Rect> placed, double size = 10, bool bold = false, bool rotate = false)
    {
        var tb = new TextBlock { Text = s, Foreground = b, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = tb.DesiredSize.Width, hh = tb.DesiredSize.Height;
        // A rotated label is turned a quarter turn, so its footprint swaps width and height.
        Rect box = rotate ? new Rect(cx - hh / 2, cy - w / 2, hh, w) : new Rect(cx - w / 2, cy - hh / 2, w, hh);
        var grown = new Rect(box.X - 1.5, box.Y - 1.5, box.Width + 3, box.Height + 3);
        if (placed != null)
        {
            if (placed.Any(r => r.IntersectsWith(grown))) return null;
            placed.Add(grown);
        }
        Canvas.SetLeft(tb, cx - w / 2);
        Canvas.SetTop(tb, cy - hh / 2);
        // Rotating about the text's own centre keeps that centre at (cx, cy), matching the swapped
        // box.
        if (rotate) tb.RenderTransform = new RotateTransform(-90, w / 2, hh / 2);
        c.Children.Add(tb);
        return tb;
    }

    private static double TextWidth(string s, double size = 10, bool bold = false)
    {
        var tb = new TextBlock { Text = s, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return tb.DesiredSize.Width;
    }

    /// <summary>
    /// A dimension tick is an 8 px diagonal slash centred on the point.
    /// </summary>
    private static Line Tick(double x, double y) => Ln(x - 4, y + 4, x + 4, y - 4, Dark, 1.2);

    public static void Draw(Canvas canvas, IList<ProfilePoint> line, double zTop, Color accent,
                            string note = null, bool allowStretch = false)
    {
        canvas.Children.Clear();
        double W = canvas.ActualWidth, H = canvas.ActualHeight;
        // Returns with an empty canvas when the canvas is too small, there are fewer than two
        // points or zTop is not positive; the last check also keeps the division by zTop below
        // valid.
        if (W < 150 || H < 130 || line == null || line.Count < 2 || zTop <= 0) return;

        // Points are used in the order given, and the body, the polyline and the segment pairs all
        // rely on that order.
        var points = line.ToList();
        var rule = points.ToList();
        // When the last two points both sit at zTop, the copy used for levels and stops drops the
        // final one, so the flat end at maximum height adds no extra distance stop.
        if (rule.Count >= 3)
            if (Math.Abs(rule[rule.Count - 1].Z - zTop) < Eps)
            {
                if (Math.Abs(rule[rule.Count - 2].Z - zTop) < Eps)
                    rule.RemoveAt(rule.Count - 1);
            }

        // True when any pair of consecutive points rises in both distance and height; stretching
        // is then refused, so the drawn slopes keep the angles that are written on them.
        bool stepped = false;
        for (int i = 0; i + 1 < points.Count; i++)
            if (points[i + 1].D - points[i].D > Eps && points[i + 1].Z - points[i].Z > Eps)
            {
                stepped = true;
                break;
            }

        // Example: a furthest distance of 10 gives dMax 11.3 and back max(1.356, 0.4), so the view
        // starts 1.356 before the line at 0.
        double dMax = Math.Max(points.Max(p => p.D), 1) * 1.1 + 0.3;
        double back = Math.Max(dMax * 0.12, 0.4);
        double dMin = -back;
        // Reserves 112 px on the left for the height axis and its labels, 14 px on the right, 30
        // px at the top and 74 px at the bottom for the ground band and distance chain. The
        // !(scale > 0) test also catches NaN.
        double scale = Math.Min((W - 112 - 14) / (dMax - dMin), (H - 30 - 74) / zTop);
        if (!(scale > 0) || double.IsInfinity(scale)) return;
        // Horizontal scale may grow to three times the vertical one, capped by the available
        // width. More than 5% of stretch turns on the footer note.
        double sx = allowStretch && !stepped ? Math.Min((W - 112 - 14) / (dMax - dMin), scale * 3) : scale;
        bool widthStretched = sx > scale * 1.05;
        // Centres the drawing in any leftover width. Y flips height so that ground sits 74 px
        // above the bottom edge.
        double x0 = 112 + Math.Max(0, (W - 112 - 14 - (dMax - dMin) * sx) / 2);
        double X(double u) => x0 + (u - dMin) * sx;
        double Y(double v) => H - 74 - v * scale;

        // The height chain runs 30 px left of the drawing, and the distance chain 34 px below
        // ground.
        double xt = x0 - 30, tick = Y(0) + 34;
        const double xMteReserve = 56;
        var placed = new List<Rect>();
        var fill = new SolidColorBrush(Color.FromArgb(70, accent.R, accent.G, accent.B));
        var strong = new SolidColorBrush(accent);

        var ground = new System.Windows.Shapes.Rectangle
        {
            Width = (dMax - dMin) * sx,
            Height = 68,
            Fill = Light
        };
        Canvas.SetLeft(ground, X(dMin));
        Canvas.SetTop(ground, Y(0));
        canvas.Children.Add(ground);
        canvas.Children.Add(Ln(X(dMin), Y(0), X(dMax), Y(0), Dark, 2.5));

        var body = new System.Windows.Shapes.Polygon { Fill = fill };
        foreach (var p in points) body.Points.Add(new Point(X(p.D), Y(p.Z)));
        // Closes the body along the last height to the right edge, then down to ground; the
        // polygon closes itself back to the first point.
        body.Points.Add(new Point(X(dMax), Y(points[points.Count - 1].Z)));
        body.Points.Add(new Point(X(dMax), Y(0)));
        canvas.Children.Add(body);

        // Collects distinct heights from 0 up to zTop in rising order; zTop is always included and
        // anything above it is left out.
        var levels = new List<double> { 0 };
        foreach (var z in rule.Select(p => p.Z).Concat(new[] { zTop }).OrderBy(v => v))
            if (z > levels[levels.Count - 1] + Eps && z <= zTop + Eps) levels.Add(z);

        // Only rising segments at least 20 px long on screen get an angle. The pitch comes from
        // the real du and dv, so stretching never changes it.
        var segs = new List<(ProfilePoint a, ProfilePoint b, double pitch, double len)>();
        for (int i = 0; i + 1 < points.Count; i++)
        {
            var a = points[i]; var b = points[i + 1];
            double du = b.D - a.D, dv = b.Z - a.Z;
            if (du <= Eps || dv <= Eps) continue;
            double sl = Math.Sqrt(Math.Pow(du * sx, 2) + Math.Pow(dv * scale, 2));
            if (sl < 20) continue;
            segs.Add((a, b, Math.Atan2(dv, du) * 180 / Math.PI, sl));
        }

        foreach (double z in levels)
        {
            double yv = Y(z);
            var rowPts = rule.Where(p => Math.Abs(p.Z - z) < Eps).ToList();
            double rowEnd = double.NaN;
            if (rowPts.Count > 0) rowEnd = X(rowPts.Min(p => p.D));
            if (Math.Abs(z - zTop) < Eps) rowEnd = X(dMax);
            // A slope starting at this level extends the dashed guide at least 70 px along it (or
            // its full length if shorter), giving the angle arc a baseline.
            foreach (var s in segs.Where(q => Math.Abs(q.a.Z - z) < Eps))
                rowEnd = double.IsNaN(rowEnd) ? X(s.a.D) + Math.Min(s.len, 70) : Math.Max(rowEnd, X(s.a.D) + Math.Min(s.len, 70) + 4);

            canvas.Children.Add(Ln(xMteReserve, yv, xt + 8, yv, Grey, 0.8));
            // The dashed part is drawn only if it reaches more than 10 px past the height axis,
            // and never past the right edge.
            if (!double.IsNaN(rowEnd) && rowEnd > xt + 10)
                canvas.Children.Add(Ln(xt + 8, yv, Math.Min(rowEnd, X(dMax)), yv, Grey, 1, Dash));
        }

        var dStops = new List<double> { 0 };
        foreach (double d in rule.Select(p => p.D).Where(d => d > Eps).OrderBy(v => v))
            if (d > dStops[dStops.Count - 1] + Eps) dStops.Add(d);
        foreach (double d in dStops.Skip(1))
        {
            // Each distance stop drops a dashed guide from the lowest rule point at that distance
            // down past the distance chain.
            double z = rule.Where(p => Math.Abs(p.D - d) < Eps).Select(p => p.Z).Min();
            canvas.Children.Add(Ln(X(d), Y(z), X(d), tick + 12, Grey, 1, Dash));
        }

        canvas.Children.Add(Ln(X(0), Y(zTop), X(0), tick + 12, Dark, 2.5, new DoubleCollection { 8, 2, 1.5, 2 }));
        Label(canvas, "line you drew", X(0), Y(zTop) - 15, Dark, null, 10, bold: true);

        var lineStrong = new Polyline { Stroke = strong, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Miter };
        foreach (var p in points) lineStrong.Points.Add(new Point(X(p.D), Y(p.Z)));
        canvas.Children.Add(lineStrong);

        if (levels.Count > 1)
        {
            canvas.Children.Add(Ln(xt, Y(levels[levels.Count - 1]), xt, Y(0), Dark));
            foreach (double z in levels) canvas.Children.Add(Tick(xt, Y(z)));
        }

        // Height labels claim space first, then the height steps, distances and angles; later ones
        // lose any overlap.
        Label(canvas, "0", 22, Y(0), Grey, placed);
        foreach (double z in levels.Skip(1))
            Label(canvas, Format(z) + " m", xMteReserve - 28, Y(z), Grey, placed);

        for (int i = 0; i + 1 < levels.Count; i++)
        {
            double above = levels[i + 1], below = levels[i];
            string t = Format(above - below) + " m";
            // A step is left unlabelled when its span is under the bold text width plus 8 px.
            if ((above - below) * scale < TextWidth(t, 10, true) + 8) continue;
            Label(canvas, t, xt - 12, (Y(below) + Y(above)) / 2, Dark, placed, 10, bold: true, rotate: true);
        }

        var ds = new List<double> { 0 };
        foreach (double d in rule.Select(p => p.D).Where(d => d > Eps).OrderBy(v => v))
            if (d > ds[ds.Count - 1] + Eps) ds.Add(d);
        if (ds.Count > 1)
        {
            canvas.Children.Add(Ln(X(0), tick, X(ds[ds.Count - 1]), tick, Dark));
            foreach (double d in ds) canvas.Children.Add(Tick(X(d), tick));
            for (int i = 0; i + 1 < ds.Count; i++)
            {
                string t = Format(ds[i + 1] - ds[i]) + " m";
                if ((ds[i + 1] - ds[i]) * sx < TextWidth(t, 10, true) + 8) continue;
                Label(canvas, t, (X(ds[i]) + X(ds[i + 1])) / 2, tick - 9, Dark, placed, 10, bold: true);
            }
        }

        foreach (var s in segs)
        {
            double ax = X(s.a.D), v0 = Y(s.a.Z);
            // The arc radius is 36 px or 55% of the segment, whichever is less, drawn in 16 steps;
            // a 45° pitch gives steps of 2.8125°.
            double r = Math.Min(36, s.len * 0.55);
            var arc = new Polyline { Stroke = Dark, StrokeThickness = 1 };
            for (int k = 0; k <= 16; k++)
            {
                double ang = s.pitch * k / 16 * Math.PI / 180;
                arc.Points.Add(new Point(ax + r * Math.Cos(ang), v0 - r * Math.Sin(ang)));
            }
            canvas.Children.Add(arc);
            double mid = Math.Min(s.pitch / 2, 30) * Math.PI / 180;
            var t = Format(Math.Round(s.pitch, 2)) + "°";
            double tw = TextWidth(t, 10, true);
            // The text sits outside the arc at half the pitch (at most 30°), shifted right by half
            // its width so it starts beside the arc.
            Label(canvas, t, ax + (r + 6) * Math.Cos(mid) + tw / 2 + 2, v0 - (r + 6) * Math.Sin(mid) - 4, Dark, placed, 10, bold: true);
        }

        // The closing labels pass no list, so they are always drawn and reserve nothing.
        Label(canvas, "max height " + Format(zTop) + " m", X(dMax) - 46, Y(zTop) - 9, Grey, null);
        Label(canvas, "inside the site →", X(dMax) - 52, Y(0) + 56, Grey, null);
        if (widthStretched) Label(canvas, "width stretched to fit", 64, H - 9, Grey, null, 9);
        if (!string.IsNullOrEmpty(note)) Label(canvas, note, 64, widthStretched ? H - 21 : H - 9, Grey, null, 9);
    }
}
