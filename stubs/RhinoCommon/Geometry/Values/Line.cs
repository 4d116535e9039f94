// Stand-in for RhinoCommon: Rhino.Geometry.Line and Ray3d.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Line : IEquatable<Line>
    {
        Point3d m_from, m_to;

        public Line(Point3d from, Point3d to) { m_from = from; m_to = to; }
        public Line(Point3d start, Vector3d span) { m_from = start; m_to = start + span; }

        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public Point3d From { get => m_from; set => m_from = value; }
        public Point3d To { get => m_to; set => m_to = value; }

        public double Length => m_from.DistanceTo(m_to);
        public Vector3d Direction => m_to - m_from;
        public Vector3d UnitTangent { get { var v = m_to - m_from; v.Unitize(); return v; } }

        /// <summary>(1-t)*From + t*To; coordinates equal at both ends stay exact.</summary>
        public Point3d PointAt(double t)
        {
            double s = 1.0 - t;
            return new Point3d(
                m_from.X == m_to.X ? m_from.X : s * m_from.X + t * m_to.X,
                m_from.Y == m_to.Y ? m_from.Y : s * m_from.Y + t * m_to.Y,
                m_from.Z == m_to.Z ? m_from.Z : s * m_from.Z + t * m_to.Z);
        }

        /// <summary>Parameter of the closest point on the infinite line (0 at From, 1 at To).</summary>
        public double ClosestParameter(Point3d testPoint)
        {
            Vector3d d = Direction;
            double dd = d.SquareLength;
            if (!(dd > 0.0)) return 0.0;
            return testPoint.DistanceTo(m_from) <= testPoint.DistanceTo(m_to)
                ? ((testPoint - m_from) * d) / dd
                : 1.0 + ((testPoint - m_to) * d) / dd;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0.0, Math.Min(1.0, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => testPoint.DistanceTo(ClosestPoint(testPoint, limitToFiniteSegment));

        public static bool operator ==(Line a, Line b) => a.m_from == b.m_from && a.m_to == b.m_to;
        public static bool operator !=(Line a, Line b) => !(a == b);

        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => m_from.GetHashCode() ^ m_to.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_from, m_to);
    }

    public struct Ray3d : IEquatable<Ray3d>
    {
        Point3d m_p;
        Vector3d m_v;

        public Ray3d(Point3d position, Vector3d direction) { m_p = position; m_v = direction; }

        public Point3d Position => m_p;
        public Vector3d Direction => m_v;

        public Point3d PointAt(double t) => m_p + t * m_v;

        public static bool operator ==(Ray3d a, Ray3d b) => a.m_p == b.m_p && a.m_v == b.m_v;
        public static bool operator !=(Ray3d a, Ray3d b) => !(a == b);
        public bool Equals(Ray3d other) => this == other;
        public override bool Equals(object obj) => obj is Ray3d r && this == r;
        public override int GetHashCode() => m_p.GetHashCode() ^ m_v.GetHashCode();
    }
}
