// Stand-in for RhinoCommon: Rhino.Geometry.Point3f and Vector3f (single precision, as mesh vertices and normals).
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3f : IEquatable<Point3f>
    {
        float m_x, m_y, m_z;

        public Point3f(float x, float y, float z) { m_x = x; m_y = y; m_z = z; }

        public float X { get => m_x; set => m_x = value; }
        public float Y { get => m_y; set => m_y = value; }
        public float Z { get => m_z; set => m_z = value; }

        public static Point3f operator +(Point3f a, Point3f b) => new Point3f(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z);
        public static Point3f operator +(Point3f point, Vector3f vector) => new Point3f(point.m_x + vector.X, point.m_y + vector.Y, point.m_z + vector.Z);
        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
        public static bool operator ==(Point3f a, Point3f b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);

        public bool Equals(Point3f other) => this == other;
        public override bool Equals(object obj) => obj is Point3f p && this == p;
        public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
    }

    public struct Vector3f : IEquatable<Vector3f>
    {
        float m_x, m_y, m_z;

        public Vector3f(float x, float y, float z) { m_x = x; m_y = y; m_z = z; }

        public float X { get => m_x; set => m_x = value; }
        public float Y { get => m_y; set => m_y = value; }
        public float Z { get => m_z; set => m_z = value; }

        public float Length => (float)Vector3d.LengthOf(m_x, m_y, m_z);
        public bool IsValid => RhinoMath.IsValidSingle(m_x) && RhinoMath.IsValidSingle(m_y) && RhinoMath.IsValidSingle(m_z);
        public bool IsZero => m_x == 0f && m_y == 0f && m_z == 0f;

        public static float operator *(Vector3f a, Vector3f b) => a.m_x * b.m_x + a.m_y * b.m_y + a.m_z * b.m_z;
        public static explicit operator Vector3f(Vector3d vector) => new Vector3f((float)vector.X, (float)vector.Y, (float)vector.Z);
        public static bool operator ==(Vector3f a, Vector3f b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);

        public bool Equals(Vector3f other) => this == other;
        public override bool Equals(object obj) => obj is Vector3f v && this == v;
        public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
    }
}
