/*
 * Holds two small immutable value types for profile geometry: a point at ground distance D with
 * height Z, and a stage starting at D0 and Z0 with an angle in degrees.
 */
namespace IXNENO.Tool.Models;

/// <summary>One point on a profile: D is the distance along the ground (m), Z the height there (m).</summary>
public readonly struct ProfilePoint
{
    public ProfilePoint(double d, double z)
    {
        D = d;
        Z = z;
    }

    /// <summary>Distance along the ground, in metres.</summary>
    public double D { get; }

    /// <summary>Height at that distance, in metres.</summary>
    public double Z { get; }
}

/// <summary>One stage of a profile: a start point (D0, Z0) and an angle.</summary>
public readonly struct HalfSpaceStage
{
    public HalfSpaceStage(double d0, double z0, double angle)
    {
        D0 = d0;
        Z0 = z0;
        AngleDegrees = angle;
    }

    public double D0 { get; }
    public double Z0 { get; }

    public double AngleDegrees { get; }
}
