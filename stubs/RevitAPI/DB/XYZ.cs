// Stand-in for Revit: Autodesk.Revit.DB.XYZ, an immutable 3-D point or vector (Revit's internal unit is the foot).
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize()
        {
            double l = GetLength();
            return l < 1e-12 ? Zero : new XYZ(X / l, Y / l, Z / l);
        }
        /// <summary>
        /// A null argument here throws NullReferenceException from the member access, unlike Revit,
        /// which throws its own ArgumentNullException for a null argument.
        /// </summary>
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) <= 1e-9;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }
}
