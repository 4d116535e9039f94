// Stand-in for RhinoCommon: Rhino.Geometry.Brep constructors (boxes, cylinders, planar faces, corner points; sweeps, pipes and lofts carry the profile polygon along the sampled rail).
namespace Rhino.Geometry
{
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

    public partial class Brep
    {
        internal void AddGridFace(List<Point3d> loop)
        {
            var n = Poly.UnitNormal(loop);
            if (!n.IsValid || n.IsZero) return;
            var u = loop[1] - loop[0];   // as Rhino's quad faces: u runs along the first edge
            AddFace(new BrepFace(new List<List<Point3d>> { loop }, n, new Plane(loop[0], u, Vector3d.CrossProduct(n, u))));
        }

        /// <summary>Reverses faces for good (new planes, not the OrientationIsReversed flag).</summary>
        internal void ReverseFaces()
        {
            foreach (var f in FaceList) f.ReverseHard();
            Changed();
        }

        internal void MakeOutward()
        {
            if (IsSolid && VolumeMassProperties.SignedVolume(this) < 0) ReverseFaces();
        }

        // ---------- boxes and cylinders ----------
        public static Brep CreateFromBox(BoundingBox box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;
        public static Brep CreateFromBox(Box box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;

        /// <summary>Eight corners in Rhino's order: bottom counter-clockwise, then top. Six planar faces, facing outward.</summary>
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners?.ToArray();
            if (c == null || c.Length != 8) return null;
            var b = new Brep();
            int[][] quads = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            double tol = Math.Max(1e-12, Poly.Size(c) * 1e-10);
            foreach (var q in quads)
            {
                var loop = Poly.OpenLoop(q.Select(i => c[i]), tol);
                if (loop.Count < 3) continue;
                if (Poly.IsPlanar(loop, tol * 100)) b.AddGridFace(loop);
                else { b.AddGridFace(new List<Point3d> { loop[0], loop[1], loop[2] }); b.AddGridFace(new List<Point3d> { loop[0], loop[2], loop[3] }); }
            }
            if (b.FaceList.Count == 0) return null;
            b.MakeOutward();
            return b;
        }

        /// <summary>A prism on a 24-sided polygon in the base circle's plane, capped as asked.</summary>
        public static Brep CreateFromCylinder(Cylinder cylinder, bool capBottom, bool capTop)
        {
            if (!cylinder.IsValid || cylinder.Radius <= 0 || (cylinder.Height2 - cylinder.Height1) == 0) return null;
            var pl = cylinder.BasePlane;
            // The side is 24 flat quads on a regular polygon, with only the polygon corners on the
            // true circle; RhinoCommon builds one exact cylindrical surface here.
            var bottom = CirclePoints(new Plane(pl.PointAt(0, 0, cylinder.Height1), pl.XAxis, pl.YAxis), cylinder.Radius, PipeSides);
            var h = pl.ZAxis * (cylinder.Height2 - cylinder.Height1);
            var b = new Brep();
            bool up = (cylinder.Height2 - cylinder.Height1) > 0;
            for (int i = 0; i < bottom.Count; i++)
            {
                var a = bottom[i]; var c = bottom[(i + 1) % bottom.Count];
                b.AddGridFace(up ? new List<Point3d> { a, c, c + h, a + h } : new List<Point3d> { c, a, a + h, c + h });
            }
            var n = up ? pl.ZAxis : -pl.ZAxis;
            if (capBottom) b.AddFace(new BrepFace(new List<List<Point3d>> { bottom }, -n));
            if (capTop) b.AddFace(new BrepFace(new List<List<Point3d>> { bottom.Select(p => p + h).ToList() }, n));
            return b;
        }

        internal static List<Point3d> CirclePoints(Plane pl, double r, int n)
        {
            var pts = new List<Point3d>(n);
            for (int i = 0; i < n; i++) { double a = 2 * Math.PI * i / n; pts.Add(pl.PointAt(r * Math.Cos(a), r * Math.Sin(a))); }
            return pts;
        }

        // ---------- planar faces ----------
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>Closed planar curves, grouped by plane; curves inside others become holes (alternating by depth). Level curves face +Z.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            if (inputLoops == null) return null;
            var loops = new List<List<Point3d>>();
            foreach (var c in inputLoops)
            {
                // Each curve is reduced to its sampled polygon, so the face edges are straight
                // segments; RhinoCommon trims the planar surface with the exact curves.
                var l = Poly.SampleClosed(c);
                if (l == null) continue;
                double tol = Math.Max(tolerance, Poly.Size(l) * 1e-9);
                if (!Poly.IsPlanar(l, tol)) continue;
                loops.Add(l);
            }
            if (loops.Count == 0) return null;
            var res = new List<Brep>();
            var used = new bool[loops.Count];
            for (int i = 0; i < loops.Count; i++)
            {
                if (used[i]) continue;
                var pl = Poly.CurvePlane(loops[i]);
                double tol = Math.Max(tolerance, Poly.Size(loops[i]) * 1e-9);
                var group = new List<List<Point3d>>();
                for (int j = i; j < loops.Count; j++)
                {
                    if (used[j]) continue;
                    var nj = Poly.UnitNormal(loops[j]);
                    if (Math.Abs(nj * pl.ZAxis) < 1 - 1e-6 || loops[j].Any(p => Math.Abs(pl.DistanceTo(p)) > tol)) continue;
                    used[j] = true; group.Add(loops[j]);
                }
                foreach (var face in NestLoops(group, pl)) { var b = new Brep(); b.AddFace(new BrepFace(face, pl.ZAxis, pl)); res.Add(b); }
            }
            return res.Count > 0 ? res.ToArray() : null;
        }

        /// <summary>Coplanar loops to faces: a loop's depth is how many others contain it; even depth starts a face, odd depth is a hole of its parent.</summary>
        internal static List<List<List<Point3d>>> NestLoops(List<List<Point3d>> loops, Plane pl)
        {
            var l2 = loops.Select(l => new List<(double x, double y)[]> { l.Select(p => Poly.To2(pl, p)).ToArray() }).ToList();
            int n = loops.Count;
            var depth = new int[n]; var parent = new int[n];
            var area = loops.Select(l => Math.Abs(Poly.SignedArea(l, pl.ZAxis))).ToArray();
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                for (int j = 0; j < n; j++)
                {
                    if (i == j || area[j] <= area[i]) continue;
                    var (x, y) = l2[i][0][0];
                    bool inside = false;
                    foreach (var q in l2[i][0]) { int r = Poly.PointInLoops(l2[j], q.x, q.y, 0); if (r != 0) { inside = r > 0; break; } }
                    if (!inside) continue;
                    depth[i]++;
                    if (parent[i] < 0 || area[j] < area[parent[i]]) parent[i] = j;
                }
            }
            var faces = new Dictionary<int, List<List<Point3d>>>();
            for (int i = 0; i < n; i++) if (depth[i] % 2 == 0) faces[i] = new List<List<Point3d>> { loops[i] };
            for (int i = 0; i < n; i++) if (depth[i] % 2 == 1 && parent[i] >= 0 && faces.TryGetValue(parent[i], out var f)) f.Add(loops[i]);
            return faces.Values.ToList();
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
        {
            var loop = new List<Point3d> { corner1, corner2, corner3 };
            if (Poly.Newell(loop).Length <= 0) return null;
            var b = new Brep(); b.AddGridFace(loop);
            return b.FaceList.Count == 1 ? b : null;
        }

        /// <summary>One planar face, or two triangles where the corners are not in a plane (Rhino's bilinear surface, as a polyhedron).</summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var loop = Poly.OpenLoop(new[] { corner1, corner2, corner3, corner4 }, Math.Max(tolerance * 1e-3, 1e-12));
            if (loop.Count < 3 || Poly.Newell(loop).Length <= 0) return null;
            var b = new Brep();
            if (loop.Count == 3 || Poly.IsPlanar(loop, Math.Max(tolerance, 1e-12))) b.AddGridFace(loop);
            else { b.AddGridFace(new List<Point3d> { loop[0], loop[1], loop[2] }); b.AddGridFace(new List<Point3d> { loop[0], loop[2], loop[3] }); }
            return b;
        }

        public static Brep CreateFromSurface(Surface surface) => surface?.ToBrep();

        /// <summary>One face per mesh face (quads that are not planar become two triangles).</summary>
        internal static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            // trimmedTriangles is never read here; in RhinoCommon it decides whether mesh
            // triangles become trimmed planes.
            if (mesh == null || mesh.F.Count == 0) return null;
            var b = new Brep();
            double tol = Math.Max(1e-12, Poly.Size(mesh.V) * 1e-9);
            foreach (var f in mesh.F)
            {
                if (f.IsQuad)
                {
                    var q = new List<Point3d> { mesh.V[f.A], mesh.V[f.B], mesh.V[f.C], mesh.V[f.D] };
                    if (Poly.IsPlanar(q, tol)) { b.AddGridFace(q); continue; }
                    b.AddGridFace(new List<Point3d> { q[0], q[1], q[2] }); b.AddGridFace(new List<Point3d> { q[0], q[2], q[3] });
                }
                else b.AddGridFace(new List<Point3d> { mesh.V[f.A], mesh.V[f.B], mesh.V[f.C] });
            }
            return b.FaceList.Count > 0 ? b : null;
        }

        // ---------- sweeps, pipes, lofts ----------
        /// <summary>Rail polyline (with the curve's own end tangents) and whether it closes on itself.</summary>
        sealed class Rail
        {
            public List<Point3d> P; public bool Closed; public Vector3d T0, T1;
            public Rail(Curve rail)
            {
                var r = Poly.Sample(rail);
                double eps = Math.Max(1e-12, Poly.Size(r) * 1e-12);
                P = new List<Point3d>();
                foreach (var p in r) if (P.Count == 0 || P[P.Count - 1].DistanceTo(p) > eps) P.Add(p);
                Closed = rail.IsClosed && P.Count > 2 && P[0].DistanceTo(P[P.Count - 1]) <= Math.Max(eps, 1e-9);
                if (Closed) P.RemoveAt(P.Count - 1);
                if (P.Count < 2) return;
                T0 = rail.TangentAtStart; T1 = rail.TangentAtEnd;
                if (!T0.Unitize() || T0 * (P[1] - P[0]) <= 0) { T0 = P[1] - P[0]; T0.Unitize(); }
                if (!T1.Unitize() || T1 * (P[P.Count - 1] - P[P.Count - 2]) <= 0) { T1 = P[P.Count - 1] - P[P.Count - 2]; T1.Unitize(); }
            }
            public Rail Reversed() { var r = (Rail)MemberwiseClone(); r.P = Enumerable.Reverse(P).ToList(); r.T0 = -T1; r.T1 = -T0; return r; }
        }

        /// <summary>Sections of a profile carried along the rail: moved along each segment to the mitre plane at its end (the plane square to the
        /// curve at its two ends), so the pieces meet exactly and a circle stays a circle around smooth bends.</summary>
        static List<List<Point3d>> Carry(Rail rail, List<Point3d> profile)
        {
            var r = rail.P; int n = r.Count; bool closed = rail.Closed;
            Vector3d Dir(int i) { var d = r[(i + 1) % n] - r[i % n]; d.Unitize(); return d; }
            Vector3d MitreN(int i)
            {
                if (!closed && i == 0) return rail.T0;
                if (!closed && i == n - 1) return rail.T1;
                var m = Dir((i - 1 + n) % n) + Dir(i % n);
                return m.Unitize() ? m : Dir(i % n);
            }
            static List<Point3d> Onto(List<Point3d> pts, Vector3d along, Point3d o, Vector3d nrm)
            {
                double den = along * nrm;
                if (Math.Abs(den) < 1e-12) return new List<Point3d>(pts);
                return pts.Select(p => p + along * (((o - p) * nrm) / den)).ToList();
            }
            var secs = new List<List<Point3d>>();
            var cur = Onto(profile, Dir(0), r[0], MitreN(0));
            secs.Add(cur);
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                int j = i + 1;
                if (closed && j == n) { secs.Add(secs[0]); break; }
                cur = Onto(cur, Dir(i), r[j], MitreN(j));
                secs.Add(cur);
            }
            return secs;
        }

        /// <summary>Faces between consecutive sections (planar quads kept, others split into triangles).</summary>
        static Brep Skin(List<List<Point3d>> secs, bool profileClosed)
        {
            var b = new Brep();
            double tol = Math.Max(1e-12, Poly.Size(secs.SelectMany(s => s)) * 1e-9);
            for (int i = 0; i + 1 < secs.Count; i++)
            {
                var s0 = secs[i]; var s1 = secs[i + 1];
                int m = Math.Min(s0.Count, s1.Count);
                int edges = profileClosed ? m : m - 1;
                for (int k = 0; k < edges; k++)
                {
                    int k1 = (k + 1) % m;
                    var q = Poly.OpenLoop(new[] { s0[k], s0[k1], s1[k1], s1[k] }, tol);
                    if (q.Count < 3 || Poly.Newell(q).Length <= tol * tol) continue;
                    if (q.Count == 3 || Poly.IsPlanar(q, tol * 10)) b.AddGridFace(q);
                    else { b.AddGridFace(new List<Point3d> { q[0], q[1], q[2] }); b.AddGridFace(new List<Point3d> { q[0], q[2], q[3] }); }
                }
            }
            return b.FaceList.Count > 0 ? b : null;
        }

        static List<Point3d> ProfilePoints(Curve shape, out bool closed)
        {
            closed = shape.IsClosed;
            var p = Poly.Sample(shape);
            return closed ? Poly.OpenLoop(p) : p;
        }

        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) => CreateFromSweep(rail, new[] { shape }, closed, tolerance);

        /// <summary>One shape carried along the rail, or several blended by length between the first (at the start) and the last (at the end). Not capped.</summary>
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            // The closed and tolerance arguments are never read, so whether the sweep closes
            // depends on the rail alone. Shapes between the first and the last are never used,
            // while RhinoCommon's sweep passes through every shape and fits surfaces to the
            // tolerance.
            var list = shapes?.Where(s => s != null).ToList();
            if (rail == null || list == null || list.Count == 0) return null;
            var rl = new Rail(rail);
            var r = rl.P;
            if (r.Count < 2) return null;
            var p0 = ProfilePoints(list[0], out bool pc);
            if (p0.Count < 2) return null;
            var secs = Carry(rl, p0);
            if (list.Count > 1 && !rl.Closed)
            {
                var p1 = ProfilePoints(list[list.Count - 1], out _);
                if (p1.Count != p0.Count) { p0 = Resample(p0, pc, Math.Max(p0.Count, p1.Count)); p1 = Resample(p1, pc, p0.Count); secs = Carry(rl, p0); }
                var back = Carry(rl.Reversed(), p1); back.Reverse();
                var len = new double[r.Count]; for (int i = 1; i < r.Count; i++) len[i] = len[i - 1] + r[i].DistanceTo(r[i - 1]);
                double total = Math.Max(1e-300, len[r.Count - 1]);
                for (int i = 0; i < secs.Count; i++)
                {
                    double s = len[i] / total;
                    secs[i] = secs[i].Select((p, k) => p + (back[i][k] - p) * s).ToList();
                }
            }
            var b = Skin(secs, pc);
            return b == null ? null : new[] { b };
        }

        /// <summary>Same polyhedron as CreateFromSweep (its faces already break at the rail's kinks).</summary>
        public static Brep[] CreateFromSweepSegmented(Curve rail, Curve shape, bool closed, double tolerance) => CreateFromSweep(rail, shape, closed, tolerance);

        static List<Point3d> Resample(List<Point3d> pts, bool closed, int count)
        {
            var l = new List<Point3d>(pts); if (closed) l.Add(pts[0]);
            var pl = new Polyline(l);
            int segs = closed ? count : count - 1;
            double total = pl.Length; var res = new List<Point3d>();
            var cum = new double[l.Count]; for (int i = 1; i < l.Count; i++) cum[i] = cum[i - 1] + l[i].DistanceTo(l[i - 1]);
            for (int k = 0; k < count; k++)
            {
                double s = total * k / segs; int i = 1;
                while (i < l.Count - 1 && cum[i] < s) i++;
                double t = cum[i] - cum[i - 1] > 0 ? (s - cum[i - 1]) / (cum[i] - cum[i - 1]) : 0;
                res.Add(l[i - 1] + (l[i] - l[i - 1]) * t);
            }
            return res;
        }

        const int PipeSides = 24;

        /// <summary>A 24-sided tube carried along the rail; ends open, flat or domed (latitude rings).</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            // localBlending, fitRail and both tolerances are never read. The tube is a 24-sided
            // polygon with domes made of six flat rings, where RhinoCommon builds a round pipe
            // surface.
            if (rail == null || radius <= 0) return null;
            var rl = new Rail(rail);
            var r = rl.P; bool closed = rl.Closed;
            if (r.Count < 2) return null;
            var d0 = rl.T0;
            var circle = CirclePoints(new Plane(r[0], d0), radius, PipeSides);
            var secs = Carry(rl, circle);
            if (!closed)
            {
                // both end rings in the phase a circle square to the curve gets by default (so pipes and cylinders meeting there share vertices);
                // the difference (less than one side) is spread along the rail
                var end = secs[secs.Count - 1]; var c1 = r[r.Count - 1];
                var xc = new Plane(c1, rl.T1).XAxis;
                var xt = end[0] - c1; xt -= (xt * rl.T1) * rl.T1;
                double phi = Math.Atan2(Vector3d.CrossProduct(xt, xc) * rl.T1, xt * xc);
                double step = 2 * Math.PI / PipeSides;
                double delta = phi - step * Math.Round(phi / step);
                if (Math.Abs(delta) > 1e-12)
                {
                    var len = new double[r.Count]; for (int i = 1; i < r.Count; i++) len[i] = len[i - 1] + r[i].DistanceTo(r[i - 1]);
                    for (int k = 1; k < secs.Count; k++)
                    {
                        var rot = Rhino.Geometry.Transform.Rotation(delta * len[k] / len[r.Count - 1], d0, r[0]);
                        secs[k] = Carry(rl, circle.Select(p => rot * p).ToList())[k];
                    }
                }
            }
            var b = Skin(secs, true);
            if (b == null) return null;
            if (!closed && cap != PipeCapMode.None)
            {
                AddPipeCap(b, secs[0], r[0], -d0, radius, cap);
                AddPipeCap(b, secs[secs.Count - 1], r[r.Count - 1], rl.T1, radius, cap);
            }
            b.MakeOutward();
            return new[] { b };
        }

        static void AddPipeCap(Brep b, List<Point3d> ring, Point3d center, Vector3d outward, double radius, PipeCapMode cap)
        {
            if (cap == PipeCapMode.Flat) { b.AddFace(new BrepFace(new List<List<Point3d>> { ring }, outward)); return; }
            // dome: rings scaled towards the tip
            const int rings = 6;
            var prev = ring;
            var tip = center + outward * radius;
            for (int k = 1; k <= rings; k++)
            {
                double a = Math.PI / 2 * k / rings;
                if (k == rings)
                {
                    for (int i = 0; i < prev.Count; i++) AddTri(b, prev[i], prev[(i + 1) % prev.Count], tip, center);
                    break;
                }
                var next = ring.Select(p => center + (p - center) * Math.Cos(a) + outward * (radius * Math.Sin(a))).ToList();
                for (int i = 0; i < prev.Count; i++)
                {
                    int j = (i + 1) % prev.Count;
                    var q = new List<Point3d> { prev[i], prev[j], next[j], next[i] };
                    if (Poly.IsPlanar(q, radius * 1e-9)) AddOut(b, q, center);
                    else { AddTri(b, prev[i], prev[j], next[j], center); AddTri(b, prev[i], next[j], next[i], center); }
                }
                prev = next;
            }
        }

        static void AddTri(Brep b, Point3d a, Point3d c, Point3d d, Point3d center) => AddOut(b, new List<Point3d> { a, c, d }, center);
        static void AddOut(Brep b, List<Point3d> q, Point3d center)
        {
            var n = Poly.UnitNormal(q);
            if (!n.IsValid || n.IsZero) return;
            if (n * (Poly.Centroid(q) - center) < 0) n = -n;
            b.AddFace(new BrepFace(new List<List<Point3d>> { q }, n));
        }

        /// <summary>Ruled faces between consecutive curves, matched by normalized parameter (every loft type is straight here).</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // The start and end points are never read, so a loft here cannot close to a point as
            // it can in RhinoCommon when those points are set.
            var cs = curves?.Where(c => c != null).ToList();
            if (cs == null || cs.Count < 2) return null;
            bool pc = cs.All(c => c.IsClosed);
            int count = cs.Max(c => Poly.Sample(c).Count);
            var secs = new List<List<Point3d>>();
            foreach (var c in cs)
            {
                var s = Poly.Sample(c);
                if (s.Count != count)
                {
                    var d = c.Domain; s = new List<Point3d>();
                    for (int i = 0; i < count; i++) s.Add(c.PointAt(d.ParameterAt((double)i / (count - 1))));
                }
                if (pc) s = s.Take(s.Count - 1).ToList();
                secs.Add(s);
            }
            if (closed && secs.Count > 2) secs.Add(secs[0]);
            var b = Skin(secs, pc);
            return b == null ? null : new[] { b };
        }
    }
}
