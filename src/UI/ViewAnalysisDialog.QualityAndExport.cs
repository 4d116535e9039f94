using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Rhino.Display;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;

namespace BrabeVik;

public partial class ViewAnalysisDialog : Eto.Forms.Form
{
    // Trace the quality rays from one sample point and show them in the viewport,
    // with a breakdown of where the weight of the lines went.
    private void ShowQualityRays(ViewTarget target, int index)
    {
        // Out-of-range indices and targets without a result are ignored.
        if (target.ResultMesh == null || index < 0 || index >= target.ResultMesh.Vertices.Count)
        {
            return;
        }
        if (!BuildQualityScene(target, out var rows, out var scene, out var ranges))
        {
            SetStatus(target.Uid.ToString(), "Add at least one scored object before showing rays.", true);
            return;
        }
        // The rays start at eye height above the picked vertex.
        var origin = new Point3d(target.ResultMesh.Vertices[index]) + Vector3d.ZAxis * _eyeHeight.Value;
        var directions = ZViewEngine.BuildRingConeDirections((int)_rayCount.Value, _vFov.Value, (int)_vSamples.Value);
        double[] mults = { _nearMult.Value, _midMult.Value, _farMult.Value };
        var bands = new ZViewEngine.DistanceBands(new[] { _nearEdge.Value, _midEdge.Value }, mults);
        double sky = _skyScore.Value;
        var hits = ZViewEngine.TraceQualityRays(origin, directions, scene, ranges, sky, _maxDist.Value, bands, _doc.ModelAbsoluteTolerance);
        // The largest base score times the largest multiplier, handed to the conduit as the top of
        // its value range. Example: scores 2 and 5, sky 1 and multipliers 1.5, 1 and 0.5 give 7.5.
        double maxValue = rows.Select(r => r.Score).Append(sky).Max() * mults.Max();

        _rayConduit.Origin = origin;
        _rayConduit.Hits = hits;
        _rayConduit.MaxValue = maxValue;
        // sky rays are drawn no longer than 150 ft, in model units
        _rayConduit.SkyDrawLength = Math.Min(_maxDist.Value,
            Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Feet, _doc.ModelUnitSystem) * 150.0);
        _rayConduit.Enabled = true;
        _shownRay = (target, index);

        // With zero total weight, every share reports 0.
        double wAll = hits.Sum(h => h.Weight);

        // share of the total line weight that went to the picked kind of hit
        double Share(Func<ZViewEngine.QualityRayHit, bool> pick) =>
            wAll > 0 ? hits.Where(pick).Sum(h => h.Weight) / wAll : 0.0;

        string Describe(IGrouping<int, ZViewEngine.QualityRayHit> g)
        {
            // A range index outside the rows shows as "?".
            string name = g.Key >= 0 && g.Key < rows.Count ? rows[g.Key].Name : "?";
            double share = wAll > 0 ? g.Sum(h => h.Weight) / wAll : 0.0;
            return $"{name} {100.0 * share:F0}%";
        }

        double skyShare = Share(h => h.Kind == ZViewEngine.QualityRayKind.Sky);
        double scoredShare = Share(h => h.Kind == ZViewEngine.QualityRayKind.Scored);
        double groundShare = Share(h => h.Kind == ZViewEngine.QualityRayKind.Ground);
        double skippedShare = Share(h => h.Kind == ZViewEngine.QualityRayKind.Skipped);

        var topObjects = hits
            .Where(h => h.Kind == ZViewEngine.QualityRayKind.Scored)
            .GroupBy(h => h.RangeIndex)
            .OrderByDescending(g => g.Sum(h => h.Weight))
            .Take(2)
            .Select(Describe);

        // The score is shown only when the fraction array covers the picked point.
        string quality = target.ResultFraction != null && index < target.ResultFraction.Length
            ? $"Quality {target.ResultFraction[index] * 100.0:F0}% | " : "";
        // The top objects are listed only when some weight went to scored hits.
        string top = scoredShare > 0 ? "\nTop objects: " + string.Join(", ", topObjects) : "";
        string summary = $"Picked Point - {quality}Sky {100.0 * skyShare:F0}% | Scored {100.0 * scoredShare:F0}% | Skipped {100.0 * skippedShare:F0}% | Ground {100.0 * groundShare:F0}%";
        _isovistValueLabel.Text = summary;
        _isovistValueLabel.ToolTip = summary + top;
        _doc.Views.Redraw();
    }

    private void ClearQualityRays()
    {
        _shownRay = null;
        _rayConduit.Clear();
        _isovistValueLabel.Text = "";
        _isovistValueLabel.ToolTip = "";
        _doc.Views.Redraw();
    }

    // Run the quality sweep for a target in the background and store the
    // normalised result on it when it finishes.
    private void StartQualityCompute(ViewTarget target, Rhino.Geometry.Mesh sourceMesh, List<Point3d> points,
        List<double> sampleFaceZ, double maxDist, int rayCount, double tol)
    {
        // the target's own object does not score its view, unless it is a block member
        var others = _scored.Where(r => r.Id != target.Id || target.IsBlockMember).ToList();
        if (!BuildQualityScene(target, out _, out var scene, out var ranges))
        {
            SetStatus(target.Uid.ToString(), "Add at least one scored object before computing.", true);
            return;
        }
        var bands = new ZViewEngine.DistanceBands(new[] { _nearEdge.Value, _midEdge.Value },
            new[] { _nearMult.Value, _midMult.Value, _farMult.Value });
        double sky = _skyScore.Value;
        int vSamples = (int)_vSamples.Value;
        double vFov = _vFov.Value;
        double[] mults = { _nearMult.Value, _midMult.Value, _farMult.Value };

        // every value a line can take, plus zero: the raw score is normalised to that span
        var possible = others.Select(r => r.Score).Append(sky)
            .SelectMany(b => mults.Select(mu => b * mu))
            .Append(0.0)
            .ToList();
        // Example: scores 2 and 5, sky 1 and multipliers 1.5, 1 and 0.5 give lo 0 and hi 7.5. A
        // raw value of 3 then maps to 0.4.
        double lo = possible.Min();
        double hi = possible.Max();
        // When every possible value is the same (for example every score and the sky are 0), the
        // span is zero. Widening it by 1 keeps the division below finite, and every fraction then
        // lands at 0.
        if (hi - lo < 1e-9)
        {
            hi = lo + 1.0;
        }

        target.Computing = true;
        target.ProgressPercent = 0;
        SetTargetComputeSlotBusy(target, true);
        target.Status = "Computing...";
        RebuildTargetList();

        target.Cts = new CancellationTokenSource();
        var ct = target.Cts.Token;
        // Progress<int> posts to the context it was created on. The value is clamped because the
        // spinner expects 0..100.
        var progress = new Progress<int>(pv =>
        {
            target.ProgressPercent = Math.Clamp(pv, 0, 100);
            target.SpinnerDrawable?.Invalidate();
        });

        // The token passed here cancels the task if it has not started yet. The continuation runs
        // whatever the outcome and on a pool thread, so all state changes are sent back to the UI
        // thread with AsyncInvoke.
        Task.Run(() => ZViewEngine.ComputeQualitySweep(points, sampleFaceZ, rayCount, vFov, vSamples, scene,
                ranges, sky, maxDist, bands, tol, ct, progress), ct)
            .ContinueWith(t =>
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    target.Computing = false;
                    SetTargetComputeSlotBusy(target, false);
                    // Cancelled and faulted are checked before t.Result, because reading Result on
                    // such a task throws.
                    if (t.IsCanceled)
                    {
                        target.Status = "Cancelled.";
                        RebuildTargetList();
                        SetStatus(target.Uid.ToString(), target.Name + ": cancelled.", true);
                        return;
                    }
                    if (t.IsFaulted)
                    {
                        target.Status = "Compute failed.";
                        RebuildTargetList();
                        // The task's Exception is an AggregateException, so the useful message is
                        // on the inner one.
                        SetStatus(target.Uid.ToString(),
                            target.Name + ": compute failed - " + t.Exception?.InnerException?.Message, true);
                        return;
                    }
                    ClearStatus(target.Uid.ToString());

                    var result = t.Result;
                    int n = result.Raw.Length;
                    var fraction = new double[n];
                    var excluded = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        // A point with no raw value counts as excluded and gets fraction 0, so it
                        // never enters the average, min or max.
                        excluded[i] = result.Excluded[i] || !result.Raw[i].HasValue;
                        fraction[i] = result.Raw[i].HasValue
                            ? Math.Clamp((result.Raw[i].Value - lo) / (hi - lo), 0.0, 1.0)
                            : 0.0;
                    }
                    var kept = fraction.Where((_, i) => !excluded[i]).Select(f => f * 100.0).ToArray();
                    // With every point excluded, the stats are all 0 rather than throwing on an
                    // empty sequence.
                    target.AvgPct = kept.Length != 0 ? kept.Average() : 0.0;
                    target.MinPct = kept.Length != 0 ? kept.Min() : 0.0;
                    target.MaxPct = kept.Length != 0 ? kept.Max() : 0.0;

                    NudgeMeshOffSurface(sourceMesh);
                    target.ResultMesh = sourceMesh;
                    target.ResultFraction = fraction;
                    // The arrays are copied, so the target keeps its own arrays apart from the
                    // sweep result.
                    target.ResultSky = (double[])result.Sky.Clone();
                    target.ResultScored = (double[])result.Scored.Clone();
                    // Results of the other metrics are dropped, so they are never shown next to
                    // this quality score.
                    target.ResultArea = null;
                    target.ResultIsovists = null;
                    target.ResultExcluded = excluded;
                    target.Status = $"Avg {target.AvgPct:F0}% ({kept.Length} pts)";
                    _selectedTarget = target;

                    // The newest run goes first, and the history is capped at 20 entries, dropping
                    // the oldest.
                    target.History.Insert(0, new ViewComputeHistoryEntry(target.AvgPct, target.MinPct, target.MaxPct,
                        kept.Length, _eyeHeight.Value, maxDist, target.GridDensity, rayCount, fraction, sourceMesh));
                    if (target.History.Count > 20)
                    {
                        target.History.RemoveRange(20, target.History.Count - 20);
                    }

                    SaveResultToObject(target);
                    RebuildTargetList();
                    ShowPreview(target, false);
                    UpdateHudStats(target);
                    RebuildPointLabels();
                    _resultsWindow?.RefreshTable();
                    _doc.Views.Redraw();
                });
            });
    }

    /// <summary>
    /// The last size item is the custom entry.
    /// </summary>
    private bool IsCustomSize => _size.SelectedIndex == SizeItems.Length - 1;
    private (int W, int H) SelectedExportSize()
    {
        if (IsCustomSize)
        {
            return ((int)_customW.Value, (int)_customH.Value);
        }
        // With no selection (index -1), the first size is used.
        var item = SizeItems[Math.Max(0, _size.SelectedIndex)];
        return (item.W, item.H);
    }
    // rebuild the export column now that a row's visibility changed
    private void RebuildExportItems()
    {
        if (_exportContent == null)
        {
            return;
        }
        _exportContent.Items.Clear();
        ZDialog.AddSpaced(_exportContent, _imageSizeRow, 6);
        if (IsCustomSize)
        {
            ZDialog.AddSpaced(_exportContent, _customSizeRow, 6);
        }
        ZDialog.AddSpaced(_exportContent, _chkImagePreview, 6);
        if (_quality)
        {
            _btnResults.Width = 249;
            _btnResults.ToolTip = "Open the results table: one row per sample\nface plus the pooled total, with CSV export.";
            // Removing before adding keeps a single handler however often the column is rebuilt.
            _btnResults.Click -= OnResultsClick;
            _btnResults.Click += OnResultsClick;
            ZDialog.AddSpaced(_exportContent, _btnResults, 6);
        }
    }

    // a single results window: bring it forward if it is already open
    private void OnResultsClick(object sender, EventArgs e)
    {
        if (_resultsWindow != null)
        {
            _resultsWindow.RefreshTable();
            _resultsWindow.BringToFront();
            return;
        }
        var w = new ZViewResultsWindow(this);
        _resultsWindow = w;
        w.Closed += (_, _) =>
        {
            // Only the current window clears the field, so a late Closed event from an older
            // window cannot drop a newer one.
            if (ReferenceEquals(_resultsWindow, w))
            {
                _resultsWindow = null;
            }
        };
        ZWindowMemory.Attach(w, "zAnalyzeViewQuality_results");
        w.Show();
    }

    // what the results window needs from this dialog, in one place so the
    // window never reaches into the dialog's private widgets
    internal string ResultsMetricName => MetricName;
    internal double ResultsThreshold => _gaugeThreshold.Value;

    internal string ResultsDocName =>
        !string.IsNullOrWhiteSpace(_doc.Name)
            ? System.IO.Path.GetFileNameWithoutExtension(_doc.Name) : "untitled";

    // one row per target that has a result, plus the pooled row. Pooled is
    // weighted by how many points each had
    internal (List<ViewResultRow> Rows, ViewResultRow Total) CollectResults()
    {
        double thr = _gaugeThreshold.Value;
        var rows = new List<ViewResultRow>();
        long poolN = 0, passN = 0, scoredN = 0, skyN = 0;
        double poolSum = 0, skySum = 0, scoredSum = 0;
        // These extremes are only read when at least one point was pooled.
        double poolMin = double.MaxValue, poolMax = double.MinValue;
        foreach (var t in _targets)
        {
            if (t.ResultFraction == null)
            {
                continue;
            }
            var excluded = t.ResultExcluded;
            // A null or shorter excluded array counts as "not excluded" for the indices it does
            // not cover.
            var included = System.Linq.Enumerable.Range(0, t.ResultFraction.Length)
                .Where(i => excluded == null || i >= excluded.Length || !excluded[i])
                .ToList();
            if (included.Count == 0)
            {
                continue;
            }
            var shown = included.Select(i => t.ResultFraction[i] * 100.0).ToList();
            var row = new ViewResultRow
            {
                Name = t.Name,
                Points = included.Count,
                QualityAvg = shown.Average(),
                QualityMin = shown.Min(),
                QualityMax = shown.Max(),
                AreaPassPct = 100.0 * shown.Count(v => v >= thr) / shown.Count,
            };
            // Sky and scored shares, averaged per target and pooled alongside
            // the score when they were kept for every point.
            if (t.ResultSky != null && t.ResultSky.Length == t.ResultFraction.Length)
            {
                row.SkyPct = included.Select(i => t.ResultSky[i] * 100.0).Average();
                skySum += included.Sum(i => t.ResultSky[i] * 100.0);
                skyN += included.Count;
            }
            if (t.ResultScored != null && t.ResultScored.Length == t.ResultFraction.Length)
            {
                row.ScoredPct = included.Select(i => t.ResultScored[i] * 100.0).Average();
                scoredSum += included.Sum(i => t.ResultScored[i] * 100.0);
                scoredN += included.Count;
            }
            rows.Add(row);
            poolN += included.Count;
            poolSum += shown.Sum();
            passN += shown.Count(v => v >= thr);
            poolMin = Math.Min(poolMin, shown.Min());
            poolMax = Math.Max(poolMax, shown.Max());
        }
        ViewResultRow total = null;
        if (rows.Count > 0 && poolN > 0)
        {
            // Pooled values are weighted by point count. Example: A has 10 points at 40 and B has
            // 30 points at 80, so the pooled average is 70, not 60.
            total = new ViewResultRow
            {
                Name = "Total (pooled)",
                Points = (int)poolN,
                QualityAvg = poolSum / poolN,
                QualityMin = poolMin,
                QualityMax = poolMax,
                SkyPct = skyN > 0 ? skySum / skyN : null,
                ScoredPct = scoredN > 0 ? scoredSum / scoredN : null,
                AreaPassPct = 100.0 * passN / poolN,
            };
        }
        return (rows, total);
    }
    // Match the safe-frame overlay to the export aspect and the north arrow setting.
    private void UpdateExportPreview()
    {
        var sz = SelectedExportSize();
        _safeFrameConduit.NorthArrowVisible = _chkNorthArrow.Checked == true;
        // The aspect falls back to 1.0 when the height is 0.
        _safeFrameConduit.AspectRatio = sz.H > 0 ? (double)sz.W / sz.H : 1.0;
        _doc.Views.Redraw();
        RedrawBurst();
    }
    // a few quick redraws on a short UI timer so the views catch up with the change
    private void RedrawBurst()
    {
        // Four ticks at 0.03 s give redraws over about 0.12 s.
        var timer = new Eto.Forms.UITimer { Interval = 0.03 };
        int ticks = 0;
        timer.Elapsed += (_, _) =>
        {
            _doc.Views.Redraw();
            if (++ticks >= 4)
            {
                timer.Stop();
            }
        };
        timer.Start();
    }
    private void ExportPng()
    {
        var view = _doc.Views.ActiveView;
        if (view == null)
        {
            return;
        }
        string baseName = _selectedTarget?.Name ?? "ViewAnalysis";
        // Characters not allowed in file names become underscores, e.g. "A/B" becomes "A_B".
        baseName = string.Join("_", baseName.Split(System.IO.Path.GetInvalidFileNameChars()));

        using var dlg = new Eto.Forms.SaveFileDialog
        {
            Title = "Export View Analysis Image",
            FileName = baseName,
        };
        dlg.Filters.Add(new Eto.Forms.FileFilter("PNG Image", "*.png"));
        if (dlg.ShowDialog(this) != Eto.Forms.DialogResult.Ok)
        {
            return;
        }

        var path = dlg.FileName;
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            path += ".png";
        }

        var sz = SelectedExportSize();
        // The overlay is updated and redrawn, and Rhino is given time to process pending work,
        // before the capture.
        UpdateExportPreview();
        _doc.Views.Redraw();
        Rhino.RhinoApp.Wait();

        using var bmp = view.CaptureToBitmap(new System.Drawing.Size(sz.W, sz.H), true, false, true);
        _doc.Views.Redraw();
        if (bmp == null)
        {
            return;
        }
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    // Open a floating view at the export aspect, so the preview shows the
    // picture that will be exported.
    private void OpenImagePreviewView()
    {
        if (_imagePreviewView != null)
        {
            return;
        }
        var sz = SelectedExportSize();
        var imageBounds = new System.Drawing.Rectangle(100, 100, sz.W, sz.H);
        var created = _doc.Views.Add("Image Preview",
            DefinedViewportProjection.Top, imageBounds, true);
        if (created == null)
        {
            _chkImagePreview.Checked = false;
            return;
        }
        // Set the preview view to the export aspect ratio (so the user sees
        // exactly the picture being exported), then zoom it to the targets.
        // The Modified handler keeps the view locked at that ratio when the
        // user resizes the panel. Modified fires on every resize; programmatic
        // Size sets inside the handler are guarded by _imagePreviewSuppressModified.
        _imagePreviewSuppressModified = true;
        created.Size = new System.Drawing.Size(sz.W, sz.H);
        // Recording the size makes the Modified handler skip the event raised by this set.
        _imagePreviewLastKnownSize = created.Size;
        _imagePreviewSuppressModified = false;
        _imagePreviewAspectRatio = (double)sz.W / sz.H;
        var vp = created.ActiveViewport;
        var arctic = DisplayModeDescription.FindByName("Arctic");
        if (arctic != null)
        {
            vp.DisplayMode = arctic;
        }
        _imagePreviewView = created;
        if (_chkShowGrid.Checked == true)
        {
            _chkShowGrid.Checked = false;
        }
        // With no targets the box stays invalid, and the view zooms to the model extents instead.
        var box = Rhino.Geometry.BoundingBox.Empty;
        foreach (var t in _targets)
        {
            box.Union(t.Geo.GetBoundingBox(true));
        }
        if (box.IsValid)
        {
            vp.ZoomBoundingBox(box);
        }
        else
        {
            vp.ZoomExtents();
        }
        created.Redraw();
        // Both handlers are removed together in OnImagePreviewIdleCheck and CloseImagePreviewView.
        Rhino.RhinoApp.Idle += OnImagePreviewIdleCheck;
        Rhino.Display.RhinoView.Modified += OnImagePreviewViewModified;
    }

    // unticks the preview box once its view has been closed by the user.
    // Fires on every idle after the preview is open, but it is O(views)
    // so the cost is irrelevant
    private void OnImagePreviewIdleCheck(object sender, EventArgs e)
    {
        if (_imagePreviewView == null)
        {
            return;
        }
        // the preview is still open while its main viewport can be found
        if (_doc.Views.Find(_imagePreviewView.MainViewport.Id) != null)
        {
            return;
        }
        Rhino.RhinoApp.Idle -= OnImagePreviewIdleCheck;
        Rhino.Display.RhinoView.Modified -= OnImagePreviewViewModified;
        _imagePreviewView = null;
        // untick only; the view is already gone
        _chkImagePreview.Checked = false;
    }

    // When the user resizes the preview viewport panel, snap its aspect ratio
    // back to the export aspect ratio so the preview shows exactly the
    // picture being exported. Width drives the snap; height is recomputed
    // from _imagePreviewAspectRatio.
    private void OnImagePreviewViewModified(object sender, ViewEventArgs e)
    {
        if (_imagePreviewView == null || _imagePreviewSuppressModified)
        {
            return;
        }
        // Modified fires for every view; only the preview is handled.
        if (e.View?.ActiveViewportID != _imagePreviewView.ActiveViewport.Id)
        {
            return;
        }
        var current = _imagePreviewView.Size;
        // An unchanged size, including the echo of a snapped size, is ignored, as are collapsed
        // sizes.
        if (current == _imagePreviewLastKnownSize || current.Width <= 0 || current.Height <= 0)
        {
            return;
        }
        // Example: at a 1920x1080 export, a width of 800 gives a height of 450.
        int newH = (int)Math.Round(current.Width / _imagePreviewAspectRatio);
        var snapped = new System.Drawing.Size(current.Width, newH);
        if (snapped != current)
        {
            _imagePreviewSuppressModified = true;
            _imagePreviewView.Size = snapped;
            _imagePreviewSuppressModified = false;
        }
        _imagePreviewLastKnownSize = snapped;
        _imagePreviewView.Redraw();
    }

    private void CloseImagePreviewView()
    {
        if (_imagePreviewView == null)
        {
            return;
        }
        Rhino.RhinoApp.Idle -= OnImagePreviewIdleCheck;
        Rhino.Display.RhinoView.Modified -= OnImagePreviewViewModified;
        var v = _imagePreviewView;
        // The field is cleared before Close, so it never holds a closed view.
        _imagePreviewView = null;
        v.Close();
    }

    private void ResizeImagePreviewView()
    {
        if (_imagePreviewView == null)
        {
            return;
        }
        var sz = SelectedExportSize();
        // Track the new export aspect for the Modified-event resize lock.
        _imagePreviewAspectRatio = (double)sz.W / sz.H;
        _imagePreviewSuppressModified = true;
        _imagePreviewView.Size = new System.Drawing.Size(sz.W, sz.H);
        _imagePreviewLastKnownSize = _imagePreviewView.Size;
        _imagePreviewSuppressModified = false;
        _imagePreviewView.Redraw();
    }

    /// <summary>
    /// The area metric exists only outside quality mode, as the second metric entry.
    /// </summary>
    private bool IsAreaMetric =>
        !_quality && _metricMode.SelectedIndex == 1;

    // the stop list for the metric being shown: the area stops under the
    // area metric, the regular stops otherwise
    private List<ZElevationEngine.Stop> ActiveStops => IsAreaMetric ? _areaStops : _stops;

    // the per-point values shown for t: the score, or in quality mode the sky
    // or scored share picked in the metric list, falling back to the score
    private double[] ShownFraction(ViewTarget t)
    {
        // Index 0 (or no selection) is the score, 1 is the sky share and any other index is the
        // scored share.
        if (!_quality || _qMetric.SelectedIndex <= 0)
        {
            return t.ResultFraction;
        }
        // A missing share array falls back to the score.
        return (_qMetric.SelectedIndex == 1 ? t.ResultSky : t.ResultScored) ?? t.ResultFraction;
    }

    private (double Avg, double Min, double Max) ShownStats(ViewTarget t)
    {
        if (!_quality || _qMetric.SelectedIndex <= 0)
        {
            return (t.AvgPct, t.MinPct, t.MaxPct);
        }
        var f = ShownFraction(t);
        if (f == null)
        {
            return (0, 0, 0);
        }
        var excluded = t.ResultExcluded;
        var p = f.Where((_, i) => excluded == null || i >= excluded.Length || !excluded[i])
            .Select(v => v * 100.0).ToArray();
        return p.Length > 0 ? (p.Average(), p.Min(), p.Max()) : (0, 0, 0);
    }

    // the gradient's two ends: in quality mode with the first range option,
    // pooled over every target's shown values so the model reads on one
    // scale; otherwise the full 0..100
    private (double Lo, double Hi) ShownRange()
    {
        if (!_quality || _qRange.SelectedIndex != 0)
        {
            return (0, 100);
        }
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var t in _targets)
        {
            var f = ShownFraction(t);
            if (f == null || t.ResultMesh == null)
            {
                continue;
            }
            var excluded = t.ResultExcluded;
            for (int i = 0; i < f.Length; i++)
            {
                if (excluded != null && i < excluded.Length && excluded[i])
                {
                    continue;
                }
                lo = Math.Min(lo, f[i] * 100.0);
                hi = Math.Max(hi, f[i] * 100.0);
            }
        }
        // lo greater than hi means no included value was found.
        if (lo > hi)
        {
            return (0, 100);
        }
        // A span under 1 point is widened to 1 around its middle. Example: every value at 42 gives
        // 41.5..42.5.
        if (hi - lo < 1.0)
        {
            double mid = (lo + hi) / 2.0;
            lo = mid - 0.5;
            hi = mid + 0.5;
        }
        // Clamping keeps the ends inside 0..100. Example: every value at 100 gives 99.5..100.
        return (Math.Max(0, lo), Math.Min(100, hi));
    }
}
