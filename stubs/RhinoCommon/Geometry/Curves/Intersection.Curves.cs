// Stand-in for RhinoCommon: the curve part of Rhino.Geometry.Intersect (Intersection curve-curve, curve-self, curve-plane, line-line; CurveIntersections, IntersectionEvent).
namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsOverlap { get; internal set; }
        public bool IsPoint => !IsOverlap;
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IReadOnlyList<IntersectionEvent>, IDisposable
    {
        readonly List<IntersectionEvent> m_events;
        internal CurveIntersections(List<IntersectionEvent> events) { m_events = events; }
        public int Count => m_events.Count;
        public IntersectionEvent this[int index] => m_events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => m_events.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose does nothing in this stub because the events live in a managed list, whereas
        /// RhinoCommon's CurveIntersections wraps a native array of events, and its Dispose frees
        /// that array.
        /// </summary>
        public void Dispose() { }
    }

    // Curves are met through their polylines (exact for lines and polylines); points on curved curves are then refined on the curves themselves.
    public static partial class Intersection
    {
        /// <summary>Closest points of two lines (parallel lines: false). Finite segments keep the parameters in [0, 1].
        /// With a positive tolerance the points must be that close.</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            if (!CurveUtil.LineLineParams(lineA, lineB, out a, out b)) return false;
            if (finiteSegments && (a < 0 || a > 1 || b < 0 || b > 1))
                CurveUtil.SegmentSegment(lineA.From, lineA.To, lineB.From, lineB.To, out a, out b);
            return !(tolerance > 0) || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
        }

        sealed class CurvePoly
        {
            public List<Point3d> P; public List<double> T; public Curve C; public bool Exact;
            public CurvePoly(Curve c, double tol)
            {
                C = c;
                Exact = c.TryGetPolyline(out _);
                P = c.Tessellate(Math.Max(tol * 0.1, 1e-12), RhinoMath.ToRadians(2.0), out T);
            }
            public double Param(int seg, double s) => T[seg] + s * (T[seg + 1] - T[seg]);
        }

        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            if (curveA == null || curveB == null) return null;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var a = new CurvePoly(curveA, tol); var b = new CurvePoly(curveB, tol);
            var points = new List<(double ta, double tb)>();
            var overlaps = new List<(double a0, double a1, double b0, double b1)>();
            for (int i = 0; i + 1 < a.P.Count; i++)
            {
                Point3d p0 = a.P[i], p1 = a.P[i + 1];
                var boxA = new BoundingBox(new[] { p0, p1 }); boxA.Inflate(tol);
                for (int j = 0; j + 1 < b.P.Count; j++)
                {
                    Point3d q0 = b.P[j], q1 = b.P[j + 1];
                    if (!CrvBoxHit(boxA, q0, q1)) continue;
                    double d = CurveUtil.SegmentSegment(p0, p1, q0, q1, out double s, out double t);
                    if (d > tol) continue;
                    if (CrvCollinear(p0, p1, q0, q1, tol))
                    {
                        // the shared stretch, in parameters of both segments
                        var dir = p1 - p0; double l2 = dir * dir;
                        double s0 = Math.Clamp(((q0 - p0) * dir) / l2, 0, 1), s1 = Math.Clamp(((q1 - p0) * dir) / l2, 0, 1);
                        double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1);
                        if ((hi - lo) * Math.Sqrt(l2) > Math.Max(tol, overlapTolerance))
                        {
                            CurveUtil.DistanceToSegment(p0 + lo * dir, q0, q1, out double u0);
                            CurveUtil.DistanceToSegment(p0 + hi * dir, q0, q1, out double u1);
                            overlaps.Add((a.Param(i, lo), a.Param(i, hi), b.Param(j, u0), b.Param(j, u1)));
                            continue;
                        }
                    }
                    points.Add((a.Param(i, s), b.Param(j, t)));
                }
            }
            return CrvCollect(a, b, points, overlaps, tol);
        }

        /// <summary>Where the curve crosses itself (segments that are not neighbours along the curve).</summary>
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            if (curve == null) return null;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var a = new CurvePoly(curve, tol);
            bool closed = curve.IsClosed;
            int n = a.P.Count - 1;
            var along = new double[a.P.Count];
            for (int i = 1; i < a.P.Count; i++) along[i] = along[i - 1] + a.P[i].DistanceTo(a.P[i - 1]);
            double total = along[^1];
            var points = new List<(double ta, double tb)>();
            for (int i = 0; i < n; i++)
            {
                var boxA = new BoundingBox(new[] { a.P[i], a.P[i + 1] }); boxA.Inflate(tol);
                for (int j = i + 2; j < n; j++)
                {
                    if (closed && i == 0 && j == n - 1) continue;
                    if (!CrvBoxHit(boxA, a.P[j], a.P[j + 1])) continue;
                    double d = CurveUtil.SegmentSegment(a.P[i], a.P[i + 1], a.P[j], a.P[j + 1], out double s, out double t);
                    if (d > tol) continue;
                    double si = along[i] + s * (along[i + 1] - along[i]), sj = along[j] + t * (along[j + 1] - along[j]);
                    double gap = sj - si;
                    if (closed) gap = Math.Min(gap, total - gap);
                    if (gap <= 10 * tol) continue;          // a tight turn, not a crossing
                    points.Add((a.Param(i, s), a.Param(j, t)));
                }
            }
            return CrvCollect(a, a, points, new List<(double, double, double, double)>(), tol);
        }

        /// <summary>Crossings of the plane (refined on the curve), touching points, and stretches lying in the plane.</summary>
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            if (curve == null || !plane.IsValid) return null;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var a = new CurvePoly(curve, tol);
            var nrm = plane.ZAxis; nrm.Unitize();
            double H(Point3d p) => (p - plane.Origin) * nrm;
            var h = a.P.ConvertAll(H);
            var events = new List<IntersectionEvent>();
            int k = 0, n = a.P.Count;
            while (k < n)
            {
                if (Math.Abs(h[k]) <= tol)
                {
                    int e = k;
                    while (e + 1 < n && Math.Abs(h[e + 1]) <= tol) e++;
                    if (e > k && a.P[k].DistanceTo(a.P[e]) > tol) events.Add(OverlapEvent(curve, a.T[k], a.T[e], plane));
                    else events.Add(PointEvent(curve, a.T[(k + e) / 2], plane));
                    k = e + 1;
                    continue;
                }
                if (k + 1 < n && Math.Abs(h[k + 1]) > tol && Math.Sign(h[k]) != Math.Sign(h[k + 1]))
                {
                    double t0 = a.T[k], t1 = a.T[k + 1], h0 = h[k], h1 = h[k + 1];
                    double t = t0 + (t1 - t0) * h0 / (h0 - h1);
                    if (!a.Exact)
                        for (int it = 0; it < 100 && t1 - t0 > 1e-15 * (1 + Math.Abs(t0)); it++)
                        {
                            double hm = H(curve.PointAt(0.5 * (t0 + t1)));
                            if (Math.Sign(hm) == Math.Sign(h0)) { t0 = 0.5 * (t0 + t1); h0 = hm; } else t1 = 0.5 * (t0 + t1);
                            t = 0.5 * (t0 + t1);
                        }
                    events.Add(PointEvent(curve, t, plane));
                }
                k++;
            }
            // a closed curve meets the plane at its seam once
            if (curve.IsClosed && events.Count > 1 && events[0].IsPoint && events[^1].IsPoint && events[0].PointA.DistanceTo(events[^1].PointA) <= tol)
                events.RemoveAt(events.Count - 1);
            return new CurveIntersections(events);

            static IntersectionEvent PointEvent(Curve c, double t, Plane pl)
            {
                var p = c.PointAt(t);
                pl.ClosestParameter(p, out double u, out _);
                return new IntersectionEvent { ParameterA = t, PointA = p, PointA2 = p, PointB = pl.ClosestPoint(p), PointB2 = pl.ClosestPoint(p), ParameterB = u, OverlapA = new Interval(t, t), OverlapB = new Interval(u, u) };
            }
            static IntersectionEvent OverlapEvent(Curve c, double t0, double t1, Plane pl)
            {
                var p0 = c.PointAt(t0); var p1 = c.PointAt(t1);
                pl.ClosestParameter(p0, out double u0, out _); pl.ClosestParameter(p1, out double u1, out _);
                return new IntersectionEvent { IsOverlap = true, ParameterA = t0, PointA = p0, PointA2 = p1, PointB = pl.ClosestPoint(p0), PointB2 = pl.ClosestPoint(p1), ParameterB = u0, OverlapA = new Interval(t0, t1), OverlapB = new Interval(u0, u1) };
            }
        }

        static bool CrvBoxHit(BoundingBox box, Point3d q0, Point3d q1)
            => !(Math.Max(q0.X, q1.X) < box.Min.X || Math.Min(q0.X, q1.X) > box.Max.X || Math.Max(q0.Y, q1.Y) < box.Min.Y || Math.Min(q0.Y, q1.Y) > box.Max.Y
                 || Math.Max(q0.Z, q1.Z) < box.Min.Z || Math.Min(q0.Z, q1.Z) > box.Max.Z);

        static bool CrvCollinear(Point3d p0, Point3d p1, Point3d q0, Point3d q1, double tol)
        {
            double DistToLine(Point3d x, Point3d a, Point3d b) { var d = b - a; var r = x - a; return Vector3d.CrossProduct(d, r).Length / d.Length; }
            return p0.DistanceTo(p1) > 0 && q0.DistanceTo(q1) > 0 && DistToLine(q0, p0, p1) <= tol && DistToLine(q1, p0, p1) <= tol;
        }

        /// <summary>Merges touching overlap pieces, drops points inside overlaps and repeated points, refines points on curved curves.</summary>
        static CurveIntersections CrvCollect(CurvePoly a, CurvePoly b, List<(double ta, double tb)> points, List<(double a0, double a1, double b0, double b1)> overlaps, double tol)
        {
            overlaps.Sort((x, y) => x.a0.CompareTo(y.a0));
            var merged = new List<(double a0, double a1, double b0, double b1)>();
            foreach (var o in overlaps)
            {
                if (merged.Count > 0 && a.C.PointAt(merged[^1].a1).DistanceTo(a.C.PointAt(o.a0)) <= tol)
                {
                    var m = merged[^1];
                    merged[^1] = (m.a0, Math.Max(m.a1, o.a1), m.b0, o.a1 >= m.a1 ? o.b1 : m.b1);
                }
                else merged.Add(o);
            }
            var events = new List<IntersectionEvent>();
            foreach (var o in merged)
                events.Add(new IntersectionEvent
                {
                    IsOverlap = true, ParameterA = o.a0, ParameterB = o.b0, OverlapA = new Interval(o.a0, o.a1), OverlapB = new Interval(o.b0, o.b1),
                    PointA = a.C.PointAt(o.a0), PointA2 = a.C.PointAt(o.a1), PointB = b.C.PointAt(o.b0), PointB2 = b.C.PointAt(o.b1)
                });
            foreach (var (ta0, tb0) in points)
            {
                double ta = ta0, tb = tb0;
                if (!a.Exact || !b.Exact) CrvRefine(a.C, b.C, ref ta, ref tb, tol);
                var pa = a.C.PointAt(ta);
                bool dup = false;
                foreach (var e in events)
                {
                    bool near = pa.DistanceTo(e.PointA) <= tol || (e.IsOverlap && (pa.DistanceTo(e.PointA2) <= tol || (ta >= e.OverlapA.Min && ta <= e.OverlapA.Max)));
                    if (near)
                    { dup = true; break; }
                }
                if (dup) continue;
                var pb = b.C.PointAt(tb);
                events.Add(new IntersectionEvent { ParameterA = ta, ParameterB = tb, PointA = pa, PointA2 = pa, PointB = pb, PointB2 = pb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) });
            }
            events.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA));
            return new CurveIntersections(events);
        }

        /// <summary>Gauss-Newton on A(ta) - B(tb) from the polyline estimate; kept only when it converges closer.</summary>
        static void CrvRefine(Curve ca, Curve cb, ref double ta, ref double tb, double tol)
        {
            double x = ta, y = tb;
            var da = ca.Domain; var db = cb.Domain;
            double start = ca.PointAt(ta).DistanceTo(cb.PointAt(tb));
            for (int it = 0; it < 20; it++)
            {
                var pa = ca.EvalCore(x, 1, out var va); var pb = cb.EvalCore(y, 1, out var vb);
                var f = pa - pb;
                double a11 = va * va, a12 = -(va * vb), a22 = vb * vb, r1 = -(va * f), r2 = vb * f;
                double det = a11 * a22 - a12 * a12;
                if (Math.Abs(det) <= 1e-300) return;
                double dx = (r1 * a22 - a12 * r2) / det, dy = (a11 * r2 - a12 * r1) / det;
                x = Math.Clamp(x + dx, da.T0, da.T1); y = Math.Clamp(y + dy, db.T0, db.T1);
                if (Math.Abs(dx) + Math.Abs(dy) <= 1e-14 * (1 + Math.Abs(x) + Math.Abs(y))) break;
            }
            double end = ca.PointAt(x).DistanceTo(cb.PointAt(y));
            if (end <= start && end <= tol) { ta = x; tb = y; }
        }
    }
}
