using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace BrabeVik;

/// <summary>
/// One applied-but-uncommitted sectioning operation. Solids is the geometry drawn for it, with Outline the cut wire.
/// </summary>
public class ZSectionData
{
    public Guid SectionId;
    public Guid MarkId;
    public int LabelIndex;
    public Polyline Mark = new();
    public Vector3d PlaneNormal = Vector3d.ZAxis;
    public int KeepSign = 1;
    public bool Visible = true;
    /// <summary>Every object this section reads.</summary>
    public readonly List<Guid> Targets = new();
    /// <summary>Everything shown for the section, shaded and wired.</summary>
    public readonly List<DrawPart> Solids = new();
    /// <summary>Cut wire only.</summary>
    public readonly List<Line> Outline = new();
    /// <summary>Ids already previewed.</summary>
    public readonly HashSet<Guid> Previewed = new();
    /// <summary>Targets' extents at last build.</summary>
    public BoundingBox TargetBox = BoundingBox.Empty;

    /// <summary>Drops the baked display geometry.</summary>
    public void ClearPayload() { Solids.Clear(); Outline.Clear(); Previewed.Clear(); }

    /// <summary>One drawable section part, with its per-mode materials.</summary>
    public class DrawPart
    {
        public GeometryBase Geo = new Mesh();
        public DisplayMaterial Material = ZSectionConduit.DefaultMaterial;
        /// <summary>Material used in the Rendered display mode.</summary>
        public DisplayMaterial RenderMaterial = ZSectionConduit.DefaultMaterial;
        public DisplayMaterial Ghosted = ZSectionConduit.DefaultMaterial;
        public Color Wire = Color.Gray;
    }
}

public static class ZSectionState
{
    public static readonly Dictionary<Guid, ZSectionData> Sections = new();
    /// <summary>Object ids this plugin itself hid.</summary>
    public static readonly HashSet<Guid> HiddenByUs = new();
}

/// <summary>Draws each visible section's parts and outline, plus its arrow.</summary>
public class ZSectionConduit : DisplayConduit
{
    public static readonly DisplayMaterial DefaultMaterial = new(Color.FromArgb(210, 210, 210));
    public static readonly DisplayMaterial ArcticMaterial = new(Color.FromArgb(248, 248, 248));
    public static Color ArcticEdgeColor = Color.FromArgb(90, 90, 90);
    public static int OutlineWidth = 3;
    public static Color DirectionColor = Color.Red;
    public static Guid SelectedMarkId = Guid.Empty;
    public static Color HighlightColor = Color.Yellow;

    /// <summary>
    /// Created on first access and shared from then on.
    /// </summary>
    public static ZSectionConduit Instance => _instance ??= new ZSectionConduit();
    private static ZSectionConduit _instance;

    /// <summary>True when shadows are on and the lighting is not ambient occlusion; wires are skipped then.</summary>
    private static bool ShouldAvoidShadowGhostWireframe(DrawEventArgs e)
    {
        DisplayPipelineAttributes attrs = e.Display.DisplayPipelineAttributes;
        // Without pipeline attributes this returns false, so wires are drawn.
        return attrs is not null
            && attrs.ShadowsOn
            && attrs.LightingScheme != DisplayPipelineAttributes.LightingSchema.AmbientOcclusion;
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        foreach (var s in ZSectionState.Sections.Values)
        {
            // Hidden sections add nothing to the viewport extents.
            if (!s.Visible) continue;
            foreach (var p in s.Solids)
                if (p.Geo.IsValid) e.IncludeBoundingBox(p.Geo.GetBoundingBox(false));
        }
    }

    internal static Color MarkColor(RhinoDoc doc, Guid markId)
    {
        RhinoObject o = doc?.Objects.FindId(markId);
        // A null document or a missing mark object falls back to DirectionColor.
        return o is null ? DirectionColor : o.Attributes.DrawColor(doc);
    }

    internal static bool MarkLayerVisible(RhinoDoc doc, Guid markId)
    {
        RhinoObject o = doc?.Objects.FindId(markId);
        // A missing mark counts as visible, so the arrow can still be drawn from the cached
        // polyline.
        if (o is null) return true;
        Layer layer = doc.Layers[o.Attributes.LayerIndex];
        // A layer index with no layer behind it also counts as visible.
        return layer is null || layer.IsVisible;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Shading is assumed on when the pipeline attributes are absent.
        bool shaded = e.Display.DisplayPipelineAttributes?.ShadingEnabled ?? true;
        // Display modes are matched by English name, case-insensitively.
        string mode = e.Viewport?.DisplayMode?.EnglishName ?? "";
        bool arctic = mode.Equals("Arctic", System.StringComparison.OrdinalIgnoreCase);
        bool ghost = mode.Equals("Ghosted", System.StringComparison.OrdinalIgnoreCase);
        bool avoidShadowGhostWire = ShouldAvoidShadowGhostWireframe(e);
        foreach (var s in ZSectionState.Sections.Values)
        {
            // Direction-mark color: default red, or the mark object's own draw color.
            Color markColor = MarkColor(e.RhinoDoc, s.MarkId);
            // If the mark's layer is hidden, neither the outline nor the arrow is drawn.
            bool markVisible = MarkLayerVisible(e.RhinoDoc, s.MarkId);
            // A hidden section hides its parts and outline; its arrow still follows the mark layer.
            if (s.Visible)
            {
                foreach (var p in s.Solids)
                {
                    // Arctic replaces each part's own wire colour with one shared edge colour.
                    Color part = arctic ? ArcticEdgeColor : p.Wire;
                    switch (p.Geo)
                    {
                        case Brep brep:
                            if (shaded) e.Display.DrawBrepShaded(brep, PickMaterial(p, mode));
                            if (!ghost && !avoidShadowGhostWire) e.Display.DrawBrepWires(brep, part, -1);
                            break;
                        // Empty meshes are skipped. Geometry that is neither a Brep nor a mesh is
                        // never drawn.
                        case Mesh mesh when mesh.Faces.Count > 0:
                            if (shaded) e.Display.DrawMeshShaded(mesh, PickMaterial(p, mode));
                            if (!ghost && !avoidShadowGhostWire) DrawEdges(e, mesh, part);
                            break;
                    }
                }
                if (markVisible && !avoidShadowGhostWire) foreach (var line in s.Outline)
                        e.Display.DrawLine(line, markColor, OutlineWidth);
            }
            if (markVisible) DrawDirection(e, s);
        }
    }

    /// <summary>Picks the per-mode material for a section part.</summary>
    private static DisplayMaterial PickMaterial(ZSectionData.DrawPart p, string mode)
    {
        if (mode.Equals("Arctic", System.StringComparison.OrdinalIgnoreCase)) return ArcticMaterial;
        if (mode.Equals("Ghosted", System.StringComparison.OrdinalIgnoreCase)) return p.Ghosted;
        if (mode.Equals("Rendered", System.StringComparison.OrdinalIgnoreCase)) return p.RenderMaterial;
        return p.Material;
    }

    private static void DrawEdges(DrawEventArgs e, Mesh m, Color c)
    {
        // Only naked (boundary) edges are outlined, not every mesh edge. A null result draws
        // nothing.
        var naked = m.GetNakedEdges();
        if (naked is null) return;
        foreach (var poly in naked) e.Display.DrawPolyline(poly, c, 1);
    }

    /// <summary>
    /// The mark's live polyline from its document object; the cached fallback when the object is gone
    /// or is not a polyline of at least two points.
    /// </summary>
    internal static Polyline LiveMark(RhinoDoc doc, Guid markId, Polyline fallback)
    {
        // Only a curve that converts to a polyline of at least two points replaces the cached
        // mark.
        if (doc?.Objects.FindId(markId) is RhinoObject o && o.Geometry is Curve c
            && c.TryGetPolyline(out Polyline pl) && pl.Count >= 2)
            return pl;
        return fallback;
    }

    private static void DrawDirection(DrawEventArgs e, ZSectionData s)
    {
        Polyline pl = LiveMark(e.RhinoDoc, s.MarkId, s.Mark);
        // The cached fallback can itself be degenerate.
        if (pl.Count < 2) return;
        // The selected mark's highlight takes precedence over the mark's own colour.
        Color color = s.MarkId == ZSectionConduit.SelectedMarkId
            ? ZSectionConduit.HighlightColor
            : MarkColor(e.RhinoDoc, s.MarkId);
        DrawEndMarkers(e, pl, s.PlaneNormal, s.KeepSign, color, s.LabelIndex);
    }

    /// <summary>The filled, labelled arrow at one end of a mark, pointing to the kept side.</summary>
    private static void DrawEndMarker(DrawEventArgs e, Point3d at, Vector3d seg, Vector3d n,
        int keepSign, double len, Color color, string label)
    {
        // Sideways direction in the section plane. Unitize fails, and no marker is drawn, when the
        // segment has zero length or is parallel to n.
        Vector3d side = Vector3d.CrossProduct(seg, n);
        if (!side.Unitize()) return;
        // KeepSign flips the arrow so that it points to the kept side.
        side *= keepSign;
        // Segment direction re-derived inside the plane, so the base of the arrow lies in it.
        Vector3d along = Vector3d.CrossProduct(n, side);
        if (!along.Unitize()) return;
        // The arrow is len long and 16% of len wide, centred on the end point. For len = 6 that is
        // 6 by 0.96.
        double arrow = len, tail = len * 0.16;
        Point3d a = at - along * (tail * 0.5), b = at + along * (tail * 0.5);
        e.Display.DrawPolygon(new[] { a, b, b + side * arrow, a + side * arrow }, color, filled: true);
        // The label sits 0.4 * len past the arrow tip, drawn as 24 px text.
        e.Display.Draw2dText(label, color, at + side * (arrow + len * 0.4), true, 24);
    }

    internal static void DrawEndMarkers(DrawEventArgs e, Polyline pl, Vector3d n,
        int keepSign, Color color, int labelIndex)
    {
        // Vector3d is a struct, so Unitize only changes this local copy of the normal.
        if (pl.Count < 2 || !n.Unitize()) return;
        // Arrow size is 6% of the mark's bounding-box diagonal: a diagonal of 50 gives 3. A
        // zero-size box falls back to 1.5.
        double len = 0.06 * pl.BoundingBox.Diagonal.Length;
        if (len <= RhinoMath.ZeroTolerance) len = 1.5;
        string letter = ZSectionLabel.Letter(labelIndex);
        // Each end takes the direction of its own end segment. The end label is the start letter
        // plus an apostrophe.
        DrawEndMarker(e, pl[0], pl[1] - pl[0], n, keepSign, len, color, letter);
        DrawEndMarker(e, pl[^1], pl[^1] - pl[^2], n, keepSign, len, color, letter + "'");
    }
}

/// <summary>
/// One applied-but-uncommitted cut sectioning operation.
/// </summary>
public class ZSectionCutData
{
    public Guid SectionId;
    public Guid MarkId;                 // the mark this cut follows
    public int LabelIndex;
    public Polyline Mark = new();       // cached mark vertices (world)
    public Vector3d PlaneNormal = Vector3d.ZAxis;
    public int KeepSign = 1;
    public bool Visible = true;
    /// <summary>Every object this cut reads.</summary>
    public readonly List<Guid> Targets = new();
}

/// <summary>Process-level registry of cut sections.</summary>
public static class ZSectionCutState
{
    /// <summary>Cut sections keyed by their section id.</summary>
    public static readonly Dictionary<Guid, ZSectionCutData> Sections = new();
    /// <summary>Original target geometry per id.</summary>
    public static readonly Dictionary<Guid, GeometryBase> Originals = new();
    /// <summary>Object id -> owning section.</summary>
    public static readonly Dictionary<Guid, Guid> Owner = new();

    /// <summary>
    /// All three maps are cleared together, so no owner entry or original geometry is left pointing
    /// at a removed section.
    /// </summary>
    public static void Clear()
    {
        Sections.Clear();
        Originals.Clear();
        Owner.Clear();
    }
}

/// <summary>
/// Draws each cut section's arrow, same direction mark as the labelled sectioning.
/// </summary>
public class ZSectionCutConduit : DisplayConduit
{
    /// <summary>
    /// Created eagerly, unlike ZSectionConduit.Instance.
    /// </summary>
    public static readonly ZSectionCutConduit Instance = new();

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // The Visible flag is not checked here. Only the mark's layer visibility decides whether
        // an arrow is drawn.
        foreach (var s in ZSectionCutState.Sections.Values)
            DrawDirection(e, s);
    }

    private static void DrawDirection(DrawEventArgs e, ZSectionCutData s)
    {
        if (!ZSectionConduit.MarkLayerVisible(e.RhinoDoc, s.MarkId)) return;   // hidden mark layer → nothing drawn
        Polyline pl = ZSectionConduit.LiveMark(e.RhinoDoc, s.MarkId, s.Mark);
        if (pl.Count < 2) return;   // degenerate mark → nothing to draw
        Color color = s.MarkId == ZSectionConduit.SelectedMarkId
            ? ZSectionConduit.HighlightColor
            : ZSectionConduit.MarkColor(e.RhinoDoc, s.MarkId);
        ZSectionConduit.DrawEndMarkers(e, pl, s.PlaneNormal, s.KeepSign, color, s.LabelIndex);
    }
}
