/*
 * Builds a modeless batch-scale form for a list of ZObjectUnit entries, each carrying ids, a
 * bounding box, three pivot points and a current transform. Any change to mode, axis toggles,
 * factors, alignment or base plane ends in UpdatePreview, which writes a fresh scale transform
 * into every unit's CurrentXform. ScaleConduit shares the same list and draws and bounds the units
 * with that transform. OK saves the settings, applies each unit's CurrentXform to its objects
 * inside one undo record and closes, and closing in any way turns the conduit off. The constructor
 * order matters: LoadSettings fills the controls before BindEvents, so loading fires no handlers,
 * and the final UpdateControlStates computes the first preview.
 */
using System.Collections.Generic;
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik
{
    public class ScaleDialog : Form
    {
        private readonly RhinoDoc _doc;
        private readonly List<ZObjectUnit> _dataList;
        private readonly ScaleConduit _conduit;

        private const int labelWidth = 80;
        private const int CtrlW = 190;

        // Persistent setting keys
        private const string KeyScalingMode = "zScale_scalingMode";
        private const string KeyAxisX = "zScale_axisX";
        private const string KeyAxisY = "zScale_axisY";
        private const string KeyAxisZ = "zScale_axisZ";
        private const string KeyScaleX = "zScale_scaleX2";
        private const string KeyScaleY = "zScale_scaleY2";
        private const string KeyScaleZ = "zScale_scaleZ2";
        private const string KeyPivot = "zScale_pivot";
        private const string KeyRef = "zScale_ref";

        /// <summary>
        /// Set while code writes the factor fields itself, so the ValueChanged handlers that call
        /// SyncValues return at once instead of re-syncing and re-previewing on every assignment.
        /// </summary>
        private bool _syncing = false;

        // Controls
        private readonly ZNumberField _scaleX = new ZNumberField { Value = 2.0, MinValue = 0.001, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = CtrlW };
        private readonly ZNumberField _scaleY = new ZNumberField { Value = 2.0, MinValue = 0.001, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = CtrlW };
        private readonly ZNumberField _scaleZ = new ZNumberField { Value = 2.0, MinValue = 0.001, MaxValue = 1000000.0, VisualMax = 10.0, DecimalPlaces = 2, Increment = 0.1, Width = CtrlW };

        private readonly ZSegment _scalingMode = new ZSegment(new[] { "Uniform", "Non-Uniform" }) { Width = CtrlW };

        private readonly ZSegment _axisX = new ZSegment(new[] { "X" }) { IsToggle = true, ToggleOn = true };
        private readonly ZSegment _axisY = new ZSegment(new[] { "Y" }) { IsToggle = true, ToggleOn = true };
        private readonly ZSegment _axisZ = new ZSegment(new[] { "Z" }) { IsToggle = true, ToggleOn = true };

        private readonly ZSegment _alignDrop = new ZSegment(new[] { "World", "CPlane" }) { Width = CtrlW };
        private readonly ZSegment _basePlaneDrop = new ZSegment(new[] { "Bottom", "Volume", "Top" }) { Width = CtrlW };

        private readonly Button _btnOk = ZDialog.Btn("OK");
        private readonly Button _btnCancel = ZDialog.Btn("Cancel");
        private readonly Button _btnReset = ZDialog.Btn("Reset");

        public ScaleDialog(List<ZObjectUnit> dataList, RhinoDoc doc)
        {
            _doc = doc;
            _dataList = dataList;

            Title = "Batch Scale";
            _conduit = new ScaleConduit(_dataList) { Enabled = true };

            ZDialog.MakeFixed(this);
            InitUI();
            LoadSettings();
            BindEvents();
            UpdateControlStates();
        }

        /// <summary>
        /// With defaultsOnly true every control goes to its default (Uniform, all axes on, factors
        /// 2.0, Bottom, World) without reading stored settings. Otherwise stored values are read
        /// and indices are clamped to the segment counts, so a stored 5 for Base Plane becomes 2
        /// (Top).
        /// </summary>
        private void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            _scalingMode.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyScalingMode, 0), 0, 1);
            _axisX.ToggleOn = defaultsOnly || s.GetBool(KeyAxisX, true);
            _axisY.ToggleOn = defaultsOnly || s.GetBool(KeyAxisY, true);
            _axisZ.ToggleOn = defaultsOnly || s.GetBool(KeyAxisZ, true);
            _scaleX.Value = defaultsOnly ? 2.0 : s.GetDouble(KeyScaleX, 2.0);
            _scaleY.Value = defaultsOnly ? 2.0 : s.GetDouble(KeyScaleY, 2.0);
            _scaleZ.Value = defaultsOnly ? 2.0 : s.GetDouble(KeyScaleZ, 2.0);
            _basePlaneDrop.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPivot, 0), 0, 2);
            _alignDrop.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyRef, 0), 0, 1);
        }

        /// <summary>
        /// Called only from Bake, so values that were changed and then cancelled are not kept for
        /// the next run.
        /// </summary>
        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetInteger(KeyScalingMode, _scalingMode.SelectedIndex);
            s.SetBool(KeyAxisX, _axisX.ToggleOn);
            s.SetBool(KeyAxisY, _axisY.ToggleOn);
            s.SetBool(KeyAxisZ, _axisZ.ToggleOn);
            s.SetDouble(KeyScaleX, _scaleX.Value);
            s.SetDouble(KeyScaleY, _scaleY.Value);
            s.SetDouble(KeyScaleZ, _scaleZ.Value);
            s.SetInteger(KeyPivot, _basePlaneDrop.SelectedIndex);
            s.SetInteger(KeyRef, _alignDrop.SelectedIndex);
        }

        private void InitUI()
        {
            Padding = new Padding(12);
            var groupPad = new Padding(10);
            var layout = new DynamicLayout { Spacing = new Size(0, 8) };
            var groupW = 308;

            // --- SETTING group: Alignment, Base Plane.
            var stack = new StackLayout { Spacing = 0, Padding = groupPad };
            ZDialog.AddSpaced(stack, ZDialog.SegmentRow("Alignment", _alignDrop,
                "Reference axes for scaling.",
                "World aligns to world XYZ.",
                "CPlane aligns to the active\nconstruction plane."), 6);
            ZDialog.AddSpaced(stack, ZDialog.SegmentRow("Base Plane", _basePlaneDrop,
                "Pivot for each object's scale.",
                "Bottom of its bounding box.",
                "Volume center of its bounding box.",
                "Top of its bounding box."), 6);
            layout.Add(new GroupBox { Text = "SETTING", Content = new Panel { Content = stack, Width = groupW } });

            // --- FACTOR group: Scaling mode, axis toggles, scale fields.
            var fStack = new StackLayout { Spacing = 0, Padding = groupPad };
            ZDialog.AddSpaced(fStack, ZDialog.SegmentRow("Scaling", _scalingMode,
                "How the Scale X/Y/Z fields relate to each\nother.",
                "Uniform ties X/Y/Z together.",
                "Non-Uniform lets each vary\nindependently."), 6);
            // Three axis segments sized from CtrlW, matching the normal segment rows above.
            var axisW = (CtrlW - 8) / 3;
            _axisX.Width = axisW; _axisY.Width = axisW; _axisZ.Width = axisW;
            var axisRow = new TableLayout
            {
                Spacing = new Size(4, 0),
                Rows =
                {
                    new TableRow(new TableCell { Control = new Panel { Content = _axisX, Width = axisW } }, new TableCell { Control = new Panel { Content = _axisY, Width = axisW } }, new TableCell { Control = new Panel { Content = _axisZ, Width = axisW } })
                }
            };
            _axisX.ToolTip = "Whether X participates in the scale.\nOff: X stays locked at 1.";
            _axisY.ToolTip = "Whether Y participates in the scale.\nOff: Y stays locked at 1.";
            _axisZ.ToolTip = "Whether Z participates in the scale.\nOff: Z stays locked at 1.";
            var axisLabel = new Label { Text = "Axes", Width = 90, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Which axes participate in the scale. An\naxis that's off stays locked at 1." };
            var axisRowStack = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center, Items = { axisLabel, axisRow } };
            ZDialog.AddSpaced(fStack, axisRowStack, 6);
            ZDialog.AddSpaced(fStack, ZDialog.NumberFieldRow("Scale X", _scaleX, "Scale factor along X."), 6);
            ZDialog.AddSpaced(fStack, ZDialog.NumberFieldRow("Scale Y", _scaleY, "Scale factor along Y."), 6);
            ZDialog.AddSpaced(fStack, ZDialog.NumberFieldRow("Scale Z", _scaleZ, "Scale factor along Z."), 6);
            layout.Add(new GroupBox { Text = "FACTOR", Content = new Panel { Content = fStack, Width = groupW } });

            // --- Buttons at the bottom of the dialog.
            layout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnOk, _btnCancel }));

            Content = layout;
        }

        private void BindEvents()
        {
            _scalingMode.SelectedIndexChanged += (s, e) => UpdateControlStates();
            _axisX.SelectedIndexChanged += (s, e) => UpdateControlStates();
            _axisY.SelectedIndexChanged += (s, e) => UpdateControlStates();
            _axisZ.SelectedIndexChanged += (s, e) => UpdateControlStates();
            _basePlaneDrop.SelectedIndexChanged += (s, e) => UpdatePreview();
            _alignDrop.SelectedIndexChanged += (s, e) => UpdatePreview();

            _scaleX.ValueChanged += (s, e) => SyncValues(_scaleX);
            _scaleY.ValueChanged += (s, e) => SyncValues(_scaleY);
            _scaleZ.ValueChanged += (s, e) => SyncValues(_scaleZ);

            _btnOk.Click += (s, e) => Bake();
            _btnCancel.Click += (s, e) => Close();
            // Reset changes only the controls, and the defaults reach stored settings only if OK
            // follows. The explicit UpdateControlStates then re-applies the uniform tie and axis
            // locks to the restored values.
            _btnReset.Click += (s, e) => { LoadSettings(defaultsOnly: true); UpdateControlStates(); };
        }

        private void UpdateControlStates()
        {
            bool xActive = _axisX.ToggleOn;
            bool yActive = _axisY.ToggleOn;
            bool zActive = _axisZ.ToggleOn;

            if (_scalingMode.SelectedIndex == 0) // Uniform Mode
            {
                // Uniform mode takes the first active field in X, Y, Z order as the shared value,
                // or 1.0 if all are off. Example: X off, Y on at 3 and Z on at 5 gives 3 for all
                // three, after which the next step resets X to 1.
                double val = xActive ? _scaleX.Value : (yActive ? _scaleY.Value : (zActive ? _scaleZ.Value : 1.0));
                _syncing = true;
                _scaleX.Value = val;
                _scaleY.Value = val;
                _scaleZ.Value = val;
                _syncing = false;
            }

            // Runs in both modes: a switched-off axis is forced to 1 and its field is disabled, so
            // that axis stays unscaled in the transform.
            _syncing = true;
            if (!xActive) _scaleX.Value = 1.0;
            if (!yActive) _scaleY.Value = 1.0;
            if (!zActive) _scaleZ.Value = 1.0;
            _syncing = false;

            _scaleX.Enabled = xActive;
            _scaleY.Enabled = yActive;
            _scaleZ.Enabled = zActive;

            UpdatePreview();
        }

        /// <summary>
        /// Handles a user edit of one factor field. In Uniform mode the edited value is copied only
        /// to active axes, so an inactive axis stays at 1. In Non-Uniform mode each field keeps its
        /// own value. The _syncing guard also stops the nested ValueChanged events raised by these
        /// copies.
        /// </summary>
        private void SyncValues(ZNumberField sender)
        {
            if (_syncing) return;

            if (_scalingMode.SelectedIndex == 0)
            {
                _syncing = true;
                double val = sender.Value;
                if (_axisX.ToggleOn) _scaleX.Value = val;
                if (_axisY.ToggleOn) _scaleY.Value = val;
                if (_axisZ.ToggleOn) _scaleZ.Value = val;
                _syncing = false;
            }
            UpdatePreview();
        }

        /// <summary>
        /// Rebuilds every unit's CurrentXform from the three factors, the chosen pivot and the
        /// chosen axes, then redraws so the conduit shows the result.
        /// </summary>
        private void UpdatePreview()
        {
            double sx = _scaleX.Value;
            double sy = _scaleY.Value;
            double sz = _scaleZ.Value;

            // The construction plane is read from whichever view is active at preview time, so
            // switching views changes CPlane alignment only on the next preview.
            var currentViewport = _doc.Views.ActiveView.ActiveViewport;
            var constructionPlane = currentViewport.ConstructionPlane();

            foreach (var data in _dataList)
            {
                // Calculate Transform
                Point3d pivot = (_basePlaneDrop.SelectedIndex == 0) ? data.PivotBottom : (_basePlaneDrop.SelectedIndex == 2 ? data.PivotTop : data.PivotCenter);
                var plane = (_alignDrop.SelectedIndex == 1) ? constructionPlane : Plane.WorldXY;
                // Plane is a struct, so setting Origin changes only this local copy, and both the
                // construction plane and Plane.WorldXY stay as they were.
                plane.Origin = pivot;

                // Scaling by a plane works along that plane's X, Y and Z axes about its origin, so
                // each unit grows around its own pivot with factors measured along world or CPlane
                // axes.
                data.CurrentXform = Transform.Scale(plane, sx, sy, sz);
            }

            _doc.Views.Redraw();
        }

        /// <summary>
        /// Applies the transforms last computed by UpdatePreview rather than recomputing them.
        /// </summary>
        private void Bake()
        {
            SaveSettings();
            // One undo record groups every object's change, so a single undo reverts the whole
            // batch.
            uint undoRecord = _doc.BeginUndoRecord("zScale");
            foreach (var data in _dataList)
            {
                foreach (var id in data.Ids)
                {
                    // The true argument deletes the original, so each object is replaced by its
                    // transformed copy. All ids of a unit share that unit's transform.
                    _doc.Objects.Transform(id, data.CurrentXform, true);
                }
            }
            _doc.EndUndoRecord(undoRecord);
            Close();
        }

        /// <summary>
        /// Runs for OK and Cancel alike. Without disabling the conduit and redrawing, the preview
        /// would stay drawn after the form is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _conduit.Enabled = false;
            _doc.Views.Redraw();
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// Draws the preview for the units shared with ScaleDialog, reading CurrentXform anew on each
    /// draw.
    /// </summary>
    internal class ScaleConduit : ZPreviewConduit
    {
        private readonly List<ZObjectUnit> _dataList;

        public ScaleConduit(List<ZObjectUnit> data) => _dataList = data;

        /// <summary>
        /// Adds each unit's stored box, moved by its current transform, to the display bounds so
        /// they cover the scaled preview and not just the original objects.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            foreach (var data in _dataList)
            {
                var bbox = data.BBox;
                bbox.Transform(data.CurrentXform);
                e.IncludeBoundingBox(bbox);
            }
        }

        /// <summary>
        /// Draws every unit before document objects are drawn, using DrawUnit from the base
        /// conduit.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            foreach (var data in _dataList)
            {
                DrawUnit(e, data);
            }
        }
    }
}
