// Stand-in for RhinoCommon: Rhino.Geometry.Collections mesh lists (vertices, faces, normals, colours, topology).
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }

        public int Count
        {
            get => _m.V.Count;
            set
            {
                _m.Touch();
                if (value < _m.V.Count) _m.V.RemoveRange(value, _m.V.Count - value);
                while (_m.V.Count < value) _m.V.Add(Point3d.Origin);
            }
        }
        public Point3f this[int index]
        {
            get => Mesh.ToF(_m.V[index]);
            set { _m.V[index] = value; _m.Touch(); }
        }
        public bool UseDoublePrecisionVertices { get; set; }

        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int Add(Point3f vertex) => Add((Point3d)vertex);
        public int Add(Point3d vertex) { _m.V.Add(vertex); _m.Touch(); return _m.V.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> vertices) { if (vertices != null) _m.V.AddRange(vertices); _m.Touch(); }
        public void AddVertices(IEnumerable<Point3f> vertices) { if (vertices != null) foreach (var v in vertices) _m.V.Add(v); _m.Touch(); }
        public bool SetVertex(int index, Point3d vertex) { if (index < 0 || index >= _m.V.Count) return false; _m.V[index] = vertex; _m.Touch(); return true; }
        public bool SetVertex(int index, Point3f vertex) => SetVertex(index, (Point3d)vertex);
        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));
        public bool SetVertex(int index, float x, float y, float z) => SetVertex(index, new Point3d(x, y, z));
        public Point3d Point3dAt(int index) => _m.V[index];
        public Point3d[] ToPoint3dArray() => _m.V.ToArray();
        public Point3f[] ToPoint3fArray() => _m.V.Select(Mesh.ToF).ToArray();
        public float[] ToFloatArray() { var a = new float[_m.V.Count * 3]; for (int i = 0; i < _m.V.Count; i++) { a[3 * i] = (float)_m.V[i].X; a[3 * i + 1] = (float)_m.V[i].Y; a[3 * i + 2] = (float)_m.V[i].Z; } return a; }
        public void Clear() { _m.V.Clear(); _m.N.Clear(); _m.C.Clear(); _m.Touch(); }
        public void Destroy() => Clear();
        /// <summary>Removes vertices that no face uses; returns how many went.</summary>
        public int CullUnused() => _m.CullUnusedVertices();
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional) { _m.WeldVertices(1e-12); return true; }
        public int[] GetVertexFaces(int vertexIndex)
        {
            var r = new List<int>();
            for (int i = 0; i < _m.F.Count; i++) { var f = _m.F[i]; if (f.A == vertexIndex || f.B == vertexIndex || f.C == vertexIndex || f.D == vertexIndex) r.Add(i); }
            return r.ToArray();
        }
        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < _m.V.Count; i++) yield return Mesh.ToF(_m.V[i]); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }

        public int Count
        {
            get => _m.F.Count;
            set { if (value < _m.F.Count) _m.F.RemoveRange(value, _m.F.Count - value); _m.FN.Clear(); _m.Touch(); }
        }
        public MeshFace this[int index]
        {
            get => _m.F[index];
            set { _m.F[index] = value; _m.FN.Clear(); _m.Touch(); }
        }
        public int QuadCount => _m.F.Count(f => f.IsQuad);
        public int TriangleCount => _m.F.Count(f => f.IsTriangle);

        public int AddFace(int vertex1, int vertex2, int vertex3) => _m.AddFaceChecked(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => _m.AddFaceChecked(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int AddFace(MeshFace face) => _m.AddFaceChecked(face);
        public int[] AddFaces(IEnumerable<MeshFace> faces) { var r = new List<int>(); if (faces != null) foreach (var f in faces) r.Add(AddFace(f)); return r.ToArray(); }
        public bool SetFace(int index, MeshFace face) { if (index < 0 || index >= _m.F.Count) return false; this[index] = face; return true; }
        public bool SetFace(int index, int vertex1, int vertex2, int vertex3) => SetFace(index, new MeshFace(vertex1, vertex2, vertex3));
        public bool SetFace(int index, int vertex1, int vertex2, int vertex3, int vertex4) => SetFace(index, new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public MeshFace GetFace(int index) => _m.F[index];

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
        public void RemoveAt(int index) => DeleteFaces(new[] { index }, false);
        public void Clear() { _m.F.Clear(); _m.FN.Clear(); _m.Touch(); }
        public void Destroy() => Clear();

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
        public int[] ToIntArray(bool asTriangles, out List<int> replacedIndices)
        {
            replacedIndices = new List<int>();
            for (int i = 0; i < _m.F.Count; i++) if (asTriangles && _m.F[i].IsQuad) replacedIndices.Add(i);
            return ToIntArray(asTriangles);
        }

        public Point3d GetFaceCenter(int faceIndex)
        {
            var idx = _m.FaceIdx(faceIndex);
            double x = 0, y = 0, z = 0;
            foreach (int k in idx) { x += _m.V[k].X; y += _m.V[k].Y; z += _m.V[k].Z; }
            return new Point3d(x / idx.Length, y / idx.Length, z / idx.Length);
        }
        public bool GetFaceVertices(int faceIndex, out Point3f a, out Point3f b, out Point3f c, out Point3f d)
        {
            var f = _m.F[faceIndex];
            a = Mesh.ToF(_m.V[f.A]); b = Mesh.ToF(_m.V[f.B]); c = Mesh.ToF(_m.V[f.C]); d = Mesh.ToF(_m.V[f.D]);
            return true;
        }
        public BoundingBox GetFaceBoundingBox(int faceIndex) => new BoundingBox(_m.FaceIdx(faceIndex).Select(k => _m.V[k]));
        public bool ConvertQuadsToTriangles()
        {
            var r = new List<MeshFace>();
            foreach (var f in _m.F) { if (f.IsQuad) { r.Add(new MeshFace(f.A, f.B, f.C)); r.Add(new MeshFace(f.A, f.C, f.D)); } else r.Add(f); }
            bool changed = r.Count != _m.F.Count;
            _m.F.Clear(); _m.F.AddRange(r); _m.FN.Clear(); _m.Touch();
            return changed;
        }
        public int[] GetConnectedFaces(int faceIndex)
        {
            var mine = new HashSet<int>(_m.FaceIdx(faceIndex));
            var r = new List<int>();
            for (int i = 0; i < _m.F.Count; i++) if (i != faceIndex && _m.FaceIdx(i).Any(mine.Contains)) r.Add(i);
            return r.ToArray();
        }
        public IEnumerator<MeshFace> GetEnumerator() => _m.F.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m;
        internal MeshVertexNormalList(Mesh m) { _m = m; }
        public int Count { get => _m.N.Count; set { if (value < _m.N.Count) _m.N.RemoveRange(value, _m.N.Count - value); while (_m.N.Count < value) _m.N.Add(new Vector3f(0, 0, 0)); } }
        public Vector3f this[int index] { get => _m.N[index]; set => _m.N[index] = value; }
        /// <summary>Area-weighted average of the normals of the faces around each vertex.</summary>
        public bool ComputeNormals() { _m.ComputeVertexNormals(); return true; }
        public int Add(Vector3f normal) { _m.N.Add(normal); return _m.N.Count - 1; }
        public int Add(Vector3d normal) => Add(Mesh.ToF(normal));
        public int Add(float x, float y, float z) => Add(new Vector3f(x, y, z));
        public int Add(double x, double y, double z) => Add(new Vector3d(x, y, z));
        public bool AddRange(Vector3f[] normals) { if (normals == null) return false; _m.N.AddRange(normals); return true; }
        public bool SetNormal(int index, Vector3f normal) { if (index < 0 || index >= _m.N.Count) return false; _m.N[index] = normal; return true; }
        public bool SetNormal(int index, Vector3d normal) => SetNormal(index, Mesh.ToF(normal));
        public bool SetNormals(Vector3f[] normals) { _m.N.Clear(); if (normals != null) _m.N.AddRange(normals); return true; }
        public bool UnitizeNormals() { for (int i = 0; i < _m.N.Count; i++) { var n = _m.N[i]; n.Unitize(); _m.N[i] = n; } return true; }
        public void Flip() { for (int i = 0; i < _m.N.Count; i++) _m.N[i] = -_m.N[i]; }
        public void Clear() => _m.N.Clear();
        public void Destroy() => Clear();
        public Vector3f[] ToFloatArray() => _m.N.ToArray();
        public IEnumerator<Vector3f> GetEnumerator() => _m.N.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m;
        internal MeshFaceNormalList(Mesh m) { _m = m; }
        public int Count { get => _m.FN.Count; set { if (value < _m.FN.Count) _m.FN.RemoveRange(value, _m.FN.Count - value); while (_m.FN.Count < value) _m.FN.Add(new Vector3f(0, 0, 0)); } }
        public Vector3f this[int index] { get => _m.FN[index]; set => _m.FN[index] = value; }
        public bool ComputeFaceNormals() { _m.ComputeFaceNormals(); return true; }
        public int AddFaceNormal(Vector3f normal) { _m.FN.Add(normal); return _m.FN.Count - 1; }
        public int AddFaceNormal(Vector3d normal) => AddFaceNormal(Mesh.ToF(normal));
        public int AddFaceNormal(double x, double y, double z) => AddFaceNormal(new Vector3d(x, y, z));
        public bool SetFaceNormal(int index, Vector3d normal) { if (index < 0 || index >= _m.FN.Count) return false; _m.FN[index] = Mesh.ToF(normal); return true; }
        public bool SetFaceNormal(int index, Vector3f normal) { if (index < 0 || index >= _m.FN.Count) return false; _m.FN[index] = normal; return true; }
        public bool UnitizeFaceNormals() { for (int i = 0; i < _m.FN.Count; i++) { var n = _m.FN[i]; n.Unitize(); _m.FN[i] = n; } return true; }
        public void Clear() => _m.FN.Clear();
        public void Destroy() => Clear();
        public IEnumerator<Vector3f> GetEnumerator() => _m.FN.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        readonly Mesh _m;
        internal MeshVertexColorList(Mesh m) { _m = m; }
        public int Count { get => _m.C.Count; set { if (value < _m.C.Count) _m.C.RemoveRange(value, _m.C.Count - value); while (_m.C.Count < value) _m.C.Add(Color.Black); } }
        public Color this[int index] { get => _m.C[index]; set => _m.C[index] = value; }
        public int Add(Color color) { _m.C.Add(color); return _m.C.Count - 1; }
        public int Add(int red, int green, int blue) => Add(Color.FromArgb(red, green, blue));
        public bool AppendColors(Color[] colors) { if (colors == null) return false; _m.C.AddRange(colors); return true; }
        public bool SetColor(int index, Color color) { if (index < 0 || index >= _m.C.Count) return false; _m.C[index] = color; return true; }
        public bool SetColor(int index, int red, int green, int blue) => SetColor(index, Color.FromArgb(red, green, blue));
        public bool SetColors(Color[] colors) { _m.C.Clear(); if (colors != null) _m.C.AddRange(colors); return true; }
        public bool CreateMonotoneMesh(Color baseColor) { _m.C.Clear(); for (int i = 0; i < _m.V.Count; i++) _m.C.Add(baseColor); return true; }
        public Color[] ToARGBArray() => _m.C.ToArray();
        public void Clear() => _m.C.Clear();
        public void Destroy() => Clear();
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
        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2)
        {
            var key = topologyVertex1 < topologyVertex2 ? (topologyVertex1, topologyVertex2) : (topologyVertex2, topologyVertex1);
            return B.Lookup.TryGetValue(key, out int e) ? e : -1;
        }
        public int[] GetEdgesForFace(int faceIndex)
        {
            var idx = _m.FaceIdx(faceIndex); var r = new List<int>();
            for (int k = 0; k < idx.Length; k++) { int e = GetEdgeIndex(B.VertToTopo[idx[k]], B.VertToTopo[idx[(k + 1) % idx.Length]]); if (e >= 0) r.Add(e); }
            return r.ToArray();
        }
        public bool IsNgonInterior(int topologyEdgeIndex) => false;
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
        public int[] MeshVertexIndices(int topologyVertexIndex) => B.TopoToVerts[topologyVertexIndex].ToArray();
        public int[] ConnectedTopologyVertices(int topologyVertexIndex)
        {
            var r = new List<int>();
            foreach (var (a, b) in B.Edges) { if (a == topologyVertexIndex) r.Add(b); else if (b == topologyVertexIndex) r.Add(a); }
            return r.ToArray();
        }
        public int[] ConnectedTopologyVertices(int topologyVertexIndex, bool sorted) => ConnectedTopologyVertices(topologyVertexIndex);
        public int[] ConnectedEdges(int topologyVertexIndex)
        {
            var r = new List<int>();
            for (int e = 0; e < B.Edges.Count; e++) if (B.Edges[e].a == topologyVertexIndex || B.Edges[e].b == topologyVertexIndex) r.Add(e);
            return r.ToArray();
        }
        public int[] ConnectedFaces(int topologyVertexIndex)
        {
            var verts = new HashSet<int>(B.TopoToVerts[topologyVertexIndex]);
            var r = new List<int>();
            for (int i = 0; i < _m.F.Count; i++) if (_m.FaceIdx(i).Any(verts.Contains)) r.Add(i);
            return r.ToArray();
        }
        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
