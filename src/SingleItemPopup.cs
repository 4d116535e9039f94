/*
 * Shows a borderless, always-on-top popup with one text row at a screen anchor. Hovering the row
 * highlights it, and clicking it closes the popup and then runs the supplied action. Colours and
 * placement come from ZTextMenuPopup, and losing focus closes the popup without running the
 * action.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>Minimal single-row variant of the Rhino-style context menu — just one clickable
    /// row, same dark look and anchor placement as the other text menus.</summary>
    internal class SingleItemPopup : Form
    {
        private const int RowH = 22, RowPad = 10, W = 140;
        private readonly string _text;
        private readonly Action _onPick;
        private bool _hover;
        private readonly Drawable _body;

        public SingleItemPopup(string text, PointF screenAnchor, Action onPick)
        {
            _text = text;
            _onPick = onPick;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            Resizable = false;
            Topmost = true;
            Maximizable = Minimizable = false;

            // The window is the row plus a 2-pixel strip above and below it: 22 + 4 = 26 pixels
            // high.
            int h = RowH + 4;
            _body = new Drawable { Size = new Eto.Drawing.Size(W, h), Width = W, Height = h };
            _body.MouseMove += (_, e) =>
            {
                // Hover only counts inside the row band, y from 2 up to 24, not in the padding
                // strips; repainting happens only when the state flips.
                bool hover = e.Location.Y >= 2 && e.Location.Y < 2 + RowH;
                if (hover != _hover) { _hover = hover; _body.Invalidate(); }
            };
            _body.MouseLeave += (_, _) => { _hover = false; _body.Invalidate(); };
            _body.MouseUp += (_, e) =>
            {
                if (e.Location.Y >= 2 && e.Location.Y < 2 + RowH)
                {
                    // Closes before running the action, so the popup is gone before onPick opens
                    // anything else, such as a dialog.
                    Close();
                    _onPick();
                }
            };
            _body.Paint += (_, e) => Draw(e.Graphics);
            Content = _body;
            ClientSize = new Eto.Drawing.Size(W, h);
            Size = new Eto.Drawing.Size(W, h);
            Location = ZTextMenuPopup.PlaceAt(screenAnchor, Size);
            // Clicking anywhere else closes the popup.
            LostFocus += (_, _) => Close();
        }

        private void Draw(Graphics g)
        {
            g.Clear(ZTextMenuPopup.PopupBg);
            if (_hover) g.FillRectangle(ZTextMenuPopup.PopupHover, 0, 2, W, RowH);
            // Text sits RowPad pixels in from the left and 6 down; the border is drawn last so the
            // highlight never covers it.
            g.DrawText(SystemFonts.Default(), ZTextMenuPopup.PopupText, RowPad, 6, _text);
            g.DrawRectangle(ZTextMenuPopup.PopupBorder, 0, 0, W - 1, _body.Height - 1);
        }
    }
}
