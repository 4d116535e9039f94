/*
 * Runs a live camera-setup window for one Rhino view. Each edit to lens, eye height, dolly,
 * strafe, frustum shift or output size rebuilds the viewport projection from a camera snapshot
 * taken at construction, so changes never build on each other. Size edits in the fields go through
 * OnWidthChanged or OnHeightChanged into UpdateViewportAndCamera. Resizes made on the view itself
 * arrive through the static RhinoView.Modified event and are copied back into the fields. Both
 * paths end in ApplyCameraChanges, and the _isUpdatingSize and _suppressPresetSync flags stop
 * controls from re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik.Commands
{
    /// <summary>
    /// The constructor already resizes the view to the 16:9 preset, rebuilds its camera and zooms
    /// the other views, so creating the form changes the document's views.
    /// </summary>
    public class LensShiftDialog : Eto.Forms.Form
    {
        // -----------------------------------------------------------------------
        // Fields
        // -----------------------------------------------------------------------

        private readonly RhinoView _view;
        private readonly RhinoDoc _doc;

        // Base camera state captured from the active viewport.
        private readonly Point3d _baseCameraLoc;
        private readonly Point3d _baseTargetLoc;
        /// <summary>
        /// Never modified: ApplyCameraChanges copies it on every update, so lens and shift edits
        /// always start from the original projection.
        /// </summary>
        private readonly ViewportInfo _baseVpi;

        // Ground Z for camera eye placement (may have been raycast).
        private readonly GridConduit _gridConduit;
        /// <summary>
        /// Starts as the value passed in. It is overwritten whenever a raycast at the new camera XY
        /// hits ground geometry, and a miss keeps the last hit rather than the constructor value.
        /// </summary>
        private double _groundZ;
        /// <summary>
        /// When this list is empty no raycast runs and _groundZ stays fixed.
        /// </summary>
        private readonly List<GeometryBase> _groundGeo;

        /// <summary>
        /// Camera icon visibility from before the constructor forced it on, restored in OnClosing.
        /// </summary>
        private readonly bool _wasCameraIconEnabled;

        // Controls
        private readonly ZNumberField _vStepper;
        /// <summary>
        /// The vertical and horizontal shift fields are percentages of the frustum height and
        /// width, applied in ApplyCameraChanges.
        /// </summary>
        private readonly ZNumberField _hStepper;
        private readonly ZNumberField _lensStepper;
        private readonly ZNumberField _widthStepper;
        private readonly ZNumberField _heightStepper;
        private readonly ZNumberField _camHeightStepper;
        /// <summary>
        /// Dolly and strafe are model-unit offsets from the base camera location, along and across
        /// the flattened view direction in the floor plane.
        /// </summary>
        private readonly ZNumberField _dollyStepper;
        private readonly ZNumberField _strafeStepper;
        private readonly ZCheckBox _lockRatioCheckBox;
        private readonly ZCheckBox _showGridCheckBox;
        /// <summary>
        /// Item keys hold the ratio as text, which OnRatioComboChanged parses with invariant
        /// culture. The key "Custom" marks free sizing.
        /// </summary>
        private readonly DropDown _ratioDropDown;
        private readonly DropDown _eyeHeightPresetDropDown;
        /// <summary>
        /// Set while code writes the preset dropdown or the height field, so their change handlers
        /// do not re-sync each other.
        /// </summary>
        private bool _suppressPresetSync;
        private readonly TextBox _namedViewTitle;
        /// <summary>
        /// Only the Set button turns this on; otherwise OnClosing closes the view.
        /// </summary>
        private bool _keepFloatingView = false;

        // State to keep ratio locked
        private double _currentAspectRatio;
        /// <summary>
        /// True while one size field is written from the other or from the view, which makes
        /// OnWidthChanged and OnHeightChanged return early instead of resizing the view again.
        /// </summary>
        private bool _isUpdatingSize = false;
        /// <summary>
        /// The last size the dialog saw on the view or set on it; a Modified event reporting this
        /// size is ignored.
        /// </summary>
        private System.Drawing.Size _lastKnownViewSize;

        /// <summary>
        /// Labels paired with eye height in feet. Index 0 (NaN) is Custom: the dropdown handler
        /// skips it, and SyncPresetDropDownToHeight falls back to it when no preset matches.
        /// </summary>
        private static readonly (string Label, double FeetAboveFocal)[] EyeHeightPresets =
        [
            ("Custom",            double.NaN),
            ("Seated (3.75')",    3.75),
            ("Standing (5.25')",  5.25),
            ("Tall (6.5')",       6.5),
            ("Balcony (12')",     12.0),
            ("Bird's-eye (50')",  50.0),
        ];

        // -----------------------------------------------------------------------
        // Constructor
        // -----------------------------------------------------------------------
        public LensShiftDialog(RhinoView view, RhinoDoc doc,
            double groundZ, double initialCamHeight,
            List<GeometryBase> groundGeo)
        {
            _groundZ = groundZ;
            _groundGeo = groundGeo;
            _view = view;
            _doc = doc;

            // Grid overlay bound to this view's active viewport; Show Grid toggles it and
            // OnClosing disables it.
            _gridConduit = new GridConduit
            {
                TargetViewportId = view.ActiveViewport.Id,
                Enabled = true
            };

            // Visibility is recorded before the icon is forced on, so closing can restore it.
            _wasCameraIconEnabled = doc.Views.IsCameraIconVisible(view);
            doc.Views.EnableCameraIcon(view);

            // Capture base camera state.
            var vp = view.ActiveViewport;
            // Base state is read before any control or handler touches the viewport; every later
            // update rebuilds from it.
            _baseCameraLoc = vp.CameraLocation;
            _baseTargetLoc = vp.CameraTarget;
            _baseVpi = new ViewportInfo(vp);

            // Starting ratio is the viewport's pixel width over height. The OnRatioComboChanged
            // call at the end of the constructor replaces it with the 16:9 preset.
            _currentAspectRatio = (double)vp.Size.Width / vp.Size.Height;
            _lastKnownViewSize = view.Size;
            // This is a static event, so it holds a reference to this instance until the handler
            // is removed, which OnClosing does.
            Rhino.Display.RhinoView.Modified += OnRhinoViewModified;

            Title = "Set Camera";
            ZDialog.MakeFixed(this);
            Padding = new Padding(12);
            const int labelWidth = 110;   // width of the left-column label
            const int ctrlWidth = 130;   // width of the right-column control
            _ratioDropDown = new DropDown { Width = ctrlWidth, Height = 18 };
            // Keys are width divided by height as decimal text, e.g. 16/9 is about 1.7778.
            _ratioDropDown.Items.Add("16:9 - Widescreen", "1.77777777777778");
            _ratioDropDown.Items.Add("1:1 - Square", "1.0");
            _ratioDropDown.Items.Add("4:3 - Picture", "1.33333333333333");
            _ratioDropDown.Items.Add("5:4 - Landscape", "1.25");
            _ratioDropDown.Items.Add("4:5 - Portrait", "0.8");
            // Custom must stay at index 5 because OnHeightChanged selects it by index.
            _ratioDropDown.Items.Add("Custom", "Custom");
            _ratioDropDown.SelectedIndex = 0;

            _camHeightStepper = new ZNumberField
            {
                Value = initialCamHeight,
                Increment = 0.1,
                DecimalPlaces = 3,
                MinValue = 0,
                MaxValue = 1000000,
                VisualMax = 10,
                Width = ctrlWidth,
            };
            _eyeHeightPresetDropDown = new DropDown { Width = ctrlWidth, Height = 18 };
            foreach (var p in EyeHeightPresets)
                _eyeHeightPresetDropDown.Items.Add(p.Label);
            // This is selected before any handler is attached, so the default does not overwrite
            // initialCamHeight.
            _eyeHeightPresetDropDown.SelectedIndex = 2;  // Standing (5.25')

            _vStepper = new ZNumberField
            {
                Value = 0,
                Increment = 0.5,
                DecimalPlaces = 2,
                MinValue = -1_000_000,
                MaxValue = 1_000_000,
                VisualMin = -50,
                VisualMax = 50,
                Width = ctrlWidth,
            };
            _hStepper = new ZNumberField
            {
                Value = 0,
                Increment = 0.5,
                DecimalPlaces = 2,
                MinValue = -1_000_000,
                MaxValue = 1_000_000,
                VisualMin = -100,
                VisualMax = 100,
                Width = ctrlWidth,
            };
            // Starts from the viewport's current 35 mm-equivalent lens length. MinValue 1 keeps
            // the lens positive.
            _lensStepper = new ZNumberField
            {
                Value = vp.Camera35mmLensLength,
                Increment = 1.0,
                DecimalPlaces = 2,
                MinValue = 1.0,
                MaxValue = 1_000_000.0,
                VisualMax = 100.0,
                Width = ctrlWidth,
            };
            _dollyStepper = new ZNumberField
            {
                Value = 0.0,
                Increment = 0.5,
                DecimalPlaces = 2,
                MinValue = -1_000_000,
                MaxValue = 1_000_000,
                VisualMin = -100,
                VisualMax = 100,
                Width = ctrlWidth,
            };
            _strafeStepper = new ZNumberField
            {
                Value = 0.0,
                Increment = 0.5,
                DecimalPlaces = 2,
                MinValue = -1_000_000,
                MaxValue = 1_000_000,
                VisualMin = -100,
                VisualMax = 100,
                Width = ctrlWidth,
            };
            // Width and height are viewport pixels. Zero is allowed in the field, but
            // OnWidthChanged and OnHeightChanged ignore it.
            _widthStepper = new ZNumberField
            {
                Value = vp.Size.Width,
                MinValue = 0,
                MaxValue = 10000,
                VisualMax = 4000,
                DecimalPlaces = 0,
                Width = ctrlWidth
            };
            _heightStepper = new ZNumberField
            {
                Value = vp.Size.Height,
                MinValue = 0,
                MaxValue = 10000,
                VisualMax = 4000,
                DecimalPlaces = 0,
                Width = ctrlWidth
            };
            _lockRatioCheckBox = new ZCheckBox
            {
                Text = "Lock Ratio",
                ToolTip = "Lock Aspect Ratio: keep Width/Height\nlocked to the current ratio when either\nis edited."
            };
            _showGridCheckBox = new ZCheckBox
            {
                Text = "Show Grid",
                Checked = true
            };

            _namedViewTitle = new TextBox
            {
                PlaceholderText = "View Name...",
            };

            // ---- Events -------------------------------------------------------
            _camHeightStepper.ValueChanged += (s, e) =>
            {
                // Typing a height reselects the matching preset, or Custom. This is skipped when
                // the preset handler itself wrote the height.
                if (!_suppressPresetSync) SyncPresetDropDownToHeight();
                ApplyCameraChanges();
            };
            _eyeHeightPresetDropDown.SelectedIndexChanged += (s, e) =>
            {
                if (_suppressPresetSync) return;
                double feet = EyeHeightPresets[_eyeHeightPresetDropDown.SelectedIndex].FeetAboveFocal;
                if (double.IsNaN(feet)) return;                          // Custom: leave Camera Height as-is
                // Presets are stored in feet and converted to model units; for example, Standing
                // at 5.25 ft in an inch model gives 63.
                double unitScale = Rhino.RhinoMath.UnitScale(
                                       Rhino.UnitSystem.Feet, _doc.ModelUnitSystem);
                // Suppression keeps the height handler from re-syncing the dropdown that the
                // height was just taken from.
                _suppressPresetSync = true;
                _camHeightStepper.Value = feet * unitScale;
                _suppressPresetSync = false;
                ApplyCameraChanges();
            };
            _vStepper.ValueChanged += (s, e) => ApplyCameraChanges();
            _hStepper.ValueChanged += (s, e) => ApplyCameraChanges();
            _lensStepper.ValueChanged += (s, e) => ApplyCameraChanges();
            _dollyStepper.ValueChanged += (s, e) => ApplyCameraChanges();
            _strafeStepper.ValueChanged += (s, e) => ApplyCameraChanges();

            _widthStepper.ValueChanged += (s, e) => OnWidthChanged();
            _heightStepper.ValueChanged += (s, e) => OnHeightChanged();

            _ratioDropDown.SelectedIndexChanged += OnRatioComboChanged;

            _lockRatioCheckBox.CheckedChanged += (s, e) =>
            {
                // Turning the lock on freezes the ratio currently in the fields. A zero height is
                // guarded against to avoid dividing by it.
                if (_lockRatioCheckBox.Checked.GetValueOrDefault() && _heightStepper.Value > 0)
                {
                    _currentAspectRatio = _widthStepper.Value / _heightStepper.Value;
                }
            };
            _showGridCheckBox.CheckedChanged += (s, e) =>
            {
                _gridConduit.Enabled = _showGridCheckBox.Checked.GetValueOrDefault();
                _view.Redraw();
            };

            // ---- Layout: single column ----------------------------------------
            // VIEWPORT section

            var optionsRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = {
                                    new Panel {Width = labelWidth, Content = _lockRatioCheckBox},
                                    _showGridCheckBox
                                }
            };
            StackLayout viewportInner = ZDialog.VStack(6, HorizontalAlignment.Left,
                BigParameterRow("Aspect Ratio", _ratioDropDown, labelWidth),
                BigParameterRow("Width", _widthStepper, labelWidth),
                BigParameterRow("Height", _heightStepper, labelWidth),
                optionsRow);
            viewportInner.Padding = new Padding(10);
            // Fixed group width: 110 label + 8 spacing + 130 control + 20 padding = 268.
            int contentWidth = labelWidth + 8 + ctrlWidth + 20;
            var viewportGroup = new GroupBox
            {
                Text = "VIEWPORT",
                ToolTip = "Output resolution and aspect ratio of\nthe active viewport",
                Content = new Panel { Content = viewportInner, Width = contentWidth }
            };

            // CAMERA CONTROL section
            StackLayout camInner = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.SubHeaderRow("LENS", labelWidth + 8 + ctrlWidth, null, showTopRule: false),
                BigParameterRow("Lens Length (mm)", _lensStepper, labelWidth),
                ZDialog.SubHeaderRow("POSITION", labelWidth + 8 + ctrlWidth, null, showTopRule: true),
                BigParameterRow("Eye Height", _eyeHeightPresetDropDown, labelWidth),
                BigParameterRow("Camera Height", _camHeightStepper, labelWidth),
                BigParameterRow("Camera Dolly", _dollyStepper, labelWidth),
                BigParameterRow("Camera Strafe", _strafeStepper, labelWidth),
                ZDialog.SubHeaderRow("FRUSTUM SHIFT", labelWidth + 8 + ctrlWidth, null, showTopRule: true),
                BigParameterRow("Vertical Shift", _vStepper, labelWidth),
                BigParameterRow("Horizontal Shift", _hStepper, labelWidth));
            camInner.Padding = new Padding(10);
            var camGroup = new GroupBox
            {
                Text = "CAMERA CONTROL",
                ToolTip = "Lens length and frustum shift for\ntwo-point perspective",
                Content = new Panel { Content = camInner, Width = contentWidth }
            };

            // NAMED VIEW section
            var namedLabel = new Label
            {
                Text = "Prefix",
                Font = ZTokens.HintFont,
                TextColor = ZTokens.HintColor
            };
            _namedViewTitle.Width = labelWidth;
            var saveButton = new ZButton
            {
                Text = "Save View",
                Width = ctrlWidth,
                Height = 20,
                PillStyle = true
            };
            saveButton.Click += (s, e) => SaveNamedView();
            var namedRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _namedViewTitle, saveButton }
            };
            var namedHint = new Label
            {
                Text = "Named view: Prefix_AspectRatio_LensLength",
                Font = ZTokens.HintFont,
                TextColor = ZTokens.HintColor
            };
            StackLayout namedInner = ZDialog.VStack(4, HorizontalAlignment.Left,
                namedLabel,
                namedRow,
                namedHint);
            namedInner.Padding = new Padding(10);
            var namedGroup = new GroupBox
            {
              Text = "NAMED VIEW",
              ToolTip = "Save current view as a Rhino named view\nfor later recall",
              Content = new Panel { Content = namedInner, Width = contentWidth }
            };

            // Action buttons
            var setButton = ZDialog.Btn("Set");
            var resetButton = ZDialog.Btn("Reset");
            var cancelButton = ZDialog.Btn("Cancel");

            setButton.Click += (s, e) =>
            {
                // Marks the view to be kept; without this, OnClosing closes it.
                _keepFloatingView = true;
                Close();
            };

            resetButton.Click += (s, e) =>
            {
                // Reset returns shifts, dolly and strafe to 0 and the lens to 35 mm. Camera height
                // and output size are left as they are.
                _vStepper.Value = 0;
                _hStepper.Value = 0;
                _lensStepper.Value = 35;
                _dollyStepper.Value = 0;
                _strafeStepper.Value = 0;
                ApplyCameraChanges();
            };

            // Cancel closes without setting _keepFloatingView, so OnClosing also closes the view.
            cancelButton.Click += (s, e) => Close();

            // ---- Main layout ---------------------------------------------------
            var layout = new DynamicLayout { Spacing = new Size(0, 8) };
            layout.Add(viewportGroup);
            layout.Add(camGroup);
            layout.Add(namedGroup);
            layout.Add(ZDialog.ButtonRow(new[] { resetButton }, new[] { setButton, cancelButton }));

            Content = layout;

            // Applies the default 16:9 preset at once. With width 1200 the height becomes 675, the
            // view is resized and the camera is rebuilt.
            OnRatioComboChanged(null, EventArgs.Empty);
            // Frames the other views around the base camera once; later dolly or height edits do
            // not re-zoom them.
            ZoomOtherViewsToCamera(_baseCameraLoc);
        }

        /// <summary>
        /// Builds Prefix_Ratio_Lens. With prefix "Lobby", 16:9 and lens 35 the result is
        /// "Lobby_16x9_35". An empty prefix is replaced by a local timestamp in yyMMdd_HHmmss form.
        /// </summary>
        private string BuildDefaultName()
        {
            string ts = _namedViewTitle.Text.Trim();
            if (string.IsNullOrEmpty(ts))
                ts = DateTime.Now.ToString("yyMMdd_HHmmss");
            string ratio;
            // Preset ratios take the item text before " - " with ':' turned into 'x'. Custom falls
            // back to the pixel size, e.g. "1920 x 1080".
            if (_ratioDropDown.SelectedKey != "Custom" && _ratioDropDown.SelectedIndex >= 0)
                ratio = _ratioDropDown.Items[_ratioDropDown.SelectedIndex].Text.Split(" - ")[0].Replace(":", "x");
            else
                ratio = ((int)_widthStepper.Value) + " x " + ((int)_heightStepper.Value);
            // At most two decimals in invariant culture, so 35.0 gives "35" and 24.5 gives "24.5".
            string lens = _lensStepper.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            return ts + "_" + ratio + "_" + lens;
        }

        /// <summary>
        /// Saves the active viewport as a named view under BuildDefaultName's name. It returns
        /// false only when the user declines to overwrite.
        /// </summary>
        private bool SaveNamedView()
        {
            string name = BuildDefaultName();

            // A negative index means no named view of that name exists.
            int existing = _doc.NamedViews.FindByName(name);
            if (existing >= 0)
            {
                var overwrite = MessageBox.Show(this,
                    $"Overwrite existing view '{name}'?",
                    "Set Camera",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Question,
                    MessageBoxDefaultButton.No);

                if (overwrite != DialogResult.Yes)
                    return false;

                // The old entry is removed before the new one is added under the same name.
                _doc.NamedViews.Delete(existing);
            }

            _doc.NamedViews.Add(name, _view.ActiveViewport.Id);
            return true;
        }

        /// <summary>
        /// A preset forces Lock Ratio on and disables it, stores the parsed ratio and derives
        /// height from the current width. Custom only re-enables the checkbox and leaves the size
        /// alone.
        /// </summary>
        private void OnRatioComboChanged(object sender, EventArgs e)
        {
            if (_ratioDropDown.SelectedKey == "Custom")
            {
                _lockRatioCheckBox.Enabled = true;
                return;
            }

            // automatically lock for predefined ratios
            _lockRatioCheckBox.Checked = true;
            _lockRatioCheckBox.Enabled = false;

            // Checking the box above fires its handler, which sets the ratio from the current
            // fields. This parse must come after it so the preset value wins.
            if (double.TryParse(_ratioDropDown.SelectedKey, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double selectedRatio))
            {
                _currentAspectRatio = selectedRatio;
                OnWidthChanged();
            }
        }

        private void OnWidthChanged()
        {
            // A zero or negative width is ignored, as are writes made during a paired update.
            if (_isUpdatingSize || _widthStepper.Value <= 0) return;

            if (_lockRatioCheckBox.Checked.GetValueOrDefault())
            {
                _isUpdatingSize = true;
                // Height follows width at the stored ratio: 1920 at 16:9 gives 1080.
                _heightStepper.Value = Math.Round(_widthStepper.Value / _currentAspectRatio);
                _isUpdatingSize = false;
            }

            UpdateViewportAndCamera();
        }

        private void OnHeightChanged()
        {
            if (_isUpdatingSize || _heightStepper.Value <= 0) return;

            // Revert to custom if we're editing size directly
            if (!_isUpdatingSize && _ratioDropDown.SelectedKey != "Custom")
            {
                // Index 5 is the Custom item. Selecting it runs OnRatioComboChanged, which
                // re-enables Lock Ratio without changing the size.
                _ratioDropDown.SelectedIndex = 5;
            }

            if (_lockRatioCheckBox.Checked.GetValueOrDefault())
            {
                _isUpdatingSize = true;
                // Width follows height at the stored ratio: 1080 at 16:9 gives 1920.
                _widthStepper.Value = Math.Round(_heightStepper.Value * _currentAspectRatio);
                _isUpdatingSize = false;
            }

            UpdateViewportAndCamera();
        }

        /// <summary>
        /// Pushes the field size onto the view, refreshes the ratio when unlocked and then rebuilds
        /// the camera.
        /// </summary>
        private void UpdateViewportAndCamera()
        {
            // Unlock reports whether a lock was held, so the lock is restored after the resize
            // only in that case.
            bool locked = ZAspectRatioLockRegistry.Unlock(_view.ActiveViewport.Id);   // a zLockAspectRatio lock takes the size set here
            _view.Size = new System.Drawing.Size((int)_widthStepper.Value, (int)_heightStepper.Value);
            // Recording the size here lets any Modified event for this same size return early.
            _lastKnownViewSize = _view.Size;
            if (locked) ZAspectRatioLockRegistry.Lock(_view);

            // Only sync ratio from W/H fields when Lock Ratio is off;
            // when locked the preset or current ratio is authoritative.
            if (!_lockRatioCheckBox.Checked.GetValueOrDefault())
                _currentAspectRatio = _widthStepper.Value / _heightStepper.Value;

            ApplyCameraChanges();
        }

        /// <summary>
        /// Handles resizes made on the view itself. The side that changed is kept, the other is
        /// recomputed from _currentAspectRatio, the view is corrected if needed, and the fields are
        /// updated without feeding back into the view.
        /// </summary>
        private void OnRhinoViewModified(object sender, ViewEventArgs e)
        {
            // Events from other views are ignored.
            if (e.View?.ActiveViewportID != _view.ActiveViewport.Id) return;

            System.Drawing.Size newSize = _view.Size;
            // Unchanged or collapsed sizes are skipped; this also stops the chain after the
            // dialog's own resizes.
            if (newSize == _lastKnownViewSize || newSize.Width <= 0 || newSize.Height <= 0) return;

            _lastKnownViewSize = newSize;

            // Determine which dimension changed by comparing against old fields
            bool changedWidth = (newSize.Width != (int)_widthStepper.Value);
            bool changedHeight = (newSize.Height != (int)_heightStepper.Value);

            int lockedW = newSize.Width;
            int lockedH = newSize.Height;

            if (changedWidth)
                lockedH = (int)Math.Round(newSize.Width / _currentAspectRatio);
            else if (changedHeight)
                lockedW = (int)Math.Round(newSize.Height * _currentAspectRatio);

            System.Drawing.Size correctedSize = new System.Drawing.Size(lockedW, lockedH);
            if (correctedSize != newSize)
            {
                _view.Size = correctedSize;
                _lastKnownViewSize = correctedSize;
            }

            // With the flag set, OnWidthChanged and OnHeightChanged return early. Writing the
            // fields then neither resizes the view again nor switches the ratio to Custom.
            _isUpdatingSize = true;
            _widthStepper.Value = lockedW;
            _heightStepper.Value = lockedH;
            _isUpdatingSize = false;

            ApplyCameraChanges();
        }

        /// <summary>
        /// Selects the first preset whose height in model units lies within tolerance of the field,
        /// or else Custom at index 0.
        /// </summary>
        private void SyncPresetDropDownToHeight()
        {
            double feetToModel = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Feet, _doc.ModelUnitSystem);
            // The 0.0001 floor keeps matching possible when the document tolerance is zero.
            double tol = System.Math.Max(_doc.ModelAbsoluteTolerance, 0.0001);
            int target = 0;
            for (int i = 1; i < EyeHeightPresets.Length; i++)
            {
                if (System.Math.Abs(_camHeightStepper.Value - EyeHeightPresets[i].FeetAboveFocal * feetToModel) < tol)
                {
                    target = i;
                    break;
                }
            }
            // Nothing happens if the target is already selected. Otherwise it is written under
            // suppression so the preset handler does not rewrite the height.
            if (_eyeHeightPresetDropDown.SelectedIndex == target) return;
            _suppressPresetSync = true;
            _eyeHeightPresetDropDown.SelectedIndex = target;
            _suppressPresetSync = false;
        }

        /// <summary>
        /// Rebuilds the whole projection from the base snapshot and the current field values on
        /// every call. The steps are a flat move, ground following, two-point perspective and then
        /// the frustum shift.
        /// </summary>
        private void ApplyCameraChanges()
        {
            var vp = _view.ActiveViewport;
            if (vp == null) return;

            // Dolly + strafe in the floor plane.
            Vector3d forward = _baseTargetLoc - _baseCameraLoc;
            // Flattening keeps dolly horizontal. A straight-down view flattens to zero, Unitize
            // fails and +X is used instead.
            forward.Z = 0;
            if (!forward.Unitize()) forward = Vector3d.XAxis;
            // Strafe points to the right in plan: forward +Y gives strafe +X.
            var strafe = Vector3d.CrossProduct(forward, Vector3d.ZAxis);
            strafe.Unitize();
            var cameraLocTmp = new Point3d(
                _baseCameraLoc.X + forward.X * _dollyStepper.Value + strafe.X * _strafeStepper.Value,
                _baseCameraLoc.Y + forward.Y * _dollyStepper.Value + strafe.Y * _strafeStepper.Value,
                0.0);

            // Resolve ground Z at the new XY position if ground geometry exists.
            if (_groundGeo.Count > 0)
            {
                var rayOrigin = new Point3d(cameraLocTmp.X, cameraLocTmp.Y,
                                            _baseCameraLoc.Z + 100000.0);
                var hit = BrabeVik.Commands.ZSetCameraToEye.RaycastGroundZ(_groundGeo, rayOrigin);
                // A miss keeps the previous _groundZ.
                if (hit.HasValue) _groundZ = hit.Value;
            }

            // Enforce camera height above ground.
            var cameraLocFinal = new Point3d(cameraLocTmp.X, cameraLocTmp.Y,
                                             _groundZ + _camHeightStepper.Value);
            // The target sits 100 units ahead along the flat direction, so the view direction
            // stays level.
            var targetLocFinal = cameraLocFinal + forward * 100.0;

            // Frustum aspect from current view pixel dimensions.
            var fa = _heightStepper.Value > 0.0
                        ? _widthStepper.Value / _heightStepper.Value
                        : _currentAspectRatio;

            // Start from a fresh copy of base VPI (z=0, target preserved) to avoid
            // the lens-angle drift that arises when iterating from the reduced VPI
            // returned by the previous SetViewProjection call. Set the new aspect on
            // the fresh VPI BEFORE ChangeToTwoPointPerspectiveProjection so the eye
            // computation uses the correct aspect.
            // Then override position and direction to our computed ground-following values.
            var vpiNew = new ViewportInfo(_baseVpi) { FrustumAspect = fa };
            vpiNew.SetCameraLocation(cameraLocFinal);
            vpiNew.SetCameraDirection(targetLocFinal - cameraLocFinal);
            vpiNew.SetCameraUp(Vector3d.ZAxis);
            // Two-point perspective with Z as vertical keeps vertical edges parallel, using the
            // lens length from the field.
            vpiNew.ChangeToTwoPointPerspectiveProjection(
                100.0, Vector3d.ZAxis, _lensStepper.Value);

            if (vpiNew.GetFrustum(out double left, out double right,
                                   out double bottom, out double top,
                                   out double near, out double far))
            {
                // Shifts are percentages of frustum size: a value of 10 on a frustum 2 units wide
                // moves it 0.2.
                double dx = (_hStepper.Value * 0.01) * (right - left);
                double dy = (_vStepper.Value * 0.01) * (top - bottom);
                if (dx != 0.0)
                    vpiNew.UnlockFrustumSymmetry();
                vpiNew.SetFrustum(left + dx, right + dx, bottom + dy, top + dy, near, far);
            }

            vp.SetViewProjection(vpiNew, true);

            _view.Redraw();
        }

        /// <summary>
        /// Zooms all parallel viewports (except the active one) to the framed bounding
        /// box that includes everything in the scene plus the camera eye point.
        /// </summary>
        private void ZoomOtherViewsToCamera(Point3d camLoc)
        {
            // Start from all objects in the scene
            var bbox = _doc.Objects.BoundingBox;

            // Include the camera eye in the bounds
            if (!bbox.IsValid)
                bbox = new BoundingBox(camLoc, camLoc);
            bbox.Union(camLoc);

            // Pad by 5% so geometry doesn't go right to the edge
            double pad = Math.Max(bbox.Diagonal.Length * 0.05, 1.0);
            // Padding is 5% of the diagonal with a floor of 1 unit, so a diagonal of 200 gives 10.
            bbox.Inflate(pad);

            foreach (var v in _doc.Views.GetViewList(ViewTypeFilter.All))
            {
                // This dialog's own view and every perspective view are skipped; only parallel
                // views are zoomed.
                if (v.ActiveViewport.Id == _view.ActiveViewport.Id) continue;
                if (v.ActiveViewport.IsPerspectiveProjection) continue;
                v.ActiveViewport.ZoomBoundingBox(bbox);
                v.Redraw();
            }
        }

        // -----------------------------------------------------------------------
        // Cleanup
        // -----------------------------------------------------------------------
        protected override void OnClosing(CancelEventArgs e)
        {
            // Removes the static subscription added in the constructor.
            Rhino.Display.RhinoView.Modified -= OnRhinoViewModified;

            _gridConduit.Enabled = false;
            // Returns the camera icon to the hidden state it had before the dialog opened.
            if (!_wasCameraIconEnabled)
                _doc.Views.EnableCameraIcon(null);

            if (!_keepFloatingView)
            {
                // Cancel and closing the window both end here and close the view.
                _view.Close();
            }

            base.OnClosing(e);
        }

        // -----------------------------------------------------------------------
        // Layout helpers — single-column
        // -----------------------------------------------------------------------

        // Fixed label width — keeps all control left edges aligned in a VStack.
        // All stepper/dropdown controls are sized to the same pill width (~130 px).
        private static Control BigParameterRow(string labelText, Control control, int labelWidth)
        {
            if (control is ZNumberField numberField)
                numberField.LabelOutside = true;
            var lbl = new Label
            {
                Text = labelText,
                VerticalAlignment = VerticalAlignment.Center,
                Width = labelWidth  // fixed so all rows align
            };
            // The label keeps a fixed width, and the control expands into the rest of the row.
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { lbl, new StackLayoutItem(control, expand: true) }
            };
        }
    }
}
