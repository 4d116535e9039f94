/*
 * Handles the daylight study dialog's teardown, its settings, its event wiring, edge gathering and
 * compute history records. LoadSettings fills the controls from the plug-in's settings store, or
 * from hard-coded defaults when resetting. SaveSettings writes the same keys back when the dialog
 * closes. The colour gradient is shared state in _stops: it is parsed from and serialized to a
 * "pos,RRGGBB;..." string stored under a separate key per metric, and _gradientUserModified
 * decides whether a metric switch may replace it. Most event handlers forward to refresh methods.
 * CollectEdges turns geometry into outline curves, and ComputeHistoryEntry flattens one
 * computation's inputs and results into a single pipe-delimited line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace BrabeVik
{
    public partial class DaylightStudyDialog : Form
    {
        #region Layout constants

        /// <summary>Fixes a control's width to the shared column width.</summary>
        internal static Control WrapRow(Control c) { c.Width = ColW; return c; }

        #endregion

        #region OnClosed

        /// <summary>
        /// Document events are unsubscribed first so that no handler keeps running against this
        /// dialog after it is gone; only then are overlays stopped, previews removed and settings
        /// saved.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            RhinoDoc.LayerTableEvent -= OnLayerOrVisibilityChanged;
            RhinoDoc.ModifyObjectAttributes -= OnObjectAttributesChanged;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.UndeleteRhinoObject -= OnObjectAddedOrRemoved;
            RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;

            // Every HUD overlay and display conduit is switched off so that nothing from the
            // dialog keeps drawing in the viewports once it has closed.
            _stats.SetActive(false);
            _colorBar.SetActive(false);
            _gaugeHud.SetActive(false);
            _histHud.SetActive(false);
            _safeFrameConduit.Enabled = false;
            _wireHide.Enabled = false;
            _classPreview.Enabled = false;
            // The idle handler is detached before the preview view is closed, so the handler
            // cannot touch a closed view; the field is then nulled.
            RhinoApp.Idle -= OnImagePreviewIdleCheck;
            _imagePreviewView?.Close();
            _imagePreviewView = null;

            // Any running computation is cancelled through each target's token source before its
            // preview mesh is deleted below.
            foreach (var t in _targets)
                t.Cts?.Cancel();

            // Undo recording is suspended while the temporary preview meshes are deleted, so those
            // deletions never reach the user's undo stack. The earlier state is restored
            // afterwards instead of being forced back on.
            bool prev = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            foreach (var t in _targets)
            {
                if (t.PreviewMeshId.HasValue)
                    _doc.Objects.Delete(t.PreviewMeshId.Value, true);
            }
            _doc.UndoRecordingEnabled = prev;

            // Settings are written once cleanup is done; the redraw then clears the deleted
            // previews and the disabled overlays from the screen.
            SaveSettings();
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        #endregion

        #region Gradient persistence helpers

        /// <summary>Returns the (settings key, factory-default gradient string) pair
        /// for the given metric, so each metric keeps its own persisted preset.</summary>
        private (string key, string fallback) GradientKeyAndFallback(zAnalyzeDaylightMetricKind metric)
        {
            // Ase and Udi each get their own key. Every other value, Sda included, falls to the
            // Sda key and default, so an unknown metric still yields a usable preset.
            switch (metric)
            {
                case zAnalyzeDaylightMetricKind.Ase: return ("zAnalyzeDaylight_gradientAse", DefaultGradientAse);
                case zAnalyzeDaylightMetricKind.Udi: return ("zAnalyzeDaylight_gradientUdi", DefaultGradientUdi);
                default: return ("zAnalyzeDaylight_gradientSda", DefaultGradientSda);
            }
        }

        /// <summary>
        /// Reads entries separated by ';', each "position,hex colour". For example,
        /// "0,FF0000;1,0000FF" gives a red stop at 0 and a blue stop at 1. An entry is skipped when
        /// it lacks exactly two fields or has an unparseable position, and a bad hex value is
        /// skipped through the swallowed exception. An empty string yields an empty list, which
        /// callers treat as the signal to use the fallback.
        /// </summary>
        private static List<ZElevationEngine.Stop> ParseGradient(string grad)
        {
            var list = new List<ZElevationEngine.Stop>();
            var parts = grad.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                var kv = p.Split(new[] { ',' }, StringSplitOptions.None);
                if (kv.Length == 2 && double.TryParse(kv[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double pos))
                {
                    try
                    {
                        // The hex text is read base 16 and split by shifts and masks. For example,
                        // "2EA043" becomes 0x2EA043, giving R 0x2E, G 0xA0 and B 0x43; any bits
                        // above the low 24 are ignored, so alpha is never kept.
                        int rgb = Convert.ToInt32(kv[1], 16);
                        list.Add(new ZElevationEngine.Stop(pos, System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)));
                    }
                    catch { }
                }
            }
            return list;
        }

        /// <summary>
        /// The exact inverse of ParseGradient: the position is written in invariant culture so the
        /// decimal separator is always '.', and the colour as six uppercase hex digits without
        /// alpha. For example, a stop at 0.5 with colour (255,128,0) becomes "0.5,FF8000".
        /// </summary>
        private static string SerializeGradient(IEnumerable<ZElevationEngine.Stop> stops) =>
            string.Join(";", stops.Select(st => $"{st.Pos.ToString(CultureInfo.InvariantCulture)},{st.Col.R:X2}{st.Col.G:X2}{st.Col.B:X2}"));

        /// <summary>Load the gradient persisted for <paramref name="metric"/> into the
        /// shared <see cref="_stops"/> list, unless the user has already personalised
        /// it for this session (in which case the user's current selection wins and
        /// they will re-apply via the Save Preset button when they want it stored).</summary>
        private void SwitchMetricGradient(zAnalyzeDaylightMetricKind metric)
        {
            // When the user has edited the gradient this session, the current stops are kept and
            // nothing is loaded or redrawn.
            if (!_gradientUserModified)
            {
                var settings = BrabeVikPlugIn.Instance.Settings;
                var (key, fallback) = GradientKeyAndFallback(metric);
                string grad = settings.GetString(key, fallback);
                var parsed = ParseGradient(grad);
                // A stored string that yields no stops falls back to the factory default for that
                // metric, so _stops never ends up empty from bad stored text.
                if (parsed.Count == 0) parsed = ParseGradient(fallback);
                _stops.Clear();
                _stops.AddRange(parsed);
                _gradientBar?.Invalidate();
                // The bar is repainted and the preview mesh recoloured so that both reflect the
                // newly loaded stops.
                RecolorPreview();
            }
            // After a metric switch the user is back to the per-metric preset
            // mechanism; clear the session flag.
            _gradientUserModified = false;
        }

        #endregion

        #region Settings

        /// <summary>
        /// With defaultsOnly true, no stored value is read and every control gets its hard-coded
        /// default. ResetDefaults_Click uses this. Each default literal appears twice, in the
        /// ternary and as the GetX fallback, so both copies must be changed together.
        /// </summary>
        private void LoadSettings(bool defaultsOnly = false)
        {
            var settings = BrabeVikPlugIn.Instance.Settings;

            _epwPath = defaultsOnly ? "" : settings.GetString("zAnalyzeDaylight_epwPath", "");
            double lo = defaultsOnly ? 8 : settings.GetDouble("zAnalyzeDaylight_hourLo", 8);
            double hi = defaultsOnly ? 18 : settings.GetDouble("zAnalyzeDaylight_hourHi", 18);
            _hourRange.SetRange(lo, hi, false);
            _occupiedPct.Value = defaultsOnly ? 50 : settings.GetInteger("zAnalyzeDaylight_occupiedPct", 50);
            _illumThreshold.Value = defaultsOnly ? 300 : settings.GetInteger("zAnalyzeDaylight_threshold", 300);
            // The stored metric index is clamped to 0–2, so a corrupt or stale value still selects
            // a valid entry.
            _metricMode.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(settings.GetInteger("zAnalyzeDaylight_metricIndex", 0), 0, 2);
            _aseThreshold.Value = defaultsOnly ? 1000 : settings.GetInteger("zAnalyzeDaylight_aseThreshold", 1000);
            _aseMaxHours.Value = defaultsOnly ? 250 : settings.GetInteger("zAnalyzeDaylight_aseMaxHours", 250);
            _udiLowerThreshold.Value = defaultsOnly ? 100 : settings.GetInteger("zAnalyzeDaylight_udiLower", 100);
            _udiUpperThreshold.Value = defaultsOnly ? 3000 : settings.GetInteger("zAnalyzeDaylight_udiUpper", 3000);
            _reflCeiling.Value = defaultsOnly ? 0.80 : settings.GetDouble("zAnalyzeDaylight_reflCeiling", 0.80);
            _reflWall.Value = defaultsOnly ? 0.50 : settings.GetDouble("zAnalyzeDaylight_reflWall", 0.50);
            _reflFloor.Value = defaultsOnly ? 0.20 : settings.GetDouble("zAnalyzeDaylight_reflFloor", 0.20);
            _reflOther.Value = defaultsOnly ? 0.35 : settings.GetDouble("zAnalyzeDaylight_reflOther", 0.35);
            // The reflectance mode and uniform value are set to index 0 and 0.5 on every load,
            // whether or not defaultsOnly is set; the stored uniform keys are not read here.
            _reflMode.SelectedIndex = 0;
            _reflUniform.Value = 0.5;
            // The stored size index is clamped to the bounds of SizeItems.
            _size.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(settings.GetInteger("zAnalyzeDaylight_size", 0), 0, SizeItems.Length - 1);
            _customW.Value = defaultsOnly ? 1920 : settings.GetInteger("zAnalyzeDaylight_customW", 1920);
            _customH.Value = defaultsOnly ? 1080 : settings.GetInteger("zAnalyzeDaylight_customH", 1080);
            // With defaultsOnly the || short-circuits to true, so all three overlay options
            // default to on and the store is not read.
            _chkNorthArrow.Checked = defaultsOnly || settings.GetBool("zAnalyzeDaylight_northArrow", true);
            _chkLabel.Checked = defaultsOnly || settings.GetBool("zAnalyzeDaylight_label", true);
            _chkGradient.Checked = defaultsOnly || settings.GetBool("zAnalyzeDaylight_gradient", true);

            // Called after the size index and custom dimensions are set, so visibility matches the
            // final selection.
            UpdateSizeRowVisibility();

            // CurrentMetric is read after _metricMode was assigned above, so the gradient preset
            // loaded is the one for the restored metric.
            var (gradKey, gradFallback) = GradientKeyAndFallback(CurrentMetric);
            string grad = defaultsOnly ? gradFallback : settings.GetString(gradKey, gradFallback);
            var parsed = ParseGradient(grad);
            if (parsed.Count == 0) parsed = ParseGradient(gradFallback);
            _stops.Clear();
            _stops.AddRange(parsed);
            _gradientBar?.Invalidate();
            // Clearing the flag lets the next metric switch load its own preset instead of keeping
            // these stops.
            _gradientUserModified = false;
        }

        /// <summary>
        /// Writes the same keys LoadSettings reads. Numeric controls are truncated by the int cast,
        /// so 299.7 is stored as 299, and checkboxes use "== true" so an indeterminate (null) state
        /// is saved as false.
        /// </summary>
        private void SaveSettings()
        {
            var settings = BrabeVikPlugIn.Instance.Settings;
            settings.SetString("zAnalyzeDaylight_epwPath", _epwPath);
            settings.SetDouble("zAnalyzeDaylight_hourLo", _hourRange.LoValue);
            settings.SetDouble("zAnalyzeDaylight_hourHi", _hourRange.HiValue);
            settings.SetInteger("zAnalyzeDaylight_occupiedPct", (int)_occupiedPct.Value);
            settings.SetInteger("zAnalyzeDaylight_threshold", (int)_illumThreshold.Value);
            settings.SetInteger("zAnalyzeDaylight_metricIndex", _metricMode.SelectedIndex);
            settings.SetInteger("zAnalyzeDaylight_aseThreshold", (int)_aseThreshold.Value);
            settings.SetInteger("zAnalyzeDaylight_aseMaxHours", (int)_aseMaxHours.Value);
            settings.SetInteger("zAnalyzeDaylight_udiLower", (int)_udiLowerThreshold.Value);
            settings.SetInteger("zAnalyzeDaylight_udiUpper", (int)_udiUpperThreshold.Value);
            settings.SetDouble("zAnalyzeDaylight_reflCeiling", _reflCeiling.Value);
            settings.SetDouble("zAnalyzeDaylight_reflWall", _reflWall.Value);
            settings.SetDouble("zAnalyzeDaylight_reflFloor", _reflFloor.Value);
            settings.SetDouble("zAnalyzeDaylight_reflOther", _reflOther.Value);
            // The reflectance mode is stored as a bool that is true only for index 1.
            settings.SetBool("zAnalyzeDaylight_uniformRefl", _reflMode.SelectedIndex == 1);
            settings.SetDouble("zAnalyzeDaylight_reflUniformVal", _reflUniform.Value);
            settings.SetInteger("zAnalyzeDaylight_size", _size.SelectedIndex);
            settings.SetInteger("zAnalyzeDaylight_customW", (int)_customW.Value);
            settings.SetInteger("zAnalyzeDaylight_customH", (int)_customH.Value);
            settings.SetBool("zAnalyzeDaylight_northArrow", _chkNorthArrow.Checked == true);
            settings.SetBool("zAnalyzeDaylight_label", _chkLabel.Checked == true);
            settings.SetBool("zAnalyzeDaylight_gradient", _chkGradient.Checked == true);

            // Save to the metric-specific gradient key only. Clobbering the
            // factory Sda key from an ASE / UDI session would silently corrupt
            // the classic Sda preset on the next Load.
            var (perKey, _) = GradientKeyAndFallback(CurrentMetric);
            settings.SetString(perKey, SerializeGradient(_stops));
        }

        #endregion

        #region Constants

        /// <summary>
        /// The Custom entry carries 0 x 0; its real dimensions live in _customW and _customH.
        /// LoadSettings clamps the stored index to this array's length, so adding or removing
        /// entries changes which indices are valid.
        /// </summary>
        private static readonly (string Name, int W, int H)[] SizeItems = {
            ("Medium (1600x1200)", 1600, 1200),
            ("Large (2048x1536)", 2048, 1536),
            ("Custom", 0, 0)
        };

        /// <summary>Progress arc track: light warm grey.</summary>
        private static readonly Color SpinnerTrackColor = Color.FromArgb(0xE0, 0xDC, 0xD8, 0xFF);

        /// <summary>Progress arc fill: green.</summary>
        private static readonly Color SpinnerProgressColor = Color.FromArgb(0x2E, 0xA0, 0x43, 0xFF);

        // Status colours: good / fail
        private static readonly System.Drawing.Color StatusGood = ZTheme.StatusGoodSD;
        /// <summary>
        /// Both status colours are taken from the shared theme rather than defined here.
        /// </summary>
        private static readonly System.Drawing.Color StatusFail = ZTheme.StatusFailSD;

        #endregion

        #region Event handlers

        private void BrowseEpw_Click(object sender, EventArgs e)
        {
            BrowseEpw();
        }

        /// <summary>
        /// The order matters: rows are updated, the metric's gradient preset is loaded, and the
        /// metric is recorded before anything else. While a history entry is being restored, the
        /// handler stops there and leaves the display to the restore code.
        /// </summary>
        private void MetricMode_Changed(object sender, EventArgs e)
        {
            UpdateMetricRowVisibility();
            SwitchMetricGradient(CurrentMetric);
            _lastComputedMetric = CurrentMetric;
            if (_restoringHistoryEntry)
                return;

            if (_selectedTarget != null)
            {
                // A result already computed for this metric on the selected target is shown
                // directly, with no recompute.
                _selectedTarget.LastResultByMetric.TryGetValue(CurrentMetric, out ComputeResultSnapshot snapshot);
                if (snapshot != null)
                {
                    DisplaySnapshot(_selectedTarget, snapshot, 0, null);
                    return;
                }
                // No result exists for this metric, so the previous metric's mesh and range are
                // cleared. This keeps old values from being shown under the new metric's meaning;
                // the preview, stats, export preview and labels are then refreshed empty.
                _selectedTarget.ResultMesh = null;
                _selectedTarget.ResultVertexPct = null;
                _selectedTarget.MinPct = 0;
                _selectedTarget.MaxPct = 0;
                ShowPreview(_selectedTarget);
                UpdateStats(0);
                UpdateExportPreview();
                RebuildPointLabels();
            }
        }

        /// <summary>
        /// Choosing index 1 starts interactive occluder picking. The call is queued with
        /// AsyncInvoke so it runs after this change handler has returned.
        /// </summary>
        private void OccluderMode_Changed(object sender, EventArgs e)
        {
            UpdateOccluderRowVisibility();
            if (_occluderMode.SelectedIndex == 1)
                Application.Instance.AsyncInvoke(() => SelectOccluders());
        }

        /// <summary>
        /// Marks the gradient as edited so that SwitchMetricGradient keeps the user's stops on the
        /// next metric change.
        /// </summary>
        private void Gradient_Changed()
        {
            _gradientUserModified = true;
            RecolorPreview();
        }

        private void ChkShowGrid_CheckedChanged(object sender, EventArgs e)
        {
            _wireHide.ShowGrid = _chkShowGrid.Checked == true;
            _doc.Views.Redraw();
        }

        private void Recolor_Changed(object sender, EventArgs e)
        {
            RecolorPreview();
        }

        private void PointLabels_Changed(object sender, EventArgs e)
        {
            RebuildPointLabels();
        }

        private void ClassificationPreview_Changed(object sender, EventArgs e)
        {
            UpdateClassificationPreview();
        }

        /// <summary>
        /// The four threshold handlers only recompute the stats from the existing result, without
        /// recomputing; the vertex count is 0 when no target or result is selected.
        /// </summary>
        private void AseThreshold_ValueChanged(object sender, EventArgs e)
        {
            UpdateStats(_selectedTarget?.ResultVertexPct?.Length ?? 0);
        }

        private void AseMaxHours_ValueChanged(object sender, EventArgs e)
        {
            UpdateStats(_selectedTarget?.ResultVertexPct?.Length ?? 0);
        }

        private void UdiLower_ValueChanged(object sender, EventArgs e)
        {
            UpdateStats(_selectedTarget?.ResultVertexPct?.Length ?? 0);
        }

        private void UdiUpper_ValueChanged(object sender, EventArgs e)
        {
            UpdateStats(_selectedTarget?.ResultVertexPct?.Length ?? 0);
        }

        private void BakeAll_Click(object sender, EventArgs e)
        {
            BakeAll();
        }

        private void ExportPng_Click(object sender, EventArgs e)
        {
            ExportPng();
        }

        private void ExportExcel_Click(object sender, EventArgs e)
        {
            ExportExcel();
        }

        /// <summary>
        /// LoadSettings(true) restores the controls, and the HUDs are then re-enabled from their
        /// checkboxes. The verdict gauge and histogram checkboxes are not touched by LoadSettings,
        /// so they keep their current state. Manual occluders and each target's manual plane are
        /// also cleared before the lists and previews are rebuilt.
        /// </summary>
        private void ResetDefaults_Click(object sender, EventArgs e)
        {
            LoadSettings(true);
            _stats.Enabled = _chkLabel.Checked == true;
            _colorBar.Enabled = _chkGradient.Checked == true;
            _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
            _histHud.Enabled = _chkShowBinHistogram.Checked == true;
            _manualOccluderIds.Clear();
            _occluderMode.SelectedIndex = 0;
            UpdateOccluderCountLabel();
            UpdateOccluderRowVisibility();
            foreach (var t in _targets)
            {
                t.UseManualPlane = false;
                t.ManualPlane = null;
            }
            // The header slot may not exist yet, so the header is rebuilt only when it does.
            if (_targetColumnHeaderSlot != null)
                _targetColumnHeaderSlot.Content = BuildTargetColumnHeaderRow();
            RebuildTargetList();
            RebuildAllGridPreviews();
            UpdateReflectanceRowVisibility();
            UpdateMetricRowVisibility();
            UpdateExportPreview();
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Switching to Custom seeds the width and height from the active viewport, but only when a
        /// view exists and both dimensions are positive; otherwise the previous custom values stay.
        /// </summary>
        private void Size_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsCustomSize)
            {
                var view = _doc.Views.ActiveView;
                if (view != null)
                {
                    var vpSize = view.ActiveViewport.Size;
                    if (vpSize.Width > 0 && vpSize.Height > 0)
                    {
                        _customW.Value = vpSize.Width;
                        _customH.Value = vpSize.Height;
                    }
                }
            }
            UpdateSizeRowVisibility();
            UpdateExportPreview();
            ResizeImagePreviewView();
        }

        private void ChkNorthArrow_CheckedChanged(object sender, EventArgs e)
        {
            UpdateExportPreview();
        }

        private void ChkLabel_CheckedChanged(object sender, EventArgs e)
        {
            // The label checkbox drives the stats overlay, so turning labels off also hides the
            // on-screen stats.
            _stats.Enabled = _chkLabel.Checked == true;
            UpdateExportPreview();
        }

        private void ChkGradient_CheckedChanged(object sender, EventArgs e)
        {
            _colorBar.Enabled = _chkGradient.Checked == true;
            UpdateExportPreview();
        }

        private void ChkShowVerdictGauge_CheckedChanged(object sender, EventArgs e)
        {
            _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
        }

        private void ChkShowBinHistogram_CheckedChanged(object sender, EventArgs e)
        {
            _histHud.Enabled = _chkShowBinHistogram.Checked == true;
        }

        private void CustomW_ValueChanged(object sender, EventArgs e)
        {
            UpdateExportPreview();
            ResizeImagePreviewView();
        }

        private void CustomH_ValueChanged(object sender, EventArgs e)
        {
            UpdateExportPreview();
            ResizeImagePreviewView();
        }

        /// <summary>
        /// Checking opens the preview view and returns early; unchecking closes it.
        /// </summary>
        private void ChkImagePreview_CheckedChanged(object sender, EventArgs e)
        {
            if (_chkImagePreview.Checked == true)
            {
                OpenImagePreviewView();
                return;
            }
            CloseImagePreviewView();
        }

        /// <summary>
        /// The global density overrides each target's own density, and every target's grid preview
        /// is rebuilt and saved to its object. The target list is rebuilt once, after the loop
        /// rather than per target.
        /// </summary>
        private void GlobalDensity_ValueChanged(object sender, EventArgs e)
        {
            foreach (var t in _targets)
            {
                t.GridDensity = _globalDensity.Value;
                RebuildGridPreview(t);
                SaveResultToObject(t);
            }
            RebuildTargetList();
        }

        /// <summary>
        /// A click on empty list space clears the multi-selection, and the list is rebuilt only
        /// when something was actually selected.
        /// </summary>
        private void TargetListBackground_MouseDown(object sender, MouseEventArgs e)
        {
            if (_multiSel.Count > 0)
            {
                _multiSel.Clear();
                RebuildTargetList();
            }
        }

        private void LockHorizontalResize_Handler(object s, EventArgs e)
        {
            ZTheme.LockHorizontalResize(this);
        }

        /// <summary>
        /// The weather file is loaded lazily: only when none is loaded and a path is set, so
        /// repeated calls are cheap.
        /// </summary>
        private void EnsureEpwLoaded()
        {
            if (_epw == null && !string.IsNullOrEmpty(_epwPath))
                TryLoadEpw(_epwPath);
        }

        #endregion

        #region Edge collection

        /// <summary>Collects the outline curves of a geometry into <paramref name="edges"/>;
        /// block instances are exploded and walked recursively.</summary>
        private static void CollectEdges(GeometryBase geo, List<Curve> edges, RhinoObject owner = null)
        {
            // Breps and extrusions contribute their edge copies, meshes only their naked edges,
            // and a curve is added as the same instance rather than a copy. Block instances are
            // exploded, and each visible piece is copied, moved into place by its transform and
            // walked again with itself as owner. Geometry of any other type adds nothing. If
            // exploding throws, that instance adds no edges.
            switch (geo)
            {
                case Brep brep:
                    edges.AddRange(brep.DuplicateEdgeCurves());
                    return;

                case Extrusion extrusion:
                    {
                        var brep = extrusion.ToBrep();
                        if (brep != null)
                            edges.AddRange(brep.DuplicateEdgeCurves());
                        return;
                    }

                case Mesh mesh:
                    {
                        // Only boundary edges are taken, so a closed mesh adds no curves. Each
                        // polyline segment becomes a separate LineCurve; for example, a naked
                        // rectangle outline adds four lines.
                        var naked = mesh.GetNakedEdges();
                        if (naked == null)
                            return;
                        foreach (var polyline in naked)
                        {
                            for (int i = 0; i < polyline.SegmentCount; i++)
                                edges.Add(new LineCurve(polyline.SegmentAt(i)));
                        }
                        return;
                    }

                case Curve curve:
                    edges.Add(curve);
                    return;

                case InstanceReferenceGeometry _:
                    {
                        // Exploding needs the owning InstanceObject, because the reference
                        // geometry alone cannot be exploded; without an owner the block is
                        // skipped.
                        if (!(owner is InstanceObject instance))
                            return;

                        RhinoObject[] pieces;
                        ObjectAttributes[] pieceAttributes;
                        Transform[] pieceTransforms;
                        try
                        {
                            instance.Explode(true, out pieces, out pieceAttributes, out pieceTransforms);
                        }
                        catch
                        {
                            return;
                        }

                        if (pieces == null)
                            return;

                        for (int i = 0; i < pieces.Length; i++)
                        {
                            var piece = pieces[i];
                            if (piece == null || !piece.Visible || piece.Geometry == null)
                                continue;
                            // The piece geometry is duplicated before being transformed, so the
                            // block definition's own geometry is never moved.
                            var dup = piece.Geometry.Duplicate();
                            if (dup == null)
                                continue;
                            // A piece with no matching transform is used as is.
                            if (pieceTransforms != null && i < pieceTransforms.Length)
                                dup.Transform(pieceTransforms[i]);
                            CollectEdges(dup, edges, piece);
                        }
                        return;
                    }
            }
        }

        #endregion

        #region Explode staging

        /// <summary>Per-piece staging info collected while walking the host's component pieces.</summary>
        private sealed class PendingExplodeMember
        {
            /// <summary>
            /// Plane and GridDensity are nullable so that a piece can carry one, both or neither.
            /// </summary>
            public Guid MemberId;
            public Plane? Plane;
            public double? GridDensity;
            public string CustomName;
            public string History;
        }

        #endregion

        #region Compute history

        /// <summary>
        /// Holds one computed result: the mesh, its per-vertex values and their range.
        /// MetricMode_Changed looks these up per metric in LastResultByMetric and shows them
        /// through DisplaySnapshot.
        /// </summary>
        public sealed class ComputeResultSnapshot
        {
            public Mesh Mesh;
            public double[] VertexValues;
            public double MinVal;
            public double MaxVal;
        }

        public readonly partial struct ComputeHistoryEntry
        {
            public readonly string EpwPath;
            public readonly string EpwCity;
            public readonly double ThresholdLux;
            public readonly double OccupiedPct;
            public readonly double HourLo;
            public readonly double HourHi;
            public readonly double ReflCeiling;
            public readonly double ReflWall;
            public readonly double ReflFloor;
            public readonly double ReflOther;
            public readonly double ReflUniform;
            public readonly bool UseUniformRefl;
            public readonly double SdaPercent;
            public readonly double MinPct;
            public readonly double MaxPct;
            public readonly int OccupiedHourCount;
            public readonly int PointCount;
            public readonly zAnalyzeDaylightMetricKind Metric;
            public readonly double AseThresholdLux;
            public readonly double AseMaxHours;
            public readonly double? AseFailPercent;
            public readonly double UdiLowerLux;
            public readonly double UdiUpperLux;
            public readonly double? UdiFellPercent;
            public readonly double? UdiSupplementPercent;
            public readonly double? UdiAutonomousPercent;
            public readonly double? UdiExceededPercent;
            public readonly DateTime When;
            public readonly ComputeResultSnapshot Result;
            public readonly double[] VertexValues;

            /// <summary>
            /// When is stamped with local time at construction, not passed in, so a rebuilt entry
            /// gets the moment it was rebuilt.
            /// </summary>
            public ComputeHistoryEntry(string epwPath, string epwCity, double thresholdLux, double occupiedPct,
                double hourLo, double hourHi, double reflCeiling, double reflWall, double reflFloor, double reflOther,
                double reflUniform, bool useUniformRefl, double sdaPercent, double minPct, double maxPct,
                int occupiedHourCount, zAnalyzeDaylightMetricKind metric, double aseThresholdLux, double aseMaxHours,
                double? aseFailPercent, double udiLowerLux, double udiUpperLux, double? udiFellPercent,
                double? udiSupplementPercent, double? udiAutonomousPercent, double? udiExceededPercent,
                ComputeResultSnapshot result, int pointCount, double[] vertexValues = null)
            {
                EpwPath = epwPath;
                EpwCity = epwCity;
                ThresholdLux = thresholdLux;
                OccupiedPct = occupiedPct;
                HourLo = hourLo;
                HourHi = hourHi;
                ReflCeiling = reflCeiling;
                ReflWall = reflWall;
                ReflFloor = reflFloor;
                ReflOther = reflOther;
                ReflUniform = reflUniform;
                UseUniformRefl = useUniformRefl;
                SdaPercent = sdaPercent;
                MinPct = minPct;
                MaxPct = maxPct;
                OccupiedHourCount = occupiedHourCount;
                Metric = metric;
                AseThresholdLux = aseThresholdLux;
                AseMaxHours = aseMaxHours;
                AseFailPercent = aseFailPercent;
                UdiLowerLux = udiLowerLux;
                UdiUpperLux = udiUpperLux;
                UdiFellPercent = udiFellPercent;
                UdiSupplementPercent = udiSupplementPercent;
                UdiAutonomousPercent = udiAutonomousPercent;
                UdiExceededPercent = udiExceededPercent;
                Result = result;
                PointCount = pointCount;
                // Without an explicit array, the snapshot's own VertexValues array is shared by
                // reference, not copied.
                VertexValues = vertexValues ?? result?.VertexValues;
                When = DateTime.Now;
            }

            public string Summary
            {
                get
                {
                    // The ASE form is used only when the metric is ASE and a fail percentage
                    // exists, and the UDI form only when UDI has an autonomous percentage; every
                    // other case uses the sDA form. With F0 rounding, an ASE fail of 12.4 at 14:05
                    // shows as "14:05  ASE 12%".
                    if (Metric == zAnalyzeDaylightMetricKind.Ase && AseFailPercent.HasValue)
                        return $"{When:HH:mm}  ASE {AseFailPercent.Value:F0}%  ·  {EpwCity}  ·  {AseThresholdLux:F0}lux / {AseMaxHours:F0}hrs";
                    if (Metric == zAnalyzeDaylightMetricKind.Udi && UdiAutonomousPercent.HasValue)
                        return $"{When:HH:mm}  UDI {UdiAutonomousPercent.Value:F0}%  ·  {EpwCity}  ·  {UdiLowerLux:F0}-{UdiUpperLux:F0}lux";
                    return $"{When:HH:mm}  sDA {SdaPercent:F0}%  ·  {EpwCity}  ·  {ThresholdLux:F0}lux / {OccupiedPct:F0}%";
                }
            }

            /// <summary>
            /// A missing value becomes an empty field, so the fields after it keep their positions.
            /// </summary>
            private static string Opt(double? value) => value.HasValue ? value.Value.ToString(Inv) : "";

            /// <summary>
            /// Writes one line of fields separated by '|', in the array's order. Paths are escaped
            /// with EscapeDataString, so a '|' or ';' in a path or city name cannot split the line.
            /// Vertex values use the "R" round-trip format, joined by ';'; for example [0.5, 12]
            /// becomes "0.5;12". The metric is written as its integer value and When in the "o"
            /// format. Inserting a field shifts the position of every field after it.
            /// </summary>
            public string ToPersistLine()
            {
                string vertexPart = VertexValues != null
                    ? string.Join(";", VertexValues.Select(v => v.ToString("R", Inv)))
                    : "";

                var fields = new[]
                {
                    Uri.EscapeDataString(EpwPath),
                    Uri.EscapeDataString(EpwCity),
                    ThresholdLux.ToString(Inv),
                    OccupiedPct.ToString(Inv),
                    HourLo.ToString(Inv),
                    HourHi.ToString(Inv),
                    ReflCeiling.ToString(Inv),
                    ReflWall.ToString(Inv),
                    ReflFloor.ToString(Inv),
                    ReflOther.ToString(Inv),
                    ReflUniform.ToString(Inv),
                    UseUniformRefl ? "1" : "0",
                    SdaPercent.ToString(Inv),
                    MinPct.ToString(Inv),
                    MaxPct.ToString(Inv),
                    OccupiedHourCount.ToString(Inv),
                    ((int)Metric).ToString(Inv),
                    AseThresholdLux.ToString(Inv),
                    AseMaxHours.ToString(Inv),
                    Opt(AseFailPercent),
                    UdiLowerLux.ToString(Inv),
                    UdiUpperLux.ToString(Inv),
                    Opt(UdiFellPercent),
                    Opt(UdiSupplementPercent),
                    Opt(UdiAutonomousPercent),
                    Opt(UdiExceededPercent),
                    When.ToString("o", Inv),
                    PointCount.ToString(Inv),
                    vertexPart
                };
                return string.Join("|", fields);
            }
        }

        #endregion
    }
}
