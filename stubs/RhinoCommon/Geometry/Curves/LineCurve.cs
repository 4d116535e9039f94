// Stand-in for RhinoCommon: Rhino.Geometry.LineCurve, a line segment as a curve (domain [0, length] by default).
namespace Rhino.Geometry
{
    public class LineCurve : Curve
    {
        Line m_line;
        Interval m_t;

        public LineCurve(Line line) : this(line, 0.0, line.Length > RhinoMath.ZeroTolerance ? line.Length : 1.0) { }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        internal LineCurve(Line line, double t0, double t1) { m_line = line; m_t = new Interval(t0, t1); }
        internal LineCurve(LineCurve other) { m_line = other.m_line; m_t = other.m_t; }

        public Line Line
        {
            get => m_line;
            set { m_line = value; Changed(); }
        }

        public override bool IsValid => m_line.From.IsValid && m_line.To.IsValid && m_line.Length > RhinoMath.ZeroTolerance && m_t.IsIncreasing;

        public override Interval Domain { get => m_t; set { if (value.IsIncreasing) { m_t = value; Changed(); } } }

        internal override Point3d EvalCore(double t, int side, out Vector3d d1)
        {
            double s = (t - m_t.T0) / m_t.Length;
            d1 = m_line.Direction / m_t.Length;
            return m_line.From + s * m_line.Direction;
        }

        internal override double[] BreaksCore() => new[] { m_t.T0, m_t.T1 };
        internal override double SpanLengthCore(double a, double b) => m_line.Length * (b - a) / m_t.Length;
        internal override double SpanParameterCore(double a, double b, double s) => a + s * m_t.Length / m_line.Length;

        internal override bool ReverseCore()
        {
            m_line = new Line(m_line.To, m_line.From);
            m_t = new Interval(-m_t.T1, -m_t.T0);
            return true;
        }

        internal override Curve TrimCore(double t0, double t1) => new LineCurve(new Line(PointAt(t0), PointAt(t1)), t0, t1);

        internal override NurbsCurve ToNurbsCore()
        {
            var nc = new NurbsCurve(3, false, 2, 2);
            nc.SetRaw(new[] { m_line.From, m_line.To }, new[] { 1.0, 1.0 }, new[] { m_t.T0, m_t.T1 });
            return nc;
        }

        internal override bool TryGetPolylineCore(out Polyline polyline)
        {
            polyline = new Polyline(new[] { m_line.From, m_line.To });
            return true;
        }

        internal override bool TryGetArcCore(out Arc arc, double tolerance) { arc = Arc.Unset; return false; }
        internal override bool IsClosedCore => false;

        internal override bool ClosestPointCore(Point3d p, out double t)
        {
            CurveUtil.DistanceToSegment(p, m_line.From, m_line.To, out double s);
            t = m_t.ParameterAt(s);
            return true;
        }

        internal override bool SetStartPointCore(Point3d p) { m_line = new Line(p, m_line.To); return true; }
        internal override bool SetEndPointCore(Point3d p) { m_line = new Line(m_line.From, p); return true; }
        internal override Curve[] SegmentsCore() => new Curve[] { DuplicateCurve() };
        internal override IList<Point3d> HullPointsCore() => new[] { m_line.From, m_line.To };

        internal override void TessellateCore(List<Point3d> pts, List<double> ts, double chordTol, double angleTol, double maxEdge)
            => AddLinearSpan(pts, ts, m_line.From, m_line.To, m_t.T0, m_t.T1, maxEdge);

        protected override GeometryBase DuplicateShallowCore() => new LineCurve(this);

        protected override bool TransformCore(Transform xform)
        {
            m_line = new Line(xform * m_line.From, xform * m_line.To);
            Changed();
            return true;
        }

        protected override BoundingBox BoundingBoxCore() => new BoundingBox(new[] { m_line.From, m_line.To });
    }
}
