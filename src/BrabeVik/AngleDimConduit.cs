namespace BrabeVik;

using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

internal class AngleDimConduit : DisplayConduit
{
    private static readonly Color _gray = ZTokens.GuideColor;

    /// <summary>
    /// Read on every overlay pass; this conduit never adds or removes segments itself.
    /// </summary>
    public readonly List<(Point3d A, Point3d B)> Lines = [];

    protected override void DrawOverlay(DrawEventArgs e)
    {
        // Lines are drawn 1 px wide in the colour of the construction guides.
        foreach (var (a, b) in Lines)
        {
            e.Display.DrawLine(a, b, _gray, 1);
        }
    }
}
