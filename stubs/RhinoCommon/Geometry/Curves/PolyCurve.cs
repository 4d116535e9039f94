// Stand-in for RhinoCommon: Rhino.Geometry.PolyCurve, a chain of curve segments.
namespace Rhino.Geometry
{
    // Segment i runs over [T[i], T[i+1]] of the polycurve's domain, mapped linearly onto the segment's own domain.
    public class PolyCurve : Curve
    {
        readonly List<Curve> m_segs = new List<Curve>();
        readonly List<double> m_t = new List<double>();

        public PolyCurve() { }
        internal PolyCurve(PolyCurve other)
        {
            foreach (var s in other.m_segs) m_segs.Add(s.DuplicateCurve());
            m_t.AddRange(other.m_t);
        }

        public int SegmentCount => m_segs.Count;
        public Curve SegmentCurve(int index) => index >= 0 && index < m_segs.Count ? m_segs[index] : null;
        internal bool IsNested => m_segs.Exists(s => s is PolyCurve);
        public PolyCurve DuplicatePolyCurve() => (PolyCurve)Duplicate();

        /// <summary>Appends a copy of the curve, moving its start onto the polycurve's end (or, failing that, the polycurve's
        /// end onto its start). Fails when the polycurve is closed, or when it has segments and the new one is closed.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || !curve.IsValid) return false;
            if (m_segs.Count > 0)
            {
                if (IsClosed || curve.IsClosed) return false;
                var seg = curve.DuplicateCurve();
                var end = PointAtEnd;
                if (!CurveUtil.Coincident(end, seg.PointAtStart) && !seg.SetStartPoint(end))
                    if (!SetEndPoint(seg.PointAtStart)) return false;
                AppendSegment(seg);
                return true;
            }
            AppendSegment(curve.DuplicateCurve());
            return true;
        }

        /// <summary>Appends the curve itself as the next segment (no matching).</summary>
        internal void AppendSegment(Curve seg)
        {
            // Unlike RhinoCommon's public AppendSegment, this one makes no closed-curve checks.
            // RhinoCommon's fails on a closed polycurve, or on a closed new segment once segments
            // exist. This one adds whatever it is given, with no matching of ends.
            var d = seg.Domain;
            if (m_t.Count == 0) { m_t.Add(d.T0); m_t.Add(d.T1); }
            else m_t.Add(m_t[m_t.Count - 1] + d.Length);
            m_segs.Add(seg);
            Changed();
        }

        public Curve[] Explode() => m_segs.ConvertAll(s => s.DuplicateCurve()).ToArray();

        public bool RemoveNesting()
        {
            if (!IsNested) return false;
            var flat = new List<(Curve c, double t0, double t1)>();
            for (int i = 0; i < m_segs.Count; i++) Flatten(m_segs[i], m_t[i], m_t[i + 1], flat);
            m_segs.Clear(); m_t.Clear();
            foreach (var (c, t0, t1) in flat)
            {
                if (m_t.Count == 0) m_t.Add(t0);
                m_t.Add(t1);
                m_segs.Add(c);
            }
            Changed();
            return true;

            static void Flatten(Curve c, double t0, double t1, List<(Curve, double, double)> sink)
            {
                if (c is PolyCurve pc)
                {
                    var d = pc.Domain;
                    for (int i = 0; i < pc.m_segs.Count; i++)
                        Flatten(pc.m_segs[i], t0 + (pc.m_t[i] - d.T0) / d.Length * (t1 - t0), t0 + (pc.m_t[i + 1] - d.T0) / d.Length * (t1 - t0), sink);
                }
                else sink.Add((c, t0, t1));
            }
        }

        /// <summary>
        /// Only the segment count and each segment's own validity are checked here. Rhino's
        /// polycurve validity also checks that consecutive segments meet.
        /// </summary>
        public override bool IsValid => m_segs.Count > 0 && m_segs.TrueForAll(s => s.IsValid);

        // ---- parameter mapping

        int SegmentIndex(double t, int side)
        {
            int i = m_t.BinarySearch(t);
            if (i >= 0) { if (side < 0) i--; }
            else i = ~i - 1;
            return Math.Clamp(i, 0, m_segs.Count - 1);
        }

        double ToSegment(int i, double t)
        {
            var d = m_segs[i].Domain;
            return d.T0 + (t - m_t[i]) * d.Length / (m_t[i + 1] - m_t[i]);
        }

        double FromSegment(int i, double s)
        {
            var d = m_segs[i].Domain;
            return m_t[i] + (s - d.T0) * (m_t[i + 1] - m_t[i]) / d.Length;
        }

        public override Interval Domain
        {
            get => m_t.Count >= 2 ? new Interval(m_t[0], m_t[m_t.Count - 1]) : new Interval(0, 0);
            set
            {
                var old = Domain;
                if (!value.IsIncreasing || !old.IsIncreasing) return;
                for (int i = 0; i < m_t.Count; i++) m_t[i] = value.T0 + (m_t[i] - old.T0) * value.Length / old.Length;
                m_t[0] = value.T0; m_t[m_t.Count - 1] = value.T1;
                Changed();
            }
        }

        internal override Point3d EvalCore(double t, int side, out Vector3d d1)
        {
            if (m_segs.Count == 0) { d1 = Vector3d.Zero; return Point3d.Unset; }
            int i = SegmentIndex(t, side);
            var p = m_segs[i].EvalCore(ToSegment(i, t), side, out var d);
            d1 = d * (m_segs[i].Domain.Length / (m_t[i + 1] - m_t[i]));
            return p;
        }

        internal override double[] BreaksCore()
        {
            var rc = new List<double>();
            for (int i = 0; i < m_segs.Count; i++)
            {
                var b = m_segs[i].Breaks;
                for (int k = 0; k < b.Length; k++)
                {
                    double t = k == 0 ? m_t[i] : k == b.Length - 1 ? m_t[i + 1] : FromSegment(i, b[k]);
                    if (rc.Count == 0 || t > rc[rc.Count - 1]) rc.Add(t);
                }
            }
            return rc.ToArray();
        }

        internal override double SpanLengthCore(double a, double b)
        {
            int i = SegmentIndex(0.5 * (a + b), 1);
            return m_segs[i].SpanLengthCore(ToSegment(i, a), ToSegment(i, b));
        }

        internal override double SpanParameterCore(double a, double b, double s)
        {
            int i = SegmentIndex(0.5 * (a + b), 1);
            return FromSegment(i, m_segs[i].SpanParameterCore(ToSegment(i, a), ToSegment(i, b), s));
        }

        internal override bool ReverseCore()
        {
            foreach (var s in m_segs) s.Reverse();
            m_segs.Reverse();
            var t = new List<double>(m_t); m_t.Clear();
            for (int i = t.Count - 1; i >= 0; i--) m_t.Add(-t[i]);
            return true;
        }

        internal override Curve TrimCore(double t0, double t1)
        {
            int i0 = SegmentIndex(t0, 1), i1 = SegmentIndex(t1, -1);
            var pc = new PolyCurve();
            for (int i = i0; i <= i1; i++)
            {
                double a = Math.Max(t0, m_t[i]), b = Math.Min(t1, m_t[i + 1]);
                if (b <= a) continue;
                var seg = a == m_t[i] && b == m_t[i + 1] ? m_segs[i].DuplicateCurve() : m_segs[i].TrimCore(ToSegment(i, a), ToSegment(i, b));
                if (seg == null) continue;
                if (pc.m_t.Count == 0) pc.m_t.Add(a);
                pc.m_t.Add(b);
                pc.m_segs.Add(seg);
            }
            return pc.m_segs.Count > 0 ? pc : null;
        }

        internal override NurbsCurve ToNurbsCore()
        {
            NurbsCurve rc = null;
            for (int i = 0; i < m_segs.Count; i++)
            {
                var n = m_segs[i].ToNurbsCurve();
                if (n == null) return null;
                n.Domain = new Interval(m_t[i], m_t[i + 1]);
                rc = rc == null ? n : NurbsCurve.Join(rc, n);
            }
            return rc;
        }

        internal override bool TryGetPolylineCore(out Polyline polyline)
        {
            polyline = null;
            var pts = new List<Point3d>();
            foreach (var s in m_segs)
            {
                if (!s.TryGetPolylineCore(out var pl)) return false;
                for (int k = 0; k < pl.Count; k++)
                    if (pts.Count == 0 || k > 0 || !CurveUtil.Coincident(pts[pts.Count - 1], pl[k])) pts.Add(pl[k]);
            }
            if (pts.Count < 2) return false;
            polyline = new Polyline(pts);
            return true;
        }

        internal override bool TryGetArcCore(out Arc arc, double tolerance)
        {
            arc = Arc.Unset;
            foreach (var s in m_segs) if (!s.TryGetArcCore(out _, tolerance)) return false;
            return FitArc(out arc, tolerance);
        }

        internal override bool ClosestPointCore(Point3d p, out double t)
        {
            t = m_t.Count > 0 ? m_t[0] : 0;
            double best = double.MaxValue;
            for (int i = 0; i < m_segs.Count; i++)
            {
                if (!m_segs[i].ClosestPointCore(p, out double s)) continue;
                double d = m_segs[i].PointAt(s).DistanceTo(p);
                if (d < best) { best = d; t = FromSegment(i, s); }
            }
            return m_segs.Count > 0;
        }

        internal override bool SetStartPointCore(Point3d p) => m_segs.Count > 0 && m_segs[0].SetStartPoint(p);
        internal override bool SetEndPointCore(Point3d p) => m_segs.Count > 0 && m_segs[m_segs.Count - 1].SetEndPoint(p);

        internal override Curve[] SegmentsCore()
        {
            var rc = new List<Curve>();
            for (int i = 0; i < m_segs.Count; i++)
            {
                var s = m_segs[i];
                if (s is PolyCurve || s is PolylineCurve) rc.AddRange(s.SegmentsCore());
                else rc.Add(s.DuplicateCurve());
            }
            return rc.ToArray();
        }

        internal override IList<Point3d> HullPointsCore()
        {
            var rc = new List<Point3d>();
            foreach (var s in m_segs) rc.AddRange(s.HullPointsCore());
            return rc;
        }

        internal override void TessellateCore(List<Point3d> pts, List<double> ts, double chordTol, double angleTol, double maxEdge)
        {
            for (int i = 0; i < m_segs.Count; i++)
            {
                var sp = new List<Point3d>(); var st = new List<double>();
                m_segs[i].TessellateCore(sp, st, chordTol, angleTol, maxEdge);
                for (int k = 0; k < sp.Count; k++)
                {
                    if (pts.Count > 0 && CurveUtil.Coincident(pts[pts.Count - 1], sp[k])) continue;
                    pts.Add(sp[k]); ts.Add(FromSegment(i, st[k]));
                }
            }
        }

        internal override bool RemoveShortSegmentsCore(double tolerance)
        {
            bool removed = false;
            for (int i = m_segs.Count - 1; i >= 0 && m_segs.Count > 1; i--)
            {
                if (m_segs[i].GetLength() >= tolerance) continue;
                var a = m_segs[i].PointAtStart; var b = m_segs[i].PointAtEnd;
                m_segs.RemoveAt(i); m_t.RemoveAt(i + 1);
                // close the gap: the neighbours meet at the removed segment's start
                if (i < m_segs.Count) m_segs[i].SetStartPoint(a);
                else if (i > 0) m_segs[i - 1].SetEndPoint(b);
                removed = true;
            }
            if (removed) Reparameterize();
            return removed;
        }

        /// <summary>Segment intervals rebuilt from the segments' own domain lengths, keeping the start.</summary>
        void Reparameterize()
        {
            double start = m_t.Count > 0 ? m_t[0] : 0;
            m_t.Clear(); m_t.Add(start);
            foreach (var s in m_segs) m_t.Add(m_t[m_t.Count - 1] + s.Domain.Length);
        }

        protected override GeometryBase DuplicateShallowCore() => new PolyCurve(this);

        /// <summary>Segments that cannot take the transform as they are (arcs under non-uniform scales) become NURBS.</summary>
        protected override bool TransformCore(Transform xform)
        {
            bool ok = true;
            for (int i = 0; i < m_segs.Count; i++)
            {
                if (m_segs[i].Transform(xform)) continue;
                var n = m_segs[i].ToNurbsCurve();
                if (n != null && n.Transform(xform)) m_segs[i] = n; else ok = false;
            }
            Changed();
            return ok;
        }

        protected override BoundingBox BoundingBoxCore()
        {
            var bb = BoundingBox.Empty;
            foreach (var s in m_segs) bb.Union(s.GetBoundingBox(true));
            return bb;
        }
    }
}
