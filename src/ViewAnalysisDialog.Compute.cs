using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.Display;

namespace BrabeVik;

/// <summary>
/// Analyze View — isovist analysis helper for landscape views.
/// </summary>
public partial class ViewAnalysisDialog : Form
{
    // Object types that can be picked or imported as scored objects.
    private const ObjectType ScorableObjectFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh
        | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion;

    #region Selection sync

    /// <summary>Selects the target in Rhino, optionally zooming to it. When the target is part of a
    /// multi-selection, the whole multi-selection is selected.</summary>
    private void SelectInRhino(ViewTarget target, bool zoom)
    {
        // When the target belongs to the multi-selection, the whole multi-selection goes to Rhino
        // in list order; otherwise only the target does, and the multi-selection is left alone.
        List<ViewTarget> batch = _multiSel.Count > 0 && _multiSel.Contains(target)
            ? _targets.Where(_multiSel.Contains).ToList()
            : new List<ViewTarget> { target };
        ZListRhinoActions.SelectAndZoom(_doc, batch.Select(t =>
            ((Guid?)t.Id, t.Geo.GetBoundingBox(true))), zoom);
    }

    private void DoClearAllTargets()
    {
        if (_targets.Count == 0) return;
        if (MessageBox.Show(this, $"Remove all {_targets.Count} object(s) from the analysis list?", "Analyze View",
                MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No)
            != DialogResult.Yes) return;
        // The loop runs over a copy because RemoveTarget changes _targets.
        foreach (var t in _targets.ToList()) RemoveTarget(t);
    }

    /// <summary>List-level keys, only when no text box has keyboard focus (rename edits must keep
    /// normal text behaviour). Esc clears a multi-selection; Delete removes the selected/multi-selected
    /// targets.</summary>
    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        // This is a WPF focus check. While a rename text box has focus, Esc and Delete must keep
        // their text-editing meaning.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
        if (e.Key == Keys.Escape && _multiSel.Count > 0)
        {
            _multiSel.Clear();
            RebuildTargetList();
            e.Handled = true;
            return;
        }
        if (e.Key != Keys.Delete) return;
        if (_targets.Count == 0) return;
        // The key is marked handled before deleting, so nothing else acts on the same Delete
        // press.
        e.Handled = true;
        DeleteSelectedTargets(null);
    }

    /// <summary>Makes the target the single drawing focus: HUD stats, list and, when enabled, the coloured
    /// occluder preview follow it.</summary>
    private void SelectForHud(ViewTarget target)
    {
        // Picking the already-selected target does nothing, which avoids a list rebuild and a
        // redraw.
        if (ReferenceEquals(target, _selectedTarget)) return;
        _selectedTarget = target;
        UpdateHudStats(target);
        RebuildTargetList();
        if (_chkShowOccludersColored!.Checked == true)
            _wireHide.OccluderPreviewMesh = BuildNudgedOccluderMesh(target);
        _doc.Views.Redraw();
    }

    private void FlashTargetObject(ViewTarget target)
    {
        var rhObj = _doc.Objects.FindId(target.Id);
        if (rhObj == null) return;
        // Only the id is kept for the timer callback. The object is looked up again when the timer
        // fires, in case it was deleted or replaced in the meantime.
        var id = rhObj.Id;
        rhObj.Highlight(true);
        _doc.Views.Redraw();
        // This is a one-shot 0.6 second flash: the handler stops the timer on its first tick.
        var timer = new UITimer { Interval = 0.6 };
        timer.Elapsed += (_, _) =>
        {
            timer.Stop();
            var obj = _doc.Objects.FindId(id);
            obj?.Highlight(false);
            _doc.Views.Redraw();
        };
        timer.Start();
    }

    /// <summary>Label-only rename for a picked object through a rename prompt; an empty name clears the
    /// custom label. The result is saved back to the object.</summary>
    private void DoRenameTarget(ViewTarget target)
    {
        var result = ZDialog.PromptRename(this, "Rename Object", target.Name);
        // A null result means the prompt was cancelled, so nothing changes.
        if (result == null) return;
        target.CustomName = string.IsNullOrWhiteSpace(result) ? null : result.Trim();
        SaveResultToObject(target);
        RebuildTargetList();
        if (ReferenceEquals(target, _selectedTarget)) UpdateHudStats(target);
    }

    #endregion

    #region Grid preview

    /// <summary>Plane and filtered sample mesh for one target, nudged later by RebuildGridPreview.
    /// Shared by the preview and by Start.</summary>
    private Mesh? BuildGridPlaneAndMesh(ViewTarget target, out int actualPointCount)
    {
        actualPointCount = 0;
        var surfaces = new List<Brep>();
        var meshes = new List<Mesh>();
        ZElevationEngine.SplitGeom(new List<GeometryBase> { target.Geo }, surfaces, meshes);
        if (surfaces.Count == 0 && meshes.Count == 0) return null;
        Plane plane;
        if (target.UseManualPlane && target.ManualPlane is { } mp)
            plane = mp;
        else
        {
            var gpts = new List<Point3d>();
            foreach (var s in surfaces) foreach (var v in s.Vertices) gpts.Add(v.Location);
            foreach (var m in meshes) foreach (var v in m.Vertices) gpts.Add(new Point3d(v));
            plane = Plane.WorldXY;
            // A plane fit needs at least three points. With fewer, the grid plane stays WorldXY.
            if (gpts.Count >= 3) Plane.FitPlaneToPoints(gpts, out plane);
            // Negating the Y axis flips the plane normal (Z = X × Y), so the fitted plane always
            // faces up.
            if (plane.ZAxis.Z < 0) plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
        }
        double ptsPerAreaUnits = GridDensityToPointsPerUnitArea(target.GridDensity);
        return ZDaylightEngine.BuildSampleGridMesh(surfaces, meshes, plane, ptsPerAreaUnits,
            _doc.ModelAbsoluteTolerance, out actualPointCount);
    }

    /// <summary>Small nudge along the vertex normals, so the preview never z-fights the surface it was
    /// sampled on.</summary>
    private void NudgeMeshOffSurface(Mesh mesh)
    {
        // The nudge is one inch in imperial models and 25 mm otherwise, converted to model units.
        // For a model in metres that is 0.001 × 25 = 0.025; for a model in feet it is 1/12 ≈
        // 0.083.
        double nudge = ZDialog.IsImperial(_doc.ModelUnitSystem)
            ? RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem)
            : RhinoMath.UnitScale(UnitSystem.Millimeters, _doc.ModelUnitSystem) * 25.0;
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            // Vertices without a normal, or with a zero-length normal, are pushed along world Z
            // instead.
            var n = i < mesh.Normals.Count ? (Vector3d)mesh.Normals[i] : Vector3d.ZAxis;
            if (!n.Unitize()) n = Vector3d.ZAxis;
            mesh.Vertices[i] = new(
                (float)(mesh.Vertices[i].X + n.X * nudge),
                (float)(mesh.Vertices[i].Y + n.Y * nudge),
                (float)(mesh.Vertices[i].Z + n.Z * nudge));
        }
    }

    /// <summary>Rebuild and cache one target's sample grid, show its point count as the status, push all
    /// cached grids to the wire-hide conduit and redraw.</summary>
    private void RebuildGridPreview(ViewTarget target)
    {
        Mesh? mesh = BuildGridPlaneAndMesh(target, out var count);
        if (mesh != null) NudgeMeshOffSurface(mesh);
        // A null grid is stored as well, so a target that lost its geometry drops its old preview.
        // Nulls are filtered out below.
        _gridPreviewByTarget[target.Uid] = mesh;
        target.Status = mesh != null ? $"{count} pts" : "no geometry";
        // The conduit gets every target's cached grid, not only the one just rebuilt.
        _wireHide.GridMeshes = _gridPreviewByTarget.Values
            .Where(m => m != null).Select(m => m!).ToList();
        RebuildTargetList();
        _doc.Views.Redraw();
    }

    private void RebuildAllGridPreviews()
    {
        // Each call rebuilds the list and redraws, so this costs one redraw per target.
        foreach (var target in _targets)
            RebuildGridPreview(target);
    }

    #endregion

    #region Compute

    /// <summary>Per-card ready/computing swap: the compute slot shows either the idle row or the busy row.</summary>
    private static void SetTargetComputeSlotBusy(ViewTarget target, bool busy)
    {
        if (target.ComputeSlot == null) return;
        target.ComputeSlot.Content = busy ? target.ComputeBusyRow : target.ComputeIdleRow;
        if (busy) target.SpinnerDrawable?.Invalidate();
    }

    /// <summary>Shows a status and returns false when no boundary is picked. Quality mode ignores the
    /// boundary, so it always passes.</summary>
    private bool ValidateBoundaryPicked(ViewTarget target)
    {
        if (_quality) return true;
        if (EffectiveBoundary(target).Item1 != null) return true;
        SetStatus("boundary", target.UseOwnBoundary
            ? $"{target.Name}: pick its own boundary curve first."
            : "Pick a global boundary curve first.", true);
        return false;
    }

    private void StartComputeAll()
    {
        if (_targets.Count == 0) return;
        // Targets that are already running are skipped, not restarted.
        foreach (var target in _targets.Where(t => !t.Computing)) StartCompute(target);
    }

    private void StartCompute(ViewTarget target)
    {
        if (target.Computing) return;
        if (!ValidateBoundaryPicked(target)) return;
        // Any isovist or rays shown for this target are cleared, since they would be stale once it
        // recomputes.
        if (ReferenceEquals(_conduit.SelectedTarget, target)) ClearShownIsovist();
        if (_quality && _shownRay.HasValue && ReferenceEquals(_shownRay.Value.Item1, target)) ClearQualityRays();
        // A fresh mesh is built here because the cached preview copy has already been nudged off
        // the surface.
        Mesh? sourceMesh = BuildGridPlaneAndMesh(target, out _);
        if (sourceMesh == null || sourceMesh.Vertices.Count == 0)
        {
            target.Status = "no geometry";
            RebuildTargetList();
            SetStatus(target.Uid.ToString(), $"{target.Name}: no sample points or no analyzable geometry.", true);
            return;
        }
        List<Point3d> points = sourceMesh.Vertices.Select(v => new Point3d(v)).ToList();
        // These Z values are taken before the eye lift below and stay index-aligned with points.
        List<double> sampleFaceZ = sourceMesh.Vertices.Select(v => (double)v.Z).ToList();
        var occluders = GetOccluders(target, null);
        // Index 1 is the manual occluder mode. In the other modes, an empty occluder set still
        // runs.
        if (occluders.Vertices.Count == 0 && _occluderMode.SelectedIndex == 1)
        {
            SetStatus(target.Uid.ToString(), "Manual occluder mode is on but no occluders are selected.", true);
            return;
        }
        // Status keys are per target (its Uid), so each target has its own status line.
        ClearStatus(target.Uid.ToString());
        double tol = _doc.ModelAbsoluteTolerance;
        double maxDist = _maxDist.Value;
        int rayCount = (int)_rayCount.Value;
        // Boundary ignored entirely in quality mode.
        var (boundary, boundaryPlane) = _quality
            ? ((Curve?)null, Plane.WorldXY)
            : EffectiveBoundary(target);

        // Eyes are lifted by Elevation along world Z; sampleFaceZ keeps the face Z for the exclusion test.
        var eyes = points.Select(p => p + Vector3d.ZAxis * _eyeHeight.Value).ToList();
        // Quality mode returns here, before the busy state and cancellation source below are set
        // up.
        if (_quality) { StartQualityCompute(target, sourceMesh, eyes, sampleFaceZ, maxDist, rayCount, tol); return; }

        target.Computing = true;
        target.ProgressPercent = 0;
        SetTargetComputeSlotBusy(target, true);
        target.Status = $"Computing...";
        RebuildTargetList();
        // Each run gets its own token source, which is cleared again when the run finishes.
        target.Cts = new CancellationTokenSource();
        var ct = target.Cts.Token;
        // Progress<T> posts its callback to the context captured when it is constructed.
        var progress = new Progress<int>(p => { target.ProgressPercent = p; RebuildTargetList(); _doc.Views.Redraw(); });
        // Passing ct to Task.Run makes a run cancelled before it starts end as cancelled without
        // executing.
        Task.Run(() => ZViewEngine.ComputeIsovistSweep(eyes, sampleFaceZ, rayCount, occluders, boundary, boundaryPlane,
            maxDist, tol, ct, progress), ct)
            .ContinueWith(t =>
            {
                // The continuation runs on a pool thread, so all UI and document work is
                // marshalled back here.
                Rhino.RhinoApp.InvokeOnUiThread(() =>
                {
                    target.Computing = false;
                    SetTargetComputeSlotBusy(target, false);
                    target.Cts = null;
                    // Result is read only after IsFaulted and IsCanceled are ruled out; reading it
                    // on a faulted task would throw. An empty result is reported the same way as a
                    // cancellation.
                    if (t.IsFaulted || t.IsCanceled || t.Result.OutdoorFraction.Length == 0)
                    {
                        string? error = t.IsFaulted ? t.Exception?.GetBaseException().Message : null;
                        target.Status = "Cancelled";
                        RebuildTargetList();
                        SetStatus(target.Uid.ToString(), error != null ? $"Analysis failed: {error}" : "Analysis cancelled.", true);
                        return;
                    }
                    var result = t.Result;
                    ClearStatus(target.Uid.ToString());
                    // Openness: the average visible distance as a share of View Range (sqrt of area ratio).
                    double fullArea = Math.PI * maxDist * maxDist;
                    var area = result.Area.Select(a => Math.Min(100.0, 100.0 * Math.Sqrt(a / fullArea))).ToArray();
                    // Excluded points are left out of the statistics only. The fraction and area
                    // arrays stored below keep one entry per mesh vertex.
                    var keptIdx = Enumerable.Range(0, area.Length).Where(i => !result.Excluded[i]).ToList();
                    var kept = keptIdx.Select(i => result.OutdoorFraction[i] * 100.0).ToArray();
                    var keptArea = keptIdx.Select(i => area[i]).ToArray();
                    // Every statistic falls back to 0 when all points are excluded.
                    target.AvgPct = kept.Length != 0 ? kept.Average() : 0.0;
                    target.MinPct = kept.Length != 0 ? kept.Min() : 0.0;
                    target.MaxPct = kept.Length != 0 ? kept.Max() : 0.0;
                    target.AvgArea = keptArea.Length != 0 ? keptArea.Average() : 0.0;
                    target.MinArea = keptArea.Length != 0 ? keptArea.Min() : 0.0;
                    target.MaxArea = keptArea.Length != 0 ? keptArea.Max() : 0.0;

                    // The nudge happens after points were extracted, so the vertex order still
                    // matches the result arrays.
                    NudgeMeshOffSurface(sourceMesh);
                    target.ResultMesh = sourceMesh;
                    target.ResultFraction = result.OutdoorFraction;
                    // Quality-mode results are cleared so the display never mixes the two modes.
                    target.ResultSky = null;
                    target.ResultScored = null;
                    target.ResultArea = area;
                    target.ResultIsovists = result.FullIsovists;
                    target.ResultExcluded = result.Excluded;
                    target.Status = $"Avg {target.AvgPct:F0}% ({kept.Length} pts)";
                    _selectedTarget = target;

                    // History is newest first and trimmed to the 20 most recent runs.
                    target.History.Insert(0, new ViewComputeHistoryEntry(target.AvgPct, target.MinPct, target.MaxPct,
                        kept.Length, _eyeHeight.Value, maxDist, target.GridDensity, rayCount, result.OutdoorFraction, sourceMesh));
                    if (target.History.Count > 20) target.History.RemoveRange(20, target.History.Count - 20);

                    SaveResultToObject(target);
                    RebuildTargetList();
                    ShowPreview(target, false);
                    UpdateHudStats(target);
                    RebuildPointLabels();
                    _doc.Views.Redraw();
                });
            });
    }

    /// <summary>Pick objects to score in Rhino; the dialog is hidden while picking. Returns the rows that were
    /// added.</summary>
    internal List<ScoredObjectRow> AddScoredObjects(double newScore = 5)
    {
        var added = new List<ScoredObjectRow>();
        GetResult res;
        GetObject picker;
        // The dialog is hidden while picking, and finally restores it even if the picker throws.
        Visible = false;
        try
        {
            picker = new GetObject();
            picker.SetCommandPrompt("Select objects to score (trees, landmarks, buildings...) - Enter when done");
            picker.GeometryFilter = ScorableObjectFilter;
            picker.GroupSelect = true;
            picker.EnablePreSelect(true, true);
            picker.EnablePostSelect(true);
            // At least one object must be picked, with no upper limit.
            res = picker.GetMultiple(1, 0);
        }
        finally { Visible = true; }
        if (res != GetResult.Object) return added;
        // Rows from this index on are the ones just added. Duplicates were skipped by
        // TryAddScoredObject.
        int firstNew = _scored!.Count;
        foreach (ObjRef o in picker.Objects())
            TryAddScoredObject(o.ObjectId, newScore);
        added.AddRange(_scored.Skip(firstNew));
        ClearQualityRays();
        RebuildScoredList();
        return added;
    }

    private bool TryAddScoredObject(Guid id, double newScore = 5)
    {
        // An empty id and an object already in the list are both rejected.
        if (id == Guid.Empty || _scored!.Any(r => r.Id == id)) return false;
        var rhObj = _doc.Objects.FindId(id);
        if (rhObj == null) return false;
        string name = !string.IsNullOrWhiteSpace(rhObj.Attributes.Name)
            ? rhObj.Attributes.Name : $"{rhObj.ShortDescription(false)} {_scored.Count + 1}";
        // Carry the object's own stored score when it has one, otherwise start it at newScore.
        double score = rhObj.Attributes.UserDictionary.GetDouble(ScoreDictKey, newScore);
        var row = new ScoredObjectRow(id, name, score);
        _scored.Add(row);
        SaveScoreToObject(row);
        return true;
    }

    internal RhinoDoc ScoredDoc => _doc;
    internal List<ScoredObjectRow> ScoredRows => _scored!;

    /// <summary>The average of the targets' bounding box centres. None with no valid target.</summary>
    internal Point3d? SampleAnchor()
    {
        var pts = _targets.Select(t => t.Geo.GetBoundingBox(true))
            .Where(b => b.IsValid).Select(b => b.Center).ToList();
        if (pts.Count == 0) return null;
        return new Point3d(pts.Average(c => c.X), pts.Average(c => c.Y), pts.Average(c => c.Z));
    }

    /// <summary>Pull whatever is currently selected in Rhino into the scored list. Returns how many were
    /// actually added (already-listed or non-scorable objects are skipped silently).</summary>
    internal int ImportScoredFromSelection(double newScore = 5)
    {
        int added = 0;
        // A snapshot is taken first because the loop writes to these objects' attributes.
        foreach (var rhObj in _doc.Objects.GetSelectedObjects(false, false).ToList())
        {
            // Only object types in ScorableObjectFilter are imported.
            if ((rhObj.ObjectType & ScorableObjectFilter) != 0 && TryAddScoredObject(rhObj.Id, newScore))
                added++;
        }
        if (added > 0)
        {
            ClearQualityRays();
            RebuildScoredList();
        }
        return added;
    }

    /// <summary>Slider callback from the scored objects window.</summary>
    internal void SetScoredValue(ScoredObjectRow row, double value)
    {
        row.Score = value;
        SaveScoreToObject(row);
        ClearQualityRays();
        RebuildScoredList();
    }

    /// <summary>Write the row's label into the object's name attribute, keeping the row in sync.</summary>
    internal void RenameScored(ScoredObjectRow row, string name)
    {
        var rhObj = _doc.Objects.FindId(row.Id);
        if (rhObj != null)
        {
            var attrs = rhObj.Attributes.Duplicate();
            attrs.Name = name;
            // The object's hidden state is restored after the attribute change.
            bool wasHidden = rhObj.IsHidden;
            if (wasHidden) _doc.Objects.Show(rhObj, true);
            _doc.Objects.ModifyAttributes(rhObj, attrs, true);
            if (wasHidden) _doc.Objects.Hide(rhObj, true);
        }
        row.Name = name;
        RebuildScoredList();
    }

    private void OpenScoredWindow()
    {
        // Only one scored-objects window is open at a time; a second open request brings the
        // existing one forward.
        if (_scoredWindow != null) { _scoredWindow.BringToFront(); return; }
        var w = new ZScoredObjectsWindow(this);
        _scoredWindow = w;
        // The field is cleared only if it still points at this window, not a newer one.
        w.Closed += (_, _) => { if (ReferenceEquals(_scoredWindow, w)) _scoredWindow = null; };
        ZWindowMemory.Attach(w, "zAnalyzeViewQuality_scored");
        w.Show();
    }

    /// <summary>Seed the session list from objects that already carry a score tag (saved with the file),
    /// in their stored order.</summary>
    private void LoadScoredFromDoc()
    {
        var stored = new List<(ScoredObjectRow Row, int Order)>();
        foreach (var rhObj in _doc.Objects.GetObjectList(ZDaylightEngine.OccluderEnumSettings))
        {
            if (rhObj == null || !rhObj.Attributes.UserDictionary.ContainsKey(ScoreDictKey)) continue;
            var d = rhObj.Attributes.UserDictionary;
            string name = !string.IsNullOrWhiteSpace(rhObj.Attributes.Name)
                ? rhObj.Attributes.Name : $"{rhObj.ShortDescription(false)} {stored.Count + 1}";
            var row = new ScoredObjectRow(rhObj.Id, name, d.GetDouble(ScoreDictKey, 5))
            {
                Tag = d.ContainsKey(TagDictKey) ? d.GetString(TagDictKey) ?? "" : "",
            };
            // Objects without a stored order get int.MaxValue and sort last. OrderBy is stable, so
            // ties keep document order.
            stored.Add((row, d.ContainsKey(OrderDictKey) ? d.GetInteger(OrderDictKey, int.MaxValue) : int.MaxValue));
        }
        foreach (var (row, _) in stored.OrderBy(s => s.Order)) _scored!.Add(row);
    }

    /// <summary>Tags and order are per-object attributes like the score: write the list back on every
    /// change, so groupings survive closing the file.</summary>
    internal void SaveOrganization()
    {
        // The stored order is the list position. Every row is rewritten, so removals and moves
        // leave no gaps.
        for (int order = 0; order < _scored!.Count; order++)
        {
            var row = _scored[order];
            int o = order;
            ModifyObjectDict(row.Id, d =>
            {
                d.Set(TagDictKey, row.Tag ?? "");
                d.Set(OrderDictKey, o);
            });
        }
    }

    /// <summary>Read-modify-write one object's user dictionary; a hidden object is shown for the change and
    /// hidden again afterwards. Shared by the score, tag and order writes.</summary>
    private void ModifyObjectDict(Guid id, Action<ArchivableDictionary> edit)
    {
        var rhObj = _doc.Objects.FindId(id);
        if (rhObj == null) return;
        var attrs = rhObj.Attributes.Duplicate();
        edit(attrs.UserDictionary);
        bool wasHidden = rhObj.IsHidden;
        if (wasHidden) _doc.Objects.Show(rhObj, true);
        _doc.Objects.ModifyAttributes(rhObj, attrs, true);
        if (wasHidden) _doc.Objects.Hide(rhObj, true);
    }

    private void SaveScoreToObject(ScoredObjectRow row) =>
        ModifyObjectDict(row.Id, d => d.Set(ScoreDictKey, row.Score));

    /// <summary>Remove an object from the list AND clear its stored score tag - the tag is what seeds the list
    /// on open, so removing without clearing the tag would just bring the object back the next time.</summary>
    internal void RemoveScored(ScoredObjectRow row)
    {
        _scored!.Remove(row);
        ModifyObjectDict(row.Id, d =>
        {
            // All three keys are removed, so a removed object leaves no tag or order behind.
            foreach (var key in new[] { ScoreDictKey, TagDictKey, OrderDictKey })
                if (d.ContainsKey(key)) d.Remove(key);
        });
        ClearQualityRays();
        RebuildScoredList();
    }

    /// <summary>Refresh the scored-objects summary line and the open scored-objects window.</summary>
    private void RebuildScoredList()
    {
        // Average, Min and Max throw on an empty list, which is why the Count check comes first.
        if (_scoredSummary != null)
            _scoredSummary.Text = _scored!.Count > 0
                ? $"{_scored.Count} scored object(s). Average score {_scored.Average(r => r.Score):F1}, " +
                  $"from {_scored.Min(r => r.Score):F1} to {_scored.Max(r => r.Score):F1}."
                : "No scored objects yet. Open the list to add some.";
        _scoredWindow?.RefreshList();
    }

    /// <summary>One scene mesh for the quality run: every scored object in turn, recording its face range and
    /// score, followed by the target's other occluders (never scored). The ranges are in the same order as the
    /// faces, which is what lets the result be sliced per object afterwards.</summary>
    private bool BuildQualityScene(ViewTarget target, out List<ScoredObjectRow> sceneRows, out Mesh scene,
        out List<ZViewEngine.ScoredRange> ranges)
    {
        // The target itself is left out of its own scene unless it is a block member.
        var sources = _scored!.Where(r => r.Id != target.Id || target.IsBlockMember).ToList();
        var exclusions = new List<ZDaylightEngine.OccluderExclusion>();
        scene = new Mesh();
        ranges = new();
        sceneRows = new();
        foreach (var row in sources)
        {
            // Objects are collected one id at a time so each one's face range can be recorded. The
            // exclusions list is shared across calls.
            var part = ZDaylightEngine.CollectOccludersFromIds(_doc, new[] { row.Id }, exclusions);
            // An object that yields no faces gets neither a range nor a row, so ranges and
            // sceneRows stay index-aligned.
            if (part.Faces.Count == 0) continue;
            // The start index is the face count before appending. For example, a first part of 120
            // faces gives (0, 120), and a following part of 80 faces gives (120, 80).
            int start = scene.Faces.Count;
            scene.Append(part);
            ranges.Add(new(start, part.Faces.Count, row.Score));
            sceneRows.Add(row);
        }
        // The build fails when no scored object produced any faces.
        if (ranges.Count == 0) return false;
        // Other occluders are appended after every range and exclude the scored ids, so their
        // faces fall outside all ranges and are never scored.
        var selfOccluders = GetOccluders(target, sources.Select(r => r.Id));
        if (selfOccluders.Faces.Count > 0) scene.Append(selfOccluders);
        // Normals are computed once, after all parts are appended.
        scene.Normals.ComputeNormals();
        return true;
    }

    /// <summary>Show-rays picker: pick a sample point and show its rays.</summary>
    private void PickAndShowQualityRays()
    {
        var picked = PickIsovistPoint("Click a sample point to show its rays (Esc to cancel)");
        if (picked == null) return;
        ShowQualityRays(picked.Value.Item1, picked.Value.Item2);
    }

    #endregion
}
