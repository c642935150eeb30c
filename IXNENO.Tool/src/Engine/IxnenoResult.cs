/*
 * Defines the per-segment input that a cut run works from and the summary a run returns.
 * SegmentInput is immutable apart from its Steps profile. WithCurve yields a new instance on
 * another curve with the same parameters and the same Steps. IxnenoResult reports the created
 * element, how many cuts worked or failed, whether surfaces or a solid came out, and any warnings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace IXNENO.Tool.Engine
{
    /// <summary>A segment as traced: its curve and the cut parameters set for it.</summary>
    public sealed class SegmentInput
    {
        /// <summary>
        /// Units follow the parameter names: heights, offset and rise are in metres, and angles are
        /// in degrees.
        /// </summary>
        public SegmentInput(
            Curve curve,
            double verticalHeightMetres,
            double offsetMetres,
            double angleDegrees,
            double riseMetres,
            double angle2Degrees,
            double maxHeightMetres,
            int divisions,
            bool inwardLeft)
        {
            Curve              = curve;
            VerticalHeightMetres = verticalHeightMetres;
            OffsetMetres       = offsetMetres;
            AngleDegrees       = angleDegrees;
            RiseMetres         = riseMetres;
            Angle2Degrees      = angle2Degrees;
            MaxHeightMetres    = maxHeightMetres;
            Divisions          = divisions;
            InwardLeft         = inwardLeft;
        }

        public Curve Curve { get; }

        /// <summary>A copy of this segment along a different curve.</summary>
        public SegmentInput WithCurve(Curve curve) =>
            new SegmentInput(curve, VerticalHeightMetres, OffsetMetres, AngleDegrees,
                             RiseMetres, Angle2Degrees, MaxHeightMetres, Divisions, InwardLeft)
                { Steps = Steps };

        /// <summary>The segment's step profile, or null when it has none.</summary>
        public IXNENO.Tool.Models.StepProfile? Steps { get; set; }
        /// <summary>
        /// This maximum height belongs to one segment and is separate from the request-wide
        /// MaxHeightMetres.
        /// </summary>
        public double MaxHeightMetres          { get; }
        public double VerticalHeightMetres     { get; }
        public double OffsetMetres             { get; }
        public double AngleDegrees             { get; }
        public double RiseMetres               { get; }
        public double Angle2Degrees            { get; }
        public int    Divisions                { get; }
        public bool   InwardLeft               { get; }
    }

    public sealed class IxnenoResult
    {
        public string ElementName { get; set; }
        public ElementId ElementId { get; set; }
        public int CutsMade { get; set; }
        public int CutsFailed { get; set; }

        /// <summary>True when the result is surfaces, false when it is a solid.</summary>
        public bool IsSurfaces { get; set; }

        public int FacesMade { get; set; }
        /// <summary>
        /// Warnings starts empty and is filled in place, since the property has no setter.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
    }
}
