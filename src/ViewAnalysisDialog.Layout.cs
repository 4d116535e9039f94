/*
 * Builds the whole layout of the view-analysis dialog and wires its controls to the preview state.
 * Control events write into the overlay objects (`_wireHide`, `_conduit`, `_stats`, `_gaugeHud`,
 * `_histHud`, `_colorBar`), then recolor or redraw the document views. The `_quality` flag picks
 * between two setups. Quality mode adds quality metrics, vertical ray fields, and the SCORING,
 * SCORED OBJECTS and RAYS groups. Otherwise the dialog shows the isovist metric and the ISOVIST
 * group. Both columns are pinned to `ColW`, and the dialog's client size is computed last from the
 * laid-out content.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace BrabeVik
{
    public partial class ViewAnalysisDialog : Form
    {
        // ------------------------------------------------------------------ UI construction

        private void InitUI()
        {
            // Local helper that sets a control's width to `ColW` and returns the same control, so
            // it can be used inline inside a `GroupBox` initializer; every group's content passes
            // through it, which keeps all groups the same width.
            Control WrapColW(Control c) { c.Width = ColW; return c; }

            // Switching to Pick opens the occluder picker right away; the occluder preview
            // mesh is rebuilt whenever the mode changes while it is shown.
            _occluderMode.SelectedIndexChanged += (_, _) =>
            {
                // Index 1 is the Pick segment. `AsyncInvoke` queues `SelectOccluders` to run after
                // this selection-change handler returns, rather than starting the picker from
                // inside it.
                if (_occluderMode.SelectedIndex == 1)
                    Application.Instance.AsyncInvoke(() => SelectOccluders());

                // `Checked` is a nullable bool, so `== true` treats an indeterminate state as
                // unchecked. The preview mesh is rebuilt only while it is shown and a target is
                // selected, because it is built from `_selectedTarget`.
                if (_chkShowOccludersColored.Checked == true && _selectedTarget != null)
                {
                    _wireHide.OccluderPreviewMesh = BuildNudgedOccluderMesh(_selectedTarget);
                    _doc.Views.Redraw();
                }
            };
            // Gives the occluder count label its text before the layout that contains it is built.
            UpdateOccluderCountLabel();

            Control occluderRow = ZDialog.SegmentRow("Occluders", _occluderMode,
                "Which geometry blocks the isovist rays.",
                "All (default): every visible object except\nthe analyzed sample face(s) occludes.",
                "Pick: only picked objects occlude;\neverything else is ignored, even if visible.");

            // The item order sets the index values: 0 is Outdoor Visibility and 1 is Openness.
            _metricMode.Items.Add("Outdoor Visibility");
            _metricMode.Items.Add("Openness");
            _metricMode.SelectedIndex = 0;
            Control metricRow = ZDialog.DropDownRow("Metric", _metricMode,
                "Which per-point value the heatmap colors by.\nOutdoor Visibility: 0-100%, share of rays\nthat reach outdoors unblocked. \nOpenness: 0-100%, the average visible distance\nas a share of View Range (sqrt of area ratio).");
            // The width is set after `DropDownRow` has built the row around the dropdown.
            _metricMode.Width = 160;

            // Show a circle at View Range while the value is edited.
            _maxDist.ValueChanged += (_, _) =>
            {
                // Any fade still pending from an earlier drag end is stopped and dropped, so it
                // cannot hide the circle while the value is being edited again.
                _viewRangeFadeTimer?.Stop();
                _viewRangeFadeTimer = null;
                _conduit.ShowMaxDistCircle = true;
                _doc.Views.Redraw();
            };
            // After a drag ends, keep the circle visible for 0.5 s, then hide it.
            _maxDist.DragEnded += (_, _) =>
            {
                _viewRangeFadeTimer?.Stop();
                // A fresh timer is made for every drag end; the old one is stopped first, so at
                // most one fade is pending at a time. `Interval` is in seconds.
                _viewRangeFadeTimer = new UITimer { Interval = 0.5 };
                _viewRangeFadeTimer.Elapsed += (_, _) =>
                {
                    // A `UITimer` keeps ticking until it is stopped, so stopping it on the first
                    // tick makes the fade fire once. Clearing the field marks that no fade is
                    // pending.
                    _viewRangeFadeTimer?.Stop();
                    _viewRangeFadeTimer = null;
                    _conduit.ShowMaxDistCircle = false;
                    _doc.Views.Redraw();
                };
                _viewRangeFadeTimer.Start();
            };

            _gaugeThreshold.ToolTip =
                "Verdict Gauge pass line, as a percentage\n" +
                "of VisualMax for the active Metric - an\n" +
                "object's own Avg must be >= this to pass.";
            // `UpdateHudStats` works on a target, so a threshold change only refreshes the HUD
            // when one is selected; otherwise the new value is picked up on the next selection.
            _gaugeThreshold.ValueChanged += (_, _) =>
            {
                if (_selectedTarget != null)
                    UpdateHudStats(_selectedTarget);
            };

            // Setup column: metric, sample points, rays, view range, threshold, occluders.
            var setupRows = new List<Control>();
            // Outside quality mode the setup column uses `_metricMode`. In quality mode `_qMetric`
            // and the Range segment take its place. `_metricMode` is still filled and wired in
            // both modes; its row is only placed here.
            if (!_quality)
                setupRows.Add(metricRow);
            else
            {
                // Quality metric indices: 0 Quality Score, 1 Sky View Factor, 2 Scored View
                // Factor.
                _qMetric.Items.Add("Quality Score");
                _qMetric.Items.Add("Sky View Factor");
                _qMetric.Items.Add("Scored View Factor");
                _qMetric.SelectedIndex = 0;
                Control qMetricRow = ZDialog.DropDownRow("Metric", _qMetric,
                    "Which per-point value the heatmap colors by.\nQuality Score: the normalized 0-100 score.\nSky View Factor: share of the view that is sky.\nScored View Factor: share of the view that\nhits a scored object. Shares are solid-angle\nweighted and count every ray, so Sky + Scored +\nunscored + ground add up to 100%.");
                _qMetric.Width = 160;
                setupRows.Add(qMetricRow);
                setupRows.Add(ZDialog.SegmentRow("Range", _qRange,
                    "How the heatmap colors map to values.",
                    "Auto: stretch the colors to the lowest and highest\nvalue of all sample faces, so small differences\nshow. The legend shows the real limits.",
                    "Fixed: always 0 to 100%, so different runs\nare directly comparable."));
                // On a quality-metric change, the legend and HUD titles are refreshed from
                // `MetricName` and `HudTitle`, and then the heatmap is recolored. Threshold is
                // enabled only for Quality Score (index 0), since the gauge pass line applies to
                // that score.
                _qMetric.SelectedIndexChanged += (_, _) =>
                {
                    _colorBar.Title = MetricName;
                    _stats.Title = HudTitle;
                    _gaugeThreshold.Enabled = _qMetric.SelectedIndex == 0;
                    RecolorPreview();
                };
                // Switching between Auto and Fixed range only changes the color mapping, so a
                // recolor is enough.
                _qRange.SelectedIndexChanged += (_, _) => RecolorPreview();
            }

            // Rows are appended in display order, top to bottom, so the order of these `Add` calls
            // is the order seen in the SETUP group.
            setupRows.Add(
                ZDialog.NumberFieldRow("Elevation", _eyeHeight,
                    "Sample points are raised this far above\ntheir own sample face, always along world Z."));
            // The field is shared by both modes; only the tooltip text depends on `_quality`.
            setupRows.Add(
                ZDialog.NumberFieldRow("# of Rays", _rayCount,
                    _quality ? "Rays in each point's own 360-degree\nhorizontal ring." : "Number of rays in each point's own\n360-degree horizontal isovist ring."));
            // The vertical spread and elevation sample count exist only in quality mode; the
            // isovist metric uses a single horizontal ring.
            if (_quality)
            {
                setupRows.Add(ZDialog.NumberFieldRow("V Range", _vFov,
                    "Total vertical spread of the view rays, in\ndegrees, centered on the horizon."));
                setupRows.Add(ZDialog.NumberFieldRow("V Samples", _vSamples,
                    "Number of elevation angles sampled across\nV Range (1 = horizontal ring only)."));
            }
            setupRows.Add(ZDialog.NumberFieldRow("View Range", _maxDist,
                _quality ? "Rays that reach this distance without hitting\na scored object count as sky." : "Isovist rays never travel farther than this\nbefore being capped."));
            setupRows.Add(
                ZDialog.NumberFieldRow("Threshold", _gaugeThreshold,
                    _quality
                        ? "Verdict Gauge pass line (0-100), as a share\nof the best possible score."
                        : "Verdict Gauge pass line (0-100).\nOutdoor Visibility: a literal percentage.\nOpenness: also a percentage (visible\ndistance as a share of View Range)."));
            // A sub-header separates the occluder choice from the numeric fields; the row built
            // earlier is appended right after it.
            setupRows.Add(ZDialog.SubHeaderRow("Occluders", 275, null, true));
            setupRows.Add(occluderRow);
            // The setup rows are stacked with 6 px spacing and left-aligned, then padded by 10 px
            // inside the group.
            var leftAll = ZDialog.VStack(6, HorizontalAlignment.Left, setupRows.ToArray());
            leftAll.Padding = new Padding(10);

            // Two gradient bars, one for Outdoor Visibility and one for the area metrics;
            // the slot shows the one matching the active metric.
            _gradientBar = new GradientBar(_stops, RecolorPreview)
            { Width = 231, ToolTip = "Double-click: add / remove stop\nRMB circle stop: change color\nRMB bar: presets" };
            _outdoorBarRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _gradientBar, GradientBar.MirrorButton(_gradientBar) }
            };
            _areaGradientBar = new GradientBar(_areaStops, RecolorPreview)
            { Width = 231, ToolTip = "Double-click: add / remove stop\nRMB circle stop: change color\nRMB bar: presets" };
            _areaBarRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _areaGradientBar, GradientBar.MirrorButton(_areaGradientBar) }
            };
            // The slot's starting content is chosen from `IsAreaMetric` at construction time; the
            // handler below swaps it on every metric change.
            _gradientBarSlot = new Panel { Content = IsAreaMetric ? _areaBarRow : _outdoorBarRow };
            // Order matters: the gradient is swapped and the titles and labels are refreshed
            // first, so that `RecolorPreview` runs last against the bar for the new metric.
            _metricMode.SelectedIndexChanged += (_, _) =>
            {
                _gradientBarSlot.Content = IsAreaMetric ? _areaBarRow : _outdoorBarRow;
                _stats.Title = HudTitle;
                UpdateIsovistValueLabel();
                if (_selectedTarget != null)
                    UpdateHudStats(_selectedTarget);
                RecolorPreview();
            };

            _chkShowGrid.ToolTip = "Overlay the sample grid's division lines\non top of the color fill.";
            _chkShowGrid.CheckedChanged += (_, _) =>
            {
                // Grid visibility is a flag on `_wireHide`, so only a redraw is needed, not a
                // recolor.
                _wireHide.ShowGrid = _chkShowGrid.Checked == true;
                _doc.Views.Redraw();
            };

            _chkBlurGradient.ToolTip =
                "On: smooth gradient across each grid cell.\n" +
                "Off: one flat color per cell with hard\n" +
                "edges, showing exact per-cell values\n" +
                "instead of a blended average.";
            // Blur changes how faces are colored, so the heatmap is recolored rather than just
            // redrawn.
            _chkBlurGradient.CheckedChanged += (_, _) => RecolorPreview();

            _chkShowPointValues.ToolTip =
                "Show each sample point's metric value\nas a text label at each mesh face's center.";
            // Value labels are rebuilt on both check and uncheck.
            _chkShowPointValues.CheckedChanged += (_, _) => RebuildPointLabels();

            _chkShowOccludersColored.ToolTip =
                "Shade every participating occluder object\nin one shared blue color, as a temporary\nviewport preview - does not touch the real\nobject's own color.";
            // `UpdateOccluderPreview` handles both turning the shaded occluder preview on and
            // turning it off.
            _chkShowOccludersColored.CheckedChanged += (_, _) => UpdateOccluderPreview();

            // A 2×2 grid of fixed 136 px cells, so the four checkboxes line up in two columns
            // whatever their label lengths.
            var metricToggles = new TableLayout { Spacing = new Size(4, 2) };
            metricToggles.Rows.Add(new TableRow(
                new TableCell(new Panel { Content = _chkShowGrid, Width = 136 }),
                new TableCell(new Panel { Content = _chkBlurGradient, Width = 136 })));
            metricToggles.Rows.Add(new TableRow(
                new TableCell(new Panel { Content = _chkShowPointValues, Width = 136 }),
                new TableCell(new Panel { Content = _chkShowOccludersColored, Width = 136 })));

            _btnPickIsovist.ToolTip = "Click a sample point in the viewport to\nshow its own isovist (boundary + rays).\nStays shown until you pick another point\nor click Unpick.";
            // Picking is queued with `AsyncInvoke` so the viewport pick begins after the button's
            // click handler has returned.
            _btnPickIsovist.Click += (_, _) => Application.Instance.AsyncInvoke(PickAndShowIsovist);
            _btnUnpickIsovist.ToolTip = "Clear the currently picked isovist.";
            _btnUnpickIsovist.Click += (_, _) => ClearShownIsovist();
            // The chained assignment gives both buttons 77 px; 77 + 6 spacing + 77 fills the 160
            // px row exactly.
            _btnPickIsovist.Width = _btnUnpickIsovist.Width = 77;
            var isovistButtons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Width = 160 };
            isovistButtons.Items.Add(new StackLayoutItem(_btnPickIsovist, expand: true));
            isovistButtons.Items.Add(new StackLayoutItem(_btnUnpickIsovist, expand: true));

            _btnExportIsovist.ToolTip = "Click a sample point in the viewport to\nexport its own isovist (boundary + rays)\nas real curves.";
            _btnExportIsovist.Click += (_, _) => Application.Instance.AsyncInvoke(PickAndExportIsovist);

            _chkLabel.ToolTip = "Show the HUD kv-panel (top-right).\nAlso baked into Export/Bake captures.";
            // The HUD panel and legend are shown through each overlay's `Enabled` flag. The export
            // preview is refreshed because these overlays are also baked into exports.
            _chkLabel.CheckedChanged += (_, _) => { _stats.Enabled = _chkLabel.Checked == true; UpdateExportPreview(); };
            _chkGradient.ToolTip = "Show the gradient color-bar legend\n(bottom-left). Also baked into\nExport/Bake captures.";
            _chkGradient.CheckedChanged += (_, _) => { _colorBar.Enabled = _chkGradient.Checked == true; UpdateExportPreview(); };
            _chkNorthArrow.ToolTip = "Show a north-pointing arrow overlay,\nanchored to the viewport's corner;\nalso baked into Export/Bake captures.";
            // The north arrow has no overlay toggled here; only the export preview is refreshed.
            _chkNorthArrow.CheckedChanged += (_, _) => UpdateExportPreview();

            _chkShowVerdictGauge.ToolTip = "Show a pass/fail gauge for the selected\nobject's own headline value vs Threshold\n(see METRICS).";
            _chkShowVerdictGauge.CheckedChanged += (_, _) =>
            {
                // The gauge and histogram overlays are enabled first, then `UpdateHudStats`
                // refills them for the selected target, if there is one.
                _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
                if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
            };
            _chkShowBinHistogram.ToolTip = "Show the per-point value distribution\nas a binned bar histogram.";
            _chkShowBinHistogram.CheckedChanged += (_, _) =>
            {
                _histHud.Enabled = _chkShowBinHistogram.Checked == true;
                if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
            };

            var hudToggles = new TableLayout { Spacing = new Size(4, 2) };
            hudToggles.Rows.Add(new TableRow(
                new TableCell(new Panel { Content = _chkLabel, Width = 136 }),
                new TableCell(new Panel { Content = _chkGradient, Width = 136 })));
            hudToggles.Rows.Add(new TableRow(
                new TableCell(new Panel { Content = _chkShowVerdictGauge, Width = 136 }),
                new TableCell(new Panel { Content = _chkShowBinHistogram, Width = 136 })));
            // The third row holds only the north-arrow checkbox; the null second cell leaves the
            // right column empty.
            hudToggles.Rows.Add(new TableRow(
                new TableCell(new Panel { Content = _chkNorthArrow, Width = 136 }),
                null));

            // DISPLAY group contents, top to bottom: the active gradient bar, the metric toggles,
            // a Viewport sub-header, and the HUD toggles.
            var rightAll = ZDialog.VStack(6, HorizontalAlignment.Left,
                _gradientBarSlot,
                metricToggles,
                ZDialog.SubHeaderRow("Viewport", 275, null, true),
                hudToggles);
            rightAll.Padding = new Padding(10);

            _isovistColor.ToolTip = "Color of the picked isovist (boundary,\nfill and rays). Double-click or right-click\nto change.";
            // `ApplyIsovistColor` runs on every color change and once right away, so the starting
            // color is applied before any change.
            _isovistColor.ValueChanged += (_, _) => ApplyIsovistColor();
            ApplyIsovistColor();

            // The isovist group is built in both modes but is only placed in the layout outside
            // quality mode.
            var rightIsovist = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.CustomRow("Point", isovistButtons, "Pick a sample point to show its isovist,\nor Unpick to clear it."),
                ZDialog.CustomRow("Color", _isovistColor, "Color of the picked isovist."));
            rightIsovist.Padding = new Padding(10);

            // Export image size: preset sizes plus a custom size that starts from the active viewport.
            foreach (var sizeItem in SizeItems)
                _size.Items.Add(sizeItem.Label);
            // Both rows are kept in fields rather than added to a layout here; `_exportContent`
            // starts empty and `RebuildExportItems` is called to fill it.
            _customSizeRow = ZDialog.MultiFieldRow("Custom Size", new Control[] { _customW, _customH });
            _imageSizeRow = ZDialog.DropDownRow("Image Size", _size, "Exported image resolution.");
            _size.SelectedIndexChanged += (_, _) =>
            {
                // Choosing the custom size seeds width and height from the active viewport; for
                // example, a 1200×800 viewport sets 1200 and 800. With no active view, or a
                // viewport with a zero dimension, the previous custom values are kept.
                if (IsCustomSize)
                {
                    var view = _doc.Views.ActiveView;
                    if (view != null)
                    {
                        var viewportSize = view.ActiveViewport.Size;
                        if (viewportSize.Width > 0 && viewportSize.Height > 0)
                        {
                            _customW.Value = viewportSize.Width;
                            _customH.Value = viewportSize.Height;
                        }
                    }
                }
                // After any size choice, the export rows are rebuilt first, then the preview text
                // and the floating preview viewport are brought in line with the new size.
                RebuildExportItems();
                UpdateExportPreview();
                ResizeImagePreviewView();
            };
            // Editing either custom dimension refreshes both the export preview and the floating
            // preview viewport size.
            _customW.ValueChanged += (_, _) => { UpdateExportPreview(); ResizeImagePreviewView(); };
            _customH.ValueChanged += (_, _) => { UpdateExportPreview(); ResizeImagePreviewView(); };

            _chkImagePreview.ToolTip = "Open a floating, real interactive viewport\nsized to the current Image Size, so you can\ncompose exactly what Export will capture.";
            _chkImagePreview.CheckedChanged += (_, _) =>
            {
                // Checked opens the floating preview viewport. Unchecked or indeterminate closes
                // it; the early return keeps the two paths apart.
                if (_chkImagePreview.Checked == true)
                {
                    OpenImagePreviewView();
                    return;
                }
                CloseImagePreviewView();
            };

            _btnExportPng.ToolTip = "Export the active viewport (baked HUD/gradient/\nnorth arrow included) as a PNG at the selected size.";
            _btnExportPng.Click += (_, _) => ExportPng();

            // An empty stack that `RebuildExportItems` fills; it is also used directly as the
            // EXPORT group's content.
            _exportContent = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            RebuildExportItems();

            // Target list: density changes apply to every target.
            _globalDensity.ValueChanged += (_, _) =>
            {
                foreach (var t in _targets)
                {
                    t.GridDensity = _globalDensity.Value;
                    RebuildGridPreview(t);
                    SaveResultToObject(t);
                }
                RebuildTargetList();
            };

            _targetList = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            // The header row sits in a panel kept in a field, so its content can be replaced later
            // without rebuilding the column.
            _targetColumnHeaderSlot = new Panel { Content = BuildTargetColumnHeaderRow() };

            var leftColumn = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(0, 8) };
            leftColumn.Add(_targetColumnHeaderSlot);

            var innerFrame = new DynamicLayout { Spacing = new Size(0, 0) };
            innerFrame.Add(HeaderDivider().Control);
            innerFrame.Add(BuildGlobalControlsRow());
            // The assignment inside `Add` stores the scrollable in `_targetsScrollable` while
            // adding it. Its height starts at `TargetListMaxHeight`, and `yscale` lets it take
            // spare vertical space.
            innerFrame.Add(_targetsScrollable = new Scrollable { Border = BorderType.None, ExpandContentWidth = true, Height = TargetListMaxHeight, Content = _targetList }, yscale: true);
            // Clicking empty list space clears the multi-selection.
            _targetsScrollable.MouseDown += (_, _) =>
            {
                // The list is rebuilt only when something was actually selected, so plain clicks
                // on an empty selection cost nothing.
                if (_multiSel.Count > 0)
                {
                    _multiSel.Clear();
                    RebuildTargetList();
                }
            };
            leftColumn.Add(innerFrame, yscale: true);

            // The first fill of the target list runs only after `_targetList` and its scrollable
            // exist.
            RebuildTargetList();

            var leftGroupsLayout = new DynamicLayout { Spacing = new Size(0, 8) };
            leftGroupsLayout.Add(new GroupBox { Text = "SETUP", Content = WrapColW(leftAll) });

            var rightGroupsLayout = new DynamicLayout { Spacing = new Size(0, 8) };

            if (_quality)
            {
                // Legend: a live sentence preview of the scoring formula with the current field values.
                string unitName = Rhino.UI.Localization.UnitSystemName(_doc.ModelUnitSystem, false, true, true);
                // The legend gets a lambda rather than fixed values, so each time it evaluates it,
                // it reads the seven fields' current values. 249 is its width, matching the hint
                // text below.
                var legend = new ZScoringLegend(() => new ZScoringLegend.Values(
                                               _nearEdge.Value, _midEdge.Value, _maxDist.Value,
                                               _nearMult.Value, _midMult.Value, _farMult.Value, _skyScore.Value,
                                               unitName),
                    249);
                // Any of the seven scoring fields invalidates the legend. For `_maxDist` this
                // handler runs alongside the View Range circle handler added earlier.
                foreach (var f in new[] { _nearEdge, _midEdge, _maxDist, _nearMult, _midMult, _farMult, _skyScore })
                    f.ValueChanged += (_, _) => legend.Invalidate();
                var scoringText = new Label
                {
                    Text = "Each ray scores: score of the object it hits x the weight of its distance band. A ray that hits nothing is Sky. A ray that hits an unscored object is skipped. The result is the average of all counted rays, shown as a % of the best possible score.",
                    TextColor = ZTokens.HintColor,
                    Font = ZTokens.HintFont,
                    Wrap = Eto.Forms.WrapMode.Word,
                    Width = 249,
                };

                // SCORING group: explanatory text, the live legend, then Sky Score and the
                // distance band edges and weights.
                var scoringPanel = ZDialog.VStack(6, HorizontalAlignment.Left,
                    scoringText,
                    legend,
                    ZDialog.NumberFieldRow("Sky Score", _skyScore,
                        "Score of a ray that flies past View Range\nwithout hitting anything. Same scale as the\nobject scores. Raise it and open views rate\nhigh; if it equals your best object, empty sky\nis as good as that object."),
                    ZDialog.NumberFieldRow("Near Distance", _nearEdge,
                        "Hits closer than this are in the Near band.\nIn model units."),
                    ZDialog.NumberFieldRow("Mid Distance", _midEdge,
                        "Hits between Near Distance and this are in\nthe Mid band. Farther hits are in the Far band."),
                    ZDialog.NumberFieldRow("Near Weight", _nearMult,
                        "Multiplies the score of an object hit in the\nNear band. Below 1 makes very close objects\ncount less than distant ones."),
                    ZDialog.NumberFieldRow("Mid Weight", _midMult,
                        "Multiplies the score of an object hit in the\nMid band."),
                    ZDialog.NumberFieldRow("Far Weight", _farMult,
                        "Multiplies the score of an object hit in the\nFar band, and also the Sky Score.")
                );
                scoringPanel.Padding = new Padding(10);
                leftGroupsLayout.Add(new GroupBox { Text = "SCORING", Content = WrapColW(scoringPanel) });

                // Status + one button opening the scored objects window.
                _scoredSummary = new Label
                {
                    TextColor = ZTokens.HintColor,
                    Font = ZTokens.HintFont,
                    Wrap = Eto.Forms.WrapMode.Word,
                    Width = 249,
                };
                // The button only opens the scored-objects window; editing happens there, and
                // `_scoredSummary` shows the status text in this dialog.
                var btnOpenScored = ZDialog.Btn("Open Scored Objects...");
                btnOpenScored.Width = 249;
                btnOpenScored.ToolTip = "Open the full list: edit scores and names,\nselect or zoom to objects, add, remove,\nsort, search and filter by layer.";
                btnOpenScored.Click += (_, _) => OpenScoredWindow();
                var scoredButtons = ZDialog.VStack(6, HorizontalAlignment.Left, _scoredSummary, btnOpenScored);
                scoredButtons.Padding = new Padding(10);
                rightGroupsLayout.Add(new GroupBox { Text = "SCORED OBJECTS", Content = WrapColW(scoredButtons) });

                _btnPickRays.ToolTip = "Click a sample point in the viewport to draw\nevery ray cast from it. Stays shown until\nyou pick another point or click Unpick.";
                _btnPickRays.Click += (_, _) => Application.Instance.AsyncInvoke(PickAndShowQualityRays);
                _btnUnpickRays.ToolTip = "Clear the rays.";
                _btnUnpickRays.Click += (_, _) => ClearQualityRays();
                // Same sizing as the isovist buttons: 77 + 6 + 77 fills the 160 px row.
                _btnPickRays.Width = _btnUnpickRays.Width = 77;
                var raysButtons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Width = 160 };
                raysButtons.Items.Add(new StackLayoutItem(_btnPickRays, expand: true));
                raysButtons.Items.Add(new StackLayoutItem(_btnUnpickRays, expand: true));
                // Builds one legend line: a 26×3 px swatch in the ray color next to a hint-styled
                // label. The color comes from `System.Drawing` and is converted to an Eto color
                // from its red, green and blue only.
                Control LegendRow(System.Drawing.Color c, string text)
                {
                    var badge = new Panel
                    {
                        Width = 26,
                        Height = 3,  // thin line showing the ray color instead of a thick bar
                        BackgroundColor = Color.FromArgb(c.R, c.G, c.B)
                    };
                    return new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items =
                        {
                            badge,
                            new Label { Text = text, TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, VerticalAlignment = VerticalAlignment.Center }
                        }
                    };
                }
                // Each legend line takes its color from the ray conduit itself, so the legend
                // matches the drawn rays. The scored swatch uses `ScoredColor(1)`.
                var raysPanel = ZDialog.VStack(6, HorizontalAlignment.Left,
                    ZDialog.CustomRow("Point", raysButtons, "Pick a sample point to draw its rays,\nor Unpick to clear them."),
                    LegendRow(ZQualityRayConduit.ScoredColor(1), "Hit a scored object (darker = higher value)"),
                    LegendRow(ZQualityRayConduit.SkyColor, "Reached sky (drawn only part of the way)"),
                    LegendRow(ZQualityRayConduit.SkippedColor, "Hit an unscored object: skipped, not counted"),
                    LegendRow(ZQualityRayConduit.GroundColor, "Pointing down, hit nothing: ground, skipped"));
                raysPanel.Padding = new Padding(10);
                rightGroupsLayout.Add(new GroupBox { Text = "RAYS", Content = WrapColW(raysPanel) });

                // Scored objects are loaded from the document before the list is built; both run
                // after `_scoredSummary` exists.
                LoadScoredFromDoc();
                RebuildScoredList();
            }
            else
            {
                // Outside quality mode, the isovist pick-and-color group is the only extra group
                // in the left column.
                leftGroupsLayout.Add(new GroupBox { Text = "ISOVIST", Content = WrapColW(rightIsovist) });
            }

            // The trailing null takes up leftover space, so the groups above stay packed at the
            // top.
            leftGroupsLayout.Add(null);   // keeps the groups top-aligned
            rightGroupsLayout.Add(new GroupBox { Text = "DISPLAY", Content = WrapColW(rightAll) });
            rightGroupsLayout.Add(new GroupBox { Text = "EXPORT", Content = WrapColW(_exportContent) });
            rightGroupsLayout.Add(null);   // keeps the groups top-aligned

            // Fixed-width columns, so the dialog does not resize as group contents change.
            var setupColumn = new Panel { Content = leftGroupsLayout };
            // Both columns are pinned to `ColW`, the same width `WrapColW` gives each group's
            // content.
            setupColumn.Width = ColW;
            var displayColumn = new Panel { Content = rightGroupsLayout };
            displayColumn.Width = ColW;

            var contentColumns = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { setupColumn, displayColumn }
            };
            // The analysis objects box spans both columns.
            int contentWidth = setupColumn.Width + 8 + displayColumn.Width;
            // The analysis objects box spans both columns plus the 8 px gap between them; if
            // `ColW` were 300, this would give 608.
            leftColumn.Width = contentWidth;

            var statusRow = new TableLayout { Padding = new Padding(0, 0, 0, 6) };
            // The isovist value label's cell is set to scale and take the spare width; the
            // occluder count label keeps its natural width on the right.
            statusRow.Rows.Add(new TableRow(new TableCell(_isovistValueLabel, true), new TableCell(_occluderCountLabel)));

            var rootLayout = new DynamicLayout { Spacing = new Size(0, 8) };
            rootLayout.Add(statusRow);
            rootLayout.Add(new GroupBox { Text = "ANALYSIS OBJECTS", Content = new Panel { Content = leftColumn, Width = contentWidth } }, yscale: true);
            rootLayout.Add(contentColumns);
            // The bottom button row differs by mode: quality mode has no isovist export button.
            rootLayout.Add(_quality
                ? ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnExportPng, _btnBake, _btnClose })
                : ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnExportPng, _btnExportIsovist, _btnBake, _btnClose }));

            // The 12 px dialog padding is set before the width and height below are computed from
            // it.
            Padding = new Padding(12);
            Content = new Panel { Content = rootLayout, Width = contentWidth };

            // The dialog width adds the left and right padding to the content width, for example
            // 608 + 12 + 12 = 632.
            int dialogWidth = contentWidth + Padding.Left + Padding.Right;
            Resizable = true;
            // With `AutoSize` off, the explicit `ClientSize` below sets the window size.
            AutoSize = false;
            // Height from the fully laid-out content.
            int dialogHeight = (int)rootLayout.GetPreferredSize().Height + Padding.Top + Padding.Bottom;
            // The client height comes from the root layout's preferred height plus the top and
            // bottom padding, so the dialog opens just tall enough for its content.
            ClientSize = new Size(dialogWidth, dialogHeight);
            // The minimum size keeps the full width but lets the height shrink by up to 75 px from
            // the opening height.
            MinimumSize = new Size(dialogWidth, dialogHeight - 75);
            // Horizontal resizing is locked only after the window is shown, once the width above
            // has taken effect.
            Shown += (s, e) => ZTheme.LockHorizontalResize(this);
        }
    }
}
