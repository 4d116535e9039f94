using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    // The terrain analysis paint: the colored mesh in place of the analysed
    // objects, with the analysis mesh's division lines over it.
    internal class TerrainPaintConduit : DisplayConduit
    {
        public Mesh? Painted;                            // vertex-colored analysis mesh; null = nothing painted
        public Mesh? LineSource;                         // mesh whose wires show the grid divisions
        public bool ShowLines = true;
        public HashSet<Guid> InputIds = new HashSet<Guid>();   // analysed objects, hidden while painted
        static readonly Color GridColor = Color.FromArgb(60, 60, 60);

        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            if (Painted is not null && InputIds.Contains(e.RhinoObject.Id)) e.DrawObject = false;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (Painted is null) return;
            e.Display.DrawMeshFalseColors(Painted);
            if (ShowLines && LineSource is not null) e.Display.DrawMeshWires(LineSource, GridColor, 1);
        }
    }

    // Probe points and contour labels: a marker at each point and a colored
    // dot with its text at the label spot, joined by a leader when apart.
    internal class TerrainProbeConduit : DisplayConduit
    {
        public sealed class Item
        {
            public readonly Point3d P, At;
            public readonly string Text;
            public readonly Color Color;
            public Item(Point3d p, Point3d at, string text, Color color) { P = p; At = at; Text = text; Color = color; }
        }

        public bool Markers = true;                      // false: labels only (contour labels)
        public List<Item> Items = new List<Item>();
        public int TextHeight = 12;                      // label font height, pixels
        public HashSet<int> Hot = new HashSet<int>();    // rows selected or hovered in the point table
        public HashSet<int> Hidden = new HashSet<int>(); // rows whose label is hidden
        public (Point3d a, Point3d b, string planS)? Link;   // two compared probes and their plan distance

        protected override void DrawForeground(DrawEventArgs e)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Hidden.Contains(i)) continue;
                var it = Items[i];
                bool hot = Hot.Contains(i);
                if (Markers)
                {
                    e.Display.DrawPoint(it.P, PointStyle.RoundSimple, hot ? 6 : 4, it.Color);
                    if (it.At.DistanceTo(it.P) > 0) e.Display.DrawLine(it.P, it.At, it.Color, hot ? 2 : 1);
                }
                var ink = it.Color.GetBrightness() > 0.5 ? Color.Black : Color.White;
                e.Display.DrawDot(new TextDot(it.Text, it.At) { FontHeight = TextHeight }, it.Color, ink, hot ? Color.Black : it.Color);
            }
            if (Link is not { } link) return;
            e.Display.DrawDottedLine(link.a, link.b, Color.Black);
            e.Display.Draw2dText(link.planS, Color.Black, (link.a + link.b) / 2, true, TextHeight);
        }
    }
}
