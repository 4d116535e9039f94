/*
 * Draws a stair preview in Rhino viewports from geometry lists that the caller fills.
 * CalculateBoundingBox grows the view bounds to cover every list, PostDrawObjects draws the
 * solids, curves, start hint and suggested column in the scene, and DrawForeground draws a text
 * panel in a reserved top-right HUD slot. The conduit should be switched with SetActive, because
 * that call also reserves and releases the slot and the hover tracker. Under the panel, the notes
 * appear as a small dot that expands into the full wrapped notes while the pointer is over it,
 * using a hit area kept between frames.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Color = System.Drawing.Color;

namespace BrabeVik
{
    // 楼梯预览：平台（Breps）、弧形体（SmoothBreps）、斜撑板（Stringers）、扶手曲线（Rails）、
    // 踏步边界（Boundaries）、中线（Midlines）、踏步顶面（TopFaces）、投射扶手（ProjectedRails），
    // 外加起点建议线、立柱建议框和右上角文字面板。
    // ZStairConduit — stair preview: landings, curved solids, stringers, rails, run boundaries, midlines, tread top faces
    // and projected rails, plus the suggested start line, the suggested column outline and the text HUD.
    internal class ZStairConduit : DisplayConduit
    {
        private const int DotSize = 8;
        /// <summary>
        /// Hit area of the notes section from the last frame drawn; it starts empty, so the first
        /// frame shows the collapsed dot.
        /// </summary>
        private System.Drawing.Rectangle _notesHitRect;

        private static readonly Color RailCol = Color.FromArgb(237, 235, 221);
        private static readonly Color BoundaryCol = Color.FromArgb(140, 140, 140);
        private static readonly Color MidlineCol = Color.FromArgb(90, 90, 90);
        private static readonly DisplayMaterial MatTop = new DisplayMaterial(Color.FromArgb(40, 160, 70));
        private static readonly Color WireTop = Color.FromArgb(40, 160, 70);
        private static readonly Color ProjRailCol = Color.FromArgb(50, 50, 50);
        // 构造体青灰 structural stringers — teal-grey "Frame" style
        private static readonly DisplayMaterial MatTeal = ZMaterials.Frame;
        private static readonly Color WireTeal = ZMaterials.FrameWire;
        private static readonly Color DotColor = Color.FromArgb(214, 40, 30);

        public List<Brep> Breps { get; set; } = new List<Brep>();        // 平台预览 landing previews
        public List<Brep> SmoothBreps { get; set; } = new List<Brep>();  // 弧形体 curved solids
        public List<Brep> Stringers { get; set; } = new List<Brep>();    // 斜撑板 stringers
        public List<Curve> Rails { get; set; } = new List<Curve>();      // 扶手曲线 rails
        public List<Curve> Boundaries { get; set; } = new List<Curve>(); // 踏步边界 run boundaries
        public List<Curve> Midlines { get; set; } = new List<Curve>();   // 梯段中线 flight midlines
        public List<Brep> TopFaces { get; set; } = new List<Brep>();     // 踏步顶面 tread top faces
        public List<Curve> ProjectedRails { get; set; } = new List<Curve>(); // 投射扶手 projected rails
        public Polyline Baseline { get; set; } = new Polyline();
        public Color BaselineColor { get; set; } = Color.Orange;
        /// <summary>
        /// When false, the suggested column outline is drawn red instead of near-black.
        /// </summary>
        public bool Fits { get; set; } = true;       // 是否合适（为否则立柱建议框变红）

        public string Title = "";
        public string ModeText = "", StyleText = "", TypeText = "", RiserText = "", TreadText = "", RunsText = "";
        public string ModeLabel = "Mode", StyleLabel = "Style", TypeLabel = "Type", RiserLabel = "Riser", TreadLabel = "Tread", RunsLabel = "Run";
        public List<string> Notes = new List<string>();
        public List<ZWarning> Warns = new List<ZWarning>();

        public ZStairConduit() { }

        /// <summary>
        /// Corner points of the suggested column: eight or more are drawn as a box, three to seven
        /// as a closed polygon, and fewer than three as nothing; null hides it.
        /// </summary>
        public Point3d[] Suggest { get; set; }

        public void SetActive(bool on)
        {
            Enabled = on;
            // Enabling reserves a 220 px status slot and the hover tracker that DrawForeground
            // reads; disabling releases both, so these calls must stay paired.
            if (on) { ZStatusHud.Reserve(this, 220); ZHudHover.Ensure(); } else { ZStatusHud.Release(this); ZHudHover.Release(); }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Every drawn item is added to the bounds, or the viewport may clip parts of the
            // preview that lie beyond the scene's objects.
            foreach (var br in Breps) if (br != null) e.IncludeBoundingBox(br.GetBoundingBox(false));
            foreach (var br in SmoothBreps) if (br != null) e.IncludeBoundingBox(br.GetBoundingBox(false));
            foreach (var br in Stringers) if (br != null) e.IncludeBoundingBox(br.GetBoundingBox(false));
            foreach (var c in Rails) if (c != null) e.IncludeBoundingBox(c.GetBoundingBox(false));
            foreach (var c in Boundaries) if (c != null) e.IncludeBoundingBox(c.GetBoundingBox(false));
            foreach (var c in Midlines) if (c != null) e.IncludeBoundingBox(c.GetBoundingBox(false));
            foreach (var br in TopFaces) if (br != null) e.IncludeBoundingBox(br.GetBoundingBox(false));
            foreach (var c in ProjectedRails) if (c != null) e.IncludeBoundingBox(c.GetBoundingBox(false));
            if (Baseline.Count > 1) e.IncludeBoundingBox(Baseline.BoundingBox);
            // The Suggest points are added as zero-size boxes, which still stretch the bounds to
            // reach each corner.
            if (Suggest != null) foreach (var q in Suggest) e.IncludeBoundingBox(new BoundingBox(q, q));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // 平台预览 landing previews
            foreach (var br in Breps)
            {
                if (br == null) continue;
                // The render mesh is ensured before each shaded draw of a brep, and the same call
                // comes before every shaded list below.
                ZPreviewMesh.EnsureRenderMesh(br);
                e.Display.DrawBrepShaded(br, ZMaterials.Structural);
                e.Display.DrawBrepWires(br, ZMaterials.StructuralWire);
            }
            // 弧形体：着色 + 外缘线 curved solids: shaded + naked-edge outline
            foreach (var br in SmoothBreps)
            {
                if (br == null) continue;
                ZPreviewMesh.EnsureRenderMesh(br);
                e.Display.DrawBrepShaded(br, ZMaterials.Structural);
                // Curved solids show only their outer naked edges rather than the full wireframe
                // that DrawBrepWires would draw.
                var naked = br.DuplicateNakedEdgeCurves(true, false);
                if (naked != null) foreach (var nc in naked) if (nc != null) e.Display.DrawCurve(nc, ZMaterials.StructuralWire, 1);
            }
            // 结构斜撑板 stringers
            foreach (var br in Stringers)
            {
                if (br == null) continue;
                ZPreviewMesh.EnsureRenderMesh(br);
                e.Display.DrawBrepShaded(br, MatTeal);
                e.Display.DrawBrepWires(br, WireTeal);
            }
            // 扶手曲线 rails
            foreach (var cv in Rails) if (cv != null) e.Display.DrawCurve(cv, RailCol, 3);
            // 跑的边界 run boundaries
            foreach (var cv in Boundaries) if (cv != null) e.Display.DrawCurve(cv, BoundaryCol, 2);
            // 踏步顶面 tread top faces
            foreach (var br in TopFaces)
            {
                if (br == null) continue;
                ZPreviewMesh.EnsureRenderMesh(br);
                e.Display.DrawBrepShaded(br, MatTop);
                e.Display.DrawBrepWires(br, WireTop);
            }
            // 梯段中线 flight midlines
            foreach (var cv in Midlines) if (cv != null) e.Display.DrawCurve(cv, MidlineCol, 3);
            // 投射扶手 projected rails
            foreach (var cv in ProjectedRails) if (cv != null) e.Display.DrawCurve(cv, ProjRailCol, 3);
            // 上楼起点建议线 suggested start hint
            if (Baseline.Count > 1) e.Display.DrawPolyline(Baseline, BaselineColor, 2);
            // 建议的立柱预览 suggested column preview
            if (Suggest != null)
            {
                Rhino.Display.DisplayPipeline disp = e.Display;
                System.Drawing.Color sc = Fits ? Color.FromArgb(27, 23, 23) : Color.Red;
                // With eight or more points, indices 0 to 3 form one loop and 4 to 7 the other.
                // Each pass draws edge k of both loops and the vertical from k to 4 + k, and (k +
                // 1) % 4 wraps 3 back to 0. Points past the eighth are ignored.
                if (Suggest.Length >= 8)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        disp.DrawPatternedLine(Suggest[k], Suggest[(k + 1) % 4], sc, 858993459, 2);
                        disp.DrawPatternedLine(Suggest[4 + k], Suggest[4 + (k + 1) % 4], sc, 858993459, 2);
                        disp.DrawPatternedLine(Suggest[k], Suggest[4 + k], sc, 858993459, 2);
                    }
                }
                else if (Suggest.Length >= 3)
                {
                    // Three to seven points are drawn as a closed polygon, with the modulo joining
                    // the last point back to the first; fewer than three draw nothing.
                    for (int k = 0; k < Suggest.Length; k++)
                        disp.DrawPatternedLine(Suggest[k], Suggest[(k + 1) % Suggest.Length], sc, 858993459, 2);
                }
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            Rhino.Display.DisplayPipeline disp = e.Display;
            Color noteColor = Color.FromArgb(60, 90, 140);                 // 规范信息：青石板
            Color hoverBg = Color.FromArgb(0, 0, 0, 0);                // 透明底
            Color hoverBd = Color.FromArgb(128, 255, 255, 255);        // 半透明白边
            List<string> noteLines = new List<string>();
            // Notes and warnings are rewrapped every frame, so one entry may become several lines
            // in noteLines or warnLines.
            foreach (string n in Notes) ZHudPanel.Wrap(n, 204, 15, noteLines);
            List<ZWarning> warnLines = new List<ZWarning>();
            foreach (ZWarning w in Warns) ZHudPanel.Wrap(w, 204, 15, warnLines);
            // 空的主参数不画 Skip empty main params
            var kv = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                new[] { (ModeLabel, ModeText), (StyleLabel, StyleText), (TypeLabel, TypeText), (RiserLabel, RiserText), (TreadLabel, TreadText), (RunsLabel, RunsText) },
                p => p.Item2.Length > 0));

            bool hasNotesSec = noteLines.Count > 0;
            // Hover is tested against the hit area saved by the previous frame, because this
            // frame's area is only known after the panel is drawn.
            bool hover = hasNotesSec && _notesHitRect.Contains(ZHudHover.LastPoint);
            int noteBoxW = 220, noteLineH = 21;   // 规范面板固定宽度 fixed panel width
            // For example, three wrapped note lines give 3 * 21 + 16 = 79 px, which leaves 8 px
            // above the first line and 8 px below the last.
            int noteBlockH = noteLines.Count * noteLineH + 16; // 悬停时规范块的高 hover-expanded notes-block height

            ZStatusHud.SetWidth(this, 220);                 // 预留 220px 状态行 row reserve
            // The panel's left edge sits 220 px left of the right edge of this conduit's reserved
            // slot.
            int panelX = ZStatusHud.SlotRightX(this, e.Viewport.Size.Width) - 220;
            // Only parameter rows with non-empty text reach the panel, and the height it returns
            // places the notes below it.
            int panelH = ZHudPanel.Draw(disp, panelX, 8, Title, kv, warnLines);   // 标题 + 分色文字 title + tinted text

            if (hasNotesSec)
            {
                // The notes start 8 px under the panel, which itself starts 8 px from the top.
                int noteY = 8 + panelH + 8;
                if (!hover)
                {
                    // 规范行藏在面板下，以小圆点示人 notes hidden — small dot beacon
                    _notesHitRect = new System.Drawing.Rectangle(panelX + 8 - 5, noteY - 5, 18, 18);
                    // The hit square set just above reaches 5 px past each side of this 8 px dot
                    // (5 + 8 + 5 = 18), so the dot is easier to hover.
                    disp.Draw2dRectangle(new System.Drawing.Rectangle(panelX + 8, noteY, DotSize, DotSize), hoverBg, 0, DotColor);
                }
                else
                {
                    // 悬停展开（完全透明底 + 半透明白边 = 玻璃）hover-expand (transparent + white glass)
                    _notesHitRect = new System.Drawing.Rectangle(panelX, noteY, noteBoxW, noteBlockH);
                    // The hit area set just above covers the whole expanded block, so the notes
                    // stay open while the pointer stays anywhere on them.
                    disp.Draw2dRectangle(_notesHitRect, hoverBg, 0, hoverBd);
                    int tx = panelX + 8, ty = noteY + 8;
                    for (int i = 0; i < noteLines.Count; i++)
                    {
                        // The first wrapped line is drawn bold and the rest plain, each one 21 px
                        // below the previous line.
                        if (i == 0) ZHudPanel.Bold(disp, noteLines[i], new Rhino.Geometry.Point2d(tx, ty), 15, noteColor);
                        else disp.Draw2dText(noteLines[i], noteColor, new Rhino.Geometry.Point2d(tx, ty), false, 15);
                        ty += noteLineH;
                    }
                }
            }
        }
    }
}
