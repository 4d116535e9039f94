// Stand-in for RhinoCommon: Rhino.Geometry.Circle (a plane and a radius; t is the angle from the plane's X axis).
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Circle : IEquatable<Circle>
    {
        Plane m_plane;
        double m_radius;

        public Circle(Plane plane, double radius) { m_plane = plane; m_radius = radius; }

        internal static bool TryThroughPoints(Point3d p, Point3d q, Point3d r, out Plane plane, out double radius)
        {
            plane = Plane.Unset; radius = 0.0;
            Vector3d a = q - p, b = r - p;
            Vector3d n = Vector3d.CrossProduct(a, b);
            double nn = n.SquareLength;
            if (!(nn > 0.0)) return false;
            // Circumcenter relative to p: ((|a|^2 b - |b|^2 a) x n) / (2 |n|^2)
            Vector3d w = Vector3d.CrossProduct(a.SquareLength * b - b.SquareLength * a, n) / (2.0 * nn);
            Point3d c = p + w;
            Vector3d x = p - c;
            radius = x.Length;
            if (!(radius > 0.0) || !x.Unitize() || !n.Unitize()) return false;
            Vector3d y = Vector3d.CrossProduct(n, x);
            if (!y.Unitize()) return false;
            plane = new Plane(c, x, y);
            return plane.IsValid;
        }

        public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);

        public Plane Plane { get => m_plane; set => m_plane = value; }
        public double Radius { get => m_radius; set => m_radius = value; }
        public Point3d Center { get => m_plane.Origin; set => m_plane.Origin = value; }
        public bool IsValid => RhinoMath.IsValidDouble(m_radius) && m_radius > 0.0 && m_plane.IsValid;

        public Point3d PointAt(double t) => m_plane.PointAt(m_radius * Math.Cos(t), m_radius * Math.Sin(t));

        /// <summary>Angle in [0, 2pi) of the point's projection; 0 for the center.</summary>
        public bool ClosestParameter(Point3d testPoint, out double t)
        {
            m_plane.ClosestParameter(testPoint, out double u, out double v);
            if (u == 0.0 && v == 0.0) { t = 0.0; return true; }
            t = Math.Atan2(v, u);
            if (t < 0.0) t += 2.0 * Math.PI;
            return true;
        }

        public bool Transform(Transform xform)
        {
            // Rhino keeps a circle a circle: transform the plane and scale the radius by the X axis' image length.
            Vector3d rx = xform * (m_radius * m_plane.XAxis);
            Plane p = m_plane;
            if (!p.Transform(xform)) return false;
            m_plane = p;
            m_radius = rx.Length;
            return true;
        }

        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();

        public static bool operator ==(Circle a, Circle b) => a.m_plane == b.m_plane && a.m_radius == b.m_radius;
        public static bool operator !=(Circle a, Circle b) => !(a == b);

        public bool Equals(Circle other) => this == other;
        public override bool Equals(object obj) => obj is Circle c && this == c;
        public override int GetHashCode() => m_plane.GetHashCode() ^ m_radius.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Center={0} Radius={1}", Center, m_radius);
    }
}
