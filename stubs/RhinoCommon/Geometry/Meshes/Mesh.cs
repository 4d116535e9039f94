// Stand-in for RhinoCommon: Rhino.Geometry.Mesh (vertices, faces, normals, colours; building, compacting, splitting, contours).
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

    public partial class Mesh : GeometryBase
    {
        // Vertices are kept in double precision; the list hands them out as Point3f as Rhino does.
        internal readonly List<Point3d> V = new List<Point3d>();
        internal readonly List<MeshFace> F = new List<MeshFace>();
        internal readonly List<Vector3f> N = new List<Vector3f>();
        internal readonly List<Vector3f> FN = new List<Vector3f>();
        internal readonly List<Color> C = new List<Color>();

        public Mesh() { }

        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshFaceNormalList FaceNormals => new MeshFaceNormalList(this);
        public MeshVertexColorList VertexColors => new MeshVertexColorList(this);
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);
        public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(this);

        public override ObjectType ObjectType => ObjectType.Mesh;
        public override bool IsValid => F.Count > 0 && F.TrueForAll(f => Poly.ValidFace(f, V.Count));

        protected override GeometryBase DuplicateShallowCore() => DuplicateMesh();
        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.V.AddRange(V); m.F.AddRange(F); m.N.AddRange(N); m.FN.AddRange(FN); m.C.AddRange(C);
            return m;
        }

        protected override bool TransformCore(Transform xform)
        {
            for (int i = 0; i < V.Count; i++) V[i] = xform * V[i];
            Touch();
            bool hadN = N.Count > 0, hadFN = FN.Count > 0;
            N.Clear(); FN.Clear();
            if (hadN) ComputeVertexNormals();
            if (hadFN) ComputeFaceNormals();
            return true;
        }

        protected override BoundingBox BoundingBoxCore() => V.Count == 0 ? BoundingBox.Empty : new BoundingBox(V);

        // ---------- face helpers ----------
        internal int[] FaceIdx(int fi)
        {
            var f = F[fi];
            return f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
        }

        internal Vector3d FaceNormalD(int fi)
        {
            var f = F[fi];
            Vector3d n = f.IsQuad
                ? Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B])
                : Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A]);
            n.Unitize();
            return n;
        }

        internal void ComputeFaceNormals()
        {
            FN.Clear();
            for (int i = 0; i < F.Count; i++) FN.Add(ToF(FaceNormalD(i)));
        }

        internal void ComputeVertexNormals()
        {
            var acc = new Vector3d[V.Count];
            for (int i = 0; i < F.Count; i++)
            {
                var idx = FaceIdx(i);
                // area-weighted face normal
                var f = F[i];
                Vector3d n = f.IsQuad
                    ? Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B])
                    : Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A]);
                foreach (int k in idx) acc[k] += n;
            }
            N.Clear();
            for (int i = 0; i < V.Count; i++) { var n = acc[i]; n.Unitize(); N.Add(ToF(n)); }
        }

        internal static Vector3f ToF(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        internal static Point3f ToF(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);

        internal int AddFaceChecked(MeshFace f) { F.Add(f); Touch(); if (FN.Count > 0) FN.Add(ToF(FaceNormalD(F.Count - 1))); return F.Count - 1; }

        // ---------- whole-mesh operations ----------
        public void Append(Mesh other)
        {
            if (other == null) return;
            int off = V.Count;
            bool keepN = (N.Count == V.Count || V.Count == 0) && other.N.Count == other.V.Count && other.V.Count > 0;
            bool keepC = (C.Count == V.Count || V.Count == 0) && other.C.Count == other.V.Count && other.V.Count > 0;
            V.AddRange(other.V);
            if (keepN) N.AddRange(other.N); else N.Clear();
            if (keepC) C.AddRange(other.C); else C.Clear();
            foreach (var f in other.F) F.Add(new MeshFace(f.A + off, f.B + off, f.C + off, f.D + off));
            FN.Clear(); Touch();
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            if (meshes == null) return;
            foreach (var m in meshes) Append(m);
        }

        /// <summary>Removes unused vertices and degenerate faces.</summary>
        public bool Compact()
        {
            var ok = new List<MeshFace>();
            foreach (var f in F)
            {
                if (!Poly.ValidFace(f, V.Count)) continue;
                if (f.A == f.B || f.B == f.C || f.A == f.C) { if (f.IsQuad && f.A != f.C && f.A != f.D && f.C != f.D && (f.A == f.B || f.B == f.C)) ok.Add(f.A == f.B ? new MeshFace(f.A, f.C, f.D) : new MeshFace(f.A, f.B, f.D)); continue; }
                ok.Add(f);
            }
            F.Clear(); F.AddRange(ok); Touch();
            CullUnusedVertices();
            return true;
        }

        internal int CullUnusedVertices()
        {
            var used = new bool[V.Count];
            foreach (var f in F) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var map = new int[V.Count];
            var nv = new List<Point3d>(); var nn = new List<Vector3f>(); var nc = new List<Color>();
            bool hasN = N.Count == V.Count, hasC = C.Count == V.Count;
            for (int i = 0; i < V.Count; i++)
            {
                if (!used[i]) { map[i] = -1; continue; }
                map[i] = nv.Count; nv.Add(V[i]);
                if (hasN) nn.Add(N[i]); if (hasC) nc.Add(C[i]);
            }
            int removed = V.Count - nv.Count;
            V.Clear(); V.AddRange(nv); N.Clear(); N.AddRange(nn); C.Clear(); C.AddRange(nc);
            for (int i = 0; i < F.Count; i++) { var f = F[i]; F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            Touch();
            return removed;
        }

        public void RebuildNormals()
        {
            ComputeFaceNormals();
            ComputeVertexNormals();
        }

        internal void WeldVertices(double tol)
        {
            var w = new PointWelder(tol);
            var map = new int[V.Count];
            var nv = new List<Point3d>();
            for (int i = 0; i < V.Count; i++)
            {
                int k = w.Add(V[i], out bool added);
                if (added) nv.Add(V[i]);
                map[i] = k;
            }
            V.Clear(); V.AddRange(nv); N.Clear(); C.Clear(); FN.Clear();
            for (int i = 0; i < F.Count; i++) { var f = F[i]; F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            Compact();
        }

        /// <summary>True when every edge is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (F.Count == 0) return false;
                var topo = MeshTopologyEdgeList.Build(this);
                foreach (var faces in topo.EdgeFaces) if (faces.Count != 2) return false;
                return true;
            }
        }

        /// <summary>Boundary edges (used by one face) chained into polylines; null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var topo = MeshTopologyEdgeList.Build(this);
            var segs = new List<(int a, int b)>();
            for (int i = 0; i < topo.EdgeFaces.Count; i++)
                if (topo.EdgeFaces[i].Count == 1) segs.Add(topo.DirectedEdge(this, i));
            if (segs.Count == 0) return null;
            var chains = Poly.ChainSegments(segs);
            var res = new List<Polyline>();
            foreach (var ch in chains)
            {
                var pl = new Polyline();
                foreach (int tv in ch) pl.Add(topo.TopoPoints[tv]);
                res.Add(pl);
            }
            return res.ToArray();
        }

        // ---------- closest point and evaluation ----------
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            int fi = RayTree.Closest(testPoint, out var q, out double d, out int tri);
            if (fi < 0) return null;
            if (maximumDistance > 0 && d > maximumDistance) return null;
            var f = F[fi];
            var t = new double[4];
            if (f.IsQuad && RayTree.IsSecondHalf(tri))
            {
                Poly.ClosestPointOnTriangle(testPoint, V[f.A], V[f.C], V[f.D], out double wa, out double wc, out double wd);
                t[0] = wa; t[2] = wc; t[3] = wd;
            }
            else
            {
                Poly.ClosestPointOnTriangle(testPoint, V[f.A], V[f.B], V[f.C], out double wa, out double wb, out double wc);
                t[0] = wa; t[1] = wb; t[2] = wc;
            }
            return new MeshPoint(this, fi, q, t);
        }

        public Vector3d NormalAt(MeshPoint meshPoint) => meshPoint == null ? Vector3d.Unset : NormalAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);

        /// <summary>Interpolates the vertex normals (or the face normal when the mesh has none).</summary>
        public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3)
        {
            if (faceIndex < 0 || faceIndex >= F.Count) return Vector3d.Unset;
            if (N.Count != V.Count) return FaceNormalD(faceIndex);
            var f = F[faceIndex];
            Vector3d n = t0 * (Vector3d)N[f.A] + t1 * (Vector3d)N[f.B] + t2 * (Vector3d)N[f.C];
            if (f.IsQuad) n += t3 * (Vector3d)N[f.D];
            if (!n.Unitize()) return FaceNormalD(faceIndex);
            return n;
        }

        // ---------- splitting ----------
        /// <summary>Cuts the faces along the plane; the connected pieces, or an empty array when the plane does not cut the mesh apart.</summary>
        public Mesh[] Split(Plane plane) => Poly.SplitMesh(this, new List<Poly.CutFace> { new Poly.CutFace(plane) }, SplitEps()) ?? new Mesh[0];

        /// <summary>Cuts the faces where the cutter's faces cross them; the connected pieces, or an empty array when nothing is cut apart.</summary>
        public Mesh[] Split(Mesh mesh) => mesh == null ? new Mesh[0] : Poly.SplitMesh(this, Poly.CutFacesOf(mesh), SplitEps()) ?? new Mesh[0];

        double SplitEps() => Math.Max(1e-9, Poly.Size(V) * 1e-9);

        // ---------- factories ----------
        /// <summary>One mesh per face (as Rhino): each planar face triangulated by ear clipping, holes bridged in.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // The meshingParameters argument is never read, so density and tolerance settings have
            // no effect in this stub, whereas RhinoCommon uses them to control how finely each
            // face is meshed.
            if (brep == null || brep.FaceList.Count == 0) return null;
            var res = new List<Mesh>();
            foreach (var face in brep.FaceList)
            {
                var m = new Mesh();
                Poly.AppendFaceTriangles(m, face);
                if (m.F.Count == 0) continue;
                m.WeldExact();
                m.RebuildNormals();
                res.Add(m);
            }
            return res.Count == 0 ? null : res.ToArray();
        }

        /// <summary>The brep's face meshes in one mesh.</summary>
        internal static Mesh FromBrepJoined(Brep brep)
        {
            var ms = CreateFromBrep(brep, MeshingParameters.Default);
            if (ms == null) return null;
            var m = new Mesh(); m.Append(ms);
            return m;
        }

        /// <summary>The SubD's control net, triangulated where faces have more than four sides (no subdivision).</summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd?.ControlNetMesh();

        /// <summary>
        /// The meshingParameters argument is ignored here as well, and the surface is always meshed
        /// through its brep faces; in RhinoCommon those parameters govern the meshing.
        /// </summary>
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters)
        {
            var b = surface?.ToBrep();
            return b == null ? null : FromBrepJoined(b);
        }
        public static Mesh CreateFromSurface(Surface surface) => CreateFromSurface(surface, MeshingParameters.Default);

        /// <summary>Plane sections of the mesh, one set of joined polylines per level from start towards end.</summary>
        public static Curve[] CreateContourCurves(Mesh meshToContour, Point3d contourStart, Point3d contourEnd, double interval, double tolerance)
        {
            if (meshToContour == null || interval <= 0) return null;
            var axis = contourEnd - contourStart;
            double len = axis.Length;
            if (len <= 0) return null;
            axis.Unitize();
            var res = new List<Curve>();
            int count = (int)Math.Floor(len / interval + 1e-9);
            for (int k = 0; k <= count; k++)
            {
                var pl = new Plane(contourStart + axis * (k * interval), axis);
                foreach (var poly in Poly.MeshPlaneSections(meshToContour, pl, Math.Max(tolerance, 1e-9)))
                    if (poly.Count >= 2) res.Add(new PolylineCurve(poly));
            }
            return res.ToArray();
        }

        internal void WeldExact()
        {
            double d = V.Count == 0 ? 1 : new BoundingBox(V).Diagonal.Length;
            WeldVertices(Math.Max(1e-9, d * 1e-10));
        }
    }

    /// <summary>A point on a mesh face: face index and the barycentric weights of its (three or four) corners.</summary>
    public class MeshPoint
    {
        internal MeshPoint(Mesh mesh, int faceIndex, Point3d point, double[] t) { Mesh = mesh; FaceIndex = faceIndex; Point = point; T = t; }
        public Mesh Mesh { get; }
        public int FaceIndex { get; }
        public Point3d Point { get; }
        public double[] T { get; }
    }
}
