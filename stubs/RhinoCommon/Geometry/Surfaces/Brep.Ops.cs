// Stand-in for RhinoCommon: Rhino.Geometry.Brep editing (join, cap, merge coplanar faces, split, trim, booleans) on polyhedra.
namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>Boundary edges walked the way their face walks them.</summary>
        internal List<(Point3d a, Point3d b)> NakedSegments()
        {
            var t = T; var r = new List<(Point3d, Point3d)>();
            for (int e = 0; e < t.EdgeVerts.Count; e++)
            {
                if (t.EdgeUses[e].Count != 1) continue;
                var (a, b) = t.EdgeVerts[e];
                r.Add(t.EdgeUses[e][0].fwd ? (t.Verts[a], t.Verts[b]) : (t.Verts[b], t.Verts[a]));
            }
            return r;
        }

        // ---------- join ----------
        /// <summary>Joins breps that share naked edges (within tolerance; vertices are snapped together); the others come back unchanged.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var list = brepsToJoin?.Where(b => b != null).Select(b => b.DuplicateBrep()).ToList();
            if (list == null || list.Count == 0) return null;
            double tol = Math.Max(tolerance, 1e-9);
            var naked = list.Select(b => b.NakedSegments()).ToList();
            var boxes = list.Select(b => { var bb = b.BoundingBoxCore(); bb.Inflate(tol); return bb; }).ToList();
            var parent = Enumerable.Range(0, list.Count).ToArray();
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                {
                    if (Find(i) == Find(j)) continue;
                    if (!Poly.BoxesOverlap(boxes[i], boxes[j])) continue;
                    if (SharesEdge(naked[i], naked[j], tol)) parent[Find(i)] = Find(j);
                }
            var groups = new Dictionary<int, List<Brep>>();
            for (int i = 0; i < list.Count; i++) { int r = Find(i); if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<Brep>(); g.Add(list[i]); }
            var res = new List<Brep>();
            foreach (var g in groups.Values.OrderBy(g => list.IndexOf(g[0])))
            {
                if (g.Count == 1) { res.Add(g[0]); continue; }
                var b = new Brep();
                foreach (var part in g) b.FaceList.AddRange(part.FaceList.Select(f => f.Copy()));
                b.SnapVertices(tol);
                b.Changed();
                b.UnifyOrientation();
                if (b.IsSolid && VolumeMassProperties.SignedVolume(b) < 0) b.Flip();
                res.Add(b);
            }
            return res.ToArray();
        }

        static bool SharesEdge(List<(Point3d a, Point3d b)> x, List<(Point3d a, Point3d b)> y, double tol)
        {
            foreach (var s in x)
                foreach (var u in y)
                {
                    if ((s.a.DistanceTo(u.b) <= tol && s.b.DistanceTo(u.a) <= tol) || (s.a.DistanceTo(u.a) <= tol && s.b.DistanceTo(u.b) <= tol)) return true;
                    // collinear overlap of positive length
                    var d = s.b - s.a; double len = d.Length; if (len <= tol) continue;
                    d /= len;
                    var la = new Line(s.a, s.b);
                    if (la.DistanceTo(u.a, false) > tol || la.DistanceTo(u.b, false) > tol) continue;
                    double t0 = (u.a - s.a) * d, t1 = (u.b - s.a) * d;
                    double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(len, Math.Max(t0, t1));
                    if (hi - lo > tol) return true;
                }
            return false;
        }

        /// <summary>Moves loop points that lie within tol of each other onto one point.</summary>
        internal void SnapVertices(double tol)
        {
            var w = new PointWelder(tol);
            foreach (var f in FaceList)
                for (int li = 0; li < f.Rings.Count; li++)
                {
                    var l = f.Rings[li];
                    for (int i = 0; i < l.Count; i++) l[i] = w.Points[w.Add(l[i])];
                    f.Rings[li] = Poly.OpenLoop(l, 0);
                }
            FaceList.RemoveAll(f => f.Rings.Count == 0 || f.Rings[0].Count < 3);
        }

        /// <summary>Turns faces (OrientationIsReversed) so that neighbours walk each shared edge in opposite directions.</summary>
        internal void UnifyOrientation()
        {
            var t = T;
            var done = new bool[FaceList.Count];
            var faceEdges = new List<int>[FaceList.Count];
            for (int f = 0; f < FaceList.Count; f++) faceEdges[f] = t.LoopEdges[f].SelectMany(x => x).ToList();
            bool flipped = false;
            for (int s = 0; s < FaceList.Count; s++)
            {
                if (done[s]) continue;
                done[s] = true;
                var q = new Queue<int>(); q.Enqueue(s);
                var flip = new bool[FaceList.Count];
                while (q.Count > 0)
                {
                    int f = q.Dequeue();
                    foreach (int e in faceEdges[f])
                    {
                        var uses = t.EdgeUses[e];
                        if (uses.Count != 2) continue;
                        var me = uses[0].face == f ? uses[0] : uses[1];
                        var other = uses[0].face == f ? uses[1] : uses[0];
                        if (done[other.face]) continue;
                        bool myFwd = me.fwd ^ flip[f];
                        flip[other.face] = other.fwd == myFwd;   // same direction: turn it
                        done[other.face] = true; q.Enqueue(other.face);
                    }
                }
                for (int f = 0; f < FaceList.Count; f++) if (flip[f]) { FaceList[f].ToggleReversed(); flipped = true; }
            }
            if (flipped) Changed();
        }

        // ---------- caps ----------
        /// <summary>Closes each planar loop of naked edges with a planar face (coplanar loops inside others become its holes); null when nothing could be capped.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var t = T;
            var segs = new List<(int, int)>();
            for (int e = 0; e < t.EdgeVerts.Count; e++)
            {
                if (t.EdgeUses[e].Count != 1) continue;
                var (a, b) = t.EdgeVerts[e];
                segs.Add(t.EdgeUses[e][0].fwd ? (b, a) : (a, b));   // a cap walks the edge the other way
            }
            if (segs.Count == 0) return null;
            double tol = Math.Max(tolerance, Size * 1e-9);
            var loops = new List<List<Point3d>>();
            foreach (var ch in Poly.ChainSegments(segs))
            {
                if (ch.Count < 4 || ch[0] != ch[ch.Count - 1]) continue;
                var l = Poly.RemoveCollinear(ch.Take(ch.Count - 1).Select(i => t.Verts[i]).ToList(), tol * 1e-3);
                if (l.Count < 3 || !Poly.IsPlanar(l, tol)) continue;
                loops.Add(l);
            }
            if (loops.Count == 0) return null;
            var res = DuplicateBrep();
            var used = new bool[loops.Count];
            int added = 0;
            for (int i = 0; i < loops.Count; i++)
            {
                if (used[i]) continue;
                var n = Poly.UnitNormal(loops[i]);
                var pl = new Plane(loops[i][0], n);
                var group = new List<List<Point3d>>();
                for (int j = i; j < loops.Count; j++)
                {
                    if (used[j]) continue;
                    var nj = Poly.UnitNormal(loops[j]);
                    if (Math.Abs(nj * n) < 1 - 1e-6 || loops[j].Any(p => Math.Abs(pl.DistanceTo(p)) > tol)) continue;
                    used[j] = true; group.Add(loops[j]);
                }
                foreach (var face in NestLoops(group, pl))
                {
                    var fn = Poly.UnitNormal(face[0]);
                    res.FaceList.Add(new BrepFace(face, fn)); added++;
                }
            }
            if (added == 0) return null;
            res.Changed();
            return res;
        }

        // ---------- coplanar faces ----------
        public bool MergeCoplanarFaces(double tolerance) => MergeCoplanarFaces(tolerance, RhinoMath.DefaultAngleTolerance);

        /// <summary>Replaces neighbouring faces that lie in one plane (and face the same way) by their union.</summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance)
        {
            var t = T;
            int n = FaceList.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            double cosTol = Math.Cos(Math.Max(angleTolerance, 1e-9));
            double tol = Math.Max(tolerance, 1e-9);
            bool Coplanar(BrepFace a, BrepFace b)
            {
                var na = a.EffectiveNormal; var nb = b.EffectiveNormal;
                if (na * nb < cosTol) return false;
                var pl = new Plane(a.Rings[0][0], na);
                return b.Rings[0].All(p => Math.Abs(pl.DistanceTo(p)) <= tol);
            }
            foreach (var uses in t.EdgeUses)
                if (uses.Count == 2 && uses[0].face != uses[1].face && Coplanar(FaceList[uses[0].face], FaceList[uses[1].face]))
                    parent[Find(uses[0].face)] = Find(uses[1].face);
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++) { int r = Find(i); if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>(); g.Add(i); }
            if (groups.Count == n) return false;
            var welder = new PointWelder(tol * 1e-3);
            var faces = new List<BrepFace>();
            foreach (var g in groups.Values.OrderBy(g => g.Min()))
            {
                if (g.Count == 1) { faces.Add(FaceList[g[0]]); continue; }
                var first = FaceList[g[0]];
                var polys = new List<List<Point3d>>();
                foreach (int fi in g)
                {
                    var f = FaceList[fi];
                    var loops = t.FaceLoops[fi].Select(l => l.Select(v => t.Verts[v]).ToList()).ToList();
                    var tris = Poly.Triangulate(loops, f.EffectiveNormal, out var pts);
                    foreach (var tr in tris) polys.Add(new List<Point3d> { pts[tr[0]], pts[tr[1]], pts[tr[2]] });
                }
                foreach (var loops in Poly.MergeCoplanar(polys, first.EffectiveNormal, welder, tol * 1e-3)) faces.Add(first.WithLoops(loops));
            }
            FaceList.Clear(); FaceList.AddRange(faces);
            Changed();
            return true;
        }

        // ---------- split and trim ----------
        /// <summary>Cuts the faces along the cutter's faces and returns the connected pieces (open); empty when the cutter does not cut it apart.</summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            if (cutter == null) return new Brep[0];
            double eps = Poly.BoolEps(intersectionTolerance);
            var cutters = Poly.CutFacesOf(cutter);
            var frags = Poly.CutFrags(Poly.BrepFrags(this), cutters, eps, out _);
            var comps = Poly.FragComponents(frags, cutters, eps);
            if (comps.Count <= Poly.FragComponents(frags, new List<Poly.CutFace>(), eps).Count) return new Brep[0];   // nothing was cut apart
            return comps.Select(c => Poly.BrepFromFrags(this, frags, c, eps * 10)).Where(b => b != null).ToArray();
        }

        /// <summary>Keeps the part behind the plane (opposite its normal), exactly; open where cut. Empty when the plane does not cut the brep.</summary>
        public Brep[] Trim(Plane cutter, double intersectionTolerance)
        {
            double eps = Poly.BoolEps(intersectionTolerance);
            var n = cutter.ZAxis; n.Unitize();
            double w = n * (Vector3d)cutter.Origin;
            var frags = Poly.BrepFrags(this);
            var keep = new List<Poly.Frag>();
            bool cut = false, dropped = false;
            foreach (var f in frags)
            {
                int r = Poly.SplitConvex(f, n, w, eps, default, out var fr, out var bk);
                if (r == 2) { keep.Add(bk); cut = true; }
                else if (r == -1) keep.Add(f);
                else if (r == 1) dropped = true;
                else if (Poly.UnitNormal(f.P) * n < 0) keep.Add(f);   // lying in the plane, facing away from the kept side: keep
                else dropped = true;
            }
            if (!cut && !dropped) return new Brep[0];
            if (keep.Count == 0) return new Brep[0];
            var b = Poly.BrepFromFrags(this, keep, Enumerable.Range(0, keep.Count), eps * 10);
            return b == null ? new Brep[0] : new[] { b };
        }

        // ---------- booleans ----------
        static List<Brep> Solids(IEnumerable<Brep> breps, out bool ok)
        {
            ok = true;
            var r = new List<Brep>();
            if (breps == null) { ok = false; return r; }
            foreach (var b in breps)
            {
                if (b == null) continue;
                if (!b.IsSolid) { ok = false; return r; }
                var c = b.DuplicateBrep(); c.MakeOutward(); r.Add(c);
            }
            return r;
        }

        static bool BoxesMeet(Brep a, Brep b, double tol)
        {
            var x = a.BoundingBoxCore(); var y = b.BoundingBoxCore();
            x.Inflate(tol);
            return Poly.BoxesOverlap(x, y);
        }

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => CreateBooleanUnion(breps, tolerance, true);

        /// <summary>Union of closed polyhedra (BSP clipping); lumps that do not touch come back as separate breps. Null when an input is not closed.</summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance, bool manifoldOnly)
        {
            // manifoldOnly is never read here; RhinoCommon uses it to leave out non-manifold
            // inputs.
            var list = Solids(breps, out bool ok);
            if (!ok || list.Count == 0) return null;
            var pending = new List<Brep>(list);
            var done = new List<Brep>();
            while (pending.Count > 0)
            {
                var cur = pending[0]; pending.RemoveAt(0);
                bool merged = true;
                while (merged)
                {
                    merged = false;
                    for (int i = 0; i < pending.Count; i++)
                    {
                        if (!BoxesMeet(cur, pending[i], tolerance)) continue;
                        var u = Poly.Boolean(cur, pending[i], 0, tolerance);
                        if (u.Count == 1) { cur = u[0]; pending.RemoveAt(i); merged = true; break; }
                    }
                }
                done.Add(cur);
            }
            foreach (var b in done) b.MakeOutward();
            return done.ToArray();
        }

        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => CreateBooleanDifference(firstSet, secondSet, tolerance, true);

        /// <summary>Each first solid minus every second solid (BSP clipping), lumps as separate breps; a first solid the cutters miss comes back unchanged. Null when an input is not closed.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance, bool manifoldOnly)
        {
            // manifoldOnly is never read here; RhinoCommon uses it to leave out non-manifold
            // inputs.
            var a = Solids(firstSet, out bool oka); var b = Solids(secondSet, out bool okb);
            if (!oka || !okb || a.Count == 0) return null;
            var res = new List<Brep>();
            foreach (var first in a)
            {
                var cur = new List<Brep> { first };
                foreach (var cutter in b)
                {
                    var next = new List<Brep>();
                    foreach (var piece in cur)
                    {
                        if (!BoxesMeet(piece, cutter, tolerance)) { next.Add(piece); continue; }
                        next.AddRange(Poly.Boolean(piece, cutter, 1, tolerance));
                    }
                    cur = next;
                }
                res.AddRange(cur);
            }
            foreach (var r in res) r.MakeOutward();
            return res.ToArray();
        }

        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanIntersection(new[] { firstBrep }, new[] { secondBrep }, tolerance);
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => CreateBooleanIntersection(firstSet, secondSet, tolerance, true);

        /// <summary>The common part of each pair of solids (BSP clipping), lumps as separate breps; empty when they do not meet. Null when an input is not closed.</summary>
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance, bool manifoldOnly)
        {
            // manifoldOnly is never read here; RhinoCommon uses it to leave out non-manifold
            // inputs.
            var a = Solids(firstSet, out bool oka); var b = Solids(secondSet, out bool okb);
            if (!oka || !okb) return null;
            var res = new List<Brep>();
            foreach (var x in a)
                foreach (var y in b)
                    if (BoxesMeet(x, y, tolerance)) res.AddRange(Poly.Boolean(x, y, 2, tolerance));
            foreach (var r in res) r.MakeOutward();
            return res.ToArray();
        }
    }
}
