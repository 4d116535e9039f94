/*
 * Runs and presents annual daylight analysis for the dialog's targets. A compute reads every
 * setting from the controls on the UI thread and runs ZDaylightEngine.ComputeAnnualDaylight on a
 * background task. It then returns to the UI thread through Application.Instance.AsyncInvoke to
 * store per-vertex values on the target, record a history entry and refresh previews, point labels
 * and the stats overlay. History entries can be exported to a two-sheet ClosedXML workbook, or
 * restored, which pushes their parameters back into the controls and shows their stored mesh
 * again. Status warnings live in a keyed dictionary that is copied into the stats overlay on every
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using static BrabeVik.DaylightStudyDialog;

namespace BrabeVik
{
    public partial class DaylightStudyDialog : Form
    {
        /// <summary>
        /// Shared guard for the compute entry points. It returns true when an EPW is loaded;
        /// otherwise it posts a keyed "epw" warning and a modal box, so callers only need to return
        /// on false.
        /// </summary>
        bool ValidateEpwSelected()
        {
            if (_epw != null) return true;
            SetStatus("epw", "Select an EPW weather file first.", isWarning: true);
            MessageBox.Show(this, "Select an EPW weather file first (Browse... in Weather).",
                "Analyze Daylight", MessageBoxButtons.OK, MessageBoxType.Warning);
            return false;
        }

        /// <summary>
        /// Starts a compute for each target that is not already running, and each run gets its own
        /// task and token. The EPW is checked once up front, so a missing file shows the box once
        /// rather than once per target. An empty target list returns without any message.
        /// </summary>
        void StartComputeAll()
        {
            if (_targets.Count == 0) return;
            if (!ValidateEpwSelected()) return;
            foreach (var t in _targets.Where(t => !t.Computing))
                StartComputeAnnual(t);
        }

        /// <summary>
        /// Validates, samples, captures settings and then runs the engine off the UI thread. Only
        /// the continuation clears Computing, so a second call for the same target returns at once
        /// until the run ends.
        /// </summary>
        void StartComputeAnnual(AnalysisTarget target)
        {
            if (target.Computing) return;
            if (!ValidateEpwSelected()) return;
            int pointCount;
            // The mesh vertices are the sample points and its normals the per-point directions.
            // The same mesh is duplicated later as the result mesh, so value i always pairs with
            // vertex i.
            Mesh sourceMesh = BuildGridPlaneAndMesh(target, out pointCount);
            if (sourceMesh == null || sourceMesh.Vertices.Count == 0)
            {
                target.Status = "no geometry";
                RebuildTargetList();
                SetStatus(target.Id.ToString(), $"{target.Name}: no sample points or no analyzable geometry.", isWarning: true);
                return;
            }
            // Points and normals are copied into plain lists, so the background task never reads
            // the mesh itself.
            var samplePoints = sourceMesh.Vertices.Select(p => new Point3d(p)).ToList();
            var pointNormals = sourceMesh.Normals.Select(n => new Vector3d(n)).ToList();
            var occluders = GetOccluders(target);
            // Index 1 of _occluderMode is treated as manual selection. In that mode an empty
            // occluder mesh stops the run before any target state changes; in the other modes an
            // empty mesh is passed through.
            if (occluders.Vertices.Count == 0 && _occluderMode.SelectedIndex == 1)
            {
                SetStatus(target.Id.ToString(), "Manual occluder mode is on but no occluders are selected - click 'Select Occluders...' first.", isWarning: true);
                return;
            }
            // An earlier warning for this target is cleared only after both geometry checks pass.
            ClearStatus(target.Id.ToString());

            // Capture values up front so the background work is decoupled from the UI.
            double thresholdLux = _illumThreshold.Value;
            // The occupied percent becomes a fraction, e.g. 50 becomes 0.5. The hour slider ends
            // are rounded to whole hours, e.g. 7.6 becomes 8.
            double occupiedFraction = _occupiedPct.Value / 100.0;
            int occStart = (int)Math.Round(_hourRange.LoValue);
            int occEnd = (int)Math.Round(_hourRange.HiValue);
            // The metric selected now decides which result array is kept, even if the user changes
            // the metric while the run is in progress.
            bool showAse = CurrentMetric == zAnalyzeDaylightMetricKind.Ase;
            bool showUdi = CurrentMetric == zAnalyzeDaylightMetricKind.Udi;
            double aseThresholdLux = _aseThreshold.Value;
            int aseMaxHours = (int)_aseMaxHours.Value;
            double udiLowerLux = _udiLowerThreshold.Value;
            double udiUpperLux = _udiUpperThreshold.Value;
            var reflectance = new ZDaylightEngine.ReflectanceSettings
            {
                Ceiling = _reflCeiling.Value,
                Wall = _reflWall.Value,
                Floor = _reflFloor.Value,
                Other = _reflOther.Value,
                UseUniform = _reflMode.SelectedIndex == 1,
                Uniform = _reflUniform.Value
            };
            // _epw is copied into a local so that loading another weather file during the run does
            // not affect this computation.
            var epw = _epw;

            // Busy state and status text are set before the task starts, so the list shows the run
            // at once.
            target.Computing = true;
            target.ProgressPercent = 0;
            SetTargetComputeSlotBusy(target, true);
            target.Status = showAse ? "Computing ASE..." : showUdi ? "Computing UDI..." : "Computing sDA...";
            RebuildTargetList();
            // Each run gets a fresh token source, and the continuation sets it back to null.
            target.Cts = new CancellationTokenSource();
            var ct = target.Cts.Token;
            // Progress<int> posts its callback to the synchronization context that exists when it
            // is created, which here is the UI thread. That is why the handler can touch controls
            // and redraw views.
            var progress = new Progress<int>(v =>
            {
                target.ProgressPercent = v;
                target.SpinnerDrawable?.Invalidate();
                RebuildTargetList();
                _doc.Views.Redraw();
            });

            // The token given to Task.Run only stops the task from starting if it is already
            // cancelled. Stopping a run that has started depends on the engine observing ct.
            Task.Run(() => ZDaylightEngine.ComputeAnnualDaylight(
                        _doc, samplePoints, pointNormals, epw, occluders,
                        thresholdLux, occupiedFraction, aseThresholdLux, aseMaxHours, occStart, occEnd,
                        reflectance, ct, progress, udiLowerLux, udiUpperLux), ct)
                .ContinueWith(task => Application.Instance.AsyncInvoke(() =>
                {
                    // Busy state is reset first on every outcome, so the target can be computed
                    // again even after a failure.
                    target.Cts = null;
                    target.Computing = false;
                    target.ProgressPercent = -1;
                    SetTargetComputeSlotBusy(target, false);
                    // On fault or cancellation the previous result mesh and values stay as they
                    // were and only the status text changes. Faults are also written to the Rhino
                    // command line.
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        if (task.IsFaulted && task.Exception != null)
                            RhinoApp.WriteLine($"Daylight: {task.Exception.GetBaseException().Message}");
                        target.Status = task.IsCanceled ? "cancelled" : "failed";
                        RebuildTargetList();
                        if (task.IsFaulted)
                        {
                            var msg = task.Exception?.GetBaseException().Message ?? "Unknown error";
                            SetStatus(target.Id.ToString(), target.Name + " analysis failed: " + msg, isWarning: true);
                        }
                        _doc.Views.Redraw();
                        return;
                    }

                    (ZDaylightEngine.SdaResult sda, ZDaylightEngine.AseResult ase, ZDaylightEngine.UdiResult udi) result = task.Result;
                    // A metric's output is used only if the user asked for it and the engine
                    // filled it in. Otherwise the sDA values are shown and LastComputedMetric
                    // records Sda, so the stored metric always matches the array being displayed.
                    bool aseOut = showAse && result.ase.VertexAsePercent != null && result.ase.FailCount >= 0;
                    bool udiOut = showUdi && result.udi.VertexAutonomousPercent != null && result.udi.TotalCount > 0;

                    double[] values = aseOut ? result.ase.VertexAsePercent
                        : udiOut ? result.udi.VertexAutonomousPercent
                        : result.sda.VertexSdaPercent;
                    // The minimum and maximum of the chosen per-vertex array become the target's
                    // range, e.g. values {12, 48, 90} give MinPct 12 and MaxPct 90.
                    double maxP = values.Max();
                    double minP = values.Min();
                    target.SdaPercent = result.sda.SdaPercent;
                    target.MinPct = minP;
                    target.MaxPct = maxP;
                    target.OccupiedHourCount = result.sda.OccupiedHourCount;
                    target.LastComputedMetric = aseOut ? zAnalyzeDaylightMetricKind.Ase
                        : udiOut ? zAnalyzeDaylightMetricKind.Udi
                        : zAnalyzeDaylightMetricKind.Sda;
                    // Fields for metrics this run did not produce are set to null, so stats and
                    // history never show stale numbers from an earlier metric.
                    if (aseOut)
                    {
                        target.AseFailPercent = result.ase.FailPercent;
                        target.UdiFellPercent = null;
                        target.UdiSupplementPercent = null;
                        target.UdiAutonomousPercent = null;
                        target.UdiExceededPercent = null;
                    }
                    else if (udiOut)
                    {
                        target.AseFailPercent = null;
                        target.UdiFellPercent = result.udi.FellPercent;
                        target.UdiSupplementPercent = result.udi.SupplementPercent;
                        target.UdiAutonomousPercent = result.udi.AutonomousPercent;
                        target.UdiExceededPercent = result.udi.ExceededPercent;
                    }
                    else
                    {
                        target.AseFailPercent = null;
                        target.UdiFellPercent = null;
                        target.UdiSupplementPercent = null;
                        target.UdiAutonomousPercent = null;
                        target.UdiExceededPercent = null;
                    }
                    // The status text rounds to whole percent, e.g. an sDA of 55.6 reads "56%".
                    target.Status = aseOut ? $"ASE {result.ase.FailPercent:F0}%" : udiOut ? $"UDI {result.udi.AutonomousPercent:F0}%" : $"{result.sda.SdaPercent:F0}%";

                    // The result mesh is a duplicate of the sampling mesh, so the target keeps its
                    // own copy while value i still belongs to vertex i.
                    target.ResultMesh = sourceMesh.DuplicateMesh();
                    target.ResultVertexPct = values;
                    ShowPreview(target);
                    // RecordHistoryEntry reads ResultMesh, ResultVertexPct, LastComputedMetric and
                    // the metric fields set above, so it has to come after them.
                    RecordHistoryEntry(target);
                    UpdateExportPreview();
                    RebuildPointLabels();
                    _lastComputedMetric = CurrentMetric;
                    // The stats overlay switches to this target only when nothing is selected or
                    // this target is already selected. A run that finishes on another target
                    // leaves the user's selection as it is.
                    if (_selectedTarget == null || _selectedTarget == target)
                    {
                        _selectedTarget = target;
                        UpdateStats(result.sda.PointCount);
                    }
                    RebuildTargetList();
                    _doc.Views.Redraw();
                }));
        }

        /// <summary>
        /// Stores the target's current result in two places. It becomes the latest snapshot for its
        /// metric in LastResultByMetric, replacing any earlier one, and it is added as a new
        /// history entry. LastComputedMetric must be set before this call, because .Value throws
        /// when it is null.
        /// </summary>
        void RecordHistoryEntry(AnalysisTarget target)
        {
            // The snapshot gets its own duplicate of the mesh, while the value array is the same
            // reference as target.ResultVertexPct.
            var snapshot = new ComputeResultSnapshot
            {
                Mesh = target.ResultMesh?.DuplicateMesh(),
                VertexValues = target.ResultVertexPct,
                MinVal = target.MinPct,
                MaxVal = target.MaxPct
            };
            target.LastResultByMetric[target.LastComputedMetric.Value] = snapshot;
            // The parameter fields are read from the controls as they are at this moment, not from
            // the values captured when the compute started.
            var entry = new ComputeHistoryEntry(
                _epwPath, _epw?.City ?? "(no EPW)",
                _illumThreshold.Value, _occupiedPct.Value,
                _hourRange.LoValue, _hourRange.HiValue,
                _reflCeiling.Value, _reflWall.Value, _reflFloor.Value, _reflOther.Value,
                _reflUniform.Value, _reflMode.SelectedIndex == 1,
                target.SdaPercent, target.MinPct, target.MaxPct, target.OccupiedHourCount,
                target.LastComputedMetric.Value,
                _aseThreshold.Value, _aseMaxHours.Value, target.AseFailPercent,
                _udiLowerThreshold.Value, _udiUpperThreshold.Value,
                target.UdiFellPercent, target.UdiSupplementPercent, target.UdiAutonomousPercent, target.UdiExceededPercent,
                snapshot, target.ResultVertexPct?.Length ?? 0, null);
            // The newest entry goes to index 0, so History is ordered newest first; the result is
            // then saved onto the object.
            target.History.Insert(0, entry);
            SaveResultToObject(target);
            RebuildTargetList();
        }

        /// <summary>
        /// Writes all targets' history to a workbook at path: a Summary sheet with one row per
        /// entry and a Detail sheet with one row per stored vertex. Any exception, including one
        /// from the save, is shown in an error box instead of propagating.
        /// </summary>
        void ExportHistoryToExcel(string path)
        {
            // When no target has an entry, a warning is shown and no file is written.
            if (_targets.All(t => t.History.Count == 0))
            {
                MessageBox.Show(this, "No compute history to export - run Compute on at least one object first.",
                    "Analyze Daylight", MessageBoxButtons.OK, MessageBoxType.Warning);
                return;
            }
            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Summary");
                    string[] headers = {
                        "When", "Object", "Metric", "sDA%", "ASE%", "UDI-Fell%", "UDI-Supplement%", "UDI-Autonomous%", "UDI-Exceeded%", "MinPct", "MaxPct", "Occupied Hours",
                        "Threshold (lux)", "Occupied % Req.", "ASE Threshold (lux)", "ASE Max Hours",
                        "UDI Lower (lux)", "UDI Upper (lux)", "EPW City", "EPW Path"
                    };
                    // ClosedXML cells are 1-based, so header c goes into column c + 1 of row 1.
                    for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
                    ws.Row(1).Style.Font.Bold = true;

                    var detailWs = wb.Worksheets.Add("Detail");
                    string[] dHeaders = { "When", "Object", "Metric", "Point Index", "X", "Y", "Z", "Value (%)" };
                    for (int c = 0; c < dHeaders.Length; c++) detailWs.Cell(1, c + 1).Value = dHeaders[c];
                    detailWs.Row(1).Style.Font.Bold = true;

                    // Data rows start under the header. The two sheets keep separate row counters
                    // because Detail grows by one row per vertex.
                    int row = 2;
                    int dRow = 2;
                    foreach (var t in _targets)
                    {
                        // History is stored newest first, so reversing it writes each target's
                        // entries oldest first. For example, two targets with three entries of 100
                        // vertices each give 6 Summary rows and 600 Detail rows.
                        foreach (var e in t.History.AsEnumerable().Reverse())
                        {
                            string metricName = e.Metric switch
                            {
                                zAnalyzeDaylightMetricKind.Ase => "ASE",
                                zAnalyzeDaylightMetricKind.Udi => "UDI",
                                _ => "sDA"
                            };
                            ws.Cell(row, 1).Value = e.When; ws.Cell(row, 2).Value = t.Name; ws.Cell(row, 3).Value = metricName;
                            ws.Cell(row, 4).Value = e.SdaPercent;
                            // Nullable metric columns are left empty, not zero, when the entry did
                            // not produce that metric.
                            if (e.AseFailPercent.HasValue) ws.Cell(row, 5).Value = e.AseFailPercent.Value;
                            if (e.UdiFellPercent.HasValue) ws.Cell(row, 6).Value = e.UdiFellPercent.Value;
                            if (e.UdiSupplementPercent.HasValue) ws.Cell(row, 7).Value = e.UdiSupplementPercent.Value;
                            if (e.UdiAutonomousPercent.HasValue) ws.Cell(row, 8).Value = e.UdiAutonomousPercent.Value;
                            if (e.UdiExceededPercent.HasValue) ws.Cell(row, 9).Value = e.UdiExceededPercent.Value;
                            ws.Cell(row, 10).Value = e.MinPct; ws.Cell(row, 11).Value = e.MaxPct; ws.Cell(row, 12).Value = e.OccupiedHourCount;
                            ws.Cell(row, 13).Value = e.ThresholdLux; ws.Cell(row, 14).Value = e.OccupiedPct;
                            ws.Cell(row, 15).Value = e.AseThresholdLux; ws.Cell(row, 16).Value = e.AseMaxHours;
                            ws.Cell(row, 17).Value = e.UdiLowerLux; ws.Cell(row, 18).Value = e.UdiUpperLux;
                            ws.Cell(row, 19).Value = e.EpwCity ?? ""; ws.Cell(row, 20).Value = e.EpwPath ?? "";
                            row++;

                            // An entry with no stored mesh or values still gets its Summary row,
                            // but no Detail rows.
                            var mesh = e.Result?.Mesh;
                            var vals = e.Result?.VertexValues;
                            if (mesh != null && vals != null)
                            {
                                // The loop is bounded by both the vertex count and the value
                                // length, so a snapshot where they differ writes only the pairs
                                // that exist.
                                for (int i = 0; i < mesh.Vertices.Count && i < vals.Length; i++)
                                {
                                    var v = mesh.Vertices[i];
                                    detailWs.Cell(dRow, 1).Value = e.When;
                                    detailWs.Cell(dRow, 2).Value = t.Name;
                                    detailWs.Cell(dRow, 3).Value = metricName;
                                    detailWs.Cell(dRow, 4).Value = i;
                                    detailWs.Cell(dRow, 5).Value = v.X;
                                    detailWs.Cell(dRow, 6).Value = v.Y;
                                    detailWs.Cell(dRow, 7).Value = v.Z;
                                    detailWs.Cell(dRow, 8).Value = vals[i];
                                    dRow++;
                                }
                            }
                        }
                    }
                    // Column widths are fitted after all rows are written, so they account for
                    // every value.
                    ws.Columns().AdjustToContents();
                    detailWs.Columns().AdjustToContents();
                    wb.SaveAs(path);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Export Excel failed:\n{ex.Message}", "Analyze Daylight",
                    MessageBoxButtons.OK, MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Puts a history entry's parameters back into the controls and shows its stored result on
        /// the target. _restoringHistoryEntry stays raised while the controls change and is reset
        /// in finally, even if an exception is thrown.
        /// </summary>
        void RestoreHistoryEntry(AnalysisTarget target, ComputeHistoryEntry e)
        {
            _selectedTarget = target;
            _restoringHistoryEntry = true;
            try
            {
                // The EPW is reloaded only when the entry has a path and that path differs from
                // the current one.
                if (!string.IsNullOrEmpty(e.EpwPath) && e.EpwPath != _epwPath)
                    TryLoadEpw(e.EpwPath);
                _illumThreshold.Value = e.ThresholdLux;
                _occupiedPct.Value = e.OccupiedPct;
                _hourRange.SetRange(e.HourLo, e.HourHi, true);
                _reflCeiling.Value = e.ReflCeiling;
                _reflWall.Value = e.ReflWall;
                _reflFloor.Value = e.ReflFloor;
                _reflOther.Value = e.ReflOther;
                _reflUniform.Value = e.ReflUniform;
                // The reflectance mode is set to index 0 whatever the entry holds, and row
                // visibility is refreshed afterwards.
                _reflMode.SelectedIndex = 0;
                UpdateReflectanceRowVisibility();
                // The metric combo index is taken straight from the enum value, while the gradient
                // switch below clamps it to the range 0 to 2.
                _metricMode.SelectedIndex = (int)e.Metric;
                _aseThreshold.Value = e.AseThresholdLux;
                _aseMaxHours.Value = e.AseMaxHours;
                _udiLowerThreshold.Value = e.UdiLowerLux;
                _udiUpperThreshold.Value = e.UdiUpperLux;
                UpdateMetricRowVisibility();
                SwitchMetricGradient((zAnalyzeDaylightMetricKind)Math.Clamp((int)e.Metric, 0, 2));
                target.SdaPercent = e.SdaPercent;
                target.MinPct = e.MinPct;
                target.MaxPct = e.MaxPct;
                target.OccupiedHourCount = e.OccupiedHourCount;
                target.AseFailPercent = e.AseFailPercent;
                target.UdiFellPercent = e.UdiFellPercent;
                target.UdiSupplementPercent = e.UdiSupplementPercent;
                target.UdiAutonomousPercent = e.UdiAutonomousPercent;
                target.UdiExceededPercent = e.UdiExceededPercent;
                // Both the target and the dialog-wide metric are set, so UpdateStats, reached
                // through DisplaySnapshot, takes the branch for the restored metric.
                target.LastComputedMetric = e.Metric;
                _lastComputedMetric = e.Metric;
                RebuildTargetList();
                DisplaySnapshot(target, e.Result, e.PointCount, e.VertexValues);
            }
            finally
            {
                _restoringHistoryEntry = false;
            }
        }

        /// <summary>
        /// Shows a stored result. A complete snapshot replaces the target's mesh, values and range
        /// and refreshes the preview, export preview and labels. Otherwise only the values are
        /// taken, from the snapshot or the fallback, and the current mesh is kept only if its
        /// vertex count still matches; e.g. a 120-vertex mesh with 80 values is dropped. The point
        /// count shown is the value count, or fallbackPointCount when there are no values.
        /// </summary>
        void DisplaySnapshot(AnalysisTarget target, ComputeResultSnapshot snapshot, int fallbackPointCount = 0, double[] fallbackVertexValues = null)
        {
            if (snapshot != null && snapshot.Mesh != null && snapshot.VertexValues != null)
            {
                target.ResultMesh = snapshot.Mesh;
                target.ResultVertexPct = snapshot.VertexValues;
                target.MinPct = snapshot.MinVal;
                target.MaxPct = snapshot.MaxVal;
                ShowPreview(target);
                UpdateExportPreview();
                RebuildPointLabels();
            }
            else
            {
                target.ResultVertexPct = snapshot?.VertexValues ?? fallbackVertexValues;
                if (target.ResultMesh?.Vertices.Count != target.ResultVertexPct?.Length) target.ResultMesh = null;
            }
            UpdateStats(target.ResultVertexPct?.Length ?? fallbackPointCount);
        }

        /// <summary>
        /// Builds a modal list with one button per history entry, newest first. Clicking a row
        /// restores it and closes the dialog. Clear History empties the list, saves the object and
        /// closes.
        /// </summary>
        void ShowHistoryDialog(AnalysisTarget target)
        {
            var d = new Dialog { Title = target.Name + " - History", Padding = new Padding(12), Resizable = false };
            var inkColor = ZTokens.Ink;
            var inkEto = Color.FromArgb(inkColor.R, inkColor.G, inkColor.B, 255);

            var list = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left, Width = 320 };

            // A local function, so the same code fills the list on open and empties it after Clear
            // History.
            void Rebuild()
            {
                list.Items.Clear();
                foreach (var e in target.History)
                {
                    var entry = e;
                    string metricName = entry.Metric switch { zAnalyzeDaylightMetricKind.Ase => "ASE", zAnalyzeDaylightMetricKind.Udi => "UDI", _ => "sDA" };
                    var btn = new Button
                    {
                        Text = entry.Summary, BackgroundColor = Eto.Drawing.Colors.Transparent,
                        TextColor = inkEto, Height = 28
                    };
                    btn.Click += (s, ev) => { RestoreHistoryEntry(target, entry); d.Close(); };
                    list.Items.Add(btn);
                }
            }

            Rebuild();

            var clearBtn = ZDialog.Btn("Clear History");
            clearBtn.Click += (s, ev) => { target.History.Clear(); SaveResultToObject(target); RebuildTargetList(); Rebuild(); d.Close(); };
            var closeBtn = ZDialog.Btn("Close");
            closeBtn.Click += (s, ev) => d.Close();
            d.DefaultButton = closeBtn;
            d.AbortButton = closeBtn;

            d.Content = ZDialog.ModalLayout(
                new Label { Text = "Click a row to restore its parameters and result.", TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, Wrap = WrapMode.Word, Width = 320 },
                list,
                ZDialog.ButtonRow(clearBtn, closeBtn));

            ZTheme.Apply(d);
            // Size and position are set in Shown, once the dialog reports a real Width and Height.
            // Width is the longest summary length times 6.5 plus 100, clamped between 320 and the
            // smaller of screen width minus 40 and 500; e.g. 40 characters give 360. Height is 36
            // per entry plus 120, at least 230 when empty, and capped at screen height minus 40;
            // e.g. 5 entries give 300.
            d.Shown += (s, ev) => {
                var screen = Eto.Forms.Screen.PrimaryScreen;
                // A 1920 by 1080 working area is assumed when no primary screen is reported.
                double screenW = screen?.WorkingArea.Width ?? 1920;
                double screenH = screen?.WorkingArea.Height ?? 1080;
                var idealW = (int)(target.History.Count > 0 ? target.History.Max(h => h.Summary.Length) * 6.5 + 100 : 400);
                d.ClientSize = new Eto.Drawing.Size(Math.Clamp(idealW, 320, (int)Math.Min(screenW - 40, 500)),
                    (int)Math.Min(Math.Max(target.History.Count * 36 + 120, target.History.Count == 0 ? 230d : 0d), screenH - 40));

                var parentRect = Bounds;
                int dialogW = d.Width;
                int dialogH = d.Height;
                // The dialog is centred over this form's Bounds, then clamped into the screen's
                // working area so that it stays fully on screen.
                int dialogX = parentRect.X + (parentRect.Width - dialogW) / 2;
                int dialogY = parentRect.Y + (parentRect.Height - dialogH) / 2;
                if (screen != null)
                {
                    var screenBounds = screen.WorkingArea;
                    dialogX = Math.Max((int)screenBounds.Left, Math.Min(dialogX, (int)screenBounds.Right - dialogW));
                    dialogY = Math.Max((int)screenBounds.Top, Math.Min(dialogY, (int)screenBounds.Bottom - dialogH));
                }
                d.Location = new Eto.Drawing.Point(dialogX, dialogY);
            };
            ZDialog.AttachTestShot(d, "history_daylight");
            d.ShowModal(this);
        }

        /// <summary>
        /// The preview is a Bake into the preview layer, not into the document.
        /// </summary>
        void ShowPreview(AnalysisTarget target)
        {
            Bake(target, intoPreview: true);
        }
        /// <summary>
        /// Re-bakes the preview of every target that has a result, then refreshes the stats for the
        /// selected target and rebuilds the labels.
        /// </summary>
        void RecolorPreview()
        {
            foreach (var t in _targets.Where(t => t.ResultMesh != null)) ShowPreview(t);
            var selected = _selectedTarget;
            if (selected != null) UpdateStats(selected.ResultVertexPct?.Length ?? 0);
            RebuildPointLabels();
        }

        /// <summary>Builds the analysis point labels from every result mesh face and pushes them to the wire-hide
        /// conduit. Uses face centroids.</summary>
        void RebuildPointLabels()
        {
            // Only the visibility flag follows the checkbox. Labels are built either way, so
            // turning them on needs no recompute.
            _wireHide.ShowPointLabels = _chkShowPointValues.Checked == true;
            var labels = new List<(Point3d Pos, Vector3d Right, Vector3d Up, double H, double Value)>();
            foreach (var t in _targets.Where(t => t.ResultMesh != null && t.ResultVertexPct != null))
            {
                var mesh = t.ResultMesh;
                var vals = t.ResultVertexPct;
                for (int fi = 0; fi < mesh.Faces.Count; fi++)
                {
                    var f = mesh.Faces[fi];
                    // Rhino stores a triangle as a quad face whose C and D indices are equal.
                    bool tri = f.C == f.D;
                    int a = f.A, b = f.B, c = f.C, d = f.D;
                    // Faces that refer to a vertex beyond the value array are skipped rather than
                    // indexing out of range.
                    if (a >= vals.Length || b >= vals.Length || c >= vals.Length) continue;
                    if (!tri && d >= vals.Length) continue;
                    var pa = new Point3d(mesh.Vertices[a]);
                    var pb = new Point3d(mesh.Vertices[b]);
                    var pc = new Point3d(mesh.Vertices[c]);
                    Point3d centroid;
                    double value;
                    if (tri)
                    {
                        centroid = (pa + pb + pc) / 3.0;
                        // A label shows the mean of its corner values, e.g. quad corners 40, 50,
                        // 60 and 70 give 55.
                        value = (vals[a] + vals[b] + vals[c]) / 3.0;
                    }
                    else
                    {
                        var pd = new Point3d(mesh.Vertices[d]);
                        centroid = (pa + pb + pc + pd) / 4.0;
                        value = (vals[a] + vals[b] + vals[c] + vals[d]) / 4.0;
                    }
                    // Right axis: triangle/quad first edge. Height: 20% of that edge.
                    var right = pb - pa;
                    double edgeLen = right.Length;
                    // A degenerate first edge is skipped. Label height is 20% of that edge, e.g. a
                    // 0.5 edge gives a height of 0.1.
                    if (edgeLen < 1e-9 || !right.Unitize()) continue;
                    // Face normals are computed on demand when their count differs from the face
                    // count, which modifies the result mesh itself.
                    if (!mesh.FaceNormals.Count.Equals(mesh.Faces.Count)) mesh.FaceNormals.ComputeFaceNormals();
                    var normal = new Vector3d(mesh.FaceNormals[fi]);
                    // An invalid or zero normal falls back to world Z.
                    if (!normal.IsValid || normal.IsZero) normal = Rhino.Geometry.Vector3d.ZAxis;
                    // Up is normal × right, so the label lies in the face plane. When the normal
                    // is parallel to the edge the cross product is zero, Unitize fails and the
                    // face is skipped.
                    var up = Rhino.Geometry.Vector3d.CrossProduct(normal, right);
                    if (!up.Unitize()) continue;
                    labels.Add((centroid, right, up, edgeLen * 0.2, value));
                }
            }
            // The whole label list is replaced on each call.
            _wireHide.PointLabels = labels;
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Keeps one warning per key, and a new call with the same key replaces the earlier one.
        /// Warnings get the Error level and other messages become tips. The overlay receives a copy
        /// of all current entries, and _statusMsg holds the latest message.
        /// </summary>
        void SetStatus(string key, string msg, bool isWarning = false)
        {
            _statusMsg = msg;
            _statWarnings[key] = isWarning ? new ZWarning(msg, ZWarning.Level.Error) : ZWarning.Tip(msg);
            _stats.Warnings = new List<ZWarning>(_statWarnings.Values);
            _doc.Views.Redraw();
        }

        void ClearStatus(string key)
        {
            // An unknown key returns without touching the overlay or redrawing.
            if (!_statWarnings.Remove(key)) return;
            _stats.Warnings = new List<ZWarning>(_statWarnings.Values);
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Rebuilds the stats overlay, colour bar, histogram and gauge for the selected target. It
        /// branches on _lastComputedMetric, set by the latest compute or restore, while
        /// ComputeBuildingMetric uses CurrentMetric. Object name and point count are listed only
        /// when a target is selected.
        /// </summary>
        void UpdateStats(int pointCount)
        {
            var target = _selectedTarget;
            _stats.Title = Title;
            // The stops are copied into a new list, and that list is shared by the stats overlay
            // and the colour bar.
            _stats.Stops = new List<ZElevationEngine.Stop>(_stops);
            _colorBar.Stops = _stats.Stops;
            var labelsList = new List<string>();
            var valuesList = new List<string>();
            if (target != null) { labelsList.Add("Object:"); valuesList.Add(target.Name); }
            if (target != null) { labelsList.Add("Points:"); valuesList.Add(pointCount.ToString()); }

            double gridBarMin, gridBarMax;
            string unitSuffix;

            if (_lastComputedMetric == zAnalyzeDaylightMetricKind.Ase)
            {
                // With the building box checked and at least one target holding matching results,
                // the ASE line shows the all-target figure instead of the target's own fail
                // percent.
                var (aseBarMax, _, aseBuildingCountMatch) = ComputeBuildingMetric();
                bool aseShowBldgMax = _chkShowBuildingSda.Checked == true && aseBuildingCountMatch > 0;
                if (target != null && target.AseFailPercent.HasValue)
                {
                    string aseMaxLabel = aseShowBldgMax ? $"{aseBarMax:F0}%" : $"{target.AseFailPercent.Value:F0}%";
                    labelsList.AddRange(new[] { "ASE:", "Max:", "Min:" });
                    valuesList.AddRange(new[] { aseMaxLabel, $"{target.MaxPct:F0}%", $"{target.MinPct:F0}%" });
                    gridBarMin = target.MinPct; gridBarMax = target.MaxPct; unitSuffix = "%";
                }
                else if (aseShowBldgMax)
                {
                    labelsList.Add("ASE:"); valuesList.Add($"{aseBarMax:F0}%");
                    gridBarMin = 0; gridBarMax = 0; unitSuffix = "%";
                }
                else
                {
                    labelsList.AddRange(new[] { "ASE:" }); valuesList.AddRange(new[] { "not computed" });
                    gridBarMin = 0; gridBarMax = 0; unitSuffix = "%";
                }
            }
            else if (_lastComputedMetric == zAnalyzeDaylightMetricKind.Udi)
            {
                // When UDI has a value, no summary lines are added here; its band split goes to
                // the gauge through BuildUdiBands.
                if (target != null && target.UdiAutonomousPercent.HasValue)
                {
                    gridBarMin = target.MinPct; gridBarMax = target.MaxPct; unitSuffix = "%";
                }
                else
                {
                    labelsList.AddRange(new[] { "UDI:" }); valuesList.AddRange(new[] { "not computed" });
                    gridBarMin = 0; gridBarMax = 0; unitSuffix = "%";
                }
            }
            else
            {
                var (sdaBarMax, _, sdaBuildingCountMatch) = ComputeBuildingMetric();
                bool sdaShowBldgMax = _chkShowBuildingSda.Checked == true && sdaBuildingCountMatch > 0;
                // Any recorded metric on the target is enough to list sDA, Max and Min here.
                if (target != null && target.LastComputedMetric.HasValue)
                {
                    string sdaMaxLabel = sdaShowBldgMax ? $"{sdaBarMax:F0}%" : $"{target.SdaPercent:F0}%";
                    labelsList.AddRange(new[] { "sDA:", "Max:", "Min:" });
                    valuesList.AddRange(new[] { sdaMaxLabel, $"{target.MaxPct:F0}%", $"{target.MinPct:F0}%" });
                    gridBarMin = target.MinPct; gridBarMax = target.MaxPct; unitSuffix = "%";
                }
                else if (sdaShowBldgMax)
                {
                    labelsList.Add("sDA:"); valuesList.Add($"{sdaBarMax:F0}%");
                    gridBarMin = 0; gridBarMax = 0; unitSuffix = "%";
                }
                else
                {
                    labelsList.AddRange(new[] { "sDA:" }); valuesList.AddRange(new[] { "not computed" });
                    gridBarMin = 0; gridBarMax = 0; unitSuffix = "%";
                }
            }
            _stats.Labels = labelsList.ToArray();
            _stats.Values = valuesList.ToArray();

            // The ticks are fixed at 100 down to 0 in steps of 25, whatever the actual value
            // range.
            _stats.BarTicks = new[] {
                "100" + unitSuffix,
                "75" + unitSuffix,
                "50" + unitSuffix,
                "25" + unitSuffix,
                "0" + unitSuffix
            };
            _colorBar.BarTicks = _stats.BarTicks;
            _colorBar.Title = _lastComputedMetric switch
            {
                zAnalyzeDaylightMetricKind.Ase => "ASE",
                zAnalyzeDaylightMetricKind.Udi => "UDI",
                _ => "sDA"
            };
            // The histogram is built only while its checkbox is checked, and null hides it.
            _histHud.Histogram = _chkShowBinHistogram.Checked == true ? BuildHistogram(target) : null;
            _gaugeHud.Gauge = BuildGauge(target);
            _gaugeHud.UdiBands = BuildUdiBands(target);

            // A value range under 1e-6 raises a keyed tip, and a wider range removes it.
            if (gridBarMax - gridBarMin < 0.000001)
                SetStatus("sameResult", "All sample points got the same result.", isWarning: false);
            else
                ClearStatus("sameResult");
            _doc.Views.Redraw();
        }

        (double BarMax, int BarTotalCount, int BuildingCountMatch) ComputeBuildingMetric()
        {
            // Combines all targets whose last metric matches the current selection and returns the
            // percent of their vertices that meet the bar. For example, with sDA at 50 and targets
            // holding [40, 60] and [50, 70, 30], 3 of 5 vertices meet it, giving 60. UDI returns
            // zeros.
            if (CurrentMetric == zAnalyzeDaylightMetricKind.Udi) return (0, 0, 0);
            int total = 0;
            int passCount = 0;
            int buildingCountMatch = 0;
            // The ASE bar is fixed at 100, and the sDA bar is the occupied percent control.
            double barMetric = CurrentMetric == zAnalyzeDaylightMetricKind.Ase ? 100.0 : _occupiedPct.Value;
            foreach (var t in _targets)
            {
                if (t.LastComputedMetric != CurrentMetric) continue;
                if (t.ResultVertexPct == null || t.ResultVertexPct.Length == 0) continue;
                buildingCountMatch++;
                foreach (var v in t.ResultVertexPct)
                {
                    total++;
                    // ASE fails only above Max Hours (100 on its scale); sDA passes at Occupied % and up
                    if (CurrentMetric == zAnalyzeDaylightMetricKind.Ase ? v > barMetric : v >= barMetric) passCount++;
                }
            }
            // When no vertices are counted, the result is 0 instead of a division by zero.
            double barMax = total > 0 ? 100.0 * passCount / total : 0;
            return (barMax, total, buildingCountMatch);
        }

        /// <summary>
        /// Returns bins from highest to lowest, each coloured pass or fail, or null when there are
        /// no values. UDI, and any metric other than sDA or ASE, gets the neutral histogram
        /// instead.
        /// </summary>
        List<(string RangeLabel, int Count, System.Drawing.Color BarColor)> BuildHistogram(AnalysisTarget target)
        {
            var vals = target?.ResultVertexPct;
            if (vals == null || vals.Length == 0) return null;

            double passThreshold = _lastComputedMetric switch
            {
                zAnalyzeDaylightMetricKind.Sda => _occupiedPct.Value,
                zAnalyzeDaylightMetricKind.Ase => 100.0,
                _ => double.NaN
            };
            if (double.IsNaN(passThreshold))
                return BuildNeutralHistogram(vals);

            bool passLessOrEq = _lastComputedMetric == zAnalyzeDaylightMetricKind.Ase;
            // The range is at least 0 to 100 and stretches to the largest value when that is above
            // 100.
            double upperMax = Math.Max(100.0, vals.Max());
            var edges = BuildPassSplitEdges(0, upperMax, passThreshold);
            var counts = new int[edges.Count - 1];
            foreach (var v in vals)
            {
                // FindLastIndex picks the last edge not above v, which relies on ascending edges;
                // with edges 0, 25, 50, 75, 100 the value 50 lands in bin 2. Values below the
                // first edge fall into bin 0, and values at or above the last edge fall into the
                // last bin.
                int bin = edges.FindLastIndex(e => v >= e);
                if (bin < 0) bin = 0;
                if (bin >= counts.Length) bin = counts.Length - 1;
                counts[bin]++;
            }
            var histogram = new List<(string RangeLabel, int Count, System.Drawing.Color BarColor)>();
            for (int i = counts.Length - 1; i >= 0; i--)
            {
                double lo = edges[i];
                double hi = edges[i + 1];
                // An ASE bin passes when its upper edge is at or below the threshold, and an sDA
                // bin when its lower edge is at or above it, both within 1e-9.
                bool passes = passLessOrEq ? hi <= passThreshold + 1e-9 : lo >= passThreshold - 1e-9;
                var barColor = passes ? StatusGood : StatusFail;
                // A top edge of 999 or more is labelled as open-ended, e.g. "100%+".
                string histLabel = hi >= 999 ? $"{lo:F0}%+" : $"{lo:F0}-{hi:F0}%";
                histogram.Add((histLabel, counts[i], barColor));
            }
            return histogram;
        }
    }
}
