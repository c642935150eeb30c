/*
 * Encodes named boundary height rules as numeric presets (start height, flat offset, first angle,
 * rise, second angle), maps typed numbers back to a rule name, and checks single values against a
 * rule. Walk is the core: it traces the envelope outward as distance/height points, which
 * WedgePolygon closes into a region above the envelope and SurfaceProfile turns into a line
 * starting at ground level. HalfSpaceStages and IsConvex describe the same envelope as sloped
 * stages.
 */
namespace IXNENO.Tool.Models;

public static class IxnenoRules
{
    public const string Ixneno = "IXNENO Standard";
    public const string AhirbMixedHousing = "AHIRB Mixed Housing";
    public const string ThabFirst20m = "THAB first 20 m";
    public const string ThabBeyond20m = "THAB beyond 20 m";
    public const string Custom = "Custom";

    const double Eps = 1e-6;
    /// <summary>
    /// Angles at or above this are treated as vertical, so Slope returns 1e9 instead of a tangent
    /// that grows without bound near 90 degrees.
    /// </summary>
    const double VerticalAngle = 89.9;

    public static readonly string[] Names =
    {
        Ixneno, AhirbMixedHousing, ThabFirst20m, ThabBeyond20m, Custom
    };

    /// <summary>
    /// AhirbMixedHousing maps to "Ahirb", both THAB rules to "Thab"; Ixneno, Custom and any unknown name give
    /// "None".
    /// </summary>
    public static string Family(string rule) =>
        rule == AhirbMixedHousing ? "Ahirb" : rule == ThabFirst20m || rule == ThabBeyond20m ? "Thab" : "None";

    public static bool IsAlternative(string rule) =>
        rule == AhirbMixedHousing || rule == ThabFirst20m || rule == ThabBeyond20m;

    public sealed class Preset
    {
        /// <summary>
        /// Vertical is the height at the boundary, Offset the flat run before the first slope,
        /// Angle the first slope in degrees, Rise the height climbed at Angle before Angle2 takes
        /// over; Rise or Angle2 of zero leaves a single stage.
        /// </summary>
        public double Vertical, Offset, Angle, Rise, Angle2;
    }
    public static bool TryGetPreset(string name, out Preset p)
    {
        switch (name)
        {
            case Ixneno:
                p = new Preset { Vertical = 2.5, Offset = 0, Angle = 45, Rise = 0, Angle2 = 0 };
                return true;
            case AhirbMixedHousing:
                p = new Preset { Vertical = 3.6, Offset = 1, Angle = 73.3, Rise = 3.3, Angle2 = 45 };
                return true;
            case ThabFirst20m:
                p = new Preset { Vertical = 8, Offset = 0, Angle = 60, Rise = 0, Angle2 = 0 };
                return true;
            case ThabBeyond20m:
                p = new Preset { Vertical = 8, Offset = 2, Angle = 60, Rise = 0, Angle2 = 0 };
                return true;
            default:
                p = null;
                return false;
        }
    }

    static bool Near(double a, double b) => Math.Abs(a - b) < Eps;

    /// <summary>
    /// True when v lies within Eps of any listed value.
    /// </summary>
    static bool In(double v, params double[] set) => set.Any(s => Near(v, s));

    /// <summary>
    /// Ixneno accepts any pairing of vertical 2.5 or 3 with angle 35, 45 or 55, while the alternative
    /// rules need every value to match. For example, (3, 0, 55, 0, 0) gives Ixneno and (8, 1, 60, 0,
    /// 0) falls through to Custom.
    /// </summary>
    public static string Match(double vertical, double offset, double angle, double rise, double angle2)
    {
        if (Near(offset, 0) && Near(rise, 0) && Near(angle2, 0) &&
            In(vertical, 2.5, 3) && In(angle, 35, 45, 55))
            return Ixneno;
        if (Near(vertical, 3.6) && Near(offset, 1) && Near(angle, 73.3) && Near(rise, 3.3) && Near(angle2, 45))
            return AhirbMixedHousing;
        if (Near(vertical, 8) && Near(offset, 0) && Near(angle, 60) && Near(rise, 0) && Near(angle2, 0))
            return ThabFirst20m;
        if (Near(vertical, 8) && Near(offset, 2) && Near(angle, 60) && Near(rise, 0) && Near(angle2, 0))
            return ThabBeyond20m;
        return Custom;
    }

    public const string ColVertical = "Vertical";
    public const string ColOffset = "Offset";
    public const string ColAngle = "Angle";
    public const string ColRise = "Rise";
    public const string ColAngle2 = "Angle2";
    public const string ColMaxHeight = "MaxHeight";

    /// <summary>
    /// MaxHeight accepts 8, 10 or 16 for every rule. A column not named in a branch falls to its
    /// last return, so ThabFirst20m Offset must be 0 and AhirbMixedHousing's final check covers Angle2. The default
    /// branch serves Ixneno, Custom and unknown rules alike.
    /// </summary>
    public static bool IsStandard(string rule, string column, double value)
    {
        if (column == ColMaxHeight) return In(value, 8, 10, 16);

        switch (rule)
        {
            case AhirbMixedHousing:
                if (column == ColVertical) return In(value, 3.6);
                if (column == ColOffset) return In(value, 1.0);
                if (column == ColAngle) return In(value, 73.3);
                if (column == ColRise) return In(value, 3.3);
                return In(value, 45);
            case ThabFirst20m:
                if (column == ColVertical) return In(value, 8);
                if (column == ColAngle) return In(value, 60);
                return In(value, 0);
            case ThabBeyond20m:
                if (column == ColVertical) return In(value, 8);
                if (column == ColOffset) return In(value, 2);
                if (column == ColAngle) return In(value, 60);
                return In(value, 0);
            default:
                if (column == ColVertical) return In(value, 2.5, 3);
                if (column == ColAngle) return In(value, 35, 45, 55);
                return In(value, 0);
        }
    }

    /// <summary>
    /// Degrees to rise per unit distance: 45 gives 1, 60 about 1.732.
    /// </summary>
    static double Slope(double angle) =>
        angle >= VerticalAngle ? 1e9 : Math.Tan(angle * Math.PI / 180.0);

    /// <summary>
    /// Both values must be positive; either at zero leaves a single stage.
    /// </summary>
    static bool HasSecondStage(double rise, double angle2) => rise > Eps && angle2 > Eps;

    /// <summary>
    /// Lists slopes from the boundary outward (0 for an offset, then angle, then angle2) and fails
    /// if any later slope is steeper than the one before. Ixneno at 45 gives [1], which is convex.
    /// AhirbMixedHousing gives [0, about 3.33, 1], which fails at the first pair.
    /// </summary>
    public static bool IsConvex(double offset, double angle, double rise, double angle2)
    {
        var slopes = new List<double>();
        if (offset > Eps) slopes.Add(0);
        slopes.Add(Slope(angle));
        if (HasSecondStage(rise, angle2)) slopes.Add(Slope(angle2));

        for (int i = 0; i < slopes.Count - 1; i++)
            if (slopes[i + 1] > slopes[i] + 1e-9) return false;
        return true;
    }

    public static List<HalfSpaceStage> HalfSpaceStages(
        double vertical, double offset, double angle, double rise, double angle2)
    {
        var stages = new List<HalfSpaceStage>();
        // An offset with a flat angle gives a single horizontal stage at the vertical height.
        if (offset > Eps && angle <= 0.01)
        {
            stages.Add(new HalfSpaceStage(0, vertical, 0));
            return stages;
        }

        stages.Add(new HalfSpaceStage(0, vertical, angle));
        if (HasSecondStage(rise, angle2) && angle < VerticalAngle)
        {
            double slope = Slope(angle);
            // The second stage starts where the first slope has climbed rise: 3.3 at 73.3 degrees
            // gives about 3.3 / 3.326 ≈ 0.99.
            double dCorner = slope > Eps ? rise / slope : 0;
            stages.Add(new HalfSpaceStage(dCorner, vertical + rise, angle2));
        }
        return stages;
    }

    /// <summary>
    /// Starts at vertical clamped to [0, zCap] and returns at once if that already reaches the cap.
    /// It then runs flat across the offset and climbs each stage until zCap, dMax or the stage's
    /// rise limit.
    /// </summary>
    public static List<ProfilePoint> Walk(
        double vertical, double offset, double angle, double rise, double angle2,
        double zCap, double dMax)
    {
        var pts = new List<ProfilePoint>();
        double d = 0;
        double z = Math.Min(Math.Max(vertical, 0), zCap);
        pts.Add(new ProfilePoint(d, z));
        if (z >= zCap - Eps) return pts;

        if (offset > Eps)
        {
            d = Math.Min(offset, dMax);
            pts.Add(new ProfilePoint(d, z));
        }

        bool two = HasSecondStage(rise, angle2);
        // Key is the stage angle and Value the height the stage may climb; only the first of two
        // stages is limited, by rise.
        var stages = new List<KeyValuePair<double, double>>
        {
            new KeyValuePair<double, double>(angle, two ? rise : double.PositiveInfinity)
        };
        if (two) stages.Add(new KeyValuePair<double, double>(angle2, double.PositiveInfinity));

        foreach (var st in stages)
        {
            if (d >= dMax - Eps) break;
            if (z >= zCap - Eps) break;

            double angleDeg = st.Key;

            if (angleDeg >= VerticalAngle)
            {
                double dz = Math.Min(st.Value, zCap - z);
                // An unlimited vertical climb with no cap is cut to 300.
                if (double.IsInfinity(dz)) dz = 300;
                z += dz;
                pts.Add(new ProfilePoint(d, z));
                continue;
            }

            // A flat stage runs out to dMax and ends the walk.
            if (angleDeg <= 0.01)
            {
                d = dMax;
                pts.Add(new ProfilePoint(d, z));
                break;
            }

            double slope = Math.Tan(angleDeg * Math.PI / 180.0);
            double cap = Math.Min(st.Value, zCap - z);
            // For Ixneno (vertical 2.5, angle 45) with zCap 10 and dMax 300, cap is 7.5 and dRun is
            // 7.5, giving the point (7.5, 10).
            double dRun = double.IsInfinity(cap) ? dMax - d : Math.Min(cap / slope, dMax - d);
            z += dRun * slope;
            d += dRun;
            pts.Add(new ProfilePoint(d, z));
        }
        return pts;
    }

    public static List<ProfilePoint> WedgePolygon(
        double vertical, double offset, double angle, double rise, double angle2,
        double maxHeight, double dMax = 300)
    {
        // The 30 margin lets the closed region reach above the maximum height.
        double zCap = maxHeight + 30;
        var prof = Walk(vertical, offset, angle, rise, angle2, zCap, dMax);
        // The region opens at distance -1, behind the boundary, follows the profile, rises to zCap
        // at its end, then returns to -1.
        var pts = new List<ProfilePoint> { new ProfilePoint(-1, prof[0].Z) };
        pts.AddRange(prof);
        var end = prof[prof.Count - 1];
        if (end.Z < zCap - Eps) pts.Add(new ProfilePoint(end.D, zCap));
        pts.Add(new ProfilePoint(-1, zCap));
        return pts;
    }

    public static List<ProfilePoint> SurfaceProfile(
        double vertical, double offset, double angle, double rise, double angle2,
        double? maxHeight, double dFar)
    {
        // Without a maximum height, the height is unbounded and the distance is limited to 150.
        double zCap = maxHeight ?? double.PositiveInfinity;
        double dLimit = maxHeight != null ? dFar : Math.Min(dFar, 150);

        var raw = Walk(vertical, offset, angle, rise, angle2, zCap, dLimit);
        var pts = new List<ProfilePoint> { new ProfilePoint(0, 0) };
        foreach (var p in raw)
        {
            // Drops points that repeat the previous one within Eps; for example, vertical 0 would
            // otherwise repeat (0, 0).
            if (Math.Abs(p.D - pts[pts.Count - 1].D) > Eps ||
                Math.Abs(p.Z - pts[pts.Count - 1].Z) > Eps)
                pts.Add(p);
        }

        if (maxHeight != null)
        {
            var last = pts[pts.Count - 1];
            // When the profile hits the maximum height before dFar, a flat segment carries it out
            // to dFar.
            if (last.Z >= maxHeight.Value - Eps && last.D < dFar - Eps)
                pts.Add(new ProfilePoint(dFar, maxHeight.Value));
        }
        return pts;
    }
}
