// Stand-in for RhinoCommon's surface kernel: polygon cutting, BSP booleans and face merging for polyhedral breps and meshes (not part of RhinoCommon).
namespace Rhino.Geometry
{
    internal static partial class Poly
    {
        // ================= convex polygons and plane splits =================
        /// <summary>Where an edge of a fragment comes from: 0 an edge of the original (A,B vertex ids), 1 a cut (A face, B cutter), 2 a diagonal inside a face (A face, B,C point ids).</summary>
        internal struct ETag { public int Kind, A, B, C; public ETag(int k, int a, int b, int c) { Kind = k; A = a; B = b; C = c; } }

        /// <summary>A convex planar polygon; T[i] tags the edge P[i] -> P[i+1].</summary>
        internal sealed class Frag
        {
            public List<Point3d> P; public List<ETag> T; public int Face;
            public Frag(List<Point3d> p, List<ETag> t, int face) { P = p; T = t; Face = face; }
            public BoundingBox Box => new BoundingBox(P);
        }

        /// <summary>Splits a convex polygon by the plane n·x = w. Returns 1 all front, -1 all back, 0 coplanar, 2 split (both pieces set).</summary>
        public static int SplitConvex(Frag f, Vector3d n, double w, double eps, ETag cut, out Frag front, out Frag back)
        {
            front = back = null;
            int cnt = f.P.Count;
            var s = new int[cnt]; var d = new double[cnt];
            bool anyF = false, anyB = false;
            for (int i = 0; i < cnt; i++)
            {
                d[i] = n * (Vector3d)f.P[i] - w;
                s[i] = d[i] > eps ? 1 : d[i] < -eps ? -1 : 0;
                if (s[i] > 0) anyF = true; if (s[i] < 0) anyB = true;
            }
            if (!anyF && !anyB) return 0;
            if (!anyB) return 1;
            if (!anyF) return -1;
            front = Clip(f, s, d, 1, cut);
            back = Clip(f, s, d, -1, cut);
            if (front == null && back == null) return 0;
            if (front == null) return -1;
            if (back == null) return 1;
            return 2;
        }

        static Frag Clip(Frag f, int[] s, double[] d, int side, ETag cut)
        {
            int cnt = f.P.Count;
            var p = new List<Point3d>(); var t = new List<ETag>();
            bool tags = f.T != null;
            for (int i = 0; i < cnt; i++)
            {
                int j = (i + 1) % cnt;
                int sa = s[i] * side, sb = s[j] * side;
                var ta = tags ? f.T[i] : default;
                if (sa >= 0)
                {
                    p.Add(f.P[i]); t.Add(sb >= 0 ? ta : (sa == 0 ? cut : ta));
                    if (sa > 0 && sb < 0) { p.Add(Lerp(f.P[i], f.P[j], d[i] / (d[i] - d[j]))); t.Add(cut); }
                }
                else if (sb > 0) { p.Add(Lerp(f.P[i], f.P[j], d[i] / (d[i] - d[j]))); t.Add(ta); }
            }
            if (p.Count < 3) return null;
            return new Frag(p, tags ? t : null, f.Face);
        }

        static Point3d Lerp(Point3d a, Point3d b, double t) => new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        // ================= BSP booleans of closed polyhedra =================
        sealed class CPoly
        {
            public Point3d[] V; public Vector3d N; public double W;
            public CPoly(Point3d[] v, Vector3d n, double w) { V = v; N = n; W = w; }
            public CPoly Flipped() { var v = (Point3d[])V.Clone(); Array.Reverse(v); return new CPoly(v, -N, -W); }
        }

        static void SplitPoly(Vector3d n, double w, CPoly p, double eps, List<CPoly> cf, List<CPoly> cb, List<CPoly> f, List<CPoly> b)
        {
            int cnt = p.V.Length;
            var ty = new int[cnt]; int all = 0;
            var dd = new double[cnt];
            for (int i = 0; i < cnt; i++)
            {
                dd[i] = n * (Vector3d)p.V[i] - w;
                ty[i] = dd[i] < -eps ? 2 : dd[i] > eps ? 1 : 0;
                all |= ty[i];
            }
            switch (all)
            {
                case 0: (n * p.N > 0 ? cf : cb).Add(p); break;
                case 1: f.Add(p); break;
                case 2: b.Add(p); break;
                default:
                    var fl = new List<Point3d>(); var bl = new List<Point3d>();
                    for (int i = 0; i < cnt; i++)
                    {
                        int j = (i + 1) % cnt;
                        int ti = ty[i], tj = ty[j];
                        var vi = p.V[i]; var vj = p.V[j];
                        if (ti != 2) fl.Add(vi);
                        if (ti != 1) bl.Add(vi);
                        if ((ti | tj) == 3) { var v = Lerp(vi, vj, dd[i] / (dd[i] - dd[j])); fl.Add(v); bl.Add(v); }
                    }
                    if (fl.Count >= 3) f.Add(new CPoly(fl.ToArray(), p.N, p.W));
                    if (bl.Count >= 3) b.Add(new CPoly(bl.ToArray(), p.N, p.W));
                    break;
            }
        }

        sealed class Bsp
        {
            Vector3d _n; double _w; bool _has;
            Bsp _front, _back;
            List<CPoly> _polys = new List<CPoly>();
            readonly double _eps;
            public Bsp(List<CPoly> polys, double eps) { _eps = eps; if (polys != null) Build(polys); }

            public void Build(List<CPoly> polys)
            {
                if (polys.Count == 0) return;
                if (!_has) { _n = polys[0].N; _w = polys[0].W; _has = true; }
                var f = new List<CPoly>(); var b = new List<CPoly>();
                foreach (var p in polys) SplitPoly(_n, _w, p, _eps, _polys, _polys, f, b);
                if (f.Count > 0) { _front ??= new Bsp(null, _eps); _front.Build(f); }
                if (b.Count > 0) { _back ??= new Bsp(null, _eps); _back.Build(b); }
            }

            public List<CPoly> ClipPolygons(List<CPoly> polys)
            {
                if (!_has) return new List<CPoly>(polys);
                var f = new List<CPoly>(); var b = new List<CPoly>();
                foreach (var p in polys) SplitPoly(_n, _w, p, _eps, f, b, f, b);
                f = _front != null ? _front.ClipPolygons(f) : f;
                b = _back != null ? _back.ClipPolygons(b) : new List<CPoly>();
                f.AddRange(b);
                return f;
            }

            public void ClipTo(Bsp other)
            {
                _polys = other.ClipPolygons(_polys);
                _front?.ClipTo(other);
                _back?.ClipTo(other);
            }

            public void Invert()
            {
                for (int i = 0; i < _polys.Count; i++) _polys[i] = _polys[i].Flipped();
                _n = -_n; _w = -_w;
                _front?.Invert(); _back?.Invert();
                (_front, _back) = (_back, _front);
            }

            public List<CPoly> All()
            {
                var r = new List<CPoly>(_polys);
                if (_front != null) r.AddRange(_front.All());
                if (_back != null) r.AddRange(_back.All());
                return r;
            }
        }

        static List<CPoly> ToCPolys(Brep b)
        {
            var r = new List<CPoly>();
            foreach (var face in b.FaceList)
            {
                var n = face.EffectiveNormal;
                var tris = Triangulate(face.Rings, n, out var pts);
                foreach (var t in tris)
                {
                    var v = new[] { pts[t[0]], pts[t[1]], pts[t[2]] };
                    var tn = UnitNormal(v);
                    if (!tn.IsValid || tn.IsZero) continue;
                    r.Add(new CPoly(v, tn, tn * (Vector3d)v[0]));
                }
            }
            return r;
        }

        /// <summary>Union (0), difference a−b (1) or intersection (2) of two closed polyhedra by BSP clipping; the polygons of the result.</summary>
        static List<List<Point3d>> Csg(List<CPoly> pa, List<CPoly> pb, int op, double eps)
        {
            List<CPoly> result = null;
            void Run()
            {
                var a = new Bsp(pa, eps); var b = new Bsp(pb, eps);
                switch (op)
                {
                    case 0:
                        a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert(); a.Build(b.All());
                        result = a.All(); break;
                    case 1:
                        a.Invert(); a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert(); a.Build(b.All()); a.Invert();
                        result = a.All(); break;
                    default:
                        a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a); a.Build(b.All()); a.Invert();
                        result = a.All(); break;
                }
            }
            // the trees recurse once per splitting plane: run on a thread with a large stack
            var th = new Thread(Run, 256 * 1024 * 1024);
            th.Start(); th.Join();
            return result.Select(p => p.V.ToList()).ToList();
        }

        /// <summary>Boolean of two solids as breps (one per connected lump), or an empty list when nothing is left.</summary>
        public static List<Brep> Boolean(Brep a, Brep b, int op, double tol)
        {
            double eps = BoolEps(tol);
            var polys = Csg(ToCPolys(a), ToCPolys(b), op, eps);
            var brep = BrepFromPolygons(polys, eps * 10);
            if (brep == null) return new List<Brep>();
            foreach (var f in brep.FaceList)   // a face lying on an input face keeps that face's plane, as Rhino keeps the surface
            {
                var src = a.FaceList.Concat(b.FaceList).FirstOrDefault(s => s.EffectiveNormal * f.EffectiveNormal > 1 - 1e-9 && Math.Abs(s.Frame.DistanceTo(f.Rings[0][0])) <= eps * 10);
                if (src != null) { f.Frame = src.Frame; f.Rev = src.Rev; }
            }
            return brep.Lumps();
        }

        public static double BoolEps(double tol) => Math.Min(1e-3, Math.Max(1e-7, (tol > 0 ? tol : 0.01) * 1e-3));

        // ================= merging polygons back into faces =================
        /// <summary>Groups polygons by plane and merges each group into faces with holes.</summary>
        public static Brep BrepFromPolygons(List<List<Point3d>> polys, double eps)
        {
            var groups = new List<(Vector3d n, double w, List<List<Point3d>> polys)>();
            foreach (var p0 in polys)
            {
                var p = OpenLoop(p0, eps * 0.01);
                if (p.Count < 3) continue;
                var nn = Newell(p);
                double area2 = nn.Length;
                var n = nn; if (!n.Unitize()) continue;
                if (area2 * 0.5 <= eps * eps) continue;
                double w = n * (Vector3d)Centroid(p);
                int gi = -1;
                for (int g = 0; g < groups.Count; g++)
                    if (groups[g].n * n > 1 - 1e-9 && Math.Abs(groups[g].w - w) <= eps) { gi = g; break; }
                if (gi < 0) { groups.Add((n, w, new List<List<Point3d>>())); gi = groups.Count - 1; }
                groups[gi].polys.Add(p);
            }
            if (groups.Count == 0) return null;
            var welder = new PointWelder(eps);
            var brep = new Brep();
            // A plane's further pieces go after the first piece of every plane: a face that survives keeps its index.
            var later = new List<(List<List<Point3d>> loops, Vector3d n)>();
            foreach (var g in groups)
            {
                var faces = MergeCoplanar(g.polys, g.n, welder, eps);
                for (int i = 0; i < faces.Count; i++)
                    if (i == 0) brep.AddFace(new BrepFace(faces[i], g.n)); else later.Add((faces[i], g.n));
            }
            foreach (var (loops, n) in later) brep.AddFace(new BrepFace(loops, n));
            return brep.FaceList.Count > 0 ? brep : null;
        }

        /// <summary>Union of coplanar polygons (all counter-clockwise about n): faces as loops, outer first.</summary>
        public static List<List<List<Point3d>>> MergeCoplanar(List<List<Point3d>> polys, Vector3d n, PointWelder welder, double eps)
        {
            var ids = new List<List<int>>();
            var inGroup = new HashSet<int>();
            foreach (var p in polys)
            {
                var l = new List<int>();
                foreach (var q in p) { int k = welder.Add(q); if (l.Count == 0 || l[l.Count - 1] != k) l.Add(k); }
                while (l.Count > 1 && l[0] == l[l.Count - 1]) l.RemoveAt(l.Count - 1);
                if (l.Count < 3) continue;
                ids.Add(l);
                foreach (int k in l) inGroup.Add(k);
            }
            var verts = inGroup.ToList();
            var P = welder.Points;
            var count = new Dictionary<(int, int), int>();
            void AddEdge(int a, int b) { count[(a, b)] = (count.TryGetValue((a, b), out int c) ? c : 0) + 1; }
            foreach (var l in ids)
                for (int i = 0; i < l.Count; i++)
                {
                    int a = l[i], b = l[(i + 1) % l.Count];
                    var pa = P[a]; var pb = P[b]; var ab = pb - pa; double len2 = ab * ab;
                    var on = new List<(double t, int v)>();
                    double minx = Math.Min(pa.X, pb.X) - eps, maxx = Math.Max(pa.X, pb.X) + eps;
                    double miny = Math.Min(pa.Y, pb.Y) - eps, maxy = Math.Max(pa.Y, pb.Y) + eps;
                    double minz = Math.Min(pa.Z, pb.Z) - eps, maxz = Math.Max(pa.Z, pb.Z) + eps;
                    foreach (int v in verts)
                    {
                        if (v == a || v == b) continue;
                        var pv = P[v];
                        if (pv.X < minx || pv.X > maxx || pv.Y < miny || pv.Y > maxy || pv.Z < minz || pv.Z > maxz) continue;
                        double t = ((pv - pa) * ab) / len2;
                        if (t <= 0 || t >= 1) continue;
                        if ((pa + t * ab).DistanceTo(pv) <= eps) on.Add((t, v));
                    }
                    if (on.Count == 0) { AddEdge(a, b); continue; }
                    on.Sort((x, y) => x.t.CompareTo(y.t));
                    int prev = a;
                    foreach (var (_, v) in on) { if (v != prev) AddEdge(prev, v); prev = v; }
                    if (prev != b) AddEdge(prev, b);
                }
            var bnd = new List<(int a, int b)>();
            foreach (var kv in count)
            {
                var (a, b) = kv.Key;
                int back = count.TryGetValue((b, a), out int c) ? c : 0;
                for (int k = 0; k < kv.Value - back; k++) bnd.Add((a, b));
            }
            var loops = TraceLoops(bnd, P, n);
            var outers = new List<List<Point3d>>(); var holes = new List<List<Point3d>>();
            foreach (var lp in loops)
            {
                var pts = RemoveCollinear(lp.Select(i => P[i]).ToList(), eps);
                if (pts.Count < 3) continue;
                double a = SignedArea(pts, n);
                if (Math.Abs(a) <= eps * eps) continue;
                (a > 0 ? outers : holes).Add(pts);
            }
            var res = outers.Select(o => new List<List<Point3d>> { o }).ToList();
            if (res.Count == 0) return res;
            var pl = new Plane(outers[0][0], n);
            var outer2 = outers.Select(o => new List<(double x, double y)[]> { o.Select(q => To2(pl, q)).ToArray() }).ToList();
            foreach (var h in holes)
            {
                int best = -1; double bestA = double.MaxValue;
                for (int o = 0; o < outers.Count; o++)
                {
                    bool inside = false;
                    foreach (var q in h)
                    {
                        var (x, y) = To2(pl, q);
                        int r = PointInLoops(outer2[o], x, y, eps);
                        if (r == 0) continue;
                        inside = r > 0; break;
                    }
                    double ar = SignedArea(outers[o], n);
                    if (inside && ar < bestA) { bestA = ar; best = o; }
                }
                if (best >= 0) res[best].Add(h);
            }
            return res;
        }

        /// <summary>Chains boundary edges into loops; at a vertex with several ways on, takes the leftmost turn so touching regions stay apart.</summary>
        static List<List<int>> TraceLoops(List<(int a, int b)> edges, List<Point3d> P, Vector3d n)
        {
            var outgoing = new Dictionary<int, List<int>>();
            for (int i = 0; i < edges.Count; i++)
            {
                if (!outgoing.TryGetValue(edges[i].a, out var l)) outgoing[edges[i].a] = l = new List<int>();
                l.Add(i);
            }
            var used = new bool[edges.Count];
            var res = new List<List<int>>();
            for (int s = 0; s < edges.Count; s++)
            {
                if (used[s]) continue;
                var loop = new List<int>();
                int e = s;
                int guard = 0;
                while (e >= 0 && !used[e] && guard++ < edges.Count + 5)
                {
                    used[e] = true;
                    loop.Add(edges[e].a);
                    int v = edges[e].b;
                    if (v == edges[s].a) break;
                    var din = P[v] - P[edges[e].a];
                    int next = -1; double bestTurn = double.NegativeInfinity;
                    if (outgoing.TryGetValue(v, out var cands))
                        foreach (int c in cands)
                        {
                            if (used[c]) continue;
                            var dout = P[edges[c].b] - P[v];
                            double turn = Math.Atan2(Vector3d.CrossProduct(din, dout) * n, din * dout);
                            if (turn > bestTurn) { bestTurn = turn; next = c; }
                        }
                    e = next;
                }
                if (loop.Count >= 3) res.Add(loop);
            }
            return res;
        }

        // ================= cutting fragments by cutter faces =================
        /// <summary>A planar cutter face (with holes), or a whole plane.</summary>
        internal sealed class CutFace
        {
            public Plane Pl; public Vector3d N; public double W; public bool Infinite;
            public List<(double x, double y)[]> Loops2; public BoundingBox Box;
            public CutFace(Plane pl) { Pl = pl; N = pl.ZAxis; N.Unitize(); W = N * (Vector3d)pl.Origin; Infinite = true; }
            public CutFace(List<List<Point3d>> loops, Vector3d n)
            {
                N = n; N.Unitize();
                Pl = new Plane(loops[0][0], N);
                W = N * (Vector3d)loops[0][0];
                Loops2 = loops.Select(l => l.Select(p => To2(Pl, p)).ToArray()).ToList();
                Box = new BoundingBox(loops.SelectMany(l => l));
            }
            public bool Contains(Point3d p, double eps)
            {
                if (Math.Abs(N * (Vector3d)p - W) > eps) return false;
                if (Infinite) return true;
                var (x, y) = To2(Pl, p);
                return PointInLoops(Loops2, x, y, eps) >= 0;
            }
            /// <summary>Does the segment a-b (lying in the plane) meet the face?</summary>
            public bool SegmentHits(Point3d a, Point3d b, double eps)
            {
                if (Infinite) return true;
                var pa = To2(Pl, a); var pb = To2(Pl, b);
                if (PointInLoops(Loops2, pa.x, pa.y, eps) >= 0 || PointInLoops(Loops2, pb.x, pb.y, eps) >= 0) return true;
                foreach (var l in Loops2)
                    for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
                        if (SegsTouch(pa, pb, l[j], l[i], eps)) return true;
                return false;
            }
        }

        static bool SegsTouch((double x, double y) p, (double x, double y) q, (double x, double y) a, (double x, double y) b, double eps)
        {
            if (SegsCross(p, q, a, b)) return true;
            return SegDist2(a.x, a.y, p.x, p.y, q.x, q.y) <= eps || SegDist2(b.x, b.y, p.x, p.y, q.x, q.y) <= eps;
        }

        /// <summary>Cuts every fragment by each cutter face whose plane crosses it where the face actually is.</summary>
        public static List<Frag> CutFrags(List<Frag> frags, List<CutFace> cutters, double eps, out int splits)
        {
            var cur = frags;
            splits = 0;
            for (int ci = 0; ci < cutters.Count; ci++)
            {
                var c = cutters[ci];
                var next = new List<Frag>(cur.Count);
                foreach (var f in cur)
                {
                    if (!c.Infinite)
                    {
                        var fb = f.Box; var cb = c.Box;
                        if (fb.Max.X < cb.Min.X - eps || fb.Min.X > cb.Max.X + eps || fb.Max.Y < cb.Min.Y - eps || fb.Min.Y > cb.Max.Y + eps || fb.Max.Z < cb.Min.Z - eps || fb.Min.Z > cb.Max.Z + eps) { next.Add(f); continue; }
                        // where does the plane cross this fragment?
                        var cross = new List<Point3d>();
                        for (int i = 0; i < f.P.Count; i++)
                        {
                            var a = f.P[i]; var b = f.P[(i + 1) % f.P.Count];
                            double da = c.N * (Vector3d)a - c.W, db = c.N * (Vector3d)b - c.W;
                            if (Math.Abs(da) <= eps) cross.Add(a);
                            else if ((da > eps && db < -eps) || (da < -eps && db > eps)) cross.Add(Lerp(a, b, da / (da - db)));
                        }
                        if (cross.Count < 2) { next.Add(f); continue; }
                        Point3d s0 = cross[0], s1 = cross[0]; double far = -1;
                        foreach (var q in cross) { double d = q.DistanceTo(cross[0]); if (d > far) { far = d; s1 = q; } }
                        if (!c.SegmentHits(s0, s1, eps)) { next.Add(f); continue; }
                    }
                    int r = SplitConvex(f, c.N, c.W, eps, new ETag(1, f.Face, ci, 0), out var fr, out var bk);
                    if (r == 2) { next.Add(fr); next.Add(bk); splits++; } else next.Add(f);
                }
                cur = next;
            }
            return cur;
        }

        /// <summary>Groups fragments into connected pieces: neighbours across a shared edge stay together unless that edge lies on a cutter.</summary>
        public static List<List<int>> FragComponents(List<Frag> frags, List<CutFace> cutters, double eps)
        {
            var parent = Enumerable.Range(0, frags.Count).ToArray();
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            var byTag = new Dictionary<(int, int, int, int), List<(int f, Point3d a, Point3d b)>>();
            for (int i = 0; i < frags.Count; i++)
            {
                var f = frags[i];
                for (int k = 0; k < f.P.Count; k++)
                {
                    var t = f.T[k];
                    var key = (t.Kind, t.A, t.B, t.C);
                    if (!byTag.TryGetValue(key, out var l)) byTag[key] = l = new List<(int, Point3d, Point3d)>();
                    l.Add((i, f.P[k], f.P[(k + 1) % f.P.Count]));
                }
            }
            bool Covered(Point3d p) { foreach (var c in cutters) if (c.Contains(p, eps)) return true; return false; }
            foreach (var l in byTag.Values)
            {
                if (l.Count < 2) continue;
                var o = l[0].a; var dir = l[0].b - l[0].a; if (!dir.Unitize()) continue;
                for (int x = 0; x < l.Count; x++)
                    for (int y = x + 1; y < l.Count; y++)
                    {
                        if (l[x].f == l[y].f || Find(l[x].f) == Find(l[y].f)) continue;
                        double a0 = (l[x].a - o) * dir, a1 = (l[x].b - o) * dir, b0 = (l[y].a - o) * dir, b1 = (l[y].b - o) * dir;
                        double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1)), hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
                        if (hi - lo <= eps) continue;
                        bool connected = false;
                        foreach (double s in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 })
                            if (!Covered(o + (lo + s * (hi - lo)) * dir)) { connected = true; break; }
                        if (connected) parent[Find(l[x].f)] = Find(l[y].f);
                    }
            }
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < frags.Count; i++) { int r = Find(i); if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>(); g.Add(i); }
            return groups.Values.ToList();
        }

        /// <summary>The brep's faces as tagged triangles (edges of the brep keyed by topology vertices, diagonals by face).</summary>
        public static List<Frag> BrepFrags(Brep b)
        {
            var topo = b.T;
            var res = new List<Frag>();
            for (int fi = 0; fi < b.FaceList.Count; fi++)
            {
                var face = b.FaceList[fi];
                var loops = new List<List<Point3d>>(); var ids = new List<int>();
                foreach (var lv in topo.FaceLoops[fi]) { loops.Add(lv.Select(v => topo.Verts[v]).ToList()); ids.AddRange(lv); }
                var tris = Triangulate(loops, face.EffectiveNormal, out var pts);
                var ring = new HashSet<(int, int)>();
                int off = 0;
                foreach (var lv in topo.FaceLoops[fi]) { for (int i = 0; i < lv.Count; i++) ring.Add((off + i, off + (i + 1) % lv.Count)); off += lv.Count; }
                foreach (var t in tris)
                {
                    var p = new List<Point3d>(); var tg = new List<ETag>();
                    for (int k = 0; k < 3; k++)
                    {
                        int i = t[k], j = t[(k + 1) % 3];
                        p.Add(pts[i]);
                        if (ring.Contains((i, j)) || ring.Contains((j, i))) { int va = ids[i], vb = ids[j]; tg.Add(new ETag(0, Math.Min(va, vb), Math.Max(va, vb), 0)); }
                        else tg.Add(new ETag(2, fi, Math.Min(i, j), Math.Max(i, j)));
                    }
                    res.Add(new Frag(p, tg, fi));
                }
            }
            return res;
        }

        /// <summary>The mesh's faces as tagged convex polygons (planar convex quads kept, other quads split).</summary>
        public static List<Frag> MeshFrags(Mesh m)
        {
            var topo = Collections.MeshTopologyEdgeList.Build(m);
            var res = new List<Frag>();
            ETag Edge(int i, int j) { int a = topo.VertToTopo[i], b = topo.VertToTopo[j]; return new ETag(0, Math.Min(a, b), Math.Max(a, b), 0); }
            double size = Math.Max(1e-9, Size(m.V));
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var f = m.F[fi];
                if (f.IsQuad)
                {
                    var q = new List<Point3d> { m.V[f.A], m.V[f.B], m.V[f.C], m.V[f.D] };
                    if (IsPlanar(q, size * 1e-10) && IsConvex(q))
                    { res.Add(new Frag(q, new List<ETag> { Edge(f.A, f.B), Edge(f.B, f.C), Edge(f.C, f.D), Edge(f.D, f.A) }, fi)); continue; }
                    var diag = new ETag(2, fi, 0, 2);
                    res.Add(new Frag(new List<Point3d> { m.V[f.A], m.V[f.B], m.V[f.C] }, new List<ETag> { Edge(f.A, f.B), Edge(f.B, f.C), diag }, fi));
                    res.Add(new Frag(new List<Point3d> { m.V[f.A], m.V[f.C], m.V[f.D] }, new List<ETag> { diag, Edge(f.C, f.D), Edge(f.D, f.A) }, fi));
                }
                else res.Add(new Frag(new List<Point3d> { m.V[f.A], m.V[f.B], m.V[f.C] }, new List<ETag> { Edge(f.A, f.B), Edge(f.B, f.C), Edge(f.C, f.A) }, fi));
            }
            return res;
        }

        static bool IsConvex(List<Point3d> q)
        {
            var n = Newell(q);
            for (int i = 0; i < q.Count; i++)
            {
                var a = q[i]; var b = q[(i + 1) % q.Count]; var c = q[(i + 2) % q.Count];
                if (Vector3d.CrossProduct(b - a, c - b) * n <= 0) return false;
            }
            return true;
        }

        public static List<CutFace> CutFacesOf(Brep b) => b.FaceList.Select(f => new CutFace(f.Rings, f.EffectiveNormal)).ToList();

        public static List<CutFace> CutFacesOf(Mesh m)
        {
            var r = new List<CutFace>();
            foreach (var f in MeshFrags(m))
            {
                var n = UnitNormal(f.P);
                if (n.IsValid && !n.IsZero) r.Add(new CutFace(new List<List<Point3d>> { f.P }, n));
            }
            return r;
        }

        /// <summary>Connected pieces of the mesh after cutting it along the cutter faces; null when nothing is cut apart.</summary>
        public static Mesh[] SplitMesh(Mesh m, List<CutFace> cutters, double eps)
        {
            var frags = CutFrags(MeshFrags(m), cutters, eps, out _);
            var comps = FragComponents(frags, cutters, eps);
            if (comps.Count <= FragComponents(frags, new List<CutFace>(), eps).Count) return null;   // nothing was cut apart
            var res = new List<Mesh>();
            foreach (var comp in comps)
            {
                var part = new Mesh();
                foreach (int i in comp)
                {
                    var p = frags[i].P; int off = part.V.Count;
                    part.V.AddRange(p);
                    if (p.Count == 3) part.F.Add(new MeshFace(off, off + 1, off + 2));
                    else if (p.Count == 4) part.F.Add(new MeshFace(off, off + 1, off + 2, off + 3));
                    else for (int k = 1; k + 1 < p.Count; k++) part.F.Add(new MeshFace(off, off + k, off + k + 1));
                }
                part.WeldExact();
                res.Add(part);
            }
            return res.ToArray();
        }

        /// <summary>Rebuilds faces from fragments, merging those of the same original face.</summary>
        public static Brep BrepFromFrags(Brep src, List<Frag> frags, IEnumerable<int> which, double eps)
        {
            var byFace = new Dictionary<int, List<List<Point3d>>>();
            foreach (int i in which)
            {
                if (!byFace.TryGetValue(frags[i].Face, out var l)) byFace[frags[i].Face] = l = new List<List<Point3d>>();
                l.Add(frags[i].P);
            }
            var welder = new PointWelder(eps);
            var brep = new Brep();
            foreach (var kv in byFace.OrderBy(k => k.Key))
            {
                var sf = src.FaceList[kv.Key];
                foreach (var loops in MergeCoplanar(kv.Value, sf.EffectiveNormal, welder, eps))
                    brep.AddFace(sf.WithLoops(loops));
            }
            return brep.FaceList.Count > 0 ? brep : null;
        }
    }
}
