// Stand-in for RhinoCommon: Rhino.Geometry.Curve planar region work (orientation, point containment, region relationship, booleans of closed planar curves).
namespace Rhino.Geometry
{
    // The booleans clip polygons: the curves' polylines (exact for polygons, curved curves through a fine polyline).
    public abstract partial class Curve
    {
        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            var n = CurveUtil.Newell(Tessellate(0, RhinoMath.ToRadians(5.0)));
            double s = n * upDirection;
            if (Math.Abs(s) <= 1e-14 * n.Length * upDirection.Length || s == 0) return CurveOrientation.Undefined;
            return s > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        /// <summary>The closed curve's polyline in plane coordinates (u, v).</summary>
        internal List<Region2d.Pt> Ring(Plane plane, double chordTol)
        {
            var pts = Tessellate(chordTol, RhinoMath.ToRadians(2.0));
            var ring = new List<Region2d.Pt>(pts.Count);
            foreach (var p in pts) ring.Add(Region2d.ToPlane(plane, p));
            if (ring.Count > 1 && ring[0].DistanceTo(ring[^1]) <= 1e-12 * (1 + Math.Abs(ring[0].X) + Math.Abs(ring[0].Y))) ring.RemoveAt(ring.Count - 1);
            return ring;
        }

        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !plane.IsValid || !testPoint.IsValid) return PointContainment.Unset;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var ring = Ring(plane, Math.Max(Math.Min(tol * 0.1, DefaultChordTolerance()), 1e-9));
            var q = Region2d.ToPlane(plane, testPoint);
            var rings = new List<List<Region2d.Pt>> { ring };
            if (Region2d.DistanceToBoundary(rings, q) <= tol) return PointContainment.Coincident;
            return Region2d.Winding(rings, q) != 0 ? PointContainment.Inside : PointContainment.Outside;
        }

        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var a = new List<List<Region2d.Pt>> { curveA.Ring(testPlane, tol * 0.5) };
            var b = new List<List<Region2d.Pt>> { curveB.Ring(testPlane, tol * 0.5) };
            if (Region2d.BoundariesMeet(a, b, tol)) return RegionContainment.MutualIntersection;
            if (Region2d.Winding(b, a[0][0]) != 0) return RegionContainment.AInsideB;
            if (Region2d.Winding(a, b[0][0]) != 0) return RegionContainment.BInsideA;
            return RegionContainment.Disjoint;
        }

        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves?.Where(c => c != null).ToList();
            if (list == null || list.Count == 0) return null;
            if (!RegionPlane(list, tolerance, out var plane)) return null;
            double tol = Math.Max(tolerance, 1e-9);
            List<List<Region2d.Pt>> acc = null;
            foreach (var c in list)
            {
                var r = new List<List<Region2d.Pt>> { Region2d.CounterClockwise(c.Ring(plane, tol * 0.5)) };
                acc = acc == null ? r : Region2d.Boolean(acc, r, Region2d.Op.Union, tol);
            }
            return RegionCurves(acc, plane);
        }

        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
            => CreateBoolean(curveA, curveB, tolerance, Region2d.Op.Intersection);

        static Curve[] CreateBoolean(Curve a, Curve b, double tolerance, Region2d.Op op)
        {
            if (a == null || b == null) return null;
            if (!RegionPlane(new List<Curve> { a, b }, tolerance, out var plane)) return null;
            double tol = Math.Max(tolerance, 1e-9);
            var ra = new List<List<Region2d.Pt>> { Region2d.CounterClockwise(a.Ring(plane, tol * 0.5)) };
            var rb = new List<List<Region2d.Pt>> { Region2d.CounterClockwise(b.Ring(plane, tol * 0.5)) };
            return RegionCurves(Region2d.Boolean(ra, rb, op, tol), plane);
        }

        /// <summary>The plane of the first curve, when every curve is closed and lies in it.</summary>
        static bool RegionPlane(List<Curve> curves, double tolerance, out Plane plane)
        {
            plane = Plane.Unset;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            foreach (var c in curves) if (!c.IsValid || !c.IsClosed) return false;
            if (!curves[0].TryGetPlane(out plane, tol)) return false;
            foreach (var c in curves)
                foreach (var p in c.HullPointsCore())
                    if (Math.Abs((p - plane.Origin) * plane.ZAxis) > tol) return false;
            return true;
        }

        static Curve[] RegionCurves(List<List<Region2d.Pt>> rings, Plane plane)
        {
            var rc = new List<Curve>();
            foreach (var ring in rings)
            {
                var pts = ring.ConvertAll(p => plane.PointAt(p.X, p.Y));
                pts.Add(pts[0]);
                // Each result ring becomes a PolylineCurve through its vertices. Arcs and smooth
                // input curves therefore come back as polylines in this stub. RhinoCommon builds
                // its boolean results from pieces of the input curves themselves.
                rc.Add(new PolylineCurve(pts));
            }
            return rc.ToArray();
        }
    }

    /// <summary>Planar polygon regions (sets of rings; outer rings counter-clockwise, holes clockwise) and their booleans by
    /// edge-fragment classification: every edge is cut where the other region's boundary crosses or overlaps it, and each
    /// fragment is kept or dropped by where its middle lies.</summary>
    internal static class Region2d
    {
        internal readonly struct Pt
        {
            public readonly double X, Y;
            public Pt(double x, double y) { X = x; Y = y; }
            public double DistanceTo(Pt o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        }

        internal enum Op { Union, Intersection, Difference }

        public static Pt ToPlane(Plane plane, Point3d p)
        {
            var r = p - plane.Origin;
            return new Pt(r * plane.XAxis, r * plane.YAxis);
        }

        public static double SignedArea(List<Pt> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++) { var p = ring[i]; var q = ring[(i + 1) % ring.Count]; a += p.X * q.Y - q.X * p.Y; }
            return 0.5 * a;
        }

        public static List<Pt> CounterClockwise(List<Pt> ring)
        {
            if (SignedArea(ring) < 0) ring.Reverse();
            return ring;
        }

        public static int Winding(List<List<Pt>> rings, Pt p)
        {
            int w = 0;
            foreach (var ring in rings)
                for (int i = 0; i < ring.Count; i++)
                {
                    var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                    double cross = (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
                    if (a.Y <= p.Y) { if (b.Y > p.Y && cross > 0) w++; }
                    else if (b.Y <= p.Y && cross < 0) w--;
                }
            return w;
        }

        static double SegDistance(Pt p, Pt a, Pt b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double s = l2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1) : 0;
            double x = a.X + s * dx - p.X, y = a.Y + s * dy - p.Y;
            return Math.Sqrt(x * x + y * y);
        }

        public static double DistanceToBoundary(List<List<Pt>> rings, Pt p)
        {
            double best = double.MaxValue;
            foreach (var ring in rings)
                for (int i = 0; i < ring.Count; i++) best = Math.Min(best, SegDistance(p, ring[i], ring[(i + 1) % ring.Count]));
            return best;
        }

        static IEnumerable<(Pt a, Pt b)> Edges(List<List<Pt>> rings)
        {
            foreach (var ring in rings)
                for (int i = 0; i < ring.Count; i++) yield return (ring[i], ring[(i + 1) % ring.Count]);
        }

        /// <summary>True when a boundary of A comes within tol of a boundary of B.</summary>
        public static bool BoundariesMeet(List<List<Pt>> a, List<List<Pt>> b, double tol)
        {
            var eb = Edges(b).ToList();
            foreach (var (p0, p1) in Edges(a))
                foreach (var (q0, q1) in eb)
                {
                    if (Math.Min(p0.X, p1.X) - tol > Math.Max(q0.X, q1.X) || Math.Max(p0.X, p1.X) + tol < Math.Min(q0.X, q1.X)) continue;
                    if (Math.Min(p0.Y, p1.Y) - tol > Math.Max(q0.Y, q1.Y) || Math.Max(p0.Y, p1.Y) + tol < Math.Min(q0.Y, q1.Y)) continue;
                    if (Cross(p0, p1, q0, q1, out _, out _)) return true;
                    if (SegDistance(q0, p0, p1) <= tol || SegDistance(q1, p0, p1) <= tol || SegDistance(p0, q0, q1) <= tol || SegDistance(p1, q0, q1) <= tol) return true;
                }
            return false;
        }

        /// <summary>Proper or touching crossing of two segments: parameters on each.</summary>
        static bool Cross(Pt p0, Pt p1, Pt q0, Pt q1, out double s, out double t)
        {
            double rx = p1.X - p0.X, ry = p1.Y - p0.Y, sx = q1.X - q0.X, sy = q1.Y - q0.Y;
            double den = rx * sy - ry * sx;
            s = t = 0;
            double scale = Math.Sqrt((rx * rx + ry * ry) * (sx * sx + sy * sy));
            if (Math.Abs(den) <= 1e-12 * scale) return false;
            double qx = q0.X - p0.X, qy = q0.Y - p0.Y;
            s = (qx * sy - qy * sx) / den; t = (qx * ry - qy * rx) / den;
            return s >= 0 && s <= 1 && t >= 0 && t <= 1;
        }

        sealed class Frag { public Pt A, B; public bool Used, Optional; }

        public static List<List<Pt>> Boolean(List<List<Pt>> ra, List<List<Pt>> rb, Op op, double eps)
        {
            var ea = Edges(ra).ToList(); var eb = Edges(rb).ToList();
            var cutsA = ea.ConvertAll(_ => new List<(double s, Pt p)>());
            var cutsB = eb.ConvertAll(_ => new List<(double s, Pt p)>());
            for (int i = 0; i < ea.Count; i++)
            {
                var (p0, p1) = ea[i];
                for (int j = 0; j < eb.Count; j++)
                {
                    var (q0, q1) = eb[j];
                    if (Math.Min(p0.X, p1.X) - eps > Math.Max(q0.X, q1.X) || Math.Max(p0.X, p1.X) + eps < Math.Min(q0.X, q1.X)) continue;
                    if (Math.Min(p0.Y, p1.Y) - eps > Math.Max(q0.Y, q1.Y) || Math.Max(p0.Y, p1.Y) + eps < Math.Min(q0.Y, q1.Y)) continue;
                    // an end of one segment on the other (touching, T-junction, overlap ends)
                    OnSegment(q0, p0, p1, cutsA[i]); OnSegment(q1, p0, p1, cutsA[i]);
                    OnSegment(p0, q0, q1, cutsB[j]); OnSegment(p1, q0, q1, cutsB[j]);
                    if (Cross(p0, p1, q0, q1, out double s, out double t) && s > 0 && s < 1 && t > 0 && t < 1)
                    {
                        var x = new Pt(p0.X + s * (p1.X - p0.X), p0.Y + s * (p1.Y - p0.Y));
                        if (x.DistanceTo(p0) > eps && x.DistanceTo(p1) > eps) cutsA[i].Add((s, x));
                        if (x.DistanceTo(q0) > eps && x.DistanceTo(q1) > eps) cutsB[j].Add((t, x));
                    }
                }
            }
            var frags = new List<Frag>();
            void Collect(List<(Pt a, Pt b)> edges, List<List<(double s, Pt p)>> cuts, List<List<Pt>> other, bool isA)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    var (a, b) = edges[i];
                    var pts = new List<Pt> { a };
                    foreach (var (_, p) in cuts[i].OrderBy(c => c.s))
                        if (p.DistanceTo(pts[^1]) > eps && p.DistanceTo(b) > eps) pts.Add(p);
                    pts.Add(b);
                    for (int k = 0; k + 1 < pts.Count; k++)
                    {
                        var f0 = pts[k]; var f1 = pts[k + 1];
                        if (f0.DistanceTo(f1) <= 1e-15) continue;
                        var m = new Pt(0.5 * (f0.X + f1.X), 0.5 * (f0.Y + f1.Y));
                        int where = Classify(m, f0, f1, other, eps);   // 0 outside, 1 inside, 2 shared same way, 3 shared opposite
                        // a stretch shared by both boundaries is taken from A; B's copy only fills gaps that tolerance leaves
                        bool keep, flip = false, optional = false;
                        switch (op)
                        {
                            case Op.Union: keep = where == 0 || where == 2; optional = !isA && where == 2; break;
                            case Op.Intersection: keep = where == 1 || where == 2; optional = !isA && where == 2; break;
                            default: keep = isA ? where == 0 || where == 3 : where == 1 || where == 3; optional = !isA && where == 3; flip = !isA; break;
                        }
                        if (keep) frags.Add(flip ? new Frag { A = f1, B = f0, Optional = optional } : new Frag { A = f0, B = f1, Optional = optional });
                    }
                }
            }
            Collect(ea, cutsA, rb, true);
            Collect(eb, cutsB, ra, false);
            return Chain(frags, eps);

            void OnSegment(Pt p, Pt a, Pt b, List<(double s, Pt p)> sink)
            {
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                if (l2 <= 0) return;
                double s = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2;
                if (s <= 0 || s >= 1) return;
                if (SegDistance(p, a, b) > eps) return;
                if (p.DistanceTo(a) <= eps || p.DistanceTo(b) <= eps) return;
                sink.Add((s, p));
            }
        }

        /// <summary>2 or 3 when the fragment runs along the other boundary (both ends and middle within eps of it; 2 when in
        /// the direction of the nearest edge there), else 1 inside, 0 outside.</summary>
        static int Classify(Pt m, Pt f0, Pt f1, List<List<Pt>> other, double eps)
        {
            double best = double.MaxValue, ex = 0, ey = 0;
            foreach (var ring in other)
                for (int i = 0; i < ring.Count; i++)
                {
                    var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                    double d = SegDistance(m, a, b);
                    if (d < best) { best = d; ex = b.X - a.X; ey = b.Y - a.Y; }
                }
            if (best <= eps && DistanceToBoundary(other, f0) <= eps && DistanceToBoundary(other, f1) <= eps)
                return (f1.X - f0.X) * ex + (f1.Y - f0.Y) * ey > 0 ? 2 : 3;
            return Winding(other, m) != 0 ? 1 : 0;
        }

        /// <summary>Links fragments end to start into closed rings; at a vertex with several ways on, the sharpest right turn.</summary>
        static List<List<Pt>> Chain(List<Frag> frags, double eps)
        {
            var rings = new List<List<Pt>>();
            foreach (var first in frags)
            {
                if (first.Used || first.Optional) continue;
                first.Used = true;
                var ring = new List<Pt> { first.A };
                var cur = first;
                bool closed = false;
                for (int guard = 0; guard <= frags.Count; guard++)
                {
                    if (cur.B.DistanceTo(first.A) <= eps && ring.Count > 1) { closed = true; break; }
                    Frag next = null; double bestTurn = double.MaxValue;
                    double dx = cur.B.X - cur.A.X, dy = cur.B.Y - cur.A.Y;
                    for (int pass = 0; pass < 2 && next == null; pass++)
                        foreach (var f in frags)
                        {
                            if (f.Used || f.Optional != (pass == 1) || f.A.DistanceTo(cur.B) > eps) continue;
                            double ex = f.B.X - f.A.X, ey = f.B.Y - f.A.Y;
                            double turn = Math.Atan2(dx * ey - dy * ex, dx * ex + dy * ey);
                            if (turn < bestTurn) { bestTurn = turn; next = f; }
                        }
                    if (next == null)
                    {
                        // tolerance slivers can leave a small gap: bridge to the nearest free start close by
                        double bd = 10 * eps;
                        foreach (var f in frags)
                            if (!f.Used && f.A.DistanceTo(cur.B) < bd) { bd = f.A.DistanceTo(cur.B); next = f; }
                        if (cur.B.DistanceTo(first.A) < bd && ring.Count > 1) { closed = true; break; }
                        if (next == null) break;
                        ring.Add(cur.B);
                    }
                    next.Used = true;
                    ring.Add(next.A);
                    cur = next;
                }
                if (!closed) continue;
                var clean = Clean(ring, eps);
                if (clean.Count >= 3 && Math.Abs(SignedArea(clean)) > eps * eps) rings.Add(clean);
            }
            return rings;
        }

        /// <summary>Drops repeated and collinear vertices.</summary>
        static List<Pt> Clean(List<Pt> ring, double eps)
        {
            var r = new List<Pt>();
            foreach (var p in ring) if (r.Count == 0 || p.DistanceTo(r[^1]) > eps * 1e-3) r.Add(p);
            if (r.Count > 1 && r[0].DistanceTo(r[^1]) <= eps * 1e-3) r.RemoveAt(r.Count - 1);
            bool changed = true;
            while (changed && r.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < r.Count && r.Count >= 3; i++)
                {
                    var a = r[(i - 1 + r.Count) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                    double lac = a.DistanceTo(c);
                    if (lac <= 0) { r.RemoveAt(i); changed = true; break; }
                    double cross = Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / lac;
                    double dot = (b.X - a.X) * (c.X - a.X) + (b.Y - a.Y) * (c.Y - a.Y);
                    if (cross <= eps * 1e-3 && dot > 0 && dot < lac * lac) { r.RemoveAt(i); changed = true; break; }
                }
            }
            return r;
        }
    }
}
