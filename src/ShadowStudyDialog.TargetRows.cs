using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik;

public partial class ShadowStudyDialog : Form
{
    /// <summary>
    /// Edges the user can pick as a grid X axis, taken from visible objects only. Brep and
    /// extrusion edges are duplicated, meshes contribute their naked-edge segments as lines, and
    /// curves are added as they are. Other geometry is ignored.
    /// </summary>
    private List<Curve> CollectPickableEdges()
    {
        var result = new List<Curve>();
        foreach (var rh in _doc.Objects)
        {
            if (!rh.Visible || rh.Geometry == null) continue;
            switch (rh.Geometry)
            {
                case Brep brep:
                    result.AddRange(brep.DuplicateEdgeCurves());
                    break;
                case Extrusion ext:
                {
                    var brep = ext.ToBrep();
                    if (brep != null) result.AddRange(brep.DuplicateEdgeCurves());
                    break;
                }
                case Mesh mesh:
                {
                    var outlines = mesh.GetNakedEdges();
                    // A null result skips this object through the enclosing foreach.
                    if (outlines == null) continue;
                    foreach (var pl in outlines)
                        for (int s = 0; s < pl.SegmentCount; s++)
                            result.Add(new LineCurve(pl.SegmentAt(s)));
                    break;
                }
                case Curve curve:
                    // This is the document's own curve instance, not a copy.
                    result.Add(curve);
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds one boundary row and wires the target's spinner, slot and row references to the new
    /// controls. It runs for every target on each RebuildTargetList, replacing those references
    /// each time.
    /// </summary>
    private Control BuildTargetRow(ShadowTarget target)
    {
        var isSelected = ReferenceEquals(target, _selectedTarget);

        // No border - the whole Object group reads against the dialog's
        // FormBg. Click selects the row.
        var label = new Label
        {
            Text = target.Name,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Pointer,
            Font = isSelected ? SystemFonts.Bold(9) : SystemFonts.Default(9),
            TextColor = ZTheme.TextOff,
            Wrap = WrapMode.Word,
            Width = ObjectColW - 8,
        };
        label.ToolTip = "Click to show this boundary's Shadow Coverage\n" +
                        "in the HUD. Shift/Ctrl+click to multi-select.\n" +
                        "Double-click to rename. Right-click for more\n" +
                        "actions. Del key removes.";
        label.MouseDown += (_, e) =>
        {
            // A right-click goes to the context handler and returns before the selection is
            // touched.
            if (e.Buttons == MouseButtons.Alternate) { OnTargetRowMouseDown(target, e); return; }
            if (e.Buttons != MouseButtons.Primary) return;
            // Shift or Ctrl toggles membership. On the first such click the current selection is
            // added too, so the two rows become the multi-selection.
            if ((e.Modifiers & (Keys.Shift | Keys.Control)) != 0)
            {
                if (!_multiSel.Remove(target))
                {
                    if (_multiSel.Count == 0 && _selectedTarget != null && !ReferenceEquals(_selectedTarget, target))
                        _multiSel.Add(_selectedTarget);
                    _multiSel.Add(target);
                }
            }
            else
            {
                _multiSel.Clear();
            }
            // The clicked row always becomes the selected target, even when a modifier click has
            // just removed it from the multi-selection.
            _selectedTarget = target;
            _heatmapConduit.Refresh();
            UpdatePreview();
            RebuildTargetList();
        };
        label.MouseDoubleClick += (_, e) =>
        {
            if (e.Buttons == MouseButtons.Primary) DoRenameTarget(target);
        };

        var labelPanel = new Panel
        {
            Padding = new Padding(4, 2),
            Content = label,
            Width = ObjectColW,
            BackgroundColor = isSelected || _multiSel.Contains(target)
                ? ZTheme.RowSelBg
                : Colors.Transparent,
        };

        // Reorder grip handle at the row's left edge.
        Control gripHandle = TargetGripHandle(target);

        // Sample-grid density, 0 (coarsest) to 1 (finest).
        var density = new ZNumberField
        {
            MinValue = 0.0,
            MaxValue = 1.0,
            VisualMin = 0.0,
            VisualMax = 1.0,
            DecimalPlaces = 1,
            Increment = 0.1,
            Value = target.GridDensity,
            Width = DensityFieldW,
            ToolTip = "0 (coarsest) to 1 (finest) sample-grid\n" +
                      "density for this boundary, scaled to its\n" +
                      "own footprint area.",
        };
        density.ValueChanged += (_, _) => OnTargetDensityChanged(target, density);

        // World: orientation is auto-fit to this boundary's own plane.
        var worldIcon = RowIconBtn(DrawGlobeIcon,
            "World: this boundary's sample grid orientation\nis auto-fit to its own plane.",
            enabled: true, act: () => ResetTargetPlane(target),
            active: !target.UseManualPlane);

        // Pick: pick one edge - its direction becomes the boundary's
        // X axis.
        var pickIcon = RowIconBtn(DrawTargetIcon,
            "Pick: pick an edge - that edge becomes the\n" +
            "sample grid's X axis. Click again anytime to\n" +
            "re-pick a different edge.",
            enabled: true, act: () => PickGridPlaneLater(target),
            active: target.UseManualPlane);
        var orientationCtrl = PlanePairGroup(worldIcon, pickIcon);

        // History - count badge lives on the badge in the icon's corner.
        var histIcon = RowIconBtn(DrawHistoryIcon,
            target.History.Count > 0
                ? $"History ({target.History.Count} record{(target.History.Count == 1 ? "" : "s")})"
                : "No history yet",
            enabled: target.History.Count > 0,
            act: () => ShowHistoryDialog(target),
            badge: target.History.Count > 0 ? target.History.Count : null);

        // ▶ run compute for this boundary only.
        var playIcon = RowIconBtn(DrawPlayIcon,
            "Compute cumulative shadow-hours for this\n" +
            "boundary across the current Hour Range.",
            enabled: true, act: () => StartCompute(target));
        var computeIdleRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Items = { playIcon },
        };
        // Disabled and with an empty action; it only draws this target's progress.
        var spinnerIcon = RowIconBtn((g, r, c) => DrawTargetSpinner(target, g, r, c), "Computing...", enabled: false, act: () => { });
        // References kept on the target let SetTargetComputeSlotBusy swap the slot without a full
        // rebuild.
        target.SpinnerDrawable = spinnerIcon;
        var stopIcon = RowIconBtn(DrawStopIcon,
            "Stop this boundary's compute.",
            enabled: true, act: () => target.Cts?.Cancel());
        var computeBusyRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { spinnerIcon, stopIcon },
        };
        target.ComputeIdleRow = computeIdleRow;
        target.ComputeBusyRow = computeBusyRow;
        // Chosen from Computing, so a rebuild during a compute still shows the spinner and stop
        // button.
        var computeSlot = new Panel
        {
            Content = target.Computing ? computeBusyRow : computeIdleRow,
            Width = 50,
        };
        target.ComputeSlot = computeSlot;

        // Status - per-boundary result summary (avg shadow hours, and what
        // share of this boundary's points meet the current Min Sun Hours).
        var status = new Label
        {
            Text = target.ResultAvgShadowHours is { } avgH
                ? $"{avgH:F1}h avg / {target.ResultMeetsThresholdPct:F0}%"
                : "--",
            TextColor = ZTokens.HintColor,
            Font = ZTokens.HintFont,
            Wrap = WrapMode.None,
            TextAlignment = TextAlignment.Left,
            Width = StatusColW,
        };
        status.ToolTip = "Average shadowed hours across every sample\n" +
                         "point / % of points meeting Min Sun Hours.";

        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                gripHandle,
                new StackLayoutItem(labelPanel, VerticalAlignment.Stretch),
                new Panel { Content = status, Width = StatusColW },
                density,
                orientationCtrl,
                histIcon,
                computeSlot,
            },
        };
        // Keyed by target Id for the drag hit-test; RebuildTargetList clears the map first.
        _targetRowControls[target.Id] = row;
        return row;
    }

    // Prompt for a new boundary name and apply it (empty resets to the
    // "Boundary N" default). Refreshes the row label in place.
    private void DoRenameTarget(ShadowTarget target)
    {
        // Null means the prompt was cancelled; a blank or whitespace-only name clears the custom
        // name.
        var text = ZDialog.PromptRename(this, "Rename Boundary", target.Name);
        if (text == null) return;  // cancelled
        target.CustomName = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        SaveBoundarySession();
        RebuildTargetList();
    }

    // Single-pixel boundary line between target rows - while a row is
    // dragged over this boundary it grows thick and blackish so the user
    // sees exactly where the row will land.
    private StackLayoutItem TargetBoundaryHairline(Guid beforeId)
    {
        // Keyed by the Id of the row below. The trailing hairline uses Guid.Empty.
        var p = new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor };
        _targetBoundaryHairlines[beforeId] = p;
        return new StackLayoutItem(p, HorizontalAlignment.Stretch);
    }

    // Thin + light-gray again (after a boundary highlight ends).
    private static void UnhighlightTargetBoundary(Panel p)
    {
        p.Height = 1;
        p.BackgroundColor = ZTheme.TableLineColor;
    }

    // Thick + black (passes over this boundary while a row is dragged).
    private static void HighlightTargetBoundary(Panel p)
    {
        p.Height = 3;
        p.BackgroundColor = Color.FromArgb(ZTokens.Ink.R, ZTokens.Ink.G, ZTokens.Ink.B, 255);
    }

    // 6-dot grip handle at each row's left edge - drag it to reorder
    // the boundary rows.
    private Control TargetGripHandle(ShadowTarget target)
    {
        var h = new Drawable { Width = RowIconBtnSize, Height = RowIconBtnSize ,ToolTip = "Drag to reorder" };
        var hover = false;
        const float GripInset = 4f;
        h.Paint += (s, e) =>
        {
            if (hover)
            {
                using var hp = TargetGripRoundedRect(new RectangleF(1f, 1f, h.Width - 2, h.Height - 2), 1f);
                e.Graphics.FillPath(ZTheme.HoverBg, hp);
            }
            TargetDrawGrip(e.Graphics, new RectangleF(GripInset, GripInset, RowIconGlyphSize, RowIconGlyphSize), hover ? Colors.White : ZTheme.TextDisabled);
        };
        h.MouseEnter += (s, e) => { hover = true; h.Invalidate(); };
        h.MouseLeave += (_, _) => { hover = false; h.Invalidate(); };
        // Only the primary button starts a drag; the drag state is the stored Id, not mouse
        // capture.
        h.MouseDown += (s, e) =>
        {
            if (e.Buttons != MouseButtons.Primary) return;
            _dragTargetId = target.Id;
            e.Handled = true;
        };
        h.MouseMove += (s, e) =>
        {
            if (_dragTargetId is null) return;
            h.Cursor = Cursors.Move;
            var sy = h.PointToScreen(e.Location).Y;
            SetTargetDragBoundary(ComputeTargetDropBoundary(sy));
        };
        h.MouseUp += (s, e) =>
        {
            // Drag state and highlight are cleared before the commit. Dropping a row onto its own
            // upper boundary does nothing.
            if (_dragTargetId is not { } id) return;
            _dragTargetId = null;
            var sy = h.PointToScreen(e.Location).Y;
            var (overZone, beforeId) = ComputeTargetDropBoundary(sy);
            SetTargetDragBoundary((false, null));
            if (overZone && beforeId != id) CommitTargetReorder(id, beforeId);
            e.Handled = true;
        };
        return h;
    }

    // Rounded-rect path for the grip's hover background.
    private static GraphicsPath TargetGripRoundedRect(RectangleF r, float radius)
    {
        var p = new GraphicsPath();
        // Four quarter-arcs, clockwise from the top-left corner. Each arc box is radius*2 square.
        p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
        p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        p.CloseFigure();
        return p;
    }

    // 2-col x 3-row grip of small 2.8px dots so the row reads delicate,
    // not bold.
    private static void TargetDrawGrip(Graphics g, RectangleF r, Color ink)
    {
        // Dots sit at 35%/65% of the width and 20/50/80% of the height. On a 10x10 rect at 0,0 the
        // centres are x 3.5 and 6.5, y 2, 5 and 8.
        float[] xs = { r.X + r.Width * 0.35f, r.X + r.Width * 0.65f };
        float[] ys = { r.Y + r.Height * 0.2f, r.Y + r.Height * 0.5f, r.Y + r.Height * 0.8f };
        foreach (var gx in xs)
            foreach (var gy in ys)
                g.FillEllipse(ink, gx - 1.4f, gy - 1.4f, 2.8f, 2.8f);
    }

    // Hit-test a screen Y against every row. Returns the Id of the row under
    // the cursor, or null if none.
    private static Guid? HitTestTargetRow(Dictionary<Guid, Control> rows, float screenY)
    {
        // Only Y is tested. The half-open span means a Y on the shared edge of two rows matches
        // just the lower one.
        foreach (var (id, ctrl) in rows)
        {
            var origin = ctrl.PointToScreen(PointF.Empty);
            if (screenY >= origin.Y && screenY < origin.Y + ctrl.Height) return id;
        }
        return null;
    }

    // Which boundary a dragged row would land before, based on its current
    // screen Y. (overZone: false, beforeId: null) = not over the list at all.
    private (bool overZone, Guid? beforeId) ComputeTargetDropBoundary(float screenY)
    {
        // In the upper half of a row the drop lands before that row; in the lower half it lands
        // before the next row, or Guid.Empty past the last. A Y outside every row still counts as
        // over the zone when targets exist, with null meaning append.
        var hit = HitTestTargetRow(_targetRowControls, screenY);
        if (hit is { } hitId && _targetRowControls.TryGetValue(hitId, out var hitCtrl))
        {
            var origin = hitCtrl.PointToScreen(PointF.Empty);
            var pastCentre = screenY >= origin.Y + hitCtrl.Height / 2f;
            var curIdx = _targets.FindIndex(t => t.Id == hitId);
            if (!pastCentre)
                return (true, hitId);
            return (true, curIdx + 1 < _targets.Count ? _targets[curIdx + 1].Id : Guid.Empty);
        }
        if (_targets.Count > 0) return (true, null);
        return (false, null);
    }

    private void SetTargetDragBoundary((bool OverZone, Guid? Id) t)
    {
        // Nothing changes if the highlighted boundary is the same, so repeated MouseMove events do
        // not repaint.
        if (_dragOverTargetBoundarySet && t.OverZone
            && t.Id == _dragOverTargetBoundaryKey)
            return;
        // A null key maps to Guid.Empty, so both null and Guid.Empty highlight the trailing
        // hairline, consistent with append.
        if (_dragOverTargetBoundarySet
            && _targetBoundaryHairlines.TryGetValue(_dragOverTargetBoundaryKey ?? Guid.Empty, out var prev))
            UnhighlightTargetBoundary(prev);
        _dragOverTargetBoundarySet = t.OverZone;
        _dragOverTargetBoundaryKey = t.Id;
        if (t.OverZone
            && _targetBoundaryHairlines.TryGetValue(t.Id ?? Guid.Empty, out var next))
            HighlightTargetBoundary(next);
    }

    // Move the dragged boundary row so it sits before targetId (null or
    // Guid.Empty = append at the end).
    private void CommitTargetReorder(Guid sourceId, Guid? targetId)
    {
        // The source is removed before the destination is looked up, so dst indexes the list
        // without it. An unknown target Id falls back to append.
        var src = _targets.FindIndex(t => t.Id == sourceId);
        if (src < 0) return;
        var moving = _targets[src];
        _targets.RemoveAt(src);
        int dst = targetId is Guid tid && tid != Guid.Empty
            ? _targets.FindIndex(t => t.Id == tid)
            : _targets.Count;
        if (dst < 0) dst = _targets.Count;
        _targets.Insert(dst, moving);
        // Index is renumbered to match list order before the session is saved.
        for (int i = 0; i < _targets.Count; i++) _targets[i].Index = i;
        SaveBoundarySession();
        RebuildTargetList();
    }

    // Flip the boundary list alphabetically.
    private void SortTargetsByName()
    {
        // Each call flips the direction, then sorts case-insensitively by display name.
        _targetSortDescending = !_targetSortDescending;
        var sorted = _targetSortDescending
            ? _targets.OrderByDescending(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList()
            : _targets.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _targets.Clear();
        _targets.AddRange(sorted);
        for (int i = 0; i < _targets.Count; i++) _targets[i].Index = i;
        SaveBoundarySession();
        RebuildTargetList();
    }

    // Thin accent rule under the titlebar-row control buttons.
    private static StackLayoutItem HeaderDivider()
    {
        var line = new Panel { Height = 1, BackgroundColor = ZTheme.GroupBorder };
        return new StackLayoutItem(line, HorizontalAlignment.Stretch);
    }

    // Rebuild every boundary row (with the hairlines between them) and
    // sync the global compute slot with whether any boundary is computing.
    private void RebuildTargetList()
    {
        // The list control may not exist yet during construction.
        if (_targetList == null) return;
        _targetList.Items.Clear();
        _targetRowControls.Clear();
        _targetBoundaryHairlines.Clear();
        for (int i = 0; i < _targets.Count; i++)
        {
            var upper = TargetBoundaryHairline(_targets[i].Id);
            // The topmost hairline takes the header line colour instead of the table line colour.
            if (i == 0 && upper.Control is Panel p)
                p.BackgroundColor = ZTheme.HeaderLineColor;
            _targetList.Items.Add(upper);
            _targetList.Items.Add(new StackLayoutItem(BuildTargetRow(_targets[i]), HorizontalAlignment.Stretch));
        }
        // The trailing hairline is the append drop boundary and is added only when there are rows.
        if (_targets.Count > 0)
            _targetList.Items.Add(TargetBoundaryHairline(Guid.Empty));
        if (_globalComputeSlot != null)
            _globalComputeSlot.Content = _targets.Any(t => t.Computing)
                ? _globalComputeBusyIcon
                : _globalComputeIdleIcon;
    }

    // Swap a row's Compute slot between its ▶ (idle) and spinner + ⏹
    // sibling (busy).
    private static void SetTargetComputeSlotBusy(ShadowTarget target, bool busy)
    {
        // Null until BuildTargetRow has run for this target.
        if (target.ComputeSlot == null) return;
        target.ComputeSlot.Content = busy ? target.ComputeBusyRow : target.ComputeIdleRow;
        if (busy) target.SpinnerDrawable?.Invalidate();
    }

    // Kick off a full-grid compute for one boundary. A no-op if this
    // boundary has nothing valid to sample, or if it is already computing.
    private void StartCompute(ShadowTarget target)
    {
        if (target.Computing) return;

        var built = BuildBoundarySamples(target);
        // A missing build or a mesh without vertices stops here, before any busy state is set.
        if (built is not { } b || b.mesh.Vertices.Count == 0)
        {
            RhinoApp.WriteLine($"zAnalyzeShadow: {target.Name} has no usable sample points - check the boundary curve.");
            return;
        }
        var (plane, mesh, occluders) = b;
        // The date follows the current document date - PreviewDate() is
        // recomputed fresh here. Frequency supplies the step size.
        var date = PreviewDate();
        // Math.Max guards the -1 Eto reports when nothing is selected.
        var stepHours = FrequencyItems[Math.Max(0, _frequency.SelectedIndex)].hours;
        // Every step uses the same date; only the hour varies.
        var steps = HourSteps().Select(h => (When: date, Hour: h, StepHours: stepHours)).ToList();
        if (steps.Count == 0)
        {
            RhinoApp.WriteLine("zAnalyzeShadow: Hour Range is empty - nothing to compute.");
            return;
        }
        var tolerance = _doc.ModelAbsoluteTolerance;
        Func<DateTime, Vector3d> resolveSun = when => ResolveSunVector(when, out _);

        // Busy state is set and the row rebuilt before the task starts, so the spinner is visible
        // during the first steps.
        target.Computing = true;
        target.ProgressPercent = 0;
        SetTargetComputeSlotBusy(target, true);
        RebuildTargetList();

        target.Cts = new System.Threading.CancellationTokenSource();
        var ct = target.Cts.Token;
        // Progress<T> posts to the context captured at creation, so the spinner is invalidated off
        // the worker thread.
        var progress = new Progress<int>(p =>
        {
            target.ProgressPercent = Math.Clamp(p, 0, 100);
            target.SpinnerDrawable?.Invalidate();
        });

        // The continuation runs on cancel, fault and success alike, and marshals back to the UI
        // loop before touching controls.
        Task.Run(() => ComputeShadowHoursWork(plane, mesh, occluders, tolerance, steps, resolveSun, ct, progress), ct)
            .ContinueWith(t => Application.Instance.AsyncInvoke(() =>
            {
                target.Computing = false;
                SetTargetComputeSlotBusy(target, false);
                // A cancelled run keeps the previous results and records no history.
                if (t.IsCanceled)
                {
                    RebuildTargetList();
                    return;
                }
                if (t.IsFaulted)
                {
                    RhinoApp.WriteLine($"zAnalyzeShadow: {target.Name} compute failed - " +
                                       $"{t.Exception?.InnerException?.Message}");
                    RebuildTargetList();
                    return;
                }

                // Read only after the fault and cancel checks, because Result would rethrow there.
                var pointHours = t.Result;
                target.ResultPointHours = pointHours;
                // Avg shadow hours across every point of this boundary.
                target.ResultAvgShadowHours = pointHours.Length > 0 ? pointHours.Average() : 0.0;
                // % Threshold: share of THIS boundary's points meeting the
                // Min Sun Hours threshold.
                var hourRangeSpan = steps.Count * stepHours;
                target.ResultHourRangeSpan = hourRangeSpan;
                var minSun = _minSunHours.Value;
                // Sun hours are the span minus shadow hours. Example: 11 steps of 1h give a span
                // of 11, so a point with 7.5 shadow hours has 3.5 sun hours and meets a 3h
                // minimum. The 1e-9 keeps exact ties counted.
                var meetingCount = pointHours.Count(h => hourRangeSpan - h >= minSun - 1e-9);
                target.ResultMeetsThresholdPct = pointHours.Length > 0 ? 100.0 * meetingCount / pointHours.Length : 0.0;

                // A finished compute takes the selection, even if another row was selected while
                // it ran.
                _selectedTarget = target;
                // Auto-show the Shadow Coverage HUD on a result.
                if (_chkShowMapResult.Checked != true)
                {
                    _chkShowMapResult.Checked = true;
                    _heatmapConduit.ShowMapResult = true;
                }
                // History is recorded only for successful runs.
                RecordHistoryEntry(target, date, _hourRange.LoValue, _hourRange.HiValue);
                RebuildTargetList();
                _heatmapConduit.Refresh();
                UpdatePreview();
            }));
    }

    // Start a compute for every boundary.
    private void StartComputeAll()
    {
        // Every boundary at once - each task still checks its own Computing
        // flag internally (StartCompute's guard), so re-firing this or a
        // per-boundary play icon mid-pass is a no-op for rows already busy.
        foreach (var target in _targets)
            StartCompute(target);
    }

    // Maps the Grid Density 0-1 slider (0=coarsest, 1=finest) to sample
    // points per unit area on a log scale.
    private static double GridDensityToPointsPerUnitArea(double slider01)
    {
        // Log-scaled: 0.002 -> 20 (0.002 * 10000^slider01).
        slider01 = Math.Clamp(slider01, 0.0, 1.0);
        // Examples: 0 gives 0.002, 0.5 gives 0.2, 1 gives 20 points per unit area.
        return 0.002 * Math.Pow(10000.0, slider01);
    }
}
