// Stand-in for RhinoCommon: Rhino.Geometry.Brep as a polyhedron (planar polygon faces with holes; edges and vertices from shared face boundaries).
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }

    public partial class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new List<BrepFace>();
        BrepTopo _topo;

        public Brep() { }

        internal BrepTopo T => _topo ??= BrepTopo.Build(this);
        internal void Changed()
        {
            _topo = null;
            for (int i = 0; i < FaceList.Count; i++) { FaceList[i].Owner = this; FaceList[i].Index = i; }
        }
        internal void AddFace(BrepFace f) { f.Owner = this; f.Index = FaceList.Count; FaceList.Add(f); _topo = null; }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public BrepVertexList Vertices => new BrepVertexList(this);
        public BrepLoopList Loops => new BrepLoopList(this);

        public override ObjectType ObjectType => ObjectType.Brep;
        /// <summary>
        /// A brep counts as valid in this stub when it has at least one face and each face's outer
        /// ring has three or more points, whereas RhinoCommon's IsValid also checks the brep's
        /// topology and geometry.
        /// </summary>
        public override bool IsValid => FaceList.Count > 0 && FaceList.All(f => f.Rings.Count > 0 && f.Rings[0].Count >= 3);

        protected override GeometryBase DuplicateShallowCore() => DuplicateBrep();
        public Brep DuplicateBrep()
        {
            var b = new Brep();
            foreach (var f in FaceList) b.FaceList.Add(f.Copy());
            b.Changed();
            return b;
        }

        protected override bool TransformCore(Transform xform)
        {
            foreach (var f in FaceList) f.ApplyTransform(xform);
            Changed();
            return true;
        }

        protected override BoundingBox BoundingBoxCore()
        {
            var pts = FaceList.SelectMany(f => f.Rings.SelectMany(l => l)).ToList();
            return pts.Count == 0 ? BoundingBox.Empty : new BoundingBox(pts);
        }

        internal double Size => Math.Max(1e-9, BoundingBoxCore().Diagonal.Length);

        /// <summary>Adds copies of the other brep's faces (no joining).</summary>
        public void Append(Brep other)
        {
            if (other == null) return;
            foreach (var f in other.FaceList) FaceList.Add(f.Copy());
            Changed();
        }

        /// <summary>Reverses every face (toggles OrientationIsReversed, as Rhino's Flip does).</summary>
        public void Flip()
        {
            foreach (var f in FaceList) f.ToggleReversed();
            Changed();
        }

        /// <summary>Closed: every edge has exactly two faces.</summary>
        public bool IsSolid => FaceList.Count > 0 && T.EdgeUses.All(u => u.Count == 2);

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                double v = VolumeMassProperties.SignedVolume(this);
                return v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;
            }
        }

        public double GetVolume() => Math.Abs(VolumeMassProperties.SignedVolume(this));

        /// <summary>Faces connected through shared edges, each as its own brep.</summary>
        internal List<Brep> Lumps()
        {
            var t = T;
            var parent = Enumerable.Range(0, FaceList.Count).ToArray();
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            foreach (var uses in t.EdgeUses)
                for (int k = 1; k < uses.Count; k++) parent[Find(uses[k].face)] = Find(uses[0].face);
            var groups = new Dictionary<int, Brep>();
            for (int i = 0; i < FaceList.Count; i++)
            {
                int r = Find(i);
                if (!groups.TryGetValue(r, out var b)) groups[r] = b = new Brep();
                b.FaceList.Add(FaceList[i].Copy());
            }
            foreach (var b in groups.Values) b.Changed();
            return groups.Values.ToList();
        }

        // ---------- edges as curves ----------
        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
        public Curve[] DuplicateEdgeCurves(bool nakedOnly)
        {
            var t = T; var r = new List<Curve>();
            for (int e = 0; e < t.EdgeVerts.Count; e++)
                if (!nakedOnly || t.EdgeUses[e].Count == 1) r.Add(new LineCurve(t.Verts[t.EdgeVerts[e].a], t.Verts[t.EdgeVerts[e].b]));
            return r.ToArray();
        }

        /// <summary>Naked edges (on outer and/or inner loops), joined into polylines.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
        {
            var t = T; var segs = new List<(int, int)>();
            for (int e = 0; e < t.EdgeVerts.Count; e++)
            {
                if (t.EdgeUses[e].Count != 1) continue;
                var u = t.EdgeUses[e][0];
                bool isOuter = u.loop == 0;
                if ((isOuter && !outer) || (!isOuter && !inner)) continue;
                var (a, b) = t.EdgeVerts[e];
                segs.Add(u.fwd ? (a, b) : (b, a));
            }
            return Poly.ChainSegments(segs).Select(ch => (Curve)new PolylineCurve(ch.Select(i => t.Verts[i]))).ToArray();
        }

        // ---------- closest point ----------
        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestPoint(testPoint, out var p, out _, out _, out _, 0, out _);
            return p;
        }

        /// <summary>
        /// In this stub ci always names the nearest face as a BrepFace component, whereas
        /// RhinoCommon can report a BrepEdge or BrepVertex when the closest point lies on one.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = 0; normal = Vector3d.Unset;
            double best = double.MaxValue;
            foreach (var f in FaceList)
            {
                var q = f.ClosestPointOnFace(testPoint);
                double d = q.DistanceTo(testPoint);
                if (d < best) { best = d; closestPoint = q; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.Index); normal = f.EffectiveNormal; f.Frame.ClosestParameter(q, out s, out t); }
            }
            if (best == double.MaxValue) return false;
            if (maximumDistance > 0 && best > maximumDistance) { closestPoint = Point3d.Unset; return false; }
            return true;
        }

    }

    /// <summary>Vertices, edges and loops of a polyhedral brep, derived from the face loops.</summary>
    internal sealed class BrepTopo
    {
        public List<Point3d> Verts = new List<Point3d>();
        public List<List<List<int>>> FaceLoops = new List<List<List<int>>>();
        public List<(int a, int b)> EdgeVerts = new List<(int, int)>();
        public List<List<(int face, int loop, bool fwd)>> EdgeUses = new List<List<(int, int, bool)>>();
        public List<List<List<int>>> LoopEdges = new List<List<List<int>>>();
        public List<BrepEdge> Edges = new List<BrepEdge>();
        public List<BrepVertex> Vertices = new List<BrepVertex>();
        public List<BrepLoop> Loops = new List<BrepLoop>();

        public static BrepTopo Build(Brep b)
        {
            var t = new BrepTopo();
            double tol = b.FaceList.Count == 0 ? 1e-9 : b.Size * 1e-9 + 1e-12;
            var w = new PointWelder(tol);
            foreach (var f in b.FaceList)
            {
                var fl = new List<List<int>>();
                foreach (var loop in f.Rings)
                {
                    var l = new List<int>();
                    foreach (var p in loop) { int k = w.Add(p); if (l.Count == 0 || l[l.Count - 1] != k) l.Add(k); }
                    while (l.Count > 1 && l[0] == l[l.Count - 1]) l.RemoveAt(l.Count - 1);
                    fl.Add(l);
                }
                t.FaceLoops.Add(fl);
            }
            t.Verts = w.Points;

            // split naked segments at vertices lying inside them (T-junctions)
            var cnt = new Dictionary<(int, int), int>();
            void Count()
            {
                cnt.Clear();
                foreach (var fl in t.FaceLoops) foreach (var l in fl)
                        for (int i = 0; i < l.Count; i++) { int a = l[i], c = l[(i + 1) % l.Count]; var k = a < c ? (a, c) : (c, a); cnt[k] = (cnt.TryGetValue(k, out int n) ? n : 0) + 1; }
            }
            Count();
            var cand = new HashSet<int>();
            foreach (var kv in cnt) if (kv.Value == 1) { cand.Add(kv.Key.Item1); cand.Add(kv.Key.Item2); }
            if (cand.Count > 0)
            {
                bool changed = false;
                var candL = cand.ToList();
                foreach (var fl in t.FaceLoops)
                    for (int li = 0; li < fl.Count; li++)
                    {
                        var l = fl[li]; var nl = new List<int>();
                        for (int i = 0; i < l.Count; i++)
                        {
                            int a = l[i], c = l[(i + 1) % l.Count];
                            nl.Add(a);
                            var k = a < c ? (a, c) : (c, a);
                            if (cnt[k] != 1) continue;
                            var pa = t.Verts[a]; var pc = t.Verts[c]; var d = pc - pa; double l2 = d * d;
                            if (l2 <= 0) continue;
                            var on = new List<(double s, int v)>();
                            foreach (int v in candL)
                            {
                                if (v == a || v == c) continue;
                                double s = ((t.Verts[v] - pa) * d) / l2;
                                if (s <= 0 || s >= 1) continue;
                                if ((pa + s * d).DistanceTo(t.Verts[v]) <= tol * 10) on.Add((s, v));
                            }
                            if (on.Count == 0) continue;
                            on.Sort((x, y) => x.s.CompareTo(y.s));
                            foreach (var (_, v) in on) nl.Add(v);
                            changed = true;
                        }
                        fl[li] = nl;
                    }
                if (changed) Count();
            }

            var lookup = new Dictionary<(int, int), int>();
            for (int fi = 0; fi < t.FaceLoops.Count; fi++)
            {
                var le = new List<List<int>>();
                for (int li = 0; li < t.FaceLoops[fi].Count; li++)
                {
                    var l = t.FaceLoops[fi][li]; var ids = new List<int>();
                    for (int i = 0; i < l.Count; i++)
                    {
                        int a = l[i], c = l[(i + 1) % l.Count];
                        if (a == c) continue;
                        var k = a < c ? (a, c) : (c, a);
                        if (!lookup.TryGetValue(k, out int e)) { e = t.EdgeVerts.Count; lookup[k] = e; t.EdgeVerts.Add(k); t.EdgeUses.Add(new List<(int, int, bool)>()); }
                        t.EdgeUses[e].Add((fi, li, a == k.Item1));
                        ids.Add(e);
                    }
                    le.Add(ids);
                }
                t.LoopEdges.Add(le);
            }
            for (int e = 0; e < t.EdgeVerts.Count; e++) t.Edges.Add(new BrepEdge(b, e, t.Verts[t.EdgeVerts[e].a], t.Verts[t.EdgeVerts[e].b]));
            for (int v = 0; v < t.Verts.Count; v++) t.Vertices.Add(new BrepVertex(b, v, t.Verts[v]));
            for (int fi = 0; fi < b.FaceList.Count; fi++)
                for (int li = 0; li < b.FaceList[fi].Rings.Count; li++) t.Loops.Add(new BrepLoop(b, fi, li));
            return t;
        }
    }
}
