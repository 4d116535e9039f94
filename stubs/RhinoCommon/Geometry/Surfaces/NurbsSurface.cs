// Stand-in for RhinoCommon: Rhino.Geometry.NurbsSurface with its control-point list (rational de Boor evaluation in both directions).
using System.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class NurbsSurface : Surface
    {
        internal int OrderU, OrderV, CountU, CountV;
        internal bool Rational;
        // homogeneous control points: (x*w, y*w, z*w, w), index [u, v]
        internal double[,,] CV;
        internal double[] KU, KV;   // Rhino's knot form: order + count - 2 values

        NurbsSurface() { }

        public static NurbsSurface Create(int dimension, bool isRational, int order0, int order1, int controlPointCount0, int controlPointCount1)
        {
            // The dimension argument is ignored, unlike in RhinoCommon: control points are always
            // stored as 3D homogeneous values (x*w, y*w, z*w, w).
            if (order0 < 2 || order1 < 2 || controlPointCount0 < order0 || controlPointCount1 < order1) return null;
            var s = new NurbsSurface
            {
                OrderU = order0, OrderV = order1, CountU = controlPointCount0, CountV = controlPointCount1, Rational = isRational,
                CV = new double[controlPointCount0, controlPointCount1, 4],
                KU = new double[order0 + controlPointCount0 - 2], KV = new double[order1 + controlPointCount1 - 2],
            };
            for (int i = 0; i < controlPointCount0; i++) for (int j = 0; j < controlPointCount1; j++) s.CV[i, j, 3] = 1;
            s.SetUniformKnots(new Interval(0, 1), new Interval(0, 1));
            return s;
        }

        public int Degree(int direction) => (direction == 0 ? OrderU : OrderV) - 1;
        public NurbsSurfacePointList Points => new NurbsSurfacePointList(this);

        /// <summary>Clamped uniform knots over the given domains.</summary>
        internal void SetUniformKnots(Interval u, Interval v)
        {
            Fill(KU, OrderU, CountU, u); Fill(KV, OrderV, CountV, v);
            static void Fill(double[] k, int order, int count, Interval d)
            {
                int deg = order - 1, spans = count - deg;
                for (int i = 0; i < k.Length; i++)
                {
                    int s = Math.Max(0, Math.Min(spans, i - deg + 1));
                    k[i] = d.ParameterAt((double)s / spans);
                }
            }
        }

        /// <summary>Greville abscissa of control point i in a direction (average of its degree knots).</summary>
        internal double Greville(int dir, int i)
        {
            var k = dir == 0 ? KU : KV; int deg = (dir == 0 ? OrderU : OrderV) - 1;
            double s = 0; for (int j = 0; j < deg; j++) s += k[i + j];
            return s / deg;
        }

        public override Interval Domain(int direction)
        {
            var k = direction == 0 ? KU : KV; int deg = (direction == 0 ? OrderU : OrderV) - 1;
            return new Interval(k[deg - 1], k[k.Length - deg]);
        }


        internal override int GridCount(int direction)
        {
            int deg = Degree(direction), spans = (direction == 0 ? CountU : CountV) - deg;
            return deg == 1 ? spans : Math.Min(256, Math.Max(8, spans));
        }

        // ---------- de Boor ----------
        static int Span(double[] k, int deg, int count, double t)
        {
            // knot index (Rhino form) of the span start: k[s] <= t < k[s+1], with deg-1 <= s <= count-2
            int lo = deg - 1, hi = count - 2;
            if (t >= k[hi + 1]) return hi;
            if (t <= k[lo]) return lo;
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (k[mid] <= t) lo = mid; else hi = mid - 1; }
            return lo;
        }

        /// <summary>Homogeneous point of a control polygon (count points) at t.</summary>
        static double[] DeBoor(double[] k, int order, int count, Func<int, double[]> cv, double t)
        {
            int deg = order - 1;
            int s = Span(k, deg, count, t);
            // points involved: s-deg+1 .. s+1 (Rhino knot indexing is shifted by one from the full vector)
            var d = new double[order][];
            for (int j = 0; j < order; j++) d[j] = (double[])cv(s - deg + 1 + j).Clone();
            for (int r = 1; r <= deg; r++)
                for (int j = deg; j >= r; j--)
                {
                    int i = s - deg + 1 + j;
                    double k0 = k[i - 1], k1 = k[i + deg - r];
                    double a = k1 == k0 ? 0 : (t - k0) / (k1 - k0);
                    for (int c = 0; c < 4; c++) d[j][c] = (1 - a) * d[j - 1][c] + a * d[j][c];
                }
            return d[deg];
        }

        internal double[] EvalH(double u, double v)
        {
            var rows = new Func<int, double[]>(i => DeBoor(KV, OrderV, CountV, j => new[] { CV[i, j, 0], CV[i, j, 1], CV[i, j, 2], CV[i, j, 3] }, v));
            return DeBoor(KU, OrderU, CountU, rows, u);
        }

        public override Point3d PointAt(double u, double v)
        {
            var h = EvalH(u, v);
            double w = h[3] == 0 ? 1 : h[3];
            return new Point3d(h[0] / w, h[1] / w, h[2] / w);
        }

        /// <summary>The exact iso-curve (control points blended in the other direction).</summary>
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            int order = direction == 0 ? OrderU : OrderV, count = direction == 0 ? CountU : CountV;
            var knots = direction == 0 ? KU : KV;
            var nc = new NurbsCurve(3, Rational, order, count);
            for (int i = 0; i < count; i++)
            {
                double[] h = direction == 0
                    ? DeBoor(KV, OrderV, CountV, j => new[] { CV[i, j, 0], CV[i, j, 1], CV[i, j, 2], CV[i, j, 3] }, constantParameter)
                    : DeBoor(KU, OrderU, CountU, j => new[] { CV[j, i, 0], CV[j, i, 1], CV[j, i, 2], CV[j, i, 3] }, constantParameter);
                double w = h[3] == 0 ? 1 : h[3];
                nc.Points.SetPoint(i, new Point3d(h[0] / w, h[1] / w, h[2] / w), w);
            }
            for (int i = 0; i < knots.Length; i++) nc.Knots[i] = knots[i];
            return nc;
        }

        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)DuplicateShallowCore();

        protected override GeometryBase DuplicateShallowCore() => new NurbsSurface
        {
            OrderU = OrderU, OrderV = OrderV, CountU = CountU, CountV = CountV, Rational = Rational,
            CV = (double[,,])CV.Clone(), KU = (double[])KU.Clone(), KV = (double[])KV.Clone(),
        };

        protected override bool TransformCore(Transform xform)
        {
            for (int i = 0; i < CountU; i++)
                for (int j = 0; j < CountV; j++)
                {
                    var p = Points.GetControlPoint(i, j);
                    Points.SetControlPoint(i, j, new ControlPoint(xform * p.Location, p.Weight));
                }
            return true;
        }

        protected override BoundingBox BoundingBoxCore()
        {
            // the surface lies in the hull of its control points; sample it for a tight box
            var U = Domain(0); var V = Domain(1);
            var pts = new List<Point3d>();
            int nu = Math.Max(4, GridCount(0) * 2), nv = Math.Max(4, GridCount(1) * 2);
            for (int i = 0; i <= nu; i++) for (int j = 0; j <= nv; j++) pts.Add(PointAt(U.ParameterAt((double)i / nu), V.ParameterAt((double)j / nv)));
            return new BoundingBox(pts);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsSurfacePointList : IEnumerable<ControlPoint>
    {
        readonly NurbsSurface _s;
        internal NurbsSurfacePointList(NurbsSurface s) { _s = s; }

        public int CountU => _s.CountU;
        public int CountV => _s.CountV;

        public ControlPoint GetControlPoint(int u, int v)
        {
            double w = _s.CV[u, v, 3]; double d = w == 0 ? 1 : w;
            return new ControlPoint(_s.CV[u, v, 0] / d, _s.CV[u, v, 1] / d, _s.CV[u, v, 2] / d, w);
        }
        public bool SetControlPoint(int u, int v, ControlPoint cp)
        {
            if (u < 0 || v < 0 || u >= _s.CountU || v >= _s.CountV) return false;
            double w = cp.Weight;
            if (w != 1) _s.Rational = true;
            _s.CV[u, v, 0] = cp.Location.X * w; _s.CV[u, v, 1] = cp.Location.Y * w; _s.CV[u, v, 2] = cp.Location.Z * w; _s.CV[u, v, 3] = w;
            return true;
        }
        public bool SetPoint(int u, int v, Point3d point) => SetControlPoint(u, v, new ControlPoint(point.X, point.Y, point.Z, GetWeight(u, v)));
        internal double GetWeight(int u, int v) => _s.CV[u, v, 3];

        public IEnumerator<ControlPoint> GetEnumerator()
        {
            for (int u = 0; u < _s.CountU; u++) for (int v = 0; v < _s.CountV; v++) yield return GetControlPoint(u, v);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
