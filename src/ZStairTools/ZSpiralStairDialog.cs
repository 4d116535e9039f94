using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>
    /// Embedded preview dialog for the Spiral Stair: a single column of
    /// controls driving a ZSpiralStairConduit, with numeric fields, unit
    /// toggle, and Bake/Cancel/Reset.
    /// </summary>
    internal class ZSpiralStairDialog : Form
    {
        /// <summary>
        /// Prefix of every settings key written by LoadLengths, SaveLengths, LoadGlobal and
        /// SaveSettings, and the key of the tool layer created on bake.
        /// </summary>
        private const string KeyPrefix = "zSpiralStair";
        /// <summary>
        /// Indexed by the unit index (row 0 mm, row 1 inch), so each unit has its own round-number
        /// defaults rather than converted ones; e.g. Height starts at 3000 in mm but at 180 in
        /// inch. LoadLengths reads these slots by fixed position, so reordering a row shifts every
        /// field.
        /// </summary>
        private static readonly double[][] Defaults =
        {
            // layout: height, target, going, width, tread, riser, nosing, slab, ramp, spare, strThk, strD, railInset
            new double[] { 3000, 175, 280, 1524, 25, 20, 25, 300, 150, 1100, 50, 300, 50 },
            // inch
            new double[] { 180, 7, 11, 60, 1, 1, 1, 12, 6, 42, 2, 12, 2 },
        };
        // Per-level FFH / Count scheduling defaults.
        // layout: typFfh, typCount, grdFfh, grdCount, bsmFfh, bsmCount
        private static readonly double[][] SchedDefaults =
        {
            new[] { 4500.0, 3, 6000.0, 1, 6000.0, 1 },   // mm
            new[] { 180.0,  3, 240.0,  1, 240.0,  1 },   // inch
        };
        // Per-field VisualMax slider endpoint bases, in inch (converted via
        // ZDialog.VisualMaxFromInch) — independent of the underlying
        // MinValue/MaxValue clamps. Order: Height, Riser, Going, Width,
        // Tread T, Riser T, Nosing, Slab T, Ramp T, Stringer T, Stringer D,
        // Rail Inset.
        private static readonly double[] VisualMaxInchBasis = { 120, 4.5, 18, 48, 1, 2, 2, 18, 18, 2, 12, 6 };
        // Slider minimum endpoints, same order, in inch (converted via ZDialog.FromInch).
        private static readonly double[] VisualMinInchBasis = { 120, 2, 0.01, 30, 0.5, 0, 0, 0, 0, 0.01, 9, 0 };
        // Multi-storey Level FFH slider ranges (Typical, Ground, Basement), in inch.
        private static readonly double[] SchedVisualMaxInchBasis = { 120, 180, 180 };
        /// <summary>
        /// Pairs by position with the Typical, Ground and Basement FFH fields in
        /// UpdateVisualRanges, as does SchedVisualMaxInchBasis; all three must keep that order and
        /// length.
        /// </summary>
        private static readonly double[] SchedVisualMinInchBasis = { 120, 120, 120 };

        // ---- fixed widths ----
        private const int LabelW = 90;
        private const int CtrlW = 150;
        // Width of every single-value control in the column.
        private const int LayoutSegW = 230;
        // Label width of the single-value selector rows (Format/Story/Type).
        private const int ShortLabelW = 90;
        // Width passed to the collapsible dimension group headers.
        private const int DimW = 230;
        // Multi-storey level rows: FFH field width.
        private const int FfhW = 188;

        /// <summary>
        /// Source of model units, tolerance, settings-free document state and the object table that
        /// OnClosed bakes into.
        /// </summary>
        private readonly RhinoDoc _doc;
        private readonly Point3d _edgeA, _edgeB;   // model-space picked LINE endpoints, preserved verbatim
        private readonly bool _flip;               // "Change Side": outside the picked LINE's infinite line, preserved
        /// <summary>
        /// Drawn only while active: the constructor activates it, and OnClosed or the early exit in
        /// ShowCentered deactivates it so no stale preview stays on screen.
        /// </summary>
        private readonly ZSpiralStairConduit _conduit = new ZSpiralStairConduit();
        /// <summary>
        /// Stamped on every baked object; an Edit opening passes the existing stair's id in so the
        /// re-baked objects keep it, a Create opening gets a fresh Guid.
        /// </summary>
        private readonly Guid _id;
        /// <summary>
        /// Object ids deleted at the start of the bake's undo record; empty for a new stair, so
        /// nothing is deleted.
        /// </summary>
        private readonly List<Guid> _replace;
        /// <summary>
        /// Set only by the Bake click, just before Close; OnClosed adds geometry only when it is
        /// true, so Cancel or closing the window bakes nothing.
        /// </summary>
        private bool _kept;
        /// <summary>
        /// Starts true so that no field assignment during construction can trigger a preview;
        /// cleared at the end of the constructor and raised again around batch updates.
        /// </summary>
        private bool _suspend = true;
        /// <summary>
        /// Unit the field values are currently expressed in (0 mm, 1 inch); it can lag
        /// _unit.SelectedIndex only inside the unit-change handler, which uses the old value to
        /// save lengths first.
        /// </summary>
        private int _curUnit;

        // --- LAYOUT block: Format + Story Mode + Type ---
        // Single = one storey from Height; Multiple = stacked storeys from the level table as one continuous helix.
        private readonly ZSegment _storyMode;

        // Single-height content: the Height field with its own label.
        private Control _singleHeightContent;

        // Multiple-height content: the Typical / Ground / Basement level table.
        private Control _multiSchedContent;

        // --- DIMENSION FIELDS ---
        private readonly ZNumberField _height, _typFfh, _typCount, _grdFfh,
            _grdCount, _bsmFfh, _bsmCount;
        private readonly ZNumberField _width;
        private readonly ZNumberField _target, _going, _riserThk, _treadThk, _nosing;
        private readonly ZNumberField _slabThk, _rampThk;
        // Stringer (both sides) — independent toggle (decoupled from Railing).
        private readonly ZNumberField _strThk, _strDepth;
        // Railing (both sides) — independent toggle; Rail Inset is the
        // radial offset used when Stringer is off.
        private readonly ZNumberField _railInset;
        /// <summary>
        /// Selected index doubles as the StairConstruction value: 0 Plank, 1 Monolithic, 2 Ramp;
        /// CurrentParams and RebuildDims rely on that order.
        /// </summary>
        private readonly ZSegment _construction;
        /// <summary>
        /// Eto check boxes report a nullable Checked, so every read in this class falls back with
        /// ?? false.
        /// </summary>
        private readonly ZCheckBox _clockwise, _trim;
        /// <summary>
        /// Master toggle of the LANDING section; RebuildDims enables or disables At Height and Even
        /// Tread Split from it.
        /// </summary>
        private readonly ZToggleSwitch _landing;
        private readonly ZCheckBox _evenLandings;
        /// <summary>
        /// Free-text box parsed by ParseCustomLandingHeights; it holds display-unit numbers, not
        /// model units.
        /// </summary>
        private readonly TextBox _customLandH;
        /// <summary>
        /// The Stringer toggle drives both StringerIn and StringerOut, and the Railing toggle both
        /// RailingIn and RailingOut, in CurrentParams.
        /// </summary>
        private readonly ZToggleSwitch _stringer, _railing;
        /// <summary>
        /// Display-unit selector; its index is the row index into Defaults and SchedDefaults and
        /// the _uN part of the settings keys.
        /// </summary>
        private readonly ZSegment _unit;

        // --- collapsible groups + their local collapse state ---
        private readonly StackLayout _dimStack;
        /// <summary>
        /// Created in BuildContent and reused by every RebuildDims, so the height contents are
        /// never rebuilt, only swapped.
        /// </summary>
        private Panel _heightBox;            // swaps between the two height contents
        /// <summary>
        /// Row controls are built once in BuildContent; RebuildDims only re-parents the ones the
        /// current Type needs, so field values survive a Type change.
        /// </summary>
        private Control _rowWidth, _rowRiser, _rowGoing, _rowRiserThk, _rowTreadThk, _rowNosing, _rowSlabThk, _rowRampThk;
        private Control _rowStrThk, _rowStrDepth, _rowRailInset;
        // Even Landing + At Height as one grouped fieldset.
        private Control _evenRow, _customLandHRow;
        // Section header toggles. Non-sticky: reset to expanded every open.
        private bool _landingOpen = true, _stringerOpen = true, _railingOpen = true;
        /// <summary>
        /// Each flag is written back by the callback passed in RebuildDims, so a collapsed group
        /// stays collapsed across rebuilds while this dialog is open.
        /// </summary>
        private bool _generalOpen = true, _riserOpen = true, _treadOpen = true;
        private readonly Button _btnApply, _btnCancel, _btnReset;
        /// <summary>
        /// Refresh never calls RecomputePreview directly; it calls Trigger on this debouncer, which
        /// is bound to RecomputePreview in the constructor.
        /// </summary>
        private readonly ZDebouncer _debouncer;

        // Singleton key: only one spiral stair dialog open at a time.
        private const string SingletonKey = "zSpiralStair";

        // ---- entry point ----

        public ZSpiralStairDialog(RhinoDoc doc, Point3d edgeA, Point3d edgeB, bool flip)
            : this(doc, edgeA, edgeB, flip, null, null, null) { }

        // Edit path: the same dialog pre-filled with an existing stair's
        // params (the host's original picked line is preserved verbatim).
        public ZSpiralStairDialog(RhinoDoc doc, Point3d edgeA, Point3d edgeB,
                                  ZSpiralStairParams preset, Guid existingId, List<Guid> replace)
            : this(doc, edgeA, edgeB, preset.FlipSide, preset, existingId, replace) { }

        /// <summary>
        /// Shared by both public constructors; a null existingId marks the Create path, a non-null
        /// one the Edit path.
        /// </summary>
        private ZSpiralStairDialog(RhinoDoc doc, Point3d edgeA, Point3d edgeB, bool flip,
                                   ZSpiralStairParams preset, Guid? existingId, List<Guid> replace)
        {
            _doc = doc;
            _edgeA = edgeA; _edgeB = edgeB;
            // Preset (Edit path) carries its own side rule from the prior
            // bake; otherwise the caller's flip.
            _flip = preset != null ? preset.FlipSide : flip;
            // The new Guid is made once here and reused for every object of this bake.
            _id = existingId ?? Guid.NewGuid();
            // Replaced with an empty list so the bake loop can iterate without a null check.
            _replace = replace ?? new List<Guid>();

            // The same title is handed to the conduit, which keeps the preview labelled like the
            // window.
            Title = existingId != null ? "Edit Spiral Stair" : "Create Spiral Stair";
            _conduit.Title = Title;
            ZDialog.MakeFixed(this);
            _debouncer = new ZDebouncer(0.12);
            // Registers the preview recompute as the debouncer's callback before any control can
            // call Refresh.
            _debouncer.Bind(RecomputePreview);

            // Initial display unit comes from ZDialog.DefaultUnitIndex; 0 selects mm and 1 selects
            // inch, matching the order of the segment built next.
            _curUnit = ZDialog.DefaultUnitIndex(doc);
            _unit = new ZSegment(new[] { "mm", "inch" }) { SelectedIndex = _curUnit, Width = LayoutSegW };

            // No index is set here; LoadGlobal or ApplyParams chooses Single or Multiple before
            // the layout is shown.
            _storyMode = new ZSegment(new[] { "Single", "Multiple" }) { Width = LayoutSegW };

            // Height is the single-storey floor-to-floor height; the FFH and Count fields below
            // are used only in Multiple mode. Their slider ranges here are replaced by
            // UpdateVisualRanges before display.
            _height   = new ZNumberField { MinValue = 0.1, MaxValue = 1e6, VisualMin = 120, VisualMax = 240,  DecimalPlaces = 0, Increment = 1, Width = LayoutSegW };
            _typFfh   = new ZNumberField { MinValue = 0,   MaxValue = 1e6, VisualMin = 120, VisualMax = 240,  DecimalPlaces = 0, Increment = 1, Width = FfhW };
            // Count fields clamp to whole numbers from 0 to 200; ScheduleLevels skips a row whose
            // count is 0.
            _typCount = Count();
            _grdFfh   = new ZNumberField { MinValue = 0,   MaxValue = 1e6, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = FfhW };
            _grdCount = Count();
            _bsmFfh   = new ZNumberField { MinValue = 0,   MaxValue = 1e6, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = FfhW };
            _bsmCount = Count();
            // Initial slider ranges; UpdateVisualRanges rebinds them for the active unit.
            _width  = new ZNumberField { MinValue = 0.1,  MaxValue = 1e5, VisualMin = 30,    VisualMax = 96, DecimalPlaces = 1, Increment = 1,    Width = LayoutSegW };
            // Target riser height; the engine derives the actual riser R, which RecomputePreview
            // shows and uses as the Slab T floor.
            _target = new ZNumberField { MinValue = 0.1,  MaxValue = 1e5, VisualMin = 2,     VisualMax = 9, DecimalPlaces = 2, Increment = 0.5,  Width = LayoutSegW };
            _going  = new ZNumberField { MinValue = 0.1,  MaxValue = 1e5, VisualMin = 0.01,  VisualMax = 36, DecimalPlaces = 2, Increment = 0.5,  Width = LayoutSegW };
            _riserThk = new ZNumberField { MinValue = 0.0, MaxValue = 1e5, VisualMin = 0,   VisualMax = 4, DecimalPlaces = 2, Increment = 0.5, Width = LayoutSegW };
            _treadThk = new ZNumberField { MinValue = 0.0, MaxValue = 1e5, VisualMin = 0.5, VisualMax = 2, DecimalPlaces = 2, Increment = 0.5, Width = LayoutSegW };
            _nosing   = new ZNumberField { MinValue = 0.0, MaxValue = 1e5, VisualMin = 0,   VisualMax = 4, DecimalPlaces = 2, Increment = 0.5, Width = LayoutSegW };
            // MinValue 0.1 is only the starting clamp: RecomputePreview raises it to the solved
            // riser height, and Reset and unit changes put it back to 0.1.
            _slabThk  = new ZNumberField { MinValue = 0.1, MaxValue = 1e5, VisualMin = 0,   VisualMax = 36, DecimalPlaces = 2, Width = LayoutSegW };
            _rampThk  = new ZNumberField { MinValue = 0.1, MaxValue = 1e5, VisualMin = 0,   VisualMax = 36, DecimalPlaces = 2, Width = LayoutSegW };

            _strThk   = new ZNumberField { MinValue = 0.1, MaxValue = 1e5, VisualMin = 0.01, VisualMax = 4,   DecimalPlaces = 2, Increment = 0.5, Width = LayoutSegW };
            _strDepth = new ZNumberField { MinValue = 0.1, MaxValue = 1e5, VisualMin = 9,    VisualMax = 24,  DecimalPlaces = 2, Increment = 0.5, Width = LayoutSegW };
            // Rail Inset may be 0, unlike the stringer sizes, whose minimum is 0.1.
            _railInset = new ZNumberField { MinValue = 0, MaxValue = 1e5, VisualMin = 0, VisualMax = 12, DecimalPlaces = 2, Increment = 0.5, Width = LayoutSegW };
            _construction = new ZSegment(new[] { "Plank", "Monolithic", "Ramp" }) { Width = LayoutSegW };
            _clockwise = new ZCheckBox { Text = "Clockwise" };
            // The two Trim Platform modes only change where the engine places the platform
            // corners; the dialog just passes the flag through.
            _trim = new ZCheckBox
            {
                Text = "Trim Platform",
                ToolTip = "The platform's far corners e/e' are the\n" +
                          "foot of the perpendicular dropped from\n" +
                          "c/c' onto the picked line (instead of\n" +
                          "the radial ray through b/b' extended to\n" +
                          "it). Pulls e/e' toward the center,\n" +
                          "shrinking the platform."
            };
            _landing = new ZToggleSwitch
            {
                ToolTip = "Insert a flat code-required landing\nwherever a storey's riser count would\nexceed the code's max-consecutive-risers\ncap (IBC: 12ft max rise between\nlandings). The storey's total sweep\nstays fixed; Going is re-derived smaller\nto make room. Unchecked: risers run\nstraight through, ignoring the code cap."
            };
            _evenLandings = new ZCheckBox
            {
                Text = "Even Tread Split",
                ToolTip = "Even Landing: balance tread counts\nacross the sub-flights of a storey split\nby code landings (else fill each flight\nto the code cap). Same convention as\nZStairByRegion/ZStairByCrv's own Even\ntoggle."
            };
            // The example text depends on the display unit and is swapped in the constructor and
            // on every unit change.
            _customLandH = ZDialog.ExampleBox("e.g. 1200, 2800", LayoutSegW);
            _stringer = new ZToggleSwitch
            {
                ToolTip = "Smooth sloped fascia board on both sides\n(inner well + outer wall), one per\nstorey flight. Top follows the pitch\nline (interpolated, not stepped);\nbottom offsets down by Stringer D."
            };
            _railing = new ZToggleSwitch
            {
                ToolTip = "Handrail guide curve (preview + bake,\nnot structural) on both sides, one\ncontinuous helix per storey flight.\nRides the Stringer's own outer-face\ncentreline when Stringer is on;\notherwise offsets from the tread band\nby Rail Inset."
            };

            // Filled only by RebuildDims, which clears and repopulates it each time Type, Landing,
            // Stringer or Railing changes.
            _dimStack = new StackLayout
            {
                Spacing = 0,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            // The buttons are only created here; their Click handlers are attached in Wire.
            _btnApply = ZDialog.Btn("Bake");
            _btnCancel = ZDialog.Btn("Cancel");
            _btnReset = ZDialog.Btn("Reset");

            // An Edit opening loads the existing stair's params and skips the saved preferences
            // entirely, so the dialog reproduces that stair rather than the last session.
            if (preset != null)
            {
                // ApplyParams converts from model units into the starting display unit, so the
                // fields show the stored stair in mm or inch regardless of the model unit.
                ApplyParams(preset);
            }
            else
            {
                // Create path: toggles first, then the lengths remembered for the starting unit,
                // falling back to Defaults when nothing was saved.
                LoadGlobal();
                LoadLengths(_curUnit);
            }

            UpdateVisualRanges();   // set visual maxima from loaded values before BuildContent renders
            // Must precede UpdateStoryMode and RebuildDims, which use _heightBox and the row
            // controls created in BuildContent.
            BuildContent();
            ZDialog.SetExampleText(_customLandH, _curUnit == 0 ? "e.g. 1200, 2800" : "e.g. 48, 110");
            // Handlers are attached only after all values are loaded, so the loading above never
            // runs a handler.
            Wire();
            UpdateStoryMode();
            // First population of the dimension groups for the loaded Type and toggle state.
            RebuildDims();

            // Activated before the first Refresh so the first computed preview has somewhere to
            // draw.
            _conduit.SetActive(true);
            // From here on edits reach the debouncer; Refresh on the next line therefore schedules
            // the first preview.
            _suspend = false;
            Refresh();
        }

        /// <summary>
        /// Shared factory for the Typical, Ground and Basement count fields, giving all three the
        /// same 0-200 whole-number range and 36-pixel width.
        /// </summary>
        private static ZNumberField Count() =>
            new ZNumberField { MinValue = 0, MaxValue = 200, VisualMax = 10, DecimalPlaces = 0, Width = 36 };

        /// <summary>
        /// Builds the window once: the LAYOUT group with the unit, story and type selectors and the
        /// two check boxes, and the DIMENSIONS group whose inside RebuildDims fills later.
        /// </summary>
        private void BuildContent()
        {
            // ---------------- LAYOUT block ----------------
            var checks = ZDialog.CheckGrid2(328, _clockwise, _trim);

            // single-value selector rows: label at ShortLabelW, segment beside it.
            var head = ZDialog.VStack(6, HorizontalAlignment.Stretch,
                ZDialog.ShortSegmentRow(ShortLabelW, "Format", _unit,
                    "Display unit for all length inputs;\nconverted to the model's units on use.",
                    "mm: metric.", "inch: imperial."),
                ZDialog.ShortSegmentRow(ShortLabelW, "Story", _storyMode,
                    "How many floors this stair covers.",
                    "Single = one floor (use Height).",
                    "Multiple = one continuous helix\nstacked from the level table."),
                ZDialog.ShortSegmentRow(ShortLabelW, "Type", _construction,
                    "How the stair is built.",
                    "Plank = separate tread + riser\nboards (nosing adjustable).",
                    "Monolithic = one solid pour\n(stepped top, smooth inclined\nunderside; no nosing).",
                    "Ramp = one smooth continuous\ninclined slab, no discrete steps\n(Stringer unavailable).")
            );

            // The selector rows and the check-box grid are stacked 10 pixels apart inside the
            // LAYOUT group.
            var layoutOuter = ZDialog.VStack(10, HorizontalAlignment.Stretch, head, checks);
            layoutOuter.Padding = new Padding(10);

            // Height: its own local label beside the field, hosted as the
            // field's ExternalLabel.
            var heightLbl = new Label { Text = "Height", Width = 90, Height = 18, VerticalAlignment = VerticalAlignment.Top };
            // The Height field keeps its own label outside itself so the row can align with the
            // level table when UpdateStoryMode swaps them.
            _height.LabelOutside = true;
            _height.Label = "Height";
            _height.ExternalLabel = heightLbl;
            _height.ToolTip = "Floor-to-floor height H for a\nsingle-storey spiral.";

            // Content shown in Single mode; it lives in _heightBox so it can be swapped without
            // rebuilding the GENERAL group.
            _singleHeightContent = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = Padding.Empty,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { heightLbl, new StackLayoutItem(_height, expand: true) }
            };

            // Multiple-height content: column captions above the level rows.
            var schedBox = new StackLayout { Spacing = 2, Padding = Padding.Empty, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // Caption row above the level table; the 90, FfhW and 36 widths line up with the
            // label, FFH and Count columns of the LevelRow rows below.
            var schedHead = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };
            schedHead.Items.Add(new Label { Width = 90 });
            schedHead.Items.Add(new Label { Text = "FFH", Width = FfhW, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor });
            schedHead.Items.Add(new Label { Text = "Count", Width = 36, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor });
            // Rows appear Typical, Ground, Basement on screen, while ScheduleLevels orders them
            // Basement, Ground, Typical for the engine.
            var schedRows = ZDialog.VStack(6, HorizontalAlignment.Stretch,
                ZDialog.LevelRow(90, "Typical", _typFfh, _typCount, "Typical upper storeys (stacked highest)."),
                ZDialog.LevelRow(90, "Ground", _grdFfh, _grdCount, "Ground storey (z = 0 at its floor = the\npicked edge level)."),
                ZDialog.LevelRow(90, "Basement", _bsmFfh, _bsmCount, "Below-grade storeys (fall below the edge level)."));
            schedBox.Items.Add(schedHead);
            schedBox.Items.Add(schedRows);
            // Content shown in Multiple mode.
            _multiSchedContent = schedBox;

            // Starts with the Single content; UpdateStoryMode picks the right one once the story
            // mode is known.
            _heightBox = new Panel { Content = _singleHeightContent };   // shared slot — UpdateStoryMode swaps its content

            // ---------------- DIMENSION groups ----------------
            _rowWidth   = ZDialog.NumberFieldRow("Width",    _width,     "Radial tread run (outer edge - Radius).");
            _rowRiser   = ZDialog.NumberFieldRow("Riser",    _target,    "Target riser HEIGHT; per storey\nN = round(h / target), then\nR = h / N (equal risers).");
            _rowGoing   = ZDialog.NumberFieldRow("Going",    _going,     "Tread depth at the INNER edge (the\ntread's narrowest point) - guaranteed\nas a MINIMUM across the whole tread,\nwider toward the outer edge. The\nstair's sweep is fixed at 360 degrees\nminus the platform opening, so Radius\nis solved to make this Going come out\nexactly at the inner edge - the Radius\nbox updates itself to match.");
            _rowRiserThk = ZDialog.NumberFieldRow("Riser T", _riserThk,  "Riser thickness; also sets the\nstep-to-step turn spacing in Monolithic.");
            _rowTreadThk = ZDialog.NumberFieldRow("Tread T", _treadThk,  "Tread board thickness.");
            _rowNosing  = ZDialog.NumberFieldRow("Nosing",   _nosing,    "Tread backward angular overhang past\nthe riser below.");
            _rowSlabThk = ZDialog.NumberFieldRow("Slab T",   _slabThk,   "Monolithic waist-slab thickness\n(vertical), measured down from the\nnosing line.");
            _rowRampThk = ZDialog.NumberFieldRow("Ramp T",   _rampThk,   "Ramp slab thickness (vertical), also\nthe ramp landing thickness. Independent\nof the Monolithic Slab T.");

            _rowStrThk   = ZDialog.NumberFieldRow("Stringer T", _strThk,   "Stringer fascia board thickness (radial).");
            _rowStrDepth = ZDialog.NumberFieldRow("Stringer D", _strDepth, "Stringer fascia board depth, measured\ndown from the nosing line.");
            _rowRailInset = ZDialog.NumberFieldRow("Rail Inset", _railInset, "Handrail guide curve's radial offset\nfrom the tread band, when Stringer is\nOFF: inner rail moves OUT from Radius,\nouter rail moves IN from the outer\nedge. Ignored when Stringer is on: the\nrail then rides the stringer's own\nouter-face centreline instead.");
            // Even Landing + At Height as one grouped fieldset under the Landing header.
            _evenRow = new StackLayout { Items = { _evenLandings } };
            // The At Height row and the Even row are placed under the LANDING header by
            // RebuildDims.
            _customLandHRow = ZDialog.CustomRow("At Height", _customLandH, "Force a mid-flight landing at this\ncumulative rise above the stair's base.\nComma-separated for more than one,\ne.g. \"1200, 2800\". Must land inside a\nsingle storey, not on a storey boundary\nor outside the stair's rise range - the\ncode's own max-riser-run landings still\napply everywhere else.");

            // ---- both groups: one width ----
            int layoutW = 348;

            // ---- one DynamicLayout stacking both groups as direct siblings ----
            var outer = new DynamicLayout { Spacing = new Size(0, 8) };
            // Both groups get the same fixed panel width so their columns line up.
            outer.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = layoutOuter, Width = layoutW } });
            outer.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = _dimStack, Width = layoutW } });
            outer.Add(null);   // leftover window height pools on the column's own tail
            // Outer padding sits here, with the button row below the two groups.
            var mainLayout = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
            mainLayout.Add(outer);
            mainLayout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));   // fixed-width footer

            // Replaces any earlier content; called only once, from the constructor.
            Content = mainLayout;
        }

        // ---------------- field plumbing ----------------

        private void Wire()
        {
            // Every one of these just schedules a preview; Refresh itself ignores the call while
            // _suspend is set.
            foreach (var f in new[] { _height, _target, _width, _treadThk, _riserThk, _nosing,
                                     _slabThk, _rampThk, _typFfh, _typCount, _grdFfh, _grdCount, _bsmFfh, _bsmCount })
                f.ValueChanged += (_, _) => Refresh();

            _going.ValueChanged += (_, _) => Refresh();
            // Switching Type changes which rows exist, so the groups are rebuilt before the
            // preview is scheduled.
            _construction.SelectedIndexChanged += (_, _) =>
            {
                if (_suspend) return;
                // Ramp is index 2: the Stringer toggle is disabled and turned off, and Ramp T
                // replaces the Riser group.
                bool ramp = _construction.SelectedIndex == 2;
                _stringer.Enabled = !ramp;
                if (ramp) _stringer.Checked = false;
                RebuildDims();
                Refresh();
            };
            // Only the height slot changes here; ScheduleLevels reads the same story index on the
            // next compute.
            _storyMode.SelectedIndexChanged += (_, _) =>
            {
                if (_suspend) return;
                UpdateStoryMode();
                Refresh();
            };
            _clockwise.CheckedChanged += (_, _) => Refresh();
            _trim.CheckedChanged += (_, _) => Refresh();
            // Landing, Stringer and Railing each change which rows are enabled, so they rebuild
            // the groups as well as recompute.
            _landing.CheckedChanged += (_, _) => { if (_suspend) return; RebuildDims(); Refresh(); };
            _evenLandings.CheckedChanged += (_, _) => Refresh();
            _customLandH.TextChanged += (_, _) => { if (!_suspend) Refresh(); };
            // Stringer/Railing toggles: each re-enables/disables its own
            // dimension group and recomputes.
            _stringer.CheckedChanged += (_, _) => { if (_suspend) return; RebuildDims(); Refresh(); };
            _railing.CheckedChanged += (_, _) => { if (_suspend) return; RebuildDims(); Refresh(); };
            _strThk.ValueChanged += (_, _) => Refresh();
            _strDepth.ValueChanged += (_, _) => Refresh();
            _railInset.ValueChanged += (_, _) => Refresh();
            // A unit switch keeps the values of each unit apart: the old unit's lengths are saved
            // under their own keys and the new unit's remembered set is loaded, rather than
            // converting the numbers. The landing heights are the exception, carried across
            // converted.
            _unit.SelectedIndexChanged += (_, _) =>
            {
                if (_unit.SelectedIndex == _curUnit) { Refresh(); return; }   // defensive: event fires only on real change
                // Saved under the unit being left, before _curUnit changes, so the keys still
                // carry the old unit number.
                SaveLengths(_curUnit);
                // Unit switch changes the box's own valid examples.
                var heights = ParseCustomLandingHeights();
                _curUnit = _unit.SelectedIndex;
                // Suppresses the previews the many field assignments below would otherwise
                // trigger, until everything is consistent in the new unit.
                _suspend = true;
                // The floor raised by RecomputePreview is in the old unit's numbers, so it is
                // dropped back to 0.1 before the new unit's values are loaded.
                _slabThk.MinValue = 0.1;
                LoadLengths(_curUnit);
                UpdateVisualRanges();
                ZDialog.SetExampleText(_customLandH, _curUnit == 0 ? "e.g. 1200, 2800" : "e.g. 48, 110");
                // Writes the captured model heights back in the new display unit; e.g. 1200 mm
                // shown in inch becomes "47.2", since formatting keeps one decimal.
                SetCustomLandingHeightsText(heights);
                _suspend = false;
                Refresh();
            };

            // Bake saves the current values as the new defaults and closes; the actual baking
            // happens in OnClosed because _kept is now true.
            _btnApply.Click += (_, _) =>
            {
                if (!Visible) return;   // guard the known double-click re-fire
                _kept = true; SaveSettings(); Close();
            };
            // Closing without _kept makes OnClosed only tear down the preview.
            _btnCancel.Click += (_, _) => Close();
            // Reset returns all fields and toggles to their built-in defaults without touching
            // saved settings; those change only on Bake or on a unit switch.
            _btnReset.Click += (_, _) =>
            {
                _suspend = true;
                // _curUnit is set before the segment index so the unit handler, which has no
                // _suspend check, sees no change and only makes a Refresh call that _suspend
                // swallows.
                _curUnit = ZDialog.DefaultUnitIndex(_doc);   // Reset returns to the UI-default unit too
                _unit.SelectedIndex = _curUnit;
                // Restores the built-in toggle defaults and clears the At Height box.
                LoadGlobal(defaultsOnly: true);
                _slabThk.MinValue = 0.1;
                // defaultsOnly ignores the saved settings and loads the built-in Defaults row for
                // the unit.
                LoadLengths(_curUnit, defaultsOnly: true);
                UpdateVisualRanges();   // otherwise a reset after a value/unit change leaves the sliders mapped to the old range
                // The Construction and Story handlers returned early under _suspend, so the height
                // slot and groups are refreshed by hand here.
                UpdateStoryMode();
                RebuildDims();
                _suspend = false;
                Refresh();
            };
        }

        /// <summary>
        /// Shows the level table in Multiple mode (index 1) and the Height field otherwise; called
        /// after BuildContent has created _heightBox.
        /// </summary>
        private void UpdateStoryMode()
        {
            bool multi = _storyMode.SelectedIndex == 1;
            _heightBox.Content = multi ? _multiSchedContent : _singleHeightContent;
        }

        // Rebuild the dimension groups from the current Type/Landing/Stringer/Railing state:
        // Ramp drops the Riser group and Tread detail; Monolithic drops Nosing
        // and Tread T. The General group holds Height, Width, plus Slab T
        // (Monolithic) or Ramp T (Ramp).
        private void RebuildDims()
        {
            // Comparing the index with the enum's integer value assumes the Type segment order
            // Plank, Monolithic, Ramp matches StairConstruction.
            bool monolithic = _construction.SelectedIndex == (int)StairConstruction.Monolithic;
            bool ramp = _construction.SelectedIndex == (int)StairConstruction.Ramp;

            // Everything is removed and re-added; each group gets a new body Panel, while the row
            // controls are the same instances.
            _dimStack.Items.Clear();

            var generalStack = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch, Width = 328 };
            ZDialog.AddSpaced(generalStack, _heightBox, 6);
            ZDialog.AddSpaced(generalStack, _rowWidth, 6);
            // Plank shows neither slab field, Ramp shows Ramp T and Monolithic shows Slab T.
            if (ramp) ZDialog.AddSpaced(generalStack, _rowRampThk, 6);
            else if (monolithic) ZDialog.AddSpaced(generalStack, _rowSlabThk, 6);
            var generalBody = new Panel();
            // The open state is read from _generalOpen and written back through the callback,
            // which keeps it across rebuilds.
            ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(LabelW, DimW, "GENERAL", generalBody, generalStack, _generalOpen, o => _generalOpen = o, false), 6);
            ZDialog.AddSpaced(_dimStack, generalBody, 6);

            // A ramp has no discrete steps, so the whole RISER group is left out.
            if (!ramp)
            {
                var riserStack = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch, Width = 328 };
                ZDialog.AddSpaced(riserStack, _rowRiser, 6);
                ZDialog.AddSpaced(riserStack, _rowRiserThk, 6);
                var riserBody = new Panel();
                ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(LabelW, DimW, "RISER", riserBody, riserStack, _riserOpen, o => _riserOpen = o, true), 6);
                ZDialog.AddSpaced(_dimStack, riserBody, 6);
            }

            var treadStack = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch, Width = 328 };
            ZDialog.AddSpaced(treadStack, _rowGoing, 6);
            // Nosing and Tread T exist only for Plank; Going stays in every type.
            if (!ramp && !monolithic)
            {
                ZDialog.AddSpaced(treadStack, _rowNosing, 6);
                ZDialog.AddSpaced(treadStack, _rowTreadThk, 6);
            }
            var treadBody = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(LabelW, DimW, "TREAD", treadBody, treadStack, _treadOpen, o => _treadOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, treadBody, 6);

            // LANDING group: Landing header (master toggle), then At Height +
            // Even split nested beneath, all gated on _landing.
            var landingBlock = ZDialog.VStack(6, HorizontalAlignment.Stretch, _customLandHRow, _evenRow);
            // Both landing rows stay visible and are enabled or disabled by the Landing toggle
            // below.
            landingBlock.Width = 328;
            var landingBody = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.SectionCollapsibleRow(LabelW, DimW, "LANDING", _landing, landingBody, landingBlock,
                out var landingLabel, _landingOpen, o => _landingOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, landingBody, 6);
            // The landing options are enabled only while the Landing toggle is on.
            ZDialog.SetSectionEnabled(_landing.Checked ?? false, landingLabel, _customLandHRow, _evenRow);

            // STRINGER group
            bool strOn = (_stringer.Checked ?? false) && !ramp;
            var strBlock = ZDialog.VStack(6, HorizontalAlignment.Stretch, _rowStrThk, _rowStrDepth);
            var strBody = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.SectionCollapsibleRow(LabelW, DimW, "STRINGER", _stringer, strBody, strBlock,
                out var strLabel, _stringerOpen, o => _stringerOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, strBody, 6);
            // Stringer T and D are editable only while the stringer is effectively on.
            ZDialog.SetSectionEnabled(strOn, strLabel, _rowStrThk, _rowStrDepth);

            // RAILING PROFILE group
            var railBlock = ZDialog.VStack(6, HorizontalAlignment.Stretch, _rowRailInset);
            var railBody = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.SectionCollapsibleRow(LabelW, DimW, "RAILING PROFILE", _railing, railBody, railBlock,
                out var railLabel, _railingOpen, o => _railingOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, railBody, 6);
            // While the stringer is on, the railing follows the stringer instead of Rail Inset, so
            // the Railing toggle is disabled.
            _railing.Enabled = !strOn;
            // Rail Inset is editable only with Railing on and Stringer off; e.g. with both toggles
            // on, the toggle and the inset row are both disabled.
            ZDialog.SetSectionEnabled((_railing.Checked ?? false) && !strOn, railLabel, _rowRailInset);
        }

        // ---------------- unit conversion ----------------

        private UnitSystem DisplayUnit =>
            _curUnit == 0 ? UnitSystem.Millimeters : UnitSystem.Inches;

        /// <summary>
        /// Display value to model units; e.g. 3000 in mm on a meter model becomes 3000 × 0.001 =
        /// 3.0, and with equal units the value passes unchanged.
        /// </summary>
        private double ToModel(double v) =>
            DisplayUnit == _doc.ModelUnitSystem ? v
                : v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem);

        /// <summary>
        /// Inverse of ToModel; e.g. 0.175 on a meter model shows as 175 in mm or about 6.89 in
        /// inch.
        /// </summary>
        private double FromModel(double v) =>
            DisplayUnit == _doc.ModelUnitSystem ? v
                : v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit);

        /// <summary>Walkline offset, in model units: mm: 300 / inch: 12,
        /// each in its own unit's scale, not converted between them.</summary>
        private double WalklineOffsetModel() => ToModel(_curUnit == 0 ? 300.0 : 12.0);

        /// <summary>Platform-width floor, in model units: mm: 914 / inch: 36.</summary>
        private double PlatformWidthMinModel() => ToModel(_curUnit == 0 ? 914.0 : 36.0);

        // ---------------- params ----------------

        private ZSpiralStairParams CurrentParams()
        {
            // Levels is empty in Single mode, and bsm is then 0.
            var levels = ScheduleLevels(out int bsm);
            // Height is converted even in Multiple mode; the level list is sent alongside it.
            double h = ToModel(_height.Value);
            double rt = ToModel(_target.Value);
            double going = ToModel(_going.Value);
            // Every length read below passes through ToModel, so the params are always in model
            // units whatever the display unit.
            double width = ToModel(_width.Value);            // radial tread run (widest point)
            double treadThick = ToModel(_treadThk.Value);
            double riserThick = ToModel(_riserThk.Value);
            double nosing = ToModel(_nosing.Value);
            double slabThick = ToModel(_slabThk.Value);
            double rampThick = ToModel(_rampThk.Value);

            // Builds the full params from the current controls; it is called for each preview and
            // once more when OnClosed stamps the baked objects.
            return new ZSpiralStairParams
            {
                Height = h,
                TargetRiser = rt,
                Going = going,
                Width = width,
                TreadThick = treadThick,
                RiserThick = riserThick,
                Nosing = nosing,
                Clockwise = _clockwise.Checked ?? false,
                FlipSide = _flip,
                Code = StairCodeStd.IBC,
                Construction = (StairConstruction)Math.Clamp(_construction.SelectedIndex, 0, 2),
                SlabThickness = slabThick,
                RampThickness = rampThick,
                PlatformWidth = Math.Max(width, PlatformWidthMinModel()),
                TrimPlatform = _trim.Checked ?? false,
                Landing = _landing.Checked ?? false,
                EvenLandings = _evenLandings.Checked ?? false,
                CustomLandingHeights = ParseCustomLandingHeights(),
                LandingLeadingTread = true,
                StringerIn = _stringer.Checked ?? false,
                StringerOut = _stringer.Checked ?? false,
                StringerThick = ToModel(_strThk.Value),
                StringerDepth = ToModel(_strDepth.Value),
                RailingIn = _railing.Checked ?? false,
                RailingOut = _railing.Checked ?? false,
                RailInset = ToModel(_railInset.Value),
                Levels = levels,
                Basements = bsm,
            };
        }

        /// <summary>Parses the LANDING group's "At Height" box (comma-separated
        /// values in this dialog's display unit) into model-unit elevations;
        /// tokens that don't parse are skipped.</summary>
        private List<double> ParseCustomLandingHeights()
        {
            // Empty or blank text yields an empty list, since no token then parses.
            var result = new List<double>();
            foreach (var raw in ZDialog.ExampleValue(_customLandH).Split(','))
            {
                // Invariant culture means a period is the only decimal mark; a comma always splits
                // tokens, so "1,5" gives two heights, 1 and 5.
                if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                result.Add(ToModel(v));   // display unit -> model unit (ToModel is identity when the two match)
            }
            return result;
        }

        /// <summary>
        /// The inverse of ParseCustomLandingHeights: model heights go back to display units with at
        /// most one decimal, and an empty list clears the box.
        /// </summary>
        private void SetCustomLandingHeightsText(List<double> modelHeights)
        {
            ZDialog.SetExampleValue(_customLandH, modelHeights.Count == 0 ? null : string.Join(", ",
                modelHeights.Select(h => FromModel(h).ToString("0.#", CultureInfo.InvariantCulture))));
        }

        /// <summary>Schedule levels (model units) when Story is Multiple; empty
        /// when Single. Basement first, then Ground, then Typical; a row is
        /// used only when both its FFH and Count are positive. bsm = the
        /// Basement count.</summary>
        private List<StoreyLevel> ScheduleLevels(out int bsm)
        {
            // Built fresh on each call from the current field values.
            var result = new List<StoreyLevel>();
            bsm = 0;
            // Single mode sends no levels, so the engine uses Height alone.
            if (_storyMode.SelectedIndex != 1) return result;

            // Counts are cast from the field value; fractional values are truncated.
            var basement = new StoreyLevel("Basement", ToModel(_bsmFfh.Value), (int)_bsmCount.Value);
            var ground = new StoreyLevel("Ground", ToModel(_grdFfh.Value), (int)_grdCount.Value);
            var typical = new StoreyLevel("Typical", ToModel(_typFfh.Value), (int)_typCount.Value);
            // Rows are added Basement, Ground, Typical, and a row with zero FFH or zero count is
            // dropped; e.g. the mm defaults give three levels with bsm = 1.
            if (basement.Height > 0 && basement.Count > 0) { result.Add(basement); bsm = basement.Count; }
            if (ground.Height > 0 && ground.Count > 0) result.Add(ground);
            if (typical.Height > 0 && typical.Count > 0) result.Add(typical);
            return result;
        }

        /// <summary>
        /// Loads an existing stair's params into the controls; called from the constructor before
        /// Wire, so no handler runs while the values are set.
        /// </summary>
        private void ApplyParams(ZSpiralStairParams p)
        {
            _height.Value = FromModel(p.Height);
            _target.Value = FromModel(p.TargetRiser);
            _going.Value = FromModel(p.Going);
            _width.Value = FromModel(p.Width);
            _treadThk.Value = FromModel(p.TreadThick);
            _riserThk.Value = FromModel(p.RiserThick);
            _nosing.Value = FromModel(p.Nosing);
            // Assigned directly; the Slab T floor is applied only later by RecomputePreview.
            _slabThk.Value = FromModel(p.SlabThickness);
            _rampThk.Value = FromModel(p.RampThickness);
            _trim.Checked = p.TrimPlatform;
            _landing.Checked = p.Landing;
            _evenLandings.Checked = p.EvenLandings;
            SetCustomLandingHeightsText(p.CustomLandingHeights);
            // The dialog has one toggle per feature, so a stair with either side on shows the
            // toggle checked, and the next bake sets both sides.
            _stringer.Checked = p.StringerIn || p.StringerOut;
            _strThk.Value = FromModel(p.StringerThick);
            _strDepth.Value = FromModel(p.StringerDepth);
            _railing.Checked = p.RailingIn || p.RailingOut;
            _railInset.Value = FromModel(p.RailInset);
            _construction.SelectedIndex = (int)p.Construction;
            // The Construction handler is not wired yet, so the Ramp rule for the Stringer toggle
            // is applied here directly.
            _stringer.Enabled = p.Construction != StairConstruction.Ramp;
            _clockwise.Checked = p.Clockwise;

            // A stored stair with any level is shown in Multiple mode; UpdateStoryMode in the
            // constructor then shows the level table.
            _storyMode.SelectedIndex = p.Levels.Count > 0 ? 1 : 0;
            ApplySchedule(p.Levels);
        }

        /// <summary>Level rows set from edit params: zeroes every row, then
        /// fills the rows matched by each level's label.</summary>
        private void ApplySchedule(List<StoreyLevel> levels)
        {
            // Rows a level list does not mention stay zeroed, which ScheduleLevels later skips.
            _typFfh.Value = _grdFfh.Value = _bsmFfh.Value = 0;
            _typCount.Value = _grdCount.Value = _bsmCount.Value = 0;
            foreach (var l in levels)
            {
                // Labels are matched by prefix after trimming and lower-casing: starting with "b"
                // goes to Basement, "g" to Ground, and anything else, a null label included, to
                // Typical. A later level with the same row overwrites an earlier one.
                var lbl = (l.Label ?? "").Trim().ToLowerInvariant();
                if (lbl.StartsWith("base") || lbl.StartsWith("b")) { _bsmFfh.Value = FromModel(l.Height); _bsmCount.Value = l.Count; }
                else if (lbl.StartsWith("gro") || lbl.StartsWith("g")) { _grdFfh.Value = FromModel(l.Height); _grdCount.Value = l.Count; }
                else { _typFfh.Value = FromModel(l.Height); _typCount.Value = l.Count; }   // typical / other
            }
        }

        // ---------------- solve ----------------

        private ZSpiralStairEngine.Result Compute(bool commit = false)
        {
            // Each call rebuilds the params from the controls, so the preview and the bake use the
            // values shown at that moment.
            var p = CurrentParams();
            // The scale from millimetres to the model unit, e.g. 0.001 for a meter model, lets the
            // code profile be built in model units.
            double modelScale = RhinoMath.UnitScale(UnitSystem.Millimeters, _doc.ModelUnitSystem);
            var codeProfile = StairCodeProfile.For(p.Code, modelScale);
            // Build receives the document only when commit is true, that is when baking; the
            // preview passes null.
            return ZSpiralStairEngine.Build(p, _edgeA, _edgeB, _doc.ModelAbsoluteTolerance, codeProfile, WalklineOffsetModel(), commit ? _doc : null);
        }

        /// <summary>
        /// The sole entry to a preview: suspended updates are dropped, others are handed to the
        /// debouncer.
        /// </summary>
        private void Refresh() { if (!_suspend) _debouncer.Trigger(); }

        /// <summary>
        /// Runs the solve and copies everything the conduit draws or prints from the result; any
        /// exception replaces the preview with the error message as a warning.
        /// </summary>
        private void RecomputePreview()
        {
            // Checked again here because a debounced call can arrive after _suspend has been
            // raised.
            if (_suspend) return;
            try
            {
                var r = Compute();
                // Slab T's minimum follows the solved riser height R; the value
                // is only ever raised to that floor, never lowered.
                if (r.R > 0)
                {
                    // Example: a solved R of 0.175 on a meter model gives a floor of 175 in mm; a
                    // Slab T of 150 is raised to 175.
                    double floor = FromModel(r.R);
                    _slabThk.MinValue = floor;
                    if (_slabThk.Value < floor)
                    {
                        // Suppressed so this correction does not schedule yet another preview
                        // through Slab T's ValueChanged.
                        _suspend = true;
                        try { _slabThk.Value = Math.Round(floor, _slabThk.DecimalPlaces); }
                        finally { _suspend = false; }
                    }
                }
                // Lengths in mm are shown bare, lengths in inch with an inch mark.
                string unitSfx = _unit.SelectedIndex == 0 ? "" : "\"";
                // Riser text is "varies" when the result reports unequal risers, otherwise R in
                // display units with up to two decimals.
                _conduit.RiserText = r.RiserVaries ? "varies" : $"{FromModel(r.R):0.##}{unitSfx}";
                // The floor count is appended only when the stair spans more than one floor.
                _conduit.TreadsText = r.Floors > 1 ? $"{r.TreadsBuilt}  ({r.Floors} floors)" : r.TreadsBuilt.ToString();
                _conduit.TreadDepthText = $"{FromModel(r.SolvedGoing):0.##}{unitSfx}";
                _conduit.RadiusText = $"{FromModel(r.SolvedRadius):0.##}{unitSfx}";
                _conduit.Warns = r.Warnings;
                // Treads, risers and nosings are drawn as one list; null entries from the result
                // are dropped.
                _conduit.Breps = r.Treads.Concat(r.Risers).Concat(r.Nosings)
                    .Where(b => b != null).ToList();
                _conduit.Stringers = r.Stringers.Where(b => b != null).ToList();
                _conduit.Rails = r.Rails.Where(c => c != null).ToList();
                _conduit.DebugMarkers = r.DebugMarkers;
            }
            catch (Exception ex)
            {
                // Clear the preview and show the failure as a warning.
                _conduit.Breps = new List<Brep>();
                // Every geometry list is emptied so no half-updated preview remains next to the
                // error.
                _conduit.Stringers = new List<Brep>();
                _conduit.Rails = new List<Curve>();
                _conduit.DebugMarkers = new List<(Point3d Point, string Label)>();
                _conduit.Warns = new List<ZWarning> { ex.Message };
            }
            // Runs after success or failure so the views match the conduit's new content.
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Stops the preview first, then, only after Bake, solves once more with the document and
        /// adds the result.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Cancelled first so a pending debounced preview cannot run after the dialog is
            // closed.
            _debouncer.Cancel();
            _conduit.SetActive(false);
            if (_kept)
            {
                // These params, in model units, are stamped on every baked object so the stair can
                // be reopened with the same values.
                var p = CurrentParams();
                var anchor = new[] { _edgeA, _edgeB };   // the host picked LINE
                // Every baked object carries the stair's id + params so it can be re-edited.
                ObjectAttributes AttrFor(int layerIdx)
                {
                    var attr = new ObjectAttributes { LayerIndex = layerIdx };
                    ZSpiralStairData.Stamp(attr, _id, p, _edgeA, _edgeB);
                    ZRevitMapping.Stamp(attr, "zSpiralStair");
                    return attr;
                }

                // The bake uses its own committed solve rather than reusing the last preview
                // result.
                var res = Compute(commit: true);

                // One tool layer keyed by KeyPrefix, with a sublayer per part; all sublayers are
                // ensured even when a part has no geometry.
                int layer = ZLayers.EnsureToolLayer(_doc, KeyPrefix, System.Drawing.Color.FromArgb(27, 23, 23), true);
                int subT  = ZLayers.EnsureSubLayer(_doc, layer, "Tread",   ZMaterials.StructuralColor);
                int subR  = ZLayers.EnsureSubLayer(_doc, layer, "Riser",   ZMaterials.StructuralColor);
                int subN  = ZLayers.EnsureSubLayer(_doc, layer, "Nosing",  ZMaterials.StructuralColor);
                // Railing color: off-white, so the guide curve stays legible.
                var railingColor = System.Drawing.Color.FromArgb(0xED, 0xEB, 0xDD);
                int subS  = ZLayers.EnsureSubLayer(_doc, layer, "Stringer", ZMaterials.FrameColor);
                int subRl = ZLayers.EnsureSubLayer(_doc, layer, "Railing", railingColor);

                // Deletions and additions share one undo record, so a single Undo restores the
                // replaced stair and removes the new one.
                var undoId = _doc.BeginUndoRecord("zSpiralStair");
                try
                {
                    // Edit path: the previous stair's objects are deleted before the new ones are
                    // added.
                    foreach (var old in _replace) _doc.Objects.Delete(old, true);

                    var ids = new List<Guid>();
                    // One attribute set per layer serves all its breps; null breps are skipped and
                    // adds that return Guid.Empty are left out of the group.
                    void Bake(IEnumerable<Brep> breps, int layerIdx)
                    {
                        var attr = AttrFor(layerIdx);
                        foreach (var b in breps)
                        {
                            if (b == null) continue;
                            var id = _doc.Objects.AddBrep(b, attr);
                            if (id != Guid.Empty) ids.Add(id);
                        }
                    }
                    Bake(res.Treads, subT);
                    Bake(res.Risers, subR);
                    Bake(res.Nosings, subN);
                    Bake(res.Stringers, subS);
                    // Curves that are null or invalid are skipped instead of being added.
                    if (res.Rails.Count > 0)
                    {
                        var attr = AttrFor(subRl);
                        foreach (var c in res.Rails)
                        {
                            if (c == null || !c.IsValid) continue;
                            var id = _doc.Objects.AddCurve(c, attr);
                            if (id != Guid.Empty) ids.Add(id);
                        }
                    }

                    // The picked line is baked too, on the parent layer and marked as the fit
                    // anchor, so an Edit can recover the original line.
                    var aAttr = AttrFor(layer);
                    ZSpiralStairData.StampFitAnchor(aAttr, anchor);
                    var fid = _doc.Objects.AddLine(_edgeA, _edgeB, aAttr);
                    if (fid != Guid.Empty) ids.Add(fid);

                    // Groups all added objects as one unit inside the same undo record.
                    GroupAll(ids);
                }
                finally { _doc.EndUndoRecord(undoId); }
            }

            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        /// <summary>
        /// Puts every object still in the document into one new group; does nothing when none
        /// remain or the group cannot be created.
        /// </summary>
        private void GroupAll(List<Guid> ids)
        {
            // Ids that are empty or no longer found are filtered out before a group is created, so
            // no empty group is made.
            var live = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) != null).ToList();
            if (live.Count == 0) return;
            int gi = _doc.Groups.Add();
            if (gi < 0) return;
            foreach (var id in live)
            {
                var ro = _doc.Objects.Find(id);
                if (ro == null) continue;
                // Attributes are duplicated, given the group, and written back with quiet set so
                // no message is shown per object.
                var a = ro.Attributes.Duplicate();
                a.AddToGroup(gi);
                _doc.Objects.ModifyAttributes(ro, a, true);
            }
        }

        // ---- visual slider endpoints scale with the active unit ----
        // Only the slider track/range is rebound here; MaxValue is widened
        // when the new visual maximum exceeds it.
        private void UpdateVisualRanges()
        {
            // Uses the segment index, which equals _curUnit at each call site.
            bool metric = _unit.SelectedIndex == 0;
            // Order must match VisualMaxInchBasis and VisualMinInchBasis, since both are indexed
            // by the same k; all three hold 12 entries.
            var lengthFields = new[]
            {
                _height, _target, _going, _width, _treadThk, _riserThk, _nosing, _slabThk, _rampThk,
                _strThk, _strDepth, _railInset,
            };
            for (int k = 0; k < lengthFields.Length; k++)
            {
                double vmax = ZDialog.VisualMaxFromInch(VisualMaxInchBasis[k], metric);
                double vmin = ZDialog.FromInch(VisualMinInchBasis[k], metric);
                lengthFields[k].VisualMax = vmax;
                lengthFields[k].VisualMin = vmin;
                // Only MaxValue can grow here, so the new slider end can always be reached;
                // MinValue is left as it is.
                if (lengthFields[k].MaxValue < vmax) lengthFields[k].MaxValue = vmax;
            }
            // Level FFH ranges (Typical, Ground, Basement).
            var sched = new[] { _typFfh, _grdFfh, _bsmFfh };
            // Level FFH slider ranges, paired by index with the schedule basis arrays.
            for (int k = 0; k < sched.Length; k++)
            {
                double vmax = ZDialog.VisualMaxFromInch(SchedVisualMaxInchBasis[k], metric);
                double vmin = ZDialog.FromInch(SchedVisualMinInchBasis[k], metric);
                sched[k].VisualMax = vmax;
                sched[k].VisualMin = vmin;
                if (sched[k].MaxValue < vmax) sched[k].MaxValue = vmax;
            }
        }

        // ---- per-unit persistent lengths ----

        private void LoadLengths(int unit, bool defaultsOnly = false)
        {
            // Reads one unit's remembered lengths; a missing key falls back to that unit's
            // Defaults row, and defaultsOnly ignores the settings altogether.
            var s = BrabeVikPlugIn.Instance.Settings;
            var d = Defaults[unit];
            // Keys carry the unit number, e.g. "zSpiralStair_u1_height" for the inch height, which
            // keeps mm and inch values apart.
            string key(string n) => KeyPrefix + "_u" + unit + "_" + n;

            _height.Value = defaultsOnly ? d[0] : s.GetDouble(key("height"), d[0]);
            _target.Value = defaultsOnly ? d[1] : s.GetDouble(key("target"), d[1]);
            _going.Value = defaultsOnly ? d[2] : s.GetDouble(key("going"), d[2]);
            _width.Value = defaultsOnly ? d[3] : s.GetDouble(key("width"), d[3]);
            _treadThk.Value = defaultsOnly ? d[4] : s.GetDouble(key("treadThk"), d[4]);
            _riserThk.Value = defaultsOnly ? d[5] : s.GetDouble(key("riserThk"), d[5]);
            _nosing.Value = defaultsOnly ? d[6] : s.GetDouble(key("nosing"), d[6]);
            _slabThk.Value = defaultsOnly ? d[7] : s.GetDouble(key("slabThk"), d[7]);
            _rampThk.Value = defaultsOnly ? d[8] : s.GetDouble(key("rampThk"), d[8]);
            _strThk.Value = defaultsOnly ? d[10] : s.GetDouble(key("strThk"), d[10]);
            _strDepth.Value = defaultsOnly ? d[11] : s.GetDouble(key("strDepth"), d[11]);
            _railInset.Value = defaultsOnly ? d[12] : s.GetDouble(key("railInset"), d[12]);

            // Schedule rows follow the same per-unit keys, with SchedDefaults as fallback.
            var sd = SchedDefaults[unit];
            _typFfh.Value = defaultsOnly ? sd[0] : s.GetDouble(key("typFfh"), sd[0]);
            // Counts are stored as integers, so the double defaults are cast before use.
            _typCount.Value = defaultsOnly ? (int)sd[1] : s.GetInteger(key("typCount"), (int)sd[1]);
            _grdFfh.Value = defaultsOnly ? sd[2] : s.GetDouble(key("grdFfh"), sd[2]);
            _grdCount.Value = defaultsOnly ? (int)sd[3] : s.GetInteger(key("grdCount"), (int)sd[3]);
            _bsmFfh.Value = defaultsOnly ? sd[4] : s.GetDouble(key("bsmFfh"), sd[4]);
            _bsmCount.Value = defaultsOnly ? (int)sd[5] : s.GetInteger(key("bsmCount"), (int)sd[5]);
        }

        /// <summary>
        /// Writes the field values under the given unit's keys; callers pass the unit the values
        /// are actually in, which is why the unit handler saves before changing _curUnit.
        /// </summary>
        private void SaveLengths(int unit)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            string key(string n) => KeyPrefix + "_u" + unit + "_" + n;
            s.SetDouble(key("height"), _height.Value);
            s.SetDouble(key("target"), _target.Value);
            s.SetDouble(key("going"), _going.Value);
            s.SetDouble(key("width"), _width.Value);
            s.SetDouble(key("treadThk"), _treadThk.Value);
            s.SetDouble(key("riserThk"), _riserThk.Value);
            s.SetDouble(key("nosing"), _nosing.Value);
            s.SetDouble(key("slabThk"), _slabThk.Value);
            s.SetDouble(key("rampThk"), _rampThk.Value);
            s.SetDouble(key("strThk"), _strThk.Value);
            s.SetDouble(key("strDepth"), _strDepth.Value);
            s.SetDouble(key("railInset"), _railInset.Value);
            s.SetDouble(key("typFfh"), _typFfh.Value);
            s.SetInteger(key("typCount"), (int)_typCount.Value);
            s.SetDouble(key("grdFfh"), _grdFfh.Value);
            s.SetInteger(key("grdCount"), (int)_grdCount.Value);
            s.SetDouble(key("bsmFfh"), _bsmFfh.Value);
            s.SetInteger(key("bsmCount"), (int)_bsmCount.Value);
        }

        // Global/preference values — unit-agnostic, persisted unprefixed.
        private void LoadGlobal(bool defaultsOnly = false)
        {
            // Toggles and selectors are stored without a unit number, so they apply to both units.
            var s = BrabeVikPlugIn.Instance.Settings;
            _clockwise.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_cw", false);
            // A stored index outside 0-2 is clamped, so a bad setting still selects a valid Type.
            _construction.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_construction", 0), 0, 2);
            // Keeps the Stringer toggle disabled for a Ramp, since the Construction handler is not
            // wired when this runs from the constructor and is suppressed during Reset.
            _stringer.Enabled = !(_construction.SelectedIndex == 2);
            _storyMode.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_storyMode", 0), 0, 1);
            // Trim and Stringer default to on, the other toggles to off, both for a missing key
            // and on Reset.
            _trim.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_trim", true);
            _landing.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_landing", false);
            _evenLandings.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_evenLandings", false);
            if (defaultsOnly) ZDialog.SetExampleValue(_customLandH, null);   // the At Height box is only cleared on reset, not persisted
            _stringer.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_stringer", true);
            _railing.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_railing", false);
        }

        /// <summary>
        /// Called only from the Bake click; Cancel keeps the previous settings, apart from lengths
        /// a unit switch already saved.
        /// </summary>
        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            // Lengths go under the current unit's keys; the rest is saved unit-free below.
            SaveLengths(_curUnit);
            s.SetBool(KeyPrefix + "_cw", _clockwise.Checked ?? false);
            s.SetInteger(KeyPrefix + "_construction", _construction.SelectedIndex);
            s.SetInteger(KeyPrefix + "_storyMode", _storyMode.SelectedIndex);
            s.SetBool(KeyPrefix + "_trim", _trim.Checked ?? false);
            s.SetBool(KeyPrefix + "_landing", _landing.Checked ?? false);
            s.SetBool(KeyPrefix + "_evenLandings", _evenLandings.Checked ?? false);
            s.SetBool(KeyPrefix + "_stringer", _stringer.Checked ?? false);
            s.SetBool(KeyPrefix + "_railing", _railing.Checked ?? false);
        }

        // ---- shown as a singleton owned by the Rhino main window ----

        /// <summary>Shows the dialog owned by the Rhino main window. Returns
        /// false when another Spiral Stair dialog is already open — that one is
        /// brought to front and this one is disposed without showing.</summary>
        public bool ShowCentered()
        {
            // When another Spiral Stair dialog is already registered, that one is raised and this
            // instance is torn down without ever being shown.
            if (ZDialog.BringToFrontIfOpen(SingletonKey))
            {
                _debouncer.Cancel();
                // The constructor already activated the conduit, so it is switched off and the
                // views redrawn before disposing.
                _conduit.SetActive(false);
                _doc.Views.Redraw();
                Dispose();
                return false;
            }

            // Owned by the Rhino main window and shown modeless with Show, so the user can keep
            // working in Rhino while the preview updates.
            Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, SingletonKey);
            // Registered under SingletonKey so the next ShowCentered call finds this window and
            // brings it to front.
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }
    }
}
