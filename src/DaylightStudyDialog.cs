/*
 * Builds the non-modal daylight analysis window and wires it into the Rhino viewport and document.
 * The constructor creates the viewport overlay conduits and every input control, then links the
 * overlays: the gauge reads the stats overlay, the histogram reads the gauge, and the stats
 * overlay and colour bar share one safe-frame conduit. Saved settings are loaded before most
 * change handlers are attached. The handlers keep stats, previews and the export preview in step
 * with the controls, and static document events track layer and object changes. After layout it
 * enables the overlays, restores the session, adds any initial picks as targets, and defers
 * loading the weather file to a later UI loop iteration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.Display;

namespace BrabeVik
{
    /// <summary>
    /// Standalone (non-modal) daylight analysis dialog. Users pick N objects, set up
    /// weather, occluders, reflectance and metric, then bake or export the results.
    /// </summary>
    public partial class DaylightStudyDialog : Form
    {

        /// <summary>
        /// Analysis targets in list order. The field is readonly, so only its contents change.
        /// After a successful AddTarget, the initial-pick loop at the end of the constructor treats
        /// the last element as the target just added.
        /// </summary>
        private readonly List<AnalysisTarget> _targets = new List<AnalysisTarget>();

        private List<PendingExplodeMember> _pendingExplodeMembers = new List<PendingExplodeMember>();

        /// <summary>
        /// initialPicks may be null, in which case no targets are added here beyond what
        /// RestoreSessionOnOpen brings back. Controls are created first, then wired, then laid out,
        /// and the overlays are enabled last.
        /// </summary>
        public DaylightStudyDialog(RhinoDoc doc, IEnumerable<ObjRef> initialPicks = null)
        {
            // Controls and conduits (values are set again by LoadSettings below).
            _stats = new StatsConduit();
            _colorBar = new ColorBarConduit();
            _gaugeHud = new GaugeConduit();
            _histHud = new HistogramConduit();
            _wireHide = new DaylightWireHideConduit();
            _classPreview = new ClassificationPreviewConduit();
            _safeFrameConduit = new SafeFrameConduit();
            // These collections are created before LoadSettings and before any handler below can
            // run, so none of that code sees a null collection.
            _statWarnings = new Dictionary<string, ZWarning>();
            _multiSel = new HashSet<AnalysisTarget>();
            _gridPreviewByTarget = new Dictionary<string, Mesh>();
            _manualOccluderIds = new List<Guid>();
            _stops = new List<ZElevationEngine.Stop>();

            // Range 0 to 1 in steps of 0.1, starting at 0.5. Changing it overwrites GridDensity on
            // every target through the handler further down.
            _globalDensity = new ZNumberField
            {
                MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 1, Increment = 0.1, Value = 0.5,
                Width = 36,
                ToolTip = "Set every object's Grid Density to this\nvalue at once.",
            };
            _btnBrowseEpw = ZDialog.Btn("Browse...");
            _epwLabel = new Label { Text = "", TextColor = ZTokens.HintColor, Wrap = WrapMode.None };
            _occluderCountLabel = new Label { Text = "", TextColor = ZTokens.HintColor, Wrap = WrapMode.None };
            // Whole hours from 0 to 24, so a range such as 8 to 18 covers ten hours of each day.
            _hourRange = new ZRangeSlider(0.0, 24.0) { DecimalPlaces = 0, Increment = 1.0, Width = 160 };
            // Index 0 is All and index 1 is Pick. The SelectedIndexChanged handler starts the
            // picking flow only for index 1.
            _occluderMode = new ZSegment(new[] { "All", "Pick" }) { Width = 160 };
            _reflMode = new ZSegment(new[] { "Per-Category", "Equal for All" }) { Width = 160 };
            // All four category reflectances and the uniform value are fractions from 0 to 1 in
            // steps of 0.05. The defaults here are replaced by LoadSettings.
            _reflCeiling = new ZNumberField { MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 2, Increment = 0.05, Value = 0.80, Width = 160 };
            _reflWall = new ZNumberField { MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 2, Increment = 0.05, Value = 0.50, Width = 160 };
            _reflFloor = new ZNumberField { MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 2, Increment = 0.05, Value = 0.20, Width = 160 };
            _reflOther = new ZNumberField { MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 2, Increment = 0.05, Value = 0.35, Width = 160 };
            _reflUniform = new ZNumberField { MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 2, Increment = 0.05, Value = 0.50, Width = 160 };

            // Segment order sDA, ASE, UDI fixes which settings rows UpdateMetricRowVisibility
            // swaps into the metric slot.
            _metricMode = new ZSegment(new[] { "sDA", "ASE", "UDI" }) { Width = 160 };
            // The hard bounds (MinValue/MaxValue, 0 to 100000) are wider than the visual range (0
            // to 2000), so larger lux values can still be typed.
            _illumThreshold = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 2000, DecimalPlaces = 0, Increment = 50, Value = 300, Width = 160 };
            _occupiedPct = new ZNumberField { MinValue = 0, MaxValue = 100, VisualMin = 0, VisualMax = 100, DecimalPlaces = 0, Increment = 5, Value = 50, Width = 160 };
            _sdaPassPct = new ZNumberField { MinValue = 0, MaxValue = 100, VisualMin = 0, VisualMax = 100, DecimalPlaces = 0, Increment = 5, Value = 55, Width = 160 };
            _aseThreshold = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 5000, DecimalPlaces = 0, Increment = 100, Value = 1000, Width = 160 };
            // The upper bound is 8760, the hour count of a 365-day year. Together with the minimum
            // of 1, it keeps this absolute hour count within a single year.
            _aseMaxHours = new ZNumberField { MinValue = 1, MaxValue = 8760, VisualMin = 1, VisualMax = 1000, DecimalPlaces = 0, Increment = 10, Value = 250, Width = 160 };
            _asePassPct = new ZNumberField { MinValue = 0, MaxValue = 100, VisualMin = 0, VisualMax = 100, DecimalPlaces = 0, Increment = 5, Value = 10, Width = 160 };
            _udiLowerThreshold = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 1000, DecimalPlaces = 0, Increment = 50, Value = 100, Width = 160 };
            _udiUpperThreshold = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 10000, DecimalPlaces = 0, Increment = 100, Value = 3000, Width = 160 };
            _udiAutoTargetPct = new ZNumberField { MinValue = 0, MaxValue = 100, VisualMin = 0, VisualMax = 100, DecimalPlaces = 0, Increment = 5, Value = 50, Width = 160 };

            // Initial check states only. LoadSettings at the end of this block of setup can change
            // them before the window is shown.
            _chkShowGrid = new ZCheckBox { Text = "Grid Divisions", Checked = true };
            _chkBlurGradient = new ZCheckBox { Text = "Blur Gradient", Checked = false };
            _chkShowPointValues = new ZCheckBox { Text = "Point Values", Checked = false };
            _chkPreviewClass = new ZCheckBox { Text = "Classify Faces", Checked = false };
            _chkLabel = new ZCheckBox { Text = "Basic HUD", Checked = true };
            _chkShowBuildingSda = new ZCheckBox { Text = "Building Total", Checked = false };
            _chkShowVerdictGauge = new ZCheckBox { Text = "Verdict Gauge", Checked = true };
            _chkShowBinHistogram = new ZCheckBox { Text = "Histogram", Checked = true };
            _chkNorthArrow = new ZCheckBox { Text = "North Arrow", Checked = true };
            _chkGradient = new ZCheckBox { Text = "Gradient", Checked = true };

            // Items come from SizeItems a few lines below, one entry per item name. The selection
            // handler treats the Custom entry specially.
            _size = new DropDown { Width = 160, Height = 18 };
            // Custom export width and height, 1 to 16384 pixels in steps of 16. They are reseeded
            // from the active viewport whenever Custom is picked.
            _customW = new ZNumberField { MinValue = 1, MaxValue = 16384, VisualMin = 1, VisualMax = 8192, DecimalPlaces = 0, Increment = 16, Value = 1920, Width = HalfCtrlW };
            _customH = new ZNumberField { MinValue = 1, MaxValue = 16384, VisualMin = 1, VisualMax = 8192, DecimalPlaces = 0, Increment = 16, Value = 1080, Width = HalfCtrlW };
            _chkImagePreview = new ZCheckBox { Text = "Floating Viewport", Checked = false };

            _btnReset = ZDialog.Btn("Reset");
            _btnExportExcel = ZDialog.Btn("Export Excel");
            _btnExportPng = ZDialog.Btn("Export PNG");
            _btnBake = ZDialog.Btn("Bake");
            _btnClose = ZDialog.Btn("Close");

            KeyDown += OnListKeyDown;
            _doc = doc;
            Title = "Analyze Daylight (sDA)";
            // The stats overlay takes its title from the window title set just above, so the two
            // must be set in this order.
            _stats.Title = Title;
            _stats.Doc = doc;
            // The stats overlay is told not to draw a north arrow itself.
            _stats.ShowNorthArrow = false;
            _stats.SafeFrame = _safeFrameConduit;
            _colorBar.SafeFrame = _safeFrameConduit;
            // Chained references: the gauge reads from the stats overlay and the histogram reads
            // from the gauge. All three must exist before these assignments.
            _gaugeHud.Stats = _stats;
            _histHud.Gauge = _gaugeHud;
            foreach (var r in SizeItems) _size.Items.Add(r.Name);
            // Runs before nearly all the handlers below are attached, so the values it writes into
            // controls do not trigger those handlers' recomputes or saves.
            LoadSettings(false);
            _btnBrowseEpw.Click += (_, __) => BrowseEpw();

            // Per-metric mode setting rows (Threshold/Occupied %/Max Hours etc.). Shown
            // only for the active metric by UpdateMetricRowVisibility.
            _sdaFieldsRow = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Threshold", _illumThreshold,
                    "Illuminance (lux) a point must reach for\nthat hour to count (LM-83 default: 300lux)."),
                ZDialog.NumberFieldRow("Occupied %", _occupiedPct,
                    "A point passes (counts toward sDA%) if\nit meets the threshold for at least this\nfraction of occupied hours (LM-83 default: 50%)."),
                ZDialog.NumberFieldRow("Pass %", _sdaPassPct,
                    "Area passes sDA if its headline %% meets\nor exceeds this (LEED/IES v10 typical:\n55%%). Judges the computed headline\npercentage only; does not affect the\nannual sweep."));
            // Built once and kept. Only one of the three metric row stacks is placed in
            // _metricFieldsSlot at a time.
            _aseFieldsRow = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Threshold", _aseThreshold,
                    "Direct-sun-only illuminance (lux) a point\nmust reach for that hour to count toward ASE\n(LM-83 default: 1000lux; excludes\nsky-diffuse/bounce light, unlike sDA above)."),
                ZDialog.NumberFieldRow("Max Hours", _aseMaxHours,
                    "A point fails ASE if it exceeds ASE\nThreshold for more than this many occupied\nhours per year (LM-83 default: 250 hours,\na fixed annual count, not a percentage)."),
                ZDialog.NumberFieldRow("Fail Max %", _asePassPct,
                    "Area passes ASE if its headline %% stays\nat or below this (LEED/IES v10 typical:\n10%%). Judges the computed headline\npercentage only; does not affect the\nannual sweep."));
            _udiFieldsRow = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Lower", _udiLowerThreshold,
                    "Illuminance (lux) below which an occupied\nhour counts as Fell: not enough daylight\n(LM-83 default: 100lux)."),
                ZDialog.NumberFieldRow("Upper", _udiUpperThreshold,
                    "Illuminance (lux) at or above which an\nhour counts as Exceeded: too much light,\nglare/heat risk (LM-83 default: 3000lux).\nSupplement/Autonomous split is fixed at\n300lux, not adjustable."),
                ZDialog.NumberFieldRow("Autonomous %", _udiAutoTargetPct,
                    "Draws a target line on the UDI\nAutonomous band in the HUD (bar-chart\nmodule below). No standard default; set\nyour own project target."));
            // Order matters: the visible rows and gradient switch first, and the last-computed
            // metric is recorded before the history-restore guard. A restore therefore still
            // updates the visuals but leaves the selected target's overlay alone.
            _metricMode.SelectedIndexChanged += (_, __) =>
            {
                UpdateMetricRowVisibility();
                SwitchMetricGradient(CurrentMetric);
                _lastComputedMetric = CurrentMetric;
                // While a history entry is being restored, returning here avoids overwriting the
                // restored overlay with a cached or blank one.
                if (_restoringHistoryEntry)
                    return;
                if (_selectedTarget != null)
                {
                    // If no result is cached for this metric, r stays null and the else branch
                    // blanks the overlay.
                    _selectedTarget.LastResultByMetric.TryGetValue(CurrentMetric, out var r);
                    if (r != null)
                        DisplaySnapshot(_selectedTarget, r);
                    else
                    {
                        // No cached result for the newly-selected metric on this target:
                        // clear the selected target's own overlay so it doesn't keep
                        // showing its previous metric's gradient/stats.
                        _selectedTarget.ResultMesh = null;
                        _selectedTarget.ResultVertexPct = null;
                        // Zeroing both ends of the percentage range, together with UpdateStats(0),
                        // makes the HUD report zero sample points for this target.
                        _selectedTarget.MinPct = 0;
                        _selectedTarget.MaxPct = 0;
                        ShowPreview(_selectedTarget);
                        UpdateStats(0);
                        UpdateExportPreview();
                        RebuildPointLabels();
                    }
                }
            };

            // The row visibility is updated first. The picking flow is queued with AsyncInvoke, so
            // it runs after this event handler has returned.
            _occluderMode.SelectedIndexChanged += (_, __) =>
            {
                UpdateOccluderRowVisibility();
                // Selecting "Pick" itself triggers the selection wizard (not a separate
                // button), deferred to the next Eto loop iteration.
                if (_occluderMode.SelectedIndex == 1)
                    Application.Instance.AsyncInvoke(SelectOccluders);
            };
            // Fills the occluder count label once before the user changes anything.
            UpdateOccluderCountLabel();

            // Category rows used when the Per-Category reflectance mode is active.
            // UpdateReflectanceRowVisibility decides whether they show.
            _reflCategoryRows = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Ceiling", _reflCeiling,
                    "Reflectance of surfaces classified as\nceilings (normal pointing down)."),
                ZDialog.NumberFieldRow("Wall", _reflWall,
                    "Reflectance of surfaces classified as walls\n(near-horizontal normal)."),
                ZDialog.NumberFieldRow("Floor", _reflFloor,
                    "Reflectance of surfaces classified as floors\n(normal pointing up)."),
                ZDialog.NumberFieldRow("Other", _reflOther,
                    "Reflectance of surfaces not classified as\nceiling/wall/floor (e.g. sloped roofs)."));

            _classLegendRow = ClassificationLegendRow();

            // Watch for layer/object changes so preview layer shows/hides mirror the host.
            RhinoDoc.LayerTableEvent += OnLayerOrVisibilityChanged;
            // Picks up object renames made via Rhino's own Properties panel.
            RhinoDoc.ModifyObjectAttributes += OnObjectAttributesChanged;
            // Same deal for a target deleted, restored (undo/redo), or a new object
            // added to the doc mid-session.
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            // These RhinoDoc events are static, so the handlers are called for changes in any open
            // document, not only _doc. Undelete is routed to a different handler from add.
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.UndeleteRhinoObject += OnObjectAddedOrRemoved;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;

            // Kept in a field so occupied-hours row visibility can be changed later.
            _occupiedHoursRow = ZDialog.CustomRow("Occupied Hours", _hourRange,
                "Daily occupied window applied to every\nday of the EPW year (LM-83 default:\n8am-6pm).");

            // SETUP card content: weather, occluders and reflectance sections in that order. The
            // sub-headers use width 275 to match the other columns.
            var setupCol = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.SubHeaderRow("Weather", 275),
                EpwFileRow(),
                _occupiedHoursRow,
                ZDialog.SubHeaderRow("Occluders", 275, showTopRule: true),
                ZDialog.SegmentRow("Occluders", _occluderMode,
                    "Which geometry blocks light from\nreaching the analysis points.",
                    "All (default): every visible object except\nthe analyzed surface occludes daylight.",
                    "Pick: only picked objects occlude;\neverything else is ignored, even if visible."),
                ZDialog.SubHeaderRow("Reflectance", 275, showTopRule: true),
                _reflCategoryRows);
            setupCol.Padding = new Padding(10);

            // Metric Settings slot holds one mode's rows at a time, swapped by
            // UpdateMetricRowVisibility.
            _metricFieldsSlot = new Panel { Content = _sdaFieldsRow };

            // Metric selection + the active mode's settings, grouped together.
            var metricsCol = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.SegmentRow("Metric", _metricMode,
                    "Which daylight metric this result is\nevaluated against. Only one metric\ndisplays at a time.",
                    "sDA (default): Spatial Daylight Autonomy,\nLM-83's daylight-sufficiency metric.",
                    "ASE: Annual Sunlight Exposure,\nLM-83's glare-risk metric.",
                    "UDI: Useful Daylight Illuminance, a 4-band\ntime-fraction metric."),
                _metricFieldsSlot);
            metricsCol.Padding = new Padding(10);

            // The bar edits the shared _stops list. Any user edit marks the gradient as
            // user-modified before recolouring, so the flag is already set when RecolorPreview
            // runs.
            _gradientBar = new GradientBar(_stops, () => { _gradientUserModified = true; RecolorPreview(); })
            {
                Width = 231, // 256 * 11/12
                ToolTip = "Double-click: add / remove stop\nRMB circle stop: change color\nRMB bar: presets"
            };
            var gradientRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _gradientBar, GradientBar.MirrorButton(_gradientBar) }
            };

            _chkShowGrid.ToolTip = "Overlay the sample grid's division lines\non top of the color fill.";
            // A null Checked value is treated as off. The redraw is needed because the conduit's
            // flag alone does not refresh the viewports.
            _chkShowGrid.CheckedChanged += (_, __) => { _wireHide.ShowGrid = _chkShowGrid.Checked ?? false; _doc.Views.Redraw(); };
            _chkBlurGradient.ToolTip = "On: smooth gradient across each grid cell.\nOff: one flat color per cell with hard\nedges, showing exact per-cell values\ninstead of a blended average.";
            // Blur only changes how colours are applied, so recolouring the preview is enough and
            // no recompute happens.
            _chkBlurGradient.CheckedChanged += (_, __) => { RecolorPreview(); };
            _chkShowPointValues.ToolTip = "Show each sample point's metric value\n(sDA pass-%% or ASE exceed-%%) as a text\nlabel at each mesh face's center.";
            _chkShowPointValues.CheckedChanged += (_, __) => RebuildPointLabels();

            // Two rows of two checkboxes, each in a fixed 133-pixel cell so the columns line up
            // with the table further down.
            var displayOptionsGrid = new TableLayout
            {
                Spacing = new Size(4, 2),
                Rows =
                {
                    new TableRow(new TableCell(new Panel { Content = _chkShowGrid, Width = 133 }), new TableCell(new Panel { Content = _chkBlurGradient, Width = 133 })),
                    new TableRow(new TableCell(new Panel { Content = _chkShowPointValues, Width = 133 }), new TableCell(new Panel { Content = _chkPreviewClass, Width = 133 }))
                },
            };
            _chkPreviewClass.ToolTip = "Color every occluding face by its\nauto-classified category (Ceiling/Wall/\nFloor/Other), to check the split before\ntrusting the reflectance values applied.";
            // Toggling face classification only refreshes the classification preview; results are
            // not touched.
            _chkPreviewClass.CheckedChanged += (_, __) => UpdateClassificationPreview();

            _chkShowVerdictGauge.ToolTip = "Show a pass/fail gauge for sDA/ASE in the\nHUD, judged against the target %% fields\nabove. Independent of the bin histogram;\neither, both, or neither can be shown.";
            _chkShowBinHistogram.ToolTip = "Show the per-point pass/fail bin histogram\nin the HUD, below the gradient bar.\nIndependent of the verdict gauge;\neither, both, or neither can be shown.";
            _chkShowBuildingSda.ToolTip = "Pool every object's own last result into ONE\nbuilding-wide %%, replacing the headline\nrow's value. sDA: the real LEED/IES v10\nrequirement (credit applies to the whole\nfloor/building area, not each object\nseparately). ASE: a convenience aggregate,\nnot an official LEED/IES pooling rule (ASE\nis judged per-room there). UDI: unsupported\n(no per-point pass/fail line exists).";
            // UpdateStats receives the selected target's sample count, or 0 when nothing is
            // selected or it has no result. For example, a result with 400 vertex values passes
            // 400. The three pass-% fields below reuse the same expression.
            _chkShowBuildingSda.CheckedChanged += (_, __) => {
                int? n = _selectedTarget?.ResultVertexPct?.Length; UpdateStats(n ?? 0);
            };
            _sdaPassPct.ValueChanged += (_, __) => {
                int? n = _selectedTarget?.ResultVertexPct?.Length; UpdateStats(n ?? 0);
            };
            _asePassPct.ValueChanged += (_, __) => {
                int? n = _selectedTarget?.ResultVertexPct?.Length; UpdateStats(n ?? 0);
            };
            _udiAutoTargetPct.ValueChanged += (_, __) => {
                int? n = _selectedTarget?.ResultVertexPct?.Length; UpdateStats(n ?? 0);
            };

            // Viewport overlay toggles, laid out as three rows of two fixed-width cells.
            var innerTables = new TableLayout
            {
                Spacing = new Size(4, 2),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Panel { Content = _chkLabel, Width = 133 }),
                        new TableCell(new Panel { Content = _chkShowBuildingSda, Width = 133 })),
                    new TableRow(
                        new TableCell(new Panel { Content = _chkShowVerdictGauge, Width = 133 }),
                        new TableCell(new Panel { Content = _chkShowBinHistogram, Width = 133 })),
                    new TableRow(
                        new TableCell(new Panel { Content = _chkNorthArrow, Width = 133 }),
                        new TableCell(new Panel { Content = _chkGradient, Width = 133 })),
                },
            };

            var displayCol = ZDialog.VStack(6, HorizontalAlignment.Left,
                gradientRow,
                displayOptionsGrid,
                ZDialog.SubHeaderRow("Viewport", 275, showTopRule: true),
                innerTables);
            displayCol.Padding = new Padding(10);
            // Held in a field so the DISPLAY card can be built from it later in the constructor.
            _displayContent = displayCol;

            // Custom fields grouped as one "Custom Size" row with W/H sub-fields.
            _customSizeRow = ZDialog.MultiFieldRow("Custom Size",
                _customW, _customH);
            // Only the Image Size row is created here. RebuildExportItems decides which export
            // rows appear and in what order.
            _imageSizeRow = ZDialog.DropDownRow("Image Size", _size,
                "Exported image resolution.");
            // Re-applies the dropdown width after it is placed in its row.
            _size.Width = 160;

            // Export tab: one column, filled by RebuildExportItems.
            _exportContent = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // First fill of the export column. It must run after both size rows exist, because it
            // places them.
            RebuildExportItems();

            // Update preview when display toggles change
            _chkNorthArrow.ToolTip = "Show a north-pointing arrow overlay,\nanchored to the viewport's corner; also\nbaked into Export/Bake captures.";
            _chkLabel.ToolTip = "Show the HUD kv-panel (top-right).\nAlso baked into Export/Bake captures.";
            _chkGradient.ToolTip = "Show the gradient color-bar legend\n(bottom-left). Also baked into\nExport/Bake captures.";

            // The action buttons only dispatch to their methods; each handler holds no state of
            // its own.
            _btnBake.Click += (_, __) => BakeAll();
            _btnExportPng.Click += (_, __) => ExportPng();
            _btnExportExcel.Click += (_, __) => ExportExcel();
            // Sequence: settings first, then overlay states from the reset checkboxes, then
            // occluders, then per-target manual planes, then the header and list rebuild, then
            // grid previews, and finally visibility and export preview. Later steps read values
            // written by earlier ones.
            _btnReset.Click += (_, __) =>
            {
                // Reset sets every dialog control back to its default and keeps the
                // dialog open. LoadSettings(true) leaves the target list's current
                // contents alone.
                LoadSettings(true);
                // The overlay's own on/off states follow the reset checkboxes.
                _stats.Enabled = _chkLabel.Checked ?? false;
                // Set explicitly from the checkbox values here, rather than relying on the
                // checkbox handlers, which may not fire if a value does not change.
                _colorBar.Enabled = _chkGradient.Checked ?? false;
                _gaugeHud.Enabled = _chkShowVerdictGauge.Checked ?? false;
                _histHud.Enabled = _chkShowBinHistogram.Checked ?? false;
                // Exit "Pick" mode and clear any picked occluders.
                _manualOccluderIds.Clear();
                // Index 0 is All, so if the mode change handler fires here it does not start the
                // occluder picking flow.
                _occluderMode.SelectedIndex = 0;
                UpdateOccluderCountLabel();
                UpdateOccluderRowVisibility();
                // Every target goes back to default auto-classification.
                foreach (var t in _targets)
                {
                    // Drops any per-target manual classification plane so each target falls back
                    // to automatic classification.
                    t.UseManualPlane = false;
                    t.ManualPlane = null;
                }
                // The header slot is only rebuilt if it already exists.
                if (_targetColumnHeaderSlot != null)
                    _targetColumnHeaderSlot.Content = BuildTargetColumnHeaderRow();
                RebuildTargetList();
                // Rebuild each target's grid preview from its own boundary so the
                // displayed mesh matches the reset settings.
                RebuildAllGridPreviews();
                UpdateReflectanceRowVisibility();
                UpdateMetricRowVisibility();
                UpdateExportPreview();
            };
            _btnClose.Click += (_, __) => Close();
            // Switching size changes the export aspect, so the export preview and any floating
            // preview viewport are resized after the row visibility updates.
            _size.SelectedIndexChanged += (_, __) =>
            {
                // Seed the Width/Height fields from the active viewport's current size
                // when Custom is picked.
                if (IsCustomSize && _doc.Views.ActiveView is { } view)
                {
                    var vp = view.ActiveViewport;
                    // A viewport reporting zero width or height leaves the previous custom values
                    // unchanged.
                    if (vp.Size.Width > 0 && vp.Size.Height > 0)
                    {
                        _customW.Value = vp.Size.Width;
                        _customH.Value = vp.Size.Height;
                    }
                }
                UpdateSizeRowVisibility();
                UpdateExportPreview();
                ResizeImagePreviewView();
            };
            // Only the export preview depends on the north arrow flag here, so no other overlay is
            // touched.
            _chkNorthArrow.CheckedChanged += (_, __) => UpdateExportPreview();
            _chkLabel.CheckedChanged += (_, __) =>
            {
                // The checkbox drives the overlay's Enabled flag directly. The export preview is
                // refreshed because the HUD is included in captures.
                _stats.Enabled = _chkLabel.Checked ?? false;
                UpdateExportPreview();
            };
            _chkGradient.CheckedChanged += (_, __) =>
            {
                _colorBar.Enabled = _chkGradient.Checked ?? false;
                UpdateExportPreview();
            };
            // The gauge and histogram toggles only switch their overlays and do not refresh the
            // export preview.
            _chkShowVerdictGauge.CheckedChanged += (_, __) =>
            {
                _gaugeHud.Enabled = _chkShowVerdictGauge.Checked ?? false;
            };
            _chkShowBinHistogram.CheckedChanged += (_, __) =>
            {
                _histHud.Enabled = _chkShowBinHistogram.Checked ?? false;
            };
            // Width and height edits both refresh the export preview and resize the floating
            // preview viewport, so each stays in proportion with the chosen size.
            _customW.ValueChanged += (_, __) =>
            {
                UpdateExportPreview();
                ResizeImagePreviewView();
            };
            _customH.ValueChanged += (_, __) =>
            {
                UpdateExportPreview();
                ResizeImagePreviewView();
            };
            // Checking the box opens the floating preview view and unchecking it closes it. A null
            // state counts as unchecked.
            _chkImagePreview.CheckedChanged += (_, __) =>
            {
                if (_chkImagePreview.Checked ?? false)
                    OpenImagePreviewView();
                else
                    CloseImagePreviewView();
            };

            // ===== Grid layout =====
            Control WrapColW(Control c) { c.Width = ColW; return c; }
            // Writes the same density into every target, rebuilds that target's grid preview and
            // saves it to its object, then rebuilds the list once after the loop. With no targets,
            // only the list rebuild happens.
            _globalDensity.ValueChanged += (_, __) =>
            {
                foreach (var t in _targets)
                {
                    t.GridDensity = _globalDensity.Value;
                    RebuildGridPreview(t);
                    SaveResultToObject(t);
                }
                RebuildTargetList();
            };

            _targetList = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // The header sits in a Panel so Reset can swap its Content for a freshly built header
            // row.
            _targetColumnHeaderSlot = new Panel { Content = BuildTargetColumnHeaderRow() };

            // Outer column (header / target list).
            var outerCol = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(0, 8)
            };

            // ============ targets group ============
            outerCol.Add(_targetColumnHeaderSlot);
            var labelRow = new DynamicLayout { Spacing = new Size(0, 0) };
            labelRow.Add(HeaderDivider().Control);
            // The divider and global controls row sit above the scrolling list inside the same
            // layout.
            labelRow.Add(BuildGlobalControlsRow());
            // Fixed height, then the Scrollable's own scrollbar takes over.
            _targetsScrollable = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                Height = TargetListMaxHeight,
                Content = _targetList,
            };
            // The scrollable has a fixed TargetListMaxHeight. Beyond that height, the list scrolls
            // inside it instead of growing the window.
            labelRow.Add(_targetsScrollable, yscale: true);
            // Clicking the list's empty area clears any multi-selection. The list is rebuilt only
            // when something was actually selected.
            _targetsScrollable.MouseDown += (_, _) =>
            {
                if (_multiSel.Count > 0) { _multiSel.Clear(); RebuildTargetList(); }
            };
            outerCol.Add(labelRow, yscale: true);

            // First population of the target rows. Later calls come from the handlers above and
            // from target changes.
            RebuildTargetList();

            // Two columns side by side: SETUP + METRICS, DISPLAY + EXPORT.
            var setupCard = new GroupBox { Text = "SETUP", Content = WrapColW(setupCol) };
            // Left column: SETUP then METRICS. The trailing null entry absorbs extra height so the
            // cards stay packed at the top.
            var setupColDl = new DynamicLayout { Spacing = new Size(0, 8) };
            setupColDl.Add(setupCard);
            var metricsCard = new GroupBox { Text = "METRICS", Content = WrapColW(metricsCol) };
            setupColDl.Add(metricsCard);
            setupColDl.Add(null);
            var displayCard = new GroupBox { Text = "DISPLAY", Content = WrapColW(_displayContent) };
            var displayColDl = new DynamicLayout { Spacing = new Size(0, 8) };
            displayColDl.Add(displayCard);
            var exportCard = new GroupBox { Text = "EXPORT", Content = WrapColW(_exportContent) };
            displayColDl.Add(exportCard);
            displayColDl.Add(null);
            // Both column wrappers are pinned to ColW so the two columns are equal in width.
            var setupWrap = new Panel { Content = setupColDl, Width = ColW };
            var exportWrap = new Panel { Content = displayColDl, Width = ColW };
            var settingsRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { setupWrap, exportWrap }
            };
            // Two column widths plus the 8-pixel spacing of settingsRow. For example, a ColW of
            // 300 gives 608. The target card and outer panel reuse this width so everything lines
            // up.
            int totalW = setupWrap.Width + 8 + exportWrap.Width;
            outerCol.Width = totalW;

            // Summary BELOW the container, ABOVE the action buttons.
            var summaryCard = new DynamicLayout { Spacing = new Size(0, 8) };
            // The scaling empty middle cell pushes the occluder count to the right edge, leaving
            // the weather file label on the left.
            var countsRow = new TableLayout
            {
                Padding = new Padding(0, 0, 0, 6),
                Rows = { new TableRow(
                    new TableCell(_epwLabel),
                    new TableCell(null, scaleWidth: true),
                    new TableCell(_occluderCountLabel)) },
            };
            summaryCard.Add(countsRow);
            var summaryGroup = new GroupBox { Text = "ANALYSIS OBJECTS" };
            var summaryInner = new Panel { Content = outerCol, Width = totalW };
            summaryGroup.Content = summaryInner;
            // Only the target group takes extra height. The settings columns and button row keep
            // their preferred heights.
            summaryCard.Add(summaryGroup, yscale: true);
            summaryCard.Add(settingsRow);
            // Reset sits apart in the first group; the export, bake and close buttons form the
            // second group.
            summaryCard.Add(ZDialog.ButtonRow(
                new[] { _btnReset },
                new[] { _btnExportExcel, _btnExportPng, _btnBake, _btnClose }));

            // This 12-pixel form padding is added to the content size when computing the client
            // and minimum sizes below.
            Padding = new Padding(12);
            var outer = new Panel { Content = summaryCard, Width = totalW };
            Content = outer;
            // MinimumSize must include the host form's own Padding (12px each side) on top
            // of the inner content's width.
            int fixedW = totalW + Padding.Left + Padding.Right;
            // Resizable but only horizontally -- the window's own height is pinned once
            // shown, via ZTheme.
            Resizable = true;
            // AutoSize is off so the client size computed below is used as given.
            AutoSize = false;
            // Preferred content height plus top and bottom padding. For example, a preferred
            // height of 700 gives 724.
            int fixedH = (int)summaryCard.GetPreferredSize().Height + Padding.Top + Padding.Bottom;
            // Client size and minimum size are set to the same values, so the window can only grow
            // from its computed size.
            ClientSize = new Size(fixedW, fixedH);
            MinimumSize = new Size(fixedW, fixedH);
            // The horizontal resize lock is applied once the window is shown.
            Shown += (s, e) => ZTheme.LockHorizontalResize(this);

            // Run after all rows are laid out so each hidden row starts hidden.
            UpdateReflectanceRowVisibility();
            UpdateOccluderRowVisibility();
            UpdateMetricRowVisibility();
            UpdateSizeRowVisibility();

            // The safe-frame conduit gets the document before being enabled; the stats overlay and
            // colour bar depend on it.
            _safeFrameConduit.Doc = _doc;
            _safeFrameConduit.Enabled = true;

            _wireHide.Enabled = true;
            // Copies the current grid checkbox state into the conduit, because LoadSettings set
            // the checkbox before its handler was attached.
            _wireHide.ShowGrid = _chkShowGrid.Checked ?? false;

            _classPreview.Enabled = true;

            // Overlay-on-viewport: Stats is the HUD overlay (kv panel top-right),
            // _colorBar the bottom-left legend; activated here since this dialog
            // isn't modal.
            _stats.SetActive(true);
            // Each HUD overlay is activated and then enabled from its checkbox, for the same
            // reason as the grid flag above.
            _stats.Enabled = _chkLabel.Checked ?? false;
            _colorBar.SetActive(true);
            _colorBar.Enabled = _chkGradient.Checked ?? false;
            _gaugeHud.SetActive(true);
            _gaugeHud.Enabled = _chkShowVerdictGauge.Checked ?? false;
            _histHud.SetActive(true);
            _histHud.Enabled = _chkShowBinHistogram.Checked ?? false;
            // Initial stats with zero sample points, because nothing is selected yet.
            UpdateStats(0);
            UpdateEpwLabel();
            UpdateExportPreview();

            // The previous session is restored before the initial picks are added, so the picks
            // end up after any restored targets.
            RestoreSessionOnOpen();

            if (initialPicks != null)
            {
                foreach (var objRef in initialPicks)
                {
                    // Skips picks whose geometry or object is unavailable or whose id is empty.
                    var geom = objRef.Geometry();
                    var obj = objRef.Object();
                    if (geom == null || obj == null || objRef.ObjectId == Guid.Empty) continue;
                    // For block instances, the id of the picked definition part is passed to
                    // AddTarget as the parent; other objects pass null.
                    var parentInstance = obj is InstanceObject
                        ? objRef.InstanceDefinitionPart()
                        : null;
                    // The geometry may be replaced by ResolveTopFaceIfWholeSolid before the target
                    // is created.
                    geom = ResolveTopFaceIfWholeSolid(objRef, geom);
                    if (AddTarget(
                            objRef.ObjectId,
                            geom,
                            obj,
                            parentInstance?.Id))
                    {
                        // Only when AddTarget reports success is the last target loaded from its
                        // object's saved result and given a grid preview.
                        TryLoadResultFromObject(_targets[_targets.Count - 1]);
                        RebuildGridPreview(_targets[_targets.Count - 1]);
                    }
                }
            }
            // A single redraw after all initial picks are added.
            _doc.Views.Redraw();
            // Queued to a later UI loop iteration so the constructor returns first. The file is
            // loaded only if no weather data is loaded yet and a non-empty path is known.
            Application.Instance.AsyncInvoke(() =>
            {
                if (_epw == null && !string.IsNullOrEmpty(_epwPath))
                    TryLoadEpw(_epwPath);
            });
        }
    }
}
