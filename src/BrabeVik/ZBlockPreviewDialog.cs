using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>Modal change-preview list (Eto), themed to match the Block Scan dialog: dark theme applied,
    /// accent ink for headers/summary, a hand-drawn grip gutter, and neutral row text.
    /// <c>topPanel</c> embeds the parameter controls at the top of the list window.
    /// <c>title</c> overrides the window title. <c>confirmText</c> overrides the confirm button label.
    /// <c>clientSize</c> sets the initial window dimensions.
    /// Reorderable: when <paramref name="units"/> and <paramref name="recompute"/> are supplied, dragging a grip
    /// and dropping it onto another unit's hairline reorders the units and asks
    /// <paramref name="recompute"/> for fresh preview rows.
    /// The preview is virtualized: row heights are estimated for the full list, but only rows within the
    /// visible viewport plus a small buffer are instantiated — the rest are two spacer rows.
    /// </summary>
    public class ZBlockPreviewDialog : Dialog<bool>
    {
        const int ModalWidth = 640, ModalHeight = 480;
        const int TypeColW = 70, ArrowColW = 24, ColGap = 10;

        readonly List<PreviewChange> _changes;       // shared list owned by the calling editor
        string _highlightFind;
        string _highlightReplace;
        Scrollable _listScroll;
        List<List<int>> _units;                       // one unit per instance; editor-owned
        Func<List<int>, List<PreviewChange>> _recompute; // recompute from the new order
        // Grip column for drag-to-reorder: a left strip of 20 px per row.
        const int GripColW = 20;
        const int BoundaryRowH = 5;
        /// <summary>
        /// Parallel to _unitIdsInUse: entry k of each describes the same row range, in list order.
        /// </summary>
        readonly List<(int FirstRow, int LimitRow)> _unitRows = new List<(int FirstRow, int LimitRow)>();
        readonly List<int> _unitIdsInUse = new List<int>();   // unit index for each row range
        /// <summary>
        /// Keyed by boundary index, 0 to _unitRows.Count, where the last key is the trailing
        /// hairline.
        /// </summary>
        readonly Dictionary<int, Panel> _boundaryPanels = new Dictionary<int, Panel>();
        int? _dragUnitRow;
        int? _dragBoundary;
        Label _summary;
        Label _hint;     // reorder hint under the summary line when reorderable
        Button _confirm;
        public Func<bool> ConfirmGuard;

        // Scroll/size/shown handlers fire back-to-back on window open; coalesce the burst with a 50 ms gate.
        const int RowsRebuildIntervalMs = 50;
        long _lastRowsRebuildTick;
        bool _rowsRebuildTimerArmed, _rowsRebuildInProgress, _rowsRebuildPending;

        // Width reserved for the vertical scroll bar.
        const int ScrollbarReserve = 24;
        // Rows are measured once per column width into _rowHeights; spacer rows and drag geometry use the same sums.
        readonly Dictionary<int, int> _rowHeights = new Dictionary<int, int>();
        const int WindowBufferRows = 6;
        (int FirstRow, int LimitRow) _lastWindowRange = (-1, -1);
        int _lastRowHeightsColW = -1;   // which colW _rowHeights was last computed for
        float _pxPerChar = 6f;          // recalibrated on first RecomputeRowHeights
        bool _pxPerCharCalibrated;
        const int PxPerCharSampleSize = 40;
        // The Type column is needed only when the kinds differ.
        bool _showType = true;

        const int HeaderH = 24;
        const int AutoScrollMargin = 30;
        const int AutoScrollStep = 20;
        const int AutoScrollIntervalMs = 50;
        long _lastAutoScrollTick;

        static Color HairlineColor => ZTheme.TableLineColor;
        bool Reorderable => _units != null && _recompute != null;

        bool ShowType => _showType;
        /// <summary>
        /// The Type column is hidden for an empty list and whenever all rows share one kind.
        /// </summary>
        void UpdateShowType() => _showType = _changes.Select(c => c.Kind).Distinct().Count() > 1;
        static string KindOf(List<PreviewChange> cs) => cs.Count > 0 ? cs[0].Kind : "";
        TableCell[] Cells(Control kind, Control old, Control arrow, Control nw)
        {
            var v = new List<TableCell>();
            if (_showType) v.Add(new TableCell(kind, false));
            v.Add(new TableCell(old, false)); v.Add(new TableCell(arrow, false)); v.Add(new TableCell(nw, false));
            return v.ToArray();
        }

        public ZBlockPreviewDialog(List<PreviewChange> changes, string highlightFind = null, string highlightReplace = null, List<List<int>> units = null, Func<List<int>, List<PreviewChange>> recompute = null,
                                   Control topPanel = null, string title = null, string confirmText = null, Size? clientSize = null)
        {
            _changes = changes;
            UpdateShowType();
            _units = units; _recompute = recompute;
            if (Reorderable) RebuildUnitRanges();
            _highlightFind = string.IsNullOrEmpty(highlightFind) ? null : highlightFind;
            _highlightReplace = string.IsNullOrEmpty(highlightReplace) ? null : highlightReplace;

            Title = title ?? "Change Preview"; Padding = new Padding(12); Resizable = true;
            _listScroll = new Scrollable { Border = BorderType.None, ExpandContentWidth = false };
            // This first build runs before the scroll view has a size, so the fallback width and
            // height are used. Shown and SizeChanged rebuild with the real ones.
            RebuildRows();

            SizeChanged += (s, e) => RequestRebuildRows();   // window re-layout (drag-resize) → new column widths
            Shown += (s, e) => RequestRebuildRows();          // layout settled → dialog size is final at first
            _listScroll.Scroll += (s, e) => RequestRebuildRows();  // scroll → swap window

            _summary = new Label { Text = DefaultSummary(), Font = SystemFonts.Bold(9) };
            _hint = new Label { Text = Reorderable ? DragHint : "", TextColor = ZTokens.HintColor };
            _confirm = ZDialog.Btn(confirmText ?? "Confirm"); var cancel = ZDialog.Btn("Cancel");
            _confirm.Click += (s, e) => { if (ConfirmGuard != null && !ConfirmGuard()) return; Close(true); };
            cancel.Click += (s, e) => Close(false);
            DefaultButton = _confirm; AbortButton = cancel;
            // An empty list leaves Confirm enabled; otherwise at least one non-error change is
            // required.
            _confirm.Enabled = changes.Count == 0 || changes.Any(c => !c.IsError);

            var f = new DynamicLayout { Spacing = new Size(8, ColGap) };
            if (topPanel != null) f.Add(topPanel);
            if (topPanel == null) { f.Add(_summary); f.Add(_hint); }
            f.Add(_listScroll, yscale: true);
            f.Add(ZDialog.ButtonRow(_confirm, cancel));
            Content = f;
            ClientSize = clientSize ?? new Size(ModalWidth, ModalHeight);
            MinimumSize = new Size(420, 240);
            ZTheme.Apply(this);
            Shown += (s, e) => ZTheme.Apply(this); // apply after the handle exists (reliable immersive-dark)

            // Opt-in screenshot hook: BRABEVIK_BLOCKSHOT_DIR snapshots the window
            // before/after one reorder and closes it without committing. Inert when unset.
            var shotDir = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_DIR");
            // The nested AsyncInvoke lets work already queued by Shown run before the first
            // snapshot is taken.
            if (!string.IsNullOrEmpty(shotDir) && Reorderable)
                Shown += (s, e) => Application.Instance.AsyncInvoke(() =>
                    Application.Instance.AsyncInvoke(() =>
                    {
                        ZBlockScanGuide.SaveWindowPng(this, System.IO.Path.Combine(shotDir, "rename_before.png"));
                        var move = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_MOVE");   // optional "srcUnitRow,dropBoundary"
                        if (!string.IsNullOrEmpty(move))
                        {
                            var m = move.Split(',');
                            // The move string is "srcUnitRow,dropBoundary". CommitReorder is
                            // called directly, without the no-op check the drag path makes.
                            CommitReorder(int.Parse(m[0]), int.Parse(m[1]));
                            System.IO.File.AppendAllText(System.IO.Path.Combine(shotDir, "rename_after.txt"),
                                string.Join("|", _changes.Select(c => c.OldValue + ">" + c.NewValue)) + "\n");
                            ZBlockScanGuide.SaveWindowPng(this, System.IO.Path.Combine(shotDir, "rename_after.png"));
                        }
                        Close(false);
                    }));
        }

        void RequestRebuildRows()
        {
            if (_dragUnitRow != null) return;   // the grip holding mouse capture must survive the gesture
            // Replacing Content can raise Scroll and call back in here. The nested request is only
            // recorded and runs after the current rebuild.
            if (_rowsRebuildInProgress) { _rowsRebuildPending = true; return; }
            long since = Environment.TickCount64 - _lastRowsRebuildTick;
            if (since < RowsRebuildIntervalMs)
            {
                _rowsRebuildPending = true;
                if (!_rowsRebuildTimerArmed)
                {
                    _rowsRebuildTimerArmed = true;
                    long delay = RowsRebuildIntervalMs - since;
                    Application.Instance.AsyncInvoke(async () =>
                    {
                        // Once the delay ends, any pending request goes back through the gate,
                        // which now sees at least RowsRebuildIntervalMs elapsed.
                        await System.Threading.Tasks.Task.Delay((int)delay);
                        _rowsRebuildTimerArmed = false;
                        if (_rowsRebuildPending) { _rowsRebuildPending = false; RequestRebuildRows(); }
                    });
                }
                return;
            }
            _rowsRebuildInProgress = true;
            // The tick is stamped only after RebuildRows returns. The finally block still clears
            // the in-progress flag if the rebuild throws.
            try { RebuildRows(); _lastRowsRebuildTick = Environment.TickCount64; }
            finally
            {
                _rowsRebuildInProgress = false;
                // A deferred request runs through AsyncInvoke instead of directly, so it starts
                // from a fresh dispatcher pass and not from inside this one.
                if (_rowsRebuildPending) { _rowsRebuildPending = false; Application.Instance.AsyncInvoke(RequestRebuildRows); }
            }
        }

        // Measured char width (px/char, 9 pt default font) for row-height estimation, calibrated once per
        // dialog from a sample of the old values.
        void CalibratePxPerChar()
        {
            // The flag is set even when every sampled value is empty. In that case calibration is
            // never retried and the 6 px default stays.
            if (_pxPerCharCalibrated || _changes.Count == 0) return;
            _pxPerCharCalibrated = true;
            var font = SystemFonts.Default(9);
            float totalW = 0; int totalChars = 0;
            // This samples about PxPerCharSampleSize values spread over the list. Example: 400
            // changes gives step 10 and 40 samples, and 30 changes gives step 1.
            int step = Math.Max(1, _changes.Count / PxPerCharSampleSize);
            for (int i = 0; i < _changes.Count; i += step)
            {
                var m = _changes[i].OldValue;
                if (m.Length == 0) continue;
                totalW += HighlightedTextDrawable.MeasureGraphicsPublic.MeasureString(font, m).Width; totalChars += m.Length;
            }
            if (totalChars > 0) _pxPerChar = totalW / totalChars;
        }

        // Per-row height = ceil(max(len(old), len(new)) / charsPerLine) * lineHeight + padding, where
        // charsPerLine uses the actual Old/New column width.
        void RecomputeRowHeights(int colW)
        {
            if (_lastRowHeightsColW == colW) return;
            _lastRowHeightsColW = colW;
            CalibratePxPerChar();
            _rowHeights.Clear();
            float lineH = HighlightedTextDrawable.LineHeightPublic + 2;
            for (int i = 0; i < _changes.Count; i++)
            {
                var c = _changes[i];
                // Error rows are sized by the message shown in the New column, not by NewValue.
                var n = (c.IsError ? (c.ErrorMessage ?? "Error") : c.NewValue);
                int chars = Math.Max(c.OldValue.Length, n.Length);
                // Rows drawn with range marks fit fewer chars per line.
                bool useMarks = (c.OldMarks != null && c.OldMarks.Count > 0) || (c.NewMarks != null && c.NewMarks.Count > 0);
                // Example: colW 300 at 6 px/char gives 50 chars per line, or 42 when marks are
                // drawn. Clamping _pxPerChar to at least 0.1 avoids dividing by zero.
                int charsPerLine = Math.Max(1, (int)(colW / Math.Max(_pxPerChar, 0.1f) * (useMarks ? 0.85 : 1.0)));
                int lines = Math.Max(1, (int)Math.Ceiling(chars / (double)charsPerLine));
                // Example: 120 chars at 50 per line is 3 lines. With a 16 px lineH that makes 48 +
                // 4 = 52 px.
                _rowHeights[i] = (int)Math.Ceiling(lines * lineH) + 4;   // padding
            }
            if (Reorderable)
                foreach (var u in _unitRows)
                {
                    // The hairline drawn above each unit is counted in that unit's first row. This
                    // keeps spacer heights, UnitHeight and the drop geometry consistent with what
                    // is laid out.
                    _rowHeights[u.FirstRow] += BoundaryRowH;
                }
        }

        // Window = visible rows ± buffer (clamped to [0,N]) plus a guaranteed ≥1 row so the window is
        // never empty for N>0.
        (int FirstRow, int LimitRow) ComputeWindowRange(int colW)
        {
            int n = _changes.Count;
            if (n == 0) return (0, 0);
            RecomputeRowHeights(colW);
            int viewportH = _listScroll.ClientSize.Height;
            // Before the first layout the viewport has no height, so the default modal height
            // minus the surrounding chrome is used as a guess.
            if (viewportH <= 0) viewportH = Math.Max(1, ModalHeight - 140);
            int scrollY = _listScroll.ScrollPosition.Y;
            int topY = Math.Max(0, scrollY);
            int botY = scrollY + viewportH;   // exclusive
                                                     // Cumulative content offset (`o(r) = Σ_{i<r} rowHeight[i]`) finds the first row
                                                     // whose cumulative range ends after `topY` and the first row whose range reaches `botY`.
            int yAccum = 0;
            int firstRow = 0;
            // firstRow is the first row whose bottom edge lies below topY. Example: heights
            // 20,20,20 and topY 30 give firstRow 1.
            for (int r = 0; r < n; r++) { int rh = _rowHeights[r]; if (yAccum + rh > topY) break; yAccum += rh; firstRow++; }
            int endAccum = 0;
            int limitRow = 0;
            for (; limitRow < n; limitRow++)
            {
                int rh = _rowHeights[limitRow];
                endAccum += rh;
                if (endAccum >= botY) { limitRow++; break; }   // `limitRow++` turns the [first,last] inclusive index into a `limit` exclusive fence post
            }
            int start = Math.Max(0, firstRow - WindowBufferRows);
            int limit = Math.Min(n, limitRow + WindowBufferRows);
            // Guarantee ≥1 row (e.g. very small viewport / single tall row) so the scroll has something to
            // draw and the spacers + window don't collapse to start==limit.
            if (start >= limit) limit = Math.Min(n, start + 1);
            return (start, limit);
        }

        void RebuildRows()
        {
            // Fixed width: type column + gap, arrow column and its two gaps, scroll bar, grip column + gap.
            int totalFixedW = (_showType ? TypeColW + ColGap : 0) + ArrowColW + 2 * ColGap + ScrollbarReserve + (Reorderable ? GripColW + ColGap : 0);
            // The column width has a floor of 150 px. Narrower windows scroll horizontally, since
            // ExpandContentWidth is off. Example: viewport 600 px, Type column shown, reorderable:
            // fixed = 80 + 24 + 20 + 24 + 30 = 178, so (600 - 178) / 2 = 211.
            int half = Math.Max(150, _listScroll.ClientSize.Width > 0
                ? (_listScroll.ClientSize.Width - totalFixedW) / 2
                : (ModalWidth - totalFixedW - 40) / 2);
            int colW = half;

            // This has to be read before ComputeWindowRange, because that call updates
            // _lastRowHeightsColW.
            bool layoutChanged = _lastRowHeightsColW != colW;
            var range = ComputeWindowRange(colW);
            int first = range.FirstRow, limit = range.LimitRow;

            // Skip re-allocation (and the visibility-induced Scroll that would follow) when the visible
            // window range and the column layout are unchanged.
            if (!layoutChanged && first == _lastWindowRange.FirstRow && limit == _lastWindowRange.LimitRow)
                return;
            _lastWindowRange = (first, limit);

            var layout = new TableLayout { Spacing = new Size(ColGap, 4) };
            // Only hairlines inside the current window are registered, so SetDragBoundary has to
            // tolerate a missing key.
            if (Reorderable) _boundaryPanels.Clear();   // stale references from the previous build
            layout.Rows.Add(Row(null, Cells(Head("Type"), Head("Old"), new Label(), Head("New"))));
            // The plain separator appears only without reordering, because reorderable lists
            // already draw a hairline above every unit.
            if (!Reorderable) layout.Rows.Add(HSepRow(half + 24 + colW));
            // Top spacer covers rows [0, first); bottom spacer covers rows [limit, N).
            int firstOffset = 0;
            // The spacers sum the same cached heights as the window computation, so the scroll
            // range matches the full, non-virtualized list.
            for (int i = 0; i < first; i++) firstOffset += _rowHeights[i];
            if (firstOffset > 0) layout.Rows.Add(SpacerRow(firstOffset));
            for (int i = first; i < limit; i++)
            {
                var c = _changes[i];
                // Only the first row of a unit gets a boundary hairline and a grip. Other rows of
                // the unit get a blank grip cell so the columns stay aligned.
                int u = Reorderable ? _unitRows.FindIndex(r => r.FirstRow == i) : -1;
                if (u >= 0) layout.Rows.Add(BoundaryRow(u));
                var kind = new Label { Text = DisplayKind(c.Kind), Width = TypeColW, VerticalAlignment = VerticalAlignment.Stretch, TextColor = ZTheme.RowNameColor };
                var arrow = new Label { Text = "→", Width = ArrowColW, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, TextColor = ZTheme.RowNameColor };
                var flagColor = c.IsError ? ZTheme.StatusFail : ZTheme.RowNameColor;
                if (c.IsError) kind.TextColor = ZTheme.StatusFail;
                // Char-range marks win over text highlighting.
                Control old = c.OldMarks != null && c.OldMarks.Count > 0
                    ? new HighlightedTextDrawable(c.OldValue, c.OldMarks, colW, flagColor)
                    : (_highlightFind != null && c.Kind == "Rename" && c.OldValue.Contains(_highlightFind, StringComparison.Ordinal)
                        ? new HighlightedTextDrawable(c.OldValue, _highlightFind, colW, flagColor)
                        : (Control)new Label { Text = c.OldValue, Wrap = WrapMode.Word, Width = half, VerticalAlignment = VerticalAlignment.Stretch, TextColor = flagColor });
                Control nw = (!c.IsError && c.NewMarks != null && c.NewMarks.Count > 0)
                    ? new HighlightedTextDrawable(c.NewValue, c.NewMarks, half, flagColor)
                    : (_highlightReplace != null && !c.IsError && c.Kind == "Rename" && c.NewValue.Contains(_highlightReplace, StringComparison.Ordinal)
                        ? new HighlightedTextDrawable(c.NewValue, _highlightReplace, half, flagColor)
                        : (Control)new Label { Text = c.IsError ? (c.ErrorMessage ?? "Error") : c.NewValue, Wrap = WrapMode.Word, Width = half, VerticalAlignment = VerticalAlignment.Stretch, TextColor = flagColor });
                var grip = !Reorderable ? null
                    : (u < 0 ? new Panel() { Width = GripColW } : GripHandle(u));
                layout.Rows.Add(Row(grip, Cells(kind, old, arrow, nw)));
            }
            // Trailing hairline after the last unit so a drop at the bottom lands naturally.
            if (Reorderable && limit == _changes.Count && _changes.Count > 0) layout.Rows.Add(BoundaryRow(_unitRows.Count));
            int lastOffset = 0;
            for (int i = limit; i < _changes.Count; i++) lastOffset += _rowHeights[i];
            if (lastOffset > 0) layout.Rows.Add(SpacerRow(lastOffset));

            layout.Rows.Add(Row(null, Cells(new Label(), new Label(), new Label(), new Label())));   // trailing blank row
            _listScroll.Content = layout;   // Content replacement is the rebuild; the unchanged-range guard above avoids flicker
        }

        string DefaultSummary()
        {
            int skipped = _changes.Count(c => c.IsError);
            return skipped > 0
                ? $"{_changes.Count} change(s), {skipped} skipped due to conflicts."
                : $"{_changes.Count} change(s).";
        }

        public void SetChanges(List<PreviewChange> fresh, List<List<int>> units = null,
                                Func<List<int>, List<PreviewChange>> recompute = null, string highlightFind = null, string highlightReplace = null)
        {
            _changes.Clear(); _changes.AddRange(fresh); UpdateShowType();   // mutate in place: callers hold the list reference
            _units = units; _recompute = recompute;
            _highlightFind = string.IsNullOrEmpty(highlightFind) ? null : highlightFind;
            _highlightReplace = string.IsNullOrEmpty(highlightReplace) ? null : highlightReplace;
            if (Reorderable) RebuildUnitRanges();
            else { _unitRows.Clear(); _unitIdsInUse.Clear(); }
            _hint.Text = Reorderable ? DragHint : "";
            _confirm.Enabled = _changes.Any(c => !c.IsError);
            // bust the scroll-window cache too: identical (first,limit) range otherwise skips the rebuild
            _lastWindowRange = (-1, -1); _lastRowHeightsColW = -1;
            RebuildRows();
        }
        // Replaces the summary line (counts change as the preview updates).
        public void SetSummary(string text, bool warn = false) { _summary.Text = text; _summary.TextColor = warn ? ZTheme.StatusFail : ZTheme.RowNameColor; }

        // The display order, for editors that validate the reordered preview.
        public List<int> CurrentOrder => !Reorderable ? null : _units.SelectMany(u => u).ToList();

        // Row helper: the optional grip cell goes in front when the list is reorderable.
        TableRow Row(Control first, params TableCell[] cells)
        {
            var cs = new List<TableCell>();
            if (Reorderable) cs.Add(new TableCell(first ?? new Panel { Width = GripColW }, false));
            cs.AddRange(cells);
            // Rows report their own height instead of being scaled to fill the layout.
            return new TableRow(cs.ToArray()) { ScaleHeight = false };
        }
        // Groups consecutive preview rows of one unit into ranges; recomputed after every reorder.
        void RebuildUnitRanges()
        {
            _unitRows.Clear();
            _unitIdsInUse.Clear();
            // Row runs of one unit, in list order.
            var instOf = new Dictionary<int, int>();
            // If a row index appears in more than one unit, the later unit wins.
            for (int u = 0; u < _units.Count; u++) foreach (int i in _units[u]) instOf[i] = u;
            int current = -1, first = 0;   // first preview row of the unit
            for (int pi = 0; pi < _changes.Count; pi++)
            {
                // Rows whose IdefIndex belongs to no unit get id -2 - pi (-2, -3, …). That can
                // never equal a real unit index (≥ 0) or the -1 "no run open" sentinel, and each
                // such row becomes its own one-row range.
                int inst = instOf.TryGetValue(_changes[pi].IdefIndex, out var u) ? u : -2 - pi;   // unknown idef → its own "unit"
                if (inst != current)
                {
                    // -1 means no run is open yet, so nothing is emitted before the first row.
                    if (current != -1) { _unitRows.Add((first, pi)); _unitIdsInUse.Add(current); }
                    current = inst; first = pi;
                }
            }
            // With no changes, no run is ever opened and both range lists stay empty.
            if (current != -1) { _unitRows.Add((first, _changes.Count)); _unitIdsInUse.Add(current); }
        }

        const string DragHint = "Drag the grips to change the numbering order.";

        // The hairline is the drop indicator.
        TableRow BoundaryRow(int boundary)
        {
            Panel Sep() => new Panel { Height = 1, BackgroundColor = HairlineColor };
            var full = Sep(); _boundaryPanels[boundary] = full;
            return Row(null, Cells(full, Sep(), Sep(), Sep()));
        }
        static void SetBoundaryLook(Panel p, bool on)
        {
            p.Height = on ? 3 : 1;
            p.BackgroundColor = on ? Color.FromArgb(ZTokens.Ink.R, ZTokens.Ink.G, ZTokens.Ink.B, 255) : HairlineColor;
        }

        // Six-dot drag handle for a unit's first row; consumes the mouse events during the gesture.
        Control GripHandle(int unitRow)
        {
            var h = new Drawable { Width = GripColW, Height = 20, ToolTip = "Drag to change the numbering order" };
            bool hover = false;
            h.Paint += (s, e) =>
            {
                if (hover) using (var hp = ZIcons.RoundedRectPath(new RectangleF(1, 1, h.Width - 2, h.Height - 2), 1))
                        e.Graphics.FillPath(ZTheme.HoverBg, hp);
                ZIcons.DrawGrip(e.Graphics, new RectangleF(2, 2, 16, 16), hover ? Colors.White : ZTheme.TextDisabled);
            };
            h.MouseEnter += (s, e) => { hover = true; h.Invalidate(); };
            h.MouseLeave += (s, e) => { hover = false; h.Invalidate(); };
            h.MouseDown += (s, e) =>
            {
                // Only the primary button starts a drag, and the capture keeps move and up events
                // coming while the pointer leaves the grip.
                if (e.Buttons != MouseButtons.Primary) return;
                _dragUnitRow = unitRow; h.CaptureMouse(); e.Handled = true;
            };
            h.MouseMove += (s, e) =>
            {
                if (_dragUnitRow == null) return;
                h.Cursor = Cursors.Move;
                float yy = h.PointToScreen(e.Location).Y;   // screen space: the scroll content moves under the pointer
                AutoScrollForDrag(yy);
                SetDragBoundary(ComputeDropBoundary(_dragUnitRow.Value, yy));   // recompute after a possible scroll
            };
            h.MouseUp += (s, e) =>
            {
                if (_dragUnitRow == null) return;
                // The drag state is cleared before the commit or rebuild. Otherwise
                // RequestRebuildRows would still refuse to run.
                int u = _dragUnitRow.Value; _dragUnitRow = null; h.ReleaseMouseCapture();
                var b = ComputeDropBoundary(u, h.PointToScreen(e.Location).Y);   // final recompute at release
                SetDragBoundary(null);
                // A cancelled drop still requests a rebuild, catching up on any scroll or resize
                // rebuilds suppressed during the drag.
                if (b != null) CommitReorder(u, b.Value); else RequestRebuildRows();
                e.Handled = true;
            };
            return h;
        }

        // Total height of one unit's rows (sum of the cached row heights).
        float UnitHeight(int unitRow)
        {
            float h = 0;
            for (int i = _unitRows[unitRow].FirstRow; i < _unitRows[unitRow].LimitRow; i++) h += _rowHeights[i];
            return h;
        }

        // Drop boundary (0.._unitRows.Count) from the pointer's content Y, derived from per-row heights,
        // the scroll position and the header height. Null when the drop would not move the unit.
        int? ComputeDropBoundary(int sourceUnitRow, float screenY)
        {
            // Screen Y becomes content Y: subtract the scroll view's screen top, add the scroll
            // offset, then subtract the header row so that 0 is the top of the first data row.
            float yy = screenY - _listScroll.PointToScreen(PointF.Empty).Y + _listScroll.ScrollPosition.Y - HeaderH;
            int boundary = _unitRows.Count;
            float acc = 0;
            for (int u = 0; u < _unitRows.Count; u++)
            {
                float uh = UnitHeight(u);
                // The drop goes before unit u while the pointer is above that unit's vertical
                // midpoint. Past every midpoint it stays at _unitRows.Count, the trailing
                // hairline.
                if (yy < acc + uh / 2) { boundary = u; break; }
                acc += uh;
            }
            // Boundaries source and source+1 are the hairlines directly above and below the
            // dragged unit, so a drop there changes nothing and yields null.
            return boundary != sourceUnitRow && boundary != sourceUnitRow + 1 ? (int?)boundary : null;
        }

        void SetDragBoundary(int? boundary)
        {
            // Mouse moves repeat the same boundary, and this skips restyling the panels each time.
            if (boundary == _dragBoundary) return;
            if (_dragBoundary != null && _boundaryPanels.TryGetValue(_dragBoundary.Value, out var old)) SetBoundaryLook(old, false);
            _dragBoundary = boundary;
            if (boundary != null && _boundaryPanels.TryGetValue(boundary.Value, out var now)) SetBoundaryLook(now, true);
        }

        // Edge auto-scroll while dragging near the viewport top/bottom (30 px margin, fixed step), gated at
        // 20 Hz so it can't feed a scroll↔rebuild feedback loop faster than the rebuild gate.
        void AutoScrollForDrag(float screenY)
        {
            float top = _listScroll.PointToScreen(PointF.Empty).Y;
            float bottom = top + _listScroll.ClientSize.Height;
            int y = _listScroll.ScrollPosition.Y;
            if (screenY < top + AutoScrollMargin) y = Math.Max(0, y - AutoScrollStep);
            else if (screenY > bottom - AutoScrollMargin) y += AutoScrollStep;
            else return;
            // At the top of the list the clamped position equals the current one, so nothing
            // scrolls.
            if (y == _listScroll.ScrollPosition.Y) return;
            long now = Environment.TickCount64;
            // Scroll requests arriving within 50 ms of the last one are dropped, not queued.
            if (now - _lastAutoScrollTick < AutoScrollIntervalMs) return;
            _lastAutoScrollTick = now;
            _listScroll.ScrollPosition = new Point(_listScroll.ScrollPosition.X, y);
        }

        // Keeps a unit whole: move the unit, recompute from its new position, swap the preview rows.
        void CommitReorder(int sourceUnitRow, int boundary)
        {
            // Negative ids turn into null placeholders. They keep their slot during the move, so
            // sourceUnitRow and boundary still index the same positions as _unitRows, and they are
            // dropped once the move is done.
            var byId = _unitIdsInUse.Select(u => u >= 0 ? _units[u] : null).ToList();
            var moved = byId[sourceUnitRow]; byId.RemoveAt(sourceUnitRow);
            // Removing the source shifts every later slot down by one. Example: units A,B,C,
            // source 0, boundary 2: removing A leaves B,C, inserting at 1 gives B,A,C.
            byId.Insert(boundary > sourceUnitRow ? boundary - 1 : boundary, moved);
            // Units with no rows in the preview are appended after the reordered ones, in their
            // previous relative order.
            var fresh = byId.Where(l => l != null).Concat(_units.Where((_, i) => !_unitIdsInUse.Contains(i))).ToList();   // unused ids keep their order
            _units.Clear(); _units.AddRange(fresh);
            // The recompute callback receives the flattened unit order and returns replacement
            // preview rows.
            var recomputed = _recompute(_units.SelectMany(u => u).ToList());
            _changes.Clear(); _changes.AddRange(recomputed);
            RebuildUnitRanges();
            _lastWindowRange = (-1, -1); _lastRowHeightsColW = -1;   // bust the cache; row heights shifted
            RebuildRows();
        }

        // Render-free spacer (a `Panel` whose only footprint is its `Height`), used to fill
        // off-screen gaps so the scroll range covers the full list.
        TableRow SpacerRow(int height)
        {
            Control MkSpacer() => new Panel { Height = height };
            return Row(null, Cells(MkSpacer(), MkSpacer(), MkSpacer(), MkSpacer()));
        }
        static Label Head(string s) => new Label { Text = s.ToUpperInvariant(), Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor };
        TableRow HSepRow(int width)
        {
            Control MkSep() => new Panel { Height = 1, BackgroundColor = HairlineColor };
            return Row(null, Cells(MkSep(), MkSep(), MkSep(), MkSep()));
        }
        // Display label for a change kind.
        static string DisplayKind(string kind) => kind switch
        {
            "Rename" => "Rename",
            "BasePoint" => "Base Point",
            "Layer" => "Layer",
            "Merge" => "Merge",
            "Purge" => "Purge",
            _ => kind,
        };

        /// <summary>Shows the reorderable list. Returns true when confirmed and there is at least one
        /// valid change.</summary>
        public static bool ShowReorderable(Control parent, List<PreviewChange> changes,
                                           List<List<int>> units, Func<List<int>, List<PreviewChange>> recompute)
        {
            // An empty list returns false without opening the dialog.
            if (changes.Count == 0) return false;
            // The result is checked against the shared list after the dialog closes, because
            // reordering may have replaced its contents.
            return new ZBlockPreviewDialog(changes, units: units, recompute: recompute)
                .ShowModal(parent) && changes.Any(c => !c.IsError);
        }

        /// <summary>Shows the list and the confirm button. Returns true when confirmed and there is something to
        /// apply (at least one valid change). <paramref name="changes"/> is the editor's list; it stays owned
        /// and populated by the caller.</summary>
        public static bool Show(Control parent, List<PreviewChange> changes, string highlightFind = null, string highlightReplace = null)
        {
            if (changes.Count == 0) return false;   // nothing to preview; the caller explains
            return new ZBlockPreviewDialog(changes, highlightFind, highlightReplace).ShowModal(parent)
                && changes.Any(c => !c.IsError);
        }
    }
}
