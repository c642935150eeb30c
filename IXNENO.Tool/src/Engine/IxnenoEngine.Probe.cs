/*
 * Builds the height envelope's geometry and gathers the document facts it needs. BuildSurfaces
 * walks each boundary segment chord by chord, pairs the ground profile under each chord with the
 * side profile from IxnenoRules.SurfaceProfile, and extrudes every resulting quad into a thin solid.
 * ApplyTopMould subtracts the terrains, raised by the max height, from a tall sky prism and cuts
 * the highest leftover volume off the finished solid. Probe decides whether the boundary sits over
 * Toposolids, filtering them by phase unless the user picked some, and otherwise offers Levels and
 * Reference Planes as base candidates. The static _openRegion and _skyModel fields and the public
 * Ledge settings are shared across all calls in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using IXNENO.Core.Logging;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine;

public static partial class IxnenoEngine
{
    #region build

    /// <summary>
    /// The carrier slabs themselves: one thin extruded sheet per terrain span of every
    /// boundary chord and per step of the profile (vertical section with the side break
    /// and under-ridge face).
    /// </summary>
    private static List<GeometryObject> BuildSurfaces(
        IList<SegmentInput> segments, bool isCcw, Func<XYZ, double> heightAt,
        Func<XYZ, TerrainModel> terrainOf,
        GroundPlane ground, IxnenoRequest request, ElementId matId,
        out int faceCount)
    {
        // thickness is captured by the local Thin function, so once it drops to the fallback
        // value, every later piece in this call is built with the fallback directly.
        var shapes = new List<GeometryObject>();
        faceCount = 0;
        double thickness = PlaneThicknessFeet;
        var opts = new SolidOptions(matId, ElementId.InvalidElementId);

        // One face of the carrier solid, extruded across its original upper-face
        // orientation. The profile already includes the side break and ridge rule.
        Solid Thin(IList<XYZ> t)
        {
            // The two edges meeting at corner 0 give the quad's normal, which is the extrusion
            // direction; a near-zero cross product means the quad has collapsed, and the caller
            // skips the null result.
            XYZ normal = (t[1] - t[0]).CrossProduct(t[3] - t[0]);
            if (normal.GetLength() < 1e-9) return null;
            normal = normal.Normalize();
            var edges = new List<Curve>();
            // The quad is closed as t0→t1→t2→t3→t0, so callers must list the corners in order
            // around the face.
            for (int e = 0; e < 4; ++e) edges.Add(Line.CreateBound(t[e], t[(e + 1) % 4]));
            var loop = new List<CurveLoop> { CurveLoop.Create(edges) };
            try { return GeometryCreationUtilities.CreateExtrusionGeometry(loop, normal, thickness, opts); }
            catch (Exception)
            {
                // The fallback is tried only once. If the thickness is already at the fallback,
                // the exception goes to the caller's per-piece catch.
                if (thickness >= PlaneThicknessFallbackFeet) throw;
                thickness = PlaneThicknessFallbackFeet;
                Log.Warn("IXNENO: Revit rejected a 0.1 mm plane thickness, using 1 mm.");
                return GeometryCreationUtilities.CreateExtrusionGeometry(loop, normal, thickness, opts);
            }
        }
        // The terrain model is fetched once and reused for every chord of every segment.
        TerrainModel terrain = terrainOf(null);   // chord samples follow the surface

        foreach (var seg in segments)
        {
            Curve curve = seg.Curve;
            // A one-based segment number, used only in log messages.
            int segNumber = segments.IndexOf(seg) + 1;
            // A Line needs one chord. A curve gets the larger of its requested divisions and one
            // chord per 1.5 m of length, capped at 60. For example, a 30 m arc with Divisions 4
            // gets max(4, 20) = 20 chords, and a 150 m arc gets min(60, 100) = 60.
            int segmentDivisions = curve is Line ? 1 : Math.Max(
                Math.Max(1, seg.Divisions), Math.Min(60, (int)Math.Ceiling(curve.Length * 0.3048 / 1.5)));
            for (int di = 0; di < segmentDivisions; ++di)
            {
                // The parameters are normalized, so di/segmentDivisions runs evenly from 0 to 1
                // along the curve.
                XYZ a = curve.Evaluate((double)di / segmentDivisions, true);
                XYZ b = curve.Evaluate((double)(di + 1) / segmentDivisions, true);
                // Only the plan direction matters here, because Z is dropped. Chords shorter than
                // 0.001 ft in plan are skipped.
                var d = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                if (d.GetLength() < 0.001) continue;
                XYZ unit = d.Normalize();
                // n is the chord direction turned 90° counterclockwise in plan, so it is the
                // left-hand normal.
                XYZ n = new XYZ(-unit.Y, unit.X, 0);
                // In a counterclockwise closed loop, the enclosed region lies to the left, so n
                // points into it and a clockwise loop flips it. Open boundaries take the side from
                // each segment's InwardLeft flag.
                XYZ dir = request.IsClosedLoop ? (isCcw ? n : -n) : (seg.InwardLeft ? n : -n);

                // the terrain profile across this chord (the ground heights at its ends if no terrain)
                List<KeyValuePair<double, double>> gp;
                // Each profile pair is (fraction along the chord, ground Z in feet), as used
                // below. Without terrain, the two ends are joined by a straight line at heightAt.
                if (terrain != null && terrain.TriangleCount > 0) gp = terrain.Profile(a, b);
                else gp = new List<KeyValuePair<double, double>>
                {
                    new KeyValuePair<double, double>(0, heightAt(a)),
                    new KeyValuePair<double, double>(1, heightAt(b)) };
                Log.Info($"IXNENO: planes segment {segNumber} chord {di + 1}/{segmentDivisions}: {gp.Count} profile vertices.");

                // local horizon of the terrain at this span, in the prism direction
                double horizon = terrain != null
                    ? Math.Max(terrain.FarExtent(a, dir), terrain.FarExtent(b, dir)) : 100 * FeetPerMetre;   // 100 m in feet
                if (horizon < 1) horizon = 1;

                // the signed side profile of the plane across the depth (crest + 1:1 + break),
                // in metres along the depth from the line
                double? maxH = request.ApplyMaxHeight ? request.MaxHeightMetres : (double?)null;
                // Each profile entry gives a depth D along dir and a height Z above the ground,
                // both in metres, which is why both are multiplied by FeetPerMetre below.
                var prof = IxnenoRules.SurfaceProfile(
                    seg.VerticalHeightMetres, 0, seg.AngleDegrees, 0, 0, maxH, horizon * 0.3048);
                // Every ground span is crossed with every profile step. For example, with q1 = (D
                // 0, Z 10) and q2 = (D 5, Z 15), the quad runs from the ground span raised 10 m to
                // the same span pushed 5 m along dir and raised 15 m.
                for (int ti = 0; ti + 1 < gp.Count; ++ti)
                {
                    XYZ p1 = new XYZ(a.X + gp[ti].Key * d.X, a.Y + gp[ti].Key * d.Y, gp[ti].Value);
                    XYZ p2 = new XYZ(a.X + gp[ti + 1].Key * d.X, a.Y + gp[ti + 1].Key * d.Y, gp[ti + 1].Value);
                    // Ground spans shorter than MinVolume are skipped.
                    if (p1.DistanceTo(p2) < MinVolume) continue;
                    for (int pi = 0; pi + 1 < prof.Count; ++pi)
                    {
                        var q1 = prof[pi];
                        var q2 = prof[pi + 1];
                        XYZ o1 = dir * (q1.D * FeetPerMetre), o2 = dir * (q2.D * FeetPerMetre);
                        var thin = new List<XYZ>
                        {
                            new XYZ(p1.X + o1.X, p1.Y + o1.Y, p1.Z + q1.Z * FeetPerMetre),
                            new XYZ(p2.X + o1.X, p2.Y + o1.Y, p2.Z + q1.Z * FeetPerMetre),
                            new XYZ(p2.X + o2.X, p2.Y + o2.Y, p2.Z + q2.Z * FeetPerMetre),
                            new XYZ(p1.X + o2.X, p1.Y + o2.Y, p1.Z + q2.Z * FeetPerMetre),
                        };
                        // thin[0] and thin[3] differ only by the profile step. When the two
                        // profile points coincide within 0.005 ft, the quad has no width and is
                        // skipped.
                        if (thin[0].DistanceTo(thin[3]) < 0.005) continue;
                        // A failing piece is logged and skipped so the rest of the envelope still
                        // builds. faceCount counts only the solids actually added.
                        try
                        {
                            Solid s = Thin(thin);
                            if (s != null) { shapes.Add(s); ++faceCount; }
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"IXNENO: plane piece skipped (segment {segNumber}). {ex.Message}");
                        }
                    }
                }
            }
        }
        return shapes;
    }

    /// <summary>
    /// Cap the finished solid at the max height above the terrain: the terrains, raised by
    /// the max height, are cut out of a tall sky prism over the footprint (or over the
    /// boundary), and the highest remaining volume is cut off the solid. If the cut fails,
    /// the solid is returned unchanged and a warning is added.
    /// </summary>
    private static Solid ApplyTopMould(
        Solid solid, IList<SegmentInput> segments, IList<Solid> terrains, double maxHeightMetres,
        List<string> warnings)
    {
        try
        {
            // Each terrain is lifted by the max height, so the raised copies form the cap surface.
            var up = Transform.CreateTranslation(new XYZ(0, 0, maxHeightMetres * FeetPerMetre));
            var translated = terrains.Select(t => SolidUtils.CreateTransformed(t, up)).ToList();
            // The sky starts 100 ft below the lowest raised terrain. With an empty terrain list,
            // Min throws, and the catch below returns the solid unchanged with a warning.
            double skyZStart = translated.Min(o => SolidTools.WorldBounds(o, "offset terrain").MinZ) - 100;

            Solid sky = null;
            // The footprint prism is tried first. If it fails or isn't available, the boundary
            // segments are flattened to skyZStart and extruded 2000 m up instead.
            if (_openRegion && _skyModel != null)
            {
                try { sky = _skyModel.FootprintPrism(skyZStart, 2000 * FeetPerMetre); }
                catch (Exception ex) { Log.Warn("IXNENO: footprint sky failed. " + ex.Message); }
            }
            List<CurveLoop> slab = null;
            if (sky == null)
            {
                // If the flattened segments don't form one closed loop, loop creation or extrusion
                // throws, and the outer catch handles it.
                var slabCurves = segments.Select(s => BoundaryCurves.FlattenToZ(s.Curve, skyZStart)).ToList();
                slab = new List<CurveLoop> { CurveLoop.Create(slabCurves) };
            }
            Solid skySlab = sky ?? GeometryCreationUtilities.CreateExtrusionGeometry(slab, XYZ.BasisZ, 2000 * FeetPerMetre);

            // A null or empty difference is ignored, so one failing terrain keeps the sky from the
            // previous step rather than wiping it.
            foreach (var tsolid in translated)
            {
                var piece = BooleanOperationsUtils.ExecuteBooleanOperation(
                    skySlab, tsolid, BooleanOperationsType.Difference);
                if (piece != null && piece.Volume > 0) skySlab = piece;
            }

            // The sky starting below the terrains leaves volumes under the raised surface as well.
            // SplitVolumes separates them, and the one with the highest top is the part above the
            // cap.
            Solid cap = HighestVolume(SolidUtils.SplitVolumes(skySlab));
            if (cap != null)
            {
                // An empty result is kept: nothing lies under the cap, and the caller reports it as
                // trimmed away. Without a cap volume the original solid is returned without a warning.
                var capped = BooleanOperationsUtils.ExecuteBooleanOperation(solid, cap, BooleanOperationsType.Difference);
                if (capped != null) return capped;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("IXNENO: top cut failed. " + ex.Message);
            warnings.Add("Max-height cut failed: " + ex.Message);
        }
        return solid;
    }
    #endregion

    #region shared document plumbing (open region, plane helpers)

    private static View3D FindView3D(Document doc)
    {
        // Returns the first orthographic, non-template 3D view, or null when there is none.
        return new FilteredElementCollector(doc).OfClass(typeof(View3D)).WhereElementIsNotElementType()
            .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && !v.IsPerspective);
    }

    private static List<Element> FindTerrainElements(Document doc)
    {
        // Only Toposolid instances are collected. The older Topography category is checked
        // separately in Probe, only to word the no-terrain message.
        return new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Toposolid).WhereElementIsNotElementType().ToList();
    }

    /// <summary>The document's active phase id, or null.</summary>
    private static ElementId ActivePhaseId(Document doc)
    {
        try
        {
            // Any failure, such as having no active view, yields null rather than an exception.
            var av = doc.ActiveView;
            var p = av?.get_Parameter(BuiltInParameter.VIEW_PHASE);
            var id = p?.AsElementId();
            return id != null && id != ElementId.InvalidElementId ? id : null;
        }
        catch { return null; }
    }

    /// <summary>Document phases in construction order.</summary>
    private static List<ElementId> PhaseOrder(Document doc)
    {
        var ids = new List<ElementId>();
        foreach (Phase ph in doc.Phases) ids.Add(ph.Id);
        return ids;
    }

    private static int PhaseIndex(List<ElementId> order, ElementId id)
    {
        // Returns -1 for a null or invalid id, and also when the id is not among the document's
        // phases.
        return id == null || id == ElementId.InvalidElementId ? -1 : order.IndexOf(id);
    }

    public static IxnenoProbe Probe(Document doc, IList<Curve> boundary, IList<ElementId> picked = null)
    {
        var probe = new IxnenoProbe();
        var terrains = FindTerrainElements(doc);
        // An empty pick list counts as no pick.
        bool hasPick = picked != null && picked.Count > 0;

        // The active phase filter: keep only Toposolids that exist in the active view's
        // phase. If the user picked Toposolids by hand, that pick wins.
        int noSolidCount = 0;
        var phaseOrder = PhaseOrder(doc);
        ElementId activeId = ActivePhaseId(doc);
        string activeName = activeId != null ? doc.GetElement(activeId)?.Name : null;
        int activeIdx = PhaseIndex(phaseOrder, activeId);
        var terrainSet = new List<Element>();
        int skippedFiltered = 0;
        if (hasPick)
        {
            // Picked ids bypass the phase filter, and ids that no longer resolve to an element are
            // dropped silently.
            foreach (var id in picked)
            {
                var gel = doc.GetElement(id);
                if (gel != null) terrainSet.Add(gel);
            }
        }
        else
        {
            foreach (var gel in terrains)
            {
                // Phases are compared by their index in document order, with -1 standing for a
                // missing or unknown phase.
                if (PhaseLogic.ExistsIn(activeIdx,
                        PhaseIndex(phaseOrder, gel.CreatedPhaseId),
                        PhaseIndex(phaseOrder, gel.DemolishedPhaseId)))
                {
                    terrainSet.Add(gel);
                }
                else skippedFiltered++;
            }
        }
        Log.Info(hasPick
            ? $"IXNENO: terrain: {terrainSet.Count} Toposolid(s) picked by the user."
            : $"IXNENO: terrain: {terrainSet.Count} Toposolid(s) present in phase "
              + $"'{activeName ?? "(none)"}', {skippedFiltered} skipped (created later or demolished by then).");

        // A sample counts as hit if it lies over any of the Toposolids. A Toposolid is recorded
        // when at least one sample lies over it.
        var samples = SolidTools.SamplePoints(boundary);
        var hit = new bool[samples.Count];
        foreach (var t in terrainSet)
        {
            Solid solid = null;
            try { solid = SolidTools.GetLargestSolid(t); }
            catch (Exception ex) { Log.Warn($"IXNENO: terrain {t.Id} probe failed. {ex.Message}"); }

            if (solid == null)
            {
                ++noSolidCount;
                continue;
            }

            bool over = false;
            for (int i = 0; i < samples.Count; ++i)
            {
                if (!SolidTools.IsOverTerrain(solid, samples[i])) continue;
                hit[i] = true;
                over = true;
            }
            if (over) probe.TerrainIds.Add(t.Id);
        }
        int hitCount = hit.Count(c => c);
        Log.Info($"IXNENO: boundary samples over terrain: {hitCount}/{samples.Count}.");
        // The boundary must be entirely over terrain or entirely off it. For example, 25 hits out
        // of 40 samples throws, 0 means no terrain, and 40 means terrain.
        if (hitCount > 0 && hitCount < samples.Count)
        {
            throw new IxnenoUserException("Some of the boundary lines are over a Toposolid and some are not.\n\n"
                + "The lines need to be either ALL inside the Toposolid area or ALL outside it. Move or edit "
                + "the lines (or the Toposolid) and pick the boundary again. If the Toposolid is split in "
                + "parts, use Pick Toposolid and select all of them.");
        }

        probe.HasTerrain = hitCount > 0;
        Log.Info($"IXNENO: terrain probe: {terrainSet.Count} Toposolid(s), {noSolidCount} without solid geometry, "
                 + $"boundary crosses [{string.Join(",", probe.TerrainIds.Select(i => i.ToString()))}].");
        // Base-plane candidates are collected only when there is no terrain.
        if (probe.HasTerrain) return probe;

        bool hasTopography = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Topography).WhereElementIsNotElementType().GetElementCount() > 0;
        // The reasons are checked in priority order: a failed pick, no Toposolids at all,
        // everything filtered out by phase, all geometry unreadable, and finally no crossing.
        if (hasPick)
        {
            probe.NoTerrainReason = "The boundary lines are not over the Toposolid(s) you picked.";
        }
        else if (terrains.Count == 0)
        {
            probe.NoTerrainReason = hasTopography
                ? "This project has Topography surfaces but no Toposolid. IXNENO works with "
                  + "Toposolids: convert the Topography to a Toposolid (Revit 2024 or later), or choose a "
                  + "Level / Reference Plane below."
                : "This project has no Toposolid.";
        }
        else if (terrainSet.Count == 0)
        {
            string phase = activeName ?? "unknown";
            probe.NoTerrainReason = "No Toposolid exists in this view's phase (" + phase + "). "
                + "Switch to a view in the right phase, or use Pick Toposolid.";
        }
        else if (noSolidCount == terrainSet.Count)
            probe.NoTerrainReason = "The Toposolid could not be read: it has no usable solid geometry (see the log).";
        else probe.NoTerrainReason = "The boundary lines do not cross any Toposolid.";

        // base-plane candidates
        foreach (var lvl in new FilteredElementCollector(doc).OfClass(typeof(Level))
                     .Cast<Level>().OrderBy(l => l.ProjectElevation))
        {
            // Levels are listed from lowest to highest project elevation.
            probe.BasePlanes.Add(new BasePlaneOption(lvl.Id, "Level", lvl.Name, FormatMetres(lvl.ProjectElevation)));
        }
        // Reference planes are sorted by name, ignoring case, using the current culture.
        foreach (var rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane))
                     .Cast<ReferencePlane>().OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            try
            {
                var plane = rp.GetPlane();
                var n = plane.Normal;
                // A normal with |Z| below 0.5 belongs to a plane tilted more than 60° from
                // horizontal.
                if (Math.Abs(n.Z) < 0.5) continue; // skip steep reference planes
                string name = string.IsNullOrWhiteSpace(rp.Name) ? "(unnamed)" : rp.Name;
                // Any plane that is not horizontal within 1e-6 is labelled as sloped but is still
                // offered.
                string detail = FormatMetres(plane.Origin.Z) + (Math.Abs(Math.Abs(n.Z) - 1.0) > 1e-6 ? " (sloped)" : "");
                probe.BasePlanes.Add(new BasePlaneOption(rp.Id, "Reference Plane", name, detail));
            }
            catch (Exception ex) { Log.Warn($"IXNENO: reference plane {rp.Id} skipped. {ex.Message}"); }
        }
        return probe;
    }

    private static string FormatMetres(double feet)
    {
        // Converts feet to metres with two decimals, independent of the culture. For example, 10
        // ft becomes "3.05 m".
        return (feet * 0.3048).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m";
    }

    private static GroundPlane ResolveGround(Document doc, ElementId id)
    {
        var el = doc.GetElement(id);
        // The id may point to an element deleted since the probe ran.
        if (el == null) throw new IxnenoUserException("The chosen base plane no longer exists. Choose another one.");

        try
        {
            if (el is Level lvl)
            {
                var gp = GroundPlane.Horizontal(lvl.ProjectElevation);
                gp.Description = "Level '" + lvl.Name + "' (" + FormatMetres(lvl.ProjectElevation) + ")";
                return gp;
            }
            if (el is ReferencePlane rp)
            {
                var plane = rp.GetPlane();
                var gp = GroundPlane.FromPlane(plane.Origin.X, plane.Origin.Y, plane.Origin.Z,
                                               plane.Normal.X, plane.Normal.Y, plane.Normal.Z);
                gp.Description = "Reference Plane '" + rp.Name + "'" + (gp.IsHorizontal
                    ? " (" + FormatMetres(gp.OriginZ) + ")" : " (sloped)");
                return gp;
            }
        }
        catch (ArgumentException ex) { throw new IxnenoUserException(ex.Message + " Choose a Level or a horizontal Reference Plane."); }

        // Only Levels and Reference Planes are accepted as a base; any other element type ends
        // here.
        throw new IxnenoUserException("Only Levels and Reference Planes can be used as the base.");
    }

    /// <summary>Of all the separate volumes, return the one with the highest top.</summary>
    private static Solid HighestVolume(IList<Solid> volumes)
    {
        Solid best = null;
        double top = double.NegativeInfinity;
        foreach (var v in volumes)
        {
            // Volumes no larger than MinVolume are ignored. When every volume is ignored, or the
            // list is empty, the result is null, and on equal tops the first volume wins.
            if (v.Volume <= MinVolume) continue;
            double z = SolidTools.WorldBounds(v, null).MaxZ;
            if (z > top) { top = z; best = v; }
        }
        return best;
    }

    /// <summary>Highest existing IXNENO name number + 1, formatted IXNENO nn.</summary>
    public static string GetNextSequentialName(Document doc)
    {
        // Mass and Generic Model instances are both scanned, so a number used by either category
        // is never reused.
        var all = new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Mass,
                BuiltInCategory.OST_GenericModel
            }))
            .WhereElementIsNotElementType()
            .ToElements();

        return NextName(all.Select(m => m.Name));
    }

    /// <summary>Pure version for testing: given existing names, returns the next IXNENO nn.</summary>
    public static string NextName(IEnumerable<string> existingNames)
    {
        int highest = 0;
        foreach (var name in existingNames)
        {
            // The prefix match is ordinal and case-sensitive. The number is taken from the second
            // space-separated token.
            if (string.IsNullOrEmpty(name) || !name.StartsWith(NamePrefix, StringComparison.Ordinal)) continue;
            var parts = name.Split(' ');
            // For example, names with numbers 3 and 12 plus one with a non-numeric token give
            // highest = 12, so the result is the prefix plus "13".
            if (parts.Length > 1 && int.TryParse(parts[1], out int n) && n > highest) highest = n;
        }
        // With no matching names, the result ends in "01". The "00" format only pads, so 100 stays
        // "100".
        return NamePrefix + (highest + 1).ToString("00");
    }
    #endregion

    #region ledge build helpers

    /// <summary>
    /// These are public static mutable settings, so a value set anywhere applies to every later
    /// caller in the process.
    /// </summary>
    public static bool LedgePivot = true;
    public static double LedgeLower = 0.01;
    public static double LedgeBack = 0.5;
    public static double[] LedgeGrow = { 1, 2, 3 };
    public static bool UseRegionBuild = false;

    // One planar polygon piece into the solid.
    static void AddPlanePiece(List<XYZ> poly, XYZ dir, ref PlaneSink sink)
    {
        if (poly == null) return;
        var pts = new List<XYZ>();                      // thin away duplicated corners
        // Consecutive corners closer than 0.004 ft are merged, and a closing corner equal to the
        // first is dropped.
        foreach (var v in poly) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(v) > 0.004) pts.Add(v);
        if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 0.004) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3 || PolyArea(pts) < 0.0001) return;
        double per = 0;
        for (int i = 0; i < pts.Count; ++i) per += pts[i].DistanceTo(pts[(i + 1) % pts.Count]);
        // 2·area/perimeter is roughly the width of a long thin piece. For example, a 10 by 0.02 ft
        // strip gives 0.4/20.04 ≈ 0.02, which is below 0.03, so it is counted as a sliver and
        // skipped.
        if (per > 1e-9 && 2 * PolyArea(pts) / per < 0.03) { ++sink.slivers; return; }
        try
        {
            var edges = new List<Curve>();
            for (int e = 0; e < pts.Count; ++e)
                edges.Add(Line.CreateBound(pts[e], pts[(e + 1) % pts.Count]));
            sink.result.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { CurveLoop.Create(edges) }, dir, sink.thickness, sink.opts));
            // The accumulator is passed by ref, so its counters and result list update the
            // caller's copy.
            ++sink.made;
        }
        catch (Exception ex)
        {
            ++sink.warned;
            // Every failure is counted, but only the first five are logged.
            if (sink.warned <= 5) Log.Warn("IXNENO: a plane piece was skipped. " + ex.Message);
        }
    }

    // Ground level under a given distance from the chord start.
    static double GroundAt(DChord ch, double t)
    {
        // Ground holds (distance, height) pairs that must be in ascending distance order and
        // non-empty, since g[0] is read first.
        var g = ch.Ground;
        // Distances before the first point or after the last are clamped to the end heights.
        if (t <= g[0].Key) return g[0].Value;
        for (int i = 0; i + 1 < g.Count; ++i)
        {
            if (t <= g[i + 1].Key + 1e-12)
            {
                var a = g[i]; var b = g[i + 1];
                // This is linear interpolation within the step. For example, between (0, 10) and
                // (4, 14), t = 1 gives 11, and a zero-length step returns the step's first height.
                double f = b.Key - a.Key < 1e-12 ? 0 : (t - a.Key) / (b.Key - a.Key);
                return a.Value + f * (b.Value - a.Value);
            }
        }
        return g[g.Count - 1].Value;
    }

    // Edge planes of a quad in plan; null when the quad is degenerate.
    internal static (XYZ, double)[] QuadPlanes(List<XYZ> quad)
    {
        (XYZ, double)[] planes = PlanEdges(quad, out double area);
        // Returns null when the plan area is below 1e-6 or fewer than three edge planes come back.
        return Math.Abs(area) < 1e-6 || planes.Length < 3 ? null : planes;
    }

    static List<XYZ> ClipToPiece((XYZ, double)[] planes, PlanePiece pc, List<XYZ> poly)
    {
        // The polygon is clipped against the quad's planes first and then the piece's chain. Once
        // any clip returns null, the rest are skipped and null is returned.
        foreach (var pla in planes) { poly = KeepInside(poly, pla.Item1, pla.Item2); if (poly == null) return null; }
        foreach (var ch in pc.Chain) { poly = KeepInside(poly, ch.Item1, ch.Item2); if (poly == null) return null; }
        return poly;
    }
    #endregion
}
