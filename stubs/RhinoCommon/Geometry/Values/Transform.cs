// Stand-in for RhinoCommon: Rhino.Geometry.Transform (4x4 matrix acting on column vectors, row-major).
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>
    /// A 4x4 matrix acting on column vectors. Translation sits in the fourth column, points are
    /// divided by the fourth row and vectors use only the upper 3x3 block. Factories either fill
    /// entries directly or compose Frame, ChangeBasis and the product operator, and ChangeBasis
    /// depends on TryGetInverse.
    /// </summary>
    public struct Transform : IEquatable<Transform>
    {
        double m_00, m_01, m_02, m_03;
        double m_10, m_11, m_12, m_13;
        double m_20, m_21, m_22, m_23;
        double m_30, m_31, m_32, m_33;

        public Transform(double diagonalValue) : this()
        {
            m_00 = m_11 = m_22 = m_33 = diagonalValue;
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform(0.0);

        public double M00 { get => m_00; set => m_00 = value; }
        public double M01 { get => m_01; set => m_01 = value; }
        public double M02 { get => m_02; set => m_02 = value; }
        public double M03 { get => m_03; set => m_03 = value; }
        public double M10 { get => m_10; set => m_10 = value; }
        public double M11 { get => m_11; set => m_11 = value; }
        public double M12 { get => m_12; set => m_12 = value; }
        public double M13 { get => m_13; set => m_13 = value; }
        public double M20 { get => m_20; set => m_20 = value; }
        public double M21 { get => m_21; set => m_21 = value; }
        public double M22 { get => m_22; set => m_22 = value; }
        public double M23 { get => m_23; set => m_23 = value; }
        public double M30 { get => m_30; set => m_30 = value; }
        public double M31 { get => m_31; set => m_31 = value; }
        public double M32 { get => m_32; set => m_32 = value; }
        public double M33 { get => m_33; set => m_33 = value; }

        public double this[int row, int column]
        {
            // Only the flat index row * 4 + column is range-checked. So row 0, column 5 reads M11,
            // where the setter and RhinoCommon throw; row 4, column 0 gives 16 and still throws.
            get => (row * 4 + column) switch
            {
                0 => m_00, 1 => m_01, 2 => m_02, 3 => m_03,
                4 => m_10, 5 => m_11, 6 => m_12, 7 => m_13,
                8 => m_20, 9 => m_21, 10 => m_22, 11 => m_23,
                12 => m_30, 13 => m_31, 14 => m_32, 15 => m_33,
                _ => throw new IndexOutOfRangeException(),
            };
            set
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
                switch (row * 4 + column)
                {
                    case 0: m_00 = value; break; case 1: m_01 = value; break; case 2: m_02 = value; break; case 3: m_03 = value; break;
                    case 4: m_10 = value; break; case 5: m_11 = value; break; case 6: m_12 = value; break; case 7: m_13 = value; break;
                    case 8: m_20 = value; break; case 9: m_21 = value; break; case 10: m_22 = value; break; case 11: m_23 = value; break;
                    case 12: m_30 = value; break; case 13: m_31 = value; break; case 14: m_32 = value; break; default: m_33 = value; break;
                }
            }
        }

        public bool IsValid
        {
            get
            {
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false;
                return true;
            }
        }

        public bool IsIdentity => this == Identity;

        // ---- factories ----

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.m_03 = dx; t.m_13 = dy; t.m_23 = dz;
            return t;
        }

        /// <summary>Uniform scale about <paramref name="anchor"/>.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.m_00 = t.m_11 = t.m_22 = scaleFactor;
            double k = 1.0 - scaleFactor;
            t.m_03 = k * anchor.X; t.m_13 = k * anchor.Y; t.m_23 = k * anchor.Z;
            return t;
        }

        /// <summary>Scales by the factors along the plane's X, Y and Z axes, fixing the plane's origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity;
            s.m_00 = xScaleFactor; s.m_11 = yScaleFactor; s.m_22 = zScaleFactor;
            var toPlane = Frame(plane.Origin, plane.XAxis, plane.YAxis, plane.ZAxis);  // local -> world
            var fromPlane = ChangeBasis(Plane.WorldXY, plane);                      // world -> local
            return toPlane * s * fromPlane;
        }

        /// <summary>Rotation by <paramref name="angleRadians"/> (right hand) about the axis through <paramref name="rotationCenter"/>.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
            Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), rotationAxis, rotationCenter);

        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var t = Identity;
            if (sinAngle == 0.0 && cosAngle == 1.0) return t;
            Vector3d a = rotationAxis;
            if (Math.Abs(a.SquareLength - 1.0) > RhinoMath.Epsilon) a.Unitize();
            double k = 1.0 - cosAngle;
            t.m_00 = a.X * a.X * k + cosAngle;
            t.m_01 = a.X * a.Y * k - a.Z * sinAngle;
            t.m_02 = a.X * a.Z * k + a.Y * sinAngle;
            t.m_10 = a.Y * a.X * k + a.Z * sinAngle;
            t.m_11 = a.Y * a.Y * k + cosAngle;
            t.m_12 = a.Y * a.Z * k - a.X * sinAngle;
            t.m_20 = a.Z * a.X * k - a.Y * sinAngle;
            t.m_21 = a.Z * a.Y * k + a.X * sinAngle;
            t.m_22 = a.Z * a.Z * k + cosAngle;
            Point3d c = rotationCenter;
            if (c.X != 0.0 || c.Y != 0.0 || c.Z != 0.0)
            {
                t.m_03 = -((t.m_00 - 1.0) * c.X + t.m_01 * c.Y + t.m_02 * c.Z);
                t.m_13 = -(t.m_10 * c.X + (t.m_11 - 1.0) * c.Y + t.m_12 * c.Z);
                t.m_23 = -(t.m_20 * c.X + t.m_21 * c.Y + (t.m_22 - 1.0) * c.Z);
            }
            return t;
        }

        /// <summary>The smallest rotation about <paramref name="rotationCenter"/> that turns one direction into the other
        /// (half a turn about a perpendicular axis when they are opposite).</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            if (Math.Abs(startDirection.Length - 1.0) > RhinoMath.SqrtEpsilon) startDirection.Unitize();
            if (Math.Abs(endDirection.Length - 1.0) > RhinoMath.SqrtEpsilon) endDirection.Unitize();
            double cos = startDirection * endDirection;
            Vector3d axis = Vector3d.CrossProduct(startDirection, endDirection);
            double sin = axis.Length;
            if (sin == 0.0 || !axis.Unitize())
            {
                axis.PerpendicularTo(startDirection);
                axis.Unitize();
                sin = 0.0;
                cos = cos < 0.0 ? -1.0 : 1.0;
            }
            return Rotation(sin, cos, axis, rotationCenter);
        }

        /// <summary>Reflection in the plane.</summary>
        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);

        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            Vector3d n = normalToMirrorPlane;
            n.Unitize();
            Point3d p = pointOnMirrorPlane;
            Vector3d v = (2.0 * (n.X * p.X + n.Y * p.Y + n.Z * p.Z)) * n;
            var t = Identity;
            t.m_00 = 1 - 2.0 * n.X * n.X; t.m_01 = -2.0 * n.X * n.Y; t.m_02 = -2.0 * n.X * n.Z; t.m_03 = v.X;
            t.m_10 = -2.0 * n.Y * n.X; t.m_11 = 1 - 2.0 * n.Y * n.Y; t.m_12 = -2.0 * n.Y * n.Z; t.m_13 = v.Y;
            t.m_20 = -2.0 * n.Z * n.X; t.m_21 = -2.0 * n.Z * n.Y; t.m_22 = 1 - 2.0 * n.Z * n.Z; t.m_23 = v.Z;
            return t;
        }

        /// <summary>Maps plane0 onto plane1: a point at (u,v,w) in plane0's frame goes to (u,v,w) in plane1's frame.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            var t0 = Translation(-plane0.Origin.X, -plane0.Origin.Y, -plane0.Origin.Z);
            var r0 = Identity; // rows are plane0's axes: world -> plane0 coordinates
            r0.m_00 = plane0.XAxis.X; r0.m_01 = plane0.XAxis.Y; r0.m_02 = plane0.XAxis.Z;
            r0.m_10 = plane0.YAxis.X; r0.m_11 = plane0.YAxis.Y; r0.m_12 = plane0.YAxis.Z;
            r0.m_20 = plane0.ZAxis.X; r0.m_21 = plane0.ZAxis.Y; r0.m_22 = plane0.ZAxis.Z;
            var f1 = Frame(plane1.Origin, plane1.XAxis, plane1.YAxis, plane1.ZAxis);
            return f1 * r0 * t0;
        }

        /// <summary>Change of basis: maps the coordinates (a,b,c) of a point relative to plane0
        /// (P = O0 + a X0 + b Y0 + c Z0) to its coordinates relative to plane1. Axes need not be orthonormal.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            var f0 = Frame(plane0.Origin, plane0.XAxis, plane0.YAxis, plane0.ZAxis);
            var f1 = Frame(plane1.Origin, plane1.XAxis, plane1.YAxis, plane1.ZAxis);
            if (!f1.TryGetInverse(out Transform f1Inverse)) return ZeroTransformation;
            return f1Inverse * f0;
        }

        // Columns X, Y, Z and translation P: maps frame coordinates to world coordinates.
        static Transform Frame(Point3d p, Vector3d x, Vector3d y, Vector3d z)
        {
            var t = Identity;
            t.m_00 = x.X; t.m_01 = y.X; t.m_02 = z.X; t.m_03 = p.X;
            t.m_10 = x.Y; t.m_11 = y.Y; t.m_12 = z.Y; t.m_13 = p.Y;
            t.m_20 = x.Z; t.m_21 = y.Z; t.m_22 = z.Z; t.m_23 = p.Z;
            return t;
        }

        // ---- algebra ----

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        /// <summary>Transforms a point, with the homogeneous divide.</summary>
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = p.X, y = p.Y, z = p.Z;
            double w = m.m_30 * x + m.m_31 * y + m.m_32 * z + m.m_33;
            if (w != 0.0) w = 1.0 / w;
            return new Point3d(
                w * (m.m_00 * x + m.m_01 * y + m.m_02 * z + m.m_03),
                w * (m.m_10 * x + m.m_11 * y + m.m_12 * z + m.m_13),
                w * (m.m_20 * x + m.m_21 * y + m.m_22 * z + m.m_23));
        }

        /// <summary>Transforms a vector by the 3x3 part (no translation).</summary>
        public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(
            m.m_00 * v.X + m.m_01 * v.Y + m.m_02 * v.Z,
            m.m_10 * v.X + m.m_11 * v.Y + m.m_12 * v.Z,
            m.m_20 * v.X + m.m_21 * v.Y + m.m_22 * v.Z);

        double[,] ToArray()
        {
            var a = new double[4, 4];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
            return a;
        }

        /// <summary>Gauss-Jordan inversion with full pivoting; false when the matrix is singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            double[,] a = ToArray();
            double[,] inv = new double[4, 4];
            for (int i = 0; i < 4; i++) inv[i, i] = 1.0;
            int[] colOf = { 0, 1, 2, 3 };
            inverseTransform = ZeroTransformation;
            if (!IsValid) return false;
            // Row-reduce a to the identity, choosing the largest remaining entry as pivot; track column swaps.
            for (int k = 0; k < 4; k++)
            {
                int pr = k, pc = k;
                for (int r = k; r < 4; r++) for (int c = k; c < 4; c++) if (Math.Abs(a[r, c]) > Math.Abs(a[pr, pc])) { pr = r; pc = c; }
                if (a[pr, pc] == 0.0) return false;
                if (pr != k) for (int j = 0; j < 4; j++) { (a[pr, j], a[k, j]) = (a[k, j], a[pr, j]); (inv[pr, j], inv[k, j]) = (inv[k, j], inv[pr, j]); }
                if (pc != k) { for (int r = 0; r < 4; r++) (a[r, pc], a[r, k]) = (a[r, k], a[r, pc]); (colOf[pc], colOf[k]) = (colOf[k], colOf[pc]); }
                double d = 1.0 / a[k, k];
                for (int j = 0; j < 4; j++) { a[k, j] *= d; inv[k, j] *= d; }
                a[k, k] = 1.0;
                for (int r = 0; r < 4; r++)
                {
                    if (r == k || a[r, k] == 0.0) continue;
                    double f = a[r, k];
                    for (int j = 0; j < 4; j++) { a[r, j] -= f * a[k, j]; inv[r, j] -= f * inv[k, j]; }
                    a[r, k] = 0.0;
                }
            }
            // Column swaps of A become row swaps of the inverse: row k of inv belongs to variable colOf[k].
            var result = new Transform();
            for (int k = 0; k < 4; k++) for (int j = 0; j < 4; j++) result[colOf[k], j] = inv[k, j];
            inverseTransform = result;
            return true;
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (a[r, c] != b[r, c]) return false;
            return true;
        }
        public static bool operator !=(Transform a, Transform b) => !(a == b);

        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode()
        {
            var h = new HashCode();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) h.Add(this[r, c]);
            return h.ToHashCode();
        }
        public override string ToString()
        {
            var rows = new string[4];
            for (int r = 0; r < 4; r++) rows[r] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", this[r, 0], this[r, 1], this[r, 2], this[r, 3]);
            return "R0=(" + rows[0] + "), R1=(" + rows[1] + "), R2=(" + rows[2] + "), R3=(" + rows[3] + ")";
        }
    }
}
