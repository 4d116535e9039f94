/*
 * Keeps a floating preview viewport at the export size and shape, drives the live sun preview and
 * its HUD, runs the blocking PNG/GIF/CSV export loop, bakes computed shadow-hour maps into the
 * document, and stores history and session state in the document's string table. The preview view
 * and its two event handlers form one unit: they are hooked together in OpenImagePreviewView and
 * unhooked together in CloseImagePreviewView or when the idle check finds the view gone.
 * _imagePreviewSuppressModified marks resizes made by code so the Modified handler does not treat
 * them as user drags. Coverage for the selected boundary is deferred to the next idle tick through
 * the pending-pose fields. During an export the clicked button becomes a Cancel button that sets
 * _exportCancelled, which each export loop level checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace BrabeVik
{
    public partial class ShadowStudyDialog : Eto.Forms.Form
    {
        /// <summary>
        /// Creates at most one floating Top viewport whose pixel size equals the selected export
        /// size, so what it shows matches what a capture at that size would frame.
        /// </summary>
        private void OpenImagePreviewView()
        {
            if (_imagePreviewView is not null) return;
            (int exportW, int exportH) = SelectedExportSize();
            var screen = new Rectangle(100, 100, exportW, exportH);
            // The last argument asks for a floating view; a null result means no view was created.
            var newView = _doc.Views.Add("Floating Viewport", DefinedViewportProjection.Top, screen, true);
            if (newView is null)
            {
                // Unchecks the preview box so the checkbox does not claim a preview that does not
                // exist.
                _chkImagePreview.Checked = false;
                return;
            }
            // The size is set and recorded before the Modified handler is hooked, so the first
            // Modified event after hooking sees no change from _imagePreviewLastKnownSize.
            _imagePreviewSuppressModified = true;
            newView.Size = new Size(exportW, exportH);
            _imagePreviewLastKnownSize = newView.Size;
            _imagePreviewSuppressModified = false;
            // This ratio is what later user resizes snap to; for example 1920 x 1080 gives
            // 1.777...
            _imagePreviewAspectRatio = (double)exportW / exportH;

            RhinoViewport vp = newView.ActiveViewport;
            // Uses the dialog's own display mode if set, otherwise looks one up by name; if
            // neither exists the viewport keeps its default mode.
            DisplayModeDescription mode = _dmd ?? DisplayModeDescription.FindByName(ShadowModeNameStatic);
            if (mode is not null) vp.DisplayMode = mode;
            vp.ConstructionGridVisible = false;
            vp.ConstructionAxesVisible = false;
            vp.WorldAxesVisible = false;
            _imagePreviewView = newView;
            if (_chkShowGrid.Checked == true) _chkShowGrid.Checked = false;

            // Frames the union of all target boundary curves; with no targets the box stays
            // invalid and the view falls back to zoom extents.
            var bb = BoundingBox.Empty;
            foreach (ShadowTarget t in _targets) bb.Union(t.BoundaryCurve.GetBoundingBox(true));
            if (bb.IsValid) vp.ZoomBoundingBox(bb);
            else vp.ZoomExtents();
            newView.Redraw();

            // Both handlers are removed in CloseImagePreviewView and in OnImagePreviewIdleCheck,
            // so the view and its hooks always go away together.
            RhinoApp.Idle += OnImagePreviewIdleCheck;
            RhinoView.Modified += OnImagePreviewViewModified;
        }

        /// <summary>
        /// Polls on idle for the preview view vanishing without CloseImagePreviewView, by looking
        /// its main viewport up again by id.
        /// </summary>
        private void OnImagePreviewIdleCheck(object sender, EventArgs e)
        {
            // Catch floating preview viewport closed by X button
            if (_imagePreviewView is null) return;
            if (_doc.Views.Find(_imagePreviewView.MainViewport.Id) is null)
            {
                // Unhooks both handlers and clears the field so the next OpenImagePreviewView can
                // create a new view.
                RhinoApp.Idle -= OnImagePreviewIdleCheck;
                RhinoView.Modified -= OnImagePreviewViewModified;
                _imagePreviewView = null;
                _chkImagePreview.Checked = false;
            }
        }

        /// <summary>
        /// Locks the preview view to the export aspect ratio by keeping the width the user dragged
        /// to and recomputing the height.
        /// </summary>
        private void OnImagePreviewViewModified(object sender, ViewEventArgs e)
        {
            if (_imagePreviewView is null || _imagePreviewSuppressModified) return;
            // Modified fires for every view in the document; events with no view or from another
            // view are ignored.
            if (e.View?.ActiveViewportID is not { } activeId || activeId != _imagePreviewView.ActiveViewport.Id) return;

            Size current = _imagePreviewView.Size;
            // Skips events where the size did not change since the last snap, and degenerate sizes
            // that would give a zero or negative height.
            if (current == _imagePreviewLastKnownSize || current.Width <= 0 || current.Height <= 0) return;

            // Example: ratio 16/9 and a drag to width 1000 gives height Math.Round(1000 / 1.7778)
            // = 563.
            int snappedHeight = (int)Math.Round(current.Width / _imagePreviewAspectRatio);
            var snapped = new Size(current.Width, snappedHeight);
            if (snapped != current)
            {
                // The assignment raises Modified again; the flag makes that nested event return at
                // once instead of snapping twice.
                _imagePreviewSuppressModified = true;
                _imagePreviewView.Size = snapped;
                _imagePreviewSuppressModified = false;
            }
            // Recorded even when no resize was needed, so the next event compares against the
            // snapped size.
            _imagePreviewLastKnownSize = snapped;
            _imagePreviewView.Redraw();
        }

        /// <summary>
        /// Unhooks the handlers and clears the field before closing, so events raised while the
        /// view closes find no preview view to act on.
        /// </summary>
        private void CloseImagePreviewView()
        {
            if (_imagePreviewView is null) return;
            RhinoApp.Idle -= OnImagePreviewIdleCheck;
            RhinoView.Modified -= OnImagePreviewViewModified;
            RhinoView closing = _imagePreviewView;
            _imagePreviewView = null;
            closing.Close();
        }

        /// <summary>
        /// Re-applies the selected export size to an open preview and updates the snap ratio to
        /// match; does nothing when no preview is open.
        /// </summary>
        private void ResizeImagePreviewView()
        {
            if (_imagePreviewView is null) return;
            (int w, int h) = SelectedExportSize();
            _imagePreviewAspectRatio = (double)w / h;
            _imagePreviewSuppressModified = true;
            _imagePreviewView.Size = new Size(w, h);
            _imagePreviewLastKnownSize = _imagePreviewView.Size;
            _imagePreviewSuppressModified = false;
            _imagePreviewView.Redraw();
        }

        /// <summary>
        /// Rounds longitude to whole 15-degree bands; for example -74 gives -4.93 and so -5.
        /// Math.Round rounds halves to even, so 7.5 degrees gives 0.5 and so 0.
        /// </summary>
        internal static double EstimatedTimeZone(double longitudeDeg)
            => Math.Round(longitudeDeg / 15.0);

        /// <summary>
        /// Keeps the preview hour inside the From/To range; Math.Max makes an inverted range clamp
        /// to its From value. Example: range 8-16 and value 18 becomes 16.
        /// </summary>
        private void ClampPreviewHour()
        {
            double clamped = RhinoMath.Clamp(_previewHour.Value, _hourRange.LoValue, Math.Max(_hourRange.LoValue, _hourRange.HiValue));
            // Writes the slider only when the value actually moves; otherwise the preview is
            // refreshed directly.
            if (Math.Abs(clamped - _previewHour.Value) > 1e-9) _previewHour.Value = clamped;
            else UpdatePreview();
        }

        private void SetHudEnabled(bool on) => _stats.Enabled = on;
        private void SetGradientEnabled(bool on) => _colorBar.Enabled = on;

        // One sun pose drives every boundary's preview; coverage for the selected one reads back
        // into its own HUD line.
        private void UpdatePreview()
        {
            // Every target's preview mesh is rebuilt on each call, not only the selected one.
            foreach (ShadowTarget t in _targets) BuildPreviewMesh(t);
            (int exportW, int exportH) = SelectedExportSize();

            _safeFrameConduit.NorthArrowVisible = _chkNorthArrow.Checked == true;
            // Guards against a zero export height by falling back to a square frame.
            _safeFrameConduit.AspectRatio = exportH > 0 ? (double)exportW / exportH : 1.0;

            // Yearly mode previews its single hour; sweep mode previews the separate preview-hour
            // slider.
            double hour = IsYearly ? _yearlyHour.Value : _previewHour.Value;
            DateTime when = CombineDateHour(PreviewDate(), hour);
            Vector3d sun = ResolveSunVector(when, out _);

            // A sun vector with Z at or above about zero is treated as the sun being at or below
            // the horizon, so nothing is applied and no coverage is computed.
            if (sun.Z >= -1e-6)
            {
                // Drop any coverage compute still pending for an earlier pose.
                if (_coverageIdleHooked)
                {
                    RhinoApp.Idle -= OnCoverageIdle;
                    _coverageIdleHooked = false;
                }
                _stats.Warnings = new List<ZWarning> { new ZWarning("Sun below horizon at " + FormatHour12(hour) + " - no shadows.", ZWarning.Level.Error) };
                // Passing null coverage makes the stats panel show n/a for the selected boundary.
                UpdateStatsPanel(when, null);
                _doc.Views.Redraw();
                return;
            }

            // The sun is applied and the views redrawn right away, while the slower coverage
            // number follows on idle.
            ApplySun(sun);
            _stats.Warnings = new List<ZWarning>();
            _doc.Views.Redraw();
            RequestCoverageUpdate(when, sun);
        }

        // Coverage is computed on the next idle tick; requests made before then keep only the
        // latest pose.
        private void RequestCoverageUpdate(DateTime when, Vector3d sun)
        {
            // The pending fields are overwritten on each request, so when several requests arrive
            // before idle only the last pose is computed.
            _coveragePendingWhen = when;
            _coveragePendingSun = sun;
            // The flag keeps the idle handler from being added twice; it is cleared in
            // OnCoverageIdle and when UpdatePreview drops a pending compute.
            if (_coverageIdleHooked) return;
            _coverageIdleHooked = true;
            RhinoApp.Idle += OnCoverageIdle;
        }

        /// <summary>
        /// One-shot idle handler: unhooks itself first, then computes coverage for the selected
        /// boundary at the last requested sun vector.
        /// </summary>
        private void OnCoverageIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnCoverageIdle;
            _coverageIdleHooked = false;
            double? coverage = _selectedTarget is not null
                ? ComputeShadowCoverage(_selectedTarget, _coveragePendingSun)
                : null;
            UpdateStatsPanel(_coveragePendingWhen, coverage);
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Fills the stats HUD as parallel label and value arrays, so each label added must be
        /// matched by exactly one value.
        /// </summary>
        private void UpdateStatsPanel(DateTime when, double? coverage)
        {
            _stats.Title = Title;
            _stats.Stops = new List<ZElevationEngine.Stop>(_stops);
            _colorBar.Stops = _stats.Stops;

            var labels = new List<string>();
            var values = new List<string>();
            // Invariant culture keeps the month/day format the same on every system locale.
            labels.Add("Date:");          values.Add(when.ToString("MM/dd", CultureInfo.InvariantCulture));
            labels.Add(IsYearly ? "Hour:" : "Range:");
            // Yearly mode shows its single hour; sweep mode shows the From-To range.
            values.Add(IsYearly ? FormatHourCompact(_yearlyHour.Value) : $"{FormatHourCompact(_hourRange.LoValue)}-{FormatHourCompact(_hourRange.HiValue)}");

            if (_selectedTarget is not null)
            {
                labels.Add("Boundary:");
                values.Add(_selectedTarget.Name);
                labels.Add("Coverage:");
                // Coverage is null when the sun is down or no compute was done, shown as n/a.
                values.Add(coverage.HasValue ? $"{coverage.Value:F1}%" : "n/a");
                if (_selectedTarget.ResultAvgShadowHours is { } avg)
                {
                    labels.Add("Avg Shadow:");
                    values.Add($"{avg:F1}h");
                }
            }

            _stats.Labels = labels.ToArray();
            _stats.Values = values.ToArray();

            // Bar tick labels run from the measured max shadow hours down to 0.
            double maxShadow = _selectedTarget?.ResultPointHours is { } r && r.Length > 0 ? Math.Max(1e-9, r.Max()) : 0.0;
            // Example: a maximum of 8 gives 8.0h, 6.0h, 4.0h, 2.0h, 0h. All-zero results are
            // lifted to 1e-9 above, which fails this test, so they show dashes.
            string[] barTicks = maxShadow > 1e-9
                ? new[] { $"{maxShadow:F1}h", $"{maxShadow * 0.75:F1}h", $"{maxShadow * 0.5:F1}h", $"{maxShadow * 0.25:F1}h", "0h" }
                : new[] { "-", "-", "-", "-", "0h" };
            _colorBar.BarTicks = barTicks;
            _stats.BarTicks = barTicks;
            // The verdict gauge is rebuilt with the panel so it follows the checkbox and the
            // selected boundary's latest result.
            _gaugeHud.Gauge = BuildGauge();
        }

        // Post-compute verdict gauge: fraction of sample points that keep at least the selected
        // minimum sun hours, measured against the average-shadow pass percentage. Null hides the
        // gauge.
        private HudGauge? BuildGauge()
        {
            if (_chkShowVerdictGauge.Checked != true) return null;
            ShadowTarget t = _selectedTarget;
            if (t?.ResultMeetsThresholdPct is not { } pct) return null;
            double threshold = _avgShadowPassPct.Value;
            // The small tolerance lets a percentage that is just below the threshold through
            // rounding still count as meeting it.
            bool meets = pct >= threshold - 1e-6;
            return new HudGauge("Meets", pct, threshold, meets, $"of sample points keep ≥{_minSunHours.Value:F1}h sun (within Hour Range)");
        }

        // Hour values actually stepped through: the single yearly hour in Yearly mode, the
        // From/To range at the selected frequency otherwise.
        private IEnumerable<double> HourSteps()
        {
            if (IsYearly) { yield return _yearlyHour.Value; yield break; }
            double lo = _hourRange.LoValue;
            double hi = _hourRange.HiValue;
            // A SelectedIndex of -1 (nothing selected) falls back to the first frequency row.
            double step = FrequencyItems[Math.Max(0, _frequency.SelectedIndex)].hours;
            // The 1e-9 slack keeps the To hour when repeated addition lands a hair above it; for
            // example 8 to 12 at 0.5 gives 9 steps.
            for (double hour = lo; hour <= hi + 1e-9; hour += step) yield return hour;
        }

        /// <summary>
        /// Runs the whole export on the UI thread, stepping through every date and hour, moving the
        /// sun, and capturing or measuring each step; the clicked button acts as Cancel throughout.
        /// </summary>
        private void Export(Button clickedBtn, bool wantPng, bool wantCsv)
        {
            // Only sweep mode uses the From/To range and frequency, so only it needs a valid,
            // non-empty hour range.
            if (!IsYearly)
            {
                double freqStep = FrequencyItems[Math.Max(0, _frequency.SelectedIndex)].hours;
                if (_hourRange.HiValue <= _hourRange.LoValue || freqStep <= 0)
                {
                    MessageBox.Show(this, "To Hour must be greater than From Hour.", "Analyze Shadow", MessageBoxButtons.OK, MessageBoxType.Warning);
                    return;
                }
            }

            var folderDlg = new SelectFolderDialog { Title = "Choose an export folder" };
            if (folderDlg.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(folderDlg.Directory))
                return;
            string folder = folderDlg.Directory;
            (int exportW, int exportH) = SelectedExportSize();

            // Frames are captured from the document's active view, which may differ from the
            // floating preview view.
            RhinoView view = _doc.Views.ActiveView;
            if (view is null) return;

            var dates = ExportDates().ToList();
            var hours = HourSteps().ToList();
            // For example 7 dates at 9 hours each gives 63 steps, enough to trigger the
            // confirmation below.
            int totalSteps = dates.Count * hours.Count;

            // Confirm before a long blocking export.
            if (totalSteps > 50)
            {
                string noun = wantPng ? "image(s)" : "step(s)";
                if (MessageBox.Show(this, $"This will process {totalSteps} {noun}. Continue?", "Analyze Shadow",
                        MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes) return;
            }

            BeginExportUi(clickedBtn);

            int exported = 0;
            int noSunSkipped = 0;
            int totalRendered = 0;
            // GIFs are written only alongside PNG export, one per batch.
            bool wantGif = wantPng;
            ShadowTarget csvTarget = _selectedTarget; // schema stays one row per hour — selected boundary only
            bool wantUnionCsv = wantCsv && csvTarget is not null;
            // Sweep mode: one batch per day. Yearly: the whole year as one batch — one GIF, one
            // composite PNG, one TOTAL CSV row.
            var batches = IsYearly
                ? new List<List<DateTime>> { dates }
                : dates.Select(d => new List<DateTime> { d }).ToList();
            // The CSV header stays first; the data rows and per-batch TOTAL rows are appended
            // after it.
            var csvRows = new List<string> { "Date,Time,ShadowCoverage%" };
            int gifsWritten = 0;
            int compositesWritten = 0;

            foreach (List<DateTime> batch in batches)
            {
                if (_exportCancelled) break;
                // The batch key names this batch's GIF and composite files and fills the Date cell
                // of its TOTAL row.
                string batchKey = IsYearly ? "year" : $"{batch[0]:yyyy-MM-dd}";
                string gifPath = Path.Combine(folder, $"shadow_study_{batchKey}.gif");
                GifWriter gif = wantGif ? new GifWriter(gifPath, (int)_gifDelayMs.Value) : null;
                string compositePath = Path.Combine(folder, $"shadow_composite_{batchKey}.png");
                CompositeAccumulator composite = wantPng ? new CompositeAccumulator(exportW, exportH) : null;
                int framesThisBatch = 0;
                int rowsThisBatch = 0;

                foreach (DateTime date in batch)
                {
                    if (_exportCancelled) break;
                    foreach (double hour in hours)
                    {
                        if (_exportCancelled) break;
                        DateTime when = CombineDateHour(date, hour);
                        Vector3d sun = ResolveSunVector(when, out _);
                        // Counts every step, including skipped ones, so the progress text reaches
                        // totalSteps.
                        totalRendered++;
                        // Night steps produce no image and no CSV row; they are only counted for
                        // the final message.
                        if (sun.Z >= -1e-6)
                        {
                            noSunSkipped++;
                            continue;
                        }
                        ApplySun(sun);
                        // The date label is set before the redraw so it appears in the captured
                        // frame.
                        _hud.Set(new[] { (FormatDateLabel(when), ZStatusHud.Ink) });
                        if (wantPng)
                        {
                            _doc.Views.Redraw();
                            // Rhino's main thread drives CaptureToBitmap; pump messages per step so the
                            // view and the progress HUD actually repaint mid-loop.
                            RhinoApp.Wait();
                            using Bitmap frame = view.CaptureToBitmap(new Size(exportW, exportH), true, false, true);
                            // A failed capture produces no files and is not counted as a frame.
                            if (frame is not null)
                            {
                                // Files are named yyyy-MM-dd_HHmm.png, so a 14:30 step ends in
                                // _1430.png.
                                string pngName = $"{when:yyyy-MM-dd}_{when:HHmm}.png";
                                frame.Save(Path.Combine(folder, pngName), ImageFormat.Png);
                                gif?.AddFrame(frame);
                                composite?.AddFrame(frame);
                                exported++;
                                framesThisBatch++;
                            }
                        }
                        else if (totalRendered % 5 == 0 || totalRendered == totalSteps)
                        {
                            // No capture in this path (CSV-only) — still let Rhino repaint/process
                            // messages periodically over a long batch.
                            RhinoApp.Wait();
                        }
                        // Counts sun-up steps whether or not a frame was captured; it decides
                        // whether this batch gets a TOTAL row.
                        rowsThisBatch++;
                        if (wantUnionCsv)
                        {
                            // A null coverage value turns into an empty cell in the CSV row.
                            double? covPct = ComputeShadowCoverage(csvTarget, sun);
                            csvRows.Add($"{when:yyyy-MM-dd},{when:HH:mm},{covPct:F1}");
                        }
                        // Progress is refreshed every fifth step and on the last one.
                        if (totalRendered % 5 == 0 || totalRendered == totalSteps)
                            _hud.Set(new[] { $"Exporting {totalRendered}/{totalSteps}..." });
                    }
                }

                // The writer is disposed before the empty-file check so the file is closed before
                // it may be deleted.
                gif?.Dispose();
                // A batch where every step was night leaves an empty GIF behind, which is deleted
                // here.
                if (wantGif && framesThisBatch == 0 && File.Exists(gifPath)) File.Delete(gifPath);
                else if (wantGif && framesThisBatch > 0) gifsWritten++;
                // Frames are only counted in PNG mode, so a positive count means the composite
                // accumulator exists.
                if (framesThisBatch > 0)
                {
                    composite!.Save(compositePath);
                    compositesWritten++;
                }
                if (wantUnionCsv && rowsThisBatch > 0)
                {
                    // The TOTAL row uses the union coverage over all of this batch's dates and
                    // hours; a null result leaves the cell empty.
                    double? totalPct = ComputeShadowCoverageUnion(csvTarget, batch, hours);
                    string totalCell = totalPct.HasValue ? $"{totalPct.Value:F1}" : "";
                    csvRows.Add($"{batchKey},TOTAL,{totalCell}");
                }
            }

            // Buttons are restored before the CSV files are written.
            EndExportUi();

            // The summary section lists only boundaries for which Compute produced an average, and
            // is only added in CSV export.
            var targetsWithPoints = wantCsv
                ? _targets.Where(t => t.ResultAvgShadowHours.HasValue).ToList()
                : new List<ShadowTarget>();
            if (targetsWithPoints.Count > 0)
            {
                csvRows.Add("");
                csvRows.Add("Boundary,AvgShadowHours,MeetsThreshold%");
                foreach (ShadowTarget t in targetsWithPoints)
                    csvRows.Add($"{t.Name},{t.ResultAvgShadowHours!.Value:F2},{t.ResultMeetsThresholdPct:F1}");
            }
            var csvPath = Path.Combine(folder, "shadow_coverage.csv");
            // More than one row means at least one data row exists beyond the header.
            bool sweepCsvWritten = wantUnionCsv && csvRows.Count > 1;
            bool summaryCsvWritten = targetsWithPoints.Count > 0;
            // One file holds both sections and overwrites any existing file of the same name in
            // the folder.
            if (sweepCsvWritten || summaryCsvWritten) File.WriteAllLines(csvPath, csvRows);

            // CSV-only mode mirrors this session's computed per-point data — one file per
            // boundary that Compute ran for — so none of this ever recomputes anything.
            int gridCsvsWritten = 0;
            foreach (ShadowTarget t in targetsWithPoints)
            {
                // Boundaries whose results no longer line up one-to-one with the cached sample
                // mesh vertices are skipped rather than written with mismatched rows.
                if (t.ResultPointHours is null || t.SamplesCache is not { } s) continue;
                MeshVertexList verts = s.mesh.Vertices;
                if (verts.Count != t.ResultPointHours.Length) continue;
                var ptRows = new List<string> { "X,Y,Z,ShadowHours" };
                for (int i = 0; i < verts.Count; i++)
                    ptRows.Add($"{verts[i].X:F3},{verts[i].Y:F3},{verts[i].Z:F3},{t.ResultPointHours![i]:F2}");
                // Characters not allowed in file names become separators, so a name such as A/B
                // becomes A_B.
                string safeName = string.Join("_", t.Name.Split(Path.GetInvalidFileNameChars()));
                File.WriteAllLines(Path.Combine(folder, $"shadow_gridpoints_{safeName}.csv"), ptRows);
                gridCsvsWritten++;
            }

            var parts = new List<(string, Color)>();
            if (wantPng) parts.Add(($"Exported {exported} image(s) to {folder}.", ZStatusHud.Ink));
            else parts.Add(($"Processed {totalRendered - noSunSkipped} step(s) to {folder}.", ZStatusHud.Ink));
            if (gifsWritten > 0) parts.Add(($"Wrote {gifsWritten} GIF(s).", ZStatusHud.Ink));
            if (compositesWritten > 0) parts.Add(($"Wrote {compositesWritten} composite overlay(s).", ZStatusHud.Ink));
            if (sweepCsvWritten || summaryCsvWritten) parts.Add(($"Wrote {Path.GetFileName(csvPath)}.", ZStatusHud.Ink));
            if (gridCsvsWritten > 0) parts.Add(($"Wrote {gridCsvsWritten} per-point grid CSV(s).", ZStatusHud.Ink));
            if (noSunSkipped > 0) parts.Add(($"{noSunSkipped} step(s) skipped - sun below horizon.", Color.Red));
            // The cancel note reports how many steps ran out of the total.
            if (_exportCancelled) parts.Add(($"Cancelled after {totalRendered}/{totalSteps}.", Color.Red));
            _hud.Set(parts.ToArray());
            // Export left the sun at its last step; this restores the live preview pose and stats.
            UpdatePreview();
        }

        /// <summary>
        /// Turns the clicked export button into a Cancel button and disables the other controls for
        /// the run.
        /// </summary>
        private void BeginExportUi(Button clicked)
        {
            _exportCancelled = false;
            _activeExportBtn = clicked;
            foreach (Control c in _disableDuringExport) c.Enabled = false;
            _exportButtonText = clicked.Text;
            clicked.Text = "Cancel";
            // Both export handlers are removed so either button can be passed in; EndExportUi
            // reattaches the right one.
            clicked.Click -= OnExportPngClick;
            clicked.Click -= OnExportExcelClick;
            clicked.Click += OnCancelExportClick;
            clicked.Enabled = true; // the button itself stays clickable so Cancel still responds
            _hud.Enabled = true;
        }

        private void EndExportUi()
        {
            foreach (Control c in _disableDuringExport) c.Enabled = true;
            // Re-enabling the controls does not depend on a button having been switched.
            if (_activeExportBtn is null) return;
            _activeExportBtn.Text = _exportButtonText;
            _activeExportBtn.Click -= OnCancelExportClick;
            // The matching export handler is chosen by which button was switched.
            if (_activeExportBtn == _btnExportPng) _activeExportBtn.Click += OnExportPngClick;
            else _activeExportBtn.Click += OnExportExcelClick;
            _activeExportBtn = null;
        }

        private void OnExportPngClick(object sender, EventArgs e)
        {
            Export(_btnExportPng, wantPng: true, wantCsv: false);
            // Settings are saved after every export, including a cancelled one.
            SaveSettings();
        }

        private void OnExportExcelClick(object sender, EventArgs e)
        {
            Export(_btnExportExcel, wantPng: false, wantCsv: true);
            SaveSettings();
        }

        private void OnCancelExportClick(object sender, EventArgs e) => _exportCancelled = true;

        /// <summary>
        /// Adds one colored shadow-hours mesh per computed boundary to a tool layer, replacing that
        /// boundary's previous bake, inside a single undo record.
        /// </summary>
        private void Bake()
        {
            // Only boundaries that have both results and a cached sample mesh can be baked.
            var computed = _targets.Where(t => t.ResultPointHours is not null && t.SamplesCache.HasValue).ToList();
            if (computed.Count == 0)
            {
                RhinoApp.WriteLine("zAnalyzeShadow: nothing computed yet - click Compute first.");
                return;
            }

            // Doc object events are unhooked while meshes are added and deleted, so
            // OnDocObjectsChanged does not fire for the dialog's own changes; finally rehooks
            // them.
            RhinoDoc.AddRhinoObject -= OnDocObjectsChanged;
            RhinoDoc.DeleteRhinoObject -= OnDocObjectsChanged;
            uint undoRecord = _doc.BeginUndoRecord("zAnalyzeShadow");
            try
            {
                int layerIndex = ZLayers.EnsureToolLayer(_doc, "zAnalyzeShadow");
                Layer bakeLayer = _doc.Layers[layerIndex];
                // The bake layer is forced visible so the new meshes show.
                if (!bakeLayer.IsVisible) { bakeLayer.IsVisible = true; _doc.Layers.Modify(bakeLayer, layerIndex, true); }

                int baked = 0;
                foreach (ShadowTarget t in computed)
                {
                    (_, Mesh dense, _) = t.SamplesCache.Value;
                    double[] results = t.ResultPointHours;
                    // A count mismatch means the sample mesh changed since Compute ran, so results
                    // cannot be mapped onto vertices.
                    if (results.Length != dense.Vertices.Count)
                    {
                        RhinoApp.WriteLine($"zAnalyzeShadow: \"{t.Name}\" result is stale (geometry/density changed since Compute ran) - re-run Compute before Bake. Skipped.");
                        continue;
                    }
                    if (dense.Faces.Count == 0)
                    {
                        // A boundary too small for its grid density can end up with no sample
                        // faces — skip it instead of handing Rhino a mesh AddMesh would reject.
                        RhinoApp.WriteLine($"zAnalyzeShadow: \"{t.Name}\" has no sample faces (boundary too small/degenerate relative to its grid density) - skipped.");
                        continue;
                    }
                    // Colors map from 0 to the largest shadow-hour value; the 1e-9 floor avoids a
                    // zero-width range when every value is zero.
                    double maxH = results.Length > 0 ? Math.Max(1e-9, results.Max()) : 1.0;
                    // With highlighting on, colors show pass or fail against the minimum sun hours
                    // instead of the gradient.
                    double? threshold = _chkHighlightPassing.Checked == true
                        ? _minSunHours.Value
                        : null;
                    Mesh bakedMesh;
                    if (_chkBlurGradient.Checked == true)
                    {
                        // Smooth shading: one color per vertex.
                        bakedMesh = dense.DuplicateMesh();
                        bakedMesh.VertexColors.Clear();
                        for (int i = 0; i < results.Length; i++)
                        {
                            if (threshold.HasValue)
                            {
                                // Sun hours are the hour-range span minus shadow hours. Example:
                                // span 8, shadow 5, threshold 3 gives 3 sun hours, which passes.
                                bool passes = t.ResultHourRangeSpan - results[i] >= threshold.Value - 1e-9;
                                bakedMesh.VertexColors.Add(passes ? ShadowHeatmapConduit.PassHighlightColor : ShadowHeatmapConduit.FailHighlightColor);
                            }
                            else bakedMesh.VertexColors.Add(ShadowHeatmapConduit.ColorAt(results[i], 0, maxH, _stops));
                        }
                    }
                    else
                    {
                        // Flat shading: one color per face.
                        bakedMesh = ShadowHeatmapConduit.FlattenPerFace(dense, results, 0, maxH, _stops, t.ResultHourRangeSpan, threshold);
                    }
                    if (bakedMesh.Faces.Count == 0 || bakedMesh.Vertices.Count == 0)
                    {
                        RhinoApp.WriteLine($"zAnalyzeShadow: \"{t.Name}\" produced an empty result mesh - skipped.");
                        continue;
                    }
                    // The previous bake of this boundary is deleted before the new mesh is added,
                    // so each boundary keeps one baked mesh.
                    if (t.BakedMeshId is { } oldId) _doc.Objects.Delete(oldId, true);
                    var attrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, LayerIndex = layerIndex, Name = $"{t.Name} - Shadow Hours" };
                    Guid newId = _doc.Objects.AddMesh(bakedMesh, attrs);
                    // A rejected mesh stores no id, so the next bake has nothing stale to delete;
                    // it still adds to the baked count.
                    t.BakedMeshId = newId == Guid.Empty ? null : newId; // AddMesh returns Guid.Empty, never throws, on a rejected mesh
                    baked++;
                }
                if (baked > 0) RhinoApp.WriteLine($"zAnalyzeShadow: baked {baked} boundary map(s).");
                else RhinoApp.WriteLine("zAnalyzeShadow: nothing computed yet - click Compute first.");
            }
            finally
            {
                // The undo record is closed and the event hooks restored even if a bake step
                // throws.
                _doc.EndUndoRecord(undoRecord);
                RhinoDoc.AddRhinoObject += OnDocObjectsChanged;
                RhinoDoc.DeleteRhinoObject += OnDocObjectsChanged;
            }
            _doc.Views.Redraw();
        }

        // History entries record the exact slider state at Compute time — frequency index,
        // not time, is the stable identifier here since the dropdown rows themselves are
        // fixed pairs (see FrequencyItems).
        private void RecordHistoryEntry(ShadowTarget target, DateTime date, double hourLo, double hourHi)
        {
            // Boundaries without results record 0.0 for both numbers.
            var entry = new ComputeHistoryEntry(
                date,
                hourLo,
                hourHi,
                _frequency.SelectedIndex,
                target.GridDensity,
                _minSunHours.Value,
                target.ResultAvgShadowHours ?? 0.0,
                target.ResultMeetsThresholdPct ?? 0.0);
            // The list is stored newest first, and SaveHistoryToDoc writes it in that order.
            target.History.Insert(0, entry); // newest first
            SaveHistoryToDoc(target);
        }

        private void SaveHistoryToDoc(ShadowTarget target)
        {
            // History lives under the source object's id; boundaries with no linked object keep
            // history in memory only.
            if (target.SourceObjectId is not { } objId) return; // only persists while a host object is linked
            _doc.Strings.SetString(
                HistoryDictSection,
                objId.ToString(),
                string.Join("\n", target.History.Select(e => e.ToPersistLine())));
        }

        /// <summary>
        /// Appends to the target's current list rather than replacing it; lines that fail to parse
        /// are skipped.
        /// </summary>
        private void LoadHistoryFromDoc(ShadowTarget target)
        {
            if (target.SourceObjectId is not { } objId) return;
            string raw = _doc.Strings.GetValue(HistoryDictSection, objId.ToString());
            if (string.IsNullOrEmpty(raw)) return;
            // Splitting on newline mirrors the newline join in SaveHistoryToDoc.
            foreach (string line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                if (ComputeHistoryEntry.FromPersistLine(line) is { } e) target.History.Add(e);
        }

        private void SaveBoundarySession()
        {
            // Persists which saved boundaries are currently in this dialog (by source
            // object) so reopening the dialog can restore them rather than start blank.
            _doc.Strings.SetString(SessionDictSection, SessionTargetsKey, string.Join(",",
                _targets.Where(t => t.SourceObjectId.HasValue).Select(t => $"{t.SourceObjectId}|{Uri.EscapeDataString(t.CustomName ?? "")}")));
        }
    }
}
