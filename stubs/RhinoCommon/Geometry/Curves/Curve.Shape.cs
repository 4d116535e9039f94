// Stand-in for RhinoCommon: Rhino.Geometry.Curve shape queries (linear, planar, polyline, arc, circle), segments, discontinuities, simplification.
namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        double ZeroTol(double tolerance) => Math.Max(tolerance, CurveUtil.Tiny(HullPointsCore()));

        /// <summary>n samples per span, span ends included.</summary>
        internal List<(double t, Point3d p)> SpanSamples(int n)
        {
            var b = Breaks;
            var rc = new List<(double, Point3d)>();
            for (int i = 0; i + 1 < b.Length; i++)
                for (int k = i == 0 ? 0 : 1; k <= n; k++)
                {
                    double t = k == n ? b[i + 1] : b[i] + (b[i + 1] - b[i]) * k / n;
                    rc.Add((t, EvalCore(t, k == n ? -1 : 1, out _)));
                }
            return rc;
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public bool IsLinear(double tolerance)
        {
            double tol = ZeroTol(tolerance);
            var a = PointAtStart; var b = PointAtEnd;
            if (a.DistanceTo(b) <= tol || IsClosed) return false;
            foreach (var p in HullPointsCore())
                if (CurveUtil.DistanceToSegment(p, a, b, out _) > tol) return false;
            // curved spans between hull points (NURBS control points bound the curve; arcs are never linear)
            foreach (var (_, p) in SpanSamples(8))
                if (CurveUtil.DistanceToSegment(p, a, b, out _) > tol) return false;
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            if ((ProxyCurve ?? this) is ArcCurve ac)
            {
                plane = ac.Arc.Plane;
                return true;
            }
            var pts = HullPointsCore();
            return CurveUtil.FitPlane(pts, IsClosed, ZeroTol(tolerance), out plane);
        }

        public bool TryGetPolyline(out Polyline polyline) => TryGetPolylineCore(out polyline);

        public bool TryGetArc(out Arc arc, double tolerance) => TryGetArcCore(out arc, ZeroTol(tolerance));

        public bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = Circle.Unset;
            if (!IsClosed || !TryGetArc(out var arc, tolerance) || Math.Abs(arc.Angle) < 2 * Math.PI - 1e-9) return false;
            circle = new Circle(arc.Plane, arc.Radius);
            return true;
        }

        /// <summary>Arc through the start, middle and end (a closed curve: a circle through three points), accepted when
        /// the curve's fine polyline and midpoints stay within tolerance of it.</summary>
        internal bool FitArc(out Arc arc, double tolerance)
        {
            arc = Arc.Unset;
            var dom = Domain;
            bool closed = IsClosed;
            Plane pl; double r;
            var p0 = PointAtStart;
            if (closed)
            {
                if (!CurveUtil.Circumcircle(p0, PointAt(dom.ParameterAt(1.0 / 3)), PointAt(dom.ParameterAt(2.0 / 3)), out pl, out r)) return false;
                arc = new Arc(new Circle(pl, r), 2 * Math.PI);
            }
            else
            {
                var pm = PointAt(dom.Mid); var p1 = PointAtEnd;
                if (!CurveUtil.Circumcircle(p0, pm, p1, out pl, out r)) return false;
                // angle from p0 to p1 passing pm (counter-clockwise about the plane normal)
                pl.ClosestParameter(p1, out double x1, out double y1);
                double a1 = Math.Atan2(y1, x1); if (a1 <= 0) a1 += 2 * Math.PI;
                arc = new Arc(new Circle(pl, r), a1);
            }
            var fit = arc;
            var c = fit.Center; var n = fit.Plane.ZAxis;
            foreach (var (_, p) in SpanSamples(16))
                if (!OnArc(p)) { arc = Arc.Unset; return false; }
            return true;

            bool OnArc(Point3d p)
            {
                var v = p - c;
                double h = v * n;
                if (Math.Abs(h) > tolerance) return false;
                var inPlane = v - h * n;
                if (Math.Abs(inPlane.Length - r) > tolerance) return false;
                return closed || fit.ClosestPoint(p).DistanceTo(p) <= tolerance;
            }
        }

        public Curve[] DuplicateSegments() => SegmentsCore();

        // ---- discontinuities

        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            const double cosTol = 0.99984769515639123915701155881391; // cos(1 degree)
            var dom = Domain;
            bool locus = continuityType >= Continuity.C0_locus_continuous && continuityType <= Continuity.G2_locus_continuous;
            var kind = locus ? continuityType - (Continuity.C0_locus_continuous - Continuity.C0_continuous) : continuityType;
            if (kind == Continuity.None) return false;
            bool up = t1 >= t0;
            double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
            var b = Breaks;
            var found = new List<double>();
            for (int i = 1; i + 1 < b.Length; i++)
                if (b[i] > lo && b[i] < hi && Discontinuous(b[i], b[i], kind)) found.Add(b[i]);
            if (found.Count > 0) { t = up ? found[0] : found[found.Count - 1]; return true; }
            if (locus && up && Math.Abs(t1 - dom.T1) <= 1e-12 * (1 + Math.Abs(dom.T1)) && t0 < t1)
            {
                if (!IsClosed || Discontinuous(dom.T1, dom.T0, kind)) { t = t1; return true; }
            }
            return false;

            bool Discontinuous(double ta, double tb, Continuity k)
            {
                var pa = EvalCore(ta, -1, out var da);
                var pb = EvalCore(tb, 1, out var db);
                if (!CurveUtil.Coincident(pa, pb)) return true;
                if (k == Continuity.C0_continuous) return false;
                if (k == Continuity.C1_continuous || k == Continuity.C2_continuous || k == Continuity.Cinfinity_continuous)
                {
                    if ((da - db).Length > 1e-8 * Math.Max(da.Length, db.Length)) return true;
                }
                else
                {
                    if (CurveUtil.Unit(da) * CurveUtil.Unit(db) < cosTol) return true;
                }
                if (k == Continuity.C1_continuous || k == Continuity.G1_continuous) return false;
                // second order: one-sided difference quotients of the first derivative
                var sb = Breaks;
                double h = 1e-5 * (sb[sb.Length - 1] - sb[0]);
                EvalCore(ta - h, -1, out var da2); EvalCore(tb + h, 1, out var db2);
                var sa = (da - da2) / h; var sbv = (db2 - db) / h;
                if (k == Continuity.G2_continuous || k == Continuity.Gsmooth_continuous)
                {
                    var ka = Curvature(da, sa); var kb = Curvature(db, sbv);
                    return (ka - kb).Length > 1e-3 * Math.Max(1e-9, Math.Max(ka.Length, kb.Length));
                }
                return (sa - sbv).Length > 1e-3 * Math.Max(1e-9, Math.Max(sa.Length, sbv.Length));
            }
            static Vector3d Curvature(Vector3d d1, Vector3d d2)
            {
                double l2 = d1 * d1;
                if (l2 <= 0) return Vector3d.Zero;
                return (d2 - (d2 * d1 / l2) * d1) / l2;
            }
        }

        // ---- simplification

        /// <summary>Pieces at kinks and joints, straight ones rebuilt as lines, circular ones as arcs, neighbours that
        /// continue each other merged. Null when nothing changes.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            double tol = Math.Max(distanceTolerance, 1e-12);
            var pieces = new List<Curve>();
            foreach (var seg in SplitAtKinks(this, angleToleranceRadians))
            {
                // Only the RebuildLines, RebuildArcs and Merge flags are read in this stub.
                // RebuildRationals and AdjustG1 are ignored, and pieces are split at kinks
                // whatever the flags say. RhinoCommon's Simplify acts on each CurveSimplifyOptions
                // flag.
                if ((options & CurveSimplifyOptions.RebuildLines) != 0 && !(seg is ArcCurve) && seg.IsLinear(tol))
                    pieces.Add(new LineCurve(seg.PointAtStart, seg.PointAtEnd));
                else if ((options & CurveSimplifyOptions.RebuildArcs) != 0 && !(seg is LineCurve) && !(seg is PolylineCurve) && seg.TryGetArc(out var arc, tol))
                    pieces.Add(new ArcCurve(arc));
                else pieces.Add(seg);
            }
            if ((options & CurveSimplifyOptions.Merge) != 0)
            {
                for (int i = pieces.Count - 1; i > 0; i--)
                {
                    var m = Merge(pieces[i - 1], pieces[i], tol, angleToleranceRadians);
                    if (m != null) { pieces[i - 1] = m; pieces.RemoveAt(i); }
                }
                if (IsClosed && pieces.Count > 1)
                {
                    var m = Merge(pieces[pieces.Count - 1], pieces[0], tol, angleToleranceRadians);
                    if (m != null) { pieces[0] = m; pieces.RemoveAt(pieces.Count - 1); }
                }
            }
            Curve rc;
            if (pieces.Count == 1) rc = pieces[0];
            else if (pieces.TrueForAll(p => p is LineCurve))
            {
                var pts = new List<Point3d> { pieces[0].PointAtStart };
                foreach (var p in pieces) pts.Add(p.PointAtEnd);
                rc = new PolylineCurve(pts);
            }
            else
            {
                var pc = new PolyCurve();
                foreach (var p in pieces) pc.AppendSegment(p);
                rc = pc;
            }
            if (SameStructure(this, rc)) return null;
            return rc;

            static bool SameStructure(Curve a, Curve b)
            {
                if (a.GetType() != b.GetType()) return false;
                if (a is PolylineCurve pa && b is PolylineCurve pb) return pa.PointCount == pb.PointCount;
                if (a is PolyCurve qa && b is PolyCurve qb)
                {
                    if (qa.SegmentCount != qb.SegmentCount) return false;
                    for (int i = 0; i < qa.SegmentCount; i++) if (qa.SegmentCurve(i).GetType() != qb.SegmentCurve(i).GetType()) return false;
                    return true;
                }
                return true;
            }
        }

        /// <summary>Pieces of the curve between its G1 discontinuities (polyline segments, polycurve segments, NURBS kinks).</summary>
        internal static List<Curve> SplitAtKinks(Curve c, double angleTol)
        {
            var rc = new List<Curve>();
            foreach (var seg in c.SegmentsCore())
            {
                if (seg is LineCurve || seg is ArcCurve) { rc.Add(seg); continue; }
                var b = seg.Breaks;
                var cuts = new List<double>();
                for (int i = 1; i + 1 < b.Length; i++)
                {
                    var ta = seg.Tangent(b[i], -1); var tb = seg.Tangent(b[i], 1);
                    if (Vector3d.VectorAngle(ta, tb) > Math.Max(angleTol, 1e-9)) cuts.Add(b[i]);
                }
                if (cuts.Count == 0) { rc.Add(seg); continue; }
                var dom = seg.Domain; double prev = dom.T0;
                cuts.Add(dom.T1);
                foreach (var t in cuts) { var piece = seg.TrimCore(prev, t); if (piece != null) rc.Add(piece); prev = t; }
            }
            return rc;
        }

        static Curve Merge(Curve a, Curve b, double tol, double angTol)
        {
            if (a.PointAtEnd.DistanceTo(b.PointAtStart) > tol) return null;
            if (a is LineCurve la && b is LineCurve lb)
            {
                var d1 = la.Line.Direction; var d2 = lb.Line.Direction;
                if (Vector3d.VectorAngle(d1, d2) > angTol) return null;
                var line = new LineCurve(la.PointAtStart, lb.PointAtEnd);
                return CurveUtil.DistanceToSegment(la.PointAtEnd, line.PointAtStart, line.PointAtEnd, out _) <= tol ? line : null;
            }
            if (a is ArcCurve aa && b is ArcCurve ab)
            {
                var x = aa.Arc; var y = ab.Arc;
                if (x.Center.DistanceTo(y.Center) > tol || Math.Abs(x.Radius - y.Radius) > tol) return null;
                if (Vector3d.VectorAngle(x.Plane.ZAxis, y.Plane.ZAxis) > angTol) return null;
                if (Vector3d.VectorAngle(aa.TangentAtEnd, ab.TangentAtStart) > angTol) return null;
                double total = x.Angle + y.Angle;
                if (total > 2 * Math.PI + 1e-9) return null;
                var plane = x.Plane;
                return new ArcCurve(new Arc(new Circle(plane, x.Radius), new Interval(x.AngleDomain.T0, x.AngleDomain.T0 + Math.Min(total, 2 * Math.PI))));
            }
            return null;
        }

        public bool RemoveShortSegments(double tolerance) { bool rc = RemoveShortSegmentsCore(tolerance); if (rc) Changed(); return rc; }
        internal virtual bool RemoveShortSegmentsCore(double tolerance) => ProxyCurve?.RemoveShortSegmentsCore(tolerance) ?? false;

        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            var a = PointAtStart; var b = PointAtEnd;
            if (tolerance > 0 && a.DistanceTo(b) > tolerance) return false;
            if (this is LineCurve) return false;
            if (this is PolylineCurve pl && pl.PointCount < 4) return false;
            if (this is NurbsCurve nc && nc.Points.Count < 4) return false;
            if (!SetEndPoint(a)) return false;
            return IsClosed;
        }
    }
}
