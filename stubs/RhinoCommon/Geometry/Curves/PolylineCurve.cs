// Stand-in for RhinoCommon: Rhino.Geometry.PolylineCurve, a polyline as a curve (vertex i at parameter i by default).
namespace Rhino.Geometry
{
    public class PolylineCurve : Curve
    {
        List<Point3d> m_pts = new List<Point3d>();
        List<double> m_t = new List<double>();

        internal PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            if (points != null) m_pts.AddRange(points);
            for (int i = 0; i < m_pts.Count; i++) m_t.Add(i);
        }
        internal PolylineCurve(PolylineCurve other) { m_pts = new List<Point3d>(other.m_pts); m_t = new List<double>(other.m_t); }

        internal static PolylineCurve FromPointsAndParameters(IList<Point3d> points, IList<double> parameters)
        {
            var pc = new PolylineCurve();
            pc.m_pts.AddRange(points); pc.m_t.AddRange(parameters);
            return pc;
        }

        public int PointCount => m_pts.Count;
        public Point3d Point(int index) => m_pts[index];
        public Polyline ToPolyline() => new Polyline(m_pts);

        public override bool IsValid
        {
            get
            {
                // as openNURBS: at least two points, no point repeated by the next, increasing parameters
                if (m_pts.Count < 2 || m_t.Count != m_pts.Count) return false;
                for (int i = 1; i < m_t.Count; i++) if (!(m_t[i] > m_t[i - 1]) || m_pts[i] == m_pts[i - 1]) return false;
                if (m_pts.Count < 4 && m_pts[0] == m_pts[m_pts.Count - 1]) return false;
                return m_pts.TrueForAll(p => p.IsValid);
            }
        }

        public override Interval Domain
        {
            get => m_t.Count >= 2 ? new Interval(m_t[0], m_t[m_t.Count - 1]) : new Interval(0, 0);
            set
            {
                var old = Domain;
                if (!value.IsIncreasing || !old.IsIncreasing) return;
                for (int i = 0; i < m_t.Count; i++) m_t[i] = value.T0 + (m_t[i] - old.T0) * value.Length / old.Length;
                if (m_t.Count >= 2) { m_t[0] = value.T0; m_t[m_t.Count - 1] = value.T1; }
                Changed();
            }
        }

        int Span(double t, int side)
        {
            int n = m_t.Count;
            int i = m_t.BinarySearch(t);
            if (i >= 0) { if (side < 0) i--; }
            else i = ~i - 1;
            return Math.Clamp(i, 0, n - 2);
        }

        internal override Point3d EvalCore(double t, int side, out Vector3d d1)
        {
            if (m_pts.Count < 2) { d1 = Vector3d.Zero; return m_pts.Count == 1 ? m_pts[0] : Point3d.Unset; }
            int i = Span(t, side);
            double dt = m_t[i + 1] - m_t[i];
            var d = m_pts[i + 1] - m_pts[i];
            d1 = d / dt;
            return m_pts[i] + ((t - m_t[i]) / dt) * d;
        }

        internal override double[] BreaksCore() => m_t.ToArray();
        internal override double SpanLengthCore(double a, double b) { EvalCore(0.5 * (a + b), 1, out var d); return d.Length * (b - a); }
        internal override double SpanParameterCore(double a, double b, double s) { EvalCore(0.5 * (a + b), 1, out var d); return a + s / d.Length; }

        internal override bool ReverseCore()
        {
            m_pts.Reverse();
            var t = new List<double>(m_t.Count);
            for (int i = m_t.Count - 1; i >= 0; i--) t.Add(-m_t[i]);
            m_t = t;
            return true;
        }

        internal override Curve TrimCore(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) }; var ts = new List<double> { t0 };
            for (int i = 0; i < m_t.Count; i++)
                if (m_t[i] > t0 && m_t[i] < t1) { pts.Add(m_pts[i]); ts.Add(m_t[i]); }
            pts.Add(EvalCore(t1, -1, out _)); ts.Add(t1);
            return FromPointsAndParameters(pts, ts);
        }

        internal override NurbsCurve ToNurbsCore()
        {
            var nc = new NurbsCurve(3, false, 2, m_pts.Count);
            var w = new double[m_pts.Count]; Array.Fill(w, 1.0);
            nc.SetRaw(m_pts.ToArray(), w, m_t.ToArray());
            return nc;
        }

        internal override bool TryGetPolylineCore(out Polyline polyline)
        {
            polyline = new Polyline(m_pts);
            return m_pts.Count >= 2;
        }

        internal override bool TryGetArcCore(out Arc arc, double tolerance) { arc = Arc.Unset; return false; }

        internal override bool IsClosedCore => m_pts.Count >= 4 && CurveUtil.Coincident(m_pts[0], m_pts[m_pts.Count - 1]);

        internal override bool ClosestPointCore(Point3d p, out double t)
        {
            t = m_t.Count > 0 ? m_t[0] : 0;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < m_pts.Count; i++)
            {
                double d = CurveUtil.DistanceToSegment(p, m_pts[i], m_pts[i + 1], out double s);
                if (d < best) { best = d; t = m_t[i] + s * (m_t[i + 1] - m_t[i]); }
            }
            return m_pts.Count >= 2;
        }

        internal override bool SetStartPointCore(Point3d p) { if (m_pts.Count == 0) return false; m_pts[0] = p; return true; }
        internal override bool SetEndPointCore(Point3d p) { if (m_pts.Count == 0) return false; m_pts[m_pts.Count - 1] = p; return true; }

        internal override Curve[] SegmentsCore()
        {
            var rc = new List<Curve>();
            for (int i = 0; i + 1 < m_pts.Count; i++)
                rc.Add(new LineCurve(new Line(m_pts[i], m_pts[i + 1]), m_t[i], m_t[i + 1]));
            return rc.ToArray();
        }

        internal override IList<Point3d> HullPointsCore() => m_pts;

        internal override void TessellateCore(List<Point3d> pts, List<double> ts, double chordTol, double angleTol, double maxEdge)
        {
            for (int i = 0; i + 1 < m_pts.Count; i++) AddLinearSpan(pts, ts, m_pts[i], m_pts[i + 1], m_t[i], m_t[i + 1], maxEdge);
        }

        internal override bool RemoveShortSegmentsCore(double tolerance)
        {
            bool closed = IsClosed, removed = false;
            for (int i = m_pts.Count - 2; i >= 0 && m_pts.Count > 2; i--)
                if (m_pts[i].DistanceTo(m_pts[i + 1]) < tolerance)
                {
                    int drop = i + 1 == m_pts.Count - 1 ? i : i + 1;
                    if (drop == 0) drop = 1;
                    m_pts.RemoveAt(drop); m_t.RemoveAt(drop);
                    removed = true;
                }
            if (closed && removed) m_pts[m_pts.Count - 1] = m_pts[0];
            return removed;
        }

        protected override GeometryBase DuplicateShallowCore() => new PolylineCurve(this);

        protected override bool TransformCore(Transform xform)
        {
            for (int i = 0; i < m_pts.Count; i++) m_pts[i] = xform * m_pts[i];
            Changed();
            return true;
        }

        protected override BoundingBox BoundingBoxCore() => m_pts.Count > 0 ? new BoundingBox(m_pts) : BoundingBox.Empty;
    }
}
