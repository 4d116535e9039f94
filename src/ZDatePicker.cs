/*
 * An Eto Drawable paints a date field with a dropdown arrow button on its right. A click on the
 * field opens a borderless topmost window that lays a TextBox over the field. A click on the arrow
 * opens or closes a second borderless window below the control that holds a CalendarPanel. Both
 * popups write back through Value, which repaints and raises ValueChanged. _editPopup and
 * _calendarPopup hold the open windows: each window's Closed handler sets its field back to null,
 * and opening one popup first closes the other. The calendar switches between day, year and month
 * grids drawn on one Drawable and reports a clicked day through DatePicked.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Wpf = System.Windows;
using WpfControls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;

namespace BrabeVik;

/// <summary>
/// A flat date picker: an editable date field (parses typed dates) next to a
/// flat button that expands a custom month-grid calendar popup below.
/// </summary>
public class ZDatePicker : Drawable
{
    /// <summary>
    /// Raised after Value changes, including to or from null; setting the value it already has
    /// raises nothing.
    /// </summary>
    public event EventHandler ValueChanged;

    /// <summary>
    /// Null means no date chosen; painting and both popups show DateTime.Today in that case but
    /// never store it.
    /// </summary>
    DateTime? _value;
    public DateTime? Value
    {
        get => _value;
        set
        {
            // Nullable equality compares both null-ness and the full DateTime, time of day
            // included. Dates from the popups are always midnight, so re-entering the shown date
            // is a no-op.
            if (_value == value) return;
            _value = value;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Serves as the width of the arrow strip and as the control height. Hit-testing and btnR all
    /// use the same Width - ArrowW boundary.
    /// </summary>
    const int ArrowW = 18;
    const float Inset = 1f;
    Form _calendarPopup;
    Form _editPopup;
    bool _arrowHover;

    public ZDatePicker()
    {
        Height = ArrowW;
        Cursor = Cursors.IBeam;
        Paint += OnPaint;
        MouseMove += (s, e) =>
        {
            // For Width 120, X from 102 to the right edge counts as over the arrow.
            var over = e.Location.X >= Width - ArrowW;
            // Repaints only when the hover state flips, not on every mouse move.
            if (over != _arrowHover) { _arrowHover = over; Invalidate(); }
        };
        MouseLeave += (s, e) => { if (_arrowHover) { _arrowHover = false; Invalidate(); } };
        MouseDown += OnMouseDown;
    }

    void OnMouseDown(object sender, MouseEventArgs e)
    {
        // Only the primary button acts; other buttons fall through unhandled.
        if (e.Buttons != MouseButtons.Primary) return;
        if (e.Location.X >= Width - ArrowW) ToggleCalendarPopup();
        else OpenEditPopup();
        e.Handled = true;
    }

    void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        // For Width 120 and Height 18, fieldR is (1,1,101,16) and btnR is (102,1,17,16). The
        // field's right edge at 102 meets the button exactly, so the square edges from
        // LeftRoundedRect and RightRoundedRect join without a gap.
        var fieldR = new RectangleF(Inset, Inset, Width - ArrowW - Inset, Height - 2 * Inset);
        var btnR = new RectangleF(Width - ArrowW, Inset, ArrowW - 1, Height - 2 * Inset);

        // Field (left half), flat trackBg fill — no border
        using (var fieldPath = LeftRoundedRect(fieldR, Inset))
            g.FillPath(ZTheme.TrackBg, fieldPath);

        // Field text: date value or today
        var dateStr = (_value ?? DateTime.Today).ToString("M/d/yyyy");
        var font = SystemFonts.Default(9);
        var sz = g.MeasureString(font, dateStr);
        // The text is drawn 8px in from the field's left and vertically centred, nudged up 1px.
        g.DrawText(font, ZTheme.TextOff, fieldR.X + 8, fieldR.Y + (fieldR.Height - sz.Height) / 2 - 1, dateStr);

        // Button (right half) — flat, hover tint when hovered
        using (var btnPath = RightRoundedRect(btnR, Inset))
            g.FillPath(_arrowHover ? TrackHoverBg : ZTheme.TrackBg, btnPath);

        // Down triangle
        float tx = btnR.Center.X - 4, ty = btnR.Y + btnR.Height / 2 - 2;
        // The triangle is 8px wide and 5px tall. Its top edge sits 2px above the button's vertical
        // centre and it is centred horizontally on the button.
        using (var path = new GraphicsPath())
        {
            path.AddLines(new[]
            {
                new PointF(tx, ty),
                new PointF(tx + 8, ty),
                new PointF(tx + 4, ty + 5),
            });
            path.CloseFigure();
            g.FillPath(ZTheme.TextOff, path);
        }
    }

    // Active theme InkColor, for calendar selection
    static Color InkColor => Color.Parse(ZThemePalette.Get("Ink", ZTheme.IsDark));

    // btnBg on hover
    static Color TrackHoverBg => ZTheme.IsDark
        ? Color.FromArgb(100, 100, 100, 255)
        : Color.FromArgb(213, 213, 213, 255);

    // ── Edit-date popup ──────────────────────────────────────

    void OpenEditPopup()
    {
        // A second click while the edit box is open is ignored rather than stacking windows.
        if (_editPopup != null) return;
        if (_calendarPopup != null) CloseCalendarPopup();

        // The box is as wide as the painted field and as tall as the control, so the popup covers
        // the field but not the arrow.
        var box = new TextBox
        {
            Text = (_value ?? DateTime.Today).ToString("M/d/yyyy"),
            Height = ArrowW,
            Width = Width - ArrowW,
        };

        _editPopup = new Form
        {
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            Topmost = true,
            Resizable = false,
            Content = box,
        };

        // Escape sets this flag before closing. If LostFocus fires as the window goes away, Commit
        // then skips parsing, so Escape discards the typed text.
        bool cancelled = false;
        void Commit()
        {
            // The text is parsed with DateTime.TryParse and any time part is dropped. Unparsable
            // text leaves Value unchanged, and the popup closes either way.
            if (!cancelled && DateTime.TryParse(box.Text, out var d))
                Value = d.Date;
            CloseEditPopup();
        }

        // Recoloring waits for LoadComplete so the platform control is in place when
        // RecolorEditBox looks for it.
        box.LoadComplete += (s, e) => RecolorEditBox(box);
        box.KeyDown += (s, e) =>
        {
            if (e.Key == Keys.Enter) { Commit(); e.Handled = true; }
            else if (e.Key == Keys.Escape) { cancelled = true; CloseEditPopup(); e.Handled = true; }
        };
        // Clicking elsewhere commits, just as Enter does. A repeated Commit only sets the same
        // Value again, which raises nothing.
        box.LostFocus += (s, e) => Commit();

        // Clearing the field lets the next click open a fresh popup.
        _editPopup.Closed += (s, e) =>
        {
            _editPopup = null;
            Invalidate();
        };

        // The control's own origin in screen coordinates, so the edit window sits exactly over the
        // field.
        var screen = PointToScreen(new PointF(0, 0));
        _editPopup.Location = new Point((int)screen.X, (int)screen.Y);
        _editPopup.Show();

        box.Focus();
        // Selecting everything lets typing replace the whole date at once.
        box.SelectAll();
    }

    void CloseEditPopup()
    {
        _editPopup?.Close();
    }

    // Flat themed template for the native edit box: ink border/caret, tinted selection.
    static void RecolorEditBox(TextBox box)
    {
        // On anything but a WPF TextBox, the box keeps its default look.
        if (!(box.ControlObject is WpfControls.TextBox native)) return;

        bool dark = ZTheme.IsDark;
        var ink = ZTheme.ToMediaColor(ZThemePalette.Get("Ink", dark));
        var inkBrush = new WpfMedia.SolidColorBrush(ink);
        // The selection uses the ink colour at alpha 102 of 255, about 40% opacity.
        var selectionBrush = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromArgb(102, ink.R, ink.G, ink.B));
        var bgBrush = new WpfMedia.SolidColorBrush(ZTheme.ToMediaColor(ZThemePalette.Get("Bg", dark)));
        var textBrush = new WpfMedia.SolidColorBrush(ZTheme.ToMediaColor(ZThemePalette.Get("Text", dark)));

        // The replacement template is a Border with the theme background and a 1px ink border
        // wrapping the content host.
        var border = new Wpf.FrameworkElementFactory(typeof(WpfControls.Border)) { Name = "bd" };
        border.SetValue(WpfControls.Border.BackgroundProperty, bgBrush);
        border.SetValue(WpfControls.Border.BorderBrushProperty, inkBrush);
        border.SetValue(WpfControls.Border.BorderThicknessProperty, new Wpf.Thickness(1));
        border.SetValue(WpfControls.Border.CornerRadiusProperty, new Wpf.CornerRadius(1));
        border.SetValue(Wpf.UIElement.SnapsToDevicePixelsProperty, true);

        // WPF's TextBox renders its text into the template element named PART_ContentHost, so this
        // name is required.
        var host = new Wpf.FrameworkElementFactory(typeof(WpfControls.ScrollViewer)) { Name = "PART_ContentHost" };
        // Not focusable, so keyboard focus stays on the TextBox itself.
        host.SetValue(Wpf.UIElement.FocusableProperty, false);
        host.SetValue(WpfControls.ScrollViewer.HorizontalScrollBarVisibilityProperty, WpfControls.ScrollBarVisibility.Hidden);
        host.SetValue(WpfControls.ScrollViewer.VerticalScrollBarVisibilityProperty, WpfControls.ScrollBarVisibility.Hidden);
        border.AppendChild(host);

        // Swapping the whole template removes the default chrome, along with its own border and
        // focus visuals.
        native.Template = new WpfControls.ControlTemplate(typeof(WpfControls.TextBox)) { VisualTree = border };
        native.BorderBrush = inkBrush;
        native.BorderThickness = new Wpf.Thickness(1);
        native.SelectionBrush = selectionBrush;
        native.CaretBrush = inkBrush;
        native.Foreground = textBrush;
        native.Padding = new Wpf.Thickness(2, 0, 2, 0);
        native.VerticalContentAlignment = Wpf.VerticalAlignment.Center;
    }

    // ── Calendar popup ───────────────────────────────────────

    class CalendarPanel : Panel
    {
        /// <summary>
        /// Always the first day of the month being shown. In Years mode it still carries the month,
        /// which is reused after a year is picked.
        /// </summary>
        DateTime _month;
        /// <summary>
        /// Fixed for the panel's lifetime and only used to highlight. Navigation never moves it.
        /// </summary>
        readonly DateTime _selected;
        readonly Drawable _grid;
        readonly Label _monthLabel;

        /// <summary>
        /// The grid is 7 × 30 = 210 wide and 20 + 6 × 22 = 152 tall. Six rows cover any month: a
        /// 31-day month starting on Saturday reaches idx 6 + 30 = 36, which is row 5.
        /// </summary>
        const int CellW = 30, CellH = 22, GridTop = 20; // weekday header + day rows

        enum Mode { Days, Years, Months }
        Mode _mode = Mode.Days;
        /// <summary>
        /// Always a multiple of 12 when set from the month label. Arrow steps keep it on a multiple
        /// of 12.
        /// </summary>
        int _yearPageStart; // first year of the 12-year page (Years mode)

        const int PickCols = 4, PickRows = 3; // 12 cells per mode

        public event EventHandler<DateTime> DatePicked;

        public CalendarPanel(DateTime selected)
        {
            _selected = selected.Date;
            _month = new DateTime(selected.Year, selected.Month, 1);

            // What one step means depends on _mode, so each arrow calls Step and then Refresh.
            Control prevBtn = ArrowBtn("◀", () => { Step(-1); Refresh(); });
            Control nextBtn = ArrowBtn("▶", () => { Step(1); Refresh(); });

            _monthLabel = new Label { TextAlignment = TextAlignment.Center };
            _monthLabel.Font = SystemFonts.Bold(9);
            _monthLabel.TextColor = ZTheme.TextOff;
            _monthLabel.VerticalAlignment = Eto.Forms.VerticalAlignment.Center;
            _monthLabel.Cursor = Cursors.Pointer;
            _monthLabel.MouseDown += (s, e) =>
            {
                _mode = Mode.Years;
                // From any mode, clicking the label opens the year page containing the shown year.
                // For 2025, 2025 % 12 = 9, so the page runs 2016–2027.
                _yearPageStart = _month.Year - (_month.Year % 12);
                Refresh();
                e.Handled = true;
            };

            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Items = { prevBtn, new StackLayoutItem(_monthLabel, expand: true), nextBtn },
            };

            // The size is fixed, and the year and month pickers reuse this area.
            _grid = new Drawable
            {
                Width = CellW * 7,
                Height = GridTop + CellH * 6,
            };
            _grid.Paint += OnPaintGrid;
            _grid.MouseDown += OnGridClick;

            Content = new StackLayout
            {
                Padding = 8,
                Spacing = 4,
                Items = { header, _grid },
            };

            BackgroundColor = ZTheme.PageBg;
            // Sets the first label text before the panel is shown.
            Refresh();
        }

        void Step(int dir)
        {
            switch (_mode)
            {
                // Because _month is always day 1, AddMonths never has to clamp a day such as the
                // 31st.
                case Mode.Days:   _month = _month.AddMonths(dir); break;
                case Mode.Years:  _yearPageStart += dir * 12; break;
                case Mode.Months: _month = _month.AddYears(dir); break;
            }
        }

        static Control ArrowBtn(string glyph, Action onClick)
        {
            // Same height as GridTop, so the arrows line up with the header row.
            var btn = new Drawable { Width = 22, Height = GridTop, Cursor = Cursors.Pointer };
            btn.Paint += (s, e) =>
            {
                var font = SystemFonts.Default(8);
                var sz = e.Graphics.MeasureString(font, glyph);
                e.Graphics.DrawText(font, ZTheme.TextOff, (btn.Width - sz.Width) / 2,
                    (btn.Height - sz.Height) / 2, glyph);
            };
            btn.MouseDown += (s, e) => { onClick(); e.Handled = true; };
            return btn;
        }

        void Refresh()
        {
            _monthLabel.Text = _mode switch
            {
                Mode.Years  => $"{_yearPageStart}–{_yearPageStart + 11}",
                Mode.Months => _month.Year.ToString(),
                _           => _month.ToString("MMMM yyyy"),
            };
            // The grid repaints in whichever mode is now active.
            _grid.Invalidate();
        }

        // Weekday header + day grid. Cell (col, row) -> date, col 0=Sun..6=Sat (US convention).
        (int col, int row) CellFor(int day)
        {
            // For a month whose 1st is a Wednesday (3), day 10 gives idx 12, which is col 5 and
            // row 1.
            var first = new DateTime(_month.Year, _month.Month, 1);
            int idx = (int)first.DayOfWeek + (day - 1);
            return (idx % 7, idx / 7);
        }

        void OnPaintGrid(object sender, PaintEventArgs e)
        {
            switch (_mode)
            {
                case Mode.Years:  PaintYearsOrMonths(e.Graphics, isYears: true); break;
                case Mode.Months: PaintYearsOrMonths(e.Graphics, isYears: false); break;
                default:          PaintDays(e.Graphics); break;
            }
        }

        void PaintDays(Graphics g)
        {
            // The weekday letters run Sunday first, matching CellFor's column order.
            var headers = new[] { "S", "M", "T", "W", "T", "F", "S" };
            var headerFont = SystemFonts.Bold(8);
            for (int c = 0; c < 7; c++)
            {
                var sz = g.MeasureString(headerFont, headers[c]);
                g.DrawText(headerFont, ZTheme.TextDisabled, c * CellW + (CellW - sz.Width) / 2, 2, headers[c]);
            }

            int daysInMonth = DateTime.DaysInMonth(_month.Year, _month.Month);
            var dayFont = SystemFonts.Default(9);
            // Only the month that contains _selected shows a selection.
            bool isSelMonth = _selected.Year == _month.Year && _selected.Month == _month.Month;
            DateTime today = DateTime.Today;

            for (int day = 1; day <= daysInMonth; day++)
            {
                var (col, row) = CellFor(day);
                float cx = col * CellW, cy = GridTop + row * CellH;
                var cell = new RectangleF(cx + 1, cy + 1, CellW - 2, CellH - 2);
                var dateVal = new DateTime(_month.Year, _month.Month, day);
                bool isSel = isSelMonth && day == _selected.Day;
                bool isToday = dateVal == today;

                // The selected day is filled in ink. Today is only outlined, and only when it is
                // not also the selected day.
                if (isSel)
                {
                    using (var path = RoundedRect(cell, 1f))
                        g.FillPath(InkColor, path);
                }
                else if (isToday)
                {
                    using (var path = RoundedRect(cell, 1f))
                        g.DrawPath(new Pen(InkColor, 1f), path);
                }

                var ts = day.ToString();
                var tsz = g.MeasureString(dayFont, ts);
                // White text keeps the number readable on the ink fill.
                var fg = isSel ? Colors.White : ZTheme.TextOff;
                g.DrawText(dayFont, fg, cx + (CellW - tsz.Width) / 2, cy + (CellH - tsz.Height) / 2 - 1, ts);
            }
        }

        // 4 × 52.5 = the day grid's width.
        float PickCellW => 52.5f;
        /// <summary>
        /// Three rows of 22 take 66px below GridTop, well inside the 152px grid.
        /// </summary>
        float PickCellH => 22f;

        void PaintYearsOrMonths(Graphics g, bool isYears)
        {
            var font = SystemFonts.Default(9);
            for (int i = 0; i < 12; i++)
            {
                // Items run left to right, then top to bottom: item 5 is col 1, row 1.
                int col = i % PickCols, row = i / PickCols;
                float x = col * PickCellW, y = GridTop + row * PickCellH;
                var cell = new RectangleF(x + 2, y + 2, PickCellW - 4, PickCellH - 4);

                string label; bool isSel;
                if (isYears)
                {
                    int yr = _yearPageStart + i;
                    label = yr.ToString();
                    // The highlight follows the browsed _month, not _selected.
                    isSel = yr == _month.Year;
                }
                else
                {
                    // Year 2000 only feeds the culture's abbreviated month name; any year would
                    // give the same text.
                    label = new DateTime(2000, i + 1, 1).ToString("MMM");
                    isSel = (i + 1) == _month.Month;
                }

                if (isSel)
                {
                    using (var path = RoundedRect(cell, 1f))
                        g.FillPath(InkColor, path);
                }

                var tsz = g.MeasureString(font, label);
                var fg = isSel ? Colors.White : ZTheme.TextOff;
                g.DrawText(font, fg, x + (PickCellW - tsz.Width) / 2, y + (PickCellH - tsz.Height) / 2 - 1, label);
            }
        }

        void OnGridClick(object sender, MouseEventArgs e)
        {
            if (e.Buttons != MouseButtons.Primary) return;
            switch (_mode)
            {
                case Mode.Years:  OnPickerClick(e, isYears: true); break;
                case Mode.Months: OnPickerClick(e, isYears: false); break;
                default:          OnDayGridClick(e); break;
            }
        }

        void OnPickerClick(MouseEventArgs e, bool isYears)
        {
            float x = e.Location.X, y = e.Location.Y;
            if (y < GridTop) return; // picker area is below GridTop
            // X values up to 210 give col 0–3. Only the exact edge gives 4, which the range check
            // rejects.
            int col = (int)(x / PickCellW);
            int row = (int)((y - GridTop) / PickCellH);
            if (col < 0 || col >= PickCols || row < 0 || row >= PickRows) return;
            int idx = row * PickCols + col;

            if (isYears)
            {
                // Picking a year keeps the current month and moves on to month selection.
                _month = new DateTime(_yearPageStart + idx, _month.Month, 1);
                _mode = Mode.Months;
            }
            else
            {
                // Picking a month returns to the day grid for that month.
                _month = new DateTime(_month.Year, idx + 1, 1);
                _mode = Mode.Days;
            }
            Refresh();
        }

        void OnDayGridClick(MouseEventArgs e)
        {
            float x = e.Location.X;
            float y = e.Location.Y;
            if (y < GridTop) return; // day grid rows are GridTop + row * CellH
            int col = (int)(x / CellW);
            int row = (int)((y - GridTop) / CellH);
            if (col < 0 || col > 6 || row < 0 || row > 5) return;

            var first = new DateTime(_month.Year, _month.Month, 1);
            int firstWeekday = (int)first.DayOfWeek; // 0=Sun..6=Sat
            // This is the inverse of CellFor. With the 1st on Wednesday (3), col 5 and row 1 give
            // 7 + 5 − 3 + 1 = 10. Blank cells before the 1st or after the last day fall outside
            // 1..daysInMonth.
            int day = row * 7 + col - firstWeekday + 1;
            int daysInMonth = DateTime.DaysInMonth(_month.Year, _month.Month);
            if (day < 1 || day > daysInMonth) return;

            // The panel only reports the date; the owner stores it and closes the window.
            DatePicked?.Invoke(this, new DateTime(_month.Year, _month.Month, day));
        }
    }

    void ToggleCalendarPopup()
    {
        if (_editPopup != null) CloseEditPopup();
        // A click on the arrow while the calendar is open closes it instead of reopening it.
        if (_calendarPopup != null) { CloseCalendarPopup(); return; }
        OpenCalendarPopup();
    }

    void OpenCalendarPopup()
    {
        // The calendar opens on the current value's month, or today's month when Value is null.
        var panel = new CalendarPanel(_value ?? DateTime.Today);
        // Value is set before closing, so ValueChanged fires while the popup still exists.
        panel.DatePicked += (s, d) => { Value = d; CloseCalendarPopup(); };

        _calendarPopup = new Form
        {
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            Topmost = true,
            Resizable = false,
            Content = panel,
            BackgroundColor = ZTheme.PageBg,
        };

        // Clicking outside the calendar window dismisses it without changing Value.
        _calendarPopup.LostFocus += (s, e) => CloseCalendarPopup();
        _calendarPopup.KeyDown += (s, e) =>
        {
            if (e.Key == Keys.Escape) { CloseCalendarPopup(); e.Handled = true; }
        };

        _calendarPopup.Closed += (s, e) =>
        {
            _calendarPopup = null;
            Invalidate(); // repaint so arrow returns to non-active
        };

        // Places the calendar 2px below the control's bottom edge, aligned with its left edge.
        var screen = PointToScreen(new PointF(0, Height + 2));
        _calendarPopup.Location = new Point((int)screen.X, (int)screen.Y);
        Invalidate();
        _calendarPopup.Show();
    }

    void CloseCalendarPopup()
    {
        _calendarPopup?.Close();
    }

    // ── Rounded rect paths ───────────────────────────────────

    static GraphicsPath RoundedRect(RectangleF r, float radius)
    {
        // Four corner arcs run clockwise from the top-left, and CloseFigure joins them with
        // straight edges. Every caller here uses radius 1.
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>Rounded left edge only, right edge square — for joined input+button.</summary>
    static GraphicsPath LeftRoundedRect(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        // The right edge is a straight line with square corners, so it can butt against the
        // button's left edge.
        path.AddLine(r.Right, r.Y, r.Right, r.Bottom);
        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>Rounded right edge only, left edge square — for joined input+button.</summary>
    static GraphicsPath RightRoundedRect(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        // The mirror of LeftRoundedRect: the left edge is square and both right corners are
        // rounded.
        path.AddLine(r.X, r.Y, r.Right - radius, r.Y);
        path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
        path.AddLine(r.Right, r.Y + radius, r.Right, r.Bottom - radius);
        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddLine(r.Right - radius, r.Bottom, r.X, r.Bottom);
        path.CloseFigure();
        return path;
    }
}
