using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace BrabeVik
{
    /// <summary>
    /// Draws fillet visuals during preview (live – no document changes):
    /// <list type="bullet">
    ///   <item>a small center marker + a dashed circle at every fillet's arc center;</item>
    ///   <item>the annotation leader preview: a leader from the text point to the midpoint
    ///         of the fillet, ending in the configured arrowhead (dot, tick or filled triangle).</item>
    /// </list>
    /// </summary>
    class FilletHighlightConduit : DisplayConduit
    {
        /// <summary>
        /// Null draws nothing. Each entry contributes its arc's center guides and, unless the arrow
        /// type is None, a leader from its TextPt.
        /// </summary>
        public List<FilletArcInfo> Arcs;
        public bool ShowGuides = true;
        public DimensionStyle.ArrowType LeaderArrowType = DimensionStyle.ArrowType.SolidTriangle;
        public double LeaderArrowSize = 1.0;
    static readonly Color _leaderColor = ZLayers.DefaultColor;

    static readonly Color _circleColor = ZTokens.GuideColor;
    static readonly Color _centerColor = ZTokens.MarkerColor;

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // Preview only draws the current list, so an unset list is simply an empty frame.
            if (Arcs == null) return;


            foreach (var fa in Arcs)
            {
                var arc = fa.Arc;

                // center marker + dashed circle guide – toggled via ShowGuides
                if (ShowGuides)
                {
                    // Built on the arc's own plane and radius, so the guide shares the arc's
                    // center and orientation.
                    var circle = new Circle(arc.Plane, arc.Radius);

                    // center marker: two crossing camera-axis strokes so it reads as a point
                    if (e.Viewport.GetWorldToScreenScale(arc.Center, out double ppu) && ppu > 0)
                    {
                        // Keeps the marker a constant screen size: 8 pixels each side of the
                        // center. At 4 pixels per unit, h = 2 units and each stroke spans 16
                        // pixels at any zoom.
                        double h = 8.0 / ppu;
                        var ax = e.Viewport.CameraX;
                        var ay = e.Viewport.CameraY;
                        e.Display.DrawLine(arc.Center - ax * h, arc.Center + ax * h, _centerColor, 2);
                        e.Display.DrawLine(arc.Center - ay * h, arc.Center + ay * h, _centerColor, 2);
                    }

                    // The circle is split into 72 five-degree steps and only even steps are drawn.
                    // That gives 36 dashes separated by equal gaps.
                    for (int i = 0; i < 72; i += 2)
                    {
                        double a = 2.0 * Math.PI * i / 72;
                        double b = 2.0 * Math.PI * (i + 1) / 72;
                        e.Display.DrawLine(circle.PointAt(a), circle.PointAt(b), _circleColor, 2);
                    }
                }

                // live annotation-leader preview: shown unless the arrow type is None
                if (LeaderArrowType != DimensionStyle.ArrowType.None)
                {
                    // the arrowhead sits at the fillet's midpoint
                    var arcMid = arc.PointAt(arc.AngleDomain.Mid);
                    // If TryCompute fails, no leader is drawn for this fillet, but its guides
                    // above still show.
                    if (ZLeaderGeometry.TryCompute(fa.TextPt, arcMid, LeaderArrowSize,
                        e.Viewport.CameraX, e.Viewport.CameraY, LeaderArrowType,
                        out ZLeaderGeometry.Shape sh))
                    {
                        if (LeaderArrowType == DimensionStyle.ArrowType.Dot)
                        {
                            e.Display.DrawLine(sh.ShaftFrom, sh.ShaftTo, _leaderColor, 1);
                            e.Display.DrawDot(sh.DotCenter, "", _leaderColor, Color.FromArgb(0x1b, 0x17, 0x17));
                        }
                        else if (LeaderArrowType == DimensionStyle.ArrowType.Tick)
                        {
                            e.Display.DrawLine(sh.ShaftFrom, sh.ShaftTo, _leaderColor, 1);
                            e.Display.DrawLine(sh.TickA, sh.TickB, _leaderColor, 2);
                        }
                        else
                        {
                            e.Display.DrawLine(sh.ShaftFrom, sh.ShaftTo, _leaderColor, 1);
                            e.Display.DrawPolygon(new Point3d[] { sh.TriApex, sh.TriB, sh.TriC }, _leaderColor, filled: true);
                        }
                    }
                }
            }
        }
    }
}
