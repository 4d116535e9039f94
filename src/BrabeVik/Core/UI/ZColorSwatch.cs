/*
 * Shows one colour as a bordered swatch and edits it through Eto's ColorDialog. A right-click or
 * double-click on an enabled swatch opens the dialog with the current colour, and an Ok result
 * goes through the Value setter, which repaints and raises ValueChanged only when the colour
 * differs.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// Colour value shown as a swatch. Double-click or right-click opens the colour picker;
    /// a picked colour becomes <see cref="Value"/> and raises <see cref="ValueChanged"/>.
    /// </summary>
    public class ZColorSwatch : Drawable
    {
        Color _value = Colors.Black;

        public event EventHandler<EventArgs> ValueChanged;

        public ZColorSwatch()
        {
            Height = 18;
            Cursor = Cursors.Pointer;
            MouseDown += (s, e) =>
            {
                if (!Enabled || e.Buttons != MouseButtons.Alternate) return;
                e.Handled = true;
                Pick();
            };
            MouseDoubleClick += (s, e) =>
            {
                if (!Enabled) return;
                e.Handled = true;
                Pick();
            };
            Paint += OnPaint;
        }

        public Color Value
        {
            get => _value;
            set
            {
                // Setting the same colour does nothing, so a picker confirmed without a change
                // raises no ValueChanged.
                if (value == _value) return;
                _value = value;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        void Pick()
        {
            var dlg = new ColorDialog { Color = _value };
            if (dlg.ShowDialog(this) == DialogResult.Ok)
                Value = dlg.Color;
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // The half-pixel inset and the one-pixel-smaller size keep the border stroke inside
            // the control's bounds.
            var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            g.FillRectangle(Enabled ? _value : ZTheme.DimFill(_value), r);
            g.DrawRectangle(ZTheme.GroupBorder, r);
        }
    }
}
