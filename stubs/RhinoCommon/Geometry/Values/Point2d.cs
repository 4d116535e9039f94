// Stand-in for RhinoCommon: Rhino.Geometry.Point2d and Vector2d.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        double m_x, m_y;

        public Point2d(double x, double y) { m_x = x; m_y = y; }

        public double X { get => m_x; set => m_x = value; }
        public double Y { get => m_y; set => m_y = value; }
        public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y);

        public double DistanceTo(Point2d other) => IsValid && other.IsValid ? Vector3d.LengthOf(other.m_x - m_x, other.m_y - m_y, 0.0) : 0.0;

        public static bool operator ==(Point2d a, Point2d b) => a.m_x == b.m_x && a.m_y == b.m_y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);

        public bool Equals(Point2d other) => this == other;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_x, m_y);
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        double m_x, m_y;

        public Vector2d(double x, double y) { m_x = x; m_y = y; }

        public double X { get => m_x; set => m_x = value; }
        public double Y { get => m_y; set => m_y = value; }
        public double Length => Vector3d.LengthOf(m_x, m_y, 0.0);
        public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y);

        /// <summary>Scales to length 1; false (and unchanged) when zero or invalid.</summary>
        public bool Unitize()
        {
            if (!IsValid) return false;
            double d = Length;
            if (!(d > 0.0)) return false;
            d = 1.0 / d;
            m_x *= d; m_y *= d;
            return true;
        }

        public static bool operator ==(Vector2d a, Vector2d b) => a.m_x == b.m_x && a.m_y == b.m_y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);

        public bool Equals(Vector2d other) => this == other;
        public override bool Equals(object obj) => obj is Vector2d v && this == v;
        public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_x, m_y);
    }
}
