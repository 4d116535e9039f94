/*
 * Builds a live preview of objects from a pool scattered along path curves, then adds the
 * previewed copies to the document when the user presses OK. The constructor builds the object
 * pool and turns on a preview conduit. It then builds the controls, loads the stored settings, and
 * calls UpdateEnabled and UpdateLogic once. After that, every control change runs UpdateLogic,
 * which empties the conduit's Instances list and refills it from four seeded random generators.
 * Bake reads that same list, so what gets added to the document is exactly the last preview.
 * Closing the form turns the conduit off and redraws the views.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;

namespace BrabeVik
{
    public class ScatterToCrvDialog : Form
    {
        private readonly RhinoDoc _doc;
        /// <summary>
        /// Built once in the constructor from the selected source ids; UpdateLogic returns early
        /// while it is null or empty, so the preview then stays empty.
        /// </summary>
        private readonly List<ZObjectUnit> _objPool;
        private readonly List<Curve> _pathCurves;
        /// <summary>
        /// Holds the current preview instances; UpdateLogic rewrites its list and Bake copies from
        /// it.
        /// </summary>
        private readonly ScatterToCrvConduit _conduit;

        // ── Widgets ──────────────────────────────────────────────────────────────
        private readonly ZSegment _alignDrop = new ZSegment("Normal", "World Z") { SelectedIndex = 1, Width = 150 };
        /// <summary>
        /// Index 0 divides by length and any other index divides by count.
        /// </summary>
        private readonly ZSegment _modeDrop = new ZSegment("By Spacing", "By Count") { Width = 150 };
        /// <summary>
        /// One value serves both modes: in By Spacing it is a length, and in By Count it is
        /// truncated to an int, so 10.7 gives 10 points per curve.
        /// </summary>
        private readonly ZNumberField _distCtrl = new ZNumberField { MinValue = 0, VisualMax = 50, DecimalPlaces = 2, Width = 150 };
        private Drawable _rerollPoolBtn, _rerollScaleBtn, _rerollRotateBtn, _rerollOffsetBtn;
        /// <summary>
        /// Unlike the other three seeds, the pool seed lives in a visible field, so the user can
        /// read it and type it back to repeat a result.
        /// </summary>
        private readonly ZNumberField _seedPoolCtrl = new ZNumberField { Value = 80, MinValue = 0, VisualMax = 100, Width = 124 };

        // Each transform group has its own random source, seeded separately so
        // rerolling one group never changes the others.
        private int _seedScale = 1, _seedRotate = 1, _seedOffset = 1;
        /// <summary>
        /// Unseeded source of new seeds; Next(0, 2000) excludes the upper bound, so every seed
        /// falls in 0..1999.
        /// </summary>
        private readonly Random _rerollSource = new Random();

        private readonly ZCheckBox _useScale = new ZCheckBox { Text = "Scale", Checked = false };
        /// <summary>
        /// Lower bound 0 with no upper bound; the slider shows 0 to 2, but larger values are
        /// allowed.
        /// </summary>
        private readonly ZRangeSlider _scaleRange = new ZRangeSlider(0, double.PositiveInfinity) { VisualMin = 0, VisualMax = 2, DecimalPlaces = 2, Width = 150, Increment = 0.1 };
        private readonly ZCheckBox _useRotate = new ZCheckBox { Text = "Rotate", Checked = false };
        /// <summary>
        /// Rotation range in degrees, converted to radians only when the transform is built.
        /// </summary>
        private readonly ZRangeSlider _rotRange = new ZRangeSlider(0, 360) { DecimalPlaces = 0, Width = 150, Increment = 15 };
        private readonly ZCheckBox _useOffset = new ZCheckBox { Text = "Offset", Checked = false };
        private readonly ZNumberField _offsetVal = new ZNumberField { Value = 5, MinValue = 0, VisualMax = 10, DecimalPlaces = 1, Width = 124 };
        private readonly ZCheckBox _avoidCollision = new ZCheckBox { Text = "Avoid Collision", Checked = true };
        private readonly Button _btnReset = ZDialog.Btn("Reset");

        /// <summary>
        /// Used as the prefix of every settings key and as the undo record's description in Bake.
        /// </summary>
        private const string KeyPrefix = "zScatterToCrv";

        /// <summary>
        /// InitUI must come before LoadSettings and UpdateEnabled, because those write into
        /// controls and reroll buttons that are created in InitUI.
        /// </summary>
        public ScatterToCrvDialog(List<Guid> srcIds, List<Curve> paths, RhinoDoc doc)
        {
            _doc = doc;
            _pathCurves = paths;
            _objPool = ZObjectSelector.Build(srcIds, doc);
            _conduit = new ScatterToCrvConduit { Enabled = true };

            Title = "Scatter to Curves";
            ZDialog.MakeFixed(this);
            InitUI();
            LoadSettings();
            UpdateEnabled();
            UpdateLogic();

            // Without the redraw, the last drawn instances would stay on screen after the conduit
            // is turned off.
            Closed += (s, e) =>
            {
                _conduit.Enabled = false;
                _doc.Views.Redraw();
            };
        }

        private void InitUI()
        {
            const int labelWidth = 90;
            var groupContentPadding = new Padding(10, 6);
            // 90 + 8 + 150 + 20 = 268 pixels, shared by both group panels so their widths match.
            int groupContentWidth = labelWidth + 8 + 150 + 20;

            var root = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(0, 8) };

            // ── DISTRIBUTION ─────────────────────────────────────────────
            _rerollPoolBtn = ZDialog.RerollButton(() => { _seedPoolCtrl.Value = _rerollSource.Next(0, 2000); UpdateLogic(); },
                "Reroll which pool object gets\npicked at each point.");
            _seedPoolCtrl.LabelOutside = true;
            _seedPoolCtrl.Label = "Seed";
            _seedPoolCtrl.ToolTip = "Random seed for which pool object gets\npicked at each point. Same seed =\nsame result.";
            var seedRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            seedRow.Items.Add(new Label { Text = "Seed", Width = labelWidth, VerticalAlignment = VerticalAlignment.Center, ToolTip = _seedPoolCtrl.ToolTip });
            seedRow.Items.Add(_seedPoolCtrl);
            seedRow.Items.Add(_rerollPoolBtn);

            var distGroup = new GroupBox
            {
                Text = "DISTRIBUTION",
                ToolTip = "How instances are spaced along the\ncurves and how collisions are handled."
            };
            var distContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.SegmentRow("Alignment", _alignDrop,
                    "How each instance is tilted.",
                    "Normal: aligns to the curve slope.",
                    "World Z: always stands upright."),
                ZDialog.SegmentRow("Mode", _modeDrop,
                    "How instances are spaced along the\ncurve.",
                    "By Spacing: fixed distance between\ninstances.",
                    "By Count: fixed number of instances\nper curve."),
                ZDialog.NumberFieldRow("Value", _distCtrl,
                    "Spacing distance (By Spacing) or\ninstance count (By Count)."),
                seedRow,
                _avoidCollision
            );
            distContent.Padding = groupContentPadding;
            root.Add(distGroup);
            distGroup.Content = new Panel { Content = distContent, Width = groupContentWidth };

            // ── TRANSFORMATION ───────────────────────────────────────────
            _useOffset.ToolTip = "Randomly shifts each instance sideways\noff the curve, up to the max distance.";

            // Changes only _seedOffset, so the scale, rotation and pool choices stay where they
            // were.
            _rerollOffsetBtn = ZDialog.RerollButton(() => { _seedOffset = _rerollSource.Next(0, 2000); UpdateLogic(); }, "Reroll the offset side/magnitude.");

            _offsetVal.LabelOutside = true;

            var offsetRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            offsetRow.Items.Add(new Panel { Width = labelWidth, Content = _useOffset });
            offsetRow.Items.Add(_offsetVal);
            offsetRow.Items.Add(_rerollOffsetBtn);

            _rerollScaleBtn = ZDialog.RerollButton(() => { _seedScale = _rerollSource.Next(0, 2000); UpdateLogic(); }, "Reroll the scale factors.");

            _rerollRotateBtn = ZDialog.RerollButton(() => { _seedRotate = _rerollSource.Next(0, 2000); UpdateLogic(); }, "Reroll the rotation angles.");

            // Narrowed to 124 to match the other fields that share a row with a reroll button.
            _scaleRange.Width = 124;
            _rotRange.Width = 124;

            var scaleRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            scaleRow.Items.Add(new Panel { Width = labelWidth, Content = _useScale });
            scaleRow.Items.Add(_scaleRange);
            scaleRow.Items.Add(_rerollScaleBtn);

            var rotRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            rotRow.Items.Add(new Panel { Width = labelWidth, Content = _useRotate });
            rotRow.Items.Add(_rotRange);
            rotRow.Items.Add(_rerollRotateBtn);

            var transformGroup = new GroupBox { Text = "TRANSFORMATION", ToolTip = "Random offset, scale and rotation\napplied per instance." };
            var transformContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                offsetRow,
                scaleRow,
                rotRow
            );
            transformContent.Padding = groupContentPadding;
            root.Add(transformGroup);
            transformGroup.Content = new Panel { Content = transformContent, Width = groupContentWidth };

            var okBtn = ZDialog.Btn("OK");
            // Settings are saved first, and Bake reads the conduit's instances before Close turns
            // the preview off.
            okBtn.Click += (s, e) => { SaveSettings(); Bake(); Close(); };

            var cancelBtn = ZDialog.Btn("Cancel");
            cancelBtn.Click += (s, e) => Close();

            // Restores the defaults without touching the stored settings, which change only on OK;
            // the scale, rotate and offset seeds still get fresh random values.
            _btnReset.Click += (s, e) => { LoadSettings(true); UpdateEnabled(); UpdateLogic(); };

            root.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { okBtn, cancelBtn }));
            Content = root;

            // The constructor calls UpdateLogic itself after loading, so the first preview
            // reflects all loaded values whatever change events fire during loading.
            EventHandler<EventArgs> onUpdate = (s, e) => UpdateLogic();
            _alignDrop.SelectedIndexChanged += onUpdate;
            _modeDrop.SelectedIndexChanged += onUpdate;
            _distCtrl.ValueChanged += onUpdate;
            _seedPoolCtrl.ValueChanged += onUpdate;
            // A checkbox also controls whether its value field and reroll button are enabled, so
            // the enabled state is refreshed before the preview is rebuilt.
            _useScale.CheckedChanged += (s, e) => { UpdateEnabled(); UpdateLogic(); };
            _scaleRange.RangeChanged += onUpdate;
            _useRotate.CheckedChanged += (s, e) => { UpdateEnabled(); UpdateLogic(); };
            _rotRange.RangeChanged += onUpdate;
            _useOffset.CheckedChanged += (s, e) => { UpdateEnabled(); UpdateLogic(); };
            _offsetVal.ValueChanged += onUpdate;
            _avoidCollision.CheckedChanged += onUpdate;
            UpdateEnabled();
        }

        /// <summary>
        /// A null Checked counts as off; when a group is off, its checkbox is dimmed and its value
        /// control and reroll button are disabled.
        /// </summary>
        private void UpdateEnabled()
        {
            bool scaleOn = _useScale.Checked.GetValueOrDefault();
            _useScale.VisualDim = !scaleOn;
            _scaleRange.Enabled = scaleOn;
            _rerollScaleBtn.Enabled = scaleOn;

            bool rotOn = _useRotate.Checked.GetValueOrDefault();
            _useRotate.VisualDim = !rotOn;
            _rotRange.Enabled = rotOn;
            _rerollRotateBtn.Enabled = rotOn;

            bool offsetOn = _useOffset.Checked.GetValueOrDefault();
            _useOffset.VisualDim = !offsetOn;
            _offsetVal.Enabled = offsetOn;
            _rerollOffsetBtn.Enabled = offsetOn;
        }

        /// <summary>
        /// With defaultsOnly, the stored values are ignored and the hard-coded defaults are used;
        /// otherwise each value is read from storage with the same default as fallback.
        /// </summary>
        private void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            // The clamp keeps a bad stored index within the two segments, for example a stored 5
            // becomes 1.
            _alignDrop.SelectedIndex = defaultsOnly ? 1 : Math.Clamp(s.GetInteger(KeyPrefix + "_align", 1), 0, 1);
            _modeDrop.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_mode", 0), 0, 1);
            _distCtrl.Value = defaultsOnly ? 10 : s.GetDouble(KeyPrefix + "_dist", 10);
            // Seeds are never saved, so a normal load randomizes the pool seed, while Reset sets
            // it to 80.
            _seedPoolCtrl.Value = defaultsOnly ? 80 : _rerollSource.Next(0, 2000);
            _seedScale = _rerollSource.Next(0, 2000);
            _seedRotate = _rerollSource.Next(0, 2000);
            _seedOffset = _rerollSource.Next(0, 2000);
            // On reset this is true because of the OR, while the transform checkboxes below become
            // false because of the AND with !defaultsOnly.
            _avoidCollision.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_avoidCollision", true);
            _useOffset.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_useOffset", false);
            _offsetVal.Value = defaultsOnly ? 5 : s.GetDouble(KeyPrefix + "_offsetVal", 5);

            _useScale.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_useScale", false);
            _useRotate.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_useRotate", false);

            _scaleRange.SetRange(
                defaultsOnly ? 0.8 : s.GetDouble(KeyPrefix + "_scaleLo", 0.8),
                defaultsOnly ? 1.5 : s.GetDouble(KeyPrefix + "_scaleHi", 1.5),
                false);
            _rotRange.SetRange(
                defaultsOnly ? 0.0 : s.GetDouble(KeyPrefix + "_rotLo", 0),
                defaultsOnly ? 360.0 : s.GetDouble(KeyPrefix + "_rotHi", 360),
                false);
        }

        /// <summary>
        /// Only the layout and range settings are stored; seeds are left out, so each new dialog
        /// starts with a new random placement.
        /// </summary>
        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetInteger(KeyPrefix + "_align", _alignDrop.SelectedIndex);
            s.SetInteger(KeyPrefix + "_mode", _modeDrop.SelectedIndex);
            s.SetDouble(KeyPrefix + "_dist", _distCtrl.Value);
            s.SetBool(KeyPrefix + "_avoidCollision", _avoidCollision.Checked.GetValueOrDefault());
            s.SetBool(KeyPrefix + "_useOffset", _useOffset.Checked.GetValueOrDefault());
            s.SetDouble(KeyPrefix + "_offsetVal", _offsetVal.Value);
            s.SetBool(KeyPrefix + "_useScale", _useScale.Checked.GetValueOrDefault());
            s.SetBool(KeyPrefix + "_useRotate", _useRotate.Checked.GetValueOrDefault());
            s.SetDouble(KeyPrefix + "_scaleLo", _scaleRange.LoValue);
            s.SetDouble(KeyPrefix + "_scaleHi", _scaleRange.HiValue);
            s.SetDouble(KeyPrefix + "_rotLo", _rotRange.LoValue);
            s.SetDouble(KeyPrefix + "_rotHi", _rotRange.HiValue);
        }

        /// <summary>
        /// The generators are recreated from their seeds on every call, so the same seeds and
        /// settings give the same placement. Each point draws once from each generator in a fixed
        /// order, even when a group is off, so toggling scale does not shift the rotation or offset
        /// values.
        /// </summary>
        private void UpdateLogic()
        {
            if (_objPool == null || _objPool.Count == 0) return;
            _conduit.Instances.Clear();

            // The pool seed is a double field and is truncated to an int seed.
            var randPool = new Random((int)_seedPoolCtrl.Value);
            var randScale = new Random(_seedScale);
            var randRot = new Random(_seedRotate);
            var randOffset = new Random(_seedOffset);

            // Bounding boxes of the instances placed so far, used for the
            // clash check.
            var placedBboxes = new List<BoundingBox>();

            foreach (var crv in _pathCurves)
            {
                // Both divisions include the curve ends; ts is null when Rhino cannot divide the
                // curve, and that curve is skipped.
                double[] ts = _modeDrop.SelectedIndex == 0 ? crv.DivideByLength(_distCtrl.Value, true) : crv.DivideByCount((int)_distCtrl.Value, true);
                if (ts == null) continue;

                foreach (var t in ts)
                {
                    var unit = _objPool[randPool.Next(_objPool.Count)];
                    // A linear pick within the range: with Lo 0.8, Hi 1.5 and a draw of 0.5, the
                    // scale is 0.8 + 0.5 × 0.7 = 1.15.
                    double sc = _scaleRange.LoValue + randScale.NextDouble() * (_scaleRange.HiValue - _scaleRange.LoValue);
                    // Same interpolation in degrees: range 0..360 with a draw of 0.25 gives 90.
                    double ro = _rotRange.LoValue + randRot.NextDouble() * (_rotRange.HiValue - _rotRange.LoValue);
                    // Maps [0, 1) to [-1, 1), so the sign picks the side; a draw of 0.2 gives
                    // -0.6, which is an offset of -3 when the offset value is 5.
                    double offsetRand = randOffset.NextDouble() * 2 - 1;

                    var pt = crv.PointAt(t);
                    var tang = crv.TangentAt(t);

                    // Side vector for the curve frame; falls back to the
                    // X axis where the tangent is vertical.
                    var side = Vector3d.CrossProduct(Vector3d.ZAxis, tang);
                    if (side.Length < 1e-6) side = Vector3d.XAxis;

                    // Normal uses the tangent as X, so the plane's Z is world Z with its tangent
                    // part removed and leans with the slope. World Z uses side × Z as X, so the
                    // plane's Z comes out as world Z exactly.
                    Plane target = _alignDrop.SelectedIndex == 0
                        ? new Plane(pt, tang, side)
                        : new Plane(pt, Vector3d.CrossProduct(side, Vector3d.ZAxis), side);

                    double offsetMag = _useOffset.Checked.GetValueOrDefault()
                        ? offsetRand * _offsetVal.Value : 0;

                    // Skips near-zero shifts, including the case where offset is off and the
                    // magnitude is 0.
                    if (Math.Abs(offsetMag) > 1e-6)
                    {
                        // In both alignments the plane's Y axis follows the side vector, so the
                        // shift is horizontal and perpendicular to the curve.
                        pt += target.YAxis * offsetMag;
                        target.Origin = pt;
                    }

                    // Scale/rotate happen in the object's own bottom-center
                    // local space (frame centered at BasePlaneBottom,
                    // scaled/rotated in place), then a plane-to-plane
                    // move lands the whole thing on the curve.
                    Plane localPlane = unit.BasePlaneBottom;
                    // Each new transform is multiplied on the left, so it applies after those
                    // already in t2.
                    Transform t2 = Transform.Identity;
                    if (_useScale.Checked.GetValueOrDefault())
                        t2 = Transform.Scale(localPlane, sc, sc, sc) * t2;
                    if (_useRotate.Checked.GetValueOrDefault())
                        t2 = Transform.Rotation(RhinoMath.ToRadians(ro), localPlane.ZAxis, localPlane.Origin) * t2;
                    t2 = Transform.PlaneToPlane(localPlane, target) * t2;

                    var inst = new ZInstance(t2, unit);
                    // The clash test covers every kept instance on all curves so far; a skipped
                    // instance's box is not recorded, so it cannot block later ones.
                    if (ZCollision.IsClashing(inst.WorldBbox, placedBboxes) && _avoidCollision.Checked.GetValueOrDefault())
                        continue;

                    placedBboxes.Add(inst.WorldBbox);
                    _conduit.Instances.Add(inst);
                }
            }
            // Redraws so the conduit shows the rebuilt list.
            _doc.Views.Redraw();
        }

        /// <summary>
        /// The whole bake sits in one undo record, so a single undo removes every added object.
        /// </summary>
        private void Bake()
        {
            uint undoId = _doc.BeginUndoRecord(KeyPrefix);
            foreach (var inst in _conduit.Instances)
            {
                // A new group is made only for sources with more than one object; -1 means the
                // copies stay ungrouped.
                int groupIndex = inst.Source.Objects.Count > 1 ? _doc.Groups.Add() : -1;
                foreach (var obj in inst.Source.Objects)
                {
                    // The geometry and attributes are copied, so the source objects stay
                    // unchanged.
                    var geo = obj.Geometry.Duplicate();
                    geo.Transform(inst.Xform);
                    var attr = obj.Attributes.Duplicate();
                    // Drop any existing group membership (e.g. groups the
                    // source object is already in) for a consistently
                    // clean result — each instance gets its own fresh
                    // group if it's a multi-part object.
                    attr.RemoveFromAllGroups();
                    if (groupIndex != -1) attr.AddToGroup(groupIndex);
                    _doc.Objects.Add(geo, attr);
                }
            }
            _doc.EndUndoRecord(undoId);
            _doc.Views.Redraw();
        }
    }

    /// <summary>
    /// Preview conduit whose Instances list is owned and rewritten by the dialog.
    /// </summary>
    internal class ScatterToCrvConduit : ZPreviewConduit
    {
        public List<ZInstance> Instances = new List<ZInstance>();

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Include every instance's geometry so the preview is not
            // clipped by the view.
            base.CalculateBoundingBox(e);
            // When there is nothing to preview, it returns without adding an empty box.
            if (Instances.Count == 0) return;
            var bbox = BoundingBox.Empty;
            // Grows the box to enclose every instance's world-space box.
            foreach (var inst in Instances) bbox.Union(inst.WorldBbox);
            e.IncludeBoundingBox(bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Drawn after the document objects, through the base class's DrawInstance.
            foreach (var inst in Instances) DrawInstance(e, inst);
        }
    }
}
