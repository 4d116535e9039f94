/*
 * A small on/off pill control, drawn by hand. A click flips Checked, which repaints and raises
 * CheckedChanged only when the value actually changes. Painting picks the track color from the
 * checked and dim states, then draws the knob at the left or right end. Colors come from ZTheme on
 * every paint, so theme changes show on the next repaint.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace BrabeVik
{
    /// <summary>Small pill toggle — Ink when on, neutral when off.</summary>
    public class ZToggleSwitch : Drawable
    {
        const int W = 28;
        const int H = 14;

        bool _checked;
        bool _visualDim;

        static Color Ink { get => ZTheme.Ink; }
        static Color TrackOff => ZTheme.IsDark ? Color.FromArgb(90, 90, 90, 255) : Color.FromArgb(170, 170, 170, 255);
        static Color TrackDim => ZTheme.DimFill(Ink);

        public event EventHandler<EventArgs> CheckedChanged;

        public ZToggleSwitch()
        {
            Cursor = Cursors.Pointer;
            Width = W;
            Height = H;
            // A null Checked reads as off, so the first click turns it on; a disabled switch
            // ignores the click.
            MouseDown += (s, e) => { if (Enabled) Checked = !(Checked ?? false); };
        }

        /// <summary>
        /// Hides the base Enabled so that changing it also repaints, because dim styling depends on
        /// it.
        /// </summary>
        public new bool Enabled { get => base.Enabled; set { base.Enabled = value; Invalidate(); } }

        /// <summary>
        /// Renders the switch in its dimmed variant without disabling it.
        /// </summary>
        public bool VisualDim { get => _visualDim; set { _visualDim = value; Invalidate(); } }

        public bool? Checked
        {
            get => _checked;
            set
            {
                // Null is stored as false, and setting the same value does nothing and fires no
                // event.
                var b = value ?? false;
                if (b == _checked) return;
                _checked = b;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            bool dim = !Enabled || _visualDim;
            var track = _checked ? (dim ? TrackDim : Ink) : TrackOff;
            // Centers the fixed 14px track if the control is taller; for example, a Height of 20
            // gives a yOff of 3.
            float yOff = (Height - H) / 2f;
            using (var path = RoundedRect(new RectangleF(0, yOff, W, H), 1f))
                g.FillPath(track, path);
            // The knob is a 12px square inset by 1px; when checked it sits at x = 28 - 12 - 1 =
            // 15, otherwise at x = 1.
            float knob = H - 2f;
            float knobX = _checked ? W - knob - 1f : 1f;
            float knobY = yOff + 1f;
            var knobFill = dim ? Color.FromArgb(245, 245, 245, 255) : Colors.White;
            using (var path = RoundedRect(new RectangleF(knobX, knobY, knob, knob), 1f))
                g.FillPath(knobFill, path);
        }

        static GraphicsPath RoundedRect(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            // Traces four 90-degree corner arcs clockwise from the top-left; with a radius of 1
            // the corners are nearly square.
            p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
            p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
            p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
