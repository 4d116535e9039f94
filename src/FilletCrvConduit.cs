/*
 * Draws a fillet preview in Rhino viewports from public state that callers set between redraws.
 * The stored original curves are drawn before scene objects. The overlay then adds, for each arc
 * in Arcs, a dashed full-circle guide, a center cross and a text dot showing the radius. Each flag
 * turns off its own layer, and an empty Arcs list skips the whole overlay.
 */
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    internal class FilletCrvConduit : DisplayConduit
    {
        public List<Arc> Arcs = new List<Arc>();
        public bool ShowGuides = true;
        public bool ShowDots   = true;
        public List<(Curve curve, System.Drawing.Color color)> OriginalCurves = new();
        public bool ShowOriginal = true;

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            if (!ShowOriginal) return;
            foreach (var (curve, col) in OriginalCurves)
              e.Display.DrawCurve(curve, col, 1);
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (Arcs.Count == 0) return;

            if (ShowGuides)
            {
                var guideColor = ZTokens.GuideColor;
                var ptColor    = ZTokens.MarkerColor;

                foreach (var arc in Arcs)
                {
                    var circle = new Circle(arc.Plane, arc.Radius);

                    double scale;
                    // The cross is sized in pixels: 8 / scale turns 8 pixels into world units at
                    // the arc center, so at 4 pixels per unit each arm reaches 2 units. Without a
                    // positive scale the cross is left out.
                    if (e.Viewport.GetWorldToScreenScale(arc.Center, out scale) && scale > 0)
                    {
                        double ms   = 8.0 / scale;
                        var    camX = e.Viewport.CameraX;
                        var    camY = e.Viewport.CameraY;
                        e.Display.DrawLine(arc.Center - camX * ms, arc.Center + camX * ms, ptColor, 2);
                        e.Display.DrawLine(arc.Center - camY * ms, arc.Center + camY * ms, ptColor, 2);
                    }

                    // The circle is cut into 72 five-degree chords and only the even-indexed ones
                    // are drawn, which gives 36 dashes with equal gaps between them.
                    const int segs = 72;
                    for (int s = 0; s < segs; s += 2)
                    {
                        double t0 = 2.0 * System.Math.PI * s       / segs;
                        double t1 = 2.0 * System.Math.PI * (s + 1) / segs;
                        e.Display.DrawLine(circle.PointAt(t0), circle.PointAt(t1), guideColor, 2);
                    }
                }
            }

            if (ShowDots)
            {
                var dotBg = System.Drawing.Color.FromArgb(50, 50, 50);
                var dotFg = System.Drawing.Color.FromArgb(255, 255, 255);
                var dotOc = dotBg;

                foreach (var arc in Arcs)
                {
                    // The radius shows two decimals, so 2.5 reads R2.50.
                    string txt = $"R{arc.Radius:F2}";
                    var    dot = new TextDot(txt, arc.Center) { FontHeight = 10 };
                    e.Display.DrawDot(dot, dotBg, dotFg, dotOc);
                }
            }
        }
    }
}
