/*
 * Runs a non-modal Rhino window that turns a closed planar polyline footprint into a parametric
 * roof with optional dormers, then bakes the result as grouped document objects. The footprint is
 * classified by shape, and that shape limits the style list and decides which option rows appear.
 * Rows are shown by clearing and refilling stack layouts whenever the style, height mode or unit
 * changes. Each control change calls Refresh, which, unless _suspend is set, triggers a debouncer
 * bound to RecomputePreview; that method rebuilds the roof and dormers and pushes the geometry,
 * labels and warnings into a display conduit. Edits to and deletion of the tracked region curve
 * arrive through document events. On close after Bake, OnClosed recomputes with thickness and
 * replaces the old objects inside one undo record.
 */
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;

namespace BrabeVik;

/// <summary>
/// Parametric roof modeler (Gable / Hip / Gambrel / Mansard). A rectangular
/// footprint uses all four styles (Hip -> the four-corner hip roof; Gable /
/// Gambrel / Mansard -> non-hip). An L/T/Cross-shaped footprint uses only
/// Hip. Dormers can be placed on the roof faces; everything baked is
/// grouped, with roof planes and end caps on their own sub-layers.
/// </summary>
internal class ZRoofDialog : Form
{
    /// <summary>
    /// Prefix for every plug-in settings key this dialog reads or writes. Per-unit lengths add
    /// "_u", the unit index and "_" before the field name, so the mm overhang is stored under
    /// "zRoof_u0_overhang".
    /// </summary>
    const string KeyPrefix = "zRoof";

    // Indexed by (int)RoofStyle - each index here is the same RoofStyle as
    // the matching AllStyles entry.
    static readonly string[] StyleNames = { "Gable", "Hip", "Gambrel", "Mansard" };
    /// <summary>
    /// Order matters: StyleNames is indexed by (int)style in StyleDisplayName, and LoadGlobal
    /// clamps a stored style integer to 0..3 before casting it.
    /// </summary>
    static readonly RoofStyle[] AllStyles =
    {
        RoofStyle.Gable, RoofStyle.Hip, RoofStyle.Gambrel, RoofStyle.Mansard,
    };

    // Per display unit (0 = mm, 1 = inch): overhang, end overhang, fixed
    // height, mansard break inset, thickness.
    static readonly double[][] Defaults =
    {
        new double[] { 450, 150, 3000, 900, 0 }, // mm
        new double[] { 18, 6, 120, 36, 0 }, // inch
    };
    /// <summary>
    /// Dropdown order for dormer styles. BuildDormersSection adds the items in this order, and
    /// LoadDormerEditor and CurrentDormerEditorStyle map between a dropdown index and a DormerStyle
    /// through this array.
    /// </summary>
    static readonly DormerStyle[] DormerStyleOrder = { DormerStyle.Gable, DormerStyle.Hip, DormerStyle.Shed };
    const int CtrlW = 150;
    /// <summary>
    /// Key under which ShowCentered registers this window and remembers its placement. A second
    /// instance that finds one already open disposes itself.
    /// </summary>
    const string SingletonKey = "zRoof";

    readonly RhinoDoc _doc;
    /// <summary>
    /// The current footprint. OnRegionReplaced swaps it out, and every engine call, classification
    /// and start-edge lookup reads it from here.
    /// </summary>
    Polyline _region;
    // Document id of the live region curve, tracked for edits and its display color.
    readonly Guid _regionId;
    /// <summary>
    /// Draws the live preview. It is activated in the constructor and deactivated in OnClosed, or
    /// in ShowCentered when a duplicate window discards itself.
    /// </summary>
    readonly ZRoofConduit _conduit = new();
    /// <summary>
    /// Roof identity stamped onto every baked object by ZRoofData.Stamp. An edited roof passes
    /// existingId, so its new objects carry the same id.
    /// </summary>
    readonly Guid _id;
    /// <summary>
    /// Objects deleted inside the bake undo record, before the new geometry is added. The list is
    /// empty for a new roof.
    /// </summary>
    readonly List<Guid> _replace;
    readonly ZDebouncer _debouncer = new(0.12);

    /// <summary>
    /// Set only by the Bake button. OnClosed bakes only when it is true, so Cancel or closing the
    /// window leaves the document unchanged.
    /// </summary>
    bool _kept;
    /// <summary>
    /// Starts true so the control assignments in the constructor trigger no preview. Refresh,
    /// RecomputePreview and most handlers return early while it is set; the unit handler does not
    /// check it.
    /// </summary>
    bool _suspend = true;
    /// <summary>
    /// Index of the picked footprint edge, counted over ZRoofEngine.EdgeVertices. The edge actually
    /// sent to the engine comes from EffectiveStartEdge.
    /// </summary>
    int _startEdge;
    /// <summary>
    /// The unit (0 mm, 1 inch) whose values the length fields currently hold. The unit handler
    /// compares the new selection with it so the old values can be saved under the old unit before
    /// the new ones are loaded.
    /// </summary>
    int _curUnit;
    bool RidgeHeightOverride => _heightMode.SelectedIndex == 1; // 0 = Pitch, 1 = Fixed

    /// <summary>
    /// Passed on as ZRoofParams.StemHeightMode whatever the style. The checkbox is only shown for
    /// T- or Cross-shape Hip, but a hidden checked box still sends MatchMain.
    /// </summary>
    StemHeightSource StemHeightMode => _matchMain.Checked == true
                                     ? StemHeightSource.MatchMain
                                     : StemHeightSource.Pitch;

    // Styles valid for the currently-classified footprint shape - kept in
    // step with _style's items ([PopulateStyleItems]).
    RoofStyle[] _validStyles = AllStyles;

    // The user's style selection, independent of which _validStyles subset
    // is currently showing - so toggling flip-ridge/footprint-shape can
    // restore the right one afterwards, and ApplyParams can assign it
    // directly.
    RoofStyle _pendingStyle;

    // Controls shared by every footprint shape.
    readonly ZSegment _unit;
    readonly DropDown _style;
    readonly ZNumberField _pitch, _overhang, _gableEndOverhang;
    readonly ZSegment _heightMode;
    readonly ZNumberField _fixedHeight;
    /// <summary>
    /// These start as empty panels. RebuildPitchEave and BuildContent replace them with the real
    /// rows; BuildContent runs after the constructor's ApplyParams/LoadGlobal calls.
    /// </summary>
    Panel _heightModeRow, _pitchRow, _fixedHeightRow;
    Control _overhangRow;

    readonly ZNumberField _thickness;
    Control _thicknessRow, _endOverhangRow;

    readonly ZCheckBox _matchMain;

    // Per-style pitch controls, all always present; only the selected
    // style's own rows get shown.
    readonly ZNumberField _gambrelBreakFrac, _gambrelLowerPitch, _gambrelUpperPitch;
    readonly ZNumberField _mansardBreakInset, _mansardLowerPitch, _mansardUpperPitch;

    const string KeyPitch = KeyPrefix + "_pitch";                       // global
    const string KeyStyle = KeyPrefix + "_style";                       // global

    /// <summary>
    /// Created in BuildContent and null before it. RebuildForStyle and UpdatePitchRows test
    /// _topologyRows and _dimensionsStack for null for this reason.
    /// </summary>
    StackLayout _layoutStack, _dimensionsStack, _bottomRow;
    List<Control> _topologyRows, _pitchEaveRows;
    Control _formatRow, _styleRow;
    readonly ZCheckBox _flipRidge;
    readonly ZCheckBox _forcePyramid;
    /// <summary>
    /// The latest classification of _region from the effective start edge. It sets the style list
    /// and which option rows appear, and a T-shape also makes the bake flip its joined roof breps.
    /// </summary>
    FootprintKind _footprintKind;

    readonly Button _btnApply, _btnCancel, _btnReset;

    // Dormers placed on the roof faces, plus the list/editor UI for them.
    readonly List<ZRoofDormerParams> _dormers = new();
    /// <summary>
    /// Checked rows, held as indices into _dormers. Because the values are positions, every removal
    /// has to clear or trim this set, as RemoveDormer, RefreshDormerList and the flip-ridge handler
    /// do.
    /// </summary>
    readonly HashSet<int> _checkedDormers = new();
    /// <summary>
    /// The dormer whose values the editor shows, or -1, which hides the editor panel.
    /// </summary>
    int _lastCheckedDormer = -1;
    /// <summary>
    /// Result of the latest successful preview. AddDormerPick needs its roof planes to place a
    /// dormer, and a failed preview sets it to null.
    /// </summary>
    RoofResult _lastMainResult;
    Scrollable _dormerScroll;
    /// <summary>
    /// Row controls keyed by dormer index. RefreshDormerList refills them so selection colors and
    /// labels can be updated in place without rebuilding the table.
    /// </summary>
    readonly Dictionary<int, Panel> _dormerRowCells = new();
    readonly Dictionary<int, ZCheckBox> _dormerCheckboxes = new();
    readonly Dictionary<int, Label> _dormerSummaryLabels = new();
    readonly Dictionary<int, Label> _dormerPropertyLabels = new();
    readonly ZNumberField _dormerWidth, _dormerHeight, _dormerUpOffset, _dormerPitch;
    readonly DropDown _dormerStyle;
    Panel _dormerEditorPanel;
    StackLayout _dormerEditorStack;
    Control _dormerPitchRow;
    StackLayout _dormersStack;

    /// <summary>
    /// Scroll height is DormerHeaderBlockH plus DormerRowH for each visible row, with 1 to
    /// DormerMaxVisibleRows rows shown. Six dormers give 33 + 4 × 25 = 133.
    /// </summary>
    const int DormerRowH = 25;
    const int DormerHeaderBlockH = 33;
    const int DormerMaxVisibleRows = 4;
    /// <summary>
    /// The seven columns are type, gap, property, gap, delete, gap and filler. Index 6 is the
    /// stretching filler, passed to ZTableRows as the scale column.
    /// </summary>
    const int DormerColumnCount = 7;
    const int DormerTypeColumnIndex = 0;
    const int DormerTypeColW = 94;
    const int DormerScaleColumnIndex = 6;
    const int DormerPropertyColW = 90;
    const int DormerIconBtnSize = 24;
    const int DormerIconGlyphSize = 16;

    bool RidgePerpendicular => _flipRidge.Checked == true;

    /// <summary>The user's selected edge, or its perpendicular when
    /// [_flipRidge] is checked - used everywhere the engine/topology/layout
    /// is actually built, independent of the dropdown selection itself.</summary>
    int EffectiveStartEdge()
    {
        // Flip steps to the next edge, which is the perpendicular one on a rectangle. With 4 edge
        // vertices and _startEdge 3 it gives (3 + 1) % 4 = 0. An empty vertex list leaves the
        // stored edge unchanged.
        var verts = ZRoofEngine.EdgeVertices(_region, _doc.ModelAbsoluteTolerance);
        if (verts.Count == 0) return _startEdge;
        return RidgePerpendicular ? (_startEdge + 1) % verts.Count : _startEdge;
    }

    static string DormerStyleName(DormerStyle s) => s switch
    {
        DormerStyle.Gable => "Gable",
        DormerStyle.Hip => "Hip",
        _ => "Shed",
    };

    /// <summary>
    /// With a preset, values come from a stored roof; otherwise they come from the plug-in settings
    /// for the document's default unit. Supplied dormers are appended to _dormers before the list
    /// UI is built.
    /// </summary>
    public ZRoofDialog(RhinoDoc doc, Polyline region, ZRoofParams preset = null, Guid? existingId = null,
                      List<Guid> replace = null, int startEdge = 0, Guid? regionId = null, List<ZRoofDormerParams> dormers = null)
    {
        _doc = doc; _region = region;
        _regionId = regionId ?? Guid.Empty;
        _id = existingId ?? Guid.NewGuid();
        _replace = replace ?? new List<Guid>();
        // A reopened/edited roof keeps its own stored start edge; otherwise
        // the picked edge is used.
        _startEdge = preset?.StartEdge ?? startEdge;
        Title = existingId.HasValue ? "Edit Roof" : "Create Roof";
        _conduit.Title = Title;
        ZDialog.MakeFixed(this);
        // The debouncer is bound to RecomputePreview before any Refresh can trigger it.
        _debouncer.Bind(RecomputePreview);

        _unit = new ZSegment(new[] { "mm", "inch" }) { Width = CtrlW };
        _style = new DropDown { Width = CtrlW, Height = 18 };

        _pitch = new ZNumberField { MinValue = 1, MaxValue = 80, VisualMin = 15, VisualMax = 45, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        _overhang = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 60, DecimalPlaces = 0, Increment = 10, Width = CtrlW };
        _gableEndOverhang = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 12, DecimalPlaces = 0, Increment = 10, Width = CtrlW };
        // Pitch (derive from Pitch) vs Fixed (type the ridge height directly).
        _heightMode = new ZSegment(new[] { "Pitch", "Fixed" }) { Width = CtrlW };
        _fixedHeight = new ZNumberField { MinValue = 1, MaxValue = 1000000, VisualMin = 12, VisualMax = 240, DecimalPlaces = 0, Increment = 10, Width = CtrlW };
        _heightModeRow = new Panel(); _pitchRow = new Panel(); _fixedHeightRow = new Panel();
        _thickness = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 6, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        _matchMain = new ZCheckBox { Text = "Match Main" };

        _gambrelBreakFrac = new ZNumberField { MinValue = 0.05, MaxValue = 0.95, VisualMin = 0.3, VisualMax = 0.8, DecimalPlaces = 2, Increment = .05, Width = CtrlW };
        _gambrelLowerPitch = new ZNumberField { MinValue = 1, MaxValue = 89, VisualMin = 40, VisualMax = 80, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        _gambrelUpperPitch = new ZNumberField { MinValue = 1, MaxValue = 89, VisualMin = 5, VisualMax = 40, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        _mansardBreakInset = new ZNumberField { MinValue = 1, MaxValue = 100000, VisualMin = 6, VisualMax = 72, DecimalPlaces = 0, Increment = 10, Width = CtrlW };
        _mansardLowerPitch = new ZNumberField { MinValue = 1, MaxValue = 89, VisualMin = 50, VisualMax = 85, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        // The only pitch field with a starting value, and the only one whose MinValue is 0, so a
        // flat mansard top can be entered.
        _mansardUpperPitch = new ZNumberField { MinValue = 0, MaxValue = 89, VisualMin = 0, VisualMax = 40, DecimalPlaces = 1, Increment = 1, Width = CtrlW, Value = 30 };

        _flipRidge = new ZCheckBox { Text = "Flip Ridge" };
        _forcePyramid = new ZCheckBox
        {
            Text = "Force Pyramid",
            ToolTip = "Force all ridges to a single apex\npoint (pyramid hip) instead of the\nnormal ridge-line hip roof, for a\nrectangular footprint.",
        };

        _btnApply = ZDialog.Btn("Bake"); _btnCancel = ZDialog.Btn("Cancel"); _btnReset = ZDialog.Btn("Reset");

        _dormerWidth = new ZNumberField { MinValue = 1, MaxValue = 100000, VisualMin = 24, VisualMax = 120, DecimalPlaces = 0, Increment = 5, Width = CtrlW };
        _dormerHeight = new ZNumberField { MinValue = 1, MaxValue = 100000, VisualMin = 12, VisualMax = 60, DecimalPlaces = 0, Increment = 5, Width = CtrlW };
        _dormerUpOffset = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 72, DecimalPlaces = 0, Increment = 5, Width = CtrlW };
        _dormerPitch = new ZNumberField { MinValue = 0, MaxValue = 80, VisualMin = 0, VisualMax = 20, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        _dormerStyle = new DropDown { Width = CtrlW, Height = 18 };
        _dormerEditorPanel = new Panel();

        // Must run before ApplyParams and LoadLengths, because FromModel converts into whatever
        // _unit currently shows.
        _curUnit = ZDialog.DefaultUnitIndex(doc);
        _unit.SelectedIndex = _curUnit;
        // The preset path skips LoadLengths, so the length fields take the preset's model-unit
        // values converted to the display unit.
        if (preset is not null) ApplyParams(preset);
        else { LoadGlobal(); LoadLengths(_curUnit, false); }
        if (dormers is not null) _dormers.AddRange(dormers);
        // Runs after the values are loaded. It only moves slider ranges and may raise MaxValue; it
        // never lowers it.
        UpdateVisualRanges();

        // Flip Ridge starts unchecked, and a preset's StartEdge is the effective edge it was baked
        // with (CurrentParams stores EffectiveStartEdge), so a reopened roof keeps its ridge
        // direction.
        _footprintKind = ZRoofEngine.ClassifyFootprint(_region, EffectiveStartEdge(), _doc.ModelAbsoluteTolerance);
        PopulateStyleItems(_footprintKind);

        // BuildContent reads CurrentStyle to pick the topology rows. Wire comes after it so the
        // construction-time assignments fire no handlers, and RebuildForStyle then sets the field
        // enabled states.
        BuildContent();
        Wire();
        RebuildForStyle();

        _conduit.Baseline = _region;
        _conduit.BaselineColor = RegionColor();
        _conduit.SetActive(true);

        // The first preview is requested only after _suspend is cleared.
        _suspend = false; Refresh();

        // The handlers are attached only when a region object is tracked. OnClosed and
        // ShowCentered detach them either way, which has no effect when they were never attached.
        if (_regionId != Guid.Empty)
        {
            RhinoDoc.ReplaceRhinoObject += OnRegionReplaced;
            RhinoDoc.DeleteRhinoObject += OnRegionDeleted;
        }
    }

    /// <summary>Live region curve edits - takes over the new outline,
    /// remaps [_startEdge] onto it, reclassifies the footprint and re-runs
    /// the preview.</summary>
    void OnRegionReplaced(object sender, RhinoReplaceObjectEventArgs e)
    {
        // Ignores other objects. New geometry that is not a closed planar polyline with at least 4
        // points leaves the previous region in place.
        if (e.ObjectId != _regionId) return;
        var crv = e.NewRhinoObject?.Geometry as Curve;
        if (crv is null || !crv.IsClosed || !crv.IsPlanar() || !crv.TryGetPolyline(out var rect) || rect.Count < 4)
            return;

        // Remapped against the old region before _region is overwritten, since the old edge's
        // midpoint is needed.
        _startEdge = RemapStartEdge(_region, _startEdge, rect, _doc.ModelAbsoluteTolerance);
        _region = rect;
        _conduit.Baseline = _region;
        _conduit.BaselineColor = RegionColor();
        _footprintKind = ZRoofEngine.ClassifyFootprint(_region, EffectiveStartEdge(), _doc.ModelAbsoluteTolerance);

        // The style list, rows and preview are rebuilt in an AsyncInvoke callback rather than
        // inside the document event. The fields above are updated at once.
        Application.Instance.AsyncInvoke(() =>
        {
            PopulateStyleItems(_footprintKind);
            RebuildForStyle();
            Refresh();
        });
    }

    /// <summary>The tracked region's current effective color (layer or
    /// object), or orange when no region is tracked.</summary>
    Color RegionColor()
    {
        var obj = _regionId != Guid.Empty ? _doc.Objects.Find(_regionId) : null;
        return obj is null ? Color.Orange : obj.Attributes.DrawColor(_doc);
    }

    void OnRegionDeleted(object sender, RhinoObjectEventArgs e)
    {
        if (e.ObjectId != _regionId) return;
        // Queued, so an undo may already have restored the curve when this runs. The preview is
        // cleared and the warning shown only if the object is still missing.
        Application.Instance.AsyncInvoke(() =>
        {
            if (_doc.Objects.Find(_regionId) is not null) return; // an undo already restored it
            _conduit.RoofPlanes = new List<Brep>();
            _conduit.EndCaps = new List<Brep>();
            _conduit.RidgeLines = new List<Curve>();
            _conduit.HipValleyLines = new List<Curve>();
            _conduit.Warns = new List<ZWarning> { (ZWarning)"Region curve deleted - undo, or re-run zRoof." };
            _doc.Views.Redraw();
        });
    }

    /// <summary>Maps [oldIndex]'s edge to the index of whichever of
    /// [newRect]'s own edges its midpoint is now closest to - for when a
    /// region edit changes the vertex count. The same vertex count keeps
    /// the index as is.</summary>
    static int RemapStartEdge(Polyline oldRect, int oldIndex, Polyline newRect, double tol)
    {
        // Equal vertex counts keep the index, clamped into range. Otherwise the old edge's
        // midpoint is measured against each new segment: a rectangle's edge 2 becomes the index of
        // whichever edge of a new six-vertex L lies nearest that midpoint.
        var oldVerts = ZRoofEngine.EdgeVertices(oldRect, tol);
        var newVerts = ZRoofEngine.EdgeVertices(newRect, tol);
        if (newVerts.Count == 0) return 0;
        if (newVerts.Count == oldVerts.Count) return Math.Clamp(oldIndex, 0, newVerts.Count - 1);
        if (oldVerts.Count == 0) return 0;

        // Wraps negative or too-large indices into range; -1 with 4 vertices gives 3.
        int i = ((oldIndex % oldVerts.Count) + oldVerts.Count) % oldVerts.Count;
        var oldMid = (oldVerts[i] + oldVerts[(i + 1) % oldVerts.Count]) / 2;

        double best = double.MaxValue; int bestJ = 0;
        for (int j = 0; j < newVerts.Count; j++)
        {
            var seg = new Line(newVerts[j], newVerts[(j + 1) % newVerts.Count]);
            // The distance is limited to the finite segment, so a far edge whose infinite line
            // passes near the midpoint cannot win. On a tie the first, lower index is kept.
            double d = seg.DistanceTo(oldMid, true);
            if (d < best) { best = d; bestJ = j; }
        }
        return bestJ;
    }

    /// <summary>Flat layout: the Layout column (format, style, height mode
    /// and region options), the Dimensions column (topology rows +
    /// pitch/eave) and the Dormers section, stacked above the buttons.
    /// Rows are shown/hidden by rebuilding the stacks, not by binding.</summary>
    void BuildContent()
    {
        _layoutStack = new StackLayout { Padding = 10, Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
        _topologyRows = new List<Control>();
        _pitchEaveRows = new List<Control>();

        _heightModeRow = new Panel
        {
            Content = ZDialog.SegmentRow("Height Mode", _heightMode,
                "How the ridge height is determined.",
                "Pitch: derive ridge height from Pitch,\nbelow.",
                "Fixed: enter the ridge height directly."),
        };
        _matchMain.ToolTip = "T-Shape Hip only: the stem wing's ridge\nheight live-tracks main's own current\nridge height (the classic cross-gable\nlook, both ridges level) instead of\nderiving from Pitch.";

        _dimensionsStack = new StackLayout { Padding = 10, Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
        _formatRow = ZDialog.SegmentRow("Format", _unit,
            "Display unit for all length inputs;\nconverted to the model's units on use.",
            "mm: metric.", "inch: imperial.");
        _styleRow = ZDialog.DropDownRow("Style", _style,
            "Roof shape.\nRectangle footprint: all 5 styles.\nL-Shape, T-Shape, or Cross-Shape\nfootprint: Hip only.");
        _flipRidge.ToolTip = "Ridge direction is auto-picked from the\nfootprint's longest edge. Check to flip\nit to the perpendicular direction if\nthat guess wasn't what you wanted.";
        _bottomRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 16 };

        RebuildTopology();       // fills _topologyRows and _dimensionsStack's flat surface column
        RebuildPitchEave();      // fills _pitchEaveRows below it
        BuildDormersSection();
        // DynamicLayout.Add places each group on its own row, so LAYOUT, DIMENSIONS and DORMERS
        // stack vertically at a shared width.
        int colWidth = 268;

        var columns = new DynamicLayout { Spacing = new Size(0, 8) };
        columns.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = _layoutStack, Width = colWidth } });
        columns.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = _dimensionsStack, Width = colWidth } });
        columns.Add(new GroupBox { Text = "DORMERS", Content = new Panel { Content = _dormersStack, Width = colWidth } });
        columns.Add(null);

        var root = new DynamicLayout { Spacing = new Size(0, 8), Padding = 12 };
        root.Add(columns);
        root.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));
        Content = root;
    }

    /// <summary>Dormer list (scrollable table), the "Add Dormer" row and
    /// the editor for the checked dormers.</summary>
    void BuildDormersSection()
    {
        _dormerScroll = new Scrollable { Width = 248, Border = BorderType.None, ExpandContentWidth = true };
        var addRow = AddDormerRow();

        _dormerEditorStack = new StackLayout { Padding = new Padding(0, 8, 0, 0), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
        // The items are added once, in DormerStyleOrder, and that order is what the index mapping
        // in LoadDormerEditor and CurrentDormerEditorStyle relies on.
        foreach (var s in DormerStyleOrder) _dormerStyle.Items.Add(DormerStyleName(s));
        _dormerPitchRow = ZDialog.NumberFieldRow("Pitch", _dormerPitch, "Dormer's own roof pitch, degrees.\nShed only; Gable/Hip auto-align to\nthe host roof's own pitch.");
        RebuildDormerEditorRows();
        _dormerEditorPanel = new Panel { Content = _dormerEditorStack, Visible = false };

        _dormersStack = new StackLayout { Padding = 10, Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
        ZDialog.AddSpaced(_dormersStack, _dormerScroll, 8);
        ZDialog.AddSpaced(_dormersStack, addRow, 8);
        ZDialog.AddSpaced(_dormersStack, _dormerEditorPanel, 8);
        // Builds the table at once, so any dormers supplied to the constructor appear on the first
        // show.
        RefreshDormerList();
    }

    void RefreshDormerList()
    {
        // Drops checked indices that no longer exist after the list shrank, such as after the flip
        // handler clears it, so later lookups stay in range.
        _checkedDormers.RemoveWhere(i => i >= _dormers.Count);
        if (_lastCheckedDormer >= _dormers.Count) _lastCheckedDormer = -1;

        _dormerRowCells.Clear();
        _dormerCheckboxes.Clear();
        _dormerSummaryLabels.Clear();
        _dormerPropertyLabels.Clear();

        var table = new TableLayout { Spacing = new Size(0, 0) };
        table.Rows.Add(DormerHeaderRow());
        table.Rows.Add(ZTableRows.HeaderSpacerRow(DormerColumnCount, DormerScaleColumnIndex, 8));
        table.Rows.Add(ZTableRows.DividerRow(DormerColumnCount, DormerScaleColumnIndex, ZTheme.GroupBorder));
        if (_dormers.Count == 0)
        {
            table.Rows.Add(ZTableRows.EmptyStateRow(DormerColumnCount, DormerScaleColumnIndex, DormerTypeColumnIndex, "No dormers yet."));
        }
        else
        {
            for (int i = 0; i < _dormers.Count; i++)
            {
                table.Rows.Add(DormerRow(i));
                table.Rows.Add(ZTableRows.DividerRow(DormerColumnCount, DormerScaleColumnIndex, DormerHairline));
            }
        }
        table.Rows.Add(ZTableRows.FillerRow(DormerColumnCount, DormerScaleColumnIndex, null));
        _dormerScroll.Content = table;
        ApplyDormerRowSelectionColors();

        // At least one row is reserved, for the "No dormers yet." row when the list is empty: 33 +
        // 25 = 58 high.
        int visibleRows = Math.Min(Math.Max(1, _dormers.Count), DormerMaxVisibleRows);
        _dormerScroll.Height = DormerHeaderBlockH + visibleRows * DormerRowH;

        // Re-syncs the editor with whichever dormer is still last-checked after the rebuild.
        _dormerEditorPanel.Visible = _lastCheckedDormer >= 0;
        if (_lastCheckedDormer >= 0) LoadDormerEditor(_dormers[_lastCheckedDormer]);
    }

    static Panel DormerGap() => new Panel { Width = 8 };

    static Control DormerFillerCell() => new Panel();

    TableRow DormerHeaderRow()
    {
        Panel HeaderCell(string text, int width) => new Panel
        {
            Width = width,
            Content = new Label
            {
                Text = text, Width = width, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor,
                TextAlignment = TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            },
        };

        // The cell order here must match DormerRow: type, gap, property, gap, delete, gap, then a
        // stretching filler.
        return new TableRow(
            HeaderCell("DORMER TYPE", DormerTypeColW), DormerGap(),
            HeaderCell("PROPERTY", DormerPropertyColW), DormerGap(),
            HeaderCell("DEL", DormerIconBtnSize), DormerGap(),
            new TableCell(DormerFillerCell(), true));
    }

    static Eto.Drawing.Font DormerSummaryFont(bool bold) => bold ? SystemFonts.Bold(9) : SystemFonts.Default(9);

    /// <summary>
    /// Model-unit sizes are shown in the display unit, rounded to whole numbers. A 1200 mm width
    /// with inch display reads "W=47" (1200 / 25.4 ≈ 47.24). The unit handler rebuilds the list so
    /// these labels follow a unit switch.
    /// </summary>
    string DormerPropertyText(ZRoofDormerParams d) => $"W={FromModel(d.Width):0} H={FromModel(d.Height):0}";

    /// <summary>
    /// The closures capture index i. RefreshDormerList rebuilds every row after any change to the
    /// list, so a captured index always matches its row's dormer.
    /// </summary>
    TableRow DormerRow(int i)
    {
        var d = _dormers[i];
        bool isChecked = _checkedDormers.Contains(i);

        var cb = new ZCheckBox { Checked = isChecked };
        // All selection bookkeeping runs here, so label clicks only need to flip the checkbox.
        cb.CheckedChanged += (_, __) => ToggleDormerChecked(i, cb.Checked == true);
        _dormerCheckboxes[i] = cb;

        // Clicking a row's labels toggles its checkbox too.
        void ToggleBox(object sender, MouseEventArgs e)
        {
            // Setting Checked raises CheckedChanged, which calls ToggleDormerChecked; the mouse
            // event is marked handled.
            cb.Checked = !(cb.Checked == true);
            e.Handled = true;
        }

        var summary = new Label { Text = DormerStyleName(d.Style), Font = DormerSummaryFont(isChecked), VerticalAlignment = VerticalAlignment.Center };
        var typeCell = new Panel
        {
            Padding = new Padding(4, 0, 0, 0),
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { cb, summary },
            },
            Width = DormerTypeColW,
            BackgroundColor = isChecked ? ZTheme.RowSelBg : Colors.Transparent,
        };
        summary.MouseDown += ToggleBox;
        _dormerRowCells[i] = typeCell;
        _dormerSummaryLabels[i] = summary;

        var property = new Label
        {
            Text = DormerPropertyText(d), Width = DormerPropertyColW, TextColor = ZTokens.HintColor,
            TextAlignment = TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        _dormerPropertyLabels[i] = property;
        var propertyCell = new Panel { Width = DormerPropertyColW, Content = property };
        property.MouseDown += ToggleBox;

        // RemoveDormer deletes every checked dormer when this row is among them, otherwise just
        // this one.
        var delete = RowBtn(ZIcons.DrawTrash,
            _checkedDormers.Contains(i) ? "Delete the checked dormers" : "Delete this dormer",
            () => RemoveDormer(i));
        var deleteCell = new StackLayout
        {
            Orientation = Orientation.Vertical, VerticalContentAlignment = VerticalAlignment.Center,
            Items = { delete },
        };

        return new TableRow(typeCell, DormerGap(), propertyCell, DormerGap(), deleteCell, DormerGap(),
                            new TableCell(DormerFillerCell(), true));
    }

    static Eto.Drawing.Color DormerHairline => ZTheme.TableLineColor;

    /// <summary>
    /// Checking makes the dormer the editor's source. Unchecking the editor's dormer hands that
    /// role to the highest remaining checked index: with {1, 3, 4} checked, unchecking 4 loads 3.
    /// </summary>
    void ToggleDormerChecked(int i, bool on)
    {
        if (on)
        {
            _checkedDormers.Add(i);
            _lastCheckedDormer = i;
        }
        else
        {
            _checkedDormers.Remove(i);
            // If another checked dormer was the editor's source, that role is left as it is.
            if (_lastCheckedDormer == i)
                _lastCheckedDormer = _checkedDormers.Count > 0 ? _checkedDormers.Max() : -1;
        }
        ApplyDormerRowSelectionColors();
        _dormerEditorPanel.Visible = _lastCheckedDormer >= 0;
        if (_lastCheckedDormer >= 0) LoadDormerEditor(_dormers[_lastCheckedDormer]);
    }

    /// <summary>
    /// Updates backgrounds and bold fonts in place, without rebuilding the table.
    /// </summary>
    void ApplyDormerRowSelectionColors()
    {
        foreach (var (i, cell) in _dormerRowCells)
        {
            bool isChecked = _checkedDormers.Contains(i);
            cell.BackgroundColor = isChecked ? ZTheme.RowSelBg : Colors.Transparent;
            if (_dormerSummaryLabels.TryGetValue(i, out var label))
                label.Font = DormerSummaryFont(isChecked);
        }
    }

    /// <summary>
    /// Only checked rows can have changed, since SaveDormerEditor writes only to them. The range
    /// test skips indices outside the list.
    /// </summary>
    void UpdateDormerPropertyLabels(bool styleChanged = false)
    {
        foreach (int i in _checkedDormers)
        {
            if (i < 0 || i >= _dormers.Count) continue;
            var d = _dormers[i];
            if (_dormerPropertyLabels.TryGetValue(i, out var property))
                property.Text = DormerPropertyText(d);
            if (styleChanged && _dormerSummaryLabels.TryGetValue(i, out var summary))
                summary.Text = DormerStyleName(d.Style);
        }
    }

    /// <summary>Deletes dormer [i], or all checked dormers when [i] is one of them.</summary>
    void RemoveDormer(int i)
    {
        // Deleting in descending order keeps the remaining indices valid. Removing {1, 3} in
        // ascending order would take out the original 1 and then what had been 4.
        var toRemove = _checkedDormers.Contains(i) ? _checkedDormers.ToList() : new List<int> { i };
        // Selection is cleared after a delete because the remaining dormers have shifted position.
        foreach (int idx in toRemove.OrderByDescending(x => x)) _dormers.RemoveAt(idx);
        _checkedDormers.Clear();
        _lastCheckedDormer = -1;
        RefreshDormerList();
        Refresh();
    }

    static Control RowBtn(Action<Graphics, RectangleF, Eto.Drawing.Color> drawIcon, string tip, Action act)
    {
        var btn = new Drawable { Width = DormerIconBtnSize, Height = DormerIconBtnSize, ToolTip = tip };
        bool hover = false;
        btn.Paint += (_, e) =>
        {
            if (hover)
            {
                using var path = ZIcons.RoundedRectPath(new RectangleF(1f, 1f, btn.Width - 2, btn.Height - 2), 1f);
                e.Graphics.FillPath(ZTheme.HoverBg, path);
            }
            const float inset = 4f;
            // The 16-pixel glyph sits at a 4-pixel inset, so it is centred in the 24-pixel button
            // (4 + 16 + 4).
            drawIcon(e.Graphics, new RectangleF(inset, inset, DormerIconGlyphSize, DormerIconGlyphSize), ZTheme.TextOff);
        };
        btn.MouseEnter += (_, __) => { hover = true; btn.Invalidate(); };
        btn.MouseLeave += (_, __) => { hover = false; btn.Invalidate(); };
        btn.MouseDown += (_, e) => e.Handled = true;
        // The action runs on primary-button release. The press is marked handled.
        btn.MouseUp += (_, e) => { if (e.Buttons == MouseButtons.Primary) act(); };
        return btn;
    }

    Control AddDormerRow()
    {
        var label = new Label { Text = "+  Add Dormer", TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center };
        var row = new Panel { Padding = new Padding(4, 4), Content = label };
        row.MouseDown += (_, __) => AddDormerPick();
        label.MouseDown += (_, __) => AddDormerPick();
        return row;
    }

    void LoadDormerEditor(ZRoofDormerParams d)
    {
        // Suspended so that setting the fields does not run their handlers, which would save the
        // loaded values back into every checked dormer. The previous state is restored rather than
        // cleared because callers may already be suspended.
        bool wasSuspend = _suspend; _suspend = true;
        _dormerWidth.Value = FromModel(d.Width);
        _dormerHeight.Value = FromModel(d.Height);
        _dormerUpOffset.Value = FromModel(d.UpOffset);
        _dormerPitch.Value = d.Pitch;
        // An unknown style gives index -1 and no selection, which CurrentDormerEditorStyle reads
        // as Gable.
        _dormerStyle.SelectedIndex = Array.IndexOf(DormerStyleOrder, d.Style);
        _suspend = wasSuspend;
        // Called after the style is set so the Pitch row appears only for Shed.
        UpdateDormerFieldsEnabled();
    }

    void UpdateDormerFieldsEnabled() => RebuildDormerEditorRows();

    void RebuildDormerEditorRows()
    {
        _dormerEditorStack.Items.Clear();
        ZDialog.AddSpaced(_dormerEditorStack, ZDialog.DropDownRow("Style", _dormerStyle, "Gable: ridge + 2 slopes + gable-end wall.\nShed: single slope.\nHip: hipped front, no gable-end wall."), 6);
        ZDialog.AddSpaced(_dormerEditorStack, ZDialog.NumberFieldRow("Width", _dormerWidth, "Dormer width, side to side (eave to eave)."), 6);
        ZDialog.AddSpaced(_dormerEditorStack, ZDialog.NumberFieldRow("Height", _dormerHeight, "Dormer front-wall height, from the roof\nsurface to the dormer's own eave."), 6);
        ZDialog.AddSpaced(_dormerEditorStack, ZDialog.NumberFieldRow("Up Offset", _dormerUpOffset, "Slides the dormer further up the roof\nslope, past the picked point."), 6);
        // Pitch is offered only for Shed; the tooltip on this row says Gable and Hip take the host
        // roof's pitch.
        if (CurrentDormerEditorStyle() == DormerStyle.Shed)
            ZDialog.AddSpaced(_dormerEditorStack, _dormerPitchRow, 6);
    }

    DormerStyle CurrentDormerEditorStyle()
    {
        int idx = _dormerStyle.SelectedIndex;
        // An out-of-range or empty selection falls back to Gable.
        return idx < 0 || idx >= DormerStyleOrder.Length ? DormerStyle.Gable : DormerStyleOrder[idx];
    }

    /// <summary>Writes the editor's values into every checked dormer.</summary>
    void SaveDormerEditor()
    {
        // Every editor field is written to every checked dormer, not just the one that changed.
        // With two dormers checked, editing Height also copies the editor's Width, Up Offset,
        // Pitch and Style into both.
        if (_checkedDormers.Count == 0) return;
        var style = CurrentDormerEditorStyle();
        foreach (int i in _checkedDormers)
        {
            var d = _dormers[i];
            d.Width = ToModel(_dormerWidth.Value);
            d.Height = ToModel(_dormerHeight.Value);
            d.UpOffset = ToModel(_dormerUpOffset.Value);
            d.Pitch = _dormerPitch.Value;
            d.Style = style;
        }
    }

    void AddDormerPick()
    {
        if (_lastMainResult is null || _lastMainResult.RoofPlanes.Count == 0)
        {
            RhinoApp.WriteLine("zRoof: no roof surface to place a dormer on yet.");
            return;
        }
        var planes = _lastMainResult.RoofPlanes.Where(b => b is not null).ToList();

        // Hidden during the pick. Visible is restored before the result is checked, so an Esc also
        // brings the window back; Bake ignores clicks while the window is hidden.
        Visible = false;
        var gp = new GetPoint();
        gp.SetCommandPrompt("Pick a point on the roof face for the dormer (Esc to cancel)");
        var res = gp.Get();
        Visible = true;
        if (res != Rhino.Input.GetResult.Point) return;

        var pt = gp.Point();
        // A width of 1e6 makes the distance limit 2e6 model units, so the nearest face is chosen
        // from almost any pick.
        int host = ClosestPlaneIndex(planes, pt, 1e6);
        if (host < 0)
        {
            RhinoApp.WriteLine("zRoof: could not find a roof face near that point.");
            return;
        }

        // The stored centre is snapped onto the host brep. BuildOneDormer later finds the host
        // again from this point.
        var dormer = new ZRoofDormerParams { Center = planes[host].ClosestPoint(pt) };
        LoadDormerDefaults(dormer);
        _dormers.Add(dormer);
        _checkedDormers.Clear();
        // The new dormer becomes the only checked row, so the editor opens on it.
        _checkedDormers.Add(_dormers.Count - 1);
        _lastCheckedDormer = _dormers.Count - 1;
        RefreshDormerList();
        Refresh();
    }

    void LoadDormerDefaults(ZRoofDormerParams d)
    {
        // Defaults are set in display units and converted to model units: 1200 × 900 mm, or 48 ×
        // 36 inches.
        d.Width = ToModel(_curUnit == 0 ? 1200 : 48);
        d.Height = ToModel(_curUnit == 0 ? 900 : 36);
        d.UpOffset = 0;
        d.Pitch = 5;
        d.Style = DormerStyle.Gable;
    }

    /// <summary>Flips any face whose mid-domain normal points downward.</summary>
    static void EnsureUpwardNormals(Brep brep)
    {
        for (int i = 0; i < brep.Faces.Count; i++)
        {
            var face = brep.Faces[i];
            // The normal is sampled at the middle of the face's parameter domain. A face whose
            // normal there has Z exactly 0 is left unchanged.
            var n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            if (n.Z < 0) face.OrientationIsReversed = !face.OrientationIsReversed;
        }
    }

    /// <summary>Index of the plane closest to [pt], or -1 when none is within
    /// twice [widthForTolerance] (at least 1).</summary>
    static int ClosestPlaneIndex(List<Brep> planes, Point3d pt, double widthForTolerance)
    {
        int bestIdx = -1;
        double best = double.MaxValue;
        for (int i = 0; i < planes.Count; i++)
        {
            var plane = planes[i];
            if (plane is null) continue;
            double d = plane.ClosestPoint(pt).DistanceTo(pt);
            if (d < best) { best = d; bestIdx = i; }
        }
        if (bestIdx < 0) return -1;
        // Twice the width, at least 1: a 1000-unit dormer must be within 2000 of a face, and
        // widths under 0.5 still get a limit of 1. Null planes are skipped, and the first of
        // equally close planes wins.
        double maxDist = Math.Max(widthForTolerance * 2, 1);
        return best <= maxDist ? bestIdx : -1;
    }

    (Brep Solid, Curve CutOutline, int HostIndex, List<ZWarning> Warnings) BuildOneDormer(ZRoofDormerParams d, List<Brep> roofPlanes)
    {
        // The search distance scales with the dormer's width. A centre farther than twice that
        // from every face produces a warning and no solid.
        int host = ClosestPlaneIndex(roofPlanes, d.Center, d.Width);
        if (host < 0)
            return (null, null, -1, new List<ZWarning> { (ZWarning)"A dormer's host roof face no longer exists here - adjust main roof params or remove it." });
        var r = ZRoofDormerEngine.Build(d, roofPlanes[host], _doc.ModelAbsoluteTolerance);
        return (r.Solid, r.CutOutline, host, r.Warnings);
    }

    /// <summary>Tips for dormers whose cut outline leaves its host face, or
    /// overlaps another dormer's on the same face.</summary>
    List<ZWarning> CheckDormerGeometryWarnings(List<Brep> roofPlanes, List<(Curve Outline, int HostIndex)> resolved)
    {
        // Entries in resolved line up with _dormers, so the 1-based numbers in the messages follow
        // the list order.
        var warns = new List<ZWarning>();
        double tol = _doc.ModelAbsoluteTolerance;
        for (int i = 0; i < resolved.Count; i++)
        {
            var (outline, host) = resolved[i];
            if (outline is null || host < 0) continue;
            var face = FindTopSlopeFace(roofPlanes[host]);
            if (face is null) continue;

            bool inside = true;
            // Only outlines that convert to a polyline are tested for overhang; any other outline
            // counts as inside.
            if (outline.TryGetPolyline(out var poly))
            {
                // Count - 1 skips the closing point, which repeats the first.
                for (int k = 0; k < poly.Count - 1; k++)
                {
                    if (!face.ClosestPoint(poly[k], out double u, out double v) ||
                        face.IsPointOnFace(u, v) == PointFaceRelation.Exterior)
                    {
                        inside = false;
                        break;
                    }
                }
            }
            if (!inside)
                warns.Add(ZWarning.Tip($"Dormer {i + 1} overhangs its host roof face's edge - it may bake with an open or malformed cut."));

            // Each pair is compared once, since j starts after i, and only when both dormers share
            // a host.
            for (int j = i + 1; j < resolved.Count; j++)
            {
                var (other, otherHost) = resolved[j];
                if (other is null || otherHost != host) continue;
                // When the face is not planar within tolerance, the comparison falls back to the
                // world XY plane.
                var facePlane = face.TryGetPlane(out var fp, tol) ? fp : Plane.WorldXY;
                var rel = Curve.PlanarClosedCurveRelationship(outline, other, facePlane, tol);
                if (rel is RegionContainment.MutualIntersection or RegionContainment.AInsideB or RegionContainment.BInsideA)
                    warns.Add(ZWarning.Tip($"Dormers {i + 1} and {j + 1} overlap on the same roof face - the overlap will bake incorrectly."));
            }
        }
        return warns;
    }

    /// <summary>The largest upward-facing face of [host], or null.</summary>
    static BrepFace FindTopSlopeFace(Brep host)
    {
        if (host is null) return null;
        BrepFace best = null;
        double bestArea = -1;
        for (int i = 0; i < host.Faces.Count; i++)
        {
            var face = host.Faces[i];
            // A normal Z at or below 1e-6 excludes vertical and downward-facing faces, so slab
            // undersides and edge strips are never chosen.
            if (face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid).Z <= 1e-6) continue;
            // A face whose area cannot be computed counts as 0.
            double area = AreaMassProperties.Compute(face.DuplicateFace(false))?.Area ?? 0;
            if (area > bestArea) { bestArea = area; best = face; }
        }
        return best;
    }

    /// <summary>Rebuilds just [_topologyRows] (the style-specific fields,
    /// above the Pitch/Eave rows), then the Dimensions stack.</summary>
    void RebuildTopology()
    {
        _topologyRows.Clear();
        BuildExtraRows();
        RebuildDimensionsStack();
    }

    /// <summary>Flat single column cleared and repopulated from
    /// [_topologyRows] above, then [_pitchEaveRows] appended beneath.</summary>
    void RebuildDimensionsStack()
    {
        _dimensionsStack.Items.Clear();
        foreach (var row in _topologyRows) ZDialog.AddSpaced(_dimensionsStack, row, 6);
        foreach (var row in _pitchEaveRows) ZDialog.AddSpaced(_dimensionsStack, row, 6);
    }

    void RebuildPitchEave()
    {
        // New row controls are created on each call. UpdatePitchRows then picks among them for the
        // current style.
        _pitchRow = new Panel { Content = ZDialog.NumberFieldRow("Pitch", _pitch, "Roof pitch, degrees.") };
        _fixedHeightRow = new Panel { Content = ZDialog.NumberFieldRow("Height", _fixedHeight, "Fixed ridge height, model units.") };
        _overhangRow = ZDialog.NumberFieldRow("Overhang", _overhang, "Eave overhang, horizontal distance past\nthe footprint edge.");
        _endOverhangRow = ZDialog.NumberFieldRow("End Overhang", _gableEndOverhang, "Gable-end (verge/rake) overhang.");
        _thicknessRow = ZDialog.NumberFieldRow("Thickness", _thickness, "Roof-plane slab thickness, model units.\n0 = zero-thickness surface (fastest,\nno real solid).");

        UpdatePitchRows();
    }

    /// <summary>The style-dependent rows - Break Frac/Lower/Upper (Gambrel)
    /// or Break Inset/Lower/Upper (Mansard).</summary>
    void BuildExtraRows()
    {
        // Gable and Hip add no rows here.
        switch (CurrentStyle())
        {
            case RoofStyle.Gambrel:
                _topologyRows.Add(ZDialog.NumberFieldRow("Break Frac", _gambrelBreakFrac, "Fraction of the half-span where the\nslope changes."));
                _topologyRows.Add(ZDialog.NumberFieldRow("Lower Pitch", _gambrelLowerPitch, "Steep lower-slope pitch, degrees."));
                _topologyRows.Add(ZDialog.NumberFieldRow("Upper Pitch", _gambrelUpperPitch, "Shallow upper-slope pitch, degrees."));
                break;
            case RoofStyle.Mansard:
                _topologyRows.Add(ZDialog.NumberFieldRow("Break Inset", _mansardBreakInset, "Horizontal inset distance to the\nupper break rectangle."));
                _topologyRows.Add(ZDialog.NumberFieldRow("Lower Pitch", _mansardLowerPitch, "Steep lower-slope pitch, degrees."));
                _topologyRows.Add(ZDialog.NumberFieldRow("Upper Pitch", _mansardUpperPitch, "Shallow upper-slope pitch, degrees."));
                break;
        }
    }

    /// <summary>Wires change notifications.</summary>
    void Wire()
    {
        // Plain event handlers per control, hand-ordered: row rebuilds
        // first, then the single recompute pass Refresh() triggers.

        foreach (var f in new[] { _pitch, _overhang, _gableEndOverhang, _fixedHeight,
                                  _gambrelBreakFrac, _gambrelLowerPitch, _gambrelUpperPitch,
                                  _mansardBreakInset, _mansardLowerPitch, _mansardUpperPitch })
            f.ValueChanged += (_, __) => Refresh();

        // Match Main only changes the preview; no rows depend on it.
        _matchMain.CheckedChanged += (_, __) =>
        {
            if (_suspend) return;
            Refresh();
        };

        // The index is read through _validStyles, not AllStyles, because the dropdown shows only
        // the valid subset. On an L-shape, index 0 is Hip, not Gable.
        _style.SelectedIndexChanged += (_, __) =>
        {
            if (_suspend) return;
            // Picked by user - read directly off _validStyles' own entry
            // at that position.
            if (_style.SelectedIndex >= 0 && _style.SelectedIndex < _validStyles.Length)
                _pendingStyle = _validStyles[_style.SelectedIndex];
            RebuildForStyle();
            Refresh();
        };

        // Only the pitch/height rows and enabled state change - no
        // topology rebuild like a style change needs.
        _heightMode.SelectedIndexChanged += (_, __) =>
        {
            if (_suspend) return;
            UpdatePitchRows();
            UpdateFieldsEnabled(CurrentStyle());
            Refresh();
        };

        // Flipping changes EffectiveStartEdge(), so the footprint is
        // reclassified; placed dormers no longer fit and are dropped.
        _flipRidge.CheckedChanged += (_, __) =>
        {
            if (_suspend) return;
            // Flipping changes EffectiveStartEdge, so the footprint is reclassified before the
            // style list and rows are rebuilt.
            _footprintKind = ZRoofEngine.ClassifyFootprint(_region, EffectiveStartEdge(), _doc.ModelAbsoluteTolerance);
            _suspend = true; try { PopulateStyleItems(_footprintKind); } finally { _suspend = false; }
            RebuildForStyle();
            _dormers.Clear();
            _checkedDormers.Clear();
            _lastCheckedDormer = -1;
            RefreshDormerList();
            Refresh();
        };
        _forcePyramid.CheckedChanged += (_, __) => { if (_suspend) return; Refresh(); };

        _unit.SelectedIndexChanged += (_, __) =>
        {
            // Choosing the unit already shown only refreshes.
            if (_unit.SelectedIndex == _curUnit) { Refresh(); return; }
            // Values are not converted between units. Each unit keeps its own stored set, so
            // switching mm to inch saves the fields under zRoof_u0_* and loads zRoof_u1_* or
            // Defaults[1].
            SaveLengths(_curUnit); _curUnit = _unit.SelectedIndex;
            _suspend = true; LoadLengths(_curUnit); UpdateVisualRanges(); _suspend = false;
            // Dormer data stays in model units; the rebuilt list re-renders its labels in the new
            // unit.
            RefreshDormerList();
            Refresh();
        };

        foreach (var f in new[] { _dormerWidth, _dormerHeight, _dormerUpOffset, _dormerPitch })
            f.ValueChanged += (_, __) =>
            {
                if (_suspend) return;
                SaveDormerEditor();
                UpdateDormerPropertyLabels();
                Refresh();
            };

        // A style change can add or remove the Pitch row and changes the row label, so both are
        // refreshed.
        _dormerStyle.SelectedIndexChanged += (_, __) =>
        {
            if (_suspend) return;
            SaveDormerEditor();
            UpdateDormerFieldsEnabled();
            UpdateDormerPropertyLabels(styleChanged: true);
            Refresh();
        };

        // Ignores clicks while the window is hidden for a dormer pick. Settings are saved here,
        // and the bake itself runs in OnClosed.
        _btnApply.Click += (_, __) => { if (!Visible) return; _kept = true; SaveSettings(); Close(); };
        _btnCancel.Click += (_, __) => Close();
        _btnReset.Click += (_, __) =>
        {
            // Reset ignores stored settings, restoring built-in defaults for the unit, style and
            // fields. Dormers, Flip Ridge and the region are left as they are.
            _suspend = true;
            _curUnit = ZDialog.DefaultUnitIndex(_doc);
            _unit.SelectedIndex = _curUnit;
            LoadGlobal(defaultsOnly: true);
            // _pendingStyle's own natural default can land outside the
            // current footprint shape's valid subset (e.g. Gambrel on an
            // L-shape) - repair it before syncing _style's visible
            // dropdown below.
            if (_validStyles.Length != 0 && Array.IndexOf(_validStyles, _pendingStyle) < 0)
                _pendingStyle = _validStyles[0];
            int si = Array.IndexOf(_validStyles, _pendingStyle);
            if (si >= 0) _style.SelectedIndex = si;
            // Loads the length fields for the reset unit after the unit index itself has been
            // reset.
            LoadLengths(_curUnit, defaultsOnly: true);
            UpdateVisualRanges();
            _suspend = false;
            // Runs after _suspend is cleared so the rebuilt rows take effect and a preview is
            // requested.
            RebuildForStyle();
            Refresh();
        };

        KeyDown += (_, e) => { if (e.Key == Keys.Escape) e.Handled = true; };
    }

    /// <summary>
    /// Returns the remembered choice, not the dropdown index; PopulateStyleItems keeps the two in
    /// step.
    /// </summary>
    RoofStyle CurrentStyle() => _pendingStyle;

    /// <summary>Repopulates [_style]'s available choices to match the
    /// currently-classified footprint shape - the rectangle's own 4 for a
    /// Rectangle, or Hip alone for an L/T/Cross.
    /// The caller ([RebuildForStyle]) then rebuilds the dependent rows.</summary>
    void PopulateStyleItems(FootprintKind kind)
    {
        // Suspended because clearing the items and setting SelectedIndex raise the style handler,
        // which would otherwise read _pendingStyle from a half-filled list.
        bool wasSuspend = _suspend; _suspend = true;
        // Rectangles get all four styles and L, T or Cross shapes get Hip only. Any other kind
        // gets none, so the dropdown is disabled and _pendingStyle keeps its last value.
        var valid = kind switch
        {
            FootprintKind.Rectangle => AllStyles,
            FootprintKind.LShape or FootprintKind.TShape or FootprintKind.CrossShape => new[] { RoofStyle.Hip },
            _ => Array.Empty<RoofStyle>(),
        };
        _validStyles = valid;

        _style.Items.Clear();
        foreach (var s in valid) _style.Items.Add(StyleDisplayName(s, kind));
        _style.Enabled = _validStyles.Length != 0;
        if (_validStyles.Length != 0)
        {
            // Keeps the user's style when it is valid, otherwise falls back to the first. Gambrel
            // on a rectangle stays selected at index 2.
            int idx = Array.IndexOf(_validStyles, _pendingStyle);
            _style.SelectedIndex = idx < 0 ? 0 : idx;
            _pendingStyle = _validStyles[_style.SelectedIndex];
        }
        _suspend = wasSuspend;
    }

    /// <summary>
    /// Hip on a T-shape shows "T-Shape Hip"; on a rectangle it falls through to StyleNames[1],
    /// "Hip".
    /// </summary>
    static string StyleDisplayName(RoofStyle style, FootprintKind kind) => style switch
    {
        RoofStyle.Hip when kind == FootprintKind.LShape => "L-Shape Hip",
        RoofStyle.Hip when kind == FootprintKind.TShape => "T-Shape Hip",
        RoofStyle.Hip when kind == FootprintKind.CrossShape => "Cross-Shape Hip",
        _ => StyleNames[(int)style],
    };

    /// <summary>
    /// The pitch rows are updated first, then the topology rows (once BuildContent has run), then
    /// enabled states.
    /// </summary>
    void RebuildForStyle()
    {
        var style = CurrentStyle();
        UpdatePitchRows();

        // _topologyRows is null until BuildContent has run.
        if (_topologyRows is not null) RebuildTopology();

        UpdateFieldsEnabled(style);
    }

    /// <summary>Gambrel's own "Upper Pitch" disables itself while an
    /// explicit RidgeHeightOverride is in effect - a meaningless input in
    /// that state.</summary>
    void UpdateFieldsEnabled(RoofStyle style)
    {
        // Disabled only for Gambrel in Fixed mode; every other combination leaves it enabled.
        _gambrelUpperPitch.Enabled = style != RoofStyle.Gambrel || !RidgeHeightOverride;
    }

    /// <summary>Which Pitch/Eave rows this style actually uses - Gambrel and
    /// Mansard drop the flat Pitch row, Fixed Height replaces Pitch while
    /// RidgeHeightOverride is on (never on Mansard), and End Overhang only
    /// shows on Gable/Gambrel. Called both directly on a height-mode toggle
    /// and from inside [RebuildForStyle].</summary>
    void UpdatePitchRows()
    {
        var style = CurrentStyle();
        // Traces: Hip in Pitch mode gives Pitch, Overhang, Thickness. Gambrel in Fixed mode gives
        // Height, Overhang, End Overhang, Thickness. Mansard gives only Overhang and Thickness,
        // and its Height Mode row is hidden.
        bool flatPitchApplies = style is not RoofStyle.Gambrel and not RoofStyle.Mansard;
        bool heightModeApplies = style != RoofStyle.Mansard;
        bool fixedHeightApplies = heightModeApplies && RidgeHeightOverride;
        bool pitchApplies = flatPitchApplies && !fixedHeightApplies;
        bool endOverhangApplies = style is RoofStyle.Gable or RoofStyle.Gambrel;

        _pitchEaveRows.Clear();
        if (pitchApplies) _pitchEaveRows.Add(_pitchRow);
        if (fixedHeightApplies) _pitchEaveRows.Add(_fixedHeightRow);
        _pitchEaveRows.Add(_overhangRow);
        if (endOverhangApplies) _pitchEaveRows.Add(_endOverhangRow);
        _pitchEaveRows.Add(_thicknessRow);

        // The Dimensions column isn't rebuilt by anything else once laid out.
        if (_dimensionsStack is not null) RebuildDimensionsStack();
        // Hiding Height Mode does not reset it; CurrentParams still sends RidgeHeightOverride from
        // the segment's index.
        RebuildLayoutBottom(heightModeApplies);
    }

    /// <summary>Layout column: Format and Style, Height Mode where it
    /// applies, then whichever region options apply to the current style
    /// and footprint (Flip Ridge, Force Pyramid, Match Main).</summary>
    void RebuildLayoutBottom(bool heightModeApplies)
    {
        _layoutStack.Items.Clear();

        ZDialog.AddSpaced(_layoutStack, _formatRow, 6);
        ZDialog.AddSpaced(_layoutStack, _styleRow, 6);
        if (heightModeApplies) ZDialog.AddSpaced(_layoutStack, _heightModeRow, 6);

        // Rectangle Hip shows Force Pyramid, T- or Cross-shape Hip shows Match Main, and Gable or
        // Gambrel shows Flip Ridge. A hidden Flip Ridge keeps its checked state, which still feeds
        // EffectiveStartEdge.
        _bottomRow.Items.Clear();
        var style = CurrentStyle();
        if (style is RoofStyle.Gable or RoofStyle.Gambrel)
            _bottomRow.Items.Add(_flipRidge);
        if (_footprintKind is FootprintKind.Rectangle && CurrentStyle() == RoofStyle.Hip)
            _bottomRow.Items.Add(_forcePyramid);
        if (_footprintKind == FootprintKind.TShape || _footprintKind == FootprintKind.CrossShape)
        {
            if (CurrentStyle() == RoofStyle.Hip)
                _bottomRow.Items.Add(_matchMain);
        }
        ZDialog.AddSpaced(_layoutStack, _bottomRow, 6);
    }

    /// <summary>
    /// Index 0 of the Format segment is mm; anything else is inches.
    /// </summary>
    UnitSystem DisplayUnit => _unit.SelectedIndex == 0 ? UnitSystem.Millimeters : UnitSystem.Inches;
    /// <summary>
    /// Converts only when the units differ. Display inches into a mm model gives ToModel(18) = 18 ×
    /// 25.4 = 457.2.
    /// </summary>
    double ToModel(double v) => DisplayUnit == _doc.ModelUnitSystem ? v : v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem);
    double FromModel(double v) => DisplayUnit == _doc.ModelUnitSystem ? v : v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit);

    /// <summary>
    /// Lengths are converted to model units; angles and the break fraction pass through unchanged.
    /// EndCap is always true and the mansard top always uses MansardCap.Hip.
    /// </summary>
    ZRoofParams CurrentParams() => new()
    {
        Style = CurrentStyle(), StartEdge = EffectiveStartEdge(),
        Pitch = _pitch.Value, Overhang = ToModel(_overhang.Value),
        GableEndOverhang = ToModel(_gableEndOverhang.Value),
        RidgeHeightOverride = RidgeHeightOverride, FixedRidgeHeight = ToModel(_fixedHeight.Value),
        EndCap = true, ForcePyramid = _forcePyramid.Checked == true,
        GambrelBreakFraction = _gambrelBreakFrac.Value,
        GambrelLowerPitch = _gambrelLowerPitch.Value, GambrelUpperPitch = _gambrelUpperPitch.Value,
        MansardBreakInset = ToModel(_mansardBreakInset.Value),
        MansardLowerPitch = _mansardLowerPitch.Value, MansardUpperPitch = _mansardUpperPitch.Value,
        MansardUpperCap = MansardCap.Hip,
        StemHeightMode = StemHeightMode,
        Thickness = ToModel(_thickness.Value),
    };

    /// <summary>
    /// Assigns _pendingStyle without touching the dropdown; PopulateStyleItems validates it later
    /// against the footprint. The unit and Flip Ridge are not restored.
    /// </summary>
    void ApplyParams(ZRoofParams p)
    {
        _pendingStyle = p.Style;
        _pitch.Value = p.Pitch; _overhang.Value = FromModel(p.Overhang);
        _gableEndOverhang.Value = FromModel(p.GableEndOverhang);
        _heightMode.SelectedIndex = p.RidgeHeightOverride ? 1 : 0;
        _fixedHeight.Value = FromModel(p.FixedRidgeHeight);
        _gambrelBreakFrac.Value = p.GambrelBreakFraction;
        _gambrelLowerPitch.Value = p.GambrelLowerPitch; _gambrelUpperPitch.Value = p.GambrelUpperPitch;
        _mansardBreakInset.Value = FromModel(p.MansardBreakInset);
        _mansardLowerPitch.Value = p.MansardLowerPitch; _mansardUpperPitch.Value = p.MansardUpperPitch;
        _matchMain.Checked = p.StemHeightMode == StemHeightSource.MatchMain;
        _forcePyramid.Checked = p.ForcePyramid;
        _thickness.Value = FromModel(p.Thickness);
    }

    RoofResult Compute(bool applyThickness = true) => ZRoofEngine.Build(CurrentParams(), _region, _doc.ModelAbsoluteTolerance,
                                              applyThickness);

    /// <summary>
    /// Every recompute goes through the debouncer, and nothing is requested while _suspend is set.
    /// </summary>
    void Refresh() { if (!_suspend) _debouncer.Trigger(); }

    void RecomputePreview()
    {
        // Checked again because _suspend can be set between a trigger and the moment the callback
        // runs.
        if (_suspend) return;
        try
        {
            // applyThickness false (no real volume in the preview).
            var r = Compute(false);
            // Stored before the dormers are built so AddDormerPick can place onto it even if
            // dormer building fails.
            _lastMainResult = r;
            // Null entries are removed and normals fixed before the dormers are resolved, so host
            // indices refer to this filtered list. OnClosed filters the same way.
            var roofPlanes = r.RoofPlanes.Where(p => p is not null).ToList();
            foreach (var plane in roofPlanes) EnsureUpwardNormals(plane);

            var dormerSolids = new List<Brep>();
            var dormerWarns = new List<ZWarning>();
            var resolved = new List<(Curve Outline, int HostIndex)>();
            foreach (var d in _dormers)
            {
                var (solid, outline, host, warns) = BuildOneDormer(d, roofPlanes);
                if (solid is not null) dormerSolids.Add(solid);
                dormerWarns.AddRange(warns);
                resolved.Add((outline, host));
            }
            dormerWarns.AddRange(CheckDormerGeometryWarnings(roofPlanes, resolved));

            _conduit.StyleText = StyleDisplayName(CurrentStyle(), _footprintKind);
            // The pitch label is blank for Gambrel and Mansard, which use their own lower and
            // upper pitches.
            _conduit.PitchText = CurrentStyle() is RoofStyle.Gambrel or RoofStyle.Mansard
                ? "" : $"{_pitch.Value:0.#}°";
            // The engine's ridge height is in model units and is converted back for display; the
            // overhang field already holds display units.
            _conduit.HeightText = FromModel(r.RidgeHeightUsed).ToString("0.#");
            _conduit.OverhangText = _overhang.Value.ToString("0.#");
            _conduit.Warns = r.Warnings.Concat(dormerWarns).ToList();
            _conduit.RoofPlanes = roofPlanes;
            _conduit.EndCaps = r.EndCaps.Where(b => b is not null).ToList();
            _conduit.RidgeLines = r.RidgeLines.Where(c => c is not null).ToList();
            _conduit.HipValleyLines = r.HipValleyLines.Where(c => c is not null).ToList();
            _conduit.DormerSolids = dormerSolids;
            // Bake is enabled when the engine returned any roof planes, counting before nulls are
            // dropped.
            _btnApply.Enabled = r.RoofPlanes.Count > 0;
        }
        catch (Exception ex)
        {
            // Any exception clears the whole preview, shows the message as a warning and disables
            // Bake.
            _lastMainResult = null;
            _conduit.RoofPlanes = new List<Brep>(); _conduit.EndCaps = new List<Brep>();
            _conduit.RidgeLines = new List<Curve>(); _conduit.HipValleyLines = new List<Curve>();
            _conduit.DormerSolids = new List<Brep>();
            _conduit.Warns = new List<ZWarning> { (ZWarning)ex.Message };
            _btnApply.Enabled = false;
        }
        _doc.Views.Redraw();
    }

    /// <summary>
    /// Detaches the handlers and deactivates the conduit before baking, so neither acts on a
    /// closing dialog.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _debouncer.Cancel(); // else a pending preview tick outlives the conduit below
        RhinoDoc.ReplaceRhinoObject -= OnRegionReplaced;
        RhinoDoc.DeleteRhinoObject -= OnRegionDeleted;
        _conduit.SetActive(false);

        if (_kept)
        {
            // One parameter snapshot is shared by every object's attributes, and each object is
            // stamped with the roof id, parameters, region and, if present, the dormer list.
            var p = CurrentParams();
            ObjectAttributes AttrFor(int layerIdx)
            {
                var att = new ObjectAttributes { LayerIndex = layerIdx };
                ZRoofData.Stamp(att, _id, p, _region);
                ZRevitMapping.Stamp(att, "zRoof");
                if (_dormers.Count > 0) ZRoofDormerData.StampOn(att, _dormers);
                return att;
            }

            // Unlike the preview, this compute applies thickness.
            var r = Compute();
            // With no roof planes nothing is baked and nothing in _replace is deleted.
            if (r.RoofPlanes.Count > 0)
            {
                var blackFrame = Color.FromArgb(27, 23, 23);
                int rootLayer = ZLayers.EnsureToolLayer(_doc, "zRoof", blackFrame, true);
                int faceLayer = ZLayers.EnsureSubLayer(_doc, rootLayer, "Plane", ZMaterials.FrameColor);
                int capLayer = ZLayers.EnsureSubLayer(_doc, rootLayer, "EndCap", ZMaterials.FrameColor);

                var roofPlanes = r.RoofPlanes.Where(b => b is not null).ToList();
                foreach (var plane in roofPlanes) EnsureUpwardNormals(plane);

                var dormerSolids = new List<Brep>();
                // Dormers are rebuilt against the baked roof planes. One whose host cannot be
                // found is skipped without a warning.
                foreach (var d in _dormers)
                {
                    int host = ClosestPlaneIndex(roofPlanes, d.Center, d.Width);
                    if (host < 0) continue;
                    var dr = ZRoofDormerEngine.Build(d, roofPlanes[host], _doc.ModelAbsoluteTolerance);
                    if (dr.Solid is not null) dormerSolids.Add(dr.Solid);
                }

                // Deletions and additions form one undo step. The finally block closes the record
                // even if baking throws.
                uint undo = _doc.BeginUndoRecord("zRoof");
                try
                {
                    // Old objects are deleted before the new ones are added, so editing replaces
                    // the previous roof.
                    foreach (var id in _replace) _doc.Objects.Delete(id, true);

                    var ids = new List<Guid>();
                    // Each brep gets upward normals before it is added. Ids of successful adds are
                    // collected for grouping, and a failed add returns Guid.Empty and is skipped.
                    void BakeBreps(IEnumerable<Brep> breps, int layerIdx)
                    {
                        var att = AttrFor(layerIdx);
                        foreach (var brep in breps)
                        {
                            if (brep is null) continue;
                            EnsureUpwardNormals(brep);
                            var id = _doc.Objects.AddBrep(brep, att);
                            if (id != Guid.Empty) ids.Add(id);
                        }
                    }

                    // Roof planes are joined first; if joining returns null the separate breps are
                    // added as they are. Coplanar faces are merged on each result.
                    void BakeJoinedRoofPlanes(IEnumerable<Brep> breps, int layerIdx)
                    {
                        var clean = breps.Where(b => b is not null).ToList();
                        if (clean.Count == 0) return;

                        var joined = Brep.JoinBreps(clean, _doc.ModelAbsoluteTolerance);
                        if (joined is null)
                            joined = clean.ToArray();

                        var att = AttrFor(layerIdx);
                        foreach (var brep in joined)
                        {
                            if (brep is null) continue;
                            brep.MergeCoplanarFaces(_doc.ModelAbsoluteTolerance);
                            // For a T-shape footprint every joined roof brep is flipped before it
                            // is added.
                            if (_footprintKind == FootprintKind.TShape) brep.Flip();
                            var id = _doc.Objects.AddBrep(brep, att);
                            if (id != Guid.Empty) ids.Add(id);
                        }
                    }

                    BakeJoinedRoofPlanes(roofPlanes, faceLayer);
                    BakeBreps(r.EndCaps, capLayer);
                    BakeBreps(dormerSolids, faceLayer);

                    // A closed four-corner outline, repeating c[0] at its end, is added on the
                    // root layer and stamped as the fit anchor.
                    if (r.FitCorners is { Length: >= 4 })
                    {
                        var c = r.FitCorners;
                        var fitPoly = new Polyline(); fitPoly.Add(c[0]); fitPoly.Add(c[1]);
                        fitPoly.Add(c[2]); fitPoly.Add(c[3]); fitPoly.Add(c[0]);
                        var pattr = AttrFor(rootLayer);
                        ZRoofData.StampFitAnchor(pattr, c[0], c[1], c[2], c[3]);
                        var pid = _doc.Objects.AddPolyline(fitPoly, pattr);
                        if (pid != Guid.Empty) ids.Add(pid);
                    }

                    // Every baked object goes into one new group.
                    GroupAll(ids);
                }
                finally
                {
                    _doc.EndUndoRecord(undo);
                }
            }
        }

        _doc.Views.Redraw();
        base.OnClosed(e);
    }

    void GroupAll(List<Guid> ids)
    {
        // Ids are checked again against the document before grouping.
        var valid = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) is not null).ToList();
        if (valid.Count == 0) return;
        int gi = _doc.Groups.Add();
        // A negative index means the group could not be added, so nothing is grouped.
        if (gi < 0) return;
        foreach (var id in valid)
        {
            var o = _doc.Objects.Find(id);
            if (o is null) continue;
            var a = o.Attributes.Duplicate(); a.AddToGroup(gi);
            _doc.Objects.ModifyAttributes(o, a, true);
        }
    }

    /// <summary>
    /// With defaultsOnly, stored settings are ignored; Reset uses this. Only unit-free values are
    /// set here, and per-unit lengths, including the mansard break inset, come from LoadLengths.
    /// </summary>
    void LoadGlobal(bool defaultsOnly = false)
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        bool   GetB(string key, bool def)   => defaultsOnly ? def : s.GetBool(key, def);
        int    GetI(string key, int def)    => defaultsOnly ? def : s.GetInteger(key, def);
        double GetD(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);
        var     d = DefaultParams;

        // Clamped to 0..3, the StyleNames index range, so a stored 7 becomes 3.
        _pendingStyle = (RoofStyle)Math.Clamp(GetI(KeyStyle, (int)d.Style), 0, 3);
        _pitch.Value = GetD(KeyPitch, d.Pitch);
        _heightMode.SelectedIndex = GetB(KeyPrefix + "_ridgeOverride", d.RidgeHeightOverride) ? 1 : 0;
        _matchMain.Checked = GetB(KeyPrefix + "_stemMatchMain", d.StemHeightMode == StemHeightSource.MatchMain);
        _forcePyramid.Checked = GetB(KeyPrefix + "_forcePyramid", d.ForcePyramid);
        _gambrelBreakFrac.Value = GetD(KeyPrefix + "_gambrelBreakFrac", d.GambrelBreakFraction);
        _gambrelLowerPitch.Value = GetD(KeyPrefix + "_gambrelLowerPitch", d.GambrelLowerPitch);
        _gambrelUpperPitch.Value = GetD(KeyPrefix + "_gambrelUpperPitch", d.GambrelUpperPitch);
        _mansardLowerPitch.Value = GetD(KeyPrefix + "_mansardLowerPitch", d.MansardLowerPitch);
        _mansardUpperPitch.Value = GetD(KeyPrefix + "_mansardUpperPitch", d.MansardUpperPitch);
    }

    /// <summary>
    /// A default-constructed ZRoofParams that supplies the fallback for every unit-free setting.
    /// </summary>
    static readonly ZRoofParams DefaultParams = new();

    void UpdateVisualRanges()
    {
        bool mm = _unit.SelectedIndex == 0;
        // The two basis arrays below line up with this array by position. Inch bases are converted
        // for mm display by the ZDialog helpers.
        var numericFields = new[] { _overhang, _gableEndOverhang, _fixedHeight,
                                    _mansardBreakInset, _thickness };
        // View-slider basis, not stored data.
        double[] visualMaxInchBasis = { 30, 6, 120, 36, 3 };
        // Visual floor basis - value still typeable below it.
        double[] visualMinInchBasis = { 0, 0, 12, 6, 0 };

        for (int i = 0; i < numericFields.Length; i++)
        {
            double visualMax = ZDialog.VisualMaxFromInch(visualMaxInchBasis[i], mm);
            double visualMin = ZDialog.FromInch(visualMinInchBasis[i], mm);
            numericFields[i].VisualMax = visualMax;
            numericFields[i].VisualMin = visualMin;
            // MaxValue is only raised to fit the slider, never lowered.
            if (numericFields[i].MaxValue < visualMax) numericFields[i].MaxValue = visualMax;
        }

        var dormerFields = new[] { _dormerWidth, _dormerHeight, _dormerUpOffset };
        double[] dormerVisualMaxInchBasis = { 60, 30, 36 };
        double[] dormerVisualMinInchBasis = { 24, 12, 0 };

        for (int i = 0; i < dormerFields.Length; i++)
        {
            double visualMax = ZDialog.VisualMaxFromInch(dormerVisualMaxInchBasis[i], mm);
            double visualMin = ZDialog.FromInch(dormerVisualMinInchBasis[i], mm);
            dormerFields[i].VisualMax = visualMax;
            dormerFields[i].VisualMin = visualMin;
            if (dormerFields[i].MaxValue < visualMax) dormerFields[i].MaxValue = visualMax;
        }
    }

    /// <summary>
    /// Keys are built from the unit index: inch fixed height is "zRoof_u1_fixedHeight", defaulting
    /// to Defaults[1][2] = 120. The positions in Defaults line up with the five fields below.
    /// </summary>
    void LoadLengths(int unit, bool defaultsOnly = false)
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        const string k = KeyPrefix + "_u";
        double Get(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);
        var d = Defaults[unit];
        // The field values are stored as typed, in that unit's display units, with no conversion.
        string p = k + unit + "_";
        _overhang.Value = Get(p + "overhang", d[0]);
        _gableEndOverhang.Value = Get(p + "gableEndOverhang", d[1]);
        _fixedHeight.Value = Get(p + "fixedHeight", d[2]);
        _mansardBreakInset.Value = Get(p + "mansardBreakInset", d[3]);
        _thickness.Value = Get(p + "thickness", d[4]);
    }

    /// <summary>
    /// Saved on a unit switch for the unit being left, and on Bake for the current unit; the other
    /// unit's stored values are untouched.
    /// </summary>
    void SaveLengths(int unit)
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        const string k = KeyPrefix + "_u";
        string p = k + unit + "_";
        s.SetDouble(p + "overhang", _overhang.Value);
        s.SetDouble(p + "gableEndOverhang", _gableEndOverhang.Value);
        s.SetDouble(p + "fixedHeight", _fixedHeight.Value);
        s.SetDouble(p + "mansardBreakInset", _mansardBreakInset.Value);
        s.SetDouble(p + "thickness", _thickness.Value);
    }

    /// <summary>
    /// Called only from Bake, so cancelled sessions persist nothing except lengths saved by earlier
    /// unit switches.
    /// </summary>
    void SaveSettings()
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        SaveLengths(_curUnit);

        s.SetInteger(KeyStyle, (int)_pendingStyle);
        s.SetDouble(KeyPitch, _pitch.Value);
        s.SetBool(KeyPrefix + "_ridgeOverride", RidgeHeightOverride);
        s.SetBool(KeyPrefix + "_stemMatchMain", _matchMain.Checked == true);
        s.SetBool(KeyPrefix + "_forcePyramid", _forcePyramid.Checked == true);
        s.SetDouble(KeyPrefix + "_gambrelBreakFrac", _gambrelBreakFrac.Value);
        s.SetDouble(KeyPrefix + "_gambrelLowerPitch", _gambrelLowerPitch.Value);
        s.SetDouble(KeyPrefix + "_gambrelUpperPitch", _gambrelUpperPitch.Value);
        s.SetDouble(KeyPrefix + "_mansardLowerPitch", _mansardLowerPitch.Value);
        s.SetDouble(KeyPrefix + "_mansardUpperPitch", _mansardUpperPitch.Value);
    }

    public bool ShowCentered()
    {
        // When ZDialog.BringToFrontIfOpen reports an existing window, this instance undoes the
        // constructor's subscriptions and conduit, disposes itself and returns false.
        if (ZDialog.BringToFrontIfOpen(SingletonKey))
        {
            _debouncer.Cancel();
            RhinoDoc.ReplaceRhinoObject -= OnRegionReplaced;
            RhinoDoc.DeleteRhinoObject -= OnRegionDeleted;
            _conduit.SetActive(false);
            _doc.Views.Redraw();
            Dispose(); return false;
        }
        // Owned by Rhino's main window, with placement memory and singleton registration attached
        // before it is shown.
        Owner = Rhino.UI.RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(this, SingletonKey);
        ZDialog.RegisterSingleton(SingletonKey, this);
        Show();
        return true;
    }
}
