/*
 * Represents a non-vertical ground plane as an origin point and an upward unit normal, and gives
 * the ground elevation at any plan position. The constructor is private, so instances come only
 * from Horizontal or FromPlane. Every instance therefore has a normalised normal whose z is at
 * least MinNormalZ.
 */
using System;

namespace IXNENO.Tool.Engine
{
    /// <summary>
    /// The surface the cut is made against - a plane through a point with a unit normal whose
    /// z component is kept positive. <see cref="ZAt"/> is plain linear algebra.
    /// </summary>
    public sealed class GroundPlane
    {
        /// <summary>
        /// A unit normal with z below 0.5 leans more than 60 degrees away from straight up, and
        /// FromPlane rejects it as too steep.
        /// </summary>
        public const double MinNormalZ = 0.5;

        /// <summary>What the plane came from.</summary>
        public string Description { get; set; } = "the chosen plane";

        private GroundPlane(double ox, double oy, double oz, double nx, double ny, double nz)
        {
            OriginX = ox; OriginY = oy; OriginZ = oz;
            NormalX = nx; NormalY = ny; NormalZ = nz;
        }

        public double OriginX { get; }
        public double OriginY { get; }
        public double OriginZ { get; }
        public double NormalX { get; }
        public double NormalY { get; }
        public double NormalZ { get; }

        /// <summary>
        /// True only for a normal within 1e-9 of straight up, such as the one Horizontal builds.
        /// </summary>
        public bool IsHorizontal => Math.Abs(NormalZ - 1.0) < 1e-9;

        public static GroundPlane Horizontal(double z) => new GroundPlane(0, 0, z, 0, 0, 1);

        /// <summary>Builds a plane from a point and a normal, rejecting a normal that is zero or too
        /// steep to be ground. The normal is flipped, if necessary, to point upward.</summary>
        public static GroundPlane FromPlane(double ox, double oy, double oz,
            double nx, double ny, double nz)
        {
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len < 1e-12)
                throw new ArgumentException("The plane has no direction.");

            nx /= len; ny /= len; nz /= len;
            // Negating all three components describes the same plane, so this only makes the
            // normal point upward.
            if (nz < 0) { nx = -nx; ny = -ny; nz = -nz; }

            // For example, a normal of (1, 0, 1) normalises to about (0.707, 0, 0.707) and passes,
            // while (2, 0, 1) gives a z of about 0.447 and is rejected.
            if (nz < MinNormalZ)
                throw new ArgumentException(
                    "The plane is too steep (nearly vertical) to be used as ground.");

            return new GroundPlane(ox, oy, oz, nx, ny, nz);
        }

        /// <summary>The elevation of the plane at horizontal position (x, y).</summary>
        public double ZAt(double x, double y) =>
            OriginZ - (NormalX * (x - OriginX) + NormalY * (y - OriginY)) / NormalZ;
    }
}
