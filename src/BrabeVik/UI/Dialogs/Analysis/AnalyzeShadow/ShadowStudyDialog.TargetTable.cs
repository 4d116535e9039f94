using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.UI.Controls;

namespace BrabeVik;

public partial class ShadowStudyDialog : Form
{
    /// <summary>Click handler for a target card. Implements the three Explorer-style modes:
    /// <list type="bullet">
    ///   <item>Plain click: replaces the selection with this single target and makes it active.</item>
    ///   <item>Ctrl+click: toggles the target's membership in the multi-selection. Starts a new
    ///         multi-selection seeded with the current active target plus this one if the user came
    ///         from a single selection.</item>
    ///   <item>Shift+click: range-selects from the anchor (last plain or Ctrl-anchor target) to
    ///         the clicked one, inclusive. Without an anchor, falls back to a plain click.</item>
    /// </list>
    /// Anchor is set through Ctrl/Shift and through plain clicks; clearing multi-selection drops
    /// the anchor to the new active target.
    /// </summary>
    private void ClickSelectTarget(ShadowTarget target, Keys mods)
    {
        bool shift = mods.HasFlag(Keys.Shift);
        bool ctrl = mods.HasFlag(Keys.Control);

        // The shift branch runs only while the anchor is still in the list. An anchor dropped by
        // RemoveTarget falls through to the Ctrl or plain path.
        if (shift && _anchorTarget != null && _targets.Contains(_anchorTarget))
        {
            int a = _targets.IndexOf(_anchorTarget);
            int b = _targets.IndexOf(target);
            int lo = Math.Min(a, b);
            int hi = Math.Max(a, b);
            _multiSel.Clear();
            // The range is inclusive and works in either direction: anchor at 5 and a click at 2
            // selects 2, 3, 4 and 5. It replaces any earlier multi-selection, and the anchor is
            // kept so further Shift clicks pivot around it.
            for (int i = lo; i <= hi; i++) _multiSel.Add(_targets[i]);
            // Nulling the active target forces SelectTarget to rebuild even when the clicked
            // target is already active.
            _selectedTarget = null;
            SelectTarget(target);
            return;
        }

        if (ctrl)
        {
            // Seed the set with the current active target on the first Ctrl press so the user can
            // shrink the selection starting from everything already on screen.
            if (_multiSel.Count == 0 && _selectedTarget != null)
                _multiSel.Add(_selectedTarget);
            // Remove returns false when the target is absent, which turns the pair into a toggle.
            if (!_multiSel.Remove(target))
                _multiSel.Add(target);
            _anchorTarget = target;
            _selectedTarget = null;
            SelectTarget(target);
            return;
        }

        _anchorTarget = target;
        bool hadMulti = _multiSel.Count > 0;
        _multiSel.Clear();
        // The active target is dropped only when leaving a multi-selection, so the list is
        // rebuilt. A plain click on the already active target with no multi-selection does
        // nothing.
        if (hadMulti) _selectedTarget = null;
        SelectTarget(target);
    }

    /// <summary>Remove every selected target. Called from the Delete key handler and from the
    /// right-click "Remove" context-menu item; both honor multi-select semantics.
    /// <paramref name="fallback"/> is the clicked card: if a multi-selection exists, the
    /// whole selection gets deleted; otherwise just the fallback (or the active target).
    /// </summary>
    private void DeleteSelectedTargets(ShadowTarget fallback = null)
    {
        List<ShadowTarget> toRemove;
        if (_multiSel.Count > 0)
        {
            // Filtering _targets keeps the removal in list order and skips anything in the set
            // that is no longer in the list.
            toRemove = _targets.Where(_multiSel.Contains).ToList();
        }
        else
        {
            // With no multi-selection, the Delete key passes no fallback, so the active target is
            // removed.
            var single = fallback ?? _selectedTarget;
            toRemove = single != null ? new List<ShadowTarget> { single } : new List<ShadowTarget>();
        }
        if (toRemove.Count == 0) return;

        // Only removals of more than one target ask for confirmation, and No is the default
        // button.
        if (toRemove.Count > 1)
        {
            var dlg = MessageBox.Show(
                this,
                $"Remove {toRemove.Count} selected object(s) from the analysis list?",
                "Analyze Shadow",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.No);
            if (dlg != DialogResult.Yes) return;
        }

        // toRemove is a separate list, so RemoveTarget can change _targets and _multiSel during
        // the loop.
        foreach (var t in toRemove) RemoveTarget(t);
    }

    /// <summary>
    /// Highlights the clicked target's source object in Rhino and zooms the active viewport to it
    /// when <paramref name="zoom"/> is <c>true</c>. If the target is part of a multi-selection,
    /// the whole selection is highlighted and (when zooming) framed together.
    /// </summary>
    private void SelectInRhino(ShadowTarget target, bool zoom)
    {
        // A target outside the multi-selection is acted on alone.
        var inSel = _multiSel.Count > 0 && _multiSel.Contains(target);
        var targets = inSel
            ? _targets.Where(_multiSel.Contains).ToList()
            : new List<ShadowTarget> { target };
        ZListRhinoActions.SelectAndZoom(
            _doc,
            targets.Select(t => (t.SourceObjectId, t.BoundaryCurve.GetBoundingBox(true))),
            zoom);
    }

    /// <summary>Confirmation-gated wipe of every target. Skipped if the list is empty.</summary>
    private void DoClearAllTargets()
    {
        if (_targets.Count == 0) return;
        var dlg = MessageBox.Show(
            this,
            $"Remove all {_targets.Count} object(s) from the analysis list?",
            "Analyze Shadow",
            MessageBoxButtons.YesNo,
            MessageBoxType.Warning,
            MessageBoxDefaultButton.No);
        if (dlg != DialogResult.Yes) return;
        // ToList takes a snapshot because RemoveTarget removes from _targets. Each call saves the
        // session and rebuilds, so this happens once per target.
        foreach (var t in _targets.ToList()) RemoveTarget(t);
    }

    /// <summary>Keyboard handler for the target list.
    /// <list type="bullet">
    ///   <item><c>Esc</c>: clear the multi-selection. No-op if there is none.</item>
    ///   <item><c>Delete</c>: remove every selected target, with the same confirm
    ///         prompt as the right-click "Remove" item when removing more than one. No-op when the
    ///         list is already empty.</item>
    /// </list>
    /// Ignored when focus is inside a text editor so neither behavior steals typing.
    /// </summary>
    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // Focus is read through WPF, so only a WPF TextBox blocks the handler.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

        if (e.Key == Keys.Escape && _multiSel.Count > 0)
        {
            _multiSel.Clear();
            RebuildTargetList();
            e.Handled = true;
            return;
        }

        if (e.Key != Keys.Delete) return;
        // Delete on an empty list is left unhandled.
        if (_targets.Count == 0) return;

        e.Handled = true;
        DeleteSelectedTargets();
    }

    /// <summary>
    /// Remove a single target from the session — cancels its compute if any, drops it from the
    /// list, and reassigns display indexes. Refreshes the list and the 3D preview.
    /// </summary>
    private void RemoveTarget(ShadowTarget target)
    {
        // The compute is cancelled before the target leaves the list.
        target.Cts?.Cancel();
        _targets.Remove(target);
        _multiSel.Remove(target);
        // Clearing the anchor makes the next Shift click act as a plain click.
        if (ReferenceEquals(_anchorTarget, target)) _anchorTarget = null;
        // Indexes are renumbered to match positions: removing index 1 of 0, 1, 2 leaves the others
        // as 0 and 1.
        for (int i = 0; i < _targets.Count; i++) _targets[i].Index = i;
        // A removed active target hands over to the first remaining one, or to null when the list
        // is empty.
        if (ReferenceEquals(_selectedTarget, target))
            _selectedTarget = _targets.Count > 0 ? _targets[0] : null;
        SaveBoundarySession();
        RebuildTargetList();
        UpdatePreview();
    }

    /// <summary>
    /// Promote a target to the active selection. Rebuilds the target list, the 3D preview and
    /// the heatmap conduit.
    /// </summary>
    private void SelectTarget(ShadowTarget target)
    {
        // Same target means no rebuild; callers that need a refresh set _selectedTarget to null
        // first.
        if (ReferenceEquals(_selectedTarget, target)) return;
        _selectedTarget = target;
        RebuildTargetList();
        UpdatePreview();
        _heatmapConduit.Refresh();
    }

    // ---- Row icon-button helper (hover-bg rounded, no border) ----

    private static Color RowIconInk       => BrabeVik.UI.ZTheme.TextOff;  // default glyph
    private static Color RowIconMutedInk  => BrabeVik.UI.ZTheme.TextDisabled;  // disabled
    private static Color RowIconHoverInk  => BrabeVik.UI.ZTheme.Ink;  // accent
    private static Color SpinnerTrackColor
        => BrabeVik.UI.ZTheme.IsDark
            ? Eto.Drawing.Color.FromArgb(90, 90, 90, 255)     // mid-gray track
            : Eto.Drawing.Color.FromArgb(210, 210, 210, 255);  // light gray track on white
    private static Color SpinnerProgressColor => BrabeVik.UI.ZTheme.Ink;
    private static Color RowIconBadgeBg  => RowIconHoverInk;  // badge dot color

    /// <summary>
    /// Small accent dot in the bottom-right corner, marking a button that acts on every target.
    /// </summary>
    private static void DrawGlobalMarker(Graphics g, float w, float h)
        => g.FillEllipse(RowIconBadgeBg, w - 5f, h - 5f, 5f, 5f);

    /// <param name="active">If <c>true</c>, the rounded-rect hover background stays painted
    /// regardless of mouse position, so the button still appears "highlighted" even after the
    /// mouse has left it.</param>
    /// <param name="isGlobal">If <c>true</c>, a small corner accent dot is drawn — the marker
    /// for a button that applies to every target.</param>
    private static Drawable RowIconBtn(
        Action<Graphics, RectangleF, Color> drawIcon,
        string tip,
        bool enabled,
        Action act,
        int? badge = null,
        bool active = false,
        bool isGlobal = false)
    {
        var d = new Drawable { Width = RowIconBtnSize, Height = RowIconBtnSize, ToolTip = tip, Enabled = enabled };
        bool hover = false;
        d.Paint += (_, e) =>
        {
            // The hover or active background is painted only when the button is enabled.
            if ((hover || active) && enabled)
            {
                using var p = new GraphicsPath();
                // Four 10 px arcs inset 1 px make a rounded rectangle with 5 px corner radius
                // inside the button.
                p.AddArc(1, 1, 10, 10, 180, 90);
                p.AddArc(d.Width - 11, 1, 10, 10, 270, 90);
                p.AddArc(d.Width - 11, d.Height - 11, 10, 10, 0, 90);
                p.AddArc(1, d.Height - 11, 10, 10, 90, 90);
                p.CloseFigure();
                e.Graphics.FillPath(active ? BrabeVik.UI.ZTheme.ActiveBg : BrabeVik.UI.ZTheme.HoverBg, p);
            }
            var ink = enabled ? RowIconInk : RowIconMutedInk;
            const float padI = 4;
            var r = new RectangleF(padI, padI, RowIconGlyphSize, RowIconGlyphSize);
            drawIcon(e.Graphics, r, ink);
            if (isGlobal) DrawGlobalMarker(e.Graphics, d.Width, d.Height);
            if (badge is int bc && bc > 0)
            {
                // Badge: accent pill in the top-right corner with a centered white number. The
                // width is floored at 11 px and otherwise pads the text by 2 px on each side.
                var text = bc > 99 ? "99+" : bc.ToString();
                var font = ZTokens.BadgeFont;
                var size = e.Graphics.MeasureString(font, text);
                // Badge width example: text 7 px wide gives max(11, 11) = 11; "99+" at 15 px gives
                // 19.
                float bd = Math.Max(11f, size.Width + 4f);
                float bh = 11f;
                // The badge sits 1 px in from the right edge and flush with the top, overlapping
                // the glyph area.
                var circle = new RectangleF(d.Width - bd - 1f, 0f, bd, bh);
                using var badgePath = new GraphicsPath();
                badgePath.AddEllipse(circle);
                e.Graphics.FillPath(RowIconBadgeBg, badgePath);
                e.Graphics.DrawText(
                    font,
                    Colors.White,
                    circle.X + (circle.Width - size.Width) / 2f,
                    circle.Y + (circle.Height - size.Height) / 2f,
                    text);
            }
        };
        if (enabled)
        {
            // Disabled buttons get no hover tracking, so they never repaint a hover background.
            d.MouseEnter += (_, __) => { hover = true; d.Invalidate(); };
            d.MouseLeave += (_, __) => { hover = false; d.Invalidate(); };
        }
        // The press is consumed on every button, enabled or not.
        d.MouseDown += (_, e) => { e.Handled = true; };
        if (enabled)
        {
            d.MouseUp += (_, e) =>
            {
                // The action runs on primary-button release only.
                if (e.Buttons == MouseButtons.Primary)
                    act();
            };
        }
        return d;
    }

    /// <summary>Vector-drawn play triangle. Single-color ink so hover state can swap the ink
    /// without a second set of icons.</summary>
    private static void DrawPlayIcon(Graphics g, RectangleF r, Color ink)
    {
        var p = new[]
        {
            new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.18f),
            new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.82f),
            new PointF(r.Right - r.Width * 0.16f, r.Center.Y),
        };
        g.FillPolygon(ink, p);
    }

    /// <summary>Vector-drawn filled square (stop) — reads as "stop/cancel" without text.</summary>
    private static void DrawStopIcon(Graphics g, RectangleF r, Color ink)
    {
        var inner = new RectangleF(
            r.X + r.Width * 0.22f,
            r.Y + r.Height * 0.22f,
            r.Width * 0.56f,
            r.Height * 0.56f);
        g.FillRectangle(ink, inner);
    }

    /// <summary>
    /// Stylized loading-spinner icon: a faint track ring plus an accent arc proportional to
    /// <paramref name="percent"/> (0–100).
    /// </summary>
    private static void DrawSpinnerIcon(Graphics g, RectangleF r, Color ink, int percent)
    {
        var trackPen = new Pen(SpinnerTrackColor, 1.8f);
        var inner = new RectangleF(r.X + 1f, r.Y + 1f, r.Width - 2f, r.Height - 2f);
        g.DrawArc(trackPen, inner, 0f, 360f);
        // Out-of-range percentages are clamped. For example, 25 gives a 90° sweep starting at the
        // top (-90°).
        float sweep = Math.Clamp(percent, 0, 100) / 100f * 360f;
        // At 0 % only the track ring is drawn.
        if (sweep <= 0f) return;
        var arcPen = new Pen(SpinnerProgressColor, 1.8f);
        g.DrawArc(arcPen, inner, -90f, sweep);
    }

    /// <summary>Vector-drawn compute-history glyph: two overlapping frames with two short lines
    /// inside the front frame, hinting at a list of past compute runs.</summary>
    private static void DrawHistoryIcon(Graphics g, RectangleF r, Color ink)
    {
        var pen = new Pen(ink, 1f);
        // For a 16 px cell the offset is 4.48 px, so each frame is about 11.5 px square.
        float offset = r.Width * 0.28f;
        var backFrame  = new RectangleF(r.X + offset, r.Y, r.Width - offset, r.Height - offset);
        var mainFrame  = new RectangleF(r.X, r.Y + offset, r.Width - offset, r.Height - offset);
        g.DrawRectangle(pen, backFrame);
        // The front frame is filled with the page background after the back frame is drawn, which
        // hides the back frame's lines behind it.
        g.FillRectangle(BrabeVik.UI.ZTheme.PageBg, mainFrame);
        g.DrawRectangle(pen, mainFrame);
        // Two thin "list lines" inside the front frame.
        float lx1 = mainFrame.X + mainFrame.Width * 0.20f;
        float lx2 = mainFrame.Right - mainFrame.Width * 0.20f;
        float ly1 = mainFrame.Y + mainFrame.Height * 0.40f;
        float ly2 = mainFrame.Y + mainFrame.Height * 0.65f;
        g.DrawLine(pen, lx1, ly1, lx2, ly1);
        g.DrawLine(pen, lx1, ly2, lx2, ly2);
    }

    /// <summary>
    /// Inset <paramref name="r"/> symmetrically so the drawn glyph ends up occupying
    /// <paramref name="factor"/> of each axis, centered. Used for the plane-button glyphs
    /// (globe, target) so they read slightly smaller than a full-cell glyph.
    /// </summary>
    private static RectangleF ShrinkGlyphRect(RectangleF r, float factor = 0.85f)
    {
        // Example: a 16 px cell at 0.85 becomes 13.6 px, inset 1.2 px on each side.
        float newW = r.Width  * factor;
        float newH = r.Height * factor;
        return new RectangleF(
            r.X + (r.Width  - newW) / 2f,
            r.Y + (r.Height - newH) / 2f,
            newW,
            newH);
    }

    /// <summary>Vector-drawn globe — circle outline + center vertical meridian + 2 horizontal lines,
    /// scaled down to 85% of its row cell.</summary>
    private static void DrawGlobeIcon(Graphics g, RectangleF r, Color ink)
    {
        r = ShrinkGlyphRect(r, 0.85f);
        var pen = new Pen(ink, 1f);
        g.DrawEllipse(pen, r);
        // Center vertical meridian as a narrow ellipse.
        g.DrawEllipse(pen, new RectangleF(r.X + r.Width * 0.32f, r.Y, r.Width * 0.36f, r.Height));
        float y1 = r.Y + r.Height * 0.33f;
        float y2 = r.Y + r.Height * 0.67f;
        g.DrawLine(pen, r.X + 1f, y1, r.Right - 1f, y1);
        g.DrawLine(pen, r.X + 1f, y2, r.Right - 1f, y2);
    }

    /// <summary>
    /// Color of the target glyph's frame and grid wires, independent of the ink passed for the
    /// center cross.
    /// </summary>
    private static Color TargetGridWireColor => BrabeVik.UI.ZTheme.TextOff;

    private static void DrawTargetIcon(Graphics g, RectangleF r, Color ink)
    {
        r = ShrinkGlyphRect(r, 0.85f);

        // Frame around the glyph, in the same color as the grid wires.
        var borderPen = new Pen(TargetGridWireColor, 1f);
        g.DrawRectangle(borderPen, r);

        // Interior grid wires — 3 thin vertical + 3 thin horizontal strokes splitting the cell
        // into a 4×4 grid.
        var wirePen = new Pen(TargetGridWireColor, 0.4f);
        float x0 = r.X, x1 = r.Right, y0 = r.Y, y1 = r.Bottom;
        for (int i = 1; i < 4; i++)
        {
            // With i = 1..3, the wires fall at 25 %, 50 % and 75 % of each axis.
            float gx = x0 + r.Width * (i / 4f);
            g.DrawLine(wirePen, gx, y0, gx, y1);
            float gy = y0 + r.Height * (i / 4f);
            g.DrawLine(wirePen, x0, gy, x1, gy);
        }

        // Center cross in `ink`: two arms from the center plus a 3 px dot.
        float cx = r.Center.X, cy = r.Center.Y;
        var crossPen = new Pen(ink, 1f);
        // Horizontal arm runs to the right.
        g.DrawLine(crossPen, cx, cy, r.Right - 1f, cy);
        // Vertical arm runs up only.
        g.DrawLine(crossPen, cx, cy, cx, r.Y + 1f);
        // Center dot.
        float dotR = 1.5f;
        g.FillEllipse(ink, cx - dotR, cy - dotR, dotR * 2f, dotR * 2f);
    }

    /// <summary>Groups the two "pick a plane" buttons with zero spacing so they read as one
    /// contiguous control.</summary>
    private static Control PlanePairGroup(Control left, Control right) => new StackLayout
    {
        Orientation = Orientation.Horizontal,
        Spacing = 0,
        Items = { left, right },
    };

    /// <summary>
    /// Target-table column header cell. Sized to whichever column width you pass, left-aligned
    /// (with a 4 px inset) or centered.
    /// </summary>
    private static Control TargetColHeader(string s, int w, bool left = false)
    {
        var font = ZTokens.TableHeaderFont;
        int rp = left ? 4 : 0;
        // The truncation width excludes the 4 px left inset, so left-aligned text fits inside the
        // padded space.
        var t = ZTokens.TruncateToWidth(font, s.ToUpperInvariant(), w - rp);
        var outer = new Panel { Width = w, Padding = left ? new Padding(rp, 0, 0, 0) : Padding.Empty };
        outer.Content = new Label
        {
            Text = t,
            Width = w,
            Font = font,
            TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
            TextColor = ZTokens.HintColor,
            Wrap = WrapMode.None,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return outer;
    }


    /// <summary>
    /// The Boundary column header doubles as the name-based sort toggle: a primary click sorts
    /// the targets by boundary name, a further click reverses the order.
    /// </summary>
    private Control TargetSortableColHeader(string s, int w)
    {
        var font = ZTokens.TableHeaderFont;
        var t = ZTokens.TruncateToWidth(font, s.ToUpperInvariant(), w - 4);
        var label = new Label
        {
            Text = t,
            Width = w,
            Font = font,
            TextAlignment = TextAlignment.Left,
            TextColor = ZTokens.HintColor,
            Wrap = WrapMode.None,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Pointer,
        };
        label.ToolTip = "Sort by boundary name (click again to reverse)";
        label.MouseDown += (sn, e) =>
        {
            // The sort runs on press of the primary button only; other buttons fall through
            // unhandled.
            if (e.Buttons != MouseButtons.Primary) return;
            SortTargetsByName();
            e.Handled = true;
        };
        var outer = new Panel { Width = w, Padding = new Padding(4, 0, 0, 0) };
        outer.Content = label;
        return outer;
    }

    /// <summary>
    /// Column-name row that the top of the boundary list uses as its visual header. Widths track
    /// the per-column constants used by each row type so the labels stay above their columns.
    /// </summary>
    private Control BuildTargetColumnHeaderRow()
    {
        var header = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        header.Items.Add(new Panel { Width = RowIconBtnSize });  // setting button gutter
        header.Items.Add(TargetSortableColHeader("Boundary", ObjectColW));
        header.Items.Add(new Panel { Width = StatusColW }); // status column gap
        header.Items.Add(TargetColHeader("Dens.", DensityFieldW));
        // The Plane and Compute widths are literals here and must match those columns in the
        // target rows, or the labels drift off their columns.
        header.Items.Add(TargetColHeader("Plane", 50));
        header.Items.Add(TargetColHeader("History", RowIconBtnSize));
        header.Items.Add(TargetColHeader("Compute", 55));
        return header;
    }

    /// <summary>
    /// Global controls acting on every target: the grid-plane pair (world auto-fit / pick one
    /// edge for all), the shared grid density, clear-all-history and compute-all / stop-all.
    /// </summary>
    private Control BuildGlobalControlsRow()
    {
        // Globe: reset every target's sample-grid plane to the auto-fitted world plane.
        var globalAutoPlane = RowIconBtn(DrawGlobeIcon, "Set EVERY boundary's sample-grid plane to World\n(auto-fit to its own boundary curve).", true, () =>
        {
            foreach (var t in _targets)
            {
                // ManualPlane is left in place on every target; only the flag switches back to
                // auto-fit.
                t.UseManualPlane = false;
                InvalidateTarget(t);
            }
            RebuildTargetList();
            UpdatePreview();
        }, badge: null, active: false, isGlobal: true);
        // Target: pick one edge in the viewport and apply its plane to every target. Deferred so
        // the click handler returns before the picker hides the dialog.
        var globalPlanePick = RowIconBtn(DrawTargetIcon, "Pick ONE edge - every boundary's sample-grid\nplane is set to that SAME plane.", true, () =>
        {
            Application.Instance.AsyncInvoke(PickGridPlaneForAllTargets);
        }, badge: null, active: false, isGlobal: true);

        Control globalCell = PlanePairGroup(globalAutoPlane, globalPlanePick);

        var globalCompute = RowIconBtn(DrawPlayIcon, "Compute shadow-hours for every boundary.", true, StartComputeAll, badge: null, active: false, isGlobal: true);
        var globalCancel = RowIconBtn(DrawStopIcon, "Stop every in-progress compute.", true, () =>
        {
            foreach (var t in _targets) t.Cts?.Cancel();
        }, badge: null, active: false, isGlobal: true);
        // The slot starts with the play button. Both buttons are kept in fields so the slot's
        // content can be swapped between idle and busy.
        _globalComputeSlot = new Panel { Content = globalCompute };
        _globalComputeIdleIcon = globalCompute;
        _globalComputeBusyIcon = globalCancel;
        var clearAllBtn = RowIconBtn(DrawHistoryIcon, "Clear every boundary's compute history.", true, () =>
        {
            var dlg = MessageBox.Show(
                this,
                "Clear compute history for every boundary? This cannot be undone.",
                "Analyze Shadow",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question,
                MessageBoxDefaultButton.No);
            if (dlg != DialogResult.Yes) return;
            // Each target's cleared history is saved to the document separately.
            foreach (var t in _targets) { t.History.Clear(); SaveHistoryToDoc(t); }
            RebuildTargetList();
        }, badge: null, active: false, isGlobal: true);

        // Column widths must mirror the per-target row exactly (setting-btn slot = RowIconBtnSize,
        // status = StatusColW, density = DensityFieldW) so the two rows visually align in the
        // same columns.
        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        row.Items.Add(new Panel { Width = RowIconBtnSize });  // per-target settings-slot gutter
        row.Items.Add(AddBoundaryRow());
        row.Items.Add(new Panel { Width = StatusColW });      // per-target Status-label slot
        row.Items.Add(_globalDensity);
        row.Items.Add(globalCell);
        row.Items.Add(clearAllBtn);
        row.Items.Add(_globalComputeSlot);

        return new Panel { Content = row };
    }

    /// <summary>
    /// Global plane button: the user clicks one edge in the viewport and every boundary's sample
    /// grid switches to that same manual plane.
    /// </summary>
    private void PickGridPlaneForAllTargets()
    {
        // An empty list returns before the pick, so the dialog is never hidden.
        if (_targets.Count == 0) return;
        var plane = RunEdgePickPlane();  // null when the pick was cancelled or no edge was hit.
        if (plane == null) return;
        foreach (var t in _targets)
        {
            t.ManualPlane = plane;
            t.UseManualPlane = true;
            InvalidateTarget(t);
        }
        RebuildTargetList();
        UpdatePreview();
    }

    /// <summary>Edge-mode plane picker. Hides the dialog, highlights the pickable edge nearest
    /// the cursor (from <c>CollectPickableEdges</c>) and, on click, returns a plane whose X axis
    /// runs along that edge, with a horizontal Y axis and the Z axis pointing up. Returns
    /// <c>null</c> when nothing was picked.</summary>
    private Plane? RunEdgePickPlane()
    {
        // The dialog is hidden before the try block. The finally block shows it again on every
        // exit, including the early returns and exceptions.
        Visible = false;
        try
        {
            var edges = CollectPickableEdges();
            // With no pickable edges, the method returns null without prompting.
            if (edges.Count == 0) return null;

            // Own GetPoint loop with a screen-distance hover highlight of the nearest edge.
            var gp = new GetPoint();
            gp.SetCommandPrompt("Select an edge to set the sample grid's X axis (mesh or surface/polysurface edge)");
            // Pressing Enter ends the pick with Nothing, which is not a Point result, so it
            // returns null.
            gp.AcceptNothing(true);
            // With snapping off, the clicked point stays at the cursor, which the screen-distance
            // edge match relies on.
            gp.PermitObjectSnap(false);
            gp.EnableSnapToCurves(false);

            Curve hoverEdge = null;
            var vp = _doc.Views.ActiveView?.ActiveViewport;
            gp.DynamicDraw += (_, e) =>
            {
                // hoverEdge only drives the highlight; the edge that is used is found again from
                // the final click point.
                hoverEdge = ZEdgePick.ClosestEdgeOnScreen(e.Viewport, edges, e.CurrentPoint);
                if (hoverEdge != null)
                    e.Display.DrawCurve(hoverEdge, System.Drawing.Color.FromArgb(255, 255, 60), thickness: 3);
            };

            if (gp.Get() != GetResult.Point) return null;
            // The view that was clicked in wins; the active view is the fallback.
            vp = gp.View()?.ActiveViewport ?? vp;
            if (vp == null) return null;
            var picked = ZEdgePick.ClosestEdgeOnScreen(vp, edges, gp.Point(), out var pickedPt);
            if (picked == null) return null;

            // Origin at the edge endpoint nearest the click; the X axis runs away from it.
            var s = picked.PointAtStart;
            var e2 = picked.PointAtEnd;
            // The endpoint nearer the click becomes the origin, and an exact tie picks the start.
            var origin = pickedPt.DistanceTo(s) <= pickedPt.DistanceTo(e2) ? s : e2;
            var xAxis = origin == s ? (e2 - s) : (s - e2);
            // A zero-length edge fails Unitize and yields null.
            if (!xAxis.Unitize()) return null;

            // Z × X is horizontal: an edge along world X gives Y = (0, 1, 0). A vertical edge
            // gives a zero vector, so world Y is the fallback.
            var yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;
            var plane = new Plane(origin, xAxis, yAxis);
            // Flipping Y reverses the normal while keeping X along the edge, so the normal never
            // points downward.
            if (plane.ZAxis.Z < 0.0)
                plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            return plane;
        }
        finally
        {
            Visible = true;
        }
    }
}
