// Stand-in for Revit: Transform, Plane, BoundingBoxXYZ and the curves (Curve, Line, Arc, CurveLoop) of Autodesk.Revit.DB.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Transform : APIObject
    {
        private Transform() { Origin = XYZ.Zero; BasisX = XYZ.BasisX; BasisY = XYZ.BasisY; BasisZ = XYZ.BasisZ; }

        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
        public bool IsTranslation =>
            BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
        };
    }

    public class Plane : APIObject
    {
        private Plane(XYZ origin, XYZ normal)
        {
            Origin = origin;
            Normal = normal.Normalize();
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal == null || origin == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(normal == null ? "normal" : "origin");
            if (normal.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal vector has zero length.", "normal");
            return new Plane(origin, normal);
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
    }

    public class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class IntersectionResult : APIObject
    {
        public double Distance { get; internal set; }
    }

    public abstract class Curve : GeometryObject
    {
        protected double P0, P1;
        public bool IsBound { get; protected set; } = true;

        public abstract XYZ EvaluateRaw(double parameter);
        public XYZ Evaluate(double parameter, bool normalized) => EvaluateRaw(normalized ? P0 + parameter * (P1 - P0) : parameter);
        public XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The index must be 0 or 1.", "index");
            // An unbound line answers here with a point on it (its origin, for both ends, since
            // both its parameters are zero); Revit throws for an unbound curve instead.
            return EvaluateRaw(index == 0 ? P0 : P1);
        }

        public abstract double Length { get; }
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateReversed();
        public abstract Curve CreateTransformed(Transform transform);
        internal abstract double ClosestParameter(XYZ point);

        public IntersectionResult Project(XYZ point)
        {
            double t = ClosestParameter(point);
            if (IsBound) t = Math.Max(Math.Min(P0, P1), Math.Min(Math.Max(P0, P1), t));
            XYZ q = EvaluateRaw(t);
            // An end may be nearer than the clamped foot (arcs); check both.
            if (IsBound)
                foreach (double e in new[] { P0, P1 })
                    if (EvaluateRaw(e).DistanceTo(point) < q.DistanceTo(point)) q = EvaluateRaw(e);
            // Only the distance is filled in; the result of Revit's Project also carries the
            // nearest point and its parameter.
            return new IntersectionResult { Distance = q.DistanceTo(point) };
        }
    }

    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction, double p0, double p1, bool bound)
        {
            Origin = origin; Direction = direction; P0 = p0; P1 = p1; IsBound = bound;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(endpoint1 == null ? "endpoint1" : "endpoint2");
            double len = endpoint1.DistanceTo(endpoint2);
            if (len < ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, (endpoint2 - endpoint1) / len, 0, len, true) { _end1 = endpoint2 };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, 0, false);

        internal const double ShortCurveTolerance = 0.00256026455729167;

        public XYZ Origin { get; }
        public XYZ Direction { get; }

        private XYZ _end1; // kept so that GetEndPoint(1) gives back exactly the point it was made from

        public override XYZ EvaluateRaw(double parameter) =>
            parameter == P0 && IsBound ? Origin : parameter == P1 && _end1 != null ? _end1 : Origin + Direction * parameter;
        public override double Length => IsBound ? P1 - P0 : double.PositiveInfinity;
        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));
        public override Curve CreateTransformed(Transform t) =>
            IsBound ? CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1))) : CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));
        internal override double ClosestParameter(XYZ point) => (point - Origin).DotProduct(Direction);
    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDir, XYZ yDir, double a0, double a1)
        {
            Center = center; Radius = radius; XDirection = xDir; YDirection = yDir; P0 = a0; P1 = a1;
        }

        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b - a, ac = c - a;
            XYZ n = ab.CrossProduct(c - b);
            double n2 = ab.CrossProduct(ac).DotProduct(ab.CrossProduct(ac));
            if (n.GetLength() < 1e-9 || n2 < 1e-18 || a.DistanceTo(c) < Line.ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear or coincident; no arc passes through them.");
            // Circumcentre of the triangle a, b, c.
            XYZ abXac = ab.CrossProduct(ac);
            XYZ center = a + (abXac.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(abXac) * ab.DotProduct(ab)) / (2 * n2);
            double r = center.DistanceTo(a);
            XYZ normal = n.Normalize();
            XYZ x = (a - center).Normalize();
            XYZ y = normal.CrossProduct(x);
            double end = AngleOf(c - center, x, y);
            if (end < 1e-12) end = 2 * Math.PI;
            return new Arc(center, r, x, y, 0, end);
        }

        private static double AngleOf(XYZ v, XYZ x, XYZ y)
        {
            double ang = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
            return ang < 0 ? ang + 2 * Math.PI : ang;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }

        public override XYZ EvaluateRaw(double parameter) =>
            Center + XDirection * (Radius * Math.Cos(parameter)) + YDirection * (Radius * Math.Sin(parameter));
        public override double Length => Radius * (P1 - P0);

        public override IList<XYZ> Tessellate()
        {
            const double chordTolerance = 0.00025; // feet
            double step = Math.PI / 18;
            if (Radius > chordTolerance) step = Math.Min(step, 2 * Math.Acos(1 - chordTolerance / Radius));
            int n = Math.Max(2, Math.Min(256, (int)Math.Ceiling((P1 - P0) / step)));
            var pts = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++) pts.Add(EvaluateRaw(P0 + (P1 - P0) * i / n));
            return pts;
        }

        public override Curve CreateReversed() =>
            // Mirror the frame so the same points are swept from end 1 back to end 0.
            new Arc(Center, Radius, XDirection, -YDirection, -P1, -P0);

        /// <summary>
        /// The radius is kept and the axes are normalized, so a scaling transform moves the centre
        /// but leaves the arc's size unchanged here, whereas Revit scales the arc
        /// (Line.CreateTransformed above does scale, through its end points).
        /// </summary>
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius, t.OfVector(XDirection).Normalize(), t.OfVector(YDirection).Normalize(), P0, P1);

        internal override double ClosestParameter(XYZ point)
        {
            XYZ v = point - Center;
            double ang = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            // Bring the angle into the arc's range where possible.
            while (ang < P0 - 1e-12) ang += 2 * Math.PI;
            while (ang > P0 + 2 * Math.PI) ang -= 2 * Math.PI;
            if (ang > P1)
            {
                // Outside the sweep: pick the nearer end by angular distance.
                double toEnd = ang - P1, toStart = P0 + 2 * Math.PI - ang;
                ang = toEnd < toStart ? P1 : P0;
            }
            return ang;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        internal const double JoinTolerance = 0.0005;
        private readonly List<Curve> _curves = new();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            if (curves == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curves");
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is unbound.", "curve");
            if (_curves.Count > 0 && _curves[^1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > JoinTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the curve loop.", "curve");
            if (_curves.Count > 0 && !IsOpen())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve loop is already closed.", "curve");
            _curves.Add(curve);
        }

        public bool IsOpen() =>
            _curves.Count == 0 || _curves[0].GetEndPoint(0).DistanceTo(_curves[^1].GetEndPoint(1)) > JoinTolerance;

        public int NumberOfCurves() => _curves.Count;

        /// <summary>The loop as a polyline: each curve tessellated, the last point of each curve dropped.</summary>
        internal List<XYZ> Points()
        {
            var pts = PolyMath.WithoutRepeats(_curves.SelectMany(c => c.Tessellate().SkipLast(1)), 1e-9);
            if (IsOpen() && _curves.Count > 0) pts.Add(_curves[^1].GetEndPoint(1));
            return pts;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
