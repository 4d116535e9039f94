// Stand-in for RhinoCommon: internal math shared by the curve classes (not part of RhinoCommon).
namespace Rhino.Geometry
{
    internal static class CurveUtil
    {
        // 8-point Gauss-Legendre nodes and weights on [-1, 1].
        static readonly double[] GaussX = { -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498, 0.1834346424956498, 0.5255324099163290, 0.7966664774136267, 0.9602898564975363 };
        static readonly double[] GaussW = { 0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620, 0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763 };

        /// <summary>Integral of f over [a, b]: composite Gauss-Legendre over `pieces` sub-intervals.</summary>
        public static double Integrate(Func<double, double> f, double a, double b, int pieces = 4)
        {
            double sum = 0, h = (b - a) / pieces;
            for (int k = 0; k < pieces; k++)
            {
                double a0 = a + k * h, m = a0 + 0.5 * h;
                for (int i = 0; i < 8; i++) sum += GaussW[i] * f(m + 0.5 * h * GaussX[i]);
            }
            return sum * 0.5 * h;
        }

        /// <summary>Golden-section minimum of f on [a, b].</summary>
        public static double Minimize(Func<double, double> f, double a, double b, int iterations = 80)
        {
            const double g = 0.6180339887498949;
            double c = b - g * (b - a), d = a + g * (b - a), fc = f(c), fd = f(d);
            for (int i = 0; i < iterations && b - a > 1e-15 * (1 + Math.Abs(a) + Math.Abs(b)); i++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); }
                else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
            }
            double m = 0.5 * (a + b), fa = f(a), fb = f(b), fm = f(m);
            return fa < fm && fa < fb ? a : fb < fm ? b : m;
        }

        /// <summary>openNURBS' point coincidence test (absolute ON_ZERO_TOLERANCE or relative ON_RELATIVE_TOLERANCE).</summary>
        public static bool Coincident(Point3d a, Point3d b)
        {
            return Same(a.X, b.X) && Same(a.Y, b.Y) && Same(a.Z, b.Z);
            static bool Same(double x, double y)
            {
                double d = Math.Abs(x - y);
                return d <= RhinoMath.ZeroTolerance || d <= (Math.Abs(x) + Math.Abs(y)) * 2.27373675443232059478759765625e-13;
            }
        }

        public static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }

        /// <summary>Scale-aware small length for a set of points (for "zero" tolerances).</summary>
        public static double Tiny(IEnumerable<Point3d> pts)
        {
            double m = 0;
            foreach (var p in pts) m = Math.Max(m, Math.Max(Math.Abs(p.X), Math.Max(Math.Abs(p.Y), Math.Abs(p.Z))));
            return 1e-10 * (1 + m);
        }

        public static double DistanceToSegment(Point3d p, Point3d a, Point3d b, out double s)
        {
            var d = b - a;
            double l2 = d * d;
            s = l2 > 0 ? Math.Clamp(((p - a) * d) / l2, 0, 1) : 0;
            return p.DistanceTo(a + s * d);
        }

        /// <summary>Plane through points: normal from the two farthest spreads; for closed loops oriented so the loop runs counter-clockwise.
        /// False when the points are not within tol of one plane. A collinear set gets a plane containing the line.</summary>
        public static bool FitPlane(IList<Point3d> pts, bool closedLoop, double tol, out Plane plane)
        {
            plane = Plane.Unset;
            if (pts.Count == 0) return false;
            var p0 = pts[0];
            Point3d pa = p0; double best = -1;
            foreach (var p in pts) { double d = p.DistanceToSquared(p0); if (d > best) { best = d; pa = p; } }
            var dir = pa - p0;
            Vector3d n = Vector3d.Zero; double bestN = 0;
            foreach (var p in pts)
            {
                var c = Vector3d.CrossProduct(dir, p - p0);
                if (c.Length > bestN) { bestN = c.Length; n = c; }
            }
            double tiny = Tiny(pts);
            if (dir.Length <= tiny) return false;
            if (bestN <= tiny * dir.Length)
            {
                // collinear: any plane containing the line
                var perp = Math.Abs(dir.Z) < 0.9 * dir.Length ? Vector3d.ZAxis : Vector3d.XAxis;
                n = Vector3d.CrossProduct(Vector3d.CrossProduct(dir, perp), dir);
            }
            n.Unitize();
            if (closedLoop)
            {
                var nw = Newell(pts);
                if (nw * n < 0) n = -n;
            }
            foreach (var p in pts) if (Math.Abs((p - p0) * n) > tol) return false;
            plane = new Plane(p0, n);
            return true;
        }

        /// <summary>Newell normal of a loop (length = twice the enclosed area, direction = counter-clockwise normal).</summary>
        public static Vector3d Newell(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        /// <summary>Circle through three points: plane at the centre, X toward p0, oriented p0 -> p1 -> p2 counter-clockwise.</summary>
        public static bool Circumcircle(Point3d p0, Point3d p1, Point3d p2, out Plane plane, out double radius)
        {
            plane = Plane.Unset; radius = 0;
            var a = p1 - p0; var b = p2 - p0;
            var n = Vector3d.CrossProduct(a, b);
            double n2 = n * n;
            if (n2 <= 1e-24 * (a * a) * (b * b) || n2 == 0) return false;
            var c = p0 + (Vector3d.CrossProduct(n, a) * (b * b) + Vector3d.CrossProduct(b, n) * (a * a)) / (2 * n2);
            radius = c.DistanceTo(p0);
            var x = Unit(p0 - c);
            var nu = Unit(n);
            plane = new Plane(c, x, Vector3d.CrossProduct(nu, x));
            return radius > 0;
        }

        /// <summary>Parameters of the closest points of two infinite lines; false when parallel.</summary>
        public static bool LineLineParams(Line a, Line b, out double ta, out double tb)
        {
            var d1 = a.Direction; var d2 = b.Direction; var r = a.From - b.From;
            double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * r, ee = d2 * r;
            double den = aa * cc - bb * bb;
            ta = tb = 0;
            if (aa <= 0 || cc <= 0 || den <= 1e-14 * aa * cc) return false;
            ta = (bb * ee - cc * dd) / den;
            tb = (aa * ee - bb * dd) / den;
            return true;
        }

        /// <summary>Closest points between two finite segments (parameters in [0, 1]).</summary>
        public static double SegmentSegment(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out double s, out double t)
        {
            var d1 = p1 - p0; var d2 = q1 - q0; var r = p0 - q0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            if (a <= 1e-300 && e <= 1e-300) { s = t = 0; return p0.DistanceTo(q0); }
            if (a <= 1e-300) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else
            {
                double c = d1 * r;
                if (e <= 1e-300) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else
                {
                    double b = d1 * d2, den = a * e - b * b;
                    s = den > 1e-14 * a * e ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            return (p0 + s * d1).DistanceTo(q0 + t * d2);
        }
    }
}
