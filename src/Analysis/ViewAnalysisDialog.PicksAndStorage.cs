/*
 * Runs the dialog's interactive picks and stores their results on the picked objects. Each pick
 * hides the form while a Rhino getter runs in the viewport, then shows it again. The chosen values
 * go into shared dialog state: the global boundary, per-target boundary and plane overrides, the
 * manual occluder id set, the _targets list and the multi-selection. After each change the target
 * list, grid previews and viewports are refreshed. Manual grid planes and compute results are
 * written to each object's attribute user dictionary under PlaneDictKey and ResultDictKey
 * prefixes, and AddTarget reads them back when an object joins the list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Eto.Forms;
using Eto.Drawing;
using RhInput = Rhino.Input;

namespace BrabeVik
{
    public partial class ViewAnalysisDialog : Form
    {
        void BindEvents()
        {
            _btnReset.Click += (_, _) => ResetToDefaults();
            _btnBake.Click += (_, _) => BakeAll();
            _btnClose.Click += (_, _) => Close();
        }

        void ResetToDefaults()
        {
            // Settings are reloaded with the true flag first, so the gradient bars, bar slot and
            // HUD toggles below read the reset values.
            LoadSettings(true);
            _gradientBar?.Invalidate();
            _areaGradientBar?.Invalidate();
            // The slot shows the area or the outdoor bar row depending on IsAreaMetric, which the
            // reset may have changed.
            if (_gradientBarSlot != null)
                _gradientBarSlot.Content = IsAreaMetric ? _areaBarRow : _outdoorBarRow;
            UpdateOccluderCountLabel();
            // The fade timer is stopped and dropped, and the max-distance circle is hidden, so no
            // pending fade redraws it after the reset.
            _viewRangeFadeTimer?.Stop();
            _viewRangeFadeTimer = null;
            _conduit.ShowMaxDistCircle = false;
            // Checked is a nullable bool, so comparing with true turns an indeterminate state into
            // disabled.
            _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
            _histHud.Enabled = _chkShowBinHistogram.Checked == true;
            if (_selectedTarget != null)
                UpdateHudStats(_selectedTarget);
            RecolorPreview();
            _doc.Views.Redraw();
        }

        (Curve curve, Plane plane)? RunPickBoundaryCurve()
        {
            // The form is hidden so the user can pick in the viewport. It is shown again right
            // after Get, before the result is checked, so every return below leaves it visible.
            Visible = false;
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select the building boundary curve (closed, planar)");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            var grv = go.Get();
            Visible = true;
            // Any result other than an object pick, such as Esc or an option, returns null and
            // leaves all boundary state unchanged.
            if (grv != RhInput.GetResult.Object) return null;

            var curve = go.Object(0).Curve();
            // Failures set the "boundary" status key with the error flag; a successful pick clears
            // that key.
            if (curve == null || !curve.IsClosed) { SetStatus("boundary", "Boundary curve must be closed.", true); return null; }
            // Planarity is tested within the model absolute tolerance.
            if (!curve.TryGetPlane(out var plane, _doc.ModelAbsoluteTolerance)) { SetStatus("boundary", "Boundary curve must be planar.", true); return null; }
            // Negating Y flips the normal while keeping origin and X, so the normal never points
            // down. For example, a normal of (0,0,-1) becomes (0,0,1).
            if (plane.ZAxis.Z < 0) plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);

            ClearStatus("boundary");
            return (curve, plane);
        }

        /// <summary>
        /// Sets only the global boundary; targets that have UseOwnBoundary set keep their own
        /// curve.
        /// </summary>
        void PickBoundary()
        {
            var result = RunPickBoundaryCurve();
            if (result == null) return;
            _boundary = result.Value.curve;
            _boundaryPlane = result.Value.plane;
            SetStatus("prompt", "Global boundary set. Click Compute.", false);
            _doc.Views.Redraw();
        }

        void PickBoundaryForAllTargets()
        {
            var result = RunPickBoundaryCurve();
            if (result == null) return;
            _boundary = result.Value.curve;
            _boundaryPlane = result.Value.plane;
            // Only the flag is cleared, so each target falls back to the global boundary in
            // EffectiveBoundary; stored OwnBoundary curves stay but are ignored.
            foreach (var t in _targets)
                t.UseOwnBoundary = false;
            RebuildTargetList();
            SetStatus("prompt", "Boundary set for every object. Click Compute.", false);
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Sets a per-target override that EffectiveBoundary prefers over the global boundary.
        /// </summary>
        void PickBoundaryForTarget(ViewTarget target)
        {
            var result = RunPickBoundaryCurve();
            if (result == null) return;
            target.OwnBoundary = result.Value.curve;
            target.OwnBoundaryPlane = result.Value.plane;
            target.UseOwnBoundary = true;
            RebuildTargetList();
            SetStatus("prompt", $"{target.Name}: own boundary set. Click Compute.", false);
            _doc.Views.Redraw();
        }

        (Curve curve, Plane plane) EffectiveBoundary(ViewTarget target)
        {
            // The own boundary is used only when the flag is set and a curve exists; otherwise the
            // global pair is returned, which can itself still be null.
            if (target.UseOwnBoundary && target.OwnBoundary != null)
                return (target.OwnBoundary, target.OwnBoundaryPlane);
            return (_boundary, _boundaryPlane);
        }

        void SelectOccluders()
        {
            // The finally block shows the form again even if the getter throws.
            Visible = false;
            Rhino.Input.Custom.GetObject go;
            RhInput.GetResult grv;
            try
            {
                go = new Rhino.Input.Custom.GetObject();
                go.SetCommandPrompt("Select occluding geometry (surfaces/meshes/polysurfaces/blocks) - Esc to cancel");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface
                    | Rhino.DocObjects.ObjectType.Brep
                    | Rhino.DocObjects.ObjectType.Mesh
                    | Rhino.DocObjects.ObjectType.InstanceReference
                    | Rhino.DocObjects.ObjectType.SubD
                    | Rhino.DocObjects.ObjectType.Extrusion;
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                go.EnablePostSelect(true);
                // A minimum and maximum of 0 means Enter with nothing picked still succeeds and
                // empties the manual set.
                grv = go.GetMultiple(0, 0);
            }
            finally
            {
                Visible = true;
            }
            // On cancel, the mode goes back to index 0, where GetOccluders collects from the
            // document, and the earlier manual ids are kept.
            if (grv == RhInput.GetResult.Cancel) { _occluderMode.SelectedIndex = 0; return; }
            // The manual set is replaced rather than extended, and picks with an empty id are
            // skipped.
            _manualOccluderIds.Clear();
            foreach (var r in go.Objects())
                if (r.ObjectId != Guid.Empty) _manualOccluderIds.Add(r.ObjectId);
            UpdateOccluderCountLabel();

            // Only the mesh is refreshed here; UpdateOccluderPreview assigns the preview material.
            if (_chkShowOccludersColored.Checked == true && _selectedTarget != null)
            {
                _wireHide.OccluderPreviewMesh = BuildNudgedOccluderMesh(_selectedTarget);
                _doc.Views.Redraw();
            }
        }

        void UpdateOccluderCountLabel()
        {
            // Index 1 is manual mode, so the label reports the size of the picked set instead of
            // scanning the document.
            if (_occluderMode.SelectedIndex == 1)
            {
                _occluderCountLabel.Text = _manualOccluderIds.Count == 0
                    ? "(none selected)"
                    : $"{_manualOccluderIds.Count} object(s) selected";
                return;
            }

            int count = 0;
            foreach (var obj in _doc.Objects.GetObjectList(ZDaylightEngine.OccluderEnumSettings))
            {
                if (obj?.Geometry == null) continue;
                var geo = obj.Geometry;
                bool ok = geo is Mesh || geo is Brep || geo is Extrusion || geo is SubD
                    || geo is InstanceReferenceGeometry;
                if (!ok) continue;
                // Targets and their preview meshes are not counted. A target picked inside a block
                // does not exclude its whole instance, because a block-member target's Id is the
                // instance id.
                if (_targets.Any(t => (t.Id == obj.Id && !t.IsBlockMember) || t.PreviewMeshId == obj.Id)) continue;
                if (!ZDaylightEngine.IsObjectVisible(_doc, obj)) continue;
                count++;
            }
            _occluderCountLabel.Text = $"Participating Occluders: {count}";
        }

        void UpdateOccluderPreview()
        {
            // When the toggle is off or nothing is selected, both mesh and material are cleared so
            // the wire-hide conduit draws no occluder preview.
            if (_chkShowOccludersColored.Checked != true || _selectedTarget == null)
            {
                _wireHide.OccluderPreviewMesh = null;
                _wireHide.OccluderPreviewMaterial = null;
                _doc.Views.Redraw();
                return;
            }

            _wireHide.OccluderPreviewMesh = BuildNudgedOccluderMesh(_selectedTarget);
            // Shine 0 gives the preview a flat, non-glossy finish.
            _wireHide.OccluderPreviewMaterial = new DisplayMaterial(OccluderPreviewColor) { Shine = 0 };
            _doc.Views.Redraw();
        }

        Mesh BuildNudgedOccluderMesh(ViewTarget target)
        {
            Mesh m = GetOccluders(target);
            NudgeMeshOffSurface(m);
            return m;
        }

        /// <summary>
        /// Excludes the target itself (its id paired with its member id, so a block member can be
        /// singled out within its instance), every target's preview mesh, and any ids the caller
        /// adds. Mode index 1 limits collection to the manual ids.
        /// </summary>
        Mesh GetOccluders(ViewTarget target, IEnumerable<Guid> alsoExclude = null)
        {
            var exclusions = new List<ZDaylightEngine.OccluderExclusion>
            {
                new ZDaylightEngine.OccluderExclusion(target.Id, target.MemberId),
            };
            foreach (var t in _targets)
                if (t.PreviewMeshId.HasValue)
                    exclusions.Add(new ZDaylightEngine.OccluderExclusion(t.PreviewMeshId.Value));
            if (alsoExclude != null)
                foreach (var id in alsoExclude)
                    exclusions.Add(new ZDaylightEngine.OccluderExclusion(id));

            return _occluderMode.SelectedIndex == 1
                ? ZDaylightEngine.CollectOccludersFromIds(_doc, _manualOccluderIds, exclusions)
                : ZDaylightEngine.CollectOccluders(_doc, exclusions);
        }
        void PickGridPlane(ViewTarget target)
        {
            var plane = RunEdgePickPlane(target.Geo);
            // A null plane (cancel, no edges or no usable edge) turns the manual plane off for
            // this target, reverting it to World.
            if (plane == null) { CancelPickGridPlane(target); return; }

            target.ManualPlane = plane.Value;
            target.UseManualPlane = true;
            // The plane is persisted on the object before the list and preview rebuild, so a later
            // re-add restores it.
            SaveManualPlaneToObject(target);   
            RebuildTargetList();
            RebuildGridPreview(target);
        }

        void PickGridPlaneForAllTargets()
        {
            // With no targets there are no edges to offer, so the pick is skipped.
            if (_targets.Count == 0) return;
            var plane = RunEdgePickPlane(null, _targets);
            // Unlike the single-target pick, a cancel here leaves every target's current plane
            // untouched.
            if (plane == null) return;
            foreach (var t in _targets)
            {
                t.ManualPlane = plane.Value;
                t.UseManualPlane = true;
                SaveManualPlaneToObject(t);
                RebuildGridPreview(t);
            }
            RebuildTargetList();
        }

        void CancelPickGridPlane(ViewTarget target)
        {
            // Only the flag is cleared; ManualPlane and any stored dictionary entries remain.
            target.UseManualPlane = false;
            RebuildTargetList();
            RebuildGridPreview(target);
            SetStatus("edgepick", "Edge pick cancelled - reverted to World.", false);
        }

        Plane? RunEdgePickPlane(GeometryBase scope, List<ViewTarget> scopeTargets = null)
        {
            // Returns null when there are no edges, nothing is clicked, no viewport is found, no
            // edge lies near the click, or the edge has zero length.
            Visible = false;
            Point3d? edgeOrigin = null;
            Vector3d? edgeDir = null;
            try
            {
                // Edges are collected once and reused by DynamicDraw on every mouse move.
                var hoverEdges = CollectPickableEdges(scope, scopeTargets);
                if (hoverEdges.Count == 0) return null;

                var gp = new GetPoint();
                gp.SetCommandPrompt("Select an edge to set the grid's X axis (mesh or surface/polysurface edge)");
                // AcceptNothing lets Enter end the pick with a non-Point result, which returns
                // null.
                gp.AcceptNothing(true);
                // Snapping is off so the returned point is the raw cursor location used for the
                // screen-space edge test.
                gp.PermitObjectSnap(false);
                gp.EnableSnapToCurves(false);

                Curve hoverEdge = null;
                var vp = _doc.Views.ActiveView?.ActiveViewport;
                gp.DynamicDraw += (_, e) =>
                {
                    // The nearest edge is highlighted in yellow at width 3 while the mouse moves;
                    // hoverEdge serves only this drawing.
                    hoverEdge = ZEdgePick.ClosestEdgeOnScreen(e.Viewport, hoverEdges, e.CurrentPoint);
                    if (hoverEdge != null)
                        e.Display.DrawCurve(hoverEdge, System.Drawing.Color.FromArgb(255, 255, 60), 3);
                };

                if (gp.Get() != RhInput.GetResult.Point) return null;

                // The viewport that received the click is preferred; the active viewport captured
                // earlier is the fallback.
                vp = gp.View()?.ActiveViewport ?? vp;
                if (vp == null) return null;
                // The edge is recomputed at the clicked point, and cursorW gives the world point
                // used to decide which end is nearer.
                var edge = ZEdgePick.ClosestEdgeOnScreen(vp, hoverEdges, gp.Point(), out var cursorW);
                if (edge == null) return null;

                var s = edge.PointAtStart;
                var eP = edge.PointAtEnd;
                // The origin is the endpoint nearer the click, and X points toward the far end.
                // For example, an edge from (0,0,0) to (10,0,0) clicked near (9,0,0) gives origin
                // (10,0,0) and X (-1,0,0).
                var nearEnd = cursorW.DistanceTo(s) <= cursorW.DistanceTo(eP) ? s : eP;
                var dir = nearEnd == s ? (eP - s) : (s - eP);
                if (!dir.Unitize()) return null;

                edgeOrigin = nearEnd;
                edgeDir = dir;
            }
            finally
            {
                Visible = true;
            }

            if (edgeOrigin == null || edgeDir == null) return null;

            var xAxis = edgeDir.Value;
            // World Z cross X gives a horizontal Y perpendicular to X; for X = (1,0,0), Y =
            // (0,1,0). A vertical X makes the cross product zero, so world Y is used instead.
            var yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;
            var plane = new Plane(edgeOrigin.Value, xAxis, yAxis);
            // Same downward-normal flip as for boundary planes.
            if (plane.ZAxis.Z < 0) plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            return plane;
        }

        /// <summary>
        /// Scope order: one geometry if given, else the listed targets' geometry, else every
        /// visible document object matching the occluder enumeration settings.
        /// </summary>
        List<Curve> CollectPickableEdges(GeometryBase scope, List<ViewTarget> scopeTargets = null)
        {
            var edges = new List<Curve>();
            void AddFrom(GeometryBase geo)
            {
                switch (geo)
                {
                    // Breps give all edge curves, and extrusions are converted to a brep first.
                    case Brep brp: edges.AddRange(brp.DuplicateEdgeCurves()); break;
                    case Extrusion ext:
                        var ebr = ext.ToBrep();
                        if (ebr != null) edges.AddRange(ebr.DuplicateEdgeCurves());
                        break;
                    case Mesh mm:
                        // For meshes only naked edges are used, split into one line curve per
                        // polyline segment; interior mesh edges are not offered.
                        var naked = mm.GetNakedEdges();
                        if (naked != null)
                            foreach (var pl in naked)
                                for (int i = 0; i < pl.SegmentCount; i++)
                                    edges.Add(new Rhino.Geometry.LineCurve(pl.SegmentAt(i)));
                        break;
                    // Curves are added as they are; any other geometry type adds no edges.
                    case Curve c: edges.Add(c); break;
                }
            }

            if (scope != null) { AddFrom(scope); return edges; }

            if (scopeTargets != null)
            {
                foreach (var t in scopeTargets) AddFrom(t.Geo);
                return edges;
            }

            foreach (var obj in _doc.Objects.GetObjectList(ZDaylightEngine.OccluderEnumSettings))
            {
                if (obj?.Geometry == null) continue;
                if (!ZDaylightEngine.IsObjectVisible(_doc, obj)) continue;
                AddFrom(obj.Geometry);
            }
            return edges;
        }

        void SaveManualPlaneToObject(ViewTarget target)
        {
            RhinoObject obj = _doc.Objects.FindId(target.Id);
            if (obj == null || !target.ManualPlane.HasValue) return;
            var pl = target.ManualPlane.Value;
            // The attributes are duplicated, edited and then committed through ModifyAttributes.
            // Only origin, X and Y are stored; the normal is rebuilt from them on load.
            var newAttrs = obj.Attributes.Duplicate();
            var ud = newAttrs.UserDictionary;
            ud.Set(PlaneDictKey + "_Origin", pl.Origin);
            ud.Set(PlaneDictKey + "_X", pl.XAxis);
            ud.Set(PlaneDictKey + "_Y", pl.YAxis);
            bool wasHidden = obj.IsHidden;
            // A hidden object is shown for the write and hidden again afterwards.
            if (wasHidden) _doc.Objects.Show(obj, true);
            bool ok = _doc.Objects.ModifyAttributes(obj, newAttrs, true);
            if (wasHidden)
                _doc.Objects.Hide(obj, true);
            // If the modify reports failure, the object is looked up again by id and the write is
            // retried once; the retry's outcome is not checked.
            if (!ok)
            {
                var found = _doc.Objects.FindId(target.Id);
                if (found != null) _doc.Objects.ModifyAttributes(found, newAttrs, true);
            }
        }

        Plane? LoadManualPlaneFromObject(RhinoObject obj)
        {
            var ud = obj.Attributes.UserDictionary;
            var origin = ud.GetPoint3d(PlaneDictKey + "_Origin", Point3d.Unset);
            var xAxis = ud.GetVector3d(PlaneDictKey + "_X", Vector3d.Unset);
            var yAxis = ud.GetVector3d(PlaneDictKey + "_Y", Vector3d.Unset);
            // Missing keys return Unset defaults, which are invalid, so a partial or absent record
            // yields null, as does a zero axis.
            if (!origin.IsValid || !xAxis.IsValid || !yAxis.IsValid ||
                xAxis.IsZero || yAxis.IsZero)
                return null;
            return new Plane(origin, xAxis, yAxis);
        }

        void SaveResultToObject(ViewTarget target)
        {
            RhinoObject obj = _doc.Objects.FindId(target.Id);
            if (obj == null) return;
            var newAttrs = obj.Attributes.Duplicate();
            var ud = newAttrs.UserDictionary;
            // Keys end with the target's PersistSuffix, so targets with different suffixes on one
            // object use separate entries.
            ud.Set(ResultDictKey + "_GridDensity" + target.PersistSuffix, target.GridDensity);
            if (!string.IsNullOrEmpty(target.CustomName))
                ud.Set(ResultDictKey + "_CustomName" + target.PersistSuffix, target.CustomName);
            // History is stored as one persist line per entry, joined with newline characters.
            ud.Set(ResultDictKey + "_History" + target.PersistSuffix,
                string.Join("\n", target.History.Select(h => h.ToPersistLine())));
            bool wasHidden = obj.IsHidden;
            if (wasHidden) _doc.Objects.Show(obj, true);
            _doc.Objects.ModifyAttributes(obj, newAttrs, true);
            if (wasHidden)
                _doc.Objects.Hide(obj, true);
        }

        void TryLoadTargetExtras(ViewTarget target)
        {
            RhinoObject obj = _doc.Objects.FindId(target.Id);
            if (obj == null) return;
            var ud = obj.Attributes.UserDictionary;
            // Missing keys keep the current values: density falls back to the target's own, and an
            // empty name leaves CustomName unchanged.
            target.GridDensity = ud.GetDouble(ResultDictKey + "_GridDensity" + target.PersistSuffix, target.GridDensity);
            string cn = ud.GetString(ResultDictKey + "_CustomName" + target.PersistSuffix, "");
            if (!string.IsNullOrEmpty(cn)) target.CustomName = cn;
            string histStr = ud.GetString(ResultDictKey + "_History" + target.PersistSuffix, "");
            // History is replaced only when a stored string exists. Blank lines are skipped, and
            // lines that FromPersistLine cannot parse (null) are dropped.
            if (!string.IsNullOrEmpty(histStr))
            {
                target.History.Clear();
                foreach (var line in histStr.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var entry = ViewComputeHistoryEntry.FromPersistLine(line);
                    if (entry != null) target.History.Add(entry.Value);
                }
            }
        }

        bool AddTarget(Guid id, GeometryBase geo, RhinoObject obj, Guid? memberId = null)
        {
            // Duplicates are checked on the id and member id pair, so one block instance can
            // contribute several distinct members; a duplicate returns false.
            if (_targets.Any(t => t.Id == id && t.MemberId == memberId)) return false;
            // The new target's Index is its position at the end of the list.
            var target = new ViewTarget(id, geo, _targets.Count, memberId);
            // The manual plane is read from the passed object, while TryLoadTargetExtras looks the
            // target up again by its Id.
            var manualP = LoadManualPlaneFromObject(obj);
            if (manualP != null) { target.ManualPlane = manualP; target.UseManualPlane = true; }
            _targets.Add(target);
            TryLoadTargetExtras(target);
            RebuildGridPreview(target);
            return true;
        }

        void AddObjects()
        {
            Visible = false;
            Rhino.Input.Custom.GetObject go;
            RhInput.GetResult grv;
            try
            {
                go = new Rhino.Input.Custom.GetObject();
                go.SetCommandPrompt("Select sample face(s) to add - Enter when done");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface
                    | Rhino.DocObjects.ObjectType.Brep
                    | Rhino.DocObjects.ObjectType.Mesh
                    | Rhino.DocObjects.ObjectType.SubD
                    | Rhino.DocObjects.ObjectType.Extrusion;
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                go.EnablePostSelect(true);
                // At least one object is required before Enter completes the pick.
                grv = go.GetMultiple(1, 0);
            }
            finally
            {
                Visible = true;
            }
            if (grv == RhInput.GetResult.Cancel) return;

            foreach (var r in go.Objects())
            {
                var geo = r.Geometry();
                var obj = r.Object();
                if (geo == null || obj == null || r.ObjectId == Guid.Empty) continue;
                // For block instances, the definition part that was clicked becomes the member id;
                // plain objects get a null member id.
                RhinoObject defPart = obj is InstanceObject ? r.InstanceDefinitionPart() : null;
                AddTarget(r.ObjectId, geo, obj, defPart?.Id);
            }
            RebuildTargetList();
        }

        void RemoveTarget(ViewTarget target)
        {
            // Any running compute for this target is cancelled first.
            target.Cts?.Cancel();
            bool wasUndoRecording = _doc.UndoRecordingEnabled;
            // Undo recording is suspended so deleting the preview mesh leaves no undo step, then
            // the previous setting is restored.
            _doc.UndoRecordingEnabled = false;
            if (target.PreviewMeshId.HasValue)
                _doc.Objects.Delete(target.PreviewMeshId.Value, true);
            _doc.UndoRecordingEnabled = wasUndoRecording;
            _targets.Remove(target);
            _multiSel.Remove(target);
            if (_anchorTarget == target) _anchorTarget = null;
            _gridPreviewByTarget.Remove(target.Uid);
            // Conduit meshes and hidden ids are rebuilt from the remaining targets, so the removed
            // target's preview disappears.
            _wireHide.GridMeshes = _gridPreviewByTarget.Values.Where(m => m != null).ToList();
            _wireHide.Ids = new HashSet<Guid>(_targets.Where(t => t.PreviewMeshId.HasValue).Select(t => t.PreviewMeshId.Value));
            if (_selectedTarget == target) _selectedTarget = null;
            // Reindexing keeps Index equal to list position. Removing index 1 of three moves the
            // old index 2 to 1.
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Index = i;
            RebuildTargetList();
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Reads the WPF keyboard state and maps only Control and Shift to Eto keys; other
        /// modifiers are ignored.
        /// </summary>
        static Keys WpfMods()
        {
            var m = System.Windows.Input.Keyboard.Modifiers;
            Keys k = Keys.None;
            if (m.HasFlag(System.Windows.Input.ModifierKeys.Control)) k |= Keys.Control;
            if (m.HasFlag(System.Windows.Input.ModifierKeys.Shift)) k |= Keys.Shift;
            return k;
        }

        void ClickSelectTarget(ViewTarget target, Keys mods)
        {
            // Shift selects the inclusive range between anchor and clicked target in either
            // direction, and the anchor stays put. With anchor 4 and a click on 1, targets 1 to 4
            // are selected. Without a valid anchor, Shift falls through to the checks below.
            if (mods.HasFlag(Keys.Shift) && _anchorTarget != null && _targets.Contains(_anchorTarget))
            {
                int a = _targets.IndexOf(_anchorTarget), b = _targets.IndexOf(target);
                _multiSel.Clear();
                for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
                    _multiSel.Add(_targets[i]);
                _selectedTarget = target;
                UpdateHudStats(target);
                RebuildTargetList();
                _doc.Views.Redraw();
                return;
            }
            if (mods.HasFlag(Keys.Control))
            {
                // The existing single selection seeds the set, so the first Ctrl-click selects two
                // targets.
                if (_multiSel.Count == 0 && _selectedTarget != null)
                    _multiSel.Add(_selectedTarget);
                // Remove returns false when the target was not selected, in which case it is
                // added, which makes the click a toggle.
                if (!_multiSel.Remove(target)) _multiSel.Add(target);
                _anchorTarget = target;
                _selectedTarget = target;
                UpdateHudStats(target);
                RebuildTargetList();
                _doc.Views.Redraw();
                return;
            }

            _anchorTarget = target;
            bool hadMulti = _multiSel.Count > 0;
            _multiSel.Clear();
            // Clicking the already selected target while a multi-selection exists only rebuilds
            // the list to clear the extra highlights.
            if (hadMulti && target == _selectedTarget)
                RebuildTargetList();
            else
                SelectForHud(target);
            FlashTargetObject(target);
        }

        List<ViewTarget> DeletionSet(ViewTarget fallback)
        {
            if (_multiSel.Count > 0)
                return _targets.Where(_multiSel.Contains).ToList();
            var fb = fallback ?? _selectedTarget;
            return fb != null ? new List<ViewTarget> { fb } : new List<ViewTarget>();
        }

        void DeleteSelectedTargets(ViewTarget fallback = null)
        {
            var toDelete = DeletionSet(fallback);
            if (toDelete.Count == 0) return;
            // Confirmation is asked only when more than one target is affected, with No as the
            // default button; a single target is removed at once.
            if (toDelete.Count > 1)
            {
                var ans = MessageBox.Show(this,
                    $"Remove {toDelete.Count} selected object(s) from the analysis list?",
                    "Analyze View",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Warning,
                    MessageBoxDefaultButton.No);
                if (ans != DialogResult.Yes) return;
            }
            foreach (var t in toDelete) RemoveTarget(t);
        }
    }
}
