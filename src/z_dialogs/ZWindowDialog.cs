#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using DrawColor = System.Drawing.Color;

namespace BrabeVik {
    /// <summary>
    /// Live parametric window dialog.
    ///
    /// Create mode (no existingId): the host wall is hidden while the dialog
    /// is open, so it doesn't obscure the preview and the user can see the
    /// new frame/sash/glass where they'd naturally be. Cancel restores the
    /// wall and bakes nothing; Apply cuts the opening into the wall, restores
    /// it and bakes the window.
    ///
    /// Edit mode (existingId given): pre-fills from a previously baked
    /// window. Apply replaces the old window geometry instead of baking a new
    /// one alongside it; the wall is left alone. Cancel bakes nothing.
    /// </summary>
    internal class ZWindowDialog : Form {

        // ============================================================
        // ---------------------------- Fields ------------------------
        // ============================================================
        private const string KeyPrefix = "zWindow";

        // Width of every input control.
        private const int CtrlW = 150;

        // Sash defaults (inch): operable types use a 2in sash, Fixed a 1in bead.
        private const double SashDefault = 2d;
        private const double BeadDefault = 1d;

        /// <summary>
        /// Parallel to TypeNames, which fills the dropdown in this order. Index 0 must stay Fixed,
        /// since RebuildForType and Reset select 0 to mean Fixed.
        /// </summary>
        private static readonly WindowType[] AllTypes = { WindowType.Fixed, WindowType.Hung, WindowType.Casement, WindowType.Sliding };
        private static readonly string[] TypeNames = { "Fixed", "Hung", "Casement", "Sliding" };
        /// <summary>
        /// Order must match the ArcStyle enum values, which CurrentArcStyle casts from the index.
        /// </summary>
        private static readonly string[] ArcStyleNames = { "Bead", "Fan" };

        // Per-unit defaults, indexed mm(0)/inch(1).
        private static readonly double[][] Defaults = {
            new double[] { 64,  100, 12.7, 300 },  // mm: fw, fd, glassThick, topSplitDist
            new double[] { 2.5, 4,   0.5,  12  }   // inch
        };
        // Inch-based VisualMax for frame width, frame depth, glass thickness
        // and split height; converted when the mm unit is active.
        private static readonly double[] VisualMaxInchBasis = { 1.25, 2, 0.5, 24 };
        // Inch-based visual minimum for the same four inputs; converted when
        // the mm unit is active. 0 means the slider starts at 0.
        private static readonly double[] VisualMinInchBasis = { 0, 0, 0.25, 0 };

        // Document the dialog works in.
        private readonly RhinoDoc _doc;
        private readonly Guid _wallId;
        private readonly int _wallFaceIndex;
        private readonly Guid _curveId;
        private readonly ZWindowConduit _conduit = new ZWindowConduit();
        // Stable id for this window's geometry, stamped into every baked
        // piece so it can be found again after baking. New random guid in
        // create mode; passed in when editing an existing window.
        private readonly Guid _id;
        // Objects this bake should delete first, so that new geometry replaces
        // them instead of leaving stale geometry behind. Empty in the plain
        // create flow.
        private readonly List<Guid> _replace;
        private readonly bool _isEdit;
        /// <summary>
        /// Set only by Apply. OnClosed bakes only when it is true.
        /// </summary>
        private bool _kept;
        private bool _suspend = true;
        /// <summary>
        /// Unit whose lengths are currently in the fields. Inside the unit handler it still names
        /// the old unit until the old values are saved.
        /// </summary>
        private int _curUnit; // 0 = mm, 1 = inch

        // ---- Controls -----------------------------------------------
        private readonly DropDown _type;
        private readonly DropDown _hinge;
        private readonly ZSegment _unit;
        // Combination window. Amount applies to the piece BELOW the horizontal
        // transom, if one exists; otherwise the whole opening.
        private readonly ZToggleSwitch _divisionsEnabled;
        private readonly ZNumberField _divisions;
        private readonly ZToggleSwitch _horizontalSplit;
        private readonly ZToggleSwitch _glassSplitEnabled;
        // The transom's rules: a straight-edged boundary gets the fixed-height
        // fallback, an arched one springs from its curved top.
        private readonly ZNumberField _topSplitDistance;
        private readonly ZNumberField _springOffset;
        private readonly DropDown _arcStyle;
        private readonly ZNumberField _rayCount;
        private readonly ZCheckBox _hubRing;
        private readonly ZNumberField _frameWidth;
        private readonly ZNumberField _frameDepth;
        private readonly ZNumberField _sashWidth;
        private readonly ZNumberField _sashDepth;
        private readonly ZNumberField _glassThickness;
        private readonly ZNumberField _rows;
        private readonly ZNumberField _cols;
        // Preview/render-only open amount (0-100%). Only shown for non-Fixed
        // types.
        private readonly ZNumberField _openAmount;
        // Sash/SashDepth rows and the Sash section's header label: labeled
        // "Bead" instead of "Sash" for Fixed types.
        private Control _sashRow = new Panel();
        private Control _sashDepthRow = new Panel();
        private Label _sashSubHeaderLabel = new Label();
        // True while the sash rows show bead captions (Fixed), null before it
        // is first set. Only a Fixed <-> operable change updates the labels
        // and values.
        private bool? _sashRowIsBeadMode;
        private Control _hingeRow = new Panel();
        // Preview/render-only open amount row, shown only when _type is not
        // Fixed (Fixed has no moving panel). Built by BuildContent like every
        // other input; visible toggled in RebuildForType.
        private Control _openAmountRow = new Panel();
        // Named so each input's row can be placed independently.
        private Control _divisionsRow = new Panel();
        private Control _rowsRow = new Panel();
        private Control _colsRow = new Panel();
        // The transom's fallback-height and arch controls; which are shown is
        // set per boundary in RebuildForType.
        private Control _topSplitDistanceRow = new Panel();
        private Control _springOffsetRow = new Panel();
        private Control _arcStyleRow = new Panel();
        private Control _rayCountRow = new Panel();
        private Control _hubRingRow = new Panel();
        private Control _unitRow = new Panel();
        private Control _typeRow = new Panel();
        // Collapsible bodies of the DIVISION box's sections.
        private readonly Panel _divisionsSlot = new Panel();
        private readonly Panel _transomSlot = new Panel();
        private readonly Panel _glassSplitSlot = new Panel();
        private Control _transomContent = new Panel();
        private Control _divisionsSection = new Panel();
        private Control _transomSection = new Panel();
        private Control _glassSplitSection = new Panel();
        // Division box (DIVISION GroupBox) content: Combination Window section,
        // horizontal split section, then the glass split section.
        private readonly StackLayout _divisionBoxContent;
        private bool _divisionsOpen = true;
        private bool _transomOpen = true;
        private bool _glassSplitOpen = true;
        private StackLayout _layoutContent = new StackLayout();

        private readonly Button _btnApply;
        private readonly Button _btnCancel;
        private readonly Button _btnReset;
        private readonly ZDebouncer _debouncer;

        // ============================================================
        // ------------------- Singleton Creation ---------------------
        // ============================================================

        public ZWindowDialog(Guid wallId, int wallFaceIndex, Guid curveId, RhinoDoc doc)
            : this(wallId, wallFaceIndex, curveId, doc,
                   preset: null, existingId: null, replace: null) { }

        // Edit path: a previously baked window. Apply replaces the old
        // geometry and the wall is never hidden or restored.
        public ZWindowDialog(Guid wallId, int wallFaceIndex, Guid curveId, RhinoDoc doc,
                             ZWindowEngine.Params preset, Guid existingId, List<Guid> replace, int unitIndex)
            : this(wallId, wallFaceIndex, curveId, doc,
                   (preset, unitIndex), existingId, replace) { }

        // Single implementation behind both public constructors. preset == null
        // always means create mode.
        private ZWindowDialog(Guid wallId, int wallFaceIndex, Guid curveId, RhinoDoc doc,
                              (ZWindowEngine.Params Params, int UnitIndex)? preset, Guid? existingId,
                              List<Guid>? replace) {
            _doc = doc;
            _wallId = wallId;
            _wallFaceIndex = wallFaceIndex;
            _curveId = curveId;
            // Every baked piece is stamped with this id. Edit mode keeps the old window's id.
            _id = existingId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            // Edit mode is keyed on existingId. Both public constructors pass existingId and a
            // preset together.
            _isEdit = existingId != null;

            Title = _isEdit ? "Edit Window" : "Create Window";
            ZDialog.MakeFixed(this);

            _type = new DropDown { Width = CtrlW, Height = 18 };
            _hinge = new DropDown { Width = CtrlW, Height = 18 };
            _unit = new ZSegment(new[] { "mm", "inch" }) { Width = CtrlW };
            _divisionsEnabled = new ZToggleSwitch();
            // Combination units range 2..8. 1 (no combination) is expressed by the toggle being
            // off.
            _divisions = new ZNumberField { MinValue = 2, MaxValue = 8, VisualMax = 4, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            _horizontalSplit = new ZToggleSwitch();
            _glassSplitEnabled = new ZToggleSwitch();
            // Transom fallback defaults: VisualMax 24in on any size opening
            // (wide/flat transom heights); VisualMin stays 0 so the slider
            // starts at its left edge.
            _topSplitDistance = Num(0, 10000, 2, 24);
            _springOffset = Num(0, 10000, 2, 24);
            _arcStyle = new DropDown { Width = CtrlW, Height = 18 };
            _rayCount = new ZNumberField { MinValue = 1, MaxValue = 12, VisualMax = 6, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            _hubRing = new ZCheckBox { Text = "Hub Ring", Checked = true };
            // The last argument is the visual max, not a starting value. LoadSettings/ApplyPreset
            // set the values, and UpdateVisualRanges later replaces the visual max.
            _frameWidth = Num(0, 10000, 2, 2.5);
            _frameDepth = Num(0, 10000, 2, 4);
            _sashWidth = Num(0, 10000, 2, 2);
            _sashDepth = Num(0, 10000, 2, 2);
            // The 0.001 minimum keeps glass thickness above zero.
            _glassThickness = Num(0.001, 10000, 2, 1);
            // 1..21 rows or columns, sent to the engine as 0..20.
            _rows = new ZNumberField { MinValue = 1, MaxValue = 21, VisualMax = 7, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            _cols = new ZNumberField { MinValue = 1, MaxValue = 21, VisualMax = 7, DecimalPlaces = 0, Increment = 1, Width = CtrlW };
            // Preview/render-only open amount. DecimalPlaces 0 (whole percents),
            // step 5, range 0-100.
            _openAmount = new ZNumberField { MinValue = 0, MaxValue = 100, VisualMax = 100, DecimalPlaces = 0, Increment = 5, Width = CtrlW };

            _divisionBoxContent = new StackLayout { Padding = new Padding(10), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };

            _btnApply = ZDialog.Btn("Bake");
            _btnCancel = ZDialog.Btn("Cancel");
            _btnReset = ZDialog.Btn("Reset");

            // Rapid input changes collapse into one RecomputePreview call after the delay.
            _debouncer = new ZDebouncer(0.12);
            _debouncer.Bind(RecomputePreview);

            foreach (string name in TypeNames) _type.Items.Add(name);
            _hinge.Items.Add("Left");
            _hinge.Items.Add("Right");

            // ---- Initial values ----------------------------------------
            if (preset != null) {
                ApplyPreset(preset.Value);
            }
            else {
                LoadSettings();
            }

            // Arched-top boundary heuristic: default the control to enabled.
            // Skipped when a preset is present, so that the window's
            // original split state is preserved.
            if (preset == null) {
                var curve = LiveGeo(_curveId) as Curve;
                // Only the toggle's initial state is set here. The user can still turn it off
                // unless RebuildForType forces it on.
                if (curve != null && ZWindowEngine.ContainsArc(curve, _doc.ModelAbsoluteTolerance)) {
                    _horizontalSplit.Checked = true;
                }
            }

            BuildContent();
            // Wire runs only after ApplyPreset/LoadSettings, so setting the initial control values
            // fires none of this dialog's handlers.
            Wire();
            // Must be set before the first RebuildForType: there it already equals isFixed, so no
            // mode change is seen and the sash values from the preset or the saved settings are
            // not overwritten with the bead/sash defaults. It must also precede
            // UpdateVisualRanges, which picks the sash VisualMax basis from it.
            _sashRowIsBeadMode = CurrentType() == WindowType.Fixed;
            UpdateVisualRanges();
            _conduit.Enabled = true;
            // _suspend starts true so nothing set during construction triggers a preview. It is
            // cleared before RebuildForType because RebuildForType may force the type or toggles,
            // and those changes should queue a preview.
            _suspend = false;
            RebuildForType();

            // Watch for the wall/boundary being edited out from under us while
            // this dialog is open (see OnReplaceObject below).
            RhinoDoc.ReplaceRhinoObject += OnReplaceObject;

            // Create mode: hide the host wall right away, so the user can see
            // the new window (and its frame/sash/glass) in context instead of
            // it being buried inside/behind the wall. Edit mode leaves the
            // wall alone.
            if (!_isEdit) HideWall();

            OnInput();
        }

        // ---- Create-mode wall hide/restore and post-bake cut --------
        private void HideWall() {
            var wallObj = _doc.Objects.FindId(_wallId);
            if (wallObj == null) return;
            _doc.Objects.Hide(wallObj, true);
        }

        private void RestoreWall() {
            var wallObj = _doc.Objects.FindId(_wallId);
            if (wallObj == null) return;
            _doc.Objects.Show(wallObj, true);
        }

        // Boolean-difference the window's opening solid out of the host wall,
        // committing the cut through a Replace on the wall object.
        private void CutWallOpening(GeometryBase wallGeo, Curve boundary, double tol) {
            var wallObj = _doc.Objects.FindId(_wallId);
            if (wallObj == null) return;
            var openingBrep = ZWindowEngine.BuildCutSolid(wallGeo, _wallFaceIndex, boundary, tol);
            if (openingBrep == null) {
                RhinoApp.WriteLine("zWindow: could not build a cutting solid, wall left unchanged.");
                return;
            }

            // Surfaces and extrusions are turned into a brep for the boolean. Anything else cannot
            // be cut.
            Brep? wallBrep = wallGeo as Brep
                             ?? (wallGeo as Surface)?.ToBrep()
                             ?? (wallGeo as Extrusion)?.ToBrep();
            if (wallBrep == null) {
                RhinoApp.WriteLine("zWindow: wall geometry is not a solid brep, cannot cut, wall left unchanged.");
                return;
            }

            Brep[]? result;
            try {
                // Any exception from the boolean is handled like an empty result: the wall is left
                // unchanged.
                result = Brep.CreateBooleanDifference(new[] { wallBrep }, new[] { openingBrep }, tol);
            }
            catch {
                result = null;
            }

            if (result == null || result.Length == 0) {
                RhinoApp.WriteLine("zWindow: wall cut failed (boolean produced no result), wall left unchanged.");
                return;
            }

            // Create mode hid the wall, so it is shown again here before the Replace.
            if (wallObj.IsLocked) _doc.Objects.Unlock(_wallId, true);
            if (wallObj.IsHidden) _doc.Objects.Show(_wallId, true);

            foreach (var r in result) r.Faces.SplitKinkyFaces(tol);
            Brep[] toReplace = result.Length > 1
                ? Brep.JoinBreps(result, tol) ?? result
                : result;

            var wallAttrs = wallObj.Attributes.Duplicate();
            // Replace keeps _wallId. The attributes are duplicated beforehand so the delete+re-add
            // fallback keeps the wall's layer and other attributes.
            bool replaced = _doc.Objects.Replace(_wallId, toReplace[0]);

            if (!replaced) {
                // The fallback wall gets a new id, different from _wallId.
                RhinoApp.WriteLine("zWindow: Objects.Replace failed on the wall, falling back to delete+re-add (new object id).");
                bool deleted = _doc.Objects.Delete(_wallId, true);
                if (!deleted) RhinoApp.WriteLine("zWindow: DEBUG - failed to delete the original wall object, it may be left behind uncut.");
                Guid newWallId = _doc.Objects.AddBrep(toReplace[0], wallAttrs);
                if (newWallId == Guid.Empty)
                    RhinoApp.WriteLine("zWindow: DEBUG - failed to add the cut wall replacement, wall geometry may be lost.");
            }

            // Any further pieces left after the join are added as separate objects with the wall's
            // attributes.
            for (int i = 1; i < toReplace.Length; i++)
                _doc.Objects.AddBrep(toReplace[i], wallAttrs);
        }

        // If the wall or boundary curve gets edited out from under an open
        // dialog, refresh the preview (LiveGeo re-reads the now-current live
        // geometry on every recomputation) when the edit belongs to one of
        // our two source objects.
        private void OnReplaceObject(object? sender, RhinoReplaceObjectEventArgs e) {
            // Only replacements of the wall or the boundary curve matter here.
            if (e.ObjectId != _wallId && e.ObjectId != _curveId) return;
            // Deferred to the UI loop rather than run inside the document's replace notification.
            // Refresh still honors _suspend and the debounce.
            Application.Instance.AsyncInvoke(Refresh);
        }

        private GeometryBase? LiveGeo(Guid id) => _doc.Objects.FindId(id)?.Geometry;

        // Every control's caption label is supplied by its row, so only the
        // control itself needs a width.
        private static ZNumberField Num(double min, double max, int dec, double visualMax)
            => new ZNumberField { MinValue = min, MaxValue = max, VisualMax = visualMax,
                                  DecimalPlaces = dec, Width = CtrlW };

        // ============================================================
        // ------------------- Build Layout ---------------------------
        // ============================================================

        // BuildContent defines every form input row once, in one place: the
        // LAYOUT rows, the DIVISION rows, the DIMENSIONS sections, and the
        // Reset/Apply/Cancel row. RebuildForType only repositions these same
        // row objects.
        private void BuildContent() {
            _sashRow = ZDialog.NumberFieldRow("Sash Width", _sashWidth, "Sash frame mullion width\n(Hung/Casement/Sliding) or the framing\nbead's width (Fixed).");
            _sashDepthRow = ZDialog.NumberFieldRow("Sash Depth", _sashDepth, "Sash depth along the wall normal\n(Hung/Casement/Sliding) or the framing\nbead's depth (Fixed). Clamped to at\nmost half the Frame Depth so it always\nfits within the frame.");
            _hingeRow = ZDialog.DropDownRow("Hinge/Slide", _hinge, "Casement: hinge side.\nSliding: active (sliding) panel side.");
            _openAmountRow = ZDialog.NumberFieldRow("Open Amount", _openAmount, "Preview/render-only: how open the\noperable sash is (0 = closed).\nHung: lower panel rises.\nCasement: sash swings out on its hinge.\nSliding: active panel slides over.\n100% = the physical limit for each\n(Hung/Sliding: fully overlapping the\nother panel; Casement: 90°).");
            _divisionsRow = ZDialog.NumberFieldRow("Amount", _divisions, "Combination window: number of\nside-by-side units, separated by\nmullions. Applies to the piece BELOW\nthe horizontal transom, if one exists;\notherwise the whole opening.");
            _rowsRow = ZDialog.NumberFieldRow("Rows", _rows, "Number of horizontal glass rows the pane\nis split into (1 = no split).");
            _colsRow = ZDialog.NumberFieldRow("Columns", _cols, "Number of vertical glass columns the pane\nis split into (1 = no split).");

            _topSplitDistanceRow = ZDialog.NumberFieldRow("Split At", _topSplitDistance, "Horizontal split height, measured down\nfrom the boundary's top. Used only when\nthe boundary has NO curved top (fully\nstraight-edged); ignored if it has an arc.");
            _springOffsetRow = ZDialog.NumberFieldRow("Spring Offset", _springOffset, "Horizontal split offset from an arc's\ntrue springline, moving DOWN toward the\nsill. 0 = split exactly at the\nspringline. Used only when the boundary\nHAS a curved top.");
            foreach (string name in ArcStyleNames) _arcStyle.Items.Add(name);
            _arcStyleRow = ZDialog.DropDownRow("Arc Style", _arcStyle, "How the arched transom piece is built:\nBead (plain framed pane), Fan (radial\nspokes). Only applies when Transom is\non AND the boundary has a curved top.");
            _rayCountRow = ZDialog.NumberFieldRow("Ray Count", _rayCount, "Fan style: number of interior radiating\nbars, evenly spaced across the arc,\nconverging at its true center.");
            _hubRing.ToolTip = "Fan style: small ring the rays emerge\nfrom. Unchecked: rays converge straight\nto the arc's true center point, no ring.";
            // The checkbox IS its row (it carries its own "Hub Ring" text).
            _hubRingRow = _hubRing;

            _divisionsEnabled.ToolTip = "Combination window: side-by-side units\nseparated by mullions.";
            _horizontalSplit.ToolTip = "Horizontal split adding a fixed transom\npiece above the operable sash(es).";

            // ---- LAYOUT rows --------------------------------------------
            _layoutContent = new StackLayout { Padding = new Padding(10), Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left };
            _unitRow = ZDialog.SegmentRow("Unit", _unit, "Display unit for all length inputs;\nvalues are converted to the model's\nunits on bake.", new[] { "mm: metric.", "inch: imperial." });
            _typeRow = ZDialog.DropDownRow("Type", _type, "Opening type.");

            // ---- DIMENSION rows -----------------------------------------
            var frameRow = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Frame Width", _frameWidth, "Outer frame mullion width (in-plane\ninset from the opening boundary)."),
                ZDialog.NumberFieldRow("Frame Depth", _frameDepth, "Outer frame depth, extruded inward\nalong the wall normal."));
            var sashRows = ZDialog.VStack(6, HorizontalAlignment.Left,
                _sashRow,
                _sashDepthRow);
            var glassRows = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Glass Thick", _glassThickness, "Glass pane thickness."));

            // Three collapsible sections: Frame, Sash and Glass.
            var frameSectionContent = new Panel();
            var sashSectionContent = new Panel();
            var glassSectionContent = new Panel();
            Control frameSection, sashSection, glassSection;
            frameSection = ZDialog.CollapsibleCaptionRow(90, CtrlW, "Frame", frameSectionContent, frameRow, out _, true, null, false);
            sashSection = ZDialog.CollapsibleCaptionRow(90, CtrlW, "Sash", sashSectionContent, sashRows, out _sashSubHeaderLabel, true, null, true);
            glassSection = ZDialog.CollapsibleCaptionRow(90, CtrlW, "Glass", glassSectionContent, glassRows, out _, true, null, true);
            var dimensionContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                frameSection,
                frameSectionContent,
                sashSection,
                sashSectionContent,
                glassSection,
                glassSectionContent);
            dimensionContent.Padding = new Padding(10);

            // Shared by all three boxes.
            const int sectionW = 268;
            var content = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
            // 3 boxes at a minimum readable width exceed the shared CtrlW, so
            // only these boxes are widened (CtrlW and the buttons/row beneath
            // stay unchanged).
            var layoutBox = new GroupBox { Text = "LAYOUT" };
            layoutBox.Content = new Panel { Content = _layoutContent, Width = sectionW };
            content.Add(layoutBox);
            var divisionBox = new GroupBox { Text = "DIVISION" };
            divisionBox.Content = new Panel { Content = _divisionBoxContent, Width = sectionW };
            content.Add(divisionBox);

            var dimensionBox = new GroupBox { Text = "DIMENSIONS" };
            dimensionBox.Content = new Panel { Content = dimensionContent, Width = sectionW };
            content.Add(dimensionBox);

            // ---- Commit buttons -----------------------------------------
            content.Add(ZDialog.ButtonRow(new[] { _btnReset },
                                          new[] { _btnApply, _btnCancel }));

            Content = content;
        }

        private void Wire() {
            // Any new numeric input must be added here, or editing it will not refresh the
            // preview.
            foreach (var f in new[] { _frameWidth, _frameDepth, _sashWidth, _sashDepth, _glassThickness, _rows, _cols, _divisions, _topSplitDistance, _springOffset, _rayCount, _openAmount }) {
                f.ValueChanged += (_, __) => OnInput();
            }
            // Frame Depth/Sash Depth/Glass Thickness can each shrink once
            // another one changes (e.g. glass thickness above FrameDepth/2,
            // frame depth shrunk below SashDepth), so re-clamp the whole chain
            // on any of the three, covering both grow and shrink directions.
            _frameDepth.ValueChanged += (_, __) => ClampSashDepth();
            _sashDepth.ValueChanged += (_, __) => ClampSashDepth();
            _glassThickness.ValueChanged += (_, __) => ClampSashDepth();

            // Unit switch: save the old unit's lengths, then load the new
            // unit's lengths and visual ranges without triggering previews.
            _unit.SelectedIndexChanged += (_, __) => {
                int newUnit = _unit.SelectedIndex;
                // Reached when code sets the same index again, e.g. LoadSettings on Reset. Nothing
                // is saved or loaded then.
                if (newUnit == _curUnit) { OnInput(); return; }
                SaveLengths(_curUnit);
                _curUnit = newUnit;
                // Suppresses the previews that LoadLengths' value changes would each trigger. The
                // single OnInput below replaces them.
                _suspend = true;
                LoadLengths(_curUnit);
                UpdateVisualRanges();
                _suspend = false;
                OnInput();
            };

            _type.SelectedIndexChanged += (_, __) => { RebuildForType(); OnInput(); };
            _arcStyle.SelectedIndexChanged += (_, __) => { RebuildForType(); OnInput(); };
            _hinge.SelectedIndexChanged += (_, __) => OnInput();
            _horizontalSplit.CheckedChanged += (_, __) => { RebuildForType(); OnInput(); };
            _divisionsEnabled.CheckedChanged += (_, __) => { RebuildForType(); OnInput(); };
            _glassSplitEnabled.CheckedChanged += (_, __) => { RebuildForType(); OnInput(); };
            _hubRing.CheckedChanged += (_, __) => OnInput();

            // Setting _kept before Close is what makes OnClosed bake. Any other close, including
            // the window's own close button, bakes nothing.
            _btnApply.Click += (_, _) => { if (Visible) { _kept = true; SaveSettings(); Close(); } };
            _btnCancel.Click += (_, _) => Close();
            // Reset also resets the type to Fixed and the unit to the document default.
            _btnReset.Click += (_, _) => { LoadSettings(defaultsOnly: true); UpdateVisualRanges(); RebuildForType(); OnInput(); };
            // Swallow the End key while focus is inside this dialog.
            KeyDown += (_, e) => { if (e.Key == Keys.End) e.Handled = true; };
        }

        // ============================================================
        // ------------------- Conditional visibility -----------------
        // ============================================================
        private void RebuildForType() {
            // --- Operable-type gating ---
            // Operable types are offered only where the boundary supports
            // them; otherwise the type is forced back to Fixed.
            var curveForGate = LiveGeo(_curveId) as Curve;
            // A missing curve counts as eligible, so the type isn't locked while the boundary
            // cannot be read.
            bool opsEligible = curveForGate == null
                || ZWindowEngine.SupportsOperableTypes(curveForGate, _doc.ModelAbsoluteTolerance);
            // Index 0 is Fixed (AllTypes[0]). Changing it fires the type handler, which runs
            // RebuildForType again.
            if (!opsEligible && _type.SelectedIndex != 0) _type.SelectedIndex = 0;
            _type.Enabled = opsEligible;

            var t = CurrentType();
            bool isFixed = t == WindowType.Fixed;
            bool operable = !isFixed;

            // ---- Window Dimension (sash row is bead-mode when Fixed) -----
            _sashRow.Visible = true;
            _sashDepthRow.Visible = true;
            _hingeRow.Visible = t == WindowType.Casement || t == WindowType.Sliding;
            // When Fixed (bead mode) the Sash/SashDepth rows are titled "BEAD"
            // and captioned "Bead Width"/"Bead Depth", and both values are
            // reset to the mode's default (1in bead, 2in sash).
            // Only done on an actual mode transition (_sashRowIsBeadMode), not
            // on every RebuildForType run, so the user's input is kept when
            // there is no mode change to act on.
            if (_sashRowIsBeadMode != isFixed) {
                _sashRowIsBeadMode = isFixed;
                _sashSubHeaderLabel.Text = isFixed ? "BEAD" : "SASH";
                if (_sashWidth.ExternalLabel != null)
                    _sashWidth.ExternalLabel.Text = isFixed ? "Bead Width" : "Sash Width";
                if (_sashDepth.ExternalLabel != null)
                    _sashDepth.ExternalLabel.Text = isFixed ? "Bead Depth" : "Sash Depth";
                bool mm = _unit.SelectedIndex == 0;
                double defaultSash = isFixed ? BeadDefault : SashDefault;
                _sashWidth.Value = ZDialog.FromInch(defaultSash, mm);
                _sashDepth.Value = ZDialog.FromInch(defaultSash, mm);
                UpdateVisualRanges();
            }
            // Fixed has no moving panel, so it has no open amount.
            _openAmountRow.Visible = operable;

            // ---- Window Layout: Combination Window / Glass Split -----------
            // Sliding on an arched boundary forces the Horizontal Split on;
            // an opening that doesn't support operable types turns both the
            // split and the combination window off.
            var curve = LiveGeo(_curveId) as Curve;
            bool hasArc = curve != null && ZWindowEngine.ContainsArc(curve, _doc.ModelAbsoluteTolerance);
            bool isSemicircularBoundary = curve != null && ZWindowEngine.IsSemicircularArc(curve, _doc.ModelAbsoluteTolerance);
            bool hingePanelsConflict = t == WindowType.Sliding && hasArc;
            // Sliding on an arched boundary always forces the split on, and the toggle is disabled
            // below so it cannot be turned off.
            if (hingePanelsConflict && _horizontalSplit.Checked != true) _horizontalSplit.Checked = true;
            if (!opsEligible) {
                if (_horizontalSplit.Checked != false) _horizontalSplit.Checked = false;
                if (_divisionsEnabled.Checked != false) _divisionsEnabled.Checked = false;
            }
            _horizontalSplit.Enabled = opsEligible && !hingePanelsConflict;
            _divisionsEnabled.Enabled = opsEligible;

            bool horizontalSplit = _horizontalSplit.Checked == true;
            bool hasDivisions = _divisionsEnabled.Checked == true;

            // The section rows are rebuilt on every run. The open/closed state lives in
            // _divisionsOpen etc. through the callback, so collapsing survives a rebuild.
            _divisionsSection = ZDialog.SectionCollapsibleRow(90, CtrlW, "Horizontal Split", _divisionsEnabled, _divisionsSlot, _divisionsRow, out var divisionsEnabledLabel, _divisionsOpen, o => _divisionsOpen = o, false);
            ZDialog.SetSectionEnabled(hasDivisions, divisionsEnabledLabel, _divisionsRow);

            // The transom's body depends on its own boundary: the fixed-
            // height fallback on a straight-edged one, the spring offset on
            // an arched one, plus the arc style (and for the fan its ray
            // count and hub ring) on a semicircular arch. Grayed out until
            // the Horizontal Split toggle is on.
            var transomPanel = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Left, Width = 248 };
            // Exactly one of these two rows is shown: the fixed-height split for a straight-edged
            // boundary, the spring offset for an arched one.
            if (!hasArc) ZDialog.AddSpaced(transomPanel, _topSplitDistanceRow, 6);
            if (hasArc) ZDialog.AddSpaced(transomPanel, _springOffsetRow, 6);
            // Arc style, and the fan's rays and hub ring, are offered only for a semicircular
            // arch.
            bool arcBearingTransom = hasArc && isSemicircularBoundary;
            if (arcBearingTransom) ZDialog.AddSpaced(transomPanel, _arcStyleRow, 6);

            if (arcBearingTransom && CurrentArcStyle() == ArcStyle.Fan) {
                ZDialog.AddSpaced(transomPanel, _rayCountRow, 6);
                ZDialog.AddSpaced(transomPanel, _hubRingRow, 6);
            }
            _transomContent = transomPanel;

            _transomSection = ZDialog.SectionCollapsibleRow(90, CtrlW, "Transom", _horizontalSplit, _transomSlot, _transomContent, out var transomEnabledLabel, _transomOpen, o => _transomOpen = o, true);
            ZDialog.SetSectionEnabled(horizontalSplit, transomEnabledLabel, _transomContent);

            var glassInner = ZDialog.VStack(6, HorizontalAlignment.Left, _rowsRow, _colsRow);
            glassInner.Width = 248;
            bool glassSplitOn = _glassSplitEnabled.Checked == true;
            _glassSplitSection = ZDialog.SectionCollapsibleRow(90, CtrlW, "Glass Split", _glassSplitEnabled, _glassSplitSlot, glassInner, out var glassSplitEnabledLabel, _glassSplitOpen, o => _glassSplitOpen = o, true);
            ZDialog.SetSectionEnabled(glassSplitOn, glassSplitEnabledLabel, glassInner);

            // Both boxes are emptied and refilled from the same row objects every run, so the
            // order of the adds below is the on-screen order.
            _layoutContent.Items.Clear();
            ZDialog.AddSpaced(_layoutContent, _unitRow, 6);
            ZDialog.AddSpaced(_layoutContent, _typeRow, 6);
            if (_hingeRow.Visible) ZDialog.AddSpaced(_layoutContent, _hingeRow, 6);
            if (_openAmountRow.Visible) ZDialog.AddSpaced(_layoutContent, _openAmountRow, 6);

            _divisionBoxContent.Items.Clear();
            // On a boundary without operable support, the combination and transom sections are
            // left out and only the glass split remains.
            if (opsEligible) {
                ZDialog.AddSpaced(_divisionBoxContent, _divisionsSection, 6);
                ZDialog.AddSpaced(_divisionBoxContent, _divisionsSlot, 6);
                ZDialog.AddSpaced(_divisionBoxContent, _transomSection, 6);
                ZDialog.AddSpaced(_divisionBoxContent, _transomSlot, 6);
            }
            ZDialog.AddSpaced(_divisionBoxContent, _glassSplitSection, 6);
            ZDialog.AddSpaced(_divisionBoxContent, _glassSplitSlot, 6);
        }

        private ArcStyle CurrentArcStyle() {
            // An unselected dropdown (-1) reads as index 0. The index is cast straight to
            // ArcStyle, so ArcStyleNames must stay in the enum's order.
            int i = System.Math.Clamp(_arcStyle.SelectedIndex, 0, ArcStyleNames.Length - 1);
            return (ArcStyle)i;
        }

        // FrameDepth/Sash Depth/Glass Thickness chain guard, covering both
        // grow and shrink, on any of the three changing: sash depth is capped
        // at FrameDepth/2, and any sash-depth clamp keeps at least
        // max(GlassThickness, 1in).
        private void ClampSashDepth() {
            double maxRecess = _frameDepth.Value * 0.5;
            // Floor is at least 1 in (in display units) or the glass thickness, whichever is
            // larger, but never above the cap. With frame depth 4 in and glass 0.5 in, the cap is
            // 2 and the floor 1. With frame depth 1.5 in, both are 0.75, so sash depth is forced
            // to 0.75.
            double floor = System.Math.Min(System.Math.Max(_glassThickness.Value, FromModel(OneInchInModel())), maxRecess);
            // Setting the value fires ValueChanged again and reruns this method. The second run
            // finds the value in range and stops.
            if (_sashDepth.Value > maxRecess) _sashDepth.Value = maxRecess;
            else if (_sashDepth.Value < floor) _sashDepth.Value = floor;
        }

        // ============================================================
        // ------------------- Data Helpers ---------------------------
        // ============================================================
        private WindowType CurrentType() => AllTypes[Math.Clamp(_type.SelectedIndex, 0, AllTypes.Length - 1)];
        /// <summary>
        /// Anything but index 1, including no selection, is Left.
        /// </summary>
        private HingeDir CurrentHinge() => _hinge.SelectedIndex == 1 ? HingeDir.Right : HingeDir.Left;

        // ============================================================
        // ------------------- Compute / Preview ----------------------
        // ============================================================

        private void OnInput() => Refresh();

        // Display-unit length -> model units.
        private double ToModel(double v) {
            UnitSystem us = _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
            // UnitScale(from, to) is the multiplier. For example, a 64 mm display value in a meter
            // model becomes 64 * 0.001 = 0.064. Matching units skip the scale.
            return us != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(us, _doc.ModelUnitSystem) : v;
        }

        private double FromModel(double v) {
            UnitSystem us = _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
            return us != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(_doc.ModelUnitSystem, us) : v;
        }

        private ZWindowEngine.Params CurrentParams() {
            return new ZWindowEngine.Params {
                Type = CurrentType(),
                Hinge = CurrentHinge(),
                FrameWidth = ToModel(_frameWidth.Value),
                FrameDepth = ToModel(_frameDepth.Value),
                SashWidth = ToModel(_sashWidth.Value),
                SashDepth = ToModel(_sashDepth.Value),
                GlassThickness = ToModel(_glassThickness.Value),
                Rows = _glassSplitEnabled.Checked == true ? (int)Math.Round(_rows.Value) - 1 : 0,
                Cols = _glassSplitEnabled.Checked == true ? (int)Math.Round(_cols.Value) - 1 : 0,
                MinMuntinWidth = OneInchInModel(),
                Divisions = _divisionsEnabled.Checked == true ? (int)Math.Round(_divisions.Value) : 1,
                HorizontalSplit = _horizontalSplit.Checked == true,
                TopSplitDistance = ToModel(_topSplitDistance.Value),
                SpringOffset = ToModel(_springOffset.Value),
                ArcStyle = CurrentArcStyle(),
                RayCount = (int)Math.Round(_rayCount.Value),
                HubRing = _hubRing.Checked == true,
                OpenPercent = _openAmount.Value,
            };
        }

        // 1 inch expressed in model linear units; used as the minimum muntin
        // width and the sash-depth floor.
        private double OneInchInModel() {
            // E.g. 25.4 in a millimeter model, 1 in an inch model.
            return UnitSystem.Inches != _doc.ModelUnitSystem ? RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem) : 1;
        }

        private ZWindowEngine.Result? ComputeResult() {
            var wall = LiveGeo(_wallId);
            var boundary = LiveGeo(_curveId) as Curve;
            // Null when the wall or curve is gone. The preview then shows nothing.
            if (wall == null || boundary == null) return null;
            var p = CurrentParams();

            double tol = _doc.ModelAbsoluteTolerance;
            var result = ZWindowEngine.Build(wall, _wallFaceIndex, boundary, p, tol, out string? skipNote);
            // Printed on every debounced recompute, so a persistent note repeats while the user
            // edits.
            if (skipNote != null) RhinoApp.WriteLine($"zWindow: {skipNote}");
            return result;
        }

        private void Refresh() { if (!_suspend) _debouncer.Trigger(); }

        private void RecomputePreview() {
            if (_suspend) return;
            try {
                var res = ComputeResult();
                _conduit.Frame = res?.Frame ?? new List<Brep>();
                _conduit.Sash = res?.Sash ?? new List<Brep>();
                _conduit.Glass = res?.Glass ?? new List<Brep>();
                _conduit.Muntins = res?.Muntins ?? new List<Brep>();
            }
            catch {
                _conduit.Frame = new List<Brep>();
                _conduit.Sash = new List<Brep>();
                _conduit.Glass = new List<Brep>();
                _conduit.Muntins = new List<Brep>();
            }
            // Redrawn even after a failure so the stale preview is cleared.
            _doc.Views.Redraw();
        }

        protected override void OnClosed(EventArgs e) {
            // Cancel first so a pending debounced recompute cannot run after the conduit is
            // disabled.
            _debouncer.Cancel();
            // Unsubscribing before Bake means the wall Replace done by CutWallOpening does not
            // call back into this closing dialog.
            RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
            _conduit.Enabled = false;
            if (_kept) {
                uint undoRecord = _doc.BeginUndoRecord("zWindow");
                // finally ensures the undo record is closed even if Bake throws.
                try { Bake(); }
                finally { _doc.EndUndoRecord(undoRecord); }
            }
            else if (!_isEdit) {
                RestoreWall();
            }
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        // ============================================================
        // ------------------- Bake -----------------------------------
        // ============================================================

        // Always run as ONE undoable operation (the caller records a single
        // undo record for the whole close, and the wall cut runs inside it
        // too), so a single Undo removes every baked piece (frame, sash,
        // glass, muntins) along with the wall cut.
        private void Bake() {
            var wall = LiveGeo(_wallId);
            var boundary = LiveGeo(_curveId) as Curve;
            if (wall == null || boundary == null) {
                RhinoApp.WriteLine("zWindow: wall or boundary curve no longer exists, bake skipped.");
                // In create mode the wall is shown again, because nothing will be cut.
                if (!_isEdit) RestoreWall();
                return;
            }
            var p = CurrentParams();
            double tol = _doc.ModelAbsoluteTolerance;
            ZWindowEngine.Result resultGeo;
            string? skipNote;
            // Rebuilt from live geometry rather than taken from the preview, so edits to the wall
            // or curve after the last debounced recompute are included.
            resultGeo = ZWindowEngine.Build(wall, _wallFaceIndex, boundary, p, tol, out skipNote);
            if (skipNote != null) RhinoApp.WriteLine($"zWindow: {skipNote}");
            // Nothing is cut or baked when the build is empty, and a hidden wall is shown again.
            if (resultGeo.All().Count == 0) {
                RhinoApp.WriteLine("zWindow: no geometry produced, bake skipped.");
                if (!_isEdit) RestoreWall();
                return;
            }

            // Create-mode only: cut the wall BEFORE baking the piece
            // geometry, then show it again.
            if (!_isEdit) {
                // The cut runs from the pre-cut wall geometry read above. The pieces are built
                // from that same geometry.
                CutWallOpening(wall, boundary, tol);
                // CutWallOpening shows the wall only when the cut succeeds. This also covers its
                // early returns, where the wall would otherwise stay hidden.
                RestoreWall();
            }

            int parentLayer = ZLayers.EnsureToolLayer(_doc, "zWindow", ZLayers.DefaultColor, false);
            int frameLayer = ZLayers.EnsureSubLayer(_doc, parentLayer, "Frame", ZMaterials.FrameColor);
            int sashLayer = ZLayers.EnsureSubLayer(_doc, parentLayer, "Sash", ZMaterials.FrameColor);
            int glassLayer = ZLayers.EnsureSubLayer(_doc, parentLayer, "Glass", ZMaterials.GlassColor);
            int muntinsLayer = ZLayers.EnsureSubLayer(_doc, parentLayer, "Muntins", ZMaterials.FrameColor);

            // Old pieces go after the layers are ensured and before the new pieces are added, all
            // inside the caller's undo record. Ids that no longer exist are skipped.
            foreach (var old in _replace) {
                var oldObj = _doc.Objects.FindId(old);
                if (oldObj == null) continue;
                // Locked or hidden objects are brought back to normal before Delete, as the wall
                // is before its Replace.
                if (oldObj.IsLocked) _doc.Objects.Unlock(old, true);
                if (oldObj.IsHidden) _doc.Objects.Show(old, true);
                if (!_doc.Objects.Delete(old, true))
                    RhinoApp.WriteLine($"zWindow DEBUG: failed to delete old group member {old}");
            }

            var ids = new List<Guid>();

            // A fresh attribute object per brep, so every baked piece carries its own copy of the
            // stamp.
            ObjectAttributes AttrFor(int layerIdx) {
                var a = new ObjectAttributes { LayerIndex = layerIdx };
                // Params are stored in model units (CurrentParams ran ToModel), along with the
                // display unit index. ApplyPreset converts them back with FromModel once that unit
                // is selected.
                ZWindowData.Stamp(a, _id, _wallId, _wallFaceIndex, _curveId, p, _unit.SelectedIndex);
                ZRevitMapping.Stamp(a, "zWindow");
                return a;
            }

            void AddAll(IEnumerable<Brep> breps, int layerIdx) {
                foreach (var b in breps) {
                    Guid id = _doc.Objects.AddBrep(b, AttrFor(layerIdx));
                    if (id != Guid.Empty) ids.Add(id);
                }
            }

            // Frame, sash, glass, then muntins, each on its own layer.
            AddAll(resultGeo.Frame, frameLayer);
            AddAll(resultGeo.Sash, sashLayer);
            AddAll(resultGeo.Glass, glassLayer);
            AddAll(resultGeo.Muntins, muntinsLayer);

            GroupAll(ids);
        }

        private void GroupAll(List<Guid> ids) {
            // Ids are looked up again so that ids whose object can no longer be found are not
            // added to the group.
            var valid = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) != null).ToList();
            if (valid.Count == 0) return;
            int group = _doc.Groups.Add();
            // A failed group add (negative index) leaves the pieces ungrouped but baked.
            if (group < 0) return;
            foreach (var id in valid) {
                var obj = _doc.Objects.Find(id);
                if (obj == null) continue;
                var a = obj.Attributes.Duplicate();
                a.AddToGroup(group);
                _doc.Objects.ModifyAttributes(obj, a, true);
            }
        }

        // ============================================================
        // ------------------- Preset (edit) --------------------------
        // ============================================================
        private void ApplyPreset((ZWindowEngine.Params Params, int UnitIndex) preset) {
            // The unit has to be selected before the FromModel calls below, because FromModel
            // reads _unit.SelectedIndex. Values outside 0..1 clamp, e.g. 5 -> inch.
            _curUnit = Math.Clamp(preset.UnitIndex, 0, 1);
            _unit.SelectedIndex = _curUnit;
            var p = preset.Params;
            // IndexOf returns -1 for a type not in AllTypes; CurrentType then clamps that to
            // Fixed.
            _type.SelectedIndex = Array.IndexOf(AllTypes, p.Type);
            _hinge.SelectedIndex = p.Hinge == HingeDir.Right ? 1 : 0;
            _frameWidth.Value = FromModel(p.FrameWidth);
            _frameDepth.Value = FromModel(p.FrameDepth);
            _sashWidth.Value = FromModel(p.SashWidth);
            _sashDepth.Value = FromModel(p.SashDepth);
            _glassThickness.Value = FromModel(p.GlassThickness);

            // Params carries count minus one, so a stored 0 shows as 1 (no split). CurrentParams
            // subtracts the 1 again.
            _rows.Value = p.Rows + 1;
            _cols.Value = p.Cols + 1;

            // Always on in edit mode; with Rows and Cols of 0 the split produces the same counts
            // as being off.
            _glassSplitEnabled.Checked = true;
            _divisionsEnabled.Checked = p.Divisions > 1;
            // A stored 1 (no combination) leaves the field at its minimum of 2 so the field stays
            // in range when the toggle is turned on.
            _divisions.Value = p.Divisions > 1 ? p.Divisions : _divisions.MinValue;
            _horizontalSplit.Checked = p.HorizontalSplit;
            _topSplitDistance.Value = FromModel(p.TopSplitDistance);
            _springOffset.Value = FromModel(p.SpringOffset);
            _arcStyle.SelectedIndex = Math.Clamp((int)p.ArcStyle, 0, ArcStyleNames.Length - 1);
            _rayCount.Value = p.RayCount;
            _hubRing.Checked = p.HubRing;
            _openAmount.Value = p.OpenPercent;
        }

        // ============================================================
        // ------------------- Visual ranges --------------------------
        // ============================================================

        // Inch-based VisualMax for the sash/bead rows.
        private const double SashVisualMaxBasis = 1d;
        private const double BeadVisualMaxBasis = 1d;

        private void UpdateVisualRanges() {
            bool mm = _unit.SelectedIndex == 0;
            // Order must match VisualMaxInchBasis and VisualMinInchBasis: frame width, frame
            // depth, glass thickness, split height.
            var fields = new[] { _frameWidth, _frameDepth, _glassThickness, _topSplitDistance };
            for (int i = 0; i < fields.Length; i++) {
                var dispMax = ZDialog.VisualMaxFromInch(VisualMaxInchBasis[i], mm);
                var dispMin = ZDialog.FromInch(VisualMinInchBasis[i], mm);
                fields[i].VisualMax = dispMax;
                fields[i].VisualMin = dispMin;
                // MaxValue is only ever raised to reach the visual max, never lowered.
                if (fields[i].MaxValue < dispMax) fields[i].MaxValue = dispMax;
            }

            // Spring Offset shares the transom's 24in basis but always
            // starts at 0in.
            var springMax = ZDialog.VisualMaxFromInch(VisualMaxInchBasis[3], mm);
            _springOffset.VisualMax = springMax;
            _springOffset.VisualMin = 0;
            if (_springOffset.MaxValue < springMax) _springOffset.MaxValue = springMax;

            // Sash Width/Depth use the bead or sash VisualMax basis depending
            // on the current mode; VisualMin stays 0 for both.
            var sashMax = ZDialog.VisualMaxFromInch(_sashRowIsBeadMode == true ? BeadVisualMaxBasis : SashVisualMaxBasis, mm);
            _sashWidth.VisualMax = sashMax; _sashDepth.VisualMax = sashMax;
            _sashWidth.VisualMin = 0;       _sashDepth.VisualMin = 0;
            if (_sashWidth.MaxValue < sashMax) _sashWidth.MaxValue = sashMax;
            if (_sashDepth.MaxValue < sashMax) _sashDepth.MaxValue = sashMax;
        }

        private void LoadLengths(int unit, bool defaultsOnly = false) {
            var s = BrabeVikPlugIn.Instance.Settings;
            double Get(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);

            var d = Defaults[unit];
            // Keys look like "zWindow_u1_frameWidth", so mm and inch values never overwrite each
            // other.
            string prefix = KeyPrefix + "_u" + unit + "_";
            _frameWidth.Value = Get(prefix + "frameWidth", d[0]);
            _frameDepth.Value = Get(prefix + "frameDepth", d[1]);
            _glassThickness.Value = Get(prefix + "glassThickness", d[2]);
            _topSplitDistance.Value = Get(prefix + "topSplitDistance", d[3]);
            // Spring Offset has no saved/default state of its own; always 0
            // on load/reset ("spring right at the arc's true springline").
            _springOffset.Value = 0;
            // Operable types (Hung/Casement/Sliding) use a 2in sash, Fixed uses
            // 1in (bead mode rebrands the same two rows as framing beads).
            double sashDefault = ZDialog.FromInch(CurrentType() == WindowType.Fixed ? BeadDefault : SashDefault, unit == 0);
            _sashWidth.Value = Get(prefix + "sashWidth", sashDefault);
            _sashDepth.Value = Get(prefix + "sashDepth", sashDefault);
        }

        private void SaveLengths(int unit) {
            var s = BrabeVikPlugIn.Instance.Settings;
            string prefix = KeyPrefix + "_u" + unit + "_";
            s.SetDouble(prefix + "frameWidth", _frameWidth.Value);
            s.SetDouble(prefix + "frameDepth", _frameDepth.Value);
            s.SetDouble(prefix + "glassThickness", _glassThickness.Value);
            s.SetDouble(prefix + "topSplitDistance", _topSplitDistance.Value);
            s.SetDouble(prefix + "sashWidth", _sashWidth.Value);
            s.SetDouble(prefix + "sashDepth", _sashDepth.Value);
        }

        private void LoadSettings(bool defaultsOnly = false) {
            var s = BrabeVikPlugIn.Instance.Settings;
            // The unit is not persisted. Each open and each Reset starts from the document's
            // default unit.
            _curUnit = ZDialog.DefaultUnitIndex(_doc);

            // The type must be set before LoadLengths, whose sash default depends on CurrentType.
            // Reset goes back to index 0, Fixed.
            _type.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_type", 0), 0, AllTypes.Length - 1);
            _hinge.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_hinge", 0), 0, 1);
            LoadLengths(_curUnit, defaultsOnly);

            _rows.Value = defaultsOnly ? 2 : s.GetInteger(KeyPrefix + "_rows", 2);
            _cols.Value = defaultsOnly ? 2 : s.GetInteger(KeyPrefix + "_cols", 2);
            _divisionsEnabled.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_divisionsEnabled", false);
            // Glass split defaults on, including after Reset.
            _glassSplitEnabled.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_glassSplitEnabled", true);
            _divisions.Value = defaultsOnly ? 2 : s.GetInteger(KeyPrefix + "_divisions", 2);
            _horizontalSplit.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_horizontalSplit", false);
            _arcStyle.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_arcStyle", 0), 0, ArcStyleNames.Length - 1);
            _rayCount.Value = defaultsOnly ? 3 : s.GetInteger(KeyPrefix + "_rayCount", 3);
            _hubRing.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_hubRing", true);
            _openAmount.Value = defaultsOnly ? 0 : s.GetDouble(KeyPrefix + "_openAmount", 0);
            // Set last. At this point _curUnit already matches, so the unit handler does not save
            // or load any lengths.
            _unit.SelectedIndex = _curUnit;
        }

        private void SaveSettings() {
            var s = BrabeVikPlugIn.Instance.Settings;
            // Raw indices are saved; LoadSettings clamps them back into range.
            s.SetInteger(KeyPrefix + "_type", _type.SelectedIndex);
            s.SetInteger(KeyPrefix + "_hinge", _hinge.SelectedIndex);
            SaveLengths(_curUnit);
            s.SetInteger(KeyPrefix + "_rows", (int)Math.Round(_rows.Value));
            s.SetInteger(KeyPrefix + "_cols", (int)Math.Round(_cols.Value));
            s.SetBool(KeyPrefix + "_divisionsEnabled", _divisionsEnabled.Checked == true);
            s.SetBool(KeyPrefix + "_glassSplitEnabled", _glassSplitEnabled.Checked == true);
            s.SetInteger(KeyPrefix + "_divisions", (int)Math.Round(_divisions.Value));
            s.SetBool(KeyPrefix + "_horizontalSplit", _horizontalSplit.Checked == true);
            s.SetInteger(KeyPrefix + "_arcStyle", _arcStyle.SelectedIndex);
            s.SetInteger(KeyPrefix + "_rayCount", (int)Math.Round(_rayCount.Value));
            s.SetBool(KeyPrefix + "_hubRing", _hubRing.Checked == true);
            s.SetDouble(KeyPrefix + "_openAmount", _openAmount.Value);
        }

        // ============================================================
        // ------------------- Memory + Singleton ---------------------
        // ============================================================
        // Bring-to-front singleton + position memory.

        private const string SingletonKey = KeyPrefix;

        public bool ShowCentered() {
            // This instance was already fully set up (wall hidden in create mode, event
            // subscribed, conduit on), so all of that is undone before it is disposed and the
            // existing dialog is used instead.
            if (ZDialog.BringToFrontIfOpen(SingletonKey)) {
                _debouncer.Cancel();
                RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
                _conduit.Enabled = false;
                if (!_isEdit) RestoreWall();
                _doc.Views.Redraw();
                Dispose();
                return false;
            }
            // Always parent over Rhino's main window.
            Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            // Attached before Show so the remembered position applies on first display.
            ZWindowMemory.Attach(this, KeyPrefix);
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }
    }
}
