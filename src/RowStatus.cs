/*
 * A status cell that swaps an idle wrapped label for a horizontal strip of spinning arc, clickable
 * stop square and busy text. Each SetBusy(true) builds a fresh spinner, stop control and label,
 * then restarts a UI timer that advances the shared _spinnerAngle and repaints the spinner. The
 * spinner's paint handler reads that angle through a closure. SetBusy(false) stops the timer and
 * puts the idle label back.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace BrabeVik
{
    /// <summary>A status row: the idle status text until work starts, then a small spinner, a Stop button and the busy text
    /// for the length of it. The caller drives SetBusy and calls StopTimer before it disposes.</summary>
    public sealed class RowStatus
    {
        private const int SpinnerSize = 16;

        /// <summary>
        /// Stop-square ink follows the theme: near-white when dark, near-black otherwise.
        /// </summary>
        private static Color RowIconInkFallback { get { return ZTheme.IsDark ? Color.FromArgb(230, 230, 230, 255) : Color.FromArgb(27, 23, 23, 255); } }
        private static readonly Color SpinnerTrackColor = Color.FromArgb(224, 220, 216);
        private static readonly Color SpinnerProgressColor = Color.FromArgb(46, 160, 67);

        /// <summary>The cell's host: swapped from idle text to spinner-plus-text on SetBusy.</summary>
        public readonly Panel Slot;
        private readonly Label _idleLabel;
        private Drawable _spinner;
        private int _spinnerAngle;
        private UITimer _spinnerTimer;

        public RowStatus()
        {
            Slot = new Panel();
            _idleLabel = new Label { TextColor = ZTokens.HintColor, Wrap = WrapMode.Word };
            Slot.Content = _idleLabel;
        }
        public string Text { get { return _idleLabel.Text ?? ""; } set { _idleLabel.Text = value; } }
        public Color TextColor { get { return _idleLabel.TextColor; } set { _idleLabel.TextColor = value; } }
        /// <summary>
        /// The busy text's width is derived from this value, so it should be set before
        /// SetBusy(true).
        /// </summary>
        public int Width { get { return _idleLabel.Width; } set { _idleLabel.Width = value; Slot.Width = value; } }
        public void SetBusy(bool busy, string busyText = "", Action onStop = null)
        {
            if (!busy)
            {
                _spinnerTimer?.Stop(); _spinnerTimer = null;
                Slot.Content = _idleLabel; return;
            }
            _spinner = SpinnerDrawable(() => _spinnerAngle);
            // Reserves room for the two 16-pixel controls plus 24 of padding; a width of 200 gives
            // 200 - 32 - 24 = 144, and any width below 96 clamps to 40.
            int textWidth = Math.Max(40, Width - SpinnerSize * 2 - 12 - 12);
            var textLabel = new Label { Text = busyText, TextColor = ZTokens.HintColor, Wrap = WrapMode.Word, Width = textWidth, VerticalAlignment = VerticalAlignment.Top };
            // Guards the cancel message so it is written once, while onStop still runs on every
            // click.
            bool clicked = false;
            var stop = StopDrawable(() => { if (!clicked) { clicked = true; textLabel.Text = "Cancelling... (may take up to a minute for a slow query)"; } onStop?.Invoke(); });
            Slot.Content = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Top, Items = { _spinner, stop, textLabel } };
            // The old timer is stopped before being replaced, so repeated busy calls do not leave
            // two timers advancing the angle.
            _spinnerAngle = 0; _spinnerTimer?.Stop();
            _spinnerTimer = new UITimer { Interval = 1.0 / 30 };
            // Twelve degrees per tick at 30 ticks a second is one full turn each second.
            _spinnerTimer.Elapsed += (_, _) => { _spinnerAngle = (_spinnerAngle + 12) % 360; _spinner?.Invalidate(); };
            _spinnerTimer.Start();
        }
        public void StopTimer() { _spinnerTimer?.Stop(); }

        // ---- drawing ----

        private static Drawable SpinnerDrawable(Func<int> angle)
        {
            var d = new Drawable { Width = SpinnerSize, Height = SpinnerSize, ToolTip = "Working..." };
            d.Paint += (_, e) =>
            {
                // Inset by one pixel so the 1.5-wide pen stays inside the 16-pixel control.
                var r = new RectangleF(1f, 1f, SpinnerSize - 2f, SpinnerSize - 2f);
                e.Graphics.DrawArc(new Pen(SpinnerTrackColor, 1.5f), r, 0f, 360f);
                // A 90-degree arc rotating around the track.
                e.Graphics.DrawArc(new Pen(SpinnerProgressColor, 1.5f), r, angle() - 90, 90f);
            };
            return d;
        }
        private static Drawable StopDrawable(Action onClick)
        {
            var d = new Drawable { Width = SpinnerSize, Height = SpinnerSize, ToolTip = "Stop this query." };
            bool hover = false;
            d.Paint += (_, e) =>
            {
                if (hover)
                {
                    using var wash = ZIcons.RoundedRectPath(new RectangleF(0.5f, 0.5f, SpinnerSize - 1f, SpinnerSize - 1f), 2.5f);
                    e.Graphics.FillPath(ZTheme.HoverBg, wash);
                }
                // A centred square 40% of the control's size, with 30% margins on each side.
                var s = new RectangleF(SpinnerSize * 0.30f, SpinnerSize * 0.30f, SpinnerSize * 0.40f, SpinnerSize * 0.40f);
                e.Graphics.FillRectangle(RowIconInkFallback, s);   // solid stop square
            };
            d.MouseEnter += (_, _) => { hover = true; d.Invalidate(); };
            d.MouseLeave += (_, _) => { hover = false; d.Invalidate(); };
            d.MouseDown += (_, e) => { onClick(); e.Handled = true; };
            return d;
        }
    }

}
