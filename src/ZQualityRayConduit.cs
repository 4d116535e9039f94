using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Preview fan: each hit ray drawn as a line from the observer to its object, colored by the point
/// value.</summary>
internal class ZQualityRayConduit : DisplayConduit
{
    public static readonly Color SkyColor = Color.FromArgb(150, 90, 150, 230);
    public static readonly Color SkippedColor = Color.FromArgb(170, 130, 130, 130);

    public static Color ScoredColor(double fraction)
    {
        // Clamped to 0..1. At 0 the color is (170,215,150), and at 1 it is (50,140,60), both with
        // alpha 230.
        double f = fraction < 0 ? 0 : fraction > 1 ? 1 : fraction;
        return Color.FromArgb(230, (int)(170 - 120 * f), (int)(215 - 75 * f), (int)(150 - 90 * f));
    }
    public Point3d Origin;
    public ZViewEngine.QualityRayHit[] Hits;
    public static readonly Color GroundColor = Color.FromArgb(150, 160, 120, 80);
    public double MaxValue = 1;
    /// <summary>Arbitrary length (model units) for the unbounded sky/ground rays - long enough to look like
    /// "out to infinity" without drawing to the actual sphere beyond the scene.</summary>
    public double SkyDrawLength;

    public void Clear()
    {
        Hits = null;
        // Disabling the conduit stops drawing even before Hits is set again.
        Enabled = false;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (Hits == null) { return; }
        foreach (var h in Hits)
        {
            switch (h.Kind)
            {
                case ZViewEngine.QualityRayKind.Sky:
                    // Sky and ground rays ignore Distance and use SkyDrawLength, so a zero length
                    // draws nothing visible.
                    e.Display.DrawLine(Origin, Origin + h.Dir * SkyDrawLength, SkyColor, 1);
                    break;
                case ZViewEngine.QualityRayKind.Ground:
                    e.Display.DrawLine(Origin, Origin + h.Dir * SkyDrawLength, GroundColor, 1);
                    break;
                case ZViewEngine.QualityRayKind.Skipped:
                    var sp = Origin + h.Dir * h.Distance;
                    e.Display.DrawLine(Origin, sp, SkippedColor, 1);
                    e.Display.DrawPoint(sp, PointStyle.X, 4, SkippedColor);
                    break;
                default:
                    var p = Origin + h.Dir * h.Distance;
                    // A MaxValue near zero maps every hit to the low end. Otherwise, Value 3 with
                    // MaxValue 4 gives 0.75.
                    var c = ScoredColor(MaxValue > 1e-9 ? h.Value / MaxValue : 0);
                    e.Display.DrawLine(Origin, p, c, 2);
                    e.Display.DrawPoint(p, PointStyle.RoundSimple, 5, c);
                    break;
            }
        }
        // Drawn after the rays so the observer stays on top. The white dot sits inside the larger
        // dark one, which makes a ring.
        e.Display.DrawPoint(Origin, PointStyle.RoundSimple, 8, Color.FromArgb(20, 20, 20));
        e.Display.DrawPoint(Origin, PointStyle.RoundSimple, 4, Color.White);
    }
}
