/*
 * Runs a non-modal Rhino/Eto form that edits curtain-wall parameters for a set of path curves,
 * shows a live preview through a display conduit, and on Bake adds grouped, layer-sorted Breps to
 * the document. The constructor fills every field from a preset or from stored settings while
 * _suspend blocks previews. It then builds the layout, wires the events and clears _suspend. After
 * that each edit runs OnInput → Refresh → the debouncer → RecomputePreview →
 * ZCurtainWallEngine.BuildPath, and the resulting Brep lists are handed to the conduit. Fields
 * hold lengths in the display unit (mm or inch), and CurrentParams converts them to model units
 * through ToModel. Bake saves settings and closes; OnClosed then deletes any replaced objects and
 * adds the new geometry inside one undo record, while any other close purges the tool layer if it
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>
    /// Derives from Form, and ShowCentered opens it with Show, so Rhino stays usable while the
    /// preview is live and the path curves can still be edited in the document.
    /// </summary>
    internal class ZCurtainWallDialog : Form
    {
        // Indexed by unit (0 = mm, 1 = inch). Entry order:
        //   {Height, (unused), HorizSpacing, (unused), MullionWidth, MullionDepth,
        //   TransomWidth, TransomDepth, GlassThickness,
        //   SiliconeWidth, CapWidth, CapDepth, TransomSiliconeWidth, TransomCapWidth, TransomCapDepth,
        //   TypFfh, GrdFfh, SlabThickness}.
        private static readonly double[][] Defaults = new double[][]
        {
            new double[] { 4572, 0, 1500, 1500, 60, 101.6, 60, 101.6, 12, 10, 60, 20, 10, 60, 20, 4572, 6096, 609.6 },
            new double[] { 180, 0, 66, 84, 2.4, 4, 2.4, 4, 0.5, 0.4, 2.4, 0.8, 0.4, 2.4, 0.8, 180, 240, 24 }
        };

        // Per-field MaxValue/VisualMax, indexed by unit (0 = mm, 1 = inch).
        private static readonly double[][] VisualRanges = new double[][]
        {
            // mm
            new double[] { 6096, 3000, 3000, 101.6, 152.4, 101.6, 152.4, 25.4, 25.4, 101.6, 152.4, 25.4, 101.6, 152.4 },
            // inch
            new double[] { 240, 120, 120, 4, 6, 4, 6, 1, 1, 4, 6, 1, 4, 6 },
        };

        /// <summary>
        /// Each persisted setting key is this prefix plus an underscore and the field name, e.g.
        /// "zCurtainWall_height". LoadSettings and SaveSettings must spell every key identically,
        /// or a value silently falls back to its Defaults entry.
        /// </summary>
        private const string KeyPrefix = "zCurtainWall";

        private readonly RhinoDoc _doc;
        /// <summary>
        /// The constructor replaces this with the caller's list, or a new one if null.
        /// OnPathCurveReplaced overwrites entries in place, so entry i stays paired with
        /// _pathCurveIds[i].
        /// </summary>
        private readonly List<Curve> _pathCurves = new List<Curve>();
        /// <summary>
        /// Filled only when the caller passes exactly one id per path curve. When it is empty, the
        /// form does not follow edits to the curves in the document.
        /// </summary>
        private readonly List<Guid> _pathCurveIds = new List<Guid>();
        /// <summary>
        /// Receives the preview Brep lists from RecomputePreview. It is enabled near the end of the
        /// constructor and disabled in OnClosed or when ShowCentered discards a duplicate instance.
        /// </summary>
        private readonly ZCurtainWallConduit _conduit = new ZCurtainWallConduit();
        /// <summary>
        /// The existing wall's id when editing, otherwise a new Guid. StampPath writes it onto
        /// every baked member and onto the anchor curve.
        /// </summary>
        private readonly Guid _id;
        /// <summary>
        /// Ids of objects to delete at bake time. They are deleted inside the same undo record as
        /// the new geometry, before it is added.
        /// </summary>
        private readonly List<Guid> _replace;
        /// <summary>
        /// _kept is set only by the Bake button, and OnClosed reads it to choose between baking and
        /// purging. _suspend starts true so the many value assignments made during construction do
        /// not start previews; the constructor clears it just before the first OnInput.
        /// </summary>
        private bool _kept, _suspend = true;

        // General -- unit, story mode and the story/height rows.
        private readonly ZSegment _unit = new ZSegment(new[] { "mm", "inch" }) { Width = CtrlW };
        /// <summary>
        /// Num sets no MaxValue; UpdateVisualRanges gives this field its per-unit maximum (6096 mm
        /// or 240 in).
        /// </summary>
        private readonly ZNumberField _height = Num(0, 1);
        private readonly ZCheckBox _flipInOut = new ZCheckBox { Text = "Flip In/Out" };
        private readonly ZCheckBox _linearize = new ZCheckBox { Text = "Linearize Path" };
        private readonly ZSegment _storyMode = new ZSegment(new[] { "Single", "Multiple" }) { Width = CtrlW };
        /// <summary>
        /// Unlike most length fields, both FFH fields keep a fixed 0..1000000 range with zero
        /// decimals in either unit. ConvertUnitValues still rescales their values when the unit
        /// changes.
        /// </summary>
        private readonly ZNumberField _typFfh = new ZNumberField { MinValue = 0, MaxValue = 1000000, VisualMin = 120, VisualMax = 240, DecimalPlaces = 0, Increment = 1, Width = StoryFfhW };
        /// <summary>
        /// Counts are unitless, so ConvertUnitValues and SaveSettings pass them through unscaled.
        /// StoryCount limits them to 0..200.
        /// </summary>
        private readonly ZNumberField _typCount = StoryCount();
        private readonly ZNumberField _grdFfh = new ZNumberField { MinValue = 0, MaxValue = 1000000, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = StoryFfhW };
        private readonly ZNumberField _grdCount = StoryCount();
        /// <summary>
        /// Its range is not per-unit. CurrentParams reads it only in Multiple story mode and sends
        /// 0 otherwise.
        /// </summary>
        private readonly ZNumberField _slabThickness = new ZNumberField { MinValue = 0, MaxValue = 1000000, VisualMin = 1.0, VisualMax = 60.0, DecimalPlaces = 1, Width = CtrlW };
        // Division -- even auto-fit vs. fixed-spacing bay grid.
        private readonly ZSegment _horizGridMode = new ZSegment(new[] { "Even", "Fixed" }) { Width = CtrlW, SelectedIndex = 0 };
        /// <summary>
        /// Target bay spacing. UpdateVisualRanges caps it at 3000 mm or 120 in.
        /// </summary>
        private readonly ZNumberField _horizSpacing = Num(1, 1);
        /// <summary>
        /// Holds the "→ actual" text written by UpdateHorizSpacingActualLabel after each preview.
        /// The text is empty in Fixed mode.
        /// </summary>
        private readonly Label _horizSpacingActualLbl = new Label { TextColor = ZTokens.HintColor };
        // Vertical divisions -- single-story custom rows (Height + Pattern per row).
        private readonly List<(ZNumberField h, TextBox pattern, Drawable grip, TableRow row)> _vertCustomRows = new List<(ZNumberField, TextBox, Drawable, TableRow)>();
        /// <summary>
        /// Created in the constructor because its width depends on _contentW.
        /// RebuildVertCustomFlatTable replaces its whole Content on every change.
        /// </summary>
        private readonly Scrollable _vertCustomScroll;
        // Vertical divisions -- multiple-story custom rows, each scoped to Ground (G) or Typical (T) storeys.
        private readonly List<(ZNumberField h, TextBox pattern, ZSegment scope, Drawable grip, TableRow row)> _vertCustomMultiRows = new List<(ZNumberField, TextBox, ZSegment, Drawable, TableRow)>();
        /// <summary>
        /// Same as _vertCustomScroll, but for the Ground/Typical table used in Multiple story mode.
        /// </summary>
        private readonly Scrollable _vertCustomMultiScroll;
        // Dimensions -- each section has a master toggle; its rows live in its own sub-layout
        // (_mullionContent/_transomContent), which RebuildMullion/RebuildTransom re-sequence so
        // sub-rows appear/disappear with their toggles.
        private readonly ZToggleSwitch _mullionOn = new ZToggleSwitch { Checked = true, ToolTip = "Generate vertical mullion frames\nbetween panels." };
        /// <summary>
        /// Num(0, 1): minimum 0, one decimal place. The maximum comes from UpdateVisualRanges.
        /// </summary>
        private readonly ZNumberField _mullionWidth = Num(0, 1);
        private readonly ZNumberField _mullionDepth = Num(0, 1);
        private readonly ZToggleSwitch _capOn = new ZToggleSwitch { Checked = true };
        private readonly ZNumberField _capWidth = Num(0, 1);
        private readonly ZNumberField _capDepth = Num(0, 1);
        private readonly ZToggleSwitch _siliconeOn = new ZToggleSwitch { Checked = true };
        private readonly ZNumberField _siliconeWidth = Num(0, 1);
        private readonly ZToggleSwitch _transomOn = new ZToggleSwitch { Checked = true, ToolTip = "Generate horizontal transom frames\nbetween panels." };
        private readonly ZNumberField _transomWidth = Num(0, 1);
        private readonly ZNumberField _transomDepth = Num(0, 1);
        private readonly ZToggleSwitch _transomCapOn = new ZToggleSwitch { Checked = true };
        private readonly ZNumberField _transomCapWidth = Num(0, 1);
        private readonly ZNumberField _transomCapDepth = Num(0, 1);
        private readonly ZToggleSwitch _transomSiliconeOn = new ZToggleSwitch { Checked = true };
        private readonly ZNumberField _transomSiliconeWidth = Num(0, 1);
        /// <summary>
        /// Minimum 0.001 with two decimals, so glass thickness cannot be entered as zero.
        /// </summary>
        private readonly ZNumberField _glassThickness = Num(0.001, 2);
        // Row-level Controls (captions included), built in BuildContent.
        private Control _flipInOutRow = new Panel();
        private Control _horizSpacingRow = new Panel();
        private Control _horizSpacingActualRow = new Panel();
        private Control _mullionWidthRow = new Panel();
        private Control _mullionDepthRow = new Panel();
        private Control _siliconeCaptionRow = new Panel();
        private Control _siliconeWidthRow = new Panel();
        private Control _capCaptionRow = new Panel();
        private Control _capWidthRow = new Panel();
        private Control _capDepthRow = new Panel();
        private Control _transomWidthRow = new Panel();
        private Control _transomDepthRow = new Panel();
        private Control _transomSiliconeCaptionRow = new Panel();
        private Control _transomSiliconeWidthRow = new Panel();
        private Control _transomCapCaptionRow = new Panel();
        private Control _transomCapWidthRow = new Panel();
        private Control _transomCapDepthRow = new Panel();

        // Dynamic content panes; their items are cleared and re-added by the Rebuild* methods.
        private readonly StackLayout _generalContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Content of the LAYOUT group. RebuildLayout clears and refills it.
        /// </summary>
        private readonly StackLayout _gridContent = new StackLayout { Padding = new Padding(10), Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Content of the DIVISION group. RebuildDivision clears and refills it with caption rows
        /// and their slots.
        /// </summary>
        private readonly StackLayout _divisionContent = new StackLayout { Padding = new Padding(10), Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        // DIVISION's subsection slots/collapsible state (caption row + sibling slot Panel).
        private readonly Panel _divMullionSlot = new Panel();
        private readonly StackLayout _divMullionContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly Panel _divTransomSlot = new Panel();
        private readonly StackLayout _divTransomContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// The callbacks given to the caption rows write these back. Because of that, a later
        /// rebuild reopens each section in its last open or closed state.
        /// </summary>
        private bool _divMullionOpen = true;
        private bool _divTransomOpen = true;
        /// <summary>
        /// Filled by RebuildMullion. Its Cap and Silicone sub-rows are present only while their
        /// toggles are on.
        /// </summary>
        private readonly StackLayout _mullionContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Content of the DIMENSIONS group. RebuildDimensions clears it and adds the PANEL, MULLION
        /// and TRANSOM caption/slot pairs.
        /// </summary>
        private readonly StackLayout _dimStack = new StackLayout { Padding = new Padding(10), Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        // DIMENSIONS' own section collapsibles (MULLION/TRANSOM/PANEL) -- caption row + sibling slot Panel.
        private readonly Panel _mullionSlot = new Panel();
        private readonly Panel _transomSlot = new Panel();
        private bool _mullionOpen = true;
        private bool _transomOpen = true;
        private readonly StackLayout _transomContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _panelContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private bool _panelOpen = true;
        private readonly Panel _panelSlot = new Panel();
        // Buttons
        private readonly Button _btnApply = ZDialog.Btn("Bake");
        private readonly Button _btnCancel = ZDialog.Btn("Cancel");
        private readonly Button _btnReset = ZDialog.Btn("Reset");

        // Content column width.
        private const int CtrlW = 150;
        /// <summary>
        /// Narrower than CtrlW so the 36-wide count field fits on the same level row. The FFH/Count
        /// header in RebuildGeneral uses the same widths (90 + 108 + 36).
        /// </summary>
        private const int StoryFfhW = 108;
        /// <summary>
        /// Set to 268 in the constructor. Group contents and the scroll tables are sized from it
        /// (268 - 20 = 248 for the tables).
        /// </summary>
        private readonly int _contentW;
        private readonly int _collapsibleContentW;
        // Vertical custom division tables -- scrollable lists; rows come in two kinds:
        //   single story   : | grip | Height | Pattern | x |
        //   multiple story : | grip | Scope | Height | Pattern | x |
        private const int VertCustomHeightW = 49;
        /// <summary>
        /// Side length of the square grip and delete drawables. It is also the width of their table
        /// columns.
        /// </summary>
        private const int VertCustomGripColW = 24;
        private const int VertCustomDelColW = 24;
        /// <summary>
        /// Used both as the hit-test band height when dragging rows and as the per-row step when
        /// sizing the scroll tables.
        /// </summary>
        private const int VertCustomRowH = 25;
        /// <summary>
        /// With no rows the table still reserves one row, giving 33 + 25 = 58 px.
        /// </summary>
        private const int VertCustomHeaderBlockH = 33;  // header row + its spacer row + its divider, before row 1
        /// <summary>
        /// Tables grow to at most four rows; past that the Scrollable scrolls.
        /// </summary>
        private const int VertCustomMaxVisibleRows = 4;
        // Single-story table.
        private const int VertCustomFlatColumnCount = 9;  // 0=grip, 1=gap, 2=Height, 3=gap, 4=Pattern, 5=gap, 6=x, 7=gap, 8=filler
        /// <summary>
        /// The filler column is the only cell created with scaling on, and its index is passed to
        /// each ZTableRows helper so their spanning rows line up.
        /// </summary>
        private const int VertCustomFlatScaleColumnIndex = 8;
        private const int VertCustomFlatPatternW = 70;
        // Multiple-story table.
        private const int VertCustomScopeW = 44;
        private const int VertCustomMultiColumnCount = 11;  // 0=grip, 1=gap, 2=Scope, 3=gap, 4=Height, 5=gap, 6=Pattern, 7=gap, 8=x, 9=gap, 10=filler
        /// <summary>
        /// Same role as VertCustomFlatScaleColumnIndex, for the eleven-column table.
        /// </summary>
        private const int VertCustomMultiScaleColumnIndex = 10;
        private const int VertCustomMultiPatternW = 60;

        /// <summary>
        /// Bound to RecomputePreview in the constructor. Refresh triggers it, and OnClosed and
        /// ShowCentered cancel any pending call.
        /// </summary>
        private readonly ZDebouncer _debouncer;

        /// <summary>
        /// Key under which ZDialog tracks the single open instance and ZWindowMemory stores the
        /// window placement.
        /// </summary>
        private const string SingletonKey = "zCurtainWall";

        /// <summary>
        /// New-wall entry point. With no preset, the fields come from stored settings. The id is
        /// new, and curve following starts only if pathCurveIds matches the curve count.
        /// </summary>
        public ZCurtainWallDialog(RhinoDoc doc, List<Curve> pathCurves, List<Guid> pathCurveIds = null) : this(doc, pathCurves, null, null, null, pathCurveIds) { }

        /// <summary>
        /// Edit entry point. It loads a preset, keeps the wall's existing id and deletes the
        /// replace list at bake time. It passes no path ids, so the form does not track edits to
        /// the path curves in this mode.
        /// </summary>
        public ZCurtainWallDialog(RhinoDoc doc, List<Curve> pathCurves, ZCurtainWallEngine.Params preset, Guid existingId, List<Guid> replace)
            : this(doc, pathCurves, preset, (Guid?)existingId, replace, null) { }

        /// <summary>
        /// Fills the values, sets the ranges, builds the layout, wires events, rebuilds the
        /// sections, then clears _suspend and runs the first preview. Moving Wire or the _suspend
        /// reset earlier would let the loading code start previews against a half-built form.
        /// </summary>
        private ZCurtainWallDialog(RhinoDoc doc, List<Curve> pathCurves, ZCurtainWallEngine.Params preset, Guid? existingId, List<Guid> replace, List<Guid> pathCurveIds)
        {
            _doc = doc;
            // The caller's list itself is stored, not a copy, so later in-place replacements also
            // show in that list.
            _pathCurves = pathCurves ?? new List<Curve>();
            _id = existingId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            // existingId has a value only through the edit constructor.
            Title = existingId.HasValue ? "Edit Curtain Wall" : "Create Curtain Wall";
            ZDialog.MakeFixed(this);

            // Bursts of Trigger calls end in RecomputePreview through this debouncer; 0.12 is the
            // delay value it is given.
            _debouncer = new ZDebouncer(0.12);
            _debouncer.Bind(RecomputePreview);

            // Fixed content widths.
            _contentW = 268;
            _collapsibleContentW = 248;
            _vertCustomScroll = new Scrollable { Width = _contentW - 20, Border = BorderType.None, ExpandContentWidth = true };
            _vertCustomMultiScroll = new Scrollable { Width = _contentW - 20, Border = BorderType.None, ExpandContentWidth = true };

            // A preset is converted into the document's default display unit; without one,
            // LoadSettings restores the last saved values, or Defaults.
            if (preset != null) ApplyPreset(preset, ZDialog.DefaultUnitIndex(doc));
            else LoadSettings();

            // Runs after the values are loaded, so the ranges match whichever unit the preset or
            // settings selected.
            UpdateVisualRanges();
            BuildContent();
            Wire();
            // Rebuilds every section now that BuildContent has replaced the placeholder rows, and
            // shows the rows for the current story mode.
            UpdateModeVisibility();
            _conduit.Enabled = true;
            // From here on, OnInput, Refresh and RecomputePreview stop returning early. The
            // explicit OnInput below produces the first preview.
            _suspend = false;
            OnInput();

            // Follow later replacement/deletion of the path curve(s) -- only when the caller
            // passed a 1:1 id list.
            if (pathCurveIds != null && pathCurveIds.Count == _pathCurves.Count)
            {
                _pathCurveIds.AddRange(pathCurveIds);
                RhinoDoc.ReplaceRhinoObject += OnPathCurveReplaced;
                RhinoDoc.DeleteRhinoObject += OnPathCurveDeleted;
            }
        }

        /// <summary>
        /// Runs for every object replaced in any open document. Ids it does not track are ignored.
        /// The new geometry is duplicated, so later document edits do not change the stored
        /// snapshot, and Refresh is posted through AsyncInvoke instead of run inside the document
        /// event.
        /// </summary>
        private void OnPathCurveReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            int idx = _pathCurveIds.IndexOf(e.ObjectId);
            if (idx < 0) return;
            var newCurve = e.NewRhinoObject?.Geometry as Curve;
            // A replacement that is not a valid curve leaves the previous snapshot in place.
            if (newCurve == null || !newCurve.IsValid) return;
            _pathCurves[idx] = newCurve.DuplicateCurve();
            Application.Instance.AsyncInvoke(Refresh);
        }

        /// <summary>
        /// Tracked ids only. The check is deferred to a posted callback, so the message appears
        /// only if the object is still missing once the current document operation has finished.
        /// </summary>
        private void OnPathCurveDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (_pathCurveIds.IndexOf(e.ObjectId) < 0) return;
            Application.Instance.AsyncInvoke(() =>
            {
                // If the id can be found again when the callback runs, the object still exists and
                // nothing is printed.
                if (_doc.Objects.Find(e.ObjectId) != null) return;
                // No replacement is picked; the last-known snapshot is kept.
                RhinoApp.WriteLine("zCurtainWall: a path curve was deleted -- preview may no longer match the original path.");
            });
        }

        /// <summary>
        /// Builds a length field with a minimum and decimal count but no maximum. Fields that need
        /// a maximum get it later from UpdateVisualRanges.
        /// </summary>
        private static ZNumberField Num(double min, int dec)
        {
            return new ZNumberField { MinValue = min, DecimalPlaces = dec, Width = CtrlW };
        }

        /// <summary>
        /// Story count field: 0..200 whole storeys, with the slider track ending at 10.
        /// </summary>
        private static ZNumberField StoryCount()
        {
            return new ZNumberField { MinValue = 0, MaxValue = 200, VisualMax = 10, DecimalPlaces = 0, Width = 36 };
        }

        // ---- Layout construction ----

        private void BuildContent()
        {
            // Flip/Linearize -- side-by-side path-curve interpretation settings.
            _flipInOut.ToolTip = "The input path curve is the glass's\nown centerline. Mullion sits on the\ninterior side, cap on the exterior\nside. Flip swaps which physical side\nis interior vs exterior. Path mode only.";
            _linearize.ToolTip = "On: Transom/Cap/Silicone and glass\ncut straight across a curved path\n(current behavior). Off: those\nmembers instead follow the path's\nreal curvature continuously. Mullion\nalways stays a plain rectangle\neither way.";
            // (268 - 8) / 2 = 130: two checkbox panels plus the 8 px spacing fill the content
            // width exactly.
            int halfW = (_contentW - 8) / 2;
            _flipInOutRow = new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows = { new TableRow(
                    new TableCell(new Panel { Content = _flipInOut, Width = halfW }, false),
                    new TableCell(new Panel { Content = _linearize, Width = halfW }, false)) }
            };
            // Built once here and reused. RebuildDivision only re-adds this row, so its field
            // keeps its value and handlers.
            _horizSpacingRow = ZDialog.NumberFieldRow("H Spacing", _horizSpacing, "Target mullion spacing. Even: auto-fits\nto a whole number of bays, so the actual\nspacing shown below may differ slightly\nfrom this target value. Fixed: every bay\nis exactly this spacing except a possibly\nshort last bay.");
            // Holds only the actual-spacing label. UpdateHorizSpacingActualLabel writes its text
            // after each preview.
            _horizSpacingActualRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _horizSpacingActualLbl }
            };

            // DIMENSIONS / MULLION rows -- Width+Depth, plus Silicone/Cap sub-sections.
            _mullionWidthRow = ZDialog.NumberFieldRow("Width", _mullionWidth, "Mullion cross-section width\n(in-plane / along the wall).");
            _mullionDepthRow = ZDialog.NumberFieldRow("Depth", _mullionDepth, "Mullion cross-section depth\n(along the wall normal).");
            _siliconeOn.ToolTip = "Sealant strip width, centered on\neach interior mullion, sealing the\ngap between adjacent glass panes.\nShares the glass panel's own depth.\nIndependent of Mullion itself -- can\nstay on with Mullion off.";
            // The sub-header carries the section's own toggle, so turning it off in Wire both
            // disables the width field and drops its row.
            _siliconeCaptionRow = ZDialog.SubHeaderRow("Silicone", _collapsibleContentW, _siliconeOn, showTopRule: true);
            _siliconeWidthRow = ZDialog.NumberFieldRow("Width", _siliconeWidth, "Sealant strip width, centered on\neach interior mullion, sealing the\ngap between adjacent glass panes.\nShares the glass panel's own depth.");
            _capOn.ToolTip = "Pressure-cap layer flush against\nthe glass's own outer face, capping\nthe mullion/glass/cap sandwich.\nRuns the mullion's full height.";
            _capCaptionRow = ZDialog.SubHeaderRow("Cap", _collapsibleContentW, _capOn, showTopRule: true);
            _capWidthRow = ZDialog.NumberFieldRow("Width", _capWidth, "Cap width, centered on the mullion.\nDefaults to the mullion's own width.");
            _capDepthRow = ZDialog.NumberFieldRow("Depth", _capDepth, "Cap depth, extending outward from\nthe glass's own outer face (which\nsits flush against the mullion's\nouter face).");

            // DIMENSIONS / TRANSOM rows -- same pattern as MULLION above.
            _transomWidthRow = ZDialog.NumberFieldRow("Width", _transomWidth, "Transom cross-section width\n(vertical dimension).");
            _transomDepthRow = ZDialog.NumberFieldRow("Depth", _transomDepth, "Transom cross-section depth\n(along the wall normal).");
            _transomSiliconeOn.ToolTip = "Sealant strip width, centered on\neach interior transom, sealing the\ngap between adjacent glass panes.\nShares the glass panel's own depth.\nIndependent of Transom itself -- can\nstay on with Transom off.";
            _transomSiliconeCaptionRow = ZDialog.SubHeaderRow("Silicone", _collapsibleContentW, _transomSiliconeOn, showTopRule: true);
            _transomSiliconeWidthRow = ZDialog.NumberFieldRow("Width", _transomSiliconeWidth, "Sealant strip width, centered on\neach interior transom, sealing the\ngap between adjacent glass panes.\nShares the glass panel's own depth.");
            _transomCapOn.ToolTip = "Pressure-cap layer flush against\nthe glass's own outer face, capping\nthe transom/glass/cap sandwich.\nBroken at every mullion, same as\nthe transom body itself.";
            _transomCapCaptionRow = ZDialog.SubHeaderRow("Cap", _collapsibleContentW, _transomCapOn, showTopRule: true);
            _transomCapWidthRow = ZDialog.NumberFieldRow("Width", _transomCapWidth, "Cap width, centered on the transom.\nDefaults to the transom's own width.");
            _transomCapDepthRow = ZDialog.NumberFieldRow("Depth", _transomCapDepth, "Cap depth, extending outward from\nthe glass's own outer face (which\nsits flush against the transom's\nouter face).");

            // RebuildDimensions goes first because it also refills _generalContent, which
            // RebuildLayout then places inside LAYOUT.
            RebuildDimensions();
            RebuildLayout();
            RebuildDivision();

            // ---- Column composition ----
            var colA = new DynamicLayout { Spacing = new Size(0, 8) };
            // Column A holds LAYOUT and DIVISION, and column B holds DIMENSIONS. Each group is
            // pinned to _contentW, so the columns keep equal widths.
            colA.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = _gridContent, Width = _contentW } });
            colA.Add(new GroupBox { Text = "DIVISION", Content = new Panel { Content = _divisionContent, Width = _contentW } });
            // A null entry in a DynamicLayout takes up the remaining space, keeping the groups at
            // the top of the column.
            colA.Add(null);  // spacer

            var colB = new DynamicLayout { Spacing = new Size(0, 8) };
            colB.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = _dimStack, Width = _contentW } });
            colB.Add(null);  // spacer

            var root = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { colA, colB }
            };

            var content = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
            content.Add(root);
            // Reset sits on the left; Bake and Cancel sit on the right.
            content.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));
            Content = content;
        }

        /// <summary>
        /// Attaches all handlers after construction has set the initial values. Any handler that
        /// still fires during construction is stopped by _suspend inside OnInput.
        /// </summary>
        private void Wire()
        {
            // Every length field in the main panels starts a preview on change. The custom-table
            // fields attach their own handlers when their rows are built.
            foreach (var f in new[] { _height, _horizSpacing, _mullionWidth, _mullionDepth,
                _siliconeWidth, _capWidth, _capDepth, _transomWidth, _transomDepth,
                _transomSiliconeWidth, _transomCapWidth, _transomCapDepth, _glassThickness })
                f.ValueChanged += (_, __) => OnInput();

            // The stored numbers are converted before the preview, so every length keeps its
            // physical size when the display unit changes.
            _unit.SelectedIndexChanged += (_, __) => { ConvertUnitValues(); OnInput(); };
            _horizGridMode.SelectedIndexChanged += (_, __) => { RebuildDivision(); OnInput(); };
            // Story mode changes rows in all three areas: the Height or FFH/Count rows, the LAYOUT
            // stack that holds them, and which custom division table DIVISION shows.
            _storyMode.SelectedIndexChanged += (_, __) => { RebuildDimensions(); RebuildLayout(); RebuildDivision(); OnInput(); };
            foreach (var f in new[] { _typFfh, _typCount, _grdFfh, _grdCount, _slabThickness })
                f.ValueChanged += (_, __) => OnInput();
            // A master or sub toggle changes both the enabled state of the fields and which
            // sub-rows are listed. UpdateSectionEnabled handles both before the preview.
            _mullionOn.CheckedChanged += (_, __) => { UpdateSectionEnabled(); OnInput(); };
            _transomOn.CheckedChanged += (_, __) => { UpdateSectionEnabled(); OnInput(); };
            _capOn.CheckedChanged += (_, __) => { UpdateSectionEnabled(); OnInput(); };
            _transomCapOn.CheckedChanged += (_, __) => { UpdateSectionEnabled(); OnInput(); };
            _siliconeOn.CheckedChanged += (_, __) => { UpdateSectionEnabled(); OnInput(); };
            _transomSiliconeOn.CheckedChanged += (_, __) => { UpdateSectionEnabled(); OnInput(); };
            _flipInOut.CheckedChanged += (_, __) => OnInput();
            _linearize.CheckedChanged += (_, __) => OnInput();

            // The Visible check ignores clicks while the form is not shown. _kept must be set
            // before Close because OnClosed reads it to decide whether to bake, and settings are
            // saved while the field values are still current.
            _btnApply.Click += (_, __) => { if (!Visible) return; _kept = true; SaveSettings(); Close(); };
            _btnCancel.Click += (_, __) => Close();
            // LoadSettings(defaultsOnly: true) also replaces both custom division tables with a
            // single default row. The visibility and enabled refreshes then bring the sections in
            // line with the restored toggles and story mode.
            _btnReset.Click += (_, __) =>
            {
                LoadSettings(defaultsOnly: true);
                UpdateModeVisibility();
                UpdateSectionEnabled();
                OnInput();
            };
            // Enter is marked handled at form level, so pressing it in a field goes no further
            // than the form.
            KeyDown += (_, e) => { if (e.Key == Keys.Enter) e.Handled = true; };
        }

        /// <summary>
        /// Runs all three section rebuilds in the order BuildContent uses, which keeps
        /// _generalContent refilled before LAYOUT places it.
        /// </summary>
        private void UpdateModeVisibility()
        {
            // Rebuilds all dynamic sections.
            RebuildDimensions();
            RebuildLayout();
            RebuildDivision();
        }

        // Reassembles DIMENSIONS' stack: PANEL, MULLION and TRANSOM collapsible sections,
        // each a caption row followed by its slot Panel.
        private void RebuildDimensions()
        {
            // Refilled here, but displayed by RebuildLayout. Callers run RebuildLayout after this
            // method.
            RebuildGeneral();          // story rows (Height or FFH/Count/Slab Thk) for the current Story mode
            RebuildMullion();
            RebuildTransom();
            RebuildPanel();
            // New caption rows are created on each call, while the slots and content stacks are
            // reused. The open flags keep each section's collapsed state across rebuilds.
            _dimStack.Items.Clear();
            _dimStack.Items.Add(ZDialog.CollapsibleCaptionRow(90, CtrlW, "PANEL", _panelSlot, _panelContent, _panelOpen, o => _panelOpen = o, showTopRule: false));
            _dimStack.Items.Add(_panelSlot);
            // The header label returned through out is dimmed by SetSectionEnabled when the master
            // toggle is off, while the section still stays expandable.
            _dimStack.Items.Add(ZDialog.SectionCollapsibleRow(90, CtrlW, "MULLION", _mullionOn, _mullionSlot, _mullionContent, out var mullionHdrLbl, _mullionOpen, o => _mullionOpen = o, showTopRule: true));
            _dimStack.Items.Add(_mullionSlot);
            ZDialog.SetSectionEnabled(_mullionOn.Checked == true, mullionHdrLbl);
            _dimStack.Items.Add(ZDialog.SectionCollapsibleRow(90, CtrlW, "TRANSOM", _transomOn, _transomSlot, _transomContent, out var transomHdrLbl, _transomOpen, o => _transomOpen = o, showTopRule: true));
            _dimStack.Items.Add(_transomSlot);
            ZDialog.SetSectionEnabled(_transomOn.Checked == true, transomHdrLbl);
        }

        /// <summary>
        /// PANEL holds only the glass thickness row. A new row wrapper is built each time around
        /// the same field.
        /// </summary>
        private void RebuildPanel()
        {
            _panelContent.Items.Clear();
            _panelContent.Items.Add(ZDialog.NumberFieldRow("Glass Thk", _glassThickness, "Glass panel thickness, offset\ninward from the frame face."));
        }

        // Sub-item fields grey out while their own toggle (or the section's master toggle) is off.
        private void UpdateSectionEnabled()
        {
            // Cap fields need both Mullion and Cap on, and the Cap toggle itself is disabled while
            // Mullion is off.
            bool hasMullion = _mullionOn.Checked == true;
            _mullionWidth.Enabled = hasMullion;
            _mullionDepth.Enabled = hasMullion;
            _capOn.Enabled = hasMullion;
            bool hasCap = hasMullion && (_capOn.Checked == true);
            _capWidth.Enabled = hasCap;
            _capDepth.Enabled = hasCap;
            // Silicone depends only on its own toggle, not on _mullionOn, so a silicone strip can
            // still be generated with Mullion off.
            _siliconeWidth.Enabled = _siliconeOn.Checked == true;

            bool hasTransom = _transomOn.Checked == true;
            _transomWidth.Enabled = hasTransom;
            _transomDepth.Enabled = hasTransom;
            _transomCapOn.Enabled = hasTransom;
            _transomSiliconeWidth.Enabled = _transomSiliconeOn.Checked == true;
            // As with mullion caps, transom cap fields need both toggles on. Transom silicone,
            // just above, depends only on its own toggle.
            bool hasTransomCap = hasTransom && (_transomCapOn.Checked == true);
            _transomCapWidth.Enabled = hasTransomCap;
            _transomCapDepth.Enabled = hasTransomCap;
            // The rebuild shows or hides the Cap and Silicone width rows to match the toggles
            // checked above.
            RebuildMullion();
            RebuildTransom();
        }

        /// <summary>
        /// Fills the story-dependent rows: one Height row for Single, or the FFH/Count level table
        /// plus slab thickness for Multiple.
        /// </summary>
        private void RebuildGeneral()
        {
            _generalContent.Items.Clear();
            // Index 1 is "Multiple" in _storyMode.
            if (_storyMode.SelectedIndex == 1)
            {
                // Horizontal header row -- "FFH"/"Count" sit over their steppers, past the
                // row's own 90px label column.
                var header = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Items = { new Label { Width = 90 }, new Label { Text = "FFH", Width = StoryFfhW, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor }, new Label { Text = "Count", Width = 36, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor } }
                };
                _generalContent.Items.Add(header);
                // Typical is listed above Ground here, but ExpandStoryHeights stacks Ground
                // storeys first from z = 0.
                _generalContent.Items.Add(ZDialog.LevelRow(90, "Typical", _typFfh, _typCount, "Typical upper storeys (stacked highest)."));
                _generalContent.Items.Add(ZDialog.LevelRow(90, "Ground", _grdFfh, _grdCount, "Ground storey (z = 0 at its floor)."));
                _generalContent.Items.Add(ZDialog.NumberFieldRow("Slab Thk", _slabThickness, "Floor slab thickness. At each story\nboundary (including the topmost story's\nown ceiling, just below the head), adds a\nsecond transom this far below it -- the\nslab's own underside. Glass trapped\nbetween the two transoms becomes spandrel\n(own layer/color). 0 = no spandrel\ntransom (default)."));
            }
            else
            {
                // In Single mode this one height is the whole wall; CurrentParams sends it both as
                // Height and as the only story height.
                _generalContent.Items.Add(ZDialog.NumberFieldRow("Height", _height, "Total curtain wall height."));
            }
        }

        /// <summary>
        /// LAYOUT order: unit, story mode, the story rows from RebuildGeneral, then the
        /// Flip/Linearize pair.
        /// </summary>
        private void RebuildLayout()
        {
            _gridContent.Items.Clear();
            _gridContent.Items.Add(ZDialog.SegmentRow("Format", _unit, "Display unit for all length inputs;\nvalues convert to the model's units\non bake.", "mm: metric.", "inch: imperial."));
            _gridContent.Items.Add(ZDialog.SegmentRow("Story", _storyMode, "How many floors this curtain wall\ncovers.", "Single story = one floor (use Height).", "Multiple story = stack the level table."));
            _gridContent.Items.Add(_generalContent);
            _gridContent.Items.Add(_flipInOutRow);
        }

        // Reads _storyMode/_horizGridMode directly; already-built rows are reused.
        private void RebuildDivision()
        {
            // The MULLION part always shows the grid mode, target spacing and actual-spacing rows;
            // it does not change with story mode.
            _divMullionContent.Items.Clear();
            _divMullionContent.Items.Add(ZDialog.SegmentRow("H Division", _horizGridMode, "How the horizontal bay width is\ndetermined.", "Even: auto-fits to a whole number of\nbays, remainder spread evenly.", "Fixed: every bay is exactly H Spacing,\nexcept a possibly short last bay."));
            _divMullionContent.Items.Add(_horizSpacingRow);
            _divMullionContent.Items.Add(_horizSpacingActualRow);

            _divTransomContent.Items.Clear();
            // Both table lists are kept at all times. Only the active mode's table is shown, and
            // CurrentParams reads only that one, so rows typed in the other mode survive a mode
            // switch.
            if (_storyMode.SelectedIndex == 1)
            {
                _divTransomContent.Items.Add(_vertCustomMultiScroll);
                // Each new multiple-story row starts at height 0 with an empty pattern and Ground
                // scope, and the table is rebuilt before the preview runs.
                _divTransomContent.Items.Add(VertCustomAddRow("+  Add Row", () =>
                {
                    BuildVertCustomMultiRow(0, "", isGround: true);
                    RebuildVertCustomMultiTable();
                    OnInput();
                }));
            }
            else
            {
                _divTransomContent.Items.Add(_vertCustomScroll);
                _divTransomContent.Items.Add(VertCustomAddRow("+  Add Row", () =>
                {
                    // Each new single-story row starts at height 0 with an empty pattern.
                    BuildVertCustomFlatRow(0, "");
                    RebuildVertCustomFlatTable();
                    OnInput();
                }));
            }
            // DIVISION holds two caption/slot pairs. Only the TRANSOM caption gets a top rule.
            _divisionContent.Items.Clear();
            _divisionContent.Items.Add(ZDialog.CollapsibleCaptionRow(90, CtrlW, "MULLION", _divMullionSlot, _divMullionContent, _divMullionOpen, o => _divMullionOpen = o, showTopRule: false));
            _divisionContent.Items.Add(_divMullionSlot);
            _divisionContent.Items.Add(ZDialog.CollapsibleCaptionRow(90, CtrlW, "TRANSOM", _divTransomSlot, _divTransomContent, _divTransomOpen, o => _divTransomOpen = o, showTopRule: true));
            _divisionContent.Items.Add(_divTransomSlot);
        }

        /// <summary>
        /// Used for every custom-division height field in both units: the slider track tops out at
        /// 240 while typed values may reach 1000000.
        /// </summary>
        private static void SetVertCustomHeightVisualRange(ZNumberField hField)
        {
            // Height is a distance from the base; the slider track is pinned low while the
            // typed value may go far higher.
            hField.MinValue = 0;
            hField.MaxValue = 1000000;
            hField.VisualMax = 240;
        }

        // Structural gap column, 8px wide.
        private static Panel VertCustomGap() => new Panel { Width = 8 };

        // Expanding filler cell so spacer/divider rows extend edge-to-edge.
        private static Control VertCustomFillerCell() => new Panel();

        // 24px rounded-highlight grip handle + whole-row drag-to-reorder logic, shared by both
        // custom table modes.
        private static Control VertCustomGripHandle<T>(List<T> rows, Func<T, Drawable> gripOf, Action rebuild, Action onInput)
        {
            // Per-handle drag state shared by the closures below. highlighted is the grip last
            // invalidated as the drop target, dragIndex is the row pressed (null when no drag is
            // in progress), and post caches the rebuild action.
            Drawable highlighted = null;
            var d = new Drawable { Width = VertCustomGripColW, Height = VertCustomGripColW, ToolTip = "Drag to reorder" };
            bool hover = false;
            int? dragIndex = null;
            Action post = null;

            void ClearHighlight()
            {
                if (highlighted == null) return;
                highlighted.Invalidate();
                highlighted = null;
            }

            // Maps a screen point to a row by testing each row's grip position. The first band
            // containing the point wins.
            int? RowIndexUnder(PointF screenPt)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var rs = gripOf(rows[i]).PointToScreen(PointF.Empty);
                    // Each band runs from 6 px above a grip's top to 25 px below it. Example:
                    // grips at Y = 100 and 125 give bands 94..125 and 119..150; Y = 122 lies in
                    // both, and row 0 is returned because it is tested first.
                    if (screenPt.Y >= rs.Y - 6 && screenPt.Y < rs.Y + VertCustomRowH) return i;
                }
                return null;
            }

            // Draws a rounded fill when hovered or highlighted, then the grip glyph, which is
            // white when active and in the disabled colour otherwise.
            d.Paint += (s, e) =>
            {
                bool highlight = ReferenceEquals(d, highlighted);
                if (highlight || hover)
                {
                    using var p = ZIcons.RoundedRectPath(new RectangleF(1, 1, d.Width - 2, d.Height - 2), 1);
                    e.Graphics.FillPath(highlight ? ZTheme.RowSelBg : ZTheme.HoverBg, p);
                }
                ZIcons.DrawGrip(e.Graphics, new RectangleF(4, 4, VertCustomGripColW - 8, VertCustomGripColW - 8), (hover || highlight) ? Colors.White : ZTheme.TextDisabled);
            };
            d.MouseEnter += (s, e) => { hover = true; d.Invalidate(); };
            d.MouseLeave += (s, e) => { hover = false; d.Invalidate(); };
            d.MouseDown += (s, e) =>
            {
                // Only a primary-button press starts a drag. A press outside every band leaves
                // dragIndex null, so the following moves and release do nothing.
                if (e.Buttons != MouseButtons.Primary) return;
                dragIndex = RowIndexUnder(d.PointToScreen(e.Location));
                e.Handled = true;
            };
            d.MouseMove += (s, e) =>
            {
                if (dragIndex == null) return;
                d.Cursor = Cursors.Move;
                var ti = RowIndexUnder(d.PointToScreen(e.Location));
                // Moving outside all rows clears the target highlight but keeps the drag alive, so
                // the user can return to a row before releasing.
                if (ti == null)
                {
                    ClearHighlight();
                    return;
                }
                var target = gripOf(rows[ti.Value]);
                // The target grip is invalidated only when it changes, so a steady hover does not
                // redraw every frame.
                if (!ReferenceEquals(target, highlighted))
                {
                    ClearHighlight();
                    highlighted = target;
                    target.Invalidate();
                }
            };
            d.MouseUp += (s, e) =>
            {
                if (dragIndex == null) return;
                int src = dragIndex.Value;
                dragIndex = null;
                ClearHighlight();
                int? dst = RowIndexUnder(d.PointToScreen(e.Location));
                // No move is made when the drop lands outside any row or on the source row. The
                // src < rows.Count check covers a list that shrank while the drag was in progress.
                if (dst != null && dst.Value != src && src < rows.Count)
                {
                    var item = rows[src];
                    rows.RemoveAt(src);
                    // After removing the source, later indices shift down by one. Example: rows
                    // [a, b, c], src 0, dst 2: the list becomes [b, c], insert = 1, and the result
                    // is [b, a, c]; dragging c (src 2) onto row 0 gives [c, a, b].
                    int insert = dst.Value > src ? dst.Value - 1 : dst.Value;
                    rows.Insert(Math.Clamp(insert, 0, rows.Count), item);
                    // The rebuild replaces every row, this grip included, and is posted to run
                    // after the mouse handler returns. Only the list order changes here, and the
                    // table shows it once the rebuild runs.
                    post ??= () => { rebuild(); onInput(); };
                    Application.Instance.AsyncInvoke(post);
                }
                e.Handled = true;
            };
            return d;
        }

        // 24x24 delete button with a trash glyph; fires on primary-button release.
        private static Control VertCustomRowBtn(string tip, Action act)
        {
            // Draws the trash glyph at 16 px inside the 24 px square, with a hover fill like the
            // grip handle's.
            var d = new Drawable { Width = VertCustomGripColW, Height = VertCustomGripColW, ToolTip = tip };
            bool hover = false;
            d.Paint += (s, e) =>
            {
                if (hover)
                {
                    using var p = ZIcons.RoundedRectPath(new RectangleF(1, 1, d.Width - 2, d.Height - 2), 1);
                    e.Graphics.FillPath(ZTheme.HoverBg, p);
                }
                const float ico = 16;
                // (24 - 16) / 2 = 4 px inset on each side centres the 16 px icon.
                float inset = (d.Width - ico) / 2;
                ZIcons.DrawTrash(e.Graphics, new RectangleF(inset, inset, ico, ico), ZTheme.TextOff);
            };
            d.MouseEnter += (s, e) => { hover = true; d.Invalidate(); };
            d.MouseLeave += (s, e) => { hover = false; d.Invalidate(); };
            // The press is marked handled; the action runs only on a primary-button release.
            d.MouseDown += (s, e) => { e.Handled = true; };
            // The action rebuilds the table that contains this button, so it is posted to run
            // after the event instead of running inside it.
            d.MouseUp += (s, e) => { if (e.Buttons == MouseButtons.Primary) Application.Instance.AsyncInvoke(act); };
            return d;
        }

        // Clickable "+ Add Row" label shown under a custom division table.
        private static Control VertCustomAddRow(string text, Action act)
        {
            var lbl = new Label { Text = text, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center };
            var b = new Panel { Padding = new Padding(4, 4), Content = lbl };
            // Fires on press, for any mouse button. The action is posted because it rebuilds the
            // table this label sits under.
            b.MouseDown += (s, e) => { Application.Instance.AsyncInvoke(act); e.Handled = true; };
            return b;
        }

        // ---- Single-story vertical custom division rows ----

        // Header row -- columns: 0 grip, 1 gap, 2 Height, 3 gap, 4 Pattern, 5 gap, 6 x, 7 gap, 8 filler.
        private TableRow VertCustomFlatHeaderRow()
        {
            // Uses the same widths and gap cells as BuildVertCustomFlatRow, so each header label
            // sits above its input; only the filler column stretches.
            return new TableRow(
                new TableCell(new Panel { Width = VertCustomGripColW }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomHeightW, Content = new Label { Text = "HEIGHT", Width = VertCustomHeightW, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center } }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomFlatPatternW, Content = new Label { Text = "PATTERN", Width = VertCustomFlatPatternW, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center } }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomDelColW }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(VertCustomFillerCell(), true));
        }

        // Each row: grip, Height, Pattern, remove.
        // Returns the TableRow so the caller can rebuild the table from the row list.
        private TableRow BuildVertCustomFlatRow(double heightValue, string patternValue)
        {
            // Appends a record to _vertCustomRows and returns its TableRow, but it does not add
            // the row to the visible table. Callers run RebuildVertCustomFlatTable afterwards.
            var hField = new ZNumberField { DecimalPlaces = 1, Width = VertCustomHeightW, Value = heightValue };
            SetVertCustomHeightVisualRange(hField);
            var patternBox = new TextBox { Width = VertCustomFlatPatternW, Text = patternValue, PlaceholderText = "0,1,0" };
            hField.ValueChanged += (s, e) => OnInput();
            patternBox.TextChanged += (s, e) => OnInput();
            // Declared before the delete closure so the closure can find its own record by
            // reference. It is assigned below, before any click can happen.
            TableRow row = null;
            var delBtn = VertCustomRowBtn("Remove this row", () =>
            {
                // The records are value tuples, so when no match is found FirstOrDefault returns a
                // tuple whose row is null, and the null check skips the removal.
                var rec = _vertCustomRows.FirstOrDefault(x => ReferenceEquals(x.row, row));
                if (rec.row != null) _vertCustomRows.Remove(rec);
                RebuildVertCustomFlatTable();
                OnInput();
            });
            // Same columns and widths as the header row, so each header label sits above its input.
            Drawable gripHandle = (Drawable)VertCustomGripHandle(_vertCustomRows, r => r.grip, RebuildVertCustomFlatTable, OnInput);
            row = new TableRow(
                new TableCell(gripHandle, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(hField, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(patternBox, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(delBtn, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(VertCustomFillerCell(), true));
            // Field, text box, grip and TableRow are kept together, so a rebuild can read the
            // values and a delete or drag can match rows by reference.
            _vertCustomRows.Add((hField, patternBox, gripHandle, row));
            return row;
        }

        private void RebuildVertCustomFlatTable()
        {
            // Snapshots height and pattern, then rebuilds every row from scratch, so the new
            // TableLayout receives new controls. The old records and their controls are dropped.
            var saved = _vertCustomRows.Select(r => (r.h.Value, r.pattern.Text)).ToList();
            _vertCustomRows.Clear();  // BuildVertCustomFlatRow re-adds each one as it's rebuilt below
            foreach (var (h, p) in saved) BuildVertCustomFlatRow(h, p);

            // Table order: header, 8 px spacer, border divider, then each row followed by a line
            // divider, and finally a filler row.
            var layout = new TableLayout { Spacing = new Size(0, 0) };
            layout.Rows.Add(VertCustomFlatHeaderRow());
            layout.Rows.Add(ZTableRows.HeaderSpacerRow(VertCustomFlatColumnCount, VertCustomFlatScaleColumnIndex, 8));
            layout.Rows.Add(ZTableRows.DividerRow(VertCustomFlatColumnCount, VertCustomFlatScaleColumnIndex, ZTheme.GroupBorder));
            // An empty list shows the "No rows yet." placeholder instead of data rows.
            if (_vertCustomRows.Count == 0)
                layout.Rows.Add(ZTableRows.EmptyStateRow(VertCustomFlatColumnCount, VertCustomFlatScaleColumnIndex, 2, "No rows yet."));
            else
                foreach (var (_, _, _, row) in _vertCustomRows)
                {
                    layout.Rows.Add(row);
                    layout.Rows.Add(ZTableRows.DividerRow(VertCustomFlatColumnCount, VertCustomFlatScaleColumnIndex, ZTheme.TableLineColor));
                }
            layout.Rows.Add(ZTableRows.FillerRow(VertCustomFlatColumnCount, VertCustomFlatScaleColumnIndex, null));

            _vertCustomScroll.Content = layout;
            // The visible row count is clamped to 1..4. Example: 0 rows gives 33 + 25 = 58 px, 2
            // rows give 83 px, and 6 rows cap at 33 + 100 = 133 px, with the rest scrolling.
            int visibleRowCount = Math.Min(Math.Max(1, _vertCustomRows.Count), VertCustomMaxVisibleRows);
            _vertCustomScroll.Height = VertCustomHeaderBlockH + visibleRowCount * VertCustomRowH;
        }

        // ---- Multiple-story vertical custom division rows ----

        // Header row -- columns: 0 grip, 1 gap, 2 Scope, 3 gap, 4 Height, 5 gap, 6 Pattern, 7 gap, 8 x, 9 gap, 10 filler.
        private TableRow VertCustomMultiHeaderRow()
        {
            // Same column widths as BuildVertCustomMultiRow, with a SCOPE column before HEIGHT.
            return new TableRow(
                new TableCell(new Panel { Width = VertCustomGripColW }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomScopeW, Content = new Label { Text = "SCOPE", Width = VertCustomScopeW, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center } }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomHeightW, Content = new Label { Text = "HEIGHT", Width = VertCustomHeightW, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center } }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomMultiPatternW, Content = new Label { Text = "PATTERN", Width = VertCustomMultiPatternW, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center } }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(new Panel { Width = VertCustomDelColW }, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(VertCustomFillerCell(), true));
        }

        // Each row: grip, Scope (G/T), Height, Pattern, remove.
        private TableRow BuildVertCustomMultiRow(double heightValue, string patternValue, bool isGround)
        {
            // Index 0 is "G" (Ground) and index 1 is "T" (Typical). CurrentParams sorts rows into
            // GroundVertCustom or TypicalVertCustom by this index.
            var scopeSeg = new ZSegment(new[] { "G", "T" }) { Width = VertCustomScopeW, SelectedIndex = isGround ? 0 : 1 };
            var hField = new ZNumberField { DecimalPlaces = 1, Width = VertCustomHeightW, Value = heightValue };
            SetVertCustomHeightVisualRange(hField);
            var patternBox = new TextBox { Width = VertCustomMultiPatternW, Text = patternValue, PlaceholderText = "0,1,0" };
            hField.ValueChanged += (s, e) => OnInput();
            patternBox.TextChanged += (s, e) => OnInput();
            scopeSeg.SelectedIndexChanged += (s, e) => OnInput();
            // Set below, before any click; the delete closure uses it to find this row's record,
            // as in the single-story builder.
            TableRow row = null;
            var delBtn = VertCustomRowBtn("Remove this row", () =>
            {
                var rec = _vertCustomMultiRows.FirstOrDefault(x => ReferenceEquals(x.row, row));
                if (rec.row != null) _vertCustomMultiRows.Remove(rec);
                RebuildVertCustomMultiTable();
                OnInput();
            });
            // Reorders _vertCustomMultiRows in place. Ground and Typical rows share one list, and
            // each scope keeps its relative order when CurrentParams splits them.
            Drawable gripHandle = (Drawable)VertCustomGripHandle(_vertCustomMultiRows, r => r.grip, RebuildVertCustomMultiTable, OnInput);
            row = new TableRow(
                new TableCell(gripHandle, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(scopeSeg, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(hField, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(patternBox, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(delBtn, false),
                new TableCell(VertCustomGap(), false),
                new TableCell(VertCustomFillerCell(), true));
            _vertCustomMultiRows.Add((hField, patternBox, scopeSeg, gripHandle, row));
            return row;
        }

        private void RebuildVertCustomMultiTable()
        {
            // Scope is saved as a bool (index 0 means Ground) and passed back as isGround when
            // each row is rebuilt.
            var saved = _vertCustomMultiRows.Select(r => (r.h.Value, r.pattern.Text, r.scope.SelectedIndex == 0)).ToList();
            _vertCustomMultiRows.Clear();
            foreach (var (h, p, isGround) in saved) BuildVertCustomMultiRow(h, p, isGround);

            // Same layout as the single-story table above, plus a Scope column before Height.
            var layout = new TableLayout { Spacing = new Size(0, 0) };
            layout.Rows.Add(VertCustomMultiHeaderRow());
            layout.Rows.Add(ZTableRows.HeaderSpacerRow(VertCustomMultiColumnCount, VertCustomMultiScaleColumnIndex, 8));
            layout.Rows.Add(ZTableRows.DividerRow(VertCustomMultiColumnCount, VertCustomMultiScaleColumnIndex, ZTheme.GroupBorder));
            if (_vertCustomMultiRows.Count == 0)
                layout.Rows.Add(ZTableRows.EmptyStateRow(VertCustomMultiColumnCount, VertCustomMultiScaleColumnIndex, 2, "No rows yet."));
            else
                foreach (var (_, _, _, _, row) in _vertCustomMultiRows)
                {
                    layout.Rows.Add(row);
                    layout.Rows.Add(ZTableRows.DividerRow(VertCustomMultiColumnCount, VertCustomMultiScaleColumnIndex, ZTheme.TableLineColor));
                }
            layout.Rows.Add(ZTableRows.FillerRow(VertCustomMultiColumnCount, VertCustomMultiScaleColumnIndex, null));

            _vertCustomMultiScroll.Content = layout;
            // Same height rule as the single-story table: at least one and at most four rows tall.
            int visibleRowCount = Math.Min(Math.Max(1, _vertCustomMultiRows.Count), VertCustomMaxVisibleRows);
            _vertCustomMultiScroll.Height = VertCustomHeaderBlockH + visibleRowCount * VertCustomRowH;
        }

        // ---- Mullion / Transom rebuilds ----

        private void RebuildMullion()
        {
            // Width and depth rows are always listed; while Mullion is off they are only disabled,
            // by UpdateSectionEnabled.
            _mullionContent.Items.Clear();
            _mullionContent.Items.Add(_mullionWidthRow);
            _mullionContent.Items.Add(_mullionDepthRow);
            _mullionContent.Items.Add(_capCaptionRow);
            // The Cap rows follow _capOn alone, so they stay listed with Mullion off and are
            // merely greyed by UpdateSectionEnabled.
            if (_capOn.Checked == true)
            {
                _mullionContent.Items.Add(_capWidthRow);
                _mullionContent.Items.Add(_capDepthRow);
            }
            _mullionContent.Items.Add(_siliconeCaptionRow);
            if (_siliconeOn.Checked == true)
                _mullionContent.Items.Add(_siliconeWidthRow);
        }

        private void RebuildTransom()
        {
            // Same sequence as RebuildMullion, using the transom fields and toggles.
            _transomContent.Items.Clear();
            _transomContent.Items.Add(_transomWidthRow);
            _transomContent.Items.Add(_transomDepthRow);
            _transomContent.Items.Add(_transomCapCaptionRow);
            if (_transomCapOn.Checked == true)
            {
                _transomContent.Items.Add(_transomCapWidthRow);
                _transomContent.Items.Add(_transomCapDepthRow);
            }
            _transomContent.Items.Add(_transomSiliconeCaptionRow);
            if (_transomSiliconeOn.Checked == true)
                _transomContent.Items.Add(_transomSiliconeWidthRow);
        }

        // ---- State + events ----

        private void OnInput()
        {
            // Suppressed during construction. Once _suspend is cleared, every wired change goes
            // through Refresh to the debouncer.
            if (_suspend) return;
            Refresh();
        }

        // Display unit (mm or inch) <-> model unit conversion.
        private double ToModel(double v)
        {
            // Index 1 is inch and index 0 is mm. The value is scaled into the document's model
            // unit only when the two differ.
            var unit = _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
            // Example: 1500 mm in a document modelled in meters gives 1500 × 0.001 = 1.5; in a
            // millimetre document it is returned unchanged.
            return unit != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(unit, _doc.ModelUnitSystem) : v;
        }
        /// <summary>
        /// Inverse of ToModel. It is used when loading a preset and when showing the actual
        /// spacing, both of which start from model-unit values.
        /// </summary>
        private double FromModel(double v)
        {
            var unit = _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
            return unit != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(_doc.ModelUnitSystem, unit) : v;
        }

        // Expands the level table into per-storey heights: Ground storeys first, then Typical.
        private static List<double> ExpandStoryHeights(double grdFfh, int grdCount, double typFfh, int typCount)
        {
            // Ground storeys come first, then Typical. A tier with a zero height or zero count is
            // left out. Example: ground 6096 × 1 and typical 4572 × 2 give [6096, 4572, 4572].
            var heights = new List<double>();
            if (grdFfh > 0 && grdCount > 0) for (int i = 0; i < grdCount; i++) heights.Add(grdFfh);
            if (typFfh > 0 && typCount > 0) for (int i = 0; i < typCount; i++) heights.Add(typFfh);
            return heights;
        }

        /// <summary>
        /// Gathers every field into engine parameters, converting lengths with ToModel. In Multiple
        /// mode Height is 0 and the story list comes from the level table; in Single mode the
        /// height is the only story and the slab is 0. Counts are truncated by the int cast,
        /// HorizMode is always Spacing, and a blank pattern is sent as null.
        /// </summary>
        private ZCurtainWallEngine.Params CurrentParams() => new ZCurtainWallEngine.Params
        {
            Height = _storyMode.SelectedIndex == 1 ? 0 : ToModel(_height.Value),
            StoryHeights = _storyMode.SelectedIndex == 1
                ? ExpandStoryHeights(ToModel(_grdFfh.Value), (int)_grdCount.Value, ToModel(_typFfh.Value), (int)_typCount.Value)
                : new List<double> { ToModel(_height.Value) },
            SlabThickness = _storyMode.SelectedIndex == 1 ? ToModel(_slabThickness.Value) : 0,
            FlipInOut = _flipInOut.Checked == true,
            Linearize = _linearize.Checked == true,
            HorizMode = GridMode.Spacing,
            HorizSpacing = ToModel(_horizSpacing.Value),
            HorizEvenFit = _horizGridMode.SelectedIndex == 0,
            VertUseCustom = true,
            VertCustom = _storyMode.SelectedIndex == 1 ? new List<(double, string)>() : _vertCustomRows.Select(r => (ToModel(r.h.Value), string.IsNullOrWhiteSpace(r.pattern.Text) ? null : r.pattern.Text)).ToList(),
            GroundVertCustom = _storyMode.SelectedIndex == 1
                ? _vertCustomMultiRows.Where(r => r.scope.SelectedIndex == 0).Select(r => (ToModel(r.h.Value), string.IsNullOrWhiteSpace(r.pattern.Text) ? null : r.pattern.Text)).ToList()
                : new List<(double, string)>(),
            TypicalVertCustom = _storyMode.SelectedIndex == 1
                ? _vertCustomMultiRows.Where(r => r.scope.SelectedIndex == 1).Select(r => (ToModel(r.h.Value), string.IsNullOrWhiteSpace(r.pattern.Text) ? null : r.pattern.Text)).ToList()
                : new List<(double, string)>(),
            MullionOn = _mullionOn.Checked == true,
            MullionWidth = ToModel(_mullionWidth.Value),
            MullionDepth = ToModel(_mullionDepth.Value),
            SiliconeOn = _siliconeOn.Checked == true,
            SiliconeWidth = ToModel(_siliconeWidth.Value),
            CapOn = _capOn.Checked == true,
            CapWidth = ToModel(_capWidth.Value),
            CapDepth = ToModel(_capDepth.Value),
            TransomOn = _transomOn.Checked == true,
            TransomWidth = ToModel(_transomWidth.Value),
            TransomDepth = ToModel(_transomDepth.Value),
            TransomSiliconeOn = _transomSiliconeOn.Checked == true,
            TransomSiliconeWidth = ToModel(_transomSiliconeWidth.Value),
            TransomCapOn = _transomCapOn.Checked == true,
            TransomCapWidth = ToModel(_transomCapWidth.Value),
            TransomCapDepth = ToModel(_transomCapDepth.Value),
            GlassThickness = ToModel(_glassThickness.Value),
        };

        /// <summary>
        /// Runs the engine on the current path snapshot at the document's absolute tolerance. A
        /// warning is written to the command line, and the result is still returned.
        /// </summary>
        private ZCurtainWallEngine.Result Compute()
        {
            var p = CurrentParams();
            double tol = _doc.ModelAbsoluteTolerance;
            var result = ZCurtainWallEngine.BuildPath(_pathCurves, p, tol, out string warn);
            if (warn != null) RhinoApp.WriteLine("zCurtainWall: " + warn);
            return result;
        }

        private void Refresh()
        {
            // Only schedules work. Repeated calls go to the debouncer, which runs
            // RecomputePreview.
            if (_suspend) return;
            _debouncer.Trigger();
        }

        private void RecomputePreview()
        {
            // Computes new geometry and hands each category to the conduit. Mullion and transom
            // silicone, and mullion and transom caps, are each merged into one preview list.
            if (_suspend) return;
            try
            {
                var r = Compute();
                _conduit.Mullions = r.Mullions;
                _conduit.Transoms = r.Transoms;
                _conduit.Glass = r.Glass;
                _conduit.SpandrelGlass = r.SpandrelGlass;
                _conduit.Silicone = r.MullionSilicone.Concat(r.TransomSilicone).ToList();
                _conduit.Caps = r.MullionCaps.Concat(r.TransomCaps).ToList();
            }
            catch
            {
                // On any failure every conduit list is emptied, so the viewport shows nothing
                // instead of a stale wall that no longer matches the inputs.
                _conduit.Mullions = new List<Brep>();
                _conduit.Transoms = new List<Brep>();
                _conduit.Glass = new List<Brep>();
                _conduit.SpandrelGlass = new List<Brep>();
                _conduit.Silicone = new List<Brep>();
                _conduit.Caps = new List<Brep>();
            }
            // The label and the redraw run on both the success and the failure path.
            UpdateHorizSpacingActualLabel();
            _doc.Views.Redraw();
        }

        // Even mode only -- Fixed mode's actual spacing always equals the target.
        // Uses the path's total length only, no full geometry computation.
        private void UpdateHorizSpacingActualLabel()
        {
            // In Fixed mode the label is cleared.
            if (_horizGridMode.SelectedIndex != 0) { _horizSpacingActualLbl.Text = ""; return; }
            double tol = _doc.ModelAbsoluteTolerance;
            // Only the total path length is measured. The engine's ActualSpacing fits the target
            // to it, and the result is converted back to the display unit.
            double total = ZCurtainWallEngine.PathTotalLength(_pathCurves, tol);
            double targetModel = ToModel(_horizSpacing.Value);
            double actualModel = ZCurtainWallEngine.ActualSpacing(total, GridMode.Spacing, 0, targetModel, true);
            double displayActual = FromModel(actualModel);
            // Two decimals in the display unit. A non-positive result leaves the label empty.
            _horizSpacingActualLbl.Text = displayActual > 0 ? $"→ actual: {displayActual:0.00}" : "";
        }

        /// <summary>
        /// Stops pending previews and document handlers and turns off the preview. It then either
        /// bakes (Bake pressed) or removes an empty tool layer, and redraws before the base class
        /// runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _debouncer.Cancel();
            // _pathCurveIds is filled only where the constructor attached the handlers, so it is
            // used as the sign that they need detaching.
            if (_pathCurveIds.Count > 0)
            {
                RhinoDoc.ReplaceRhinoObject -= OnPathCurveReplaced;
                RhinoDoc.DeleteRhinoObject -= OnPathCurveDeleted;
            }
            // The preview is turned off before baking, so the baked Breps are not drawn twice.
            _conduit.Enabled = false;

            if (_kept)
            {
                // Parent layer for all members. Each category below gets its own sub-layer and
                // colour under it.
                int layerIdx = ZLayers.EnsureToolLayer(_doc, "zCurtainWall", System.Drawing.Color.FromArgb(0x81, 0x01, 0x00), false);
                var p = CurrentParams();
                // Every non-glass member gets the same path stamp (id, parameters, curves) plus
                // the frame mapping. GlassAttrFor differs only in using StampGlass.
                ObjectAttributes AttrFor(int subLayerIdx)
                {
                    var a = new ObjectAttributes { LayerIndex = subLayerIdx };
                    ZCurtainWallData.StampPath(a, _id, p, _pathCurves);
                    ZRevitMapping.Stamp(a, "zCurtainWall");
                    return a;
                }
                ObjectAttributes GlassAttrFor(int subLayerIdx)
                {
                    var a = new ObjectAttributes { LayerIndex = subLayerIdx };
                    ZCurtainWallData.StampPath(a, _id, p, _pathCurves);
                    ZRevitMapping.StampGlass(a, "zCurtainWall");
                    return a;
                }
                int mullionsLayer  = ZLayers.EnsureSubLayer(_doc, layerIdx, "Mullions",          ZMaterials.FrameColor);
                int transomsLayer  = ZLayers.EnsureSubLayer(_doc, layerIdx, "Transoms",          ZMaterials.FrameColor);
                int glassLayer     = ZLayers.EnsureSubLayer(_doc, layerIdx, "Glass",             ZMaterials.GlassColor);
                int spandrelLayer  = ZLayers.EnsureSubLayer(_doc, layerIdx, "Spandrel",          ZMaterials.GlassColor);
                int mCapsLayer     = ZLayers.EnsureSubLayer(_doc, layerIdx, "MullionCaps",       ZMaterials.FrameColor);
                int tCapsLayer     = ZLayers.EnsureSubLayer(_doc, layerIdx, "TransomCaps",       ZMaterials.FrameColor);
                int siliconeLayer  = ZLayers.EnsureSubLayer(_doc, layerIdx, "MullionSilicone", System.Drawing.Color.FromArgb(0x14, 0x14, 0x14));
                int tSilLayer      = ZLayers.EnsureSubLayer(_doc, layerIdx, "TransomSilicone", System.Drawing.Color.FromArgb(0x14, 0x14, 0x14));

                // Deleting the replaced objects, adding the new ones and grouping them all happen
                // in one undo record, so a single Undo restores the previous wall.
                uint record = _doc.BeginUndoRecord("zCurtainWall");
                try
                {
                    // Replaced objects are removed first, so an edited wall does not end up
                    // alongside its old copy.
                    foreach (var rid in _replace) _doc.Objects.Delete(_doc.Objects.FindId(rid), true, true);

                    // Geometry is recomputed from the current fields rather than taken from the
                    // preview, so a preview still waiting in the debouncer does not matter.
                    var r = Compute();

                    var ids = new List<Guid>();
                    // One attributes object is built per category and shared by all of its Breps.
                    // Ids that fail to add come back empty and are left out of the group.
                    void BakeCategory(List<Brep> breps, int subLayerIdx)
                    {
                        var attrs = AttrFor(subLayerIdx);
                        foreach (var b in breps)
                        {
                            var id = _doc.Objects.AddBrep(b, attrs);
                            if (id != Guid.Empty) ids.Add(id);
                        }
                    }
                    void BakeGlass(List<Brep> breps, int subLayerIdx)
                    {
                        var attrs = GlassAttrFor(subLayerIdx);
                        foreach (var b in breps)
                        {
                            var id = _doc.Objects.AddBrep(b, attrs);
                            if (id != Guid.Empty) ids.Add(id);
                        }
                    }
                    // Spandrel glass goes through BakeGlass, like vision glass, but onto its own
                    // sub-layer.
                    BakeCategory(r.Mullions, mullionsLayer);
                    BakeCategory(r.Transoms, transomsLayer);
                    BakeGlass(r.Glass, glassLayer);
                    BakeGlass(r.SpandrelGlass, spandrelLayer);
                    BakeCategory(r.MullionCaps, mCapsLayer);
                    BakeCategory(r.TransomCaps, tCapsLayer);
                    BakeCategory(r.MullionSilicone, siliconeLayer);
                    BakeCategory(r.TransomSilicone, tSilLayer);

                    // Hidden anchor curve carrying the wall's parameters, grouped with the members.
                    if (_pathCurves.Count > 0)
                    {
                        // Only the first path curve becomes the anchor, though the stamp records
                        // the full curve list. It sits on the parent layer, is marked as anchor,
                        // and is hidden after adding.
                        var pathAttrs = new ObjectAttributes { LayerIndex = layerIdx };
                        ZCurtainWallData.StampPath(pathAttrs, _id, p, _pathCurves);
                        ZRevitMapping.Stamp(pathAttrs, "zCurtainWall");
                        ZCurtainWallData.MarkAnchor(pathAttrs);
                        var pathId = _doc.Objects.AddCurve(_pathCurves[0], pathAttrs);
                        if (pathId != Guid.Empty)
                        {
                            _doc.Objects.Hide(pathId, true);  // reference curve, not geometry
                            ids.Add(pathId);
                        }
                    }

                    // Group everything baked.
                    GroupAll(ids);
                }
                finally { _doc.EndUndoRecord(record); }
            }
            else
            {
                // Cancel: if the layer was created for nothing, don't leave it empty.
                ZLayers.PurgeIfEmpty(_doc, "zCurtainWall");
            }
            // Redraws in both cases, so the preview disappears even when nothing was baked.
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        // Puts all baked objects into one new group.
        private void GroupAll(List<Guid> ids)
        {
            // Keeps only non-empty ids that still resolve to objects. With none left, no empty
            // group is created.
            var valid = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) != null).ToList();
            if (valid.Count == 0) return;
            int gid = _doc.Groups.Add();
            if (gid < 0) return;  // no group could be created
            foreach (var id in valid)
            {
                var ro = _doc.Objects.Find(id);
                if (ro == null) continue;
                // A duplicate of the attributes gets the group index and is written back quietly,
                // once per object.
                var ga = ro.Attributes.Duplicate();
                ga.AddToGroup(gid);
                _doc.Objects.ModifyAttributes(ro, ga, quiet: true);
            }
        }

        // ======================================================================
        // Presets / settings
        // ======================================================================

        private void ApplyPreset(ZCurtainWallEngine.Params p, int unitIndex)
        {
            // The unit is set first because every FromModel call below reads _unit to choose the
            // display unit.
            _unit.SelectedIndex = Math.Clamp(unitIndex, 0, 1);

            // Two or more story heights mean Multiple mode. The level table can only express one
            // Ground FFH and one Typical FFH, so the preset is fitted to that.
            bool multiStory = p.StoryHeights.Count >= 2;
            _storyMode.SelectedIndex = multiStory ? 1 : 0;
            if (multiStory)
            {
                // ExpandStoryHeights lists Ground first, so entry 0 becomes the Ground FFH with a
                // count of 1.
                double grd = p.StoryHeights[0];
                var rest = p.StoryHeights.Skip(1).ToList();
                // ExpandStoryHeights always emits Ground storeys before Typical ones, so the
                // first level is Ground.
                if (rest.Count == 0 || rest.All(h => Math.Abs(h - rest[0]) <= 1e-6))
                {
                    // When all remaining heights match, they become the Typical tier. Example:
                    // [6096, 4572, 4572] gives ground 6096 × 1 and typical 4572 × 2; [6096, 6096,
                    // 6096] gives ground 6096 × 1 and typical 6096 × 2.
                    _grdFfh.Value = FromModel(grd); _grdCount.Value = 1;
                    _typFfh.Value = rest.Count > 0 ? FromModel(rest[0]) : 0;
                    _typCount.Value = rest.Count;
                }
                else
                {
                    // Uneven upper storeys can't be expressed by a single Typical FFH -- fold the
                    // whole stack into one Ground storey with the summed height.
                    _grdFfh.Value = FromModel(p.StoryHeights.Sum());
                    // Example: [6096, 6096, 4572] leaves rest [6096, 4572], which do not match, so
                    // it becomes one Ground storey of 16764 with no Typical storeys; the total
                    // height is kept but the separate floors are lost.
                    _grdCount.Value = 1;
                    _typFfh.Value = 0;
                    _typCount.Value = 0;
                }
                // _height also gets the summed height, so switching to Single mode keeps the
                // overall wall height.
                _height.Value = FromModel(p.StoryHeights.Sum());
                _slabThickness.Value = FromModel(p.SlabThickness);
            }
            else
            {
                // A single-story preset uses Height directly; StoryHeights is not read in this
                // branch.
                _height.Value = FromModel(p.Height);
            }
            _flipInOut.Checked = p.FlipInOut;
            _linearize.Checked = p.Linearize;
            // The story rows are rebuilt now that _storyMode has its new value.
            RebuildDimensions();
            RebuildLayout();

            // A HorizMode of 0, or an even-fit flag, selects Even; everything else selects Fixed.
            _horizGridMode.SelectedIndex = ((int)p.HorizMode == 0 || p.HorizEvenFit) ? 0 : 1;
            _horizSpacing.Value = FromModel(p.HorizSpacing);

            // Existing rows are discarded, and each stored row is rebuilt in display units; a null
            // pattern becomes an empty text box.
            _vertCustomRows.Clear();
            foreach (var (h, pat) in p.VertCustom) BuildVertCustomFlatRow(FromModel(h), pat ?? "");
            RebuildVertCustomFlatTable();

            // Ground rows are added before Typical ones, so a loaded table lists all G rows first
            // regardless of their earlier order.
            _vertCustomMultiRows.Clear();
            foreach (var (h, pat) in p.GroundVertCustom) BuildVertCustomMultiRow(FromModel(h), pat ?? "", isGround: true);
            foreach (var (h, pat) in p.TypicalVertCustom) BuildVertCustomMultiRow(FromModel(h), pat ?? "", isGround: false);
            RebuildVertCustomMultiTable();

            RebuildDivision();

            // Toggles and sizes are set after the layout rebuilds. The constructor's
            // UpdateModeVisibility later re-sequences the sub-rows to match these toggles.
            _mullionOn.Checked = p.MullionOn;
            _mullionWidth.Value = FromModel(p.MullionWidth);
            _mullionDepth.Value = FromModel(p.MullionDepth);
            _siliconeOn.Checked = p.SiliconeOn;
            _siliconeWidth.Value = FromModel(p.SiliconeWidth);
            _capOn.Checked = p.CapOn;
            _capWidth.Value = FromModel(p.CapWidth);
            _capDepth.Value = FromModel(p.CapDepth);

            _transomOn.Checked = p.TransomOn;
            _transomWidth.Value = FromModel(p.TransomWidth);
            _transomDepth.Value = FromModel(p.TransomDepth);
            _transomSiliconeOn.Checked = p.TransomSiliconeOn;
            _transomSiliconeWidth.Value = FromModel(p.TransomSiliconeWidth);
            _transomCapOn.Checked = p.TransomCapOn;
            _transomCapWidth.Value = FromModel(p.TransomCapWidth);
            _transomCapDepth.Value = FromModel(p.TransomCapDepth);
            _glassThickness.Value = FromModel(p.GlassThickness);
        }

        // Re-expresses every length field in the newly selected display unit, then applies its ranges.
        private void ConvertUnitValues()
        {
            // The unit has already changed when this runs: mm to inch multiplies by 1/25.4, inch
            // to mm by 25.4. Example: 1500 mm spacing becomes 59.06 in.
            double k = _unit.SelectedIndex == 1 ? 1 / 25.4 : 25.4;
            var fields = new List<ZNumberField> { _height, _horizSpacing, _mullionWidth, _mullionDepth,
                _siliconeWidth, _capWidth, _capDepth, _transomWidth, _transomDepth, _transomSiliconeWidth,
                _transomCapWidth, _transomCapDepth, _glassThickness, _typFfh, _grdFfh, _slabThickness };
            fields.AddRange(_vertCustomRows.Select(r => r.h));
            fields.AddRange(_vertCustomMultiRows.Select(r => r.h));
            // All values are read before the ranges change and written afterwards. The conversion
            // therefore starts from the old-unit numbers even when the new maximum is smaller than
            // the old value (4572 mm height against a 240 in maximum).
            var vals = fields.Select(f => f.Value * k).ToList();
            UpdateVisualRanges();
            for (int i = 0; i < fields.Count; i++) fields[i].Value = vals[i];
        }

        // Per-unit MaxValue/VisualMax (VisualRanges) for every length field.
        private void UpdateVisualRanges()
        {
            // Index mapping into VisualRanges[unit]: 0 height, 1 spacing, 3–4 mullion width/depth,
            // 5–6 transom width/depth, 7 glass, 8 silicone, 9–10 cap width/depth, 11 transom
            // silicone, 12–13 transom cap width/depth.
            int i = _unit.SelectedIndex;
            double[] ranges = VisualRanges[i];
            _height.MaxValue = ranges[0]; _height.VisualMax = ranges[0];
            _horizSpacing.MaxValue = ranges[1]; _horizSpacing.VisualMax = ranges[1];
            _mullionWidth.MaxValue = ranges[3]; _mullionWidth.VisualMax = ranges[3];
            _mullionDepth.MaxValue = ranges[4]; _mullionDepth.VisualMax = ranges[4];
            _transomWidth.MaxValue = ranges[5]; _transomWidth.VisualMax = ranges[5];
            _transomDepth.MaxValue = ranges[6]; _transomDepth.VisualMax = ranges[6];
            _glassThickness.MaxValue = ranges[7]; _glassThickness.VisualMax = ranges[7];
            // The glass slider track starts at 0.25 in in either unit, converted to mm when the mm
            // unit is selected.
            _glassThickness.VisualMin = ZDialog.FromInch(0.25, i == 0);
            _siliconeWidth.MaxValue = ranges[8]; _siliconeWidth.VisualMax = ranges[8];
            _capWidth.MaxValue = ranges[9]; _capWidth.VisualMax = ranges[9];
            _capDepth.MaxValue = ranges[10]; _capDepth.VisualMax = ranges[10];
            _transomSiliconeWidth.MaxValue = ranges[11]; _transomSiliconeWidth.VisualMax = ranges[11];
            _transomCapWidth.MaxValue = ranges[12]; _transomCapWidth.VisualMax = ranges[12];
            _transomCapDepth.MaxValue = ranges[13]; _transomCapDepth.VisualMax = ranges[13];
            // Custom height fields keep the fixed unit-independent range set by
            // SetVertCustomHeightVisualRange.
            foreach (var r in _vertCustomRows) SetVertCustomHeightVisualRange(r.h);
            foreach (var r in _vertCustomMultiRows) SetVertCustomHeightVisualRange(r.h);
        }

        private void LoadSettings(bool defaultsOnly = false)
        {
            // Values are read in the document's default unit, the same unit SaveSettings writes
            // them in, so no conversion is needed here.
            var s = BrabeVikPlugIn.Instance.Settings;
            int unitIndex = ZDialog.DefaultUnitIndex(_doc);
            var def = Defaults[unitIndex];
            // The unit is set before the lengths. If the change starts the wired unit conversion,
            // as it can on Reset, that conversion runs before the fields are overwritten.
            _unit.SelectedIndex = unitIndex;
            // defaultsOnly (Reset button) uses Defaults unconditionally; else persisted-with-Defaults-fallback.
            _height.Value = defaultsOnly ? def[0] : s.GetDouble(KeyPrefix + "_height", def[0]);
            // Stored booleans fall back to their defaults: Flip defaults to off and Linearize to
            // on, and Reset forces exactly those values.
            _flipInOut.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_flipInOut", false);
            _linearize.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_linearize", true);
            _storyMode.SelectedIndex = defaultsOnly ? 0 : s.GetInteger(KeyPrefix + "_storyMode", 0);
            _grdFfh.Value = defaultsOnly ? def[16] : s.GetDouble(KeyPrefix + "_grdFfh", def[16]);
            // Reset restores one Ground storey and two Typical storeys at the Defaults FFH values,
            // e.g. 6096 mm + 2 × 4572 mm.
            _grdCount.Value = defaultsOnly ? 1 : s.GetInteger(KeyPrefix + "_grdCount", 1);
            _typFfh.Value = defaultsOnly ? def[15] : s.GetDouble(KeyPrefix + "_typFfh", def[15]);
            _typCount.Value = defaultsOnly ? 2 : s.GetInteger(KeyPrefix + "_typCount", 2);
            _slabThickness.Value = defaultsOnly ? def[17] : s.GetDouble(KeyPrefix + "_slabThickness", def[17]);

            // Reset, or a stored even-fit flag (which defaults to true), selects Even; a stored
            // false selects Fixed.
            _horizGridMode.SelectedIndex = defaultsOnly || s.GetBool(KeyPrefix + "_horizEvenFit", true) ? 0 : 1;
            _horizSpacing.Value = defaultsOnly ? def[2] : s.GetDouble(KeyPrefix + "_horizSpacing", def[2]);

            // Section toggles default to on, so a first run or a Reset turns on every mullion and
            // transom sub-element.
            _mullionOn.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_mullionOn", true);
            _mullionWidth.Value = defaultsOnly ? def[4] : s.GetDouble(KeyPrefix + "_mullionWidth", def[4]);
            _mullionDepth.Value = defaultsOnly ? def[5] : s.GetDouble(KeyPrefix + "_mullionDepth", def[5]);
            _siliconeOn.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_siliconeOn", true);
            _siliconeWidth.Value = defaultsOnly ? def[9] : s.GetDouble(KeyPrefix + "_siliconeWidth", def[9]);
            _capOn.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_capOn", true);
            _capWidth.Value = defaultsOnly ? def[10] : s.GetDouble(KeyPrefix + "_capWidth", def[10]);
            _capDepth.Value = defaultsOnly ? def[11] : s.GetDouble(KeyPrefix + "_capDepth", def[11]);

            _transomOn.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_transomOn", true);
            _transomWidth.Value = defaultsOnly ? def[6] : s.GetDouble(KeyPrefix + "_transomWidth", def[6]);
            _transomDepth.Value = defaultsOnly ? def[7] : s.GetDouble(KeyPrefix + "_transomDepth", def[7]);
            _transomSiliconeOn.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_transomSiliconeOn", true);
            _transomSiliconeWidth.Value = defaultsOnly ? def[12] : s.GetDouble(KeyPrefix + "_transomSiliconeWidth", def[12]);
            _transomCapOn.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_transomCapOn", true);
            _transomCapWidth.Value = defaultsOnly ? def[13] : s.GetDouble(KeyPrefix + "_transomCapWidth", def[13]);
            _transomCapDepth.Value = defaultsOnly ? def[14] : s.GetDouble(KeyPrefix + "_transomCapDepth", def[14]);
            _glassThickness.Value = defaultsOnly ? def[8] : s.GetDouble(KeyPrefix + "_glassThickness", def[8]);

            // Default custom division = one row of 96 in (2438.4 mm), in display units.
            double defaultHeight = unitIndex == 1 ? 96 : 96 * 25.4;
            // Custom division rows are never read from settings. Each load or Reset leaves both
            // tables with one row at the default height and an empty pattern.
            _vertCustomRows.Clear();
            BuildVertCustomFlatRow(defaultHeight, "");
            RebuildVertCustomFlatTable();
            _vertCustomMultiRows.Clear();
            BuildVertCustomMultiRow(defaultHeight, "", true);
            RebuildVertCustomMultiTable();
        }

        private void SaveSettings()
        {
            // Saves every main field except the custom division rows. Lengths are stored in the
            // document's default unit so LoadSettings can read them without conversion.
            var s = BrabeVikPlugIn.Instance.Settings;
            // Lengths are stored in the document's default unit, the unit LoadSettings reads them in.
            double k = _unit.SelectedIndex == ZDialog.DefaultUnitIndex(_doc) ? 1 : _unit.SelectedIndex == 1 ? 25.4 : 1 / 25.4;
            // k is 1 when the current unit is the default; 25.4 when showing inches over a mm
            // default; 1/25.4 when showing mm over an inch default. Example: 180 in with a mm
            // default is stored as 4572.
            s.SetDouble(KeyPrefix + "_height", _height.Value * k);
            s.SetBool(KeyPrefix + "_flipInOut", _flipInOut.Checked == true);
            s.SetBool(KeyPrefix + "_linearize", _linearize.Checked == true);
            s.SetInteger(KeyPrefix + "_storyMode", _storyMode.SelectedIndex);
            s.SetDouble(KeyPrefix + "_grdFfh", _grdFfh.Value * k);
            // Counts are stored as whole numbers without unit scaling.
            s.SetInteger(KeyPrefix + "_grdCount", (int)_grdCount.Value);
            s.SetDouble(KeyPrefix + "_typFfh", _typFfh.Value * k);
            s.SetInteger(KeyPrefix + "_typCount", (int)_typCount.Value);
            s.SetDouble(KeyPrefix + "_slabThickness", _slabThickness.Value * k);
            s.SetDouble(KeyPrefix + "_horizSpacing", _horizSpacing.Value * k);
            s.SetBool(KeyPrefix + "_horizEvenFit", _horizGridMode.SelectedIndex == 0);
            s.SetBool(KeyPrefix + "_mullionOn", _mullionOn.Checked == true);
            s.SetDouble(KeyPrefix + "_mullionWidth", _mullionWidth.Value * k);
            s.SetDouble(KeyPrefix + "_mullionDepth", _mullionDepth.Value * k);
            s.SetBool(KeyPrefix + "_siliconeOn", _siliconeOn.Checked == true);
            s.SetDouble(KeyPrefix + "_siliconeWidth", _siliconeWidth.Value * k);
            s.SetBool(KeyPrefix + "_capOn", _capOn.Checked == true);
            s.SetDouble(KeyPrefix + "_capWidth", _capWidth.Value * k);
            s.SetDouble(KeyPrefix + "_capDepth", _capDepth.Value * k);
            s.SetBool(KeyPrefix + "_transomOn", _transomOn.Checked == true);
            s.SetDouble(KeyPrefix + "_transomWidth", _transomWidth.Value * k);
            s.SetDouble(KeyPrefix + "_transomDepth", _transomDepth.Value * k);
            s.SetBool(KeyPrefix + "_transomSiliconeOn", _transomSiliconeOn.Checked == true);
            s.SetDouble(KeyPrefix + "_transomSiliconeWidth", _transomSiliconeWidth.Value * k);
            s.SetBool(KeyPrefix + "_transomCapOn", _transomCapOn.Checked == true);
            s.SetDouble(KeyPrefix + "_transomCapWidth", _transomCapWidth.Value * k);
            s.SetDouble(KeyPrefix + "_transomCapDepth", _transomCapDepth.Value * k);
            s.SetDouble(KeyPrefix + "_glassThickness", _glassThickness.Value * k);
        }

        // ======================================================================
        // Singleton host
        // ======================================================================

        public bool ShowCentered()
        {
            // If an instance is already open, it is brought to the front and this new one undoes
            // its constructor work (debouncer, document handlers, conduit) and disposes itself.
            // The false return tells the caller nothing was shown.
            if (ZDialog.BringToFrontIfOpen(SingletonKey))
            {
                // The handlers are removed even if none were attached, which does nothing in that
                // case.
                _debouncer.Cancel();
                RhinoDoc.ReplaceRhinoObject -= OnPathCurveReplaced;
                RhinoDoc.DeleteRhinoObject -= OnPathCurveDeleted;
                _conduit.Enabled = false;
                Dispose();
                return false;
            }

            // Owned by the Rhino main window. Window memory attaches before Show, and the instance
            // is registered under SingletonKey so the next call finds it.
            Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, SingletonKey);
            ZDialog.RegisterSingleton(SingletonKey, this);
            // Non-modal: Show returns at once, and baking happens later in OnClosed.
            Show();
            return true;
        }
    }
}
