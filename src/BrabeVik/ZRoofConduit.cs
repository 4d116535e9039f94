/*
 * A Rhino display conduit that previews a roof while it is being built. The caller fills the
 * public lists and fields, then turns drawing on or off with SetActive. CalculateBoundingBox adds
 * every non-null brep and curve, plus the baseline, so Rhino sizes the view for the preview.
 * PostDrawObjects shades and outlines the breps and colours the ridge and hip/valley curves.
 * DrawForeground draws a fail-coloured dot in a status HUD slot when Warns is not empty.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// DisplayConduit that draws the in-progress roof preview.
    /// </summary>
    internal class ZRoofConduit : DisplayConduit
    {
        private const int WarnDotSize = 8;

        /// <summary>
        /// Null entries in any of these lists are skipped both when bounding and when drawing.
        /// </summary>
        public List<Brep> RoofPlanes { get; set; } = new();
        public List<Brep> EndCaps { get; set; } = new();
        public List<Brep> DormerSolids { get; set; } = new();
        public List<Curve> RidgeLines { get; set; } = new();
        public List<Curve> HipValleyLines { get; set; } = new();
        /// <summary>
        /// The baseline is bounded and drawn only when it has at least two points.
        /// </summary>
        public Polyline Baseline { get; set; } = new();
        public Color BaselineColor { get; set; } = Color.Orange;

        public string Title = "";
        public string StyleText = "";
        public string PitchText = "";
        public string HeightText = "";
        public string OverhangText = "";
        public List<ZWarning> Warns = new();

        private static readonly Color RidgeCol = Color.FromArgb(214, 40, 30);
        private static readonly Color HipValleyCol = Color.FromArgb(90, 90, 90);

        /// <summary>
        /// Turning the conduit on reserves a 220-wide HUD slot and ensures the hover helper.
        /// Turning it off releases both, so calls should be paired.
        /// </summary>
        public void SetActive(bool on)
        {
            Enabled = on;
            if (on)
            {
                // reserve a slot for the warning dot (width overridden per frame)
                ZStatusHud.Reserve(this, 220);
                ZHudHover.Ensure();
            }
            else
            {
                ZStatusHud.Release(this);
                ZHudHover.Release();
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var p in RoofPlanes)
            {
                if (p != null)
                {
                    // Loose boxes (accurate: false) are enough here because they only widen the
                    // region Rhino keeps visible.
                    e.IncludeBoundingBox(p.GetBoundingBox(accurate: false));
                }
            }

            foreach (var c in EndCaps)
            {
                if (c != null)
                {
                    e.IncludeBoundingBox(c.GetBoundingBox(accurate: false));
                }
            }

            foreach (var d in DormerSolids)
            {
                if (d != null)
                {
                    e.IncludeBoundingBox(d.GetBoundingBox(accurate: false));
                }
            }

            foreach (var r in RidgeLines)
            {
                if (r != null)
                {
                    e.IncludeBoundingBox(r.GetBoundingBox(accurate: false));
                }
            }

            foreach (var h in HipValleyLines)
            {
                if (h != null)
                {
                    e.IncludeBoundingBox(h.GetBoundingBox(accurate: false));
                }
            }

            if (Baseline.Count > 1)
            {
                e.IncludeBoundingBox(Baseline.BoundingBox);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var p in RoofPlanes)
            {
                if (p != null)
                {
                    // Roof planes, end caps and dormers all get the same shaded frame material
                    // with a wire outline.
                    ZPreviewMesh.EnsureRenderMesh(p);
                    e.Display.DrawBrepShaded(p, ZMaterials.Frame);
                    e.Display.DrawBrepWires(p, ZMaterials.FrameWire);
                }
            }

            foreach (var c in EndCaps)
            {
                if (c != null)
                {
                    ZPreviewMesh.EnsureRenderMesh(c);
                    e.Display.DrawBrepShaded(c, ZMaterials.Frame);
                    e.Display.DrawBrepWires(c, ZMaterials.FrameWire);
                }
            }

            foreach (var d in DormerSolids)
            {
                if (d != null)
                {
                    ZPreviewMesh.EnsureRenderMesh(d);
                    e.Display.DrawBrepShaded(d, ZMaterials.Frame);
                    e.Display.DrawBrepWires(d, ZMaterials.FrameWire);
                }
            }

            foreach (var r in RidgeLines)
            {
                if (r != null)
                {
                    e.Display.DrawCurve(r, RidgeCol, 3);
                }
            }

            foreach (var h in HipValleyLines)
            {
                if (h != null)
                {
                    e.Display.DrawCurve(h, HipValleyCol, 2);
                }
            }

            if (Baseline.Count > 1)
            {
                e.Display.DrawPolyline(Baseline, BaselineColor, 2);
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            DisplayPipeline dp = e.Display;
            int Y = 8;
            const int slotW = 16;
            // The slot shrinks from the reserved 220 to 16 on every frame, even when there is
            // nothing to draw.
            ZStatusHud.SetWidth(this, slotW);

            if (Warns.Count == 0)
            {
                return;
            }

            // The dot sits 8 pixels inside the right edge of the slot. For example, a slot edge at
            // 500 gives x = 500 - 8 - 8 = 484, so the dot spans 484–492 across and 8–16 down.
            int x = ZStatusHud.SlotRightX(this, e.Viewport.Size.Width) - WarnDotSize - 8;
            // The outline is transparent with zero thickness, so only the StatusFailSD fill shows.
            dp.Draw2dRectangle(new Rectangle(x, Y, WarnDotSize, WarnDotSize), Color.Transparent, 0, ZTheme.StatusFailSD);
        }
    }
}
