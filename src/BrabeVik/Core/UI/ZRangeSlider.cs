/*
 * Holds a low/high pair clamped to a fixed hard range, and lets the user drag either end along a
 * flat track. Mouse down picks the nearer thumb, and every move maps the pointer x to a value
 * through ValueForX. MoveThumb passes that value to SetRange, so clamping, ordering and
 * RangeChanged all happen in one place. XForValue and ValueForX share the effective visual span,
 * which falls back to the hard range, or to an open span for an infinite end.
 */
using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// Two-thumb range slider (low / high) on a Drawable. Dragging moves the nearer thumb,
    /// snapped to <see cref="Increment"/>; the thumbs never cross. The drawn span is
    /// VisualMin..VisualMax (default: the hard range), values stay within the hard range.
    /// </summary>
    public class ZRangeSlider : Drawable
    {
        const float ThumbW = 6f;

        readonly double _min, _max;
        double _lo, _hi;
        /// <summary>
        /// Stays set from mouse down until mouse up, or until a move arrives with the primary
        /// button no longer held.
        /// </summary>
        int _dragThumb = -1;   // 0 = low, 1 = high, -1 = none
        int _hoverThumb = -1;

        /// <summary>
        /// NaN means no visual bound, so the hard range or an open span is drawn instead.
        /// </summary>
        public double VisualMin { get; set; } = double.NaN;
        public double VisualMax { get; set; } = double.NaN;
        public int DecimalPlaces { get; set; } = 0;
        public double Increment { get; set; } = 1.0;

        /// <summary>Text for a thumb value; null uses DecimalPlaces.</summary>
        public Func<double, string> LabelFormatter { get; set; }

        public event EventHandler<EventArgs> RangeChanged;

        public ZRangeSlider(double min, double max)
        {
            _min = Math.Min(min, max);
            _max = Math.Max(min, max);
            _lo = _min;
            // With an infinite upper bound the high end starts at the lower bound; new
            // ZRangeSlider(0, +∞) starts at 0..0, with both thumbs together.
            _hi = double.IsInfinity(_max) ? _min : _max;
            Height = 18;
            Cursor = Cursors.Pointer;
            MouseDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseUp += (s, e) => { _dragThumb = -1; Invalidate(); };
            MouseLeave += (s, e) => { _hoverThumb = -1; Invalidate(); };
            Paint += OnPaint;
        }

        public double LoValue => _lo;
        public double HiValue => _hi;

        /// <summary>
        /// This hides rather than overrides the base property, so only calls through a ZRangeSlider
        /// reference repaint the dimmed look at once.
        /// </summary>
        public new bool Enabled
        {
            get => base.Enabled;
            set { base.Enabled = value; Invalidate(); }
        }

        public void SetRange(double lo, double hi) => SetRange(lo, hi, true);

        /// <summary>Sets both ends (swapped when reversed, clamped to the hard range);
        /// raises RangeChanged when <paramref name="notify"/> and a value changed.</summary>
        public void SetRange(double lo, double hi, bool notify)
        {
            // NaN input is ignored entirely and leaves both ends unchanged.
            if (double.IsNaN(lo) || double.IsNaN(hi)) return;
            if (lo > hi) (lo, hi) = (hi, lo);
            lo = Math.Clamp(lo, _min, _max);
            hi = Math.Clamp(hi, _min, _max);
            // Equal values return before Invalidate, so drag moves that snap to the same step
            // neither repaint nor notify.
            if (lo == _lo && hi == _hi) return;
            _lo = lo;
            _hi = hi;
            Invalidate();
            if (notify) RangeChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- Geometry ----
        // An open end without a visual bound shows ten increments beyond the value at that end.
        double OpenSpan => Math.Max(Increment, 1.0) * 10;
        /// <summary>
        /// Example: min −∞, lo 5, Increment 0.5 gives OpenSpan = max(0.5, 1) × 10 = 10, so the
        /// track starts at −5.
        /// </summary>
        double EffVisualMin => !double.IsNaN(VisualMin) ? VisualMin : double.IsInfinity(_min) ? _lo - OpenSpan : _min;
        /// <summary>
        /// Starting from the larger of _hi and the visual minimum keeps the span from ending before
        /// it begins.
        /// </summary>
        double EffVisualMax => !double.IsNaN(VisualMax) ? VisualMax : double.IsInfinity(_max) ? Math.Max(_hi, EffVisualMin) + OpenSpan : _max;

        float XForValue(double v)
        {
            double a = EffVisualMin, b = EffVisualMax;
            // A zero or inverted span maps every value to the leftmost position instead of
            // dividing by zero.
            double t = b > a ? Math.Clamp((v - a) / (b - a), 0, 1) : 0;
            // Thumb centres run from ThumbW/2 to Width − ThumbW/2, so end thumbs stay inside the
            // control. Example: Width 106, span 0..100, value 50 gives 3 + 0.5 × 100 = 53.
            return (float)(ThumbW / 2 + t * Math.Max(0, Width - ThumbW));
        }

        double ValueForX(float x)
        {
            double a = EffVisualMin, b = EffVisualMax;
            // The minimum of 1 avoids dividing by zero on a control narrower than a thumb.
            double span = Math.Max(1, Width - ThumbW);
            double v = a + Math.Clamp((x - ThumbW / 2) / span, 0, 1) * (b - a);
            // Steps are counted from EffVisualMin, not from zero. Example: span 0..10, Increment
            // 0.5, raw 3.3 gives 6.6 steps, rounded to 7, so the value is 3.5.
            if (Increment > 0) v = a + Math.Round((v - a) / Increment) * Increment;
            // Rounding to DecimalPlaces clears residue from the snap; with one decimal,
            // 0.30000000000000004 becomes 0.3.
            return Math.Round(v, Math.Clamp(DecimalPlaces, 0, 15));
        }

        int NearestThumb(float x)
        {
            float dl = Math.Abs(x - XForValue(_lo)), dh = Math.Abs(x - XForValue(_hi));
            // When both thumbs sit at the same x, a click left of them takes the low thumb, and
            // one at or right of them takes the high thumb.
            if (dl == dh) return x < XForValue(_lo) ? 0 : 1;   // stacked thumbs: pull toward the side clicked
            return dl < dh ? 0 : 1;
        }

        // ---- Mouse ----
        void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (!Enabled || e.Buttons != MouseButtons.Primary) return;
            _dragThumb = NearestThumb(e.Location.X);
            MoveThumb(e.Location.X);
            e.Handled = true;
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragThumb >= 0)
            {
                // If the button came up without a MouseUp reaching this control, the next move
                // ends the drag instead of moving a thumb.
                if (Mouse.Buttons != MouseButtons.Primary) { _dragThumb = -1; Invalidate(); return; }
                MoveThumb(e.Location.X);
                return;
            }
            // Hover only tracks which thumb is nearer, and the control repaints only when that
            // changes.
            int h = Enabled ? NearestThumb(e.Location.X) : -1;
            if (h != _hoverThumb) { _hoverThumb = h; Invalidate(); }
        }

        void MoveThumb(float x)
        {
            double v = ValueForX(x);
            // Each thumb is capped at the other's value, so the thumbs can meet but not pass each
            // other.
            if (_dragThumb == 0) SetRange(Math.Min(v, _hi), _hi, true);
            else SetRange(_lo, Math.Max(v, _lo), true);
        }

        // ---- Painting ----
        string Format(double v) => LabelFormatter != null
            ? LabelFormatter(v)
            : v.ToString("F" + Math.Clamp(DecimalPlaces, 0, 15), CultureInfo.InvariantCulture);

        void OnPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            bool on = Enabled;
            Color fill = on ? ZTheme.Ink : ZTheme.DimFill(ZTheme.Ink);
            float h = Height;
            float xl = XForValue(_lo), xh = XForValue(_hi);

            g.FillRectangle(ZTheme.TrackBg, new RectangleF(0, 0, Width, h));
            g.FillRectangle(fill, new RectangleF(xl, 0, Math.Max(0, xh - xl), h));
            for (int i = 0; i < 2; i++)
            {
                float x = i == 0 ? xl : xh;
                // The highlight marks the hovered or dragged thumb, and only while the slider is
                // enabled.
                Color thumb = on && (_hoverThumb == i || _dragThumb == i) ? ZTheme.FillHoverColor : fill;
                g.FillRectangle(thumb, new RectangleF(x - ThumbW / 2, 0, ThumbW, h));
            }

            // Value labels: low at the left end, high at the right end; TextOn where they sit on the fill.
            var font = SystemFonts.Default(9f);
            string lo = Format(_lo), hi = Format(_hi);
            var loSz = g.MeasureString(font, lo);
            var hiSz = g.MeasureString(font, hi);
            // Both labels are centred using the low label's height, then lifted one pixel.
            float y = (h - loSz.Height) / 2 - 1;
            DrawLabel(g, font, lo, 4, y, loSz.Width, xl, xh, on);
            DrawLabel(g, font, hi, Width - 4 - hiSz.Width, y, hiSz.Width, xl, xh, on);
        }

        static void DrawLabel(Graphics g, Font font, string s, float x, float y, float w, float fillL, float fillR, bool on)
        {
            float mid = x + w / 2;
            // A label uses TextOn when its centre lies within the filled span and TextOff
            // otherwise; both colours are dimmed when the slider is disabled.
            Color c = mid >= fillL && mid <= fillR ? ZTheme.TextOn : ZTheme.TextOff;
            g.DrawText(font, on ? c : ZTheme.Dim(c), x, y, s);
        }
    }
}
