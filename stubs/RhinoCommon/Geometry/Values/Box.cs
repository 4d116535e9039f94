// Stand-in for RhinoCommon: Rhino.Geometry.Box, Cylinder and Rectangle3d (plane-based values).
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Box : IEquatable<Box>
    {
        Plane m_plane;
        Interval m_dx, m_dy, m_dz;

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            m_plane = basePlane; m_dx = xSize; m_dy = ySize; m_dz = zSize;
        }

        /// <summary>The world-aligned box of a bounding box.</summary>
        public Box(BoundingBox bbox)
        {
            m_plane = Plane.WorldXY;
            m_dx = new Interval(bbox.Min.X, bbox.Max.X);
            m_dy = new Interval(bbox.Min.Y, bbox.Max.Y);
            m_dz = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        public Interval X { get => m_dx; set => m_dx = value; }
        public Interval Y { get => m_dy; set => m_dy = value; }

        public bool IsValid => m_plane.IsValid && m_dx.IsIncreasing && m_dy.IsIncreasing && m_dz.IsIncreasing;

        /// <summary>Corners: the bottom face (Z.T0) counter-clockwise from (X.T0, Y.T0), then the top face likewise.</summary>
        public Point3d[] GetCorners() => new[]
        {
            m_plane.PointAt(m_dx.T0, m_dy.T0, m_dz.T0), m_plane.PointAt(m_dx.T1, m_dy.T0, m_dz.T0),
            m_plane.PointAt(m_dx.T1, m_dy.T1, m_dz.T0), m_plane.PointAt(m_dx.T0, m_dy.T1, m_dz.T0),
            m_plane.PointAt(m_dx.T0, m_dy.T0, m_dz.T1), m_plane.PointAt(m_dx.T1, m_dy.T0, m_dz.T1),
            m_plane.PointAt(m_dx.T1, m_dy.T1, m_dz.T1), m_plane.PointAt(m_dx.T0, m_dy.T1, m_dz.T1),
        };

        public Brep ToBrep() => Brep.CreateFromBox(this);

        public static bool operator ==(Box a, Box b) => a.m_plane == b.m_plane && a.m_dx == b.m_dx && a.m_dy == b.m_dy && a.m_dz == b.m_dz;
        public static bool operator !=(Box a, Box b) => !(a == b);
        public bool Equals(Box other) => this == other;
        public override bool Equals(object obj) => obj is Box b && this == b;
        public override int GetHashCode() => m_plane.GetHashCode() ^ m_dx.GetHashCode() ^ m_dy.GetHashCode() ^ m_dz.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Plane={0} X={1} Y={2} Z={3}", m_plane, m_dx, m_dy, m_dz);
    }

    public struct Cylinder : IEquatable<Cylinder>
    {
        Circle m_basecircle;
        double m_height1, m_height2;

        /// <summary>Cylinder on the circle, from its plane up (along the normal) by height; a negative height goes down.</summary>
        public Cylinder(Circle baseCircle, double height) { m_basecircle = baseCircle; m_height1 = 0.0; m_height2 = height; }

        public Plane BasePlane { get => m_basecircle.Plane; set => m_basecircle.Plane = value; }
        public double Radius { get => m_basecircle.Radius; set => m_basecircle.Radius = value; }
        public double Height1 { get => m_height1; set => m_height1 = value; }
        public double Height2 { get => m_height2; set => m_height2 = value; }
        public bool IsValid => m_basecircle.IsValid && RhinoMath.IsValidDouble(m_height1) && RhinoMath.IsValidDouble(m_height2);

        public Brep ToBrep(bool capBottom, bool capTop) => Brep.CreateFromCylinder(this, capBottom, capTop);

        public static bool operator ==(Cylinder a, Cylinder b) => a.m_basecircle == b.m_basecircle && a.m_height1 == b.m_height1 && a.m_height2 == b.m_height2;
        public static bool operator !=(Cylinder a, Cylinder b) => !(a == b);
        public bool Equals(Cylinder other) => this == other;
        public override bool Equals(object obj) => obj is Cylinder c && this == c;
        public override int GetHashCode() => m_basecircle.GetHashCode() ^ m_height1.GetHashCode() ^ m_height2.GetHashCode();
    }

    public struct Rectangle3d : IEquatable<Rectangle3d>
    {
        Plane m_plane;
        Interval m_x, m_y;

        public Rectangle3d(Plane plane, Interval width, Interval height) { m_plane = plane; m_x = width; m_y = height; }

        /// <summary>The rectangle in the plane with the projections of the two points as opposite corners.</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            m_plane = plane;
            plane.ClosestParameter(cornerA, out double s0, out double t0);
            plane.ClosestParameter(cornerB, out double s1, out double t1);
            m_x = new Interval(s0, s1);
            m_y = new Interval(t0, t1);
            MakeIncreasing();
        }

        public void MakeIncreasing() { m_x.MakeIncreasing(); m_y.MakeIncreasing(); }

        /// <summary>Corners 0..3: (X.T0,Y.T0), (X.T1,Y.T0), (X.T1,Y.T1), (X.T0,Y.T1).</summary>
        public Point3d Corner(int index) => index switch
        {
            0 => m_plane.PointAt(m_x.T0, m_y.T0),
            1 => m_plane.PointAt(m_x.T1, m_y.T0),
            2 => m_plane.PointAt(m_x.T1, m_y.T1),
            3 => m_plane.PointAt(m_x.T0, m_y.T1),
            _ => Point3d.Unset,
        };

        /// <summary>The closed polyline of the four corners (five points).</summary>
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });

        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();

        public static bool operator ==(Rectangle3d a, Rectangle3d b) => a.m_plane == b.m_plane && a.m_x == b.m_x && a.m_y == b.m_y;
        public static bool operator !=(Rectangle3d a, Rectangle3d b) => !(a == b);
        public bool Equals(Rectangle3d other) => this == other;
        public override bool Equals(object obj) => obj is Rectangle3d r && this == r;
        public override int GetHashCode() => m_plane.GetHashCode() ^ m_x.GetHashCode() ^ m_y.GetHashCode();
    }
}
