using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Base drawing surface for preview commands: draws a <see cref="ZObjectUnit"/> at its
/// <c>CurrentXform</c> (clash colours when hit) or a <see cref="ZInstance"/> at its <c>Xform</c>,
/// with feature edges for mesh proxies.
/// </summary>
public abstract class ZPreviewConduit : DisplayConduit
{
    public static readonly DisplayMaterial MatNormal = new(System.Drawing.Color.FromArgb(129, 1, 0), .1);
    public static readonly DisplayMaterial MatClash = new(System.Drawing.Color.Red, .1);
    public static readonly System.Drawing.Color WireNormal = System.Drawing.Color.FromArgb(129, 1, 0);
    public static readonly System.Drawing.Color WireClash = System.Drawing.Color.Red;

    protected void DrawUnit(DrawEventArgs e, ZObjectUnit unit)
    {
        // Every push is matched by a pop, so the display transform is restored for whatever draws
        // next.
        e.Display.PushModelTransform(unit.CurrentXform);
        DrawGeometry(e.Display, unit, unit.IsHit ? MatClash : MatNormal, unit.IsHit ? WireClash : WireNormal);
        e.Display.PopModelTransform();
    }

    /// <summary>Draws an instance's source unit at its <see cref="ZInstance.Xform"/> in the normal colours.</summary>
    protected void DrawInstance(DrawEventArgs e, ZInstance inst)
    {
        e.Display.PushModelTransform(inst.Xform);
        DrawGeometry(e.Display, inst.Source, MatNormal, WireNormal);
        e.Display.PopModelTransform();
    }

    public static void DrawGeometry(DisplayPipeline dp, ZObjectUnit unit, DisplayMaterial mat, System.Drawing.Color wire)
    {
        // Blocks show only their bounding box, and both the proxy mesh and the member objects are
        // skipped.
        if (unit.IsBlock)
        {
            dp.DrawBox(unit.BBox, wire, 2);
            return;
        }
        if (unit.ProxyMesh is Mesh m)
        {
            dp.DrawMeshShaded(m, mat);
            foreach (Line fe in FeatureEdges(m))
                dp.DrawLine(fe, wire, 2);
        }
        // Only curves, points and point clouds are drawn from the objects, so surface geometry
        // appears only through the proxy mesh.
        foreach (RhinoObject ro in unit.Objects)
        {
            if (ro.Geometry is Curve c)
                dp.DrawCurve(c, wire, 2);
            else if (ro.Geometry is Point p)
                dp.DrawPoint(p.Location, PointStyle.ControlPoint, 3, wire);
            else if (ro.Geometry is PointCloud pc)
                dp.DrawPointCloud(pc, 2, wire);
        }
    }

    private const double FoldAngleCos = 0.999;

    /// <summary>
    /// Edges of a mesh proxy that are naked or non-manifold, or where the two adjacent face normals have a dot
    /// product below <see cref="FoldAngleCos"/> - the fold lines of the mesh. Purely a viewport overlay.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Line> FeatureEdges(Mesh mesh)
    {
        // FaceNormals are read below, so they are computed first; this updates the passed mesh
        // itself.
        mesh.FaceNormals.ComputeFaceNormals();
        var topo = mesh.TopologyEdges;
        for (int i = 0, n = topo.Count; i < n; i++)
        {
            int[] faces = topo.GetConnectedFaces(i);
            // Edges not shared by exactly two faces are always drawn; shared ones only where they fold.
            bool drawn = faces.Length != 2;
            if (!drawn)
            {
                Vector3f a = mesh.FaceNormals[faces[0]];
                Vector3f b = mesh.FaceNormals[faces[1]];
                // The dot product equals the cosine only for unit normals. The 0.999 threshold
                // draws edges that fold by more than about 2.6 degrees.
                drawn = a.X * b.X + a.Y * b.Y + a.Z * b.Z < FoldAngleCos;
            }
            if (drawn)
                yield return topo.EdgeLine(i);
        }
    }
}
