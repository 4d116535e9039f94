// Stand-in for RhinoCommon: Rhino.Geometry.Curve editing: trim, split, extend, join, offset, corner fillets.
namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        double ParamTol => RhinoMath.ZeroTolerance * Math.Max(1.0, Math.Max(Math.Abs(Domain.T0), Math.Abs(Domain.T1)));

        /// <summary>The piece [t0, t1]; on a closed curve t0 &gt; t1 gives the piece across the seam.</summary>
        public Curve Trim(double t0, double t1)
        {
            var d = Domain;
            double eps = ParamTol;
            if (t0 > t1 && !IsClosed) (t0, t1) = (t1, t0);
            t0 = Math.Clamp(t0, d.T0, d.T1); t1 = Math.Clamp(t1, d.T0, d.T1);
            if (t0 < t1)
            {
                if (t1 - t0 <= eps) return null;
                if (t0 <= d.T0 + eps && t1 >= d.T1 - eps) return DuplicateCurve();
                return TrimCore(t0, t1);
            }
            if (t0 - t1 <= eps) return null;
            return Wrap(t0, t1);
        }

        /// <summary>From t0 over the seam to t1 on a closed curve.</summary>
        Curve Wrap(double t0, double t1)
        {
            var d = Domain; double eps = ParamTol;
            var a = t0 < d.T1 - eps ? TrimCore(t0, d.T1) : null;
            var b = t1 > d.T0 + eps ? TrimCore(d.T0, t1) : null;
            if (a == null) return b;
            if (b == null) return a;
            return JoinPieces(a, b);
        }

        /// <summary>b continues a: polylines stay polylines, NURBS stay NURBS, pieces of one circle stay an arc; else a polycurve.</summary>
        internal static Curve JoinPieces(Curve a, Curve b)
        {
            if (a is PolylineCurve pa && b is PolylineCurve pb)
            {
                var pts = new List<Point3d>(); var ts = new List<double>();
                var da = pa.Domain; var db = pb.Domain;
                for (int i = 0; i < pa.PointCount; i++) { pts.Add(pa.Point(i)); ts.Add(pa.Breaks[i]); }
                for (int i = 1; i < pb.PointCount; i++) { pts.Add(pb.Point(i)); ts.Add(da.T1 + pb.Breaks[i] - db.T0); }
                return PolylineCurve.FromPointsAndParameters(pts, ts);
            }
            if (a is NurbsCurve na && b is NurbsCurve nb) return NurbsCurve.Join(na, nb);
            if (a is ArcCurve aa && b is ArcCurve ab && aa.Arc.Plane.Origin.DistanceTo(ab.Arc.Plane.Origin) <= RhinoMath.ZeroTolerance
                && Math.Abs(aa.Radius - ab.Radius) <= RhinoMath.ZeroTolerance && aa.Arc.Plane.ZAxis * ab.Arc.Plane.ZAxis > 1 - 1e-12)
            {
                var arc = aa.Arc;
                arc.AngleDomain = new Interval(arc.AngleDomain.T0, arc.AngleDomain.T0 + aa.AngleRadians + ab.AngleRadians);
                return new ArcCurve(arc, aa.Domain.T0, aa.Domain.T1 + ab.Domain.Length);
            }
            var pc = new PolyCurve();
            foreach (var piece in new[] { a, b })
            {
                if (piece is PolyCurve pp) { for (int i = 0; i < pp.SegmentCount; i++) pc.AppendSegment(pp.SegmentCurve(i).DuplicateCurve()); }
                else pc.AppendSegment(piece);
            }
            return pc;
        }

        /// <summary>Pieces between the parameters. A closed curve gives one piece per parameter: the piece across the seam
        /// stays whole unless a parameter lies on the seam.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            if (t == null) return null;
            var d = Domain; double eps = ParamTol;
            bool closed = IsClosed, seam = false;
            var ps = new List<double>();
            foreach (var v in t)
            {
                if (v <= d.T0 + eps || v >= d.T1 - eps) { if (v >= d.T0 - eps && v <= d.T1 + eps) seam = true; continue; }
                ps.Add(v);
            }
            ps.Sort();
            for (int i = ps.Count - 1; i > 0; i--) if (ps[i] - ps[i - 1] <= eps) ps.RemoveAt(i);
            var rc = new List<Curve>();
            if (closed && !seam)
            {
                if (ps.Count == 0) return null;
                for (int i = 0; i + 1 < ps.Count; i++) rc.Add(TrimCore(ps[i], ps[i + 1]));
                rc.Add(Wrap(ps[ps.Count - 1], ps[0]));
            }
            else
            {
                if (ps.Count == 0) return closed ? new[] { DuplicateCurve() } : null;
                ps.Insert(0, d.T0); ps.Add(d.T1);
                for (int i = 0; i + 1 < ps.Count; i++) rc.Add(TrimCore(ps[i], ps[i + 1]));
            }
            rc.RemoveAll(c => c == null);
            return rc.Count > 0 ? rc.ToArray() : null;
        }

        // ---- extend

        /// <summary>Extends an open curve at its ends: Line adds a tangent line (lines and polylines get longer end segments),
        /// Arc and Smooth continue an end arc along its circle and otherwise add a tangent line.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || !(length >= 0)) return null;
            Curve c = DuplicateCurve();
            if (length == 0 || side == CurveEnd.None) return c;
            if (side == CurveEnd.Start || side == CurveEnd.Both) c = ExtendEnd(c, true, length, style);
            if (c != null && (side == CurveEnd.End || side == CurveEnd.Both)) c = ExtendEnd(c, false, length, style);
            return c;
        }

        static Curve ExtendEnd(Curve c, bool atStart, double len, CurveExtensionStyle style)
        {
            switch (c)
            {
                case LineCurve lc:
                    {
                        var l = lc.Line; var dom = lc.Domain; double k = dom.Length / l.Length;
                        var dir = l.UnitTangent;
                        return atStart ? new LineCurve(new Line(l.From - dir * len, l.To), dom.T0 - len * k, dom.T1)
                                       : new LineCurve(new Line(l.From, l.To + dir * len), dom.T0, dom.T1 + len * k);
                    }
                case PolylineCurve pl when pl.PointCount >= 2:
                    {
                        var pts = new List<Point3d>(); var ts = new List<double>(pl.Breaks);
                        for (int i = 0; i < pl.PointCount; i++) pts.Add(pl.Point(i));
                        int a = atStart ? 0 : pts.Count - 1, b = atStart ? 1 : pts.Count - 2;
                        var v = pts[a] - pts[b]; double segLen = v.Length;
                        if (segLen <= 0) break;
                        double k = Math.Abs(ts[a] - ts[b]) / segLen;
                        pts[a] += v / segLen * len;
                        ts[a] += (atStart ? -1 : 1) * len * k;
                        return PolylineCurve.FromPointsAndParameters(pts, ts);
                    }
                // Smooth is handled here exactly like Arc (an end arc continues along its circle,
                // anything else gets a tangent line); RhinoCommon's Smooth style continues the
                // curve smoothly rather than by an arc or a straight line.
                case ArcCurve ac when style != CurveExtensionStyle.Line:
                    {
                        var arc = ac.Arc; double da = len / arc.Radius;
                        if (arc.Angle + da > 2 * Math.PI) break;
                        var dom = ac.Domain; double k = dom.Length / arc.Length;
                        arc.AngleDomain = atStart ? new Interval(arc.AngleDomain.T0 - da, arc.AngleDomain.T1) : new Interval(arc.AngleDomain.T0, arc.AngleDomain.T1 + da);
                        return atStart ? new ArcCurve(arc, dom.T0 - len * k, dom.T1) : new ArcCurve(arc, dom.T0, dom.T1 + len * k);
                    }
                case PolyCurve pc when pc.SegmentCount > 0:
                    {
                        var segs = pc.Explode();
                        int i = atStart ? 0 : segs.Length - 1;
                        if (segs[i] is LineCurve || segs[i] is PolylineCurve || (segs[i] is ArcCurve && style != CurveExtensionStyle.Line))
                        {
                            var e = ExtendEnd(segs[i], atStart, len, style);
                            if (e == null) break;
                            segs[i] = e;
                            var rc = new PolyCurve();
                            foreach (var s in segs) rc.AppendSegment(s);
                            return rc;
                        }
                        break;
                    }
            }
            // tangent line joined to the end
            var p = atStart ? c.PointAtStart : c.PointAtEnd;
            var tan = atStart ? -c.TangentAtStart : c.TangentAtEnd;
            var line = atStart ? new LineCurve(p + tan * len, p) : new LineCurve(p, p + tan * len);
            var poly = new PolyCurve();
            var body = c is PolyCurve pcs ? pcs.Explode() : new[] { c };
            if (atStart) poly.AppendSegment(line);
            foreach (var s in body) poly.AppendSegment(s);
            if (!atStart) poly.AppendSegment(line);
            return poly;
        }

        // ---- join

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        /// <summary>Chains curves whose ends meet within the tolerance (reversing pieces unless preserveDirection). Chains of
        /// lines and polylines become polylines, other chains polycurves; gaps are closed by moving the next piece's start.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (inputCurves == null) return null;
            var pool = new List<Curve>();
            foreach (var c in inputCurves) if (c != null && c.IsValid) pool.Add(c.DuplicateCurve());
            double tol = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new LinkedList<Curve>();
                chain.AddLast(pool[0]); pool.RemoveAt(0);
                if (!chain.First.Value.IsClosed)
                {
                    while (Grow(true)) { }
                    while (Grow(false)) { }
                }
                result.Add(Build(chain.ToList(), tol));

                bool Grow(bool atEnd)
                {
                    var start = chain.First.Value.PointAtStart; var end = chain.Last.Value.PointAtEnd;
                    if (chain.Count > 1 && start.DistanceTo(end) <= tol) return false;
                    var target = atEnd ? end : start;
                    int best = -1; bool flip = false; double bd = double.MaxValue;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        if (pool[i].IsClosed) continue;
                        double dSame = (atEnd ? pool[i].PointAtStart : pool[i].PointAtEnd).DistanceTo(target);
                        double dFlip = (atEnd ? pool[i].PointAtEnd : pool[i].PointAtStart).DistanceTo(target);
                        if (dSame <= tol && dSame < bd) { bd = dSame; best = i; flip = false; }
                        if (!preserveDirection && dFlip <= tol && dFlip < bd) { bd = dFlip; best = i; flip = true; }
                    }
                    if (best < 0) return false;
                    var c = pool[best]; pool.RemoveAt(best);
                    if (flip) c.Reverse();
                    if (atEnd) chain.AddLast(c); else chain.AddFirst(c);
                    return true;
                }
            }
            return result.ToArray();
        }

        static Curve Build(List<Curve> chain, double tol)
        {
            if (chain.Count == 1) return chain[0];
            bool closes = chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol;
            if (chain.TrueForAll(c => c is LineCurve || c is PolylineCurve))
            {
                var pts = new List<Point3d>();
                foreach (var c in chain)
                {
                    c.TryGetPolylineCore(out var pl);
                    for (int i = 0; i < pl.Count; i++)
                    {
                        if (i == 0 && pts.Count > 0) continue;   // the joint: keep the previous end
                        pts.Add(pl[i]);
                    }
                }
                if (closes) pts[pts.Count - 1] = pts[0];
                return new PolylineCurve(pts);
            }
            var pc = new PolyCurve();
            var segs = new List<Curve>();
            foreach (var c in chain)
            {
                if (c is PolyCurve p) { for (int i = 0; i < p.SegmentCount; i++) segs.Add(p.SegmentCurve(i).DuplicateCurve()); }
                else segs.Add(c);
            }
            for (int i = 0; i < segs.Count; i++)
            {
                if (i > 0)
                {
                    var end = segs[i - 1].PointAtEnd;
                    if (!CurveUtil.Coincident(end, segs[i].PointAtStart) && !segs[i].SetStartPoint(end)) segs[i - 1].SetEndPoint(segs[i].PointAtStart);
                }
                pc.AppendSegment(segs[i]);
            }
            if (closes && !CurveUtil.Coincident(pc.PointAtStart, pc.PointAtEnd))
                if (!segs[segs.Count - 1].SetEndPoint(pc.PointAtStart)) segs[0].SetStartPoint(pc.PointAtEnd);
            pc.Changed();
            return pc;
        }

        // ---- offset

        /// <summary>Offset in the plane (positive distance: to the right of the curve's direction seen from the plane normal),
        /// worked on the curve's polyline (exact for polylines; curved curves through a fine polyline). Corners are mitred
        /// (Sharp, None), rounded (Round, Smooth) or cut (Chamfer); loops of the raw offset that come nearer than the distance
        /// to the curve are removed.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (!plane.IsValid || !IsValid) return null;
            if (distance == 0) return new[] { DuplicateCurve() };
            double tol = tolerance > 0 ? tolerance : DefaultChordTolerance();
            bool closed = IsClosed;
            var src = Tessellate(tol * 0.5, RhinoMath.ToRadians(2.0));
            // plane coordinates; w (height above the plane) is carried along
            var q = new List<(double u, double v, double w)>();
            foreach (var p in src)
            {
                var r = p - plane.Origin;
                var c = (r * plane.XAxis, r * plane.YAxis, r * plane.ZAxis);
                if (q.Count > 0 && Math.Abs(q[^1].u - c.Item1) + Math.Abs(q[^1].v - c.Item2) <= 1e-12 * (1 + Math.Abs(c.Item1) + Math.Abs(c.Item2))) continue;
                q.Add(c);
            }
            if (closed && q.Count > 1 && Math.Abs(q[0].u - q[^1].u) + Math.Abs(q[0].v - q[^1].v) <= 1e-9 * (1 + Math.Abs(q[0].u) + Math.Abs(q[0].v))) q.RemoveAt(q.Count - 1);
            int n = q.Count;
            if (n < 2 || (closed && n < 3)) return null;
            int segCount = closed ? n : n - 1;
            var dirs = new (double x, double y)[segCount];
            for (int i = 0; i < segCount; i++)
            {
                var a = q[i]; var b = q[(i + 1) % n];
                double dx = b.u - a.u, dy = b.v - a.v, l = Math.Sqrt(dx * dx + dy * dy);
                dirs[i] = (dx / l, dy / l);
            }
            double dist = distance;
            double roundStep = Math.Min(RhinoMath.ToRadians(5.0), tol < Math.Abs(dist) ? 2 * Math.Acos(1 - tol / Math.Abs(dist)) : Math.PI);
            var raw = new List<(double u, double v, double w)>();
            for (int i = 0; i < n; i++)
            {
                var p = q[i];
                bool hasIn = closed || i > 0, hasOut = closed || i < n - 1;
                var din = hasIn ? dirs[(i - 1 + segCount) % segCount] : default;
                var dout = hasOut ? dirs[i % segCount] : default;
                if (!hasIn) { raw.Add((p.u + dist * dout.y, p.v - dist * dout.x, p.w)); continue; }
                if (!hasOut) { raw.Add((p.u + dist * din.y, p.v - dist * din.x, p.w)); continue; }
                double ax = din.y, ay = -din.x, bx = dout.y, by = -dout.x;       // right-hand normals
                double turn = din.x * dout.y - din.y * dout.x, dot = din.x * dout.x + din.y * dout.y;
                if (Math.Abs(turn) < 1e-12 && dot > 0) { raw.Add((p.u + dist * ax, p.v + dist * ay, p.w)); continue; }
                bool outer = turn * dist > 0;
                var style = cornerStyle;
                if (outer && (style == CurveOffsetCornerStyle.Sharp || style == CurveOffsetCornerStyle.None) && 1 + ax * bx + ay * by < 0.02)
                    style = CurveOffsetCornerStyle.Chamfer;                 // nearly reversing: no far-away mitre point
                if (!outer || style == CurveOffsetCornerStyle.Sharp || style == CurveOffsetCornerStyle.None)
                {
                    double k = dist / (1 + ax * bx + ay * by);
                    if (double.IsInfinity(k) || Math.Abs(1 + ax * bx + ay * by) < 1e-12)
                    { raw.Add((p.u + dist * ax, p.v + dist * ay, p.w)); raw.Add((p.u + dist * bx, p.v + dist * by, p.w)); }
                    else raw.Add((p.u + k * (ax + bx), p.v + k * (ay + by), p.w));
                }
                else if (style == CurveOffsetCornerStyle.Chamfer)
                {
                    raw.Add((p.u + dist * ax, p.v + dist * ay, p.w)); raw.Add((p.u + dist * bx, p.v + dist * by, p.w));
                }
                else
                {
                    // Smooth corners become circular arcs here just as Round ones do; in
                    // RhinoCommon a Smooth corner is filled with a blend curve rather than an arc.
                    double a0 = Math.Atan2(dist * ay, dist * ax), a1 = Math.Atan2(dist * by, dist * bx);
                    double sweep = a1 - a0;
                    while (sweep > Math.PI) sweep -= 2 * Math.PI;
                    while (sweep < -Math.PI) sweep += 2 * Math.PI;
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / roundStep));
                    double r = Math.Abs(dist);
                    for (int k = 0; k <= steps; k++)
                    {
                        double a = a0 + sweep * k / steps;
                        raw.Add((p.u + r * Math.Cos(a), p.v + r * Math.Sin(a), p.w));
                    }
                }
            }
            var pieces = OffsetCleanup(raw, closed, q, Math.Abs(dist), tol);
            if (pieces.Count == 0) return null;
            var rc = new List<Curve>();
            foreach (var piece in pieces)
            {
                var pts = piece.ConvertAll(c => plane.Origin + c.u * plane.XAxis + c.v * plane.YAxis + c.w * plane.ZAxis);
                for (int i = pts.Count - 1; i > 0; i--) if (CurveUtil.Coincident(pts[i], pts[i - 1])) pts.RemoveAt(i);
                // vertices where the polyline runs straight on
                for (int i = pts.Count - 2; i >= 1; i--)
                {
                    var d0 = pts[i] - pts[i - 1]; var d1 = pts[i + 1] - pts[i];
                    if (d0 * d1 > 0 && Vector3d.CrossProduct(d0, d1).Length <= 1e-12 * d0.Length * d1.Length) pts.RemoveAt(i);
                }
                // Every piece comes back as a PolylineCurve, even when the input is an arc or a
                // NURBS curve; RhinoCommon gives offsets of the input's kind fitted within the
                // tolerance, so for example an arc offsets to an arc.
                if (pts.Count >= 2) rc.Add(new PolylineCurve(pts));
            }
            if (rc.Count > 1) rc.RemoveAll(c => c.GetLength() <= tol);      // crumbs left where the raw offset folds
            return rc.Count > 0 ? rc.ToArray() : null;
        }

        /// <summary>Cuts the raw offset where it crosses or runs over itself, keeps the pieces whose middle stays at least the
        /// offset distance from the source polyline (one copy of a stretch run twice the same way, none of one run both ways),
        /// and chains them back together.</summary>
        static List<List<(double u, double v, double w)>> OffsetCleanup(List<(double u, double v, double w)> raw, bool closed,
            List<(double u, double v, double w)> src, double dist, double tol)
        {
            int n = raw.Count, segs = closed ? n : n - 1;
            var cuts = new List<(double s, (double u, double v, double w) p)>[segs];
            for (int i = 0; i < segs; i++) cuts[i] = new List<(double, (double, double, double))>();
            double scale = 1;
            foreach (var r in raw) scale = Math.Max(scale, Math.Abs(r.u) + Math.Abs(r.v));
            double tiny = 1e-10 * scale;
            for (int i = 0; i < segs; i++)
            {
                var a0 = raw[i]; var a1 = raw[(i + 1) % n];
                double minU = Math.Min(a0.u, a1.u) - tiny, maxU = Math.Max(a0.u, a1.u) + tiny, minV = Math.Min(a0.v, a1.v) - tiny, maxV = Math.Max(a0.v, a1.v) + tiny;
                for (int j = i + 1; j < segs; j++)
                {
                    bool adjacent = j == i + 1 || (closed && i == 0 && j == segs - 1);
                    var b0 = raw[j]; var b1 = raw[(j + 1) % n];
                    if (Math.Max(b0.u, b1.u) < minU || Math.Min(b0.u, b1.u) > maxU || Math.Max(b0.v, b1.v) < minV || Math.Min(b0.v, b1.v) > maxV) continue;
                    double rx = a1.u - a0.u, ry = a1.v - a0.v, sx = b1.u - b0.u, sy = b1.v - b0.v;
                    double la = Math.Sqrt(rx * rx + ry * ry), lb = Math.Sqrt(sx * sx + sy * sy);
                    if (la <= tiny || lb <= tiny) continue;
                    double den = rx * sy - ry * sx;
                    double offLine = Math.Abs((b0.u - a0.u) * ry - (b0.v - a0.v) * rx) / la;
                    if (Math.Abs(den) <= 1e-12 * la * lb)
                    {
                        // parallel: on one line, cut each at the other's ends
                        if (offLine > tiny) continue;
                        AddEndCut(i, a0, a1, b0); AddEndCut(i, a0, a1, b1);
                        AddEndCut(j, b0, b1, a0); AddEndCut(j, b0, b1, a1);
                        continue;
                    }
                    if (adjacent) continue;
                    double qx = b0.u - a0.u, qy = b0.v - a0.v;
                    double s = (qx * sy - qy * sx) / den, t = (qx * ry - qy * rx) / den;
                    if (s < -1e-12 || s > 1 + 1e-12 || t < -1e-12 || t > 1 + 1e-12) continue;
                    var p = (a0.u + s * rx, a0.v + s * ry, a0.w + s * (a1.w - a0.w));
                    if (s > 1e-12 && s < 1 - 1e-12) cuts[i].Add((s, p));
                    if (t > 1e-12 && t < 1 - 1e-12) cuts[j].Add((t, s <= 1e-12 ? a0 : s >= 1 - 1e-12 ? a1 : p));
                }
            }
            // fragments in the order of the raw offset
            var frags = new List<((double u, double v, double w) a, (double u, double v, double w) b)>();
            for (int i = 0; i < segs; i++)
            {
                var prev = raw[i];
                foreach (var (_, p) in cuts[i].OrderBy(c => c.s))
                {
                    if (Near(prev, p)) continue;
                    frags.Add((prev, p)); prev = p;
                }
                var end = raw[(i + 1) % n];
                if (!Near(prev, end)) frags.Add((prev, end));
            }
            double keep = dist - Math.Max(tol, 1e-7 * dist);
            var kept = new List<((double u, double v, double w) a, (double u, double v, double w) b)>();
            var drop = new bool[frags.Count];
            for (int i = 0; i < frags.Count; i++)
            {
                if (drop[i]) continue;
                for (int j = i + 1; j < frags.Count; j++)
                {
                    if (drop[j]) continue;
                    if (Near(frags[i].a, frags[j].a) && Near(frags[i].b, frags[j].b)) drop[j] = true;
                    else if (Near(frags[i].a, frags[j].b) && Near(frags[i].b, frags[j].a)) { drop[i] = drop[j] = true; break; }
                }
                if (drop[i]) continue;
                var f = frags[i];
                if (DistanceToSource((0.5 * (f.a.u + f.b.u), 0.5 * (f.a.v + f.b.v))) >= keep) kept.Add(f);
            }
            // chain: open pieces from their free starts, then loops
            var used = new bool[kept.Count];
            var chains = new List<List<(double u, double v, double w)>>();
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < kept.Count; i++)
                {
                    if (used[i]) continue;
                    if (pass == 0 && Enumerable.Range(0, kept.Count).Any(k => !used[k] && k != i && Near(kept[k].b, kept[i].a))) continue;
                    used[i] = true;
                    var chain = new List<(double u, double v, double w)> { kept[i].a, kept[i].b };
                    int cur = i;
                    while (!(chain.Count > 2 && Near(chain[0], chain[^1])))
                    {
                        int next = -1;
                        for (int k = 1; k <= kept.Count && next < 0; k++)
                        {
                            int c = (cur + k) % kept.Count;
                            if (!used[c] && Near(kept[c].a, chain[^1])) next = c;
                        }
                        if (next < 0) break;
                        used[next] = true; chain.Add(kept[next].b); cur = next;
                    }
                    chains.Add(chain);
                }
            return chains;

            bool Near((double u, double v, double w) a, (double u, double v, double w) b) => Math.Abs(a.u - b.u) + Math.Abs(a.v - b.v) <= tiny;

            void AddEndCut(int seg, (double u, double v, double w) a, (double u, double v, double w) b, (double u, double v, double w) p)
            {
                double dx = b.u - a.u, dy = b.v - a.v, l2 = dx * dx + dy * dy;
                double s = ((p.u - a.u) * dx + (p.v - a.v) * dy) / l2;
                if (s <= 1e-12 || s >= 1 - 1e-12) return;
                cuts[seg].Add((s, p));
            }

            double DistanceToSource((double u, double v) p)
            {
                double best = double.MaxValue;
                int m = src.Count, k = closed ? m : m - 1;
                for (int i = 0; i < k; i++)
                {
                    var a = src[i]; var b = src[(i + 1) % m];
                    double dx = b.u - a.u, dy = b.v - a.v, l2 = dx * dx + dy * dy;
                    double s = l2 > 0 ? Math.Clamp(((p.u - a.u) * dx + (p.v - a.v) * dy) / l2, 0, 1) : 0;
                    double ex = p.u - a.u - s * dx, ey = p.v - a.v - s * dy;
                    best = Math.Min(best, Math.Sqrt(ex * ex + ey * ey));
                }
                return best;
            }
        }

        // ---- corner fillets

        /// <summary>Arcs of the radius at the corners between straight pieces (turn larger than angleTolerance); a corner whose
        /// fillet does not fit on its pieces stays sharp. Corners next to curved pieces stay sharp.</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            if (curve == null || !curve.IsValid || !(radius > 0)) return null;
            var segs = SplitAtKinks(curve, Math.Max(angleTolerance, 1e-9));
            int n = segs.Count;
            bool closed = curve.IsClosed;
            if (n < 2) return curve.DuplicateCurve();
            // corner i sits at the start of segment i
            var want = new bool[n]; var dT = new double[n];
            for (int i = closed ? 0 : 1; i < n; i++)
            {
                var a = segs[(i - 1 + n) % n]; var b = segs[i];
                if (!(a is LineCurve la) || !(b is LineCurve lb)) continue;
                double theta = Vector3d.VectorAngle(la.Line.Direction, lb.Line.Direction);
                if (theta <= angleTolerance || theta >= Math.PI - 1e-9) continue;
                want[i] = true; dT[i] = radius * Math.Tan(theta / 2);
            }
            // a piece gives each fillet at its ends its whole length, or half when both of its ends get one
            bool EndCorner(int j) => (closed || j + 1 < n) && want[(j + 1) % n];
            var use = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (!want[i]) continue;
                int prev = (i - 1 + n) % n;
                double capPrev = want[prev] ? segs[prev].GetLength() / 2 : segs[prev].GetLength();
                double capCur = EndCorner(i) ? segs[i].GetLength() / 2 : segs[i].GetLength();
                double slack = Math.Max(tolerance, 0) * 1e-3;
                use[i] = dT[i] <= capPrev + slack && dT[i] <= capCur + slack;
            }
            if (!Array.Exists(use, u => u)) return curve.DuplicateCurve();
            var rc = new PolyCurve();
            for (int i = 0; i < n; i++)
            {
                var s = segs[i];
                int next = (i + 1) % n;
                bool cutStart = use[i], cutEnd = use[next] && (closed || next != 0);
                if (s is LineCurve line && (cutStart || cutEnd))
                {
                    var l = line.Line; var dir = l.UnitTangent;
                    var a = cutStart ? l.From + dir * dT[i] : l.From;
                    var b = cutEnd ? l.To - dir * dT[next] : l.To;
                    if (a.DistanceTo(b) > RhinoMath.ZeroTolerance) rc.AppendSegment(new LineCurve(a, b));
                }
                else rc.AppendSegment(s.DuplicateCurve());
                if (cutEnd)
                {
                    var l1 = ((LineCurve)s).Line; var l2 = ((LineCurve)segs[next]).Line;
                    var p1 = l1.To - l1.UnitTangent * dT[next]; var p2 = l2.From + l2.UnitTangent * dT[next];
                    var arc = new Arc(p1, l1.UnitTangent, p2);
                    if (arc.IsValid) rc.AppendSegment(new ArcCurve(arc));
                }
            }
            return rc.SegmentCount > 0 ? rc : null;
        }
    }
}
