/*
 * Generate turns a tidied boundary into one DirectShape inside a single transaction, after
 * creating a uniquely named material for the run. It first finds the chain's winding and the
 * ground heights, either from Toposolids under the footprint or from a chosen base plane. A
 * max-height-only request, or a surfaces-only request that needs no solid, writes planes and
 * returns early. Every other request builds a base solid and runs one or more candidate envelopes
 * through TerrainEnvelope or PlaneEnvelope. AddWithRepair measures each candidate, and the
 * candidates are then tried in order until Revit accepts one as the shape. The static fields
 * _skyModel and _openRegion are set here and read elsewhere; _openRegion switches the stage probe
 * in TerrainEnvelope on or off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;
using IXNENO.Core.Revit;

namespace IXNENO.Tool.Engine
{
    /// <summary>
    /// The Revit-API core of the tool: builds the envelope for a picked boundary. Every candidate
    /// build is measured with SolidHealth, and the log records which one was used and how healthy it was.
    /// </summary>
    public static partial class IxnenoEngine
    {
        /// <summary>Builds one sky-plane element for the already-picked boundary.</summary>
        public static IxnenoResult Generate(Document doc, IxnenoRequest request)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // A null request raises the same user-facing error as an empty boundary, and only a
            // max-height-only request may arrive without segments.
            if (request == null || (request.Segments.Count == 0 && !request.MaxHeightOnly))
                throw new IxnenoUserException("No boundary segments to generate from.");

            var result = new IxnenoResult();

            // The segments are tidied on a copy; Revit's lines are never modified.
            var segments = BoundaryTidy.Clean(request.Segments, request.IsClosedLoop, out TidyReport tidy);
            // Clean reports how many corners it moved, so the note appears only when at least one
            // moved.
            if (tidy.MovedCorners > 0)
                result.Warnings.Add($"Note: {tidy.MovedCorners} corner(s) were tidied by up to {tidy.MaxMoveMm:0.#} mm " +
                    "so connected lines are exactly perpendicular or straight. Your lines in Revit were not changed.");

            // A single shoelace sign is the winding of the chain.
            double shoelace = 0;
            // Only end points enter the sum, so an arc counts as its chord; e.g. the square
            // (0,0)→(1,0)→(1,1)→(0,1)→(0,0) adds 0+1+1+0 = 2 > 0, which is counter-clockwise. An
            // empty list sums to 0 and counts as clockwise.
            foreach (var s in segments)
            {
                var a = s.Curve.GetEndPoint(0);
                var b = s.Curve.GetEndPoint(1);
                shoelace += a.X * b.Y - b.X * a.Y;
            }
            bool isCcw = shoelace > 0;

            var view = FindView3D(doc);
            TerrainModel model = TerrainModel.Create(doc, request.TerrainElementIds);
            // The terrain model is kept in the shared static field so other parts of this class
            // can reach it after this call.
            _skyModel = model;
            var terrains = new List<Solid>(model.Solids);
            // ground is set only when no terrain exists, and groundBottomZ stays at +infinity in
            // that case, so the base-level code below always takes the ground branch then.
            GroundPlane ground = null;              // reference-plane base only
            double fallbackZ = 0, groundBottomZ = double.PositiveInfinity;
            double footLow = 0, footHigh = 0;

            // Ground height under a point: the base plane where there is one, else the terrain.
            double HeightAt(XYZ p)
            {
                // The local function reads ground, terrains and fallbackZ when it is called, not
                // when it is declared, so the later assignment of fallbackZ is already in effect
                // for every call.
                if (ground != null) return ground.ZAt(p.X, p.Y);
                return SolidTools.TryTerrainHeight(terrains, p.X, p.Y, out double z) ? z : fallbackZ;
            }

            if (terrains.Count > 0)
            {
                // Interior points are added only when there are more than two samples, because
                // fewer samples enclose no area.
                var samples = segments.Count > 0
                    ? SolidTools.SamplePoints(segments.Select(s => s.Curve).ToList())
                    : new List<XYZ>();
                var footprint = new List<XYZ>(samples);
                if (samples.Count > 2) footprint.AddRange(SolidTools.InteriorPoints(samples, 8));

                // Terrain height under the boundary and its interior: the lowest point is the
                // flat base level, the highest is the reference for a flat max-height cap.
                double low = double.PositiveInfinity, high = double.NegativeInfinity;
                foreach (var sp in footprint)
                {
                    if (SolidTools.TryTerrainHeight(terrains, sp.X, sp.Y, out double z))
                    {
                        low = Math.Min(low, z);
                        high = Math.Max(high, z);
                    }
                }
                // If no sample lies over terrain, both levels become the top of the first
                // terrain's bounds, so the flat base and the cap reference are still finite.
                if (double.IsInfinity(low))
                {
                    var b = SolidTools.WorldBounds(terrains[0], null);
                    low = high = b.MaxZ;
                }
                // These two values are passed to TerrainEnvelope as its baseZ (flat base cut) and
                // groundTopZ (flat max-height cap).
                footLow = low; footHigh = high;
                // Internal lengths are in feet; multiplying by 0.3048 gives metres for the log
                // only.
                Log.Info($"IXNENO: flat base level {footLow * 0.3048:0.00} m " +
                    $"(terrain under footprint {low * 0.3048:0.00}..{high * 0.3048:0.00} m).");

                // Highest terrain point overall, and the lowest terrain bottom.
                double terrainTop = double.NegativeInfinity;
                foreach (var t in terrains)
                {
                    var tb = SolidTools.WorldBounds(t, "terrain");
                    terrainTop = Math.Max(terrainTop, tb.MaxZ);
                    groundBottomZ = Math.Min(groundBottomZ, tb.MinZ);
                }
                // Where a point has no terrain beneath it, HeightAt falls back to the highest
                // terrain top found in any Toposolid.
                fallbackZ = terrainTop;
            }
            else
            {
                // No terrain at all: ONLY a level or a reference plane may be the base.
                if (request.BasePlaneId == null || request.BasePlaneId == ElementId.InvalidElementId)
                    throw new IxnenoUserException(
                        "The boundary is not over any Toposolid. Choose a Level or Reference Plane as the base.");
                // A base plane is required here because the check above has already thrown when
                // none was chosen.
                ground = ResolveGround(doc, request.BasePlaneId);
                result.Warnings.Add($"Built from {ground.Description} (no terrain used).");
            }

            Log.Info($"IXNENO: {segments.Count} segments, CCW={isCcw}, " +
                     $"terrains=[{string.Join(",", request.TerrainElementIds.Select(i => i.ToString()))}], " +
                     $"ground={(ground != null ? ground.Description : "terrain")}, " +
                     $"view3d={(view != null ? view.Name : "none")}, category={request.Category}.");

            // Clamps to 0..100, e.g. 130 becomes 100 and -5 becomes 0.
            int transparency = Math.Max(0, Math.Min(100, request.TransparencyPercent));
            var observer = new SilentFailureHandler();
            using (var t = new Transaction(doc, "Generate IXNENO Envelope"))
            {
                // The handler is attached before Start so failures raised during the transaction
                // are collected. Its Errors explain a rejected commit, and its Warnings are logged
                // after the block.
                SilentFailureHandler.Attach(t, observer);
                t.Start();

                string sequentialName = string.IsNullOrWhiteSpace(request.CustomName)
                    ? GetNextSequentialName(doc) : request.CustomName.Trim();

                // A uniquely named material per run carries the chosen colour and transparency.
                string matName = "IXNENO Envelope Material - " + sequentialName;
                // The suffix counter starts at 2: if "M" and "M (2)" are taken, the name becomes
                // "M (3)", so a run never recolours an earlier run's material.
                var taken = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Select(m => m.Name));
                string baseName = matName;
                for (int n = 2; taken.Contains(matName); n++)
                    matName = baseName + " (" + n + ")";
                ElementId carrier = new FilteredElementCollector(doc).OfClass(typeof(Material))
                                        .Cast<Material>().FirstOrDefault(m => m.Name == matName)?.Id;
                if (carrier == null || carrier == ElementId.InvalidElementId)
                    carrier = Material.Create(doc, matName);
                var mat = (Material)doc.GetElement(carrier);
                // Colour and transparency are written every run, so the material always matches
                // this request.
                mat.Color = new Autodesk.Revit.DB.Color(
                    request.ColorRed, request.ColorGreen, request.ColorBlue);
                mat.Transparency = transparency;

                // Even a surfaces-only request goes through the solid path when the region build
                // is on, or when a closed loop has stepped segments; those planes are then cut
                // from the built solid by ExtractPlanes.
                if (request.MaxHeightOnly || (request.SurfacesOnly && !UseRegionBuild &&
                    (!request.IsClosedLoop || segments.All(x => x.Steps == null))))
                {
                    // Both builders write their count into the same solidCount, and it is reported as
                    // FacesMade.
                    var planes = request.MaxHeightOnly
                        ? BuildMaxHeightPlane(segments, model, ground, request, carrier, out int solidCount)
                        : BuildDistancePlanes(segments, isCcw, model, ground, request, carrier, out solidCount);
                    if (planes.Count == 0)
                        throw new IxnenoUserException("No planes could be generated from these lines.");

                    var catId = request.Category == IxnenoCategory.Mass
                        ? new ElementId(BuiltInCategory.OST_Mass)
                        : new ElementId(BuiltInCategory.OST_GenericModel);
                    var ds = DirectShape.CreateElement(doc, catId);
                    ds.ApplicationId     = "IXNENO";
                    ds.ApplicationDataId = "IXNENO";
                    ds.SetShape(planes);
                    ds.SetName(sequentialName);
                    if (request.OverrideEdges) ApplyEdgeOverride(doc, ds, request);
                    // A missing or read-only Mark is ignored here; the solid path below logs the
                    // same failure instead.
                    try { ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(sequentialName); } catch { }

                    // This branch commits and returns from inside the using block, so the solid
                    // path below never runs for it.
                    var planesCommit = t.Commit();
                    if (planesCommit != TransactionStatus.Committed)
                        throw new IxnenoUserException("Revit rejected the planes:\n" +
                            (observer.Errors.Count > 0 ? string.Join("\n", observer.Errors) : planesCommit.ToString()));

                    result.ElementId = ds.Id;
                    result.ElementName = sequentialName;
                    result.IsSurfaces = true;
                    result.FacesMade = solidCount;
                    Log.Info($"IXNENO: generated planes {sequentialName} (id {ds.Id}), solids={solidCount}.");
                    return result;
                }

                Solid baseSolid;
                try
                {
                    // The base starts at the lowest segment start, lowered to the base-plane
                    // height at each segment start or to the lowest terrain bottom. zStart then
                    // sits a further 100 m below that, so wedges and terrain cuts never reach the
                    // bottom face.
                    double baseZ = segments.Min(s => s.Curve.GetEndPoint(0).Z);  // single segment: its start; chain: the minimum
                    if (ground != null)
                    {
                        foreach (var s in segments)
                        {
                            var sp = s.Curve.GetEndPoint(0);
                            baseZ = Math.Min(baseZ, ground.ZAt(sp.X, sp.Y));
                        }
                    }
                    else
                        baseZ = Math.Min(baseZ, groundBottomZ);
                    double zStart = baseZ - 100 * FeetPerMetre;

                    // A closed loop builds its base directly from the boundary edges.
                    if (request.IsClosedLoop)
                    {
                        // Closed loops turn the stage probe in TerrainEnvelope off.
                        _openRegion = false;
                        // The boundary is dropped onto zStart and extruded 2000 m upward. The
                        // curves must join end to end for CurveLoop.Create, and any failure here
                        // is reported as possibly crossing lines.
                        var rect = segments.Select(s => BoundaryCurves.FlattenToZ(s.Curve, zStart)).ToList();
                        baseSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { CurveLoop.Create(rect) },
                            XYZ.BasisZ, 2000 * FeetPerMetre);
                    }
                    else
                    {
                        _openRegion = true;
                        // The open-region builder is told whether terrain exists and given the max
                        // height.
                        baseSolid = BuildOpenRegion(segments, model, terrains.Count > 0, zStart, request.MaxHeightMetres);
                    }
                }
                catch (Exception ex)
                {
                    throw new IxnenoUserException(
                        "Failed to build base solid. The boundary lines may cross each other.\n\n" + ex.Message);
                }

                // Every candidate build is measured and the best is kept.
                var candidates = new List<Candidate>();
                if (ground != null)
                {
                    // A base-plane build yields a single candidate, and CheckNotTrimmedAway aborts
                    // the whole run before adding it if nothing is left.
                    var ps = new CutStats();
                    var flat = PlaneEnvelope(baseSolid, segments, isCcw, ground, request, HeightAt, ps, result.Warnings);
                    CheckNotTrimmedAway(flat);
                    AddWithRepair(candidates, "base plane", flat, ps, carrier);
                }
                else
                {
                    // 1) Terrain-fitted attempt: bottom cut to the terrain.
                    try
                    {
                        // Failures are only logged, and the warnings go to a throwaway list so
                        // this attempt never adds user notes. rebuildFirst places the rebuilt
                        // solid ahead of the original so it is preferred.
                        var tf = new CutStats();
                        var cand = TerrainEnvelope(baseSolid, segments, isCcw, HeightAt, terrains,
                            request, footLow, footHigh, flatTop: false, tf, new List<string>(), terrainBottom: true, model: model);
                        if (cand != null && cand.Volume >= MinVolume)
                            AddWithRepair(candidates, "terrain-fitted", cand, tf, carrier, rebuildFirst: true);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("IXNENO: terrain-fitted build failed. " + ex.Message);
                    }

                    // 2) Flat-base build.
                    var cs = new CutStats();
                    // The flat-base build passes result.Warnings, and an empty result aborts
                    // Generate with a user error; the uncommitted transaction is disposed by the
                    // using block.
                    var sol = TerrainEnvelope(baseSolid, segments, isCcw, HeightAt, terrains,
                        request, footLow, footHigh, flatTop: false, cs, result.Warnings, terrainBottom: false, model: model);
                    CheckNotTrimmedAway(sol);
                    AddWithRepair(candidates, "flat base", sol, cs, carrier);

                    // 3) Fallback: flat base + flat top only.
                    if (request.ApplyMaxHeight && !candidates.Any(c => c.Health.Healthy))
                    {
                        try
                        {
                            // This attempt also writes to a throwaway warnings list, and only its
                            // own explanatory note reaches the user.
                            var cf = new CutStats();
                            var solFlat = TerrainEnvelope(baseSolid, segments, isCcw, HeightAt, terrains,
                                request, footLow, footHigh, flatTop: true, cf, new List<string>(), terrainBottom: false, model: model);
                            if (solFlat != null && solFlat.Volume >= MinVolume)
                            {
                                AddWithRepair(candidates, "flat base + flat top", solFlat, cf, carrier);
                                result.Warnings.Add(
                                    "The max-height limit was applied as a flat plane (highest ground under the footprint + max height) because the undulating limit did not produce a clean solid.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warn("IXNENO: flat-top fallback failed. " + ex.Message);
                        }
                    }
                }

                // The first healthy candidate in insertion order wins, so terrain-fitted builds
                // beat flat builds. With none healthy, the lowest Score is taken. Neither path
                // leaves the list empty, because each either adds a candidate or throws.
                var best = candidates.FirstOrDefault(c => c.Health.Healthy)
                              ?? candidates.OrderBy(c => c.Health.Score).First();
                var order = new List<Candidate> { best };
                // The chosen build is tried first and the rest follow in ascending Score, which
                // gives fallbacks if Revit refuses a shape.
                order.AddRange(candidates.Where(c => !ReferenceEquals(c, best)).OrderBy(c => c.Health.Score));
                Log.Info($"IXNENO: chosen build '{best.Name}' ({(best.Health.Healthy ? "verified closed solid" : "NOT verified")}).");

                if (best.Solid == null || best.Solid.Volume < MinVolume)
                {
                    throw new IxnenoUserException("The envelope was completely trimmed away! Check your limits and angles.");
                }

                var envelopeCategory = request.Category == IxnenoCategory.Mass
                    ? BuiltInCategory.OST_Mass
                    : BuiltInCategory.OST_GenericModel;

                var ds2 = DirectShape.CreateElement(doc, new ElementId(envelopeCategory));
                ds2.ApplicationId = "IXNENO";
                ds2.ApplicationDataId = "IXNENO";

                Candidate applied = null;
                // SetShape can reject geometry; each refusal is logged, and the first accepted
                // candidate ends the loop.
                foreach (var cand in order)
                {
                    try
                    {
                        var geometry = new List<GeometryObject>();
                        if (request.SurfacesOnly)
                        {
                            // In surfaces mode the planes are cut from this candidate's solid, and
                            // an empty set counts as a rejection so the next candidate is tried.
                            var planes = ExtractPlanes(cand.Solid, null, segments, request, carrier, out int solidCount);
                            if (planes.Count == 0)
                                throw new IxnenoUserException("No planes could be generated from this build.");
                            geometry.AddRange(planes);
                            result.FacesMade = solidCount;
                            result.IsSurfaces = true;
                        }
                        else
                        {
                            geometry.Add(cand.Solid);
                        }

                        ds2.SetShape(geometry);
                        applied = cand;
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"IXNENO: Revit rejected build '{cand.Name}' as a " +
                                 $"{envelopeCategory} shape. {ex.Message}");
                    }
                }
                // Only when every candidate was refused does the run fail.
                if (applied == null)
                    throw new IxnenoUserException("Revit rejected every version of the envelope geometry. Details are in the log.");

                ds2.SetName(sequentialName);
                if (request.OverrideEdges) ApplyEdgeOverride(doc, ds2, request);
                // Unlike the planes path, a Mark failure is logged rather than silently ignored.
                try { ds2.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(sequentialName); }
                catch (Exception ex) { Log.Warn("IXNENO: could not set Mark. " + ex.Message); }

                // Diagnostics only: what Revit believes and the health of what was built.
                try
                {
                    // These diagnostics are wrapped so a failure while reading the category cannot
                    // stop the commit.
                    var elemCat = ds2.Category;
                    Log.Info($"IXNENO: element category '{elemCat?.Name}', IsCuttable={elemCat?.IsCuttable}; build '{applied.Name}': {applied.Health}.");
                    if (elemCat != null && !elemCat.IsCuttable)
                        result.Warnings.Add($"Note: Revit reports the '{elemCat.Name}' category as not cuttable.");
                }
                catch (Exception ex) { Log.Warn("IXNENO: category diagnostics failed. " + ex.Message); }

                if (segments.Any(s => s.Steps != null))
                    result.Warnings.Add("Note: step heights are measured up from the ground at the " +
                        "boundary line, so every step follows the terrain. On a site with cut and " +
                        "fill, build on the Toposolid of the original (existing) ground.");
                // Near-miss corners are appended to the unverified-solid warning, or to the
                // flat-bottom warning only when the solid is healthy, so the list appears at most
                // once.
                string nmNote = tidy.NearMisses.Count > 0
                    ? "\n\nThese corners are very close to, but not exactly, perpendicular or straight, " +
                      "which often causes this:\n  - " + string.Join("\n  - ", tidy.NearMisses) +
                      "\nSet them to exactly 90° (or straight) in Revit, or move the end point onto the other line, then run again."
                    : "";
                if (!applied.Health.Healthy)
                    result.Warnings.Add("The envelope could not be fully verified as a clean closed solid " +
                        "(details in the log). If a section does not show its cut fill, please send the log file to support." + nmNote);
                // A prefix match also accepts "terrain-fitted rebuilt (...)", and any other build
                // over terrain has a flat bottom. "flat top" in the name marks the fallback cap.
                if (terrains.Count > 0 && applied.Name != null
                    && !applied.Name.StartsWith("terrain-fitted", StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add("The bottom of the envelope could not be cut to the Toposolid, so it is flat"
                        + (request.ApplyMaxHeight && applied.Name.Contains("flat top") ? ", and so is the top limit" : "") + "." +
                        (applied.Health.Healthy ? nmNote : ""));
                }

                // Material: prefer Revit's own baked material; only where it did not take are the
                // faces painted.
                if (!applied.MaterialBaked)
                {
                    doc.Regenerate();
                    var geo = ds2.get_Geometry(new Options { ComputeReferences = true });
                    int paintedCount = 0, skippedCount = 0;
                    if (geo != null)
                        foreach (var o in geo)
                            if (o is Solid s2 && s2.Volume > 0)
                                foreach (Face f in s2.Faces)
                                    try { doc.Paint(ds2.Id, f, carrier); paintedCount++; }
                                    catch { skippedCount++; }
                    if (skippedCount > 0) Log.Warn($"IXNENO: {skippedCount} faces could not be painted ({paintedCount} painted).");
                }

                // A refused commit reports the collected failure messages, or else the status
                // itself.
                var status = t.Commit();
                if (status != TransactionStatus.Committed)
                {
                    string why = observer.Errors.Count > 0 ? string.Join("\n", observer.Errors) : status.ToString();
                    throw new IxnenoUserException("Revit rejected the envelope:\n" + why);
                }

                result.ElementId = ds2.Id;
                result.ElementName = sequentialName;
                // A rebuilt candidate shares its CutStats object with the original, so these
                // counts describe the cuts either way.
                result.CutsMade = applied.Stats.Made;
                result.CutsFailed = applied.Stats.Failed;
            }

            // Suppressed Revit warnings are logged after the transaction, including for runs that
            // returned through the planes path.
            foreach (var msg in observer.Warnings)
                Log.Info("IXNENO: Revit warning suppressed - " + msg);

            Log.Info($"IXNENO: generated {result.ElementName} (id {result.ElementId}), cuts={result.CutsMade}, failedCuts={result.CutsFailed}.");
            return result;
        }

        private static void CheckNotTrimmedAway(Solid solid)
        {
            // Null and below-MinVolume results both count as trimmed away.
            if (solid == null || solid.Volume < MinVolume)
                throw new IxnenoUserException("The envelope was completely trimmed away! Check your limits and angles.");
        }

        private static Candidate Evaluate(string name, Solid solid, CutStats stats, bool baked)
        {
            // Each candidate's health is logged as it is measured, so the log shows every build,
            // not only the chosen one.
            var health = SolidHealth.Measure(solid);
            Log.Info($"IXNENO: candidate '{name}': {health}");
            // MaterialBaked decides later whether faces are painted; only AddWithRepair's rebuilt
            // solids pass true.
            return new Candidate { Name = name, Solid = solid, Health = health, Stats = stats, MaterialBaked = baked };
        }

        private static void AddWithRepair(List<Candidate> list, string name, Solid solid, CutStats stats, ElementId matId, bool rebuildFirst = false)
        {
            // The original is always kept. A rebuild is tried when requested or when the solid is
            // unhealthy, and it carries the material id into Rebuild.
            var cand = Evaluate(name, solid, stats, false);
            Candidate repaired = null;
            if (rebuildFirst || !cand.Health.Healthy)
            {
                var rebuilt = SolidTools.Rebuild(solid, matId, out string how);
                if (rebuilt == null)
                    Log.Warn("IXNENO: rebuilding '" + name + "' failed: " + how);
                else
                    repaired = Evaluate(name + " rebuilt (" + how + ")", rebuilt, stats, true);
            }
            // With rebuildFirst and a successful rebuild, the rebuilt solid is listed before the
            // original; otherwise the original comes first.
            if (rebuildFirst && repaired != null) { list.Add(repaired); list.Add(cand); return; }
            list.Add(cand);
            if (repaired != null) list.Add(repaired);
        }

        /// <summary>
        /// Stages run in a fixed order: flat base cut (unless terrainBottom), slope wedges, top
        /// limit, terrain subtraction (only if terrainBottom), then stray-lump removal.
        /// </summary>
        private static Solid TerrainEnvelope(
            Solid flat, IList<SegmentInput> segments, bool isCcw, Func<XYZ, double> heightAt,
            IList<Solid> terrains, IxnenoRequest request,
            double baseZ, double groundTopZ, bool flatTop, CutStats stats, List<string> warnings,
            bool terrainBottom = false, TerrainModel model = null)
        {
            var solid = flat;
            // Debug probe (bounds, volume and pieces after every stage).
            void Dbg(string what)
            {
                // The probe logs nothing for closed loops and only reads the current solid; its
                // own failures are logged, never thrown.
                if (!_openRegion) return;   // only the open-region build writes probe lines
                try
                {
                    var bb = SolidTools.WorldBounds(solid, null);
                    Log.Info($"IXNENO: stage {what}: volume {solid.Volume:0} ft3, z {bb.MinZ * 0.3048:0.0}..{bb.MaxZ * 0.3048:0.0} m, volumes {SolidUtils.SplitVolumes(solid).Count}.");
                }
                catch (Exception ex) { Log.Info("IXNENO: stage " + what + " probe failed " + ex.Message); }
            }
            Dbg("start");

            if (!terrainBottom)
            {
                try
                {
                    // The half-space keeps the part on the side the normal points to, so a +Z
                    // normal at baseZ keeps everything above the lowest footprint ground.
                    var planeUp = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, baseZ));
                    var s = BooleanOperationsUtils.CutWithHalfSpace(solid, planeUp);
                    // An empty or null cut leaves the solid unchanged, while an exception stops
                    // this candidate with a user error.
                    if (s != null && s.Volume > 0) solid = s;
                }
                catch (Exception ex)
                {
                    throw new IxnenoUserException("The flat base could not be applied: " + ex.Message);
                }
            }

            // Profile wedges need triangles in the terrain model; otherwise plain slope cuts use
            // heightAt for ground heights.
            solid = model != null && model.TriangleCount > 0 ? ApplyProfileWedges(solid, segments, isCcw, model, request, stats)
                  : ApplySlopeCuts(solid, segments, isCcw, heightAt, stats);
            Dbg("after wedges");

            // The top is cut when the max height is applied, or in surfaces mode when a positive
            // max height is given.
            if (request.ApplyMaxHeight || (request.SurfacesOnly && request.MaxHeightMetres > 0))
            {
                if (flatTop)
                {
                    // Flat fallback: one horizontal cap at the highest ground under the footprint
                    // plus the max height.
                    try
                    {
                        // A -Z normal keeps the part below a cap at groundTopZ plus the max height
                        // converted to feet, i.e. the highest footprint ground plus the limit.
                        var capPlane = Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, new XYZ(0, 0, groundTopZ + request.MaxHeightMetres * FeetPerMetre));
                        var s = BooleanOperationsUtils.CutWithHalfSpace(solid, capPlane);
                        // A cap that leaves MinVolume or less is discarded, and an exception
                        // becomes a warning with the solid uncut.
                        if (s != null && s.Volume > MinVolume) solid = s;
                    }
                    catch (Exception ex) { warnings.Add("Max-height cut failed: " + ex.Message); }
                }
                else
                {
                    solid = ApplyTopMould(solid, segments, terrains, request.MaxHeightMetres, warnings);
                }
            }
            Dbg("after top");

            // Terrain bottom: the Toposolids are subtracted so the envelope meets the terrain.
            if (terrainBottom)
            {
                // Removing the Toposolids makes the bottom follow the terrain surface instead of
                // the flat base level.
                solid = SubtractTerrain(solid, terrains, warnings);
            }
            Dbg("after terrain");
            // The result of every stage passes through DropStrayLumps before it is returned.
            return DropStrayLumps(solid);
        }
    }
}
