// Stand-in for Revit: Transform, Plane, BoundingBoxXYZ and the curves (Curve, Line, Arc, CurveLoop) of Autodesk.Revit.DB.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Transform : APIObject
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        private Transform() { Origin = XYZ.Zero; BasisX = XYZ.BasisX; BasisY = XYZ.BasisY; BasisZ = XYZ.BasisZ; }

        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ u = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + u.CrossProduct(v) * Math.Sin(angle) + u * (u.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
        public bool IsTranslation =>
            BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
        };
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse are the cross products of the columns divided by the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public class Plane : APIObject
    {
        private Plane(XYZ origin, XYZ normal)
        {
            Origin = origin;
            Normal = normal.Normalize();
            // Revit's choice for a horizontal plane: XVec = BasisX, YVec = BasisY.
            XVec = (Math.Abs(Normal.Z) > 0.9 ? XYZ.BasisY.CrossProduct(Normal) : XYZ.BasisZ.CrossProduct(Normal)).Normalize();
            YVec = Normal.CrossProduct(XVec);
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal == null || origin == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(normal == null ? "normal" : "origin");
            if (normal.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal vector has zero length.", "normal");
            return new Plane(origin, normal);
        }

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            XYZ n = (point2 - point1).CrossProduct(point3 - point1);
            if (n.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            return new Plane(point1, n);
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            var p = new Plane(origin, basisX.CrossProduct(basisY)) { XVec = basisX.Normalize() };
            p.YVec = p.Normal.CrossProduct(p.XVec);
            return p;
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class IntersectionResult : APIObject
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
        public UV UVPoint { get; internal set; }
    }

    public abstract class Curve : GeometryObject
    {
        protected double P0, P1;
        public bool IsBound { get; protected set; } = true;
        public double GetEndParameter(int index) => index == 0 ? P0 : P1;

        public abstract XYZ EvaluateRaw(double parameter);
        public XYZ Evaluate(double parameter, bool normalized) => EvaluateRaw(normalized ? P0 + parameter * (P1 - P0) : parameter);
        public XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The index must be 0 or 1.", "index");
            return EvaluateRaw(index == 0 ? P0 : P1);
        }

        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateReversed();
        public abstract Curve CreateTransformed(Transform transform);
        internal abstract double ClosestParameter(XYZ point);

        public double ComputeNormalizedParameter(double rawParameter) => (rawParameter - P0) / (P1 - P0);
        public double ComputeRawParameter(double normalizedParameter) => P0 + normalizedParameter * (P1 - P0);

        public IntersectionResult Project(XYZ point)
        {
            double t = ClosestParameter(point);
            if (IsBound) t = Math.Max(Math.Min(P0, P1), Math.Min(Math.Max(P0, P1), t));
            XYZ q = EvaluateRaw(t);
            // An end may be nearer than the clamped foot (arcs); check both.
            if (IsBound)
                foreach (double e in new[] { P0, P1 })
                    if (EvaluateRaw(e).DistanceTo(point) < q.DistanceTo(point)) { t = e; q = EvaluateRaw(e); }
            return new IntersectionResult { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;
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

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        {
            if (radius <= 0 || endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid arc radius or angles.");
            return new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid arc radius or angles.");
            return new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize(), startAngle, endAngle);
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
        public XYZ Normal => XDirection.CrossProduct(YDirection);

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

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.ToList());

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
        public double GetExactLength() => _curves.Sum(c => c.Length);

        public bool HasPlane()
        {
            var pts = Points();
            if (pts.Count < 3) return false;
            XYZ n = PolyMath.Newell(pts);
            if (n.GetLength() < 1e-12) return false;
            n = n.Normalize();
            return pts.All(p => Math.Abs((p - pts[0]).DotProduct(n)) < 1e-6);
        }

        public Plane GetPlane()
        {
            if (!HasPlane()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve loop is not planar.");
            var pts = Points();
            return Plane.CreateByNormalAndOrigin(PolyMath.Newell(pts), pts[0]);
        }

        public bool IsCounterclockwise(XYZ normal) => PolyMath.Newell(Points()).DotProduct(normal) > 0;

        public void Flip()
        {
            var rev = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear();
            _curves.AddRange(rev);
        }

        public void Transform(Transform transform)
        {
            var moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear();
            _curves.AddRange(moved);
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        {
            var copy = CreateViaCopy(loop);
            copy.Transform(transform);
            return copy;
        }

        /// <summary>The loop as a polyline: each curve tessellated, the last point of each curve dropped.</summary>
        internal List<XYZ> Points()
        {
            var pts = new List<XYZ>();
            foreach (var c in _curves)
            {
                var t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++)
                    if (pts.Count == 0 || pts[^1].DistanceTo(t[i]) > 1e-9) pts.Add(t[i]);
            }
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
