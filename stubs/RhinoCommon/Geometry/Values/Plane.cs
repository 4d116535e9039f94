// Stand-in for RhinoCommon: Rhino.Geometry.Plane (origin and an orthonormal right-handed frame).
using System.Globalization;

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Success = 0, Inconclusive = 1, Failure = -1 }

    public struct Plane : IEquatable<Plane>
    {
        Point3d m_origin;
        Vector3d m_xaxis, m_yaxis, m_zaxis;

        /// <summary>Plane through origin with the given normal; its X axis follows openNURBS' perpendicular rule
        /// (normal +Z gives X = (1,0,0), -Z gives X = (-1,0,0)).</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            m_origin = origin;
            m_zaxis = normal;
            m_zaxis.Unitize();
            m_xaxis = new Vector3d();
            m_xaxis.PerpendicularTo(m_zaxis);
            m_xaxis.Unitize();
            m_yaxis = Vector3d.CrossProduct(m_zaxis, m_xaxis);
            m_yaxis.Unitize();
        }

        /// <summary>Plane from an origin and two directions: X along xDirection, Y the part of yDirection perpendicular to X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            m_origin = origin;
            m_xaxis = xDirection;
            m_xaxis.Unitize();
            m_yaxis = yDirection - (yDirection * m_xaxis) * m_xaxis;
            m_yaxis.Unitize();
            m_zaxis = Vector3d.CrossProduct(m_xaxis, m_yaxis);
            m_zaxis.Unitize();
        }

        public static Plane WorldXY => new Plane { m_origin = Point3d.Origin, m_xaxis = Vector3d.XAxis, m_yaxis = Vector3d.YAxis, m_zaxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { m_origin = Point3d.Unset, m_xaxis = Vector3d.Unset, m_yaxis = Vector3d.Unset, m_zaxis = Vector3d.Unset };

        public Point3d Origin { get => m_origin; set => m_origin = value; }
        public Vector3d XAxis { get => m_xaxis; set => m_xaxis = value; }
        public Vector3d YAxis { get => m_yaxis; set => m_yaxis = value; }
        public Vector3d ZAxis { get => m_zaxis; set => m_zaxis = value; }
        public Vector3d Normal => m_zaxis;

        /// <summary>Valid origin and a right-handed orthonormal frame (within openNURBS' sqrt-epsilon tests).</summary>
        public bool IsValid
        {
            get
            {
                if (!m_origin.IsValid || !m_xaxis.IsValid || !m_yaxis.IsValid || !m_zaxis.IsValid) return false;
                double lx = m_xaxis.Length, ly = m_yaxis.Length, lz = m_zaxis.Length;
                double tol = RhinoMath.SqrtEpsilon;
                if (Math.Abs(lx - 1.0) > tol || Math.Abs(ly - 1.0) > tol || Math.Abs(lz - 1.0) > tol) return false;
                if (Math.Abs(m_xaxis * m_yaxis) > tol || Math.Abs(m_yaxis * m_zaxis) > tol || Math.Abs(m_zaxis * m_xaxis) > tol) return false;
                return Vector3d.CrossProduct(m_xaxis, m_yaxis) * m_zaxis > 0.0;
            }
        }

        public Point3d PointAt(double u, double v) => m_origin + u * m_xaxis + v * m_yaxis;
        public Point3d PointAt(double u, double v, double w) => m_origin + u * m_xaxis + v * m_yaxis + w * m_zaxis;

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            Vector3d v = testPoint - m_origin;
            s = v * m_xaxis;
            t = v * m_yaxis;
            return true;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestParameter(testPoint, out double s, out double t);
            return PointAt(s, t);
        }

        /// <summary>Signed distance: positive on the side the normal points to.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - m_origin) * m_zaxis;

        /// <summary>Coordinates of the point in this plane's frame.</summary>
        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            Vector3d v = ptSample - m_origin;
            ptPlane = new Point3d(v * m_xaxis, v * m_yaxis, v * m_zaxis);
            return true;
        }

        public bool Rotate(double angle, Vector3d axis) => Rotate(Math.Sin(angle), Math.Cos(angle), axis, m_origin);

        public bool Rotate(double sinAngle, double cosAngle, Vector3d axis, Point3d centerOfRotation)
        {
            if (axis == m_zaxis && centerOfRotation == m_origin)
            {
                Vector3d x = cosAngle * m_xaxis + sinAngle * m_yaxis;
                Vector3d y = cosAngle * m_yaxis - sinAngle * m_xaxis;
                m_xaxis = x; m_yaxis = y;
                return true;
            }
            Point3d origin = m_origin;
            bool rc = Transform(Geometry.Transform.Rotation(sinAngle, cosAngle, axis, centerOfRotation));
            if (centerOfRotation == origin) m_origin = origin;
            return rc;
        }

        /// <summary>Transforms origin and axes, then rebuilds a right-handed frame from the images of X and Y.</summary>
        public bool Transform(Transform xform)
        {
            if (xform.IsIdentity) return IsValid;
            if (!xform.IsValid) return false;
            Point3d o = xform * m_origin;
            bool affine = xform.M30 == 0.0 && xform.M31 == 0.0 && xform.M32 == 0.0 && xform.M33 == 1.0;
            Vector3d x = affine ? xform * m_xaxis : (xform * (m_origin + m_xaxis)) - o;
            Vector3d y = affine ? xform * m_yaxis : (xform * (m_origin + m_yaxis)) - o;
            var p = new Plane(o, x, y);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }

        /// <summary>Least-squares plane through the points: origin at their centroid, normal along the direction of least
        /// spread, X along the direction of most spread. Inconclusive when the points are (nearly) collinear.</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) =>
            FitPlaneToPoints(points, out plane, out _);

        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            plane = Unset;
            maximumDeviation = 0.0;
            var pts = points?.Where(p => p.IsValid).ToList();
            if (pts == null || pts.Count < 2) return PlaneFitResult.Failure;
            double cx = 0, cy = 0, cz = 0;
            foreach (var p in pts) { cx += p.X; cy += p.Y; cz += p.Z; }
            var c = new Point3d(cx / pts.Count, cy / pts.Count, cz / pts.Count);
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
            }
            SymmetricEigen(m, out double[] values, out Vector3d[] vectors);
            // values ascending: vectors[0] is the normal, vectors[2] the main direction
            if (!(values[2] > 0.0)) return PlaneFitResult.Failure;
            var fit = new Plane(c, vectors[2], vectors[1]);
            if (!fit.IsValid) return PlaneFitResult.Failure;
            plane = fit;
            foreach (var p in pts) maximumDeviation = Math.Max(maximumDeviation, Math.Abs(fit.DistanceTo(p)));
            return values[1] <= RhinoMath.ZeroTolerance * values[2] ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }

        // Jacobi rotations on a symmetric 3x3 matrix; eigenvalues ascending with their unit eigenvectors.
        static void SymmetricEigen(double[,] a, out double[] values, out Vector3d[] vectors)
        {
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 64; sweep++)
            {
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                if (off == 0.0) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0.0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        double t = Math.Sign(theta == 0.0 ? 1.0 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                        double cs = 1.0 / Math.Sqrt(t * t + 1.0), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            int[] order = { 0, 1, 2 };
            var diag = new[] { a[0, 0], a[1, 1], a[2, 2] };
            Array.Sort(diag.ToArray(), order);
            values = order.Select(i => diag[i]).ToArray();
            vectors = order.Select(i => { var e = new Vector3d(v[0, i], v[1, i], v[2, i]); e.Unitize(); return e; }).ToArray();
        }

        public static bool operator ==(Plane a, Plane b) => a.m_origin == b.m_origin && a.m_xaxis == b.m_xaxis && a.m_yaxis == b.m_yaxis && a.m_zaxis == b.m_zaxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);

        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => m_origin.GetHashCode() ^ m_xaxis.GetHashCode() ^ m_yaxis.GetHashCode() ^ m_zaxis.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Origin={0} XAxis={1}, YAxis={2}, ZAxis={3}", m_origin, m_xaxis, m_yaxis, m_zaxis);
    }
}
