namespace BrabeVik.Commands;

using Rhino.Display;
using System;
using System.Drawing;

/// <summary>
/// Draws a 3×3 composition grid (rule-of-thirds) over the picked viewport only.
/// Only draws if the viewport id matches <see cref="TargetViewportId"/> so other
/// viewports in the same document are unaffected.
/// </summary>
public class GridConduit : DisplayConduit
{
    public Guid TargetViewportId { get; set; }

    protected override void DrawForeground(DrawEventArgs e)
    {
        // Skip every viewport but the picked one; also guards draws with no viewport.
        if (e?.Viewport == null || e.Viewport.Id != TargetViewportId)
            return;

        Rectangle b = e.Viewport.Bounds;
        // Alpha 180 keeps lines semi-transparent.
        Color c     = Color.FromArgb(180, 255, 255, 255);

        // 2 vertical + 2 horizontal lines. Using Bounds in screen pixels.
        float x1 = b.Left + b.Width / 3f;
        // Float division keeps thirds exact: Width 1000 at Left 0 gives 333.33 and 666.67, not
        // truncated ints.
        float x2 = b.Left + 2 * b.Width / 3f;
        float y1 = b.Top  + b.Height / 3f;
        float y2 = b.Top  + 2 * b.Height / 3f;

        e.Display.Draw2dLine(new PointF(x1, b.Top),    new PointF(x1, b.Bottom), c, 1);
        e.Display.Draw2dLine(new PointF(x2, b.Top),    new PointF(x2, b.Bottom), c, 1);
        e.Display.Draw2dLine(new PointF(b.Left, y1),   new PointF(b.Right, y1), c, 1);
        e.Display.Draw2dLine(new PointF(b.Left, y2),   new PointF(b.Right, y2), c, 1);
    }
}
