/*
 * Draws the viewport heads-up overlays for the elevation and daylight views, plus a borderless
 * popup for picking gradient presets. The stats panel anchors the right-hand stack. GaugeConduit
 * places itself below it using StatsConduit.ComputePosition and ComputeFullHeight, and
 * HistogramConduit places itself below the gauge using GaugeConduit.ComputeBottomY, so each panel
 * recomputes its position from the one above on every frame. ColorBarConduit sits at the bottom
 * left instead, and both it and the stats panel register their space with ZStatusHud when
 * activated. Callers fill the public fields before a redraw, and each conduit reads them only
 * while drawing.
 */
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Borderless, topmost popup that lists gradient presets as preview bars, text action rows and
/// separators. It closes on pick, on right-click delete and when it loses focus.
/// </summary>
internal class GradientPresetPopup : Eto.Forms.Form
{
    /// <summary>
    /// Regular rows are 22 px tall and separators 7 px, with a 2 px pad above the first row.
    /// Gradient bars are 12 px tall and inset 10 px on each side, which makes them 190 px wide.
    /// </summary>
    private const int RowH = 22, RowPad = 10, BarH = 12;
    private const int W = 210, BarW = W - 2*(RowPad);
    /// <summary>
    /// Each row takes one of three forms: Values set for a gradient row drawn as a bar, Separator
    /// set for a divider, or neither, in which case Text is drawn and Action runs on click.
    /// </summary>
    private readonly System.Collections.Generic.List<(string Text, ZElevationEngine.Stop[]? Values, bool Separator, System.Action? Action)> _rows;
    private readonly System.Action<ZElevationEngine.Stop[]> _onPick;
    private readonly Eto.Forms.Drawable _body;
    /// <summary>
    /// Index of the row under the pointer, or -1 when the pointer is over none.
    /// </summary>
    private int _hover = -1;

    public GradientPresetPopup(System.Collections.Generic.List<(string Text, ZElevationEngine.Stop[]? Values, bool Separator, System.Action? Action)> rows,
        Eto.Drawing.PointF screenAnchor, System.Action<ZElevationEngine.Stop[]> onPick,
        System.Collections.Generic.HashSet<string>? userNames = null, System.Action<string>? onDeleteUser = null)
    {
        _rows = rows; _onPick = onPick;
        ShowInTaskbar = false; WindowStyle = Eto.Forms.WindowStyle.None;
        Resizable = false; Topmost = true; Maximizable = false; Minimizable = false;
        // Height is the sum of the row heights plus 4 px of top and bottom padding. For example,
        // three rows and one separator give 3*22 + 7 + 4 = 77.
        int h = System.Linq.Enumerable.Sum(rows, r => r.Separator ? 7 : RowH) + 4;
        _body = new Eto.Forms.Drawable { Size = new Eto.Drawing.Size(W, h), Width = W, Height = h };
        _body.MouseMove += (_, e) => {
            int i = RowAt(e.Location.Y);
            // Repaints only when the hovered row changes. The tooltip carries the preset name only
            // for gradient rows, because those rows show a bar instead of their text.
            if (i != _hover) { _hover = i; _body.ToolTip = i >= 0 && _rows[i].Values != null ? _rows[i].Text : null; _body.Invalidate(); }
        };
        _body.MouseLeave += (_, _) => { _hover = -1; _body.ToolTip = null; _body.Invalidate(); };
        _body.MouseUp += (_, e) => {
            int i = RowAt(e.Location.Y);
            if (i < 0) return;
            // A right-click on a row never picks it. It opens a Delete menu at the mouse only for
            // gradient rows whose name is in userNames, and only when both userNames and
            // onDeleteUser were supplied.
            if (e.Buttons == Eto.Forms.MouseButtons.Alternate)
            {
                var row = _rows[i];
                if (row.Values != null && userNames != null && onDeleteUser != null && userNames.Contains(row.Text))
                {
                    string name = row.Text;
                    // The popup closes before the menu is shown, and the name is captured first so
                    // the delete callback still has it afterwards.
                    Close();
                    new ZTextMenuPopup(new System.Collections.Generic.List<(string, System.Action, System.Action<Eto.Drawing.Graphics, Eto.Drawing.RectangleF, Eto.Drawing.Color>?)>
                    {
                        ("Delete", () => onDeleteUser(name), (g, rc, ink) => ZIcons.DrawTrash(g, rc, ink))
                    }, Eto.Forms.Mouse.Position).Show();
                }
                return;
            }
            Pick(i);
        };
        _body.Paint += (_, e) => Draw(e.Graphics);
        Content = _body; ClientSize = new Eto.Drawing.Size(W, h); Size = new Eto.Drawing.Size(W, h);
        Location = ZTextMenuPopup.PlaceAt(screenAnchor, Size);
        // Losing focus dismisses the popup, so any click outside it closes it.
        LostFocus += (_, _) => Close();
    }

    /// <summary>
    /// Walks the rows from y = 2, adding up their heights, and returns the row whose band contains
    /// y. It returns -1 for separators, for the top pad and for points below the last row. Example:
    /// if the first two rows are regular, y = 30 falls in [24, 46) and returns 1.
    /// </summary>
    private int RowAt(float y)
    {
        float ry = 2;
        for (int i = 0; i < _rows.Count; i++)
        { float th = _rows[i].Separator ? 7 : RowH; if (y >= ry && y < ry + th) return _rows[i].Separator ? -1 : i; ry += th; }
        return -1;
    }
    private void Pick(int i)
    {
        // The popup closes before the callback runs. A row that has Values always goes to _onPick,
        // even when it also carries an Action.
        var row = _rows[i]; Close();
        if (row.Values is not null) _onPick(row.Values);
        else if (row.Action is not null) row.Action();
    }

    private void Draw(Eto.Drawing.Graphics g)
    {
        g.Clear(ZTextMenuPopup.PopupBg);
        float ry = 2;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (row.Separator)
            { g.DrawLine(ZTextMenuPopup.PopupSep, RowPad, ry + 3, W - RowPad, ry + 3); ry += 7; continue; }
            if (i == _hover) g.FillRectangle(ZTextMenuPopup.PopupHover, 0, ry, W, RowH);
            if (row.Values is not null)
            {
                // Centres the 12 px bar in the 22 px row, 5 px below its top.
                float by = ry + (RowH - BarH) / 2f;
                for (int x = 0; x < BarW; x++)
                { var c = ZElevationEngine.Sample(row.Values.ToList(), x / (double) (BarW - 1)); g.DrawLine(Eto.Drawing.Color.FromArgb(c.R, c.G, c.B), RowPad + x, by, RowPad + x, by + BarH); }
                g.DrawRectangle(Eto.Drawing.Colors.Black, RowPad, by, BarW, BarH);
            }
            else g.DrawText(Eto.Drawing.SystemFonts.Default(), ZTextMenuPopup.PopupText, RowPad, ry + 4, row.Text);
            ry += RowH;
        }
        // The border is inset by 1 px so its right and bottom edges stay inside the drawable.
        g.DrawRectangle(ZTextMenuPopup.PopupBorder, 0, 0, W - 1, _body.Height - 1);
    }
}

/// <summary>
/// Data for the pass/fail gauge. Value and Threshold are percentages; the drawing divides them by
/// 100 and clamps the result to 0–1. Pass selects the colour and the PASS/FAIL word.
/// </summary>
internal readonly struct HudGauge
{
    public readonly string Metric;
    public readonly double Value;
    public readonly double Threshold;
    public readonly bool Pass;
    public readonly string Caption;
    public HudGauge(string metric, double value, double threshold, bool pass, string caption)
    {
        Metric = metric;
        Value = value;
        Threshold = threshold;
        Pass = pass;
        Caption = caption;
    }
}

/// <summary>
/// Four useful-daylight band percentages and an optional target. Segments are drawn in proportion
/// to the sum of the four, so they need not total 100. A TargetPct adds a dashed target line under
/// the Autonomous segment.
/// </summary>
internal readonly struct HudUdiBands
{
    public readonly double Fell;
    public readonly double Supplement;
    public readonly double Autonomous;
    public readonly double Exceeded;
    public readonly double? TargetPct;
    public HudUdiBands(double fell, double supplement, double autonomous, double exceeded, double? targetPct)
    {
        Fell = fell;
        Supplement = supplement;
        Autonomous = autonomous;
        Exceeded = exceeded;
        TargetPct = targetPct;
    }
}

/// <summary>
/// Top-right stats panel with a title and label/value rows. It also draws an optional north arrow
/// and a warning dot that expands into a list on hover.
/// </summary>
internal class StatsConduit : DisplayConduit
{
    public System.Collections.Generic.List<ZElevationEngine.Stop>? Stops;
    public RhinoDoc? Doc;
    public SafeFrameConduit? SafeFrame;
    public System.Func<RhinoViewport, int>? ExtraStackBottomY;
    public int LastBottomY { get; private set; }
    public int LastRight { get; private set; }

    /// <summary>
    /// Turning the panel on reserves a slot of panel width with ZStatusHud and ensures hover
    /// tracking; turning it off releases both.
    /// </summary>
    public void SetActive(bool on)
    {
        Enabled = on;
        if (on) { ZStatusHud.Reserve(this, ZHudPanel.PanelW); ZHudHover.Ensure(); }
        else { ZStatusHud.Release(this); ZHudHover.Release(); }
    }

    // (right edge, top y) anchor (x,y), inside the safe frame when in frame mode else the stacked canvas HUD slot.
    public (int right, int top) ComputePosition(RhinoViewport vp)
    {
        // In frame mode the panel's right edge is taken from the frame's right edge and its top
        // sits 8 px below the frame top. Otherwise the viewport width is used and the top is 8 px
        // below the viewport top.
        if (SafeFrame is { FrameVisible: true, AspectRatio: > 0 })
        {
            var f = SafeFrameConduit.ComputeFrameRect(vp.Bounds, SafeFrame.AspectRatio);
            return (ZStatusHud.SlotRightX(this, f.Right), f.Top + 8);
        }
        return (ZStatusHud.SlotRightX(this, vp.Size.Width), 8);
    }

    public int ComputeFullHeight()
    {
        // Labels and Values are paired up to the shorter array, as in DrawForeground. Warnings are
        // not measured, so the height reported to the gauge stack excludes the warning indicator.
        int n = System.Math.Min(Labels.Length, Values.Length);
        var rows = new (string, string)[n];
        for (int i = 0; i < n; i++) rows[i] = (Labels[i], Values[i]);
        return ZHudPanel.MeasureHeight(Title, rows, System.Array.Empty<ZWarning>());
    }

    public string Title = "";
    public string[] Labels = System.Array.Empty<string>();
    public string[] Values = System.Array.Empty<string>();
    public string[] BarTicks = System.Array.Empty<string>();
    public System.Collections.Generic.List<ZWarning> Warnings = new();
    public bool ShowNorthArrow = true;
    private static readonly System.Drawing.Color Ink = ZHudPanel.Ink;
    private static readonly System.Drawing.Color WarnDotColor = ZTheme.StatusFailSD;
    private const int WarnDotSize = 8;
    private System.Drawing.Rectangle _warnHitRect;

    protected override void DrawForeground(DrawEventArgs e)
    {
        var dp = e.Display;
        var (right, top) = ComputePosition(e.Viewport);
        int left = right - ZHudPanel.PanelW;
        // North arrow, drawn outside the stats panel.
        if (Doc is not null && ShowNorthArrow)
            ZHudPanel.DrawNorthArrow(dp, e.Viewport, Doc, 28, 32, 22);
        int n = System.Math.Min(Labels.Length, Values.Length);
        var rows = new (string, string)[n];
        for (int i = 0; i < n; i++) rows[i] = (Labels[i], Values[i]);
        int y = top;
        int h = ZHudPanel.MeasureHeight(Title, rows, System.Array.Empty<ZWarning>());
        dp.Draw2dRectangle(new System.Drawing.Rectangle(left, y, ZHudPanel.PanelW, h), ZHudPanel.ClearShared, 0, ZHudPanel.PanelBgShared);
        ZHudPanel.DrawRows(dp, left, y, Title, rows, System.Array.Empty<ZWarning>());

        // Recorded on every frame as the bottom of the row block, for the warning indicator and
        // for callers that stack below this panel.
        LastBottomY = y + h;
        LastRight = right;
        int wx = left + 8;

        // Collapsed warning indicator: a small dot near the right edge, expanded into a list on hover.
        var warnRows = new System.Collections.Generic.List<ZWarning>();
        // Each warning is wrapped to the panel's inner width of PanelW - 16, and the wrapped lines
        // are collected into warnRows.
        foreach (var w in Warnings) ZHudPanel.Wrap(w, ZHudPanel.PanelW - 16, ZHudPanel.FontH, warnRows);
        if (warnRows.Count > 0)
        {
            // Expansion is tested against the hit rectangle left by the previous frame. The
            // collapsed dot offers an 18 px target around itself. Once the list is expanded, the
            // rectangle covers the whole list, so the list stays open while the pointer moves over
            // it. The rectangle starts empty, so the first frame draws collapsed.
            bool expanded = _warnHitRect.Contains(ZHudHover.LastPoint);
            // The indicator goes below whatever the caller reports as the bottom of the stack,
            // such as the gauge and histogram. Without that callback it goes below this panel.
            int stackBottom = ExtraStackBottomY?.Invoke(e.Viewport) ?? LastBottomY;
            int wy = stackBottom + 8;
            int rightEdge = left + ZHudPanel.PanelW;
            if (!expanded)
            {
                int sx = rightEdge - 8;
                _warnHitRect = new System.Drawing.Rectangle(sx - 5, wy - 5, 18, 18);
                dp.Draw2dRectangle(new System.Drawing.Rectangle(sx, wy, WarnDotSize, WarnDotSize), ZHudPanel.ClearShared, 0, WarnDotColor);
            }
            else
            {
                // Height is one LineH per wrapped line plus 8 px of padding top and bottom.
                int ph = warnRows.Count * ZHudPanel.LineH + 16;
                _warnHitRect = new System.Drawing.Rectangle(left, wy, ZHudPanel.PanelW, ph);
                dp.Draw2dRectangle(_warnHitRect, ZHudPanel.ClearShared, 0, ZHudPanel.PanelBgShared);
                int warnCursorY = wy + 8;
                foreach (var w in warnRows)
                {
                    // Tip-level warnings use the tip colour; every other severity uses the warning
                    // colour.
                    var c = w.Severity == ZWarning.Level.Tip ? ZHudPanel.TipColor : ZHudPanel.WarnColor;
                    dp.Draw2dText(w.Text, c, new Point2d(wx, warnCursorY), false, ZHudPanel.FontH);
                    warnCursorY += ZHudPanel.LineH;
                }
            }
        }
    }
}

/// <summary>
/// Panel placed directly below the stats panel, holding a pass/fail gauge and a UDI band bar. It
/// draws nothing of its own when both are null, and it still updates LastBottomY and LastRight.
/// </summary>
internal class GaugeConduit : DisplayConduit
{
    public StatsConduit? Stats;
    public HudGauge? Gauge;
    public HudUdiBands? UdiBands;
    public int LastBottomY { get; private set; }
    public int LastRight { get; private set; }
    private static readonly System.Drawing.Color Ink = ZHudPanel.Ink;

    public void SetActive(bool on) => Enabled = on;

    /// <summary>
    /// Without a stats panel to anchor to, the right edge defaults to PanelW.
    /// </summary>
    public int ComputeRight(RhinoViewport vp)
        => Stats?.ComputePosition(vp).right ?? ZHudPanel.PanelW;

    /// <summary>
    /// Gives the bottom of the stats panel, plus an 8 px gap and this panel's height when there is
    /// anything to draw. The histogram stacks below this value.
    /// </summary>
    public int ComputeBottomY(RhinoViewport vp)
    {
        if (Stats is null) return 8;
        int statsBottom = Stats.ComputePosition(vp).top + Stats.ComputeFullHeight();
        if (Gauge is null && UdiBands is null) return statsBottom;
        return statsBottom + 8 + ComputeOwnFullHeight();
    }

    // Own panel height: the gauge block (caption wrapped) plus the UDI bands block, with padding.
    private int ComputeOwnFullHeight()
    {
        var glines = new System.Collections.Generic.List<string>();
        if (Gauge is not null) ZHudPanel.Wrap(Gauge.Value.Caption, ZHudPanel.PanelW - 16, 13, glines);
        // Gauge block: 10 px gap plus 66 px for the header and bar, 18 px for each caption line
        // after the first, and 13 px once there is any caption. One caption line gives 10 + 66 +
        // 13 = 89; two lines give 107.
        int glines_h = 10 + (66 + System.Math.Max(0, glines.Count - 1) * 18 + (glines.Count > 0 ? 13 : 0));
        int gh = Gauge is null ? 0 : glines_h;
        // Band block: 10 + 26 + 6 + 40 + 4, plus 20 for a target line or 4 without one, which
        // gives 106 or 90.
        int bh = UdiBands is null ? 0 : (10 + (26 + (UdiBands.Value.TargetPct is null ? 4 : 20) + 6 + 40 + 4));
        // An 8 px pad above and below wraps both blocks. For example, a one-line gauge with
        // targeted bands is 8 + 89 + 106 + 8 = 211.
        return 8 + gh + bh + 8;
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        bool hasGauge = Gauge.HasValue;
        bool hasBands = UdiBands.HasValue;
        // Without stats there is no anchor, so the fallback values are recorded and nothing is
        // drawn.
        if (Stats is null) { LastBottomY = 8; LastRight = ZHudPanel.PanelW; return; }

        var (right, top0) = Stats.ComputePosition(e.Viewport);
        LastRight = right;
        // Starts LastBottomY at the stats bottom, so it stays correct even when there is nothing
        // to draw here.
        LastBottomY = top0 + Stats.ComputeFullHeight();
        if (!hasGauge && !hasBands) return;

        var dp = e.Display;
        int left = right - ZHudPanel.PanelW;
        int top = LastBottomY + 8;
        LastBottomY = top + ComputeOwnFullHeight();
        const int barX0 = ZHudPanel.PanelW - 16;          // content column inside the panel (8px pad each side)
        int barX = left + 8;

        // Precompute the gauge's own body content (the only part that varies with the caption wrap).
        var glines = new System.Collections.Generic.List<string>();
        if (Gauge is { } gg) ZHudPanel.Wrap(gg.Caption, barX0, 13, glines);
        int glines_h = 10 + (66 + System.Math.Max(0, glines.Count - 1) * 18 + (glines.Count > 0 ? 13 : 0));
        int gh2 = Gauge is null ? 0 : glines_h;
        int bh2 = UdiBands is null ? 0 : (10 + (26 + (UdiBands.Value.TargetPct is null ? 4 : 20) + 6 + 40 + 4));
        int h = 8 + gh2 + bh2 + 8;
        dp.Draw2dRectangle(new System.Drawing.Rectangle(left, top, ZHudPanel.PanelW, h),
            ZHudPanel.ClearShared, 0, ZHudPanel.PanelBgShared);

        // Starts 10 px above the content top so that the first block's += 10 lands exactly on the
        // 8 px padding.
        int cy = top + 8 - 10;   // loop runs body top-down from the panel padding, then += before each block

        // ---- Lit gauge ----
        if (hasGauge)
        {
            var g = Gauge!.Value;
            cy += 10;
            const int barW = ZHudPanel.PanelW - 16, barH = 10;
            var fill = g.Pass ? ZTheme.StatusGoodSD : ZTheme.StatusFailSD;
            var verdict = g.Pass ? "PASS" : "FAIL";
            // The header shows the metric, its value rounded to a whole percent and the verdict,
            // all in the pass or fail colour.
            dp.Draw2dText($"{g.Metric}  {g.Value:F0}%  ·  {verdict}", fill, new Point2d(barX, cy), false, ZHudPanel.FontH);
            int barTop = cy + 22;
            dp.Draw2dRectangle(new System.Drawing.Rectangle(barX, barTop, barW, barH),
                System.Drawing.Color.FromArgb(230, 230, 230), 1, System.Drawing.Color.FromArgb(200, 200, 200));
            double frac = System.Math.Clamp(g.Value / 100.0, 0, 1);
            // The fill is proportional to the clamped value. For example, a value of 73 on a 200
            // px bar fills 146 px; values at or below 0 draw no fill.
            int w = (int) System.Math.Round(barW * frac);
            if (w > 0)
                dp.Draw2dRectangle(new System.Drawing.Rectangle(barX, barTop, w, barH), fill, 1, fill);
            // The threshold tick sits at the clamped threshold fraction of the bar and extends 3
            // px above and below it. Its label is shifted 10 px left.
            int tx = barX + (int) System.Math.Round(barW * System.Math.Clamp(g.Threshold / 100.0, 0, 1));
            dp.Draw2dLine(new System.Drawing.Point(tx, barTop - 3), new System.Drawing.Point(tx, barTop + barH + 3), Ink, 2);
            dp.Draw2dText($"{g.Threshold:F0}%", Ink, new Point2d(tx - 10, barTop + barH + 4), false, 13);
            int cap = barTop + barH + 22;
            foreach (var ln in glines)
            {
                dp.Draw2dText(ln, System.Drawing.Color.FromArgb(70, 70, 70), new Point2d(barX, cap), false, 13);
                cap += 18;
            }
            // Leaves cy 12 px below the last caption line, ready for the band block's gap.
            cy = cap + 12;
        }

        // ---- Greylight UDI bands bar ----
        if (hasBands)
        {
            var b = UdiBands!.Value;
            cy += 10;
            const int barW = ZHudPanel.PanelW - 16;
            var cFell = System.Drawing.Color.FromArgb(227, 73, 72);
            var cSupp = System.Drawing.Color.FromArgb(158, 197, 244);
            var cAuto = System.Drawing.Color.FromArgb(12, 163, 12);
            var cExcd = System.Drawing.Color.FromArgb(237, 161, 0);
            // Zero totals are raised to a tiny value, so bands that are all zero give zero-width
            // segments instead of dividing by zero.
            double total = System.Math.Max(1e-6, b.Fell + b.Supplement + b.Autonomous + b.Exceeded);
            const int gap = 2;
            int mainY = cy + 22;
            int xCursor = barX, autoStartX = barX, autoEndX = barX;
            void Seg(double pct, System.Drawing.Color col, bool isAuto)
            {
                // Each segment takes its share of the bar minus a 2 px gap, never less than 0. The
                // cursor still advances by segW + gap, so an empty band uses 2 px. For example,
                // 10/20/60/10 on a 200 px bar gives widths 18, 38, 118 and 18.
                int segW = System.Math.Max(0, (int) System.Math.Round(pct / total * barW) - gap);
                // Records where the Autonomous segment starts and ends, so the target line can be
                // drawn under it.
                if (isAuto) { autoStartX = xCursor; autoEndX = xCursor + segW; }
                if (segW > 0) dp.Draw2dRectangle(new System.Drawing.Rectangle(xCursor, mainY, segW, 22), col, 1, col);
                xCursor += segW + gap;
            }
            Seg(b.Fell, cFell, false);
            Seg(b.Supplement, cSupp, false);
            Seg(b.Autonomous, cAuto, true);
            Seg(b.Exceeded, cExcd, false);

            int goalY = mainY + 22 + 4;
            // The target line is drawn only when a target is set and the Autonomous segment has
            // some width. Otherwise only 4 px of spacing is added.
            if (b.TargetPct is { } tp && autoEndX > autoStartX)
            {
                const int dashLen = 5, gapLen = 3;
                for (int x = autoStartX; x < autoEndX; x += dashLen + gapLen)
                    dp.Draw2dLine(new System.Drawing.Point(x, goalY), new System.Drawing.Point(System.Math.Min(x + dashLen, autoEndX), goalY), Ink, 2);
                string text = $"target ≥{tp:F0}% autonomous";
                // Text width is estimated at 0.52 of the 12 px font size per character.
                int tw_est = (int) System.Math.Ceiling(text.Length * 12 * 0.52);
                // The label is centred on the Autonomous segment, then clamped so it starts no
                // further left than the bar and ends no further right than the bar.
                int cx = System.Math.Clamp((autoStartX + autoEndX) / 2 - tw_est / 2, barX, barX + barW - tw_est);
                dp.Draw2dText(text, Ink, new Point2d(cx, goalY + 4), false, 12);
                goalY += 20;
            }
            else
            {
                goalY += 4;
            }

            int legendY = goalY + 6;
            // The legend is a 2×2 grid with columns half the bar wide and rows 20 px apart. Each
            // swatch is 10 px with its label 14 px to the right.
            int colW = barW / 2;
            void Swatch(int col, int row, System.Drawing.Color c, string label)
            {
                int x = barX + col * colW;
                int lyy = legendY + row * 20;
                dp.Draw2dRectangle(new System.Drawing.Rectangle(x, lyy + 2, 10, 10), c, 1, c);
                dp.Draw2dText(label, Ink, new Point2d(x + 14, lyy), false, 12);
            }
            Swatch(0, 0, cFell, $"Fell {b.Fell:F0}%");
            Swatch(1, 0, cSupp, $"Suppl. {b.Supplement:F0}%");
            Swatch(0, 1, cAuto, $"Auto {b.Autonomous:F0}%");
            Swatch(1, 1, cExcd, $"Exceed {b.Exceeded:F0}%");
            // Ends 40 px for the two legend rows plus 4 px below them, matching the band-block
            // height.
            cy = legendY + 40 + 4;
        }
    }
}

/// <summary>
/// Histogram panel stacked 8 px below the gauge panel. It has one row per entry: a label, a bar
/// scaled to the largest count and the count itself.
/// </summary>
internal class HistogramConduit : DisplayConduit
{
    public GaugeConduit? Gauge;
    public System.Collections.Generic.List<(string Label, int Cells, System.Drawing.Color Color)>? Histogram;
    private static readonly System.Drawing.Color Ink = ZHudPanel.Ink;

    public void SetActive(bool on) => Enabled = on;

    protected override void DrawForeground(DrawEventArgs e)
    {
        // Nothing is drawn for an empty list or without a gauge conduit to anchor below.
        if (!(Histogram is { Count: > 0 })) return;
        if (Gauge is null) return;
        var dp = e.Display;
        int right = Gauge.ComputeRight(e.Viewport);
        int top = Gauge.ComputeBottomY(e.Viewport) + 8;
        int left = right - ZHudPanel.PanelW;

        var hist = Histogram;
        // Height is 8 px of padding top and bottom plus 18 px per row.
        int hh = 16 + hist.Count * 18;
        dp.Draw2dRectangle(new System.Drawing.Rectangle(left, top, ZHudPanel.PanelW, hh), ZHudPanel.ClearShared, 0, ZHudPanel.PanelBgShared);
        int cy = top + 8;
        const int srcRowW = ZHudPanel.PanelW - 16;
        double maxCell = System.Linq.Enumerable.Max(hist, r => r.Cells);
        // The label column is estimated from the longest label at 0.52 × 13 px per character plus
        // 4, then clamped to 30–90 px.
        int labelW = System.Math.Clamp((int) System.Math.Ceiling(System.Linq.Enumerable.Max(hist, r => r.Label.Length) * 13 * 0.52) + 4, 30, 90);
        const int valueW = 28, gap = 6;
        // Bars take the room left after the label, the 28 px count column and two 6 px gaps, with
        // at least 20 px.
        int barMaxW = System.Math.Max(20, srcRowW - labelW - gap - valueW - gap);
        foreach (var (label, cells, c) in hist)
        {
            dp.Draw2dText(label, Ink, new Point2d(left + 8, cy), false, 13);
            // Bar width is proportional to the largest count. Any non-zero count gets at least 2
            // px so it stays visible. For example, with a maximum of 50 on 100 px, a count of 1
            // rounds to 2 px. When the maximum is 0, no bars are drawn.
            int w = maxCell > 0 ? System.Math.Max(cells > 0 ? 2 : 0, (int) System.Math.Round(cells / maxCell * barMaxW)) : 0;
            int bx = left + 8 + labelW + gap;
            if (w > 0) dp.Draw2dRectangle(new System.Drawing.Rectangle(bx, cy, w, 14), c, 1, c);
            // Counts line up in one column after the full bar width, whatever the length of this
            // row's bar.
            dp.Draw2dText(cells.ToString(), Ink, new Point2d(bx + barMaxW + gap, cy), false, 13);
            cy += 18;
        }
    }
}

/// <summary>
/// Vertical colour-ramp legend drawn on a plate in the bottom-left stack, with tick labels to its
/// right.
/// </summary>
internal class ColorBarConduit : DisplayConduit
{
    public System.Collections.Generic.List<ZElevationEngine.Stop>? Stops;
    public SafeFrameConduit? SafeFrame;            // frame-mode anchor: align with the frame bottom-left
    public string? Title;                          // optional small bold caption above the bar
    public string[] BarTicks = System.Array.Empty<string>();   // tick labels right of the bar, top-to-bottom
    private static readonly System.Drawing.Color Ink = ZHudPanel.Ink;
    private int _lastPlateH;   // plate height we last reserved chain space for — re-reserved only when it changes

    /// <summary>
    /// On activation the slot is reserved with the last known plate height, which is 0 until the
    /// first draw. That draw then corrects it through SetBottomLeftHeight.
    /// </summary>
    public void SetActive(bool on) { Enabled = on; if (on) ZStatusHud.ReserveBottomLeft(this, _lastPlateH); else ZStatusHud.ReleaseBottomLeft(this); }

    protected override void DrawForeground(DrawEventArgs e)
    {
        if (Stops == null || Stops.Count == 0) return;
        var dp = e.Display;
        bool hasTitle = !string.IsNullOrEmpty(Title);
        int extra = hasTitle ? 25 : 0;
        // The plate is wide enough for the tick column or the title, whichever is wider.
        int tw = hasTitle ? ZHudPanel.EstimateTextWidth(Title!, 13) : 0;
        var frame = SafeFrame is { FrameVisible: true, AspectRatio: > 0 }
            ? (System.Drawing.Rectangle?) SafeFrameConduit.ComputeFrameRect(e.Viewport.Bounds, SafeFrame.AspectRatio) : null;
        // The stacked-HUD chain runs up from the bottom edge.
        int referenceBottom = frame?.Bottom ?? e.Viewport.Size.Height;   // frame bottom in frame mode, else the viewport bottom
        int left = (frame?.Left ?? 0) + 24;
        // The bar is 150 px tall and ends at the bottom of this conduit's slot.
        int y = ZStatusHud.SlotBottomY(this, referenceBottom) - 150;      // top of the bar
        // Tick width uses the same 0.52 × 13 px per character estimate plus 4. With no ticks it is
        // 30 px.
        int maxTickW = BarTicks.Length > 0 ? (int) System.Math.Ceiling(System.Linq.Enumerable.Max(BarTicks, t => t.Length) * 13 * 0.52) + 4 : 30;
        // The plate covers the 18 px bar, a 6 px gap and the tick column, or the title if that is
        // wider, plus 8 px of padding on each side.
        int plateW = System.Math.Max(24 + maxTickW, tw) + 16;
        // Height is the 150 px bar, 25 px for the title when there is one, and 8 px of padding
        // above and below.
        int plateH = 150 + extra + 16;
        // Reserve the chain slot at the plate's CURRENT size, and only re-reserve when that size changes.
        if (plateH != _lastPlateH) { _lastPlateH = plateH; ZStatusHud.SetBottomLeftHeight(this, plateH); }
        dp.Draw2dRectangle(new System.Drawing.Rectangle(left - 8, y - 8 - extra, plateW, plateH), ZHudPanel.ClearShared, 0, ZHudPanel.PanelBgShared);
        if (hasTitle)
            ZHudPanel.Bold(dp, Title!, new Point2d(left, y - extra), 13, Ink);
        const int steps = 40;
        for (int i = 0; i < steps; i++)
        {
            // The ramp is drawn as 40 bands, each sampled at its centre. Band 0 is the bottom.
            var c = ZElevationEngine.Sample(Stops, (i + 0.5) / steps);
            // Band 0 spans from y + 146 (146.25 truncated) to y + 150, so higher samples are drawn
            // higher up the bar.
            int y0 = (int)(y + (1 - (i + 1) / (double)steps) * 150);   // top = higher values, matching the value/cm ticks
            int y1 = (int)(y + (1 - i / (double)steps) * 150);
            // Each band is at least 1 px tall, so truncation never leaves a gap.
            dp.Draw2dRectangle(new System.Drawing.Rectangle(left, y0, 18, System.Math.Max(1, y1 - y0)), c, 1, c);
        }
        dp.Draw2dRectangle(new System.Drawing.Rectangle(left, y, 18, 150), Ink, 1, System.Drawing.Color.Transparent);
        for (int i = 0; i < BarTicks.Length; i++)
        {
            // Ticks are spaced evenly from the top of the bar (the first) to the bottom (the
            // last). A single tick goes at the top.
            double frac = BarTicks.Length > 1 ? i / (double)(BarTicks.Length - 1) : 0;
            // Shifted up 7 px so each 13 px label straddles its position.
            int ty = (int)(y + frac * 150) - 7;
            dp.Draw2dText(BarTicks[i], Ink, new Point2d(left + 18 + 6, ty), false, 13);
        }
    }
}

/// <summary>
/// Draws curves thicker than normal after the scene's objects: fixed curves from Lines, plus
/// document curves looked up by id on every frame.
/// </summary>
internal class ContourThickConduit : DisplayConduit
{
    public System.Collections.Generic.List<(Curve Curve, System.Drawing.Color Color)> Lines = new();
    public System.Collections.Generic.List<(System.Guid Id, System.Drawing.Color Color)> GuidLines = new();
    public int Thickness = 4;
    public RhinoDoc? Doc;
    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Null curves in Lines are skipped. These curves are drawn even when Doc is null.
        foreach (var (curve, color) in Lines)
            if (curve is not null) e.Display.DrawCurve(curve, color, Thickness);
        if (Doc is null) return;
        foreach (var (id, color) in GuidLines)
        {
            var obj = Doc.Objects.Find(id);
            // Each id is looked up on every redraw, so the current geometry is drawn. Missing
            // objects, selected objects and non-curve geometry are skipped.
            if (obj is null || obj.IsSelected(false) != 0) continue;
            if (obj.Geometry is Curve live) e.Display.DrawCurve(live, color, Thickness);
        }
    }
}

/// <summary>
/// Draws batches of line segments at 1 px after objects, one colour per batch.
/// </summary>
internal class ContourLinesConduit : DisplayConduit
{
    public System.Collections.Generic.List<(Line[] Segments, System.Drawing.Color Color)> Lines = new();
    protected override void PostDrawObjects(DrawEventArgs e)
    {
        foreach (var (segs, color) in Lines)
            e.Display.DrawLines(segs, color, 1);
    }
}
