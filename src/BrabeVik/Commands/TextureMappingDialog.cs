/*
 * Shows a live-preview dialog that gives every object in a list of units a box texture mapping on
 * one mapping channel, with optional random rotation and offset applied per unit. The constructor
 * opens an undo record, builds the controls, loads stored settings, wires events and applies the
 * mapping once. After that, each control change ends in ApplyMapping, which rebuilds the mapping
 * of every object from the current field values and the four stored seeds. Apply saves settings
 * and closes the undo record so the result stays, while any other close ends the record and calls
 * Undo to revert the session's mapping writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BrabeVik
{
    public class TextureMappingDialog : Eto.Forms.Form
    {
        /// <summary>
        /// The same channel is written by SetTextureMapping and passed to the _MappingWidget
        /// script, so the widget edits the channel this dialog fills.
        /// </summary>
        private const int MappingChannel = 1;

        private readonly RhinoDoc _doc;
        private readonly List<ZObjectUnit> _units;

        /// <summary>
        /// Serial number of the undo record opened in the constructor; it is ended either in Bake
        /// or in OnClosed.
        /// </summary>
        private uint _undoSn;
        /// <summary>
        /// Set only by Bake; OnClosed reads it to choose between keeping the session's changes and
        /// undoing them.
        /// </summary>
        private bool _baked;

        private const int LabelColW = 92;
        private const int FieldW = 210;

        // Captured in InitUI, dimmed when Alignment switches to Wrap (Scaling
        // and Axes are unused in that mode).
        private Eto.Forms.Label _scalingLabel;
        private Eto.Forms.Label _axesLabel;

        // Captured in InitUI, disabled/enabled only in UpdateEnabled.
        private Eto.Forms.Drawable _rerollAngle;
        private Eto.Forms.Drawable _rerollOffsetX;
        private Eto.Forms.Drawable _rerollOffsetY;
        private Eto.Forms.Drawable _rerollOffsetZ;

        /// <summary>
        /// Index 0 is CPlane, 1 is Min BBox and 2 is Wrap; ApplyMapping treats any index of 1 or
        /// more as min-volume alignment, and IsWrap tests for 2.
        /// </summary>
        private readonly ZSegment _alignment = new ZSegment("CPlane", "Min BBox", "Wrap") { SelectedIndex = 1, Width = FieldW };

        /// <summary>
        /// LoadSettings and SaveSettings must use the same key for each control, or the stored
        /// value is no longer found and the default returns.
        /// </summary>
        private const string KeyAlignment = "zTextureMappingByObjects_alignment";
        private const string KeyRandomRotate = "zTextureMappingByObjects_randomRotate";
        private const string KeyMaxAngle = "zTextureMappingByObjects_maxAngle";
        private const string KeyRandomOffset = "zTextureMappingByObjects_randomOffset";
        private const string KeyMaxOffsetX = "zTextureMappingByObjects_maxOffsetX";
        private const string KeyMaxOffsetY = "zTextureMappingByObjects_maxOffsetY";
        private const string KeyMaxOffsetZ = "zTextureMappingByObjects_maxOffsetZ";
        private const string KeySizeMode = "zTextureMappingByObjects_sizeMode";
        private const string KeySizeAxisX = "zTextureMappingByObjects_sizeAxisX";
        private const string KeySizeAxisY = "zTextureMappingByObjects_sizeAxisY";
        private const string KeySizeAxisZ = "zTextureMappingByObjects_sizeAxisZ";
        private const string KeySizeX = "zTextureMappingByObjects_sizeX";
        private const string KeySizeY = "zTextureMappingByObjects_sizeY";
        private const string KeySizeZ = "zTextureMappingByObjects_sizeZ";

        /// <summary>
        /// Guard set while size fields are written from code, so their ValueChanged handlers return
        /// at once instead of calling SyncSizeValues again and again.
        /// </summary>
        private bool _syncingSize;

        private readonly ZCheckBox _randomRotate = new ZCheckBox { Text = "Rotation" };
        /// <summary>
        /// Degrees, converted to radians in ApplyMapping; a value of 180 gives angles from -180 up
        /// to, but not including, +180.
        /// </summary>
        private readonly ZNumberField _maxAngle = new ZNumberField
        {
            Value = 180.0, MinValue = 0.0, MaxValue = 360.0, VisualMax = 360.0, DecimalPlaces = 0, Increment = 5.0, Width = FieldW
        };

        private readonly ZCheckBox _randomOffset = new ZCheckBox { Text = "Offset" };
        /// <summary>
        /// A half-range: the value 5 gives random offsets from -5 up to, but not including, 5 on
        /// this axis.
        /// </summary>
        private readonly ZNumberField _maxOffsetX = new ZNumberField
        {
            Value = 5.0, MinValue = 0.0, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.05, Width = FieldW
        };
        private readonly ZNumberField _maxOffsetY = new ZNumberField
        {
            Value = 5.0, MinValue = 0.0, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.05, Width = FieldW
        };
        private readonly ZNumberField _maxOffsetZ = new ZNumberField
        {
            Value = 5.0, MinValue = 0.0, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.05, Width = FieldW
        };

        /// <summary>
        /// Index 0 is Uniform, which ties the enabled size fields together; index 1 is Non-Uniform.
        /// </summary>
        private readonly ZSegment _sizeMode = new ZSegment("Uniform", "Non-Uniform") { Width = FieldW };
        // Each axis has its own on/off toggle.
        private readonly ZSegment _sizeAxisX = new ZSegment("X") { IsToggle = true, ToggleOn = true };
        private readonly ZSegment _sizeAxisY = new ZSegment("Y") { IsToggle = true, ToggleOn = true };
        private readonly ZSegment _sizeAxisZ = new ZSegment("Z") { IsToggle = true, ToggleOn = true };
        /// <summary>
        /// Outside Wrap mode the box intervals are built straight from these values, so the 0.001
        /// minimum keeps each box from collapsing to zero width.
        /// </summary>
        private readonly ZNumberField _sizeX = new ZNumberField
        {
            Value = 1.0, MinValue = 0.001, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = FieldW
        };
        private readonly ZNumberField _sizeY = new ZNumberField
        {
            Value = 1.0, MinValue = 0.001, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = FieldW
        };
        private readonly ZNumberField _sizeZ = new ZNumberField
        {
            Value = 1.0, MinValue = 0.001, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = FieldW
        };

        /// <summary>
        /// Each seed builds a fresh Random in every ApplyMapping, so the same random values come
        /// back on each rerun until that seed is rerolled.
        /// </summary>
        private int _seedAngle = 1;
        private int _seedOffsetX = 1;
        private int _seedOffsetY = 1;
        private int _seedOffsetZ = 1;

        /// <summary>
        /// The only source of new seeds, drawn when settings load and when a reroll button is
        /// pressed.
        /// </summary>
        private readonly Random _rerollSource = new Random();

        private readonly Eto.Forms.Button _btnOk = ZDialog.Btn("Apply");
        private readonly Eto.Forms.Button _btnCancel = ZDialog.Btn("Cancel");

        public TextureMappingDialog(List<ZObjectUnit> units, RhinoDoc doc)
        {
            _doc = doc;
            _units = units;
            Title = "Texture Mapping by Objects";

            // The record begins before the first ApplyMapping, so every mapping write in the
            // session falls inside it and a single Undo can revert them.
            _undoSn = _doc.BeginUndoRecord("zTextureMappingByObjects");
            ZDialog.MakeFixed(this);
            InitUI();
            // LoadSettings runs before BindEvents, so setting control values here fires no
            // handlers; its own UpdateEnabled call applies the mapping once.
            LoadSettings();
            BindEvents();
            // Applies the first preview so the objects show the loaded settings as soon as the
            // dialog opens.
            ApplyMapping();
        }

        /// <summary>
        /// With defaultsOnly true, every control takes its built-in default instead of the stored
        /// value. Stored indices are clamped to the valid range, so a stored alignment of 5 becomes
        /// 2 (Wrap) and a stored -1 becomes 0.
        /// </summary>
        private void LoadSettings(bool defaultsOnly = false)
        {
            var settings = BrabeVikPlugIn.Instance.Settings;
            _alignment.SelectedIndex = defaultsOnly ? 1 : Math.Clamp(settings.GetInteger(KeyAlignment, 1), 0, 2);
            _randomRotate.Checked = !defaultsOnly && settings.GetBool(KeyRandomRotate, false);
            _maxAngle.Value = defaultsOnly ? 180.0 : settings.GetDouble(KeyMaxAngle, 180.0);
            _randomOffset.Checked = !defaultsOnly && settings.GetBool(KeyRandomOffset, false);
            _maxOffsetX.Value = defaultsOnly ? 5.0 : settings.GetDouble(KeyMaxOffsetX, 5.0);
            _maxOffsetY.Value = defaultsOnly ? 5.0 : settings.GetDouble(KeyMaxOffsetY, 5.0);
            _maxOffsetZ.Value = defaultsOnly ? 5.0 : settings.GetDouble(KeyMaxOffsetZ, 5.0);
            _sizeMode.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(settings.GetInteger(KeySizeMode, 0), 0, 1);
            _sizeAxisX.ToggleOn = defaultsOnly || settings.GetBool(KeySizeAxisX, true);
            _sizeAxisY.ToggleOn = defaultsOnly || settings.GetBool(KeySizeAxisY, true);
            _sizeAxisZ.ToggleOn = defaultsOnly || settings.GetBool(KeySizeAxisZ, true);
            _sizeX.Value = defaultsOnly ? 1.0 : settings.GetDouble(KeySizeX, 1.0);
            _sizeY.Value = defaultsOnly ? 1.0 : settings.GetDouble(KeySizeY, 1.0);
            _sizeZ.Value = defaultsOnly ? 1.0 : settings.GetDouble(KeySizeZ, 1.0);

            // Fresh random angle/offset seeds each time the dialog opens.
            _seedAngle = _rerollSource.Next(0, 2000);
            _seedOffsetX = _rerollSource.Next(0, 2000);
            _seedOffsetY = _rerollSource.Next(0, 2000);
            _seedOffsetZ = _rerollSource.Next(0, 2000);
            // UpdateEnabled goes on to UpdateSizeControlStates, which ends in ApplyMapping.
            UpdateEnabled();
        }

        /// <summary>
        /// Called only from Bake, so a cancelled session leaves the stored settings as they were.
        /// </summary>
        private void SaveSettings()
        {
            var settings = BrabeVikPlugIn.Instance.Settings;
            settings.SetInteger(KeyAlignment, _alignment.SelectedIndex);
            settings.SetBool(KeyRandomRotate, _randomRotate.Checked ?? true);
            settings.SetDouble(KeyMaxAngle, _maxAngle.Value);
            settings.SetBool(KeyRandomOffset, _randomOffset.Checked ?? true);
            settings.SetDouble(KeyMaxOffsetX, _maxOffsetX.Value);
            settings.SetDouble(KeyMaxOffsetY, _maxOffsetY.Value);
            settings.SetDouble(KeyMaxOffsetZ, _maxOffsetZ.Value);
            settings.SetInteger(KeySizeMode, _sizeMode.SelectedIndex);
            settings.SetBool(KeySizeAxisX, _sizeAxisX.ToggleOn);
            settings.SetBool(KeySizeAxisY, _sizeAxisY.ToggleOn);
            settings.SetBool(KeySizeAxisZ, _sizeAxisZ.ToggleOn);
            settings.SetDouble(KeySizeX, _sizeX.Value);
            settings.SetDouble(KeySizeY, _sizeY.Value);
            settings.SetDouble(KeySizeZ, _sizeZ.Value);
        }

        /// <summary>
        /// Builds the MAPPING and RANDOM TRANSFORMATION group boxes, and keeps the labels and
        /// reroll buttons that UpdateEnabled and UpdateSizeControlStates change later.
        /// </summary>
        private void InitUI()
        {
            Padding = new Eto.Drawing.Padding(12);
            var cardPad = new Eto.Drawing.Padding(10);

            _randomRotate.ToolTip = "Randomly spins each object's box mapping\nabout its own bottom-center, up to this\nmax angle (degrees).";
            _maxAngle.ToolTip = _randomRotate.ToolTip;
            _randomOffset.ToolTip = "Randomly shifts each object's box mapping\nalong X/Y/Z, up to each axis' own max\ndistance below.";
            _maxOffsetX.ToolTip = _randomOffset.ToolTip;
            _maxOffsetY.ToolTip = _randomOffset.ToolTip;
            _maxOffsetZ.ToolTip = _randomOffset.ToolTip;
            const string fixedSizeTooltip =
                "Overrides every object's own box mapping\nsize with these fixed X/Y/Z values, so\ndifferently-sized objects share the same\ntexture scale instead of stretching.";
            _sizeX.ToolTip = fixedSizeTooltip + "\nAccepts a unit suffix (e.g. \"20cm\"),\nauto-converted to the document's units.";
            _sizeY.ToolTip = _sizeX.ToolTip;
            _sizeZ.ToolTip = _sizeX.ToolTip;
            // Lets the size fields accept length expressions with units, which ParseSizeInput
            // converts.
            _sizeX.CustomParser = ParseSizeInput;
            _sizeY.CustomParser = ParseSizeInput;
            _sizeZ.CustomParser = ParseSizeInput;

            const int contentW = 330;

            var appearList = new Eto.Forms.StackLayout { Spacing = 0, Padding = cardPad };
            ZDialog.AddSpaced(
                appearList,
                ZDialog.ShortSegmentRow(
                    LabelColW,
                    "Alignment",
                    _alignment,
                    "Reference axes the box is oriented to.",
                    "CPlane: box axes match the current\nviewport's construction plane exactly.",
                    "Min BBox: box is oriented to the object's\nown true minimum-volume fit, independent\nof CPlane. Size X/Y/Z set the box size.",
                    "Wrap: box wraps each object's own minimum\nbounding box exactly (size follows the\nobject, Size X/Y/Z are not used)."),
                6);

            var modeRow = ZDialog.ShortSegmentRow(
                LabelColW,
                "Scaling",
                _sizeMode,
                "How the Size X/Y/Z fields relate to each other.",
                "Uniform ties X/Y/Z together.",
                "Non-Uniform lets each vary\nindependently.");
            // Relies on ShortSegmentRow returning a StackLayout whose first item is the label; if
            // that layout changes, this cast throws.
            _scalingLabel = (Eto.Forms.Label)((Eto.Forms.StackLayout)modeRow).Items[0].Control;
            ZDialog.AddSpaced(appearList, modeRow, 6);

            const int axesColGap = 4;
            const int axisSegmentW = 67;
            _sizeAxisX.Width = axisSegmentW;
            _sizeAxisY.Width = axisSegmentW;
            _sizeAxisZ.Width = axisSegmentW;
            var axesColumns = new Eto.Forms.TableLayout
            {
                Spacing = new Eto.Drawing.Size(axesColGap, 0),
                Rows =
                {
                    new Eto.Forms.TableRow(
                        new Eto.Forms.TableCell(new Eto.Forms.Panel { Width = axisSegmentW, Content = _sizeAxisX }),
                        new Eto.Forms.TableCell(new Eto.Forms.Panel { Width = axisSegmentW, Content = _sizeAxisY }),
                        new Eto.Forms.TableCell(new Eto.Forms.Panel { Width = axisSegmentW, Content = _sizeAxisZ }))
                }
            };
            _sizeAxisX.ToolTip = "Whether X participates in Unify Size.\nOff: X stays locked at its own last value.";
            _sizeAxisY.ToolTip = "Whether Y participates in Unify Size.\nOff: Y stays locked at its own last value.";
            _sizeAxisZ.ToolTip = "Whether Z participates in Unify Size.\nOff: Z stays locked at its own last value.";
            var axesLabel = new Eto.Forms.Label
            {
                Text = "Axes",
                Width = LabelColW,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center,
                ToolTip = "Which axes participate in Unify Size. An\naxis that's off stays locked at its own\nlast value."
            };
            _axesLabel = axesLabel;
            var axesRow = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Items =
                {
                    axesLabel,
                    axesColumns
                }
            };
            ZDialog.AddSpaced(appearList, axesRow, 6);

            ZDialog.AddSpaced(appearList, SizeFieldRow("Size X", _sizeX), 6);
            ZDialog.AddSpaced(appearList, SizeFieldRow("Size Y", _sizeY), 6);
            ZDialog.AddSpaced(appearList, SizeFieldRow("Size Z", _sizeZ), 6);

            // Shorter than the full card width to make room for the reroll
            // button sharing that row, without changing SizeFieldRow's own
            // general-purpose width.
            const int rnFieldW = 184;
            _maxAngle.Width = rnFieldW;
            _maxOffsetX.Width = rnFieldW;
            _maxOffsetY.Width = rnFieldW;
            _maxOffsetZ.Width = rnFieldW;

            // Each reroll replaces only its own seed and reapplies, so the other random values
            // stay as they were.
            _rerollAngle = ZDialog.RerollButton(() => { _seedAngle = _rerollSource.Next(0, 2000); ApplyMapping(); }, "Reroll the rotation angle.");
            _rerollOffsetX = ZDialog.RerollButton(() => { _seedOffsetX = _rerollSource.Next(0, 2000); ApplyMapping(); }, "Reroll the X offset.");
            _rerollOffsetY = ZDialog.RerollButton(() => { _seedOffsetY = _rerollSource.Next(0, 2000); ApplyMapping(); }, "Reroll the Y offset.");
            _rerollOffsetZ = ZDialog.RerollButton(() => { _seedOffsetZ = _rerollSource.Next(0, 2000); ApplyMapping(); }, "Reroll the Z offset.");

            var randomList = new Eto.Forms.StackLayout { Spacing = 0, Padding = cardPad };
            ZDialog.AddSpaced(
                randomList,
                new Eto.Forms.StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Horizontal,
                    Spacing = 8,
                    VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                    Items =
                    {
                        new Eto.Forms.StackLayoutItem(new Eto.Forms.Panel { Width = LabelColW, Content = _randomRotate }),
                        _maxAngle,
                        _rerollAngle
                    }
                },
                6);
            ZDialog.AddSpaced(
                randomList,
                new Eto.Forms.StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Horizontal,
                    Spacing = 8,
                    VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                    Items = { new Eto.Forms.StackLayoutItem(new Eto.Forms.Panel { Width = LabelColW, Content = _randomOffset }) }
                },
                6);
            ZDialog.AddSpaced(randomList, SizeFieldRowWithReroll("Offset X", _maxOffsetX, _rerollOffsetX), 6);
            ZDialog.AddSpaced(randomList, SizeFieldRowWithReroll("Offset Y", _maxOffsetY, _rerollOffsetY), 6);
            ZDialog.AddSpaced(randomList, SizeFieldRowWithReroll("Offset Z", _maxOffsetZ, _rerollOffsetZ), 6);

            var layout = new Eto.Forms.DynamicLayout { Spacing = new Eto.Drawing.Size(0, 8) };
            layout.Add(new Eto.Forms.GroupBox { Text = "MAPPING", Content = new Eto.Forms.Panel { Width = contentW, Content = appearList } });
            layout.Add(new Eto.Forms.GroupBox { Text = "RANDOM TRANSFORMATION", Content = new Eto.Forms.Panel { Width = contentW, Content = randomList } });
            // No buttons on the left; Apply and Cancel go on the right.
            layout.Add(ZDialog.ButtonRow(new Eto.Forms.Button[0], new[] { _btnOk, _btnCancel }));

            Content = layout;
        }

        /// <summary>
        /// Returns null for blank text. Otherwise Rhino's StringParser reads the text as a length
        /// in the document's model unit system, so "20cm" in a meter model would give 0.2. A result
        /// above zero is taken as success and its value returned; anything else returns null.
        /// </summary>
        private double? ParseSizeInput(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var settings = Rhino.Input.StringParserSettings.DefaultParseSettings;
            int result = Rhino.Input.StringParser.ParseLengthExpession(text, settings, _doc.ModelUnitSystem, out double value);
            return result > 0 ? value : null;
        }

        /// <summary>
        /// Moves the field's label out into a fixed-width Label that is also handed to the field,
        /// then lays out label and field in a row where the field stretches.
        /// </summary>
        private static Eto.Forms.Control SizeFieldRow(string label, ZNumberField field)
        {
            field.LabelOutside = true;
            field.Label = label;
            // Match SizeFieldRowWithReroll's explicit Height hint, so the two
            // rows center their text fields identically.
            var externalLabel = new Eto.Forms.Label
            {
                Text = label,
                Width = LabelColW,
                Height = 18,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };
            field.ExternalLabel = externalLabel;
            return new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Items =
                {
                    externalLabel,
                    new Eto.Forms.StackLayoutItem(field, true)
                }
            };
        }

        // Same as SizeFieldRow, but with a reroll button appended to the row.
        private static Eto.Forms.Control SizeFieldRowWithReroll(string label, ZNumberField field, Eto.Forms.Drawable rerollBtn)
        {
            field.LabelOutside = true;
            field.Label = label;
            var externalLabel = new Eto.Forms.Label
            {
                Text = label,
                Width = LabelColW,
                Height = 18,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };
            field.ExternalLabel = externalLabel;
            return new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Items =
                {
                    externalLabel,
                    new Eto.Forms.StackLayoutItem(field, true),
                    rerollBtn
                }
            };
        }

        /// <summary>
        /// Alignment, Scaling and the axis toggles all go through UpdateSizeControlStates, and the
        /// size fields through SyncSizeValues. Every path, including the rotate and offset
        /// checkboxes, ends in ApplyMapping, so each edit refreshes the preview.
        /// </summary>
        private void BindEvents()
        {
            _alignment.SelectedIndexChanged += (s, e) => UpdateSizeControlStates();
            _randomRotate.CheckedChanged += (s, e) => { UpdateEnabled(); ApplyMapping(); };
            _randomOffset.CheckedChanged += (s, e) => { UpdateEnabled(); ApplyMapping(); };

            _sizeMode.SelectedIndexChanged += (s, e) => UpdateSizeControlStates();
            _sizeAxisX.SelectedIndexChanged += (s, e) => UpdateSizeControlStates();
            _sizeAxisY.SelectedIndexChanged += (s, e) => UpdateSizeControlStates();
            _sizeAxisZ.SelectedIndexChanged += (s, e) => UpdateSizeControlStates();

            _maxAngle.ValueChanged += (s, e) => ApplyMapping();
            _maxOffsetX.ValueChanged += (s, e) => ApplyMapping();
            _maxOffsetY.ValueChanged += (s, e) => ApplyMapping();
            _maxOffsetZ.ValueChanged += (s, e) => ApplyMapping();

            _sizeX.ValueChanged += (s, e) => SyncSizeValues(_sizeX);
            _sizeY.ValueChanged += (s, e) => SyncSizeValues(_sizeY);
            _sizeZ.ValueChanged += (s, e) => SyncSizeValues(_sizeZ);

            // Show the mapping widgets once, after the dialog first appears.
            bool widgetShown = false;
            Shown += (s, e) =>
            {
                if (widgetShown)
                    return;
                widgetShown = true;
                // AsyncInvoke runs ShowMappingWidgets after the Shown handler returns, once the
                // form is on screen.
                Eto.Forms.Application.Instance.AsyncInvoke(ShowMappingWidgets);
            };

            _btnOk.Click += (s, e) => Bake();
            // Cancel only closes; reverting the session's changes happens in OnClosed.
            _btnCancel.Click += (s, e) => Close();
        }

        /// <summary>
        /// An unset (null) checkbox counts as off. Each max field and its reroll button follow
        /// their checkbox, and the size controls are then refreshed.
        /// </summary>
        private void UpdateEnabled()
        {
            bool rotateOn = _randomRotate.Checked ?? false;
            bool offsetOn = _randomOffset.Checked ?? false;
            _maxAngle.Enabled = rotateOn;
            _rerollAngle.Enabled = rotateOn;
            _maxOffsetX.Enabled = offsetOn;
            _maxOffsetY.Enabled = offsetOn;
            _maxOffsetZ.Enabled = offsetOn;
            _rerollOffsetX.Enabled = offsetOn;
            _rerollOffsetY.Enabled = offsetOn;
            _rerollOffsetZ.Enabled = offsetOn;
            UpdateSizeControlStates();
        }

        /// <summary>
        /// True only for the third alignment option.
        /// </summary>
        private bool IsWrap => _alignment.SelectedIndex == 2;

        /// <summary>
        /// In Uniform mode all three sizes are first set to the value of the first axis that is on,
        /// in X, Y, Z order, and then every axis that is off is reset to 1. For example, with X
        /// off, Y = 3 and Z = 2, active is 3, giving X = 3, Y = 3, Z = 3, and then X = 1. With all
        /// three axes off, every size becomes 1.0.
        /// </summary>
        private void UpdateSizeControlStates()
        {
            bool includeX = _sizeAxisX.ToggleOn;
            bool includeY = _sizeAxisY.ToggleOn;
            bool includeZ = _sizeAxisZ.ToggleOn;

            if (_sizeMode.SelectedIndex == 0)
            {
                // Uniform ties X/Y/Z together - normalize whatever value was
                // left behind to the first toggled-on axis's own value.
                double active = includeX ? _sizeX.Value : includeY ? _sizeY.Value : includeZ ? _sizeZ.Value : 1.0;
                _syncingSize = true;
                _sizeX.Value = active;
                _sizeY.Value = active;
                _sizeZ.Value = active;
                _syncingSize = false;
            }

            // A toggled-off axis always reads as 1 regardless of mode.
            _syncingSize = true;
            if (!includeX) _sizeX.Value = 1.0;
            if (!includeY) _sizeY.Value = 1.0;
            if (!includeZ) _sizeZ.Value = 1.0;
            _syncingSize = false;

            bool wrap = IsWrap;

            // Scaling and Axes have no meaning in Wrap mode.
            _scalingLabel.TextColor = wrap ? ZTokens.HintColor : ZTheme.TextOff;
            _axesLabel.TextColor = wrap ? ZTokens.HintColor : ZTheme.TextOff;
            _sizeMode.Enabled = !wrap;
            _sizeAxisX.Enabled = !wrap;
            _sizeAxisY.Enabled = !wrap;
            _sizeAxisZ.Enabled = !wrap;
            // A size field can be edited only while its axis is on and the mode is not Wrap.
            _sizeX.Enabled = includeX && !wrap;
            _sizeY.Enabled = includeY && !wrap;
            _sizeZ.Enabled = includeZ && !wrap;

            ApplyMapping();
        }

        /// <summary>
        /// Returns early while a programmatic write is under way. In Uniform mode the edited value
        /// is copied to every axis that is on; in Non-Uniform mode no copy is made. For example,
        /// editing Y to 4 with X off leaves X as it was and sets Y and Z to 4. Either way the
        /// mapping is reapplied.
        /// </summary>
        private void SyncSizeValues(ZNumberField sender)
        {
            if (_syncingSize)
                return;
            if (_sizeMode.SelectedIndex == 0)
            {
                _syncingSize = true;
                double v = sender.Value;
                // Only axes still toggled on track the edited value; toggled-off
                // axes keep whatever value they were last left at.
                if (_sizeAxisX.ToggleOn) _sizeX.Value = v;
                if (_sizeAxisY.ToggleOn) _sizeY.Value = v;
                if (_sizeAxisZ.ToggleOn) _sizeZ.Value = v;
                _syncingSize = false;
            }
            ApplyMapping();
        }

        /// <summary>
        /// Rebuilds every object's mapping from scratch on each call, so the result depends only on
        /// the current controls and the four seeds, not on earlier calls.
        /// </summary>
        private void ApplyMapping()
        {
            bool wrap = IsWrap;
            // True for both Min BBox and Wrap; only CPlane uses the viewport's construction plane.
            bool useMinArea = _alignment.SelectedIndex >= 1;
            bool randomRotateOn = _randomRotate.Checked ?? false;
            bool randomOffsetOn = _randomOffset.Checked ?? false;
            double maxAngleRad = RhinoMath.ToRadians(_maxAngle.Value);
            double maxOffsetX = _maxOffsetX.Value;
            double maxOffsetY = _maxOffsetY.Value;
            double maxOffsetZ = _maxOffsetZ.Value;

            // Each random toggle gets its own dedicated Random, always
            // constructed (even when its toggle is off) before any indexed
            // access, so toggling one never shifts the others' streams.
            var randAngle = new System.Random(_seedAngle);
            var randOffsetX = new System.Random(_seedOffsetX);
            var randOffsetY = new System.Random(_seedOffsetY);
            var randOffsetZ = new System.Random(_seedOffsetZ);

            // Falls back to the world XY plane when there is no active view.
            var cplane = _doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
            foreach (var unit in _units)
            {
                // One roll per generated unit - every object it contains
                // shares the same transforms, so a unit's members rotate
                // and shift together instead of scattering. Each axis rolls
                // its own independent value.
                double randomAngle = randomRotateOn ? (randAngle.NextDouble() * 2.0 - 1.0) * maxAngleRad : 0.0;
                // NextDouble lies in [0, 1), so NextDouble * 2 - 1 lies in [-1, 1). For example,
                // 0.75 gives 0.5, which with a max offset of 5 shifts 2.5, and with a max angle of
                // 180 degrees turns pi/2 radians.
                double randomOffsetValueX = randomOffsetOn ? (randOffsetX.NextDouble() * 2.0 - 1.0) * maxOffsetX : 0.0;
                double randomOffsetValueY = randomOffsetOn ? (randOffsetY.NextDouble() * 2.0 - 1.0) * maxOffsetY : 0.0;
                double randomOffsetValueZ = randomOffsetOn ? (randOffsetZ.NextDouble() * 2.0 - 1.0) * maxOffsetZ : 0.0;

                foreach (var rhObj in unit.Objects)
                {
                    var geo = rhObj.Geometry;
                    // Objects without a valid bounding box are skipped, and their mapping is left
                    // untouched.
                    var worldBB = geo.GetBoundingBox(true);
                    if (!worldBB.IsValid)
                        continue;

                    // In Min BBox and Wrap the box axes come from
                    // ZMinAreaBox.ComputeMinVolumePlane, computed around the world bounding box's
                    // center.
                    Plane align = useMinArea
                        ? ZMinAreaBox.ComputeMinVolumePlane(geo, worldBB.Center)
                        : cplane;
                    // The bounding box is measured in align's coordinates, and its center is
                    // mapped back to world space to become the origin of the mapping plane.
                    var localBB = geo.GetBoundingBox(align);
                    Point3d localCenter = localBB.Center;
                    Point3d worldCenter = align.PointAt(localCenter.X, localCenter.Y, localCenter.Z);
                    // Keeps align's axes but moves the origin to the object's center, so the
                    // symmetric intervals below put the box around the object.
                    var mapPlane = new Plane(worldCenter, align.XAxis, align.YAxis);

                    // Wrap sizes the box to the object's own extents in align's frame, with a
                    // floor of 1e-6 so a flat object with zero thickness still gets a non-empty
                    // interval.
                    double sizeX = wrap ? Math.Max(localBB.Max.X - localBB.Min.X, 1e-6) : _sizeX.Value;
                    double sizeY = wrap ? Math.Max(localBB.Max.Y - localBB.Min.Y, 1e-6) : _sizeY.Value;
                    double sizeZ = wrap ? Math.Max(localBB.Max.Z - localBB.Min.Z, 1e-6) : _sizeZ.Value;

                    // Intervals are centered on the plane origin; a size of 2 gives the range -1
                    // to 1.
                    var boxX = new Interval(-sizeX / 2.0, sizeX / 2.0);
                    var boxY = new Interval(-sizeY / 2.0, sizeY / 2.0);
                    var boxZ = new Interval(-sizeZ / 2.0, sizeZ / 2.0);

                    var mapping = TextureMapping.CreateBoxMapping(mapPlane, boxX, boxY, boxZ, false);

                    // Rotate about the object's own bottom-center (center
                    // X/Y, min Z of its box mapping), not the texture
                    // mapping's own internal box center. Offset shifts on
                    // top of that rotation.
                    Point3d rotationCenter = align.PointAt(localCenter.X, localCenter.Y, localBB.Min.Z);
                    // Each transform is multiplied on the left, so the rotation takes effect first
                    // and the translation after it.
                    var uvwXf = Transform.Identity;
                    if (randomRotateOn)
                        uvwXf = Transform.Rotation(randomAngle, Vector3d.ZAxis, rotationCenter) * uvwXf;
                    if (randomOffsetOn)
                        uvwXf = Transform.Translation(randomOffsetValueX, randomOffsetValueY, randomOffsetValueZ) * uvwXf;

                    // Each object is committed after its mapping is set, inside the undo record
                    // opened in the constructor.
                    rhObj.SetTextureMapping(MappingChannel, mapping, uvwXf);
                    rhObj.CommitChanges();
                }
            }
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Clears the selection, selects only the units' objects, then runs _MappingWidget on the
        /// dialog's channel so the widget acts on exactly those objects.
        /// </summary>
        private void ShowMappingWidgets()
        {
            _doc.Objects.UnselectAll();
            foreach (var unit in _units)
                foreach (var rhObj in unit.Objects)
                    rhObj.Select(true);
            _doc.Views.Redraw();
            RhinoApp.RunScript($"_MappingWidget {MappingChannel}", false);
        }

        /// <summary>
        /// Order matters: ending the undo record here keeps the session's changes, and setting
        /// _baked before Close stops OnClosed from undoing them.
        /// </summary>
        private void Bake()
        {
            SaveSettings();
            _doc.EndUndoRecord(_undoSn);
            _baked = true;
            Close();
        }

        /// <summary>
        /// Unless Bake ran, the undo record is ended and Undo is called to revert the mapping
        /// changes. The selection is then cleared: if any unit object is still selected, a
        /// "_PointsOff _SelNone" script runs; otherwise UnselectAll is called.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Undo only the UVW/mapping changes made during the session, not
            // whatever selection state the objects were in before.
            if (!_baked)
            {
                _doc.EndUndoRecord(_undoSn);
                _doc.Undo();
            }

            bool anySelected = false;
            // Each object is looked up again by Id in the document's object table, since the Undo
            // above may have run.
            foreach (var unit in _units)
                foreach (var rhObj in unit.Objects)
                    if (_doc.Objects.FindId(rhObj.Id)?.IsSelected(false) != 0)
                        anySelected = true;

            if (anySelected)
                RhinoApp.RunScript("_PointsOff _SelNone", false);
            else
                _doc.Objects.UnselectAll();

            _doc.Views.Redraw();
            // The base handler runs last, after the document has been reverted or kept and
            // redrawn.
            base.OnClosed(e);
        }
    }
}
