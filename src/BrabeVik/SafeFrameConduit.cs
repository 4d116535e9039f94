using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace BrabeVik
{
    public class SafeFrameConduit : DisplayConduit
    {
        public bool FrameVisible;
        public bool NorthArrowVisible;
        public double AspectRatio = 1.0;
        public Rhino.RhinoDoc Doc;

        // Static aspect-ratio math so drag hit-testing and render share one source of truth.
        public static Rectangle ComputeFrameRect(Rectangle vpBounds, double aspectRatio)
        {
            double vpAspect = (double)vpBounds.Width / vpBounds.Height;
            // A target wider than the viewport fills the width and centres vertically. For
            // example, a 1000x800 viewport at 16:9 gives a frame 562 high with a top offset of
            // 119.
            if (aspectRatio > vpAspect)
            {
                int fh = (int)(vpBounds.Width / aspectRatio);
                return new Rectangle(vpBounds.Left, vpBounds.Top + (vpBounds.Height - fh) / 2, vpBounds.Width, fh);
            }
            int fw = (int)(vpBounds.Height * aspectRatio);
            return new Rectangle(vpBounds.Left + (vpBounds.Width - fw) / 2, vpBounds.Top, fw, vpBounds.Height);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // && binds tighter than ||, so this returns when both overlays are hidden or when the
            // ratio is not positive.
            if (!FrameVisible && !NorthArrowVisible || AspectRatio <= 0) return;
            var d = e.Display;
            var vpBounds = e.Viewport.Bounds;
            var frame = ComputeFrameRect(vpBounds, AspectRatio);

            if (FrameVisible)
                d.Draw2dRectangle(frame, Color.Yellow, 2, Color.Empty);

            // Scale indicators off frame size so they stay consistent at any render resolution,
            // and cap min/max so they don't disappear in tiny scenes or balloon in huge ones.
            double scale = System.Math.Clamp(frame.Width / 900.0, 0.5, 3.0);

            // The north arrow sits a scaled 30px inside the bottom-right corner of the frame,
            // or of the viewport when the frame is hidden.
            if (NorthArrowVisible && Doc != null)
            {
                var arrowArea = FrameVisible ? frame : vpBounds;
                int northInsetX = (int)System.Math.Round(30 * scale);
                int northInsetY = northInsetX;
                int northBlockX = arrowArea.Right - northInsetX;
                int northBlockY = arrowArea.Bottom - northInsetY;
                // The block position is the inset point up and left from the area's bottom-right
                // corner.
                ZHudPanel.DrawNorthArrow(d, e.Viewport, Doc, northBlockX, northBlockY, 22, arrowArea, scale);
            }
        }
    }
}
