// Stand-in for RhinoCommon: Rhino.Geometry.Collections mesh lists (vertices, faces, normals, colours, topology).
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }

        public int Count => _m.V.Count;
        public Point3f this[int index]
        {
            get => Mesh.ToF(_m.V[index]);
            set { _m.V[index] = value; _m.Touch(); }
        }

        public int Add(Point3f vertex) => Add((Point3d)vertex);
        public int Add(Point3d vertex) { _m.V.Add(vertex); _m.Touch(); return _m.V.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> vertices) { if (vertices != null) _m.V.AddRange(vertices); _m.Touch(); }
        public void AddVertices(IEnumerable<Point3f> vertices) { if (vertices != null) foreach (var v in vertices) _m.V.Add(v); _m.Touch(); }
        public Point3d[] ToPoint3dArray() => _m.V.ToArray();
        public Point3f[] ToPoint3fArray() => _m.V.Select(Mesh.ToF).ToArray();
        /// <summary>Removes vertices that no face uses; returns how many went.</summary>
        public int CullUnused() => _m.CullUnusedVertices();
        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < _m.V.Count; i++) yield return Mesh.ToF(_m.V[i]); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }

        public int Count => _m.F.Count;
        public MeshFace this[int index]
        {
            get => _m.F[index];
            set { _m.F[index] = value; _m.FN.Clear(); _m.Touch(); }
        }

        public int AddFace(int vertex1, int vertex2, int vertex3) => _m.AddFaceChecked(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => _m.AddFaceChecked(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int AddFace(MeshFace face) => _m.AddFaceChecked(face);
        public int[] AddFaces(IEnumerable<MeshFace> faces) { var r = new List<int>(); if (faces != null) foreach (var f in faces) r.Add(AddFace(f)); return r.ToArray(); }

        public int DeleteFaces(IEnumerable<int> faceIndexes) => DeleteFaces(faceIndexes, true);
        /// <summary>Removes the faces; with compact, also the vertices no face uses any more.</summary>
        public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
        {
            if (faceIndexes == null) return 0;
            var del = new HashSet<int>(faceIndexes.Where(i => i >= 0 && i < _m.F.Count));
            var keep = new List<MeshFace>();
            for (int i = 0; i < _m.F.Count; i++) if (!del.Contains(i)) keep.Add(_m.F[i]);
            _m.F.Clear(); _m.F.AddRange(keep); _m.FN.Clear(); _m.Touch();
            if (compact) _m.CullUnusedVertices();
            return del.Count;
        }

        /// <summary>Vertex indices of every face, four per face (triangles repeat C), or as triangles (quads split along A-C).</summary>
        public int[] ToIntArray(bool asTriangles)
        {
            var r = new List<int>();
            foreach (var f in _m.F)
            {
                if (!asTriangles) { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
                else { r.Add(f.A); r.Add(f.B); r.Add(f.C); if (f.IsQuad) { r.Add(f.A); r.Add(f.C); r.Add(f.D); } }
            }
            return r.ToArray();
        }

        public Point3d GetFaceCenter(int faceIndex)
        {
            var idx = _m.FaceIdx(faceIndex);
            double x = 0, y = 0, z = 0;
            foreach (int k in idx) { x += _m.V[k].X; y += _m.V[k].Y; z += _m.V[k].Z; }
            return new Point3d(x / idx.Length, y / idx.Length, z / idx.Length);
        }
        public IEnumerator<MeshFace> GetEnumerator() => _m.F.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m;
        internal MeshVertexNormalList(Mesh m) { _m = m; }
        public int Count => _m.N.Count;
        public Vector3f this[int index] { get => _m.N[index]; set => _m.N[index] = value; }
        /// <summary>Area-weighted average of the normals of the faces around each vertex.</summary>
        public bool ComputeNormals() { _m.ComputeVertexNormals(); return true; }
        public IEnumerator<Vector3f> GetEnumerator() => _m.N.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m;
        internal MeshFaceNormalList(Mesh m) { _m = m; }
        public int Count => _m.FN.Count;
        public Vector3f this[int index] { get => _m.FN[index]; set => _m.FN[index] = value; }
        public bool ComputeFaceNormals() { _m.ComputeFaceNormals(); return true; }
        public IEnumerator<Vector3f> GetEnumerator() => _m.FN.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        readonly Mesh _m;
        internal MeshVertexColorList(Mesh m) { _m = m; }
        public int Count => _m.C.Count;
        public Color this[int index] { get => _m.C[index]; set => _m.C[index] = value; }
        public int Add(Color color) { _m.C.Add(color); return _m.C.Count - 1; }
        public bool SetColors(Color[] colors) { _m.C.Clear(); if (colors != null) _m.C.AddRange(colors); return true; }
        public void Clear() => _m.C.Clear();
        public IEnumerator<Color> GetEnumerator() => _m.C.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Edges between topology vertices (coincident mesh vertices count as one).</summary>
    public class MeshTopologyEdgeList
    {
        readonly Mesh _m;
        Built _b;
        internal MeshTopologyEdgeList(Mesh m) { _m = m; }
        Built B => _b ??= Build(_m);

        internal sealed class Built
        {
            public List<Point3d> TopoPoints = new List<Point3d>();
            public int[] VertToTopo;
            public List<List<int>> TopoToVerts = new List<List<int>>();
            public List<(int a, int b)> Edges = new List<(int, int)>();
            public List<List<int>> EdgeFaces = new List<List<int>>();
            public Dictionary<(int, int), int> Lookup = new Dictionary<(int, int), int>();
            public List<int>[] Adj;

            /// <summary>The edge in the direction its (single) face walks it.</summary>
            public (int a, int b) DirectedEdge(Mesh m, int e)
            {
                var (a, b) = Edges[e];
                int fi = EdgeFaces[e][0];
                var idx = m.FaceIdx(fi);
                for (int k = 0; k < idx.Length; k++)
                {
                    int p = VertToTopo[idx[k]], q = VertToTopo[idx[(k + 1) % idx.Length]];
                    if (p == a && q == b) return (a, b);
                    if (p == b && q == a) return (b, a);
                }
                return (a, b);
            }
        }

        internal static Built Build(Mesh m)
        {
            var b = new Built();
            b.VertToTopo = new int[m.V.Count];
            var exact = new Dictionary<Point3d, int>();
            for (int i = 0; i < m.V.Count; i++)
            {
                var p = Mesh.ToF(m.V[i]);   // Rhino's topology merges vertices with the same float location
                var key = (Point3d)p;
                if (!exact.TryGetValue(key, out int t)) { t = b.TopoPoints.Count; exact[key] = t; b.TopoPoints.Add(m.V[i]); b.TopoToVerts.Add(new List<int>()); }
                b.VertToTopo[i] = t; b.TopoToVerts[t].Add(i);
            }
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var idx = m.FaceIdx(fi);
                for (int k = 0; k < idx.Length; k++)
                {
                    int p = b.VertToTopo[idx[k]], q = b.VertToTopo[idx[(k + 1) % idx.Length]];
                    if (p == q) continue;
                    var key = p < q ? (p, q) : (q, p);
                    if (!b.Lookup.TryGetValue(key, out int e)) { e = b.Edges.Count; b.Lookup[key] = e; b.Edges.Add(key); b.EdgeFaces.Add(new List<int>()); }
                    if (!b.EdgeFaces[e].Contains(fi)) b.EdgeFaces[e].Add(fi);
                }
            }
            return b;
        }

        public int Count => B.Edges.Count;
        public Line EdgeLine(int topologyEdgeIndex) { var (a, c) = B.Edges[topologyEdgeIndex]; return new Line(B.TopoPoints[a], B.TopoPoints[c]); }
        public int[] GetConnectedFaces(int topologyEdgeIndex) => B.EdgeFaces[topologyEdgeIndex].ToArray();
    }

    public class MeshTopologyVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _m;
        MeshTopologyEdgeList.Built _b;
        internal MeshTopologyVertexList(Mesh m) { _m = m; }
        MeshTopologyEdgeList.Built B => _b ??= MeshTopologyEdgeList.Build(_m);

        public int Count => B.TopoPoints.Count;
        public Point3f this[int topologyVertexIndex] => Mesh.ToF(B.TopoPoints[topologyVertexIndex]);
        public int TopologyVertexIndex(int vertexIndex) => B.VertToTopo[vertexIndex];
        public int[] ConnectedTopologyVertices(int topologyVertexIndex)
        {
            if (B.Adj == null)
            {
                B.Adj = new List<int>[B.TopoPoints.Count];
                for (int i = 0; i < B.Adj.Length; i++) B.Adj[i] = new List<int>();
                foreach (var (a, b) in B.Edges) { B.Adj[a].Add(b); B.Adj[b].Add(a); }
            }
            return B.Adj[topologyVertexIndex].ToArray();
        }
        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
