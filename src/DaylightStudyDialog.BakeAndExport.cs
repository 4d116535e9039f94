using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik;

public partial class DaylightStudyDialog
{
    // --- HUD (in-viewport metric gauge, incl. building) ---

    // Build the verdict gauge to display, or null when it's off or there is no sDA/ASE result.
    HudGauge? BuildGauge(AnalysisTarget? target)
    {
        // The target's own LastComputedMetric only has to exist. The gauge kind comes from
        // _lastComputedMetric.
        if (_chkShowVerdictGauge.Checked != true || target == null
            || !target.LastComputedMetric.HasValue) return null;
        switch (_lastComputedMetric)
        {
            case zAnalyzeDaylightMetricKind.Sda:
            {
                double value = target.SdaPercent;
                string hint = $"of occupied floor area meets {_illumThreshold.Value:F0}lux ≥{_occupiedPct.Value:F0}% of hours";
                if (_chkShowBuildingSda.Checked == true)
                {
                    // The building-wide figure replaces the target's value only when some points
                    // contribute (ptsB > 0).
                    var (b, _, ptsB) = ComputeBuildingMetric();
                    if (ptsB > 0) { value = b; hint = $"of total occupied floor area meets {_illumThreshold.Value:F0}lux ≥{_occupiedPct.Value:F0}% of hours"; }
                }
                double passLine = _sdaPassPct.Value;
                // sDA passes at or above the pass line.
                return new HudGauge("sDA", value, passLine, value >= passLine, hint);
            }
            case zAnalyzeDaylightMetricKind.Ase:
                // ASE shows only when the target has a fail percent; without one there is no
                // gauge.
                if (target.AseFailPercent is { } af)
                {
                    double value = af;
                    string hint = $"of floor area over-lit >{_aseMaxHours.Value:F0} sun hrs/yr";
                    if (_chkShowBuildingSda.Checked == true)
                    {
                        var (b, _, ptsB) = ComputeBuildingMetric();
                        if (ptsB > 0) { value = b; hint = $"of total floor area over-lit >{_aseMaxHours.Value:F0} sun hrs/yr"; }
                    }
                    double passLine = _asePassPct.Value;
                    // ASE is lower-is-better, so it passes at or below the pass line.
                    return new HudGauge("ASE", value, passLine, value <= passLine, hint);
                }
                return null;
            default:
                return null;
        }
    }

    HudUdiBands? BuildUdiBands(AnalysisTarget? target)
    {
        // UDI bands need the autonomous percent. The other bands read 0 when missing.
        if (target == null || _lastComputedMetric != zAnalyzeDaylightMetricKind.Udi
            || target.UdiAutonomousPercent is not { } auto) return null;
        return new HudUdiBands(target.UdiFellPercent ?? 0, target.UdiSupplementPercent ?? 0,
            auto, target.UdiExceededPercent ?? 0, _udiAutoTargetPct.Value);
    }

    // Split the [lo,hi] range into bars with a bar boundary placed exactly on the pass line, so no bar
    // straddles pass and fail. Each side gets 1, 2 or 3 bars depending on its span (under 15, under 40,
    // or 40 and more); a side of zero span gets none.
    static List<double> BuildPassSplitEdges(double lo, double hi, double passLine)
    {
        List<double> edges = new() { lo };
        void Split(double a, double f, int n)
        {
            if (f - a < 1e-9) return;
            // For example, Split(0, 30, 2) adds 15 and 30. The last edge equals f, so the pass
            // line enters once.
            for (int i = 1; i <= n; i++) edges.Add(a + (f - a) * i / n);
        }
        double gapLo = passLine - lo, gapHi = hi - passLine;
        // For example, lo 0, hi 100 and pass 30 give 2 lower bars and 3 upper bars. The edges are
        // 0, 15, 30, 53.33, 76.67 and 100.
        int preLower = gapLo > 1e-9 ? (gapLo >= 40 ? 3 : gapLo >= 15 ? 2 : 1) : 0;
        int preUpper = gapHi > 1e-9 ? (gapHi >= 40 ? 3 : gapHi >= 15 ? 2 : 1) : 0;
        // With no lower span, the pass line is still added as an edge.
        if (preLower > 0) Split(lo, passLine, preLower); else edges.Add(passLine);
        // With no upper span, hi is added only if it lies above the last edge.
        if (preUpper > 0) Split(passLine, hi, preUpper); else if (edges[edges.Count - 1] < hi) edges.Add(hi);
        // Make sure the edges reach hi.
        if (edges[edges.Count - 1] < hi - 1e-9) edges.Add(hi);
        return edges;
    }

    // A fixed 5-bin histogram over the metric's 0-100% scale, colored from the current gradient stops.
    List<(string Label, int Count, System.Drawing.Color Color)> BuildNeutralHistogram(double[] values)
    {
        const int BinCount = 5;
        var counts = new int[BinCount];
        foreach (var v in values)
        {
            // Values map to a bin by fifths: 45% gives 2 (40-60%), and negative values clamp to
            // bin 0.
            int b = (int)(v / 100.0 * BinCount);
            if (b < 0) b = 0;
            if (b >= BinCount) b = BinCount - 1;  // 100% lands in the last bin, not bin 5
            counts[b]++;
        }
        var bars = new List<(string, int, System.Drawing.Color)>(BinCount);
        for (int i = BinCount - 1; i >= 0; i--)  // high at top, low at bottom
        {
            // Integer bounds: i = 2 gives the label "40-60%".
            int lo = i * 100 / BinCount;
            int hi = (i + 1) * 100 / BinCount;  // 20, 40, 60, 80, 100
            // Each bar is colored at its bin centre, so bin 2 samples the gradient at 0.5.
            var c = ZElevationEngine.Sample(_stops, (i + 0.5) / BinCount);
            bars.Add(($"{lo}-{hi}%", counts[i], c));
        }
        return bars;
    }

    // --- Analysis grid / identity / compute overrides ---

    // Bake the target's colored result mesh onto the tool layer. The previous preview mesh is removed
    // first; as a preview the new mesh is remembered on the target, otherwise it is an undoable bake.
    void Bake(AnalysisTarget target, bool intoPreview = false)
    {
        // A bake needs both the mesh and its per-vertex percentages. A preview fails silently.
        if (target.ResultMesh == null || target.ResultVertexPct == null)
        {
            if (!intoPreview) SetStatus(target.Id.ToString(), $"{target.Name}: nothing computed yet - click Compute.", isWarning: true);
            return;
        }
        // Deleting the old preview is never recorded for undo. For a bake, recording is restored
        // before the undo record opens. For a preview, it stays off until finally, so the new
        // preview mesh is not recorded either.
        bool wasRecording = _doc.UndoRecordingEnabled;
        _doc.UndoRecordingEnabled = false;
        if (target.PreviewMeshId.HasValue) _doc.Objects.Delete(target.PreviewMeshId.Value, true);
        target.PreviewMeshId = null;
        if (!intoPreview) _doc.UndoRecordingEnabled = wasRecording;
        uint undo = 0;
        // undo stays 0 for a preview; EndUndoRecord is only called for a bake.
        if (!intoPreview) undo = _doc.BeginUndoRecord(KeyPrefix);
        try
        {
            int layerIndex = ZLayers.EnsureToolLayer(_doc, KeyPrefix);
            var layer = _doc.Layers[layerIndex];
            // The tool layer is turned on so the result is visible.
            if (!layer.IsVisible) { layer.IsVisible = true; _doc.Layers.Modify(layer, layerIndex, quiet: true); }
            // Coloring works on a duplicate, so ResultMesh stays unchanged for later bakes.
            var colored = ZDaylightEngine.ColorByDaylight(
                target.ResultMesh.DuplicateMesh(), target.ResultVertexPct, _stops, target.MinPct, target.MaxPct,
                blur: _chkBlurGradient.Checked == true);
            // Strip the user-deleted faces so the colored copy shows the hole.
            RemoveExcludedFaces(colored, target.ResultMesh, target.Excluded);
            var attrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, LayerIndex = layerIndex };
            var bakedId = _doc.Objects.AddMesh(colored, attrs);
            // Guid.Empty means AddMesh failed, and nothing is remembered then.
            if (intoPreview && bakedId != Guid.Empty) target.PreviewMeshId = bakedId;
            // Hide the wireframe of every preview mesh.
            _wireHide.Ids = new HashSet<Guid>(_targets.Where(t => t.PreviewMeshId.HasValue).Select(t => t.PreviewMeshId!.Value));
        }
        finally
        {
            // The undo record is always closed, or recording restored, even if coloring throws.
            if (!intoPreview) _doc.EndUndoRecord(undo);
            else _doc.UndoRecordingEnabled = wasRecording;
        }
        _doc.Views.Redraw();
    }

    // Drop the conformed mesh's faces that sit on a user-deleted source face, so the colored copy shows
    // the hole. Source face i maps 1:1 to colored face i.
    static void RemoveExcludedFaces(Mesh colored, Mesh source, bool[]? excluded)
    {
        // A null excluded array means nothing was deleted.
        if (excluded == null) return;
        var srcFaces = source.Faces;
        var outFaces = colored.Faces;
        // Only faces present in both meshes are tested; faces past the shorter count are kept.
        int n = Math.Min(srcFaces.Count, outFaces.Count);
        var toDelete = new List<int>();
        for (int i = 0; i < n; i++)
        {
            var f = srcFaces[i];
            // excluded is indexed by source vertex index. A face drops when any of its vertices is
            // marked. Indices past the array count as kept, and D is read only for quads.
            bool drop = (f.A < excluded.Length && excluded[f.A]) || (f.B < excluded.Length && excluded[f.B])
                        || (f.C < excluded.Length && excluded[f.C])
                        || (f.IsQuad && f.D < excluded.Length && excluded[f.D]);
            if (drop) toDelete.Add(i);
        }
        if (toDelete.Count == 0) return;
        // Faces are deleted once after the scan, so indices still match source faces during the
        // loop.
        outFaces.DeleteFaces(toDelete);
        // Vertices are culled before normals are recomputed, so the normals follow the trimmed
        // mesh.
        colored.Vertices.CullUnused();
        colored.Normals.ComputeNormals();
    }

    // Bake every target that has a computed result.
    void BakeAll()
    {
        // This filters only on ResultMesh. Bake still warns per target when ResultVertexPct is
        // missing.
        var computed = _targets.Where(t => t.ResultMesh != null).ToList();
        if (computed.Count == 0)
        {
            SetStatus("bakeall", "Nothing computed yet - click Compute.", isWarning: true);
            return;
        }
        // Each target gets its own undo record.
        foreach (var target in computed) Bake(target);
    }

    // --- Export sizing / preview ---

    // Custom = the last size row.
    bool IsCustomSize => _size.SelectedIndex == SizeItems.Length - 1;

    // Selected export size, honouring the Custom W/H steppers.
    (int Width, int Height) SelectedExportSize()
    {
        // Custom stepper values are truncated to int.
        if (IsCustomSize) return ((int)_customW.Value, (int)_customH.Value);
        // A SelectedIndex of -1 (no selection) falls back to the first size.
        var (_, w, h) = SizeItems[Math.Max(0, _size.SelectedIndex)];
        return (w, h);
    }

    // Create the floating image-preview view at the export size, so its aspect matches the export ratio.
    // Resizes are aspect-locked by OnImagePreviewViewModified.
    void OpenImagePreviewView()
    {
        // Only one preview view exists at a time.
        if (_imagePreviewView != null) return;
        var (w, h) = SelectedExportSize();
        var placement = new System.Drawing.Rectangle(100, 100, w, h);
        var view = _doc.Views.Add("Image Preview", DefinedViewportProjection.Top, placement, true);
        // If the view can't be created, the toggle is unticked.
        if (view == null) { _chkImagePreview.Checked = false; return; }
        // The flag is set around programmatic resizes so the Modified handler ignores them.
        _imagePreviewSuppressModified = true;
        view.Size = new System.Drawing.Size(w, h);
        // The last known size is read back after the resize, because it is the view's actual size.
        _imagePreviewLastKnownSize = view.Size;
        _imagePreviewSuppressModified = false;
        // The ratio comes from the export size; for example, 1920×1080 gives 1.778.
        _imagePreviewAspectRatio = (double)w / h;
        var vp = view.ActiveViewport;
        // The Arctic mode is applied only if a mode of that name exists.
        var arc = DisplayModeDescription.FindByName("Arctic");
        if (arc != null) vp.DisplayMode = arc;
        _imagePreviewView = view;
        // Turn the grid preview off for the picture.
        if (_chkShowGrid.Checked == true) _chkShowGrid.Checked = false;
        // Zoom once to all targets; afterwards the preview's camera is free to move.
        var fit = BoundingBox.Empty;
        foreach (var t in _targets) fit.Union(t.Geo.GetBoundingBox(accurate: true));
        // With no valid target box, the viewport zooms to extents instead.
        if (fit.IsValid) vp.ZoomBoundingBox(fit); else vp.ZoomExtents();
        view.Redraw();
        // Watch for when the preview window is closed so we can reset the checkbox.
        RhinoApp.Idle += OnImagePreviewIdleCheck;
        RhinoView.Modified += OnImagePreviewViewModified;
    }

    void OnImagePreviewIdleCheck(object? sender, EventArgs e)
    {
        // Idle fires repeatedly; there is nothing to watch without a preview.
        if (_imagePreviewView == null) return;
        // Views.Find returns null once the view has been closed by the user.
        if (_doc.Views.Find(_imagePreviewView.MainViewport.Id) == null)
        {
            // Unsubscribe before clearing the field so neither handler runs against a view that no
            // longer exists.
            RhinoApp.Idle -= OnImagePreviewIdleCheck;
            RhinoView.Modified -= OnImagePreviewViewModified;
            _imagePreviewView = null;
            _chkImagePreview.Checked = false;
        }
    }

    // Keep the aspect locked: when the user resizes the preview, recompute the height from the width
    // using the export ratio and resize again. Camera and zoom are left untouched.
    void OnImagePreviewViewModified(object? sender, ViewEventArgs e)
    {
        // Resizes made by this dialog are ignored.
        if (_imagePreviewView == null || _imagePreviewSuppressModified) return;
        // Only the preview view's own changes are handled.
        if (e.View?.ActiveViewportID != _imagePreviewView.ActiveViewport.Id) return;
        var sz = _imagePreviewView.Size;
        // An unchanged size or a zero-sized window is skipped.
        if (sz == _imagePreviewLastKnownSize || sz.Width <= 0 || sz.Height <= 0) return;
        // For example, width 800 at ratio 1.778 gives height 450.
        int height = (int)Math.Round(sz.Width / _imagePreviewAspectRatio);
        var enforced = new System.Drawing.Size(sz.Width, height);
        if (enforced != sz)
        {
            _imagePreviewSuppressModified = true;
            _imagePreviewView.Size = enforced;
            _imagePreviewSuppressModified = false;
        }
        // The enforced size is remembered so the follow-up event for that size returns early.
        _imagePreviewLastKnownSize = enforced;
        _imagePreviewView.Redraw();
    }

    void CloseImagePreviewView()
    {
        if (_imagePreviewView == null) return;
        // Handlers are removed before Close so closing doesn't reach them.
        RhinoApp.Idle -= OnImagePreviewIdleCheck;
        RhinoView.Modified -= OnImagePreviewViewModified;
        var v = _imagePreviewView;
        _imagePreviewView = null;  // null first so the Idle watcher won't double-handle
        v.Close();
    }

    // Apply the current export size to the already-open preview view (no-op when it isn't open).
    void ResizeImagePreviewView()
    {
        if (_imagePreviewView == null) return;
        var (w, h) = SelectedExportSize();
        // A new size also changes the ratio the aspect lock enforces.
        _imagePreviewAspectRatio = (double)w / h;
        _imagePreviewSuppressModified = true;
        _imagePreviewView.Size = new System.Drawing.Size(w, h);
        _imagePreviewLastKnownSize = _imagePreviewView.Size;
        _imagePreviewSuppressModified = false;
        _imagePreviewView.Redraw();
    }

    // Repopulate the Image Export group from the size combo, the custom steppers and the preview toggle (6px spacing).
    void RebuildExportItems()
    {
        if (_exportContent == null) return;  // panel not built yet
        // Items are re-added in order: size row, then the custom row only for Custom, then the
        // preview toggle.
        _exportContent.Items.Clear();
        ZDialog.AddSpaced(_exportContent, _imageSizeRow, 6);
        if (IsCustomSize)   // W/H steppers, right under the size
        {
            ZDialog.AddSpaced(_exportContent, _customSizeRow, 6);
        }
        ZDialog.AddSpaced(_exportContent, _chkImagePreview, 6);
    }

    // Show the W/H stepper row only for the custom size.
    void UpdateSizeRowVisibility() => RebuildExportItems();

    // EPW weather file row: label and browse button.
    Control EpwFileRow()
    {
        _btnBrowseEpw.Width = 160;
        var lbl = new Label
        {
            Text = "EPW File",
            Width = LabelW,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The label and the button share one tooltip.
        var tip = "Select an EnergyPlus Weather (.epw) file for the analyzed site.";
        lbl.ToolTip = tip;
        _btnBrowseEpw.ToolTip = tip;
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { lbl, new StackLayoutItem(_btnBrowseEpw, false) }
        };
    }

    // Keep the reflectance category rows visible.
    void UpdateReflectanceRowVisibility()
    {
        if (_reflCategoryRows != null) _reflCategoryRows.Visible = true;
    }

    // Only Custom mode uses per-object occluder picks, so the count label is enabled only there.
    void UpdateOccluderRowVisibility() =>
        _occluderCountLabel.Enabled = _occluderMode.SelectedIndex == (int)OccluderMode.Custom;

    // Swap the metric-specific fields into the slot and re-title the window to track the active metric.
    void UpdateMetricRowVisibility()
    {
        if (_metricFieldsSlot == null) return;  // metric section not built yet
        var metric = CurrentMetric;
        // Any metric other than ASE or UDI shows the sDA fields.
        _metricFieldsSlot.Content = metric switch
        {
            zAnalyzeDaylightMetricKind.Ase => _aseFieldsRow,
            zAnalyzeDaylightMetricKind.Udi => _udiFieldsRow,
            _ => _sdaFieldsRow,
        };
        var tag = metric switch { zAnalyzeDaylightMetricKind.Ase => "ASE",
            zAnalyzeDaylightMetricKind.Udi => "UDI", _ => "sDA" };
        Title = "Analyze Daylight (" + tag + ")";
        // The building-wide figure doesn't apply to UDI.
        _chkShowBuildingSda.Enabled = !(metric == zAnalyzeDaylightMetricKind.Udi);
    }

    // Legend of the four classification categories in the classification preview's colors.
    static Control ClassificationLegendRow()
    {
        Control Swatch(System.Drawing.Color c, string label)
        {
            var dot = new Drawable { Width = 10, Height = 10 };
            // System.Drawing's 0–255 channels become Eto's 0–1 floats, always fully opaque.
            dot.Paint += (_, e) => e.Graphics.FillRectangle(new Eto.Drawing.Color(c.R / 255f, c.G / 255f, c.B / 255f, 1), 0, 0, 10, 10);
            var txt = new Label { Text = label, TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, Wrap = WrapMode.None };
            return new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, VerticalContentAlignment = VerticalAlignment.Center, Items = { dot, txt } };
        }
        return new StackLayout
        {
            Orientation = Orientation.Horizontal, Spacing = RowIconGlyphSize,
            Items =
            {
                Swatch(ZDaylightEngine.ClassCeilingColor, "Ceiling"), Swatch(ZDaylightEngine.ClassWallColor, "Wall"),
                Swatch(ZDaylightEngine.ClassFloorColor, "Floor"), Swatch(ZDaylightEngine.ClassOtherColor, "Other"),
            },
        };
    }

    void UpdateClassificationPreview()
    {
        bool on = _chkPreviewClass.Checked == true;
        if (_classLegendRow != null && _displayContent != null)
        {
            bool inPanel = _displayContent.Items.Any(item => item.Control == _classLegendRow);
            // The legend goes at index 1, after the panel's first item, and is only inserted when
            // absent.
            if (on && !inPanel) _displayContent.Items.Insert(1, _classLegendRow);
            else if (!on && inPanel) _displayContent.Items.Remove(_displayContent.Items.First(item => item.Control == _classLegendRow));
        }
        // With a target selected, its occluders are used. Otherwise the whole document is
        // collected with no exclusions.
        _classPreview.PreviewMesh = on
            ? ZDaylightEngine.BuildClassificationPreviewMesh(_selectedTarget != null ? GetOccluders(_selectedTarget) : ZDaylightEngine.CollectOccluders(_doc, Array.Empty<ZDaylightEngine.OccluderExclusion>()), _doc.ModelUnitSystem)
            : null;
        _doc.Views.Redraw();
    }

    // --- Interactivity watchers ---

    // Document events: re-collect occluders + refresh the preview when the relevant doc state changes
    // (layer changes, attribute edits, object add/remove/replace). Cheap to over-fire - the dialog is modeless, so the
    // user may tweak geometry mid-session; a stale count would mislead before Compute.
    void OnLayerOrVisibilityChanged(object? sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
    {
        // Events from other documents are ignored.
        if (e.Document != _doc) return;
        QueueOccluderSetChanged();
    }

    void OnObjectAttributesChanged(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (e.Document != _doc) return;
        QueueOccluderSetChanged();
    }

    void OnObjectAddedOrRemoved(object? sender, RhinoObjectEventArgs e)
    {
        if (e.TheObject.Document != _doc) return;
        QueueOccluderSetChanged();
    }

    // When a block instance holding analysis targets is deleted (as by an explode), stage each member's
    // grid plane / density / custom name / compute history so OnObjectAdded can restore it onto the
    // freshly-added geometry.
    void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
    {
        if (e.TheObject.Document != _doc) return;
        QueueOccluderSetChanged();
        // Only a deleted block instance has members to stage.
        if (e.TheObject is not InstanceObject inst) return;
        // A block member target shares the instance's Id.
        var explodedTargets = _targets.Where(t => t.IsBlockMember && t.Id == inst.Id).ToList();
        if (explodedTargets.Count == 0) return;
        foreach (var target in explodedTargets)
            _pendingExplodeMembers.Add(new PendingExplodeMember
            {
                MemberId = target.MemberId!.Value,
                Plane = target.UseManualPlane ? target.ManualPlane : null,
                GridDensity = target.GridDensity,
                CustomName = target.CustomName,
                // The compute history travels as its persisted text.
                History = target.History.Count > 0 ? string.Join("\n", target.History.Select(h => h.ToPersistLine())) : null,
            });
    }

    // Pair each newly added (non-block) object with the oldest staged member: write the member's
    // metadata onto the object, then replace the member's target with one for the new geometry.
    void OnObjectAdded(object? sender, RhinoObjectEventArgs e)
    {
        if (e.TheObject.Document != _doc) return;
        QueueOccluderSetChanged();
        if (_pendingExplodeMembers.Count == 0) return;
        // Skip block instances - only plain geometry takes the restore.
        if (e.TheObject is InstanceObject) return;
        // Pairing relies on order alone: each added object takes the oldest staged member.
        var pending = _pendingExplodeMembers[0];
        _pendingExplodeMembers.RemoveAt(0);
        var newRo = e.TheObject;
        var attrs = newRo.Attributes.Duplicate();
        var ud = attrs.UserDictionary;
        if (pending.Plane is { } p)
        {
            // The plane is stored as origin plus X and Y axes.
            ud.Set("zAnalyzeDaylight_GridPlane_Origin", p.Origin);
            ud.Set("zAnalyzeDaylight_GridPlane_X", p.XAxis);
            ud.Set("zAnalyzeDaylight_GridPlane_Y", p.YAxis);
        }
        if (pending.GridDensity.HasValue)
        {
            ud.Set("zAnalyzeDaylight_Result_GridDensity", pending.GridDensity.Value);
        }
        if (pending.CustomName != null)
        {
            ud.Set("zAnalyzeDaylight_Result_CustomName", pending.CustomName);
        }
        if (pending.History != null)
        {
            ud.Set("zAnalyzeDaylight_Result_History", pending.History);
        }
        // The restored entries are written before the new target is added, so
        // TryLoadResultFromObject can read them.
        _doc.Objects.ModifyAttributes(newRo, attrs, quiet: true);
        // Replace the block member's target with one for the new geometry, reload its result
        // and refresh its grid preview.
        var oldTarget = _targets.FirstOrDefault(t => t.IsBlockMember && t.MemberId == pending.MemberId);
        // The staged entry is consumed even when no old target or geometry is found.
        if (oldTarget != null && newRo.Geometry != null)
        {
            // AddTarget appends, so the new target is read as the last element.
            _targets.Remove(oldTarget);
            if (AddTarget(newRo.Id, newRo.Geometry, newRo))
            {
                var added = _targets[_targets.Count - 1];
                added.Index = oldTarget.Index;  // preserve sorted position in ListView
                TryLoadResultFromObject(added);
                RebuildGridPreview(added);
            }
        }
    }

    // Coalesces bursty doc events into one refresh on the UI thread.
    void QueueOccluderSetChanged()
    {
        // While a refresh is queued, further events are dropped.
        if (_occluderRefreshPending) return;
        _occluderRefreshPending = true;
        Application.Instance.AsyncInvoke(() =>
        {
            // The flag is cleared before the refresh, so events raised during it queue another.
            _occluderRefreshPending = false;
            OnOccluderSetChanged();
        });
    }

    void OnOccluderSetChanged()
    {
        UpdateOccluderCountLabel();
        if (_chkPreviewClass.Checked == true) UpdateClassificationPreview();
    }

    void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (e.Document != _doc) return;
        QueueOccluderSetChanged();
    }

    // --- Export sizing / preview / image + file export ---

    // Push the north arrow toggle and export ratio into the safe-frame conduit, then redraw a few times.
    void UpdateExportPreview()
    {
        var (width, height) = SelectedExportSize();
        _safeFrameConduit.NorthArrowVisible = _chkNorthArrow.Checked == true;
        // A zero height falls back to a ratio of 1.0.
        _safeFrameConduit.AspectRatio = height > 0 ? (double)width / height : 1.0;
        _doc.Views.Redraw();
        RedrawBurst();
    }

    void RedrawBurst()
    {
        // Four redraws about 30 ms apart; the timer stops itself.
        var timer = new UITimer { Interval = 0.03 };   // 30ms
        int ticks = 0;
        timer.Elapsed += (_, _) =>
        {
            _doc.Views.Redraw();
            if (++ticks >= 4) timer.Stop();
        };
        timer.Start();
    }

    void ExportPng()
    {
        var view = _doc.Views.ActiveView;
        if (view == null) return;
        // Invalid file-name characters become "_"; for example, "A/B" gives "A_B".
        var safe = string.Join("_", (_selectedTarget?.Name ?? "DaylightStudy").Split(Path.GetInvalidFileNameChars()));
        using var dlg = new SaveFileDialog
        {
            Title = "Export Daylight Study Image",
            FileName = safe,
        };
        dlg.Filters.Add(new FileFilter("PNG Image", "*.png"));
        if (dlg.ShowDialog(this) != DialogResult.Ok) return;
        var filePath = dlg.FileName;
        // The extension is appended only when missing, compared case-insensitively.
        if (!filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) filePath += ".png";
        var (width, height) = SelectedExportSize();
        UpdateExportPreview();
        _doc.Views.Redraw();
        // Pending redraws are processed before the capture.
        RhinoApp.Wait();
        // The capture is made at the export size, independent of the view's size.
        using var bmp = view.CaptureToBitmap(new System.Drawing.Size(width, height), true, false, true);
        _doc.Views.Redraw();
        // A failed capture writes nothing and shows no message.
        if (bmp == null) return;
        bmp.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
    }

    void ExportExcel()
    {
        // The name is sanitized the same way as the PNG export.
        var safe = string.Join("_", (_selectedTarget?.Name ?? "DaylightStudy").Split(Path.GetInvalidFileNameChars()));
        using var dlg = new SaveFileDialog
        {
            Title = "Export Daylight Study Workbook",
            FileName = safe,
        };
        dlg.Filters.Add(new FileFilter("Excel Workbook", "*.xlsx"));
        if (dlg.ShowDialog(this) != DialogResult.Ok) return;
        var filePath = dlg.FileName;
        // The extension is appended only when missing, compared case-insensitively.
        if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) filePath += ".xlsx";
        ExportHistoryToExcel(filePath);
    }
}
