/*
 * Builds a borderless, topmost popup from (text, action, icon) tuples and sizes it by hand before
 * it is shown. The constructor measures each text with ZTokens.TextWidth to find the widest row,
 * and adds up the row and separator heights. Each row is a Panel that highlights on hover and
 * calls Pick on mouse down; Pick sets _picked, closes the menu, then runs the action. PlaceAt
 * keeps the window on the anchor's screen, and CurrentMods reads the keyboard state for callers
 * handling clicks.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// The themed right-click menu: a small borderless form listing text rows (optional
    /// glyph at the left) and separators, opened at a screen point. Clicking a row closes
    /// the menu and runs the row's action; losing focus or Escape closes it.
    /// </summary>
    public class ZTextMenuPopup : Form
    {
        const int RowH = 22, RowPad = 10, IconSize = 14, IconGap = 6, SepH = 7, MinW = 140;

        /// <summary>Divider between groups of rows (an item without text or action).</summary>
        public static (string text, Action act, Action<Graphics, RectangleF, Color> icon) Separator => (null, null, null);

        // Menu colours, shared by the other popups (SingleItemPopup, GradientPresetPopup).
        public static Color PopupBg => ZTheme.Token("Bg");
        public static Color PopupBorder => ZTheme.Token("Border");
        public static Color PopupHover => ZTheme.HoverBg;
        public static Color PopupSep => ZTheme.GroupBorder;
        public static Color PopupText => ZTheme.TextOff;

        /// <summary>
        /// Guards against running two actions, and stops the LostFocus handler from closing a menu
        /// that a pick has already closed.
        /// </summary>
        bool _picked;

        public ZTextMenuPopup(List<(string text, Action act, Action<Graphics, RectangleF, Color> icon)> items, PointF screenPos)
        {
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            Resizable = false;
            Topmost = true;
            Maximizable = Minimizable = false;
            BackgroundColor = PopupBg;

            var font = SystemFonts.Default(9f);
            // If any item has an icon, every row reserves the icon column so all texts start at
            // the same x.
            bool anyIcon = items.Exists(it => it.icon != null);
            // Example with icons: textX = 10 + 14 + 6 = 30, so a 100-px text needs 30 + 100 + 20 =
            // 150 px, above the 140 minimum.
            int textX = RowPad + (anyIcon ? IconSize + IconGap : 0);
            // The height starts at 4 to cover the stack's 2-px top and bottom padding.
            int w = MinW, h = 4;
            foreach (var it in items)
            {
                if (IsSeparator(it)) { h += SepH; continue; }
                w = Math.Max(w, textX + (int)Math.Ceiling(ZTokens.TextWidth(font, it.text ?? "")) + RowPad * 2);
                h += RowH;
            }

            var stack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = new Padding(0, 2),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            foreach (var it in items)
                stack.Items.Add(IsSeparator(it) ? SeparatorRow() : ItemRow(it, font, anyIcon));

            Content = new Panel { Content = stack, BackgroundColor = PopupBg };
            ClientSize = new Size(w, h);
            Size = new Size(w, h);
            // Placement reads the computed Size, so it has to come after the Size assignment.
            Location = PlaceAt(screenPos, Size);

            // Losing focus closes the menu unless a row was picked, since Pick has already closed
            // it.
            LostFocus += (_, _) => { if (!_picked) Close(); };
            KeyDown += (_, e) => { if (e.Key == Keys.Escape) { e.Handled = true; Close(); } };
        }

        /// <summary>
        /// Only an item with neither text nor action is a separator; text without an action still
        /// makes a row whose click just closes the menu.
        /// </summary>
        static bool IsSeparator((string text, Action act, Action<Graphics, RectangleF, Color> icon) it) =>
            it.text == null && it.act == null;

        static Control SeparatorRow() => new Panel
        {
            Height = SepH,
            Padding = new Padding(RowPad, 3, RowPad, 3),
            Content = new Panel { Height = 1, BackgroundColor = PopupSep },
        };

        Control ItemRow((string text, Action act, Action<Graphics, RectangleF, Color> icon) it, Font font, bool anyIcon)
        {
            var label = new Label { Text = it.text, Font = font, TextColor = PopupText, VerticalAlignment = VerticalAlignment.Center };
            var line = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = IconGap,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            if (anyIcon)
            {
                // Rows without an icon still get an empty glyph of icon size, which keeps the text
                // column aligned.
                var glyph = new Drawable { Width = IconSize, Height = IconSize };
                if (it.icon != null)
                    glyph.Paint += (_, e) => it.icon(e.Graphics, new RectangleF(0, 0, IconSize, IconSize), PopupText);
                line.Items.Add(glyph);
            }
            line.Items.Add(label);

            var row = new Panel { Height = RowH, Padding = new Padding(RowPad, 0), Content = line };
            row.MouseEnter += (_, _) => row.BackgroundColor = PopupHover;
            row.MouseLeave += (_, _) => row.BackgroundColor = PopupBg;
            row.MouseDown += (_, e) => { e.Handled = true; Pick(it.act); };
            // The label has its own handler as well; Pick's _picked check stops a second run if
            // both the label and the row handle the same press.
            label.MouseDown += (_, e) => { e.Handled = true; Pick(it.act); };
            return row;
        }

        void Pick(Action act)
        {
            if (_picked) return;
            _picked = true;
            // The menu closes before the action runs, so an action that opens another window does
            // so after this popup is gone.
            Close();
            act?.Invoke();
        }

        /// <summary>
        /// Top-left corner for a popup of <paramref name="size"/> opened at <paramref name="anchor"/>:
        /// below-right of it, flipped to the other side where the screen's working area ends.
        /// </summary>
        public static Point PlaceAt(PointF anchor, Size size)
        {
            // Falls back to the primary screen when no screen is found for the anchor.
            RectangleF area = (Screen.FromPoint(anchor) ?? Screen.PrimaryScreen).WorkingArea;
            float x = anchor.X, y = anchor.Y;
            // Example: anchor x 1850, width 150, area right 1920. Since 1850 + 150 passes the
            // edge, the popup opens leftward at 1700.
            if (x + size.Width > area.Right) x = anchor.X - size.Width;
            if (y + size.Height > area.Bottom) y = anchor.Y - size.Height;
            // The final clamp keeps the popup inside the working area even when flipping is not
            // enough, such as when it is wider than the space on either side.
            x = Math.Max(area.Left, Math.Min(x, area.Right - size.Width));
            y = Math.Max(area.Top, Math.Min(y, area.Bottom - size.Height));
            return new Point((int)x, (int)y);
        }

        /// <summary>Modifier keys held right now (Shift / Control), for click-selection.</summary>
        public static Keys CurrentMods()
        {
            // Reads the WPF keyboard state at call time rather than from an Eto event; only
            // Control and Shift are mapped, and any other modifier is dropped.
            var m = System.Windows.Input.Keyboard.Modifiers;
            Keys k = Keys.None;
            if (m.HasFlag(System.Windows.Input.ModifierKeys.Control)) k |= Keys.Control;
            if (m.HasFlag(System.Windows.Input.ModifierKeys.Shift)) k |= Keys.Shift;
            return k;
        }
    }
}
