// Stand-in for RhinoCommon: Rhino.Geometry.Vector3d.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Vector3d : IEquatable<Vector3d>
    {
        double m_x, m_y, m_z;

        public Vector3d(double x, double y, double z) { m_x = x; m_y = y; m_z = z; }
        public Vector3d(Point3d point) { m_x = point.X; m_y = point.Y; m_z = point.Z; }
        public Vector3d(Vector3f vector) { m_x = vector.X; m_y = vector.Y; m_z = vector.Z; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double X { get => m_x; set => m_x = value; }
        public double Y { get => m_y; set => m_y = value; }
        public double Z { get => m_z; set => m_z = value; }

        public double this[int index]
        {
            get => index switch { 0 => m_x, 1 => m_y, 2 => m_z, _ => throw new IndexOutOfRangeException() };
            set { if (index == 0) m_x = value; else if (index == 1) m_y = value; else if (index == 2) m_z = value; else throw new IndexOutOfRangeException(); }
        }

        /// <summary>Length computed with the largest coordinate factored out, so tiny and huge vectors do not under- or overflow.</summary>
        internal static double LengthOf(double x, double y, double z)
        {
            if (!RhinoMath.IsValidDouble(x) || !RhinoMath.IsValidDouble(y) || !RhinoMath.IsValidDouble(z)) return 0.0;
            double a = Math.Abs(x), b = Math.Abs(y), c = Math.Abs(z);
            if (b >= a && b >= c) (a, b) = (b, a);
            else if (c >= a && c >= b) (a, c) = (c, a);
            if (a > double.Epsilon)
            {
                b /= a; c /= a;
                return a * Math.Sqrt(1.0 + b * b + c * c);
            }
            return a > 0.0 && !double.IsInfinity(a) ? a : 0.0;
        }

        public double Length => LengthOf(m_x, m_y, m_z);
        public double SquareLength => m_x * m_x + m_y * m_y + m_z * m_z;
        public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y) && RhinoMath.IsValidDouble(m_z);
        public bool IsZero => m_x == 0.0 && m_y == 0.0 && m_z == 0.0;

        /// <summary>
        /// This stub negates every coordinate and always returns true, unlike RhinoCommon, which
        /// leaves coordinates equal to RhinoMath.UnsetValue unchanged and returns false.
        /// </summary>
        public bool Reverse() { m_x = -m_x; m_y = -m_y; m_z = -m_z; return true; }

        /// <summary>Scales to length 1; false (and unchanged) when the vector is zero or invalid.</summary>
        public bool Unitize()
        {
            if (!IsValid) return false;
            double d = Length;
            if (!(d > 0.0)) return false;
            d = 1.0 / d;
            m_x *= d; m_y *= d; m_z *= d;
            return true;
        }

        public void Transform(Transform transformation)
        {
            double x = transformation.M00 * m_x + transformation.M01 * m_y + transformation.M02 * m_z;
            double y = transformation.M10 * m_x + transformation.M11 * m_y + transformation.M12 * m_z;
            double z = transformation.M20 * m_x + transformation.M21 * m_y + transformation.M22 * m_z;
            m_x = x; m_y = y; m_z = z;
        }

        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (!RhinoMath.IsValidDouble(angleRadians) || !rotationAxis.IsValid) return false;
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin));
            return true;
        }

        /// <summary>Sets this to a vector perpendicular to <paramref name="other"/> by openNURBS' rule:
        /// the two largest-magnitude coordinates swapped with one negated, the third zero.</summary>
        public bool PerpendicularTo(Vector3d other)
        {
            double ax = Math.Abs(other.m_x), ay = Math.Abs(other.m_y), az = Math.Abs(other.m_z);
            int i, j, k; double a, b;
            if (ay > ax)
            {
                if (az > ay) { i = 2; j = 1; k = 0; a = other.m_z; b = -other.m_y; }
                else if (az >= ax) { i = 1; j = 2; k = 0; a = other.m_y; b = -other.m_z; }
                else { i = 1; j = 0; k = 2; a = other.m_y; b = -other.m_x; }
            }
            else if (az > ax) { i = 2; j = 0; k = 1; a = other.m_z; b = -other.m_x; }
            else if (az > ay) { i = 0; j = 2; k = 1; a = other.m_x; b = -other.m_z; }
            else { i = 0; j = 1; k = 2; a = other.m_x; b = -other.m_y; }
            this[i] = b; this[j] = a; this[k] = 0.0;
            return a != 0.0;
        }

        /// <summary>+1 parallel, -1 antiparallel, 0 neither (or a zero vector).</summary>
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0.0)) return 0;
            double cos = (m_x * other.m_x + m_y * other.m_y + m_z * other.m_z) / ll;
            double cosTol = Math.Cos(angleTolerance);
            return cos >= cosTol ? 1 : cos <= -cosTol ? -1 : 0;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.m_y * b.m_z - b.m_y * a.m_z, a.m_z * b.m_x - b.m_z * a.m_x, a.m_x * b.m_y - b.m_x * a.m_y);

        /// <summary>Angle in [0, pi]; RhinoMath.UnsetValue when either vector is zero.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            double dot = Math.Max(-1.0, Math.Min(1.0, a * b));
            return Math.Acos(dot);
        }

        public static double Multiply(Vector3d a, Vector3d b) => a * b;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.m_x, -v.m_y, -v.m_z);
        public static double operator *(Vector3d a, Vector3d b) => a.m_x * b.m_x + a.m_y * b.m_y + a.m_z * b.m_z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.m_x * t, v.m_y * t, v.m_z * t);
        public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.m_x * t, v.m_y * t, v.m_z * t);
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.m_x / t, v.m_y / t, v.m_z / t);

        public static bool operator ==(Vector3d a, Vector3d b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

        public static implicit operator Vector3d(Vector3f vector) => new Vector3d(vector);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
    }
}
