// Stand-in for RhinoCommon: Rhino.Geometry.ArcCurve, an arc or circle as a curve (domain [0, arc length] by default, linear in angle).
namespace Rhino.Geometry
{
    public class ArcCurve : Curve
    {
        Arc m_arc;
        Interval m_t;

        public ArcCurve(Arc arc) : this(arc, 0.0, arc.Length > 0 ? arc.Length : 1.0) { }
        /// <summary>
        /// This constructor and the copy constructor below are internal in this stub, but
        /// RhinoCommon offers both publicly. Code outside the stub gets the default domain [0, arc
        /// length] and can change it only through the Domain property.
        /// </summary>
        internal ArcCurve(Arc arc, double t0, double t1) { m_arc = arc; m_t = new Interval(t0, t1); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
        internal ArcCurve(ArcCurve other) { m_arc = other.m_arc; m_t = other.m_t; }

        public Arc Arc => m_arc;
        /// <summary>
        /// Radius, AngleRadians and IsCompleteCircle are internal here, while RhinoCommon's
        /// ArcCurve exposes them publicly, along with an AngleDegrees property that this stub does
        /// not have.
        /// </summary>
        internal double Radius => m_arc.Radius;
        internal double AngleRadians => m_arc.Angle;
        internal bool IsCompleteCircle => Math.Abs(Math.Abs(m_arc.Angle) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;

        public override bool IsValid => m_arc.IsValid && m_t.IsIncreasing;

        public override Interval Domain { get => m_t; set { if (value.IsIncreasing) { m_t = value; Changed(); } } }

        double AngleAt(double t) => m_arc.AngleDomain.T0 + (t - m_t.T0) / m_t.Length * m_arc.Angle;

        internal override Point3d EvalCore(double t, int side, out Vector3d d1)
        {
            double a = AngleAt(t), k = m_arc.Angle / m_t.Length;
            var pl = m_arc.Plane; double r = m_arc.Radius;
            d1 = (-Math.Sin(a) * pl.XAxis + Math.Cos(a) * pl.YAxis) * (r * k);
            return pl.Origin + r * Math.Cos(a) * pl.XAxis + r * Math.Sin(a) * pl.YAxis;
        }

        internal override double[] BreaksCore() => new[] { m_t.T0, m_t.T1 };
        internal override double SpanLengthCore(double a, double b) => Math.Abs(m_arc.Radius * m_arc.Angle) * (b - a) / m_t.Length;
        internal override double SpanParameterCore(double a, double b, double s) => a + s * m_t.Length / Math.Abs(m_arc.Radius * m_arc.Angle);

        internal override bool ReverseCore()
        {
            // same circle run the other way: plane flipped about its X axis, angles negated
            var pl = m_arc.Plane;
            var flipped = new Plane(pl.Origin, pl.XAxis, -pl.YAxis);
            var ad = m_arc.AngleDomain;
            m_arc = new Arc(new Circle(flipped, m_arc.Radius), new Interval(-ad.T1, -ad.T0));
            m_t = new Interval(-m_t.T1, -m_t.T0);
            return true;
        }

        internal override Curve TrimCore(double t0, double t1)
            => new ArcCurve(new Arc(new Circle(m_arc.Plane, m_arc.Radius), new Interval(AngleAt(t0), AngleAt(t1))), t0, t1);

        /// <summary>Rational quadratic NURBS: one Bezier piece per quarter turn or less; knots spread evenly over the domain.</summary>
        internal override NurbsCurve ToNurbsCore()
        {
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(m_arc.Angle) / (0.5 * Math.PI) - 1e-9));
            double step = m_arc.Angle / n, w = Math.Cos(0.5 * step);
            var pl = m_arc.Plane; double r = m_arc.Radius;
            var pts = new Point3d[2 * n + 1]; var ws = new double[2 * n + 1]; var knots = new double[2 * n + 2];
            for (int i = 0; i <= n; i++)
            {
                double a = m_arc.AngleDomain.T0 + i * step;
                pts[2 * i] = pl.Origin + r * Math.Cos(a) * pl.XAxis + r * Math.Sin(a) * pl.YAxis; ws[2 * i] = 1;
                if (i < n)
                {
                    double am = a + 0.5 * step, rm = r / w;
                    pts[2 * i + 1] = pl.Origin + rm * Math.Cos(am) * pl.XAxis + rm * Math.Sin(am) * pl.YAxis; ws[2 * i + 1] = w;
                }
                double kt = i == n ? m_t.T1 : m_t.ParameterAt((double)i / n);
                knots[2 * i] = kt; knots[2 * i + 1] = kt;
            }
            var nc = new NurbsCurve(3, true, 3, 2 * n + 1);
            nc.SetRaw(pts, ws, knots);
            return nc;
        }

        internal override bool TryGetPolylineCore(out Polyline polyline) { polyline = null; return false; }
        internal override bool TryGetArcCore(out Arc arc, double tolerance) { arc = m_arc; return true; }
        internal override bool IsClosedCore => IsCompleteCircle;

        internal override bool ClosestPointCore(Point3d p, out double t)
        {
            var pl = m_arc.Plane;
            pl.ClosestParameter(p, out double x, out double y);
            double a0 = m_arc.AngleDomain.T0, span = m_arc.Angle;
            if (x == 0 && y == 0) { t = m_t.T0; return true; }
            double a = Math.Atan2(y, x);
            double rel = a - a0;
            rel -= 2 * Math.PI * Math.Floor(rel / (2 * Math.PI));       // [0, 2pi)
            if (rel > span)
            {
                // outside the arc: the nearer end
                var pa = PointAt(m_t.T0); var pb = PointAt(m_t.T1);
                t = p.DistanceTo(pa) <= p.DistanceTo(pb) ? m_t.T0 : m_t.T1;
                return true;
            }
            t = m_t.T0 + rel / span * m_t.Length;
            return true;
        }

        /// <summary>The arc from the other end with the same end tangent, to the new point.</summary>
        internal override bool SetStartPointCore(Point3d p)
        {
            if (CurveUtil.Coincident(p, PointAtStart)) return true;
            if (IsCompleteCircle) return false;
            var end = PointAtEnd; var tan = -TangentAtEnd;
            var a = new Arc(end, tan, p);
            if (!a.IsValid) return false;
            var ac = new ArcCurve(a); ac.ReverseCore();
            m_arc = ac.m_arc;
            return true;
        }

        internal override bool SetEndPointCore(Point3d p)
        {
            if (CurveUtil.Coincident(p, PointAtEnd)) return true;
            if (IsCompleteCircle) return false;
            var a = new Arc(PointAtStart, TangentAtStart, p);
            if (!a.IsValid) return false;
            m_arc = a;
            return true;
        }

        internal override Curve[] SegmentsCore() => new Curve[] { DuplicateCurve() };

        internal override IList<Point3d> HullPointsCore()
        {
            var d = m_t;
            return new[] { PointAt(d.T0), PointAt(d.ParameterAt(0.25)), PointAt(d.Mid), PointAt(d.ParameterAt(0.75)), PointAt(d.T1) };
        }

        internal override void TessellateCore(List<Point3d> pts, List<double> ts, double chordTol, double angleTol, double maxEdge)
        {
            double r = m_arc.Radius, ang = Math.Abs(m_arc.Angle);
            double step = angleTol;
            if (chordTol < r) step = Math.Min(step, 2 * Math.Acos(1 - chordTol / r));
            if (maxEdge > 0 && maxEdge < 2 * r) step = Math.Min(step, 2 * Math.Asin(maxEdge / (2 * r)));
            int n = Math.Max(1, (int)Math.Ceiling(ang / Math.Max(step, 1e-6)));
            var p0 = PointAt(m_t.T0);
            if (pts.Count == 0 || !CurveUtil.Coincident(pts[pts.Count - 1], p0)) { pts.Add(p0); ts.Add(m_t.T0); }
            for (int k = 1; k <= n; k++)
            {
                double t = k == n ? m_t.T1 : m_t.ParameterAt((double)k / n);
                pts.Add(EvalCore(t, -1, out _)); ts.Add(t);
            }
        }

        protected override GeometryBase DuplicateShallowCore() => new ArcCurve(this);

        /// <summary>Only transforms that keep the arc an arc (rotations, translations, uniform scales, mirrors).</summary>
        protected override bool TransformCore(Transform xform)
        {
            var pl = m_arc.Plane;
            var o = xform * pl.Origin;
            var x = xform * (pl.Origin + pl.XAxis) - o;
            var y = xform * (pl.Origin + pl.YAxis) - o;
            double sx = x.Length, sy = y.Length;
            if (sx <= 0 || Math.Abs(sx - sy) > 1e-9 * sx || Math.Abs(x * y) > 1e-9 * sx * sy) return false;
            m_arc = new Arc(new Circle(new Plane(o, x, y), m_arc.Radius * sx), m_arc.AngleDomain);
            Changed();
            return true;
        }

        /// <summary>Exact: the ends plus, per axis, the two angles where the circle's coordinate turns, when they lie on the arc.</summary>
        protected override BoundingBox BoundingBoxCore()
        {
            var bb = new BoundingBox(new[] { PointAtStart, PointAtEnd });
            var pl = m_arc.Plane; var ad = m_arc.AngleDomain;
            double[] xs = { pl.XAxis.X, pl.XAxis.Y, pl.XAxis.Z }, ys = { pl.YAxis.X, pl.YAxis.Y, pl.YAxis.Z };
            for (int axis = 0; axis < 3; axis++)
            {
                double a = Math.Atan2(ys[axis], xs[axis]);
                for (int k = 0; k < 2; k++, a += Math.PI)
                {
                    double rel = a - ad.T0;
                    rel -= 2 * Math.PI * Math.Floor(rel / (2 * Math.PI));
                    if (rel <= ad.Length) bb.Union(m_arc.PointAt(ad.T0 + rel));
                }
            }
            return bb;
        }
    }
}
