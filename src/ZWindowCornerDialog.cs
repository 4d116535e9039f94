/*
 * Drives an interactive window-along-curve tool in Rhino. The dialog collects lengths in mm or
 * inch, converts them to model units as engine parameters, and passes them to
 * ZWindowCornerEngine.Build, both for a conduit preview and for the baked geometry. Every field
 * edit, reset, unit switch and replacement of the baseline curve ends in Refresh. Unless _suspend
 * is set, Refresh triggers a debouncer bound to RecomputePreview, so a burst of edits becomes one
 * solve. The wall is hidden while the dialog is open and shown again on close. After Bake,
 * OnClosed solves again, cuts the opening, then adds, groups and saves inside one undo record;
 * Cancel only tears down the preview.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik;

/// <summary>
/// Modeless dialog for the "Create Window (Along Curve)" command. Live preview through a window
/// conduit, recomputed (debounced) on every input change and whenever the baseline curve is replaced.
/// Bake builds the window along the baseline, differences the engine's wall-cut solid from every
/// distinct wall the segments reference (replacing that wall's geometry in place), adds the frame
/// (unioned when more than one solid), glass and muntins on zWindow sub-layers, groups them and saves
/// the dialog settings.
/// </summary>
internal class ZWindowCornerDialog : Form
{
    private const string KeyPrefix = "zWindowCorner";
    /// <summary>
    /// Serves as the prefix of every stored settings name, as the singleton registration key in
    /// ShowCentered, and as the tag in log messages.
    /// </summary>
    private const string SingletonKey = "zWindowCorner";

    private readonly RhinoDoc _doc;
    private readonly Guid _wallId;
    private readonly Guid _baselineId;
    private readonly ZWindowConduit _conduit = new();
    /// <summary>
    /// Starts true so the values assigned while the constructor loads settings and builds controls
    /// do not start a solve; it is cleared only after wiring is done.
    /// </summary>
    private bool _suspend = true;
    /// <summary>
    /// Set only by the Bake button. OnClosed reads it to decide whether geometry is written, so
    /// closing the window any other way leaves the document as it was.
    /// </summary>
    private bool _kept;
    /// <summary>
    /// Index of the unit the on-screen numbers are currently in (0 = mm, 1 = inch). During a unit
    /// switch it lags behind _unit.SelectedIndex, so the old values can still be read correctly
    /// before they are converted.
    /// </summary>
    private int _curUnit;
    private readonly ZSegment _unit = new("mm", "inch") { Width = CtrlW };
    private readonly ZNumberField _windowHeight, _offset, _frameWidth, _frameDepth, _glassThickness;
    private readonly ZToggleSwitch _glassSplitEnabled;
    private readonly ZNumberField _rowHeight, _colWidth, _sashWidth, _sashDepth;
    private readonly Panel _glassSplitSlot = new(), _sashSlot = new(), _frameSlot = new(), _glassSlot = new();
    private Control _glassSplitStack = new Panel(), _sashStack = new Panel();
    private bool _glassSplitOpen = true, _sashOpen = true, _frameOpen = true, _glassOpen = true;
    private Label? _sashCaption, _glassSplitCaption;
    private Control _rowsRow = new Panel(), _colsRow = new Panel();
    private readonly Button _btnApply = ZDialog.Btn("Bake");
    private readonly Button _btnCancel = ZDialog.Btn("Cancel");
    private readonly Button _btnReset = ZDialog.Btn("Reset");
    private const int CtrlW = 150;

    private readonly ZDebouncer _debouncer = new(0.12);
    /// <summary>
    /// Latest preview solve, or null after a failure or when the baseline is missing. Bake does not
    /// read it; it solves again from the current values.
    /// </summary>
    private ZWindowCornerEngine.Result? _lastResult;

    public ZWindowCornerDialog(Guid wallId, Guid baselineId, RhinoDoc doc)
    {
        _doc = doc;
        _wallId = wallId;
        _baselineId = baselineId;

        Title = "Create Window (Along Curve)";
        ZDialog.MakeFixed(this);

        // Window height, row height and column width keep the visualMax given here.
        // UpdateVisualRanges replaces the visual range for the other six fields. Row height and
        // column width are shown with 0 decimal places.
        _windowHeight = Num(0.001, 100000, 2, visualMax: 48);
        _offset = Num(0, 10000, 2, visualMax: 4);
        _frameWidth = Num(0, 10000, 2, visualMax: 2.5);
        _frameDepth = Num(0, 10000, 2, visualMax: 4);
        _glassThickness = Num(0.001, 10000, 2, visualMax: 1);
        _glassSplitEnabled = new ZToggleSwitch();
        _rowHeight = Num(0.1, 100000, 0, visualMax: 48);
        _sashWidth = Num(0.05, 10000, 2, visualMax: 4);
        _sashDepth = Num(0.05, 10000, 2, visualMax: 4);
        _colWidth = Num(0.1, 100000, 0, visualMax: 48);

        // Order matters here. Settings are loaded before layout, events are wired after values are
        // set, and _suspend is cleared last, so the explicit OnInput below is what starts the
        // first preview.
        _debouncer.Bind(RecomputePreview);
        LoadSettings();
        BuildContent();
        UpdateVisualRanges();
        Wire();
        _conduit.Enabled = true;
        _suspend = false;
        // The wall is hidden before the first preview so the preview solids are not buried inside
        // it. Every close path calls RestoreWall.
        HideWall();
        OnInput();
    }

    private void HideWall()
    {
        // A wall id that no longer resolves is ignored, as it is in RestoreWall.
        if (_doc.Objects.FindId(_wallId) is { } o)
            _doc.Objects.Hide(o, true);
    }

    private void RestoreWall()
    {
        if (_doc.Objects.FindId(_wallId) is { } o)
            _doc.Objects.Show(o, true);
    }

    private static ZNumberField Num(double min, double max, int dec, double visualMax) =>
        new() { MinValue = min, MaxValue = max, VisualMax = visualMax, DecimalPlaces = dec, Width = CtrlW };

    private void BuildContent()
    {
        var layout = ZDialog.VStack(6, HorizontalAlignment.Left,
            ZDialog.SegmentRow("Unit", _unit, "mm or inch for every length field below."),
            ZDialog.NumberFieldRow("Window Offset", _offset, "Pushes the whole window inward\nfrom the wall face by this\ndistance (0 = flush)."),
            ZDialog.NumberFieldRow("Window Height", _windowHeight, "Opening height, measured up\nfrom the baseline curve's own Z\n(SillHeight/JambClearance both\nfixed at 0 - full-height glazing\nflush to every free end)."));
        layout.Padding = new Padding(10);

        // Fixed width for the split fields. Each section panel is 20 wider (268), so all three
        // group boxes line up.
        int colWidth = 248;
        _colsRow = ZDialog.NumberFieldRow("Column Width", _colWidth, "Target width of each glass column.\nEvery segment picks its own\ncolumn count to fit (min 1).");
        _rowsRow = ZDialog.NumberFieldRow("Row Height", _rowHeight, "Target height of each glass row.\nThe window height is divided\nevenly into rows to fit (min 1).");
        _glassSplitStack = ZDialog.VStack(6, HorizontalAlignment.Left, _colsRow, _rowsRow);
        _glassSplitStack.Width = colWidth;
        var glassSplitRow = ZDialog.SectionCollapsibleRow(90, CtrlW, "Glass Split", _glassSplitEnabled, _glassSplitSlot, _glassSplitStack, out _glassSplitCaption, _glassSplitOpen, o => _glassSplitOpen = o, showTopRule: false);
        var division = ZDialog.VStack(6, HorizontalAlignment.Left, glassSplitRow, _glassSplitSlot);
        division.Padding = new Padding(10);
        // _glassSplitCaption was only just assigned through the out parameter, so this call is the
        // one that enables or dims the split fields for the loaded toggle state. The earlier call
        // inside LoadSettings ran while the caption was still null and did nothing.
        UpdateGlassSplitEnabled();

        var framePanel = ZDialog.VStack(6, HorizontalAlignment.Left,
            ZDialog.NumberFieldRow("Frame Width", _frameWidth, "Outer frame mullion width\n(in-plane)."),
            ZDialog.NumberFieldRow("Frame Depth", _frameDepth, "Outer frame depth along the\nwall normal."));
        _sashStack = ZDialog.VStack(6, HorizontalAlignment.Left,
            ZDialog.NumberFieldRow("Sash Width", _sashWidth, "Width of the sash (glazing bead)\nframing each glass pane."),
            ZDialog.NumberFieldRow("Sash Depth", _sashDepth, "Depth of the sash (glazing bead)\nalong the wall normal. Clamped to at\nmost half the Frame Depth."));
        var glassPanel = ZDialog.VStack(6, HorizontalAlignment.Left,
            ZDialog.NumberFieldRow("Glass Thick", _glassThickness, "Glass pane thickness."));
        var framePanelBox = ZDialog.CollapsibleCaptionRow(90, CtrlW, "Frame", _frameSlot, framePanel, out _, _frameOpen, o => _frameOpen = o, showTopRule: false);
        var sashPanelBox = ZDialog.CollapsibleCaptionRow(90, CtrlW, "Sash", _sashSlot, _sashStack, out _sashCaption, _sashOpen, o => _sashOpen = o, showTopRule: true);
        var glassPanelBox = ZDialog.CollapsibleCaptionRow(90, CtrlW, "Glass", _glassSlot, glassPanel, out _, _glassOpen, o => _glassOpen = o, showTopRule: true);
        var dimensions = ZDialog.VStack(6, HorizontalAlignment.Left,
            framePanelBox, _frameSlot,
            sashPanelBox, _sashSlot,
            glassPanelBox, _glassSlot);
        dimensions.Padding = new Padding(10);

        int sectionContentWidth = colWidth + 20;
        var root = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
        root.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = layout, Width = sectionContentWidth } });
        root.Add(new GroupBox { Text = "DIVISION", Content = new Panel { Content = division, Width = sectionContentWidth } });
        root.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = dimensions, Width = sectionContentWidth } });
        root.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnCancel, _btnApply }));
        Content = root;
    }

    private void Wire()
    {
        _unit.SelectedIndexChanged += (_, _) => OnUnitChanged();
        _windowHeight.ValueChanged += (_, _) => OnInput();
        _offset.ValueChanged += (_, _) => OnInput();
        _frameWidth.ValueChanged += (_, _) => OnInput();
        _frameDepth.ValueChanged += (_, _) => OnInput();
        _glassThickness.ValueChanged += (_, _) => OnInput();
        // The enabled state of the split fields is updated before the solve is queued, so it
        // matches the toggle the engine sees.
        _glassSplitEnabled.CheckedChanged += (_, _) => { UpdateGlassSplitEnabled(); OnInput(); };
        _rowHeight.ValueChanged += (_, _) => OnInput();
        _colWidth.ValueChanged += (_, _) => OnInput();
        _sashWidth.ValueChanged += (_, _) => OnInput();
        _sashDepth.ValueChanged += (_, _) => OnInput();
        // Both buttons only set _kept and close; every document change happens in OnClosed.
        _btnApply.Click += (_, _) => { _kept = true; Close(); };
        _btnCancel.Click += (_, _) => { _kept = false; Close(); };
        // Reset ignores stored settings and also resets the unit to the document's default unit,
        // then re-solves.
        _btnReset.Click += (_, _) => { LoadSettings(defaultsOnly: true); UpdateVisualRanges(); OnInput(); };
        // Static event: it is removed in OnClosed and in the early-out path of ShowCentered,
        // otherwise it would keep this instance reachable.
        RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
    }

    private void UpdateGlassSplitEnabled()
    {
        // An indeterminate (null) toggle state counts as off.
        bool on = _glassSplitEnabled.Checked ?? false;
        if (_glassSplitCaption is not null)
            ZDialog.SetSectionEnabled(on, _glassSplitCaption, _glassSplitStack);
    }

    private void UpdateVisualRanges()
    {
        bool mm = _unit.SelectedIndex == 0;
        void Set(ZNumberField f, double maxBasisInch, double minInch)
        {
            double visualMaxDisplay = ZDialog.VisualMaxFromInch(maxBasisInch, mm);
            double visualMinDisplay = ZDialog.FromInch(minInch, mm);
            f.VisualMax = visualMaxDisplay;
            f.VisualMin = visualMinDisplay;
            // Only ever raises the hard maximum so the visual maximum stays reachable; it never
            // lowers a maximum.
            if (f.MaxValue < visualMaxDisplay) f.MaxValue = visualMaxDisplay;
        }

        Set(_offset, 2, 0);
        Set(_frameWidth, 1.25, 0);
        Set(_frameDepth, 2, 0);
        // Glass thickness is the only field here with a nonzero visual minimum, a quarter inch.
        Set(_glassThickness, 0.5, 0.25);
        Set(_sashWidth, 1.0, 0);
        Set(_sashDepth, 1.0, 0);
    }

    private void OnUnitChanged()
    {
        int next = _unit.SelectedIndex;
        // Returns early when the index did not really change. This also covers LoadSettings
        // assigning the same index it just stored in _curUnit.
        if (next == _curUnit) return;
        // Read the lengths in model units with the old unit, then write them back in the new one.
        var p = CurrentCornerParams();
        // CurrentCornerParams writes 0 for both split lengths while Glass Split is off, so they
        // are read again here. Otherwise they would not be converted, and ApplyLengths would skip
        // them.
        p.ColumnWidth = ToModel(_colWidth.Value);
        p.RowHeight = ToModel(_rowHeight.Value);
        // Switched only now: the reads above went through ToModel with the old unit, and
        // ApplyLengths writes through FromModel with the new selection.
        _curUnit = next;
        UpdateVisualRanges();
        // The sash depth written back is the clamped one. For example, a frame depth of 4 in and a
        // sash depth of 3 in come back as 101.6 mm and 50.8 mm.
        ApplyLengths(p);
        OnInput();
    }

    /// <summary>Every input change flows through here.</summary>
    private void OnInput() => Refresh();

    private void Refresh()
    {
        // All solve requests go through this check, so nothing is queued until the constructor
        // clears _suspend.
        if (_suspend) return;
        _debouncer.Trigger();
    }

    // Show unit <-> model unit.
    private double ToModel(double v)
    {
        var show = _curUnit == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
        // Example: 101.6 shown in mm in an inch model gives 101.6 × (1/25.4) = 4. When the display
        // unit equals the model unit, the value passes through unchanged.
        return show == _doc.ModelUnitSystem ? v : v * RhinoMath.UnitScale(show, _doc.ModelUnitSystem);
    }

    private double FromModel(double v)
    {
        var show = _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
        // Reads the selected index rather than _curUnit. During a unit switch that index is the
        // target unit, and _curUnit has already been set to match it.
        return show == _doc.ModelUnitSystem ? v : v * RhinoMath.UnitScale(_doc.ModelUnitSystem, show);
    }

    /// <summary>
    /// For example, 25.4 in a millimetre model.
    /// </summary>
    private double OneInchInModel() =>
        _doc.ModelUnitSystem == UnitSystem.Inches ? 1.0
        : RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem);

    /// <summary>
    /// Engine params from the current dialog values, in model units. Window.Cols/Rows stay 0;
    /// ColumnWidth/RowHeight drive the division when Glass Split is on.
    /// </summary>
    private ZWindowCornerEngine.Params CurrentCornerParams()
    {
        var winParams = new ZWindowEngine.Params
        {
            Type = WindowType.Fixed, // Type/reveal/jamb aren't used by this tool.
            FrameWidth = ToModel(_frameWidth.Value),
            FrameDepth = ToModel(_frameDepth.Value),
            SashWidth = ToModel(_sashWidth.Value),
            SashDepth = System.Math.Min(ToModel(_sashDepth.Value), ToModel(_frameDepth.Value) * 0.5),
            GlassThickness = ToModel(_glassThickness.Value),
            Rows = 0, Cols = 0,
            MinMuntinWidth = OneInchInModel() * 0.25,
            Divisions = 1, HorizontalSplit = false,
        };
        return new ZWindowCornerEngine.Params
        {
            SillHeight = 0,
            WindowHeight = ToModel(_windowHeight.Value),
            JambClearance = 0,
            WallSearchTol = WallSearchTolInModel(),
            RestrictToWallId = _wallId,
            WallCutClearance = WallCutClearanceInModel(),
            InwardOffset = ToModel(_offset.Value),
            ColumnWidth = _glassSplitEnabled.Checked == true ? ToModel(_colWidth.Value) : 0,
            RowHeight = _glassSplitEnabled.Checked == true ? ToModel(_rowHeight.Value) : 0,
            Window = winParams,
        };
    }

    private double WallSearchTolInModel()
    {
        const double sixInchesInIn = 6;
        // 6 in, e.g. 152.4 in a millimetre model.
        return _doc.ModelUnitSystem == UnitSystem.Inches
            ? sixInchesInIn
            : RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem) * sixInchesInIn;
    }

    private double WallCutClearanceInModel()
    {
        const double twoFeetInFt = 2;
        // 2 ft, e.g. 24 in an inch model or 609.6 in a millimetre model.
        return _doc.ModelUnitSystem == UnitSystem.Feet
            ? twoFeetInFt
            : RhinoMath.UnitScale(UnitSystem.Feet, _doc.ModelUnitSystem) * twoFeetInFt;
    }

    private void ApplyLengths(ZWindowCornerEngine.Params p)
    {
        _windowHeight.Value = FromModel(p.WindowHeight);
        _offset.Value = FromModel(p.InwardOffset);
        _frameWidth.Value = FromModel(p.Window.FrameWidth);
        _frameDepth.Value = FromModel(p.Window.FrameDepth);
        _glassThickness.Value = FromModel(p.Window.GlassThickness);
        // A zero split length, meaning split off, leaves the field's current value in place.
        if (p.ColumnWidth > 0) _colWidth.Value = FromModel(p.ColumnWidth);
        if (p.RowHeight > 0) _rowHeight.Value = FromModel(p.RowHeight);
        _sashWidth.Value = FromModel(p.Window.SashWidth);
        _sashDepth.Value = FromModel(p.Window.SashDepth);
    }

    /// <summary>Live geometry of a document object, or null when it no longer exists.</summary>
    private GeometryBase? LiveGeo(Guid id) => _doc.Objects.FindId(id)?.Geometry;

    /// <summary>
    /// Solves the window along the baseline without baking; warnings are echoed to the command line.
    /// Returns null when the baseline curve no longer exists.
    /// </summary>
    private ZWindowCornerEngine.Result? ComputeResult()
    {
        // The pattern fails both when the object is gone and when its geometry is no longer a
        // curve.
        if (LiveGeo(_baselineId) is not Curve baseline)
            return null;

        var p = CurrentCornerParams();
        double tol = _doc.ModelAbsoluteTolerance;
        var result = ZWindowCornerEngine.Build(baseline, _doc, p, tol);

        // Runs on every preview solve, so an unchanged warning is printed again after each edit.
        foreach (string w in result.Warnings)
            RhinoApp.WriteLine($"zWindowCorner: {w}");

        return result;
    }

    /// <summary>
    /// Conduit preview: every frame, glass and muntin solid the latest result would bake; an empty
    /// preview when the solve fails or the baseline is gone.
    /// </summary>
    private void RecomputePreview()
    {
        // A queued call returns without solving while _suspend is set.
        if (_suspend) return;
        try
        {
            _lastResult = ComputeResult();
            // A null result (baseline gone) becomes empty lists, so the conduit draws nothing. The
            // sash list is always left empty in this preview.
            _conduit.Frame = _lastResult?.AllFrame ?? new List<Brep>();
            _conduit.Sash = new List<Brep>();
            _conduit.Glass = _lastResult?.AllGlass ?? new List<Brep>();
            _conduit.Muntins = _lastResult?.AllMuntins ?? new List<Brep>();
        }
        catch (Exception ex)
        {
            // Any exception from the solve is logged and the preview is cleared, rather than being
            // raised to the UI.
            RhinoApp.WriteLine($"{SingletonKey}: preview failed - {ex.GetType().Name}: {ex.Message}");
            _lastResult = null;
            _conduit.Frame = new List<Brep>();
            _conduit.Sash = new List<Brep>();
            _conduit.Glass = new List<Brep>();
            _conduit.Muntins = new List<Brep>();
        }
        // Redraws on both the success and failure paths, so the viewport matches the conduit's
        // lists.
        _doc.Views.Redraw();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The pending preview is cancelled and the conduit disabled first, so no queued solve runs
        // during or after the bake.
        _debouncer.Cancel();
        RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
        _conduit.Enabled = false;

        if (_kept)
        {
            // One undo record around the whole bake.
            uint undoSn = _doc.BeginUndoRecord("zWindowCorner");
            try { Bake(); }
            finally { _doc.EndUndoRecord(undoSn); }
            // Shows the wall if it still has its old id (when Replace succeeded). If the wall was
            // deleted and re-added, FindId finds nothing and this does nothing.
            RestoreWall();
        }
        else
        {
            RestoreWall();
        }
        _doc.Views.Redraw();
        base.OnClosed(e);
    }

    /// <summary>
    /// Builds the window along the baseline, cuts the wall-cut solid out of every distinct wall the
    /// segments reference, then adds frame (unioned when more than one solid), glass and muntins on the
    /// zWindow sub-layers, each stamped with the Revit mapping, groups them and saves the settings.
    /// </summary>
    private void Bake()
    {
        // Bake solves again from the current field values instead of reusing the preview result.
        var curve = LiveGeo(_baselineId) as Curve;
        if (curve is null)
        {
            RhinoApp.WriteLine("zWindowCorner: baseline curve no longer exists, bake skipped.");
            return;
        }

        var p = CurrentCornerParams();
        double tol = _doc.ModelAbsoluteTolerance;
        var result = ZWindowCornerEngine.Build(curve, _doc, p, tol);

        foreach (string w in result.Warnings)
            RhinoApp.WriteLine($"zWindowCorner: {w}");

        // When nothing is produced, the walls are left uncut and the settings are not saved.
        if (result.All().Count == 0)
        {
            RhinoApp.WriteLine("zWindowCorner: no geometry produced, bake skipped.");
            return;
        }

        if (result.WallCutSolid is not null)
        {
            // Walls are deduplicated, so a wall referenced by several segments is cut only once;
            // segments without a wall (Guid.Empty) are skipped.
            foreach (var wallId in result.Segments
                .Where(s => s.WallId != Guid.Empty)
                .Select(s => s.WallId).Distinct())
            {
                CutWallOpening(wallId, result.WallCutSolid, tol);
            }
        }

        int windowsRoot = ZLayers.EnsureToolLayer(_doc, "zWindow");
        int frameLayer = ZLayers.EnsureSubLayer(_doc, windowsRoot, "Frame", ZMaterials.FrameColor);
        int glassLayer = ZLayers.EnsureSubLayer(_doc, windowsRoot, "Glass", ZMaterials.GlassColor);
        int muntinLayer = ZLayers.EnsureSubLayer(_doc, windowsRoot, "Muntins", ZMaterials.FrameColor);

        // Builds a new attribute object for each added solid, each stamped for the Revit mapping.
        ObjectAttributes AttrFor(int layerIdx)
        {
            var attr = new ObjectAttributes { LayerIndex = layerIdx };
            ZRevitMapping.Stamp(attr, "zWindow");
            return attr;
        }

        var ids = new List<Guid>();

        void AddAll(IEnumerable<Brep> breps, int layerIdx)
        {
            foreach (var b in breps)
            {
                var id = _doc.Objects.AddBrep(b, AttrFor(layerIdx));
                // Failed adds return Guid.Empty and are left out of the group.
                if (id != Guid.Empty) ids.Add(id);
            }
        }

        List<Brep> frameOutput = result.AllFrame;
        // Example: three frame solids normally union into one. If the union throws or returns
        // nothing, the separate solids are baked instead.
        if (result.AllFrame.Count > 1)
        {
            Brep[]? unions = null;
            try { unions = Brep.CreateBooleanUnion(result.AllFrame, tol); }
            catch { }
            if (unions is { Length: > 0 })
                frameOutput = new List<Brep>(unions);
        }

        AddAll(frameOutput, frameLayer);
        AddAll(result.AllGlass, glassLayer);
        AddAll(result.AllMuntins, muntinLayer);

        // Settings are saved only after a bake that reached this point.
        GroupAll(ids);
        SaveSettings();
    }

    /// <summary>
    /// Differences <paramref name="cutSolid"/> from wall <paramref name="wallId"/>'s volume and replaces
    /// the wall's geometry in place, keeping its attributes. Falls back to delete+re-add when Replace
    /// refuses; extra pieces of the difference are added as new objects.
    /// </summary>
    private void CutWallOpening(Guid wallId, Brep cutSolid, double tol)
    {
        // A wall that no longer exists is skipped silently.
        if (_doc.Objects.FindId(wallId) is not { } obj) return;
        var geo = obj.Geometry;
        // Breps are used directly, and surfaces and extrusions are converted. Any other geometry
        // type ends up null and is reported below.
        var wall =
            geo as Brep ??
            (geo as Surface)?.ToBrep() ??
            (geo as Extrusion)?.ToBrep(splitKinkyFaces: true);
        if (wall is null)
        {
            RhinoApp.WriteLine($"{SingletonKey}: wall {wallId} geometry is not a solid brep, cannot cut.");
            return;
        }

        Brep[]? diff;
        // An exception from the boolean is handled the same way as an empty result: the wall is
        // left unchanged.
        try { diff = Brep.CreateBooleanDifference(new[] { wall }, new[] { cutSolid }, tol); }
        catch { diff = null; }

        if (diff is not { Length: > 0 })
        {
            RhinoApp.WriteLine($"{SingletonKey}: wall cut failed for wall {wallId} (boolean produced no result), left unchanged.");
            return;
        }

        // Locked or hidden walls are unlocked and shown first. A cut wall therefore comes back
        // visible even though the dialog hid it.
        if (obj.IsLocked) _doc.Objects.Unlock(wallId, true);
        if (obj.IsHidden) _doc.Objects.Show(wallId, true);

        foreach (var b in diff) b.Faces.SplitKinkyFaces(tol);
        // Several difference pieces are joined where possible (two pieces that join become one);
        // if joining returns null, the raw pieces are used.
        Brep[] outputs = diff.Length > 1 ? Brep.JoinBreps(diff, tol) ?? diff : diff;

        // The attributes are copied before Replace, so the fallback re-add and any extra pieces
        // keep the wall's layer and other attributes.
        var newAttr = obj.Attributes.Duplicate();
        // The first output becomes the wall's new geometry under the same id.
        if (!_doc.Objects.Replace(wallId, outputs[0]))
        {
            RhinoApp.WriteLine($"{SingletonKey}: Objects.Replace failed on wall {wallId}, falling back to delete+re-add.");
            if (!_doc.Objects.Delete(wallId, quiet: true))
                RhinoApp.WriteLine($"{SingletonKey}: DEBUG - failed to delete wall {wallId}, it may be left behind uncut.");
            var readdId = _doc.Objects.AddBrep(outputs[0], newAttr); // Replace refused - fall back to delete+re-add.
            if (readdId == Guid.Empty)
                RhinoApp.WriteLine($"{SingletonKey}: DEBUG - failed to add the cut wall replacement for {wallId}.");
        }
        for (int i = 1; i < outputs.Length; i++)
            _doc.Objects.AddBrep(outputs[i], newAttr); // Additional split pieces are new objects.
    }

    /// <summary>
    /// One <see cref="RhinoDoc.Groups"/> group for every solid the bake produced that still exists,
    /// each member added through ModifyAttributes.
    /// </summary>
    private void GroupAll(List<Guid> ids)
    {
        // Drops ids whose objects are no longer found, and creates no group when none remain.
        var valid = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) is not null).ToList();
        if (valid.Count == 0) return;
        // A negative index means the group could not be created, and the objects are then left
        // ungrouped.
        int gid = _doc.Groups.Add();
        if (gid < 0) return;
        foreach (var id in valid)
            if (_doc.Objects.Find(id) is { } obj)
            {
                var attr = obj.Attributes.Duplicate();
                attr.AddToGroup(gid);
                // The quiet flag is set to true.
                _doc.Objects.ModifyAttributes(obj, attr, true);
            }
    }

    /// <summary>Recomputes the preview (asynchronously) when the baseline curve is replaced.</summary>
    private void OnReplaceObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        // Replacements of any other object, including the wall, are ignored.
        if (e.ObjectId != _baselineId) return;
        // The refresh is deferred to the Eto UI loop instead of running inside the document event,
        // and it still respects _suspend.
        Eto.Forms.Application.Instance.AsyncInvoke(() => Refresh());
    }

    private void LoadSettings(bool defaultsOnly = false)
    {
        // These defaults are written in inches and converted to the displayed unit. They read
        // _curUnit only when called, which is after it is set below.
        double OffsetDefault() => ZDialog.FromInch(2, _curUnit == 0);
        double HeightDefault() => ZDialog.FromInch(48, _curUnit == 0);
        double FrameWidthDefault() => ZDialog.FromInch(2.5, _curUnit == 0);
        double FrameDepthDefault() => ZDialog.FromInch(4, _curUnit == 0);
        double GlassDefault() => ZDialog.FromInch(0.5, _curUnit == 0);
        double SashDefault() => ZDialog.FromInch(1.0, _curUnit == 0);
        double RowHeightDefault() => ZDialog.FromInch(24, _curUnit == 0);
        double ColWidthDefault() => ZDialog.FromInch(24, _curUnit == 0);
        // The unit is reset to the document default because SaveSettings stores values in that
        // unit. Assigning SelectedIndex fires OnUnitChanged, which returns early because _curUnit
        // already matches.
        _curUnit = ZDialog.DefaultUnitIndex(_doc);
        _unit.SelectedIndex = _curUnit;
        // With defaultsOnly, s is null, so every field takes its default and Glass Split is off.
        var s = defaultsOnly ? null : BrabeVikPlugIn.Instance.Settings;
        _offset.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_offset", OffsetDefault()) : OffsetDefault();
        _windowHeight.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_windowHeight", HeightDefault()) : HeightDefault();
        _frameWidth.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_frameWidth", FrameWidthDefault()) : FrameWidthDefault();
        _frameDepth.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_frameDepth", FrameDepthDefault()) : FrameDepthDefault();
        _glassThickness.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_glassThickness", GlassDefault()) : GlassDefault();
        _glassSplitEnabled.Checked = !defaultsOnly && s is not null && s.GetBool($"{SingletonKey}_glassSplitEnabled", false);
        _rowHeight.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_rowHeight", RowHeightDefault()) : RowHeightDefault();
        _sashWidth.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_sashWidth", SashDefault()) : SashDefault();
        // Sash depth falls back to the same 1 in default as sash width.
        _sashDepth.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_sashDepth", SashDefault()) : SashDefault();
        _colWidth.Value = !defaultsOnly && s is not null ? s.GetDouble($"{SingletonKey}_colWidth", ColWidthDefault()) : ColWidthDefault();
        // On the first call from the constructor the caption is still null, so this does nothing;
        // BuildContent applies the state later.
        UpdateGlassSplitEnabled();
    }

    private void SaveSettings()
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        var show = _curUnit == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
        var def = ZDialog.DefaultUnitIndex(_doc) == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
        // Converts from the displayed unit to the default unit. For example, 2 shown in inches
        // with a mm default is stored as 50.8.
        double D(double v) => show == def ? v : v * RhinoMath.UnitScale(show, def);
        s.SetDouble($"{SingletonKey}_windowHeight", D(_windowHeight.Value));
        s.SetDouble($"{SingletonKey}_offset", D(_offset.Value));
        s.SetDouble($"{SingletonKey}_frameWidth", D(_frameWidth.Value));
        s.SetDouble($"{SingletonKey}_frameDepth", D(_frameDepth.Value));
        s.SetDouble($"{SingletonKey}_glassThickness", D(_glassThickness.Value));
        s.SetBool($"{SingletonKey}_glassSplitEnabled", _glassSplitEnabled.Checked == true);
        s.SetDouble($"{SingletonKey}_rowHeight", D(_rowHeight.Value));
        s.SetDouble($"{SingletonKey}_colWidth", D(_colWidth.Value));
        s.SetDouble($"{SingletonKey}_sashWidth", D(_sashWidth.Value));
        s.SetDouble($"{SingletonKey}_sashDepth", D(_sashDepth.Value));
    }

    /// <summary>
    /// Shows the dialog modeless, owned by the Rhino main window. Returns false (and disposes this
    /// instance) when a dialog of this kind is already open; that one is brought to the front instead.
    /// </summary>
    public bool ShowCentered()
    {
        // Another instance is already open, so everything the constructor started is undone here:
        // pending solve, event handler, conduit and hidden wall.
        if (ZDialog.BringToFrontIfOpen(SingletonKey))
        {
            _debouncer.Cancel();
            RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
            _conduit.Enabled = false;
            RestoreWall();
            _doc.Views.Redraw();
            Dispose();
            return false;
        }

        // The window is attached and registered as the singleton before Show, so a second call
        // finds it.
        Owner = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(this, SingletonKey);
        ZDialog.RegisterSingleton(SingletonKey, this);
        Show();
        return true;
    }
}
