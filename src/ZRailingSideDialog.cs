/*
 * Modeless Rhino dialog that collects parameters for a side-mounted railing, previews it live
 * through a display conduit, and bakes it into the document. The constructor creates the controls,
 * BuildContent lays them out, and Wire hooks their events. Each change runs UpdateEnables,
 * RebuildInfill or RebuildMount as needed to show, hide or grey rows, then calls Refresh, which
 * triggers the debouncer bound to Recompute. CurrentParams converts the displayed values to model
 * units. ZRailingSideEngine.Build turns those values and the live curves into geometry for both
 * the preview and DoBake. Length values are saved per display unit and choices and toggles once
 * globally, all in the plug-in settings.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeVik;

/// <summary>
/// Owns the preview conduit, the settings round-trip and the document event subscriptions. The
/// constructor activates the conduit and subscribes. OnClosed, or the early exit in ShowCentered
/// when another instance is open, reverses both.
/// </summary>
class ZRailingSideDialog : Form
{
    /// <summary>
    /// One name shared by window memory, the singleton registry, the undo record, the tool layer,
    /// the Revit mapping stamp and the mount-plate block prefix. The settings keys use the same
    /// text as a literal prefix.
    /// </summary>
    const string KeyPrefix = "zRailingSide";
    /// <summary>
    /// Display unit selector: index 0 is millimetres and 1 is inches, as read by DisplayUnit.
    /// </summary>
    ZSegment _unit;
    /// <summary>
    /// Index of the unit whose values are loaded in the length fields right now. The unit handler
    /// compares a new selection against it, so it can save the old unit's set before loading the
    /// new one.
    /// </summary>
    int _curUnit = 0;
    ZNumberField _plateThk, _postZ, _plateW, _plateH;
    // Frameless-glass wall clamp (Post off): body shape and plate sizes.
    ZSegment _glassClamp;
    /// <summary>
    /// Near and far plate thicknesses apply to both clamp shapes. W and H apply only to Rect, and D
    /// only to Cylinder, matching the rows RebuildMount shows for each shape.
    /// </summary>
    ZNumberField _clampThkNear, _clampThkFar, _clampW, _clampH, _clampD;
    ZCheckBox _flipN;
    ZNumberField _height;
    ProfileCtl _post;
    ZSegment _postMode;
    ZNumberField _maxSp;
    ZSegment _cornerMode;
    DropDown _system;
    ZNumberField _balGap;
    ProfileCtl _bal;
    ZSegment _horizMode;
    ZNumberField _horizGap, _horizCount, _horizTopM, _horizBotM;
    ProfileCtl _horiz;
    /// <summary>
    /// _panelPosts is a single toggle shared by Glass and Metal; CurrentParams writes it to both
    /// GlassPosts and MetalPosts.
    /// </summary>
    ZToggleSwitch _panelPosts, _mountOn;
    ZNumberField _glassThk, _glassGap, _glassClr;
    ZNumberField _metalGap, _metalClr, _metalInsetTB, _metalInsetLR;
    /// <summary>
    /// These two stacks are cleared and refilled from the prebuilt row tables below by
    /// RebuildInfill and RebuildMount. The rows are reused, so a hidden row keeps its value until
    /// it is shown again.
    /// </summary>
    StackLayout _infillStack;
    TableLayout _rowBalGap, _rowBalSec;
    TableLayout _rowHMode, _rowHGap, _rowHCount, _rowHTopM, _rowHBotM, _rowHSec;
    TableLayout _rowGThk, _rowGGap, _rowGClr;
    TableLayout _rowMGap, _rowMClr, _rowMInsetTB, _rowMInsetLR;
    TableLayout _rowGlassClamp;
    TableLayout _rowClampThkNear, _rowClampThkFar, _rowClampW, _rowClampH, _rowClampD;
    StackLayout _bracketStack;
    TableLayout _rowPlateThk, _rowPlateW, _rowPlateH;
    /// <summary>
    /// Kept so RebuildMount can relabel the width row as Plate D when the post is a Circle.
    /// </summary>
    Label _plateWLabel;
    TableLayout _topSecRow, _intermedSecRow, _dropRow, _botSecRow, _botClrRow, _cornerRow;
    TableLayout _handSecRow, _handConnRow, _handHRow, _handLatRow;
    TableLayout _handReturnRow, _handExtLenRow, _handCornerRRow;
    ZToggleSwitch _topOn, _intermedOn, _botOn, _handOn, _handExt;
    ProfileCtl _top, _intermed, _bot, _hand;
    ZNumberField _drop;
    ZCheckBox _postTop;
    ZSegment _handConn, _handReturn;
    ZNumberField _handH, _handLat;
    ZNumberField _botClr;
    ZNumberField _handExtLen, _handCornerR;
    Button _btnReset, _btnBake, _btnCancel;

    /// <summary>
    /// Width of a group box's content. Single-row tables use BoxW - 12 = 280, and toggle headers
    /// use BoxW - 20 = 272.
    /// </summary>
    const int BoxW = 292;
    /// <summary>
    /// A profile row fills InputW exactly: KindW 74 + two SizeW 58 + two 4-pixel gaps = 198.
    /// </summary>
    const int LabelW = 74, KindW = 74, SizeW = 58;
    const int InputW = 198, CtrlW = 198, DropW = 198;

    /// <summary>
    /// These indices follow both the System dropdown item order and SysMap, so
    /// SysMap[SelectedIndex] gives the infill type for the selection.
    /// </summary>
    const int SysBaluster = 0, SysCable = 1, SysGlass = 2, SysMetal = 3;
    static readonly RailingInfill[] SysMap = { RailingInfill.Balusters, RailingInfill.Horizontal, RailingInfill.Glass, RailingInfill.Metal };
    /// <summary>
    /// Indexed by the Connection segment: 0 is Standoff and 1 is Bracket. ApplyParams maps back to
    /// an index with Array.IndexOf.
    /// </summary>
    static readonly HandConnType[] ConnMap = { HandConnType.Standoff, HandConnType.Bracket };

    /// <summary>
    /// Draws the preview meshes. It is activated in the constructor, fed by Recompute and
    /// deactivated on close.
    /// </summary>
    ZRailingSideConduit _conduit = new ZRailingSideConduit();
    /// <summary>
    /// Starts true so that handlers raised while the constructor fills the controls neither rebuild
    /// layouts nor refresh. It is cleared just before the first Refresh, and set again around bulk
    /// loads in Reset and the unit switch.
    /// </summary>
    bool _suspend = true;
    /// <summary>
    /// Shared by every numeric field. It is true while keys other than Enter are being typed, and
    /// while true it holds back the live preview until Enter or focus loss commits the value.
    /// </summary>
    bool _editing = false;
    readonly RhinoDoc _doc;
    readonly List<Curve> _curves;
    readonly List<Guid> _curveIds;
    /// <summary>
    /// Stamped on every baked object. Editing keeps the existing id; a new railing gets a fresh
    /// Guid.
    /// </summary>
    readonly Guid _id;
    /// <summary>
    /// Objects deleted inside the bake's undo record before the new geometry is added.
    /// </summary>
    readonly List<Guid> _replace;
    readonly ZDebouncer _debouncer;

    /// <summary>
    /// curveIds, when given, are matched to curves by index so LiveCurves can follow edits to the
    /// source objects. A preset is expected in model units and is shown instead of the saved
    /// settings.
    /// </summary>
    public ZRailingSideDialog(RhinoDoc doc, List<Curve> curves, List<Guid> curveIds = null,
        ZRailingSideParams preset = null, Guid? existingId = null, List<Guid> replace = null)
    {
        _doc = doc;
        _curves = curves;
        // Null lists become empty ones so later Count, Contains and foreach calls need no null
        // checks.
        _curveIds = curveIds ?? new List<Guid>();
        _id = existingId ?? Guid.NewGuid();
        _replace = replace ?? new List<Guid>();
        // Passing an existing id marks the dialog as an edit, which only changes the title here;
        // _id and _replace carry the rest.
        Title = existingId != null ? "Edit Side-Mount Railing" : "Create Side-Mount Railing";
        ZDialog.MakeFixed(this);

        _unit = new ZSegment(new[] { "mm", "inch" }) { Width = InputW };
        // Argument order is min, visual max, then visual min: Num(0, 25, 6) accepts any value from
        // 0 and drags over 6..25. SetVisualBounds later overwrites these drag ranges per unit.
        _plateThk = Num(0, 25, 6);
        _postZ = Num(0, 600, 100);
        _plateW = Num(0, 200, 60);
        _plateH = Num(0, 200, 60);
        _glassClamp = new ZSegment(new[] { "Rect", "Cylinder" }) { Width = InputW };
        _clampThkNear = Num(0, 25, 6);
        _clampThkFar = Num(0, 25, 4);
        _clampW = Num(0, 100, 20);
        _clampH = Num(0, 150, 50);
        _clampD = Num(0, 100, 25);
        _flipN = new ZCheckBox { Text = "Flip In/Out", ToolTip = "Flip which side of the baseline\nthe railing extends toward." };
        _height = Num(0, 1300, 700);
        _post = new ProfileCtl();
        _postMode = new ZSegment(new[] { "Even", "Fixed" }) { Width = InputW };
        _maxSp = Num(0, 2000, 900);
        _cornerMode = new ZSegment(new[] { "Single", "Split" }) { Width = InputW };

        _system = new DropDown { Width = InputW, Height = 18 };
        _system.Items.Add("Baluster");
        _system.Items.Add("Cable");
        _system.Items.Add("Glass");
        _system.Items.Add("Metal");
        _system.SelectedIndex = SysBaluster;

        _balGap = Num(0, 150, 50);
        _bal = new ProfileCtl();
        _horizMode = new ZSegment(new[] { "Spacing", "Count" }) { Width = InputW };
        _horizGap = Num(0, 150, 50);
        // A whole-number field limited to 1..100 cables, set up directly rather than through Num
        // because it has no unit and no decimals.
        _horizCount = new ZNumberField { MinValue = 1, MaxValue = 100, VisualMin = 1, VisualMax = 10, DecimalPlaces = 0, Width = InputW };
        _horizTopM = Num(0, 150, 25);
        _horizBotM = Num(0, 150, 25);
        _horiz = new ProfileCtl();

        _panelPosts = new ZToggleSwitch();
        _mountOn = new ZToggleSwitch { Checked = true };
        _glassThk = Num(0, 25.4, 6.35);
        _glassGap = Num(0, 25, 5);
        _glassClr = Num(0, 150, 50);
        _metalGap = Num(0, 25, 5);
        _metalClr = Num(0, 150, 50);
        _metalInsetTB = Num(0, 100, 20);
        _metalInsetLR = Num(0, 100, 20);

        _topOn = new ZToggleSwitch();
        _top = new ProfileCtl();
        _intermedOn = new ZToggleSwitch();
        _intermed = new ProfileCtl();
        _drop = Num(0, 150, 25);
        _postTop = new ZCheckBox { Text = "Fitting", ToolTip = "Post-top saddle fitting bridging\nthe post up to the top rail.\nOnly meaningful when Intermediate\nRail is on (the post stops there)." };
        _botOn = new ZToggleSwitch();
        _bot = new ProfileCtl();
        _botClr = Num(0, 150, 25);

        _handOn = new ZToggleSwitch();
        _hand = new ProfileCtl();
        _handConn = new ZSegment(new[] { "Standoff", "Bracket" }) { Width = InputW };
        _handH = Num(0, 1100, 700);
        _handLat = Num(0, 150, 25);
        _handExt = new ZToggleSwitch { ToolTip = "Extend the handrail's open ends into\nan ADA-compliant level extension\n(Down/Wall/Loop return)." };
        _handReturn = new ZSegment(new[] { "Down", "Wall", "Loop" }) { Width = InputW };
        _handExtLen = Num(0, 450, 150);
        _handCornerR = Num(0, 150, 25);

        _btnReset = ZDialog.Btn("Reset");
        _btnBake = ZDialog.Btn("Bake");
        _btnCancel = ZDialog.Btn("Cancel");
        // Every Refresh goes to this debouncer, which is bound here to Recompute, so the preview
        // is only ever rebuilt through it.
        _debouncer = new ZDebouncer(0.12);
        _debouncer.Bind(() => Recompute());

        // _unit must hold the display unit before ApplyParams or LoadLengths run, because
        // FromModel reads DisplayUnit from _unit and V reads _curUnit.
        _curUnit = ZDialog.DefaultUnitIndex(doc);
        _unit.SelectedIndex = _curUnit;
        // A preset from an existing railing wins over the saved settings. Otherwise the global
        // choices and then the current unit's lengths are loaded.
        if (preset != null)
            ApplyParams(preset);
        else
        {
            LoadGlobal();
            LoadLengths(_curUnit);
        }

        // Order matters. The rows must exist before Wire hooks them, and RebuildInfill,
        // RebuildMount and UpdateEnables need both the rows and the loaded values. _suspend is
        // still true, so none of these steps starts a preview.
        BuildContent();
        Wire();
        RebuildInfill();
        RebuildMount();
        UpdateEnables();
        _conduit.SetActive(true);
        _suspend = false;
        // First preview, now that _suspend is off.
        Refresh();
        // Document events are subscribed only when at least one curve has a real object id;
        // otherwise the preview keeps using the passed curves as they are.
        if (_curveIds.Any(id => id != System.Guid.Empty))
        {
            Rhino.RhinoDoc.ReplaceRhinoObject += OnCurveReplaced;
            Rhino.RhinoDoc.DeleteRhinoObject += OnCurveDeleted;
        }
    }

    /// <summary>
    /// Every length field shares the 1,000,000 typed cap, 2 decimals, InputW width and an outside
    /// label; only the floor and the drag range differ per call.
    /// </summary>
    static ZNumberField Num(double min, double visualMax, double visualMin = 0)
    {
        return new ZNumberField
        {
            MinValue = min,
            MaxValue = 1000000,
            VisualMin = visualMin,
            VisualMax = visualMax,
            DecimalPlaces = 2,
            Width = InputW,
            LabelOutside = true
        };
    }

    /// <summary>
    /// Convenience overload that discards the label.
    /// </summary>
    static TableRow Row(string label, Control ctrl, string tip = null)
    {
        return Row(label, ctrl, out _, tip);
    }

    /// <summary>
    /// A tooltip, when given, goes on both the label and the control, so hovering either shows it.
    /// </summary>
    static TableRow Row(string label, Control ctrl, out Label lblOut, string tip = null)
    {
        var lbl = new Label { Text = label, Width = LabelW, VerticalAlignment = VerticalAlignment.Center };
        if (tip != null)
            lbl.ToolTip = ctrl.ToolTip = tip;
        lblOut = lbl;
        return new TableRow(lbl, ctrl);
    }

    /// <summary>
    /// Wraps a single row in its own 280-wide table. The row can then be added to or removed from a
    /// StackLayout by itself, and SetRowEnabled reaches it through Rows[0].
    /// </summary>
    static TableLayout RowTable(TableRow row) => new TableLayout
    {
        Spacing = new Size(4, 0),
        Width = BoxW - 12,
        Rows = { row }
    };

    /// <summary>
    /// Header line with an accent tick, an upper-cased title and a toggle at the right end. Unlike
    /// CollapsibleRow it hides nothing.
    /// </summary>
    static Control ToggleRow(string label, ZToggleSwitch toggle, string tip = null)
    {
        var tick = new Panel
        {
            Width = 3,
            Height = (int)Math.Ceiling(ZDialog.SubHeaderFont.LineHeight),
            BackgroundColor = ZDialog.SubHeaderTick
        };
        var title = new Label { Text = label.ToUpperInvariant(), Font = ZDialog.SubHeaderFont,
            TextColor = ZDialog.SubHeaderTextColor };
        if (tip != null)
            title.ToolTip = toggle.ToolTip = tip;
        var titleRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { tick, title }
        };
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Width = BoxW - 20,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new StackLayoutItem(titleRow, true),
                toggle
            }
        };
    }

    /// <summary>
    /// Sets Enabled on every cell's control, the label included. Section rows hold a ProfileCtl
    /// layout, so UpdateEnables handles them with SetLabelEnabled plus ProfileCtl.SetEnabled
    /// instead, which keeps B under the Circle rule.
    /// </summary>
    static void SetRowEnabled(TableRow row, bool on)
    {
        foreach (var cell in row.Cells)
        {
            switch (cell.Control)
            {
                case ZNumberField h: h.Enabled = on; break;
                case ZSegment s: s.Enabled = on; break;
                case ZRangeSlider r: r.Enabled = on; break;
                case Control c: c.Enabled = on; break;
            }
        }
    }
    /// <summary>
    /// A table with no rows is left alone.
    /// </summary>
    static void SetRowEnabled(TableLayout rowTable, bool on)
    {
        if (rowTable.Rows.Count > 0)
            SetRowEnabled(rowTable.Rows[0], on);
    }
    /// <summary>
    /// Touches only the first cell, which Row always fills with the label.
    /// </summary>
    static void SetLabelEnabled(TableRow row, bool on)
    {
        if (row.Cells.Count > 0 && row.Cells[0].Control is Control l)
            l.Enabled = on;
    }
    static void SetLabelEnabled(TableLayout rowTable, bool on)
    {
        if (rowTable.Rows.Count > 0)
            SetLabelEnabled(rowTable.Rows[0], on);
    }

    /// <summary>
    /// Builds a multi-row table at the same 280 width as RowTable, with 2 pixels between rows.
    /// </summary>
    static TableLayout TableNP(params TableRow[] rows)
    {
        var table = new TableLayout { Spacing = new Size(4, 2), Width = BoxW - 12 };
        foreach (var r in rows)
            table.Rows.Add(r);
        return table;
    }

    /// <summary>
    /// Puts a 6-pixel spacer between consecutive items, with none before the first, inside a
    /// 10-pixel padded box.
    /// </summary>
    static GroupBox GBox(string title, params Control[] items)
    {
        var stack = new StackLayout
        {
            Padding = new Padding(10),
            Spacing = 0,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0)
                stack.Items.Add(new Panel { Height = 6 });
            stack.Items.Add(items[i]);
        }
        return new GroupBox { Text = title, Content = stack };
    }

    /// Collapsible section: clicking the heading shows or hides the section's content in `slot`;
    /// the optional toggle sits at the right of the heading.
    static Control CollapsibleRow(string label, ZToggleSwitch toggle, Panel slot, Control content,
        bool startOpen = true, string tip = null, bool subLevel = false, bool showTopRule = true)
    {
        // The pip shows the open or closed state and is flipped on every click.
        var pip = new ZDialog.TickPip(startOpen, subLevel);
        var title = new Label
        {
            Text = label.ToUpperInvariant(),
            Font = subLevel ? ZDialog.SubHeaderFontLight : ZDialog.SubHeaderFont,
            TextColor = ZDialog.SubHeaderTextColor
        };
        if (tip != null)
        {
            title.ToolTip = tip;
            if (toggle != null) toggle.ToolTip = tip;
        }
        var titleRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { pip, title }
        };
        // Only the pip and title are clickable. The toggle is added beside this panel, not inside
        // it, so flipping the toggle does not collapse the section.
        var clickable = new Panel { Content = titleRow, Cursor = Cursors.Pointer };

        var headerInner = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { new StackLayoutItem(clickable, true) }
        };
        if (toggle != null)
            headerInner.Items.Add(toggle);

        var capStack = new StackLayout
        {
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // A thin rule above the heading separates it from the previous section.
        if (showTopRule)
            capStack.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
        capStack.Items.Add(headerInner);
        var capClick = new Panel { Content = capStack };

        // The slot is a panel the caller places right below the heading. Open means the slot holds
        // the content and closed means it is empty, so the content's controls and values survive
        // while hidden.
        slot.Content = startOpen ? content : null;
        clickable.MouseDown += (_, e) =>
        {
            // Clicks with any button other than the primary one are ignored.
            if (e.Buttons != MouseButtons.Primary)
                return;
            // The new state is the opposite of the current one, read from whether the slot is
            // empty.
            var open = slot.Content == null;
            slot.Content = open ? content : null;
            pip.SetOpen(open);
            e.Handled = true;
            // Re-apply the theme to the newly shown content.
            if (open && capClick.ParentWindow != null)
                ZTheme.RefreshLate(capClick.ParentWindow);
        };

        // Fixed to the same 280 width as the row tables so the headings line up with them.
        capClick.Width = BoxW - 12;
        return capClick;
    }

    void BuildContent()
    {
        // ---- General -------------------------------------------------------
        var rowUnit = Row("Format", _unit, "Unit for all length inputs; converted to\nthe model's units on use.");
        var rowSys = Row("System", _system, "Infill system: Baluster / Cable / Glass /\nMetal.");
        var rowHeight = Row("Height", _height, "Total railing height (post top = top-rail\ntop).");
        var rowPostZ = Row("Below Slab", _postZ, "How far the railing drops below the picked\nfloor-slab curve to reach the bracket/mount:\nthe post (or frameless glass panel) extends\ndown by this amount. Never affects Height or\nanything built above the curve.");
        // General rows are stacked with 6-pixel gaps; Flip sits below them as a separate box item.
        var genStack = ZDialog.VStack(6, HorizontalAlignment.Left,
            RowTable(rowUnit),
            RowTable(rowSys),
            RowTable(rowHeight),
            RowTable(rowPostZ));

        var grpGeneral = GBox("GENERAL",
            genStack,
            _flipN);

        // ---- Division ------------------------------------------------------
        _rowGlassClamp = RowTable(Row("Clamp", _glassClamp, "Frameless (Post off) glass clamp body shape:\nflat-sided Rect, or a rounded Cylinder. Grips\nthe glass on one side, mounts flush to the\nwall on the other."));
        _rowClampThkNear = RowTable(Row("Clamp TN", _clampThkNear, "Near (wall-side) clamp plate stock\nthickness: the load-bearing plate bridging\nthe standoff to the glass."));
        _rowClampThkFar = RowTable(Row("Clamp TF", _clampThkFar, "Far (glass-retainer) clamp plate stock\nthickness: the thin plate straddling the\nglass's far side."));
        _rowClampW = RowTable(Row("Clamp W", _clampW, "Rect clamp body width, along the curve."));
        _rowClampH = RowTable(Row("Clamp H", _clampH, "Rect clamp overall height."));
        _rowClampD = RowTable(Row("Clamp D", _clampD, "Cylinder clamp disc diameter, independent of\nRect's Clamp W/H."));

        _rowPlateThk = RowTable(Row("Plate Thk", _plateThk, "Mount plate stock thickness. The railing's\noutward offset is derived from this plus the\npost's own thickness (plate flush on the\nfascia, post flush on the plate), not entered\ndirectly."));
        _rowPlateW = RowTable(Row("Plate W", _plateW, out _plateWLabel, "Mount plate width, along the curve (or\nflange diameter for a round post)."));
        _rowPlateH = RowTable(Row("Plate H", _plateH, "Mount plate height, vertical."));
        // Starts empty and is filled by RebuildMount with either plate or clamp rows.
        _bracketStack = new StackLayout
        {
            Spacing = 0,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };

        // Infill rows for every system are built up front. RebuildInfill only chooses which of
        // them sit in _infillStack.
        _rowBalGap = RowTable(Row("Gap", _balGap, "Max clear gap between balusters; each span\nis evenly divided to keep the gap under this.\n4\" sphere rule."));
        _rowBalSec = RowTable(Row("Section", _bal.Row, "Baluster cross section."));

        _rowHMode = RowTable(Row("Mode", _horizMode, "Spacing: auto count so the vertical gap\nstays under Gap.\nCount: an exact number of cables, evenly\nstacked."));
        _rowHGap = RowTable(Row("Gap", _horizGap, "Max vertical clear gap between cables\n(Spacing mode). 4\" sphere rule."));
        _rowHCount = RowTable(Row("Count", _horizCount, "Exact number of cables (Count mode)."));
        _rowHTopM = RowTable(Row("Top mgn", _horizTopM, "Inset of the top-most cable below the zone\ntop (top rail underside / post top)."));
        _rowHBotM = RowTable(Row("Bot mgn", _horizBotM, "Inset of the bottom-most cable above the\nzone bottom (bottom rail top / floor)."));
        _rowHSec = RowTable(Row("Section", _horiz.Row, "Cable cross section (usually round)."));

        _rowGThk = RowTable(Row("Thick", _glassThk, "Glass panel thickness (swept along the\ncurve)."));
        _rowGGap = RowTable(Row("Gap", _glassGap, "Mounting gap between the glass edge and\neach post face."));
        _rowGClr = RowTable(Row("Clear", _glassClr, "Glass bottom edge height above the floor."));

        _rowMGap = RowTable(Row("Gap", _metalGap, "Mounting gap between the metal panel edge\nand each post face."));
        _rowMInsetTB = RowTable(Row("Inset T/B", _metalInsetTB, "Metal panel inward offset from its top and\nbottom edges."));
        _rowMInsetLR = RowTable(Row("Inset L/R", _metalInsetLR, "Metal panel inward offset from its left and\nright edges."));
        _rowMClr = RowTable(Row("Clear", _metalClr, "Metal panel bottom edge height above the\nfloor."));

        _infillStack = new StackLayout
        {
            Spacing = 0,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };

        // _infillStack (infill parameters) is visible by default — its heading only collapses it.
        var infillDivider = new Panel();

        // _bracketStack (mount parameters) is visible by default — its heading only collapses it.
        var bracketDivider = new Panel();

        // Each CollapsibleRow gets an empty Panel as its slot, and the same panel is added to the
        // box right after the heading, so that is where the section's content appears.
        var frameSlot = new Panel();
        var frameToggle = _panelPosts;

        _cornerRow = RowTable(Row("Corner", _cornerMode, "Single: one shared post at the corner.\nSplit: no post at the corner; two posts\noffset 10\" along each leg instead."));
        var postTabStack = ZDialog.VStack(6, HorizontalAlignment.Left,
            RowTable(Row("Section", _post.Row, "Post cross section: Circle diameter, or\nRect (along x across).")),
            _cornerRow,
            RowTable(Row("Distribution", _postMode, "Even: equalize post spacing up to Spacing\nper leg.\nFixed: exact Spacing interval, remainder at\nthe end.")),
            RowTable(Row("Spacing", _maxSp, "Post spacing (Even = max span, Fixed =\nexact interval); corners/ends always carry\na post.")));
        var postContentStack = ZDialog.VStack(6, HorizontalAlignment.Left,
            postTabStack, _postTop);

        // Post is the first section in the box, so it is the only one built without a top rule.
        // Its heading toggle is _panelPosts.
        var grpDivision = GBox("DIVISION",
            CollapsibleRow("Post", frameToggle, frameSlot, postContentStack, true,
                "Framed vs frameless post: only\nmeaningful/enabled in Glass/Metal.", false, false),
            frameSlot,
            CollapsibleRow("Infill", null, infillDivider, _infillStack, true, null, false, true),
            infillDivider,
            CollapsibleRow("Mount Plate", _mountOn, bracketDivider, _bracketStack, true,
                "Generate the mount-plate/clamp\nhardware geometry. Off: no plate/\nclamp is built, but the post or\nglass still sits at the same offset\nas if it were there.", false, true),
            bracketDivider);

        // ---- Rail ----------------------------------------------------------
        var topSlot = new Panel();
        _topSecRow = RowTable(Row("Section", _top.Row, "Top rail cross section (its top face = total\nHeight)."));

        var intermedSlot = new Panel();
        _intermedSecRow = RowTable(Row("Section", _intermed.Row, "Intermediate rail cross section (independent\nof the top rail)."));
        _dropRow = RowTable(Row("Drop", _drop, "How far the intermediate rail sits below the\ntop rail (the post stops here)."));
        // Intermediate content groups its section with Drop, so both collapse together and both
        // follow intermedOn in UpdateEnables.
        var intermedContent = ZDialog.VStack(6, HorizontalAlignment.Left, _intermedSecRow, _dropRow);

        var botSlot = new Panel();
        _botSecRow = RowTable(Row("Section", _bot.Row, "Bottom rail cross section."));
        _botClrRow = RowTable(Row("Clear", _botClr, "Bottom rail bottom-face height off the\nfloor."));
        var botContent = ZDialog.VStack(6, HorizontalAlignment.Left, _botSecRow, _botClrRow);

        var handSlot = new Panel();
        _handSecRow = RowTable(Row("Section", _hand.Row, "Handrail cross section (usually round)."));
        _handConnRow = RowTable(Row("Connection", _handConn, "Handrail connector block:\nBar / Standoff / Bracket."));
        _handHRow = RowTable(Row("Height", _handH, "Handrail mounting height (independent of\ntotal Height)."));
        _handLatRow = RowTable(Row("Lateral", _handLat, "Handrail horizontal projection off the\ncenterline."));
        var handContent = ZDialog.VStack(6, HorizontalAlignment.Left,
            _handSecRow, _handConnRow, _handHRow, _handLatRow);

        _handReturnRow = RowTable(Row("Return", _handReturn, "End return after the extension:\nDown / Wall / Loop."));
        _handExtLenRow = RowTable(Row("Ext", _handExtLen, "Level extension length at each open end\n(ADA top = 12\")."));
        _handCornerRRow = RowTable(Row("Corner R", _handCornerR, "Fillet radius at the return's turns and any\nsharp path kink."));
        var handExtContent = ZDialog.VStack(6, HorizontalAlignment.Left,
            _handReturnRow, _handExtLenRow, _handCornerRRow);

        // Sub-heading whose toggle is _handExt; UpdateEnables enables it only while the handrail
        // is on.
        var handExtSection = ZDialog.SubHeaderRow("ADA Extension", BoxW - 12, _handExt, true);

        // A sub-level "ADA Extension" heading separates the basic handrail params from the
        // extension sub-section below it.
        var handContentFull = ZDialog.VStack(6, HorizontalAlignment.Left,
            handContent, handExtSection, handExtContent);

        // Rail sections follow the same pattern as Division: heading, then its slot panel. Only
        // Top Rail is built without a top rule.
        var grpRail = GBox("RAIL",
            CollapsibleRow("Top Rail", _topOn, topSlot, _topSecRow, true, "Generate the top rail.", false, false),
            topSlot,
            CollapsibleRow("Intermediate Rail", _intermedOn, intermedSlot, intermedContent, true,
                "Generate an independently-toggled\nrail sitting below the top rail (only\navailable when Top Rail is on).", false, true),
            intermedSlot,
            CollapsibleRow("Bottom Rail", _botOn, botSlot, botContent, true, "Generate the bottom rail. Forced OFF\nfor a frameless glass wall.", false, true),
            botSlot,
            CollapsibleRow("Handrail", _handOn, handSlot, handContentFull, true,
                "Generate an independent ADA-style\nhandrail, separate from the top rail.", false, true),
            handSlot);

        // ---- Two-column layout: General + Division (left) | Rail (right) ---
        var leftCol = new DynamicLayout { Spacing = new Size(0, 8) };
        // The trailing null after the groups takes up spare height, so the boxes stay packed at
        // the top of each column.
        leftCol.Add(grpGeneral);
        leftCol.Add(grpDivision);
        leftCol.Add(null);

        var rightCol = new DynamicLayout { Spacing = new Size(0, 8) };
        rightCol.Add(grpRail);
        rightCol.Add(null);

        var columnsRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Top,
            Items = { new StackLayoutItem(leftCol), new StackLayoutItem(rightCol) }
        };

        var dlgContent = new DynamicLayout
        {
            Spacing = new Size(0, 8),
            Padding = new Padding(12),
        };
        dlgContent.Add(columnsRow);
        // Reset sits on the left; Bake and Cancel sit on the right.
        dlgContent.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnBake, _btnCancel }));
        Content = dlgContent;

        // Window placement is remembered under KeyPrefix.
        ZWindowMemory.Attach(this, KeyPrefix);
    }

    void Wire()
    {
        // The list also takes the profile A/B fields, so section sizes get the same Enter and
        // focus-loss behaviour as the plain lengths.
        var allNumerics = new List<ZNumberField>
        {
            _plateThk, _postZ, _plateW, _plateH,
            _clampThkNear, _clampThkFar, _clampW, _clampH, _clampD,
            _height, _maxSp, _balGap, _horizGap, _horizCount, _horizTopM, _horizBotM,
            _glassThk, _glassGap, _glassClr, _metalGap, _metalClr, _metalInsetTB, _metalInsetLR,
            _drop, _botClr, _handH, _handLat, _handExtLen, _handCornerR
        };
        allNumerics.AddRange(_post.Steppers);
        allNumerics.AddRange(_bal.Steppers);
        allNumerics.AddRange(_horiz.Steppers);
        allNumerics.AddRange(_top.Steppers);
        allNumerics.AddRange(_bot.Steppers);
        allNumerics.AddRange(_hand.Steppers);
        allNumerics.AddRange(_intermed.Steppers);
        foreach (var h in allNumerics)
        {
            // Typing holds the preview until Enter or focus loss commits the value.
            h.KeyDown += (_, e) =>
            {
                // Enter ends typing, consumes the key and previews the committed value at once.
                if (e.Key == Keys.Enter)
                {
                    _editing = false;
                    e.Handled = true;
                    Refresh();
                }
                else
                {
                    // Any other key marks typing in progress; ValueChanged then skips Refresh
                    // until a commit.
                    _editing = true;
                }
            };
            // Focus loss commits only if typing was in progress, so tabbing through untouched
            // fields does not start a preview.
            h.LostFocus += (_, _) =>
            {
                if (!_editing)
                    return;
                _editing = false;
                Refresh();
            };
            // Live preview on every value change outside of typing (debounced).
            h.ValueChanged += (_, _) => { if (!_editing) Refresh(); };
        }

        // Every handler below does nothing while _suspend is set. Bulk loads in Reset and the unit
        // switch therefore do not rebuild layouts or preview once per field.
        _flipN.CheckedChanged += (_, _) => { if (!_suspend) Refresh(); };
        // Posts on or off changes which infill rows appear (the Clear row) and which mount rows
        // appear (plate or clamp), and also changes the bottom-rail and corner rules.
        _panelPosts.CheckedChanged += (_, _) =>
        {
            if (_suspend) return;
            RebuildInfill();
            RebuildMount();
            UpdateEnables();
            Refresh();
        };
        // The mount toggle only greys the plate or clamp rows; the layout does not change.
        _mountOn.CheckedChanged += (_, _) =>
        {
            if (_suspend) return;
            UpdateEnables();
            Refresh();
        };
        // Swaps the Rect W/H rows for the Cylinder D row.
        _glassClamp.SelectedIndexChanged += (_, _) =>
        {
            if (_suspend) return;
            RebuildMount();
            Refresh();
        };

        _postMode.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
        _cornerMode.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
        // Swaps the Gap row for the Count row when the Cable mode changes.
        _horizMode.SelectedIndexChanged += (_, _) => { if (_suspend) return; RebuildInfill(); Refresh(); };
        _system.SelectedIndexChanged += (_, _) =>
        {
            if (_suspend) return;
            RebuildInfill();
            RebuildMount();
            UpdateEnables();
            Refresh();
        };
        // A Circle post relabels the plate width as Plate D and drops the height row.
        _post.Kind.SelectedIndexChanged += (_, _) => { if (_suspend) return; RebuildMount(); Refresh(); };
        foreach (var p in new[] { _bal, _horiz, _top, _bot, _hand, _intermed })
            p.Kind.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };

        _handConn.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
        _handReturn.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };

        foreach (var t in new[] { _topOn, _intermedOn, _botOn, _handOn, _handExt })
            t.CheckedChanged += (_, _) => { if (_suspend) return; UpdateEnables(); Refresh(); };
        _postTop.CheckedChanged += (_, _) => { if (_suspend) return; UpdateEnables(); Refresh(); };

        // Switching units does not convert numbers. The old unit's values are saved under its own
        // keys and the new unit's saved set, or its defaults, is loaded. For example, going from
        // mm to inch with Height 1067 stores zRailingSide_u0_height = 1067 and then loads u1's
        // height, which is 42 if none was saved.
        _unit.SelectedIndexChanged += (_, _) =>
        {
            // The same index, as when Reset sets _curUnit first, only refreshes. During Reset that
            // refresh does nothing because _suspend is set.
            if (_unit.SelectedIndex == _curUnit)
            {
                Refresh();
                return;
            }
            SaveLengths(_curUnit);
            _curUnit = _unit.SelectedIndex;
            _suspend = true;
            LoadLengths(_curUnit);
            _suspend = false;
            Refresh();
        };

        // Reloads the built-in defaults for the document's default unit without reading settings.
        // Nothing is written to settings by Reset itself; only Bake saves.
        _btnReset.Click += (_, _) =>
        {
            _suspend = true;
            _curUnit = ZDialog.DefaultUnitIndex(_doc);
            _unit.SelectedIndex = _curUnit;
            LoadGlobal(defaults: true);
            LoadLengths(_curUnit, defaults: true);
            _suspend = false;
            UpdateEnables();
            RebuildInfill();
            RebuildMount();
            Refresh();
        };
        // Settings are saved before DoBake because DoBake closes the dialog.
        _btnBake.Click += (_, _) => { if (Visible) { SaveSettings(); DoBake(); } };
        _btnCancel.Click += (_, _) => Close();

        // Escape is marked handled, so the key goes no further.
        KeyDown += (_, e) =>
        {
            if (e.Key == Keys.Escape)
                e.Handled = true;
        };
    }

    /// <summary>
    /// Clears and refills the infill rows for the chosen system from the reused row tables. For
    /// Glass and Metal, the Clear row appears only while posts are on.
    /// </summary>
    void RebuildInfill()
    {
        _infillStack.Items.Clear();
        switch (_system.SelectedIndex)
        {
            case SysBaluster:
                ZDialog.AddSpaced(_infillStack, _rowBalSec,
                    6);
                ZDialog.AddSpaced(_infillStack, _rowBalGap,
                    6);
                break;
            case SysCable:
                ZDialog.AddSpaced(_infillStack, _rowHSec,
                    6);
                ZDialog.AddSpaced(_infillStack, _rowHMode,
                    6);
                // Cable shows either Count or Gap, depending on the mode segment (1 = Count).
                ZDialog.AddSpaced(_infillStack, _horizMode.SelectedIndex == 1 ? _rowHCount : _rowHGap, 6);
                ZDialog.AddSpaced(_infillStack, _rowHTopM,
                    6);
                ZDialog.AddSpaced(_infillStack, _rowHBotM,
                    6);
                break;
            case SysGlass:
                ZDialog.AddSpaced(_infillStack, _rowGThk,
                    6);
                ZDialog.AddSpaced(_infillStack, _rowGGap,
                    6);
                // A null state counts as posts off here.
                if (_panelPosts.Checked == true)
                    ZDialog.AddSpaced(_infillStack, _rowGClr,
                        6);
                break;
            case SysMetal:
                ZDialog.AddSpaced(_infillStack, _rowMGap,
                    6);
                if (_panelPosts.Checked == true)
                    ZDialog.AddSpaced(_infillStack, _rowMClr,
                        6);
                ZDialog.AddSpaced(_infillStack, _rowMInsetTB,
                    6);
                ZDialog.AddSpaced(_infillStack, _rowMInsetLR,
                    6);
                break;
        }
    }

    // Frameless glass (Glass system, Post off) shows the clamp inputs: Rect or Cylinder body with
    // per-shape fields. Everything else shows the mount plate inputs.
    void RebuildMount()
    {
        _bracketStack.Items.Clear();
        // Posts off changes the mount only for Glass; Metal without posts keeps the plate rows.
        if (_system.SelectedIndex == SysGlass && _panelPosts.Checked != true)
        {
            ZDialog.AddSpaced(_bracketStack, _rowGlassClamp,
                6);
            ZDialog.AddSpaced(_bracketStack, _rowClampThkNear,
                6);
            ZDialog.AddSpaced(_bracketStack, _rowClampThkFar,
                6);
            // Index 1 is Cylinder, which needs only a diameter; Rect needs width and height.
            if (_glassClamp.SelectedIndex == 1)
                ZDialog.AddSpaced(_bracketStack, _rowClampD, 6);
            else
            {
                ZDialog.AddSpaced(_bracketStack, _rowClampW, 6);
                ZDialog.AddSpaced(_bracketStack, _rowClampH, 6);
            }
            return;
        }
        ZDialog.AddSpaced(_bracketStack, _rowPlateThk,
                6);
        // Kind index 0 is Circle, so a round post gets a single diameter and no height row.
        bool round = _post.Kind.SelectedIndex == 0;
        _plateWLabel.Text = round ? "Plate D" : "Plate W";
        ZDialog.AddSpaced(_bracketStack, _rowPlateW, 6);
        if (!round)
            ZDialog.AddSpaced(_bracketStack, _rowPlateH, 6);
    }

    /// <summary>
    /// Applies the dependencies between toggles, forcing values where a combination is not allowed,
    /// then enables or greys the rows. Forced writes are guarded by != checks, so any handler a
    /// forced write raises that re-enters this method finds nothing left to change.
    /// </summary>
    void UpdateEnables()
    {
        int sys = _system.SelectedIndex;
        bool baluster = sys == SysBaluster;
        if (baluster && _topOn.Checked != true) _topOn.Checked = true; // balusters always carry the top rail
        // The top rail toggle is locked for balusters, since its value was just forced on.
        _topOn.Enabled = !baluster;
        bool topOn = _topOn.Checked == true;
        bool botOn = _botOn.Checked == true;
        bool handOn = _handOn.Checked == true;
        SetLabelEnabled(_topSecRow, topOn);
        _top.SetEnabled(topOn);

        // Intermediate Rail — independently toggled, but only available while the top rail is on.
        _intermedOn.Enabled = topOn;
        // The intermediate rail is effective only with the top rail on; its own stored state is
        // kept while greyed.
        bool intermedOn = topOn && _intermedOn.Checked == true;
        _postTop.Enabled = intermedOn;
        SetLabelEnabled(_intermedSecRow, intermedOn);
        _intermed.SetEnabled(intermedOn);
        SetRowEnabled(_dropRow, intermedOn);
        bool glassOrMetal = sys == SysGlass || sys == SysMetal;
        // The posts toggle is only enabled for Glass and Metal.
        _panelPosts.Enabled = glassOrMetal;
        if (!glassOrMetal && _panelPosts.Checked != true)
            _panelPosts.Checked = true; // Baluster/Cable: posts are structural
        // Frameless glass, meaning Glass with posts off.
        bool glassPostless = sys == SysGlass && _panelPosts.Checked != true;
        if (glassPostless && _botOn.Checked != false)
            _botOn.Checked = false;
        // Bottom rail is disabled for balusters, which keep whatever value it had, and for
        // frameless glass, which is forced off above.
        _botOn.Enabled = !baluster && !glassPostless;
        botOn = _botOn.Checked == true;
        bool framed = glassOrMetal && _panelPosts.Checked == true;
        // The infill Clear rows apply only to framed Glass or Metal with no bottom rail. For
        // example, Glass with posts on and bottom rail off enables Clear; turning the bottom rail
        // on greys it.
        bool botClr = framed && !botOn;
        SetRowEnabled(_rowGClr, botClr);
        SetRowEnabled(_rowMClr, botClr);
        // A frameless glass wall has no posts, so corners cannot split.
        if (glassPostless && _cornerMode.SelectedIndex != 0)
            _cornerMode.SelectedIndex = 0;
        // Corner mode is greyed for frameless glass after being reset to Single.
        SetRowEnabled(_cornerRow, !glassPostless);

        SetLabelEnabled(_botSecRow, botOn);
        _bot.SetEnabled(botOn);
        SetRowEnabled(_botClrRow, botOn);

        SetLabelEnabled(_handSecRow, handOn);
        _hand.SetEnabled(handOn);
        SetRowEnabled(_handHRow, handOn);
        SetRowEnabled(_handLatRow, handOn);
        SetRowEnabled(_handConnRow, handOn);
        _handExt.Enabled = handOn;
        // The extension rows need both the handrail and the extension toggle on.
        var extOn = handOn && _handExt.Checked == true;
        SetRowEnabled(_handExtLenRow, extOn);
        SetRowEnabled(_handReturnRow, extOn);
        SetRowEnabled(_handCornerRRow, extOn);

        // Mount Plate off greys out the plate/clamp inputs.
        bool mountOn = _mountOn.Checked == true;
        // Touches only the rows currently in _bracketStack, that is, plate or clamp, whichever
        // RebuildMount last placed there.
        foreach (var it in _bracketStack.Items)
            if (it.Control is TableLayout tl)
                SetRowEnabled(tl, mountOn);
    }

    // ---- unit-dependent storage ---------------------------------------------
    Rhino.UnitSystem DisplayUnit =>
        _unit.SelectedIndex == 0 ? Rhino.UnitSystem.Millimeters : Rhino.UnitSystem.Inches;
    /// <summary>
    /// Display to model units. For example, 25.4 typed in mm in an inch model gives 25.4 ×
    /// UnitScale(mm, in) = 25.4 × (1/25.4) = 1. Equal units skip the multiply.
    /// </summary>
    double ToModel(double v)
    {
        return DisplayUnit == _doc.ModelUnitSystem
            ? v
            : v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem);
    }
    /// <summary>
    /// Inverse of ToModel: model values shown in the display unit, so 1 in an inch model shows as
    /// 25.4 when mm is selected.
    /// </summary>
    double FromModel(double v)
    {
        return DisplayUnit == _doc.ModelUnitSystem
            ? v
            : v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit);
    }

    /// <summary>
    /// Four inches expressed in model units, for example 101.6 in a millimetre model. It is passed
    /// to every Build call.
    /// </summary>
    double CodeGap => 4 * RhinoMath.UnitScale(Rhino.UnitSystem.Inches, _doc.ModelUnitSystem);

    /// <summary>
    /// Reads every control into a fresh parameter set in model units. Index reads are guarded with
    /// Math.Max or Math.Clamp, so an unselected (-1) control maps to the first value.
    /// </summary>
    ZRailingSideParams CurrentParams()
    {
        var p = new ZRailingSideParams
        {
            MountPlateThickness = ToModel(_plateThk.Value),
            PostBelowSlab = ToModel(_postZ.Value),
            BracketPlateWidth = ToModel(_plateW.Value),
            BracketPlateHeight = ToModel(_plateH.Value),
            FlipNormal = _flipN.Checked == true
        };
        p.MountShape = _glassClamp.SelectedIndex == 1 ? GlassMountShape.Cylinder : GlassMountShape.Rect;
        p.ClampThicknessNear = ToModel(_clampThkNear.Value);
        p.ClampThicknessFar = ToModel(_clampThkFar.Value);
        p.ClampWidth = ToModel(_clampW.Value);
        p.ClampHeight = ToModel(_clampH.Value);
        p.ClampDiameter = ToModel(_clampD.Value);
        // A null toggle state counts as mount on.
        p.MountOn = _mountOn.Checked != false;
        var core = p.Base;
        core.Height = ToModel(_height.Value);
        core.PostProfile = _post.Get(ToModel);
        core.PostMode = (RailSpacing)Math.Max(_postMode.SelectedIndex, 0);
        core.MaxPostSpacing = ToModel(_maxSp.Value);
        core.CornerMode = (CornerPostMode)Math.Clamp(_cornerMode.SelectedIndex, 0, 1);
        core.Infill = SysMap[Math.Max(_system.SelectedIndex, 0)];
        core.BalusterGap = ToModel(_balGap.Value);
        core.BalusterProfile = _bal.Get(ToModel);
        core.HorizMode = (RailCountMode)Math.Max(_horizMode.SelectedIndex, 0);
        core.HorizGap = ToModel(_horizGap.Value);
        // Cast to int truncates any fraction; the field has no decimals anyway.
        core.HorizCount = (int)_horizCount.Value;
        core.HorizTopMargin = ToModel(_horizTopM.Value);
        core.HorizBottomMargin = ToModel(_horizBotM.Value);
        core.HorizProfile = _horiz.Get(ToModel);
        // Both posts flags come from the one toggle; a null state counts as posts on.
        core.GlassPosts = _panelPosts.Checked ?? true;
        core.GlassThickness = ToModel(_glassThk.Value);
        core.GlassGap = ToModel(_glassGap.Value);
        core.GlassClearance = ToModel(_glassClr.Value);
        core.MetalPosts = _panelPosts.Checked ?? true;
        core.MetalGap = ToModel(_metalGap.Value);
        core.MetalClearance = ToModel(_metalClr.Value);
        // A single T/B field feeds both the top and bottom insets, and a single L/R field feeds
        // both side insets.
        core.MetalInsetTop = core.MetalInsetBottom = ToModel(_metalInsetTB.Value);
        core.MetalInsetLeft = core.MetalInsetRight = ToModel(_metalInsetLR.Value);
        core.TopOn = _topOn.Checked == true;
        core.TopProfile = _top.Get(ToModel);
        // The stored intermediate state is passed as is, null counting as on, even when the top
        // rail is off and the control is greyed.
        core.IntermediateOn = _intermedOn.Checked ?? true;
        core.IntermediateProfile = _intermed.Get(ToModel);
        core.PostTopFitting = _postTop.Checked == true;
        core.PostTopDrop = ToModel(_drop.Value);
        core.BottomOn = _botOn.Checked == true;
        core.BottomProfile = _bot.Get(ToModel);
        core.BottomClearance = ToModel(_botClr.Value);
        core.HandOn = _handOn.Checked == true;
        core.HandProfile = _hand.Get(ToModel);
        // Clamped so an out-of-range segment index still maps to a ConnMap entry.
        core.HandConn = ConnMap[Math.Clamp(_handConn.SelectedIndex, 0, ConnMap.Length - 1)];
        core.HandHeight = ToModel(_handH.Value);
        core.HandLateral = ToModel(_handLat.Value);
        core.HandExtend = _handExt.Checked == true;
        core.HandReturnType = (HandReturn)Math.Clamp(_handReturn.SelectedIndex, 0, 2);
        core.HandExtLength = ToModel(_handExtLen.Value);
        core.HandCornerRadius = ToModel(_handCornerR.Value);
        return p;
    }

    /// <summary>
    /// Loads a parameter set in model units into the controls through FromModel, so _unit must
    /// already hold the display unit. Bounds are set first so Height clamps against the current
    /// unit's limits.
    /// </summary>
    void ApplyParams(ZRailingSideParams p)
    {
        var core = p.Base;
        _plateThk.Value = FromModel(p.MountPlateThickness);
        _postZ.Value = FromModel(p.PostBelowSlab);
        _plateW.Value = FromModel(p.BracketPlateWidth);
        _plateH.Value = FromModel(p.BracketPlateHeight);
        _clampThkNear.Value = FromModel(p.ClampThicknessNear);
        _clampThkFar.Value = FromModel(p.ClampThicknessFar);
        _clampW.Value = FromModel(p.ClampWidth);
        _clampH.Value = FromModel(p.ClampHeight);
        _clampD.Value = FromModel(p.ClampDiameter);
        _flipN.Checked = p.FlipNormal;
        _mountOn.Checked = p.MountOn;
        _glassClamp.SelectedIndex = p.MountShape == GlassMountShape.Cylinder ? 1 : 0;
        SetHeightBounds(_curUnit);
        SetVisualBounds(_curUnit);
        // Clamped to the unit's typed range; for example, a stored height that converts to 3000 mm
        // shows as 2743 in mm.
        _height.Value = Math.Clamp(FromModel(core.Height), _height.MinValue, _height.MaxValue);
        _post.Set(core.PostProfile, FromModel);
        _postMode.SelectedIndex = (int)core.PostMode;
        _maxSp.Value = FromModel(core.MaxPostSpacing);
        _cornerMode.SelectedIndex = (int)core.CornerMode;
        // An infill missing from SysMap gives -1, which falls back to 0 (Baluster).
        _system.SelectedIndex = Math.Max(Array.IndexOf(SysMap, core.Infill), 0);
        _balGap.Value = FromModel(core.BalusterGap);
        _bal.Set(core.BalusterProfile, FromModel);
        _horizMode.SelectedIndex = (int)core.HorizMode;
        _horizGap.Value = FromModel(core.HorizGap);
        _horizCount.Value = core.HorizCount;
        _horizTopM.Value = FromModel(core.HorizTopMargin);
        _horizBotM.Value = FromModel(core.HorizBottomMargin);
        _horiz.Set(core.HorizProfile, FromModel);
        // Metal railings restore the Metal posts flag; every other infill restores the Glass one.
        _panelPosts.Checked = core.Infill == RailingInfill.Metal ? core.MetalPosts : core.GlassPosts;
        _glassThk.Value = FromModel(core.GlassThickness);
        _glassGap.Value = FromModel(core.GlassGap);
        _glassClr.Value = FromModel(core.GlassClearance);
        _metalGap.Value = FromModel(core.MetalGap);
        _metalClr.Value = FromModel(core.MetalClearance);
        // Only the top and left insets are read back, since each pair shares one field.
        _metalInsetTB.Value = FromModel(core.MetalInsetTop);
        _metalInsetLR.Value = FromModel(core.MetalInsetLeft);
        _topOn.Checked = core.TopOn;
        _top.Set(core.TopProfile, FromModel);
        _intermedOn.Checked = core.IntermediateOn;
        _intermed.Set(core.IntermediateProfile, FromModel);
        _postTop.Checked = core.PostTopFitting;
        _drop.Value = FromModel(core.PostTopDrop);
        _botOn.Checked = core.BottomOn;
        _bot.Set(core.BottomProfile, FromModel);
        _botClr.Value = FromModel(core.BottomClearance);
        _handOn.Checked = core.HandOn;
        _hand.Set(core.HandProfile, FromModel);
        _handConn.SelectedIndex = Math.Max(Array.IndexOf(ConnMap, core.HandConn), 0);
        _handH.Value = FromModel(core.HandHeight);
        _handLat.Value = FromModel(core.HandLateral);
        _handExt.Checked = core.HandExtend;
        _handReturn.SelectedIndex = (int)core.HandReturnType;
        _handExtLen.Value = FromModel(core.HandExtLength);
        _handCornerR.Value = FromModel(core.HandCornerRadius);
    }

    // ---- unit-dependent storage -------------------------------------------
    double V(double mm, double inch) => _curUnit == 0 ? mm : inch;

    // Height input limits per unit.
    void SetHeightBounds(int unit)
    {
        // Inches allow 0..108 with half-inch steps and a 0..48 drag range. Millimetres allow
        // 914..2743, which is 36..108 inches, and keep the rest of the field's settings as they
        // are.
        if (unit == 1)
        {
            _height.MinValue = 0;
            _height.MaxValue = 108;
            _height.VisualMin = 0;
            _height.VisualMax = 48;
            _height.Increment = 0.5;
        }
        else
        {
            _height.MinValue = 914;
            _height.MaxValue = 2743;
        }
    }

    // Per-unit visual (drag) ranges; typed input keeps the full range.
    void SetVisualBounds(int unit)
    {
        // Picks the mm or inch drag range by the unit passed in; typed values keep their full
        // MinValue..MaxValue range.
        void Set(ZNumberField h, double mmMin, double mmMax, double inMin, double inMax) =>
            (h.VisualMin, h.VisualMax) = unit == 0 ? (mmMin, mmMax) : (inMin, inMax);
        Set(_plateThk, 6, 25, 0.25, 0.5);
        Set(_postZ, 100, 600, 4.0, 24.0);
        Set(_plateW, 60, 200, 2.5, 6.0);
        Set(_plateH, 60, 200, 2.5, 8.0);
        Set(_clampThkNear, 6, 25, 0.25, 1.0);
        Set(_clampThkFar, 4, 25, 0.15, 1.0);
        Set(_clampW, 20, 100, 0.75, 4.0);
        Set(_clampH, 50, 150, 2.0, 6.0);
        Set(_clampD, 25, 100, 1.0, 4.0);
        Set(_maxSp, 900, 2134, 36, 84);
        Set(_balGap, 50, 150, 2, 6);
        Set(_horizGap, 50, 150, 2, 6);
        Set(_horizTopM, 25, 150, 1, 6);
        Set(_horizBotM, 25, 150, 1, 6);
        Set(_glassThk, 6.35, 25.4, 0.25, 1.0);
        Set(_glassGap, 5, 25, 0.2, 1.0);
        Set(_glassClr, 50, 150, 2, 6);
        Set(_metalGap, 5, 25, 0.2, 1.0);
        Set(_metalClr, 50, 150, 2, 6);
        Set(_metalInsetTB, 20, 100, 0.75, 4.0);
        Set(_metalInsetLR, 20, 100, 0.75, 4.0);
        Set(_drop, 25, 150, 1, 6);
        Set(_botClr, 25, 150, 1, 6);
        Set(_handH, 700, 1100, 28, 44);
        Set(_handLat, 25, 150, 1, 6);
        Set(_handExtLen, 150, 450, 6, 18);
        Set(_handCornerR, 25, 150, 1, 6);
        // Profile A/B drag ranges are grouped: posts, handrail, the three rails, and the baluster
        // and cable sections.
        foreach (var p in new[] { _post })
        {
            Set(p.A, 6, 100, 0.25, 4.0);
            Set(p.B, 6, 100, 0.25, 4.0);
        }
        foreach (var p in new[] { _hand })
        {
            Set(p.A, 6, 100, 0.25, 2.0);
            Set(p.B, 6, 100, 0.25, 2.0);
        }
        foreach (var p in new[] { _top, _intermed, _bot })
        {
            Set(p.A, 6, 100, 0, 6.0);
            Set(p.B, 6, 100, 0, 3.0);
        }
        foreach (var p in new[] { _bal, _horiz })
        {
            Set(p.A, 6, 100, 0, 3.0);
            Set(p.B, 6, 100, 0, 3.0);
        }
    }

    /// <summary>
    /// Fills every length field for a unit from the settings keys zRailingSide_u{unit}_…, or from
    /// the built-in defaults when defaults is true. The defaults come from V, which reads _curUnit
    /// rather than the unit argument, so each of the three callers sets _curUnit first.
    /// </summary>
    void LoadLengths(int unit, bool defaults = false)
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        double Get(string key, double def) => defaults ? def : s.GetDouble(key, def);
        var pf = $"zRailingSide_u{unit}_";
        // Bounds are applied before values, so the Height clamp uses the new unit's limits.
        SetHeightBounds(unit);
        SetVisualBounds(unit);
        _plateThk.Value = Get(pf + "plateThk", V(6, 0.25));
        _postZ.Value = Get(pf + "postZ", V(152, 6));
        _plateW.Value = Get(pf + "plateW", V(114, 4.5));
        _plateH.Value = Get(pf + "plateH", V(101.6, 4));
        _clampThkNear.Value = Get(pf + "clampThkNear", V(12.7, 0.5));
        _clampThkFar.Value = Get(pf + "clampThkFar", V(6.35, 0.25));
        _clampW.Value = Get(pf + "clampW", V(31.75, 1.25));
        _clampH.Value = Get(pf + "clampH", V(101.6, 4));
        _clampD.Value = Get(pf + "clampD", V(50, 1.97));
        // A stored height outside the unit's typed limits is pulled back into range, for example
        // 500 in mm becomes 914.
        _height.Value = Math.Clamp(Get(pf + "height", V(1067, 42)), _height.MinValue, _height.MaxValue);
        _maxSp.Value = Get(pf + "maxSp", V(1524, 60));
        _balGap.Value = Get(pf + "balGap", V(102, 4));
        _horizGap.Value = Get(pf + "horizGap", V(76, 3));
        // Cable margins and metal insets default to 0 in both units.
        _horizTopM.Value = Get(pf + "horizTopM", 0);
        _horizBotM.Value = Get(pf + "horizBotM", 0);
        _glassThk.Value = Get(pf + "glassThk", V(12.7, 0.5));
        _glassGap.Value = Get(pf + "glassGap", V(12, 0.5));
        _glassClr.Value = Get(pf + "glassClr", V(102, 4));
        _metalGap.Value = Get(pf + "metalGap", V(12, 0.5));
        _metalClr.Value = Get(pf + "metalClr", V(102, 4));
        _metalInsetTB.Value = Get(pf + "metalInsetTB", 0);
        _metalInsetLR.Value = Get(pf + "metalInsetLR", 0);
        _drop.Value = Get(pf + "drop", V(64, 2.5));
        _botClr.Value = Get(pf + "botClr", V(76, 3));
        _handH.Value = Get(pf + "handH", V(914, 36));
        _handLat.Value = Get(pf + "handLat", V(51, 2));
        _handExtLen.Value = Get(pf + "handExtLen", V(305, 12));
        _handCornerR.Value = Get(pf + "handCornerR", V(51, 2));
        _post.A.Value = Get(pf + "postA", V(51, 2));
        _post.B.Value = Get(pf + "postB", V(51, 2));
        _bal.A.Value = Get(pf + "balA", V(13, 0.5));
        _bal.B.Value = Get(pf + "balB", V(13, 0.5));
        _horiz.A.Value = Get(pf + "horizA", V(6, 0.25));
        _horiz.B.Value = Get(pf + "horizB", V(6, 0.25));
        _top.A.Value = Get(pf + "topA", V(51, 2));
        _top.B.Value = Get(pf + "topB", V(25, 1));
        _intermed.A.Value = Get(pf + "intermedA2", V(51, 2));
        _intermed.B.Value = Get(pf + "intermedB2", V(25, 1));
        _bot.A.Value = Get(pf + "botA", V(51, 2));
        _bot.B.Value = Get(pf + "botB", V(25, 1));
        _hand.A.Value = Get(pf + "handA", V(51, 2));
        _hand.B.Value = Get(pf + "handB", V(13, 0.5));
    }

    /// <summary>
    /// Stores the displayed numbers unconverted under that unit's keys, so each unit keeps its own
    /// independent set.
    /// </summary>
    void SaveLengths(int unit)
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        var pf = $"zRailingSide_u{unit}_";
        s.SetDouble(pf + "plateThk", _plateThk.Value);
        s.SetDouble(pf + "postZ", _postZ.Value);
        s.SetDouble(pf + "plateW", _plateW.Value);
        s.SetDouble(pf + "plateH", _plateH.Value);
        s.SetDouble(pf + "clampThkNear", _clampThkNear.Value);
        s.SetDouble(pf + "clampThkFar", _clampThkFar.Value);
        s.SetDouble(pf + "clampW", _clampW.Value);
        s.SetDouble(pf + "clampH", _clampH.Value);
        s.SetDouble(pf + "clampD", _clampD.Value);
        s.SetDouble(pf + "height", _height.Value);
        s.SetDouble(pf + "maxSp", _maxSp.Value);
        s.SetDouble(pf + "balGap", _balGap.Value);
        s.SetDouble(pf + "horizGap", _horizGap.Value);
        s.SetDouble(pf + "horizTopM", _horizTopM.Value);
        s.SetDouble(pf + "horizBotM", _horizBotM.Value);
        s.SetDouble(pf + "glassThk", _glassThk.Value);
        s.SetDouble(pf + "glassGap", _glassGap.Value);
        s.SetDouble(pf + "glassClr", _glassClr.Value);
        s.SetDouble(pf + "metalGap", _metalGap.Value);
        s.SetDouble(pf + "metalClr", _metalClr.Value);
        s.SetDouble(pf + "metalInsetTB", _metalInsetTB.Value);
        s.SetDouble(pf + "metalInsetLR", _metalInsetLR.Value);
        s.SetDouble(pf + "drop", _drop.Value);
        s.SetDouble(pf + "botClr", _botClr.Value);
        s.SetDouble(pf + "handH", _handH.Value);
        s.SetDouble(pf + "handLat", _handLat.Value);
        s.SetDouble(pf + "handExtLen", _handExtLen.Value);
        s.SetDouble(pf + "handCornerR", _handCornerR.Value);
        // Profile dims are stored per A/B, so B keeps its value across Round/Rect switches.
        s.SetDouble(pf + "postA", _post.A.Value);
        s.SetDouble(pf + "postB", _post.B.Value);
        s.SetDouble(pf + "balA", _bal.A.Value);
        s.SetDouble(pf + "balB", _bal.B.Value);
        s.SetDouble(pf + "horizA", _horiz.A.Value);
        s.SetDouble(pf + "horizB", _horiz.B.Value);
        s.SetDouble(pf + "topA", _top.A.Value);
        s.SetDouble(pf + "topB", _top.B.Value);
        s.SetDouble(pf + "intermedA2", _intermed.A.Value);
        s.SetDouble(pf + "intermedB2", _intermed.B.Value);
        s.SetDouble(pf + "botA", _bot.A.Value);
        s.SetDouble(pf + "botB", _bot.B.Value);
        s.SetDouble(pf + "handA", _hand.A.Value);
        s.SetDouble(pf + "handB", _hand.B.Value);
    }

    // ---- global (unit-independent) state -------------------------------------
    void LoadGlobal(bool defaults = false)
    {
        // Reads the unit-independent choices and toggles. Each integer read is clamped to its
        // control's item range, so a stale saved index still selects a valid item.
        var s = BrabeVikPlugIn.Instance.Settings;
        bool GetB(string key, bool def) => defaults ? def : s.GetBool(key, def);
        int GetI(string key, int def) => defaults ? def : s.GetInteger(key, def);
        _flipN.Checked = GetB("zRailingSide_flipN", false);
        _glassClamp.SelectedIndex = Math.Clamp(GetI("zRailingSide_glassClamp", 0), 0, 1); // 0 = Rect, 1 = Cylinder
        _system.SelectedIndex = Math.Clamp(GetI("zRailingSide_system", SysBaluster), 0, SysMap.Length - 1);
        _postMode.SelectedIndex = Math.Clamp(GetI("zRailingSide_postMode", 0), 0, 1);
        // Corner mode defaults to 1, which is Split.
        _cornerMode.SelectedIndex = Math.Clamp(GetI("zRailingSide_cornerMode", 1), 0, 1);
        _horizMode.SelectedIndex = Math.Clamp(GetI("zRailingSide_horizMode", 0), 0, 1);
        _horizCount.Value = Math.Clamp(GetI("zRailingSide_horizCount", 4), 1, 100);
        _panelPosts.Checked = GetB("zRailingSide_panelPosts", true);
        _mountOn.Checked = GetB("zRailingSide_mountOn", true);
        // Profile kinds are stored as dropdown indices (0 Circle, 1 Rect) and clamped to those
        // two.
        _post.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_postKind", (int)ProfileKind.Rectangle), 0, 1);
        _bal.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_balKind", (int)ProfileKind.Rectangle), 0, 1);
        _horiz.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_horizKind", (int)ProfileKind.Round), 0, 1);
        _top.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_topKind", (int)ProfileKind.Rectangle), 0, 1);
        _intermed.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_intermedKind", (int)ProfileKind.Rectangle), 0, 1);
        _bot.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_botKind", (int)ProfileKind.Rectangle), 0, 1);
        _hand.Kind.SelectedIndex = Math.Clamp(GetI("zRailingSide_handKind", (int)ProfileKind.Round), 0, 1);
        _handConn.SelectedIndex = Math.Clamp(GetI("zRailingSide_handConn", 0), 0, ConnMap.Length - 1);
        _handReturn.SelectedIndex = Math.Clamp(GetI("zRailingSide_handReturn", (int)HandReturn.Loop), 0, 2);
        _topOn.Checked = GetB("zRailingSide_topOn", true);
        _intermedOn.Checked = GetB("zRailingSide_intermedOn", true);
        _postTop.Checked = GetB("zRailingSide_postTop", false);
        _botOn.Checked = GetB("zRailingSide_botOn", true);
        _handOn.Checked = GetB("zRailingSide_handOn", false);
        _handExt.Checked = GetB("zRailingSide_handExt", false);
    }

    /// <summary>
    /// Saves the current unit's lengths plus all global choices. It is called only from Bake, so
    /// Cancel and closing the window leave the settings as they were.
    /// </summary>
    void SaveSettings()
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        SaveLengths(_curUnit);
        s.SetBool("zRailingSide_flipN", _flipN.Checked == true);
        s.SetInteger("zRailingSide_glassClamp", _glassClamp.SelectedIndex);
        s.SetInteger("zRailingSide_system", _system.SelectedIndex);
        s.SetInteger("zRailingSide_postMode", _postMode.SelectedIndex);
        s.SetInteger("zRailingSide_cornerMode", _cornerMode.SelectedIndex);
        s.SetInteger("zRailingSide_horizMode", _horizMode.SelectedIndex);
        s.SetInteger("zRailingSide_horizCount", (int)_horizCount.Value);
        s.SetBool("zRailingSide_panelPosts", _panelPosts.Checked == true);
        s.SetBool("zRailingSide_mountOn", _mountOn.Checked == true);
        s.SetInteger("zRailingSide_postKind", _post.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_balKind", _bal.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_horizKind", _horiz.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_topKind", _top.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_intermedKind", _intermed.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_botKind", _bot.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_handKind", _hand.Kind.SelectedIndex);
        s.SetInteger("zRailingSide_handConn", _handConn.SelectedIndex);
        s.SetInteger("zRailingSide_handReturn", _handReturn.SelectedIndex);
        s.SetBool("zRailingSide_topOn", _topOn.Checked == true);
        s.SetBool("zRailingSide_intermedOn", _intermedOn.Checked == true);
        s.SetBool("zRailingSide_postTop", _postTop.Checked == true);
        s.SetBool("zRailingSide_botOn", _botOn.Checked == true);
        s.SetBool("zRailingSide_handOn", _handOn.Checked == true);
        s.SetBool("zRailingSide_handExt", _handExt.Checked == true);
    }

    // ---- live preview --------------------------------------------------------

    static readonly Rhino.Geometry.MeshingParameters PreviewMP = ZPreviewMesh.Quality;
    /// <summary>
    /// The preview, glass and handrail channels all start from the same ZPreviewMesh.Quality
    /// settings.
    /// </summary>
    static readonly Rhino.Geometry.MeshingParameters GlassMP = ZPreviewMesh.Quality;
    static readonly Rhino.Geometry.MeshingParameters HandrailMP = ZPreviewMesh.Quality;

    /// <summary>
    /// Meshes one unit solid once per placement, scaled along scaleAxis by each placement's factor.
    /// </summary>
    static List<Mesh> InstanceMeshes(Extrusion unit, List<(Plane p, double s)> insts, int scaleAxis) =>
        ZRailingPreviewMesh.InstanceMeshes(unit, insts, scaleAxis, PreviewMP);
    /// <summary>
    /// With no meshing parameters given, PreviewMP is used.
    /// </summary>
    static List<Mesh> MeshBreps(List<Brep> breps, MeshingParameters mp = null) =>
        ZRailingPreviewMesh.ToMeshes(breps, mp ?? PreviewMP);
    /// <summary>
    /// Raised for objects in any document. Only ids in _curveIds cause a refresh, queued through
    /// AsyncInvoke so it runs on the UI thread after the event.
    /// </summary>
    void OnCurveReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
    {
        if (_curveIds.Contains(e.ObjectId))
            Eto.Forms.Application.Instance.AsyncInvoke(Refresh);
    }
    void OnCurveDeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (_curveIds.Contains(e.ObjectId))
            Eto.Forms.Application.Instance.AsyncInvoke(Refresh);
    }
    /// <summary>
    /// Returns the curves to build from, using each source object's current geometry where it can
    /// be found.
    /// </summary>
    List<Curve> LiveCurves()
    {
        // With no ids, the passed list itself is returned.
        if (_curveIds.Count == 0) return _curves;
        var list = new List<Curve>();
        for (int i = 0; i < _curves.Count; i++)
        {
            var c = _curves[i];
            // Ids are matched by index. A missing or empty id, or a lookup that yields no valid
            // curve, keeps the stored copy.
            if (i < _curveIds.Count && _curveIds[i] != Guid.Empty)
            {
                var rc = _doc.Objects.Find(_curveIds[i])?.Geometry as Curve;
                if (rc != null && rc.IsValid) c = rc;
            }
            // Invalid curves are dropped, so the result can be shorter than _curves.
            if (c != null && c.IsValid) list.Add(c);
        }
        return list;
    }
    /// <summary>
    /// Does nothing while suspended; otherwise hands off to the debouncer.
    /// </summary>
    void Refresh() { if (_suspend) return; _debouncer.Trigger(); }

    /// <summary>
    /// Rebuilds all preview channels from the current parameters and live curves, then redraws.
    /// </summary>
    void Recompute()
    {
        var p = CurrentParams();
        try
        {
            var res = ZRailingSideEngine.Build(LiveCurves(), p, _doc.ModelAbsoluteTolerance, CodeGap);
            var core = res.Core;
            // Posts, balusters and cables: one unit solid instanced per placement.
            var solids = InstanceMeshes(core.UnitExtrusion(core.PostProfile), core.Posts, scaleAxis: 2);
            solids.AddRange(InstanceMeshes(core.UnitExtrusion(core.BalusterProfile), core.Balusters, scaleAxis: 2));
            // Cables are bars stretched along X (axis 0), while posts and balusters are stretched
            // along Z (axis 2).
            solids.AddRange(InstanceMeshes(core.UnitBar(core.HorizProfile), core.Horizontals, scaleAxis: 0));
            solids.AddRange(MeshBreps(core.HorizontalsCurved));
            _conduit.SetSolids(solids);
            _conduit.SetRails(MeshBreps(core.TopRail.Concat(core.BottomRail).ToList()));
            _conduit.SetHandrail(MeshBreps(core.Handrail, HandrailMP));
            _conduit.SetConnectors(MeshBreps(ZRailingSideConduit.PlaceScaled(core.ConnTemplate, core.ConnFrames)));
            _conduit.SetFixings(MeshBreps(ZRailingSideConduit.FixingBreps(res)));
            _conduit.SetGlass(core.Glass);
            _conduit.SetMetal(MeshBreps(core.Metal, GlassMP));
            // Mount plates / glass clamps placed on their frames, plus the glass fixings.
            var bracketBreps = ZRailingSideConduit.Place(res.BracketTemplate, res.BracketFrames);
            bracketBreps.AddRange(res.GlassFixings);
            _conduit.SetBrackets(MeshBreps(bracketBreps));
            _conduit.Baselines = core.Baselines;
        }
        catch (System.Exception ex)
        {
            // On any build failure, the message goes to the command line and every mesh and glass
            // channel is emptied, so geometry from the previous parameters is not left on screen.
            RhinoApp.WriteLine("zRailingSide preview error: " + ex.Message);
            _conduit.SetSolids(new List<Mesh>());
            _conduit.SetRails(new List<Mesh>());
            _conduit.SetHandrail(new List<Mesh>());
            _conduit.SetConnectors(new List<Mesh>());
            _conduit.SetFixings(new List<Mesh>());
            _conduit.SetGlass(new List<Brep>());
            _conduit.SetMetal(new List<Mesh>());
            _conduit.SetBrackets(new List<Mesh>());
        }
        // Redraws on both the success and the failure path.
        _doc.Views.Redraw();
    }

    /// <summary>
    /// Builds once more, deletes the objects being replaced, adds the railing as grouped, stamped
    /// objects inside one undo record, then closes.
    /// </summary>
    void DoBake()
    {
        var p = CurrentParams();
        var liveCurves = LiveCurves();
        // Built again rather than taken from the preview, so the result matches the current
        // controls even if a debounced Recompute has not run yet.
        var res = ZRailingSideEngine.Build(liveCurves, p, _doc.ModelAbsoluteTolerance, CodeGap);
        _doc.Objects.UnselectAll();
        // Deletions and additions share this record, so one undo restores the previous railing.
        var ur = _doc.BeginUndoRecord(KeyPrefix);
        foreach (var old in _replace)
            _doc.Objects.Delete(old, true);
        int parent = ZLayers.EnsureToolLayer(_doc, KeyPrefix);
        var ids = new List<Guid>();
        // All baked objects share one group.
        int grp = _doc.Groups.Add();
        // Returns the index of a named sub-layer under the tool layer, with the given colour.
        int AddSub(string shortName, System.Drawing.Color color) => ZLayers.EnsureSubLayer(_doc, parent, shortName, color);
        // Each brep carries the railing id, the parameters and the curves, plus the Revit mapping,
        // and joins the shared group.
        void AddBrep(Brep b, int lay)
        {
            var attr = new ObjectAttributes { LayerIndex = lay };
            ZRailingSideData.Stamp(attr, _id, p, liveCurves);
            ZRevitMapping.Stamp(attr, KeyPrefix);
            attr.AddToGroup(grp);
            var rid = _doc.Objects.AddBrep(b, attr);
            // A failed add returns Guid.Empty and is left out of ids.
            if (rid != Guid.Empty)
                ids.Add(rid);
        }
        // Block-instanced repeats (posts, balusters, fittings) keep the bake to few objects.
        int BuildBlock(string name, List<Brep> template, System.Drawing.Color color)
            => ZLayers.EnsureBlock(_doc, name, template, color, -1);
        // A negative definition index means the block could not be built, so no instance is added.
        void AddInstance(int defIdx, Transform xf, int lay)
        {
            if (defIdx < 0) return;
            var attr = new ObjectAttributes { LayerIndex = lay };
            ZRailingSideData.Stamp(attr, _id, p, liveCurves);
            ZRevitMapping.Stamp(attr, KeyPrefix);
            attr.AddToGroup(grp);
            var rid = _doc.Objects.AddInstanceObject(defIdx, xf, attr);
            if (rid != Guid.Empty)
                ids.Add(rid);
        }
        // One unit solid per run. PlaneToPlane(WorldXY, plane) keeps the unit's axes, so the
        // scale is applied before it along the chosen axis.
        void AddBlockedMembers(string blockName, Extrusion unit, List<(Plane p, double s)> insts, int scaleAxis, int lay, System.Drawing.Color col)
        {
            // Nothing is added for a missing unit, an empty placement list or a failed brep
            // conversion.
            if (unit == null || insts.Count == 0) return;
            var unitBrep = unit.ToBrep(true);
            if (unitBrep == null) return;
            var defIdx = BuildBlock(blockName, new List<Brep> { unitBrep }, col);
            foreach (var (plane, scale) in insts)
            {
                // Axis 0 stretches X; any other value stretches Z.
                var scaleXf = scaleAxis == 0
                    ? Transform.Scale(Plane.WorldXY, scale, 1, 1)
                    : Transform.Scale(Plane.WorldXY, 1, 1, scale);
                AddInstance(defIdx, Transform.PlaneToPlane(Plane.WorldXY, plane) * scaleXf, lay);
            }
        }
        // Shared template instanced unscaled at each frame.
        void AddBlockedFrames(string blockName, List<Brep> template, List<Plane> frames, int lay, System.Drawing.Color col)
        {
            if (template.Count == 0 || frames.Count == 0) return;
            var defIdx = BuildBlock(blockName, template, col);
            foreach (var fr in frames)
                AddInstance(defIdx, Transform.PlaneToPlane(Plane.WorldXY, fr), lay);
        }
        // Shared template instanced at each frame with a per-frame X scale.
        void AddScaledBlockedFrames(string blockName, List<Brep> template, List<(Plane p, double s)> frames, int lay, System.Drawing.Color col)
        {
            if (template.Count == 0 || frames.Count == 0) return;
            var defIdx = BuildBlock(blockName, template, col);
            foreach (var (fr, s) in frames)
            {
                // The scale is floored at 1e-6, so a zero or negative factor gives a tiny instance
                // rather than a degenerate transform.
                var userXf = Transform.PlaneToPlane(Plane.WorldXY, fr) * Transform.Scale(Plane.WorldXY, Math.Max(s, 1e-6), 1, 1);
                AddInstance(defIdx, userXf, lay);
            }
        }
        var postCol = ZMaterials.StructuralColor;
        var balCol = ZMaterials.StructuralColor;
        var horizCol = ZMaterials.StructuralColor;
        var handCol = System.Drawing.Color.FromArgb(237, 235, 221);
        var hardwareCol = System.Drawing.Color.FromArgb(27, 23, 23);
        var pathCol = System.Drawing.Color.FromArgb(120, 120, 120);
        var bracketCol = System.Drawing.Color.FromArgb(154, 160, 166);
        // Path curves are added as plain curves and marked as the anchor of the railing.
        void AddSingle(Curve geo, int lay)
        {
            var attr = new ObjectAttributes { LayerIndex = lay };
            ZRailingSideData.Stamp(attr, _id, p, liveCurves);
            ZRevitMapping.Stamp(attr, KeyPrefix);
            ZRailingSideData.MarkAnchor(attr);
            attr.AddToGroup(grp);
            var rid = _doc.Objects.AddCurve(geo, attr);
            if (rid != Guid.Empty)
                ids.Add(rid);
        }
        var core = res.Core;
        // Posts and balusters become block instances, each stretched along Z from one unit solid.
        AddBlockedMembers("zRailingSidePost", core.UnitExtrusion(core.PostProfile), core.Posts, 2, AddSub("MainPosts", postCol), postCol);
        AddBlockedMembers("zRailingSideBaluster", core.UnitExtrusion(core.BalusterProfile), core.Balusters, 2, AddSub("InfillBalusters", balCol), balCol);
        var slatUnit = core.UnitBar(core.HorizProfile);
        var horizSub = AddSub("InfillHorizontal", horizCol);
        // Cable bars are baked as separate breps rather than blocks. Each one is duplicated before
        // its transform so the shared unit is left untouched.
        foreach (var (plane, scale) in core.Horizontals)
        {
            // With no unit bar there is nothing to place, so the loop stops.
            if (slatUnit == null) break;
            var slatBrep = slatUnit.ToBrep().DuplicateBrep();
            slatBrep.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane) * Transform.Scale(Plane.WorldXY, scale, 1, 1));
            AddBrep(slatBrep, horizSub);
        }
        // Curved runs arrive as sweeps (see `core.HorizontalsCurved`), added directly.
        foreach (var sweep in core.HorizontalsCurved)
            AddBrep(sweep, horizSub);
        foreach (var g in core.Glass)
            AddBrep(g, AddSub("InfillGlass", ZMaterials.GlassColor));
        foreach (var m in core.Metal)
            AddBrep(m, AddSub("InfillMetal", ZMaterials.MetalColor));
        foreach (var r in core.TopRail)
            AddBrep(r, AddSub("TopRail", ZMaterials.FrameColor));
        foreach (var r in core.BottomRail)
            AddBrep(r, AddSub("BottomRail", ZMaterials.FrameColor));
        foreach (var h in core.Handrail)
            AddBrep(h, AddSub("Handrail", handCol));
        // The block name includes the connection type, so Standoff and Bracket connectors get
        // separate definitions.
        AddScaledBlockedFrames("zRailingSideHandrailConn_" + p.Base.HandConn, core.ConnTemplate, core.ConnFrames, AddSub("Connectors", handCol), handCol);
        var glassFixingSub = AddSub("GlassFixings", hardwareCol);
        foreach (var gch in core.GlassChannel)
            AddBrep(gch, glassFixingSub);
        AddBlockedFrames("zRailingSideGlassClip", core.ClipTemplate, core.ClipFrames, glassFixingSub, hardwareCol);
        var postFittingSub = AddSub("PostFittings", hardwareCol);
        // Post-top fittings are built from the core result and res.Inch, then added as plain
        // breps.
        foreach (var bk in ZRailingSideConduit.PostTopBreps(core, res.Inch))
            AddBrep(bk, postFittingSub);
        AddBlockedFrames("zRailingSideMountPlate", res.BracketTemplate, res.BracketFrames, AddSub("MountPlates", bracketCol), bracketCol);
        foreach (var bk in res.GlassFixings)
            AddBrep(bk, glassFixingSub);
        var pathSub = AddSub("Path", pathCol);
        // The live path curves are baked as well, stamped like the rest of the railing.
        foreach (var poly in liveCurves)
            AddSingle(poly, pathSub);
        _doc.EndUndoRecord(ur);
        _doc.Views.Redraw();
        // Close triggers OnClosed, which stops the preview and unsubscribes.
        Close();
    }

    /// <summary>
    /// Stops any pending preview, drops the document subscriptions and the conduit, then redraws so
    /// the preview disappears.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _debouncer.Cancel();
        Rhino.RhinoDoc.ReplaceRhinoObject -= OnCurveReplaced;
        Rhino.RhinoDoc.DeleteRhinoObject -= OnCurveDeleted;
        _conduit.SetActive(false);
        _doc.Views.Redraw();
        base.OnClosed(e);
    }

    /// <summary>
    /// If a dialog for this tool is already open, that one is brought to front. This instance then
    /// reverses its constructor's side effects, disposes itself and returns false.
    /// </summary>
    public bool ShowCentered() { if (ZDialog.BringToFrontIfOpen(KeyPrefix))
        {
            _debouncer.Cancel();
            Rhino.RhinoDoc.ReplaceRhinoObject -= OnCurveReplaced;
            Rhino.RhinoDoc.DeleteRhinoObject -= OnCurveDeleted;
            _conduit.SetActive(false);
            _doc.Views.Redraw();
            Dispose();
            return false;
        }

        // Owned by Rhino's main window.
        Owner = RhinoEtoApp.MainWindow;

        // Registered under KeyPrefix so a later instance can find this one.
        ZDialog.RegisterSingleton(KeyPrefix, this);

        // Show is modeless and returns at once; Bake and Cancel finish the work through their
        // handlers.
        Show();

        return true;
    }

    // Per-profile shape + size controls: a Circle/Rect dropdown and the A/B dimensions in one row;
    // B is disabled (its value kept) for a Circle.
    class ProfileCtl
    {
        /// <summary>
        /// Index 0 is Circle and 1 is Rect; the other code relies on this order.
        /// </summary>
        public readonly DropDown Kind = new DropDown { Width = KindW, Height = 18 };
        /// <summary>
        /// A is a Circle's diameter or a Rect's first side; both sizes start at a minimum of 0.01.
        /// </summary>
        public readonly ZNumberField A = new ZNumberField { MinValue = 0.01, MaxValue = 100000, VisualMin = 6, VisualMax = 100, DecimalPlaces = 2, Width = SizeW, LabelOutside = true };
        public readonly ZNumberField B = new ZNumberField { MinValue = 0.01, MaxValue = 100000, VisualMin = 6, VisualMax = 100, DecimalPlaces = 2, Width = SizeW, LabelOutside = true };
        public ProfileCtl()
        {
            Kind.Items.Add("Circle");
            Kind.Items.Add("Rect");
            Kind.SelectedIndex = 1;
            // B is greyed for a Circle but keeps its value.
            Kind.SelectedIndexChanged += (_, _) => B.Enabled = Kind.SelectedIndex != 0;
        }
        /// <summary>
        /// Each read builds a new layout around the same three controls, so BuildContent reads it
        /// once per profile.
        /// </summary>
        public StackLayout Row => new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Width = InputW,
            Items = { Kind, A, B }
        };
        /// <summary>
        /// B is enabled only when the whole profile is on and the kind is Rect.
        /// </summary>
        public void SetEnabled(bool on)
        {
            Kind.Enabled = on;
            A.Enabled = on;
            B.Enabled = on && Kind.SelectedIndex != 0;
        }
        // B is read back even for a Circle, so toggling Circle/Rect preserves its value.
        public void Set(ZProfile p, Func<double, double> fromModel)
        {
            // Round maps to Circle and every other kind maps to Rect.
            Kind.SelectedIndex = p.Kind == ProfileKind.Round ? 0 : 1;
            A.Value = fromModel(p.A);
            B.Value = fromModel(p.B);
            B.Enabled = Kind.SelectedIndex != 0;
        }
        /// <summary>
        /// B is converted and passed even for a Circle, so switching back to Rect restores its
        /// value.
        /// </summary>
        public ZProfile Get(Func<double, double> toModel) => new ZProfile(
            Kind.SelectedIndex == 0 ? ProfileKind.Round : ProfileKind.Rectangle,
            toModel(A.Value), toModel(B.Value));
        /// <summary>
        /// Exposes A and B so Wire gives them the same typing and preview behaviour as the other
        /// numeric fields.
        /// </summary>
        public IEnumerable<ZNumberField> Steppers => new[] { A, B };
    }
}
