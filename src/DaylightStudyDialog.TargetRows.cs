using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeVik
{
    public partial class DaylightStudyDialog : Form
    {
        // Row-icon palette: resting ink stays muted, hover ink is the full ink tone.
        static Color RowIconInk       => ZTheme.TextOff;
        static Color RowIconHoverInk  => ZTheme.Ink;
        static Color RowIconMutedInk  => ZTheme.TextDisabled;
        static Color RowIconBadgeBg   => RowIconHoverInk;   // dark badge backing

        /// <summary>
        /// If the picked object is a polysrf/extrusion with upward-facing planar faces, return
        /// the highest such face as a new Brep; otherwise return the original geometry. Lets
        /// the user pick a whole building mass and have the dialog auto-extract the top roof
        /// instead of analyzing the box's bottom face.
        /// </summary>
        static GeometryBase ResolveTopFaceIfWholeSolid(ObjRef objRef, GeometryBase geo)
        {
            // Extrusions always go on to the top-face search, even when a sub-face was picked; for
            // other types a picked sub-face is kept as is.
            if (!(geo is Extrusion) && objRef.Face() != null) return geo;   // user already picked a sub-face

            Brep brep = geo as Brep ?? (geo as Extrusion)?.ToBrep();
            // A single-face brep has nothing to choose between, so it is returned unchanged.
            if (brep == null || brep.Faces.Count <= 1) return geo;

            // Pick the argmax-Z planar face that points up.
            BrepFace topFace = null;
            double topZ = double.NegativeInfinity;
            foreach (var f in brep.Faces)
            {
                if (!f.TryGetPlane(out var plane) || !f.IsPlanar(1e-6)) continue;
                // A reversed face orientation flips the plane normal, so n is the face's outward
                // direction rather than the surface's raw normal.
                var n = plane.ZAxis; if (f.OrientationIsReversed) n.Reverse(); n.Unitize();
                // Keeps only faces whose outward normal is within about 8° of world up (acos
                // 0.99), so the bottom face and any downward face are rejected.
                if (Math.Abs(n.Z) < 0.99 || n.Z < 0) continue;
                var amp = AreaMassProperties.Compute(f);
                if (amp == null) continue;
                double z = amp.Centroid.Z;
                // Ranked by area centroid Z, not by the highest vertex; the strict > keeps the
                // first face found when centroids tie.
                if (z > topZ) { topZ = z; topFace = f; }
            }
            if (topFace == null) return geo;

            // Falls back to the original geometry if the face can't be duplicated.
            return topFace.DuplicateFace(false) ?? geo;
        }

        /// <summary>Returns true when a new (id, memberId) target was appended; false when
        /// it already existed.</summary>
        bool AddTarget(Guid id, GeometryBase geo, RhinoObject obj, Guid? memberId = null)
        {
            // Duplicates are judged on the (Id, MemberId) pair, so one object can appear once per
            // member, and a null MemberId only matches null.
            if (_targets.Any(t => t.Id == id && t.MemberId == memberId)) return false;

            // The new target's Index is its position at the end of the list; RemoveTarget
            // renumbers to keep Index equal to list position.
            var nt = new AnalysisTarget(id, geo, _targets.Count, memberId);
            // Restore any plane that was saved on this object in a previous dialog session.
            var savedPlane = LoadManualPlaneFromObject(obj, memberId);
            // A stored plane also switches the target into manual-plane mode.
            if (savedPlane.HasValue)
            {
                nt.ManualPlane = savedPlane;
                nt.UseManualPlane = true;
            }
            _targets.Add(nt);
            return true;
        }

        // ---------- selection ----------

        // Click-select: replaces selection with target. Shift=range, Ctrl=add/toggle, plain
        // anchors and flashes. Multi-sel is the basis for mass delete (Delete key) —
        // without it there's no way to remove targets that overlap each other in screen space.
        void ClickSelectTarget(AnalysisTarget target, Keys mods)
        {
            // Range select needs an anchor that is still in the list; a removed anchor makes
            // Shift-click fall through to the Ctrl or plain paths.
            if (mods.HasFlag(Keys.Shift) && _anchorTarget != null && _targets.Contains(_anchorTarget))
            {
                int a = _targets.IndexOf(_anchorTarget);
                int b = _targets.IndexOf(target);
                _multiSel.Clear();
                // The range is inclusive at both ends and in list order, whichever direction the
                // click went.
                for (int k = Math.Min(a, b); k <= Math.Max(a, b); k++) _multiSel.Add(_targets[k]);
                // Clearing _selectedTarget first matters because SelectForHud returns early when
                // handed the current selection, which would skip the stats and list refresh.
                _selectedTarget = null;
                SelectForHud(target);
                return;
            }
            if (mods.HasFlag(Keys.Control))
            {
                // Promotes the current single selection into the multi-selection so the first
                // Ctrl-click adds to it instead of replacing it.
                if (_multiSel.Count == 0 && _selectedTarget != null) _multiSel.Add(_selectedTarget);
                // Toggle: a target already in the set is removed, otherwise added.
                if (!_multiSel.Remove(target)) _multiSel.Add(target);
                _anchorTarget = target;
                _selectedTarget = null;
                SelectForHud(target);
                return;
            }
            _anchorTarget = target;
            bool clearMulti = _multiSel.Count > 0;
            _multiSel.Clear();
            // Leaving a multi-selection nulls _selectedTarget so SelectForHud still rebuilds the
            // list when the clicked row was already the single selection; otherwise the old
            // multi-select highlight would remain.
            if (clearMulti) _selectedTarget = null;
            SelectForHud(target);
            // Only a plain click flashes the object in the viewport.
            FlashTargetObject(target);
        }

        // Deletes the multi-selection if non-empty, otherwise the fallback target, otherwise the
        // current single selection. Used by the Delete key handler.
        void DeleteSelectedTargets(AnalysisTarget fallback = null)
        {
            List<AnalysisTarget> victims;
            // Victims are taken in list order, and only ones still in _targets; the result is a
            // separate list, so RemoveTarget can change the collections safely.
            if (_multiSel.Count > 0) victims = _targets.Where(_multiSel.Contains).ToList();
            else
            {
                var single = fallback ?? _selectedTarget;
                victims = single != null ? new List<AnalysisTarget> { single } : new List<AnalysisTarget>();
            }
            if (victims.Count == 0) return;
            // Only multi-target deletes ask for confirmation; a single target is removed without a
            // prompt.
            if (victims.Count > 1)
            {
                var ans = MessageBox.Show(this,
                    $"Remove {victims.Count} selected object(s) from the analysis list?",
                    "Analyze Daylight", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No);
                if (ans != DialogResult.Yes) return;
            }
            foreach (var v in victims) RemoveTarget(v);
        }

        // Selects the target (or the whole multi-selection when it contains the target) in the
        // viewport, optionally zooming to it.
        void SelectInRhino(AnalysisTarget target, bool zoom)
        {
            // If the clicked target is not part of the multi-selection, only that target is
            // selected.
            var toSel = _multiSel.Count > 0 && _multiSel.Contains(target)
                ? _targets.Where(_multiSel.Contains).ToList()
                : new List<AnalysisTarget> { target };
            ZListRhinoActions.SelectAndZoom(_doc, toSel.Select(t => ((Guid?)t.Id, t.Geo.GetBoundingBox(true))), zoom);
        }

        // ---------- clear all ----------

        // Removes every target after the user confirms.
        void DoClearAllTargets()
        {
            if (_targets.Count == 0) return;
            var ans = MessageBox.Show(this,
                $"Remove all {_targets.Count} object(s) from the analysis list?",
                "Analyze Daylight", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No);
            if (ans != DialogResult.Yes) return;

            // A snapshot copy, because RemoveTarget removes from _targets while this loop runs.
            foreach (var t in _targets.ToList()) RemoveTarget(t);
        }

        void OnListKeyDown(object sender, KeyEventArgs e)
        {
            // While a WPF text box has keyboard focus, Escape and Delete belong to the text field
            // and must not clear the selection or delete targets.
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return; // in-app text field
            // Escape is only consumed when there is a multi-selection to clear; otherwise it
            // passes on.
            if (e.Key == Keys.Escape && _multiSel.Count > 0)
            {
                _multiSel.Clear();
                RebuildTargetList();
                e.Handled = true;
                return;
            }
            // Delete with an empty list is left unhandled.
            if (e.Key != Keys.Delete || _targets.Count == 0) return;
            e.Handled = true;
            DeleteSelectedTargets();
        }

        // ---------- target management ----------

        void RemoveTarget(AnalysisTarget target)
        {
            // Any running compute for this target is cancelled before its state is torn down.
            target.Cts?.Cancel();

            // Delete the preview mesh with undo recording off.
            bool prev = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            if (target.PreviewMeshId != null) _doc.Objects.Delete(target.PreviewMeshId.Value, true);
            _doc.UndoRecordingEnabled = prev;

            _targets.Remove(target);
            _multiSel.Remove(target);
            if (_anchorTarget == target) _anchorTarget = null;
            ClearStatus(target.Id.ToString());

            _gridPreviewByTarget.Remove(target.Key);
            _wireHide.GridMeshes = _gridPreviewByTarget.Values.Where(m => m != null).Select(m => m).ToList();
            _wireHide.Ids = new HashSet<Guid>(
                _targets.Where(t => t.PreviewMeshId != null).Select(t => t.PreviewMeshId.Value));
            RebuildPointLabels();

            bool wasSelectedForHud = (_selectedTarget == target);
            if (wasSelectedForHud) _selectedTarget = null;

            // Renumbers so each remaining target's Index again equals its list position; for
            // example, removing index 1 of 4 turns 2 and 3 into 1 and 2.
            for (int i = 0; i < _targets.Count; i++) _targets[i].Index = i;
            RebuildTargetList();

            if (wasSelectedForHud)
            {
                // _selectedTarget was set to null above, so the stats are reset to a count of 0.
                UpdateStats(_selectedTarget?.ResultVertexPct?.Length ?? 0);
            }

            _doc.Views.Redraw();
        }

        // Small dot in the bottom-right corner of a row icon.
        static void DrawGlobalMarker(Graphics g, float w, float h)
        {
            g.FillEllipse(RowIconBadgeBg, w - 5f, h - 5f, 5f, 5f);
        }

        // Small icon-only button used for each target row's actions (plane pick, play, spinner, stop, history).
        // Icons are drawn at 16px, inset 4px inside the 24px button.
        static Drawable RowIconBtn(Action<Graphics, RectangleF, Color> drawIcon, string tip, bool enabled, Action act, int? badge = null, bool active = false, bool isGlobal = false)
        {
            var d = new Drawable
            {
                Width = RowIconBtnSize, Height = RowIconBtnSize,
                ToolTip = tip,
                Enabled = enabled
            };
            bool hover = false;
            d.Paint += (s, e) =>
            {
                // Hover/active backing — rounded fill.
                if ((hover || active) && enabled)
                {
                    using (var path = new GraphicsPath())
                    {
                        const int r = 5;
                        // Radius 5 corner arcs inset 1px; on a 24px button the right and bottom
                        // arcs start at 24 - 10 - 1 = 13.
                        path.AddArc(1,                1,                 r*2, r*2, 180, 90);
                        path.AddArc(d.Width - r*2 - 1, 1, r*2, r*2, 270, 90);
                        path.AddArc(d.Width - r*2 - 1, d.Height - r*2 - 1, r*2, r*2, 0,   90);
                        path.AddArc(1,                d.Height - r*2 - 1, r*2, r*2, 90,  90);
                        path.CloseFigure();
                        e.Graphics.FillPath(active ? ZTheme.ActiveBg : ZTheme.HoverBg, path);
                    }
                }
                var ink = !enabled ? RowIconMutedInk : RowIconInk;
                const float inset = 4f;
                // On a 24px button this gives a 16×16 rect at (4,4).
                var iconRect = new RectangleF(inset, inset, RowIconBtnSize - inset*2, RowIconBtnSize - inset*2);
                drawIcon(e.Graphics, iconRect, ink);
                // Painted after the icon so the dot sits on top of it.
                if (isGlobal) DrawGlobalMarker(e.Graphics, d.Width, d.Height);
                if (badge != null && badge.Value > 0)
                {
                    // Counts above 99 are shown as "99+" to keep the badge small.
                    string txt = badge.Value > 99 ? "99+" : badge.Value.ToString();
                    var bf = ZTokens.BadgeFont;
                    var sz = e.Graphics.MeasureString(bf, txt);
                    // A width of at least 11 keeps one- and two-digit badges circular; wider text
                    // stretches it into an ellipse of fixed 11px height at the top-right.
                    float bw = Math.Max(11f, sz.Width + 4f), bh = 11f;
                    var r = new RectangleF(d.Width - bw - 1f, 0, bw, bh);
                    using (var pth = new GraphicsPath())
                    {
                        pth.AddEllipse(r);
                        e.Graphics.FillPath(RowIconBadgeBg, pth);
                        e.Graphics.DrawText(bf, Colors.White,
                            r.X + (r.Width  - sz.Width)  / 2f,
                            r.Y + (r.Height - sz.Height) / 2f, txt);
                    }
                }
            };
            if (enabled)
            {
                // Only track hover while clickable.
                d.MouseEnter += (s, e) => { hover = true; d.Invalidate(); };
                d.MouseLeave += (s, e) => { hover = false; d.Invalidate(); };
            }
            // Swallow MouseDown so the click isn't handled further up.
            d.MouseDown += (s, e) => e.Handled = true;
            // The action fires on release of the primary button only.
            if (enabled) d.MouseUp += (s, e) => { if (e.Buttons == MouseButtons.Primary) act(); };
            return d;
        }

        // Pairs two 24px icon buttons flush side-by-side (no inter-spacing) so the dual-mode
        // picker reads as a single affordance — visually separated from the per-target actions
        // to either side by the surrounding StackLayout's 8px spacing.
        static Control PlanePairGroup(Control left, Control right)
        {
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                Items = { left, right }
            };
        }

        // Shrinks a glyph rect about its center (0.85 by default) so the icon gets a touch of
        // breathing room and neighboring row controls don't read as part of it.
        static RectangleF ShrinkGlyphRect(RectangleF r, float factor = 0.85f)
        {
            // Example: a 16px rect becomes 13.6px, offset by 1.2px on each side.
            float w = r.Width * factor, h = r.Height * factor;
            return new RectangleF(r.X + (r.Width - w) / 2f, r.Y + (r.Height - h) / 2f, w, h);
        }

        // Globe: outer ring + meridian + two parallels - "use the World axes as my grid frame".
        static void DrawGlobeIcon(Graphics g, RectangleF r, Color ink)
        {
            r = ShrinkGlyphRect(r);
            var pen = new Pen(ink, 1f);
            g.DrawEllipse(pen, r);
            // An ellipse 36% wide starting at 32% is centred on the icon (0.32 + 0.18 = 0.5).
            g.DrawEllipse(pen, new RectangleF(r.X + r.Width * 0.32f, r.Y, r.Width * 0.36f, r.Height));   // meridian
            float my = r.Y + r.Height * 0.33f, mby = r.Y + r.Height * 0.67f;
            g.DrawLine(pen, r.X + 1f, my,  r.Right - 1f, my);                                            // parallel
            g.DrawLine(pen, r.X + 1f, mby, r.Right - 1f, mby);
        }

        // Grid cell color used by DrawTargetIcon.
        static Color TargetGridWireColor => ZTheme.TextOff;

        // Target: rectangle outline with a 4×4 grid and an origin marker (east/north arms + center dot) in ink.
        static void DrawTargetIcon(Graphics g, RectangleF r, Color ink)
        {
            r = ShrinkGlyphRect(r);
            // The grid uses a fixed colour, not ink, so only the origin marker changes with the
            // enabled state.
            var wirePen = new Pen(TargetGridWireColor, 1f);
            g.DrawRectangle(wirePen, r);
            var innerPen = new Pen(TargetGridWireColor, 0.4f);
            float left = r.X, right = r.Right, top = r.Y, bot = r.Bottom;
            // Three interior lines each way divide the rectangle into a 4×4 grid.
            for (int i = 1; i < 4; i++)
            {
                float x = left + r.Width  * i / 4f;
                float y = top  + r.Height * i / 4f;
                g.DrawLine(innerPen, x, top, x, bot);
                g.DrawLine(innerPen, left, y, right, y);
            }
            // + mark at origin: arms end 1px short, center dot r=1.5.
            float cx = r.Center.X, cy = r.Center.Y;
            var crossPen = new Pen(ink, 1f);
            g.DrawLine(crossPen, cx, cy, r.Right - 1f, cy);                        // east
            // Screen Y grows downward, so "north" runs toward smaller Y.
            g.DrawLine(crossPen, cx, cy, cx, r.Y + 1f);                            // north
            float dotR = 1.5f;
            g.FillEllipse(ink, cx - dotR, cy - dotR, dotR * 2, dotR * 2);
        }

        static void DrawPlayIcon(Graphics g, RectangleF r, Color ink)
        {
            var triPts = new[]
            {
                new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.18f),
                new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.82f),
                new PointF(r.Right - r.Width * 0.16f, r.Center.Y)
            };
            g.FillPolygon(ink, triPts);
        }

        // History icon: two offset rectangles with two horizontal bars in the front one.
        static void DrawHistoryIcon(Graphics g, RectangleF r, Color ink)
        {
            var pen = new Pen(ink, 1f);
            float off = r.Width * 0.28f;
            // Back rect (top-right)
            var back = new RectangleF(r.X + off, r.Y, r.Width - off, r.Height - off);
            g.DrawRectangle(pen, back);
            // Front rect (bottom-left) drawn over with surface color (so back-rect lines behind it don't show through)
            var front = new RectangleF(r.X, r.Y + off, r.Width - off, r.Height - off);
            // Filling with the page background hides the back rectangle's lines behind the front
            // one.
            g.FillRectangle(ZTheme.PageBg, front);
            g.DrawRectangle(pen, front);
            // Two horizontal bars inside the front rect
            float lx = front.X + front.Width * 0.20f, rx = front.Right - front.Width * 0.20f;
            float y1 = front.Y + front.Height * 0.40f, y2 = front.Y + front.Height * 0.65f;
            g.DrawLine(pen, lx, y1, rx, y1);
            g.DrawLine(pen, lx, y2, rx, y2);
        }

        // Partial-arc progress ring: track circle plus dark sweep proportional to percent (0-100).
        static void DrawSpinnerIcon(Graphics g, RectangleF r, Color ink, int percent)
        {
            var ringPen = new Pen(SpinnerTrackColor, 1.8f);
            // A 1px inset keeps the 1.8px ring from being clipped at the rect edge.
            var rect = new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
            g.DrawArc(ringPen, rect, 0f, 360f);
            // Example: 25 percent gives a 90° sweep; values outside 0 to 100 are clamped first.
            var sweep = (float)(Math.Clamp(percent, 0, 100) / 100.0 * 360.0);
            if (sweep <= 0f) return;
            var progPen = new Pen(SpinnerProgressColor, 1.8f);
            // Starts at the top (-90°) and sweeps clockwise.
            g.DrawArc(progPen, rect, -90f, sweep);
        }

        // Briefly highlights the object in the viewport and un-highlights it after 0.6 s.
        void FlashTargetObject(AnalysisTarget target)
        {
            var obj = _doc.Objects.FindId(target.Id);
            if (obj == null) return;

            // The id is captured and looked up again when the timer fires, because the object may
            // be deleted during the 0.6 s.
            var objId = obj.Id;
            obj.Highlight(true);
            _doc.Views.Redraw();

            var timer = new Eto.Forms.UITimer { Interval = 0.6 };
            timer.Elapsed += (s, e) =>
            {
                // Stopping on the first tick makes the timer one-shot.
                timer.Stop();
                var cur = _doc.Objects.FindId(objId);
                if (cur != null)
                {
                    cur.Highlight(false);
                    _doc.Views.Redraw();
                }
            };
            timer.Start();
        }

        // ---------- HUD ----------

        void SelectForHud(AnalysisTarget target)
        {
            // This early return is why callers null _selectedTarget before calling when they need
            // a forced refresh.
            if (target == _selectedTarget) return;
            _selectedTarget = target;
            UpdateStats(target.ResultVertexPct?.Length ?? 0);
            RebuildTargetList();
            if (_chkPreviewClass.Checked == true) UpdateClassificationPreview();
            _doc.Views.Redraw();
        }

        // ---------- target list UI ----------

        Control BuildTargetRow(AnalysisTarget target)
        {
            var isSel = target == _selectedTarget;

            // Click area: just the name label. Everything else in the row is its own button
            // with its own click handler, so the click target is unambiguous. Wrap enabled at
            // 142px width — long names wrap into a second line.
            var nameLbl = new Label
            {
                Text = target.Name,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Pointer,
                Font = isSel ? SystemFonts.Bold(9) : SystemFonts.Default(9),
                TextColor = ZTheme.TextOff,
                Wrap = WrapMode.Word,
                Width = 142
            };
            nameLbl.ToolTip =
                "Click to show this target's stats in the HUD.\n" +
                "Shift/Ctrl+click to multi-select. Double-click\n" +
                "to rename (the name is used in HUD, History,\n" +
                "CSV export and baked labels). Right-click for\n" +
                "more actions. Del key removes.";
            var nameWrap = new Panel
            {
                Content = nameLbl,
                Padding = new Padding(4, 2),
                Width = ObjectColW,
                BackgroundColor = (isSel || _multiSel.Contains(target)) ? ZTheme.RowSelBg : Colors.Transparent
            };
            nameLbl.MouseDown += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                ClickSelectTarget(target, e.Modifiers);
            };
            nameLbl.MouseDoubleClick += (s, e) =>
            {
                // Ignore double-clicks that arrive right after a rename commit so we don't
                // accidentally fire rename + restore back-to-back.
                if ((DateTime.Now - _lastRenameCommit).TotalMilliseconds < 250) { e.Handled = true; return; }
                // Parent the inline edit on the row panel (the direct parent of nameLbl in the
                // layout). Clamp width to both the name column (150) and dialog so long edits
                // wrap inside the column instead of widening the row.
                var rowParent = nameWrap.Parent ?? (Control)this;
                // Example: a parent 90px wide gives min(ObjectColW, 74) = 74, then raised to the
                // 80px floor.
                int maxEditWidth = Math.Max(80, Math.Min(ObjectColW, rowParent.Width - 16));
                ContentInlineEdit.StartRename(rowParent, nameLbl,
                    ContentReferences.Families.Targets,
                    target.MemberId?.ToString() ?? "",
                    target.Name,
                    newText =>
                    {
                        var clean = newText.Trim();
                        // Empty or whitespace-only input drops a custom name and returns to the
                        // default; lists are rebuilt only if a custom name existed.
                        if (string.IsNullOrEmpty(clean))
                        {
                            if (target.CustomName != null)
                            {   // restore default
                                target.CustomName = null;
                                RebuildPointLabels();
                                RebuildTargetList();
                            }
                            return;
                        }
                        // Names must be unique across other targets, ignoring case; a clash leaves
                        // the name unchanged.
                        if (_targets.Any(t => t != target && string.Equals(t.Name, clean, StringComparison.OrdinalIgnoreCase)))
                            return; // silent reject; the next HUD redraw shows the original name
                        target.CustomName = clean;
                        // Stamped only when a new name is set, not when the default is restored.
                        _lastRenameCommit = DateTime.Now;
                        RebuildPointLabels();
                        RebuildTargetList();
                    },
                    maxWidth: maxEditWidth);
                e.Handled = true;
            };

            var globeTip = "World: this target's sample grid orientation is auto-fit to its own vertices.";
            var globeBtn = RowIconBtn(DrawGlobeIcon, globeTip, true, () =>
            {
                target.ManualPlane = null;
                target.UseManualPlane = false;
                // The cleared plane is saved to the object as well, so the object's stored plane
                // matches this target's World mode.
                SaveManualPlaneToObject(target);
                RebuildTargetList();
                RebuildGridPreview(target);
            }, active: !target.UseManualPlane);
            var targetTip = "Pick: pick an edge - that edge becomes the grid's X axis (Z always world-up, Y auto-derived). Click again anytime to re-pick a different edge.";
            // The pick is queued to run after the current mouse-up handler returns rather than
            // inside it.
            var targetBtn = RowIconBtn(DrawTargetIcon, targetTip, true, () => Application.Instance.AsyncInvoke(() => PickGridPlane(target)),
                active: target.UseManualPlane);
            var planePairGroup = PlanePairGroup(globeBtn, targetBtn);

            var playBtn    = RowIconBtn(DrawPlayIcon,    "Compute annual sDA/ASE/UDI for this object.", true, () => StartComputeAnnual(target));
            var idleSlot   = new StackLayout { Orientation = Orientation.Horizontal, Items = { playBtn } };
            // In-flight spinner: ring is a passive indicator (no click handler), Stop sits next to it.
            var spinner = RowIconBtn((g, r, c) => DrawSpinnerIcon(g, r, c, target.ProgressPercent), "Computing...", false, () => { });
            // Paint reads target.ProgressPercent each time, so invalidating this drawable is
            // enough to show new progress.
            target.SpinnerDrawable = spinner;
            var stopBtn = RowIconBtn((g, r, c) =>
            {
                // Filled square reads as "Stop".
                var inner = new RectangleF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.22f, r.Width * 0.56f, r.Height * 0.56f);
                g.FillRectangle(c, inner);
            }, "Stop this object's compute.", true, () => target.Cts?.Cancel());
            var busySlot = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { spinner, stopBtn }
            };
            // Both slots are built up front; computeSlot's content is switched between them
            // without rebuilding the row.
            target.ComputeIdleRow = idleSlot;
            target.ComputeBusyRow = busySlot;
            var computeSlot = new Panel { Content = target.Computing ? busySlot : idleSlot, Width = 50 };
            target.ComputeSlot = computeSlot;

            // Per-target grid density. Edit is scoped to this target only - no effect on siblings.
            var densityField = new ZNumberField
            {
                MinValue = 0.0, MaxValue = 1.0,
                VisualMin = 0.0, VisualMax = 1.0,
                DecimalPlaces = 1, Increment = 0.1,
                Value = target.GridDensity,
                Width = 36,
                ToolTip = "0 (coarsest) to 1 (finest) sample-grid\ndensity for this object, scaled to its\nown footprint area."
            };
            densityField.ValueChanged += (s, e) =>
            {
                // A null value leaves GridDensity unchanged.
                if (densityField.Value is double v) target.GridDensity = v;
            };

            var statusCell = new Label
            {
                Text = target.Status,
                TextColor = ZTokens.HintColor,
                Font = ZTokens.HintFont,
                Wrap = WrapMode.Character,
                TextAlignment = TextAlignment.Left,
                Width = StatusColW
            };

            // The button is disabled with no badge when there is no history.
            var histBtn = RowIconBtn(DrawHistoryIcon,
                target.History.Count == 0 ? "No history yet" : $"History ({target.History.Count} record{(target.History.Count==1?"":"s")})",
                target.History.Count > 0,
                () => ShowHistoryDialog(target),
                badge: target.History.Count > 0 ? target.History.Count : null);

            var ctrlHandle = TargetGripHandle(target);
            var iconGroup = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    ctrlHandle,   new StackLayoutItem(nameWrap, VerticalAlignment.Stretch), // fills row height
                    new Panel { Content = statusCell, Width = StatusColW },
                    densityField,
                    planePairGroup,
                    histBtn,
                    computeSlot
                }
            };
            // Register the row so it can be looked up by target id.
            _targetRowControls[target.Id] = iconGroup;
            return iconGroup;
        }

    }
}
