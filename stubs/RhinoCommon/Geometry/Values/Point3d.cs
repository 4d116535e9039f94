// Stand-in for RhinoCommon: Rhino.Geometry.Point3d.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        double m_x, m_y, m_z;

        public Point3d(double x, double y, double z) { m_x = x; m_y = y; m_z = z; }
        public Point3d(Vector3d vector) { m_x = vector.X; m_y = vector.Y; m_z = vector.Z; }
        public Point3d(Point3f point) { m_x = point.X; m_y = point.Y; m_z = point.Z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double X { get => m_x; set => m_x = value; }
        public double Y { get => m_y; set => m_y = value; }
        public double Z { get => m_z; set => m_z = value; }

        public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y) && RhinoMath.IsValidDouble(m_z);

        public double DistanceTo(Point3d other) =>
            IsValid && other.IsValid ? Vector3d.LengthOf(other.m_x - m_x, other.m_y - m_y, other.m_z - m_z) : 0.0;

        public double DistanceToSquared(Point3d other)
        {
            if (!IsValid || !other.IsValid) return 0.0;
            double dx = other.m_x - m_x, dy = other.m_y - m_y, dz = other.m_z - m_z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>Applies the transform with the homogeneous divide.</summary>
        public void Transform(Transform xform) => this = xform * this;

        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.m_x + vector.X, point.m_y + vector.Y, point.m_z + vector.Z);
        public static Point3d operator +(Point3d point1, Point3d point2) => new Point3d(point1.m_x + point2.m_x, point1.m_y + point2.m_y, point1.m_z + point2.m_z);
        public static Vector3d operator -(Point3d point1, Point3d point2) => new Vector3d(point1.m_x - point2.m_x, point1.m_y - point2.m_y, point1.m_z - point2.m_z);
        public static Point3d operator -(Point3d point, Vector3d vector) => new Point3d(point.m_x - vector.X, point.m_y - vector.Y, point.m_z - vector.Z);
        public static Point3d operator *(Point3d point, double t) => new Point3d(point.m_x * t, point.m_y * t, point.m_z * t);
        public static Point3d operator *(double t, Point3d point) => new Point3d(point.m_x * t, point.m_y * t, point.m_z * t);
        public static Point3d operator /(Point3d point, double t) => new Point3d(point.m_x / t, point.m_y / t, point.m_z / t);

        public static bool operator ==(Point3d a, Point3d b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public static implicit operator Point3d(Point3f point) => new Point3d(point);
        public static explicit operator Point3d(Vector3d vector) => new Point3d(vector);
        public static explicit operator Vector3d(Point3d point) => new Vector3d(point);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
    }
}
