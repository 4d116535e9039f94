// Stand-in for RhinoCommon: Rhino.Geometry.Curve, the base of every curve: evaluation, domain, lengths, closest points, division.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class Curve : GeometryBase
    {
        // ---- Hooks. LineCurve, PolylineCurve, ArcCurve, NurbsCurve and PolyCurve override them. A curve class of another
        // part (BrepEdge) either overrides ProxyCurve (every hook and member then works on that curve) or overrides Domain and
        // PointAt (the hooks then work from those: numeric derivatives, one span, polyline through samples).
        internal virtual Curve ProxyCurve => null;

        public virtual Interval Domain
        {
            get => ProxyCurve?.Domain ?? throw new InvalidOperationException(GetType().Name + " has no curve geometry");
            set { var p = ProxyCurve; if (p != null) p.Domain = value; Changed(); }
        }

        public virtual Point3d PointAt(double t) => EvalCore(t, t >= Domain.T1 ? -1 : 1, out _);

        /// <summary>Point and first derivative at t; side -1 evaluates from below (at a kink: the incoming span), +1 from above.</summary>
        internal virtual Point3d EvalCore(double t, int side, out Vector3d d1)
        {
            if (ProxyCurve != null) return ProxyCurve.EvalCore(t, side, out d1);
            // one-sided second-order difference on the side asked for
            double h = (side < 0 ? -1e-5 : 1e-5) * Domain.Length;
            var p = PointAt(t);
            d1 = (-3 * (Vector3d)p + 4 * (Vector3d)PointAt(t + h) - (Vector3d)PointAt(t + 2 * h)) / (2 * h);
            return p;
        }
        /// <summary>Increasing parameters where the curve may be non-smooth (knots, vertices, segment joints), domain ends included.</summary>
        internal virtual double[] BreaksCore() => ProxyCurve?.BreaksCore() ?? new[] { Domain.T0, Domain.T1 };
        /// <summary>Length of [a, b] that lies inside one span.</summary>
        internal virtual double SpanLengthCore(double a, double b) => ProxyCurve != null ? ProxyCurve.SpanLengthCore(a, b) : CurveUtil.Integrate(t => Speed(t), a, b);
        /// <summary>Parameter in span [a, b] at length s from a.</summary>
        internal virtual double SpanParameterCore(double a, double b, double s) => ProxyCurve != null ? ProxyCurve.SpanParameterCore(a, b, s) : SolveSpanParameter(a, b, s);
        internal virtual bool ReverseCore() => ProxyCurve?.ReverseCore() ?? false;
        /// <summary>The piece [t0, t1] (t0 &lt; t1, both inside the domain), same kind of curve, domain [t0, t1].</summary>
        internal virtual Curve TrimCore(double t0, double t1) => ProxyCurve != null ? ProxyCurve.TrimCore(t0, t1) : ToNurbsCore()?.TrimCore(t0, t1);
        /// <summary>Without a curve of its own: a degree-1 NURBS through a fine polyline of the curve.</summary>
        internal virtual NurbsCurve ToNurbsCore()
        {
            if (ProxyCurve != null) return ProxyCurve.ToNurbsCore();
            var pts = Tessellate(0, 0, out var ts);
            var w = new double[pts.Count]; Array.Fill(w, 1.0);
            var nc = new NurbsCurve(3, false, 2, pts.Count);
            nc.SetRaw(pts.ToArray(), w, ts.ToArray());
            return nc;
        }
        internal virtual bool TryGetPolylineCore(out Polyline polyline)
        {
            if (ProxyCurve != null) return ProxyCurve.TryGetPolylineCore(out polyline);
            polyline = null;
            var b = Breaks;
            var pts = new List<Point3d> { PointAtStart };
            for (int i = 0; i + 1 < b.Length; i++)
            {
                var p0 = EvalCore(b[i], 1, out _); var p1 = EvalCore(b[i + 1], -1, out _);
                double tiny = CurveUtil.Tiny(new[] { p0, p1 });
                for (int k = 1; k < 8; k++)
                    if (CurveUtil.DistanceToSegment(EvalCore(b[i] + (b[i + 1] - b[i]) * k / 8, 1, out _), p0, p1, out _) > tiny) return false;
                pts.Add(p1);
            }
            polyline = new Polyline(pts);
            return true;
        }
        internal virtual bool TryGetArcCore(out Arc arc, double tolerance) => ProxyCurve != null ? ProxyCurve.TryGetArcCore(out arc, tolerance) : FitArc(out arc, tolerance);
        internal virtual bool IsClosedCore => ProxyCurve?.IsClosedCore ?? GenericIsClosed();
        internal virtual bool ClosestPointCore(Point3d p, out double t) => ProxyCurve != null ? ProxyCurve.ClosestPointCore(p, out t) : GenericClosestPoint(p, out t);
        internal virtual bool SetStartPointCore(Point3d p) => ProxyCurve?.SetStartPointCore(p) ?? false;
        internal virtual bool SetEndPointCore(Point3d p) => ProxyCurve?.SetEndPointCore(p) ?? false;
        /// <summary>Pieces for DuplicateSegments: polylines give lines, polycurves their segments.</summary>
        internal virtual Curve[] SegmentsCore() => ProxyCurve != null ? ProxyCurve.SegmentsCore() : new[] { DuplicateCurve() };
        /// <summary>Appends points (and their parameters) of a polyline within chordTol and angleTol of the curve, start and end included.</summary>
        internal virtual void TessellateCore(List<Point3d> pts, List<double> ts, double chordTol, double angleTol, double maxEdge)
        {
            if (ProxyCurve != null) { ProxyCurve.TessellateCore(pts, ts, chordTol, angleTol, maxEdge); return; }
            GenericTessellate(pts, ts, chordTol, angleTol, maxEdge);
        }
        /// <summary>Points whose span the curve lies in (vertices, control points, arc points) for planarity tests.</summary>
        internal virtual IList<Point3d> HullPointsCore() => ProxyCurve != null ? ProxyCurve.HullPointsCore() : Tessellate(0, 0);

        protected override GeometryBase DuplicateShallowCore() => ProxyCurve?.DuplicateCurve() ?? ToNurbsCore();
        protected override bool TransformCore(Transform xform) => ProxyCurve?.Transform(xform) ?? false;
        protected override BoundingBox BoundingBoxCore() => GenericBoundingBox();

        // ---- cached data, cleared by every change of the geometry
        double[] m_breaks, m_cumLength;
        internal void Changed() { m_breaks = null; m_cumLength = null; OnChanged(); }
        internal virtual void OnChanged() { }
        internal double[] Breaks => ProxyCurve != null ? ProxyCurve.Breaks : (m_breaks ??= BreaksCore());

        public override ObjectType ObjectType => ObjectType.Curve;

        public int SpanCount => Breaks.Length - 1;

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public Point3d PointAtStart => EvalCore(Domain.T0, 1, out _);
        public Point3d PointAtEnd => EvalCore(Domain.T1, -1, out _);

        public Vector3d TangentAt(double t) => Tangent(t, t >= Domain.T1 ? -1 : 1);
        public Vector3d TangentAtStart => Tangent(Domain.T0, 1);
        public Vector3d TangentAtEnd => Tangent(Domain.T1, -1);

        internal Vector3d Tangent(double t, int side)
        {
            var p = EvalCore(t, side, out var d);
            if (d.Unitize()) return d;
            // zero first derivative (stacked control points): direction to a nearby point on the same side
            var dom = Domain;
            double h = 1e-6 * dom.Length;
            var q = side < 0 ? EvalCore(t - h, -1, out _) : EvalCore(t + h, 1, out _);
            var v = side < 0 ? p - q : q - p;
            v.Unitize();
            return v;
        }

        internal double Speed(double t) { EvalCore(t, 1, out var d); return d.Length; }

        public bool IsClosed => IsClosedCore;
        public virtual bool IsPeriodic => false;

        bool GenericIsClosed()
        {
            var d = Domain;
            var a = PointAtStart; var p = PointAtEnd;
            if (!CurveUtil.Coincident(a, p)) return false;
            var b = PointAt(d.ParameterAt(1.0 / 3.0)); var c = PointAt(d.ParameterAt(2.0 / 3.0));
            return !CurveUtil.Coincident(a, b) && !CurveUtil.Coincident(a, c) && !CurveUtil.Coincident(p, b) && !CurveUtil.Coincident(p, c);
        }

        public bool Reverse()
        {
            bool rc = ReverseCore();
            Changed();
            return rc;
        }

        internal bool SetStartPoint(Point3d point) { bool rc = SetStartPointCore(point); Changed(); return rc; }
        internal bool SetEndPoint(Point3d point) { bool rc = SetEndPointCore(point); Changed(); return rc; }

        public NurbsCurve ToNurbsCurve() => ToNurbsCore();

        // ---- lengths

        double[] CumulativeLengths()
        {
            if (ProxyCurve != null) return ProxyCurve.CumulativeLengths();
            if (m_cumLength != null) return m_cumLength;
            var b = Breaks;
            var c = new double[b.Length];
            for (int i = 1; i < b.Length; i++) c[i] = c[i - 1] + SpanLengthCore(b[i - 1], b[i]);
            return m_cumLength = c;
        }

        int SpanIndex(double t)
        {
            var b = Breaks;
            int i = Array.BinarySearch(b, t);
            if (i < 0) i = ~i - 1;
            return Math.Clamp(i, 0, b.Length - 2);
        }

        /// <summary>Length from the start of the domain to t (t clamped to the domain).</summary>
        internal double LengthTo(double t)
        {
            var dom = Domain;
            t = Math.Clamp(t, dom.T0, dom.T1);
            var b = Breaks; var c = CumulativeLengths();
            int i = SpanIndex(t);
            return c[i] + SpanLengthCore(b[i], t);
        }

        double SolveSpanParameter(double a, double b, double s)
        {
            double total = SpanLengthCore(a, b);
            if (s <= 0) return a;
            if (s >= total) return b;
            double lo = a, hi = b, t = a + (b - a) * s / total;
            for (int i = 0; i < 60; i++)
            {
                double f = SpanLengthCore(a, t) - s;
                if (Math.Abs(f) <= 1e-13 * (1 + total)) break;
                if (f > 0) hi = t; else lo = t;
                double sp = Speed(t);
                double tn = sp > 0 ? t - f / sp : 0.5 * (lo + hi);
                t = tn > lo && tn < hi ? tn : 0.5 * (lo + hi);
            }
            return t;
        }

        public double GetLength() { var c = CumulativeLengths(); return c[c.Length - 1]; }
        public double GetLength(Interval subdomain) => Math.Abs(LengthTo(subdomain.Max) - LengthTo(subdomain.Min));

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = RhinoMath.UnsetValue;
            var c = CumulativeLengths(); var b = Breaks;
            double total = c[c.Length - 1], slack = 1e-8 * total + 1e-12;
            if (!(segmentLength >= -slack && segmentLength <= total + slack)) return false;
            if (segmentLength <= 0) { t = b[0]; return true; }
            if (segmentLength >= total) { t = b[b.Length - 1]; return true; }
            int i = Array.BinarySearch(c, segmentLength);
            if (i >= 0) { t = b[i]; return true; }
            i = Math.Clamp(~i - 1, 0, b.Length - 2);
            t = SpanParameterCore(b[i], b[i + 1], segmentLength - c[i]);
            return true;
        }

        internal bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);

        public Point3d PointAtNormalizedLength(double length) => NormalizedLengthParameter(length, out var t) ? PointAt(t) : Point3d.Unset;

        // ---- closest point

        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPointCore(testPoint, out t);
        /// <summary>Samples per span; the best few samples are refined (golden section, then Newton).</summary>
        bool GenericClosestPoint(Point3d p, out double t)
        {
            var b = Breaks;
            const int n = 16;
            var samples = new List<(double d, double u, double lo, double hi, int side)>();
            for (int i = 0; i + 1 < b.Length; i++)
            {
                double a = b[i], h = (b[i + 1] - a) / n;
                for (int k = 0; k <= n; k++)
                {
                    double u = k == n ? b[i + 1] : a + k * h;
                    int side = k == n ? -1 : 1;
                    samples.Add((EvalCore(u, side, out _).DistanceToSquared(p), u, Math.Max(a, u - h), Math.Min(b[i + 1], u + h), side));
                }
            }
            samples.Sort((x, y) => x.d.CompareTo(y.d));
            t = samples[0].u;
            double best = samples[0].d;
            for (int k = 0; k < Math.Min(4, samples.Count); k++)
            {
                var (_, u0, lo, hi, side) = samples[k];
                double u = CurveUtil.Minimize(x => EvalCore(x, side, out _).DistanceToSquared(p), lo, hi, 40);
                u = NewtonFoot(p, u, lo, hi, side);
                double d = EvalCore(u, side, out _).DistanceToSquared(p);
                if (d < best) { best = d; t = u; }
            }
            return true;
        }

        /// <summary>Newton steps on C'(t)·(C(t) - p) = 0 inside [lo, hi]; returns the better of start and result.</summary>
        double NewtonFoot(Point3d p, double t, double lo, double hi, int side)
        {
            double best = t, bestD = EvalCore(t, side, out _).DistanceToSquared(p);
            double h = 1e-7 * Math.Max(hi - lo, 1e-300);
            for (int i = 0; i < 8; i++)
            {
                var c = EvalCore(t, side, out var d1);
                EvalCore(Math.Min(t + h, hi), side, out var dp); EvalCore(Math.Max(t - h, lo), side, out var dm);
                var d2 = (dp - dm) / (Math.Min(t + h, hi) - Math.Max(t - h, lo));
                double f = d1 * (c - p), fp = d1 * d1 + d2 * (c - p);
                if (!(fp > 0)) break;
                t = Math.Clamp(t - f / fp, lo, hi);
                double d = EvalCore(t, side, out _).DistanceToSquared(p);
                if (d < bestD) { bestD = d; best = t; }
                if (Math.Abs(f / fp) <= 1e-15 * (1 + Math.Abs(t))) break;
            }
            return best;
        }

        // ---- division

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            double total = GetLength();
            if (!(total > 0)) return null;
            bool closed = IsClosed;
            var dom = Domain;
            var rc = new List<double>();
            int last = closed ? segmentCount - 1 : (includeEnds ? segmentCount : segmentCount - 1);
            for (int k = includeEnds ? 0 : 1; k <= last; k++)
            {
                if (k == 0) { rc.Add(dom.T0); continue; }
                if (k == segmentCount) { rc.Add(dom.T1); continue; }
                if (LengthParameter(total * k / segmentCount, out double t)) rc.Add(t);
            }
            return rc.ToArray();
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double total = GetLength();
            if (!(segmentLength > 0) || !(total > 0)) return null;
            int n = (int)Math.Floor(total / segmentLength + 1e-9);
            if (n < 1) return null;
            var dom = Domain;
            bool closed = IsClosed;
            var rc = new List<double>();
            for (int k = includeEnds ? 0 : 1; k <= n; k++)
            {
                double s = k * segmentLength;
                bool atEnd = Math.Abs(s - total) <= 1e-9 * total;
                if (atEnd && closed) break;
                if (k == 0) rc.Add(dom.T0);
                else if (atEnd) rc.Add(dom.T1);
                else if (LengthParameter(Math.Min(s, total), out double t)) rc.Add(t);
            }
            return rc.Count > 0 ? rc.ToArray() : null;
        }

        // ---- bounding box

        /// <summary>Extremes per coordinate: samples per span, refined by golden section around each sampled extreme.</summary>
        BoundingBox GenericBoundingBox()
        {
            var b = Breaks;
            var box = BoundingBox.Empty;
            const int n = 24;
            for (int i = 0; i + 1 < b.Length; i++)
            {
                double a = b[i], h = (b[i + 1] - a) / n;
                var pts = new Point3d[n + 1];
                for (int k = 0; k <= n; k++) pts[k] = EvalCore(k == n ? b[i + 1] : a + k * h, k == n ? -1 : 1, out _);
                foreach (var p in pts) box.Union(p);
                for (int axis = 0; axis < 3; axis++)
                    for (int k = 1; k < n; k++)
                    {
                        double v0 = Coord(pts[k - 1], axis), v1 = Coord(pts[k], axis), v2 = Coord(pts[k + 1], axis);
                        if ((v1 >= v0 && v1 >= v2) || (v1 <= v0 && v1 <= v2))
                        {
                            double sign = v1 >= v0 && v1 >= v2 ? -1 : 1;
                            int ax = axis;
                            double u = CurveUtil.Minimize(x => sign * Coord(EvalCore(x, 1, out _), ax), a + (k - 1) * h, a + (k + 1) * h, 60);
                            box.Union(EvalCore(u, 1, out _));
                        }
                    }
            }
            return box;
            static double Coord(Point3d p, int axis) => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
        }

        // ---- tessellation (the "fine polyline" that curved work uses)

        /// <summary>Fine polyline of the curve; chordTol/angleTol &lt;= 0 pick defaults from the curve's size.</summary>
        internal List<Point3d> Tessellate(double chordTol, double angleTol) => Tessellate(chordTol, angleTol, out _);

        internal List<Point3d> Tessellate(double chordTol, double angleTol, out List<double> ts)
        {
            var pts = new List<Point3d>();
            ts = new List<double>();
            if (chordTol <= 0) chordTol = DefaultChordTolerance();
            if (angleTol <= 0) angleTol = RhinoMath.ToRadians(3.0);
            TessellateCore(pts, ts, chordTol, angleTol, 0);
            return pts;
        }

        internal double DefaultChordTolerance()
        {
            var bb = GetBoundingBox(true);
            double d = bb.IsValid ? bb.Diagonal.Length : 1.0;
            return Math.Max(1e-6 * d, 1e-9);
        }

        void GenericTessellate(List<Point3d> pts, List<double> ts, double chordTol, double angleTol, double maxEdge)
        {
            var b = Breaks;
            for (int i = 0; i + 1 < b.Length; i++)
            {
                double a = b[i], e = b[i + 1];
                var pa = EvalCore(a, 1, out var da);
                if (pts.Count == 0 || !CurveUtil.Coincident(pts[pts.Count - 1], pa)) { pts.Add(pa); ts.Add(a); }
                const int start = 4;
                var prev = (t: a, p: pa, d: da);
                for (int k = 1; k <= start; k++)
                {
                    double u = k == start ? e : a + (e - a) * k / start;
                    var pu = EvalCore(u, k == start ? -1 : 1, out var du);
                    Subdivide(prev.t, prev.p, prev.d, u, pu, du, 0);
                    prev = (u, pu, du);
                }
            }

            void Subdivide(double u0, Point3d p0, Vector3d d0, double u1, Point3d p1, Vector3d d1, int depth)
            {
                double um = 0.5 * (u0 + u1);
                var pm = EvalCore(um, 1, out var dm);
                double dev = CurveUtil.DistanceToSegment(pm, p0, p1, out _);
                double ang = d0.IsZero || d1.IsZero ? 0 : Vector3d.VectorAngle(d0, d1);
                bool split = depth < 14 && (dev > chordTol || ang > angleTol || (maxEdge > 0 && p0.DistanceTo(p1) > maxEdge));
                if (split)
                {
                    Subdivide(u0, p0, d0, um, pm, dm, depth + 1);
                    Subdivide(um, pm, dm, u1, p1, d1, depth + 1);
                }
                else { pts.Add(p1); ts.Add(u1); }
            }
        }

        /// <summary>Straight pieces of [a,b] cut to maxEdge (for exact linear spans).</summary>
        internal static void AddLinearSpan(List<Point3d> pts, List<double> ts, Point3d p0, Point3d p1, double t0, double t1, double maxEdge)
        {
            if (pts.Count == 0 || !CurveUtil.Coincident(pts[pts.Count - 1], p0)) { pts.Add(p0); ts.Add(t0); }
            int n = maxEdge > 0 ? Math.Max(1, (int)Math.Ceiling(p0.DistanceTo(p1) / maxEdge)) : 1;
            for (int k = 1; k < n; k++) { double s = (double)k / n; pts.Add(p0 + s * (p1 - p0)); ts.Add(t0 + s * (t1 - t0)); }
            pts.Add(p1); ts.Add(t1);
        }

        /// <summary>
        /// This stub ignores maxChordLengthRatio, maxAspectRatio and keepStartPoint. RhinoCommon's
        /// ToPolyline uses all three to shape the output polyline.
        /// </summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
        {
            var pts = new List<Point3d>(); var ts = new List<double>();
            double chord = tolerance > 0 ? tolerance : DefaultChordTolerance();
            double ang = maxAngleRadians > 0 ? maxAngleRadians : RhinoMath.ToRadians(3.0);
            if (mainSegmentCount > 0)
            {
                // at least mainSegmentCount * subSegmentCount pieces of equal parameter length
                var dom = Domain;
                int n = mainSegmentCount * Math.Max(1, subSegmentCount);
                for (int k = 0; k < n; k++)
                {
                    var piece = Trim(dom.ParameterAt((double)k / n), dom.ParameterAt((double)(k + 1) / n));
                    if (piece == null) continue;
                    var pp = new List<Point3d>(); var pt = new List<double>();
                    piece.TessellateCore(pp, pt, chord, ang, maxEdgeLength);
                    for (int i = 0; i < pp.Count; i++)
                        if (pts.Count == 0 || !CurveUtil.Coincident(pts[pts.Count - 1], pp[i])) { pts.Add(pp[i]); ts.Add(pt[i]); }
                }
            }
            else TessellateCore(pts, ts, chord, ang, maxEdgeLength);
            if (minEdgeLength > 0 && pts.Count > 2)
            {
                for (int i = pts.Count - 2; i >= 1; i--)
                    if (pts[i].DistanceTo(pts[i + 1]) < minEdgeLength) { pts.RemoveAt(i); ts.RemoveAt(i); }
            }
            if (pts.Count < 2) return null;
            return PolylineCurve.FromPointsAndParameters(pts, ts);
        }
    }
}
