/*
 * Runs a modeless Eto window that edits stair parameters for a closed region polyline, shows the
 * resulting stair live through a display conduit, and writes it into the Rhino document when the
 * window closes after Bake. The constructor loads values from a preset or from plug-in settings,
 * builds the controls and wires their events, and only then clears _suspend and runs the first
 * Refresh. Every edit goes through Refresh, which uses CurrentParams to gather the controls into
 * model-unit ZStairParams, runs ZStairEngine.Build through Compute, and pushes the pieces, labels
 * and warnings into the conduit. Document replace and delete events keep the preview tied to the
 * region object. OnClosed unhooks those events and, if Bake was pressed, rebuilds welded geometry
 * and adds it under one undo record and one group.
 */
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
using Color = System.Drawing.Color;

namespace BrabeVik
{
    /// <summary>
    /// Floating keep-open dialog for Stair By Region: one live window with a
    /// live conduit preview; Bake writes the stair when the window closes.
    /// The baseline geometry is the captured region polyline instead of a
    /// drawn line. Objects passed in to replace are deleted on Bake. Mirror
    /// mirrors the flights across the baseline and lands in
    /// StairParams.Mirror.
    /// </summary>
    class ZStairByRegionDialog : Form
    {
        /// <summary>
        /// Pixel widths: LabelW sizes the label columns, CtrlW is the number fields' initial width
        /// (BuildContent later widens most of them to LayoutSegW), and FfhW sizes the three
        /// schedule FFH fields so the FFH and Count columns fit beside the label.
        /// </summary>
        const int LabelW = 90, CtrlW = 150, DimW = 230, FfhW = 188;
        /// <summary>
        /// Prefix for the per-unit length keys, which LoadLengths and SaveLengths build as
        /// zStairByRegion_u{unit}_{name}, so the mm and inch sets are stored apart; the global
        /// switch keys in LoadGlobal and SaveSettings spell the same prefix out literally.
        /// </summary>
        const string KeyPrefix = "zStairByRegion";
        /// <summary>
        /// Width shared by the segmented controls, the style dropdown and, after BuildContent, most
        /// number fields, so their right edges line up.
        /// </summary>
        const int LayoutSegW = 230;
        const int ShortLabelW = 90;
        /// <summary>
        /// Registry key checked in ShowCentered; while a dialog is registered under it, a second
        /// instance brings that one forward and tears itself down instead of opening.
        /// </summary>
        const string SingletonKey = "zStairByRegion";

        // --- baseline ---
        readonly RhinoDoc _doc;
        /// <summary>
        /// Not readonly: OnRegionReplaced swaps in the edited curve's polyline, and Compute, the
        /// conduit baseline and the baked stamp all read whatever value it holds at the time.
        /// </summary>
        Polyline _region;
        /// <summary>
        /// Guid.Empty when the caller passes no regionId; then the replace and delete handlers are
        /// never subscribed, and RegionColor falls back to orange.
        /// </summary>
        readonly Guid _regionId;
        readonly ZStairConduit _conduit = new ZStairConduit();
        /// <summary>
        /// Taken from existingId when editing, so re-baked pieces carry the same stair id as the
        /// ones they replace; a new Guid otherwise.
        /// </summary>
        readonly Guid _id; // stair id stamped on the baked objects
        /// <summary>
        /// Ids deleted inside the bake's undo record just before the new pieces are added; the
        /// constructor substitutes an empty list for null, so OnClosed can iterate without a check.
        /// </summary>
        readonly List<Guid> _replace;
        /// <summary>
        /// Set only by the Bake button; OnClosed bakes only when it is true, so Cancel or closing
        /// the window from its frame just removes the preview.
        /// </summary>
        bool _kept;
        /// <summary>
        /// Starts true so that events raised by the Update* calls after Wire in the constructor
        /// cannot reach Compute before the layout and conduit are ready; the constructor clears it
        /// just before the first Refresh, and the unit and reset handlers raise it again around
        /// bulk loads.
        /// </summary>
        bool _suspend = true;

        /// <summary>
        /// Display unit index (0 mm, 1 inch) that the field values are currently expressed in; the
        /// unit handler compares the new selection with it and saves the outgoing unit's values
        /// under the right keys.
        /// </summary>
        int _curUnit;

        /// <summary>
        /// PopulateStyles and Refresh index this array by a StairStyle's integer value, so its
        /// order has to follow that enum's values.
        /// </summary>
        static readonly string[] StyleNames = { "Straight", "L-Shape", "U-Shape", "Z-Shape", "C-Shape" };

        // Story mode (segmented Single | Multiple). Multi unlocks the floor
        // schedule (Typical/Ground/Basement) + Add Entry Landing, and filters
        // Style to the styles valid to stack (U / C only). Single mode keeps
        // the one Height + every style.
        readonly ZSegment _storyMode = new ZSegment(new[] { "Single", "Multiple" }) { Width = 230 };

        // Height row content, swapped by story mode.
        Control _singleHeightContent, _multiSchedContent;

        /// <summary>
        /// BuildContent replaces this with a panel holding the At Height row and the Even Tread
        /// Split checkbox; RebuildDims re-adds it under the LANDING header and disables it when
        /// Landing is off.
        /// </summary>
        Panel _evenRow = new Panel();
        Control _evenContent;
        Control _stringerContent, _railInsetContent;
        /// <summary>
        /// Expanded state of each collapsible section. RebuildDims recreates the headers each time,
        /// so the setter callbacks passed to them write the state back here, and it survives the
        /// rebuild.
        /// </summary>
        bool _landingOpen = true, _stringerOpen = true, _railingOpen = true, _generalOpen = true, _riserOpen = true, _treadOpen = true;

        // Level Heights fields
        readonly ZNumberField _height = new ZNumberField { MinValue = 0.1, MaxValue = 1e6, VisualMin = 120, VisualMax = 240, DecimalPlaces = 0, Increment = 1 }; // single-storey Height
        /// <summary>
        /// Schedule FFH fields accept 0, because ScheduleLevels drops any tier whose FFH or count
        /// is 0; that is how a tier is switched off.
        /// </summary>
        readonly ZNumberField _typFfh = new ZNumberField { MinValue = 0, MaxValue = 1e6, VisualMin = 120, VisualMax = 240, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
        /// <summary>
        /// Integer storey counts, 0 to 200, for the Typical, Ground and Basement tiers.
        /// </summary>
        readonly ZNumberField _typCount = Count();
        readonly ZNumberField _grdFfh = new ZNumberField { MinValue = 0, MaxValue = 1e6, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
        readonly ZNumberField _grdCount = Count();
        readonly ZNumberField _bsmFfh = new ZNumberField { MinValue = 0, MaxValue = 1e6, VisualMin = 120, VisualMax = 360, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
        readonly ZNumberField _bsmCount = Count();

        // Dimensions section
        readonly ZNumberField _target = new ZNumberField { MinValue = 0.1, MaxValue = 100000, VisualMin = 2, VisualMax = 9, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        /// <summary>
        /// Length fields hold display-unit values; CurrentParams converts each one through ToModel,
        /// and UpdateVisualRanges replaces these initial slider ranges once a unit is known.
        /// </summary>
        readonly ZNumberField _going = new ZNumberField { MinValue = 0.1, MaxValue = 100000, VisualMin = 0.01, VisualMax = 36, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        readonly ZNumberField _width = new ZNumberField { MinValue = 0.1, MaxValue = 100000, VisualMin = 30, VisualMax = 96, DecimalPlaces = 1, Increment = 1, Width = CtrlW };
        readonly ZNumberField _treadThk = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0.5, VisualMax = 2, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        readonly ZNumberField _riserThk = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 4, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        readonly ZNumberField _nosing = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 4, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        readonly ZNumberField _slabThk = new ZNumberField { MinValue = 0.1, MaxValue = 100000, VisualMin = 0, VisualMax = 36, DecimalPlaces = 2, Width = CtrlW };
        readonly ZNumberField _rampSlabThk = new ZNumberField { MinValue = 0.1, MaxValue = 100000, VisualMin = 0, VisualMax = 36, DecimalPlaces = 2, Width = CtrlW };
        /// <summary>
        /// Degrees, not a length: CurrentParams passes it on without ToModel, it is left out of
        /// UpdateVisualRanges, and it is saved once globally rather than per unit.
        /// </summary>
        readonly ZNumberField _monoTilt = new ZNumberField { MinValue = 0, MaxValue = 45, VisualMin = 0, VisualMax = 15, DecimalPlaces = 2, Width = CtrlW };

        // "Plank" = tread + riser boards per step (nosing adjustable);
        // "Monolithic" = one concrete pour (inclined slab + solid steps);
        // "Ramp" = the same pour with the steps smoothed flat, no stringer.
        readonly ZSegment _construction = new ZSegment(new[] { "Plank", "Monolithic", "Ramp" }) { Width = 230 };
        /// <summary>
        /// Holds the DIMENSIONS content; RebuildDims clears and refills it, so it stays empty until
        /// UpdateConstruction first runs in the constructor.
        /// </summary>
        StackLayout _dimStack;
        /// <summary>
        /// Host for either the Height row or the level schedule; UpdateStoryMode swaps its Content,
        /// and RebuildDims places this same panel at the top of GENERAL on each rebuild.
        /// </summary>
        Panel _heightBox;
        Control _rowRiser, _rowWidth, _rowGoing;
        /// <summary>
        /// The rows are wrapped in panels that are created once, so RebuildDims can re-add the same
        /// controls, with their values, into freshly built groups.
        /// </summary>
        Panel _treadThkRow = new Panel(), _riserThkRow = new Panel(), _nosingRow = new Panel(), _slabRow = new Panel(),
            _monoTiltRow = new Panel(), _rampSlabRow = new Panel(), _stringerRows = new Panel();

        // LAYOUT section
        readonly DropDown _style = new DropDown { Width = 230, Height = 18 };
        /// <summary>
        /// Holds the selected style itself, and the dropdown index only maps into it. The dropdown
        /// lists U and C in Multiple mode but all five styles in Single mode, so index 0 means U or
        /// Straight depending on the mode.
        /// </summary>
        StairStyle _pendingStyle = StairStyle.U;
        readonly ZSegment _align = new ZSegment(new[] { "Left", "Center", "Right" }) { Width = 230 };
        readonly ZCheckBox _mirror = new ZCheckBox
        {
            Text = "Mirror Stair Flight",
            ToolTip = "Mirror the stair's flights across the\nbaseline (reverses turn direction for\nL / U / Z / Switchback styles)."
        };
        readonly ZCheckBox _snap = new ZCheckBox
        {
            Text = "Add Entry Landing",
            ToolTip = "Multiple story only. Enclosed-shaft\negress stair (IBC): flights hug the\nwalls, a full-width door landing is\nadded at the entry edge, and turn\nlandings are >= stair width deep.\nDisables Align."
        };
        /// <summary>
        /// Region edge index passed to the engine as StartEdge; a preset's own value wins over the
        /// constructor argument, and OnRegionReplaced remaps it when the edited region's edge count
        /// changes.
        /// </summary>
        int _startEdge;
        readonly ZCheckBox _even = new ZCheckBox
        {
            Text = "Even Tread Split",
            ToolTip = "Even Landing: balance tread counts\nacross the sub-flights of a leg split\nby code landings (else fill each\nflight to the code cap)."
        };
        readonly ZToggleSwitch _landing = new ZToggleSwitch
        {
            Checked = true,
            ToolTip = "Auto-insert a flat landing wherever a\nflight's riser count would exceed the\ncode's max-consecutive-risers cap.\nUnchecked: flights run straight\nthrough, ignoring the code cap\nentirely."
        };
        /// <summary>
        /// Manual landing heights are typed in display units and read through ZDialog.ExampleValue
        /// in ParseCustomLandingHeights; the unit handler rewrites this text when the unit changes.
        /// </summary>
        readonly TextBox _customLandH = ZDialog.ExampleBox("e.g. 1200, 2800", 230); // optional manual stops
        Control _customLandHRow;

        // STRINGER - adds a closed stringer on each side of every flight.
        readonly ZToggleSwitch _stringer = new ZToggleSwitch { ToolTip = "Add a closed stringer on each side of\nevery flight." };
        /// <summary>
        /// Stringer fields are saved per unit; RebuildDims disables their rows when the stringer is
        /// off or the type is Ramp.
        /// </summary>
        readonly ZNumberField _strThick = new ZNumberField { MinValue = 0.1, MaxValue = 100000, VisualMin = 0.01, VisualMax = 4, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        readonly ZNumberField _strDepth = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 9, VisualMax = 24, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        readonly ZCheckBox _cutBelowGround = new ZCheckBox
        {
            Text = "Trim Underground Geo",
            Checked = true,
            ToolTip = "Boolean off anything (stringer\nunderside) that dips below the region\nplane, so the stair sits flush on the\nground. Unchecked: keep the full\ngeometry as computed, even where it\nextends below that level."
        };

        // RAILING - whether to output the railing profile guide curves. The
        // inset row only applies when there's no stringer for the rail to ride.
        readonly ZToggleSwitch _railing = new ZToggleSwitch
        {
            ToolTip = "Railing Profile: output an inner + outer\nhandrail profile guide curve\n(continuous polyline per side). Rides\nthe stringer centre when Stringer is\non, else the walking surface inset\nfrom each edge."
        };
        readonly ZNumberField _railInset = new ZNumberField { MinValue = 0, MaxValue = 100000, VisualMin = 0, VisualMax = 12, DecimalPlaces = 2, Increment = 0.5, Width = CtrlW };
        Panel _railInsetRow = new Panel();

        // UNITS + FOOTER
        readonly ZSegment _unit = new ZSegment(new[] { "mm", "inch" }) { Width = 230 };
        /// <summary>
        /// Bake sets _kept and closes, Cancel closes without it, and Reset reloads the defaults in
        /// place; the baking itself happens in OnClosed.
        /// </summary>
        readonly Button _btnApply = ZDialog.Btn("Bake"), _btnCancel = ZDialog.Btn("Cancel"), _btnReset = ZDialog.Btn("Reset");

        /// <summary>
        /// Order matters below: the unit selector is set before ApplyParams converts preset values,
        /// BuildContent creates the panels that the Update* calls fill, and Wire runs before those
        /// calls while _suspend is still true.
        /// </summary>
        public ZStairByRegionDialog(RhinoDoc doc, Polyline region, ZStairParams preset = null,
            Guid? existingId = null, List<Guid> replace = null, int startEdge = 0, Guid? regionId = null)
        {
            _doc = doc;
            _region = region;
            _regionId = regionId ?? Guid.Empty;
            _id = existingId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            // A preset carries its own start edge, which overrides the startEdge argument.
            _startEdge = preset != null ? preset.StartEdge : startEdge;
            Title = existingId != null ? "Edit Stair By Region" : "Create Stair By Region";

            _conduit.Title = Title;
            ZDialog.MakeFixed(this);

            _curUnit = ZDialog.DefaultUnitIndex(doc);
            // Set before ApplyParams, because FromModel reads the unit from this control through
            // DisplayUnit; the preset's model-unit values are converted for whatever unit it
            // shows.
            _unit.SelectedIndex = _curUnit;

            // A preset supplies every value in model units; without one, the switches come from
            // global settings and the lengths from the settings stored for the default unit.
            if (preset != null)
                ApplyParams(preset);
            else
            {
                LoadGlobal();
                LoadLengths(_curUnit);
            }

            // Slider ranges depend on the unit chosen above; BuildContent then overrides the field
            // widths.
            UpdateVisualRanges();
            BuildContent();
            ZDialog.SetExampleText(_customLandH, _curUnit == 0 ? "e.g. 1200, 2800" : "e.g. 48, 110");
            Wire();
            // With _suspend still true, these calls fill the style dropdown, pick the Height row
            // or the schedule, set the entry-landing checkbox and fill DIMENSIONS through
            // RebuildDims, all without triggering a compute.
            UpdateStoryMode();
            UpdateConstruction();
            UpdateAlignEnabled();

            _conduit.Baseline = _region;
            _conduit.BaselineColor = RegionColor();
            _conduit.SetActive(true);
            // Only now, with the region, the controls and the conduit in place, is Refresh allowed
            // to run.
            _suspend = false;
            Refresh();

            // Follow the captured region's own object: a replaced curve
            // updates the baseline, a deleted one clears the preview.
            if (_regionId != Guid.Empty)
            {
                // RhinoDoc events are static, so these handlers keep the dialog referenced until
                // OnClosed or ShowCentered removes them.
                RhinoDoc.ReplaceRhinoObject += OnRegionReplaced;
                RhinoDoc.DeleteRhinoObject += OnRegionDeleted;
            }
        }

        void OnRegionReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Only the captured region's own object matters; replacements of other objects are
            // ignored.
            if (e.ObjectId != _regionId) return;
            // The new geometry is accepted only as a closed planar curve that converts to a
            // polyline of at least four points (three edges plus the closing point); anything else
            // leaves the previous baseline and preview untouched.
            if (e.NewRhinoObject?.Geometry is Curve c && c.IsClosed && c.IsPlanar() &&
                c.TryGetPolyline(out Polyline pl) && pl.Count >= 4)
            {
                // Edge count can change under an edit - remap so a stale
                // index doesn't silently clamp to a different edge.
                _startEdge = RemapStartEdge(_region, _startEdge, pl, _doc.ModelAbsoluteTolerance);
                _region = pl;
                _conduit.Baseline = _region;
                _conduit.BaselineColor = RegionColor();
                // The recompute is posted through AsyncInvoke rather than run inside the document
                // event handler.
                Application.Instance.AsyncInvoke(() => Refresh());
            }
        }

        Color RegionColor()
        {
            // Uses the region object's draw colour, so the baseline matches how the curve is
            // displayed; orange when there is no id or the object can't be found.
            var rhObj = _regionId != Guid.Empty ? _doc.Objects.Find(_regionId) : null;
            return rhObj != null ? rhObj.Attributes.DrawColor(_doc) : Color.Orange;
        }

        void OnRegionDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (e.ObjectId != _regionId) return;
            // The clear is posted through AsyncInvoke, as in the replace case.
            Application.Instance.AsyncInvoke(() =>
            {
                if (_doc.Objects.Find(_regionId) != null) return; // not this one (defensive)
                // The preview geometry lists are emptied and a warning is shown, but _region is
                // kept, so a later control change rebuilds from the last known polyline.
                _conduit.Breps = new List<Brep>();
                _conduit.Stringers = new List<Brep>();
                _conduit.Suggest = null;
                _conduit.Warns = new List<ZWarning> { "Region curve deleted - undo, or re-run zStairByRegion." };
                _doc.Views.Redraw();
            });
        }

        /// <summary>
        /// Maps an edge index from the old region to the new one. With equal corner counts the
        /// index is kept, clamped into range. Otherwise the old edge's midpoint is measured against
        /// each new edge as a finite segment, and the nearest edge wins. Example: a square whose
        /// edge 2 is later split by a new corner has five edges; the old edge 2's midpoint lies on
        /// one of the two halves, and that half's index is returned.
        /// </summary>
        static int RemapStartEdge(Polyline oldR, int oldIdx, Polyline newR, double tol)
        {
            var oldE = ZStairByRegionLayout.EdgeVertices(oldR, tol);
            var newE = ZStairByRegionLayout.EdgeVertices(newR, tol);
            // An empty corner list on either side falls back to edge 0.
            if (newE.Count == 0) return 0;
            if (newE.Count == oldE.Count) return Math.Clamp(oldIdx, 0, newE.Count - 1);
            if (oldE.Count == 0) return 0;
            int n = oldE.Count;
            // Wraps the old index into 0..n-1 even when it is negative: with n = 4, index -1
            // becomes 3 and index 5 becomes 1.
            int mod = ((oldIdx % n) + n) % n;
            var mid = (oldE[mod] + oldE[(mod + 1) % n]) * 0.5;
            double best = double.MaxValue;
            int bestI = 0;
            for (int i = 0; i < newE.Count; i++)
            {
                // The true flag measures the distance to the finite segment, not to its infinite
                // line, so a distant collinear edge can't win.
                double d = new Line(newE[i], newE[(i + 1) % newE.Count]).DistanceTo(mid, true);
                if (d < best) { best = d; bestI = i; }
            }
            return bestI;
        }

        /// <summary>
        /// Builds a number field at the shared CtrlW width; Count below does the same for the
        /// narrow integer storey fields.
        /// </summary>
        static ZNumberField Num(double min, double max, int dec, double visualMax)
            => new ZNumberField { MinValue = min, MaxValue = max, VisualMax = visualMax, DecimalPlaces = dec, Width = CtrlW };

        // Storey count field.
        static ZNumberField Count()
            => new ZNumberField { MinValue = 0, MaxValue = 200, VisualMax = 10, DecimalPlaces = 0, Width = 36 };

        // A plain label + DropDown row: 90px label column, 230 control width.
        static Control ShortDropDownRow(string label, DropDown dropDown, string tip = null)
        {
            // Mutates the passed dropdown: the tooltip goes on both the label and the dropdown,
            // and the dropdown's width is forced to LayoutSegW.
            if (tip != null) dropDown.ToolTip = tip;
            var lbl = new Label { Text = label, Width = LabelW, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) lbl.ToolTip = tip;
            dropDown.Width = LayoutSegW;
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { lbl, dropDown },
            };
        }

        /// <summary>
        /// Builds the LAYOUT section, the Height and schedule contents, every dimension row and the
        /// button row; DIMENSIONS gets only the empty _dimStack here, which RebuildDims fills.
        /// </summary>
        void BuildContent()
        {
            var cbStyle = ShortDropDownRow("Style", _style,
                "Topology (segments of the baseline =\nflights). Options invalid for the\ncurrent Story mode are greyed out in\nthe dropdown.");

            var layoutContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.ShortSegmentRow(LabelW, "Format", _unit, "Display unit for all length inputs;\nconverted to the model's units on use.",
                    new[] { "mm: metric.", "inch: imperial." }),
                ZDialog.ShortSegmentRow(LabelW, "Align", _align, "Which side of the baseline the width\nextends to.",
                    new[] { "Left: width extends to the left of\nthe baseline.", "Center: baseline is the region's own\ncenterline.", "Right: width extends to the right of\nthe baseline." }),
                ZDialog.ShortSegmentRow(LabelW, "Story", _storyMode, "How many floors this stair covers.",
                    new[] { "Single story = one floor (use Height).", "Multiple story = stack the level table." }),
                ZDialog.ShortSegmentRow(LabelW, "Type", _construction, "How the stair is built. Stringer is\navailable for Plank and Monolithic.",
                    new[] { "Plank = separate tread + riser boards\n(nosing adjustable).", "Monolithic = one solid concrete pour\n(inclined slab + solid steps; no nosing).", "Ramp = smooth inclined slab, no steps,\nno stringer." }),
                cbStyle
            );

            // The At Height row and the Even checkbox share one content block, so the LANDING
            // header can collapse and disable them together.
            _customLandHRow = ZDialog.CustomRow("At Height", _customLandH, "Force a mid-flight landing at this cumulative\nrise above the stair's base. Comma-separated\nfor more than one, e.g. \"1200, 2800\". Only\nhonored for Straight / L - must land inside a\nsingle flight, not a corner or an existing\nlanding. The code's own max-riser-run\nlandings still apply elsewhere.");
            _evenContent = ZDialog.VStack(6, HorizontalAlignment.Left, _customLandHRow, _even);
            _evenContent.Width = 328;
            _evenRow = new Panel { Content = _evenContent };
            Control layoutChecks = ZDialog.CheckGrid2(328, _mirror, _snap);
            var layoutTop = ZDialog.VStack(6, HorizontalAlignment.Left, layoutContent, layoutChecks);
            layoutTop.Padding = new Padding(10);

            // The Height label is built outside the field and linked as its ExternalLabel, so it
            // takes the same LabelW column as the other row labels.
            var rowHeight = new Label { Text = "Height", Width = LabelW, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            _height.LabelOutside = true;
            _height.Label = "Height";
            _height.ExternalLabel = rowHeight;
            _height.ToolTip = "Floor-to-floor height H for a\nsingle-storey stair.";
            _singleHeightContent = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = Padding.Empty,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { rowHeight, new StackLayoutItem(_height, expand: true) }
            };

            // Schedule FFH fields keep the narrower FfhW width so each LevelRow also fits its
            // count field; they are left out of the LayoutSegW loop below.
            _typFfh.Width = _grdFfh.Width = _bsmFfh.Width = FfhW;
            _multiSchedContent = new StackLayout
            {
                Spacing = 2,
                Padding = Padding.Empty,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayout
                    {
                        // Header row: a blank spacer of label width, then FFH and Count captions
                        // sized like the fields beneath them.
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items =
                        {
                            new Label { Width = LabelW },
                            new StackLayoutItem(new Label { Text = "FFH", Width = FfhW, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor }),
                            new StackLayoutItem(new Label { Text = "Count", Width = 36, Font = ZTokens.HintFont, TextColor = ZTokens.HintColor }),
                        }
                    },
                    ZDialog.VStack(6, HorizontalAlignment.Left,
                        ZDialog.LevelRow(LabelW, "Typical", _typFfh, _typCount, "Typical upper storeys (stacked highest)."),
                        ZDialog.LevelRow(LabelW, "Ground", _grdFfh, _grdCount, "Ground storey (z = 0 at its floor)."),
                        ZDialog.LevelRow(LabelW, "Basement", _bsmFfh, _bsmCount, "Below-grade storeys (fall below z = 0).")
                    )
                }
            };

            _heightBox = new Panel { Content = _singleHeightContent };

            // Widens the single-value fields to LayoutSegW, overriding CtrlW; the schedule fields
            // are left out so their FFH and Count layout holds.
            foreach (ZNumberField n in new[] { _height, _target, _width, _going, _treadThk, _riserThk, _nosing,
                                               _slabThk, _rampSlabThk, _monoTilt,
                                               _strThick, _strDepth, _railInset })
                n.Width = LayoutSegW;

            _dimStack = new StackLayout { Padding = new Padding(10), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };

            // Dimension rows; RebuildDims arranges them into the GENERAL /
            // RISER / TREAD groups by construction type (Riser T, Nosing and
            // Tread T are plank-only, Going applies to all three).
            _rowRiser = ZDialog.NumberFieldRow("Riser", _target, "Target riser HEIGHT; per storey\nN = round(h / target), then\nR = h / N (equal risers).");
            _rowWidth = ZDialog.NumberFieldRow("Width", _width, "Stair width W, constant along the path.");
            _rowGoing = ZDialog.NumberFieldRow("Going", _going, "Tread depth G (horizontal run per tread).");

            _treadThkRow = new Panel { Content = ZDialog.NumberFieldRow("Tread T", _treadThk, "Tread board thickness.") };
            _riserThkRow = new Panel { Content = ZDialog.NumberFieldRow("Riser T", _riserThk, "Riser board thickness.") };
            _nosingRow   = new Panel { Content = ZDialog.NumberFieldRow("Nosing", _nosing, "Tread front overhang past the riser face.") };

            _slabRow = new Panel { Content = ZDialog.NumberFieldRow("Slab T", _slabThk,
                "Monolithic waist-slab thickness (vertical),\nmeasured down from the nosing line. Also\nthe landing thickness.") };
            _monoTiltRow = new Panel { Content = ZDialog.NumberFieldRow("Tilt", _monoTilt,
                "Monolithic + Egress only: each riser\nleans back by this angle from vertical\n(degrees); its bottom tucks forward\nunder the tread above by Riser x\ntan(angle), an undercut riser with the\nnosing overhanging it. Treads stay\nflat. 0 = plain vertical risers.") };
            _rampSlabRow = new Panel { Content = ZDialog.NumberFieldRow("Ramp T", _rampSlabThk,
                "Ramp slab thickness (vertical). Also the\nlanding thickness. Independent of\nMonolithic's Slab T.") };

            var stringerContent = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            ZDialog.AddSpaced(stringerContent,
                ZDialog.NumberFieldRow("Stringer T", _strThick, "Stringer plank thickness (perpendicular\nto the stair side)."), 6);
            ZDialog.AddSpaced(stringerContent,
                ZDialog.NumberFieldRow("Stringer D", _strDepth, "Stringer structural depth below the nosing\nline (in Monolithic, capped so it never dips\nbelow the waist soffit)."), 6);
            _stringerContent = stringerContent;
            _stringerRows = new Panel { Content = _stringerContent };

            // railing guide row
            _railInsetContent = ZDialog.NumberFieldRow("Rail Inset", _railInset, "Handrail guide inward offset from each\nstair edge (only when there is no\nstringer to ride).");
            _railInsetRow = new Panel { Content = _railInsetContent };

            // Both sections get the same 348 px width, so their frames align.
            const int sectionW = 348;
            var sections = new DynamicLayout
            {
                Spacing = new Size(0, 8),
            };
            sections.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = layoutTop, Width = sectionW } });
            sections.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = _dimStack, Width = sectionW } });
            sections.Add(null);

            var pageStack = new DynamicLayout
            {
                Spacing = new Size(0, 8),
                Padding = new Padding(12),
            };
            pageStack.Add(sections);
            pageStack.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));

            Content = pageStack;
        }

        // --- WIRING

        void Wire()
        {
            // Every numeric field previews on each value change and recomputes with weld: true
            // once a slider drag ends, so welding is skipped during the drag itself.
            foreach (var n in new[] { _height, _target, _going, _width, _treadThk, _riserThk, _nosing,
                                      _slabThk, _rampSlabThk, _monoTilt, _strThick, _strDepth, _railInset,
                                      _typFfh, _typCount, _grdFfh, _grdCount, _bsmFfh, _bsmCount })
            {
                n.ValueChanged += (_, __) => Refresh();
                n.DragEnded += (_, __) => Refresh(weld: true);
            }

            // Guarded by _suspend so the reset handler's LoadGlobal can set the type without a
            // rebuild; reset then calls UpdateConstruction itself.
            _construction.SelectedIndexChanged += (_, __) =>
            {
                if (_suspend) return;
                UpdateConstruction();
                Refresh();
            };
            _style.SelectedIndexChanged += (_, __) =>
            {
                if (_suspend) return;
                // Must use the same list as PopulateStyles: index 1 maps to C in Multiple mode and
                // to L in Single mode.
                var styles = _storyMode.SelectedIndex == 1
                    ? new[] { StairStyle.U, StairStyle.C }
                    : new[] { StairStyle.Straight, StairStyle.L, StairStyle.U, StairStyle.Z, StairStyle.C };
                // The clamp turns an index of -1, from a dropdown with no selection, into the
                // first style.
                _pendingStyle = styles[Math.Clamp(_style.SelectedIndex, 0, styles.Length - 1)];
                Refresh();
            };
            _align.SelectedIndexChanged += (_, __) => Refresh();

            _mirror.CheckedChanged += (_, __) => Refresh();
            // The entry landing decides whether the Tilt row shows in Monolithic, so the dimension
            // rows are rebuilt through UpdateConstruction.
            _snap.CheckedChanged += (_, __) => { UpdateAlignEnabled(); UpdateConstruction(); Refresh(); };

            // A story mode change swaps the height content, the style list and the entry-landing
            // checkbox state before recomputing.
            _storyMode.SelectedIndexChanged += (_, __) =>
            {
                UpdateStoryMode();
                UpdateAlignEnabled();
                UpdateConstruction();
                Refresh();
            };

            _even.CheckedChanged += (_, __) => Refresh();

            // Manual stop heights: recompute on every edit.
            _customLandH.TextChanged += (_, __) => { if (!_suspend) Refresh(); };

            // These switches enable or disable their sections, so the rows are rebuilt before the
            // recompute.
            _landing.CheckedChanged += (_, __) => { RebuildDims(); Refresh(); };
            _stringer.CheckedChanged += (_, __) => { RebuildDims(); Refresh(); };
            _railing.CheckedChanged += (_, __) => { RebuildDims(); Refresh(); };
            _cutBelowGround.CheckedChanged += (_, __) => Refresh();

            _unit.SelectedIndexChanged += (_, __) =>
            {
                // Reselecting the current unit just recomputes.
                if (_unit.SelectedIndex == _curUnit) { Refresh(); return; }
                // Stores the outgoing unit's values under its own keys. The incoming unit's fields
                // then load that unit's own remembered set rather than a converted copy, so 3000
                // mm does not become 118.1 inch.
                SaveLengths(_curUnit);
                // Manual heights live in display units - convert them with the
                // fields so the parsed text stays in the new unit's terms.
                var oldUnit = _curUnit == 0 ? UnitSystem.Millimeters : UnitSystem.Inches;
                // By this point _unit already shows the new unit, so ToModel in the parse and
                // FromModel here cancel out, leaving the numbers as typed; UnitScale then treats
                // them as old-unit values. In a mm model switching to inch, 1200 stays 1200 mm and
                // is written back as 47.2.
                var heights = ParseCustomLandingHeights()
                    .Select(h => FromModel(h) * RhinoMath.UnitScale(oldUnit, _doc.ModelUnitSystem)).ToList();
                _curUnit = _unit.SelectedIndex;
                // Suspended so that each LoadLengths setter does not trigger its own compute.
                _suspend = true;
                LoadLengths(_curUnit);
                UpdateVisualRanges();
                ZDialog.SetExampleText(_customLandH, _curUnit == 0 ? "e.g. 1200, 2800" : "e.g. 48, 110");
                SetCustomLandingHeightsText(heights);
                _suspend = false;
                Refresh();
            };

            // Only a visible window bakes; OnClosed reads _kept, and the settings are saved only
            // here, not on Cancel.
            _btnApply.Click += (_, __) => { if (Visible) { _kept = true; SaveSettings(); Close(); } };
            _btnCancel.Click += (_, __) => Close();
            _btnReset.Click += (_, __) =>
            {
                // Reset uses the built-in defaults without touching the stored settings; the start
                // edge, the region and the replace list stay unchanged.
                _suspend = true;
                _curUnit = ZDialog.DefaultUnitIndex(_doc);
                _unit.SelectedIndex = _curUnit;
                LoadGlobal(defaultsOnly: true);
                LoadLengths(_curUnit, defaultsOnly: true);
                UpdateVisualRanges();
                // Clears the manual landing heights.
                ZDialog.SetExampleValue(_customLandH, null);
                _suspend = false;
                // re-derive the story-mode / construction dependent controls
                UpdateStoryMode();
                // These run after _suspend is cleared, so the style dropdown, the entry landing
                // and the dimension rows match the restored defaults before the final Refresh.
                UpdateConstruction();
                UpdateAlignEnabled();
                Refresh();
            };
        }

        // Length inputs are in the selected display unit; geometry is in
        // model units, so convert at that boundary.
        UnitSystem DisplayUnit =>
            _unit.SelectedIndex == 0 ? UnitSystem.Millimeters : UnitSystem.Inches;
        /// <summary>
        /// Reads the unit from the selector, not from _curUnit. Example: with mm display in an inch
        /// model, 254 is scaled by UnitScale(mm, inch) to 10.
        /// </summary>
        double ToModel(double v) => DisplayUnit != _doc.ModelUnitSystem
            ? v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem)
            : v;
        /// <summary>
        /// Inverse of ToModel; when the display and model units are equal, both return the value
        /// unchanged.
        /// </summary>
        double FromModel(double v) => DisplayUnit != _doc.ModelUnitSystem
            ? v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit)
            : v;

        ZStairParams CurrentParams()
        {
            // Every length goes through ToModel, while MonoTiltDeg stays in degrees. The code
            // standard is fixed to IBC, here as in BuildCodeNotes.
            var levels = ScheduleLevels(out int bsm);
            // Align and Construction indices are clamped to 0..2, and Style comes from
            // _pendingStyle rather than from the dropdown index.
            return new ZStairParams
            {
                Height = ToModel(_height.Value),
                TargetRiser = ToModel(_target.Value), Going = ToModel(_going.Value), Width = ToModel(_width.Value),
                TreadThick = ToModel(_treadThk.Value), RiserThick = ToModel(_riserThk.Value),
                Nosing = ToModel(_nosing.Value),
                Align = (StairAlign)Math.Clamp(_align.SelectedIndex, 0, 2),
                Mirror = _mirror.Checked == true,
                Snap = _snap.Checked == true,
                StartEdge = _startEdge,
                Style = CurrentStyle(),
                Code = StairCodeStd.IBC,
                Enforce = _landing.Checked == true,
                EvenLandings = _even.Checked == true,
                Construction = (StairConstruction)Math.Clamp(_construction.SelectedIndex, 0, 2),
                MonoTiltDeg = _monoTilt.Value,
                SlabThickness = ToModel(_slabThk.Value),
                RampSlabThickness = ToModel(_rampSlabThk.Value),
                Stringer = _stringer.Checked == true,
                StringerThick = ToModel(_strThick.Value),
                StringerDepth = ToModel(_strDepth.Value),
                Railing = _railing.Checked == true,
                RailInset = ToModel(_railInset.Value),
                Levels = levels,
                Basements = bsm,
                CutBelowGround = _cutBelowGround.Checked == true,
                CustomLandingHeights = ParseCustomLandingHeights(),
            };
        }

        // Manual custom landing heights, comma-separated: unparsable/empty
        // parts are simply ignored (the code's own max-consecutive-risers
        // landings still apply).
        List<double> ParseCustomLandingHeights()
        {
            // Parses with the invariant culture, so a comma only separates entries and a dot marks
            // decimals; "1200, abc,,2800" yields 1200 and 2800, each converted to model units.
            var result = new List<double>();
            foreach (string part in ZDialog.ExampleValue(_customLandH).Split(','))
                if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    result.Add(ToModel(v));
            return result;
        }

        void SetCustomLandingHeightsText(List<double> modelHeights)
        {
            // An empty list passes null to clear the box; otherwise the values go back to display
            // units with at most one decimal and are joined with ", ".
            ZDialog.SetExampleValue(_customLandH,
                modelHeights.Count == 0
                    ? null
                    : string.Join(", ", modelHeights.Select(h => FromModel(h).ToString("0.#", CultureInfo.InvariantCulture))));
        }

        List<StoreyLevel> ScheduleLevels(out int bsm)
        {
            // Returns an empty list and bsm = 0 in Single mode. Tiers are added in the order
            // Basement, Ground, Typical, each only when its FFH and count are both above 0, and
            // bsm reports the basement count only when that tier is included. Example: Basement 0,
            // Ground 6000 x 1 and Typical 4500 x 3 give two levels and bsm 0.
            var levels = new List<StoreyLevel>();
            bsm = 0;
            if (_storyMode.SelectedIndex != 1) return levels;
            // Counts are truncated to int.
            int nb = (int)_bsmCount.Value;
            int ng = (int)_grdCount.Value;
            int nt = (int)_typCount.Value;
            if (_bsmFfh.Value > 0 && nb > 0) { levels.Add(new StoreyLevel("Basement", ToModel(_bsmFfh.Value), nb)); bsm = nb; }
            if (_grdFfh.Value > 0 && ng > 0) levels.Add(new StoreyLevel("Ground", ToModel(_grdFfh.Value), ng));
            if (_typFfh.Value > 0 && nt > 0) levels.Add(new StoreyLevel("Typical", ToModel(_typFfh.Value), nt));
            return levels;
        }

        void ApplyParams(ZStairParams p)
        {
            // Preset values are in model units; FromModel turns them into the unit already set on
            // the selector.
            _height.Value = FromModel(p.Height);
            _target.Value = FromModel(p.TargetRiser); _going.Value = FromModel(p.Going);
            _width.Value = FromModel(p.Width);
            _treadThk.Value = FromModel(p.TreadThick); _riserThk.Value = FromModel(p.RiserThick);
            _nosing.Value = FromModel(p.Nosing);
            _construction.SelectedIndex = (int)p.Construction;
            _slabThk.Value = FromModel(p.SlabThickness);
            _monoTilt.Value = p.MonoTiltDeg;
            _rampSlabThk.Value = FromModel(p.RampSlabThickness);
            _align.SelectedIndex = (int)p.Align;
            // The style goes to _pendingStyle; PopulateStyles later selects it in the dropdown or
            // coerces it for Multiple mode.
            _pendingStyle = p.Style;
            _mirror.Checked = p.Mirror;
            _even.Checked = p.EvenLandings; _landing.Checked = p.Enforce;
            _stringer.Checked = p.Stringer;
            _strThick.Value = FromModel(p.StringerThick); _strDepth.Value = FromModel(p.StringerDepth);
            _railing.Checked = p.Railing; _railInset.Value = FromModel(p.RailInset);
            _snap.Checked = p.Snap;
            _cutBelowGround.Checked = p.CutBelowGround;
            // Story mode follows from whether the preset carries a schedule.
            _storyMode.SelectedIndex = p.Levels.Count > 0 ? 1 : 0;  // Multiple : Single
            ApplySchedule(p.Levels);
            SetCustomLandingHeightsText(p.CustomLandingHeights);
        }

        void ApplySchedule(List<StoreyLevel> levels)
        {
            // All tiers are zeroed first, so a tier that is missing from levels stays off.
            _typFfh.Value = _grdFfh.Value = _bsmFfh.Value = 0;
            _typCount.Value = _grdCount.Value = _bsmCount.Value = 0;
            foreach (var l in levels)
            {
                // Tiers are matched by label prefix, ignoring case: labels starting with b go to
                // Basement, g to Ground, and anything else, including an empty or null label, to
                // Typical. A later level in the same tier overwrites an earlier one.
                string lab = (l.Label ?? "").Trim().ToLowerInvariant();
                if (lab.StartsWith("base") || lab.StartsWith("b"))
                { _bsmFfh.Value = FromModel(l.Height); _bsmCount.Value = l.Count; }
                else if (lab.StartsWith("gro") || lab.StartsWith("g"))
                { _grdFfh.Value = FromModel(l.Height); _grdCount.Value = l.Count; }
                else
                { _typFfh.Value = FromModel(l.Height); _typCount.Value = l.Count; }
            }
        }

        ZStairEngine.Result Compute(bool weld = false)
        {
            // Builds from the current controls on each call, so the preview and the bake share one
            // path.
            var p = CurrentParams();
            // The profile factory gets the millimetre-to-model scale: 1 in a mm model, 1/25.4 in
            // an inch model.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, _doc.ModelUnitSystem);
            var profile = StairCodeProfile.For(p.Code, unitScale);
            // p.Enforce, from the Landing switch, is passed to the build separately, along with
            // the weld flag.
            return ZStairEngine.Build(p, _region, _doc.ModelAbsoluteTolerance, profile, p.Enforce, weld);
        }

        // Multi-story mode swaps the Height row for the Level Heights
        // schedule inside _heightBox and constrains Style to what stacks
        // cleanly: only U and C are valid in multi. The entry-landing
        // checkbox is enabled only in multi.
        void UpdateStoryMode()
        {
            bool multi = _storyMode.SelectedIndex == 1;
            _heightBox.Content = multi ? _multiSchedContent : _singleHeightContent;
            // PopulateStyles can change _pendingStyle, turning Straight, L or Z into U when
            // Multiple is chosen.
            PopulateStyles(multi);
            _snap.Enabled = multi;
            // Unchecking the entry landing raises its CheckedChanged, which rebuilds the dimension
            // rows and refreshes unless suspended.
            if (!multi) _snap.Checked = false; // single story: no entry landing
            // Multi story: the toggle adds the egress shaft's full-width
            // entry door landing.
            _snap.Text = "Add Entry Landing";
            _snap.ToolTip = "Multiple story only. Egress enclosed\nshaft (IBC): flights hug the walls, the\nbody shifts in one landing depth with a\nfull-width entry door landing, turn\nlandings >= stair width. Disables Align.";
        }

        void UpdateAlignEnabled()
        {
            // Align is enabled unconditionally; callers invoke this after story, entry-landing and
            // reset changes.
            _align.Enabled = true;
        }

        // Ramp forces the stringer off and disables it; leaving Ramp turns
        // it back on. Then the Dimensions rows are rebuilt for the type.
        void UpdateConstruction()
        {
            // Ramp is construction index 2.
            bool ramp = _construction.SelectedIndex == 2;
            // Remember whether the switch was enabled before updating it.
            bool stringerWasEnabled = _stringer.Enabled;
            _stringer.Enabled = !ramp;
            if (ramp)
            {
                // Unchecking fires the stringer handler, which rebuilds the dimension rows and
                // refreshes unless suspended.
                if (_stringer.Checked == true) _stringer.Checked = false;
            }
            else if (!stringerWasEnabled)
            {
                // Reached only on the move out of Ramp, when the switch had been disabled; a
                // change from Plank to Monolithic keeps the user's stringer choice.
                _stringer.Checked = true;
            }
            RebuildDims();
        }

        // Rebuilds the Dimensions section's contents (GENERAL / RISER /
        // TREAD groups, then the LANDING / STRINGER / RAILING PROFILE
        // sections) for the current construction type and switches.
        void RebuildDims()
        {
            // isStringer is false in Ramp even if the switch stays checked, and it drives both the
            // stringer rows and the rail inset.
            bool isMono = _construction.SelectedIndex == 1, isRamp = _construction.SelectedIndex == 2, isPlank = !isMono && !isRamp,
                isStringer = _stringer.Checked == true && !isRamp;

            bool isRailing = _railing.Checked == true;
            // Each call clears and rebuilds every group; the row controls persist, and only their
            // containers are new.
            _dimStack.Items.Clear();

            var generalRows = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Width = 328
            };
            ZDialog.AddSpaced(generalRows, _heightBox, 6);
            ZDialog.AddSpaced(generalRows, _rowWidth, 6);
            if (isMono) // Slab T in Monolithic; Tilt only with the entry landing on
            {
                ZDialog.AddSpaced(generalRows, _slabRow, 6);
                if (_snap.Checked == true) ZDialog.AddSpaced(generalRows, _monoTiltRow, 6);
            }
            if (isRamp) // ramp slab only for Ramp
                ZDialog.AddSpaced(generalRows, _rampSlabRow, 6);
            var generalPanel = new Panel();
            // The open flag and its setter keep the expanded state across rebuilds; GENERAL is the
            // only header drawn without a top rule.
            ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(ShortLabelW, LayoutSegW, "GENERAL", generalPanel, generalRows, _generalOpen, o => _generalOpen = o, showTopRule: false), 6);
            ZDialog.AddSpaced(_dimStack, generalPanel, 6);

            var riserRows = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Width = 328
            };
            ZDialog.AddSpaced(riserRows, _rowRiser, 6);
            if (isPlank) ZDialog.AddSpaced(riserRows, _riserThkRow, 6); // plank-only (monolithic/ramp risers are the slab)
            var riserPanel = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(ShortLabelW, LayoutSegW, "RISER", riserPanel, riserRows, _riserOpen, o => _riserOpen = o), 6);
            ZDialog.AddSpaced(_dimStack, riserPanel, 6);

            var treadRows = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Width = 328
            };
            ZDialog.AddSpaced(treadRows, _rowGoing, 6);
            // Nosing and Tread T appear only for Plank; Going shows for all three types.
            if (isPlank) { ZDialog.AddSpaced(treadRows, _nosingRow, 6); ZDialog.AddSpaced(treadRows, _treadThkRow, 6); }

            var treadPanel = new Panel();
            ZDialog.AddSpaced(_dimStack, ZDialog.CollapsibleCaptionRow(ShortLabelW, LayoutSegW, "TREAD", treadPanel, treadRows, _treadOpen, o => _treadOpen = o), 6);
            ZDialog.AddSpaced(_dimStack, treadPanel, 6);

            ZDialog.AddSpaced(_dimStack,
                ZDialog.SectionCollapsibleRow(LabelW, LayoutSegW, "LANDING", _landing, _evenRow, _evenContent, out var landingHeader, _landingOpen, o => _landingOpen = o), 6);
            ZDialog.AddSpaced(_dimStack, _evenRow, 6);
            // When auto landings are off, this disables the LANDING header, the Even row and the
            // At Height row together.
            ZDialog.SetSectionEnabled(_landing.Checked == true, landingHeader, _evenRow, _customLandHRow);

            ZDialog.AddSpaced(_dimStack,
                ZDialog.SectionCollapsibleRow(LabelW, LayoutSegW, "STRINGER", _stringer, _stringerRows, _stringerContent, out var strHeader, _stringerOpen, o => _stringerOpen = o), 6);
            ZDialog.AddSpaced(_dimStack, _stringerRows, 6);
            // The stringer rows are disabled when the switch is off or the type is Ramp.
            ZDialog.SetSectionEnabled(isStringer, strHeader, _stringerRows);

            ZDialog.AddSpaced(_dimStack,
                ZDialog.SectionCollapsibleRow(LabelW, LayoutSegW, "RAILING PROFILE", _railing, _railInsetRow, _railInsetContent, out var railHeader, _railingOpen, o => _railingOpen = o), 6);
            ZDialog.AddSpaced(_dimStack, _railInsetRow, 6);
            // Rail Inset applies only when the railing is on and there is no stringer for the rail
            // to ride.
            ZDialog.SetSectionEnabled(isRailing && !isStringer, railHeader, _railInsetRow);
        }

        // --- STYLE + UNITS

        StairStyle CurrentStyle() => _pendingStyle;

        void PopulateStyles(bool multi)
        {
            // Saves and restores the previous _suspend rather than clearing it, because the
            // constructor calls this while suspended; setting the items and index here must not
            // reach the style handler.
            bool prev = _suspend; _suspend = true;
            // Straight, L and Z are not offered in Multiple mode, so a pending one of them becomes
            // U; C is kept.
            if (multi && (_pendingStyle == StairStyle.Straight || _pendingStyle == StairStyle.L || _pendingStyle == StairStyle.Z))
                _pendingStyle = StairStyle.U; // default multi story to U
            _style.Items.Clear();
            var styles = multi
                ? new[] { StairStyle.U, StairStyle.C }
                : new[] { StairStyle.Straight, StairStyle.L, StairStyle.U, StairStyle.Z, StairStyle.C };
            foreach (var s in styles)
                _style.Items.Add(StyleNames[(int)s]);
            // A style absent from the list falls back to the first entry, and _pendingStyle is
            // re-read from the final selection so the two agree.
            int sel = Array.IndexOf(styles, _pendingStyle);
            _style.SelectedIndex = sel < 0 ? 0 : sel;
            _pendingStyle = styles[_style.SelectedIndex];
            _suspend = prev;
        }

        List<string> BuildCodeNotes()
        {
            // Lists the IBC profile's limits in display units for the conduit. A null profile
            // gives a single line saying checks are off, and each limit appears only when it is
            // positive.
            var notes = new List<string>();
            double unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, _doc.ModelUnitSystem);
            var profile = StairCodeProfile.For(StairCodeStd.IBC, unitScale);
            if (profile == null) { notes.Add("No code - checks off."); return notes; }
            // Inch values get an inch mark; mm values get no suffix.
            string unitSfx = _unit.SelectedIndex == 0 ? "" : "\"";
            notes.Add($"{profile.Name} - watch:");
            if (profile.RiserMax > 0) notes.Add($"riser ≤ {FromModel(profile.RiserMax):0.#}{unitSfx}" + (profile.RiserMin > 0 ? $" (≥ {FromModel(profile.RiserMin):0.#}{unitSfx})" : ""));
            if (profile.GoingMin > 0) notes.Add($"tread ≥ {FromModel(profile.GoingMin):0.#}{unitSfx}");
            if (profile.WidthMin > 0) notes.Add($"width ≥ {FromModel(profile.WidthMin):0.#}{unitSfx}");
            if (profile.MaxFlightRise > 0) notes.Add($"flight rise ≤ {FromModel(profile.MaxFlightRise):0.#}{unitSfx}");
            if (profile.MaxRisersPerFlight > 0) notes.Add($"≤ {profile.MaxRisersPerFlight} risers/flight");
            if (profile.TwoRGMin > 0 && profile.TwoRGMax > 0) notes.Add($"2R+G {FromModel(profile.TwoRGMin):0.#}–{FromModel(profile.TwoRGMax):0.#}{unitSfx}");
            notes.AddRange(StairCodeProfile.SpecialNotes(StairCodeStd.IBC));
            return notes;
        }

        void Refresh(bool weld = false)
        {
            // Does nothing while suspended, so a bulk load ends in a single compute.
            if (_suspend) return;
            try
            {
                var res = Compute(weld);
                // The mode label shows the floor count only in Multiple mode with more than one
                // floor.
                _conduit.ModeText = _storyMode.SelectedIndex == 1 && res.Floors > 1
                    ? $"Multi ({res.Floors} floors)"
                    : _storyMode.SelectedIndex == 1 ? "Multi" : "Single";
                _conduit.StyleText = StyleNames[(int)CurrentStyle()];
                bool ramp = _construction.SelectedIndex == 2;
                _conduit.TypeText = _construction.SelectedIndex == 1 ? "Monolithic" : ramp ? "Ramp" : "Plank";
                string unitSfx = _unit.SelectedIndex == 0 ? "" : "\"";
                // Ramp has no steps, so the riser, tread and run labels are blank; when
                // RiserVaries is set, the label reads "varies" instead of a value.
                _conduit.RiserText = ramp ? "" : res.RiserVaries ? "varies" : $"{FromModel(res.R):0.##}{unitSfx}";
                bool plank = _construction.SelectedIndex == 0;
                // Plank treads display the actual going plus the nosing: going 280 and nosing 25
                // with mm display in a mm model show 305; Monolithic and Ramp show the going
                // alone.
                double gActualDisp = res.GoingActual + (plank ? ToModel(_nosing.Value) : 0.0);
                _conduit.TreadText = ramp ? "" : $"{FromModel(gActualDisp):0.##}{unitSfx}";  // G + nosing for plank, G for monolithic/ramp
                _conduit.RunsText = ramp ? "" : $"{res.N}";
                _conduit.Notes = BuildCodeNotes();
                _conduit.Warns = res.Warnings;
                // In Ramp the tread pieces are the smooth slab, so they go to SmoothBreps;
                // otherwise the treads join the ordinary brep list.
                if (ramp)
                {
                    _conduit.SmoothBreps = res.Treads.Where(b => b != null).ToList();
                    _conduit.Breps = res.Risers.Concat(res.Nosings).Concat(res.Landings).Where(b => b != null).ToList();
                }
                else
                {
                    _conduit.SmoothBreps = new List<Brep>();
                    _conduit.Breps = res.Treads.Concat(res.Risers).Concat(res.Nosings).Concat(res.Landings).Where(b => b != null).ToList();
                }
                // Null pieces are filtered out before the conduit sees them.
                _conduit.Stringers = res.Stringers.Where(b => b != null).ToList();
                _conduit.Rails = res.Rails.Where(c => c != null).ToList();
                _conduit.Suggest = res.SuggestCorners;
                _conduit.Fits = res.Fits;
            }
            catch (Exception ex)
            {
                // An exception from the build clears the listed preview collections and shows its
                // message as the warning, so the window stays usable.
                _conduit.Breps = new List<Brep>();
                _conduit.SmoothBreps = new List<Brep>();
                _conduit.Stringers = new List<Brep>();
                _conduit.Rails = new List<Curve>();
                _conduit.Boundaries = new List<Curve>();
                _conduit.Midlines = new List<Curve>();
                _conduit.TopFaces = new List<Brep>();
                _conduit.ProjectedRails = new List<Curve>();
                _conduit.Warns = new List<ZWarning> { ex.Message };
            }
            // Redraw runs on both paths, so the viewport matches the conduit's state.
            _doc.Views.Redraw();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The handlers and the conduit are released first on every close, baked or not.
            RhinoDoc.ReplaceRhinoObject -= OnRegionReplaced;
            RhinoDoc.DeleteRhinoObject -= OnRegionDeleted;
            _conduit.SetActive(false);
            if (_kept)
            {
                // Bake from a fresh welded compute rather than the last
                // preview pass.
                var p = CurrentParams();
                // Creates a fresh attribute set per layer, stamped through
                // ZStairByRegionData.Stamp with the stair id, the current parameters and the
                // region, and through ZRevitMapping.Stamp with the tool name.
                ObjectAttributes AttrFor(int layerIdx)
                {
                    var a = new ObjectAttributes { LayerIndex = layerIdx };
                    ZStairByRegionData.Stamp(a, _id, p, _region);
                    ZRevitMapping.Stamp(a, "zStairByRegion");
                    return a;
                }

                // Calls Compute again with weld: true, so the bake reflects the final control
                // state.
                var r = Compute(weld: true);
                // Colour for the Railing sublayer; the line colour is for the tool layer.
                var pageClr = Color.FromArgb(237, 235, 221);
                var lineClr = Color.FromArgb(27, 23, 23);     // off-black
                // A tool layer plus one sublayer per piece type; landings share the Tread
                // sublayer.
                int toolIdx = ZLayers.EnsureToolLayer(_doc, "zStairByRegion", lineClr);
                // per-piece sublayers
                int treadIdx = ZLayers.EnsureSubLayer(_doc, toolIdx, "Tread", ZMaterials.StructuralColor);
                int riserIdx = ZLayers.EnsureSubLayer(_doc, toolIdx, "Riser", ZMaterials.StructuralColor);
                int nosingIdx = ZLayers.EnsureSubLayer(_doc, toolIdx, "Nosing", ZMaterials.StructuralColor);
                int stringerIdx = ZLayers.EnsureSubLayer(_doc, toolIdx, "Stringer", ZMaterials.FrameColor);
                int railingIdx = ZLayers.EnsureSubLayer(_doc, toolIdx, "Railing", pageClr);

                // One undo record covers the deletions and every addition, so a single undo brings
                // back the replaced objects; EndUndoRecord runs in finally even if an add throws.
                uint rec = _doc.BeginUndoRecord("zStairByRegion");
                try
                {
                    // The old objects are removed before the new ones are added, so an edited
                    // stair takes their place.
                    foreach (Guid old in _replace) _doc.Objects.Delete(old, true);
                    var ids = new List<Guid>();

                    // Adds each non-null brep with the shared attributes and records only the ids
                    // that came back non-empty.
                    void Bake(IEnumerable<Brep> breps, int layerIdx)
                    {
                        var attrs = AttrFor(layerIdx);
                        foreach (var brep in breps)
                        {
                            if (brep == null) continue;
                            Guid gid = _doc.Objects.AddBrep(brep, attrs);
                            if (gid != Guid.Empty) ids.Add(gid);
                        }
                    }
                    Bake(r.Treads.Concat(r.Landings), treadIdx);
                    Bake(r.Risers, riserIdx);
                    Bake(r.Nosings, nosingIdx);
                    Bake(r.Stringers, stringerIdx);

                    // optional railing guide curves
                    if (p.Railing)
                    {
                        // Rail curves are added only when Railing was chosen, and null or invalid
                        // curves are skipped.
                        var railAttrs = AttrFor(railingIdx);
                        foreach (Curve c in r.Rails)
                        {
                            if (c == null || !c.IsValid) continue;
                            Guid gid = _doc.Objects.AddCurve(c, railAttrs);
                            if (gid != Guid.Empty) ids.Add(gid);
                        }
                    }

                    // the suggested-corner rectangle, closed, at the region's
                    // Z, on the region object's layer (else the tool layer),
                    // stamped with its fit anchor.
                    if (r.SuggestCorners is Point3d[] sc && sc.Length >= 4)
                    {
                        // The rectangle goes on the region object's layer while that object
                        // exists, and on the tool layer otherwise.
                        int rectLayer = toolIdx;
                        var regionObj = _regionId != Guid.Empty ? _doc.Objects.Find(_regionId) : null;
                        if (regionObj != null) rectLayer = regionObj.Attributes.LayerIndex;
                        // All corners are flattened to the Z of the region's first vertex (0 for
                        // an empty region), and the fifth point repeats the first to close the
                        // rectangle.
                        double z = _region.Count > 0 ? _region[0].Z : 0.0;
                        var rectPl = new Polyline
                        {
                            new Point3d(sc[0].X, sc[0].Y, z),
                            new Point3d(sc[1].X, sc[1].Y, z),
                            new Point3d(sc[2].X, sc[2].Y, z),
                            new Point3d(sc[3].X, sc[3].Y, z),
                            new Point3d(sc[0].X, sc[0].Y, z)
                        };
                        var rectAttrs = AttrFor(rectLayer);
                        // The fit anchor gets the four distinct corners, without the closing
                        // point.
                        ZStairByRegionData.StampFitAnchor(rectAttrs, new[] { rectPl[0], rectPl[1], rectPl[2], rectPl[3] });
                        Guid rgid = _doc.Objects.AddPolyline(rectPl, rectAttrs);
                        if (rgid != Guid.Empty) ids.Add(rgid);
                    }
                    // Every added object goes into one new group.
                    GroupAll(ids);
                }
                finally { _doc.EndUndoRecord(rec); }
            }
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        void GroupAll(List<Guid> ids)
        {
            // Keeps only non-empty ids that still resolve to objects; nothing is grouped if none
            // remain or if the group table returns a negative index.
            var live = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) != null).ToList();
            if (live.Count == 0) return;
            int groupIdx = _doc.Groups.Add();
            if (groupIdx < 0) return;
            foreach (Guid id in live)
            {
                var obj = _doc.Objects.Find(id);
                if (obj == null) continue;
                // The attributes are duplicated, given the group, and written back through
                // ModifyAttributes.
                var attrs = obj.Attributes.Duplicate();
                attrs.AddToGroup(groupIdx);
                _doc.Objects.ModifyAttributes(obj, attrs, true);
            }
        }

        // Re-derive every length-backed field's visual range from its own
        // inch basis whenever the display unit changes.
        void UpdateVisualRanges()
        {
            // Field i pairs with index i of the two inch-basis arrays; the ZDialog helpers receive
            // the mm flag to produce the display-unit ranges.
            bool mm = _unit.SelectedIndex == 0;
            var lengthFields = new[] { _height, _target, _going, _width, _treadThk, _riserThk, _nosing,
                                       _strThick, _strDepth, _slabThk, _rampSlabThk, _railInset };
            for (int i = 0; i < lengthFields.Length; i++)
            {
                var field = lengthFields[i];
                double newMax = ZDialog.VisualMaxFromInch(VisualMaxInchBasis[i], mm);
                double newMin = ZDialog.FromInch(VisualMinInchBasis[i], mm);
                // MaxValue is raised to the new visual maximum when it is lower, and never
                // lowered.
                field.VisualMax = newMax;
                field.VisualMin = newMin;
                // don't let the soft ceiling exceed the real max
                if (field.MaxValue < newMax) field.MaxValue = newMax;
            }
            // The schedule FFH fields use their own basis arrays, in the order Typical, Ground,
            // Basement.
            var schedFields = new[] { _typFfh, _grdFfh, _bsmFfh };
            for (int i = 0; i < schedFields.Length; i++)
            {
                var field = schedFields[i];
                double newMax = ZDialog.VisualMaxFromInch(SchedVisualMaxInchBasis[i], mm);
                double newMin = ZDialog.FromInch(SchedVisualMinInchBasis[i], mm);
                field.VisualMax = newMax;
                field.VisualMin = newMin;
                if (field.MaxValue < newMax) field.MaxValue = newMax;
            }
        }

        void LoadLengths(int unit, bool defaultsOnly = false)
        {
            // Keys look like zStairByRegion_u0_height for mm and zStairByRegion_u1_height for
            // inch; with defaultsOnly the store is not read, and the unit's rows from Defaults and
            // SchedDefaults are used.
            var s = BrabeVikPlugIn.Instance.Settings;
            double Get(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);
            int GetI(string key, int def) => defaultsOnly ? def : s.GetInteger(key, def);
            // d and sd are indexed by position, so their column order must match the Get calls
            // below.
            var d = Defaults[unit];
            string u = $"{KeyPrefix}_u{unit}_";
            _height.Value = Get(u + "height", d[0]);
            _target.Value = Get(u + "target", d[1]);
            _going.Value = Get(u + "going", d[2]);
            _width.Value = Get(u + "width", d[3]);
            _treadThk.Value = Get(u + "treadThk", d[4]);
            _riserThk.Value = Get(u + "riserThk", d[5]);
            _nosing.Value = Get(u + "nosing", d[6]);
            _strThick.Value = Get(u + "strThick", d[7]);
            _strDepth.Value = Get(u + "strDepth", d[8]);
            _slabThk.Value = Get(u + "slabThk", d[9]);
            _rampSlabThk.Value = Get(u + "rampSlabThk", d[10]);
            _railInset.Value = Get(u + "railInset", d[11]);
            var sd = SchedDefaults[unit];
            _typFfh.Value = Get(u + "typFfh", sd[0]);
            // Counts are read and written as integers; their defaults are stored as doubles and
            // cast.
            _typCount.Value = GetI(u + "typCount", (int)sd[1]);
            _grdFfh.Value = Get(u + "grdFfh", sd[2]);
            _grdCount.Value = GetI(u + "grdCount", (int)sd[3]);
            _bsmFfh.Value = Get(u + "bsmFfh", sd[4]);
            _bsmCount.Value = GetI(u + "bsmCount", (int)sd[5]);
        }

        void SaveLengths(int unit)
        {
            // Writes the current field values under the given unit, so callers must pass the unit
            // those values are in, which is _curUnit.
            var s = BrabeVikPlugIn.Instance.Settings;
            string u = $"{KeyPrefix}_u{unit}_";
            s.SetDouble(u + "height", _height.Value);
            s.SetDouble(u + "target", _target.Value);
            s.SetDouble(u + "going", _going.Value);
            s.SetDouble(u + "width", _width.Value);
            s.SetDouble(u + "treadThk", _treadThk.Value);
            s.SetDouble(u + "riserThk", _riserThk.Value);
            s.SetDouble(u + "nosing", _nosing.Value);
            s.SetDouble(u + "strThick", _strThick.Value);
            s.SetDouble(u + "strDepth", _strDepth.Value);
            s.SetDouble(u + "slabThk", _slabThk.Value);
            s.SetDouble(u + "rampSlabThk", _rampSlabThk.Value);
            s.SetDouble(u + "railInset", _railInset.Value);
            s.SetDouble(u + "typFfh", _typFfh.Value);
            s.SetInteger(u + "typCount", (int)_typCount.Value);
            s.SetDouble(u + "grdFfh", _grdFfh.Value);
            s.SetInteger(u + "grdCount", (int)_grdCount.Value);
            s.SetDouble(u + "bsmFfh", _bsmFfh.Value);
            s.SetInteger(u + "bsmCount", (int)_bsmCount.Value);
        }

        void LoadGlobal(bool defaultsOnly = false)
        {
            // Switches that don't depend on the unit. Stored indices are clamped into range.
            // Defaults: Center align, U style, Plank, Single story, and even split, landings,
            // stringer and below-ground trim on, with a tilt of 8 degrees.
            var s = BrabeVikPlugIn.Instance.Settings;
            bool GetB(string key, bool def) => defaultsOnly ? def : s.GetBool(key, def);
            int GetI(string key, int def) => defaultsOnly ? def : s.GetInteger(key, def);
            double GetD(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);
            _align.SelectedIndex = Math.Clamp(GetI("zStairByRegion_align", (int)StairAlign.Center), 0, 2);
            _pendingStyle = (StairStyle)Math.Clamp(GetI("zStairByRegion_style", (int)StairStyle.U), 0, 4);
            _mirror.Checked = GetB("zStairByRegion_mirror", false);
            _snap.Checked = GetB("zStairByRegion_snap", false);
            _even.Checked = GetB("zStairByRegion_even", true);
            _landing.Checked = GetB("zStairByRegion_landing", true);
            _stringer.Checked = GetB("zStairByRegion_stringer", true);
            _railing.Checked = GetB("zStairByRegion_railing", false);
            _cutBelowGround.Checked = GetB("zStairByRegion_cutBelowGround", true);
            _construction.SelectedIndex = Math.Clamp(GetI("zStairByRegion_construction", (int)StairConstruction.Plank), 0, 2);
            _monoTilt.Value = GetD("zStairByRegion_monoTilt", 8.0);
            _storyMode.SelectedIndex = Math.Clamp(GetI("zStairByRegion_storyMode", 0), 0, 1);
        }

        void SaveSettings()
        {
            // Called only from Bake. Lengths go to the current unit's keys, though the unit
            // handler also saves lengths on each switch, even if the dialog is then cancelled.
            var s = BrabeVikPlugIn.Instance.Settings;
            SaveLengths(_curUnit);
            s.SetInteger("zStairByRegion_align", _align.SelectedIndex);
            s.SetInteger("zStairByRegion_style", (int)_pendingStyle);
            s.SetBool("zStairByRegion_mirror", _mirror.Checked == true);
            s.SetBool("zStairByRegion_snap", _snap.Checked == true);
            s.SetBool("zStairByRegion_even", _even.Checked == true);
            s.SetBool("zStairByRegion_landing", _landing.Checked == true);
            s.SetBool("zStairByRegion_stringer", _stringer.Checked == true);
            s.SetBool("zStairByRegion_railing", _railing.Checked == true);
            s.SetBool("zStairByRegion_cutBelowGround", _cutBelowGround.Checked == true);
            s.SetInteger("zStairByRegion_construction", _construction.SelectedIndex);
            s.SetDouble("zStairByRegion_monoTilt", _monoTilt.Value);
            s.SetInteger("zStairByRegion_storyMode", _storyMode.SelectedIndex);
        }

        public bool ShowCentered()
        {
            // If a dialog under the singleton key is already open, it is brought forward. This
            // instance has already subscribed the document events and activated its conduit in the
            // constructor, so those are undone, the form is disposed, and false is returned.
            if (ZDialog.BringToFrontIfOpen(SingletonKey))
            {
                RhinoDoc.ReplaceRhinoObject -= OnRegionReplaced;
                RhinoDoc.DeleteRhinoObject -= OnRegionDeleted;
                _conduit.SetActive(false);
                _doc.Views.Redraw();
                Dispose();
                return false;
            }
            // Otherwise the window opens modelessly, owned by Rhino's main window, attached to
            // ZWindowMemory under the tool name and registered as the singleton.
            Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, "zStairByRegion");
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }

        // Length defaults per display unit.
        static readonly double[][] Defaults = {
            // height   target  going  width  treadT riserT nosing strThick strDepth  slab ramp  inset   (index 0 = mm, 1 = inch)
            new double[] { 3000, 175, 280, 1524, 25, 20, 25,  50,  300, 150, 150,  50 },
            new double[] {  180,   7,  11,   60,  1,  1,  1,   2,   12,   6,   6,   2 },
        };

        // Schedule defaults, order {typFfh, typCount, grdFfh, grdCount, bsmFfh, bsmCount}.
        static readonly double[][] SchedDefaults = {
            //  typFfh typCnt grdFfh grdCnt bsmFfh bsmCnt        (index 0 = mm, 1 = inch)
            new double[] { 4500, 3,  6000, 1, 6000, 1 },
            new double[] {  180, 3,   240, 1,  240, 1 },
        };

        // --- ZNumberField visual range bases (in INCHES) --
        // Only the slider travel; values can still be typed past them.
        // Order MUST match the length field array in UpdateVisualRanges.
        static readonly double[] VisualMaxInchBasis =
            { 120, 4.5, 18, 48, 1, 2, 2, 2, 12, 18, 18, 6 };

        // Inch-basis visual floor per length field, same order.
        static readonly double[] VisualMinInchBasis =
            { 120, 2, 0.01, 30, 0.5, 0, 0, 0.01, 9, 0, 0, 0 };

        // Schedule FFH visual range, inch basis.
        static readonly double[] SchedVisualMaxInchBasis = { 120, 180, 180 };
        /// <summary>
        /// Indices 0 to 2 pair with _typFfh, _grdFfh and _bsmFfh in UpdateVisualRanges; like the
        /// length bases, they set slider travel only.
        /// </summary>
        static readonly double[] SchedVisualMinInchBasis = { 120, 120, 120 };
    }
}
