/*
 * Holds a railing preview as nine mesh groups plus baseline curves and draws them on every redraw
 * as a Rhino display conduit. Each Set call replaces one group's meshes and precomputes that
 * group's edge lines, so drawing only walks stored lists. CalculateBoundingBox adds every group
 * and every baseline so the view frames them. PostDrawObjects shades each group with its own
 * material and edge colour, passes glass through a front-face filter, and draws the baselines
 * last. SetActive switches the whole overlay on or off.
 */
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Draws a composed railing in the Preview Rhino scene - baseline(s) in yellow, solids and rails as
/// shaded meshes with their feature edges, handrail and connector blocks in off-white, fixing plates in
/// near-black, glass translucent, plus metal and guard parts. Bounding box is widened so the overlay stays
/// framed.</summary>
internal class ZRailingConduit : DisplayConduit
{
    private static readonly Color BaseCol = Color.FromArgb(255, 220, 0);
    private static readonly DisplayMaterial GlassMat = ZMaterials.Glass;
    private static readonly Color GlassWire = Color.FromArgb(120, 150, 180);
    /// <summary>
    /// Each group pairs shaded meshes with edge lines drawn over them in the group's wire colour;
    /// handrail and connectors share one material but remain separate groups.
    /// </summary>
    private readonly Group _solids = new Group();
    private readonly Group _rails = new Group();
    private readonly Group _hand = new Group();
    private readonly Group _conn = new Group();
    private readonly Group _fix = new Group();
    private readonly Group _glass = new Group();
    private readonly Group _metal = new Group();
    private readonly Group _guardPipe = new Group();
    private readonly Group _guardBase = new Group();
    public List<Curve> Baselines { get; set; } = new List<Curve>();
    public string Title = "";
    public string HeightText = "";
    public string PostsText = "";
    public string InfillText = "";
    public string GapText = "";
    public string InfillLabel = "Bal.";
    public List<ZWarning> Warns = new List<ZWarning>();

    private sealed class Group
    {
        public List<Mesh> Meshes = new List<Mesh>();
        public List<Line> Edges = new List<Line>();
    }

    public void SetSolids(List<Mesh> m) { Fill(_solids, m); }
    public void SetRails(List<Mesh> m) { Fill(_rails, m); }
    public void SetHandrail(List<Mesh> m) { Fill(_hand, m); }
    public void SetConnectors(List<Mesh> m) { Fill(_conn, m); }

    private static readonly Color MetalWire = Color.FromArgb(80, 80, 85);

    public void SetFixings(List<Mesh> m) { Fill(_fix, m); }
    public void SetGlass(List<Mesh> m) { Fill(_glass, m); }
    public void SetMetal(List<Mesh> m) { Fill(_metal, m); }
    public void SetGuardPipe(List<Mesh> m) { Fill(_guardPipe, m); }
    public void SetGuardBase(List<Mesh> m) { Fill(_guardBase, m); }

    private static void Fill(Group g, List<Mesh> meshes)
    {
        // The caller's list is stored as is, not copied, and null becomes an empty list; edges are
        // taken only here, so meshes added to that list later are shaded but get no edges.
        g.Meshes = meshes ?? new List<Mesh>();
        g.Edges = new List<Line>();
        foreach (var m in g.Meshes)
        {
            if (m == null) { continue; }
            // Null meshes add no edges here and are skipped again when the group is drawn.
            g.Edges.AddRange(ZPreviewConduit.FeatureEdges(m));
        }
    }

    public void SetActive(bool on) => Enabled = on;

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Every group and baseline counts, including empty groups, so the view frames the whole
        // railing.
        foreach (var g in new[] { _solids, _rails, _hand, _conn, _fix, _glass, _metal, _guardPipe, _guardBase })
        {
            foreach (var m in g.Meshes)
            {
                if (m != null) { e.IncludeBoundingBox(m.GetBoundingBox(false)); }
            }
        }
        foreach (var b in Baselines)
        {
            if (b != null) { e.IncludeBoundingBox(b.GetBoundingBox(false)); }
        }
    }

    /// <summary>Handrail and connector blocks draw off-white, fixing plates near-black.</summary>
    private static readonly DisplayMaterial HandMat = new DisplayMaterial(Color.FromArgb(237, 235, 221));
    private static readonly Color HandWire = Color.FromArgb(150, 148, 135);
    private static readonly DisplayMaterial FixMat = new DisplayMaterial(Color.FromArgb(27, 23, 23));
    private static readonly Color FixWire = Color.FromArgb(27, 23, 23);
    private static readonly DisplayMaterial GuardMat = new DisplayMaterial(Color.FromArgb(242, 194, 0));
    private static readonly Color GuardWire = Color.FromArgb(150, 120, 0);
    /// <summary>
    /// Guard bases and plain metal parts share the metal material and differ only in edge colour.
    /// </summary>
    private static readonly DisplayMaterial BaseMat = ZMaterials.Metal;
    private static readonly Color BaseWire = Color.FromArgb(90, 96, 105);
    private static readonly DisplayMaterial MetalMat = ZMaterials.Metal;

    /// <summary>Draws only the camera-facing faces of each mesh, so translucent glass doesn't show both of its
    /// surfaces.</summary>
    private void DrawTranslucent(Group g, DisplayMaterial mat, Color wire, int width, DrawEventArgs e)
    {
        // Runs on every redraw, so the front faces are rebuilt against the current camera and
        // follow orbiting, while the edges come from the full glass meshes and are drawn for front
        // and back alike.
        var viewDir = e.Display.Viewport.CameraDirection;
        foreach (var m in g.Meshes)
        {
            // Null, empty or fully back-facing meshes come back as null and are skipped.
            var front = ZPreviewMesh.FrontFaces(m, viewDir);
            if (front == null) { continue; }
            e.Display.DrawMeshShaded(front, mat);
        }
        foreach (var ln in g.Edges) { e.Display.DrawLine(ln, wire, width); }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        void Draw(Group g, DisplayMaterial mat, Color wire, int width)
        {
            foreach (var m in g.Meshes)
            {
                if (m == null) { continue; }
                e.Display.DrawMeshShaded(m, mat);
            }
            foreach (var ln in g.Edges) { e.Display.DrawLine(ln, wire, width); }
        }
        // Structural solids and rails get 2-unit edges, all other groups 1.
        Draw(_solids, ZMaterials.Structural, ZMaterials.StructuralWire, 2);
        Draw(_rails, ZMaterials.Frame, ZMaterials.FrameWire, 2);
        Draw(_hand, HandMat, HandWire, 1);
        Draw(_conn, HandMat, HandWire, 1);
        Draw(_fix, FixMat, FixWire, 1);
        DrawTranslucent(_glass, GlassMat, GlassWire, 1, e);
        Draw(_metal, MetalMat, MetalWire, 1);
        Draw(_guardPipe, GuardMat, GuardWire, 1);
        Draw(_guardBase, BaseMat, BaseWire, 1);
        // The baselines come after every mesh group, so they are drawn last.
        foreach (var c in Baselines)
        {
            if (c == null) { continue; }
            e.Display.DrawCurve(c, BaseCol, 2);
        }
    }
}
