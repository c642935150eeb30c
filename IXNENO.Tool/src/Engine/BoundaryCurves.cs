/*
 * Gathers boundary curves from the current selection or a fresh pick, then orders them end to end
 * in plan. ExtractFromSelection returns the curves in selection order without joining them.
 * Arrange or SortAndAlign then chain them, reversing any curve that points the wrong way so each
 * one's end meets the next one's start within JoinTolerance. Arrange accepts broken input and
 * reports whether a single closed loop came out, while SortAndAlign requires one and throws
 * otherwise. FlattenToZ stands apart: it rebuilds one curve at a given height.
 */
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using IXNENO.Core.Logging;

namespace IXNENO.Tool.Engine;

/// <summary>
/// Reads boundary lines the user selected in the model, and arranges
/// them into one continuous sequence - closing small gaps caused by
/// imperfect drawing - so a boundary does not have to be perfectly
/// joined to work.
/// </summary>
public static class BoundaryCurves
{
    /// <summary>
    /// How far apart two line ends may be and still count as the same
    /// connection.
    /// </summary>
    public const double JoinTolerance = 0.01; // feet

    /// <summary>
    /// Returns every curve found in the chosen elements' geometry, unjoined and in selection order.
    /// An empty list means the pick was cancelled or no element held curves.
    /// </summary>
    public static List<Curve> ExtractFromSelection(UIDocument uidoc)
    {
        var doc = uidoc.Document;

        // Lines already selected count as though the user had picked each
        // one; only those the boundary filter allows are kept.
        var filter = new BoundaryFilter();
        var prior = uidoc.Selection.GetElementIds();
        // A null selection is treated as empty, and ids whose element no longer resolves are
        // dropped before the filter sees them.
        var ids = (prior ?? new List<ElementId>()).Where(id =>
        {
            var el = doc.GetElement(id);
            return el != null && filter.AllowElement(el);
        }).ToList();

        // Nothing usable was selected: ask the user to pick the lines.
        if (ids.Count == 0)
        {
            try
            {
                // The same filter limits what can be picked, so picked ids need no second check
                // here.
                ids = uidoc.Selection
                           .PickObjects(ObjectType.Element, filter,
                               "Select the boundary lines (a closed loop), then click Finish in the options bar (top left).")
                           .Select(r => r.ElementId).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // The user pressed Esc: report nothing rather than raising,
                // so the command's caller can treat a cancelled pick as the
                // quiet, normal outcome it is.
                return new List<Curve>();
            }
        }

        var curves = new List<Curve>();
        // Default geometry options. An element's geometry may hold bare curves or instances that
        // wrap them, and both are collected below.
        var opts = new Options();
        foreach (var id in ids)
        {
            var geometry = doc.GetElement(id)?.get_Geometry(opts);
            if (geometry is null) { continue; }

            foreach (var obj in geometry)
            {
                if (obj is Curve c) { curves.Add(c); continue; }

                if (obj is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns the instance's curves already placed in model
                    // coordinates, so they line up with bare curves from other elements.
                    foreach (var sub in gi.GetInstanceGeometry())
                        if (sub is Curve sc) { curves.Add(sc); }
                }
            }
        }
        return curves;
    }

    /// <summary>Distance between two points in plan, ignoring height.</summary>
    public static double Distance2D(XYZ a, XYZ b)
    {
        // Height is dropped so ends at different elevations can still join: (0,0,0) and
        // (0.005,0,3) are 0.005 ft apart here, under JoinTolerance.
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Joins the curves into one sequence end to end, closing small gaps.
    /// Works in plan (X/Y) only.
    /// <paramref name="closed"/> reports whether the result is a single
    /// loop whose end is back at its start.
    /// </summary>
    public static List<Curve> Arrange(IList<Curve> curves, out bool closed)
    {
        closed = false;
        var ordered = new List<Curve>();
        if (curves == null || curves.Count == 0) { return ordered; }

        // Greedy chaining: seed a chain with the first unused curve, grow it forward and then
        // backward until nothing more attaches, then start a new chain from what is left. Each
        // chain is appended to ordered after the one before it.
        var remaining = new List<Curve>(curves);
        var chains = 0;
        bool lastClosed = false;

        while (remaining.Count > 0)
        {
            var chain = new List<Curve> { remaining[0] };
            remaining.RemoveAt(0);

            bool grew = true;
            while (grew && remaining.Count > 0)
            {
                grew = false;
                // Each pass rescans from the chain's current end and takes the first match. A
                // curve whose end, rather than its start, touches is reversed so direction stays
                // continuous.
                var end = chain[chain.Count - 1].GetEndPoint(1);
                for (int i = 0; i < remaining.Count; i++)
                {
                    var c = remaining[i];
                    if (Distance2D(c.GetEndPoint(0), end) < JoinTolerance)
                    { chain.Add(c); remaining.RemoveAt(i); grew = true; break; }
                    if (Distance2D(c.GetEndPoint(1), end) < JoinTolerance)
                    { chain.Add(c.CreateReversed()); remaining.RemoveAt(i); grew = true; break; }
                }
            }

            // Grow back the other way too, so lines that sit out of order in
            // the list are still arranged by geometry rather than by the
            // sequence they happen to sit in.
            grew = true;
            while (grew && remaining.Count > 0)
            {
                grew = false;
                // Mirror of the forward pass: a curve whose end meets the chain's start goes in
                // front as it is, and one whose start meets it is reversed first.
                var start = chain[0].GetEndPoint(0);
                for (int i = 0; i < remaining.Count; i++)
                {
                    var c = remaining[i];
                    if (Distance2D(c.GetEndPoint(1), start) < JoinTolerance)
                    { chain.Insert(0, c); remaining.RemoveAt(i); grew = true; break; }
                    if (Distance2D(c.GetEndPoint(0), start) < JoinTolerance)
                    { chain.Insert(0, c.CreateReversed()); remaining.RemoveAt(i); grew = true; break; }
                }
            }

            chains++;
            // A lone curve never counts as closed. Only the latest chain's closure is kept, which
            // matters only when it is the sole chain.
            lastClosed = chain.Count >= 2
                && Distance2D(chain[0].GetEndPoint(0), chain[chain.Count - 1].GetEndPoint(1))
                   < JoinTolerance;
            ordered.AddRange(chain);
        }

        // Example: the four lines of a square give one chain whose ends meet, so closed is true. A
        // square plus one stray line gives two chains and closed is false, though ordered still
        // holds all five.
        closed = chains == 1 && lastClosed;
        return ordered;
    }

    /// <summary>
    /// Arranges the lines into a closed loop: one unbroken chain in
    /// drawing order. Throws when that is not possible, naming what is
    /// wrong rather than returning a broken arrangement.
    /// </summary>
    public static List<Curve> SortAndAlign(IList<Curve> curves)
    {
        // Null or empty input returns an empty list instead of throwing.
        if (curves == null || curves.Count == 0) { return new List<Curve>(); }

        // Work on a copy so the caller's list is untouched if we throw.
        var pool = new List<Curve>(curves);
        var chain = new List<Curve> { pool[0] };
        pool.RemoveAt(0);

        // Growth is forward only. In a true loop every curve is reachable from the seed going one
        // way, so a curve that will not attach means a gap or a separate piece.
        while (pool.Count > 0)
        {
            var end = chain[chain.Count - 1].GetEndPoint(1);
            bool attached = false;
            for (int i = 0; i < pool.Count; i++)
            {
                var c = pool[i];
                if (Distance2D(c.GetEndPoint(0), end) < JoinTolerance)
                { chain.Add(c); pool.RemoveAt(i); attached = true; break; }
                if (Distance2D(c.GetEndPoint(1), end) < JoinTolerance)
                { chain.Add(c.CreateReversed()); pool.RemoveAt(i); attached = true; break; }
            }
            if (!attached)
            {
                // Nothing left joins the chain: the loop is broken or has
                // a real gap in it. Say so rather than guessing.
                throw new IxnenoUserException(
                    "Physical gap between lines detected. Lines must form a continuous loop.");
            }
        }

        // The loop must close back on itself.
        var first = chain[0].GetEndPoint(0);
        var last = chain[chain.Count - 1].GetEndPoint(1);
        // Every curve attached, so the last curve's end must now return to the first curve's
        // start; an open chain that used all the curves is caught here.
        if (Distance2D(first, last) > JoinTolerance)
        {
            throw new IxnenoUserException(
                "The lines do not form a perfectly closed loop.");
        }

        return chain;
    }

    /// <summary>
    /// Returns a copy of the curve pushed flat onto the target elevation,
    /// keeping its plan shape. Arcs stay arcs; any other curve becomes a
    /// straight line between its ends.
    /// </summary>
    public static Curve FlattenToZ(Curve curve, double zTarget)
    {
        // Only the ends are moved to the new height; a new curve is returned.
        var a = curve.GetEndPoint(0);
        var b = curve.GetEndPoint(1);
        var a2 = new XYZ(a.X, a.Y, zTarget);
        var b2 = new XYZ(b.X, b.Y, zTarget);

        if (curve is Line)
            return Line.CreateBound(a2, b2);

        if (curve is Arc)
        {
            // An arc is remade through its two flattened ends and its flattened parameter
            // midpoint. For an arc that already lies flat, this gives the same arc at the new
            // height.
            var mid = curve.Evaluate(0.5, normalized: true);
            return Arc.Create(a2, b2, new XYZ(mid.X, mid.Y, zTarget));
        }

        // Any other curve type is reduced to the straight chord between its ends.
        return Line.CreateBound(a2, b2);
    }
}
