// Stand-in for RhinoCommon: Rhino.Geometry.NurbsCurve (de Boor evaluation, knot insertion, trimming, degree elevation), its control point and knot lists, ControlPoint.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct ControlPoint
    {
        Point3d m_pt;
        double m_w;
        public ControlPoint(Point3d pt, double weight) { m_pt = pt; m_w = weight; }
        public ControlPoint(double x, double y, double z, double weight) : this(new Point3d(x, y, z), weight) { }
        public Point3d Location { get => m_pt; set => m_pt = value; }
        public double Weight { get => m_w; set => m_w = value; }
        public override string ToString() => m_pt + "," + m_w.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // Knots are kept as Rhino keeps them: point count + order - 2 values, domain [knot[degree-1], knot[count-1]].
    public class NurbsCurve : Curve
    {
        int m_dim = 3, m_order;
        bool m_rational;
        Point3d[] m_cv;     // Euclidean control points
        double[] m_w;       // weights
        double[] m_knot;    // Rhino's knot array (count + order - 2 values)
        NurbsCurvePointList m_points;
        NurbsCurveKnotList m_knots;


        /// <summary>Knots start at zero, as Rhino leaves them unset: set Knots before use.</summary>
        public NurbsCurve(int dimension, bool rational, int order, int pointCount)
        {
            // The dimension argument is only stored and passed on to copies. Control points are
            // always held as 3D points here, whereas RhinoCommon sizes the control points by the
            // dimension given.
            m_dim = dimension; m_rational = rational; m_order = Math.Max(order, 2);
            m_cv = new Point3d[Math.Max(pointCount, 0)];
            m_w = new double[m_cv.Length]; Array.Fill(m_w, 1.0);
            m_knot = new double[Math.Max(0, m_cv.Length + m_order - 2)];
        }

        internal NurbsCurve(NurbsCurve other)
        {
            m_dim = other.m_dim; m_order = other.m_order; m_rational = other.m_rational;
            m_cv = (Point3d[])other.m_cv.Clone(); m_w = (double[])other.m_w.Clone(); m_knot = (double[])other.m_knot.Clone();
        }

        internal void SetRaw(Point3d[] pts, double[] weights, double[] knots)
        {
            m_cv = pts; m_w = weights; m_knot = knots;
            m_rational = Array.Exists(weights, w => w != 1.0);
            Changed();
        }

        internal Point3d[] RawPoints => m_cv;
        internal double[] RawWeights => m_w;
        internal double[] RawKnots => m_knot;

        public int Degree => m_order - 1;
        public NurbsCurvePointList Points => m_points ??= new NurbsCurvePointList(this);
        public NurbsCurveKnotList Knots => m_knots ??= new NurbsCurveKnotList(this);

        internal void SetControlPoint(int index, Point3d pt, double w)
        {
            m_cv[index] = pt; m_w[index] = w;
            if (w != 1.0) m_rational = true;
            Changed();
        }
        internal void SetKnot(int index, double value) { m_knot[index] = value; Changed(); }

        public override bool IsValid
        {
            get
            {
                int n = m_cv.Length, p = Degree;
                if (m_order < 2 || n < m_order || m_knot.Length != n + m_order - 2) return false;
                for (int i = 1; i < m_knot.Length; i++) if (m_knot[i] < m_knot[i - 1]) return false;
                if (!(m_knot[p - 1] < m_knot[n - 1])) return false;
                for (int i = 0; i + p < m_knot.Length; i++) if (m_knot[i] == m_knot[i + p]) return false;
                foreach (var w in m_w) if (!(w > 0)) return false;
                foreach (var c in m_cv) if (!c.IsValid) return false;
                return true;
            }
        }

        public override bool IsPeriodic
        {
            get
            {
                int n = m_cv.Length, p = Degree;
                if (p < 2 || n < 2 * p + 1 || !IsValid) return false;
                for (int i = 0; i < p; i++)
                    if (!CurveUtil.Coincident(m_cv[i], m_cv[n - p + i]) || m_w[i] != m_w[n - p + i]) return false;
                // knot spacing repeats across the seam
                for (int i = 0; i <= 2 * p - 3; i++)
                {
                    double d0 = m_knot[i + 1] - m_knot[i], d1 = m_knot[i + 1 + n - p] - m_knot[i + n - p];
                    if (Math.Abs(d0 - d1) > 1e-12 * (1 + Math.Abs(d0))) return false;
                }
                return m_knot[0] < m_knot[p - 1];
            }
        }

        // ---- evaluation

        /// <summary>The full knot vector (Rhino's knots with one more copy at each end).</summary>
        double[] FullKnots()
        {
            var u = new double[m_knot.Length + 2];
            u[0] = m_knot[0]; Array.Copy(m_knot, 0, u, 1, m_knot.Length); u[^1] = m_knot[^1];
            return u;
        }
        double[] m_full;
        internal override void OnChanged() => m_full = null;

        /// <summary>Span index s (degree &lt;= s &lt;= count-1) of the full knot vector holding t, from the given side.</summary>
        static int FindSpan(double[] u, int p, int n, double t, int side)
        {
            int first = p; while (first < n - 1 && u[first] == u[first + 1]) first++;
            int last = n - 1; while (last > first && u[last] == u[last + 1]) last--;
            int lo = first, hi = last;
            if (side >= 0)
            {
                // last non-empty span with u[s] <= t
                while (lo < hi) { int mid = (lo + hi + 1) / 2; if (u[mid] <= t) lo = mid; else hi = mid - 1; }
                while (lo > first && u[lo] == u[lo + 1]) lo--;
                return lo;
            }
            // first non-empty span with t <= u[s + 1]
            while (lo < hi) { int mid = (lo + hi) / 2; if (t <= u[mid + 1]) hi = mid; else lo = mid + 1; }
            while (lo < last && u[lo] == u[lo + 1]) lo++;
            return lo;
        }

        /// <summary>Basis functions and their first derivatives on span s (The NURBS Book, A2.3).</summary>
        static void Basis(double[] u, int p, int s, double t, Span<double> N, Span<double> dN)
        {
            int w = p + 1;
            Span<double> ndu = stackalloc double[w * w];
            Span<double> left = stackalloc double[w]; Span<double> right = stackalloc double[w];
            ndu[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - u[s + 1 - j]; right[j] = u[s + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j * w + r] = right[r + 1] + left[j - r];
                    double tmp = ndu[r * w + j - 1] / ndu[j * w + r];
                    ndu[r * w + j] = saved + right[r + 1] * tmp;
                    saved = left[j - r] * tmp;
                }
                ndu[j * w + j] = saved;
            }
            for (int j = 0; j <= p; j++) N[j] = ndu[j * w + p];
            if (p == 0) { dN[0] = 0; return; }
            for (int r = 0; r <= p; r++)
            {
                double d = 0;
                if (r >= 1) d += ndu[(r - 1) * w + p - 1] / ndu[p * w + r - 1];
                if (r <= p - 1) d -= ndu[r * w + p - 1] / ndu[p * w + r];
                dN[r] = p * d;
            }
        }

        internal override Point3d EvalCore(double t, int side, out Vector3d d1)
        {
            int p = Degree, n = m_cv.Length;
            var u = m_full ??= FullKnots();
            int s = FindSpan(u, p, n, t, side);
            Span<double> N = stackalloc double[p + 1]; Span<double> dN = stackalloc double[p + 1];
            Basis(u, p, s, t, N, dN);
            double ax = 0, ay = 0, az = 0, w = 0, dx = 0, dy = 0, dz = 0, dw = 0;
            for (int j = 0; j <= p; j++)
            {
                int i = s - p + j;
                double wi = m_w[i]; var c = m_cv[i];
                double a = N[j] * wi, b = dN[j] * wi;
                ax += a * c.X; ay += a * c.Y; az += a * c.Z; w += a;
                dx += b * c.X; dy += b * c.Y; dz += b * c.Z; dw += b;
            }
            var pt = new Point3d(ax / w, ay / w, az / w);
            d1 = new Vector3d((dx - dw * pt.X) / w, (dy - dw * pt.Y) / w, (dz - dw * pt.Z) / w);
            return pt;
        }

        public override Interval Domain
        {
            get => m_knot.Length > 0 ? new Interval(m_knot[Degree - 1], m_knot[m_cv.Length - 1]) : new Interval(0, 0);
            set
            {
                var old = Domain;
                if (!value.IsIncreasing || !old.IsIncreasing) return;
                for (int i = 0; i < m_knot.Length; i++) m_knot[i] = value.T0 + (m_knot[i] - old.T0) * value.Length / old.Length;
                Changed();
            }
        }

        internal override double[] BreaksCore()
        {
            var d = Domain;
            var rc = new List<double> { d.T0 };
            foreach (var k in m_knot) if (k > rc[rc.Count - 1] && k < d.T1) rc.Add(k);
            rc.Add(d.T1);
            return rc.ToArray();
        }

        internal override bool ReverseCore()
        {
            Array.Reverse(m_cv); Array.Reverse(m_w); Array.Reverse(m_knot);
            for (int i = 0; i < m_knot.Length; i++) m_knot[i] = -m_knot[i];
            return true;
        }

        // ---- knot insertion, trimming, elevation, joining

        int Multiplicity(double t) { int m = 0; foreach (var k in m_knot) if (k == t) m++; return m; }

        /// <summary>Snaps t to an existing knot when it is within rounding of it.</summary>
        double Snap(double t)
        {
            double eps = 1e-12 * (1 + Math.Abs(Domain.T0) + Math.Abs(Domain.T1));
            foreach (var k in m_knot) if (Math.Abs(k - t) <= eps) return k;
            return t;
        }

        /// <summary>Inserts t until its multiplicity is `mult` (Boehm, on homogeneous control points).</summary>
        internal void InsertKnot(double t, int mult)
        {
            int p = Degree;
            for (int have = Multiplicity(t); have < mult; have++)
            {
                int n = m_cv.Length;
                var u = FullKnots();
                int k = -1;
                for (int i = 0; i + 1 < u.Length; i++) if (u[i] <= t && u[i] < u[i + 1]) k = i;
                if (k < 0) return;
                var q = new Point3d[n + 1]; var qw = new double[n + 1];
                for (int i = 0; i <= n; i++)
                {
                    if (i <= k - p) { q[i] = m_cv[i]; qw[i] = m_w[i]; }
                    else if (i >= k + 1) { q[i] = m_cv[i - 1]; qw[i] = m_w[i - 1]; }
                    else
                    {
                        double alpha = (t - u[i]) / (u[i + p] - u[i]);
                        if (i >= n) alpha = 0;
                        double wa = i < n ? m_w[i] : 0, wb = m_w[i - 1];
                        double w = alpha * wa + (1 - alpha) * wb;
                        var pa = i < n ? m_cv[i] : Point3d.Origin; var pb = m_cv[i - 1];
                        q[i] = new Point3d((alpha * wa * pa.X + (1 - alpha) * wb * pb.X) / w, (alpha * wa * pa.Y + (1 - alpha) * wb * pb.Y) / w, (alpha * wa * pa.Z + (1 - alpha) * wb * pb.Z) / w);
                        qw[i] = w;
                    }
                }
                var knots = new List<double>(m_knot);
                int pos = 0; while (pos < knots.Count && knots[pos] <= t) pos++;
                knots.Insert(pos, t);
                m_cv = q; m_w = qw; m_knot = knots.ToArray();
            }
            Changed();
        }

        internal override Curve TrimCore(double t0, double t1)
        {
            var c = new NurbsCurve(this);
            int p = Degree;
            t0 = c.Snap(t0); t1 = c.Snap(t1);
            c.InsertKnot(t0, p); c.InsertKnot(t1, p);
            int a = Array.IndexOf(c.m_knot, t0), b = Array.LastIndexOf(c.m_knot, t1);
            if (a < 0 || b <= a) return null;
            int m = b - a + 1, count = m - p + 1;
            var r = new NurbsCurve(m_dim, m_rational, m_order, count);
            Array.Copy(c.m_cv, a, r.m_cv, 0, count);
            Array.Copy(c.m_w, a, r.m_w, 0, count);
            Array.Copy(c.m_knot, a, r.m_knot, 0, m);
            return r;
        }

        /// <summary>Copy with full-multiplicity end knots (the end control points are then the end points).</summary>
        internal NurbsCurve Clamped()
        {
            var d = Domain;
            return (NurbsCurve)TrimCore(d.T0, d.T1);
        }

        /// <summary>Same curve at a higher degree: Bezier pieces elevated one degree at a time, joined with full-multiplicity knots.</summary>
        internal NurbsCurve ElevatedTo(int degree)
        {
            int p = Degree;
            if (degree <= p) return new NurbsCurve(this);
            var c = Clamped();
            var breaks = c.BreaksCore();
            for (int i = 1; i + 1 < breaks.Length; i++) c.InsertKnot(breaks[i], p);
            int segs = breaks.Length - 1;
            var outP = new List<(double x, double y, double z, double w)>();
            for (int sgm = 0; sgm < segs; sgm++)
            {
                var bz = new List<(double x, double y, double z, double w)>();
                for (int j = 0; j <= p; j++) { var v = c.m_cv[sgm * p + j]; double w = c.m_w[sgm * p + j]; bz.Add((v.X * w, v.Y * w, v.Z * w, w)); }
                for (int r = p; r < degree; r++)
                {
                    var nb = new List<(double x, double y, double z, double w)>();
                    for (int i = 0; i <= r + 1; i++)
                    {
                        double a = (double)i / (r + 1);
                        var lo = i > 0 ? bz[i - 1] : default; var hi = i <= r ? bz[i] : default;
                        nb.Add((a * lo.x + (1 - a) * hi.x, a * lo.y + (1 - a) * hi.y, a * lo.z + (1 - a) * hi.z, a * lo.w + (1 - a) * hi.w));
                    }
                    bz = nb;
                }
                for (int j = sgm == 0 ? 0 : 1; j < bz.Count; j++) outP.Add(bz[j]);
            }
            var knots = new List<double>();
            foreach (var b in breaks) for (int k = 0; k < degree; k++) knots.Add(b);
            var rc = new NurbsCurve(m_dim, m_rational, degree + 1, outP.Count);
            for (int i = 0; i < outP.Count; i++) { var h = outP[i]; rc.m_cv[i] = new Point3d(h.x / h.w, h.y / h.w, h.z / h.w); rc.m_w[i] = h.w; }
            rc.m_knot = knots.ToArray();
            return rc;
        }

        /// <summary>Joins b after a (same degree, a's end at b's start): b's knots shifted and weights scaled to meet a's.</summary>
        internal static NurbsCurve Join(NurbsCurve a, NurbsCurve b)
        {
            a = a.Clamped(); b = b.Clamped();
            int p = a.Degree;
            if (b.Degree != p) { int q = Math.Max(p, b.Degree); a = a.ElevatedTo(q); b = b.ElevatedTo(q); p = q; }
            double shift = a.m_knot[^1] - b.m_knot[0], scale = a.m_w[^1] / b.m_w[0];
            int n = a.m_cv.Length + b.m_cv.Length - 1;
            var rc = new NurbsCurve(a.m_dim, a.m_rational || b.m_rational, p + 1, n);
            for (int i = 0; i < a.m_cv.Length; i++) { rc.m_cv[i] = a.m_cv[i]; rc.m_w[i] = a.m_w[i]; }
            for (int i = 1; i < b.m_cv.Length; i++) { rc.m_cv[a.m_cv.Length - 1 + i] = b.m_cv[i]; rc.m_w[a.m_cv.Length - 1 + i] = b.m_w[i] * scale; }
            var knots = new List<double>(a.m_knot);
            for (int i = p; i < b.m_knot.Length; i++) knots.Add(b.m_knot[i] + shift);
            rc.m_knot = knots.ToArray();
            rc.m_rational = Array.Exists(rc.m_w, w => w != 1.0);
            return rc;
        }

        internal override NurbsCurve ToNurbsCore() => new NurbsCurve(this);

        internal override bool TryGetPolylineCore(out Polyline polyline)
        {
            polyline = null;
            if (m_cv.Length < 2) return false;
            if (Degree == 1) { polyline = new Polyline(m_cv); return true; }
            return base.TryGetPolylineCore(out polyline);    // every span straight: vertices at the span ends
        }

        internal override bool TryGetArcCore(out Arc arc, double tolerance)
        {
            arc = Arc.Unset;
            return Degree >= 2 && FitArc(out arc, tolerance);
        }

        internal override bool SetStartPointCore(Point3d p)
        {
            var c = Clamped();
            c.m_cv[0] = p;
            Adopt(c);
            return true;
        }

        internal override bool SetEndPointCore(Point3d p)
        {
            var c = Clamped();
            c.m_cv[^1] = p;
            Adopt(c);
            return true;
        }

        void Adopt(NurbsCurve c) { m_cv = c.m_cv; m_w = c.m_w; m_knot = c.m_knot; m_rational = c.m_rational; }

        internal override Curve[] SegmentsCore() => new Curve[] { DuplicateCurve() };
        internal override IList<Point3d> HullPointsCore() => m_cv;

        protected override GeometryBase DuplicateShallowCore() => new NurbsCurve(this);

        /// <summary>Transforms the homogeneous control points (exact for every transform).</summary>
        protected override bool TransformCore(Transform xform)
        {
            for (int i = 0; i < m_cv.Length; i++)
            {
                var c = m_cv[i]; double w = m_w[i];
                double x = c.X * w, y = c.Y * w, z = c.Z * w;
                double nx = xform.M00 * x + xform.M01 * y + xform.M02 * z + xform.M03 * w;
                double ny = xform.M10 * x + xform.M11 * y + xform.M12 * z + xform.M13 * w;
                double nz = xform.M20 * x + xform.M21 * y + xform.M22 * z + xform.M23 * w;
                double nw = xform.M30 * x + xform.M31 * y + xform.M32 * z + xform.M33 * w;
                if (nw == 0) return false;
                m_cv[i] = new Point3d(nx / nw, ny / nw, nz / nw); m_w[i] = nw;
            }
            m_rational = Array.Exists(m_w, v => v != 1.0);
            Changed();
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        readonly NurbsCurve m_owner;
        internal NurbsCurvePointList(NurbsCurve owner) { m_owner = owner; }

        public int Count => m_owner.RawPoints.Length;

        /// <summary>
        /// This indexer is read-only in this stub, unlike RhinoCommon's, which also has a setter.
        /// Here control points change only through SetPoint.
        /// </summary>
        public ControlPoint this[int index] => new ControlPoint(m_owner.RawPoints[index], m_owner.RawWeights[index]);

        /// <summary>Euclidean point and weight (the homogeneous point is (x*w, y*w, z*w, w)).</summary>
        public bool SetPoint(int index, Point3d point, double weight) { m_owner.SetControlPoint(index, point, weight); return true; }

        public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurveKnotList : IEnumerable<double>
    {
        readonly NurbsCurve m_owner;
        internal NurbsCurveKnotList(NurbsCurve owner) { m_owner = owner; }

        public int Count => m_owner.RawKnots.Length;

        public double this[int index]
        {
            get => m_owner.RawKnots[index];
            set => m_owner.SetKnot(index, value);
        }

        public IEnumerator<double> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
