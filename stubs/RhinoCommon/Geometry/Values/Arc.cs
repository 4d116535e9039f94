// Stand-in for RhinoCommon: Rhino.Geometry.Arc (a circle and an increasing angle interval, in radians from the plane's X axis).
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Arc : IEquatable<Arc>
    {
        Plane m_plane;
        double m_radius;
        Interval m_angle;

        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0.0, angleRadians)) { }
        public Arc(Circle circle, Interval angleIntervalRadians)
        {
            m_plane = circle.Plane; m_radius = circle.Radius; m_angle = angleIntervalRadians;
        }
        public Arc(Plane plane, double radius, double angleRadians) : this(new Circle(plane, radius), angleRadians) { }

        /// <summary>Arc from startPoint through pointOnInterior to endPoint.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            this = Unset;
            if (!Circle.TryThroughPoints(startPoint, pointOnInterior, endPoint, out Plane plane, out double radius)) return;
            var c = new Circle(plane, radius);
            c.ClosestParameter(endPoint, out double a);
            if (!(a > 0.0)) return;
            this = new Arc(c, new Interval(0.0, a));
        }

        /// <summary>Arc that starts at pointA heading along tangentA and ends at pointB.</summary>
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            this = Unset;
            Vector3d chord = pointB - pointA;
            Vector3d z = Vector3d.CrossProduct(tangentA, chord);
            if (!z.Unitize()) return;
            Vector3d inward = Vector3d.CrossProduct(z, tangentA);
            if (!inward.Unitize()) return;
            double k = chord * inward;
            if (Math.Abs(k) <= RhinoMath.ZeroTolerance) return;
            Point3d center = pointA + (chord.SquareLength / (2.0 * k)) * inward;
            Vector3d x = pointA - center;
            double radius = x.Length;
            if (!(radius > 0.0) || !x.Unitize()) return;
            var c = new Circle(new Plane(center, x, Vector3d.CrossProduct(z, x)), radius);
            c.ClosestParameter(pointB, out double a);
            if (a <= RhinoMath.ZeroTolerance || a >= 2.0 * Math.PI - RhinoMath.ZeroTolerance) return;
            this = new Arc(c, new Interval(0.0, a));
        }

        public static Arc Unset => new Arc { m_plane = Plane.Unset, m_radius = RhinoMath.UnsetValue, m_angle = Interval.Unset };

        public Plane Plane { get => m_plane; set => m_plane = value; }
        public double Radius { get => m_radius; set => m_radius = value; }
        public Point3d Center { get => m_plane.Origin; set => m_plane.Origin = value; }
        public Interval AngleDomain { get => m_angle; set => m_angle = value; }
        public double Angle { get => m_angle.Length; set => m_angle.T1 = m_angle.T0 + value; }
        public double Length => Math.Abs(Angle * m_radius);
        public Point3d StartPoint => PointAt(m_angle.T0);
        public Point3d MidPoint => PointAt(m_angle.Mid);
        public Point3d EndPoint => PointAt(m_angle.T1);

        public bool IsValid =>
            RhinoMath.IsValidDouble(m_radius) && m_radius > 0.0 && m_plane.IsValid && m_angle.IsValid &&
            Angle > RhinoMath.ZeroTolerance && Angle <= 2.0 * Math.PI + RhinoMath.ZeroTolerance;

        Circle AsCircle => new Circle(m_plane, m_radius);

        public Point3d PointAt(double t) => AsCircle.PointAt(t);

        /// <summary>Angle parameter of the closest point on the arc (an end when the circle's closest point lies outside it).</summary>
        public double ClosestParameter(Point3d testPoint)
        {
            AsCircle.ClosestParameter(testPoint, out double t);
            double t0 = m_angle.T0, t1 = m_angle.T1, twoPi = 2.0 * Math.PI;
            while (t < t0) t += twoPi;
            while (t >= t0 + twoPi) t -= twoPi;
            if (t <= t1) return t;
            // outside the arc: the nearer end by angle
            return (t - t1) <= (t0 + twoPi - t) ? t1 : t0;
        }

        public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));

        public bool Transform(Transform xform)
        {
            var c = AsCircle;
            if (!c.Transform(xform)) return false;
            m_plane = c.Plane; m_radius = c.Radius;
            return true;
        }

        public static bool operator ==(Arc a, Arc b) => a.m_plane == b.m_plane && a.m_radius == b.m_radius && a.m_angle == b.m_angle;
        public static bool operator !=(Arc a, Arc b) => !(a == b);

        public bool Equals(Arc other) => this == other;
        public override bool Equals(object obj) => obj is Arc a && this == a;
        public override int GetHashCode() => m_plane.GetHashCode() ^ m_radius.GetHashCode() ^ m_angle.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Center={0} Radius={1} Angle={2}", Center, m_radius, Angle);
    }
}
