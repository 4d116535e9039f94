/*
 * Runs a modeless Rhino window that edits railing parameters, previews the railing live and, after
 * Bake, adds it to the document. Controls hold lengths in the display unit; every edit calls
 * Refresh, which triggers a debouncer bound to Recompute. Recompute turns the controls into a
 * ZRailingParams through CurrentParams and ToModel, runs ZRailingEngine.Build over LiveCurves and
 * hands meshes and statistics to the conduit. The shared _suspend flag mutes the handlers while
 * code sets controls itself (construction, ApplyParams, unit switch, Reset). RebuildInfill,
 * RebuildGuard, UpdateGroupVis and UpdateEnables reshape or grey the layout to match the system
 * and toggles. When the window closes after Bake, OnClosed builds once more and adds breps and
 * block instances on sublayers, all inside one undo record and one group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;

using static BrabeVik.ZRailingEngine;
using static BrabeVik.ZRailingPreviewMesh;

namespace BrabeVik
{
    // ZRAILING live dialog: a modeless window + DisplayConduit draw the result live;
    // every edit re-runs ZRailingEngine.Build over the captured path curve(s).
    //
    // The UI can live-switch: System (infill), each profile's Circle/Rect kind,
    // Flip In/Out, distribution mode, corner mode, cable Spacing <-> Count, and
    // independent toggles for Top / Intermediate / Bottom Rail and Handrail. The whole
    // live build sits inside ONE guarded call -- a recompute that throws never lets an
    // exception escape into Eto's paint path.
    internal class ZRailingDialog : Form
    {
        // Field values are in the DISPLAY unit of the Format switch '_unit'
        // (0 millimetres / 1 inches, default from ZDialog.DefaultUnitIndex);
        // ToModel/FromModel convert at the model boundary.
        // Lengths persist per unit; switching the format saves the outgoing unit's
        // set and loads the incoming one; Reset restores the current unit's defaults.
        private const string KeyPrefix = "zRailing";
        /// <summary>
        /// Key under which ShowCentered registers the single open instance and under which
        /// ZWindowMemory is attached to this window.
        /// </summary>
        private const string SingletonKey = "zRailing";

        // local system ORDER (must match SystemMap): System index <-> infill enum
        private const int SysGuardrail = 0, SysBaluster = 1, SysCable = 2, SysGlass = 3, SysMetal = 4;

        // System dropdown index -> infill enum.
        private static readonly RailingInfill[] SystemMap =
            { RailingInfill.Guardrail, RailingInfill.Balusters, RailingInfill.Horizontal, RailingInfill.Glass, RailingInfill.Metal };

        // Label column width and the profile kind/size/input widths.
        private const int LabelW = 74, KindW = 74, SizeW = 58, InputW = 198;
        /// <summary>
        /// Width given to the input control of each row; it is the control term in the RowW sum
        /// below.
        /// </summary>
        private const int CtrlW = 198, DropW = 198;
        /// <summary>
        /// Enters only the RowW sum; the table layouts set their horizontal spacing of 8 directly,
        /// so the two numbers have to agree for the sum to match the drawn width.
        /// </summary>
        private const int RowSpacing = 8;
        // Row content is LabelW + RowSpacing + CtrlW = 280; the extra 2 makes the
        // shared row width even.
        private const int RowSlack = 2;
        /// <summary>
        /// 74 + 8 + 198 + 2 = 282. CollapsibleRow, RowTable and TableNP all take this width, so the
        /// section heads and row tables line up in both columns.
        /// </summary>
        private const int RowW = LabelW + RowSpacing + CtrlW + RowSlack;   // = 282, shared row width
        /// <summary>
        /// Meshing quality for the preview of instanced extrusions and plain breps; the bake adds
        /// real breps and blocks and does not use it.
        /// </summary>
        private static readonly MeshingParameters PreviewMP = ZPreviewMesh.Quality;
        /// <summary>
        /// Glass and handrail previews have their own parameter fields, each initialised from the
        /// same ZPreviewMesh.Quality value.
        /// </summary>
        private static readonly MeshingParameters GlassMP = ZPreviewMesh.Quality;
        private static readonly MeshingParameters HandrailMP = ZPreviewMesh.Quality;

        // ---- document / guid ----
        private readonly RhinoDoc _doc;
        /// <summary>
        /// Pairs by index with _curveIds. LiveCurves falls back to the copy at an index when that
        /// guid is Empty or no longer resolves to a valid curve.
        /// </summary>
        private readonly List<Curve> _curves;      // fallback copies of the curve(s) (guid Empty)
        /// <summary>
        /// If any entry is not Guid.Empty, the constructor subscribes to the document's replace and
        /// delete events so that edits to those sources refresh the preview.
        /// </summary>
        private readonly List<Guid> _curveIds;     // source RhinoObject guids; Empty = stale fallback
        /// <summary>
        /// Draws the live preview. It is activated at the end of the constructor and deactivated in
        /// OnClosed, or in ShowCentered when another instance is already open.
        /// </summary>
        private readonly ZRailingConduit _conduit = new ZRailingConduit();
        /// <summary>
        /// Stamped into every baked object's attributes through ZRailingData.Stamp.
        /// </summary>
        private readonly Guid _id;                 // baked set id (existing when editing; else new)
        /// <summary>
        /// Deleted inside the bake's undo record before the new objects are added, so a re-edit
        /// replaces the old set in one undoable step.
        /// </summary>
        private readonly List<Guid> _replace;      // objects to remove first (re-edit)
        /// <summary>
        /// _kept is set only by the Bake button and tells OnClosed to add geometry. _suspend starts
        /// true so that events raised while the constructor seeds controls do nothing; the
        /// constructor clears it just before the first Refresh.
        /// </summary>
        private bool _kept, _suspend = true;
        /// <summary>
        /// Index of the unit whose lengths are in the fields. The Format handler compares the new
        /// selection against it to detect a real switch, and SaveLengths and SaveSettings write
        /// under it.
        /// </summary>
        private int _curUnit;
        /// <summary>
        /// Connector type kept across relabelling of the Connection segment. RebuildConnDropdown
        /// maps Bracket to index 1 and any other value to index 0.
        /// </summary>
        private HandConnType _pendingConn = HandConnType.Standoff;
        /// <summary>
        /// Segment index 0 means millimetres and any other index means inches.
        /// </summary>
        UnitSystem DisplayUnit => _unit.SelectedIndex != 0 ? UnitSystem.Inches : UnitSystem.Millimeters;
        /// <summary>
        /// Identity when the display unit equals the model unit. Otherwise it multiplies by the
        /// display-to-model scale; for example, with inches shown and a millimetre model, 42
        /// becomes 42 × 25.4 = 1066.8.
        /// </summary>
        double ToModel(double v) =>
            DisplayUnit == _doc.ModelUnitSystem
                ? v
                : v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem);
        /// <summary>
        /// Inverse of ToModel. ApplyParams uses it to bring stored model values into the fields,
        /// and Recompute uses it for the height and gap texts.
        /// </summary>
        double FromModel(double v) =>
            DisplayUnit == _doc.ModelUnitSystem
                ? v
                : v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit);
        /// <summary>
        /// Inches get a double-quote mark after the number; millimetre texts get no suffix.
        /// </summary>
        string Suffix => _unit.SelectedIndex != 0 ? "\"" : "";

        // Format (Unit) switch: plain labels.
        private readonly ZSegment _unit = new ZSegment("mm", "inch") { Width = CtrlW };

        // UNIVERSAL: overall height, offset, flip.
        private readonly ZNumberField _height   = Num(0, 1300, 700);
        /// <summary>
        /// Offset is the one length whose real minimum is negative (−1,000,000); its visual range
        /// is reset per unit by SetVisualBounds.
        /// </summary>
        private readonly ZNumberField _offset   = Num(-1000000, 300, -300);
        /// <summary>
        /// Read as Params.Flip; the engine decides what flipping changes.
        /// </summary>
        private readonly ZCheckBox _flip = new ZCheckBox { Text = "Flip In/Out", ToolTip = "Flip which side of the path curve\nthe railing's Offset extends toward." };

        // STYLE: global System.
        private readonly DropDown _system = new DropDown { Width = CtrlW, Height = 18 };
        // per-section fields (initial ranges are the mm set; SetVisualBounds re-ranges per unit)
        // Guardrail
        private readonly ZNumberField _guardDia = Num(0, 60, 20);
        /// <summary>
        /// Index 1 means Fixed and 0 means Even. CurrentParams reads this segment instead of
        /// _postMode only when System is Guardrail.
        /// </summary>
        private readonly ZSegment _guardSpacing = new ZSegment("Even", "Fixed") { Width = CtrlW };
        private readonly ZNumberField _guardMaxSp = Num(0, 2000, 900);
        /// <summary>
        /// Replaces _horizMode in CurrentParams while System is Guardrail; index 1 means Count.
        /// </summary>
        private readonly ZSegment _guardMode    = new ZSegment("Spacing", "Count") { Width = CtrlW };
        /// <summary>
        /// Whole-number field (no decimals) limited to 1–100; CurrentParams truncates it to int as
        /// HorizCount in Guardrail mode.
        /// </summary>
        private readonly ZNumberField _guardCount = new ZNumberField { MinValue = 1, MaxValue = 100, VisualMin = 1, VisualMax = 10,
            DecimalPlaces = 0, Width = CtrlW };
        /// <summary>
        /// Mid-rail gap for Guardrail; it stands in for _horizGap in CurrentParams.
        /// </summary>
        private readonly ZNumberField _guardGap = Num(0, 150, 50);
        private readonly ZSegment _guardType    = new ZSegment("Segmented", "Two-Tier") { Width = CtrlW };   // inverted-U units vs a continuous two-tier ramp
        /// <summary>
        /// Only laid out by RebuildGuard when Type is Two-Tier.
        /// </summary>
        private readonly ZNumberField _guardLowerH = Num(0, 900, 300);
        private readonly ZCheckBox _guardBaseOn = new ZCheckBox { Text = "Base Plate", ToolTip = "Generate a mounting base plate\nunder each guardrail post/leg." };
        /// <summary>
        /// With allowDouble the kind list gains a third entry, Double (index 2). Get still sends a
        /// Rect profile; PostDouble in CurrentParams carries the difference.
        /// </summary>
        private readonly ProfileCtl _post = new ProfileCtl(allowDouble: true);
        /// <summary>
        /// Post distribution for non-Guardrail systems; index 1 means Fixed.
        /// </summary>
        private readonly ZSegment _postMode = new ZSegment("Even", "Fixed") { Width = CtrlW };
        /// <summary>
        /// Post spacing for non-Guardrail systems; in Guardrail mode _guardMaxSp is used instead.
        /// </summary>
        private readonly ZNumberField _maxSp = Num(0, 2000, 900);
        /// <summary>
        /// Its index is cast directly to CornerPostMode, so the option order has to match that
        /// enum.
        /// </summary>
        private readonly ZSegment _cornerMode = new ZSegment("Single", "Split") { Width = CtrlW };
        private readonly ZCheckBox _facet = new ZCheckBox { Text = "Linearize Path", ToolTip =
            "Straighten the input curve into\nline segments at each post node,\ninstead of following the curve's\nown fine curvature." };
        // Baluster
        private readonly ZNumberField _gap = Num(0, 150, 50);
        /// <summary>
        /// Baluster section; its kind and sizes feed BalusterProfile.
        /// </summary>
        private readonly ProfileCtl _bal = new ProfileCtl();
        // Cable
        private readonly ZSegment _horizMode = new ZSegment("Spacing", "Count") { Width = CtrlW };
        /// <summary>
        /// Vertical gap used when the Cable mode is Spacing (index 0).
        /// </summary>
        private readonly ZNumberField _horizGap = Num(0, 150, 50);
        /// <summary>
        /// Whole-number bar count (1–100) used when the Cable mode is Count.
        /// </summary>
        private readonly ZNumberField _horizCount = new ZNumberField { MinValue = 1, MaxValue = 100, VisualMin = 1, VisualMax = 10,
            DecimalPlaces = 0, Width = CtrlW };
        /// <summary>
        /// Top and bottom bar margins; only the Cable layout shows them.
        /// </summary>
        private readonly ZNumberField _horizTopM = Num(0, 150, 25);
        private readonly ZNumberField _horizBotM = Num(0, 150, 25);
        /// <summary>
        /// Cable/bar section; the bake extrudes bars from it directly instead of using blocks.
        /// </summary>
        private readonly ProfileCtl _horiz = new ProfileCtl();
        // Glass/Metal panels
        private readonly ZToggleSwitch _glassPosts = new ZToggleSwitch();
        /// <summary>
        /// Glass thickness with a 6.35–25.4 visual range in millimetres.
        /// </summary>
        private readonly ZNumberField _glassThk = Num(0, 25.4, 6.35);
        private readonly ZNumberField _glassGap = Num(0, 25, 5);
        private readonly ZNumberField _glassClr = Num(0, 150, 50);
        /// <summary>
        /// Metal panel gap and clearance mirror the glass pair but are stored under their own keys.
        /// </summary>
        private readonly ZNumberField _metalGap = Num(0, 25, 5);
        private readonly ZNumberField _metalClr = Num(0, 150, 50);
        /// <summary>
        /// Each inset field feeds two parameters in CurrentParams: top and bottom, or left and
        /// right.
        /// </summary>
        private readonly ZNumberField _metalInsetTB = Num(0, 100, 20);
        private readonly ZNumberField _metalInsetLR = Num(0, 100, 20);
        // per-rail on/off toggles (the section heads carry them).
        private readonly ZToggleSwitch _topOn = new ZToggleSwitch(), _intermedOn = new ZToggleSwitch();

        // per-section profiles; per-unit defaults in LoadLengths
        private readonly ProfileCtl _top = new ProfileCtl(), _intermed = new ProfileCtl();
        /// <summary>
        /// Post base plate switch; it becomes PostBase.
        /// </summary>
        private readonly ZCheckBox _postBaseOn = new ZCheckBox { Text = "Base Plate", ToolTip = "Generate a mounting base plate\nunder each post." };
        // post-top saddle fitting (only meaningful with the intermediate rail on)
        private readonly ZCheckBox _postTop = new ZCheckBox { Text = "Fitting", ToolTip =
            "Post-top saddle fitting bridging\nthe post up to the top rail.\nOnly meaningful when Intermediate\nRail is on (the post stops there)." };
        private readonly ZNumberField _postTopDrop = Num(0, 150, 25);  // how far the intermediate rail sits BELOW the top rail (like botClr)
        /// <summary>
        /// Bottom rail switch. UpdateEnables greys the bottom section and the Clear rows from it.
        /// </summary>
        private readonly ZToggleSwitch _botOn = new ZToggleSwitch();
        private readonly ProfileCtl _bot = new ProfileCtl();
        private readonly ZNumberField _botClr = Num(0, 150, 25);   // bottom face height above the floor
        /// <summary>
        /// The extension switch is enabled only while the handrail is on, and it gates the Ext,
        /// Return and Corner R rows.
        /// </summary>
        private readonly ZToggleSwitch _handOn = new ZToggleSwitch(), _handExt = new ZToggleSwitch { ToolTip =
            "Extend the handrail's open ends into\nan ADA-compliant level extension\n(Down/Wall/Loop return)." };
        private readonly ProfileCtl _hand = new ProfileCtl();
        /// <summary>
        /// Handrail height and lateral projection; both are converted with ToModel.
        /// </summary>
        private readonly ZNumberField _handH = Num(0, 1100, 700), _handLat = Num(0, 150, 25);
        private readonly ZNumberField _handExtLen = Num(0, 450, 150);   // ADA: 12" min
        /// <summary>
        /// Index 0 Down, 1 Wall, 2 Loop. CurrentParams clamps it to 0–2 before casting to
        /// HandReturn.
        /// </summary>
        private readonly ZSegment _handReturn = new ZSegment("Down", "Wall", "Loop") { Width = CtrlW };
        private readonly ZNumberField _handCornerR = Num(0, 150, 25);
        /// <summary>
        /// RebuildConnDropdown rewrites the first option's text to Standoff or Bar depending on the
        /// handrail kind.
        /// </summary>
        private readonly ZSegment _handConn = new ZSegment("Standoff", "Bracket") { Width = CtrlW };
        // containers for the layout
        private Panel _infillBox;                 // infill collapsible slot
        private StackLayout _infillStack;         // vertical stack of the infill rows
        /// <summary>
        /// Row tables created once in BuildContent. RebuildInfill re-adds a subset of them to
        /// _infillStack, so the controls keep their values and handlers across switches.
        /// </summary>
        private TableLayout _rowGap, _rowBalSec, _rowHMode, _rowHGap, _rowHCount, _rowHTopM, _rowHBotM, _rowHSec,
                            _rowGThk, _rowGGap, _rowGClr, _rowMGap, _rowMClr, _rowMInsetTB, _rowMInsetLR;
        /// <summary>
        /// After BuildContent all four rail fields refer to the same RAIL GroupBox, so setting
        /// Visible on any of them shows or hides the whole rail column.
        /// </summary>
        private GroupBox _topBox, _botBox, _handBox, _postBox, _guardBox, _intermedBox;
        private Panel _postSlot;                  // swaps POST section vs GUARDRAIL section by System
        /// <summary>
        /// Rows kept so that UpdateEnables can grey their labels or whole rows in place.
        /// </summary>
        private TableRow _postSecRow, _topSecRow, _botSecRow, _botClrRow, _handSecRow, _handConnRow,
            _handHRow, _handLatRow, _handExtLenRow, _handReturnRow, _handCornerRRow;
        // rows greyed in place by UpdateEnables
        private TableRow _dropRow,                          // the intermediate rail DROP row
                         _intermedSecRow, _glassClrRow, _metalClrRow;
        // Guardrail group parts (rebuilt by RebuildGuard):
        private TableRow _guardModeRow;
        /// <summary>
        /// Cleared and refilled by RebuildGuard each time the guardrail Type or Mode changes.
        /// </summary>
        private StackLayout _guardStack;
        private readonly Button _btnReset = ZDialog.Btn("Reset");
        private readonly Button _btnBake = ZDialog.Btn("Bake");
        private readonly Button _btnCancel = ZDialog.Btn("Cancel");
        /// <summary>
        /// Refresh only triggers this debouncer; the constructor binds it to Recompute, so bursts
        /// of edits collapse into fewer rebuilds.
        /// </summary>
        private readonly ZDebouncer _debouncer = new ZDebouncer(0.12);

        /// <summary>
        /// The order of the steps matters. Controls are seeded while _suspend is true, then the
        /// layout is built, handlers are wired and the section layout is brought in line, and only
        /// then is the conduit turned on, _suspend cleared and the first Refresh issued. A non-null
        /// preset (a re-edit) supplies the values; otherwise stored settings do.
        /// </summary>
        public ZRailingDialog(RhinoDoc doc, List<Curve> curves, List<Guid> curveIds, ZRailingParams preset = null,
                              Guid? existingId = null, List<Guid> replace = null)
        {
            _doc = doc;
            _curves = curves;
            // A null list becomes empty; LiveCurves then returns _curves as given and no document
            // events are subscribed.
            _curveIds = curveIds ?? new List<Guid>();
            // Editing keeps the existing set id so that the baked objects carry the same id;
            // creating gets a fresh one.
            _id = existingId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            // The title also goes to the conduit so the viewport overlay names the mode.
            Title = existingId.HasValue ? "Edit Railing" : "Create Railing";
            _conduit.Title = Title;
            ZDialog.MakeFixed(this);
            // Bound before anything can call Refresh, so the first trigger already reaches
            // Recompute.
            _debouncer.Bind(Recompute);

            // Item order 0–4 has to match SysGuardrail..SysMetal and SystemMap.
            _system.Items.Add("Guardrail");
            _system.Items.Add("Baluster");
            _system.Items.Add("Cable");
            _system.Items.Add("Glass");
            _system.Items.Add("Metal");
            // Baluster is selected while the dialog is being seeded.
            _system.SelectedIndex = SysBaluster;
            // Guardrail defaults: Segmented, Even, Count. LoadGlobal or ApplyParams overwrites
            // them next.
            _guardType.SelectedIndex = 0;
            _guardSpacing.SelectedIndex = 0;
            _guardMode.SelectedIndex = 1;

            // Format follows the default unit.
            _curUnit = ZDialog.DefaultUnitIndex(doc);
            // Selecting the unit here fires the Format handler only after Wire, which has not run
            // yet, so nothing is saved or loaded at this point.
            _unit.SelectedIndex = _curUnit;

            // ApplyParams sets the bounds from _curUnit, which is why _curUnit is assigned above
            // first.
            if (preset != null)
                ApplyParams(preset);
            else
            {
                // Switches, modes and kinds first, then the current unit's lengths together with
                // that unit's bounds.
                LoadGlobal();
                LoadLengths(_curUnit);   // seed the per-unit lengths of the current unit
            }

            // BuildContent creates the rows, stacks and boxes that Wire and the Rebuild/Update
            // calls below touch, so it has to come first.
            BuildContent();
            // Handlers are attached while _suspend is still true, so the control changes made by
            // the following calls do not trigger rebuilds.
            Wire();
            UpdateEnables();
            // These fill the infill and guardrail stacks, show the right section for the system
            // and set the connector labels before the window is shown.
            RebuildInfill();
            RebuildGuard();
            UpdateGroupVis();
            RebuildConnDropdown();

            // The conduit is active before _suspend clears, so the first Recompute from the
            // Refresh below has somewhere to draw.
            _conduit.SetActive(true);
            _suspend = false;
            Refresh();

            // Captured-path tracking: while the session points at real source curves,
            // follow their guids so an edited or deleted source refreshes the preview.
            if (_curveIds.Any(id => id != Guid.Empty))
            {
                // Both handlers only queue a Refresh; OnClosed and ShowCentered remove them.
                RhinoDoc.ReplaceRhinoObject += OnCurveReplaced;
                RhinoDoc.DeleteRhinoObject += OnCurveDeleted;
            }
        }

        // ---------------- control builders ----------------
        // Numeric stepper: real maximum far above the visual range, 2 decimals.
        private static ZNumberField Num(double min, double visualMax, double visualMin = 0) =>
        new ZNumberField { MinValue = min, MaxValue = 1000000, VisualMin = visualMin, VisualMax = visualMax,
              DecimalPlaces = 2, Width = CtrlW,
              LabelOutside = true };

        /// <summary>
        /// Returns three cells: the fixed-width label, the control, and an empty scaling cell that
        /// absorbs leftover width. A tip goes on both the label and the control.
        /// </summary>
        private static TableRow Row(string label, Control ctrl, string tip = null)
        {
            // Left-aligned per-row name label in the fixed shared label column, centered vertically.
            Label lab = new Label { Text = label, Width = LabelW, VerticalAlignment = VerticalAlignment.Center };
            // The same tip text is attached to both, so hovering either shows it.
            if (tip != null) { lab.ToolTip = tip; ctrl.ToolTip = tip; }
            return new TableRow(lab, ctrl, new TableCell(null, true));
        }

        // Collapsible section block: a '+'/'-' PIP + the UPPERCASE label on ONE line (the
        // pip + label are the click target), an optional toggle on the right, and an
        // optional rule above. The content goes into 'slot' (default open).
        private static Control CollapsibleRow(string label, ZToggleSwitch toggle, Panel slot, Control content,
                                              bool startOpen = true, string tip = null,
                                              bool subLevel = false, bool showTopRule = true)
        {
            // Open or closed state lives only in slot.Content (null means collapsed). The click
            // handler swaps it and keeps the pip's +/− in step.
            var pip = new ZDialog.TickPip(startOpen, subLevel);
            // Sub-level title: lighter-weight text.
            var lbl = new Label { Text = label.ToUpperInvariant(),
                                   Font = subLevel ? ZDialog.SubHeaderFontLight : ZDialog.SubHeaderFont,
                                   TextColor = ZDialog.SubHeaderTextColor };
            if (tip != null) { lbl.ToolTip = tip; if (toggle != null) toggle.ToolTip = tip; }

            // ONE line: pip · label · (toggle on the right).
            var head = new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { pip, lbl }
            };
            // Wrapping pip and label in a Panel gives one click target with a pointer cursor; the
            // toggle stays outside it so flipping it does not collapse the section.
            var capClick = new Panel { Content = head, Cursor = Cursors.Pointer };   // click target = pip + label

            var hdr = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center };
            // The click target expands to take the free width, which pushes the optional toggle to
            // the right edge.
            hdr.Items.Add(new StackLayoutItem(capClick, true));                       // pip+label take the remaining width
            if (toggle != null) hdr.Items.Add(toggle);

            var blk = new StackLayout { Spacing = 4, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // The rule is a one-unit-high panel in the table line colour above the header.
            if (showTopRule) blk.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            blk.Items.Add(hdr);
            // Only the header is in the returned block; the caller places 'slot' as the next item,
            // so collapsing removes the content while the header stays.
            var span = new Panel { Content = blk };

            // A section that starts closed has an empty slot until its first click.
            slot.Content = startOpen ? content : null;
            capClick.MouseDown += (_, e) =>
            {
                // The next state is the opposite of the current one: an empty slot opens.
                bool open = slot.Content == null;                        // currently collapsed?
                slot.Content = open ? content : null;
                pip.SetOpen(open);
                // Marks the click handled so it is not processed further.
                e.Handled = true;
                // re-layout the window after opening
                if (open && span.ParentWindow != null) ZTheme.RefreshLate(span.ParentWindow);
            };

            // Width is authored explicitly (shared row width RowW).
            span.Width = RowW;
            return span;
        }

        // Grey/ungrey every control of a row (label included) in place, with no
        // layout change.
        private static void SetRowEnabled(TableRow row, bool on)
        {
            // Null cells (such as Row's trailing spacer) match no case and are skipped. Every
            // other cell is a Control, so its Enabled flag follows 'on' whichever typed case
            // matches.
            foreach (TableCell cell in row.Cells)
            {
                switch (cell.Control)
                {
                    case ZNumberField h: h.Enabled = on; break;
                    case ZSegment c: c.Enabled = on; break;
                    case ZRangeSlider r: r.Enabled = on; break;
                    case Control x: x.Enabled = on; break;
                }
            }
        }

        // Grey/ungrey only the row's label (first cell).
        private static void SetLabelEnabled(TableRow row, bool on)
        {
            // Used for profile rows, whose Kind/A/B parts are greyed by ProfileCtl.SetEnabled
            // (which keeps B off for circles), so only the label is touched here.
            if (row.Cells.Count > 0 && row.Cells[0].Control != null)
                row.Cells[0].Control.Enabled = on;
        }

        // A single row in its own shared-width table.
        private static TableLayout RowTable(TableRow row) =>
            new TableLayout { Spacing = new Size(8, 0), Width = RowW, Rows = { row } };

        // Several rows in one shared-width table, no padding.
        private static TableLayout TableNP(params TableRow[] rows)
        {
            // 8 between columns and 6 between rows; the width is RowW like every other row table.
            var table = new TableLayout { Spacing = new Size(8, 6), Width = RowW };
            foreach (TableRow row in rows) table.Rows.Add(row);
            return table;
        }

        // Titled group box: 10 dp padding, 6 dp spacer between items.
        private static GroupBox GBox(string title, params Control[] items)
        {
            // No padding between items of the stack itself; spacing comes from the 6-high spacer
            // panels added below.
            var stack = new StackLayout { Padding = new Padding(10), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
            for (int i = 0; i < items.Length; i++)
            {
                // The spacer goes before every item except the first, so N items get N−1 gaps.
                if (i > 0) stack.Items.Add(new Panel { Height = 6 });
                stack.Items.Add(items[i]);
            }
            // The title shows on the GroupBox frame.
            return new GroupBox { Text = title, Content = stack };
        }

        // ================== layout ==================

        private void BuildContent()
        {
            // GENERAL: Format, System, Height, Offset, then the Flip/Linearize pair.
            GroupBox generalBox = GBox("GENERAL",
                TableNP(
                    Row("Format", _unit, "Unit for all length inputs; converted to\nthe model's units on use."),
                    Row("System", _system, "Infill system: Baluster / Cable / Glass /\nGuardrail."),
                    Row("Height", _height, "Total railing height (post top = top-rail\ntop). Clamped 36\"-108\"."),
                    Row("Offset", _offset, "Horizontal shift of the railing off the path\n(+ = left of travel).")),
                ZDialog.CheckGrid2(RowW, new Control[] { _flip, _facet }));
            // Built before postCont so that the row instance can be placed in the post table.
            _postSecRow = Row("Section", _post.Row, "Post cross section (all posts share it):\nCircle diameter, or Rect (along x across).");

            // ---------- POST content ----------
            var postCont = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
            // The post table and then, after a 6-high gap, the Base Plate and Fitting checkboxes.
            postCont.Items.Add(TableNP(
                _postSecRow,
                Row("Corner", _cornerMode, "Single: one shared post at the corner.\nSplit: no post at the corner; two posts\noffset 10\" along each leg instead."),
                Row("Distribution", _postMode, "Even: equalize post spacing up to Spacing\nper leg.\nFixed: exact Spacing interval, remainder at\nthe end."),
                Row("Spacing", _maxSp, "Post spacing (Even = max span, Fixed =\nexact interval); corners/ends always carry\na post.")));
            postCont.Items.Add(new Panel { Height = 6 });
            postCont.Items.Add(ZDialog.CheckGrid2(RowW, new Control[] { _postBaseOn, _postTop }));

            // ---------- GUARDRAIL (filled by RebuildGuard) ----------
            _guardStack = new StackLayout { Padding = new Padding(10), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
            // Its content is filled by RebuildGuard; UpdateGroupVis puts this box into _postSlot
            // in Guardrail mode.
            _guardBox = new GroupBox { Text = "GUARDRAIL", Content = _guardStack };

            // ---------- INFILL rows (stacked by RebuildInfill) ----------
            _rowGap = RowTable(Row("Gap", _gap, "Max clear gap between balusters; each span\nis evenly divided to keep the gap under this.\n4\" sphere rule."));
            // Each infill row is wrapped in its own table so that RebuildInfill can stack any
            // subset with uniform spacing.
            _rowBalSec = RowTable(Row("Section", _bal.Row, "Baluster cross section."));
            _rowHMode = RowTable(Row("Mode", _horizMode, "Spacing: auto count so the vertical gap\nstays under Gap.\nCount: an exact number of bars, evenly\nstacked."));
            _rowHGap = RowTable(Row("Gap", _horizGap, "Max vertical clear gap between horizontal\nbars (Spacing mode). 4\" sphere rule."));
            _rowHCount = RowTable(Row("Count", _horizCount, "Exact number of horizontal bars (Count\nmode)."));
            _rowHTopM = RowTable(Row("Top mgn", _horizTopM, "Inset of the top-most bar below the zone\ntop (top rail underside / post top)."));
            _rowHBotM = RowTable(Row("Bot mgn", _horizBotM, "Inset of the bottom-most bar above the\nzone bottom (bottom rail top / floor)."));
            _rowHSec = RowTable(Row("Section", _horiz.Row, "Horizontal bar / cable cross section\n(usually round)."));
            _rowGThk = RowTable(Row("Thick", _glassThk, "Glass panel thickness (swept horizontally,\ncentered on the path)."));
            _rowGGap = RowTable(Row("Gap", _glassGap, "Mounting gap between the glass edge and\neach post face."));
            // The TableRow is kept for UpdateEnables to grey; its wrapping table is what goes into
            // the infill stack.
            _glassClrRow = Row("Clear", _glassClr, "Glass bottom edge height above the floor\n(independent of the bottom rail).");
            _rowGClr = RowTable(_glassClrRow);
            _rowMGap = RowTable(Row("Gap", _metalGap, "Mounting gap between the metal panel edge\nand each post face."));
            _metalClrRow = Row("Clear", _metalClr, "Metal panel bottom edge height above the\nfloor (independent of the bottom rail).");
            _rowMClr = RowTable(_metalClrRow);
            _rowMInsetTB = RowTable(Row("Inset T/B", _metalInsetTB, "Metal panel inward offset from its top and\nbottom edges."));
            _rowMInsetLR = RowTable(Row("Inset L/R", _metalInsetLR, "Metal panel inward offset from its left and\nright edges."));
            // Emptied and refilled by RebuildInfill on system and cable-mode changes.
            _infillStack = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };

            // DIVISION: Post (with the framed/frameless switch) on top, Infill below.
            var postSlot = new Panel();
            // The slot that receives _infillStack; the Infill head's click empties or refills it.
            _infillBox = new Panel();
            // Items alternate header, slot, header, slot; GBox inserts a 6-high gap between each.
            // The Post head carries the framed/frameless switch (_glassPosts).
            _postBox = GBox("DIVISION",
                CollapsibleRow("Post", _glassPosts, postSlot, postCont,
                    tip: "Framed vs frameless post: only\nmeaningful/enabled in Glass/Metal.", showTopRule: false),
                postSlot,
                CollapsibleRow("Infill", null, _infillBox, _infillStack),
                _infillBox);

            // ---------- RAIL COLUMN ----------
            // Order under each cap head: Section, then the behavior. Intermediate has Section + Drop
            // (how far it sits below the top rail, like bottom Clear).
            _topSecRow = Row("Section", _top.Row, "Top rail cross section (its top face = total\nHeight).");
            // Intermediate rows: the label here and the whole Drop row are greyed together with
            // the intermediate profile.
            _intermedSecRow = Row("Section", _intermed.Row, "Intermediate rail cross section (independent\nof the top rail).");
            // Drop becomes PostTopDrop in model units.
            _dropRow = Row("Drop", _postTopDrop, "How far this rail sits below the top rail\n(like the bottom-rail Clear).");
            _botSecRow = Row("Section", _bot.Row, "Bottom rail cross section.");
            _botClrRow = Row("Clear", _botClr, "Bottom rail bottom-face height off the\nfloor; balusters sit on its top.");

            // Rail captions are clickable collapsibles (default open); '_topBox' is the whole RAIL block.
            TableLayout topCap = TableNP(_topSecRow);
            // Each rail's rows go in one table that its collapsible head opens or closes.
            TableLayout intermCap = TableNP(_intermedSecRow, _dropRow);
            TableLayout botCap = TableNP(_botSecRow, _botClrRow);
            var topSlot = new Panel();
            var intermSlot = new Panel();
            var botSlot = new Panel();
            // Handrail rows; UpdateEnables greys them from the handrail and extension switches.
            _handSecRow = Row("Section", _hand.Row, "Handrail cross section (usually round).");
            // The Connection row's first option is relabelled by RebuildConnDropdown.
            _handConnRow = Row("Connection", _handConn, "Handrail connector block (editable).\nFrameless glass connects to the glass; else\nto the posts.\nCircle handrail: Standoff/Bracket.\nRect handrail: Bar/Bracket.");
            _handHRow = Row("Height", _handH, "Handrail mounting height (independent of\ntotal Height).");
            _handLatRow = Row("Lateral", _handLat, "Handrail horizontal projection off the\ncenterline (toward the +Offset side).");
            _handExtLenRow = Row("Ext", _handExtLen, "Level extension length at each open end\n(ADA top = 12\").");
            _handReturnRow = Row("Return", _handReturn, "End return after the extension:\nDown: drop to floor.\nWall: short leg back to the wall.\nLoop: hook down and back, connecting to the\nnearest post (ADA \"not a protruding object\"\ndetail).");
            _handCornerRRow = Row("Corner R", _handCornerR, "Fillet radius at the return's turns (and any\nsharp path kink the handrail passes\nthrough).");
            // The rows under the handrail head; the extension rows follow below the ADA
            // sub-header.
            TableLayout handCap = TableNP(_handSecRow, _handConnRow, _handHRow, _handLatRow);
            // Gated by _handExt in UpdateEnables.
            TableLayout handMore = TableNP(_handReturnRow, _handExtLenRow, _handCornerRRow);
            var handSlot = new Panel();
            // the HANDRAIL cap + the "ADA Extension" sub-header carrying the _handExt toggle.
            var handCont = new StackLayout
            {
                Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left,
                Items = { handCap, new StackLayoutItem(new Panel { Height = 6 }), ZDialog.SubHeaderRow("ADA Extension", RowW, _handExt, true), new StackLayoutItem(new Panel { Height = 6 }), handMore }
            };

            // One GroupBox holds the top, intermediate, bottom and handrail heads with their
            // slots.
            _topBox = GBox("RAIL",
                CollapsibleRow("Top Rail", _topOn, topSlot, topCap,
                    tip: "Generate the top rail. Forced ON\nand locked when System = Baluster.", showTopRule: false),
                topSlot,
                CollapsibleRow("Intermediate Rail", _intermedOn, intermSlot, intermCap, tip: "Generate an independently-toggled\nrail sitting below the top rail (only\navailable when Top Rail is on)."),
                intermSlot,
                CollapsibleRow("Bottom Rail", _botOn, botSlot, botCap, tip: "Generate the bottom rail. Forced ON\nwhen System = Baluster; forced OFF\nfor a frameless glass/metal wall."),
                botSlot,
                CollapsibleRow("Handrail", _handOn, handSlot, handCont, tip: "Generate an independent ADA-style\nhandrail, separate from the top rail."),
                handSlot);
            // The three aliases keep UpdateGroupVis reading as four separate boxes, though all are
            // this one box.
            _intermedBox = _topBox; _botBox = _topBox; _handBox = _topBox;   // UpdateGroupVis toggles their visibility

            // _postSlot holds ONE of DIVISION / GUARDRAIL at a time; the RAIL column is
            // always present.
            _postSlot = new Panel { Content = _postBox };
            // Left column: GENERAL over the DIVISION/GUARDRAIL slot.
            var leftCol = new DynamicLayout { Spacing = new Size(0, 8) };
            leftCol.Add(generalBox);
            leftCol.Add(_postSlot);
            // The trailing null entry adds an empty row after the boxes.
            leftCol.Add((Control)null);
            var rightCol = new DynamicLayout { Spacing = new Size(0, 8) };
            rightCol.Add(_topBox);
            rightCol.Add((Control)null);

            // The two columns sit side by side, top-aligned.
            var columns = new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Top,
                Items = { leftCol, rightCol }
            };
            // Outer layout: the columns, then the button row, 8 apart with 12 padding.
            var layout = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };   // gap 8, edges 12
            layout.Add(columns);
            // Reset on the left; Bake and Cancel on the right.
            layout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnBake, _btnCancel }));
            // Assigning Content makes the built tree the window's content.
            Content = layout;
        }

        private void Wire()
        {
            // These handlers call Refresh without checking _suspend, because Refresh checks it
            // itself. A new numeric field needs to be added to this list to update the preview
            // live.
            IEnumerable<ZNumberField> steppers = new[]
            {
                _height, _offset, _maxSp, _gap, _botClr,
                _handH, _handLat, _handExtLen, _handCornerR,
                _horizGap, _horizCount, _horizTopM, _horizBotM,
                _glassThk, _glassGap, _glassClr, _postTopDrop,
                _guardDia, _guardMaxSp, _guardCount, _guardGap, _guardLowerH, _metalGap, _metalClr, _metalInsetTB, _metalInsetLR
            }.Concat(_post.Steppers).Concat(_bal.Steppers).Concat(_horiz.Steppers)
             .Concat(_top.Steppers).Concat(_bot.Steppers).Concat(_hand.Steppers).Concat(_intermed.Steppers);
            // The profile A/B fields are included through each ProfileCtl's Steppers.
            foreach (ZNumberField n in steppers) n.ValueChanged += (_, _) => Refresh();
            // Plain switches that change only parameters, not the layout, just refresh.
            _flip.CheckedChanged += (_, _) => { if (!_suspend) Refresh(); };
            _facet.CheckedChanged += (_, _) => { if (!_suspend) Refresh(); };
            // Framed/frameless changes which Clear rows and corner modes are usable, so
            // UpdateEnables runs before the rebuild.
            _glassPosts.CheckedChanged += (_, _) =>
            {
                if (_suspend) return;
                UpdateEnables();
                Refresh();
            };
            _postMode.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
            _cornerMode.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
            // Changing System re-applies the rail defaults and swaps the infill/post sections.
            _system.SelectedIndexChanged += (_, _) =>
            {
                // Order: the rail defaults first (their toggles' own handlers run here), then the
                // infill rows and section visibility for the new system, then UpdateEnables (which
                // forces the top rail on for Baluster), then one rebuild.
                if (_suspend) return;
                ApplySystemRailDefaults();
                RebuildInfill(); UpdateGroupVis();
                UpdateEnables();
                Refresh();
            };
            // Horizontal mode segment swaps Gap <-> Count
            _horizMode.SelectedIndexChanged += (_, _) => { if (_suspend) return; RebuildInfill(); Refresh(); };
            // The Guardrail Distribution change affects only parameters.
            _guardSpacing.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
            // Mode swaps the Count and Gap rows, so the guard stack is rebuilt before the preview.
            _guardMode.SelectedIndexChanged += (_, _) => { if (_suspend) return; RebuildGuard(); Refresh(); };
            _guardType.SelectedIndexChanged += (_, _) => { if (_suspend) return; RebuildGuard(); Refresh(); };   // Segmented <-> Two-Tier swaps the mid-rail fields for Lower height
            _guardBaseOn.CheckedChanged += (_, _) => { if (!_suspend) Refresh(); };
            // The kinds of these profiles only change parameters. ProfileCtl's own handler enables
            // B; the handrail kind is wired separately below.
            foreach (ProfileCtl kr in new[] { _post, _bal, _horiz, _top, _bot, _intermed })
                kr.Kind.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
            // POST ONLY: switching to Double seeds a 1/2" x 1-1/2" (13 x 38 mm) section.
            int prevPostKind = _post.Kind.SelectedIndex;
            // prevPostKind is a captured local that holds the last kind. Sizes are seeded only on
            // a change into Double from another kind and not while suspended; for example, Rect to
            // Double with inches shown sets A = 0.5 and B = 1.5.
            _post.Kind.SelectedIndexChanged += (_, _) =>
            {
                if (!_suspend && _post.Kind.SelectedIndex == 2 && prevPostKind != 2)
                {
                    _post.A.Value = V(13, 0.5); _post.B.Value = V(38, 1.5);
                }
                // Updated even while suspended, so a kind set by code counts as the previous one.
                prevPostKind = _post.Kind.SelectedIndex;
            };
            // The kind has already changed when CurrentConn runs, so a Bracket stays Bracket and
            // index 0 becomes Standoff or Bar for the new kind before the option is relabelled.
            _hand.Kind.SelectedIndexChanged += (_, _) => { if (_suspend) return; _pendingConn = CurrentConn(); RebuildConnDropdown(); Refresh(); };   // relabel the connector options
            // flipping a switch greys its own component live (no rebuild needed)
            foreach (ZToggleSwitch t in new[] { _topOn, _intermedOn, _botOn, _handOn, _handExt })
                t.CheckedChanged += (_, _) => { if (_suspend) return; UpdateEnables(); Refresh(); };
            // The post-top fitting can change enables, so it goes through UpdateEnables like the
            // rail switches.
            _postTop.CheckedChanged += (_, _) => { if (_suspend) return; UpdateEnables(); Refresh(); };
            _postBaseOn.CheckedChanged += (_, _) => { if (!_suspend) Refresh(); };
            _handReturn.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
            // Remembers the choice so a later kind change or Reset can restore the matching index.
            _handConn.SelectedIndexChanged += (_, _) => { if (_suspend) return; _pendingConn = CurrentConn(); Refresh(); };

            // Format switch: save the outgoing unit's lengths, load the incoming unit's.
            _unit.SelectedIndexChanged += (_, _) =>
            {
                // This handler does not check _suspend. Reset relies on setting _curUnit before
                // the index so that this early return fires.
                if (_unit.SelectedIndex == _curUnit) { Refresh(); return; }   // re-select: no churn
                // The outgoing lengths are saved under the old index before _curUnit changes. The
                // incoming set is loaded while suspended, so its many value changes cause one
                // Refresh instead of one each. Values are not converted: each unit keeps its own
                // stored set, and an unsaved inch height falls back to 42.
                SaveLengths(_curUnit);
                _curUnit = _unit.SelectedIndex;
                _suspend = true; LoadLengths(_curUnit); _suspend = false;     // incoming unit's setting
                Refresh();
            };
            _btnReset.Click += (_, _) =>
            {
                // Suspended for the whole reset so that the control changes do not rebuild
                // piecemeal.
                _suspend = true;
                // back to the default unit + its defaults
                _curUnit = ZDialog.DefaultUnitIndex(_doc);
                // _curUnit already equals the new index, so the Format handler takes its no-change
                // branch and saves nothing.
                _unit.SelectedIndex = _curUnit;
                // defaultsOnly ignores stored values; nothing is written back until Bake.
                LoadGlobal(true); LoadLengths(_curUnit, defaultsOnly: true);
                // Runs while still suspended; it restores the saved suspend state when done.
                RebuildConnDropdown();     // relabel to the defaulted kind
                _suspend = false;
                // Layout and enables are brought in line with the defaulted system and switches,
                // then one rebuild follows.
                UpdateEnables(); RebuildInfill(); RebuildGuard(); UpdateGroupVis();
                Refresh();
            };

            // BAKE / CANCEL
            _btnBake.Click += (_, _) => { if (Visible) { _kept = true; SaveSettings(); Close(); } };
            // Cancel leaves _kept false, so OnClosed only tears down the preview.
            _btnCancel.Click += (_, _) => Close();
            // The H key is marked handled so it is not passed further.
            KeyDown += (_, e) => { if (e.Key == Keys.H) e.Handled = true; };
        }

        // ================== live rebuild / refresh ==================
        private void RebuildInfill()
        {
            // Vertically-stacked rows for the selected system.
            int sys = _system.SelectedIndex;   // index == infillType
            // The same row objects are re-added after clearing. Guardrail (index 0) matches no
            // branch and leaves the stack empty.
            _infillStack.Items.Clear();
            // The checks use the index directly, which matches the order of SystemMap.
            if (sys == SysBaluster)
            {   // Baluster: Section, then Gap
                ZDialog.AddSpaced(_infillStack, _rowBalSec, 6);
                ZDialog.AddSpaced(_infillStack, _rowGap, 6);
            }
            else if (sys == SysCable)
            {   // Cable: Section, Mode, then EXACTLY ONE of Gap / Count, then the margins
                ZDialog.AddSpaced(_infillStack, _rowHSec, 6);
                ZDialog.AddSpaced(_infillStack, _rowHMode, 6);
                // Exactly one of Count (mode index 1) or Gap is shown at a time.
                ZDialog.AddSpaced(_infillStack, _horizMode.SelectedIndex == 1 ? _rowHCount : _rowHGap, 6);
                ZDialog.AddSpaced(_infillStack, _rowHTopM, 6);
                ZDialog.AddSpaced(_infillStack, _rowHBotM, 6);
            }
            else if (sys == SysGlass)
            {   // Glass: Thickness, Gap, Clear
                // Glass: Thickness, Gap, then Clear.
                ZDialog.AddSpaced(_infillStack, _rowGThk, 6);
                ZDialog.AddSpaced(_infillStack, _rowGGap, 6);
                ZDialog.AddSpaced(_infillStack, _rowGClr, 6);
            }
            else if (sys == SysMetal)
            {   // Metal: Gap, Clear, Insets
                // Metal: Gap, Clear, then the two inset rows.
                ZDialog.AddSpaced(_infillStack, _rowMGap, 6);
                ZDialog.AddSpaced(_infillStack, _rowMClr, 6);
                ZDialog.AddSpaced(_infillStack, _rowMInsetTB, 6);
                ZDialog.AddSpaced(_infillStack, _rowMInsetLR, 6);
            }
        }

        /// <summary>
        /// Unlike RebuildInfill, this creates new rows and tables around the same field controls
        /// each time.
        /// </summary>
        private void RebuildGuard()
        {
            // Two-Tier (index 1) shows Lower Ht in place of the mid-rail Mode and Count/Gap rows.
            bool ramp = _guardType.SelectedIndex == 1;
            // Removes the previous rows before the new ones are built.
            _guardStack.Items.Clear();
            ZDialog.AddSpaced(_guardStack, RowTable(
                Row("Type", _guardType, "Segmented: independent inverted-U unit per\npost span.\nTwo-Tier: one continuous two-tier pipe with\nU-turn ends (ramp/stair rail).")), 6);
            ZDialog.AddSpaced(_guardStack, RowTable(
                Row("Distribution", _guardSpacing, "Even: equalize unit spacing up to Spacing\nper leg.\nFixed: exact Spacing interval.")), 6);
            ZDialog.AddSpaced(_guardStack, RowTable(
                Row("Spacing", _guardMaxSp, "Unit spacing (each post-to-post span = one\ninverted-U unit, or one post in Two-Tier\nmode).")), 6);
            // Two-Tier branch: the lower rail height replaces the mid-rail settings.
            if (ramp)
                ZDialog.AddSpaced(_guardStack, RowTable(
                    Row("Lower Ht", _guardLowerH, "Lower (child-height) rail height off the path.")), 6);
            else
            {
                ZDialog.AddSpaced(_guardStack, RowTable(
                    Row("Mode", _guardMode, "Mid rails:\nSpacing: auto count so the gap stays under\nGap.\nCount: an exact number.")), 6);
                // Count (mode index 1) or Gap, never both; the row is stored in _guardModeRow.
                _guardModeRow = _guardMode.SelectedIndex == 1
                    ? Row("Count", _guardCount, "Exact number of mid rails inside each unit.")
                    : Row("Gap", _guardGap, "Max vertical clear gap between mid rails.");
                ZDialog.AddSpaced(_guardStack, RowTable(_guardModeRow), 6);
            }
            ZDialog.AddSpaced(_guardStack, RowTable(
                Row("Pipe Ø", _guardDia, "Guardrail pipe diameter (legs, top bend, mid\nrail all share it).")), 6);
            // The base plate checkbox is added without a row table, below the rows.
            ZDialog.AddSpaced(_guardStack, _guardBaseOn, 6);
        }

        // Switching into any non-Guardrail system turns the top and bottom rails on.
        private void ApplySystemRailDefaults()
        {
            // Guardrail hides the rail column, so its switches are left as they are.
            if (_system.SelectedIndex == SysGuardrail) return;   // Guardrail: no rail column
            // Switching only from off to on avoids firing the toggle handler when the switch is
            // already on.
            if (!(_topOn.Checked ?? false)) _topOn.Checked = true;
            if (!(_botOn.Checked ?? false)) _botOn.Checked = true;
        }

        // Guardrail hides the RAIL column and shows the GUARDRAIL section in place of DIVISION.
        private void UpdateGroupVis()
        {
            // Guardrail is the single case that changes visibility.
            bool guard = _system.SelectedIndex == SysGuardrail;             // Guardrail replaces Post

            // All four names refer to the RAIL box, so this hides or shows the whole right column.
            _topBox.Visible = _intermedBox.Visible = _botBox.Visible = _handBox.Visible = !guard;
            // Swaps the left column's lower section between GUARDRAIL and DIVISION.
            _postSlot.Content = guard ? _guardBox : _postBox;
        }

        // Non-applicable rows are greyed in place, never hidden.
        private void UpdateEnables()
        {
            // Baluster forces the top rail on and locks its toggle.
            bool baluster = _system.SelectedIndex == SysBaluster;
            // Setting Checked while not suspended runs the toggle handler, which calls
            // UpdateEnables again; on that pass the switch is already on, so it does not repeat.
            if (baluster && !(_topOn.Checked ?? false)) _topOn.Checked = true;
            // The top rail toggle is locked for Baluster and free otherwise.
            _topOn.Enabled = !baluster;

            // An indeterminate (null) switch counts as off.
            bool top = _topOn.Checked ?? false;
            bool bot = _botOn.Checked ?? false;
            bool hand = _handOn.Checked ?? false;

            // The top profile controls follow the switch; the row label is greyed separately.
            _top.SetEnabled(top);
            SetLabelEnabled(_topSecRow, top);
            // The intermediate switch is usable only with the top rail on, and it counts as on
            // only when both are on.
            _intermedOn.Enabled = top;
            bool intermed = top && (_intermedOn.Checked ?? false);
            // The post-top fitting is enabled only when the intermediate rail is in effect.
            _postTop.Enabled = intermed;
            _intermed.SetEnabled(intermed);
            SetLabelEnabled(_intermedSecRow, intermed);
            // Drop is a plain row, so the whole row is greyed together with its label.
            SetRowEnabled(_dropRow, intermed);

            // Framed/frameless only applies to Glass/Metal; elsewhere posts are always on.
            bool glass = _system.SelectedIndex == SysGlass;
            // Framed/frameless applies only to Glass and Metal.
            bool metal = _system.SelectedIndex == SysMetal;
            bool panel = glass || metal;
            // The switch is locked outside Glass and Metal.
            _glassPosts.Enabled = panel;
            // Outside Glass and Metal the switch is forced on, so returning to a panel system
            // starts framed.
            if (!panel) _glassPosts.Checked = true;
            bool framed = panel && (_glassPosts.Checked ?? false);
            // Clear is editable only for a framed panel wall without a bottom rail.
            bool clearOn = framed && !bot;
            // For a frameless panel without a bottom rail both clearances are set to 0; for
            // example, Glass with posts off and bottom off gives Clear 0 and greys it.
            if (panel && !framed && !bot)
            {
                _glassClr.Value = 0;
                _metalClr.Value = 0;
            }
            SetRowEnabled(_glassClrRow, clearOn);
            SetRowEnabled(_metalClrRow, clearOn);

            // A frameless wall has no corner posts to split.
            bool frameless = panel && !(_glassPosts.Checked ?? false);
            // A frameless wall is forced to Single, and the segment is locked.
            if (frameless && _cornerMode.SelectedIndex != 0) _cornerMode.SelectedIndex = 0;
            _cornerMode.Enabled = !frameless;

            // Bottom rail: profile, label and the Clear row follow its switch.
            _bot.SetEnabled(bot);
            SetLabelEnabled(_botSecRow, bot);
            SetRowEnabled(_botClrRow, bot);

            // Handrail: profile, label, and the Height, Lateral and Connection rows follow its
            // switch.
            _hand.SetEnabled(hand);
            SetLabelEnabled(_handSecRow, hand);
            SetRowEnabled(_handHRow, hand);
            SetRowEnabled(_handLatRow, hand);
            SetRowEnabled(_handConnRow, hand);
            _handExt.Enabled = hand;
            // The extension rows need both the handrail and its extension switch on.
            bool ext = hand && (_handExt.Checked ?? false);
            SetRowEnabled(_handExtLenRow, ext);
            SetRowEnabled(_handReturnRow, ext);
            SetRowEnabled(_handCornerRRow, ext);
        }

        // First connector option reads "Standoff" for a circle handrail, "Bar" for a rect one.
        private void RebuildConnDropdown()
        {
            // Saves and restores _suspend, so the index change below does not rebuild, and a
            // caller that is already suspended stays suspended.
            bool was = _suspend;
            _suspend = true;
            // Kind index 0 (Circle) labels option 0 Standoff; a Rect labels it Bar.
            _handConn.SetOptionText(0, _hand.Kind.SelectedIndex == 0 ? "Standoff" : "Bar");
            // Bracket selects option 1; Standoff and Bar both map to option 0.
            _handConn.SelectedIndex = _pendingConn == HandConnType.Bracket ? 1 : 0;
            _suspend = was;
        }

        private HandConnType CurrentConn()
        {
            // Option 1 is Bracket. Otherwise the kind decides; for example, option 0 with a Rect
            // handrail gives Bar.
            if (_handConn.SelectedIndex == 1) return HandConnType.Bracket;
            return _hand.Kind.SelectedIndex == 0 ? HandConnType.Standoff : HandConnType.Bar;
        }

        private void Refresh()
        {
            // While suspended, edits made by code never reach the debouncer.
            if (_suspend) return;
            // Always debounced: every edit funnels here.
            _debouncer.Trigger();
        }

        private void Recompute()
        {
            // Checked again because the debouncer can fire after a suspended phase has begun.
            if (_suspend) return;
            // Every step that can throw is inside the try, so a failing build ends as a warning in
            // the viewport instead of an exception on the UI path.
            try
            {
                // All lengths in the parameters are converted to model units.
                ZRailingParams p = CurrentParams();
                // 4" in model units for the engine; a quarter of it (1") sizes the fixings.
                double fourInch = 4.0 * RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem);
                // The 4-inch reference is in model units; in a millimetre model it is 4 × 25.4 =
                // 101.6.
                Result res = Build(LiveCurves(), p, _doc.ModelAbsoluteTolerance, fourInch);

                // The last argument is the stretch axis of each instance; the bake's AddInstances
                // reads 0 as X and any other value as Z.
                List<Mesh> meshes = InstanceMeshes(res.UnitExtrusion(res.PostProfile), res.Posts, 2);
                meshes.AddRange(InstanceMeshes(res.UnitExtrusion(res.BalusterProfile), res.Balusters, 2));
                // Straight bars are unit bars stretched along X; curved ones follow as breps.
                meshes.AddRange(InstanceMeshes(res.UnitBar(res.HorizProfile), res.Horizontals, 0));
                meshes.AddRange(ToMeshes(res.HorizontalsCurved));
                _conduit.SetSolids(meshes);
                // Top and bottom rail breps are meshed together into one rail set.
                _conduit.SetRails(ToMeshes(res.TopRail.Concat(res.BottomRail).ToList()));
                _conduit.SetHandrail(ToMeshes(res.Handrail, HandrailMP));
                // Connectors are placed with a per-frame stretch along X through ConnXform.
                _conduit.SetConnectors(ToMeshes(PlaceBrepsScaled(res.ConnTemplate, res.ConnFrames)));
                // A quarter of the 4-inch reference (one inch in model units) sizes the fixings.
                _conduit.SetFixings(ToMeshes(GlassFixingBreps(res, fourInch * 0.25)));
                // Glass and metal both use the glass meshing parameters.
                _conduit.SetGlass(GlassMeshes(res.Glass));
                _conduit.SetMetal(GlassMeshes(res.Metal));
                // Guardrail legs are stretched unit extrusions; the top pipe and rails are meshed
                // from breps.
                List<Mesh> guardPipe = InstanceMeshes(res.UnitExtrusion(res.GuardProfile), res.GuardLegs, 2);
                guardPipe.AddRange(ToMeshes(res.GuardTopPipe));
                guardPipe.AddRange(ToMeshes(res.GuardRailUpper));
                guardPipe.AddRange(ToMeshes(res.GuardRailLower));
                _conduit.SetGuardPipe(guardPipe);
                // Guard base plates are unscaled copies of the template at each frame.
                _conduit.SetGuardBase(ToMeshes(PlaceBreps(res.GuardBaseTemplate, res.GuardBaseFrames)));

                // Picks the label and count shown in the overlay; for example, Cable shows "Rails"
                // with the horizontal count. Baluster and Guardrail fall to the default, the
                // baluster count.
                int sys = _system.SelectedIndex;
                (string infillLabel, int infillCount) = sys switch
                {
                    SysGlass => ("Panels", res.GlassCount),
                    SysMetal => ("Panels", res.MetalCount),
                    SysCable => ("Rails", res.HorizontalCount),
                    _ => ("Bal.", res.BalusterCount)
                };
                // Infill "Gap" statistic: '--' on Glass / Metal or with no infill.
                bool noGap = sys is SysGlass or SysMetal;
                // The remaining values are plain texts or lists the conduit displays.
                _conduit.Baselines = res.Baselines;
                // The model height is converted back to the display unit with at most one decimal;
                // for example, 42 inches shows as 42".
                _conduit.HeightText = FromModel(p.Height).ToString("0.#") + Suffix;
                _conduit.PostsText = res.PostCount.ToString();
                _conduit.InfillLabel = infillLabel;
                _conduit.InfillText = infillCount.ToString();
                // A gap is shown only for non-panel systems with at least one infill member;
                // otherwise "--".
                _conduit.GapText = !noGap && infillCount > 0
                    ? FromModel(res.MaxGap).ToString("0.#") + Suffix : "--";
                // The engine's warnings replace the previous list.
                _conduit.Warns = res.Warnings;
            }
            catch (Exception ex)
            {
                // Every layer is cleared, so no geometry from a previous build stays on screen
                // beside the error.
                _conduit.SetSolids(new List<Mesh>());
                _conduit.SetRails(new List<Mesh>());
                _conduit.SetHandrail(new List<Mesh>());
                _conduit.SetConnectors(new List<Mesh>());
                _conduit.SetFixings(new List<Mesh>());
                _conduit.SetGlass(new List<Mesh>());
                _conduit.SetMetal(new List<Mesh>());
                _conduit.SetGuardPipe(new List<Mesh>());
                _conduit.SetGuardBase(new List<Mesh>());
                // The exception message becomes the only warning.
                _conduit.Warns = new List<ZWarning> { ex.Message };
            }
            // Outside the try, so both the success and the failure paths repaint.
            _doc.Views.Redraw();
        }

        // Captured-path tracking handlers.
        private void OnCurveReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Only the captured sources matter. AsyncInvoke queues the Refresh on the Eto UI loop
            // instead of running it inside the document event.
            if (_curveIds.Contains(e.ObjectId))
                Eto.Forms.Application.Instance.AsyncInvoke(Refresh);
        }
        private void OnCurveDeleted(object sender, RhinoObjectEventArgs e)
        {
            // Deleting a source also refreshes; LiveCurves then falls back to the captured copy.
            if (_curveIds.Contains(e.ObjectId))
                Eto.Forms.Application.Instance.AsyncInvoke(Refresh);
        }

        // The path source for Build: the live doc curves while their objects
        // exist (moves and edits refresh the preview), else the captured copies.
        private List<Curve> LiveCurves()
        {
            // Without ids the captured list is returned as given.
            if (_curveIds.Count == 0) return _curves;
            // A new list each call, so the caller may keep it.
            var live = new List<Curve>();
            for (int i = 0; i < _curves.Count; i++)
            {
                Curve cur = _curves[i];
                // The document curve wins when its guid is set, the object is found and its
                // geometry is a valid curve; otherwise the copy at that index is used.
                if (i < _curveIds.Count && _curveIds[i] != Guid.Empty
                    && _doc.Objects.Find(_curveIds[i])?.Geometry is Curve d && d.IsValid)
                    cur = d;
                // Null or invalid curves are dropped, so the result can be shorter than _curves.
                if (cur != null && cur.IsValid) live.Add(cur);
            }
            return live;
        }

        /// <summary>
        /// Converts every length with ToModel. In Guardrail mode the guardrail fields replace the
        /// post distribution/spacing and horizontal mode/gap/count. GlassPosts and MetalPosts are
        /// true unless their own system is selected, and fixings only in that system. Each metal
        /// inset field feeds two sides. HorizCount is truncated to int, HandReturnType clamped to
        /// 0–2, and HandConn comes from CurrentConn.
        /// </summary>
        private ZRailingParams CurrentParams() => new ZRailingParams
        {
            Height = ToModel(_height.Value),
            Offset = ToModel(_offset.Value),
            Flip = _flip.Checked ?? false,
            Facet = _facet.Checked ?? false,
            Infill = SystemMap[_system.SelectedIndex],
            GuardPipeDia = ToModel(_guardDia.Value),
            GuardRamp = _guardType.SelectedIndex == 1,
            GuardLowerHeight = ToModel(_guardLowerH.Value),
            GuardBase = _guardBaseOn.Checked ?? false,
            PostProfile = _post.Get(ToModel),
            PostDouble = _post.Kind.SelectedIndex == 2,
            PostMode = (_system.SelectedIndex == SysGuardrail ? _guardSpacing : _postMode).SelectedIndex == 1 ? RailSpacing.Fixed : RailSpacing.Even,
            MaxPostSpacing = ToModel((_system.SelectedIndex == SysGuardrail ? _guardMaxSp : _maxSp).Value),
            CornerMode = (CornerPostMode)_cornerMode.SelectedIndex,
            PostBase = _postBaseOn.Checked ?? false,
            BalusterGap = ToModel(_gap.Value),
            BalusterProfile = _bal.Get(ToModel),
            HorizMode = (_system.SelectedIndex == SysGuardrail ? _guardMode : _horizMode).SelectedIndex == 1 ? RailCountMode.Count : RailCountMode.Spacing,
            HorizGap = ToModel((_system.SelectedIndex == SysGuardrail ? _guardGap : _horizGap).Value),
            HorizCount = (int)(_system.SelectedIndex == SysGuardrail ? _guardCount : _horizCount).Value,
            HorizTopMargin = ToModel(_horizTopM.Value),
            HorizBottomMargin = ToModel(_horizBotM.Value),
            HorizProfile = _horiz.Get(ToModel),
            // Posts can only be switched off for Glass/Metal; fixings only exist there.
            GlassPosts = _system.SelectedIndex == SysGlass ? _glassPosts.Checked ?? false : true,
            GlassThickness = ToModel(_glassThk.Value),
            GlassGap = ToModel(_glassGap.Value),
            GlassClearance = ToModel(_glassClr.Value),
            GlassFixings = _system.SelectedIndex == SysGlass,
            MetalPosts = _system.SelectedIndex == SysMetal ? _glassPosts.Checked ?? false : true,
            MetalGap = ToModel(_metalGap.Value),
            MetalClearance = ToModel(_metalClr.Value),
            MetalFixings = _system.SelectedIndex == SysMetal,
            MetalInsetTop = ToModel(_metalInsetTB.Value), MetalInsetBottom = ToModel(_metalInsetTB.Value),
            MetalInsetLeft = ToModel(_metalInsetLR.Value), MetalInsetRight = ToModel(_metalInsetLR.Value),
            TopOn = _topOn.Checked ?? false,
            TopProfile = _top.Get(ToModel),
            IntermediateOn = _intermedOn.Checked ?? false,
            IntermediateProfile = _intermed.Get(ToModel),
            PostTopFitting = _postTop.Checked ?? false,
            PostTopDrop = ToModel(_postTopDrop.Value),
            BottomOn = _botOn.Checked ?? false,
            BottomProfile = _bot.Get(ToModel),
            BottomClearance = ToModel(_botClr.Value),
            HandOn = _handOn.Checked ?? false,
            HandProfile = _hand.Get(ToModel),
            HandHeight = ToModel(_handH.Value),
            HandLateral = ToModel(_handLat.Value),
            HandExtend = _handExt.Checked ?? false,
            HandExtLength = ToModel(_handExtLen.Value),
            HandReturnType = (HandReturn)Math.Clamp(_handReturn.SelectedIndex, 0, 2),
            HandCornerRadius = ToModel(_handCornerR.Value),
            HandConn = CurrentConn(),
        };

        private void ApplyParams(ZRailingParams p)
        {
            // Suspended throughout, so none of the assignments below rebuilds or re-lays out; the
            // constructor calls the layout methods and Refresh afterwards.
            _suspend = true;
            // Set the current unit's bounds BEFORE assigning values so stored values
            // don't clamp against stale bounds.
            SetHeightBounds(_curUnit);
            // Bounds first, so that stored values are not clamped against the previous unit's
            // range.
            SetVisualBounds(_curUnit);
            // Height is clamped to the unit's real bounds; for example, with millimetres shown a
            // stored 500 mm height becomes 914.
            _height.Value = Clamp(FromModel(p.Height), _height.MinValue, _height.MaxValue);
            _offset.Value = FromModel(p.Offset);
            _flip.Checked = p.Flip;
            _facet.Checked = p.Facet;
            _guardDia.Value = FromModel(p.GuardPipeDia);
            _guardType.SelectedIndex = p.GuardRamp ? 1 : 0;
            _guardLowerH.Value = FromModel(p.GuardLowerHeight);
            _guardBaseOn.Checked = p.GuardBase;
            // An infill not found in SystemMap gives −1, which Math.Max turns into 0 (Guardrail).
            _system.SelectedIndex = Math.Max(0, Array.IndexOf(SystemMap, p.Infill));
            // Only the post control passes PostDouble, so it alone can come back as Double.
            _post.Set(p.PostProfile, FromModel, p.PostDouble);
            _postMode.SelectedIndex = p.PostMode == RailSpacing.Fixed ? 1 : 0;
            _maxSp.Value = FromModel(p.MaxPostSpacing);
            // The enum value is used directly as the segment index.
            _cornerMode.SelectedIndex = (int)p.CornerMode;
            _postBaseOn.Checked = p.PostBase;
            _gap.Value = FromModel(p.BalusterGap);
            _bal.Set(p.BalusterProfile, FromModel);
            _horizMode.SelectedIndex = p.HorizMode == RailCountMode.Count ? 1 : 0;
            _horizGap.Value = FromModel(p.HorizGap);
            _horizCount.Value = p.HorizCount;
            // The guardrail controls share the post/horizontal parameters.
            _guardSpacing.SelectedIndex = _postMode.SelectedIndex;
            // The guardrail fields are filled from the same parameters as the post and horizontal
            // fields, which is what CurrentParams reads back in Guardrail mode.
            _guardMaxSp.Value = _maxSp.Value;
            _guardMode.SelectedIndex = _horizMode.SelectedIndex;
            _guardGap.Value = _horizGap.Value;
            _guardCount.Value = _horizCount.Value;
            _horizTopM.Value = FromModel(p.HorizTopMargin);
            _horizBotM.Value = FromModel(p.HorizBottomMargin);
            _horiz.Set(p.HorizProfile, FromModel);
            // One framed/frameless switch serves both systems, so it takes the flag of whichever
            // infill is stored.
            _glassPosts.Checked = p.Infill == RailingInfill.Metal ? p.MetalPosts : p.GlassPosts;
            _glassThk.Value = FromModel(p.GlassThickness);
            _glassGap.Value = FromModel(p.GlassGap);
            _glassClr.Value = FromModel(p.GlassClearance);
            _metalGap.Value = FromModel(p.MetalGap);
            _metalClr.Value = FromModel(p.MetalClearance);
            _metalInsetTB.Value = FromModel(p.MetalInsetTop);
            _metalInsetLR.Value = FromModel(p.MetalInsetLeft);
            _topOn.Checked = p.TopOn;
            _top.Set(p.TopProfile, FromModel);
            _intermedOn.Checked = p.IntermediateOn;
            _intermed.Set(p.IntermediateProfile, FromModel);
            _postTop.Checked = p.PostTopFitting;
            _postTopDrop.Value = FromModel(p.PostTopDrop);
            _botOn.Checked = p.BottomOn;
            _bot.Set(p.BottomProfile, FromModel);
            _botClr.Value = FromModel(p.BottomClearance);
            _handOn.Checked = p.HandOn;
            _hand.Set(p.HandProfile, FromModel);
            _handH.Value = FromModel(p.HandHeight);
            _handLat.Value = FromModel(p.HandLateral);
            _handExt.Checked = p.HandExtend;
            _handExtLen.Value = FromModel(p.HandExtLength);
            // The enum value is used as the segment index without clamping here.
            _handReturn.SelectedIndex = (int)p.HandReturnType;
            _handCornerR.Value = FromModel(p.HandCornerRadius);
            // The connector is set through _pendingConn so that RebuildConnDropdown picks the
            // index and label for the stored kind.
            _pendingConn = p.HandConn;
            RebuildConnDropdown();
            // _suspend is released without a Refresh; the constructor issues the first one.
            _suspend = false;
        }

        /// <summary>
        /// Bounds are inclusive; a value inside them comes back unchanged.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        // Place a copy of every template brep at each frame.
        private static List<Brep> PlaceBreps(List<Brep> template, List<Plane> frames)
        {
            // Every frame gets one transformed copy of each non-null template brep; for example, 2
            // frames and 3 breps give 6 copies.
            var placed = new List<Brep>();
            // An empty template gives an empty list whatever the frames.
            if (template.Count == 0) return placed;
            foreach (Plane frame in frames)
            {
                // Maps the world origin and XY axes onto the frame, so templates are authored
                // around the world origin.
                Transform xf = Transform.PlaneToPlane(Plane.WorldXY, frame);
                foreach (Brep b in template)
                {
                    if (b == null) continue;
                    Brep copy = b.DuplicateBrep();
                    copy.Transform(xf);
                    placed.Add(copy);
                }
            }
            return placed;
        }

        // Connector placement: stretch along X by the instance factor, then orient to the frame.
        private static Transform ConnXform(Plane frame, double sx) =>
            Transform.PlaneToPlane(Plane.WorldXY, frame) * Transform.Scale(Plane.WorldXY, Math.Max(sx, 1e-6), 1, 1);

        /// <summary>
        /// ConnXform applies the X scale first and then the frame mapping (the right-hand transform
        /// acts first). The factor is floored at 1e-6, so zero or negative factors become a tiny
        /// positive stretch.
        /// </summary>
        private static List<Brep> PlaceBrepsScaled(List<Brep> template, List<(Plane, double)> frames)
        {
            var placed = new List<Brep>();
            if (template.Count == 0) return placed;
            foreach ((Plane frame, double sx) in frames)
            {
                // Each frame has its own scale factor, so the transform is rebuilt per frame.
                Transform xf = ConnXform(frame, sx);
                foreach (Brep b in template)
                {
                    if (b == null) continue;
                    Brep copy = b.DuplicateBrep();
                    copy.Transform(xf);
                    placed.Add(copy);
                }
            }
            return placed;
        }

        // Glass channel + clips + post-top fittings + post base plates.
        private static List<Brep> GlassFixingBreps(Result res, double inch)
        {
            // Starts from the channel breps themselves; clips, post-top fittings and base plates
            // are placed copies.
            var breps = new List<Brep>(res.GlassChannel);
            breps.AddRange(PlaceBreps(res.ClipTemplate, res.ClipFrames));
            breps.AddRange(PostTopBreps(res, inch));
            breps.AddRange(PlaceBreps(res.PostBaseTemplate, res.PostBaseFrames));
            return breps;
        }

        // Post-top fittings grouped by their size factor: one template per bucket.
        private static IEnumerable<(List<Brep> Template, List<Plane> Frames)> PostTopBuckets(Result res, double inch)
        {
            // No profile or no frames yields nothing.
            if (res.PostTopProfile == null || res.PostTopFrames.Count == 0) yield break;
            // Factors are rounded to 3 decimals so near-equal ones share a template; for example,
            // 1.0004 and 0.9996 both fall into the 1.0 bucket.
            foreach (var bucket in res.PostTopFrames.GroupBy(f => Math.Round(f.Item2, 3)))
            {
                // One template per bucket; empty templates are skipped.
                List<Brep> template = ZRailingEngine.BuildPostTopTemplate(res.PostTopProfile, res.PostTopFitH, inch, bucket.Key);
                if (template.Count != 0)
                    yield return (template, bucket.Select(f => f.Item1).ToList());
            }
        }

        private static List<Brep> PostTopBreps(Result res, double inch)
        {
            var breps = new List<Brep>();
            // Each bucket's template is copied onto its own frames.
            foreach ((List<Brep> template, List<Plane> frames) in PostTopBuckets(res, inch))
                breps.AddRange(PlaceBreps(template, frames));
            return breps;
        }

        /// <summary>
        /// Thin wrappers that fix the meshing parameters used by the preview.
        /// </summary>
        private static List<Mesh> InstanceMeshes(Extrusion unit, List<(Plane, double)> insts, int scaleAxis) =>
            ZRailingPreviewMesh.InstanceMeshes(unit, insts, scaleAxis, PreviewMP);

        private static List<Mesh> GlassMeshes(List<Brep> glass) =>
            ZRailingPreviewMesh.ToMeshes(glass, GlassMP);

        /// <summary>
        /// Without explicit parameters, PreviewMP is used.
        /// </summary>
        private static List<Mesh> ToMeshes(List<Brep> breps, MeshingParameters mp = null) =>
            ZRailingPreviewMesh.ToMeshes(breps, mp ?? PreviewMP);

        private void SetHeightBounds(int unit)
        {
            // Unit 1 (inches): real range 0–108, visual range 0–48, step 0.5.
            if (unit == 1)
            {
                _height.MinValue = 0; _height.MaxValue = 108;
                _height.VisualMin = 0; _height.VisualMax = 48;
                _height.Increment = 0.5;   // 1/2"
            }
            else
            {
                // Millimetres: real range 914–2743; the visual range and step are left as they
                // are.
                _height.MinValue = 914; _height.MaxValue = 2743;
            }
        }

        // Visual (slider) ranges per unit (mm / inch); the real bounds stay as-is.
        private void SetVisualBounds(int unit)
        {
            // Picks the millimetre or inch pair for each field; for example, with unit 1 Offset
            // gets −12..12.
            void Set(ZNumberField h, double mmMin, double mmMax, double inMin, double inMax)
            {
                h.VisualMin = unit == 0 ? mmMin : inMin;
                h.VisualMax = unit == 0 ? mmMax : inMax;
            }
            Set(_offset, -300, 300, -12, 12);
            Set(_guardDia, 20, 60, 0.75, 2.5);
            Set(_guardMaxSp, 900, 2000, 36, 120);
            Set(_guardGap, 50, 150, 2, 6);
            Set(_guardLowerH, 300, 900, 12, 36);
            Set(_maxSp, 900, 2134, 36, 84);
            Set(_gap, 50, 150, 2, 6);
            Set(_horizGap, 50, 150, 2, 6);
            Set(_horizTopM, 25, 150, 1, 6);
            Set(_horizBotM, 25, 150, 1, 6);
            Set(_glassThk, 6.35, 25.4, 0.25, 1);
            Set(_glassGap, 5, 25, 0.2, 1);
            Set(_glassClr, 50, 150, 2, 6);
            Set(_metalGap, 5, 25, 0.2, 1);
            Set(_metalClr, 50, 150, 2, 6);
            Set(_metalInsetTB, 20, 100, 0.75, 4);
            Set(_metalInsetLR, 20, 100, 0.75, 4);
            Set(_postTopDrop, 25, 150, 1, 6);   // like botClr
            Set(_botClr, 25, 150, 1, 6);
            Set(_handH, 700, 1100, 28, 44);
            Set(_handLat, 25, 150, 1, 6);
            Set(_handExtLen, 150, 450, 6, 18);
            Set(_handCornerR, 25, 150, 1, 6);

            // Profile sizes share a 6–100 visual range in millimetres; the inch ranges differ by
            // group (post up to 4, handrail up to 2, rails A up to 6, infill up to 3).
            foreach (ProfileCtl post in new[] { _post }) { Set(post.A, 6, 100, 0.25, 4); Set(post.B, 6, 100, 0.25, 4); }
            foreach (ProfileCtl circ in new[] { _hand }) { Set(circ.A, 6, 100, 0.25, 2); Set(circ.B, 6, 100, 0.25, 2); }
            foreach (ProfileCtl house in new[] { _top, _intermed, _bot })   { Set(house.A, 6, 100, 0, 6); Set(house.B, 6, 100, 0, 3); }
            foreach (ProfileCtl infill in new[] { _bal, _horiz })   { Set(infill.A, 6, 100, 0, 3); Set(infill.B, 6, 100, 0, 3); }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Teardown happens on every close: the pending rebuild is cancelled, events
            // unsubscribed and the conduit turned off.
            _debouncer.Cancel();
            RhinoDoc.ReplaceRhinoObject -= OnCurveReplaced;
            RhinoDoc.DeleteRhinoObject -= OnCurveDeleted;
            _conduit.SetActive(false);
            // Geometry is added only after Bake set _kept.
            if (_kept)
            {
                // The controls still hold their values here, so the baked parameters match the
                // last preview's inputs.
                ZRailingParams p = CurrentParams();
                // The curves are duplicated, so the stamped data and the baked path are separate
                // from the source objects.
                List<Curve> curves = LiveCurves().Select(c => c.DuplicateCurve()).ToList();
                double fourInch = 4.0 * RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem);
                // Build runs again with the same tolerance and 4-inch reference as Recompute.
                Result res = Build(curves, p, _doc.ModelAbsoluteTolerance, fourInch);
                System.Drawing.Color balColor = ZMaterials.StructuralColor;
                System.Drawing.Color horizColor = ZMaterials.StructuralColor;
                System.Drawing.Color handColor = System.Drawing.Color.FromArgb(237, 235, 221);
                System.Drawing.Color fixColor = System.Drawing.Color.FromArgb(27, 23, 23);
                System.Drawing.Color pathColor = System.Drawing.Color.FromArgb(120, 120, 120);
                System.Drawing.Color guardColor = System.Drawing.Color.FromArgb(242, 194, 0);
                System.Drawing.Color guardBaseColor = System.Drawing.Color.FromArgb(154, 160, 166);
                // The parent layer under which every sublayer below is created.
                int parent = ZLayers.EnsureToolLayer(_doc, "zRailing", System.Drawing.Color.FromArgb(27, 23, 23), true);
                // The deletion of replaced objects and all additions share one undo record; the
                // finally block closes it even when an addition throws.
                uint undo = _doc.BeginUndoRecord("zRailing");
                try
                {
                    // Replaced objects are removed first, inside the same undo step.
                    foreach (Guid old in _replace)
                        _doc.Objects.Delete(old, true);
                    var ids = new List<Guid>();

                    // Attributes stamped with the railing set id, its parameters and path.
                    ObjectAttributes Attrs(int layerIdx)
                    {
                        // Fresh attributes on each call, stamped with the set id, the parameters
                        // and the path curves.
                        var attrs = new ObjectAttributes { LayerIndex = layerIdx };
                        ZRailingData.Stamp(attrs, _id, p, curves);
                        ZRevitMapping.Stamp(attrs, "zRailing");
                        return attrs;
                    }

                    void AddBreps(IEnumerable<Brep> breps, string sub, System.Drawing.Color col)
                    {
                        // Null breps are dropped; an empty list creates no sublayer.
                        List<Brep> list = breps.Where(b => b != null).ToList();
                        if (list.Count == 0) return;
                        int layer = ZLayers.EnsureSubLayer(_doc, parent, sub, col);
                        ObjectAttributes attrs = Attrs(layer);
                        foreach (Brep b in list)
                        {
                            Guid added = _doc.Objects.AddBrep(b, attrs);
                            // Only ids of objects actually added are kept for grouping.
                            if (added != Guid.Empty) ids.Add(added);
                        }
                    }

                    // One block per unit extrusion; each instance stretched along X (axis 0) or Z.
                    void AddInstances(Extrusion unit, List<(Plane, double)> insts, int scaleAxis, string blockName, string sub, System.Drawing.Color col)
                    {
                        // The unit extrusion becomes the block definition once per name. Each
                        // instance is frame × scale, so the stretch happens in block space before
                        // placement; for example, a post of length 1000 is the unit post scaled
                        // 1000 along Z.
                        if (unit == null || insts.Count == 0) return;
                        Brep brep = unit.ToBrep(true);
                        if (brep == null) return;
                        int block = ZLayers.EnsureBlock(_doc, blockName, new List<Brep> { brep }, col, -1);
                        if (block < 0) return;
                        int layer = ZLayers.EnsureSubLayer(_doc, parent, sub, col);
                        foreach ((Plane frame, double len) in insts)
                        {
                            // Axis 0 stretches along X; any other value stretches along Z.
                            Transform scale = scaleAxis == 0
                                ? Transform.Scale(Plane.WorldXY, len, 1, 1)
                                : Transform.Scale(Plane.WorldXY, 1, 1, len);
                            Transform xf = Transform.PlaneToPlane(Plane.WorldXY, frame) * scale;
                            Guid added = _doc.Objects.AddInstanceObject(block, xf, Attrs(layer));
                            if (added != Guid.Empty) ids.Add(added);
                        }
                    }

                    // Horizontal bars as real extrusions of the profile along X.
                    void AddBars(ZProfile prof, List<(Plane, double)> insts, string sub, System.Drawing.Color col)
                    {
                        // Bars become real capped extrusions, one per instance, not block
                        // references.
                        if (prof == null || insts.Count == 0) return;
                        int layer = ZLayers.EnsureSubLayer(_doc, parent, sub, col);
                        foreach ((Plane frame, double len) in insts)
                        {
                            // Lengths at or below the model tolerance are skipped.
                            if (len <= _doc.ModelAbsoluteTolerance) continue;
                            // The section lies in the YZ plane at the origin, so extruding along
                            // its normal runs the bar along X.
                            Curve section = prof.Section(new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis));
                            if (section == null || !section.IsClosed) continue;
                            // A section that is clockwise seen from +X is reversed, so it runs
                            // counter-clockwise about the extrusion direction.
                            if (section.ClosedCurveOrientation(Vector3d.XAxis) == CurveOrientation.Clockwise)
                                section.Reverse();
                            // The profile is extruded by the instance length with caps (the last
                            // argument).
                            Extrusion ext = Extrusion.Create(section, len, true);
                            if (ext == null) continue;
                            Brep brep = ext.ToBrep(true);
                            if (brep == null) continue;
                            // The finished bar is moved from world space onto its frame.
                            brep.Transform(Transform.PlaneToPlane(Plane.WorldXY, frame));
                            Guid added = _doc.Objects.AddBrep(brep, Attrs(layer));
                            if (added != Guid.Empty) ids.Add(added);
                        }
                    }

                    // Posts, rails, handrail, infill and glass channel are added in this order;
                    // each call skips empty inputs.
                    AddInstances(res.UnitExtrusion(res.PostProfile), res.Posts, 2, "zRailingPost", "MainPosts", ZMaterials.StructuralColor);
                    AddBreps(res.TopRail, "TopRail", ZMaterials.FrameColor);
                    AddBreps(res.BottomRail, "BottomRail", ZMaterials.FrameColor);
                    AddBreps(res.Handrail, "Handrail", handColor);
                    AddInstances(res.UnitExtrusion(res.BalusterProfile), res.Balusters, 2, "zRailingBaluster", "InfillBalusters", balColor);
                    AddBars(res.HorizProfile, res.Horizontals, "InfillHorizontal", horizColor);
                    // Straight and curved horizontals share the InfillHorizontal sublayer.
                    AddBreps(res.HorizontalsCurved, "InfillHorizontal", horizColor);
                    AddBreps(res.Glass, "InfillGlass", ZMaterials.GlassColor);
                    AddBreps(res.Metal, "InfillMetal", ZMaterials.MetalColor);
                    AddBreps(res.GlassChannel, "GlassFixings", fixColor);

                    // Clips become block instances placed by frame only, with no scaling.
                    if (res.ClipFrames.Count > 0 && res.ClipTemplate.Count > 0)
                    {
                        int clipBlock = ZLayers.EnsureBlock(_doc, "zRailingGlassClip", res.ClipTemplate, fixColor, -1);
                        if (clipBlock >= 0)
                        {
                            int layer = ZLayers.EnsureSubLayer(_doc, parent, "GlassFixings", fixColor);
                            foreach (Plane frame in res.ClipFrames)
                            {
                                ObjectAttributes attrs = Attrs(layer);
                                Guid added = _doc.Objects.AddInstanceObject(clipBlock, Transform.PlaneToPlane(Plane.WorldXY, frame), attrs);
                                if (added != Guid.Empty) ids.Add(added);
                            }
                        }
                    }

                    if (res.ConnFrames.Count > 0 && res.ConnTemplate.Count > 0)
                    {
                        // The block name includes the connector type, so each type gets its own
                        // definition; placement uses ConnXform like the preview.
                        int connBlock = ZLayers.EnsureBlock(_doc, "zRailingHandrailConn_" + p.HandConn.ToString(), res.ConnTemplate, handColor, -1);
                        if (connBlock >= 0)
                        {
                            int layer = ZLayers.EnsureSubLayer(_doc, parent, "Connectors", handColor);
                            foreach ((Plane frame, double sx) in res.ConnFrames)
                            {
                                ObjectAttributes attrs = Attrs(layer);
                                Guid added = _doc.Objects.AddInstanceObject(connBlock, ConnXform(frame, sx), attrs);
                                if (added != Guid.Empty) ids.Add(added);
                            }
                        }
                    }

                    // Same bucketing as PostTopBuckets. Each bucket gets a block named by kind and
                    // factor; for example, a Circle profile with factor 1.25 gives
                    // "zRailingPostTop_Circle_s1.25".
                    if (res.PostTopFrames.Count > 0 && res.PostTopProfile != null)
                    {
                        string kind = res.PostTopProfile.Kind == ProfileKind.Circle ? "Circle" : "Rect";
                        int layer = ZLayers.EnsureSubLayer(_doc, parent, "PostFittings", fixColor);
                        foreach (var bucket in res.PostTopFrames.GroupBy(f => Math.Round(f.Item2, 3)))
                        {
                            List<Brep> template = ZRailingEngine.BuildPostTopTemplate(res.PostTopProfile, res.PostTopFitH, fourInch * 0.25, bucket.Key);
                            // An empty template or a failed block definition skips that bucket
                            // only.
                            if (template.Count == 0) continue;
                            int block = ZLayers.EnsureBlock(_doc, $"zRailingPostTop_{kind}_s{bucket.Key:0.###}", template, fixColor, -1);
                            if (block < 0) continue;
                            foreach ((Plane, double) inst in bucket)
                            {
                                Guid added = _doc.Objects.AddInstanceObject(block, Transform.PlaneToPlane(Plane.WorldXY, inst.Item1), Attrs(layer));
                                if (added != Guid.Empty) ids.Add(added);
                            }
                        }
                    }

                    if (res.PostBaseFrames.Count > 0 && res.PostBaseTemplate.Count > 0)
                    {
                        // The base block is named by the post kind, so circle and rect posts get
                        // separate definitions.
                        string kind = p.PostProfile.Kind == ProfileKind.Circle ? "Circle" : "Rect";
                        int baseBlock = ZLayers.EnsureBlock(_doc, "zRailingPostBase_" + kind, res.PostBaseTemplate, fixColor, -1);
                        if (baseBlock >= 0)
                        {
                            int layer = ZLayers.EnsureSubLayer(_doc, parent, "PostFittings", fixColor);
                            foreach (Plane frame in res.PostBaseFrames)
                            {
                                Guid added = _doc.Objects.AddInstanceObject(baseBlock, Transform.PlaneToPlane(Plane.WorldXY, frame), Attrs(layer));
                                if (added != Guid.Empty) ids.Add(added);
                            }
                        }
                    }

                    // Guardrail legs are stretched along Z like posts; the pipes and rails go onto
                    // the same Guardrail sublayer.
                    AddInstances(res.UnitExtrusion(res.GuardProfile), res.GuardLegs, 2, "zRailingGuardLeg", "Guardrail", guardColor);
                    AddBreps(res.GuardTopPipe, "Guardrail", guardColor);
                    AddBreps(res.GuardRailUpper, "Guardrail", guardColor);
                    AddBreps(res.GuardRailLower, "Guardrail", guardColor);

                    if (res.GuardBaseFrames.Count > 0 && res.GuardBaseTemplate.Count > 0)
                    {
                        // Guard bases use their own colour on the shared Guardrail sublayer.
                        int guardBlock = ZLayers.EnsureBlock(_doc, "zRailingGuardBase", res.GuardBaseTemplate, guardBaseColor, -1);
                        if (guardBlock >= 0)
                        {
                            int layer = ZLayers.EnsureSubLayer(_doc, parent, "Guardrail", guardBaseColor);
                            foreach (Plane frame in res.GuardBaseFrames)
                            {
                                Guid added = _doc.Objects.AddInstanceObject(guardBlock, Transform.PlaneToPlane(Plane.WorldXY, frame), Attrs(layer));
                                if (added != Guid.Empty) ids.Add(added);
                            }
                        }
                    }

                    // The path curve is baked too and marked as the set's anchor.
                    if (curves.Count > 0)
                    {
                        // Only the first path curve is added, marked as the set's anchor.
                        int layer = ZLayers.EnsureSubLayer(_doc, parent, "Path", pathColor);
                        ObjectAttributes attrs = Attrs(layer);
                        ZRailingData.MarkAnchor(attrs);
                        Guid added = _doc.Objects.AddCurve(curves[0], attrs);
                        if (added != Guid.Empty) ids.Add(added);
                    }

                    // All added objects are gathered into one new group.
                    GroupAll(ids);
                }
                finally
                {
                    // Closes the undo record even if adding geometry throws.
                    _doc.EndUndoRecord(undo);
                }
            }
            // Redraws whether or not anything was baked, so the turned-off preview disappears.
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        // Put every baked object that still exists into one new group.
        private void GroupAll(List<Guid> ids)
        {
            // Only ids that still resolve to document objects are grouped.
            List<Guid> live = ids.Where(g => g != Guid.Empty && _doc.Objects.Find(g) != null).ToList();
            if (live.Count == 0) return;
            // A negative group index means no group was created, and nothing is changed.
            int group = _doc.Groups.Add();
            if (group < 0) return;
            foreach (Guid objId in live)
            {
                RhinoObject obj = _doc.Objects.Find(objId);
                if (obj == null) continue;
                // The attributes are duplicated, given the group and written back through
                // ModifyAttributes.
                ObjectAttributes attrs = obj.Attributes.Duplicate();
                attrs.AddToGroup(group);
                _doc.Objects.ModifyAttributes(obj, attrs, true);
            }
        }

        // Per-unit default: the mm value, or a convenient inch value (configured, not converted).
        private double V(double mm, double inch) => _curUnit != 0 ? inch : mm;

        // Loads the per-unit lengths (or only their defaults) and applies that unit's bounds.
        private void LoadLengths(int unit, bool defaultsOnly = false)
        {
            // Reads from the plugin's persistent settings under per-unit keys.
            PersistentSettings s = BrabeVikPlugIn.Instance.Settings;
            // defaultsOnly: Reset shows the defaults, not whatever was last baked.
            double Get(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);
            // The key prefix carries the unit index; for example, unit 1 reads
            // "zRailing_u1_height".
            string pre = "zRailing_u" + unit + "_";

            // Bounds before values, so clamping and the sliders use the incoming unit's ranges.
            SetHeightBounds(unit);
            SetVisualBounds(unit);
            // The default height is 1067 mm or 42 in, clamped to the unit's bounds; 1067 lies
            // inside the 914–2743 mm range.
            _height.Value = Clamp(Get(pre + "height", V(1067, 42)), _height.MinValue, _height.MaxValue);
            // Offset defaults to 0 in both units.
            _offset.Value = Get(pre + "offset", 0);
            _maxSp.Value = Get(pre + "maxSp", V(1524, 60));
            _gap.Value = Get(pre + "gap", V(102, 4));
            _botClr.Value = Get(pre + "botClr", V(76, 3));
            _handH.Value = Get(pre + "handH", V(914, 36));
            _handLat.Value = Get(pre + "handLat", V(51, 2));
            _handExtLen.Value = Get(pre + "handExtLen", V(305, 12));
            _handCornerR.Value = Get(pre + "handCornerR", V(51, 2));
            _horizGap.Value = Get(pre + "horizGap", V(76, 3));
            _horizTopM.Value = Get(pre + "horizTopM", 0);
            _horizBotM.Value = Get(pre + "horizBotM", 0);
            _glassThk.Value = Get(pre + "glassThk", V(12.7, 0.5));
            _glassGap.Value = Get(pre + "glassGap", V(12, 0.5));
            _glassClr.Value = Get(pre + "glassClr", V(102, 4));
            _metalGap.Value = Get(pre + "metalGap", V(12, 0.5));
            _metalClr.Value = Get(pre + "metalClr", V(102, 4));
            _metalInsetTB.Value = Get(pre + "metalInsetTB", 0);
            _metalInsetLR.Value = Get(pre + "metalInsetLR", 0);
            _postTopDrop.Value = Get(pre + "postTopDrop", V(64, 2.5));
            _guardDia.Value = Get(pre + "guardDia", V(48, 1.9));
            _guardMaxSp.Value = Get(pre + "guardMaxSp", V(1829, 72));
            _guardLowerH.Value = Get(pre + "guardLowerH", V(686, 27));
            _guardGap.Value = Get(pre + "guardGap", V(76, 3));

            // Profile A/B per unit.
            _post.A.Value = Get(pre + "postA", V(51, 2)); _post.B.Value = Get(pre + "postB", V(51, 2));
            _bal.A.Value = Get(pre + "balA", V(13, 0.5)); _bal.B.Value = Get(pre + "balB", V(13, 0.5));
            _horiz.A.Value = Get(pre + "horizA", V(6, 0.25)); _horiz.B.Value = Get(pre + "horizB", V(6, 0.25));
            _top.A.Value = Get(pre + "topA", V(51, 2)); _top.B.Value = Get(pre + "topB", V(25, 1));
            // The intermediate rail reads its own "intermedA2"/"intermedB2" keys, which
            // SaveLengths writes with the same names.
            _intermed.A.Value = Get(pre + "intermedA2", V(51, 2)); _intermed.B.Value = Get(pre + "intermedB2", V(25, 1));
            _bot.A.Value = Get(pre + "botA", V(51, 2)); _bot.B.Value = Get(pre + "botB", V(25, 1));
            _hand.A.Value = Get(pre + "handA", V(51, 2)); _hand.B.Value = Get(pre + "handB", V(13, 0.5));
        }

        private void SaveLengths(int unit)
        {
            // Writes the same key set LoadLengths reads; adding a length means adding it to both.
            PersistentSettings s = BrabeVikPlugIn.Instance.Settings;
            // The prefix is built from the unit passed in, which the Format handler sets to the
            // outgoing unit.
            string pre = "zRailing_u" + unit + "_";
            s.SetDouble(pre + "height", _height.Value);
            s.SetDouble(pre + "offset", _offset.Value);
            s.SetDouble(pre + "maxSp", _maxSp.Value);
            s.SetDouble(pre + "gap", _gap.Value);
            s.SetDouble(pre + "botClr", _botClr.Value);
            s.SetDouble(pre + "handH", _handH.Value);
            s.SetDouble(pre + "handLat", _handLat.Value);
            s.SetDouble(pre + "handExtLen", _handExtLen.Value);
            s.SetDouble(pre + "handCornerR", _handCornerR.Value);
            s.SetDouble(pre + "horizGap", _horizGap.Value);
            s.SetDouble(pre + "horizTopM", _horizTopM.Value);
            s.SetDouble(pre + "horizBotM", _horizBotM.Value);
            s.SetDouble(pre + "glassThk", _glassThk.Value);
            s.SetDouble(pre + "glassGap", _glassGap.Value);
            s.SetDouble(pre + "glassClr", _glassClr.Value);
            s.SetDouble(pre + "metalGap", _metalGap.Value);
            s.SetDouble(pre + "metalClr", _metalClr.Value);
            s.SetDouble(pre + "metalInsetTB", _metalInsetTB.Value);
            s.SetDouble(pre + "metalInsetLR", _metalInsetLR.Value);
            s.SetDouble(pre + "postTopDrop", _postTopDrop.Value);
            s.SetDouble(pre + "guardDia", _guardDia.Value);
            s.SetDouble(pre + "guardLowerH", _guardLowerH.Value);
            s.SetDouble(pre + "guardMaxSp", _guardMaxSp.Value);
            s.SetDouble(pre + "guardGap", _guardGap.Value);
            s.SetDouble(pre + "postA", _post.A.Value);
            s.SetDouble(pre + "postB", _post.B.Value);
            s.SetDouble(pre + "balA", _bal.A.Value);
            s.SetDouble(pre + "balB", _bal.B.Value);
            s.SetDouble(pre + "horizA", _horiz.A.Value);
            s.SetDouble(pre + "horizB", _horiz.B.Value);
            s.SetDouble(pre + "topA", _top.A.Value);
            s.SetDouble(pre + "topB", _top.B.Value);
            s.SetDouble(pre + "intermedA2", _intermed.A.Value);
            s.SetDouble(pre + "intermedB2", _intermed.B.Value);
            s.SetDouble(pre + "botA", _bot.A.Value);
            s.SetDouble(pre + "botB", _bot.B.Value);
            s.SetDouble(pre + "handA", _hand.A.Value);
            s.SetDouble(pre + "handB", _hand.B.Value);
        }

        // Unit-independent settings (switches, modes, kinds).
        private void LoadGlobal(bool defaultsOnly = false)
        {
            // Switches, modes and kinds are stored once for both units.
            PersistentSettings s = BrabeVikPlugIn.Instance.Settings;
            bool GetB(string key, bool def) => defaultsOnly ? def : s.GetBool(key, def);
            int GetI(string key, int def) => defaultsOnly ? def : s.GetInteger(key, def);

            _flip.Checked = GetB("zRailing_flip", false);
            _facet.Checked = GetB("zRailing_facet", false);
            _glassPosts.Checked = GetB("zRailing_glassPosts", true);
            // Stored indexes are clamped to the valid option range, so an out-of-range stored
            // value picks the nearest option.
            _system.SelectedIndex = Math.Clamp(GetI("zRailing_style", 1), 0, SystemMap.Length - 1);
            _postMode.SelectedIndex = Math.Clamp(GetI("zRailing_postMode", 0), 0, 1);
            _cornerMode.SelectedIndex = Math.Clamp(GetI("zRailing_cornerMode", 0), 0, 1);
            _postBaseOn.Checked = GetB("zRailing_postBase", false);
            _horizMode.SelectedIndex = Math.Clamp(GetI("zRailing_horizMode", 0), 0, 1);
            // Counts are clamped to 1–100, the same range as the count fields.
            _horizCount.Value = Math.Clamp(GetI("zRailing_horizCount", 4), 1, 100);
            _guardSpacing.SelectedIndex = Math.Clamp(GetI("zRailing_guardSpacing", 0), 0, 1);
            _guardMode.SelectedIndex = Math.Clamp(GetI("zRailing_guardMode", 1), 0, 1);
            _guardCount.Value = Math.Clamp(GetI("zRailing_guardCount", 4), 1, 100);
            _guardType.SelectedIndex = Math.Clamp(GetI("zRailing_guardType", 0), 0, 1);
            _guardBaseOn.Checked = GetB("zRailing_guardBase", true);
            // The post kind allows 0–2 because the post control has the Double option; other kinds
            // allow 0–1.
            _post.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_postKind", 1), 0, 2);
            _bal.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_balKind", 1), 0, 1);
            _horiz.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_horizKind", 0), 0, 1);
            _top.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_topKind", 1), 0, 1);
            _intermed.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_intermedKind", 1), 0, 1);
            _bot.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_botKind", 1), 0, 1);
            _hand.Kind.SelectedIndex = Math.Clamp(GetI("zRailing_handKind", 0), 0, 1);
            _topOn.Checked = GetB("zRailing_topOn", true);
            _intermedOn.Checked = GetB("zRailing_intermedOn", true);
            _postTop.Checked = GetB("zRailing_postTop", false);
            _botOn.Checked = GetB("zRailing_botOn", true);
            _handOn.Checked = GetB("zRailing_handOn", false);
            _handExt.Checked = GetB("zRailing_handExt", false);
            _handReturn.SelectedIndex = Math.Clamp(GetI("zRailing_handReturn", 2), 0, 2);
            // The stored connector is clamped to 0–2 and cast; RebuildConnDropdown later maps it
            // to an index.
            _pendingConn = (HandConnType)Math.Clamp(GetI("zRailing_handConn", 1), 0, 2);
        }

        private void SaveSettings()
        {
            PersistentSettings s = BrabeVikPlugIn.Instance.Settings;
            // Saves only the current unit's lengths; the other unit's set was written at the last
            // Format switch.
            SaveLengths(_curUnit);
            s.SetBool("zRailing_flip", _flip.Checked ?? false);
            s.SetBool("zRailing_facet", _facet.Checked ?? false);
            s.SetBool("zRailing_glassPosts", _glassPosts.Checked ?? false);
            s.SetInteger("zRailing_style", _system.SelectedIndex);
            s.SetInteger("zRailing_postMode", _postMode.SelectedIndex);
            s.SetInteger("zRailing_cornerMode", _cornerMode.SelectedIndex);
            s.SetBool("zRailing_postBase", _postBaseOn.Checked ?? false);
            s.SetInteger("zRailing_horizMode", _horizMode.SelectedIndex);
            s.SetInteger("zRailing_horizCount", (int)_horizCount.Value);
            s.SetInteger("zRailing_guardSpacing", _guardSpacing.SelectedIndex);
            s.SetInteger("zRailing_guardMode", _guardMode.SelectedIndex);
            s.SetInteger("zRailing_guardCount", (int)_guardCount.Value);
            s.SetInteger("zRailing_guardType", _guardType.SelectedIndex);
            s.SetBool("zRailing_guardBase", _guardBaseOn.Checked ?? false);
            s.SetInteger("zRailing_postKind", _post.Kind.SelectedIndex);
            s.SetInteger("zRailing_balKind", _bal.Kind.SelectedIndex);
            s.SetInteger("zRailing_horizKind", _horiz.Kind.SelectedIndex);
            s.SetInteger("zRailing_topKind", _top.Kind.SelectedIndex);
            s.SetInteger("zRailing_intermedKind", _intermed.Kind.SelectedIndex);
            s.SetInteger("zRailing_botKind", _bot.Kind.SelectedIndex);
            s.SetInteger("zRailing_handKind", _hand.Kind.SelectedIndex);
            s.SetBool("zRailing_topOn", _topOn.Checked ?? false);
            s.SetBool("zRailing_intermedOn", _intermedOn.Checked ?? false);
            s.SetBool("zRailing_postTop", _postTop.Checked ?? false);
            s.SetBool("zRailing_botOn", _botOn.Checked ?? false);
            s.SetBool("zRailing_handOn", _handOn.Checked ?? false);
            s.SetBool("zRailing_handExt", _handExt.Checked ?? false);
            s.SetInteger("zRailing_handReturn", _handReturn.SelectedIndex);
            // Saves the connector as CurrentConn derives it, not the raw segment index.
            s.SetInteger("zRailing_handConn", (int)CurrentConn());
        }

        // Shows the dialog as a singleton owned by the Rhino main window; returns
        // false (and disposes this one) when an instance is already open.
        public bool ShowCentered()
        {
            // When another instance is open, this one undoes its constructor's side effects
            // (debouncer, document events, conduit) and disposes itself.
            if (ZDialog.BringToFrontIfOpen(SingletonKey))
            {
                _debouncer.Cancel();
                RhinoDoc.ReplaceRhinoObject -= OnCurveReplaced;
                RhinoDoc.DeleteRhinoObject -= OnCurveDeleted;
                _conduit.SetActive(false);
                _doc.Views.Redraw();
                Dispose();
                return false;
            }
            // Owned by the Rhino main window.
            Owner = RhinoEtoApp.MainWindow;
            // Window position memory is attached under the singleton key before showing.
            ZWindowMemory.Attach(this, SingletonKey);
            // Registered before Show, so a later BringToFrontIfOpen finds it.
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }

        // Kind dropdown (Circle / Rect / optional Double) + A/B size steppers.
        private class ProfileCtl
        {
            /// <summary>
            /// Whether the third kind, Double, was added to the list.
            /// </summary>
            public readonly bool AllowDouble;
            /// <summary>
            /// Index 0 is Circle, 1 Rect and 2 Double when allowed.
            /// </summary>
            public readonly DropDown Kind = new DropDown { Width = KindW, Height = 18 };
            /// <summary>
            /// A and B have a real range of 0.01–100000, so a size can never be zero.
            /// </summary>
            public readonly ZNumberField A = new ZNumberField { MinValue = 0.01, MaxValue = 100000, VisualMin = 6, VisualMax = 100,
                DecimalPlaces = 2, Width = SizeW, LabelOutside = true };
            public readonly ZNumberField B = new ZNumberField { MinValue = 0.01, MaxValue = 100000, VisualMin = 6, VisualMax = 100,
                DecimalPlaces = 2, Width = SizeW, LabelOutside = true };

            public ProfileCtl(bool allowDouble = false)
            {
                // The flag is also read by Set to decide whether index 2 is allowed.
                AllowDouble = allowDouble;
                Kind.Items.Add("Circle");
                Kind.Items.Add("Rect");
                if (allowDouble) Kind.Items.Add("Double");
                // Starts as Rect, so B is enabled from the start.
                Kind.SelectedIndex = 1;
                // a circle has only a diameter (A)
                Kind.SelectedIndexChanged += (_, _) => B.Enabled = Kind.SelectedIndex != 0;
            }

            /// <summary>
            /// Each read builds a new StackLayout around the same Kind, A and B controls, so it is
            /// read once where the row is placed.
            /// </summary>
            public StackLayout Row
            {
                get
                {
                    var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, Width = InputW };
                    row.Items.Add(Kind);
                    row.Items.Add(A);
                    row.Items.Add(B);
                    return row;
                }
            }

            public void SetEnabled(bool on)
            {
                Kind.Enabled = on;
                A.Enabled = on;
                // B stays disabled for a circle even when the section is turned on.
                B.Enabled = on && Kind.SelectedIndex != 0;
            }

            public void Set(ZProfile p, Func<double, double> fromModel, bool isDouble = false)
            {
                // Circle maps to 0; Rect maps to 2 only when Double is allowed and requested,
                // otherwise to 1.
                Kind.SelectedIndex = p.Kind == ProfileKind.Circle ? 0 : AllowDouble && isDouble ? 2 : 1;
                A.Value = fromModel(p.A);
                B.Value = fromModel(p.B);
                // Set by code here as well, because the kind handler does not run while the dialog
                // is suspended.
                B.Enabled = Kind.SelectedIndex != 0;
            }

            /// <summary>
            /// Any non-Circle index, Double included, gives a Rect profile; the Double flag travels
            /// separately.
            /// </summary>
            public ZProfile Get(Func<double, double> toModel) =>
                new ZProfile(Kind.SelectedIndex == 0 ? ProfileKind.Circle : ProfileKind.Rect, toModel(A.Value), toModel(B.Value));

            /// <summary>
            /// Used by Wire to attach the refresh handler to both size fields.
            /// </summary>
            public IEnumerable<ZNumberField> Steppers => new[] { A, B };
        }
    }
}
