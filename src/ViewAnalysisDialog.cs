/*
 * Builds a Rhino dialog for view analysis. It runs in a plain mode or in a quality mode, picked by
 * the constructor's flag, and that flag chooses the titles, the metric names, the default gradient
 * and the prefix on every stored key. The constructor links the viewport HUD pieces into one
 * layout: the safe frame, the stats bars, the gauge, the histogram and the color bar. It then
 * loads the stored settings into the controls before building and wiring the UI, and after that
 * seeds each overlay's visibility from the loaded checkbox states. Settings live in
 * ZSessionSettings, so each mode keeps its own values between openings.
 */
using System.Globalization;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

public partial class ViewAnalysisDialog : Form
{
    readonly RhinoDoc _doc;
    readonly bool _quality;
    /// <summary>
    /// Every settings key and dictionary key below is built from this prefix, so the quality dialog
    /// and the plain dialog never read or overwrite each other's stored values.
    /// </summary>
    string Pfx => _quality ? "zAnalyzeViewQuality_" : "zAnalyzeView_";
    string ToolName => _quality ? "zAnalyzeViewQuality" : "zAnalyzeView";
    /// <summary>
    /// In quality mode the name comes from the _qMetric index: 1 gives Sky View Factor, 2 gives
    /// Scored View Factor, and any other index, including 0 or -1 for no selection, gives Quality
    /// Score.
    /// </summary>
    string MetricName => _quality ? (_qMetric.SelectedIndex == 1 ? "Sky View Factor" : _qMetric.SelectedIndex == 2 ? "Scored View Factor" : "Quality Score") : (IsAreaMetric ? "Openness" : "Outdoor Visibility");
    string HudTitle => _quality ? "Analyze View Quality" : (IsAreaMetric ? "Analyze Openness" : "Analyze Outdoor Visibility");
    readonly StatsConduit _stats = new();
    readonly IsovistHoverConduit _conduit;
    readonly ViewWireHideConduit _wireHide = new();
    readonly ColorBarConduit _colorBar = new();
    /// <summary>
    /// Holds one HUD message per caller-chosen key, so a later SetStatus with the same key replaces
    /// the earlier message instead of stacking a new one.
    /// </summary>
    readonly Dictionary<string, ZWarning> _statWarnings = new();
    public double ElevationValue => _eyeHeight.Value;

    const int CtrlW = 165;
    const int LabelW = 90;
    const int ColW = 295;

    // Scored-objects list column widths
    const int ObjectColW = 150;  // fixed width for the object name column
    const int StatusColW = 110;

    // Right-aligned icon-only action buttons in scored-object rows
    const int RowIconBtnSize = 24;
    const int RowIconGlyphSize = 16;

    // Max rows before the object list scrolls
    const int TargetListMaxRows = 5;
    const int TargetListMaxHeight = 125;

    // ---- Target registry ----
    readonly List<ViewTarget> _targets = new();
    ViewTarget? _selectedTarget;
    StackLayout _targetList = null!;
    Panel _targetColumnHeaderSlot = null!;
    Scrollable _targetsScrollable = null!;
    /// <summary>
    /// Row controls and boundary hairlines are keyed by target Guid, so one row can be found and
    /// changed without rebuilding the whole list.
    /// </summary>
    readonly Dictionary<Guid, Control> _targetRowControls = new();
    readonly Dictionary<Guid, Panel> _targetBoundaryHairlines = new();
    Guid? _dragTargetId;
    bool _dragOverTargetBoundarySet;
    Guid? _dragOverTargetBoundaryKey;
    /// <summary>
    /// Slider value from 0 to 1, turned into a point density by GridDensityToPointsPerUnitArea; the
    /// default of 0.5 maps to 0.2 points per unit area.
    /// </summary>
    readonly ZNumberField _globalDensity = new() { MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 1, Increment = 0.1, Value = 0.5, Width = 36 };
    Panel _globalComputeSlot = null!;
    Control _globalComputeIdleIcon = null!;
    Control _globalComputeBusyIcon = null!;
    bool _targetSortDescending;

    // ---- Boundary ----
    Curve? _boundary;
    Plane _boundaryPlane;

    // ---- Occluders (outdoor mode) ----
    readonly ZSegment _occluderMode = new(new[] { "All", "Pick" }) { Width = 160 };
    readonly List<Guid> _manualOccluderIds = new();
    readonly Label _isovistValueLabel = new() { Text = "", TextColor = ZTokens.HintColor, Wrap = WrapMode.None };
    readonly Label _occluderCountLabel = new() { Text = "", TextColor = ZTokens.HintColor, Wrap = WrapMode.None };

    // ---- Params ----
    readonly ZNumberField _eyeHeight = new() { MinValue = 0.1, MaxValue = 1e6, VisualMin = 0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = 160 };
    /// <summary>
    /// Ray count is kept from 8 to 720; the slider only shows up to 360, but typed values can go
    /// higher.
    /// </summary>
    readonly ZNumberField _rayCount = new() { MinValue = 8, MaxValue = 720, VisualMax = 360, DecimalPlaces = 0, Increment = 4, Value = 144, Width = 160 };
    readonly ZNumberField _maxDist = new() { MinValue = 1, MaxValue = 3000.0, VisualMax = 3000.0, DecimalPlaces = 0, Increment = 1, Width = 160 };
    // Vertical fov / samples. VisualMax left at the tool maximum so the slider shows its full range.
    readonly ZNumberField _vFov = new() { MinValue = 0, MaxValue = 180, VisualMax = 180, DecimalPlaces = 0, Increment = 5, Value = 60, Width = 160 };
    readonly ZNumberField _vSamples = new() { MinValue = 1, MaxValue = 32, VisualMax = 16, DecimalPlaces = 0, Increment = 1, Value = 3, Width = 160 };
    readonly ZNumberField _skyScore = new() { MinValue = 0, MaxValue = 1000.0, VisualMax = 100.0, DecimalPlaces = 1, Increment = 1, Value = 4.0, Width = 160 };
    // Quality-AO parameters
    readonly ZNumberField _nearEdge = new() { MinValue = 0.01, MaxValue = 1e7, VisualMax = 500.0, DecimalPlaces = 1, Increment = 1, Width = 160 };
    readonly ZNumberField _midEdge = new() { MinValue = 0.01, MaxValue = 1e7, VisualMax = 1000.0, DecimalPlaces = 1, Increment = 1, Width = 160 };
    readonly ZNumberField _nearMult = new() { MinValue = 0, MaxValue = 10, VisualMax = 2, DecimalPlaces = 2, Increment = 0.1, Value = 0.5, Width = 160 };
    readonly ZNumberField _midMult = new() { MinValue = 0, MaxValue = 10, VisualMax = 2, DecimalPlaces = 2, Increment = 0.1, Value = 0.8, Width = 160 };
    readonly ZNumberField _farMult = new() { MinValue = 0, MaxValue = 10, VisualMax = 2, DecimalPlaces = 2, Increment = 0.1, Value = 1.0, Width = 160 };

    // ---- Scored objects (quality mode) ----
    readonly List<ScoredObjectRow> _scored = new();
    Label _scoredSummary = null!;
    ZScoredObjectsWindow? _scoredWindow;
    private UITimer? _viewRangeFadeTimer;

    // ---- View overlay ----
    readonly DropDown _metricMode = new() { Width = 160, Height = 18 };
    readonly DropDown _qMetric = new() { Width = 160, Height = 18 };
    readonly ZSegment _qRange = new(new[] { "Auto", "Fixed" }) { Width = 160 };
    readonly Button _btnResults = ZDialog.Btn("Results...");
    ZViewResultsWindow? _resultsWindow;

    /// <summary>
    /// Each gradient string is a semicolon-separated list of "position,RRGGBB" stops, the format
    /// that ParseGradient reads and SerializeGradient writes.
    /// </summary>
    const string DefaultViewGradient = "0,2B1B4D;0.2,7A3B8F;0.4,E4577A;0.6,F9A03F;0.8,FFE29A;1,BFE9FF";
    const string DefaultQualityGradient = "0,22254B;0.25,3D5A9E;0.5,5DB4B0;0.75,F2C879;1,FFF1D0";
    const string DefaultAreaGradient = "0,2020A0;0.25,20A0E6;0.5,30C878;0.75,E6D020;1,D02020";
    readonly List<ZElevationEngine.Stop> _stops = new();       // view metrics (outdoor distance, sky view)
    readonly List<ZElevationEngine.Stop> _areaStops = new();   // openness (indoor area view)
    GradientBar? _gradientBar;
    GradientBar? _areaGradientBar;
    Panel _gradientBarSlot = null!;
    Control? _outdoorBarRow;
    Control? _areaBarRow;

    readonly ZCheckBox _chkShowGrid = new() { Text = "Grid Divisions", Checked = true };
    readonly ZCheckBox _chkBlurGradient = new() { Text = "Blur Gradient", Checked = false };
    readonly ZCheckBox _chkShowPointValues = new() { Text = "Point Values", Checked = false };
    readonly ZCheckBox _chkShowOccludersColored = new() { Text = "Color Occluders", Checked = false };
    readonly DropDown _size = new() { Width = 160, Height = 18 };

    // Isovist boundary color
    readonly ZColorSwatch _isovistColor = new() { Value = DefaultIsovistColor, Width = 160, Height = 18 };

    // Half-width controls for side-by-side rows
    const int HalfCtrlW = 78;

    readonly ZCheckBox _chkLabel = new() { Text = "Basic HUD", Checked = true };
    readonly ZCheckBox _chkGradient = new() { Text = "Gradient", Checked = true };
    readonly ZCheckBox _chkNorthArrow = new() { Text = "North Arrow", Checked = true };
    readonly ZCheckBox _chkShowVerdictGauge = new() { Text = "Verdict Gauge", Checked = true };
    readonly ZCheckBox _chkShowBinHistogram = new() { Text = "Histogram", Checked = true };
    readonly ZNumberField _gaugeThreshold = new() { MinValue = 0, MaxValue = 100.0, VisualMin = 0, VisualMax = 100.0, DecimalPlaces = 0, Increment = 5, Value = 50.0, Width = 160 };
    readonly SafeFrameConduit _safeFrameConduit = new() { FrameVisible = false };
    readonly GaugeConduit _gaugeHud = new();
    readonly HistogramConduit _histHud = new();

    // ---- Image size controls ----
    readonly ZNumberField _customW = new() { MinValue = 1, MaxValue = 16384.0, VisualMin = 1, VisualMax = 2400.0, DecimalPlaces = 0, Increment = 16, Value = 1920.0, Width = 73 };
    readonly ZNumberField _customH = new() { MinValue = 1, MaxValue = 16384.0, VisualMin = 1, VisualMax = 2400.0, DecimalPlaces = 0, Increment = 16, Value = 1080.0, Width = 73 };
    readonly ZCheckBox _chkImagePreview = new() { Text = "Floating Viewport", Checked = false };

    RhinoView? _imagePreviewView;
    double _imagePreviewAspectRatio = 16.0 / 9.0;
    System.Drawing.Size _imagePreviewLastKnownSize;
    bool _imagePreviewSuppressModified = false;
    /// <summary>
    /// Starts as an empty Panel rather than null, so code that runs before the real row exists
    /// still has a control to work with.
    /// </summary>
    Control? _customSizeRow = new Panel();
    StackLayout _exportContent = null!;
    Control _imageSizeRow = null!;    // dropdown + custom W/H — always visible

    // ---- Buttons ----
    readonly Button _btnExportPng = ZDialog.Btn("Export PNG"), _btnReset = ZDialog.Btn("Reset"), _btnBake = ZDialog.Btn("Bake"), _btnClose = ZDialog.Btn("Close");

    // ---- Per-target isovist preview ----
    readonly Button _btnExportIsovist = ZDialog.Btn("Export Isovist"), _btnPickIsovist = ZDialog.Btn("Pick"), _btnUnpickIsovist = ZDialog.Btn("Unpick");

    // ---- Quality rays ----
    readonly ZQualityRayConduit _rayConduit = new();
    readonly Button _btnPickRays = ZDialog.Btn("Pick"), _btnUnpickRays = ZDialog.Btn("Unpick");

    // ---- Multi-selection ----
    readonly HashSet<ViewTarget> _multiSel = new();
    ViewTarget? _anchorTarget;   // Shift+click reference point

    // ---- Shown ray state ----
    (ViewTarget target, int index)? _shownRay;

    // ---- Grid preview state ----
    // Dictionary so multiple targets can each have their own grid preview simultaneously.
    readonly Dictionary<Guid, Mesh> _gridPreviewByTarget = new();

    // ---- Config ----
    string KeyHeight => Pfx + "eyeheight";
    string KeyRays => Pfx + "rays";
    string KeyMaxD => Pfx + "maxdist";
    string KeyGrid => Pfx + "showgrid";
    string KeyBlur => Pfx + "blurgradient";
    string KeyPointValues => Pfx + "pointvalues";
    string KeyGradient => Pfx + "gradient";
    string KeyAreaGradient => Pfx + "areagradient";
    string KeyMetric => Pfx + "metric";
    string KeyVerdictGauge => Pfx + "verdictgauge";
    string KeyBinHistogram => Pfx + "binhistogram";
    string KeyGaugeThreshold => Pfx + "gaugethreshold";
    string KeyIsovistBoundaryColor => Pfx + "isovistColor";
    string KeyLabel => Pfx + "label";
    string KeyGradientEnabled => Pfx + "gradientenabled";
    string KeyNorthArrow => Pfx + "northarrow";
    string KeyExportSize => Pfx + "exportsize";
    string KeyCustomW => Pfx + "customw";
    string KeyCustomH => Pfx + "customh";
    string PlaneDictKey => Pfx + "Plane";
    string ResultDictKey => Pfx + "Result";
    string ScoreDictKey => Pfx + "Score";
    string TagDictKey => Pfx + "Tag";
    string OrderDictKey => Pfx + "Order";

    /// <summary>
    /// The order of steps matters here: the HUD links are set first, LoadSettings fills the
    /// controls, and only then are InitUI and BindEvents called. After that the overlay visibility
    /// is seeded from checkbox values that now hold the stored settings.
    /// </summary>
    public ViewAnalysisDialog(RhinoDoc doc, bool quality = false)
    {
        _doc = doc;
        _quality = quality;
        Title = _quality ? "Analyze View Quality" : "Analyze View";
        ZDialog.MakeFixed(this);
        _stats.Title = Title;
        _stats.Doc = doc;
        _stats.ShowNorthArrow = false;
        _stats.SafeFrame = _safeFrameConduit;      // stats lift above safe frame border
        _gaugeHud.Stats = _stats;
        _histHud.Gauge = _gaugeHud;
        this.KeyDown += OnListKeyDown;

        // Gauge/histogram HUDs occupy the panel below the Stats bars — extend layout edge
        _stats.ExtraStackBottomY = (vp) => {
            int below = _gaugeHud.Enabled
                ? _gaugeHud.ComputeBottomY(vp)
                : _gaugeHud.Stats.ComputePosition(vp).Item2 + _gaugeHud.Stats.ComputeFullHeight();  // fallback when gauge disabled
            if (!_histHud.Enabled || _histHud.Histogram == null || _histHud.Histogram.Count == 0) return below;
            return below + 8 + (16 + _histHud.Histogram.Count * 18);
        };
        // Created here rather than in a field initializer, because it is passed this, and C# field
        // initializers cannot refer to the instance.
        _conduit = new IsovistHoverConduit(this) { Enabled = true };
        _wireHide.Enabled = true;  // conduit always on; ShowGrid/ShowPointLabels come from checkboxes
        _colorBar.SetActive(true); // permanently active; visibility controlled by _colorBar.Enabled
        _colorBar.SafeFrame = _safeFrameConduit; // color bar lifts above safe frame border
        // MetricName is read here, before LoadSettings has set the metric dropdowns, so this title
        // shows the controls' state at construction time.
        _colorBar.Title = MetricName;
        _safeFrameConduit.Doc = _doc;
        _safeFrameConduit.Enabled = true;
        ZHudHover.Ensure();

        // Must run before InitUI so that controls built or laid out there already carry the stored
        // values.
        LoadSettings();
        InitUI();
        BindEvents();

        // Seed conduit state from persisted settings so grid/point labels don't flash on first draw
        _wireHide.ShowGrid             = _chkShowGrid.Checked.GetValueOrDefault();
        _wireHide.ShowPointLabels      = _chkShowPointValues.Checked.GetValueOrDefault();
        _stats.SetActive(true);        _stats.Enabled      = _chkLabel.Checked.GetValueOrDefault();
        _colorBar.Enabled              = _chkGradient.Checked.GetValueOrDefault();
        _gaugeHud.SetActive(true);     _gaugeHud.Enabled   = _chkShowVerdictGauge.Checked.GetValueOrDefault();
        _histHud.SetActive(true);      _histHud.Enabled    = _chkShowBinHistogram.Checked.GetValueOrDefault();

        UpdateExportPreview();

        // Primary header label — no prefix so it reads as scene-level overlay title
        _stats.Title = HudTitle;

        // Stored under the "prompt" key, so ClearStatus("prompt") or a later SetStatus("prompt",
        // ...) removes or replaces this hint.
        SetStatus("prompt", _quality ? "Add scored objects, then click Compute." : "Pick a boundary curve, then click Compute.");
    }

    /// <summary>
    /// A warning becomes an Error-level entry and anything else a tip. The whole warnings list is
    /// rebuilt from the dictionary and every view is redrawn on each call.
    /// </summary>
    void SetStatus(string key, string msg, bool isWarning = false)
    {
        _statWarnings[key] = isWarning ? new ZWarning(msg, ZWarning.Level.Error) : ZWarning.Tip(msg);
        _stats.Warnings = new List<ZWarning>(_statWarnings.Values);
        _doc.Views.Redraw();
    }
    void ClearStatus(string key)
    {
        // Returns early when the key was not present, which avoids a needless list rebuild and
        // redraw.
        if (!_statWarnings.Remove(key)) return;
        _stats.Warnings = new List<ZWarning>(_statWarnings.Values);
        _doc.Views.Redraw();
    }

    // Exposed for use by ZPickCurvesWindow
    public void AddTargetPublic(Guid id, GeometryBase geo, RhinoObject? obj, Guid? memberId = null)
        => AddTarget(id, geo, obj, memberId);

    // ---- persistence ----

    void LoadSettings(bool defaultsOnly = false)
    {
        // Each value is either its built-in default (when defaultsOnly is true) or the stored
        // value, falling back to that same default. Boolean lines use || for settings that default
        // to true and !defaultsOnly && for those that default to false, so defaultsOnly always
        // yields the default.
        var s = ZSessionSettings.Instance;
        _eyeHeight.Value = defaultsOnly ? DefaultHeight() : s.GetDouble(KeyHeight, DefaultHeight());
        _rayCount.Value = defaultsOnly ? 144 : s.GetInteger(KeyRays, 144);
        _maxDist.Value = defaultsOnly ? DefaultMaxDist() : s.GetDouble(KeyMaxD, DefaultMaxDist());
        _chkShowGrid.Checked = defaultsOnly || s.GetBool(KeyGrid, true);
        _chkBlurGradient.Checked = !defaultsOnly && s.GetBool(KeyBlur, false);
        _chkShowPointValues.Checked = !defaultsOnly && s.GetBool(KeyPointValues, false);
        _metricMode.SelectedIndex = defaultsOnly ? 0 : s.GetInteger(KeyMetric, 0);
        ParseGradient(_stops, DefaultOutdoorGradient, defaultsOnly ? DefaultOutdoorGradient : s.GetString(KeyGradient, DefaultOutdoorGradient));
        ParseGradient(_areaStops, DefaultAreaGradient, defaultsOnly ? DefaultAreaGradient : s.GetString(KeyAreaGradient, DefaultAreaGradient));
        _chkLabel.Checked = defaultsOnly || s.GetBool(KeyLabel, true);
        _chkGradient.Checked = defaultsOnly || s.GetBool(KeyGradientEnabled, true);
        _chkNorthArrow.Checked = defaultsOnly || s.GetBool(KeyNorthArrow, true);
        _chkShowVerdictGauge.Checked = defaultsOnly || s.GetBool(KeyVerdictGauge, true);
        _chkShowBinHistogram.Checked = defaultsOnly || s.GetBool(KeyBinHistogram, true);
        // The gauge threshold defaults to 35 in quality mode and 50 otherwise; with defaultsOnly
        // the stored threshold is ignored.
        double defaultThreshold = _quality ? 35.0 : 50.0;
        _gaugeThreshold.Value = defaultsOnly ? defaultThreshold : s.GetDouble(KeyGaugeThreshold, defaultThreshold);
        // Clamped so a stored index outside the current SizeItems range cannot select a missing
        // entry; with 4 items, a stored 7 becomes 3.
        _size.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyExportSize, 0), 0, SizeItems.Length - 1);
        _customW.Value = defaultsOnly ? 1920 : s.GetDouble(KeyCustomW, 1920);
        _customH.Value = defaultsOnly ? 1080 : s.GetDouble(KeyCustomH, 1080);

        // Defaults: 25 ft near / 100 ft mid — convert from feet to the model unit system
        double ft = RhinoMath.UnitScale(UnitSystem.Feet, _doc.ModelUnitSystem);
        // These keys are built inline from Pfx rather than through the Key properties above, and
        // SaveSettings writes to the same strings.
        _vFov.Value = defaultsOnly ? 60 : s.GetInteger(Pfx + "vfov", 60);
        _vSamples.Value = defaultsOnly ? 3 : s.GetInteger(Pfx + "vsamples", 3);
        _skyScore.Value = defaultsOnly ? 4.0 : s.GetDouble(Pfx + "sky", 4.0);
        _nearEdge.Value = defaultsOnly ? ft * 25 : s.GetDouble(Pfx + "nearedge", ft * 25);
        _midEdge.Value = defaultsOnly ? ft * 100 : s.GetDouble(Pfx + "midedge", ft * 100);
        _nearMult.Value = defaultsOnly ? 0.5 : s.GetDouble(Pfx + "nearmult", 0.5);
        _midMult.Value = defaultsOnly ? 0.8 : s.GetDouble(Pfx + "midmult", 0.8);
        _farMult.Value = defaultsOnly ? 1.0 : s.GetDouble(Pfx + "farmult", 1.0);

        // Isovist boundary color — separate from overlay gradient
        _isovistColor.Value = defaultsOnly ? DefaultIsovistColor : Eto.Drawing.Color.FromArgb(s.GetInteger(KeyIsovistBoundaryColor, DefaultIsovistColor.ToArgb()));

        // Occluder mode and the manually picked occluders are never stored; they are reset here
        // only when defaults are requested.
        if (defaultsOnly) _occluderMode.SelectedIndex = 0;
        if (defaultsOnly) _manualOccluderIds.Clear();
    }

    /// <summary>
    /// Mirrors LoadSettings key for key. Ray count and the vertical values are cast to int and so
    /// truncated, and occluder choices are not saved.
    /// </summary>
    void SaveSettings()
    {
        var s = ZSessionSettings.Instance;
        s.SetDouble(KeyHeight, _eyeHeight.Value);
        s.SetInteger(KeyRays, (int)_rayCount.Value);
        s.SetDouble(KeyMaxD, _maxDist.Value);
        s.SetBool(KeyGrid, _chkShowGrid.Checked.GetValueOrDefault());
        s.SetBool(KeyBlur, _chkBlurGradient.Checked.GetValueOrDefault());
        s.SetBool(KeyPointValues, _chkShowPointValues.Checked.GetValueOrDefault());
        s.SetInteger(KeyMetric, _metricMode.SelectedIndex);
        s.SetString(KeyGradient, SerializeGradient(_stops));
        s.SetString(KeyAreaGradient, SerializeGradient(_areaStops));
        s.SetBool(KeyLabel, _chkLabel.Checked.GetValueOrDefault());
        s.SetBool(KeyGradientEnabled, _chkGradient.Checked.GetValueOrDefault());
        s.SetBool(KeyNorthArrow, _chkNorthArrow.Checked.GetValueOrDefault());
        s.SetBool(KeyVerdictGauge, _chkShowVerdictGauge.Checked.GetValueOrDefault());
        s.SetBool(KeyBinHistogram, _chkShowBinHistogram.Checked.GetValueOrDefault());
        s.SetDouble(KeyGaugeThreshold, _gaugeThreshold.Value);
        s.SetInteger(KeyExportSize, _size.SelectedIndex);
        s.SetDouble(KeyCustomW, _customW.Value);
        s.SetDouble(KeyCustomH, _customH.Value);
        s.SetInteger(KeyIsovistBoundaryColor, _isovistColor.Value.ToArgb());
        s.SetInteger(Pfx + "vfov", (int)_vFov.Value);
        s.SetInteger(Pfx + "vsamples", (int)_vSamples.Value);
        s.SetDouble(Pfx + "sky", _skyScore.Value);
        s.SetDouble(Pfx + "nearedge", _nearEdge.Value);
        s.SetDouble(Pfx + "midedge", _midEdge.Value);
        s.SetDouble(Pfx + "nearmult", _nearMult.Value);
        s.SetDouble(Pfx + "midmult", _midMult.Value);
        s.SetDouble(Pfx + "farmult", _farMult.Value);
    }

    /// <summary>
    /// The fallback stop list for _stops, which differs between quality mode and plain mode.
    /// </summary>
    string DefaultOutdoorGradient => _quality ? DefaultQualityGradient : DefaultViewGradient;

    /// <summary>
    /// Clears the list, then reads each "pos,hex" part. A part is skipped unless it has exactly two
    /// fields and an invariant-culture number, and bad hex is caught and dropped. Masking keeps
    /// only the low 24 bits as RGB, so "0.5,3366CC" adds one stop at 0.5 with R 0x33, G 0x66 and B
    /// 0xCC.
    /// </summary>
    static void ParseGradient(List<ZElevationEngine.Stop> target, string fallback, string str)
    {
        target.Clear();
        foreach (var part in str.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var bits = part.Split(',');
            if (bits.Length == 2 && double.TryParse(bits[0], CultureInfo.InvariantCulture, out double p))
                try { int c = Convert.ToInt32(bits[1], 16); target.Add(new ZElevationEngine.Stop(p, System.Drawing.Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255))); } catch { }
        }
        // If nothing parsed, it retries once with the fallback string. The recursion stops because
        // in that call str equals fallback.
        if (target.Count == 0 && str != fallback) { ParseGradient(target, fallback, fallback); return; }
        // Last resort when even the fallback yields no stops: a fixed two-stop gradient at
        // positions 0 and 1, so the list is never empty.
        if (target.Count == 0) { target.Add(new ZElevationEngine.Stop(0, System.Drawing.Color.FromArgb(200, 60, 55))); target.Add(new ZElevationEngine.Stop(1, System.Drawing.Color.FromArgb(60, 170, 90))); }
    }

    /// <summary>
    /// Writes positions in invariant culture and colors as six uppercase hex digits without alpha,
    /// which ParseGradient reads back into the same stops.
    /// </summary>
    static string SerializeGradient(List<ZElevationEngine.Stop> stops) =>
        string.Join(";", stops.Select(st => $"{st.Pos.ToString(CultureInfo.InvariantCulture)},{st.Col.R:X2}{st.Col.G:X2}{st.Col.B:X2}"));

    // 5 ft for imperial units; 1.5 m for metric.
    double DefaultHeight() => ZDialog.IsImperial(_doc.ModelUnitSystem) ? RhinoMath.UnitScale(UnitSystem.Feet, _doc.ModelUnitSystem) * 5.0 : RhinoMath.UnitScale(UnitSystem.Meters, _doc.ModelUnitSystem) * 1.5;
    /// <summary>
    /// A plain 1000 in model units with no unit scaling, unlike the eye height and the edge
    /// defaults.
    /// </summary>
    double DefaultMaxDist() => 1000;
    /// <summary>
    /// Exponential mapping so that each 0.25 step of the slider multiplies the density by 10: 0
    /// gives 0.002, 0.5 gives 0.2 and 1 gives 20. Out-of-range input is clamped first.
    /// </summary>
    static double GridDensityToPointsPerUnitArea(double slider01)
    {
        slider01 = Math.Clamp(slider01, 0.0, 1.0);
        return 0.002 * Math.Pow(10000.0, slider01);
    }
}
