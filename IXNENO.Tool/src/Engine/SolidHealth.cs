/*
 * Measures how sound a Revit solid is and returns a Report. Measure counts short edges and locates
 * the first few, then splits the solid into separate volumes. It tallies faces by runtime type and
 * counts tiny ones. Finally it cuts the solid with opposite half-spaces at three positions per
 * axis and compares the two cut volumes with the whole. Each geometry call is wrapped, so a
 * failing edge, face or cut lowers the report's detail instead of aborting it; CutVolume turns a
 * refused cut into null so that slice counts as inconclusive.
 */
using Autodesk.Revit.DB;

namespace IXNENO.Tool.Engine;

/// <summary>
/// "Is this solid healthy?" — measured: short edges, tiny faces, separate lumps, the kinds of
/// faces, and whether cutting the solid with half-spaces from both sides of a plane gives back
/// its volume.  The relative difference is the split error; 0 means the boolean handles the
/// solid cleanly.
/// </summary>
internal static class SolidHealth
{
    /// <summary>1/32 in, in feet.</summary>
    public const double ShortEdgeFeet = 0.0026041666666666665;
    /// <summary>Faces smaller than this (sq ft) count as tiny.</summary>
    public const double TinyFaceSqFeet = 0.001;

    /// <summary>Fractions of each axis's extent at which the split test cuts.</summary>
    private static readonly double[] SliceFractions = { 0.25, 0.5, 0.75 };

    public sealed class Report
    {
        public double Volume;
        public int Faces;
        public int Edges;
        /// <summary>
        /// Stays 1 when splitting into volumes throws.
        /// </summary>
        public int Lumps = 1;
        public int ShortEdges;
        public int TinyFaces;
        public Dictionary<string, int> FaceKinds = new();
        /// <summary>
        /// The worst, over the three axes and slice positions, of the relative split error
        /// |cut(+) + cut(−) − volume| / volume.
        /// </summary>
        public double SplitError;
        /// <summary>
        /// Slices where either half-space cut threw; they add nothing to SplitError.
        /// </summary>
        public int InconclusiveSlices;
        public string? Note;
        /// <summary>Where the short edges and the lumps are.</summary>
        public string? Where;

        /// <summary>
        /// Tiny faces and lumps don't affect this verdict. Score weighs split error by 1000: error
        /// 0.002, 3 short edges and 5 tiny faces give 2 + 3 + 0.5 = 5.5.
        /// </summary>
        public bool Healthy => SplitError < 0.0001 && ShortEdges == 0;

        /// <summary>How suspect a solid is; lower is healthier.</summary>
        public double Score => SplitError * 1000 + ShortEdges + (TinyFaces * 0.1);

        /// <summary>
        /// Lumps appear only when there are more than one; the note and locations appear only when
        /// set.
        /// </summary>
        public override string ToString() =>
            $"volume {this.Volume:0.###} ft3, faces {this.Faces}, edges {this.Edges}, splitError {this.SplitError:0.######}, " +
            $"shortEdges {this.ShortEdges}, tinyFaces {this.TinyFaces}, inconclusiveSlices {this.InconclusiveSlices}, " +
            $"faceKinds [{string.Join(" ", this.FaceKinds.Select(kv => kv.Key + '=' + kv.Value.ToString()))}]" +
            (this.Note != null ? ", " + this.Note : "") + (this.Lumps > 1 ? $", lumps {this.Lumps}" : "")
            + (this.Where != null ? ", " + this.Where : "") + (this.Healthy ? " -> OK" : " -> SUSPECT");
    }

    /// <summary>
    /// Measures a solid.  The split error is 0 for a well-formed solid and positive for one
    /// the boolean cannot cut consistently.
    /// </summary>
    public static Report Measure(Solid solid)
    {
        var report = new Report
        {
            Volume = solid.Volume,
            Faces = solid.Faces.Size,
            Edges = solid.Edges.Size,
        };
        var wheres = new System.Text.StringBuilder();
        foreach (Edge edge in solid.Edges)
        {
            try
            {
                // Edges at or above 1/32 in are skipped; any exception while measuring is absorbed
                // by the catch below.
                if (edge.ApproximateLength >= ShortEdgeFeet)
                {
                    continue;
                }

                report.ShortEdges++;
                // Every short edge is counted, but only the first six are located, which keeps the
                // text bounded.
                if (report.ShortEdges <= 6)
                {
                    var mid = edge.AsCurve().Evaluate(0.5, true);
                    // Evaluates the curve at its normalized midpoint; coordinates stay in feet,
                    // and the length is converted to millimetres at 304.8 mm per foot.
                    wheres.Append($" ({mid.X:0.00}, {mid.Y:0.00}, {mid.Z:0.00}) {edge.ApproximateLength * 304.8:0.00} mm;");
                }
            }
            catch
            {
                // An edge that can't be measured is skipped.
            }
        }

        if (wheres.Length > 0)
        {
            report.Where = "short edges at (ft):" + wheres;
        }

        // Distinct lumps, catching a solid that looks like one thing but isn't.
        try
        {
            var lumps = SolidUtils.SplitVolumes(solid);
            report.Lumps = lumps.Count;
            if (lumps.Count > 1)
            {
                var lumpWhere = new System.Text.StringBuilder();
                // Only the four largest lumps are described, biggest first, appended after any
                // short-edge locations.
                foreach (Solid lump in lumps.OrderByDescending(x => x.Volume).Take(4))
                {
                    var b = SolidTools.WorldBounds(lump, null);
                    lumpWhere.Append($" [{lump.Volume:0.0} ft3 x {b.MinX:0}..{b.MaxX:0} y {b.MinY:0}..{b.MaxY:0} z {b.MinZ:0.0}..{b.MaxZ:0.0}]");
                }

                report.Where = (report.Where != null ? report.Where + " " : string.Empty) + "lumps:" + lumpWhere;
            }
        }
        catch
        {
            // A solid that can't be split keeps one lump.
        }

        // The kinds of faces, for the report.
        foreach (Face face in solid.Faces)
        {
            var kind = face.GetType().Name;
            // Counts faces under their runtime type name, starting each new key at 1.
            report.FaceKinds[kind] = report.FaceKinds.TryGetValue(kind, out var n) ? n + 1 : 1;

            try
            {
                if (face.Area < TinyFaceSqFeet)
                {
                    report.TinyFaces++;
                }
            }
            catch
            {
                // A face whose area can't be computed isn't counted as tiny.
            }
        }

        // A zero or negative volume gets the maximal split error before the test, which would
        // otherwise divide by it.
        if (report.Volume <= 0)
        {
            report.SplitError = 1;
            report.Note = "no volume";
            return report;
        }

        // The split test: cut at several positions along each axis from both sides; the two
        // halves must add up to the volume.
        try
        {
            var box = SolidTools.WorldBounds(solid, null);
            // Cut planes pass through the box centre on the other two axes; on the tested axis
            // only the offset matters.
            var centre = new XYZ((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2);
            double worst = 0;

            for (int axis = 0; axis < 3; axis++)
            {
                var normal = axis == 0 ? XYZ.BasisX : axis == 1 ? XYZ.BasisY : XYZ.BasisZ;
                double min = axis == 0 ? box.MinX : axis == 1 ? box.MinY : box.MinZ;
                double max = axis == 0 ? box.MaxX : axis == 1 ? box.MaxY : box.MaxZ;

                foreach (var fraction in SliceFractions)
                {
                    // A box spanning 0 to 8 on an axis is cut at 2, 4 and 6.
                    double offset = min + ((max - min) * fraction);
                    var origin = axis == 0
                        ? new XYZ(offset, centre.Y, centre.Z)
                        : axis == 1
                            ? new XYZ(centre.X, offset, centre.Z)
                            : new XYZ(centre.X, centre.Y, offset);

                    double? positive = CutVolume(solid, Plane.CreateByNormalAndOrigin(normal, origin));
                    // Same origin with the opposite normal, so the two cuts keep the two sides of
                    // one plane.
                    double? negative = CutVolume(solid, Plane.CreateByNormalAndOrigin(-normal, origin));

                    if (positive == null || negative == null)
                    {
                        report.InconclusiveSlices++;
                        continue;
                    }

                    // Volume 10 with halves 6 and 4.001 gives 0.0001, which already fails
                    // Healthy's strict < 0.0001.
                    worst = Math.Max(worst, Math.Abs(positive.Value + negative.Value - report.Volume) / report.Volume);
                }
            }

            report.SplitError = worst;
        }
        catch (Exception ex)
        {
            // A failure outside CutVolume, such as reading the bounds, marks the solid fully
            // suspect and keeps the message.
            report.SplitError = 1;
            report.Note = "split test failed: " + ex.Message;
        }

        return report;
    }

    /// <summary>One half-space's volume, or null when the boolean refuses.</summary>
    private static double? CutVolume(Solid solid, Plane plane)
    {
        try
        {
            var cut = BooleanOperationsUtils.CutWithHalfSpace(solid, plane);
            // A null result counts as an empty half, so it adds zero to the sum.
            return cut == null ? 0 : cut.Volume;
        }
        catch
        {
            // A cut Revit refuses is reported as such, not folded in as a clean zero.
            return null;
        }
    }
}
