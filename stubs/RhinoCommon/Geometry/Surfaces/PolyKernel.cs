// Stand-in for RhinoCommon's surface kernel: internal polygon helpers shared by Brep, Mesh and the intersections (not part of RhinoCommon).
namespace Rhino.Geometry
{
    /// <summary>Merges points closer than a tolerance (hash grid).</summary>
    internal sealed class PointWelder
    {
        readonly double _tol;
        readonly Dictionary<(long, long, long), List<int>> _cells = new Dictionary<(long, long, long), List<int>>();
        public readonly List<Point3d> Points = new List<Point3d>();
        public PointWelder(double tol) { _tol = Math.Max(tol, 1e-12); }
        (long, long, long) Key(Point3d p) => ((long)Math.Floor(p.X / _tol), (long)Math.Floor(p.Y / _tol), (long)Math.Floor(p.Z / _tol));
        public int Find(Point3d p)
        {
            var (x, y, z) = Key(p);
            int best = -1; double bd = _tol;
            for (long i = x - 1; i <= x + 1; i++)
                for (long j = y - 1; j <= y + 1; j++)
                    for (long k = z - 1; k <= z + 1; k++)
                        if (_cells.TryGetValue((i, j, k), out var l))
                            foreach (int idx in l) { double d = Points[idx].DistanceTo(p); if (d <= bd) { bd = d; best = idx; } }
            return best;
        }
        public int Add(Point3d p, out bool added)
        {
            int f = Find(p);
            if (f >= 0) { added = false; return f; }
            var key = Key(p);
            if (!_cells.TryGetValue(key, out var l)) _cells[key] = l = new List<int>();
            l.Add(Points.Count); Points.Add(p); added = true;
            return Points.Count - 1;
        }
        public int Add(Point3d p) => Add(p, out _);
    }

    internal static partial class Poly
    {
        // ---------------- small value helpers ----------------
        public static bool ValidFace(MeshFace f, int n) => f.A >= 0 && f.B >= 0 && f.C >= 0 && f.D >= 0 && f.A < n && f.B < n && f.C < n && f.D < n;
        public static Plane FlipPlane(Plane p) => new Plane(p.Origin, p.YAxis, p.XAxis);
        public static bool BoxesOverlap(BoundingBox a, BoundingBox b) =>
            a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

        // ---------------- basic polygon math ----------------
        public static Vector3d Newell(IList<Point3d> p)
        {
            double x = 0, y = 0, z = 0;
            int n = p.Count;
            if (n == 0) return Vector3d.Zero;
            var o = p[0];
            for (int i = 0; i < n; i++)
            {
                var a = p[i] - o; var b = p[(i + 1) % n] - o;
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        public static Vector3d UnitNormal(IList<Point3d> p) { var n = Newell(p); n.Unitize(); return n; }

        /// <summary>Signed area of a closed loop (no repeated end point) about a unit normal.</summary>
        public static double SignedArea(IList<Point3d> p, Vector3d unitNormal) => 0.5 * (Newell(p) * unitNormal);

        public static double Size(IEnumerable<Point3d> pts)
        {
            var bb = new BoundingBox(pts);
            return bb.IsValid ? bb.Diagonal.Length : 0;
        }

        public static bool IsPlanar(IList<Point3d> p, double tol)
        {
            if (p.Count <= 3) return true;
            var n = UnitNormal(p);
            if (!n.IsValid || n.IsZero) return false;
            var o = p[0];
            foreach (var q in p) if (Math.Abs((q - o) * n) > tol) return false;
            return true;
        }

        /// <summary>Drops repeated consecutive points and the closing point of a closed list (a negative tol: a tiny one relative to the size).</summary>
        public static List<Point3d> OpenLoop(IEnumerable<Point3d> pts, double tol = -1)
        {
            if (tol < 0) { var l = pts as IList<Point3d> ?? pts.ToList(); pts = l; tol = Size(l) * 1e-10; }
            var r = new List<Point3d>();
            foreach (var p in pts) if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > tol) r.Add(p);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= tol) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>Removes vertices lying on the line through their neighbours.</summary>
        public static List<Point3d> RemoveCollinear(List<Point3d> loop, double eps)
        {
            var r = new List<Point3d>(loop);
            bool changed = true;
            while (changed && r.Count > 3)
            {
                changed = false;
                for (int i = 0; i < r.Count && r.Count > 3; i++)
                {
                    var a = r[(i + r.Count - 1) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                    var ac = c - a; double l = ac.Length;
                    if (a.DistanceTo(b) <= eps || l <= eps) { r.RemoveAt(i); changed = true; i--; continue; }
                    if (Vector3d.CrossProduct(b - a, ac).Length / l <= eps && (b - a) * ac > 0 && (c - b) * ac > 0) { r.RemoveAt(i); changed = true; i--; }
                }
            }
            return r;
        }

        /// <summary>Plane of a planar point list: world XY (shifted) when the points are level, else the Newell normal through the first point.</summary>
        public static Plane CurvePlane(IList<Point3d> pts)
        {
            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var p in pts) { zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z); }
            double size = Size(pts);
            if (zmax - zmin <= 1e-9 * Math.Max(1, size)) return new Plane(new Point3d(0, 0, pts[0].Z), Vector3d.ZAxis);
            var n = UnitNormal(pts);
            if (!n.IsValid || n.IsZero) return Plane.Unset;
            return new Plane(pts[0], n);
        }

        public static Point3d Centroid(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            foreach (var p in pts) { x += p.X; y += p.Y; z += p.Z; }
            int n = Math.Max(1, pts.Count);
            return new Point3d(x / n, y / n, z / n);
        }

        // ---------------- curve sampling ----------------
        /// <summary>The curve as a polyline: exact for lines and polylines; otherwise parameter steps of at most 15 degrees of turning (1 degree when fine).</summary>
        public static List<Point3d> Sample(Curve c, bool fine = false, int refine = 1)
        {
            var r = new List<Point3d>();
            if (c == null) return r;
            if (c is LineCurve lc) { r.Add(lc.Line.From); r.Add(lc.Line.To); return r; }
            if (c is BrepEdge be) { r.Add(be.Start); r.Add(be.End); return r; }
            if (c.TryGetPolyline(out Polyline pl) && pl != null && pl.Count >= 2) { r.AddRange(pl); return r; }
            if (c is PolyCurve pc && pc.SegmentCount > 0)
            {
                for (int i = 0; i < pc.SegmentCount; i++)
                {
                    var s = Sample(pc.SegmentCurve(i), fine, refine);
                    foreach (var p in s) if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 1e-12) r.Add(p);
                }
                return r;
            }
            if (c is NurbsCurve nc && nc.Degree == 1 && nc.Points.Count >= 2)
            {
                for (int i = 0; i < nc.Points.Count; i++) r.Add(nc.Points[i].Location);
                return r;
            }
            var d = c.Domain;
            const int probe = 96;
            var q = new Point3d[probe + 1];
            for (int i = 0; i <= probe; i++) q[i] = c.PointAt(d.ParameterAt((double)i / probe));
            double turn = 0;
            for (int i = 1; i < probe; i++)
            {
                var a = q[i] - q[i - 1]; var b = q[i + 1] - q[i];
                if (a.Length > 0 && b.Length > 0) turn += Vector3d.VectorAngle(a, b);
            }
            double step = (fine ? 1.0 : 15.0) * Math.PI / 180.0;
            int n = Math.Max(1, Math.Min(fine ? 2048 : 512, (int)Math.Ceiling(turn / step - 1e-9))) * refine;
            for (int i = 0; i <= n; i++) r.Add(c.PointAt(d.ParameterAt((double)i / n)));
            return r;
        }

        /// <summary>Sampled closed curve as an open loop (no repeated end), or null when the curve is not closed.</summary>
        public static List<Point3d> SampleClosed(Curve c, bool fine = false, int refine = 1)
        {
            if (c == null || !c.IsClosed) return null;
            var l = OpenLoop(Sample(c, fine, refine));
            return l.Count >= 3 ? l : null;
        }

        // ---------------- 2D ----------------
        public static (double x, double y) To2(Plane pl, Point3d p)
        {
            var v = p - pl.Origin;
            return (v * pl.XAxis, v * pl.YAxis);
        }

        /// <summary>1 inside, 0 on the boundary (within eps), -1 outside; even-odd over all loops.</summary>
        public static int PointInLoops(List<(double x, double y)[]> loops, double px, double py, double eps)
        {
            bool inside = false;
            foreach (var l in loops)
            {
                int n = l.Length;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    var a = l[j]; var b = l[i];
                    if (SegDist2(px, py, a.x, a.y, b.x, b.y) <= eps) return 0;
                    if ((b.y > py) != (a.y > py) && px < (a.x - b.x) * (py - b.y) / (a.y - b.y) + b.x) inside = !inside;
                }
            }
            return inside ? 1 : -1;
        }

        public static double SegDist2(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / l2 : 0;
            t = Math.Max(0, Math.Min(1, t));
            double qx = ax + t * dx - px, qy = ay + t * dy - py;
            return Math.Sqrt(qx * qx + qy * qy);
        }

        static double Cross2(double ax, double ay, double bx, double by) => ax * by - ay * bx;

        /// <summary>True when the open segments p-q and a-b cross at a single interior point.</summary>
        static bool SegsCross((double x, double y) p, (double x, double y) q, (double x, double y) a, (double x, double y) b)
        {
            double d1 = Cross2(q.x - p.x, q.y - p.y, a.x - p.x, a.y - p.y);
            double d2 = Cross2(q.x - p.x, q.y - p.y, b.x - p.x, b.y - p.y);
            double d3 = Cross2(b.x - a.x, b.y - a.y, p.x - a.x, p.y - a.y);
            double d4 = Cross2(b.x - a.x, b.y - a.y, q.x - a.x, q.y - a.y);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        // ---------------- triangulation (ear clipping with holes) ----------------
        /// <summary>Triangles (indices into <paramref name="pts"/>, the loops' points concatenated) counter-clockwise about <paramref name="normal"/>; loops[0] is the outer loop.</summary>
        public static List<int[]> Triangulate(List<List<Point3d>> loops, Vector3d normal, out List<Point3d> pts)
        {
            pts = new List<Point3d>();
            var tris = new List<int[]>();
            if (loops == null || loops.Count == 0 || loops[0].Count < 3) return tris;
            var pl = new Plane(loops[0][0], normal);
            var xy = new List<(double x, double y)>();
            var rings = new List<List<int>>();
            foreach (var loop in loops)
            {
                var ring = new List<int>();
                foreach (var p in loop) { ring.Add(pts.Count); pts.Add(p); xy.Add(To2(pl, p)); }
                rings.Add(ring);
            }
            double Area2(List<int> r) { double s = 0; for (int i = 0; i < r.Count; i++) { var a = xy[r[i]]; var b = xy[r[(i + 1) % r.Count]]; s += a.x * b.y - a.y * b.x; } return s; }
            var outer = rings[0];
            if (Area2(outer) < 0) outer.Reverse();
            var holes = new List<List<int>>();
            for (int h = 1; h < rings.Count; h++) { if (rings[h].Count < 3) continue; if (Area2(rings[h]) > 0) rings[h].Reverse(); holes.Add(rings[h]); }

            // bridge the holes into the outer ring, rightmost hole first
            holes.Sort((a, b) => b.Max(i => xy[i].x).CompareTo(a.Max(i => xy[i].x)));
            var poly = new List<int>(outer);
            for (int hi = 0; hi < holes.Count; hi++)
            {
                var hole = holes[hi];
                int mi = 0;
                for (int i = 1; i < hole.Count; i++) if (xy[hole[i]].x > xy[hole[mi]].x) mi = i;
                int best = BridgeVertex(poly, xy, xy[hole[mi]]);
                var ins = new List<int>();
                for (int i = 0; i <= hole.Count; i++) ins.Add(hole[(mi + i) % hole.Count]);
                ins.Add(poly[best]);
                poly.InsertRange(best + 1, ins);
            }

            // ear clipping
            var idx = new List<int>(poly);
            int guard = 0, cur = 0;
            while (idx.Count > 3 && guard < 100000)
            {
                guard++;
                int n = idx.Count;
                bool clipped = false;
                for (int s = 0; s < n; s++)
                {
                    int i = (cur + s) % n;
                    int ia = idx[(i + n - 1) % n], ib = idx[i], ic = idx[(i + 1) % n];
                    var a = xy[ia]; var b = xy[ib]; var c = xy[ic];
                    double cr = Cross2(b.x - a.x, b.y - a.y, c.x - b.x, c.y - b.y);
                    if (cr <= 0) continue;
                    bool ear = true;
                    double minx = Math.Min(a.x, Math.Min(b.x, c.x)), maxx = Math.Max(a.x, Math.Max(b.x, c.x));
                    double miny = Math.Min(a.y, Math.Min(b.y, c.y)), maxy = Math.Max(a.y, Math.Max(b.y, c.y));
                    for (int k = 0; k < n && ear; k++)
                    {
                        int iv = idx[k];
                        if (iv == ia || iv == ib || iv == ic) continue;
                        var p = xy[iv];
                        if (p.x < minx || p.x > maxx || p.y < miny || p.y > maxy) continue;
                        if ((p.x == a.x && p.y == a.y) || (p.x == b.x && p.y == b.y) || (p.x == c.x && p.y == c.y)) continue;
                        if (Cross2(b.x - a.x, b.y - a.y, p.x - a.x, p.y - a.y) >= 0 &&
                            Cross2(c.x - b.x, c.y - b.y, p.x - b.x, p.y - b.y) >= 0 &&
                            Cross2(a.x - c.x, a.y - c.y, p.x - c.x, p.y - c.y) >= 0) ear = false;
                    }
                    if (!ear) continue;
                    tris.Add(new[] { ia, ib, ic });
                    idx.RemoveAt(i);
                    cur = i % idx.Count;
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    // degenerate leftovers: drop the flattest vertex
                    int worst = 0; double wv = double.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        var a = xy[idx[(i + n - 1) % n]]; var b = xy[idx[i]]; var c = xy[idx[(i + 1) % n]];
                        double cr = Math.Abs(Cross2(b.x - a.x, b.y - a.y, c.x - b.x, c.y - b.y));
                        if (cr < wv) { wv = cr; worst = i; }
                    }
                    var a2 = xy[idx[(worst + n - 1) % n]]; var b2 = xy[idx[worst]]; var c2 = xy[idx[(worst + 1) % n]];
                    if (Cross2(b2.x - a2.x, b2.y - a2.y, c2.x - b2.x, c2.y - b2.y) > 0) tris.Add(new[] { idx[(worst + n - 1) % n], idx[worst], idx[(worst + 1) % n] });
                    idx.RemoveAt(worst);
                    cur = 0;
                }
            }
            if (idx.Count == 3)
            {
                var a = xy[idx[0]]; var b = xy[idx[1]]; var c = xy[idx[2]];
                if (Cross2(b.x - a.x, b.y - a.y, c.x - b.x, c.y - b.y) > 0) tris.Add(new[] { idx[0], idx[1], idx[2] });
            }
            return tris;
        }

        /// <summary>Position in the counter-clockwise ring of a vertex that the point (a hole's rightmost vertex) sees: the ray towards +x hits an edge; take its right end, or the reflex vertex inside that triangle closest in angle to the ray.</summary>
        static int BridgeVertex(List<int> poly, List<(double x, double y)> xy, (double x, double y) m)
        {
            int n = poly.Count;
            double bestX = double.MaxValue; int edge = -1;
            for (int i = 0; i < n; i++)
            {
                var a = xy[poly[i]]; var b = xy[poly[(i + 1) % n]];
                if (a.y == b.y || (a.y - m.y) * (b.y - m.y) > 0) continue;
                double t = (m.y - a.y) / (b.y - a.y);
                if (t < 0 || t > 1) continue;
                double x = a.x + t * (b.x - a.x);
                if (x < m.x || x >= bestX) continue;
                bestX = x; edge = i;
            }
            if (edge < 0)
            {
                int near = 0; double nd = double.MaxValue;
                for (int i = 0; i < n; i++) { var v = xy[poly[i]]; double d = (v.x - m.x) * (v.x - m.x) + (v.y - m.y) * (v.y - m.y); if (d < nd) { nd = d; near = i; } }
                return near;
            }
            var ea = xy[poly[edge]]; var eb = xy[poly[(edge + 1) % n]];
            int pi = ea.x > eb.x ? edge : (edge + 1) % n;
            var pp = xy[poly[pi]];
            var ip = (x: bestX, y: m.y);
            if (pp.x == ip.x && pp.y == ip.y) return pi;
            int best = pi; double bestAng = double.MaxValue, bestD = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var v = xy[poly[i]];
                if (v.x < m.x) continue;
                var pv = xy[poly[(i + n - 1) % n]]; var nv = xy[poly[(i + 1) % n]];
                bool reflex = Cross2(v.x - pv.x, v.y - pv.y, nv.x - v.x, nv.y - v.y) <= 0;
                if (!reflex && i != pi) continue;
                // inside (or on) the triangle m, ip, pp?
                double d1 = Cross2(ip.x - m.x, ip.y - m.y, v.x - m.x, v.y - m.y);
                double d2 = Cross2(pp.x - ip.x, pp.y - ip.y, v.x - ip.x, v.y - ip.y);
                double d3 = Cross2(m.x - pp.x, m.y - pp.y, v.x - pp.x, v.y - pp.y);
                bool inside = (d1 >= 0 && d2 >= 0 && d3 >= 0) || (d1 <= 0 && d2 <= 0 && d3 <= 0);
                if (!inside) continue;
                double ang = Math.Abs(Math.Atan2(v.y - m.y, v.x - m.x));
                double d = (v.x - m.x) * (v.x - m.x) + (v.y - m.y) * (v.y - m.y);
                if (ang < bestAng - 1e-12 || (Math.Abs(ang - bestAng) <= 1e-12 && d < bestD)) { bestAng = ang; bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>Adds the face's triangles (oriented by the face normal) to the mesh.</summary>
        public static void AppendFaceTriangles(Mesh m, BrepFace face)
        {
            var tris = Triangulate(face.Rings, face.EffectiveNormal, out var pts);
            int off = m.V.Count;
            m.V.AddRange(pts);
            foreach (var t in tris) m.F.Add(new MeshFace(off + t[0], off + t[1], off + t[2]));
        }

        // ---------------- chaining ----------------
        /// <summary>Chains directed segments into vertex paths; closed paths repeat their first vertex at the end.</summary>
        public static List<List<int>> ChainSegments(List<(int a, int b)> segs)
        {
            var outgoing = new Dictionary<int, List<int>>();
            var indeg = new Dictionary<int, int>();
            for (int i = 0; i < segs.Count; i++)
            {
                if (!outgoing.TryGetValue(segs[i].a, out var l)) outgoing[segs[i].a] = l = new List<int>();
                l.Add(i);
                indeg[segs[i].b] = (indeg.TryGetValue(segs[i].b, out int d) ? d : 0) + 1;
            }
            var used = new bool[segs.Count];
            var res = new List<List<int>>();
            void Walk(int start)
            {
                var chain = new List<int> { segs[start].a };
                int s = start;
                while (s >= 0)
                {
                    used[s] = true;
                    int v = segs[s].b;
                    chain.Add(v);
                    s = -1;
                    if (v == chain[0]) break;
                    if (outgoing.TryGetValue(v, out var l)) foreach (int k in l) if (!used[k]) { s = k; break; }
                }
                res.Add(chain);
            }
            // open chains start where nothing comes in
            for (int i = 0; i < segs.Count; i++)
                if (!used[i] && (!indeg.TryGetValue(segs[i].a, out int d) || d == 0)) Walk(i);
            for (int i = 0; i < segs.Count; i++) if (!used[i]) Walk(i);
            return res;
        }

        /// <summary>Chains undirected segments (point pairs) into polylines, welding ends within tol.</summary>
        public static List<Polyline> ChainUndirected(List<(Point3d a, Point3d b)> segs, double tol)
        {
            var w = new PointWelder(tol);
            var edges = new List<(int a, int b)>();
            var seen = new HashSet<(int, int)>();
            foreach (var (a, b) in segs)
            {
                int ia = w.Add(a), ib = w.Add(b);
                if (ia == ib) continue;
                var key = ia < ib ? (ia, ib) : (ib, ia);
                if (seen.Add(key)) edges.Add((ia, ib));
            }
            var adj = new Dictionary<int, List<int>>();
            for (int i = 0; i < edges.Count; i++)
            {
                foreach (int v in new[] { edges[i].a, edges[i].b })
                { if (!adj.TryGetValue(v, out var l)) adj[v] = l = new List<int>(); l.Add(i); }
            }
            var used = new bool[edges.Count];
            var res = new List<Polyline>();
            List<int> Walk(int e, int from)
            {
                var chain = new List<int> { from };
                int v = from;
                while (e >= 0)
                {
                    used[e] = true;
                    v = edges[e].a == v ? edges[e].b : edges[e].a;
                    chain.Add(v);
                    e = -1;
                    foreach (int k in adj[v]) if (!used[k]) { e = k; break; }
                }
                return chain;
            }
            foreach (var kv in adj)
            {
                if (kv.Value.Count != 1) continue;
                int e = kv.Value[0];
                if (used[e]) continue;
                res.Add(new Polyline(Walk(e, kv.Key).Select(i => w.Points[i])));
            }
            for (int e = 0; e < edges.Count; e++)
            {
                if (used[e]) continue;
                res.Add(new Polyline(Walk(e, edges[e].a).Select(i => w.Points[i])));
            }
            return res;
        }

        // ---------------- closest points ----------------
        public static Point3d ClosestPointOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { wa = 1; wb = wc = 0; return a; }
            var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { wb = 1; wa = wc = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); wa = 1 - v; wb = v; wc = 0; return a + v * ab; }
            var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { wc = 1; wa = wb = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); wa = 1 - w; wc = w; wb = 0; return a + w * ac; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wb = 1 - w; wc = w; wa = 0; return b + w * (c - b); }
            double denom = 1.0 / (va + vb + vc);
            double vv = vb * denom, ww = vc * denom;
            wa = 1 - vv - ww; wb = vv; wc = ww;
            return a + ab * vv + ac * ww;
        }

        public static Point3d ClosestPointOnSegment(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a; double l2 = d * d;
            if (l2 <= 0) return a;
            double t = Math.Max(0, Math.Min(1, ((p - a) * d) / l2));
            return a + t * d;
        }

        // ---------------- ray / triangle ----------------
        /// <summary>Möller–Trumbore; two-sided; returns the ray parameter or -1.</summary>
        public static double RayTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            var e1 = b - a; var e2 = c - a;
            var pv = Vector3d.CrossProduct(d, e2);
            double det = e1 * pv;
            double scale = e1.Length * e2.Length * d.Length;
            if (Math.Abs(det) <= 1e-14 * scale) return -1;
            double inv = 1.0 / det;
            var tv = o - a;
            double u = (tv * pv) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return -1;
            var qv = Vector3d.CrossProduct(tv, e1);
            double v = (d * qv) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return -1;
            return (e2 * qv) * inv;
        }

        // ---------------- mesh / plane sections ----------------
        /// <summary>Sections of every mesh face with the plane, chained into polylines.</summary>
        public static List<Polyline> MeshPlaneSections(Mesh m, Plane pl, double tol)
        {
            var segs = new List<(Point3d, Point3d)>();
            var n = pl.ZAxis; n.Unitize();
            var dist = new double[m.V.Count];
            for (int i = 0; i < m.V.Count; i++) dist[i] = (m.V[i] - pl.Origin) * n;
            double eps = 1e-12 * Math.Max(1, Size(m.V));
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var idx = m.FaceIdx(fi);
                var tri = idx.Length == 4 ? new[] { new[] { idx[0], idx[1], idx[2] }, new[] { idx[0], idx[2], idx[3] } } : new[] { idx };
                foreach (var t in tri)
                {
                    var pts = new List<Point3d>();
                    for (int k = 0; k < 3; k++)
                    {
                        int i0 = t[k], i1 = t[(k + 1) % 3];
                        double d0 = dist[i0], d1 = dist[i1];
                        if (Math.Abs(d0) <= eps) { pts.Add(m.V[i0]); continue; }
                        if ((d0 > eps && d1 < -eps) || (d0 < -eps && d1 > eps))
                        {
                            double s = d0 / (d0 - d1);
                            pts.Add(m.V[i0] + s * (m.V[i1] - m.V[i0]));
                        }
                    }
                    if (pts.Count == 2 && pts[0].DistanceTo(pts[1]) > eps) segs.Add((pts[0], pts[1]));
                    else if (pts.Count == 3)
                    {
                        // face lying in the plane: its edges count once each (shared ones cancel below)
                    }
                }
            }
            return ChainUndirected(segs, Math.Max(tol * 0.01, eps * 10));
        }


    }
}
