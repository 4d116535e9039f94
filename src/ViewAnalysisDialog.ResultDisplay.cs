/*
 * Renders computed view-analysis results into the Rhino document and the dialog's HUD. ShowPreview
 * colours a copy of a target's result mesh by score, drops faces that touch excluded vertices, and
 * adds the mesh either as a replaceable preview or as a baked object inside an undo record.
 * RecolorPreview and RebuildPointLabels refresh those previews and the per-face value labels
 * handed to _wireHide, while UpdateHudStats fills the stats panel, gauge, histogram and colour
 * bar. Isovist picking hides the dialog and highlights the sample nearest the cursor, within 40
 * px. The pick is stored in _conduit, where the value label and export read it. History restore
 * puts back a run's stats and, when kept, its per-point fraction on a rebuilt grid mesh.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using SysDrawing = System.Drawing;

namespace BrabeVik;

public partial class ViewAnalysisDialog : Form
{
    /// <summary>
    /// With intoBake false, the target's previous preview is deleted and replaced while undo
    /// recording is off, and the new id is stored. With intoBake true, the old preview is left
    /// alone, and a permanent mesh is added inside a "View Analysis" undo record without keeping
    /// its id.
    /// </summary>
    void ShowPreview(ViewTarget target, bool intoBake = false)
    {
        // Both the mesh and the fraction array must exist, so an area result whose fraction is
        // null also returns here without drawing.
        if (target.ResultMesh == null || target.ResultFraction == null) return;
        // Rhino's UI undo stack discards every node stacked above the active one when a new record is
        // added, and the preview is added but never wrapped in a BeginUndoRecord of its own - so it would
        // wipe out any earlier bake.
        var wasRecording = _doc.UndoRecordingEnabled;
        // Recording is switched off before the old preview is deleted, so that deletion also stays
        // off the undo stack.
        _doc.UndoRecordingEnabled = false;
        if (!intoBake && target.PreviewMeshId.HasValue)
            _doc.Objects.Delete(target.PreviewMeshId.Value, true);
        if (!intoBake) target.PreviewMeshId = null;
        // For a bake, recording is restored at once so the added mesh lands in the record opened
        // next. For a preview, urs stays 0 and the finally block restores recording instead of
        // ending a record.
        if (intoBake) _doc.UndoRecordingEnabled = wasRecording;
        uint urs = intoBake ? _doc.BeginUndoRecord("View Analysis") : 0;
        try
        {
            // The tool layer is created if missing and made visible, since a hidden layer would
            // hide the new mesh.
            int layerIndex = ZLayers.EnsureToolLayer(_doc, ToolName);
            var lyr = _doc.Layers[layerIndex];
            if (!lyr.IsVisible) { lyr.IsVisible = true; _doc.Layers.Modify(lyr, layerIndex, true); }
            // An indeterminate (null) checkbox state counts as unchecked.
            var blur = _chkBlurGradient.Checked ?? false;
            // Area-metric scores are already a direct percentage - no range re-mapping needed. Fraction-metric
            // scores are 0-1 fractions, converted to 0-100 and mapped onto the shown range. Both use the same
            // ramp (ActiveStops).
            var colored = IsAreaMetric && target.ResultArea != null
                ? ZDaylightEngine.ColorByDaylight(target.ResultMesh.DuplicateMesh(), target.ResultArea, ActiveStops, 0, 100, blur)
                : ZDaylightEngine.ColorByDaylight(target.ResultMesh.DuplicateMesh(),
                    (ShownFraction(target) ?? target.ResultFraction).Select(f => f * 100).ToArray(),
                    ActiveStops, ShownRange().Lo, ShownRange().Hi, blur);
            // Face indices are read from the unmodified source mesh, whose face list matches the
            // duplicated copy index for index until faces are deleted here.
            RemoveExcludedFaces(colored, target.ResultMesh, target.ResultExcluded);
            var attr = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, LayerIndex = layerIndex };
            var id = _doc.Objects.AddMesh(colored, attr);
            // AddMesh returns Guid.Empty on failure; then no preview id is stored, so the next
            // call has nothing to delete.
            if (!intoBake && id != Guid.Empty) target.PreviewMeshId = id;

            // Suppress every live target's analysis wireframe.
            _wireHide.Ids = new HashSet<Guid>(_targets.Where(t => t.PreviewMeshId.HasValue).Select(t => t.PreviewMeshId!.Value));
        }
        finally { if (intoBake) _doc.EndUndoRecord(urs); else _doc.UndoRecordingEnabled = wasRecording; }
        // The redraw comes after the finally block, so undo recording is already restored or the
        // record already closed.
        _doc.Views.Redraw();
    }

    /// <summary>Removes the faces of the displayed score mesh whose source face touches an excluded vertex.</summary>
    static void RemoveExcludedFaces(Mesh colored, Mesh source, bool[]? excluded)
    {
        // A null array means nothing is excluded, and the mesh is left untouched.
        if (excluded == null) return;
        var sourceFaces = source.Faces;
        var coloredFaces = colored.Faces;
        // Only face indices present in both meshes are checked.
        var count = Math.Min(sourceFaces.Count, coloredFaces.Count);
        var remove = new List<int>();
        for (var faceIndex = 0; faceIndex < count; faceIndex++)
        {
            var face = sourceFaces[faceIndex];
            // Vertex indices past the array's end count as not excluded, and D is read only for
            // quads. Example: face (0,1,2) with excluded = [false, true] is removed because vertex
            // 1 is excluded; vertex 2 lies past the array and is ignored.
            if ((face.A < excluded.Length && excluded[face.A])
                || (face.B < excluded.Length && excluded[face.B])
                || (face.C < excluded.Length && excluded[face.C])
                || (face.IsQuad && face.D < excluded.Length && excluded[face.D]))
                remove.Add(faceIndex);
        }
        // Returning early skips the cull and the normal recompute when no face was dropped.
        if (remove.Count == 0) return;
        coloredFaces.DeleteFaces(remove);
        // Vertices left unreferenced by the deleted faces are culled, and normals are recomputed
        // so shading follows the remaining faces.
        colored.Vertices.CullUnused();
        colored.Normals.ComputeNormals();
    }

    void BakeAll()
    {
        // Only targets with a result mesh are passed on; ShowPreview still skips any whose
        // fraction is null.
        var targets = _targets.Where(t => t.ResultMesh != null).ToList();
        if (targets.Count == 0) { SetStatus("bakeall", "Nothing computed yet.", true); return; }
        // Each target is baked in its own undo record, so each bake is undone separately.
        foreach (var target in targets) ShowPreview(target, true);
        SaveSettings();
    }

    /// <summary>
    /// Re-runs ShowPreview for every target with a result mesh, so each preview is replaced by one
    /// coloured with the current ramp, range and blur. The selected target's HUD and all labels are
    /// then refreshed.
    /// </summary>
    void RecolorPreview()
    {
        foreach (var target in _targets)
            if (target.ResultMesh != null) ShowPreview(target);
        if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
        RebuildPointLabels();
    }

    void RebuildPointLabels()
    {
        // The flag is set even when the list built below is empty.
        _wireHide.ShowPointLabels = _chkShowPointValues.Checked ?? false;   // drives the per-face label overlay
        var list = new List<(Point3d point, Vector3d along, Vector3d across, double width, double value)>();
        foreach (var target in _targets)
        {
            // Fraction values are scaled from 0-1 to percent; area values are already percent. A
            // null here skips the target.
            var displayedPct = IsAreaMetric ? target.ResultArea : ShownFraction(target)?.Select(f => f * 100).ToArray();
            if (target.ResultMesh == null || displayedPct == null) continue;
            var mesh = target.ResultMesh;
            for (var fi = 0; fi < mesh.Faces.Count; fi++)
            {
                var face = mesh.Faces[fi];
                // A face whose C and D indices are equal is a triangle in Rhino's face convention.
                var isTri = face.C == face.D;
                var ia = face.A;
                var ib = face.B;
                var ic = face.C;
                var iFourth = face.D;
                // Faces that reference a vertex beyond the values array are skipped rather than
                // indexed out of range.
                if (ia >= displayedPct.Length || ib >= displayedPct.Length || ic >= displayedPct.Length ||
                    (!isTri && iFourth >= displayedPct.Length))
                    continue;
                // Faces touching an excluded vertex get no label, matching the faces that
                // RemoveExcludedFaces removes from the preview.
                if (target.ResultExcluded != null &&
                    ((ia < target.ResultExcluded.Length && target.ResultExcluded[ia]) ||
                     (ib < target.ResultExcluded.Length && target.ResultExcluded[ib]) ||
                     (ic < target.ResultExcluded.Length && target.ResultExcluded[ic]) ||
                     (!isTri && iFourth < target.ResultExcluded.Length && target.ResultExcluded[iFourth])))
                    continue;
                var v0 = new Point3d(mesh.Vertices[ia]); var v1 = new Point3d(mesh.Vertices[ib]); var v2 = new Point3d(mesh.Vertices[ic]);
                Point3d center; double value;
                // The label sits at the vertex average and shows the mean vertex value. Example: a
                // quad with values 20, 40, 60 and 80 is labelled 50.
                if (isTri)
                {
                    center = (v0 + v1 + v2) / 3.0;
                    value = (displayedPct[ia] + displayedPct[ib] + displayedPct[ic]) / 3.0;
                }
                else
                {
                    var v3 = new Point3d(mesh.Vertices[iFourth]);
                    center = (v0 + v1 + v2 + v3) / 4.0;
                    value = (displayedPct[ia] + displayedPct[ib] + displayedPct[ic] + displayedPct[iFourth]) / 4.0;
                }
                // The label runs along the face's first edge and is sized from that edge's length.
                var along = v1 - v0;
                var width = along.Length;
                // A degenerate first edge gives no direction or width, so that face is skipped.
                if (width < 1e-9 || !along.Unitize()) continue;
                // Face normals are computed on the stored result mesh itself whenever their count
                // does not match its faces.
                if (mesh.FaceNormals.Count != mesh.Faces.Count) mesh.FaceNormals.ComputeFaceNormals();
                var normal = new Vector3d(mesh.FaceNormals[fi]);
                // An invalid or zero normal falls back to world Z so the cross product below still
                // has a direction.
                if (!normal.IsValid || normal.IsZero) normal = Vector3d.ZAxis;
                // Crossing the normal with the edge gives a direction in the face plane,
                // perpendicular to the edge, for the label's height.
                var across = Vector3d.CrossProduct(normal, along);
                if (!across.Unitize()) continue;
                // The label width is 20% of the first edge, so a 2-unit edge gives 0.4.
                list.Add((center, along, across, width * 0.20, value));
            }
        }
        _wireHide.PointLabels = list;
        _doc.Views.Redraw();
    }

    /// <summary>Click-point pick for the per-point isovist display: the nearest computed sample point
    /// within 40 px of the cursor is highlighted with its isovist while hovering. Hides this dialog while
    /// picking.</summary>
    (ViewTarget target, int index, Point3d point)? PickIsovistPoint(string prompt)
    {
        var candidates = new List<(ViewTarget, int, Point3d)>();
        foreach (var target in _targets)
        {
            // Targets without isovists remain candidates only in quality mode; they can be
            // hovered, but only their point is drawn.
            if (target.ResultMesh == null || (target.ResultIsovists == null && !_quality)) continue;
            var verts = target.ResultMesh.Vertices;
            // When isovists exist, the loop stops at their count. Each candidate is the vertex
            // raised by the eye height.
            for (var i = 0; i < verts.Count && (target.ResultIsovists == null || i < target.ResultIsovists.Length); i++)
                candidates.Add((target, i, new Point3d(verts[i]) + Vector3d.ZAxis * _eyeHeight.Value));
        }
        if (candidates.Count == 0)
        {
            SetStatus("isovistpick", "Nothing computed yet - click Compute first.", true);
            return null;
        }
        // The dialog is hidden for the pick and shown again in the finally block, even when Get
        // fails or is cancelled.
        Visible = false;
        (ViewTarget target, int index, Point3d pt)? hovered = null;
        try
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            // With AcceptNothing on, pressing Enter ends the pick with a result other than Point,
            // which returns null below.
            gp.AcceptNothing(true);
            gp.PermitObjectSnap(false);
            gp.EnableSnapToCurves(false);
            // Runs on every cursor move. The nearest candidate is measured in the viewport's
            // client pixels, and the closure's hovered value after Get is the pick result.
            gp.DynamicDraw += (_, e) =>
            {
                var vp = e.Viewport;
                var around = vp.WorldToClient(e.CurrentPoint);
                double best = double.MaxValue;
                hovered = null;
                foreach (var (target, index, pt) in candidates)
                {
                    var sp = vp.WorldToClient(pt);
                    var d = Math.Sqrt(Math.Pow(sp.X - around.X, 2) + Math.Pow(sp.Y - around.Y, 2));
                    if (d < best) { best = d; hovered = (target, index, pt); }
                }
                // A nearest point more than 40 px away counts as no hover, so nothing is drawn.
                if (best > 40) hovered = null;
                if (hovered == null) return;

                e.Display.DrawPoint(hovered.Value.pt, PointStyle.ActivePoint, 6, IsovistHoverConduit.IsovistColor);
                var rays = hovered.Value.target.ResultIsovists;
                // Quality candidates without isovists stop after their point is drawn.
                if (rays == null) return;
                var pts = rays[hovered.Value.index];
                IsovistHoverConduit.DrawIsovistFill(e.Display, hovered.Value.pt, pts);
                foreach (var p in pts)
                    e.Display.DrawLine(hovered.Value.pt, p, IsovistHoverConduit.RayColor);
                // The ring is closed by repeating its first point so the polyline outlines the
                // whole isovist.
                var boundary = new Point3d[pts.Length + 1];
                Array.Copy(pts, boundary, pts.Length);
                boundary[pts.Length] = pts[0];
                e.Display.DrawPolyline(boundary, IsovistHoverConduit.IsovistColor, IsovistHoverConduit.IsovistWeight);
            };
            if (gp.Get() != GetResult.Point) return null;
            // A click away from every sample still returns normally, with a null result and a
            // status message.
            if (hovered == null) SetStatus("isovistpick", "No sample point near the click.", false);
            else ClearStatus("isovistpick");
            return hovered;
        }
        finally { Visible = true; }
    }

    void PickAndShowIsovist()
    {
        var result = PickIsovistPoint("Click a sample point to show its isovist (Esc to cancel)");
        if (result == null) return;
        // The conduit's selection is what the value label, export and viewport drawing read
        // afterwards.
        _conduit.SelectedTarget = result.Value.target;
        _conduit.SelectedIndex = result.Value.index;
        UpdateIsovistValueLabel();
        _doc.Views.Redraw();
    }

    void ClearShownIsovist()
    {
        _conduit.SelectedTarget = null;
        // An index of -1 marks no selection for UpdateIsovistValueLabel and PickAndExportIsovist.
        _conduit.SelectedIndex = -1;
        UpdateIsovistValueLabel();
        _doc.Views.Redraw();
    }

    void UpdateIsovistValueLabel()
    {
        // In quality mode the label is left as it is.
        if (_quality)
            return;
        var target = _conduit.SelectedTarget;
        var index = _conduit.SelectedIndex;
        if (target == null || index < 0)
        {
            _isovistValueLabel.Text = "";
            return;
        }
        // The value comes from the active metric's array, bounds-checked. A fraction of 0.437
        // shows as "44%".
        if (IsAreaMetric && target.ResultArea != null && index < target.ResultArea.Length)
            _isovistValueLabel.Text = $"Picked Point - Openness: {target.ResultArea[index]:F0}%";
        else if (!IsAreaMetric && target.ResultFraction != null && index < target.ResultFraction.Length)
            _isovistValueLabel.Text = $"Picked Point - Outdoor Visibility: {target.ResultFraction[index] * 100:F0}%";
        else
            _isovistValueLabel.Text = "";
    }

    void PickAndExportIsovist()
    {
        // Export works only on a point already chosen with the Pick button.
        if (_conduit.SelectedTarget == null || _conduit.SelectedIndex < 0)
        {
            SetStatus("isovistexport", "Pick a sample point first (Pick button).", true);
            return;
        }
        ExportIsovist(_conduit.SelectedTarget, _conduit.SelectedIndex);
    }

    public void ExportIsovistPublic(ViewTarget target, int index) => ExportIsovist(target, index);

    public bool TryGetBoundaryCircle(out Circle circle)
    {
        // The union of every target's bounding box gives the centre. Without any valid box, the
        // boundary curve's centroid is used instead. The radius is always _maxDist.
        circle = default;
        var bbox = BoundingBox.Empty;
        foreach (var target in _targets)
            bbox.Union(target.Geo.GetBoundingBox(true));
        Point3d center;
        Plane plane;
        if (bbox.IsValid)
        {
            center = bbox.Center;
            // The plane's normal is _boundaryPlane's Z axis when that plane is valid, otherwise
            // world Z.
            plane = new Plane(center, _boundaryPlane.IsValid ? _boundaryPlane.ZAxis : Vector3d.ZAxis);
        }
        else if (_boundary != null)
        {
            var massProps = AreaMassProperties.Compute(_boundary);
            // When area mass properties can't be computed, the boundary's bounding-box centre is
            // used.
            center = massProps?.Centroid ?? _boundary.GetBoundingBox(true).Center;
            plane = new Plane(center, _boundaryPlane.ZAxis);
        }
        else return false;
        circle = new Circle(plane, _maxDist.Value);
        return true;
    }

    /// <summary>Exports the last-computed isovist for a given sample point as a grouped set of curves:
    /// one ray per ring vertex (from the eye point) + the ring polygon, in an "Isovist" sub-layer.</summary>
    void ExportIsovist(ViewTarget target, int index)
    {
        // The index must lie within the isovist array. The mesh must exist because the eye's X and
        // Y come from its vertex.
        if (target.ResultMesh == null || target.ResultIsovists == null || index >= target.ResultIsovists.Length)
        {
            SetStatus("isovistexport", "Nothing to export for that point.", true);
            return;
        }

        var verts = target.ResultMesh.Vertices;
        var isovist = target.ResultIsovists[index];
        // Fewer than three ring points do not form a polygon.
        if (isovist.Length < 3)
        {
            SetStatus("isovistexport", "Isovist has too few points to export.", true);
            return;
        }
        // The rays are level: the eye sits at the ring's height (the result mesh is nudged off the face).
        var eye = new Point3d(verts[index].X, verts[index].Y, isovist[0].Z);

        // One undo record covers the boundary, rays and grouping, so a single undo removes the
        // whole export.
        var urs = _doc.BeginUndoRecord("Export Isovist");
        try
        {
            var layerIndex = ZLayers.EnsureToolLayer(_doc, ToolName);
            // The curves go on an "Isovist" sub-layer under the tool layer, created if needed.
            var subLayer = ZLayers.EnsureSubLayer(_doc, layerIndex, "Isovist", IsovistHoverConduit.IsovistColor);
            var attr = new ObjectAttributes { LayerIndex = subLayer };

            var polyPts = new Point3d[isovist.Length + 1]; // closed ring, single curve
            Array.Copy(isovist, polyPts, isovist.Length);
            polyPts[isovist.Length] = isovist[0];
            var boundary = new Polyline(polyPts).ToNurbsCurve();

            var groupIds = new List<Guid>();
            var bid = _doc.Objects.AddCurve(boundary, attr);
            // Failed additions are left out of the group list.
            if (bid != Guid.Empty) groupIds.Add(bid);
            foreach (var p in isovist)
            {
                var segId = _doc.Objects.AddCurve(new LineCurve(eye, p), attr);
                if (segId != Guid.Empty) groupIds.Add(segId);
            }

            // A group is made only when more than one curve was added.
            if (groupIds.Count > 1)
            {
                var groupIndex = _doc.Groups.Add();
                if (groupIndex >= 0)
                    foreach (var gid in groupIds)
                    {
                        var obj = _doc.Objects.Find(gid);
                        if (obj == null) continue;
                        // The attributes are copied, given the group and written back, because an
                        // object's attributes are changed through ModifyAttributes.
                        var objAttr = obj.Attributes.Duplicate();
                        objAttr.AddToGroup(groupIndex);
                        _doc.Objects.ModifyAttributes(obj, objAttr, true);
                    }
            }

            ClearStatus("isovistexport");
            // An isovist of 36 points reports "Exported isovist: 36 rays + boundary."
            SetStatus("prompt", $"Exported isovist: {isovist.Length} rays + boundary.", false);
        }
        finally { _doc.EndUndoRecord(urs); }
        _doc.Views.Redraw();
    }

    void UpdateHudStats(ViewTarget target)
    {
        // The object name row is always shown. Without a fraction result, only that row appears
        // and the gauge and histogram are cleared, even for the area metric.
        _stats.Title = HudTitle;
        var labels = new List<string>();
        var values = new List<string>();
        labels.Add("Object:");
        values.Add(target.Name);
        if (target.ResultFraction == null) { _stats.Labels = labels.ToArray(); _stats.Values = values.ToArray(); _gaugeHud.Gauge = null; _histHud.Histogram = null; return; }
        // The area branch shows the stored AvgArea, MinArea and MaxArea, while the fraction branch
        // below uses ShownStats.
        if (IsAreaMetric && target.ResultArea != null)
        {
            labels.Add("Points:");
            values.Add(target.ResultArea.Length.ToString());
            labels.AddRange(new[] { "Avg:", "Min:", "Max:" });
            values.AddRange(new[] { $"{target.AvgArea:F0}%", $"{target.MinArea:F0}%", $"{target.MaxArea:F0}%" });
            _stats.Labels = labels.ToArray();
            _stats.Values = values.ToArray();
            _gaugeHud.Gauge = BuildGauge(target);
            // The histogram is built only when the checkbox is explicitly checked; a null state
            // counts as off.
            _histHud.Histogram = _chkShowBinHistogram.Checked == true ? BuildHistogram(target) : null;
            UpdateColorBarLegend(target);
            return;
        }
        labels.Add("Points:");
        values.Add(target.ResultFraction.Length.ToString());
        labels.AddRange(new[] { "Avg:", "Min:", "Max:" });
        var (avg, min, max) = ShownStats(target);
        values.AddRange(new[] { $"{avg:F0}%", $"{min:F0}%", $"{max:F0}%" });
        _stats.Labels = labels.ToArray();
        _stats.Values = values.ToArray();
        _gaugeHud.Gauge = BuildGauge(target);
        _histHud.Histogram = _chkShowBinHistogram.Checked == true ? BuildHistogram(target) : null;
        UpdateColorBarLegend(target);
    }

    /// <summary>Builds the verdict gauge: the average score against the user's threshold. Returns null
    /// when the gauge is off, a non-default Quality metric is chosen, or there is no result.</summary>
    HudGauge? BuildGauge(ViewTarget target)
    {
        // No gauge when its checkbox is not explicitly checked, or when a quality metric other
        // than the first is selected.
        if (_chkShowVerdictGauge.Checked != true) return null;
        if (_quality && _qMetric.SelectedIndex != 0) return null;
        var threshold = _gaugeThreshold.Value;
        if (IsAreaMetric)
        {
            if (target.ResultArea == null || target.ResultArea.Length == 0) return null;
            // The verdict is met when the average reaches the threshold: 62 against 60 meets, 59
            // does not.
            return new HudGauge("Openness", target.AvgArea, threshold, target.AvgArea >= threshold, "of View Range is visible on average");
        }
        if (target.ResultFraction == null || target.ResultFraction.Length == 0) return null;
        // The fraction gauge compares the stored AvgPct, not the ShownStats average shown in the
        // panel.
        var meets = target.AvgPct >= threshold;
        var suffix = _quality ? "of the best possible score, on average" : "of rays reach outdoors, on average";
        return new HudGauge(MetricName, target.AvgPct, threshold, meets, suffix);
    }

    /// <summary>Counts the shown result values into 5 equal-width bins across 0..100%, listed from the
    /// top bin (80-100%) down, each bar tinted by its bin's mid-point colour on the active ramp.</summary>
    List<(string label, int count, SysDrawing.Color color)>? BuildHistogram(ViewTarget target)
    {
        double[]? resultPcts;
        double rangeLo, rangeHi;
        string rangeSuffix;
        if (IsAreaMetric)
        {
            resultPcts = target.ResultArea;
            rangeLo = 0; rangeHi = 100; rangeSuffix = "%";
        }
        else
        {
            resultPcts = ShownFraction(target)?.Select(f => f * 100).ToArray();
            rangeLo = 0; rangeHi = 100; rangeSuffix = "%";
        }
        // A missing or empty set of values gives no histogram.
        if (resultPcts == null || resultPcts.Length == 0) return null;

        const int binCount = 5;
        var counts = new int[binCount];
        // Math.Max keeps the division below from dividing by zero.
        var range = Math.Max(1e-9, rangeHi - rangeLo);
        foreach (var v in resultPcts)
        {
            // Each value maps to a fifth of the range, clamped to the end bins. Example: 40 gives
            // bin 2 (40-60), and exactly 100 gives 5, which is clamped to bin 4, so the top bin
            // holds 80-100 inclusive. Negative values fall into bin 0.
            var idx = (int)((v - rangeLo) / range * binCount);
            if (idx < 0) idx = 0;
            if (idx >= binCount) idx = binCount - 1;
            counts[idx]++;
        }

        // Highest bin first, matching the legend's top-down ticks.
        var result = new List<(string, int, SysDrawing.Color)>(binCount);
        for (var idxPos = binCount - 1; idxPos >= 0; idxPos--)
        {
            var loEdge = rangeLo + range * idxPos / binCount;
            var hiEdge = rangeLo + range * (idxPos + 1) / binCount;
            // The bar colour is taken at the bin's centre on the ramp: 0.9 for the top bin and 0.1
            // for the bottom.
            var midFrac = (idxPos + 0.5) / binCount;
            var color = ZElevationEngine.Sample(ActiveStops, midFrac);
            // The top bin's label reads "80-100%".
            result.Add(($"{loEdge:F0}-{hiEdge:F0}{rangeSuffix}", counts[idxPos], color));
        }
        return result;
    }

    /// <summary>Relabels the legend's colour bar with five ticks over the shown range (fixed 0-100% for
    /// openness and outdoor visibility, the shown data range for Quality) and the metric's name.</summary>
    void UpdateColorBarLegend(ViewTarget target)
    {
        // The bar always uses the active ramp, so it matches the colours ShowPreview applied.
        _colorBar.Stops = ActiveStops;
        if (IsAreaMetric) { _colorBar.BarTicks = new[] { "100%", "75%", "50%", "25%", "0%" }; _colorBar.Title = "Openness"; return; }
        if (_quality)
        {
            var (lo, hi) = ShownRange();
            // One decimal is used when the span is under 10 points. Example: lo 42 and hi 48 give
            // 48.0%, 46.5%, 45.0%, 43.5% and 42.0%.
            string F(double v) => (hi - lo) < 10 ? $"{v:F1}%" : $"{v:F0}%";
            _colorBar.BarTicks = new[]
            {
                F(hi), F(lo + (hi - lo) * 0.75), F(lo + (hi - lo) * 0.5), F(lo + (hi - lo) * 0.25), F(lo),
            };
            _colorBar.Title = MetricName;
        }
        else
        {
            _colorBar.BarTicks = new[] { "100%", "75%", "50%", "25%", "0%" };
            _colorBar.Title = MetricName;
        }
    }

    /// <summary>Per-target Compute history: restore a run's result, or "Clear History" to wipe the list.</summary>
    void ShowHistoryDialog(ViewTarget target)
    {
        var dialog = new Dialog { Title = target.Name + " - History", Padding = new Padding(12), Resizable = false };
        var ink = ZTokens.Ink;
        var inkColor = Color.FromArgb(ink.R, ink.G, ink.B, 255);
        var list = new StackLayout { Spacing = 6, Width = 320, HorizontalContentAlignment = HorizontalAlignment.Left };

        // Rebuilds all rows from target.History. It runs when the dialog is built, after Clear
        // History, and again once the dialog is shown.
        void Repopulate()
        {
            list.Items.Clear();
            if (target.History.Count == 0)
            {
                list.Items.Add(new Label { Text = "No history yet.", TextColor = inkColor });
                return;
            }
            foreach (var entry in target.History)
            {
                var row = new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                row.Items.Add(new StackLayoutItem(new Label { Text = entry.Summary, ToolTip = entry.Summary }, true));
                var restoreBtn = ZDialog.Btn("Restore");
                // Restoring closes the dialog, so it shows at most one restore per opening.
                restoreBtn.Click += (_, _) => { RestoreHistoryEntry(target, entry); dialog.Close(); };
                row.Items.Add(restoreBtn);
                list.Items.Add(row);
            }
        }

        Repopulate();
        var clearBtn = ZDialog.Btn("Clear History");
        // Clearing empties the target's History list in place and redraws the rows.
        clearBtn.Click += (_, _) => { target.History.Clear(); Repopulate(); };
        var closeBtn = ZDialog.Btn("Close");
        closeBtn.Click += (_, _) => dialog.Close();
        dialog.DefaultButton = closeBtn;
        // Close serves as both default and abort button, so Enter and Esc both close the dialog.
        dialog.AbortButton = closeBtn;

        dialog.Content = ZDialog.ModalLayout(
            new Label { Text = "Click a row to restore its parameters and result.", TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, Wrap = WrapMode.Word, Width = 320 },
            list,
            ZDialog.ButtonRow(clearBtn, closeBtn));
        ZTheme.Apply(dialog);
        dialog.Shown += (_, _) => Repopulate();
        ZDialog.AttachTestShot(dialog, "history_view");
        dialog.ShowModal(this);
    }

    void RestoreHistoryEntry(ViewTarget target, ViewComputeHistoryEntry entry)
    {
        // The stats are always restored; the per-point result only when the entry kept it.
        target.AvgPct = entry.AvgPct;
        target.MinPct = entry.MinPct;
        target.MaxPct = entry.MaxPct;
        if (entry.Fraction != null)
        {
            // The other result arrays belong to the replaced run, so they are cleared; afterwards
            // the target has no isovists to pick or export.
            target.ResultFraction = entry.Fraction;
            target.ResultSky = null;
            target.ResultScored = null;
            target.ResultArea = null;
            target.ResultExcluded = null;
            target.ResultIsovists = null;
            if (_quality && _qMetric.SelectedIndex != 0)
                _qMetric.SelectedIndex = 0; // layer changed: quality scores don't match the fraction layer
            target.Status = $"Avg {target.AvgPct:F0}% ({entry.PointCount} pts)";
            // The grid is rebuilt from the current settings, so the mesh is only attached when its vertex
            // count matches the restored values.
            var restoredMesh = BuildGridPlaneAndMesh(target, out _);
            // Example: an entry with 400 values and a current grid of 441 vertices leaves
            // ResultMesh null, and no preview is drawn.
            if (restoredMesh != null && restoredMesh.Vertices.Count == entry.Fraction.Length)
            {
                // The mesh is nudged off the surface, as computed meshes are, before it is stored
                // and previewed.
                NudgeMeshOffSurface(restoredMesh);
                target.ResultMesh = restoredMesh;
                ShowPreview(target);
            }
            else target.ResultMesh = null;
        }
        _selectedTarget = target;
        // The target list and HUD refresh whether or not a mesh was restored, showing the restored
        // stats.
        RebuildTargetList();
        UpdateHudStats(target);
        _doc.Views.Redraw();
    }
}
