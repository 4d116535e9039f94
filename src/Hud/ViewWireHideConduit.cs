using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
namespace BrabeVik;

/// <summary>Draws overlays while the ViewAnalysisDialog is open:
///   <br/>1. Objects whose Id is in Ids are drawn with DrawMeshFalseColors (plus grid-colour
///      wires when ShowGrid) instead of their normal render path.
///   <br/>2. If ShowGrid is true: every mesh in GridMeshes gets DrawMeshWires in the grid colour.
///   <br/>3. An optional shaded occluder preview mesh.
///   <br/>4. If ShowPointLabels is true: per-sample 3D text values.</summary>
class ViewWireHideConduit : DisplayConduit
{
    public HashSet<Guid> Ids = new();        // source Rhino object ids → drawn with false colors
    public List<Mesh> GridMeshes = new();    // grid sample meshes → draw as wires when ShowGrid
    public bool ShowGrid = true;             // master toggle for the grid wire path
    public bool ShowPointLabels;              // master toggle for per-sample 3D text labels
    /// <summary>Per-sample label data: (center, right, up, height, value). The label text is the
    /// value rounded to an integer, centered on the point in the plane spanned by right and up.</summary>
    public List<(Point3d center, Vector3d right, Vector3d up, double height, double value)> PointLabels = new();
    static readonly Color GridColor = System.Drawing.Color.FromArgb(60, 60, 60);

    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        // Only objects listed in Ids whose geometry is a Mesh are replaced. Everything else
        // renders normally.
        if (!Ids.Contains(e.RhinoObject.Id)) return;
        if (e.RhinoObject.Geometry is not Mesh mesh) return;
        e.Display.DrawMeshFalseColors(mesh);
        if (ShowGrid) e.Display.DrawMeshWires(mesh, GridColor, 1);
        // Suppresses Rhino's own draw, so the false-colour mesh is not painted over.
        e.DrawObject = false;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (ShowGrid)
            foreach (var m in GridMeshes)
                e.Display.DrawMeshWires(m, GridColor, 1);
        // Drawn only when both mesh and material are set and the mesh has faces.
        if (OccluderPreviewMesh != null && OccluderPreviewMaterial != null && OccluderPreviewMesh.Faces.Count > 0)
            e.Display.DrawMeshShaded(OccluderPreviewMesh, OccluderPreviewMaterial);
        if (!ShowPointLabels) return;
        foreach (var (center, right, up, height, value) in PointLabels)
        {
            // F0 rounds to an integer, so 42.6 becomes "43".
            var tag = $"{value:F0}";

            // Center the text on the sample point.
            var p = new Plane(center - right * (tag.Length * height * 0.3) - up * (height * 0.5), right, up);
            e.Display.Draw3dText(new Rhino.Display.Text3d(tag, p, height), System.Drawing.Color.Black);
        }
    }

    /// <summary>Optional occluder preview mesh, drawn shaded with <see cref="OccluderPreviewMaterial"/>;
    /// null when there is nothing to preview.</summary>
    public Mesh? OccluderPreviewMesh;

    /// <summary>Material used to draw <see cref="OccluderPreviewMesh"/>.</summary>
    public Rhino.Display.DisplayMaterial? OccluderPreviewMaterial;
}
