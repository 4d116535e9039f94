/*
 * Draws a spiral stair preview in Rhino viewports: shaded breps in structural and frame colours,
 * rail curves, labelled debug dots, and a status panel with riser, tread, run and radius text plus
 * wrapped warnings. Callers fill the public lists and strings, then call SetActive. SetActive
 * toggles the conduit and also claims or frees the HUD slot that DrawForeground uses to place the
 * panel.
 */
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

internal class ZSpiralStairConduit : DisplayConduit
{
    public System.Collections.Generic.List<Brep> Breps { get; set; } = new();
    public System.Collections.Generic.List<Brep> Stringers { get; set; } = new();
    public System.Collections.Generic.List<Curve> Rails { get; set; } = new();
    public System.Collections.Generic.List<(Point3d pos, string label)> DebugMarkers { get; set; } = new();
    public string Title = "";
    public string RiserText = "";
    public string TreadsText = "";
    public string TreadDepthText = "";
    public string RadiusText = "";
    public System.Collections.Generic.List<ZWarning> Warns = new();

    static readonly DisplayMaterial MatTeal = ZMaterials.Frame;
    static readonly System.Drawing.Color WireTeal = ZMaterials.FrameWire;
    static readonly System.Drawing.Color RailCol = System.Drawing.Color.FromArgb(237, 235, 221);

    public ZSpiralStairConduit() { }

    public void SetActive(bool on)
    {
        Enabled = on;
        if (on) ZStatusHud.Reserve(this, 220);
        else ZStatusHud.Release(this);
    }

    /// <summary>
    /// Includes every non-null item, with debug dots as single-point boxes, so the view's clipping
    /// range covers everything drawn.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        foreach (var b in Breps)     if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
        foreach (var b in Stringers) if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
        foreach (var r in Rails)     if (r != null) e.IncludeBoundingBox(r.GetBoundingBox(false));
        foreach (var (pos, _) in DebugMarkers)
            e.IncludeBoundingBox(new BoundingBox(pos, pos));
    }

    /// <summary>
    /// A render mesh is ensured on each brep before it is shaded. Null entries in any list are
    /// skipped.
    /// </summary>
    protected override void PostDrawObjects(DrawEventArgs e)
    {
        foreach (var b in Breps)
        {
            if (b == null) continue;
            ZPreviewMesh.EnsureRenderMesh(b, null);
            e.Display.DrawBrepShaded(b, ZMaterials.Structural);
            e.Display.DrawBrepWires(b, ZMaterials.StructuralWire, -1);
        }
        foreach (var b in Stringers)
        {
            if (b == null) continue;
            ZPreviewMesh.EnsureRenderMesh(b, null);
            e.Display.DrawBrepShaded(b, MatTeal);
            e.Display.DrawBrepWires(b, WireTeal, -1);
        }
        foreach (var r in Rails)
        {
            if (r == null) continue;
            e.Display.DrawCurve(r, RailCol, 3);
        }
        foreach (var (pos, label) in DebugMarkers)
            e.Display.DrawDot(pos, label, System.Drawing.Color.Lime, System.Drawing.Color.Black);
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        var d = e.Display;
        var warnLines = new System.Collections.Generic.List<ZWarning>();
        // Warnings are wrapped to a width of 204 so they fit inside the 220-wide panel.
        foreach (var w in Warns) ZHudPanel.Wrap(w, 204, 15, warnLines);

        ZStatusHud.SetWidth(this, 220);
        var rows = new[]
        {
            ("Riser", RiserText),
            ("Tread", TreadDepthText),
            ("Run", TreadsText),
            ("Radius", RadiusText),
        };
        // The panel's right edge sits at the slot's right x for the current viewport width, and
        // its top sits 8 down from the top of the view.
        int panelX = ZStatusHud.SlotRightX(this, e.Viewport.Size.Width) - 220;
        ZHudPanel.Draw(d, panelX, 8, Title, rows, warnLines);
    }
}
