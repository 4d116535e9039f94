/*
 * Runs a modeless Eto form that gathers stair settings for one path curve, converts them from the
 * chosen display unit to model units, and keeps a live preview in a ZStairConduit up to date. Each
 * control change calls Refresh, which triggers the debouncer; the debouncer calls
 * RecomputePreview, which calls Compute (and, for several storeys, one engine build per storey)
 * and pushes the geometry and labels to the conduit. The _suspend flag blocks previews while code
 * sets control values. Document replace and delete events keep the path curve current. When Bake
 * closes the form, OnClosed builds the result again and adds every piece under one undo record,
 * stamped with this stair's id and grouped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Color = System.Drawing.Color;
using Size = Eto.Drawing.Size;

namespace BrabeVik
{
    /// <summary>
    /// zStairByCrv's control panel — modeless and live-updating, driven by a path curve.
    /// The curve is the stair's travel path: in Fixed Going the tread depth stays fixed and the
    /// path only sets the climb direction; in Fit Curve the path is followed exactly.
    /// </summary>
    class ZStairByCrvDialog : Form
    {
        /// <summary>
        /// Prefix for every settings key: per-unit lengths are stored as "zStairByCrv_u0_height" or
        /// "zStairByCrv_u1_going", and unit-free globals as "zStairByCrv_even" and the like.
        /// </summary>
        const string KeyPrefix = "zStairByCrv";
        const int LabelW = 90, CtrlW = 150, DimW = 230, FfhW = 188, LayoutSegW = 230;
        /// <summary>
        /// One key serves both the one-open-at-a-time registry and ZWindowMemory in ShowCentered,
        /// so a second launch finds the form already open.
        /// </summary>
        const string SingletonKey = "zStairByCrv";

        // Internal ("Default") unit values, indexed [0]=metric (mm), [1]=imperial (inch).
        static readonly double[][] Defaults =
        {
            new double[] { 3000,   175, 280, 1524, 25, 20, 25, 150,  50,  300, 150, 50,  3000, 4000, 4000 },
            new double[] {  180,     7,  11,   60,  1,  1,  1,   6,   2,   12,   6,  2,   180,  240,  240 }
        };
        /// <summary>
        /// Slider upper bounds in inches, in the same order as the Defaults rows and the fields
        /// array in UpdateVisualRanges: height, target, going, width, treadThk, riserThk, nosing,
        /// slabThk, strThick, strDepth, rampThk, railInset, typFfh, grdFfh, bsmFfh. A new length
        /// field has to go into all of these at the same index, or sliders and defaults land on the
        /// wrong control.
        /// </summary>
        static readonly double[] VisualMaxInchBasis = { 120, 4.5, 18, 48, 1, 2, 2, 18, 2, 12, 18, 6, 120, 180, 180 };
        /// <summary>
        /// Slider lower bounds in inches, in the same order. Unlike the maxima, these go through
        /// plain ZDialog.FromInch rather than VisualMaxFromInch.
        /// </summary>
        static readonly double[] VisualMinInchBasis = { 120, 2, .01, 30, .5, 0, 0, 0, .01, 9, 0, 0, 120, 120, 120 };

        readonly RhinoDoc _doc;
        /// <summary>
        /// Not readonly: OnCurveReplaced swaps in a copy of the edited curve. Compute, SegCount,
        /// PickLandings and the bake step all read this field.
        /// </summary>
        Curve _curve;
        /// <summary>
        /// Guid.Empty here means the curve has no document object. No replace or delete handlers
        /// are then attached, and CurveColor falls back to orange.
        /// </summary>
        readonly Guid _curveId;
        /// <summary>
        /// Travel direction flag. The Reverse checkbox sets it, it goes to the engine through
        /// CurrentExtra, and the path curve is flipped with it at bake time.
        /// </summary>
        bool _reverse;
        /// <summary>
        /// Owns everything drawn in the viewport. RecomputePreview fills its geometry and text
        /// fields, and OnClosed or the duplicate-instance path in ShowCentered turns it off.
        /// </summary>
        readonly ZStairConduit _conduit;
        readonly Guid _id;                  // this stair's UUID — carried as a UserString so
                                            // the Glue tools can link it to its own anchor/
                                            // stringer/landing siblings by that same key
        readonly List<Guid> _replace;       // prior piece ids to delete on Bake (re-edit an existing stair)
        /// <summary>
        /// Set only by the Bake button. OnClosed adds geometry only when it is true, so Cancel or
        /// closing the window discards the preview.
        /// </summary>
        bool _kept;
        /// <summary>
        /// Starts true so the constructor can load values without each change starting a preview.
        /// It is cleared just before the first Refresh and set again around bulk loads such as unit
        /// switches and Reset.
        /// </summary>
        bool _suspend = true;
        /// <summary>
        /// True while the user is typing into a number field. It makes ValueChanged skip Refresh
        /// until Enter or LostFocus commits the value.
        /// </summary>
        bool _editing;
        /// <summary>
        /// Stays at the previous unit during a unit switch until the old values are saved, so they
        /// go into the slot of the unit they were typed in.
        /// </summary>
        int _curUnit;                       // settings slot of the unit currently shown

        readonly ZNumberField _height;
        readonly ZNumberField _target;
        readonly ZNumberField _going;       // Fixed: editable shared Going; Follow: read-only derived value
        readonly ZNumberField _width;
        readonly ZNumberField _treadThk;
        readonly ZNumberField _riserThk;
        readonly ZNumberField _nosing;
        readonly ZNumberField _slabThk;     // Monolithic construction: waist-slab thickness
        readonly ZNumberField _rampThk;     // Ramp construction: slab + landing thickness
        readonly ZNumberField _strThick, _strDepth;
        readonly ZNumberField _railInset;   // Railing: guide inset from each stair edge

        StackLayout _dimStack;              // the DIMENSIONS sections, rebuilt by UpdateConstructionVisibility
        Panel _heightBox;                   // holds EITHER the single Height or the multi-story schedule
        Control _rowRiser, _rowGoing, _rowWidth;
        Control _rowTreadThk, _rowRiserThk, _rowNosing, _rowSlabThk, _rowRampThk;
        Control _rowStrThick, _rowStrDepth, _rowRailInset;
        Control _landingPickRow;            // "Pick | Unpick" — the LANDING section's pick buttons
        Control _customLandHRow;            // the LANDING section's "At Height" custom-landing row
        Control _evenRow;                   // the LANDING section's "Even" landing-split toggle row
        /// <summary>
        /// Remembers which sections are collapsed. UpdateConstructionVisibility creates new caption
        /// rows on every call, and each row's callback writes its state back here so a rebuild
        /// keeps it.
        /// </summary>
        bool _landingOpen = true, _stringerOpen = true, _railingOpen = true, _generalOpen = true;
        bool _riserOpen = true, _treadOpen = true;  // RISER/TREAD are stepped-construction sub-sections of DIMENSIONS

        /// <summary>
        /// _flip always mirrors _reverse. Its handler copies the check state into _reverse, and the
        /// constructor seeds it from the reverse argument.
        /// </summary>
        readonly ZCheckBox _even, _trueArc, _flip;
        readonly ZToggleSwitch _stringer;   // raking stringer planks on both sides; disabled for Ramp
        readonly ZToggleSwitch _railing;    // opt-in — inner + outer handrail guide curves
        readonly ZToggleSwitch _cornerLanding;   // opt-in — auto-generate flat landing plates at corners & cap-splits
        readonly ZCheckBox _cutBelowGround;      // boolean-cut undersides flush to the path curve's own level (default on)
        readonly ZSegment _storyMode;       // "Story": Single = one Height, Multi = per-storey schedule
        Control _singleHeightContent;       // the Single height row
        Control _multiSchedContent;         // Typical/Ground/Basement schedule rows (x3)

        /// <summary>
        /// FFH fields accept 0 and counts are read as int. A zero FFH or a zero count drops that
        /// level in ScheduleLevels.
        /// </summary>
        readonly ZNumberField _typFfh, _typCount, _grdFfh, _grdCount, _bsmFfh, _bsmCount; // Multiple-story schedule

        /// <summary>
        /// Segment indices are cast straight to enums or modes: construction 0/1/2 becomes
        /// StairConstruction, align 0/1/2 becomes StairAlign, rise mode 0 is Level and 1 is Follow,
        /// unit 0 is mm and 1 is inch.
        /// </summary>
        readonly ZSegment _construction;    // Plank | Monolithic | Ramp
        readonly ZSegment _align;           // Left | Center | Right (Center = curve is the centerline)
        readonly ZSegment _riseMode;        // Fixed Going | Fit Curve
        readonly ZSegment _unit;            // mm | inch
        readonly ZButton _pickBtn;          // "Pick": force selected curve segments as landings
        readonly ZButton _unpickBtn;        // "Unpick": remove landings from selected segments
        /// <summary>
        /// Segment indices follow the order of _curve.DuplicateSegments(). PickLandings leaves them
        /// sorted ascending, and a curve replacement drops any that are out of range.
        /// </summary>
        readonly List<int> _landings;       // curve-polyline segment indices forced/confirmed as landings
        bool _picking;                      // re-entrancy guard for the pick sub-loop
        readonly TextBox _customLandH;      // "At Height": comma-separated cumulative rises, e.g. "1200, 2800"
        readonly Button _btnReset, _btnApply, _btnCancel;

        /// <summary>
        /// Same width as LabelW, so short-label rows line up with the NumberFieldRow rows.
        /// </summary>
        const int ShortLabelW = 90;

        /// <summary>
        /// Merges bursts of Refresh calls, such as slider drags, into a single RecomputePreview
        /// run.
        /// </summary>
        readonly ZDebouncer _debouncer;

        /// <summary>
        /// The preset and presetExtra pair seeds an edit of an existing stair. existingId keeps
        /// that stair's UUID, and replace lists the earlier pieces that a bake deletes.
        /// </summary>
        public ZStairByCrvDialog(RhinoDoc doc, Curve curve, Guid curveId, bool reverse = false,
                                 ZStairParams preset = null, ZStairByCrvExtra presetExtra = null,
                                 Guid? existingId = null, List<Guid> replace = null)
        {
            _doc = doc; _curve = curve; _curveId = curveId; _reverse = reverse;
            // Re-editing keeps the stored id so the new pieces carry the same link key as their
            // siblings. A new stair gets a fresh Guid.
            _id = existingId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            Title = existingId.HasValue ? "Edit Stair By Curves" : "Create Stair By Curves";
            _conduit = new ZStairConduit { Title = Title };
            // ZDialog.MakeFixed is applied before any content is built.
            ZDialog.MakeFixed(this);

            // These visual ranges are only starting values. UpdateVisualRanges overwrites
            // VisualMin and VisualMax for all fifteen length fields from the inch basis arrays
            // once the values are loaded.
            _height = new ZNumberField { MinValue = .1, MaxValue = 1000000, VisualMin = 120, VisualMax = 240, DecimalPlaces = 0, Increment = 1 };
            // The Num helper sets min, max, decimals and VisualMax. VisualMin and Increment are
            // set after it on the same line.
            _target = Num(.1, 100000, 2, 9); _target.VisualMin = 2; _target.Increment = .5;
            // VisualMax only scopes the slider travel; typing above it still works, not clamped
            _going = new ZNumberField { MinValue = .1, MaxValue = 100000, VisualMin = 0.01, VisualMax = 36, DecimalPlaces = 2, Increment = .5, Width = CtrlW }; // 0.01 = effectively no floor
            _width = Num(.1, 100000, 1, 96); _width.VisualMin = 30; _width.Increment = 1;
            _treadThk = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = .5, VisualMax = 2, DecimalPlaces = 2, Increment = .5, Width = CtrlW };
            _riserThk = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 4, DecimalPlaces = 2, Increment = .5, Width = CtrlW };
            _nosing = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 4, DecimalPlaces = 2, Increment = .5, Width = CtrlW };
            _slabThk = new ZNumberField { MinValue = .1, MaxValue = 100000, VisualMin = 0, VisualMax = 36, DecimalPlaces = 2, Width = CtrlW };
            _rampThk = new ZNumberField { MinValue = .1, MaxValue = 100000, VisualMin = 0, VisualMax = 36, DecimalPlaces = 2, Width = CtrlW };
            _strThick = new ZNumberField { MinValue = .1, MaxValue = 100000, VisualMin = .01, VisualMax = 4, DecimalPlaces = 2, Increment = .5, Width = CtrlW };
            _strDepth = Num(.1, 100000, 2, 24); _strDepth.VisualMin = 9; _strDepth.Increment = .5;
            _railInset = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 12, DecimalPlaces = 2, Increment = .5, Width = CtrlW };

            _even = new ZCheckBox { Text = "Even Tread Split", ToolTip = "Even Landing: balance tread counts across\nsub-flights of a leg split by code landings\n(else fill each flight to the code cap)." };
            _trueArc = new ZCheckBox { Text = "Retain Path Curvature", ToolTip = "Curved tread/riser/landing edges that follow\nthe arc (else lighter faceted fan)." };
            _flip = new ZCheckBox { Text = "Reverse Path Direction", ToolTip = "Reverse the direction the stair runs along\nthe input curve (swap start/end)." };
            _stringer = new ZToggleSwitch { ToolTip = "Add a closed raking plank on both sides of\nevery flight (Plank mode only), folded flat\nalong landings." };
            _railing = new ZToggleSwitch { ToolTip = "Railing Profile: output an inner + outer\nhandrail profile guide curve (continuous\npolyline per side). Rides the stringer centre\nwhen stringers are on, else the walking\nsurface inset from each edge." };
            // Checked = true is only the initial state. LoadGlobal or ApplyParams sets the real
            // value before the form is shown.
            _cornerLanding = new ZToggleSwitch { Checked = true, ToolTip = "Auto-generate flat landing plates: at each\ndirection-change corner, and wherever the\ncode's max-consecutive-risers cap would\notherwise split a flight.\nUnchecked: no landings anywhere - flights run\nstraight through corners and ignore the\nriser cap; every other control in this\nsection is disabled." };
            _cutBelowGround = new ZCheckBox
            {
                Text = "Trim Underground Geo", Checked = true,
                ToolTip = "Boolean off anything (stringer/mono/ramp\nunderside) that dips below the input curve's\nown level, so the stair sits flush on the\nground.\nUnchecked: keep the full geometry as\ncomputed, even where it extends below that\nlevel.",
            };
            _storyMode = new ZSegment("Single", "Multiple") { Width = DimW };

            // Schedule FFH fields allow 0, unlike the single Height (minimum .1), because 0 is how
            // a storey level is turned off.
            _typFfh = new ZNumberField { MinValue = 0, MaxValue = 1000000, VisualMin = 120, VisualMax = 240, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            _typCount = Count();
            _grdFfh = new ZNumberField { MinValue = 0, MaxValue = 1000000, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            _grdCount = Count();
            _bsmFfh = new ZNumberField { MinValue = 0, MaxValue = 1000000, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            _bsmCount = Count();

            _construction = new ZSegment("Plank", "Monolithic", "Ramp") { Width = DimW };
            _align = new ZSegment("Left", "Center", "Right") { Width = DimW };
            _riseMode = new ZSegment("Fixed Going", "Fit Curve") { Width = DimW };
            _unit = new ZSegment("mm", "inch") { Width = DimW };

            _pickBtn = new ZButton { Text = "Pick", PillStyle = true };
            _unpickBtn = new ZButton { Text = "Unpick", PillStyle = true };
            _landings = new List<int>();
            _customLandH = ZDialog.ExampleBox("e.g. 1200, 2800", DimW);
            _btnReset = ZDialog.Btn("Reset");
            _btnApply = ZDialog.Btn("Bake");
            _btnCancel = ZDialog.Btn("Cancel");
            // The preview path is bound once here. Every later Refresh only triggers this
            // debouncer.
            _debouncer = new ZDebouncer(0.12);
            _debouncer.Bind(RecomputePreview);

            // The starting display unit comes from the document. For a preset it decides which
            // unit FromModel converts into in ApplyParams.
            _curUnit = ZDialog.DefaultUnitIndex(doc);
            _unit.SelectedIndex = _curUnit;
            // For a preset, the stored model-unit params are converted into the current display
            // unit. Otherwise saved settings are used, falling back to the Defaults row for this
            // unit.
            if (preset != null)
            {
                // Edit an existing stair: seed every control from its stored params.
                ApplyParams(preset, presetExtra ?? new ZStairByCrvExtra());
            }
            else
            {
                // Globals load before lengths. Neither can start a preview because _suspend is
                // still true.
                LoadGlobal();
                LoadLengths(_curUnit);
            }
            // Runs after the values are loaded. It can raise a field's MaxValue so the new slider
            // range stays within the field's limit.
            UpdateVisualRanges();
            // _suspend is still true, so the flip handler returns at once and leaves _reverse as
            // passed in. ApplyParams does not set the direction, so re-edits rely on the reverse
            // argument.
            _flip.Checked = _reverse;

            // Must run before Wire and UpdateConstructionVisibility, which use _dimStack,
            // _heightBox and the row controls created in BuildContent.
            BuildContent();
            ZDialog.SetExampleText(_customLandH, _curUnit == 0 ? "e.g. 1200, 2800" : "e.g. 48, 110");
            Wire();
            UpdateConstructionVisibility();
            UpdateStoryMode();
            UpdateLandingButton();

            // The viewport shows the path as a polyline in the curve's own display color, under
            // the preview geometry.
            _conduit.Baseline = CurveToPolyline(_curve);
            _conduit.BaselineColor = CurveColor();
            _conduit.SetActive(true);
            // Previews are allowed from here on. The Refresh on the next line starts the first one
            // through the debouncer.
            _suspend = false;
            Refresh();

            // Live updates for this stair's path curve while the dialog is open: a replaced curve
            // is adopted; a deleted one clears the preview unless it is back in the document by then.
            if (_curveId != Guid.Empty)
            {
                // Static document events. Both OnClosed and the duplicate-instance branch of
                // ShowCentered detach them so a closed form no longer receives them.
                RhinoDoc.ReplaceRhinoObject += OnCurveReplaced;
                RhinoDoc.DeleteRhinoObject += OnCurveDeleted;
            }
        }

        /// <summary>
        /// Adopts a replacement of the watched curve. Edits to other objects are ignored by the id
        /// check.
        /// </summary>
        void OnCurveReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e.ObjectId != _curveId) { return; }
            Curve newCurve = e.NewRhinoObject?.Geometry as Curve;
            // An unusable replacement leaves the previous curve and preview as they were.
            if (newCurve == null || !newCurve.IsValid) { return; }
            // The form keeps its own duplicate rather than the document object's geometry.
            _curve = newCurve.DuplicateCurve();
            _conduit.Baseline = CurveToPolyline(_curve);
            _conduit.BaselineColor = CurveColor();

            // Drop any stale forced-landing indices against the new segmentation.
            int segCount = SegCount();
            _landings.RemoveAll(i => i < 0 || i >= segCount);
            // The button state and preview refresh are deferred to the Eto application queue
            // instead of running inside the document event.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                UpdateLandingButton();
                Refresh();
            });
        }

        /// <summary>
        /// Clears the preview when the watched curve is deleted, but only if the curve is still
        /// missing when the queued action runs.
        /// </summary>
        void OnCurveDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (e.ObjectId != _curveId) { return; }
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // A Replace or an undo can put the same id back before the queued action runs. In
                // that case the preview is left alone.
                if (_doc.Objects.Find(_curveId) != null) { return; }
                _conduit.Breps = new List<Brep>();
                _conduit.Stringers = new List<Brep>();
                _conduit.Rails = new List<Curve>();
                _conduit.Warns = new List<ZWarning> { "Path curve deleted - undo, or re-run zStairByCrv." };
                _doc.Views.Redraw();
            });
        }

        // The source curve's own display color (orange when it has no document object).
        Color CurveColor()
        {
            // With no document object, Find is skipped and the fixed orange is used.
            var obj = _curveId != Guid.Empty ? _doc.Objects.Find(_curveId) : null;
            if (obj == null) { return Color.Orange; }
            // DrawColor resolves the object's color source, such as by layer, into an actual
            // color.
            return obj.Attributes.DrawColor(_doc);
        }

        Rhino.Geometry.Polyline CurveToPolyline(Curve c)
        {
            // Turns the curve into a polyline at the document tolerance with a 0.02 maximum angle.
            // TryGetPolyline needs the PolylineCurve to be a single polyline.
            var pl = c.ToPolyline(0, 0, 0.02, 0, 0, _doc.ModelAbsoluteTolerance, 0, 0, true);
            if (pl != null && pl.TryGetPolyline(out Rhino.Geometry.Polyline poly)) return poly;
            // If the conversion fails, a two-point start-to-end line is shown as the baseline
            // instead.
            return new Rhino.Geometry.Polyline(new[] { c.PointAtStart, c.PointAtEnd });
        }

        /// <summary>
        /// VisualMin and Increment keep the ZNumberField defaults, so callers set them after this
        /// helper if they need them.
        /// </summary>
        static ZNumberField Num(double min, double max, int dec, double visualMax)
            => new ZNumberField { MinValue = min, MaxValue = max, VisualMax = visualMax, DecimalPlaces = dec, Width = CtrlW };

        // Short counter field for the schedule rows.
        static ZNumberField Count()
            => new ZNumberField { MinValue = 0, MaxValue = 200, VisualMax = 10, DecimalPlaces = 0, Width = 36 };

        // Short-label two-button row (Pick | Unpick), same layout as a ZNumberField/Segment row.
        static Control ShortButtonPairRow(string label, Button left, Button right, string tip = null)
        {
            var l = new Label { Text = label, Width = ShortLabelW, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) { l.ToolTip = tip; left.ToolTip = tip; right.ToolTip = tip; }
            // With DimW = 230, each button gets (230 - 2) / 2 = 114px, which fills the row with
            // the 2px spacing.
            int half = (DimW - 2) / 2; // left-aligned: each button gets an equal half, 2px between them
            var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 2, Width = DimW, Items = { new Panel { Width = half, Content = left }, new Panel { Width = half, Content = right } } };
            return new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center, Items = { l, buttons } };
        }

        // Builds the fixed parts: the LAYOUT rows, every row control, and the two framed sections.
        // DIMENSIONS' content is filled by UpdateConstructionVisibility.
        void BuildContent()
        {
            // Each segment row gets a short label, a tooltip and one help line per segment option,
            // in option order.
            var unitRow = ZDialog.ShortSegmentRow(ShortLabelW, "Format", _unit,
                "Display unit for all length inputs;\nconverted to the model's units on use.",
                new[] { "mm: metric.", "inch: imperial." });
            var storyRow = ZDialog.ShortSegmentRow(ShortLabelW, "Story", _storyMode,
                "How many floors this stair covers.",
                new[] { "Single story: one stair (use Height).", "Multiple story: build the same input-curve\nstair once per storey (each with its own\nheight from the schedule), stacked in Z." });
            var typeRow = ZDialog.ShortSegmentRow(ShortLabelW, "Type", _construction,
                "How the stair is built.",
                new[] { "Plank: separate tread/riser/nosing boards.", "Monolithic: one solid concrete pour (inclined\nwaist slab + solid steps, no nosing).", "Ramp: one smooth continuous inclined\nslab, no discrete steps (Stringer\nunavailable)." });
            var alignRow = ZDialog.ShortSegmentRow(ShortLabelW, "Align", _align,
                "Which side of the input curve the stair\nsits on.",
                new[] { "Left: the curve is an edge and the stair\nsits on the left of the travel direction\n(from the start point up).", "Center (default): curve is the centerline.", "Right: the curve is an edge and the stair\nsits on the right of the travel direction\n(from the start point up)." });
            var riseRow = ZDialog.ShortSegmentRow(ShortLabelW, "Rise Mode", _riseMode,
                "How the path and Going reconcile.",
                new[] { "Fixed Going (default): Going is fixed; the\npath is only a trend - it stops early if\nlonger than needed, or extends straight\npast its end if too short.", "Fit Curve: the path is followed exactly;\nGoing becomes a read-only derived value\n(path length / step count)." });
            // The three layout checkboxes sit in a two-column grid 328px wide. _even is not here;
            // it lives in the LANDING section.
            var checkRow = ZDialog.CheckGrid2(328,
                _flip, _trueArc, _cutBelowGround);

            var layoutStack = ZDialog.VStack(6, HorizontalAlignment.Left,
                unitRow, alignRow, riseRow, storyRow, typeRow, checkRow);
            layoutStack.Padding = new Padding(10);

            // Landing rows; placed into their section by UpdateConstructionVisibility().
            _pickBtn.ToolTip = "Pick: click curve segments to force flat\nlandings.\nUnpick: click to remove them.";
            _unpickBtn.ToolTip = "Pick: click curve segments to force flat\nlandings.\nUnpick: click to remove them.";
            _landingPickRow = ShortButtonPairRow("Pick", _pickBtn, _unpickBtn,
                "Pick: click curve segments to force flat\nlandings.\nUnpick: click to remove them.");
            _customLandHRow = ZDialog.CustomRow("At Height", _customLandH,
                "Force a mid-flight landing at this cumulative\nrise above the stair's base. Comma-separated\nfor more than one, e.g. \"1200, 2800\". Must\nland inside a single flight, not a corner or\nan existing landing - the code's own\nmax-riser-run landings still apply elsewhere.");
            // A plain wrapper, so the LANDING section can enable or disable the checkbox as one
            // row like the others.
            _evenRow = new StackLayout { Items = { _even } }; // already has its own label text built-in

            // FFH only exists under Multiple (held in _heightBox, like the Single+Multiple dual layout).
            var singleHeightLabel = new Label
            {
                Text = "Height",
                Width = 90, Height = 18, VerticalAlignment = VerticalAlignment.Center,
            };
            // The label sits outside the field and is linked through ExternalLabel, so the Single
            // row lines up with the other rows while the field keeps its own label text.
            _height.LabelOutside = true;
            _height.Label = "Height";
            _height.ExternalLabel = singleHeightLabel;
            _height.ToolTip = "Floor-to-floor height H (the stair rises\nthis much over the whole path).";
            _singleHeightContent = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8, Padding = Padding.Empty,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { singleHeightLabel, new StackLayoutItem(_height, true) }
            };
            _typFfh.Width = _grdFfh.Width = _bsmFfh.Width = FfhW; // cap inside the containing panel (Single's CtrlW was over-wide)
            // Datasheet-style: column headings on their own row, then one FFH|Count row per level.
            _multiSchedContent = new StackLayout
            {
                Spacing = 2, Padding = Padding.Empty,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayout // header row
                    {
                        // The blank first label is ShortLabelW wide, so the FFH and Count headings
                        // sit above their columns in the LevelRow rows below.
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items =
                        {
                            new Label { Width = ShortLabelW},
                            new Label { Text = "FFH", Width = FfhW, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor },
                            new Label { Text = "Count", Width = 36, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor },
                        }
                    },
                    ZDialog.VStack(6, HorizontalAlignment.Left,
                        ZDialog.LevelRow(ShortLabelW, "Typical", _typFfh, _typCount,
                            "Typical upper storeys (stacked highest)."),
                        ZDialog.LevelRow(ShortLabelW, "Ground", _grdFfh, _grdCount,
                            "Ground storey (z = 0 at its floor = the\ninput curve's level)."),
                        ZDialog.LevelRow(ShortLabelW, "Basement", _bsmFfh, _bsmCount,
                            "Below-grade storeys (fall below the input\ncurve's level).")),
                }
            };

            // Starts in Single layout. UpdateStoryMode swaps this panel's content between the
            // single Height row and the schedule.
            _heightBox = new Panel { Content = _singleHeightContent };

            // All twelve main length fields are widened to DimW here. The three FFH fields are not
            // in this list, so they keep the FfhW set above.
            var dimControls = new[] { _height, _target, _going, _width,
                                     _treadThk, _riserThk, _nosing, _slabThk, _strThick, _strDepth, _rampThk, _railInset };
            foreach (var n in dimControls) n.Width = DimW;

            // Empty here. UpdateConstructionVisibility clears and refills it with the collapsible
            // sections for the active construction type.
            _dimStack = new StackLayout { Padding = new Padding(10), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };

            // The row controls are created once and reused. UpdateConstructionVisibility only
            // decides which of them go into _dimStack on each rebuild.
            _rowRiser = ZDialog.NumberFieldRow("Riser", _target, "Target riser height; N = round(totalRise /\ntarget), then R = totalRise / N (equal\nrisers).");
            _rowGoing = ZDialog.NumberFieldRow("Going", _going, "Fixed tread depth (going), measured as\nhorizontal distance along the path. The path\nis only a trend: it stops early if longer than\nneeded, or extends straight past its end (same\ndirection as its last tangent) if too short.");
            _rowWidth = ZDialog.NumberFieldRow("Width", _width, "Stair width W, constant along the path.");
            _rowTreadThk = ZDialog.NumberFieldRow("Tread T", _treadThk, "Tread board thickness.");
            _rowRiserThk = ZDialog.NumberFieldRow("Riser T", _riserThk, "Riser board thickness.");
            _rowNosing = ZDialog.NumberFieldRow("Nosing", _nosing, "Tread front overhang past the riser face.");
            _rowSlabThk = ZDialog.NumberFieldRow("Slab T", _slabThk, "Monolithic waist-slab thickness (vertical),\nmeasured down from the nosing line. Also\nthe concrete landing thickness.");
            _rowRampThk = ZDialog.NumberFieldRow("Ramp T", _rampThk, "Ramp slab thickness (vertical), also the ramp\nlanding thickness. Independent of the\nMonolithic Slab T.");
            _rowStrThick = ZDialog.NumberFieldRow("Stringer T", _strThick, "Stringer plank thickness (perpendicular to\nthe stair side).");
            _rowStrDepth = ZDialog.NumberFieldRow("Stringer D", _strDepth, "Stringer structural depth below the nosing\nline (in Monolithic, capped so it never dips\nbelow the waist soffit).");
            _rowRailInset = ZDialog.NumberFieldRow("Rail Inset", _railInset, "Handrail guide inward offset from each stair\nedge (only when there is no stringer to ride).");

            // Both framed sections share one width so their frames line up.
            int boxW = 348;
            // The null entry takes up any spare height, so the two group boxes stay at the top.
            var content = new DynamicLayout { Spacing = new Size(0, 8) };
            content.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = layoutStack, Width = boxW } });
            content.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = _dimStack, Width = boxW } });
            content.Add(null); // slack absorber: keeps the sections top-anchored
            var pageStack = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
            pageStack.Add(content);
            // Reset is on the left of the button row, and Bake and Cancel are on the right.
            pageStack.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));
            Content = pageStack;
        }

        /// <summary>
        /// Attaches every handler. Most of them return early or do nothing while _suspend is set,
        /// so bulk loads can set controls without starting previews.
        /// </summary>
        void Wire()
        {
            // Enter commits the typed value right away (handled, so it doesn't reach the dialog's buttons).
            // LostFocus: tabbing away without Enter still counts as a commit.
            ZNumberField[] entryFields = { _height, _target, _going, _width, _treadThk, _riserThk, _nosing,
                                           _slabThk, _rampThk, _strThick, _strDepth, _railInset, _typFfh, _grdFfh, _bsmFfh };
            foreach (var n in entryFields)
            {
                // Enter commits and marks the key handled. Any other key marks the field as being
                // edited, which stops the per-keystroke ValueChanged refresh below.
                n.KeyDown += (_, e) => { if (e.Key == Keys.Enter) { _editing = false; e.Handled = true; Refresh(); } else { _editing = true; } };
                // Tabbing away counts as a commit only if typing happened. A plain focus change
                // without edits does not start a preview.
                n.LostFocus += (_, _) => { if (_editing) { _editing = false; Refresh(); } };
                // Live while dragging the slider / spinning; the focus-edit path above stays un-debounced.
                n.ValueChanged += (_, _) => { if (!_editing) Refresh(); };
            }
            // Checks _suspend so that the constructor's _flip.Checked = _reverse assignment does
            // not write the value straight back.
            _flip.CheckedChanged += (_, _) => { if (_suspend) { return; } _reverse = _flip.Checked == true; Refresh(); };
            _even.CheckedChanged += (_, _) => Refresh();
            _trueArc.CheckedChanged += (_, _) => Refresh();
            // The button state is updated even during bulk loads. Only the Refresh on the same
            // line is stopped by _suspend.
            _cornerLanding.CheckedChanged += (_, _) => { UpdateLandingButton(); Refresh(); };
            _customLandH.TextChanged += (_, _) => { if (!_suspend) Refresh(); };
            _cutBelowGround.CheckedChanged += (_, _) => Refresh();
            // Stringer, railing, story and construction changes change which rows DIMENSIONS
            // shows, so the section stack is rebuilt before the preview.
            _stringer.CheckedChanged += (_, _) => { if (_suspend) { return; } UpdateConstructionVisibility(); Refresh(); };
            _railing.CheckedChanged += (_, _) => { if (_suspend) { return; } UpdateConstructionVisibility(); Refresh(); };
            _storyMode.SelectedIndexChanged += (_, _) => { if (_suspend) { return; } UpdateStoryMode(); Refresh(); };
            // Count fields are not in the Enter/LostFocus set above, so they refresh on every
            // value change unless a bulk load is running.
            foreach (var n in new[] { _typCount, _grdCount, _bsmCount })
                n.ValueChanged += (_, _) => { if (!_suspend) Refresh(); };
            _construction.SelectedIndexChanged += (_, _) => { if (_suspend) { return; } UpdateConstructionVisibility(); Refresh(); };
            _align.SelectedIndexChanged += (_, _) => { if (!_suspend) Refresh(); };
            // Fixed Going holds Going constant (default 11in); Fit Curve derives it from the path —
            // switching back to Fixed resets it to the default.
            _riseMode.SelectedIndexChanged += (_, _) => { if (_suspend) { return; } if (_riseMode.SelectedIndex == 0) { _going.Value = ZDialog.FromInch(11, _unit.SelectedIndex == 0); } UpdateConstructionVisibility(); Refresh(); };
            // Values are not converted when the unit changes. Each unit has its own saved slot, so
            // switching saves the old slot and loads the new one. Only the custom landing heights
            // are converted.
            _unit.SelectedIndexChanged += (_, _) =>
            {
                // Selecting the unit already shown only starts a preview.
                if (_unit.SelectedIndex == _curUnit) { Refresh(); return; }
                // The switch writes the old unit's lengths to settings at once, even if the form
                // is later cancelled.
                SaveLengths(_curUnit);
                var oldUnitSys = _curUnit == 0 ? Rhino.UnitSystem.Millimeters : Rhino.UnitSystem.Inches;
                // _unit already shows the new unit, so ParseCustomLandingHeights applies
                // new-unit-to-model, and this factor applies old-unit-to-new-unit. For example,
                // going from mm to inch in a mm model: "1200" becomes 1200 × 25.4 = 30480, then ×
                // 1/25.4 = 1200 model mm.
                var oldCustoms = ParseCustomLandingHeights().Select(h => h * RhinoMath.UnitScale(oldUnitSys, DisplayUnit)).ToList(); // in model units, read in the OLD display unit
                _curUnit = _unit.SelectedIndex;
                _suspend = true;
                // Loads the new unit's own saved or default lengths. Nothing is carried over from
                // the values just shown.
                LoadLengths(_curUnit);
                UpdateVisualRanges();
                ZDialog.SetExampleText(_customLandH, _curUnit == 0 ? "e.g. 1200, 2800" : "e.g. 48, 110");
                // Writes the model heights back out in the new unit. In the example, 1200 mm
                // appears as "47.2" inches.
                SetCustomLandingHeightsText(oldCustoms); // re-express in the NEW unit
                _suspend = false;
                Refresh();
            };
            _pickBtn.Click += (_, _) => { if (!_suspend) { PickLandings(add: true); } };
            _unpickBtn.Click += (_, _) => { if (!_suspend) { PickLandings(add: false); } };
            // Puts every control back to its defaults for the document's default unit. Forced
            // landings and custom heights are cleared through LoadGlobal(defaultsOnly: true), and
            // nothing is read from settings.
            _btnReset.Click += (_, _) =>
            {
                _suspend = true;
                _curUnit = ZDialog.DefaultUnitIndex(_doc);
                _unit.SelectedIndex = _curUnit;
                LoadGlobal(defaultsOnly: true);
                LoadLengths(_curUnit, defaultsOnly: true);
                UpdateVisualRanges();
                // _suspend is cleared before the rebuild calls, so the Refresh at the end starts
                // exactly one preview with the reset values.
                _suspend = false;
                UpdateConstructionVisibility();
                UpdateStoryMode();
                UpdateLandingButton();
                Refresh();
            };
            // Ignored while the form is hidden, which PickLandings does while the user picks in
            // the viewport. Bake saves the settings and closes the form, and OnClosed then adds
            // the geometry because _kept is set.
            _btnApply.Click += (_, _) => { if (!Visible) { return; } _kept = true; SaveSettings(); Close(); };
            // Closes with _kept false, so OnClosed only cleans up and adds nothing.
            _btnCancel.Click += (_, _) => Close();
        }

        // What the UI's current unit selector means, independent of the model's own unit.
        Rhino.UnitSystem DisplayUnit => _unit.SelectedIndex == 0 ? Rhino.UnitSystem.Millimeters : Rhino.UnitSystem.Inches;

        // The UI's display unit and the model's unit can differ; these convert only when
        // they actually do, so the common same-unit case passes values through unchanged.
        double ToModel(double v)
            => DisplayUnit != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem) : v;

        /// <summary>
        /// Model units back to display units, for example a model value of 25.4 mm shows as 1 when
        /// inches are selected.
        /// </summary>
        double FromModel(double v)
            => DisplayUnit != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit) : v;

        /// <summary>
        /// Takes a snapshot of the controls in model units. The code standard is fixed to IBC with
        /// enforcement on, Mirror is always false, and indices are clamped before they are cast to
        /// enums.
        /// </summary>
        ZStairParams CurrentParams() => new ZStairParams
        {
            Height = ToModel(_height.Value), TargetRiser = ToModel(_target.Value), Going = ToModel(_going.Value), Width = ToModel(_width.Value),
            TreadThick = ToModel(_treadThk.Value), RiserThick = ToModel(_riserThk.Value), Nosing = ToModel(_nosing.Value),
            Align = (StairAlign)Math.Clamp(_align.SelectedIndex, 0, 2), Mirror = false,
            Code = StairCodeStd.IBC, Enforce = true,
            EvenLandings = _even.Checked == true,
            Construction = (StairConstruction)Math.Clamp(_construction.SelectedIndex, 0, 2),
            SlabThickness = ToModel(_slabThk.Value),
            Stringer = _stringer.Checked == true && _construction.SelectedIndex != 2, // Ramp has no stringer; the
            // checkbox state itself is kept for Plank/Monolithic
            StringerThick = ToModel(_strThick.Value), StringerDepth = ToModel(_strDepth.Value),
            Levels = ScheduleLevels(out int bsm), Basements = bsm,
            CutBelowGround = _cutBelowGround.Checked == true,
        };

        /// <summary>
        /// Returns the Multiple-mode schedule in Basement, Ground, Typical order and sets bsm to
        /// the basement count. Single mode returns an empty list and 0. For example, Basement count
        /// 0, Ground 4000×1 and Typical 3000×3 give two levels and bsm = 0.
        /// </summary>
        List<StoreyLevel> ScheduleLevels(out int bsm)
        {
            var lv = new List<StoreyLevel>();
            bsm = 0;
            if (_storyMode.SelectedIndex != 1) return lv; // Single: Height drives it all
            int nBsm = (int)_bsmCount.Value, nGrd = (int)_grdCount.Value, nTyp = (int)_typCount.Value;
            // A level is included only when both its FFH and its count are positive. Only an
            // included basement level sets bsm.
            if (_bsmFfh.Value > 0 && nBsm > 0) { lv.Add(new StoreyLevel("Basement", ToModel(_bsmFfh.Value), nBsm)); bsm = nBsm; }
            if (_grdFfh.Value > 0 && nGrd > 0) lv.Add(new StoreyLevel("Ground", ToModel(_grdFfh.Value), nGrd));
            if (_typFfh.Value > 0 && nTyp > 0) lv.Add(new StoreyLevel("Typical", ToModel(_typFfh.Value), nTyp));
            return lv;
        }

        /// <summary>
        /// Holds the curve-specific settings. CornerAngleDeg is always 1.0, and LandingSegments is
        /// a new list, so later changes to _landings do not reach a built extra.
        /// </summary>
        ZStairByCrvExtra CurrentExtra() => new ZStairByCrvExtra
        {
            Mode = _riseMode.SelectedIndex == 1 ? StairCrvMode.Follow : StairCrvMode.Level,
            Reverse = _reverse,
            CornerAngleDeg = 1.0, // fixed default — not exposed as a control
            CornerLanding = _cornerLanding.Checked == true,
            TrueArc = _trueArc.Checked == true,
            RampThick = ToModel(_rampThk.Value),
            Railing = _railing.Checked == true,
            RailInset = ToModel(_railInset.Value),
            LandingSegments = new List<int>(_landings),
            CustomLandingHeights = ParseCustomLandingHeights(),
        };

        // Comma-separated list of cumulative rises (display units -> model units).
        List<double> ParseCustomLandingHeights()
        {
            // Each comma-separated part is trimmed and parsed with the invariant culture, so the
            // decimal mark is "." and parts that do not parse are dropped. For example, "1200, x,
            // 2800" gives two heights, and an empty box gives an empty list.
            var heights = new List<double>();
            string s = ZDialog.ExampleValue(_customLandH);
            foreach (string part in s.Split(','))
            {
                if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                { heights.Add(ToModel(v)); }
            }
            return heights;
        }

        // Seeds every control from a stored stair (re-edit).
        void ApplyParams(ZStairParams p, ZStairByCrvExtra x)
        {
            // Each stored model value is converted with FromModel into whatever unit _unit shows
            // at this moment. The constructor sets that unit just before calling this method.
            _height.Value = FromModel(p.Height);
            _target.Value = FromModel(p.TargetRiser);
            _going.Value = FromModel(p.Going);
            _width.Value = FromModel(p.Width);
            _treadThk.Value = FromModel(p.TreadThick);
            _riserThk.Value = FromModel(p.RiserThick);
            _nosing.Value = FromModel(p.Nosing);
            _slabThk.Value = FromModel(p.SlabThickness);
            _rampThk.Value = FromModel(x.RampThick);
            _strThick.Value = FromModel(p.StringerThick);
            _strDepth.Value = FromModel(p.StringerDepth);
            _railInset.Value = FromModel(x.RailInset);
            _railing.Checked = x.Railing;
            _stringer.Checked = p.Stringer;
            _construction.SelectedIndex = (int)p.Construction;
            _align.SelectedIndex = Math.Clamp((int)p.Align, 0, 2);
            _riseMode.SelectedIndex = x.Mode == StairCrvMode.Follow ? 1 : 0;
            _even.Checked = p.EvenLandings;
            _trueArc.Checked = x.TrueArc;
            _cornerLanding.Checked = x.CornerLanding;
            _cutBelowGround.Checked = p.CutBelowGround;
            // A stair saved with any schedule levels reopens in Multiple mode, and one with none
            // reopens in Single mode.
            _storyMode.SelectedIndex = p.Levels.Count > 0 ? 1 : 0;
            ApplySchedule(p.Levels);
            _landings.Clear();
            // The saved indices are taken as they are. The curve's segment count is not checked
            // here.
            _landings.AddRange(x.LandingSegments);
            SetCustomLandingHeightsText(x.CustomLandingHeights);
        }

        // Writes model-unit heights into the box, expressed in the current display unit.
        void SetCustomLandingHeightsText(List<double> modelHeights)
        {
            // Heights are shown with at most one decimal and joined with ", ". An empty list
            // writes null to the box.
            ZDialog.SetExampleValue(_customLandH, modelHeights.Count == 0
                ? null
                : string.Join(", ", modelHeights.Select(h => FromModel(h).ToString("0.#", CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// If DuplicateSegments returns null, the count is 1, which keeps the Pick buttons
        /// disabled.
        /// </summary>
        int SegCount()
            => _curve.DuplicateSegments()?.Length ?? 1;

        void UpdateLandingButton()
        {
            // Pick needs corner landings on, no pick loop running, and at least two curve
            // segments. Unpick also needs at least one forced landing.
            bool en = _cornerLanding.Checked == true, on = !_picking && SegCount() > 1 && en;
            _pickBtn.Enabled = on;
            _unpickBtn.Enabled = on && _landings.Count > 0;
        }

        /// <summary>
        /// Returns the index of the segment with the smallest closest-point distance. It returns -1
        /// when the array is empty or no ClosestPoint call succeeds.
        /// </summary>
        static int NearestSeg(Curve[] segs, Point3d pt)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < segs.Length; i++)
            {
                if (segs[i].ClosestPoint(pt, out double t))
                {
                    double d = segs[i].PointAt(t).DistanceTo(pt);
                    if (d < bestD) { bestD = d; best = i; }
                }
            }
            return best;
        }

        // Sub-loop: click curve segments to add/remove them as forced landings (each click
        // snaps to the nearest segment), then Enter. The dialog is hidden while picking on the model.
        void PickLandings(bool add)
        {
            // Stops a second pick loop from starting while one is running.
            if (_picking) { return; }
            var segs = _curve.DuplicateSegments();
            if (segs == null || segs.Length < 2) { return; }

            _picking = true;
            UpdateLandingButton();
            // Works on a set, pruned to the current segment range, and writes it back to _landings
            // only when the loop ends.
            var sel = new HashSet<int>(_landings.Where(i => i >= 0 && i < segs.Length));
            // The form is hidden so clicks reach the viewport. The finally block always shows it
            // again.
            Visible = false;
            try
            {
                while (true)
                {
                    // A new GetPoint is made on each pass, so the prompt shows the current landing
                    // count.
                    var gp = new GetPoint();
                    gp.SetCommandPrompt($"Click a segment to {(add ? "make it a landing" : "remove the landing")} (Enter to finish). Landings: {sel.Count}");
                    // With AcceptNothing, pressing Enter returns without a point, and the loop
                    // below ends.
                    gp.AcceptNothing(true);
                    // While the mouse moves, selected segments are drawn gold at width 4, the
                    // others in the non-selected color at width 2, and the segment nearest the
                    // cursor in gold at width 4.
                    gp.DynamicDraw += (_, e) =>
                    {
                        for (int i = 0; i < segs.Length; i++)
                        { bool on = sel.Contains(i); e.Display.DrawCurve(segs[i], on ? Color.Gold : Color.FromArgb(150, 20, 200), on ? 4 : 2); }
                        int h = NearestSeg(segs, e.CurrentPoint);
                        if (h >= 0) { e.Display.DrawCurve(segs[h], Color.Gold, 4); }
                    };
                    // Any result other than a point ends the loop, including Enter and cancel. The
                    // selection made so far is still written back after the finally block.
                    if (gp.Get() != GetResult.Point) { break; }
                    int pick = NearestSeg(segs, gp.Point());
                    if (pick < 0) { continue; }
                    // Because sel is a HashSet, adding an existing landing or removing a missing
                    // one changes nothing.
                    if (add) { sel.Add(pick); }
                    else { sel.Remove(pick); }
                }
            }
            finally
            {
                _picking = false;
                Visible = true;
            }
            _landings.Clear();
            // Stored sorted ascending. The bake step remaps these indices when the path is
            // reversed.
            _landings.AddRange(sel.OrderBy(i => i));
            UpdateLandingButton();
            Refresh();
        }

        // Seeds the per-storey schedule from stored levels.
        void ApplySchedule(List<StoreyLevel> levels)
        {
            // Looks up levels by label, ignoring case.
            StoreyLevel Find(string lbl) => levels.FirstOrDefault(l => string.Equals(l.Label, lbl, StringComparison.OrdinalIgnoreCase));
            // A missing level keeps the field's current FFH but sets its count to 0, which turns
            // that row off in ScheduleLevels.
            void Seed(ZNumberField ffh, ZNumberField cnt, StoreyLevel lv) { ffh.Value = lv != null ? FromModel(lv.Height) : ffh.Value; cnt.Value = lv != null ? lv.Count : 0; }
            Seed(_bsmFfh, _bsmCount, Find("Basement"));
            Seed(_grdFfh, _grdCount, Find("Ground"));
            // If there is no "Typical" label, the first level that is neither Basement nor Ground
            // fills the Typical row.
            var typ = Find("Typical") ?? levels.FirstOrDefault(l => !string.Equals(l.Label, "Basement", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(l.Label, "Ground", StringComparison.OrdinalIgnoreCase));
            Seed(_typFfh, _typCount, typ);
        }

        void UpdateStoryMode()
        {
            bool multi = _storyMode.SelectedIndex == 1;
            // Only the content of _heightBox is swapped. Both layouts stay alive, so the values in
            // the hidden one are kept.
            _heightBox.Content = multi ? _multiSchedContent : _singleHeightContent;
        }

        /// <summary>
        /// Rebuilds all of DIMENSIONS from the current construction, stringer, railing and
        /// rise-mode states. The same row controls are placed into new section stacks each time,
        /// and the collapse flags restore each section's state.
        /// </summary>
        void UpdateConstructionVisibility()
        {
            int c = _construction.SelectedIndex;
            bool plank = c == 0, ramp = c == 2;
            // Stringer is off for Ramp only. CurrentParams also forces Stringer false for Ramp, so
            // the saved check state has no effect there.
            _stringer.Enabled = !ramp; // Plank and Monolithic both; not Ramp
            bool strOn = !ramp && _stringer.Checked == true;
            bool railOn = _railing.Checked == true;
            _going.Enabled = _riseMode.SelectedIndex == 0; // derived and read-only in Fit Curve
            // Earlier section stacks are dropped, and the reused rows are added again into the new
            // ones below.
            _dimStack.Items.Clear();
            // GENERAL: height, width and the active construction's slab thickness
            var genericRows = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left, Width = 328 };
            ZDialog.AddSpaced(genericRows, _heightBox);
            ZDialog.AddSpaced(genericRows, _rowWidth);
            // Index 1 is Monolithic, which shows Slab T. Ramp shows Ramp T instead, and Plank
            // shows neither.
            if (c == 1) ZDialog.AddSpaced(genericRows, _rowSlabThk);
            if (ramp) ZDialog.AddSpaced(genericRows, _rowRampThk);
            var genericContent = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(LabelW, DimW, "GENERAL", genericContent, genericRows, _generalOpen, o => _generalOpen = o, false), 6);
            ZDialog.AddSpaced(_dimStack, genericContent);
            // RISER and TREAD appear only for the stepped types. Riser T, Nosing and Tread T
            // appear only for Plank.
            if (!ramp)
            {
                // RISER — stepped constructions only
                var rows = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left, Width = 328 };
                ZDialog.AddSpaced(rows, _rowRiser);
                if (plank) ZDialog.AddSpaced(rows, _rowRiserThk);
                var riserContent = new Panel();
                ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(LabelW, DimW, "RISER", riserContent, rows, _riserOpen, o => _riserOpen = o, true), 6);
                ZDialog.AddSpaced(_dimStack, riserContent);
                // TREAD — stepped constructions only
                rows = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left, Width = 328 };
                ZDialog.AddSpaced(rows, _rowGoing);
                if (plank) // nosing/tread thickness only matter when there are individual treads (plank)
                {
                    ZDialog.AddSpaced(rows, _rowNosing);
                    ZDialog.AddSpaced(rows, _rowTreadThk);
                }
                var treadContent = new Panel();
                ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(LabelW, DimW, "TREAD", treadContent, rows, _treadOpen, o => _treadOpen = o, true), 6);
                ZDialog.AddSpaced(_dimStack, treadContent);
            }
            var landingRows = ZDialog.VStack(6, HorizontalAlignment.Left, _landingPickRow, _customLandHRow, _evenRow);
            landingRows.Width = 328;
            var landingContent = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.SectionCollapsibleRow(ShortLabelW, DimW, "LANDING", _cornerLanding, landingContent, landingRows, out var landingSection, _landingOpen, o => _landingOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, landingContent);
            // With corner landings off, the whole LANDING section is disabled, matching the engine
            // option that turns all landings off.
            ZDialog.SetSectionEnabled(_cornerLanding.Checked == true, landingSection, _landingPickRow, _customLandHRow, _evenRow);

            var strRows = ZDialog.VStack(6, HorizontalAlignment.Left, _rowStrThick, _rowStrDepth);
            var strContent = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.SectionCollapsibleRow(ShortLabelW, DimW, "STRINGER", _stringer, strContent, strRows, out var strSection, _stringerOpen, o => _stringerOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, strContent);
            // Stringer sizes can be edited only when stringers are on and the type is not Ramp.
            ZDialog.SetSectionEnabled(strOn, strSection, _rowStrThick, _rowStrDepth);

            var railRows = ZDialog.VStack(6, HorizontalAlignment.Left, _rowRailInset);
            var railContent = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.SectionCollapsibleRow(ShortLabelW, DimW, "RAILING PROFILE", _railing, railContent, railRows, out var railSection, _railingOpen, o => _railingOpen = o, true), 6);
            ZDialog.AddSpaced(_dimStack, railContent);
            // Rail Inset applies only when the railing is on and there are no stringers, since the
            // rail follows the stringer centre otherwise.
            ZDialog.SetSectionEnabled(railOn && !strOn, railSection, _rowRailInset);
            UpdateLandingButton();
        }

        // ---- preview (debounced) ----

        ZStairEngine.Result Compute()
        {
            // Builds the stair from a fresh snapshot of the controls. RecomputePreview uses it for
            // the preview, and OnClosed uses it again at bake time.
            var p = CurrentParams();
            var x = CurrentExtra();
            // The millimetre-to-model scale is passed in when the code profile is created.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, _doc.ModelUnitSystem);
            var code = StairCodeProfile.For(p.Code, unitScale);
            double tol = _doc.ModelAbsoluteTolerance;
            // Expanded per-storey heights. Only more than one entry counts as Multiple, so a
            // schedule that expands to a single storey takes the simple path.
            var storeys = p.ExpandStoreys();
            bool multi = storeys.Count > 1;

            if (!multi)
                return ZStairByCrvEngine.Build(_curve, p, x, tol, code, p.Enforce, p.CutBelowGround);

            // Multiple: one input-curve stair per storey (with its own height), each raised by the
            // running elevation; interior storeys of equal height reuse one built result, translated.
            double basementTop = 0;
            // Adds up the heights of the first Basements storeys, so the first non-basement storey
            // starts at the curve's level. For example, storeys [3000, 3000, 4000] with Basements
            // = 2 give basementTop 6000 and dz values of -6000, -3000 and 0.
            for (int b = 0; b < Math.Min(p.Basements, storeys.Count); b++) basementTop += storeys[b];
            var agg = new ZStairEngine.Result { Floors = storeys.Count, Fits = true };
            // Keyed by the exact storey height. Only storeys other than the first and last store
            // or reuse an entry.
            var offsetMemo = new Dictionary<double, ZStairEngine.Result>();
            double acc = 0; int lastIdx = storeys.Count - 1;
            for (int k = 0; k < storeys.Count; k++)
            {
                double h = storeys[k];
                double dz = acc - basementTop;
                bool isInterior = k != lastIdx && k != 0;
                ZStairEngine.Result r;
                // A later interior storey with a height already built reuses that build, moved up
                // to its own elevation, instead of running the engine again.
                if (isInterior && offsetMemo.TryGetValue(h, out var cached))
                {
                    r = TranslateResult(cached, dz);
                }
                else
                {
                    var crv = _curve.DuplicateCurve();
                    // A copy of the curve is lifted by dz, so each storey is built at its own
                    // elevation and _curve stays unchanged.
                    crv.Translate(new Vector3d(0, 0, dz));
                    var pk = p.Clone();
                    // The per-storey params are a single storey of height h with no schedule, so
                    // the engine does not expand the storeys again.
                    pk.Height = h; pk.Levels = new List<StoreyLevel>(); pk.Basements = 0;
                    // Cut-below-ground applies only to the bottom storey (k == 0), the only one
                    // that touches the real ground.
                    r = ZStairByCrvEngine.Build(crv, pk, x, tol, code, p.Enforce, p.CutBelowGround && k == 0);
                    // The cache is stored moved back down to dz = 0, so each reuse can apply its
                    // own dz directly.
                    if (isInterior) offsetMemo[h] = TranslateResult(r, -dz);
                }
                agg.Treads.AddRange(r.Treads); agg.Risers.AddRange(r.Risers);
                agg.Nosings.AddRange(r.Nosings); agg.Landings.AddRange(r.Landings);
                agg.Stringers.AddRange(r.Stringers);
                agg.Rails.AddRange(r.Rails);
                // A warning repeated across storeys appears only once in the combined result.
                foreach (var w in r.Warnings) if (!agg.Warnings.Contains(w)) agg.Warnings.Add(w);
                // The step count, riser, going, total rise and flights shown come from the first
                // storey only. Floors is the total storey count.
                if (k == 0) { agg.N = r.N; agg.R = r.R; agg.GoingActual = r.GoingActual; agg.TotalRise = r.TotalRise; agg.Flights = r.Flights; }
                acc += h;
            }
            return agg;
        }

        /// <summary>
        /// Copies the six geometry lists, leaving out null entries, and moves each duplicated brep
        /// or curve by dz along Z. Other Result fields keep the defaults of a new Result.
        /// </summary>
        static ZStairEngine.Result TranslateResult(ZStairEngine.Result src, double dz)
        {
            var xf = Rhino.Geometry.Transform.Translation(0, 0, dz);
            return new ZStairEngine.Result
            {
                Treads = src.Treads.Where(b => b != null).Select(b => { var d = b.DuplicateBrep(); d.Transform(xf); return d; }).ToList(),
                Risers = src.Risers.Where(b => b != null).Select(b => { var d = b.DuplicateBrep(); d.Transform(xf); return d; }).ToList(),
                Nosings = src.Nosings.Where(b => b != null).Select(b => { var d = b.DuplicateBrep(); d.Transform(xf); return d; }).ToList(),
                Landings = src.Landings.Where(b => b != null).Select(b => { var d = b.DuplicateBrep(); d.Transform(xf); return d; }).ToList(),
                Stringers = src.Stringers.Where(b => b != null).Select(b => { var d = b.DuplicateBrep(); d.Transform(xf); return d; }).ToList(),
                Rails = src.Rails.Where(c => c != null).Select(c => { var d = c.DuplicateCurve(); d.Transform(xf); return d; }).ToList(),
            };
        }

        /// <summary>
        /// Lists the IBC limits in the display unit for the viewport notes. Each limit appears only
        /// when the profile sets it above zero.
        /// </summary>
        List<string> BuildCodeNotes()
        {
            var notes = new List<string>();
            double unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, _doc.ModelUnitSystem);
            var code = StairCodeProfile.For(StairCodeStd.IBC, unitScale);
            if (code == null) { notes.Add("No code - checks off."); return notes; }
            // Inch values get a '"' mark. Millimetre values have no suffix.
            string u = _unit.SelectedIndex == 0 ? "" : "\"";
            notes.Add($"{code.Name} - watch:");
            if (code.RiserMax > 0)
                notes.Add($"riser ≤ {FromModel(code.RiserMax):0.#}{u}"
                    + (code.RiserMin > 0 ? $" (≥ {FromModel(code.RiserMin):0.#}{u})" : ""));
            if (code.GoingMin > 0) notes.Add($"tread ≥ {FromModel(code.GoingMin):0.#}{u}");
            if (code.WidthMin > 0) notes.Add($"width ≥ {FromModel(code.WidthMin):0.#}{u}");
            if (code.MaxFlightRise > 0) notes.Add($"flight rise ≤ {FromModel(code.MaxFlightRise):0.#}{u}");
            if (code.MaxRisersPerFlight > 0) notes.Add($"≤ {code.MaxRisersPerFlight} risers/flight");
            if (code.TwoRGMin > 0 && code.TwoRGMax > 0)
                notes.Add($"2R+G {FromModel(code.TwoRGMin):0.#}–{FromModel(code.TwoRGMax):0.#}{u}");
            notes.AddRange(StairCodeProfile.SpecialNotes(StairCodeStd.IBC));
            return notes;
        }

        /// <summary>
        /// The single entry point for preview updates. It does nothing while a bulk load is running
        /// and otherwise starts the debouncer.
        /// </summary>
        void Refresh()
        {
            if (_suspend) { return; }
            _debouncer.Trigger();
        }

        /// <summary>
        /// The debouncer calls this. It builds the stair, pushes labels and geometry to the
        /// conduit, and redraws the views. Any exception clears the preview and shows its message
        /// as a warning.
        /// </summary>
        void RecomputePreview()
        {
            if (_suspend) { return; }
            try
            {
                var r = Compute();
                // Fit Curve: show the derived going without re-triggering a preview.
                if (_riseMode.SelectedIndex == 1 && r.Warnings.Count == 0)
                {
                    bool s = _suspend;
                    _suspend = true;
                    _going.Value = FromModel(r.GoingActual);
                    _suspend = s;
                }
                int ct = Math.Clamp(_construction.SelectedIndex, 0, 2);
                bool multi = _storyMode.SelectedIndex == 1;
                _conduit.ModeText = multi ? $"Multi × {r.Floors}" : "";
                _conduit.TypeText = ct == 2 ? "Ramp" : ct == 1 ? "Monolithic" : "Plank";
                string u = _unit.SelectedIndex == 0 ? "" : "\"";
                // For Ramp, R and GoingActual become a slope angle and a 1:X ratio. For example, a
                // rise of 1 over a depth of 12 shows 4.8° and 1:12. A zero depth or rise shows 0°
                // or "--".
                if (ct == 2) // Ramp: a ratio/angle, not a stair's own per-step rise/tread
                {
                    double rise = r.R;
                    double depth = r.GoingActual;
                    double angDeg = depth > 1e-9 ? Math.Atan2(rise, depth) * 180.0 / Math.PI : 0.0;
                    double ratio = rise > 1e-9 ? depth / rise : 0.0; // 1:X — horizontal:vertical
                    _conduit.RiserLabel = "Slope"; _conduit.RiserText = $"{angDeg:0.#}°";
                    _conduit.RunsLabel = "Ratio"; _conduit.RunsText = ratio > 0 ? $"1:{ratio:0.#}" : "--";
                }
                else
                {
                    _conduit.RiserLabel = "Riser";
                    _conduit.RiserText = $"{FromModel(r.R):0.##}{u}";
                    // The displayed tread adds the nosing to the engine's going. For example, a
                    // going of 280 plus a nosing of 25 shows 305.
                    double tread = r.GoingActual + ToModel(_nosing.Value);
                    _conduit.TreadText = $"{FromModel(tread):0.##}{u}";
                    _conduit.RunsLabel = "Run"; // single storey's climb-step count
                    _conduit.RunsText = $"{r.N}";
                }
                _conduit.Notes = BuildCodeNotes();
                _conduit.Warns = r.Warnings;
                // Ramp surfaces come back in Treads and go to SmoothBreps. The stepped types put
                // every brep in the flat Breps list.
                if (ct == 2)
                {
                    _conduit.SmoothBreps = r.Treads.Where(b => b != null).ToList();
                    _conduit.Breps = r.Risers.Concat(r.Nosings).Concat(r.Landings).Where(b => b != null).ToList();
                }
                else
                {
                    _conduit.SmoothBreps = new List<Brep>();
                    _conduit.Breps = r.Treads.Concat(r.Risers).Concat(r.Nosings).Concat(r.Landings).Where(b => b != null).ToList();
                }
                _conduit.Stringers = r.Stringers.Where(b => b != null).ToList();
                _conduit.Rails = r.Rails.Where(c => c != null).ToList();
                _conduit.Suggest = null;
                _conduit.Fits = true;
            }
            catch (Exception ex)
            {
                _conduit.Breps = new List<Brep>();
                _conduit.SmoothBreps = new List<Brep>();
                _conduit.Stringers = new List<Brep>();
                _conduit.Rails = new List<Curve>();
                _conduit.Warns = new List<ZWarning> { ex.Message };
            }
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Stops any pending preview and detaches the document handlers before building again, so
        /// nothing changes the geometry during the bake.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _debouncer.Cancel();
            RhinoDoc.ReplaceRhinoObject -= OnCurveReplaced;
            RhinoDoc.DeleteRhinoObject -= OnCurveDeleted;
            _conduit.SetActive(false);
            if (_kept)
            {
                var p = CurrentParams();
                var x = CurrentExtra();
                // Built again from the final control values instead of reusing the last preview.
                // If any warning is returned, the form closes without adding anything.
                var result = Compute();
                if (result.Warnings.Count == 0)
                {
                    double tol = _doc.ModelAbsoluteTolerance;
                    if (p.Stringer && result.Stringers.Count > 1)
                    {
                        // Stringer pieces are merged with the engine's union helper before they
                        // are added.
                        result.Stringers = ZStairEngine.UnionStringers(result.Stringers, tol);
                    }
                    if (p.Construction == StairConstruction.Monolithic && result.Treads.Count > 1)
                    {
                        // Monolithic treads are merged with the same union helper into larger
                        // solids.
                        result.Treads = ZStairEngine.UnionStringers(result.Treads, tol);
                    }

                    var builtCurve = _curve.DuplicateCurve();
                    // The baked path is stored in the direction the stair travels.
                    if (x.Reverse) { builtCurve.Reverse(); }

                    // Stamped at bake time (not pushed through the engine): tags every piece
                    // this one stair produces with the same UUID (so the Glue tools can link
                    // siblings back to this entity unambiguously) plus the path curve it was built from.
                    var xStore = x.Clone();
                    // Each call makes new attributes carrying the stair id, params, extra and path
                    // curve. The mutations to xStore just below happen before the first call, so
                    // every stamp carries them.
                    ObjectAttributes AttrFor(int layerIdx)
                    {
                        var attr = new ObjectAttributes { LayerIndex = layerIdx };
                        ZStairByCrvData.Stamp(attr, _id, p, xStore, builtCurve);
                        ZRevitMapping.Stamp(attr, "zStairByCrv");
                        return attr;
                    }

                    xStore.Reverse = false; // the baked path curve is already reversed, so the stored flag is cleared
                    // Once the stored curve is reversed, segment i becomes segment count - 1 - i.
                    // For example, with 4 segments, landings [0, 1] become [3, 2].
                    if (x.Reverse) { xStore.LandingSegments = xStore.LandingSegments.Select(i => SegCount() - 1 - i).ToList(); }
                    var layerColor = Color.FromArgb(27, 23, 23);
                    var railingLayerColor = Color.FromArgb(237, 235, 221);
                    // Ensures the tool layer exists and returns its index. The sub-layers below
                    // receive the baked pieces by type.
                    int layer = ZLayers.EnsureToolLayer(_doc, "zStairByCrv", layerColor, true);
                    int layerTread = ZLayers.EnsureSubLayer(_doc, layer, "Tread", ZMaterials.StructuralColor);
                    int layerRiser = ZLayers.EnsureSubLayer(_doc, layer, "Riser", ZMaterials.StructuralColor);
                    int layerNosing = ZLayers.EnsureSubLayer(_doc, layer, "Nosing", ZMaterials.StructuralColor);
                    int layerStringer = ZLayers.EnsureSubLayer(_doc, layer, "Stringer", ZMaterials.FrameColor);
                    int layerRailing = ZLayers.EnsureSubLayer(_doc, layer, "Railing", railingLayerColor);
                    int layerPath = ZLayers.EnsureSubLayer(_doc, layer, "Path", Color.FromArgb(120, 120, 120));

                    // Deleting the replaced pieces and adding the new ones happen inside one undo
                    // record, so a single undo brings back the earlier stair.
                    uint undo = _doc.BeginUndoRecord("zStairByCrv");
                    try
                    {
                        // On a re-edit, the earlier pieces are deleted before the new set is
                        // added.
                        foreach (var id in _replace) { _doc.Objects.Delete(id, quiet: true); }
                        var ids = new List<Guid>();
                        // One attributes object is created per call and shared by all of that
                        // call's breps. The id of each brep added is collected for grouping.
                        void Bake(IEnumerable<Brep> breps, int layerIdx)
                        {
                            var attr = AttrFor(layerIdx);
                            foreach (var brep in breps)
                            {
                                if (brep == null) { continue; }
                                var rid = _doc.Objects.AddBrep(brep, attr);
                                if (rid != Guid.Empty) { ids.Add(rid); }
                            }
                        }
                        // Landings merge into the Tread layer: a plate is both a tread and a stepping surface.
                        Bake(result.Treads.Concat(result.Landings), layerTread);
                        Bake(result.Risers, layerRiser);
                        Bake(result.Nosings, layerNosing);
                        Bake(result.Stringers, layerStringer);
                        // Guide curves are added only when Railing is on and only for valid
                        // curves.
                        if (x.Railing)
                        {
                            var attrGuideRail = AttrFor(layerRailing);
                            foreach (var guide in result.Rails.Where(c => c != null && c.IsValid))
                            {
                                var gid = _doc.Objects.AddCurve(guide, attrGuideRail);
                                if (gid != Guid.Empty) { ids.Add(gid); }
                            }
                        }
                        var pathAttr = AttrFor(layerPath);
                        // The path curve is marked as this stair's anchor, and its stamp carries
                        // the built curve.
                        ZStairByCrvData.MarkAnchor(pathAttr);
                        var pathId = _doc.Objects.AddCurve(builtCurve, pathAttr);
                        if (pathId != Guid.Empty) { ids.Add(pathId); }
                        // Everything added, including the path curve, goes into one new group.
                        GroupAll(ids);
                    }
                    finally { _doc.EndUndoRecord(undo); }
                }
            }
            // Runs whether or not a bake happened, so the viewport redraws without the conduit's
            // preview.
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        /// <summary>
        /// Puts every id that still resolves to a document object into one new group. Nothing
        /// happens if none resolve or if the group cannot be created.
        /// </summary>
        void GroupAll(List<Guid> ids)
        {
            var valid = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) != null).ToList();
            if (valid.Count == 0) { return; }
            int g = _doc.Groups.Add();
            if (g < 0) { return; }
            foreach (var id in valid)
            {
                var obj = _doc.Objects.Find(id);
                if (obj == null) { continue; }
                // The attributes are duplicated, given the group, and written back for each
                // object.
                var a = obj.Attributes.Duplicate(); a.AddToGroup(g); _doc.Objects.ModifyAttributes(obj, a, true);
            }
        }

        // Slider ranges follow the display unit: each basis is authored in inches and converted for mm.
        void UpdateVisualRanges()
        {
            bool isMm = _unit.SelectedIndex == 0;
            // This order must match VisualMaxInchBasis, VisualMinInchBasis and Defaults index by
            // index.
            var fields = new[] { _height, _target, _going, _width,
                                 _treadThk, _riserThk, _nosing, _slabThk,
                                 _strThick, _strDepth, _rampThk,
                                 _railInset,
                                 _typFfh, _grdFfh, _bsmFfh };
            for (int i = 0; i < fields.Length; i++)
            {
                double newVisMax = ZDialog.VisualMaxFromInch(VisualMaxInchBasis[i], isMm);
                double newVisMin = ZDialog.FromInch(VisualMinInchBasis[i], isMm);
                fields[i].VisualMax = newVisMax;
                fields[i].VisualMin = newVisMin;
                // MaxValue is only raised, never lowered, so the top of the slider is always a
                // value the field accepts.
                if (fields[i].MaxValue < newVisMax) { fields[i].MaxValue = newVisMax; }
            }
        }

        /// <summary>
        /// Reads one unit's lengths raw in that unit, from keys like "zStairByCrv_u1_going",
        /// falling back to that unit's Defaults row. defaultsOnly skips the settings completely.
        /// </summary>
        void LoadLengths(int unit, bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            var d = Defaults[unit];
            string p = $"{KeyPrefix}_u{unit}_";
            double V(int i, string key) => defaultsOnly ? d[i] : s.GetDouble(p + key, d[i]);
            _height.Value = V(0, "height");
            _target.Value = V(1, "target");
            _going.Value = V(2, "going");
            _width.Value = V(3, "width");
            _treadThk.Value = V(4, "treadThk");
            _riserThk.Value = V(5, "riserThk");
            _nosing.Value = V(6, "nosing");
            _slabThk.Value = V(7, "slabThk");
            _strThick.Value = V(8, "strThick");
            _strDepth.Value = V(9, "strDepth");
            _rampThk.Value = V(10, "rampThk");
            _railInset.Value = V(11, "railInset");
            _typFfh.Value = V(12, "typFfh"); _grdFfh.Value = V(13, "grdFfh"); _bsmFfh.Value = V(14, "bsmFfh");
        }

        /// <summary>
        /// Writes the fields as they stand under the given unit's slot. Callers must pass the unit
        /// the values are currently shown in, which is why the unit switch passes _curUnit before
        /// changing it.
        /// </summary>
        void SaveLengths(int unit)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            string p = $"{KeyPrefix}_u{unit}_";
            s.SetDouble(p + "height", _height.Value);
            s.SetDouble(p + "target", _target.Value);
            s.SetDouble(p + "going", _going.Value);
            s.SetDouble(p + "width", _width.Value);
            s.SetDouble(p + "treadThk", _treadThk.Value);
            s.SetDouble(p + "riserThk", _riserThk.Value);
            s.SetDouble(p + "nosing", _nosing.Value);
            s.SetDouble(p + "slabThk", _slabThk.Value);
            s.SetDouble(p + "strThick", _strThick.Value);
            s.SetDouble(p + "strDepth", _strDepth.Value);
            s.SetDouble(p + "rampThk", _rampThk.Value);
            s.SetDouble(p + "railInset", _railInset.Value);
            s.SetDouble(p + "typFfh", _typFfh.Value); s.SetDouble(p + "grdFfh", _grdFfh.Value); s.SetDouble(p + "bsmFfh", _bsmFfh.Value);
        }

        // Unit-independent globals (checkboxes, toggle segments) — loaded once, not per unit.
        void LoadGlobal(bool defaultsOnly = false)
        {
            // Unit-free settings use keys with no _u slot. Defaults are Center align, Plank, Fixed
            // Going, Single story, stringers on, railing off and schedule counts of 3 typical, 1
            // ground and 0 basement. Indices are clamped into each segment's range.
            var s = BrabeVikPlugIn.Instance.Settings;
            int I(string key, int def) => defaultsOnly ? def : s.GetInteger($"{KeyPrefix}{key}", def);
            bool B(string key, bool def) => defaultsOnly ? def : s.GetBool($"{KeyPrefix}{key}", def);
            _even.Checked = B("_even", true);
            _trueArc.Checked = B("_trueArc", true);
            _cornerLanding.Checked = B("_cornerLanding", true);
            _cutBelowGround.Checked = B("_cutBelowGround", true);
            _construction.SelectedIndex = Math.Clamp(I("_construction", 0), 0, 2);
            _align.SelectedIndex = Math.Clamp(I("_align", 1), 0, 2);
            _riseMode.SelectedIndex = Math.Clamp(I("_riseMode", 0), 0, 1);
            _stringer.Checked = B("_stringer", true);
            _railing.Checked = B("_railing", false);
            _storyMode.SelectedIndex = Math.Clamp(I("_storyMode", 0), 0, 1);
            _typCount.Value = I("_typCount", 3); _grdCount.Value = I("_grdCount", 1); _bsmCount.Value = I("_bsmCount", 0);
            // Forced landings and custom landing heights are never persisted; Reset clears them.
            if (defaultsOnly)
            {
                _landings.Clear();
                ZDialog.SetExampleValue(_customLandH, null);
            }
        }

        /// <summary>
        /// Called only from Bake, so a cancelled session keeps the earlier globals. Unit-slot
        /// lengths can still have been saved by a unit switch during the session.
        /// </summary>
        void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            SaveLengths(_curUnit);
            s.SetBool($"{KeyPrefix}_even", _even.Checked == true);
            s.SetBool($"{KeyPrefix}_trueArc", _trueArc.Checked == true);
            s.SetBool($"{KeyPrefix}_cornerLanding", _cornerLanding.Checked == true);
            s.SetBool($"{KeyPrefix}_cutBelowGround", _cutBelowGround.Checked == true);
            s.SetInteger($"{KeyPrefix}_construction", _construction.SelectedIndex);
            s.SetInteger($"{KeyPrefix}_align", _align.SelectedIndex);
            s.SetInteger($"{KeyPrefix}_riseMode", _riseMode.SelectedIndex);
            s.SetBool($"{KeyPrefix}_stringer", _stringer.Checked == true);
            s.SetBool($"{KeyPrefix}_railing", _railing.Checked == true);
            s.SetInteger($"{KeyPrefix}_storyMode", _storyMode.SelectedIndex);
            s.SetInteger($"{KeyPrefix}_typCount", (int)_typCount.Value); s.SetInteger($"{KeyPrefix}_grdCount", (int)_grdCount.Value); s.SetInteger($"{KeyPrefix}_bsmCount", (int)_bsmCount.Value);
        }

        /// <summary>Shows the dialog (one at a time), owned by the Rhino main window.</summary>
        public bool ShowCentered()
        {
            // If a form with this key is already open, that form is brought to the front. This new
            // instance then undoes what its constructor set up (event handlers, active conduit),
            // redraws, disposes itself and returns false.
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
            Owner = RhinoEtoApp.MainWindow;
            // Window memory and the one-open-at-a-time registry both use the same key before Show
            // makes the modeless form visible.
            ZWindowMemory.Attach(this, SingletonKey);
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }
    }
}
