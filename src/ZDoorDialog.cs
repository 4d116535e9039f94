/*
 * Runs a non-modal Rhino form where the user sizes and styles a door on one face of a wall, sees
 * it as a live preview, and bakes it into the document on confirm. The constructor fills the
 * controls from a preset (edit) or from stored plug-in settings (create). It then builds the
 * sections and wires the events, and only then clears _suspend so preview work can start. Every
 * input change goes through OnInput and Refresh to a debouncer that calls RecomputePreview, which
 * rebuilds the door with ZDoorEngine and hands the breps to the conduit. On close, a kept dialog
 * bakes inside one undo record: in create mode it cuts the opening into the wall, then deletes
 * replaced objects, adds the door pieces on per-part sublayers and groups them.
 */
using System;
using System.Collections.Generic;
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
    /// Only one door dialog stays open at a time, keyed by SingletonKey; ShowCentered decides
    /// whether this instance is shown or torn down.
    /// </summary>
    internal class ZDoorDialog : Form
    {
        /// <summary>
        /// Prefix of every stored settings key; lengths are kept per unit as prefix_u{unit}_{name},
        /// for example zDoor_u1_width for the inch width.
        /// </summary>
        private const string KeyPrefix = "zDoor";

        // Shared control width so every section lines up.
        private const int CtrlW = 150;

        /// <summary>
        /// Upper bound, in inches, of the Pull Length range when L-Shape Pull is chosen; every
        /// other style uses the 33-inch entry of VisualMaxInchBasis.
        /// </summary>
        private const double LShapePullLengthVisualMax = 36;
        /// <summary>
        /// Registry key for the single open dialog, also used to remember the window placement.
        /// </summary>
        private const string SingletonKey = "zDoor";

        /// <summary>
        /// The index order of these enum arrays is the index order of the matching controls: Type
        /// segment, Side dropdown and Handle dropdown. SelectedIndex is used directly as an array
        /// index, and Array.IndexOf maps back.
        /// </summary>
        private static readonly DoorType[] AllTypes = { DoorType.Single, DoorType.Double };
        private static readonly SidelightMode[] AllSidelights = { SidelightMode.Left, SidelightMode.Right, SidelightMode.Both };
        private static readonly string[] SidelightNames = { "Left", "Right", "Both" };
        private static readonly HandleStyle[] AllHandles = { HandleStyle.Lever, HandleStyle.RoundPull, HandleStyle.CShapePull, HandleStyle.LadderPull, HandleStyle.LShapePull };
        /// <summary>
        /// Parallel to AllHandles, so dropdown index 2 is C-Shape Pull in both arrays.
        /// </summary>
        private static readonly string[] HandleNames = { "Lever", "Round Pull", "C-Shape Pull", "Ladder Pull", "L-Shape Pull" };

        // Default lengths per display unit (0 = mm, 1 = inch).
        private static readonly double[][] Defaults =
        {
            new double[] { 800, 2000, 65, 100, 45, 12.7, 100, 100, 100, 255, 460, 300, 965, 200 }, // mm
            new double[] { 32,  80,   2.5, 4,   1.75, 0.5,  4,   4,   4,   10,  18,  12,  38,  8 }, // inch
        };
        // Per-type default Width — only applied when switching Type, never in LoadLengths/ApplyPreset.
        private static readonly double[] WidthDefaultByType = { 800, 1500 }; // mm: Single, Double
        /// <summary>
        /// Indexed by the Type segment index; ApplyWidthDefaultForType reads this array when the
        /// inch unit is selected.
        /// </summary>
        private static readonly double[] WidthDefaultByTypeInch = { 32, 60 }; // inch

        // ================= Visual range (numeric fields, in inches) =================
        private static readonly double[] VisualMaxInchBasis =
        {
            48,    // Height
            1.5,   // FrameWidth
            3,     // FrameDepth
            1,     // PanelThick
            double.NaN, // Glass Thickness (1 in)
            9,     // Glass Inset Left
            9,     // Glass Inset Right
            6,     // Glass Inset Top
            6,     // Glass Inset Bottom
            24,    // Transom Height
            24,    // Sidelight Width
            24,    // Handle Height
            33,    // Pull Length
        };

        /// <summary>
        /// Lower bounds in inches, matching VisualMaxInchBasis and the field array in
        /// UpdateVisualRanges entry for entry. They are converted to the display unit and also
        /// become each field's hard MinValue.
        /// </summary>
        private static readonly double[] VisualMinInchBasis =
        {
            72,  // Height
            0,   // FrameWidth
            0,   // FrameDepth
            0,   // PanelThick
            0.25, // Glass Thickness
            0,   // Glass Inset Left
            0,   // Glass Inset Right
            0,   // Glass Inset Top
            0,   // Glass Inset Bottom
            0,   // Transom Height
            0,   // Sidelight Width
            24,  // Handle Height
            0,   // Pull Length
        };

        // Per-type Width maximum.
        private static readonly double[] WidthMaxByType = { 1200, 1800 }; // mm: Single, Double
        /// <summary>
        /// Indexed by the Type segment index; UpdateVisualRanges makes the value both the slider
        /// top and the hard MaxValue of Width, so a Single door stops at 1200 mm or 48 in.
        /// </summary>
        private static readonly double[] WidthMaxByTypeInch = { 48, 72 }; // inch

        /// <summary>
        /// Wall id, face index and base point locate the door; they go unchanged to every engine
        /// call and into the data stamped on baked objects.
        /// </summary>
        private readonly RhinoDoc _doc;
        private readonly Guid _wallId;
        private readonly int _wallFaceIndex;
        private readonly Point3d _basePoint;
        /// <summary>
        /// Draws the preview breps; enabled once setup is done, disabled again on close or when
        /// ShowCentered discards this instance.
        /// </summary>
        private readonly ZDoorConduit _conduit = new ZDoorConduit();
        /// <summary>
        /// Door identity stamped on every baked object: the existing id in edit mode, a fresh one
        /// otherwise.
        /// </summary>
        private readonly Guid _id;
        /// <summary>
        /// Ids of earlier door objects that Bake deletes before adding the new pieces; empty when
        /// none were given.
        /// </summary>
        private readonly List<Guid> _replace;
        private readonly bool _isEdit;
        /// <summary>
        /// Set only by the Bake button, so OnClosed knows whether to bake or to discard.
        /// </summary>
        private bool _kept;
        /// <summary>
        /// Starts true so values set during construction schedule no preview. The constructor
        /// clears it after setup, and the unit handler raises it while reloading lengths.
        /// </summary>
        private bool _suspend = true;
        /// <summary>
        /// Unit index whose values the length fields currently hold; SaveLengths uses it as the
        /// slot to store into before the unit changes.
        /// </summary>
        private int _curUnit;
        /// <summary>
        /// Type index seen before the latest Type change; ApplyWidthDefaultForType needs it to tell
        /// whether Width still holds the old type's default.
        /// </summary>
        private int _prevTypeIdx;

        // ================= Controls =================
        private readonly ZSegment _type = new ZSegment("Single", "Double") { Width = CtrlW };
        private readonly ZSegment _hinge = new ZSegment("Left", "Right") { Width = CtrlW };
        private readonly ZSegment _swing = new ZSegment("In", "Out") { Width = CtrlW };
        private readonly ZSegment _unit = new ZSegment("mm", "inch") { Width = CtrlW };

        /// <summary>
        /// Arguments are min, max, decimal places and slider top; UpdateVisualRanges later sets the
        /// bounds for the actual unit.
        /// </summary>
        private readonly ZNumberField _width = Num(0, 10000, 2, 48), _height = Num(0, 10000, 2, 96), _frameWidth = Num(0, 10000, 2, 3), _frameDepth = Num(0, 10000, 2, 6), _panelThickness = Num(0, 10000, 2, 2);
        /// <summary>
        /// A percentage handed to the engine unconverted, unlike the length fields.
        /// </summary>
        private readonly ZNumberField _openAmount = new ZNumberField { MinValue = 0, MaxValue = 100, VisualMax = 100, DecimalPlaces = 0, Increment = 5, Width = CtrlW }; // % (stepper adds/subtracts 5)

        // GLASS section (optional — master toggle, default ON).
        private readonly ZToggleSwitch _hasGlass = new ZToggleSwitch();
        private readonly ZNumberField _glassThickness = Num(0, 10000, 2, 1), _glassInsetLeft = Num(0, 10000, 2, 4), _glassInsetRight = Num(0, 10000, 2, 4), _glassInsetTop = Num(0, 10000, 2, 4), _glassInsetBottom = Num(0, 10000, 2, 10);

        // FRAME section — Transom (optional) & Sidelight (optional), each with its own master toggle.
        private readonly ZToggleSwitch _hasTransom = new ZToggleSwitch();
        private readonly ZNumberField _transomHeight = Num(0, 10000, 2, 18);
        private readonly ZToggleSwitch _sidelightOn = new ZToggleSwitch();
        private readonly DropDown _sidelight = new DropDown { Width = CtrlW, Height = 18 };
        private readonly ZNumberField _sidelightWidth = Num(0, 10000, 2, 12);

        // HANDLE section — style + height.
        private readonly DropDown _handle = new DropDown { Width = CtrlW, Height = 18 };
        private readonly ZNumberField _handleHeight = Num(0, 10000, 2, 38);
        // Pull length, shown only for pull styles; passed to the engine in inches.
        private readonly ZNumberField _pullLength = Num(0, 10000, 2, 8);

        // Placeholder rows, replaced in BuildContent.
        private Control _pullLengthRow = new Panel(), _hingeRow = new Panel(), _unitRow = new Panel();
        /// <summary>
        /// These rows start as empty panels so the Rebuild methods can already run from
        /// LoadSettings or ApplyPreset, before BuildContent replaces them with labelled rows and
        /// rebuilds every section.
        /// </summary>
        private Control _typeRow = new Panel(), _swingRow = new Panel(), _openAmountRow = new Panel();
        private Control _glassThicknessRow = new Panel(), _glassInsetLeftRow = new Panel(), _glassInsetRightRow = new Panel(), _glassInsetTopRow = new Panel(), _glassInsetBottomRow = new Panel();
        private Control _transomHeightRow = new Panel();
        private Control _sidelightRow = new Panel(), _sidelightWidthRow = new Panel();
        private Control _handleRow = new Panel(), _handleHeightRow = new Panel();

        /// <summary>
        /// The sub-section stacks hold rows only. _dimStack and _frameStack are cleared and
        /// refilled by RebuildDimensions and RebuildFrame, and _layoutContent by RebuildForType.
        /// </summary>
        private readonly StackLayout _glassContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _hardwareContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _layoutContent = new StackLayout { Padding = new Padding(10), Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _generalContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _frameGeneralContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _transomContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _sidelightContent = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _dimStack = new StackLayout { Padding = new Padding(10), Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly StackLayout _frameStack = new StackLayout { Padding = new Padding(10), Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Left };

        // Open state of the collapsible sub-sections and the slots that host their content.
        private bool _generalOpen = true, _glassOpen = true, _handleOpen = true, _transomOpen = true, _sidelightOpen = true;
        /// <summary>
        /// Each slot hosts one sub-section's content. The open flags above are passed into the row
        /// builders and updated through callbacks, so a rebuilt section keeps the collapsed state
        /// the user chose.
        /// </summary>
        private readonly Panel _generalSlot = new Panel(), _glassSlot = new Panel(), _handleSlot = new Panel(), _transomSlot = new Panel(), _sidelightSlot = new Panel();
        private readonly Button _btnApply = ZDialog.Btn("Bake");
        private readonly Button _btnCancel = ZDialog.Btn("Cancel");
        private readonly Button _btnReset = ZDialog.Btn("Reset");

        /// <summary>
        /// Bound to RecomputePreview in the constructor; Refresh triggers it, and closing cancels
        /// any pending call.
        /// </summary>
        private readonly ZDebouncer _debouncer;

        /// <summary>
        /// Create mode: no preset and no existing id, so controls come from stored settings and the
        /// wall is hidden while the dialog is open.
        /// </summary>
        public ZDoorDialog(Guid wallId, int wallFaceIndex, Point3d basePoint, RhinoDoc doc)
            : this(wallId, wallFaceIndex, basePoint, doc, null, null, null) { }

        /// <summary>
        /// Edit mode: the preset and unit index fill the controls, and the given existingId turns
        /// on edit mode and is kept on the rebaked objects.
        /// </summary>
        public ZDoorDialog(Guid wallId, int wallFaceIndex, Point3d basePoint, RhinoDoc doc,
            ZDoorEngine.Params preset, Guid existingId, List<Guid> replace, int unitIndex)
            : this(wallId, wallFaceIndex, basePoint, doc, (preset, unitIndex), existingId, replace) { }

        /// <summary>
        /// Order matters: controls are filled before Wire attaches handlers, so those assignments
        /// run no handler. _suspend is cleared last, so the first preview comes from the OnInput
        /// call at the end.
        /// </summary>
        private ZDoorDialog(Guid wallId, int wallFaceIndex, Point3d basePoint, RhinoDoc doc,
            (ZDoorEngine.Params preset, int unitIndex)? preset, Guid? existingId, List<Guid> replace)
        {
            _doc = doc;
            _wallId = wallId;
            _wallFaceIndex = wallFaceIndex;
            _basePoint = basePoint;
            // existingId is null only in create mode, which both picks a fresh id and leaves
            // _isEdit false.
            _id = existingId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            _isEdit = existingId.HasValue;
            Title = _isEdit ? "Edit Door" : "Create Door";

            ZDialog.MakeFixed(this);
            _debouncer = new ZDebouncer(0.12);
            _debouncer.Bind(RecomputePreview);

            // Items go in array order so dropdown indices match AllSidelights and AllHandles.
            foreach (var n in SidelightNames) _sidelight.Items.Add(n);
            foreach (var n in HandleNames) _handle.Items.Add(n);

            if (preset != null)
            {
                ApplyPreset(preset.Value);
            }
            else
            {
                LoadSettings();
            }

            // Records the loaded type so the first Type change compares against it.
            _prevTypeIdx = _type.SelectedIndex;
            BuildContent();
            Wire();
            // Ranges depend on unit, type and handle style, which are all set by this point.
            UpdateVisualRanges();
            RebuildForType();

            _conduit.Enabled = true;
            _suspend = false;
            // A static document event; OnClosed and the discard path in ShowCentered both
            // unsubscribe it.
            RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
            // Only a new door hides the wall, and only a new door cuts it on bake; edit mode
            // leaves the wall visible.
            if (!_isEdit) HideWall();
            // _suspend is now false, so this schedules the first preview.
            OnInput();
        }

        // Hides the host wall while the dialog is open.
        private void HideWall()
        {
            // A wall deleted in the meantime is simply ignored.
            var obj = _doc.Objects.FindId(_wallId);
            if (obj == null) return;
            _doc.Objects.Hide(obj, true);
        }

        private void RestoreWall()
        {
            // Counterpart of HideWall. It runs when a create dialog closes without baking, when
            // Bake stops early, after the cut, and when ShowCentered discards this instance.
            var obj = _doc.Objects.FindId(_wallId);
            if (obj == null) return;
            _doc.Objects.Show(obj, true);
        }

        // Cuts the door opening into the host wall; the first resulting piece replaces the wall object.
        private void CutWallOpening(GeometryBase wallGeo, ZDoorEngine.Params p, double tol)
        {
            var wallObj = _doc.Objects.FindId(_wallId);
            if (wallObj == null) return;             // wall object already gone — nothing to replace onward

            // The cutter is built from the same wall geometry, face, base point, parameters and
            // tolerance that Bake passes to ZDoorEngine.Build.
            var cutter = ZDoorEngine.BuildCutSolid(wallGeo, _wallFaceIndex, _basePoint, p, tol);
            if (cutter == null)
            {
                RhinoApp.WriteLine("zDoor: could not build a cutting solid, wall left unchanged.");
                return;
            }

            // Boolean inputs need a Brep, so a Surface or Extrusion wall is converted first.
            var wallBrep = wallGeo as Brep ?? (wallGeo as Surface)?.ToBrep() ?? (wallGeo as Extrusion)?.ToBrep();
            if (wallBrep == null)
            {
                RhinoApp.WriteLine("zDoor: wall geometry is not a solid brep, cannot cut, wall left unchanged.");
                return;
            }

            // Boolean difference: wall - cutter. Can return 0 results (failure OR complete overlap).
            Brep[] pieces;
            // An exception from the boolean is treated like an empty result: both print the same
            // message and leave the wall untouched.
            try { pieces = Brep.CreateBooleanDifference(new[] { wallBrep }, new[] { cutter }, tol); }
            catch { pieces = null; }

            if (pieces == null || pieces.Length == 0)
            {
                RhinoApp.WriteLine("zDoor: wall cut failed (boolean produced no result), wall left unchanged.");
                return;
            }

            // Each piece has its kinked faces split at the model tolerance before it goes back
            // into the document.
            foreach (var piece in pieces)
            {
                piece.Faces.SplitKinkyFaces(tol);
            }

            // Unlock/Show: a locked or hidden wall object is brought back to normal before it is replaced.
            if (wallObj.IsLocked) _doc.Objects.Unlock(_wallId, true);
            if (wallObj.IsHidden) _doc.Objects.Show(_wallId, true);

            // With more than one piece a join is tried first; if joining returns null, the
            // separate pieces are used as they are.
            Brep[] results = pieces.Length > 1
                ? Brep.JoinBreps(pieces, tol) ?? pieces
                : pieces;

            // Preserve layer/name/group/user data from the original wall object.
            var attrs = wallObj.Attributes.Duplicate();

            // First piece replaces the original wall object (id stays the same); any further pieces (wall split in two by the opening) are added as new objects.
            if (!_doc.Objects.Replace(_wallId, results[0]))
            {
                // Fallback: delete and re-add instead (new id). Should rarely happen — Replace is used first.
                RhinoApp.WriteLine("zDoor: Objects.Replace failed on the wall, falling back to delete+re-add (new object id).");
                // Fallback path: the delete and the add are checked separately, so a failed delete
                // still lets the cut wall be added with the copied attributes.
                if (!_doc.Objects.Delete(_wallId, true))
                {
                    RhinoApp.WriteLine("zDoor: DEBUG - failed to delete the original wall object, it may be left behind uncut.");
                }
                var newId = _doc.Objects.AddBrep(results[0], attrs);
                if (newId == Guid.Empty)
                {
                    RhinoApp.WriteLine("zDoor: DEBUG - failed to add the cut wall replacement, wall geometry may be lost.");
                }
            }

            // Pieces after the first become new objects carrying the wall's copied attributes.
            for (int i = 1; i < results.Length; i++)
            {
                _doc.Objects.AddBrep(results[i], attrs);
            }
        }

        // Refreshes the preview when the host wall object is replaced.
        private void OnReplaceObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Only replacements of the host wall matter; every other object replacement in the
            // document is ignored.
            if (e.ObjectId != _wallId) return;
            // Deferred — no synchronous UI modifications.
            Application.Instance.AsyncInvoke(Refresh);
        }

        // Current geometry of a document object, or null if the object is gone.
        private GeometryBase LiveGeo(Guid id)
        {
            // Looked up on every call rather than cached, so a replaced wall's new geometry
            // reaches the next preview and Bake.
            var obj = _doc.Objects.FindId(id);
            return obj?.Geometry;
        }

        // Numeric field factory.
        private static ZNumberField Num(double min, double max, int dec, double visualMax)
        {
            return new ZNumberField { MinValue = min, MaxValue = max, VisualMax = visualMax, DecimalPlaces = dec, Width = CtrlW };
        }

        // ================= Content assembly — LAYOUT / DIMENSIONS / FRAME =================
        private void BuildContent()
        {
            // LAYOUT section — Unit, Type, Hinge, Swing, Open Amount.
            _unitRow = ZDialog.SegmentRow("Unit", _unit, "Display unit for all length inputs;\nvalues are converted to the model's\nunits on bake.", new[] { "mm: metric.", "inch: imperial." });
            // These rows are built once here; the Rebuild methods only choose which of them appear
            // and in what order.
            _typeRow = ZDialog.SegmentRow("Type", _type, "Single or symmetric Double\n(two equal-width leaves, no center\nmullion).");
            _hingeRow = ZDialog.SegmentRow("Hinge", _hinge, "Hinge side. Single only — Double\nleaves each hinge their own outer\njamb.");
            _swingRow = ZDialog.SegmentRow("Swing", _swing, "Which side of the wall the panel\nswings toward.");
            _openAmountRow = ZDialog.NumberFieldRow("Open Amount", _openAmount, "Preview/render-only: how open the\ndoor is (0 = closed, 100 = 90°).");
            _glassThicknessRow = ZDialog.NumberFieldRow("Glass Thick", _glassThickness, "Glass pane thickness.");
            _glassInsetLeftRow = ZDialog.NumberFieldRow("Inset Left", _glassInsetLeft, "Margin from the leaf's own left\nedge to the glass lite's edge.");
            _glassInsetRightRow = ZDialog.NumberFieldRow("Inset Right", _glassInsetRight, "Margin from the leaf's own right\nedge to the glass lite's edge.");
            _glassInsetTopRow = ZDialog.NumberFieldRow("Inset Top", _glassInsetTop, "Margin from the leaf's own top\nedge to the glass lite's edge.");
            _glassInsetBottomRow = ZDialog.NumberFieldRow("Inset Bottom", _glassInsetBottom, "Margin from the leaf's own bottom\nedge to the glass lite's edge.");

            // DIMENSIONS — Width/Height/Panel Thick, then the Glass rows.
            _generalContent.Items.Clear();
            // GENERAL rows are added only here; later rebuilds change only its collapsed state.
            _generalContent.Items.Add(ZDialog.NumberFieldRow("Width", _width, "Total opening width. Double: each\nleaf = Width/2."));
            _generalContent.Items.Add(ZDialog.NumberFieldRow("Height", _height, "Opening height, measured up from\nthe picked base point."));
            _generalContent.Items.Add(ZDialog.NumberFieldRow("Panel Thick", _panelThickness, "Solid door leaf thickness along\nthe wall normal."));
            // The glass rows are created a second time here, and these later instances are the
            // ones RebuildGlassContent places.
            _glassThicknessRow = ZDialog.NumberFieldRow("Glass Thick", _glassThickness, "Glass pane thickness.");
            _glassInsetLeftRow = ZDialog.NumberFieldRow("Inset Left", _glassInsetLeft, "Margin from the leaf's own left\nedge to the glass lite's edge.");
            _glassInsetRightRow = ZDialog.NumberFieldRow("Inset Right", _glassInsetRight, "Margin from the leaf's own right\nedge to the glass lite's edge.");
            _glassInsetTopRow = ZDialog.NumberFieldRow("Inset Top", _glassInsetTop, "Margin from the leaf's own top\nedge to the glass lite's edge.");
            _glassInsetBottomRow = ZDialog.NumberFieldRow("Inset Bottom", _glassInsetBottom, "Margin from the leaf's own bottom\nedge to the glass lite's edge.");
            RebuildGlassContent();

            // HANDLE (hardware) — style, height and pull length.
            _handleRow = ZDialog.DropDownRow("Handle", _handle, "Handle style, one on each face of\nevery leaf: Lever, Round Pull, or\nC Pull.");
            _handleHeightRow = ZDialog.NumberFieldRow("Height", _handleHeight, "Handle centerline height, measured\nup from the floor.");
            // Added to the HANDLE section only for pull styles; see RebuildHardwareContent.
            _pullLengthRow = ZDialog.NumberFieldRow("Length", _pullLength,
                "Overall Z-direction length\n(mounting-hole centerline spacing).");
            RebuildHardwareContent();

            // FRAME — Transom (Height) and Sidelight (Side + Width) content.
            _transomHeightRow = ZDialog.NumberFieldRow("Height", _transomHeight, "Transom panel height, measured\nup from the door head.");
            _transomContent.Items.Clear();
            _transomContent.Items.Add(_transomHeightRow);
            _sidelightRow = ZDialog.DropDownRow("Side", _sidelight, "Which jamb(s) get a fixed glass\npanel: Left, Right, or Both.");
            _sidelightWidthRow = ZDialog.NumberFieldRow("Width", _sidelightWidth, "Sidelight panel width, measured\nout from the door's own jamb.");
            _sidelightContent.Items.Clear();
            _sidelightContent.Items.Add(_sidelightRow);
            _sidelightContent.Items.Add(_sidelightWidthRow);

            // Refill the section stacks now that real rows have replaced the empty panels.
            RebuildDimensions();
            RebuildFrame();

            // Fixed content width shared by the three group boxes.
            int w = 268;
            var layout = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
            layout.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = _layoutContent, Width = w } });
            layout.Add(new GroupBox { Text = "DIMENSIONS", Content = new Panel { Content = _dimStack, Width = w } });
            layout.Add(new GroupBox { Text = "FRAME", Content = new Panel { Content = _frameStack, Width = w } });
            // Reset is passed as the first button group, Bake and Cancel as the second.
            layout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));
            Content = layout;
        }

        /// <summary>
        /// Rebuilds DIMENSIONS from scratch, so it can run again after a toggle or preset change.
        /// The GLASS content is enabled or disabled from the current _hasGlass state.
        /// </summary>
        private void RebuildDimensions()
        {
            _dimStack.Items.Clear();
            _dimStack.Items.Add(ZDialog.CollapsibleCaptionRow(90, CtrlW, "GENERAL", _generalSlot, _generalContent, _generalOpen, o => _generalOpen = o, false));
            _dimStack.Items.Add(_generalSlot);
            // GLASS sub-section.
            _dimStack.Items.Add(ZDialog.SectionCollapsibleRow(90, CtrlW, "GLASS", _hasGlass, _glassSlot, _glassContent, out var glassToggleHandle, _glassOpen, val => _glassOpen = val, true));
            _dimStack.Items.Add(_glassSlot);
            // Checked is nullable; an unset toggle counts as off.
            ZDialog.SetSectionEnabled(_hasGlass.Checked.GetValueOrDefault(), glassToggleHandle, _glassContent);
            // HANDLE sub-section (below Glass).
            _dimStack.Items.Add(ZDialog.CollapsibleCaptionRow(90, CtrlW, "HANDLE", _handleSlot, _hardwareContent, _handleOpen, o => _handleOpen = o, true));
            _dimStack.Items.Add(_handleSlot);
        }

        /// <summary>
        /// Same rebuild pattern for FRAME. New Frame Width and Frame Depth rows are created on each
        /// call, followed by TRANSOM and SIDELIGHT, whose enabled state comes from their toggles.
        /// </summary>
        private void RebuildFrame()
        {
            _frameStack.Items.Clear();
            _frameGeneralContent.Items.Clear();
            _frameGeneralContent.Items.Add(ZDialog.NumberFieldRow("Frame Width", _frameWidth, "Frame mullion width (in-plane\ninset from the opening)."));
            _frameGeneralContent.Items.Add(ZDialog.NumberFieldRow("Frame Depth", _frameDepth, "Frame depth, extruded inward\nalong the wall normal."));
            _frameStack.Items.Add(_frameGeneralContent);
            // Transom + Sidelight each get their own collapsible master-toggle section.
            _frameStack.Items.Add(ZDialog.SectionCollapsibleRow(90, CtrlW, "TRANSOM", _hasTransom, _transomSlot, _transomContent, out var transomToggleHandle, _transomOpen, val => _transomOpen = val, true));
            _frameStack.Items.Add(_transomSlot);
            ZDialog.SetSectionEnabled(_hasTransom.Checked.GetValueOrDefault(), transomToggleHandle, _transomContent);
            _frameStack.Items.Add(ZDialog.SectionCollapsibleRow(90, CtrlW, "SIDELIGHT", _sidelightOn, _sidelightSlot, _sidelightContent, out var sidelightToggleHandle, _sidelightOpen, val => _sidelightOpen = val, true));
            _frameStack.Items.Add(_sidelightSlot);
            ZDialog.SetSectionEnabled(_sidelightOn.Checked.GetValueOrDefault(), sidelightToggleHandle, _sidelightContent);
        }

        // Handle style and height; the pull length row only for pull styles.
        private void RebuildHardwareContent()
        {
            // Cleared and refilled so the length row appears or disappears when the style changes;
            // only Lever leaves it out.
            _hardwareContent.Items.Clear();
            _hardwareContent.Items.Add(_handleRow);
            _hardwareContent.Items.Add(_handleHeightRow);
            var style = CurrentHandle();
            if (style == HandleStyle.RoundPull || style == HandleStyle.CShapePull || style == HandleStyle.LadderPull || style == HandleStyle.LShapePull)
            {
                _hardwareContent.Items.Add(_pullLengthRow);
            }
        }

        /// <summary>
        /// Returns None whenever the toggle is off, whatever Side shows; otherwise an out-of-range
        /// index such as -1 is clamped to Left.
        /// </summary>
        private SidelightMode CurrentSidelight()
        {
            if (!_sidelightOn.Checked.GetValueOrDefault()) return SidelightMode.None;
            return AllSidelights[Math.Clamp(_sidelight.SelectedIndex, 0, AllSidelights.Length - 1)];
        }

        /// <summary>
        /// Clamped index, so no selection reads as Lever.
        /// </summary>
        private HandleStyle CurrentHandle()
        {
            return AllHandles[Math.Clamp(_handle.SelectedIndex, 0, AllHandles.Length - 1)];
        }

        /// <summary>
        /// Inside each handler, ranges and section rows are updated before OnInput schedules the
        /// preview that reads them.
        /// </summary>
        private void Wire()
        {
            foreach (var f in new[] { _width, _height, _frameWidth, _frameDepth, _panelThickness, _openAmount, _glassThickness, _glassInsetLeft, _glassInsetRight, _glassInsetTop, _glassInsetBottom, _transomHeight, _sidelightWidth, _handleHeight, _pullLength })
            {
                // Each of the fifteen numeric fields, open amount included, goes straight to the
                // debounced preview.
                f.ValueChanged += (_, _) => OnInput();
            }

            // Rebuilding DIMENSIONS reapplies the glass rows' enabled state for the new toggle
            // value.
            _hasGlass.CheckedChanged += (_, _) =>
            {
                RebuildGlassContent();
                RebuildDimensions();
                OnInput();
            };
            _hasTransom.CheckedChanged += (_, _) =>
            {
                RebuildFrame();
                OnInput();
            };
            _sidelightOn.CheckedChanged += (_, _) =>
            {
                RebuildFrame();
                OnInput();
            };
            _sidelight.SelectedIndexChanged += (_, _) => OnInput();
            _handle.SelectedIndexChanged += (_, _) =>
            {
                // Choosing Ladder Pull resets the length to the engine's ladder default, which is
                // in inches and is converted to the display unit; other styles keep the current
                // length.
                if (CurrentHandle() == HandleStyle.LadderPull)
                {
                    _pullLength.Value = FromInches(ZDoorEngine.LadderPullDefaultLength);
                }
                // Runs before the rows change so the 36-inch L-Shape Pull bound applies as soon as
                // that style is picked.
                UpdateVisualRanges();
                RebuildHardwareContent();
                OnInput();
            };
            // Lengths are not converted between units. Values in the old unit are stored under
            // that unit's slot, and the new unit's own stored values or defaults are loaded. For
            // example, 800 mm switched to inch loads the saved inch width, or 32.
            _unit.SelectedIndexChanged += (_, _) =>
            {
                // Selecting the unit already in use only refreshes the preview.
                if (_unit.SelectedIndex == _curUnit)
                {
                    OnInput();
                    return;
                }
                SaveLengths(_curUnit);
                _curUnit = _unit.SelectedIndex;
                // Suspended so the fourteen field updates in LoadLengths schedule no preview; a
                // single OnInput follows.
                _suspend = true;
                // Bounds switch to the new unit before the new unit's values are loaded.
                UpdateVisualRanges();
                LoadLengths(_curUnit, false);
                _suspend = false;
                OnInput();
            };
            _type.SelectedIndexChanged += (_, _) =>
            {
                // The Width range follows the new type before the type default may change Width.
                UpdateVisualRanges();
                ApplyWidthDefaultForType();
                RebuildForType();
                OnInput();
            };
            _hinge.SelectedIndexChanged += (_, _) => OnInput();
            _swing.SelectedIndexChanged += (_, _) => OnInput();

            _btnApply.Click += (_, _) =>
            {
                // Acts only while the form is shown; _kept must be set before Close because
                // OnClosed reads it.
                if (Visible)
                {
                    _kept = true;
                    SaveSettings();
                    Close();
                }
            };
            // Cancel leaves _kept false, so OnClosed drops the preview.
            _btnCancel.Click += (_, _) => Close();
            _btnReset.Click += (_, _) =>
            {
                // Loads the built-in defaults without reading stored settings. Every rebuild then
                // reruns so ranges, rows and enabled states follow the reset values.
                LoadSettings(true);
                UpdateVisualRanges();
                RebuildForType();
                RebuildGlassContent();
                RebuildDimensions();
                RebuildFrame();
                RebuildHardwareContent();
                OnInput();
            };
            KeyDown += (_, e) =>
            {
                // The End key is marked handled here so it goes no further.
                if (e.Key == Keys.End) e.Handled = true;
            };
        }

        /// <summary>
        /// Only Double forces its default: moving to Double always sets Width to 1500 mm (60 in).
        /// Moving back to Single restores 800 mm (32 in) only if Width still equals the Double
        /// default within 1e-6, so a width the user typed survives. Nothing happens while suspended
        /// or when the type did not change.
        /// </summary>
        private void ApplyWidthDefaultForType()
        {
            int typeIdx = _type.SelectedIndex;
            if (typeIdx == _prevTypeIdx || _suspend) return;
            double[] defaults = _unit.SelectedIndex == 0 ? WidthDefaultByType : WidthDefaultByTypeInch;
            if (typeIdx == Array.IndexOf(AllTypes, DoorType.Double))
            {
                _width.Value = defaults[typeIdx];
            }
            else
            {
                double prevDefault = defaults[_prevTypeIdx];
                if (Math.Abs(_width.Value - prevDefault) < 1e-6)
                {
                    _width.Value = defaults[typeIdx];
                }
            }
            // Updated only when a change was handled, so the next call compares with this type.
            _prevTypeIdx = typeIdx;
        }

        /// <summary>
        /// Always lists all five glass rows; the toggle only enables or disables them in
        /// RebuildDimensions.
        /// </summary>
        private void RebuildGlassContent()
        {
            _glassContent.Items.Clear();
            _glassContent.Items.Add(_glassThicknessRow);
            _glassContent.Items.Add(_glassInsetLeftRow);
            _glassContent.Items.Add(_glassInsetRightRow);
            _glassContent.Items.Add(_glassInsetTopRow);
            _glassContent.Items.Add(_glassInsetBottomRow);
        }

        // Hinge row only for Single doors.
        private void RebuildForType()
        {
            // Double doors get no hinge row; LAYOUT is rebuilt with or without it, in a fixed
            // order.
            var type = CurrentType();
            _hingeRow.Visible = type == DoorType.Single;
            _layoutContent.Items.Clear();
            _layoutContent.Items.Add(_unitRow);
            _layoutContent.Items.Add(_typeRow);
            if (_hingeRow.Visible) _layoutContent.Items.Add(_hingeRow);
            _layoutContent.Items.Add(_swingRow);
            _layoutContent.Items.Add(_openAmountRow);
        }

        private DoorType CurrentType()
        {
            // Clamped, so no selection reads as Single.
            return AllTypes[Math.Clamp(_type.SelectedIndex, 0, AllTypes.Length - 1)];
        }

        private DoorHingeDir CurrentHinge()
        {
            // Only index 1 maps to Right, and likewise Out in CurrentSwing; any other index gives
            // Left or In.
            return _hinge.SelectedIndex == 1 ? DoorHingeDir.Right : DoorHingeDir.Left;
        }

        private DoorSwingDir CurrentSwing()
        {
            return _swing.SelectedIndex == 1 ? DoorSwingDir.Out : DoorSwingDir.In;
        }

        /// <summary>
        /// Single entry point for input changes; it forwards to Refresh.
        /// </summary>
        private void OnInput()
        {
            Refresh();
        }

        /// <summary>
        /// Any index other than 1, including 0, means millimeters.
        /// </summary>
        private UnitSystem DisplayUnit => _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;

        /// <summary>
        /// Converts a display value to model units by the unit scale. With display mm and a model
        /// in inches, 800 becomes 800 / 25.4 ≈ 31.50; when both units match the value passes
        /// unscaled.
        /// </summary>
        private double ToModel(double v)
        {
            var u = DisplayUnit;
            return u != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(u, _doc.ModelUnitSystem) : v;
        }

        /// <summary>
        /// Inverse of ToModel, used when a preset stored in model units fills the fields.
        /// </summary>
        private double FromModel(double v)
        {
            var u = DisplayUnit;
            return u != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(_doc.ModelUnitSystem, u) : v;
        }

        /// <summary>
        /// Pull length goes to the engine in inches whatever the model unit, so 203.2 mm becomes 8.
        /// </summary>
        private double ToInches(double v)
        {
            var u = DisplayUnit;
            return u != UnitSystem.Inches ? v * RhinoMath.UnitScale(u, UnitSystem.Inches) : v;
        }

        /// <summary>
        /// Turns engine inch values into the display unit, such as the ladder default or a preset's
        /// pull length.
        /// </summary>
        private double FromInches(double v)
        {
            var u = DisplayUnit;
            return u != UnitSystem.Inches ? v * RhinoMath.UnitScale(UnitSystem.Inches, u) : v;
        }

        /// <summary>
        /// Every length except pull length goes in model units. PullLength is in inches, and
        /// InchToModel carries the inches-to-model factor alongside. Open amount passes as the raw
        /// 0–100 percentage.
        /// </summary>
        private ZDoorEngine.Params CurrentParams()
        {
            return new ZDoorEngine.Params
            {
                Type = CurrentType(),
                Width = ToModel(_width.Value),
                Height = ToModel(_height.Value),
                FrameWidth = ToModel(_frameWidth.Value),
                FrameDepth = ToModel(_frameDepth.Value),
                PanelThickness = ToModel(_panelThickness.Value),
                Hinge = CurrentHinge(),
                Swing = CurrentSwing(),
                OpenPercent = _openAmount.Value,
                HasGlass = _hasGlass.Checked.GetValueOrDefault(),
                GlassThickness = ToModel(_glassThickness.Value),
                GlassInsetLeft = ToModel(_glassInsetLeft.Value),
                GlassInsetRight = ToModel(_glassInsetRight.Value),
                GlassInsetTop = ToModel(_glassInsetTop.Value),
                GlassInsetBottom = ToModel(_glassInsetBottom.Value),
                HasTransom = _hasTransom.Checked.GetValueOrDefault(),
                TransomHeight = ToModel(_transomHeight.Value),
                Sidelight = CurrentSidelight(),
                SidelightWidth = ToModel(_sidelightWidth.Value),
                Handle = CurrentHandle(),
                HandleHeight = ToModel(_handleHeight.Value),
                PullLength = ToInches(_pullLength.Value),
                InchToModel = RhinoMath.UnitScale(UnitSystem.Inches, _doc.ModelUnitSystem),
            };
        }

        /// <summary>
        /// Returns null when the wall is gone; an engine error is printed, but the result is still
        /// returned.
        /// </summary>
        private ZDoorEngine.Result ComputeResult()
        {
            var wallGeo = LiveGeo(_wallId);
            if (wallGeo == null) return null;
            var p = CurrentParams();
            double tol = _doc.ModelAbsoluteTolerance;
            var result = ZDoorEngine.Build(wallGeo, _wallFaceIndex, _basePoint, p, tol, out var error);
            if (error != null) RhinoApp.WriteLine("zDoor: " + error);
            return result;
        }

        private void Refresh()
        {
            // While suspended nothing is scheduled; otherwise the debouncer is triggered, and it
            // later calls RecomputePreview.
            if (!_suspend) _debouncer.Trigger();
        }

        private void RecomputePreview()
        {
            // Checked again at run time, since _suspend may have been raised after the trigger.
            if (_suspend) return;
            try
            {
                var result = ComputeResult();
                // A null result empties all four preview lists instead of keeping stale geometry.
                _conduit.Frame = result?.Frame ?? new List<Brep>();
                _conduit.Panel = result?.Panel ?? new List<Brep>();
                _conduit.Glass = result?.Glass ?? new List<Brep>();
                _conduit.Handle = result?.Handle ?? new List<Brep>();
            }
            catch
            {
                // Any exception during the build also clears the preview; nothing is rethrown.
                _conduit.Frame = new List<Brep>();
                _conduit.Panel = new List<Brep>();
                _conduit.Glass = new List<Brep>();
                _conduit.Handle = new List<Brep>();
            }
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Pending preview work is cancelled and the replace handler removed before baking, so
        /// replacing the wall inside Bake schedules no refresh.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _debouncer.Cancel();
            RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
            _conduit.Enabled = false;
            if (_kept)
            {
                // All bake edits share one undo record, which the finally block closes even if
                // Bake throws.
                uint undo = _doc.BeginUndoRecord("zDoor");
                try
                {
                    Bake();
                }
                finally
                {
                    _doc.EndUndoRecord(undo);
                }
            }
            else if (!_isEdit)
            {
                // Without a bake, create mode only shows the wall again; edit mode never hid it.
                RestoreWall();
            }
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        /// <summary>
        /// Rebuilds the door from the final control values instead of reusing the preview lists.
        /// </summary>
        private void Bake()
        {
            var wallGeo = LiveGeo(_wallId);
            if (wallGeo == null)
            {
                RhinoApp.WriteLine("zDoor: wall no longer exists, bake skipped.");
                if (!_isEdit) RestoreWall();
                return;
            }

            var p = CurrentParams();
            double tol = _doc.ModelAbsoluteTolerance;
            var result = ZDoorEngine.Build(wallGeo, _wallFaceIndex, _basePoint, p, tol, out var error);
            if (error != null) RhinoApp.WriteLine("zDoor: " + error);

            if (result.All().Count == 0)
            {
                RhinoApp.WriteLine("zDoor: no geometry produced, bake skipped.");
                if (!_isEdit) RestoreWall();
                return;
            }

            if (!_isEdit)
            {
                // The opening is cut before any door object is added, and the wall is shown again;
                // in edit mode the wall is not touched.
                CutWallOpening(wallGeo, p, tol);
                RestoreWall();
            }

            // Indices of the zDoor root layer and its Frame, Panel, Glass and Handle sublayers,
            // each sublayer with its own colour.
            int root = ZLayers.EnsureToolLayer(_doc, "zDoor", ZLayers.DefaultColor, false);
            int frameLayer = ZLayers.EnsureSubLayer(_doc, root, "Frame", ZMaterials.FrameColor);
            int panelLayer = ZLayers.EnsureSubLayer(_doc, root, "Panel", ZMaterials.WoodColor);
            int glassLayer = ZLayers.EnsureSubLayer(_doc, root, "Glass", ZMaterials.GlassColor);
            int handleLayer = ZLayers.EnsureSubLayer(_doc, root, "Handle", ZMaterials.MetalColor);

            // Remove the previous door objects being replaced.
            foreach (var oldId in _replace)
            {
                // Replaced objects are unlocked and shown before the delete; ids no longer in the
                // document are skipped.
                var obj = _doc.Objects.FindId(oldId);
                if (obj == null) continue;
                if (obj.IsLocked) _doc.Objects.Unlock(oldId, true);
                if (obj.IsHidden) _doc.Objects.Show(oldId, true);
                if (!_doc.Objects.Delete(oldId, true))
                {
                    RhinoApp.WriteLine($"zDoor DEBUG: failed to delete old group member {oldId}");
                }
            }

            var ids = new List<Guid>();

            // Builds fresh attributes for each added object: the part's layer, the door data (id,
            // wall, face, base point, parameters and display unit index) and a zDoor mapping tag.
            ObjectAttributes AttrFor(int layerIdx)
            {
                var attrs = new ObjectAttributes { LayerIndex = layerIdx };
                ZDoorData.Stamp(attrs, _id, _wallId, _wallFaceIndex, _basePoint, p, _unit.SelectedIndex);
                ZRevitMapping.Stamp(attrs, "zDoor");
                return attrs;
            }

            // Only ids of objects that were actually added are collected for grouping.
            void AddAll(IEnumerable<Brep> breps, int layerIdx)
            {
                foreach (var brep in breps)
                {
                    var id = _doc.Objects.AddBrep(brep, AttrFor(layerIdx));
                    if (id != Guid.Empty) ids.Add(id);
                }
            }

            AddAll(result.Frame, frameLayer);

            // Panel pieces are unioned into one solid when possible.
            var panels = result.Panel;
            // Several panel breps are unioned. If the union throws or returns nothing, the
            // separate pieces are added instead.
            if (result.Panel.Count > 1)
            {
                Brep[] union;
                try { union = Brep.CreateBooleanUnion(result.Panel, tol); }
                catch { union = null; }
                if (union != null && union.Length != 0)
                {
                    panels = new List<Brep>(union);
                }
            }
            AddAll(panels, panelLayer);
            AddAll(result.Glass, glassLayer);
            AddAll(result.Handle, handleLayer);
            // Frame, panels, glass and handles end up in one new group.
            GroupAll(ids);
        }

        /// <summary>
        /// Skips ids not found in the document. Returns without making a group when none remain or
        /// when the group table gives a negative index.
        /// </summary>
        private void GroupAll(List<Guid> ids)
        {
            var valid = ids.Where(id => id != Guid.Empty && _doc.Objects.Find(id) != null).ToList();
            if (valid.Count == 0) return;
            int groupIdx = _doc.Groups.Add();
            if (groupIdx < 0) return;
            foreach (var id in valid)
            {
                var obj = _doc.Objects.Find(id);
                if (obj == null) continue;
                // The attributes are copied, given the group and written back.
                var attrs = obj.Attributes.Duplicate();
                attrs.AddToGroup(groupIdx);
                _doc.Objects.ModifyAttributes(obj, attrs, true);
            }
        }

        /// <summary>
        /// _curUnit and the unit segment are set first because FromModel and FromInches read the
        /// selected display unit. Lengths arrive in model units and pull length in inches. A
        /// sidelight mode of None maps to the toggle off with Side index 0.
        /// </summary>
        private void ApplyPreset((ZDoorEngine.Params, int) preset)
        {
            // A unit index outside 0–1 is clamped, so 5 becomes inch.
            _curUnit = Math.Clamp(preset.Item2, 0, 1);
            _unit.SelectedIndex = _curUnit;
            var p = preset.Item1;
            _type.SelectedIndex = Array.IndexOf(AllTypes, p.Type);
            _hinge.SelectedIndex = p.Hinge == DoorHingeDir.Right ? 1 : 0;
            _swing.SelectedIndex = p.Swing == DoorSwingDir.Out ? 1 : 0;
            _width.Value = FromModel(p.Width);
            _height.Value = FromModel(p.Height);
            _frameWidth.Value = FromModel(p.FrameWidth);
            _frameDepth.Value = FromModel(p.FrameDepth);
            _panelThickness.Value = FromModel(p.PanelThickness);
            _openAmount.Value = p.OpenPercent;
            _hasGlass.Checked = p.HasGlass;
            _glassThickness.Value = FromModel(p.GlassThickness);
            _glassInsetLeft.Value = FromModel(p.GlassInsetLeft);
            _glassInsetRight.Value = FromModel(p.GlassInsetRight);
            _glassInsetTop.Value = FromModel(p.GlassInsetTop);
            _glassInsetBottom.Value = FromModel(p.GlassInsetBottom);
            RebuildGlassContent();
            _hasTransom.Checked = p.HasTransom;
            _transomHeight.Value = FromModel(p.TransomHeight);
            _sidelightOn.Checked = p.Sidelight != SidelightMode.None;
            _sidelight.SelectedIndex = p.Sidelight == SidelightMode.None ? 0 : Array.IndexOf(AllSidelights, p.Sidelight);
            _sidelightWidth.Value = FromModel(p.SidelightWidth);
            RebuildDimensions();
            RebuildFrame();
            _handle.SelectedIndex = Array.IndexOf(AllHandles, p.Handle);
            _handleHeight.Value = FromModel(p.HandleHeight);
            _pullLength.Value = FromInches(p.PullLength);
            RebuildHardwareContent();
        }

        /// <summary>
        /// Sets slider bounds and hard limits for the current unit, type and handle style. Width's
        /// max and min are both replaced. For the other fields MinValue is replaced, but MaxValue
        /// is only raised when it lies below the new slider top, so this loop never lowers it.
        /// </summary>
        private void UpdateVisualRanges()
        {
            bool mm = _unit.SelectedIndex == 0;
            double widthMax = mm ? WidthMaxByType[_type.SelectedIndex] : WidthMaxByTypeInch[_type.SelectedIndex];
            double widthMin = ZDialog.FromInch(24, mm);
            _width.VisualMax = widthMax;
            _width.VisualMin = widthMin;
            _width.MaxValue = widthMax;
            _width.MinValue = widthMin;

            // This order must match VisualMaxInchBasis and VisualMinInchBasis entry for entry.
            var fields = new[] { _height, _frameWidth, _frameDepth, _panelThickness, _glassThickness, _glassInsetLeft, _glassInsetRight, _glassInsetTop, _glassInsetBottom, _transomHeight, _sidelightWidth, _handleHeight, _pullLength };
            for (int i = 0; i < fields.Length; i++)
            {
                // The NaN basis entry (Glass Thick) takes FromInch(1) instead of
                // VisualMaxFromInch.
                double max = double.IsNaN(VisualMaxInchBasis[i])
                    ? ZDialog.FromInch(1, mm)
                    : ZDialog.VisualMaxFromInch(VisualMaxInchBasis[i], mm);
                double min = ZDialog.FromInch(VisualMinInchBasis[i], mm);
                fields[i].VisualMax = max;
                fields[i].VisualMin = min;
                if (fields[i].MaxValue < max) fields[i].MaxValue = max;
                fields[i].MinValue = min;
            }

            // Set after the loop and overriding it: L-Shape Pull tops out at 36 in, other styles
            // at entry 12 (33 in). Here MaxValue is assigned outright, so it can go down.
            double pullMax = CurrentHandle() == HandleStyle.LShapePull
                ? ZDialog.FromInch(LShapePullLengthVisualMax, mm)
                : ZDialog.VisualMaxFromInch(VisualMaxInchBasis[12], mm);
            _pullLength.VisualMax = pullMax;
            _pullLength.MaxValue = pullMax;
        }

        /// <summary>
        /// Reads the fourteen lengths for one unit slot; Defaults[unit] lists them in assignment
        /// order, width at 0 through pull length at 13. With defaultsOnly no settings are read, so
        /// a reset gives 800 × 2000 mm or 32 × 80 in.
        /// </summary>
        private void LoadLengths(int unit, bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            double Get(string key, double def) => defaultsOnly ? def : s.GetDouble(key, def);

            double[] d = Defaults[unit];
            // Slot prefix, for example zDoor_u0_ for millimeters.
            string k = KeyPrefix + "_u" + unit + "_";
            _width.Value = Get(k + "width", d[0]);
            _height.Value = Get(k + "height", d[1]);
            _frameWidth.Value = Get(k + "frameWidth", d[2]);
            _frameDepth.Value = Get(k + "frameDepth", d[3]);
            _panelThickness.Value = Get(k + "panelThickness", d[4]);
            _glassThickness.Value = Get(k + "glassThickness", d[5]);
            _glassInsetLeft.Value = Get(k + "glassInsetLeft", d[6]);
            _glassInsetRight.Value = Get(k + "glassInsetRight", d[7]);
            _glassInsetTop.Value = Get(k + "glassInsetTop", d[8]);
            _glassInsetBottom.Value = Get(k + "glassInsetBottom", d[9]);
            _transomHeight.Value = Get(k + "transomHeight", d[10]);
            _sidelightWidth.Value = Get(k + "sidelightWidth", d[11]);
            _handleHeight.Value = Get(k + "handleHeight", d[12]);
            _pullLength.Value = Get(k + "pullLength", d[13]);
        }

        /// <summary>
        /// Writes the field values to the given unit's slot as displayed, without conversion.
        /// </summary>
        private void SaveLengths(int unit)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            string k = KeyPrefix + "_u" + unit + "_";
            s.SetDouble(k + "width", _width.Value);
            s.SetDouble(k + "height", _height.Value);
            s.SetDouble(k + "frameWidth", _frameWidth.Value);
            s.SetDouble(k + "frameDepth", _frameDepth.Value);
            s.SetDouble(k + "panelThickness", _panelThickness.Value);
            s.SetDouble(k + "glassThickness", _glassThickness.Value);
            s.SetDouble(k + "glassInsetLeft", _glassInsetLeft.Value);
            s.SetDouble(k + "glassInsetRight", _glassInsetRight.Value);
            s.SetDouble(k + "glassInsetTop", _glassInsetTop.Value);
            s.SetDouble(k + "glassInsetBottom", _glassInsetBottom.Value);
            s.SetDouble(k + "transomHeight", _transomHeight.Value);
            s.SetDouble(k + "sidelightWidth", _sidelightWidth.Value);
            s.SetDouble(k + "handleHeight", _handleHeight.Value);
            s.SetDouble(k + "pullLength", _pullLength.Value);
        }

        /// <summary>
        /// The unit always comes from the document's default, never from stored settings, and
        /// stored indices are clamped to valid ranges. With defaultsOnly, glass is on, transom and
        /// sidelight are off, and every index and the open amount are zero.
        /// </summary>
        private void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            _curUnit = ZDialog.DefaultUnitIndex(_doc);
            _type.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_type", 0), 0, AllTypes.Length - 1);
            _hinge.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_hinge", 0), 0, 1);
            _swing.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_swing", 0), 0, 1);
            LoadLengths(_curUnit, defaultsOnly);
            _openAmount.Value = defaultsOnly ? 0 : s.GetDouble(KeyPrefix + "_openAmount", 0);
            // defaultsOnly forces true; otherwise the stored value is used, which is true if it
            // was never saved.
            _hasGlass.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_hasGlass", true);
            RebuildGlassContent();
            _hasTransom.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_hasTransom", false);
            _sidelightOn.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_sidelightOn", false);
            _sidelight.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_sidelight", 0), 0, AllSidelights.Length - 1);
            RebuildDimensions();
            RebuildFrame();
            _handle.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_handle", 0), 0, AllHandles.Length - 1);
            RebuildHardwareContent();
            // The unit segment and _prevTypeIdx are synced last so the type-default logic starts
            // from the loaded type.
            _unit.SelectedIndex = _curUnit;
            _prevTypeIdx = _type.SelectedIndex;
        }

        /// <summary>
        /// Stores everything LoadSettings reads except the unit; lengths go to the slot of the unit
        /// in use.
        /// </summary>
        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetInteger(KeyPrefix + "_type", _type.SelectedIndex);
            s.SetInteger(KeyPrefix + "_hinge", _hinge.SelectedIndex);
            s.SetInteger(KeyPrefix + "_swing", _swing.SelectedIndex);
            SaveLengths(_curUnit);
            s.SetDouble(KeyPrefix + "_openAmount", _openAmount.Value);
            s.SetBool(KeyPrefix + "_hasGlass", _hasGlass.Checked.GetValueOrDefault());
            s.SetBool(KeyPrefix + "_hasTransom", _hasTransom.Checked.GetValueOrDefault());
            s.SetBool(KeyPrefix + "_sidelightOn", _sidelightOn.Checked.GetValueOrDefault());
            s.SetInteger(KeyPrefix + "_sidelight", _sidelight.SelectedIndex);
            s.SetInteger(KeyPrefix + "_handle", _handle.SelectedIndex);
        }

        /// <summary>
        /// If ZDialog.BringToFrontIfOpen reports a dialog already open under SingletonKey, this
        /// instance undoes what its constructor did (pending preview, event subscription, conduit,
        /// hidden wall), disposes itself and returns false. Otherwise it takes the Rhino main
        /// window as owner, restores its remembered placement, registers as the open instance and
        /// shows itself non-modally.
        /// </summary>
        public bool ShowCentered()
        {
            if (ZDialog.BringToFrontIfOpen(SingletonKey))
            {
                _debouncer.Cancel();
                RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
                _conduit.Enabled = false;
                if (!_isEdit) RestoreWall();
                _doc.Views.Redraw();
                Dispose();
                return false;
            }
            Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, SingletonKey);
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }
    }
}
