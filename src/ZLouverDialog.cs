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
    /// Louver dialog over one or more planar source surfaces: frame and blade settings with a live
    /// preview (ZLouverEngine.Build per source); Bake adds the frame rings and blades stamped with
    /// ZLouverData and grouped as one family. The edit constructor reopens a family and replaces it.
    /// </summary>
    internal class ZLouverDialog : Form
    {
        private const string KeyPrefix = "zLouver";
        private const string SingletonKey = "zLouver";
        private const int CtrlW = 150;

        // Default lengths per display unit (0 = mm, 1 = inch):
        //   {FrameWidth, FrameDepth, FrameOffset, Spacing, Thickness, Extension}.
        private static readonly double[][] Defaults =
        {
            new double[] { 40, 150, 0, 75, 12, 0 },
            new double[] { 1.5, 6, 0, 3, 0.5, 0 },
        };
        /// <summary>
        /// This order must match Lengths and the columns of Defaults; keys become
        /// "zLouver_u{unit}_{name}", for example "zLouver_u0_frameWidth".
        /// </summary>
        private static readonly string[] LengthKeys = { "frameWidth", "frameDepth", "frameOffset", "spacing", "thickness", "extension" };

        private readonly RhinoDoc _doc;
        private readonly List<Guid> _sources;
        private readonly Guid _id;
        private readonly List<Guid> _replace;
        private readonly ZWindowConduit _conduit = new ZWindowConduit();
        /// <summary>
        /// Only the Bake button sets this; closing any other way discards the preview without
        /// baking.
        /// </summary>
        private bool _kept;
        /// <summary>
        /// Starts true so values assigned during construction cannot queue a preview before the
        /// conduit is enabled; it is cleared just before the first Refresh.
        /// </summary>
        private bool _suspend = true;
        /// <summary>
        /// This is the unit whose lengths the fields currently show, so they can be saved under it
        /// before a switch.
        /// </summary>
        private int _curUnit;

        private readonly ZSegment _unit = new ZSegment("mm", "inch") { Width = CtrlW };
        private readonly ZCheckBox _clip = new ZCheckBox { Text = "Clip Blades", ToolTip = "Cut every blade to the frame's\ninner boundary, so nothing pokes\noutside the panel." };
        private readonly ZNumberField _frameWidth = Num(0, 2), _frameDepth = Num(0, 2), _frameOffset = Num(0, 2);
        /// <summary>
        /// The negative minimum lets the extension shorten blades below the slope length that spans
        /// the frame depth.
        /// </summary>
        private readonly ZNumberField _spacing = Num(0, 2), _thickness = Num(0, 2), _extension = Num(-100000, 2);
        /// <summary>
        /// The engine uses cos(angle) and |sin(angle)|, so a negative angle builds the same blade
        /// as its positive counterpart.
        /// </summary>
        private readonly ZNumberField _angle = new ZNumberField { MinValue = -90, MaxValue = 90, VisualMin = 0, VisualMax = 90, DecimalPlaces = 0, Increment = 5, Width = CtrlW };

        private readonly Button _btnApply = ZDialog.Btn("Bake");
        private readonly Button _btnCancel = ZDialog.Btn("Cancel");
        private readonly Button _btnReset = ZDialog.Btn("Reset");
        private readonly ZDebouncer _debouncer;

        /// <summary>
        /// A new array is built on each access, in LengthKeys order.
        /// </summary>
        private ZNumberField[] Lengths => new[] { _frameWidth, _frameDepth, _frameOffset, _spacing, _thickness, _extension };

        public ZLouverDialog(List<Guid> sourceIds, RhinoDoc doc)
            : this(sourceIds, doc, null, null, null, 0, 0) { }

        /// <summary>
        /// Casting to Guid? makes familyId.HasValue mark edit mode; an edited family keeps its id,
        /// so rebaked objects keep their zLouver:id.
        /// </summary>
        public ZLouverDialog(List<Guid> sourceIds, RhinoDoc doc, ZLouverEngine.Params preset, Guid familyId, List<Guid> replace, double extension, int unitIndex)
            : this(sourceIds, doc, preset, (Guid?)familyId, replace, extension, unitIndex) { }

        private ZLouverDialog(List<Guid> sourceIds, RhinoDoc doc, ZLouverEngine.Params preset, Guid? familyId, List<Guid> replace, double extension, int unitIndex)
        {
            _doc = doc;
            _sources = sourceIds ?? new List<Guid>();
            _id = familyId ?? Guid.NewGuid();
            _replace = replace ?? new List<Guid>();
            Title = familyId.HasValue ? "Edit Louver" : "Create Louver";
            ZDialog.MakeFixed(this);
            _debouncer = new ZDebouncer(0.12);
            _debouncer.Bind(RecomputePreview);

            // An edit starts from the stored values and unit; a new louver starts from the
            // last-used settings.
            if (preset != null) ApplyPreset(preset, extension, unitIndex);
            else LoadSettings();

            BuildContent();
            Wire();
            _conduit.Enabled = true;
            _suspend = false;
            Refresh();
        }

        private static ZNumberField Num(double min, int dec) =>
            new ZNumberField { MinValue = min, MaxValue = 100000, DecimalPlaces = dec, Width = CtrlW };

        private void BuildContent()
        {
            var layoutContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.SegmentRow("Unit", _unit, "Display unit for all length inputs;\nvalues are converted to the model's\nunits on bake.", "mm: metric.", "inch: imperial."),
                _clip);
            var frameContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Width", _frameWidth, "Frame ring width, inset from the\npanel's boundary. 0 = no frame."),
                ZDialog.NumberFieldRow("Depth", _frameDepth, "Frame depth, extruded behind the\npanel along its normal."),
                ZDialog.NumberFieldRow("Offset", _frameOffset, "Insets the panel's boundary before\nthe frame is cut."));
            var bladeContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Spacing", _spacing, "Vertical distance between blades,\nfrom the top of the frame down."),
                ZDialog.NumberFieldRow("Angle", _angle, "Blade tilt in degrees (0 = level)."),
                ZDialog.NumberFieldRow("Thickness", _thickness, "Blade thickness, measured vertically."),
                ZDialog.NumberFieldRow("Extension", _extension, "How far each blade reaches past the\nframe depth along its own slope."));

            int w = 268;
            var layout = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(12) };
            layout.Add(new GroupBox { Text = "LAYOUT", Content = new Panel { Content = layoutContent, Width = w, Padding = new Padding(10) } });
            layout.Add(new GroupBox { Text = "FRAME", Content = new Panel { Content = frameContent, Width = w, Padding = new Padding(10) } });
            layout.Add(new GroupBox { Text = "BLADES", Content = new Panel { Content = bladeContent, Width = w, Padding = new Padding(10) } });
            layout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnApply, _btnCancel }));
            Content = layout;
        }

        private void Wire()
        {
            // Angle is not in Lengths because it is never converted or stored per unit.
            foreach (var f in Lengths.Append(_angle)) f.ValueChanged += (_, _) => Refresh();
            _clip.CheckedChanged += (_, _) => Refresh();
            _unit.SelectedIndexChanged += (_, _) =>
            {
                // Assignments to SelectedIndex that match _curUnit are ignored; LoadSettings
                // relies on this by updating _curUnit first.
                if (_unit.SelectedIndex == _curUnit) return;
                // Each unit remembers its own lengths, and switching swaps them instead of
                // converting. For example, 40 mm of frame width becomes the stored or default inch
                // value (1.5), not 1.575.
                SaveLengths(_curUnit);
                _curUnit = _unit.SelectedIndex;
                // Per-field refreshes are suppressed while all lengths load; one Refresh follows.
                _suspend = true;
                LoadLengths(_curUnit, false);
                _suspend = false;
                Refresh();
            };
            _btnApply.Click += (_, _) =>
            {
                if (!Visible) return;
                // _kept must be set before Close because OnClosed decides whether to bake from it.
                _kept = true;
                // Settings persist only on bake; Cancel leaves the previously saved settings
                // untouched.
                SaveSettings();
                Close();
            };
            _btnCancel.Click += (_, _) => Close();
            _btnReset.Click += (_, _) =>
            {
                // Reset ignores the stored values, returns the unit to the document default and
                // clears Clip Blades.
                LoadSettings(true);
                Refresh();
            };
        }

        private UnitSystem DisplayUnit => _unit.SelectedIndex == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;

        /// <summary>
        /// For example, 40 entered in mm for an inch model becomes 40 × UnitScale(mm, inch) ≈
        /// 1.575.
        /// </summary>
        private double ToModel(double v) =>
            DisplayUnit != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(DisplayUnit, _doc.ModelUnitSystem) : v;

        private double FromModel(double v) =>
            DisplayUnit != _doc.ModelUnitSystem ? v * RhinoMath.UnitScale(_doc.ModelUnitSystem, DisplayUnit) : v;

        // Blade depth is the slope length that spans the frame depth, plus the extension.
        private ZLouverEngine.Params CurrentParams()
        {
            double fd = ToModel(_frameDepth.Value);
            // For example, frame depth 150 at 45° gives 150 / 0.7071 ≈ 212.13; the engine's
            // BladeDepth × cos then spans exactly 150 along the normal when the extension is 0.
            // Near ±90° the frame depth is used instead.
            double c = Math.Abs(Math.Cos(_angle.Value * Math.PI / 180.0));
            return new ZLouverEngine.Params
            {
                FrameWidth = ToModel(_frameWidth.Value),
                FrameDepth = fd,
                FrameOffset = ToModel(_frameOffset.Value),
                Spacing = ToModel(_spacing.Value),
                AngleDeg = _angle.Value,
                Thickness = ToModel(_thickness.Value),
                BladeDepth = (c < 1e-3 ? fd : fd / c) + ToModel(_extension.Value),
            };
        }

        // Frame ring and blades of every source that still exists.
        private List<(Guid source, List<Brep> breps)> Compute(ZLouverEngine.Params p)
        {
            var built = new List<(Guid, List<Brep>)>();
            foreach (var sid in _sources)
            {
                // Sources deleted while the dialog is open are skipped.
                var geo = _doc.Objects.FindId(sid)?.Geometry;
                if (geo == null) continue;
                // Checked is nullable, and the == true comparison treats an indeterminate state as
                // unchecked.
                var breps = ZLouverEngine.Build(geo, p, _doc.ModelAbsoluteTolerance, _clip.Checked == true, out var warn);
                if (warn != null) RhinoApp.WriteLine("zLouver: " + warn);
                built.Add((sid, breps));
            }
            return built;
        }

        private void Refresh()
        {
            if (_suspend) return;
            _debouncer.Trigger();
        }

        private void RecomputePreview()
        {
            if (_suspend) return;
            // Any exception while building the preview shows an empty preview instead of escaping
            // the debounced callback.
            try { _conduit.Frame = Compute(CurrentParams()).SelectMany(b => b.breps).ToList(); }
            catch { _conduit.Frame = new List<Brep>(); }
            _doc.Views.Redraw();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Pending recomputes are cancelled first so none can refill the conduit after it is
            // disabled.
            _debouncer.Cancel();
            _conduit.Enabled = false;
            if (_kept)
            {
                // Deleting the old family and adding the new one form a single undo step.
                uint undo = _doc.BeginUndoRecord("zLouver");
                try { Bake(); }
                finally { _doc.EndUndoRecord(undo); }
            }
            _doc.Views.Redraw();
            base.OnClosed(e);
        }

        private void Bake()
        {
            var p = CurrentParams();
            var built = Compute(p);
            // This check runs before any deletion, so an empty result never removes an existing
            // family.
            if (built.Sum(b => b.breps.Count) == 0)
            {
                RhinoApp.WriteLine("zLouver: no geometry produced, bake skipped.");
                return;
            }

            int layer = ZLayers.EnsureToolLayer(_doc, "zLouver", ZLayers.DefaultColor, false);
            foreach (var oldId in _replace)
            {
                var obj = _doc.Objects.FindId(oldId);
                if (obj == null) continue;
                // Locked members are unlocked first so they are replaced along with the rest.
                if (obj.IsLocked) _doc.Objects.Unlock(oldId, true);
                _doc.Objects.Delete(oldId, true);
            }

            // The extension is stored in model units like the Params; ApplyPreset converts it back
            // through FromModel.
            double extension = ToModel(_extension.Value);
            // One group spans all sources; when Add returns a negative index, the objects are
            // added ungrouped.
            int groupIdx = _doc.Groups.Add();
            foreach (var (sid, breps) in built)
            {
                var attrs = new ObjectAttributes { LayerIndex = layer };
                // The display unit index is stored so that editing reopens in the same unit.
                ZLouverData.Stamp(attrs, _id, sid, p, extension, _unit.SelectedIndex);
                ZRevitMapping.Stamp(attrs, "zLouver");
                if (groupIdx >= 0) attrs.AddToGroup(groupIdx);
                foreach (var b in breps) _doc.Objects.AddBrep(b, attrs);
            }
        }

        private void ApplyPreset(ZLouverEngine.Params p, double extension, int unitIndex)
        {
            _curUnit = Math.Clamp(unitIndex, 0, 1);
            // The unit must be selected before the FromModel calls below, because DisplayUnit
            // reads _unit.SelectedIndex.
            _unit.SelectedIndex = _curUnit;
            _frameWidth.Value = FromModel(p.FrameWidth);
            _frameDepth.Value = FromModel(p.FrameDepth);
            _frameOffset.Value = FromModel(p.FrameOffset);
            _spacing.Value = FromModel(p.Spacing);
            _thickness.Value = FromModel(p.Thickness);
            _extension.Value = FromModel(extension);
            _angle.Value = p.AngleDeg;
            // The clip state is not stamped on objects and comes from the plugin settings.
            _clip.Checked = BrabeVikPlugIn.Instance.Settings.GetBool(KeyPrefix + "_clip", false);
        }

        private void LoadLengths(int unit, bool defaultsOnly)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            var fields = Lengths;
            for (int i = 0; i < fields.Length; i++)
            {
                string key = KeyPrefix + "_u" + unit + "_" + LengthKeys[i];
                fields[i].Value = defaultsOnly ? Defaults[unit][i] : s.GetDouble(key, Defaults[unit][i]);
            }
        }

        private void SaveLengths(int unit)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            var fields = Lengths;
            for (int i = 0; i < fields.Length; i++)
                s.SetDouble(KeyPrefix + "_u" + unit + "_" + LengthKeys[i], fields[i].Value);
        }

        private void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            // _curUnit is set before SelectedIndex so the unit handler sees no change and does not
            // overwrite stored lengths with the current fields.
            _curUnit = ZDialog.DefaultUnitIndex(_doc);
            _unit.SelectedIndex = _curUnit;
            LoadLengths(_curUnit, defaultsOnly);
            _angle.Value = defaultsOnly ? 45 : s.GetDouble(KeyPrefix + "_angle", 45);
            _clip.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_clip", false);
        }

        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            // The lengths are saved under the unit currently shown.
            SaveLengths(_curUnit);
            s.SetDouble(KeyPrefix + "_angle", _angle.Value);
            s.SetBool(KeyPrefix + "_clip", _clip.Checked == true);
        }

        public bool ShowCentered()
        {
            // When another instance is already open, this one is disposed unshown and false is
            // returned.
            if (ZDialog.BringToFrontIfOpen(SingletonKey))
            {
                _debouncer.Cancel();
                _conduit.Enabled = false;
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
