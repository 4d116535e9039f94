using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
namespace BrabeVik;

/// <summary>Draws the sight rays, isovist fill and outline, and eye point for the hovered sample
/// of the selected target, plus an optional filled max-distance circle.</summary>
class IsovistHoverConduit : DisplayConduit
{
    readonly ViewAnalysisDialog _owner;
    public IsovistHoverConduit(ViewAnalysisDialog owner) { _owner = owner; }
    public bool ShowMaxDistCircle;    // default off

    internal static Color IsovistColor = System.Drawing.Color.FromArgb(129, 1, 0);   // dark red
    internal static Color RayColor = System.Drawing.Color.FromArgb(120, 129, 1, 0);    // semi-transparent isovist red
    internal static Color IsovistFillColor = System.Drawing.Color.FromArgb(26, 129, 1, 0);       // red at ≈ 10 % opacity
    static readonly Color ViewRangeColor = System.Drawing.Color.FromArgb(129, 1, 0);  // max-dist circle outline

    // Line weights: isovist outline drawn heavier than the rays.
    internal const int IsovistWeight = 3;
    internal const int RayWeight = 1;

    public List<ViewTarget> Targets = new();
    public int SelectedIndex = -1;    // hover idx within SELECTED target's grid; -1 = no hover
    public ViewTarget? SelectedTarget;   // drives PostDrawObjects (only this target's rays draw)
    public bool IsovistVisible = true;   // visibility toggle for isovist + rays

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Max-dist circle: translucent fill first, outline on top.
        if (ShowMaxDistCircle && _owner.TryGetBoundaryCircle(out var vc))
        {
            const int boldThickness = 2;                              // viewport line
            DrawFilledCircle(e.Display, vc, IsovistFillColor);
            e.Display.DrawCircle(vc, ViewRangeColor, boldThickness);
        }

        if (!IsovistVisible) return;

        // Isovist + rays: selected target, selected pick (any value incl. 0).
        bool selValid = SelectedTarget?.ResultMesh != null && SelectedTarget.ResultIsovists != null
                        && SelectedIndex >= 0 && SelectedIndex < SelectedTarget.ResultIsovists.Length;
        if (selValid)
        {
            var polyFull = SelectedTarget!.ResultIsovists![SelectedIndex]!;
            // Fewer than three points cannot form a polygon, so nothing is drawn for that sample.
            if (polyFull.Length >= 3)
            {
                var v = SelectedTarget.ResultMesh!.Vertices[SelectedIndex];
                // The eye point is the sample vertex raised by ElevationValue along world Z.
                var origin = new Point3d(v) + Vector3d.ZAxis * _owner.ElevationValue;

                foreach (var p in polyFull)       // sight rays from the eye point
                    e.Display.DrawLine(origin, p, RayColor, thickness: RayWeight);

                DrawIsovistFill(e.Display, origin, polyFull);

                // Closed isovist outline.
                var polyClosed = new Point3d[polyFull.Length + 1];
                Array.Copy(polyFull, polyClosed, polyFull.Length);
                polyClosed[polyFull.Length] = polyFull[0];
                e.Display.DrawPolyline(polyClosed, IsovistColor, IsovistWeight);

                e.Display.DrawPoint(origin, Rhino.Display.PointStyle.RoundSimple, 5, IsovistColor);
            }
        }
    }

    /// <summary>Fills the isovist as a fan of triangles from the eye point.</summary>
    internal static void DrawIsovistFill(Rhino.Display.DisplayPipeline dp,
                                         Point3d origin, Point3d[] poly)
    {
        // The modulo wraps the last edge back to poly[0], so n points give n triangles.
        for (int i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Length];
            dp.DrawPolygon(new[] { origin, a, b }, IsovistFillColor, filled: true);
        }
    }

    internal static void DrawFilledCircle(Rhino.Display.DisplayPipeline dp, Circle circle, Color fillColor)
    {
        // Tiles the 64-segment circle boundary into 64 fan triangles from circle.Center.
        const int N = 64;
        var pts = new Point3d[N];
        for (int i = 0; i < N; i++)
            pts[i] = circle.PointAt(2.0 * Math.PI * i / N);
        for (int i = 0; i < N; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % N];
            dp.DrawPolygon(new[] { circle.Center, a, b }, fillColor, filled: true);
        }
    }
}
