/*
 * Builds the Analyze Terrain window, loads and saves its settings, and tracks the picked objects
 * as named target sets whose ids are resolved to geometry. RefreshGeos turns the ids of the
 * included sets into the geometry list, splits it into breps and meshes for point snapping and
 * sampling, and bumps _targetVer, which EnsureMesh uses to know the cached mesh is stale. Almost
 * every control change routes to Recompute, while _suspend stays true until the constructor has
 * finished so setting up the controls triggers no rebuild. Document delete, undelete and replace
 * events for picked ids are collected by a short timer into one re-read. Closing detaches the
 * document handlers, saves the settings, remembers the sets for the same document, and switches
 * the conduits off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    // The Analyze Terrain dialog: controls, layout, events, settings and the
    // picked target sets. ZTerrainDialog.AnalysisAndPoints.cs holds the analysis, the
    // point table, the bake and the PNG export.
    internal partial class ZTerrainDialog : Form
    {
        public const string Key = "zAnalyzeTerrain";

        // Every control on the tool shares this width.
        const int CtrlW = 200;
        /// <summary>
        /// Width of the row labels. BuildLayout derives the group and column widths from it and
        /// CtrlW.
        /// </summary>
        static int LabelW => 90;

        // Point table column widths and row button sizes.
        const int PtSwatchW   = 14;
        const int PtNameW     = 40;
        const int PtElevW     = 66;
        const int PtSlopeW    = 78;
        const int PtArrowW    = 18;
        const int PtBtnSize   = 24;
        const int PtGlyphSize = 16;
        const int PtVisW      = 56;
        const int PtZoomW     = 44;
        const int PtDelW      = 56;

        readonly RhinoDoc _doc;
        /// <summary>
        /// Starts true so the constructor's control setup doesn't fire Recompute. It is cleared
        /// just before the first real Recompute.
        /// </summary>
        bool _suspend = true;

        readonly List<TargetSet> _sets = new List<TargetSet>();
        readonly Dictionary<Guid, TargetSet> _deletedIds = new Dictionary<Guid, TargetSet>();   // picked, then deleted: an undelete puts them back
        /// <summary>
        /// Counts up for default set names such as "Pick 3". It is set to the restored set count so
        /// new names continue after the old ones.
        /// </summary>
        int _setCounter;
        /// <summary>
        /// Geometry of the included ids only. This is what gets meshed.
        /// </summary>
        List<GeometryBase> _geos = new List<GeometryBase>();
        /// <summary>
        /// The same geometry split into breps and meshes. Probes, snapping and Zero-at picks read
        /// these rather than the analysis mesh.
        /// </summary>
        readonly List<Brep> _rawBreps = new List<Brep>();
        readonly List<Mesh> _rawMeshes = new List<Mesh>();
        /// <summary>
        /// Bumped by each RefreshGeos and part of the merge cache key.
        /// </summary>
        int _targetVer;

        /// <summary>
        /// Cache chain: _merged is keyed by _mergedKey, and _splitKey follows it. The three paint
        /// entries and the contour levels carry their own keys built on _splitKey.
        /// </summary>
        Mesh? _merged;
        string? _mergedKey;
        string? _splitKey;
        Mesh? _analysisMesh;
        double _zmin, _zmax;
        PaintEntry? _elevPaint;
        PaintEntry? _slopePaint;
        PaintEntry? _aspectPaint;
        /// <summary>
        /// One fraction per compass sector, in Compass8 order, set by BuildAspect.
        /// </summary>
        double[] _aspectSector = new double[8];
        double _aspectFlat;
        List<ZTerrainEngine.ContourLevel>? _levels;
        string? _levelsKey;
        /// <summary>
        /// The slope color range from the last BuildSlope. The top may be the clipped percentile
        /// rather than the true maximum.
        /// </summary>
        double _slopeMin, _slopeMax;

        /// <summary>
        /// Probe positions in list order. Every index set below refers to positions in this list.
        /// </summary>
        readonly List<Point3d> _probes = new List<Point3d>();

        readonly ZSegment _metric = new ZSegment(new[] { "Elevation", "Slope", "Contour", "Aspect" });
        readonly Label _lblStatusLeft = new Label { VerticalAlignment = VerticalAlignment.Center, TextColor = ZTokens.HintColor };
        readonly Label _lblStatusRight = new Label { VerticalAlignment = VerticalAlignment.Center, TextColor = ZTokens.HintColor, TextAlignment = TextAlignment.Right };
        readonly DropDown _ddImageSize = new DropDown { Width = CtrlW, Height = PtArrowW };

        readonly ZNumberField _zeroAt = new ZNumberField { MinValue = -1e9, MaxValue = 1e9, VisualMin = -100, VisualMax = 100, DecimalPlaces = 2, Increment = 1, Width = CtrlW };
        readonly Button _btnZeroPick = ZDialog.Btn("Pick");
        readonly DropDown _ddSlopeFmt = new DropDown { Width = CtrlW, Height = PtArrowW };
        readonly DropDown _ddFlag = new DropDown { Width = CtrlW, Height = PtArrowW };
        readonly ZNumberField _flagValue = new ZNumberField { MinValue = 0, MaxValue = 1e6, VisualMax = 20, DecimalPlaces = 2, Increment = 0.5, Value = 8.33, Width = CtrlW };
        readonly ZNumberField _interval = new ZNumberField { MinValue = 0.01, MaxValue = 1000, VisualMax = 10, DecimalPlaces = 2, Increment = 0.5, Value = 1, Width = CtrlW };
        readonly ZNumberField _boldEvery = new ZNumberField { MinValue = 0, MaxValue = 10, VisualMax = 10, DecimalPlaces = 0, Increment = 1, Value = 5, Width = CtrlW };

        Control _aspectBlock = null!;
        readonly Panel _metricSlot = new Panel();
        Control _elevBlock = null!;
        Control _slopeBlock = null!;
        Control _contourBlock = null!;

        readonly Panel _probeHost = new Panel();
        /// <summary>
        /// Positions whose viewport labels are hidden. RemoveProbes shifts them when points are
        /// removed.
        /// </summary>
        readonly HashSet<int> _ptHidden = new HashSet<int>();
        readonly HashSet<int> _ptSel = new HashSet<int>();
        /// <summary>
        /// Anchor for Shift range selection, or -1 when there is none.
        /// </summary>
        int _ptAnchor = -1;
        /// <summary>
        /// Row under the mouse, or -1 when there is none. It joins the viewport hot set.
        /// </summary>
        int _ptHover = -1;
        readonly Label _ptSummary = new Label { Font = ZTokens.HintFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center };

        readonly List<ZElevationEngine.Stop> _stops = new List<ZElevationEngine.Stop>();
        /// <summary>
        /// One serialized gradient per metric, indexed like the metric segment. Only the current
        /// metric's gradient lives in _stops; the others wait here.
        /// </summary>
        readonly string[] _gradStr = (string[])DefaultGradients.Clone();
        /// <summary>
        /// The metric whose gradient is in _stops, so a metric switch knows where to save it.
        /// </summary>
        int _prevMetric;

        readonly ZCheckBox _chkColors = new ZCheckBox { Text = "Show Colors", Checked = true };
        readonly ZSegment _detail = new ZSegment(new[] { "Draft", "Standard", "High" }) { Width = CtrlW };
        readonly ZCheckBox _chkSmooth = new ZCheckBox { Text = "Blur Gradient", Checked = false };
        readonly ZCheckBox _chkLines = new ZCheckBox { Text = "Grid Divisions", Checked = true };

        readonly DropDown _ddUnit = new DropDown { Width = CtrlW, Height = PtArrowW };
        readonly ZNumberField _textSize = new ZNumberField { MinValue = 4, MaxValue = 200, VisualMax = 24, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
        readonly ZNumberField _decimals = new ZNumberField { MinValue = 0, MaxValue = 6, VisualMax = 6, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
        readonly ZNumberField _labelHeight = new ZNumberField { MinValue = 0, MaxValue = 1e6, VisualMin = 0, VisualMax = 50, DecimalPlaces = 2, Increment = 0.5, Value = 20, Width = CtrlW };

        readonly Button _btnReset = ZDialog.Btn("Reset");
        readonly Button _btnExport = ZDialog.Btn("Export PNG");
        readonly Button _btnBake = ZDialog.Btn("Bake");
        readonly Button _btnClose = ZDialog.Btn("Close");

        readonly TerrainPaintConduit _paint = new TerrainPaintConduit();
        readonly TerrainProbeConduit _probeDraw = new TerrainProbeConduit();
        readonly TerrainProbeConduit _contourLabels = new TerrainProbeConduit { Markers = false };
        readonly ContourThickConduit _thick = new ContourThickConduit();
        readonly ContourLinesConduit _lines = new ContourLinesConduit();
        readonly StatsConduit _stats = new StatsConduit();
        readonly ColorBarConduit _colorBar = new ColorBarConduit();

        GradientBar _gradientBar = null!;
        /// <summary>
        /// The slope format in effect before a change. The dropdown event does not give the old
        /// value, which the flag conversion needs.
        /// </summary>
        int _prevFmt;
        /// <summary>
        /// Created lazily, on the first document event for a picked id.
        /// </summary>
        UITimer? _objTimer;

        /// <summary>
        /// Ids from included sets only, without duplicates.
        /// </summary>
        List<Guid> ActiveIds() => _sets.Where(x => x.Include).SelectMany(x => x.Ids).Distinct().ToList();

        /// <summary>
        /// Clamped to the four metrics. The cast relies on the segment order matching
        /// TerrainMetric's values.
        /// </summary>
        TerrainMetric Metric => (TerrainMetric)Math.Clamp(_metric.SelectedIndex, 0, 3);

        /// <summary>
        /// All flatness and label-lift checks use the document's absolute tolerance.
        /// </summary>
        double Tol => _doc.ModelAbsoluteTolerance;

        public ZTerrainDialog(RhinoDoc doc, List<Guid> picked)
        {
            _doc = doc;
            Title = "Analyze Terrain";
            _stats.Title = Title;
            _stats.Doc = doc;

            // The dropdowns are filled before LoadSettings, because LoadSettings sets their
            // SelectedIndex.
            foreach (var (name, _, _) in ZUnits.LengthUnitItems) _ddUnit.Items.Add(name);
            foreach (var (name, _) in SlopeFormatItems) _ddSlopeFmt.Items.Add(name);
            foreach (var (name, _) in FlagItems) _ddFlag.Items.Add(name);

            LoadSettings();
            // Targets are adopted before the layout is built, so the status row already has its
            // text.
            AdoptInitialTarget(picked);
            BuildLayout();
            // Events are wired only after LoadSettings and BuildLayout have set their initial
            // values.
            WireEvents();

            // These are static document events. OnClosed removes these handlers again when the
            // dialog closes.
            RhinoDoc.DeleteRhinoObject += OnTargetObjectEvent;
            RhinoDoc.UndeleteRhinoObject += OnTargetObjectEvent;
            RhinoDoc.ReplaceRhinoObject += OnTargetObjectReplaced;

            _paint.Enabled = true; _probeDraw.Enabled = true; _contourLabels.Enabled = true; _thick.Enabled = true; _lines.Enabled = true;
            _stats.SetActive(true); _colorBar.SetActive(true);

            // From here on, control changes trigger Recompute. ApplyMetricUi needs _gradientBar,
            // which BuildLayout set.
            _suspend = false;
            ApplyMetricUi();
            Recompute();
        }

        public void ShowCentered()
        {
            // Owned by the main Rhino window, with its placement remembered under Key.
            Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, Key);
            Show();
        }

        void BuildLayout()
        {
            // Width of a Setup/Labels row: label, gap, control, margin.
            int groupW = LabelW + 8 + CtrlW + 20;
            // Each column is 334 px, the inner control width is 298 px, and the whole body is 334
            // × 2 + 8 = 676 px.
            int colW   = groupW + PtGlyphSize;
            int innerW = groupW - 20;
            int fullW  = colW * 2 + 8;
            _metric.Width = innerW;

            // Titled group card; stack contents get an inner padding.
            GroupBox Group(string text, Control content)
            {
                // Only stack contents get the 10 px padding. Other controls keep their own.
                if (content is StackLayout stack) stack.Padding = new Padding(10);
                return new GroupBox { Text = text, Content = new Panel { Content = content, Width = groupW } };
            }

            // ---- Setup: the per-metric blocks swapped into the metric slot ----
            _elevBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] { ZeroAtRow() });

            _slopeBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                ZDialog.DropDownRow("Show as", _ddSlopeFmt,
                    "Slope display unit."),
                ZDialog.DropDownRow("Flag over", _ddFlag,
                    "Faces steeper than this are painted a fixed warning red."),
                ZDialog.NumberFieldRow("Custom", _flagValue,
                    "Threshold for Flag over = Custom, in the unit chosen above.") });
            _contourBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                ZDialog.NumberFieldRow("Every", _interval, "Elevation difference between contour lines."),
                ZDialog.NumberFieldRow("Bold every", _boldEvery, "Every Nth line is drawn bold and labelled. 0 = off.") });
            _aspectBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                new Label { Text = "Colors show the downslope direction.\nGrey = flat (under 1%).", Font = ZTokens.HintFont, TextColor = ZTokens.HintColor } });

            var setupBlockInner = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                _metric,
                _metricSlot,
                ZDialog.SegmentRow("Detail", _detail, "Analysis mesh detail.", new[] {
                    "Draft: coarse, fastest.",
                    "Standard: balanced.",
                    "High: finest, slowest." }) });

            // ---- Labels ----
            var labelsBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                ZDialog.DropDownRow("Format", _ddUnit, "Length unit for labels."),
                ZDialog.NumberFieldRow("Label size", _textSize, "Label text size."),
                ZDialog.NumberFieldRow("Decimals", _decimals, "Decimal places in values."),
                ZDialog.NumberFieldRow("Label height", _labelHeight,
                    "Height of each point label above its point\nin the baked model. The preview label is\nalways a fixed distance above the point.") });

            // ---- Points: header row, a hairline, then the list under it,
            // which takes the spare height (min 83). ----
            _probeHost.MinimumSize = new Size(0, 83);
            var probesBlock = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(0, 0),
                Width   = fullW - PtGlyphSize,
            };
            probesBlock.Add(ProbeHeader());
            probesBlock.Add(new Panel { Height = 1, BackgroundColor = ZTheme.GroupBorder });
            // Only the list scales vertically, so spare window height goes to the points.
            probesBlock.Add(_probeHost, yscale: true);
            // Summary strip under the list.
            probesBlock.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            probesBlock.Add(new Panel { Height = 26, Padding = new Padding(4, 0, 0, 0), Content = _ptSummary });

            // ---- Display ----
            var gradientBar = new GradientBar(_stops, OnGradientChanged)
            {
                ToolTip = "Double-click: add / remove stop\nRMB circle stop: change color\nRMB bar: presets"
            };
            var gradientRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(gradientBar, true),
                    GradientBar.MirrorButton(gradientBar),
                }
            };
            // Kept so ApplyMetricUi can disable it for Aspect.
            _gradientBar = gradientBar;

            var appearanceBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                new Panel { Content = gradientRow, Width = innerW },
                ZDialog.CheckGrid2(innerW, new Control[] { _chkLines, _chkSmooth }),
                ZDialog.CheckGrid2(innerW, new Control[] { _chkColors }) });
            _chkLines.ToolTip   = "Overlay the analysis mesh's own division\nlines on top of the color fill.";
            _chkSmooth.ToolTip  = "On: smooth gradient across each grid cell.\nOff: one flat color per cell with hard\nedges, showing exact per-cell values\ninstead of a blended average.";
            _chkColors.ToolTip  = "Paint the result onto the original objects.\nOff: the originals are drawn normally.";
            // Default to the medium size when nothing is selected.
            foreach (var (name, _) in ImageSizes) _ddImageSize.Items.Add(name);
            // The image size is set by LoadSettings before this runs, so this default applies only
            // when no size is selected.
            if (_ddImageSize.SelectedIndex < 0) _ddImageSize.SelectedIndex = 1;

            var exportBlock = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[] {
                ZDialog.DropDownRow("Image Size", _ddImageSize, "Size of the exported PNG. The height follows the active viewport's shape.") });

            var statusRow = new TableLayout { Spacing = new Size(8, 0) };
            statusRow.Rows.Add(new TableRow(
                new TableCell(_lblStatusLeft, true),
                new TableCell(_lblStatusRight, false)));

            var column = new DynamicLayout { Spacing = new Size(0, 8) };
            column.Add(statusRow);

            var pointsGroup = new GroupBox { Text = "ANALYZE POINTS", Content = new Panel { Content = probesBlock, Width = fullW } };
            column.Add(pointsGroup, yscale: true);

            // Setup / Labels on the left, Display / Export on the right.
            var leftCol  = new DynamicLayout { Spacing = new Size(0, 8), Width = colW };
            leftCol.Add(Group("SETUP", setupBlockInner));
            leftCol.Add(Group("LABELS", labelsBlock));
            // A null entry at the end takes up the leftover height so the groups stay at the top.
            leftCol.Add((Control)null);

            var rightCol = new DynamicLayout { Spacing = new Size(0, 8), Width = colW };
            rightCol.Add(Group("DISPLAY", appearanceBlock));
            rightCol.Add(Group("EXPORT", exportBlock));
            rightCol.Add((Control)null);

            column.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { leftCol, rightCol }
            });

            // ---- Action buttons below both columns ----
            column.Add(ZDialog.ButtonRow(new[] { _btnReset },
                                    new[] { _btnExport, _btnBake, _btnClose }));

            Padding = new Padding(12);
            Content = new Panel { Content = column, Width = fullW };

            // 676 + 12 + 12 = 700 px. The width is then locked, and only the height can change.
            int dialogW = fullW + Padding.Left + Padding.Right;
            Resizable = true;
            AutoSize = false;
            var bodySize = column.GetPreferredSize();
            int bodyH = (int)bodySize.Height + Padding.Top + Padding.Bottom;
            // The starting height is the measured body plus 75 px, and the minimum is the body
            // plus 25 px.
            int minH = bodyH + 25;
            ClientSize = new Size(dialogW, bodyH + 75);
            MinimumSize = new Size(dialogW, minH);
            Shown += (_, _) => ZTheme.LockHorizontalResize(this);
        }

        // "Zero at" row: outside label, the field and a Pick button.
        Control ZeroAtRow()
        {
            // Zero at only changes printed values; the colors and contours still follow the true
            // z.
            const string SurveyTip = "Elevation shown as 0. Only the numbers change, never the colors or lines.";
            _zeroAt.LabelOutside = true;
            _zeroAt.Label = "Zero at";
            var zeroAtLbl = new Label { Text = "Zero at", Width = LabelW, Height = PtArrowW,
                VerticalAlignment = VerticalAlignment.Center };
            _zeroAt.ExternalLabel = zeroAtLbl;
            _zeroAt.ToolTip = zeroAtLbl.ToolTip = SurveyTip;
            _btnZeroPick.ToolTip = "Click a point on the model; its elevation becomes the zero.";
            _btnZeroPick.Width = PtZoomW;
            // Narrower than the other fields so the Pick button fits the row.
            _zeroAt.Width = 148;
            return new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { zeroAtLbl, _zeroAt, _btnZeroPick },
            };
        }

        void ApplyMetricUi()
        {
            // The default branch covers Contour.
            _metricSlot.Content = Metric switch {
                TerrainMetric.Elevation => _elevBlock,
                TerrainMetric.Slope     => _slopeBlock,
                TerrainMetric.Aspect    => _aspectBlock,
                _                       => _contourBlock,
            };
            // The custom threshold field is editable only when Flag over is set to Custom, the
            // last entry.
            _flagValue.Enabled = _ddFlag.SelectedIndex == FlagItems.Length - 1;
            _colorBar.Title = Metric.ToString();
            // The toggles and blend control each mean something for some
            // metrics and nothing for others, so a dead control is dimmed.
            _chkColors.Enabled = Metric != TerrainMetric.Contour;
            _chkLines.Enabled  = Metric != TerrainMetric.Contour;
            // Aspect uses its own fixed colors, so the gradient has nothing to do.
            _chkSmooth.Enabled = Metric != TerrainMetric.Contour && Metric != TerrainMetric.Aspect;
            _gradientBar.Enabled = Metric != TerrainMetric.Aspect;
            _gradientBar.Invalidate();
            Title = $"Analyze Terrain ({Metric})";
            _stats.Title = Title;
            if (ParentWindow != null) ZTheme.RefreshLate(this);
        }

        void WireEvents()
        {
            _metric.SelectedIndexChanged += OnMetricChanged;
            // Delete removes the selected rows and Escape clears the selection. Both act only when
            // rows are selected, and other keys pass through.
            KeyDown += (_, e) => {
                if (e.Key == Keys.Delete && _ptSel.Count > 0) {
                    DeletePoints(_ptSel.ToList());
                    e.Handled = true;
                } else if (e.Key == Keys.Escape && _ptSel.Count > 0) {
                    ClearPointSelection();
                    e.Handled = true;
                }
            };

            // Deferred so the viewport pick starts after the click handler has returned.
            _btnZeroPick.Click += (_, _) => Application.Instance.AsyncInvoke(PickZero);
            _zeroAt.ValueChanged += Ping; _interval.ValueChanged += Ping; _boldEvery.ValueChanged += Ping;
            _ddSlopeFmt.SelectedIndexChanged += OnSlopeFormatChanged;
            // Toggles the custom field before recomputing, the same rule ApplyMetricUi applies.
            _ddFlag.SelectedIndexChanged += (_, _) => {
                _flagValue.Enabled = _ddFlag.SelectedIndex == FlagItems.Length - 1;
                Recompute();
            };
            _chkColors.CheckedChanged += Ping;
            _chkLines.CheckedChanged  += Ping; _chkSmooth.CheckedChanged += Ping;
            _flagValue.ValueChanged += Ping;

            // A new detail level changes the merge key anyway; clearing _merged also drops the old
            // mesh at once.
            _detail.SelectedIndexChanged += (_, _) => { _merged = null; Recompute(); };
            _ddUnit.SelectedIndexChanged += Ping;
            _textSize.ValueChanged += Ping; _decimals.ValueChanged += Ping;
            _labelHeight.ValueChanged += Ping;

            // Resets every setting except the current metric, which LoadSettings keeps in defaults
            // mode, and forces a remesh.
            _btnReset.Click += (_, _) => { LoadSettings(defaultsOnly: true); ApplyMetricUi(); _merged = null; Recompute(); };
            _btnBake.Click  += (_, _) => Bake();
            _btnExport.Click += (_, _) => ExportPng();
            _btnClose.Click += (_, _) => Close();
        }

        /// <summary>
        /// Shared handler for controls whose change only needs a recompute.
        /// </summary>
        void Ping(object? s, EventArgs e) => Recompute();

        // ---------------- Gradient ----------------

        void OnGradientChanged() => Recompute();

        void OnMetricChanged(object? s, EventArgs e)
        {
            if (_suspend) return;
            // Saves the outgoing metric's gradient and loads the incoming one, so each metric
            // keeps its own colors.
            _gradStr[_prevMetric] = SerializeGradient();
            ParseGradient(_gradStr[(int)Metric]);
            _prevMetric = (int)Metric;
            ApplyMetricUi();
            Recompute();
        }

        // Switching the slope unit converts the Flag-over custom value to the
        // new unit so it keeps meaning the same steepness.
        void OnSlopeFormatChanged(object? s, EventArgs e)
        {
            if (_suspend) return;
            // Both indices are floored at 0 so a cleared dropdown reads as the first format.
            var oldFmt = SlopeFormatItems[Math.Max(0, _prevFmt)].Item2;
            var newFmt = SlopeFormatItems[Math.Max(0, _ddSlopeFmt.SelectedIndex)].Item2;
            if (oldFmt != newFmt)
                _flagValue.Value = RadiansToValue(ValueToRadians(_flagValue.Value, oldFmt), newFmt);
            _prevFmt = _ddSlopeFmt.SelectedIndex;
            Recompute();
        }

        // ---------------- Target change ----------------

        // Deleting, undeleting or replacing a picked object recomputes the
        // analysis; the timer collects a burst of edits into one rebuild.
        void OnTargetObjectEvent(object? _, RhinoObjectEventArgs e) => TargetTouched(e.ObjectId);
        /// <summary>
        /// A replace keeps the object id, so it is handled the same way as a delete or undelete.
        /// </summary>
        void OnTargetObjectReplaced(object? _, RhinoReplaceObjectEventArgs e) => TargetTouched(e.ObjectId);
        void TargetTouched(System.Guid id)
        {
            // Ignores ids that are neither in a set nor remembered as deleted. That covers edits
            // to unrelated objects.
            if (_suspend || !_sets.Any(x => x.Ids.Contains(id)) && !_deletedIds.ContainsKey(id)) return;
            Application.Instance.AsyncInvoke(() => {
                _objTimer ??= new UITimer { Interval = 0.25 };
                // Each event restarts the 0.25 s timer, so a burst of edits gives one rebuild.
                // Removing the handler before adding it keeps exactly one subscription.
                _objTimer.Stop(); _objTimer.Elapsed -= OnObjTimer; _objTimer.Elapsed += OnObjTimer; _objTimer.Start();
            });
        }
        void OnObjTimer(object? s, EventArgs e)
        {
            // Stopped at once, so the timer fires once per burst.
            _objTimer?.Stop();
            RefreshGeos();   // replacements keep the id but create a fresh geometry object
            _merged = null;
            Recompute();
        }

        // ---------------- Persistence ----------------

        protected override void OnClosed(EventArgs e)
        {
            // These must match the subscriptions in the constructor, or the static events would
            // keep calling into the closed dialog.
            Rhino.RhinoDoc.DeleteRhinoObject -= OnTargetObjectEvent;
            Rhino.RhinoDoc.UndeleteRhinoObject -= OnTargetObjectEvent;
            Rhino.RhinoDoc.ReplaceRhinoObject -= OnTargetObjectReplaced;
            _objTimer?.Stop();
            SaveSettings();
            // Remember the picked objects for the next run.
            ZTerrainTargetMemory.Sets = _sets.Select(x => (x.Name, new System.Collections.Generic.List<System.Guid>(x.Ids), x.Include)).ToList();
            ZTerrainTargetMemory.DocSerial = _doc.RuntimeSerialNumber;
            // Turn the live conduits off.
            _paint.Enabled = false; _probeDraw.Enabled = false; _contourLabels.Enabled = false; _thick.Enabled = false; _lines.Enabled = false;
            _stats.SetActive(false); _colorBar.SetActive(false);
            // Redraw so their paint goes away now.
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        void LoadSettings(bool defaultsOnly = false)
        {
            // Saves and restores _suspend rather than forcing it false, so a call made during
            // construction leaves it true.
            var suspended = _suspend; _suspend = true;
            var ps = BrabeVikPlugIn.Instance.Settings; const string k = "zAnalyzeTerrain_";

            // Stored indices are clamped to the current lists, so a stale setting cannot select a
            // missing entry.
            _ddUnit.SelectedIndex    = defaultsOnly ? 0 : Math.Clamp(ps.GetInteger(k + "unit", 0), 0, ZUnits.LengthUnitItems.Length - 1);
            _textSize.Value          = defaultsOnly ? 12 : ps.GetInteger(k + "textSize", 12);
            _decimals.Value          = defaultsOnly ? 1 : ps.GetInteger(k + "decimals", 1);
            _detail.SelectedIndex    = defaultsOnly ? 1 : Math.Clamp(ps.GetInteger(k + "detail", 1), 0, 2);
            // In defaults mode the division lines are on and blur is off.
            _chkLines.Checked        = defaultsOnly || ps.GetBool(k + "lines", true);
            _chkSmooth.Checked       = !defaultsOnly && ps.GetBool(k + "smooth", false);
            _labelHeight.Value       = defaultsOnly ? 20 : ps.GetDouble(k + "labelHeight", 20);
            _zeroAt.Value            = defaultsOnly ? 0 : ps.GetDouble(k + "zeroAt", 0);
            _ddSlopeFmt.SelectedIndex= defaultsOnly ? 1 : Math.Clamp(ps.GetInteger(k + "slopeFmt", 1), 0, SlopeFormatItems.Length - 1);
            // Kept in step with the dropdown, so the next format change converts from the right
            // unit.
            _prevFmt = _ddSlopeFmt.SelectedIndex;
            _ddFlag.SelectedIndex    = defaultsOnly ? 0 : Math.Clamp(ps.GetInteger(k + "flag", 0), 0, FlagItems.Length - 1);
            _flagValue.Value         = defaultsOnly ? 8.33 : ps.GetDouble(k + "flagValue", 8.33);
            _interval.Value          = defaultsOnly ? 1 : ps.GetDouble(k + "interval", 1.0);
            _boldEvery.Value         = defaultsOnly ? 5 : ps.GetInteger(k + "boldEvery", 5);

            for (int mi = 0; mi < 4; mi++)
                _gradStr[mi] = defaultsOnly ? DefaultGradients[mi] : ps.GetString(k + "gradient" + mi, DefaultGradients[mi]);

            // Reset keeps the metric the user is on. Only a normal load restores the saved metric.
            _metric.SelectedIndex    = defaultsOnly ? _metric.SelectedIndex
                                                    : Math.Clamp(ps.GetInteger(k + "metric", 0), 0, 3);
            _ddImageSize.SelectedIndex = defaultsOnly ? 1 : Math.Clamp(ps.GetInteger(k + "imageSize", 1), 0, 2);

            _prevMetric = (int)Metric;
            // Only the current metric's gradient goes into _stops. The rest stay as strings.
            ParseGradient(_gradStr[_prevMetric]);

            _suspend = suspended;
        }

        void SaveSettings()
        {
            var ps = BrabeVikPlugIn.Instance.Settings; const string k = "zAnalyzeTerrain_";
            // _gradStr is otherwise updated only on a metric switch, so the gradient now being
            // edited must be stored first.
            _gradStr[(int)Metric] = SerializeGradient();

            ps.SetInteger(k + "unit",     _ddUnit.SelectedIndex);
            ps.SetInteger(k + "textSize", (int)_textSize.Value);
            ps.SetInteger(k + "decimals", (int)_decimals.Value);
            ps.SetInteger(k + "detail",   _detail.SelectedIndex);
            ps.SetBool(k + "lines",       _chkLines.Checked == true);
            ps.SetBool(k + "smooth",      _chkSmooth.Checked == true);
            ps.SetDouble(k + "labelHeight", _labelHeight.Value);
            ps.SetDouble(k + "zeroAt", _zeroAt.Value);
            ps.SetInteger(k + "slopeFmt", _ddSlopeFmt.SelectedIndex);
            ps.SetInteger(k + "flag", _ddFlag.SelectedIndex);
            ps.SetDouble(k + "flagValue", _flagValue.Value);
            ps.SetDouble(k + "interval",  _interval.Value);
            ps.SetInteger(k + "boldEvery", (int)_boldEvery.Value);
            for (int mi = 0; mi < 4; mi++) ps.SetString(k + "gradient" + mi, _gradStr[mi]);

            ps.SetInteger(k + "metric", _metric.SelectedIndex);
            ps.SetInteger(k + "imageSize", _ddImageSize.SelectedIndex);
        }

        /// <summary>
        /// Each ';'-separated entry is "position,RRGGBB". The position is parsed with the invariant
        /// culture, and the color is parsed as hex into its red, green and blue bytes.
        /// </summary>
        void ParseGradient(string str)
        {
            _stops.Clear();
            foreach (var part in str.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                var sub = part.Split(',');
                // Entries without exactly two parts or with an unreadable position are skipped.
                if (sub.Length == 2 && double.TryParse(sub[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pos)) {
                    try {
                        // Bad hex throws inside Convert.ToInt32; the catch skips just that entry.
                        int rgb = Convert.ToInt32(sub[1], 16);
                        _stops.Add(new ZElevationEngine.Stop(pos, System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)));
                    } catch { }
                }
            }
            // If nothing usable was parsed, a two-stop blue-to-red gradient is used, so _stops is
            // never empty.
            if (_stops.Count == 0) {
                _stops.Add(new ZElevationEngine.Stop(0, System.Drawing.Color.Blue));
                _stops.Add(new ZElevationEngine.Stop(1, System.Drawing.Color.Red));
            }
        }

        /// <summary>
        /// Inverse of ParseGradient. Positions use the invariant culture and colors are written as
        /// six hex digits, so the alpha is lost.
        /// </summary>
        string SerializeGradient() => string.Join(";", _stops.Select(st => $"{st.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture)},{st.Col.R:X2}{st.Col.G:X2}{st.Col.B:X2}"));

        void AdoptInitialTarget(System.Collections.Generic.List<System.Guid>? picked)
        {
            if (picked != null && picked.Count > 0)
            {
                // Objects selected when the command started become the first set.
                AddSet(picked, null);
                // Deselect once the dialog is up so the picked objects show
                // their analysis colors instead of the selection highlight.
                Application.Instance.AsyncInvoke(() => { _doc.Objects.UnselectAll(); _doc.Views.Redraw(); });
            }
            else if (ZTerrainTargetMemory.DocSerial == _doc.RuntimeSerialNumber)
            {
                // With nothing selected, sets remembered for this same document come back. Ids
                // that no longer resolve are dropped, and sets left empty are not restored.
                foreach (var (name, ids0, incl) in ZTerrainTargetMemory.Sets)
                {
                    var live = ids0.Where(id => _doc.Objects.FindId(id) is not null).ToList();
                    if (live.Count > 0) _sets.Add(new TargetSet { Name = name, Ids = live, Include = incl });
                }
                _setCounter = _sets.Count;
            }
            RefreshGeos();
        }

        TargetSet? AddSet(System.Collections.Generic.IEnumerable<System.Guid> ids, string? name)
        {
            // Ids already in any set are skipped and repeats are removed, so no object sits in two
            // sets. When nothing new remains, no set is made and null is returned.
            var taken = new HashSet<System.Guid>(_sets.SelectMany(x => x.Ids));
            var fresh = ids.Where(id => !taken.Contains(id)).Distinct().ToList();
            if (fresh.Count == 0) return null;
            var st = new TargetSet { Name = name ?? $"Pick {++_setCounter}", Ids = fresh };
            _sets.Add(st);
            return st;
        }

        void RefreshGeos()
        {
            // Drop references to objects that have been deleted since picking,
            // and take back those that an undo has brought back.
            foreach (var (id, st) in _deletedIds.Where(x => _doc.Objects.FindId(x.Key) is RhinoObject o && !o.IsDeleted).ToList())
            {
                _deletedIds.Remove(id);
                if (!_sets.Contains(st)) _sets.Add(st);
                st.Ids.Add(id);
            }
            // Ids that no longer resolve or are marked deleted move to _deletedIds together with
            // their set, so an undelete can find where they belong.
            foreach (var st in _sets)
                foreach (var id in st.Ids.Where(id => _doc.Objects.FindId(id) is not RhinoObject o || o.IsDeleted).ToList())
                {
                    st.Ids.Remove(id);
                    _deletedIds[id] = st;
                }
            // Empty sets are removed; the entries in _deletedIds still keep a reference to them.
            _sets.RemoveAll(st => st.Ids.Count == 0);
            foreach (var st in _sets)
            {
                var bb = BoundingBox.Empty;
                foreach (var id in st.Ids)
                    if (_doc.Objects.FindId(id) is RhinoObject o && o.Geometry is not null) bb.Union(o.Geometry.GetBoundingBox(accurate: true));
                // A set with no measurable geometry gets NaN bounds, and the status row skips it.
                st.ZMin = bb.IsValid ? bb.Min.Z : double.NaN;
                st.ZMax = bb.IsValid ? bb.Max.Z : double.NaN;
            }
            var active = ActiveIds();
            // Only included sets feed the analysis. Ids whose geometry is null are left out.
            _geos = active.Select(id => _doc.Objects.FindId(id).Geometry).Where(g => g is not null).ToList();

            _rawBreps.Clear(); _rawMeshes.Clear();
            ZElevationEngine.SplitGeom(_geos, _rawBreps, _rawMeshes);

            // Tells the paint conduit which objects its color fill belongs to.
            _paint.InputIds = new HashSet<System.Guid>(active);
            // The new version invalidates the merged mesh key on the next Recompute.
            _targetVer++;
            UpdateStatusRow();
            // The memory is refreshed on every re-read, not just on close.
            ZTerrainTargetMemory.Sets = _sets.Select(x => (x.Name, new System.Collections.Generic.List<System.Guid>(x.Ids), x.Include)).ToList();
            ZTerrainTargetMemory.DocSerial = _doc.RuntimeSerialNumber;
        }

        void UpdateStatusRow()
        {
            int total = _sets.Sum(x => x.Ids.Count);
            int active = ActiveIds().Count;
            // Example: 3 included of 5 picked reads "3 of 5 objects". When every object is
            // included the total is omitted.
            _lblStatusLeft.Text = _sets.Count == 0 ? "Nothing picked yet"
                : $"{active}" + (active == total ? "" : $" of {total}") + " object" + (total == 1 ? "" : "s");
            var inc = _sets.Where(x => x.Include && !double.IsNaN(x.ZMin)).ToList();
            // The Z span covers included sets with valid bounds only, and it is formatted in the
            // label unit.
            _lblStatusRight.Text = inc.Count == 0 ? "" : "Z " + FormatZ(inc.Min(x => x.ZMin)) + " to " + FormatZ(inc.Max(x => x.ZMax));
        }

        // Called when the targeted objects themselves change (picked, removed,
        // deleted). Throws away everything computed from the old set.
        void OnTargetChanged()
        {
            RefreshGeos();
            // A changed target set throws away the probes and their hidden flags as well as the
            // mesh.
            _merged = null; _probes.Clear(); _ptHidden.Clear();
            Recompute();
        }

        // Nearest point on any of the breps or meshes, or null when there is none.
        static System.Nullable<Point3d> ClosestOnAny(System.Collections.Generic.List<Brep> breps,
            System.Collections.Generic.List<Mesh> meshes, Point3d pt)
        {
            System.Nullable<Point3d> best = null;
            double bestD = double.MaxValue;
            // A distance limit of 0 means no limit in RhinoCommon's closest-point calls. Breps are
            // tested before meshes, and a strict comparison keeps the first of equally near
            // points.
            foreach (var b in breps)
                if (b.ClosestPoint(pt, out var p, out _, out _, out _, 0, out _)) {
                    double d = p.DistanceTo(pt); if (d < bestD) { bestD = d; best = p; }
                }
            foreach (var m in meshes) {
                var mp = m.ClosestMeshPoint(pt, 0); if (mp is null) continue;
                double d = mp.Point.DistanceTo(pt); if (d < bestD) { bestD = d; best = mp.Point; }
            }
            return best;
        }

        // One viewport click, snapped to the nearest point on the target. The
        // snapped spot is previewed under the cursor. Null when cancelled.
        System.Nullable<Point3d> PickOnTarget(string prompt, bool shiftRemoves)
        {
            var gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(true);
            gp.DynamicDraw += (_, e) => {
                var snap = ClosestOnAny(_rawBreps, _rawMeshes, e.CurrentPoint);
                if (snap.HasValue) e.Display.DrawPoint(snap.Value, System.Drawing.Color.White);
            };
            // Enter, Escape or any other non-point result returns null.
            if (gp.Get() != Rhino.Input.GetResult.Point) return null;
            var hit = ClosestOnAny(_rawBreps, _rawMeshes, gp.Point());
            // A click that snaps to nothing falls back to the clicked point itself.
            return hit ?? gp.Point();
        }

        // Picks the point whose elevation becomes the Zero at value. The
        // dialog is hidden while the viewport pick runs.
        void PickZero()
        {
            // The dialog hides during the pick and comes back even when the pick is cancelled.
            Visible = false;
            var picked = PickOnTarget("Click a point whose elevation is the new zero", false);
            Visible = true;
            // Only the height is used. Setting the field fires its change handler, which
            // recomputes.
            if (picked.HasValue) _zeroAt.Value = picked.Value.Z;
        }

        // ---------------- Tables ----------------

        static readonly string[] DefaultGradients =
        {
            "0,1E8C3C;0.5,F0C828;0.8,E66E1E;1,BE1414",
            "0,006633;0.5,E6D78C;1,784628",
            "0,0000FF;1,FF0000",
            "0,3C5ADC;1,3C5ADC",
        };

        /// <summary>
        /// The fixed warning color for faces over the slope limit and for probes above it.
        /// </summary>
        static readonly System.Drawing.Color OverLimitColor = System.Drawing.Color.FromArgb(255, 0, 0);

        /// <summary>
        /// Eight sectors, 45° apart, clockwise from north. ProbeText and UpdateProbeList index them
        /// by round(aspect/45) mod 8.
        /// </summary>
        static readonly string[] Compass8 = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        static readonly (string, SlopeFmt)[] SlopeFormatItems =
        {
            ("Degrees", SlopeFmt.Degrees),
            ("Percent", SlopeFmt.Percent),
            ("Ratio (1:N)", SlopeFmt.Ratio),
        };

        // Rise over run for the fixed levels; the last entry is Custom.
        static readonly (string, double?)[] FlagItems =
        {
            ("Off", null),
            ("ADA ramp 1:12", 1.0 / 12),
            ("Accessible route 1:20", 0.05),
            ("Cross slope 1:50", 0.02),
            ("Custom", -1),
        };

        // Width in pixels; 0 = twice the viewport size.
        static readonly (string, int)[] ImageSizes =
        {
            ("Viewport x2", 0),
            ("Medium (1600 px)", 1600),
            ("Large (2048 px)", 2048),
        };

        internal static readonly ObjectType TargetFilter =
            ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;

        /// <summary>
        /// A named group of picked ids. Include decides whether its ids feed the analysis. ZMin and
        /// ZMax stay NaN until RefreshGeos measures some geometry.
        /// </summary>
        sealed class TargetSet
        {
            public string Name = "";
            public List<Guid> Ids = new List<Guid>();
            public bool Include = true;
            public double ZMin = double.NaN;
            public double ZMax = double.NaN;
        }

        /// <summary>
        /// A cached paint result. Key records the settings it was built for. In every build shown,
        /// Colored and Painted hold the same mesh: it is drawn in the viewport and duplicated when
        /// baked. The range and statistics fields are filled only by the builds that compute them.
        /// </summary>
        sealed class PaintEntry
        {
            public Mesh? Colored;
            public Mesh? Painted;
            public double Min;
            public double Max;
            public double Avg;
            public double Over;
            public bool HasLimit;
            public string Key = "";
        }

        /// <summary>
        /// The sampled values at one probe. SlopeRad stays 0 and AspectDeg stays NaN when no slope
        /// can be read there.
        /// </summary>
        struct ProbeInfo
        {
            public Point3d P;
            public double Z;
            public double SlopeRad;
            public double AspectDeg;
        }

        enum SlopeFmt
        {
            Degrees,
            Percent,
            Ratio,
        }
    }
}
