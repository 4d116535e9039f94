/*
 * Builds the per-object rows of the results table and handles reordering them by dragging a grip
 * or by sorting on the name header. BuildTargetRow assembles each row from labels, icon buttons
 * and a density field. It stores the compute slot, its idle and busy rows and the spinner on the
 * target, and registers the finished row in _targetRowControls by Uid. During a drag,
 * _dragTargetId marks the row being moved. Moves hit-test those registered rows by screen Y to
 * pick an insertion gap, and the matching hairline in _targetBoundaryHairlines is highlighted.
 * Mouse-up commits the move. Both reordering and sorting renumber every target's Index and then
 * call RebuildTargetList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    public partial class ViewAnalysisDialog : Form
    {
        // ---- results table (target rows) ----------------------------------------
        private Control BuildTargetRow(ViewTarget target)
        {
            // Selection is matched by reference identity. The bold font marks only the primary
            // selection, while the row background below also marks members of _multiSel.
            bool selected = ReferenceEquals(target, _selectedTarget);
            var nameLabel = new Label
            {
                Text = target.Name,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Pointer,
                Font = selected ? SystemFonts.Bold(9) : SystemFonts.Default(9),
                TextColor = ZTheme.TextOff,
                Wrap = WrapMode.Word,
                Width = 142,
            };
            nameLabel.ToolTip = "Click to show stats in the HUD. Shift/Ctrl+click\nto multi-select. Double-click to rename.\nRight-click for more actions. Del key removes.";
            // The mouse modifiers are passed through so that ClickSelectTarget can tell a plain
            // click from a Shift or Ctrl multi-select click.
            nameLabel.MouseDown += (s, e) => ClickSelectTarget(target, e.Modifiers);
            nameLabel.MouseDoubleClick += (s, e) => DoRenameTarget(target);
            var namePanel = new Panel { Padding = new Padding(4, 2), Content = nameLabel };
            namePanel.Width = ObjectColW;
            namePanel.BackgroundColor = selected || _multiSel.Contains(target) ? ZTheme.RowSelBg : Colors.Transparent;

            // World and Pick receive opposite values of target.UseManualPlane in the same argument
            // position. World clears the manual plane and rebuilds the grid preview straight away,
            // while Pick hands off to PickGridPlane.
            var worldBtn = RowIconBtn(DrawGlobeIcon,
                "World: this target's sample grid orientation is auto-fit to its own vertices.",
                true, () => { target.UseManualPlane = false; RebuildGridPreview(target); }, null, !target.UseManualPlane, false);
            var pickBtn = RowIconBtn(DrawTargetIcon,
                "Pick: pick an edge - that edge becomes the grid's X axis (Z always world-up, Y auto-derived). Click again anytime to re-pick.",
                true, () => PickGridPlane(target), null, target.UseManualPlane, false);
            var planeGroup = PlanePairGroup(worldBtn, pickBtn);

            var boundaryBtn = RowIconBtn(DrawBoundaryIcon,
                "Pick a boundary curve just for this\nobject, independent of the shared one.\nClick again anytime to re-pick.",
                true, () => PickBoundaryForTarget(target), null, target.UseOwnBoundary, false);
            var boundaryRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 0, Items = { boundaryBtn } };

            var computeBtn = RowIconBtn(DrawPlayIcon, "Compute the isovist sweep for this object.",
                true, () => StartCompute(target), null, false, false);
            var idleRow = new StackLayout { Orientation = Orientation.Horizontal, Items = { computeBtn } };

            // ProgressPercent is read inside the paint delegate rather than captured once, so each
            // repaint of this drawable shows the target's current progress.
            var spinner = RowIconBtn((g, r, ink) => DrawSpinnerIcon(g, r, ink, target.ProgressPercent), "Computing...",
                false, () => { }, null, false, false);
            target.SpinnerDrawable = spinner;
            var stopBtn = RowIconBtn((g, r, ink) =>
                {
                    // The square is inset by 22% on each side and spans 56%, and 0.22 + 0.56 +
                    // 0.22 = 1, so it stays centred. For a 24 by 24 rect it starts at 5.28 and is
                    // 13.44 wide.
                    var square = new RectangleF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.22f, r.Width * 0.56f, r.Height * 0.56f);
                    g.FillRectangle(ink, square);
                }, "Stop this object's compute.", true, () => target.Cts?.Cancel(), null, false, false);
            var busyRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { spinner, stopBtn },
            };
            // The idle and busy rows and their holder panel are all kept on the target, so code
            // holding the target can change the slot's content without rebuilding the row. At
            // build time the slot shows whichever row matches target.Computing.
            target.ComputeIdleRow = idleRow;
            target.ComputeBusyRow = busyRow;
            var computeSlot = new Panel { Content = target.Computing ? busyRow : idleRow };
            computeSlot.Width = 50;
            target.ComputeSlot = computeSlot;

            var densityField = new ZNumberField
            {
                MinValue = 0d,
                MaxValue = 1d,
                VisualMin = 0d,
                VisualMax = 1d,
                DecimalPlaces = 1,
                Increment = 0.1,
                Value = target.GridDensity,
                Width = 36,
                ToolTip = "0 (coarsest) to 1 (finest) sample-grid\ndensity for this object, scaled to its\nown footprint area.",
            };
            // Each edit writes the new density to the target, rebuilds its grid preview and saves
            // the result to the object, in that order.
            densityField.ValueChanged += (s, e) => { target.GridDensity = densityField.Value; RebuildGridPreview(target); SaveResultToObject(target); };

            var statusLabel = new Label
            {
                Text = target.Status,
                TextColor = ZTokens.HintColor,
                Font = ZTokens.HintFont,
                Wrap = WrapMode.Character,
                TextAlignment = TextAlignment.Left,
                Width = StatusColW,
            };

            int historyCount = target.History.Count;
            // For example, a count of 1 gives "History (1 record)" and 3 gives "History (3
            // records)". At zero, the button is built disabled and with no badge count.
            string historyTip = historyCount <= 0
                ? "No history yet"
                : $"History ({historyCount} record{(historyCount == 1 ? "" : "s")})";
            var historyBtn = RowIconBtn(DrawHistoryIcon, historyTip, historyCount > 0,
                () => ShowHistoryDialog(target), historyCount > 0 ? historyCount : null, false, false);

            // Items are added left to right as grip, name, status, density, plane pair, boundary
            // picker (skipped when _quality is set), history and compute slot. Header columns need
            // the same order and widths.
            var grip = TargetGripHandle(target);
            var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center };
            row.Items.Add(grip);
            row.Items.Add(new StackLayoutItem(namePanel, VerticalAlignment.Stretch, false));
            var statusPanel = new Panel { Content = statusLabel };
            statusPanel.Width = StatusColW;
            row.Items.Add(statusPanel);
            row.Items.Add(densityField);
            row.Items.Add(planeGroup);
            if (!_quality)
                row.Items.Add(boundaryRow);
            row.Items.Add(historyBtn);
            row.Items.Add(computeSlot);
            // The row is registered by Uid so that drag hit-testing can find it. Building a row
            // again for the same Uid replaces the earlier entry.
            _targetRowControls[target.Uid] = row;
            return row;
        }

        private static Color TargetHairlineColor => ZTheme.TableLineColor;

        /// <summary>
        /// This is a one-pixel line that stretches across the full width of the table.
        /// </summary>
        private static StackLayoutItem HeaderDivider()
        {
            var divider = new Panel { Height = 1, BackgroundColor = ZTheme.GroupBorder };
            return new StackLayoutItem(divider, HorizontalAlignment.Stretch, false);
        }

        // Drag a target row's grip to reorder: the hairline above the gap the row would drop into
        // turns into a thicker dark line.
        private StackLayoutItem TargetBoundaryHairline(Guid beforeId)
        {
            // The hairline is registered under the id of the row it sits above.
            // SetTargetDragBoundary looks a null key up as Guid.Empty, so the line after the last
            // row belongs under Guid.Empty.
            var hairline = new Panel { Height = 1, BackgroundColor = TargetHairlineColor };
            _targetBoundaryHairlines[beforeId] = hairline;
            return new StackLayoutItem(hairline, HorizontalAlignment.Stretch, false);
        }

        private static void UnhighlightTargetBoundary(Panel p)
        {
            // This restores the idle look of one pixel in the hairline colour, reversing
            // HighlightTargetBoundary.
            p.Height = 1;
            p.BackgroundColor = TargetHairlineColor;
        }

        private static void HighlightTargetBoundary(Panel p)
        {
            // The active drop gap is shown by doubling the height and switching to the ink colour.
            p.Height = 2;
            p.BackgroundColor = ZTheme.Ink;
        }

        private Control TargetGripHandle(ViewTarget target)
        {
            var grip = new Drawable { Width = RowIconBtnSize, Height = RowIconBtnSize, ToolTip = "Drag to reorder" };
            // Each grip has its own hover flag, captured by its closures, so hovering one grip
            // never repaints another.
            bool hover = false;
            grip.Paint += (s, e) =>
            {
                if (hover)
                {
                    // The hover background is a rounded rectangle inset by one pixel from the
                    // grip's edges, with a one-pixel corner radius.
                    using (var path = TargetGripRoundedRect(new RectangleF(1f, 1f, grip.Width - 2, grip.Height - 2), 1f))
                        e.Graphics.FillPath(ZTheme.HoverBg, path);
                }
                // The dots are drawn in a fixed 16 by 16 area at (4, 4). They turn white while
                // hovered and use the disabled text colour otherwise.
                TargetDrawGrip(e.Graphics, new RectangleF(4f, 4f, 16f, 16f), hover ? Colors.White : ZTheme.TextDisabled);
            };
            grip.MouseEnter += (s, e) => { hover = true; grip.Invalidate(); };
            grip.MouseLeave += (s, e) => { hover = false; grip.Invalidate(); };
            grip.MouseDown += (s, e) =>
            {
                // Only the primary button starts a drag. The event is marked handled so the press
                // is not passed on further.
                if (e.Buttons != MouseButtons.Primary) return;
                _dragTargetId = target.Uid;
                e.Handled = true;
            };
            grip.MouseMove += (s, e) =>
            {
                // Every grip shares the _dragTargetId field, so moves are ignored unless a drag
                // has started.
                if (!_dragTargetId.HasValue) return;
                grip.Cursor = Cursors.Move;
                // The point is converted to screen coordinates because the row hit-test compares
                // against each row's PointToScreen origin.
                var screen = grip.PointToScreen(e.Location);
                SetTargetDragBoundary(ComputeTargetDropBoundary(screen.Y));
            };
            grip.MouseUp += (s, e) =>
            {
                if (!_dragTargetId.HasValue) return;
                Guid sourceId = _dragTargetId.Value;
                // The drag id is cleared before the drop is resolved, so later mouse moves stop
                // updating the highlight.
                _dragTargetId = null;
                var screen = grip.PointToScreen(e.Location);
                var (hasBoundary, beforeId) = ComputeTargetDropBoundary(screen.Y);
                // Passing (false, null) removes any highlighted hairline before the list is
                // rebuilt.
                SetTargetDragBoundary((false, null));
                // A drop into the gap directly above the source row is skipped. A drop into the
                // gap directly below it still commits, but removing and re-inserting the row
                // leaves the order unchanged.
                if (hasBoundary && beforeId != sourceId)
                    CommitTargetReorder(sourceId, beforeId);
                e.Handled = true;
            };
            return grip;
        }

        private static GraphicsPath TargetGripRoundedRect(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            // The four quarter arcs start at 180, 270, 0 and 90 degrees. They trace the top-left,
            // top-right, bottom-right and bottom-left corners clockwise, and CloseFigure joins the
            // straight edges.
            path.AddArc(r.X, r.Y, radius * 2f, radius * 2f, 180f, 90f);
            path.AddArc(r.Right - radius * 2f, r.Y, radius * 2f, radius * 2f, 270f, 90f);
            path.AddArc(r.Right - radius * 2f, r.Bottom - radius * 2f, radius * 2f, radius * 2f, 0f, 90f);
            path.AddArc(r.X, r.Bottom - radius * 2f, radius * 2f, radius * 2f, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private static void TargetDrawGrip(Graphics g, RectangleF r, Color ink)
        {
            // The dots form a grid of two columns (35% and 65% across) by three rows (20%, 50% and
            // 80% down). Each dot is 2.8 wide and centred on its point.
            float[] xs = { r.X + r.Width * 0.35f, r.X + r.Width * 0.65f };
            float[] ys = { r.Y + r.Height * 0.2f, r.Y + r.Height * 0.5f, r.Y + r.Height * 0.8f };
            foreach (float x in xs)
                foreach (float y in ys)
                    g.FillEllipse(ink, x - 1.4f, y - 1.4f, 2.8f, 2.8f);
        }

        private static Guid? HitTestTargetRow(Dictionary<Guid, Control> rows, float screenY)
        {
            // Only the vertical span is checked, and X is ignored. Because the span is half-open,
            // a point exactly on the edge shared by two touching rows belongs to the lower row.
            foreach (var (id, control) in rows)
            {
                var origin = control.PointToScreen(PointF.Empty);
                if (screenY >= origin.Y && screenY < origin.Y + control.Height)
                    return id;
            }
            return null;
        }

        // (set, key): key = the row the dragged row would be inserted before; Guid.Empty = after the last row.
        private (bool set, Guid? key) ComputeTargetDropBoundary(float screenY)
        {
            Guid? hit = HitTestTargetRow(_targetRowControls, screenY);
            // The upper half of a row inserts before that row; the lower half inserts before the
            // next row, or before Guid.Empty for the last row. For a row at top 100 with height
            // 30, Y 110 falls in the upper half and Y 120 in the lower.
            if (hit.HasValue && _targetRowControls.TryGetValue(hit.Value, out var rowControl))
            {
                float top = rowControl.PointToScreen(PointF.Empty).Y;
                bool upperHalf = screenY < top + rowControl.Height / 2f;
                // If the hit Uid is not in _targets, FindIndex returns -1 and the lower half
                // resolves to the first target's Uid.
                int index = _targets.FindIndex(t => t.Uid == hit.Value);
                if (upperHalf)
                    return (true, hit.Value);
                return (true, index + 1 < _targets.Count ? _targets[index + 1].Uid : Guid.Empty);
            }
            // When the pointer is outside every row, an empty list gives no boundary. Otherwise
            // the result is a set boundary with a null key, which means the end of the list.
            if (_targets.Count <= 0)
                return (false, null);
            return (true, null);
        }

        private void SetTargetDragBoundary((bool set, Guid? key) target)
        {
            // When the highlighted gap has not changed, nothing is repainted.
            if (_dragOverTargetBoundarySet && target.set && target.key == _dragOverTargetBoundaryKey)
                return;
            // The previous highlight is cleared before the new key is stored, so at most one
            // hairline stays highlighted.
            if (_dragOverTargetBoundarySet
                && _targetBoundaryHairlines.TryGetValue(_dragOverTargetBoundaryKey ?? Guid.Empty, out var previous))
                UnhighlightTargetBoundary(previous);
            _dragOverTargetBoundarySet = target.set;
            _dragOverTargetBoundaryKey = target.key;
            if (target.set && _targetBoundaryHairlines.TryGetValue(target.key ?? Guid.Empty, out var current))
                HighlightTargetBoundary(current);
        }

        private void CommitTargetReorder(Guid sourceId, Guid? targetId)
        {
            // An unknown source id leaves the list untouched.
            int from = _targets.FindIndex(t => t.Uid == sourceId);
            if (from < 0) return;
            var moved = _targets[from];
            _targets.RemoveAt(from);
            // The destination index is looked up after the removal, so it is a position in the
            // shortened list. A null key, Guid.Empty or a Uid no longer present all append the row
            // at the end.
            int insertAt = targetId.HasValue && targetId.Value != Guid.Empty
                ? _targets.FindIndex(t => t.Uid == targetId.Value)
                : _targets.Count;
            if (insertAt < 0)
                insertAt = _targets.Count;
            _targets.Insert(insertAt, moved);
            // Index is renumbered to match list order after the move, and then the table is
            // rebuilt from _targets.
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Index = i;
            RebuildTargetList();
        }

        /// <summary>
        /// The header text is uppercased and truncated to the column width minus its left padding.
        /// The full original text becomes a tooltip only when truncation actually shortened it.
        /// </summary>
        private static Control TargetColHeader(string s, int w, bool left = false)
        {
            var font = ZTokens.TableHeaderFont;
            int pad = left ? 4 : 0;
            string upper = s.ToUpperInvariant();
            string shown = ZTokens.TruncateToWidth(font, upper, w - pad);
            var label = new Label
            {
                Text = shown,
                Width = w,
                Font = font,
                TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
                TextColor = ZTokens.HintColor,
                Wrap = WrapMode.None,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (shown != upper)
                label.ToolTip = s;
            return new Panel
            {
                Width = w,
                Padding = left ? new Padding(4, 0, 0, 0) : Padding.Empty,
                Content = label,
            };
        }

        private Control TargetSortableColHeader(string s, int w)
        {
            var font = ZTokens.TableHeaderFont;
            string upper = s.ToUpperInvariant();
            string shown = ZTokens.TruncateToWidth(font, upper, w - 4);
            var label = new Label
            {
                Text = shown,
                Width = w,
                Font = font,
                TextAlignment = TextAlignment.Left,
                TextColor = ZTokens.HintColor,
                Wrap = WrapMode.None,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Pointer,
            };
            // When the name is truncated, the tooltip shows the full name above the sort hint.
            label.ToolTip = shown != upper
                ? s + "\nSort by object name (click again to reverse)"
                : "Sort by object name (click again to reverse)";
            // Only a primary click sorts, and the event is marked handled.
            label.MouseDown += (sn, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    SortTargetsByName();
                    e.Handled = true;
                }
            };
            return new Panel
            {
                Width = w,
                Padding = new Padding(4, 0, 0, 0),
                Content = label,
            };
        }

        private void SortTargetsByName()
        {
            // The flag is flipped before sorting, so each click reverses the last order. Names are
            // compared ordinal and case-insensitive, and the sort is stable, so targets with equal
            // names keep their relative order.
            _targetSortDescending = !_targetSortDescending;
            var sorted = _targetSortDescending
                ? _targets.OrderByDescending(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : _targets.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // The existing list instance is refilled rather than replaced, so every holder of
            // _targets sees the new order.
            _targets.Clear();
            _targets.AddRange(sorted);
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Index = i;
            RebuildTargetList();
        }

        private Control AddObjectRow()
        {
            var label = new Label
            {
                Text = "+  Add Object",
                TextColor = ZTokens.HintColor,
                VerticalAlignment = VerticalAlignment.Center,
                Height = RowIconBtnSize,
            };
            var panel = new Panel
            {
                Width = ObjectColW,
                Padding = new Padding(4, 0, 0, 0),
                Content = label,
            };
            label.MouseDown += (s, e) =>
            {
                // AddObjects is queued with AsyncInvoke, so it runs after this mouse event returns
                // rather than inside it.
                Application.Instance.AsyncInvoke(AddObjects);
                e.Handled = true;
            };
            return panel;
        }
    }
}
