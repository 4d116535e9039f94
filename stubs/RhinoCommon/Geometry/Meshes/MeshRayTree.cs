// Stand-in for RhinoCommon's mesh ray queries: a bounding-volume tree over the mesh triangles (not part of RhinoCommon).
namespace Rhino.Geometry
{
    internal sealed class MeshRayTree
    {
        readonly Point3d[] _a, _b, _c; readonly int[] _face;
        readonly List<(BoundingBox box, int left, int right, int start, int count)> _nodes = new List<(BoundingBox, int, int, int, int)>();
        readonly int[] _order;
        public readonly int VertexCount, FaceCount;

        public MeshRayTree(Mesh m)
        {
            VertexCount = m.V.Count; FaceCount = m.F.Count;
            var a = new List<Point3d>(); var b = new List<Point3d>(); var c = new List<Point3d>(); var f = new List<int>();
            for (int i = 0; i < m.F.Count; i++)
            {
                var mf = m.F[i];
                a.Add(m.V[mf.A]); b.Add(m.V[mf.B]); c.Add(m.V[mf.C]); f.Add(i);
                if (mf.IsQuad) { a.Add(m.V[mf.A]); b.Add(m.V[mf.C]); c.Add(m.V[mf.D]); f.Add(i); }
            }
            _a = a.ToArray(); _b = b.ToArray(); _c = c.ToArray(); _face = f.ToArray();
            _order = Enumerable.Range(0, _a.Length).ToArray();
            if (_a.Length == 0) return;
            // The triangles in Z-order (Morton code) of their centres, at one scale on every axis: halving a run of them halves a region of space.
            var centres = _order.Select(Centre).ToArray();
            var lo = new Point3d(centres.Min(p => p.X), centres.Min(p => p.Y), centres.Min(p => p.Z));
            double size = Math.Max(centres.Max(p => p.X) - lo.X, Math.Max(centres.Max(p => p.Y) - lo.Y, centres.Max(p => p.Z) - lo.Z));
            double s = size > 0 ? 2097151 / size : 0;
            var keys = centres.Select(p => Spread((long)((p.X - lo.X) * s)) | Spread((long)((p.Y - lo.Y) * s)) << 1 | Spread((long)((p.Z - lo.Z) * s)) << 2).ToArray();
            Array.Sort(keys, _order);
            Build(0, _a.Length);
        }

        // The low 21 bits of v, each followed by two zero bits.
        static long Spread(long v)
        {
            v &= 0x1fffff;
            v = (v | v << 32) & 0x1f00000000ffff;
            v = (v | v << 16) & 0x1f0000ff0000ff;
            v = (v | v << 8) & 0x100f00f00f00f00f;
            v = (v | v << 4) & 0x10c30c30c30c30c3;
            return (v | v << 2) & 0x1249249249249249;
        }

        BoundingBox TriBox(int t)
        {
            Point3d a = _a[t], b = _b[t], c = _c[t];
            return new BoundingBox(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z)),
                Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z)));
        }

        // Halves the run of triangles (in Z-order); a leaf boxes its triangles and a node takes its children's boxes.
        int Build(int start, int count)
        {
            var box = BoundingBox.Empty;
            if (count <= 4) for (int i = start; i < start + count; i++) box = BoundingBox.Union(box, TriBox(_order[i]));
            int id = _nodes.Count;
            _nodes.Add((box, -1, -1, start, count));
            if (count <= 4) return id;
            int half = count / 2;
            int l = Build(start, half), r = Build(start + half, count - half);
            _nodes[id] = (BoundingBox.Union(_nodes[l].box, _nodes[r].box), l, r, start, count);
            return id;
        }

        Point3d Centre(int t) => new Point3d((_a[t].X + _b[t].X + _c[t].X) / 3, (_a[t].Y + _b[t].Y + _c[t].Y) / 3, (_a[t].Z + _b[t].Z + _c[t].Z) / 3);

        static bool Slab(BoundingBox b, Point3d o, Vector3d d, double tmax)
        {
            double t0 = 0, t1 = tmax;
            for (int k = 0; k < 3; k++)
            {
                double oo = k == 0 ? o.X : k == 1 ? o.Y : o.Z, dd = k == 0 ? d.X : k == 1 ? d.Y : d.Z;
                double lo = k == 0 ? b.Min.X : k == 1 ? b.Min.Y : b.Min.Z, hi = k == 0 ? b.Max.X : k == 1 ? b.Max.Y : b.Max.Z;
                double pad = 1e-9 * (Math.Abs(lo) + Math.Abs(hi) + 1);
                lo -= pad; hi += pad;
                if (Math.Abs(dd) < 1e-300) { if (oo < lo || oo > hi) return false; continue; }
                double a = (lo - oo) / dd, c = (hi - oo) / dd;
                if (a > c) (a, c) = (c, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, c);
                if (t0 > t1) return false;
            }
            return true;
        }

        /// <summary>Every hit with t ≥ 0 (parameter along the ray direction, two-sided).</summary>
        public void AllHits(Point3d o, Vector3d d, List<(double t, int face)> hits)
        {
            if (_nodes.Count == 0) return;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = _nodes[stack.Pop()];
                if (!Slab(n.box, o, d, double.MaxValue)) continue;
                if (n.left < 0)
                {
                    for (int i = n.start; i < n.start + n.count; i++)
                    {
                        int t = _order[i];
                        double h = Poly.RayTriangle(o, d, _a[t], _b[t], _c[t]);
                        if (h >= 0) hits.Add((h, _face[t]));
                    }
                    continue;
                }
                stack.Push(n.left); stack.Push(n.right);
            }
        }

        static double BoxDistance(BoundingBox b, Point3d p)
        {
            double dx = Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X));
            double dy = Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
            double dz = Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Nearest point on the triangles: face index, the point and its barycentric weights in that triangle (corner order a, b, c of the face's first or second triangle).</summary>
        public int Closest(Point3d p, out Point3d best, out double bestD, out int tri)
        {
            best = Point3d.Unset; bestD = double.MaxValue; tri = -1;
            if (_nodes.Count == 0) return -1;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = _nodes[stack.Pop()];
                if (BoxDistance(n.box, p) >= bestD) continue;
                if (n.left < 0)
                {
                    for (int i = n.start; i < n.start + n.count; i++)
                    {
                        int t = _order[i];
                        var q = Poly.ClosestPointOnTriangle(p, _a[t], _b[t], _c[t], out _, out _, out _);
                        double d = q.DistanceTo(p);
                        if (d < bestD) { bestD = d; best = q; tri = t; }
                    }
                    continue;
                }
                var l = _nodes[n.left]; var r = _nodes[n.right];
                if (BoxDistance(l.box, p) < BoxDistance(r.box, p)) { stack.Push(n.right); stack.Push(n.left); }
                else { stack.Push(n.left); stack.Push(n.right); }
            }
            return tri < 0 ? -1 : _face[tri];
        }

        /// <summary>Whether triangle t is the second half (A, C, D) of a quad.</summary>
        public bool IsSecondHalf(int t) => t > 0 && _face[t - 1] == _face[t];

        /// <summary>Nearest hit with t ≥ 0, or -1.</summary>
        public double First(Point3d o, Vector3d d, out int face)
        {
            face = -1;
            double best = double.MaxValue;
            if (_nodes.Count == 0) return -1;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = _nodes[stack.Pop()];
                if (!Slab(n.box, o, d, best)) continue;
                if (n.left < 0)
                {
                    for (int i = n.start; i < n.start + n.count; i++)
                    {
                        int t = _order[i];
                        double h = Poly.RayTriangle(o, d, _a[t], _b[t], _c[t]);
                        if (h >= 0 && h < best) { best = h; face = _face[t]; }
                    }
                    continue;
                }
                stack.Push(n.left); stack.Push(n.right);
            }
            return face < 0 ? -1 : best;
        }
    }

    public partial class Mesh
    {
        MeshRayTree _rayTree;
        int _rayVersion = -1;
        internal int Version;
        internal void Touch() => Version++;

        /// <summary>The triangle tree for ray queries, rebuilt when the mesh changed.</summary>
        internal MeshRayTree RayTree
        {
            get
            {
                if (_rayTree == null || _rayVersion != Version || _rayTree.VertexCount != V.Count || _rayTree.FaceCount != F.Count)
                { _rayTree = new MeshRayTree(this); _rayVersion = Version; }
                return _rayTree;
            }
        }
    }
}
