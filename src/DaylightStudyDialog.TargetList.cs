/*
 * Builds and manages the dialog's list of analysis targets: the global controls row, the column
 * headers, one row per target with hairline panels between rows, drag-to-reorder through a grip
 * handle, sorting by name, EPW loading and the sample-grid preview meshes. RebuildTargetList is
 * the hub that most edits end in; it recreates every row and hairline from _targets. Each hairline
 * is registered in _targetBoundaryHairlines under the Id of the target below it, and the one after
 * the last row is registered under Guid.Empty. A drag sets _dragTargetId on MouseDown, highlights
 * the nearest hairline on MouseMove, then reorders _targets, renumbers Index and rebuilds on
 * MouseUp. Grid previews flow from BuildGridPlaneAndMesh through NudgeMeshOffSurface into
 * _gridPreviewByTarget, whose non-null meshes are handed to _wireHide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;

namespace BrabeVik
{
    public partial class DaylightStudyDialog : Form
    {
        /// <summary>
        /// A null result from PromptRename means the user cancelled, so nothing changes. A blank or
        /// whitespace answer sets CustomName to null, and any other answer is stored trimmed. Stats
        /// are refreshed only when the renamed target is the selected one; the count passed is the
        /// length of ResultVertexPct, or 0 when there are no results.
        /// </summary>
        private void DoRenameTarget(AnalysisTarget target)
        {
            var newName = ZDialog.PromptRename(this, "Rename Object", target.Name);
            if (newName == null)
                return;
            target.CustomName = string.IsNullOrWhiteSpace(newName) ? null : newName.Trim();
            RebuildTargetList();
            if (ReferenceEquals(target, _selectedTarget))
                UpdateStats(target.ResultVertexPct?.Length ?? 0);
        }

        /// <summary>
        /// Resting colour of the hairlines, which UnhighlightTargetBoundary restores after a drag.
        /// </summary>
        private static Color TargetHairlineColor => ZTheme.TableLineColor;

        /// <summary>
        /// A 1-pixel strip in the group-border colour, stretched across the width and not expanded
        /// vertically.
        /// </summary>
        private static StackLayoutItem HeaderDivider()
        {
            var panel = new Panel { Height = 1, BackgroundColor = ZTheme.GroupBorder };
            return new StackLayoutItem(panel, HorizontalAlignment.Stretch, false);
        }

        /// <summary>
        /// Records the panel under beforeId so the drag code can find the boundary above that
        /// target. A later call with the same id replaces the entry.
        /// </summary>
        private StackLayoutItem TargetBoundaryHairline(Guid beforeId)
        {
            var panel = new Panel
            {
                Height = 1,
                BackgroundColor = TargetHairlineColor
            };
            _targetBoundaryHairlines[beforeId] = panel;
            return new StackLayoutItem(panel, HorizontalAlignment.Stretch, false);
        }

        /// <summary>
        /// Returns a boundary to its 1-pixel resting look.
        /// </summary>
        private static void UnhighlightTargetBoundary(Panel p)
        {
            p.Height = 1;
            p.BackgroundColor = TargetHairlineColor;
        }

        /// <summary>
        /// Marks the drop position by thickening the line to TargetDragBoundaryHeight and drawing
        /// it in the drag colour.
        /// </summary>
        private static void HighlightTargetBoundary(Panel p)
        {
            p.Height = TargetDragBoundaryHeight;
            p.BackgroundColor = TargetDragBoundaryColor;
        }

        /// <summary>
        /// Ink's red, green and blue with a full alpha of 255.
        /// </summary>
        private static Color TargetDragBoundaryColor
            => Color.FromArgb(ZTokens.Ink.R, ZTokens.Ink.G, ZTokens.Ink.B, 255);

        /// <summary>
        /// Every row gets its own grip Drawable. The drag source in _dragTargetId is shared dialog
        /// state. Pointer positions are converted to screen coordinates so they can be compared
        /// with any row, not only the row that owns this grip.
        /// </summary>
        private Control TargetGripHandle(AnalysisTarget target)
        {
            var drawable = new Drawable
            {
                Width = RowIconBtnSize,
                Height = RowIconBtnSize,
                ToolTip = "Drag to reorder"
            };

            // Local to each grip and captured by its handlers, so hovering one grip never repaints
            // another.
            bool hover = false;

            drawable.Paint += (s, e) =>
            {
                if (hover)
                {
                    // Hover background inset 1 pixel on every side, with a corner radius of 1.
                    using var path = TargetGripRoundedRect(
                        new RectangleF(1f, 1f, drawable.Width - 2, drawable.Height - 2), 1f);
                    e.Graphics.FillPath(ZTheme.HoverBg, path);
                }
                // The dots are drawn in a fixed 16×16 box offset by 4. They are white on hover and
                // in the disabled text colour otherwise.
                TargetDrawGrip(e.Graphics, new RectangleF(4f, 4f, 16f, 16f),
                    hover ? Colors.White : ZTheme.TextDisabled);
            };

            drawable.MouseEnter += (_, _) => { hover = true; drawable.Invalidate(); };
            drawable.MouseLeave += (_, _) => { hover = false; drawable.Invalidate(); };

            drawable.MouseDown += (_, e) =>
            {
                // Only the primary button starts a drag. Other buttons leave the event unhandled.
                if (e.Buttons != MouseButtons.Primary) return;
                _dragTargetId = target.Id;
                e.Handled = true;
            };

            drawable.MouseMove += (_, e) =>
            {
                // Moves without an active drag are ignored. During a drag, each move recomputes
                // the boundary and updates the highlight.
                if (_dragTargetId == null) return;
                drawable.Cursor = Cursors.Move;
                var screen = drawable.PointToScreen(e.Location);
                var bound = ComputeTargetDropBoundary(screen.Y);
                SetTargetDragBoundary(bound);
            };

            drawable.MouseUp += (_, e) =>
            {
                if (_dragTargetId == null) return;
                var srcId = _dragTargetId.Value;
                // The drag id is cleared before the drop is processed, so a repeated MouseUp does
                // nothing.
                _dragTargetId = null;
                var screen = drawable.PointToScreen(e.Location);
                var (valid, beforeId) = ComputeTargetDropBoundary(screen.Y);
                // Clears the highlight whatever the outcome. A drop whose boundary is the source's
                // own upper edge is skipped because it would not change the order.
                SetTargetDragBoundary((false, null));
                if (valid && beforeId != srcId)
                    CommitTargetReorder(srcId, beforeId);
                e.Handled = true;
            };

            return drawable;
        }

        /// <summary>
        /// Four 90° arcs, clockwise from the top-left corner. Each arc sits in a square of side
        /// 2·radius in one corner, and CloseFigure joins them with straight edges.
        /// </summary>
        private static GraphicsPath TargetGripRoundedRect(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
            p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
            p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// A 2×3 dot pattern at 35% and 65% of the width and 20%, 50% and 80% of the height, each
        /// dot 2.8 across. For the box (4,4,16,16) the centres are x 9.6 and 14.4, y 7.2, 12 and
        /// 16.8.
        /// </summary>
        private static void TargetDrawGrip(Graphics g, RectangleF r, Color ink)
        {
            float[] xs = { r.X + r.Width * 0.35f, r.X + r.Width * 0.65f };
            float[] ys = { r.Y + r.Height * 0.2f, r.Y + r.Height * 0.5f, r.Y + r.Height * 0.8f };
            foreach (float x in xs)
                foreach (float y in ys)
                    g.FillEllipse(ink, x - 1.4f, y - 1.4f, 2.8f, 2.8f);
        }

        /// <summary>
        /// Linear scan that returns the first row whose screen span [top, top+height) contains
        /// screenY. It returns null when the pointer is over a hairline, above or below the list,
        /// or when rows is empty.
        /// </summary>
        private static Guid? HitTestTargetRow(Dictionary<Guid, Control> rows, float screenY)
        {
            foreach (var (id, ctrl) in rows)
            {
                var pt = ctrl.PointToScreen(PointF.Empty);
                if (screenY >= pt.Y && screenY < pt.Y + ctrl.Height)
                    return id;
            }
            return null;
        }

        /// <summary>
        /// Pointer in the upper half of a row means "drop before this row". In the lower half it
        /// means "drop before the next target", or Guid.Empty (the end) on the last row. For a row
        /// at top 100 with height 30, y=110 gives the row's own id and y=120 gives the next id.
        /// When the pointer is off every row, a non-empty list reports (true, null), which counts
        /// as dropping at the end.
        /// </summary>
        private (bool valid, Guid? beforeId) ComputeTargetDropBoundary(float screenY)
        {
            var hit = HitTestTargetRow(_targetRowControls, screenY);
            if (hit.HasValue && _targetRowControls.TryGetValue(hit.Value, out var ctrl))
            {
                var pt = ctrl.PointToScreen(PointF.Empty);
                bool upper = screenY < pt.Y + ctrl.Height / 2f;
                int idx = _targets.FindIndex(t => t.Id == hit.Value);
                if (upper)
                    return (true, hit.Value);
                else
                    return (true, idx + 1 < _targets.Count ? _targets[idx + 1].Id : Guid.Empty);
            }
            return _targets.Count > 0 ? (true, null) : (false, null);
        }

        /// <summary>
        /// The early return skips the repaint when the same valid boundary is already highlighted.
        /// Otherwise the old highlight is removed and the new one stored and highlighted. A null
        /// key maps to Guid.Empty, so "off the rows" lights the trailing hairline. Passing (false,
        /// null) only clears.
        /// </summary>
        private void SetTargetDragBoundary((bool valid, Guid? beforeId) target)
        {
            if (_dragOverTargetBoundarySet && target.valid
                && target.beforeId == _dragOverTargetBoundaryKey)
                return;

            if (_dragOverTargetBoundarySet
                && _targetBoundaryHairlines.TryGetValue(
                    _dragOverTargetBoundaryKey ?? Guid.Empty, out var oldP))
                UnhighlightTargetBoundary(oldP);

            _dragOverTargetBoundarySet = target.valid;
            _dragOverTargetBoundaryKey = target.beforeId;

            if (target.valid
                && _targetBoundaryHairlines.TryGetValue(
                    target.beforeId ?? Guid.Empty, out var newP))
                HighlightTargetBoundary(newP);
        }

        /// <summary>
        /// The source is removed first and the destination is looked up in the shortened list, so
        /// the source lands directly before targetId. For example, moving A before D in [A,B,C,D]
        /// gives [B,C,D], D at index 2, then [B,C,A,D]. A null, empty or unknown targetId appends
        /// at the end. An unknown source changes nothing.
        /// </summary>
        private void CommitTargetReorder(Guid sourceId, Guid? targetId)
        {
            int srcIdx = _targets.FindIndex(t => t.Id == sourceId);
            if (srcIdx < 0) return;
            var src = _targets[srcIdx];
            _targets.RemoveAt(srcIdx);

            int targetIdx =
                targetId != null && targetId != Guid.Empty
                    ? _targets.FindIndex(t => t.Id == targetId.Value)
                    : _targets.Count;
            if (targetIdx < 0) targetIdx = _targets.Count;

            _targets.Insert(targetIdx, src);

            // Index is renumbered 0..n-1 so it matches list order after the move.
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Index = i;

            RebuildTargetList();
        }

        /// <summary>
        /// The text is upper-cased and truncated to the column width minus the 4-pixel left indent
        /// when left-aligned. Centred headers use the full width.
        /// </summary>
        private static Control TargetColHeader(string s, int w, bool left = false)
        {
            var font = ZTokens.TableHeaderFont;
            int indent = left ? 4 : 0;
            var label = ZTokens.TruncateToWidth(font, s.ToUpperInvariant(), w - indent);
            var panel = new Panel { Width = w };
            if (left)
                panel.Padding = new Padding(4, 0, 0, 0);
            panel.Content = new Label
            {
                Text = label,
                Width = w,
                Font = font,
                TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
                TextColor = ZTokens.HintColor,
                Wrap = WrapMode.None,
                VerticalAlignment = VerticalAlignment.Center
            };
            return panel;
        }

        /// <summary>
        /// A left-aligned header like TargetColHeader whose primary click re-sorts the list by
        /// name.
        /// </summary>
        private Control TargetSortableColHeader(string s, int w)
        {
            var font = ZTokens.TableHeaderFont;
            var label = ZTokens.TruncateToWidth(font, s.ToUpperInvariant(), w - 4);
            var lf = new Label
            {
                Text = label,
                Width = w,
                Font = font,
                TextAlignment = TextAlignment.Left,
                TextColor = ZTokens.HintColor,
                Wrap = WrapMode.None,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Pointer,
                ToolTip = "Sort by object name (click again to reverse)"
            };
            lf.MouseDown += (sn, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    SortTargetsByName();
                    e.Handled = true;
                }
            };
            var panel = new Panel { Width = w, Padding = new Padding(4, 0, 0, 0) };
            panel.Content = lf;
            return panel;
        }

        /// <summary>
        /// The direction flips before sorting, so each click reverses the previous one. The
        /// comparison is ordinal and ignores case. OrderBy is stable, so equal names keep their
        /// current relative order. Index is then renumbered to match.
        /// </summary>
        private void SortTargetsByName()
        {
            _targetSortDescending = !_targetSortDescending;
            var sorted = _targetSortDescending
                ? _targets.OrderByDescending(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : _targets.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _targets.Clear();
            _targets.AddRange(sorted);
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Index = i;
            RebuildTargetList();
        }

        /// <summary>
        /// Global row: reset every plane to World, pick one shared plane, clear every history, and
        /// compute or stop all. The plane pick and AddObjects run through AsyncInvoke so the
        /// viewport interaction starts after the click handler returns.
        /// </summary>
        private Control BuildGlobalControlsRow()
        {
            var gridWorldBtn = RowIconBtn(DrawGlobeIcon,
                "Set EVERY object's grid plane to World (auto-fit to its own vertices).", true, () =>
                {
                    // Each RebuildGridPreview call also rebuilds the list and redraws, so this
                    // loop repaints once per target before the final rebuild.
                    foreach (var t in _targets)
                    {
                        t.UseManualPlane = false;
                        RebuildGridPreview(t);
                    }

                    RebuildTargetList();
                });
            var planeBtn = RowIconBtn(DrawTargetIcon,
                "Pick ONE edge — every object's grid plane is set to that SAME plane (shared X axis/origin), not picked per-object.", true,
                () => Application.Instance.AsyncInvoke(() => PickGridPlaneForAllTargets()));
            var planePair = PlanePairGroup(gridWorldBtn, planeBtn);

            var clearHistBtn = RowIconBtn(DrawHistoryIcon, "Clear every object's compute history.", true, () =>
            {
                const string title = "Analyze Daylight";
                // Needs an explicit Yes, and No is the default button. Each cleared history is
                // written back with SaveResultToObject.
                if (MessageBox.Show(this, "Clear compute history for every object? This cannot be undone.", title,
                        MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.No) != DialogResult.Yes)
                    return;
                foreach (var t in _targets)
                {
                    t.History.Clear();
                    SaveResultToObject(t);
                }

                RebuildTargetList();
            });

            var playBtn = RowIconBtn(DrawPlayIcon, "Compute annual sDA/ASE/UDI for every object.", true, () => StartComputeAll());
            var stopAllBtn = RowIconBtn((g, rect, ink) =>
            {
                // Stop glyph: a filled square spanning the middle 56% of the icon, with 22%
                // margins on every side.
                var r = new RectangleF(rect.X + rect.Width * 0.22f, rect.Y + rect.Height * 0.22f, rect.Width * 0.56f, rect.Height * 0.56f);
                g.FillRectangle(ink, r);
            }, "Stop every object's in-progress compute.", true, () =>
            {
                // Targets without a cancellation source are skipped.
                foreach (var t in _targets)
                    t.Cts?.Cancel();
            });

            // Play and stop share one slot. Both controls are kept so RebuildTargetList can show
            // stop while any target is computing.
            _globalComputeSlot = new Panel { Content = playBtn };
            _globalComputeIdleIcon = playBtn;
            _globalComputeBusyIcon = stopAllBtn;

            // Spacer and column widths mirror BuildTargetColumnHeaderRow so the global controls
            // sit under their headers.
            var rowLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Panel { Width = RowIconBtnSize },
                    AddObjectRow(),
                    new Panel { Width = StatusColW },
                    _globalDensity,
                    planePair,
                    clearHistBtn,
                    _globalComputeSlot
                }
            };
            return new Panel { Content = rowLayout };
        }

        private Control BuildTargetColumnHeaderRow()
        {
            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Panel { Width = RowIconBtnSize },
                    TargetSortableColHeader("Object", ObjectColW),
                    new Panel { Width = StatusColW },
                    TargetColHeader("Dens.", 36, false),
                    TargetColHeader("Plane", 50, false),
                    TargetColHeader("History", RowIconBtnSize, false),
                    TargetColHeader("Compute", 55, false),
                }
            };
            return layout;
        }

        /// <summary>
        /// A click with any mouse button defers AddObjects through AsyncInvoke so picking starts
        /// after the event returns.
        /// </summary>
        private Control AddObjectRow()
        {
            var label = new Label
            {
                Text = "+  Add Object",
                TextColor = ZTokens.HintColor,
                VerticalAlignment = VerticalAlignment.Center,
                Height = RowIconBtnSize
            };

            var panel = new Panel { Width = ObjectColW, Padding = new Padding(4, 0, 0, 0), Content = label };

            label.MouseDown += (s, e) =>
            {
                Application.Instance.AsyncInvoke(() => AddObjects());
                e.Handled = true;
            };

            return panel;
        }

        private void RebuildTargetList()
        {
            // Does nothing until the list control exists.
            if (_targetList == null) return;

            // Keeps the selection if it is still in the list and otherwise falls back to the first
            // target. With an empty list the previous selection is left as it is.
            if (_selectedTarget == null || !_targets.Contains(_selectedTarget))
            {
                if (_targets.Count > 0)
                    _selectedTarget = _targets[0];
            }

            _targetList.Items.Clear();
            _targetRowControls.Clear();
            // Row and hairline lookups are cleared so the drag code cannot reach controls from the
            // previous build.
            _targetBoundaryHairlines.Clear();

            for (int i = 0; i < _targets.Count; i++)
            {
                // Each row is preceded by a hairline keyed to its own id. The top hairline takes
                // the header line colour instead.
                var boundaryHairline = TargetBoundaryHairline(_targets[i].Id);
                if (i == 0 && boundaryHairline.Control is Panel firstPanel)
                    firstPanel.BackgroundColor = ZTheme.HeaderLineColor;
                _targetList.Items.Add(boundaryHairline);
                _targetList.Items.Add(new StackLayoutItem(BuildTargetRow(_targets[i]), HorizontalAlignment.Stretch, false));
            }

            // The trailing hairline keyed Guid.Empty is the drop marker for "after the last row".
            if (_targets.Count > 0)
                _targetList.Items.Add(TargetBoundaryHairline(Guid.Empty));

            if (_targets.Count == 0)
            {
                _targetList.Items.Add(new Label
                {
                    Text = "(no objects added yet — click + Add Object above)",
                    TextColor = ZTokens.HintColor,
                    Font = ZTokens.HintFont,
                    Wrap = WrapMode.Word,
                    Width = 263
                });
            }

            // Swaps the global slot only after BuildGlobalControlsRow has created it.
            if (_globalComputeSlot != null && _globalComputeIdleIcon != null && _globalComputeBusyIcon != null)
                _globalComputeSlot.Content = _targets.Any(t => t.Computing) ? _globalComputeBusyIcon : _globalComputeIdleIcon;

            UpdateOccluderCountLabel();
        }

        private void TryLoadEpw(string path)
        {
            // On success the path is kept for the label tooltip and the "epw" status is cleared.
            // On failure _epw becomes null and the error is shown under the same "epw" key.
            try
            {
                _epw = ZEpwFile.Load(path);
                _epwPath = path;
                UpdateEpwLabel();
                ClearStatus("epw");
            }
            catch (Exception ex)
            {
                _epw = null;
                SetStatus("epw", "Failed to load EPW file: " + ex.Message, true);
            }
        }

        private void UpdateEpwLabel()
        {
            // The city and coordinates to two decimals, with the file path as a tooltip only when
            // a file is loaded.
            _epwLabel.Text = _epw != null
                ? $"{_epw.City}  ({_epw.Latitude:F2}, {_epw.Longitude:F2})"
                : "(no EPW file selected)";
            _epwLabel.ToolTip = _epw != null ? _epwPath : "";
        }

        /// <summary>
        /// Returns null with a count of 0 when the target splits into no breps or meshes. A manual
        /// plane is used only when UseManualPlane is set and ManualPlane has a value. Otherwise a
        /// plane is fitted to every brep and mesh vertex, and fewer than 3 points fall back to
        /// WorldXY.
        /// </summary>
        private Mesh BuildGridPlaneAndMesh(AnalysisTarget target, out int actualPointCount)
        {
            actualPointCount = 0;

            var breps = new List<Brep>();
            var meshes = new List<Mesh>();
            ZElevationEngine.SplitGeom(new List<GeometryBase> { target.Geo }, breps, meshes);
            if (breps.Count == 0 && meshes.Count == 0)
                return null;

            Plane gridPlane;
            if (target.UseManualPlane && target.ManualPlane.HasValue)
            {
                gridPlane = target.ManualPlane.Value;
            }
            else
            {
                var pts = new List<Point3d>();
                foreach (var b in breps)
                    foreach (var v in b.Vertices)
                        pts.Add(v.Location);
                foreach (var m in meshes)
                    foreach (var vtx in m.Vertices)
                        pts.Add(new Point3d(vtx));

                gridPlane = Plane.WorldXY;
                if (pts.Count >= 3)
                    Plane.FitPlaneToPoints(pts, out gridPlane);
                // A downward normal is flipped by negating the Y axis. Z follows X×Y, so it turns
                // upward while the origin and X axis stay the same.
                if (gridPlane.ZAxis.Z < 0)
                    gridPlane = new Plane(gridPlane.Origin, gridPlane.XAxis, -gridPlane.YAxis);
            }

            // Grid density is converted to points per unit area and passed with the model
            // tolerance to the grid builder.
            double ptsPerUnitArea = GridDensityToPointsPerUnitArea(target.GridDensity);
            return ZDaylightEngine.BuildSampleGridMesh(breps, meshes, gridPlane, ptsPerUnitArea, _doc.ModelAbsoluteTolerance, out actualPointCount);
        }

        /// <summary>
        /// Moves each vertex outward along its normal by one inch in model units (0.0254 in metres,
        /// 25.4 in millimetres). The mesh is changed in place.
        /// </summary>
        private void NudgeMeshOffSurface(Mesh mesh)
        {
            double up = RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem);
            // Only indices that have both a vertex and a normal are moved. Invalid or zero normals
            // are skipped.
            int n = Math.Min(mesh.Vertices.Count, mesh.Normals.Count);
            for (int i = 0; i < n; i++)
            {
                var nrm = mesh.Normals[i];
                if (!nrm.IsValid || nrm.IsZero)
                    continue;
                mesh.Vertices[i] += new Vector3f(
                    (float)(nrm.X * up),
                    (float)(nrm.Y * up),
                    (float)(nrm.Z * up));
            }
        }

        private void RebuildGridPreview(AnalysisTarget target)
        {
            Mesh grid = BuildGridPlaneAndMesh(target, out int actualPointCount);
            if (grid != null)
                NudgeMeshOffSurface(grid);
            // Null is stored as well, so a target that now has no geometry drops its earlier
            // preview.
            _gridPreviewByTarget[target.Key] = grid;
            target.Status = grid != null ? $"{actualPointCount} pts" : "no geometry";
            // The overlay gets the non-null meshes of every target, not just this one.
            _wireHide.GridMeshes = _gridPreviewByTarget.Values.Where(m => m != null).Select(m => m).ToList();
            RebuildTargetList();
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Each call rebuilds the list and redraws, once per target.
        /// </summary>
        private void RebuildAllGridPreviews()
        {
            foreach (var t in _targets)
                RebuildGridPreview(t);
        }

        /// <summary>
        /// Shows the busy row or the idle row. Invalidating the spinner makes it repaint as soon as
        /// it appears. Nothing happens until the row's slot has been built.
        /// </summary>
        private static void SetTargetComputeSlotBusy(AnalysisTarget target, bool busy)
        {
            if (target.ComputeSlot == null) return;
            target.ComputeSlot.Content = busy ? target.ComputeBusyRow : target.ComputeIdleRow;
            if (busy)
                target.SpinnerDrawable?.Invalidate();
        }
    }
}
