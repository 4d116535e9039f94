/*
 * Builds render-quality preview meshes from Breps and prepares them for drawing. Each Brep's
 * per-face meshes are merged into one mesh, and a cached variant remembers the result per list
 * object. A Brep's own face render meshes can be filled in when any are missing, and a mesh can be
 * cut down to its camera-facing faces for drawing glass. Meshing uses QualityRenderMesh whenever
 * no parameters are passed, and null inputs give an empty list, null or no change instead of an
 * error.
 */
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace BrabeVik;

public static class ZPreviewMesh
{
    public static MeshingParameters Quality => MeshingParameters.QualityRenderMesh;

    public static List<Mesh> Meshes(IEnumerable<Brep> breps, MeshingParameters mp = null)
    {
        var result = new List<Mesh>();
        if (breps == null) { return result; }
        foreach (var b in breps)
        {
            if (b == null) { continue; }
            var faces = Mesh.CreateFromBrep(b, mp ?? Quality);
            if (faces == null) { continue; }
            var whole = new Mesh();
            foreach (var m in faces)
            {
                if (m != null) { whole.Append(m); }
            }
            // Breps that are null, fail to mesh or yield no faces are dropped, so the result can
            // be shorter than the input and its indices need not match the input order.
            if (whole.Faces.Count > 0) { result.Add(whole); }
        }
        return result;
    }

    private static readonly ConditionalWeakTable<object, List<Mesh>> _listCache = new ConditionalWeakTable<object, List<Mesh>>();

    public static List<Mesh> CachedMeshes(List<Brep> breps)
    {
        if (breps == null) { return new List<Mesh>(); }
        // The key is the list object, held weakly, so the entry lives as long as the list does;
        // adding or removing Breps in that same list later still returns the first result, always
        // meshed with the default parameters.
        return _listCache.GetValue(breps, key => Meshes((List<Brep>)key));
    }

    /// <summary>
    /// The camera-facing part of a composite mesh - one Compact copy whose normals point at the camera (for
    /// glass, which is otherwise drawn double-siding, i.e. see-through at both ends of a run).
    /// </summary>
    public static Mesh FrontFaces(Mesh src, Vector3d viewDir)
    {
        if (src == null || src.Faces.Count == 0) { return null; }
        // Recomputes the face normals of the caller's mesh in place, so the dot test below works
        // on current normals.
        src.FaceNormals.ComputeFaceNormals();
        var m = new Mesh();
        m.Vertices.AddVertices(src.Vertices);
        for (int i = 0; i < src.Faces.Count && i < src.FaceNormals.Count; i++)
        {
            // Keeps a face only when its normal points against the view direction, toward the
            // camera; an edge-on face with a dot of exactly 0 is dropped.
            if (!(src.FaceNormals[i] * (Vector3f)viewDir >= 0)) { m.Faces.AddFace(src.Faces[i]); }
        }
        if (m.Faces.Count == 0) { return null; }
        // Every source vertex was copied, so Compact removes those that no kept face uses.
        m.Compact();
        m.Normals.ComputeNormals();
        return m;
    }

    public static void EnsureRenderMesh(Brep b, MeshingParameters mp = null)
    {
        if (b == null) { return; }
        bool missing = false;
        foreach (var f in b.Faces)
        {
            if (f.GetMesh(MeshType.Render) == null) { missing = true; break; }
        }
        if (!missing) { return; }
        var meshes = Mesh.CreateFromBrep(b, mp ?? Quality);
        if (meshes == null) { return; }
        // A single face without a render mesh triggers re-meshing of the whole Brep; face i then
        // gets meshes[i], replacing any mesh it already had, and surplus entries on either side
        // are ignored.
        int n = Math.Min(meshes.Length, b.Faces.Count);
        for (int i = 0; i < n; i++)
        {
            if (meshes[i] != null) { b.Faces[i].SetMesh(MeshType.Render, meshes[i]); }
        }
    }
}
