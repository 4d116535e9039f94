// Stand-in for RhinoCommon: the brep, surface and mesh part of Rhino.Geometry.Intersect.Intersection (rays, projections, mesh/mesh).
namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Parameter of the first hit along the ray (distance when the direction is a unit vector); negative on a miss. Faces count from both sides.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray) => MeshRay(mesh, ray, out _);

        /// <summary>As MeshRay; also the faces hit at that parameter (the nearest first).</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            meshFaceIndices = new int[0];
            if (mesh == null || mesh.F.Count == 0 || !ray.Direction.IsValid || ray.Direction.IsZero) return -1;
            double t = mesh.RayTree.First(ray.Position, ray.Direction, out int face);
            if (t < 0) return -1;
            var hits = new List<(double t, int face)>();
            mesh.RayTree.AllHits(ray.Position, ray.Direction, hits);
            double eps = 1e-9 * Math.Max(1, t);
            meshFaceIndices = new[] { face }.Concat(hits.Where(h => Math.Abs(h.t - t) <= eps && h.face != face).Select(h => h.face).Distinct()).ToArray();
            return t;
        }


        static Mesh AsMesh(GeometryBase g) => g switch
        {
            Mesh m => m,
            Brep b => Mesh.FromBrepJoined(b),
            Extrusion e => e.GetMesh(MeshType.Any),
            Surface s => Mesh.CreateFromSurface(s),
            SubD d => Mesh.CreateFromSubD(d, 0),
            _ => null,
        };

        /// <summary>Follows the ray through reflections off the breps, surfaces and meshes; the hit points (at most maxReflections), or an empty array.</summary>
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            // Every target is turned into a mesh, and each bounce reflects off the flat facet
            // normal, so on curved breps and surfaces the hit points and new directions follow the
            // mesh approximation rather than the exact surfaces RhinoCommon shoots against.
            var meshes = (geometry ?? Enumerable.Empty<GeometryBase>()).Select(AsMesh).Where(m => m != null && m.F.Count > 0).ToList();
            var pts = new List<Point3d>();
            var o = ray.Position; var d = ray.Direction;
            if (!d.Unitize()) return pts.ToArray();
            double size = 1;
            foreach (var m in meshes) size = Math.Max(size, m.GetBoundingBox(false).Diagonal.Length);
            for (int k = 0; k < Math.Max(1, maxReflections); k++)
            {
                double best = double.MaxValue; Mesh bm = null; int bf = -1;
                foreach (var m in meshes)
                {
                    double t = m.RayTree.First(o + d * (size * 1e-9), d, out int f);
                    if (t >= 0 && t < best) { best = t; bm = m; bf = f; }
                }
                if (bm == null) break;
                var hit = o + d * (best + size * 1e-9);
                pts.Add(hit);
                var n = bm.FaceNormalD(bf);
                d = d - 2 * (d * n) * n;
                if (!d.Unitize()) break;
                o = hit;
            }
            return pts.ToArray();
        }

        /// <summary>Every place the line through each point along the direction meets the breps (both ways along the line).</summary>
        public static Point3d[] ProjectPointsToBreps(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance)
            => ProjectPointsToBrepsEx(breps, points, direction, tolerance, out _);

        /// <summary>
        /// The tolerance is ignored, and breps are hit through their meshes, so projected points
        /// land on the mesh approximation rather than within tolerance of the exact brep as in
        /// RhinoCommon.
        /// </summary>
        public static Point3d[] ProjectPointsToBrepsEx(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance, out int[] indices)
            => Project((breps ?? Enumerable.Empty<Brep>()).Select(b => (GeometryBase)b), points, direction, out indices);

        public static Point3d[] ProjectPointsToMeshes(IEnumerable<Mesh> meshes, IEnumerable<Point3d> points, Vector3d direction, double tolerance)
            => ProjectPointsToMeshesEx(meshes, points, direction, tolerance, out _);

        /// <summary>
        /// The tolerance is not used here, unlike in RhinoCommon.
        /// </summary>
        public static Point3d[] ProjectPointsToMeshesEx(IEnumerable<Mesh> meshes, IEnumerable<Point3d> points, Vector3d direction, double tolerance, out int[] indices)
            => Project((meshes ?? Enumerable.Empty<Mesh>()).Select(m => (GeometryBase)m), points, direction, out indices);

        static Point3d[] Project(IEnumerable<GeometryBase> targets, IEnumerable<Point3d> points, Vector3d direction, out int[] indices)
        {
            var meshes = targets.Select(AsMesh).Where(m => m != null && m.F.Count > 0).ToList();
            var res = new List<Point3d>(); var idx = new List<int>();
            var d = direction;
            if (points == null || !d.Unitize()) { indices = new int[0]; return res.ToArray(); }
            var eps = meshes.Select(m => 1e-9 * Math.Max(1, m.GetBoundingBox(false).Diagonal.Length)).ToList();
            int i = 0;
            foreach (var p in points)
            {
                for (int k = 0; k < meshes.Count; k++)
                {
                    var fw = new List<(double t, int f)>(); meshes[k].RayTree.AllHits(p, d, fw);
                    var bw = new List<(double t, int f)>(); meshes[k].RayTree.AllHits(p, -d, bw);
                    var ts = fw.Select(h => h.t).Concat(bw.Select(h => -h.t)).ToList();
                    ts.Sort();
                    double last = double.NaN;
                    foreach (double t in ts)
                    {
                        if (!double.IsNaN(last) && Math.Abs(t - last) <= eps[k]) continue;   // an edge shared by two faces is one hit
                        res.Add(p + d * t); idx.Add(i); last = t;
                    }
                }
                i++;
            }
            indices = idx.ToArray();
            return res.ToArray();
        }

        /// <summary>Segments where the faces of the two meshes cross (triangle against triangle).</summary>
        public static Line[] MeshMeshFast(Mesh meshA, Mesh meshB)
        {
            if (meshA == null || meshB == null) return new Line[0];
            var ta = Tris(meshA); var tb = Tris(meshB);
            var boxB = tb.Select(t => new BoundingBox(new[] { t.a, t.b, t.c })).ToList();
            var res = new List<Line>();
            double eps = 1e-10 * Math.Max(1, Math.Max(meshA.GetBoundingBox(false).Diagonal.Length, meshB.GetBoundingBox(false).Diagonal.Length));
            foreach (var x in ta)
            {
                var bx = new BoundingBox(new[] { x.a, x.b, x.c });
                for (int j = 0; j < tb.Count; j++)
                {
                    var by = boxB[j];
                    if (bx.Max.X < by.Min.X || bx.Min.X > by.Max.X || bx.Max.Y < by.Min.Y || bx.Min.Y > by.Max.Y || bx.Max.Z < by.Min.Z || bx.Min.Z > by.Max.Z) continue;
                    if (TriTri(x, tb[j], eps, out var seg)) res.Add(seg);
                }
            }
            return res.ToArray();
        }

        static List<(Point3d a, Point3d b, Point3d c)> Tris(Mesh m)
        {
            var r = new List<(Point3d, Point3d, Point3d)>();
            foreach (var f in m.F) { r.Add((m.V[f.A], m.V[f.B], m.V[f.C])); if (f.IsQuad) r.Add((m.V[f.A], m.V[f.C], m.V[f.D])); }
            return r;
        }

        /// <summary>The segment two triangles share when they cross (coplanar ones are skipped).</summary>
        static bool TriTri((Point3d a, Point3d b, Point3d c) x, (Point3d a, Point3d b, Point3d c) y, double eps, out Line seg)
        {
            seg = Line.Unset;
            if (!Crossing(x, y, eps, out var a0, out var a1) || !Crossing(y, x, eps, out var b0, out var b1)) return false;
            var dir = a1 - a0; double len = dir.Length; dir /= len;
            double t0 = (b0 - a0) * dir, t1 = (b1 - a0) * dir;
            double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(len, Math.Max(t0, t1));
            if (hi - lo <= eps) return false;
            seg = new Line(a0 + dir * lo, a0 + dir * hi);
            return true;
        }

        static bool Crossing((Point3d a, Point3d b, Point3d c) p, (Point3d a, Point3d b, Point3d c) q, double eps, out Point3d s0, out Point3d s1)
        {
            s0 = s1 = Point3d.Unset;
            var n = Vector3d.CrossProduct(q.b - q.a, q.c - q.a);
            if (!n.Unitize()) return false;
            var pts = new[] { p.a, p.b, p.c };
            var d = pts.Select(v => (v - q.a) * n).ToArray();
            var cross = new List<Point3d>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (Math.Abs(d[i]) <= eps) { cross.Add(pts[i]); continue; }
                if ((d[i] > eps && d[j] < -eps) || (d[i] < -eps && d[j] > eps)) cross.Add(pts[i] + (pts[j] - pts[i]) * (d[i] / (d[i] - d[j])));
            }
            if (cross.Count < 2) return false;
            s0 = cross[0]; s1 = cross[1];
            foreach (var c in cross) if (c.DistanceTo(s0) > s1.DistanceTo(s0)) s1 = c;
            return s0.DistanceTo(s1) > eps;
        }
    }
}
