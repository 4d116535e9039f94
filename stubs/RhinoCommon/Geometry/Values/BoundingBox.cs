// Stand-in for RhinoCommon: Rhino.Geometry.BoundingBox (world-axis aligned).
using System.Globalization;

namespace Rhino.Geometry
{
    public struct BoundingBox : IEquatable<BoundingBox>
    {
        Point3d m_min, m_max;

        public BoundingBox(Point3d min, Point3d max) { m_min = min; m_max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            m_min = new Point3d(minX, minY, minZ); m_max = new Point3d(maxX, maxY, maxZ);
        }

        /// <summary>Tight box of the valid points; Empty when there are none.</summary>
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(p);
        }

        public BoundingBox(IEnumerable<Point3d> points, Transform xform)
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(xform * p);
        }

        /// <summary>The invalid box (min (1,0,0), max (-1,0,0)).</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public Point3d Min { get => m_min; set => m_min = value; }
        public Point3d Max { get => m_max; set => m_max = value; }

        public bool IsValid => m_min.IsValid && m_max.IsValid && m_min.X <= m_max.X && m_min.Y <= m_max.Y && m_min.Z <= m_max.Z;
        public Point3d Center => 0.5 * (m_min + m_max);
        public Vector3d Diagonal => m_max - m_min;

        /// <summary>Corners: the bottom face (min Z) counter-clockwise from Min, then the top face likewise. Null when invalid.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = m_min.X, y0 = m_min.Y, z0 = m_min.Z, x1 = m_max.X, y1 = m_max.Y, z1 = m_max.Z;
            return new[]
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
            };
        }

        public Point3d ClosestPoint(Point3d point) => new Point3d(
            Math.Max(m_min.X, Math.Min(m_max.X, point.X)), Math.Max(m_min.Y, Math.Min(m_max.Y, point.Y)), Math.Max(m_min.Z, Math.Min(m_max.Z, point.Z)));

        /// <summary>Inside or on the boundary; strictly inside when <paramref name="strict"/>.</summary>
        public bool Contains(Point3d point, bool strict)
        {
            if (!IsValid || !point.IsValid) return false;
            if (strict)
                return m_min.X < point.X && point.X < m_max.X && m_min.Y < point.Y && point.Y < m_max.Y && m_min.Z < point.Z && point.Z < m_max.Z;
            return m_min.X <= point.X && point.X <= m_max.X && m_min.Y <= point.Y && point.Y <= m_max.Y && m_min.Z <= point.Z && point.Z <= m_max.Z;
        }

        public void Inflate(double amount) => Inflate(amount, amount, amount);

        /// <summary>Moves Min down and Max up by the amounts; an invalid box is left alone.</summary>
        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            m_min = new Point3d(m_min.X - xAmount, m_min.Y - yAmount, m_min.Z - zAmount);
            m_max = new Point3d(m_max.X + xAmount, m_max.Y + yAmount, m_max.Z + zAmount);
        }

        /// <summary>Grows to include the other box; an invalid box takes the other's extent.</summary>
        public void Union(BoundingBox other) => this = Union(this, other);
        public void Union(Point3d point) => this = Union(this, point);

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!b.IsValid) return a.IsValid ? a : Empty;
            if (!a.IsValid) return b;
            return new BoundingBox(
                Math.Min(a.m_min.X, b.m_min.X), Math.Min(a.m_min.Y, b.m_min.Y), Math.Min(a.m_min.Z, b.m_min.Z),
                Math.Max(a.m_max.X, b.m_max.X), Math.Max(a.m_max.Y, b.m_max.Y), Math.Max(a.m_max.Z, b.m_max.Z));
        }

        public static BoundingBox Union(BoundingBox box, Point3d point)
        {
            if (!point.IsValid) return box;
            return Union(box, new BoundingBox(point, point));
        }

        /// <summary>Replaces the box by the bounds of its eight transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            var corners = GetCorners();
            if (corners == null) return false;
            this = new BoundingBox(corners, xform);
            return IsValid;
        }

        public static bool operator ==(BoundingBox a, BoundingBox b) => a.m_min == b.m_min && a.m_max == b.m_max;
        public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);

        public bool Equals(BoundingBox other) => this == other;
        public override bool Equals(object obj) => obj is BoundingBox b && this == b;
        public override int GetHashCode() => m_min.GetHashCode() ^ m_max.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} - {1}", m_min, m_max);
    }
}
