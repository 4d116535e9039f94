using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// Dialog for zArrayBetween. Modeless so the Cplane picking can run
    /// while the dialog stays available for adjustment.
    /// </summary>
    public class ArrayDialog : Form
    {
        private readonly RhinoDoc _doc;
        private readonly List<ZObjectUnit> _units;
        private Plane _plane;                 // Cplane at pick time; physically baked
        private readonly Point3d _startPt;
        private readonly Point3d _endPt;
        private readonly ZArrayConduit _conduit;

        // Layout
        private const int LabelW = 50;
        private const int CtrlW = 120;
        private const int ModeSegW = 190;        // width of Mode ZSegment

        // UI controls
        private readonly ZSegment _modeDrop;
        private readonly ZNumberField _countCtrl;
        private readonly ZNumberField _spacingValue;
        private readonly ZCheckBox _evenFit;
        private readonly Label _actualSpacingLbl;
        private readonly Button _btnRepick;
        private readonly ZNumberField _shrinkLen;        // visual range pullback on the trend
        private readonly Button _btnPickEdge;
        // Containers for the two value rows — only one shows at a time.
        private Panel _countRow;
        private Panel _spacingRow;
        private Panel _valueRow;
        private readonly Button _btnReset;


        // Persistent setting keys (shared prefix with zLink etc.).
        private const string KeyPrefix = "zArrayBetween";
        private const string KeyMode = "zArrayBetween_mode";
        private const string KeyCount = "zArrayBetween_count";
        private const string KeySpacing = "zArrayBetween_spacing";
        private const string KeyShrinkLen = "zArrayBetween_shrinkLen";
        private const string KeyEvenFit = "zArrayBetween_evenFit";

        private static Panel LabeledRow(string label, Control ctrl)
        {
            return new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Horizontal,
                    Spacing = 5,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(new Label { Text = label, Width = LabelW }),
                        new StackLayoutItem(ctrl, expand: true)
                    }
                }
            };
        }

        public ArrayDialog(List<ZObjectUnit> units, Plane plane, Point3d startPt, Point3d endPt, RhinoDoc doc)
        {
            _doc = doc;
            _units = units;
            _plane = plane;
            _startPt = startPt;
            _endPt = endPt;

            _modeDrop       = new ZSegment(new string[] { "Fixed Count", "Fixed Spacing" }) { Width = ModeSegW };
            // The minimum of 3 is the clamp. VisualMin/VisualMax only set the slider span.
            _countCtrl      = new ZNumberField { Value = 5.0, MinValue = 3.0, MaxValue = 1000000, VisualMin = 0, VisualMax = 10, Width = CtrlW, Increment = 1, DecimalPlaces = 0 };
            // The positive minimum keeps the spacing step from reaching zero.
            _spacingValue   = new ZNumberField { Value = 5.5, MinValue = 0.01, MaxValue = 1000000, VisualMin = 0, VisualMax = 10, DecimalPlaces = 2, Width = CtrlW };
            _evenFit        = new ZCheckBox { Text = "Even Fit" };
            _actualSpacingLbl = new Label { TextColor = Eto.Drawing.Colors.Gray };
            _btnRepick      = ZDialog.Btn("Repick Cplane");
            // Disabled for typing. Its value changes only through Fit EndPt, Reset or the loaded
            // settings.
            _shrinkLen      = new ZNumberField { Value = 0.0, MinValue = 0.0, MaxValue = 1000000, VisualMin = 0, VisualMax = 10, DecimalPlaces = 2, Width = CtrlW, Enabled = false };
            _btnPickEdge    = ZDialog.Btn("Fit EndPt");
            _btnReset       = ZDialog.Btn("Reset");

            // The conduit shares the same units list, but Plane is a struct copy. RepickPlane
            // therefore has to assign _conduit.Plane again.
            _conduit = new ZArrayConduit(units, _plane)
            {
                Enabled = true,
                StartPt = startPt,
                EndPt = endPt,
            };

            Title = "Array Between";
            Topmost = true;
            ZDialog.MakeFixed(this);

            // LoadSettings must run before InitUI attaches the change handlers. Otherwise setting
            // SelectedIndex would call RefreshEnabled while _valueRow is still null.
            LoadSettings();
            InitUI();
            UpdatePreview();

            // Hides the source objects in the viewport. From here on the preview shows them only
            // as ghosts.
            _conduit.EnableWireframe(_units.SelectMany(u => u.Ids));

            Shown += (s, e) => { 
                var mousePos = Mouse.Position;
                // Done on Shown so that Width and Height hold the laid-out size when centering on
                // the cursor.
                Location = new Eto.Drawing.Point((int)mousePos.X - Width / 2, (int)mousePos.Y - Height / 2);
            };

            Closed += (s, e) =>
            {
                // The units are disposed here, so Bake must run before Close; the OK handler keeps
                // that order.
                _conduit.Enabled = false;
                foreach (var u in _units)
                {
                    u.Dispose();
                }
                _doc.Views.Redraw();
            };
        }

        private void InitUI()
        {
            var mainLayout = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(0, 8) };

            _countRow = LabeledRow("Count", _countCtrl);
            _spacingRow = new Panel { Content = new DynamicLayout { Spacing = new Size(0, 6) } };
            var spacingDyn = (DynamicLayout)_spacingRow.Content;
            spacingDyn.AddRow(LabeledRow("Spacing", _spacingValue));
            spacingDyn.AddRow(new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Horizontal,
                    Spacing = 8,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_evenFit),
                        new StackLayoutItem(_actualSpacingLbl)
                    }
                }
            });
            _valueRow = new Panel { Content = _countRow };

            var mode = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(10) };
            mode.AddRow(LabeledRow("Mode", _modeDrop));
            mode.AddRow(_valueRow);

            var plane = new DynamicLayout { Spacing = new Size(0, 8), Padding = new Padding(10) };
            _btnPickEdge.Width = -1;
            _btnRepick.Width = -1;
            var planeButtonRow = new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(new TableCell(_btnPickEdge, true), new TableCell(_btnRepick, true)) } };
            plane.AddRow(planeButtonRow);

            const int GroupContentW = 265;

            mainLayout.Add(new GroupBox
            {
                Text = "DISTRIBUTION",
                Content = new Panel { Content = mode, Width = GroupContentW },
                ToolTip = "Fixed Count: distribute N copies\nuniformly between start and end.\nFixed Spacing: set a fixed gap; copies\nfill the distance."
            });
            mainLayout.Add(new GroupBox { Text = "PLANE", Content = plane, ToolTip = "The origin picked at command start is\nthe array's anchor point." });

            var okBtn = ZDialog.Btn("OK");
            okBtn.Click += (s, e) => { SaveSettings(); Bake(); Close(); };
            var cancelBtn = ZDialog.Btn("Cancel");
            cancelBtn.Click += (s, e) => Close();
            // Reset changes only the controls. Settings are written only on OK.
            _btnReset.Click += (s, e) => { LoadSettings(defaultsOnly: true); RefreshEnabled(); UpdatePreview(); };
            _btnRepick.Click += (s, e) => RepickPlane();
            _btnPickEdge.Click += (s, e) => PickShrinkEdge();

            mainLayout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { okBtn, cancelBtn }));

            Content = mainLayout;

            _modeDrop.SelectedIndexChanged += (s, e) => { RefreshEnabled(); UpdatePreview(); };
            _countCtrl.ValueChanged += (s, e) => { UpdatePreview(); };
            _spacingValue.ValueChanged += (s, e) => { UpdatePreview(); };
            _shrinkLen.ValueChanged += (s, e) => { UpdatePreview(); };
            _evenFit.CheckedChanged += (s, e) => UpdatePreview();

            RefreshEnabled();
        }

        /// <summary>
        /// Swap the visible row depending on the mode dropdown.
        /// </summary>
        private void RefreshEnabled()
        {
            // Index 0 is Fixed Count and index 1 is Fixed Spacing. ComputePositions and
            // UpdatePreview use the same test.
            bool fixedCount = _modeDrop.SelectedIndex == 0;
            _valueRow.Content = fixedCount ? _countRow : _spacingRow;
        }

        /// <summary>
        /// Re-enter the Cplane picking chain (origin → X axis → Y side) and
        /// rebake the array into the new plane. Modeless dialog stays
        /// available while the user picks three points.
        /// </summary>
        private void RepickPlane()
        {
            // Hide the dialog while picking so it doesn't block the 3D scene.
            Visible = false;
            // Each pick runs only if the previous one succeeded. Visible is restored before the
            // early return, so Esc still brings the dialog back.
            var origin = zArrayBetween.PickOrigin();
            Vector3d? xAxis = null;
            Vector3d? yAxisSrc = null;
            if (origin.HasValue) xAxis = zArrayBetween.PickXAxis(origin.Value);
            if (origin.HasValue && xAxis.HasValue) yAxisSrc = zArrayBetween.PickYSide(_doc, origin.Value, xAxis.Value);
            Visible = true;

            if (!origin.HasValue || !xAxis.HasValue || !yAxisSrc.HasValue) return; // esc / fail → keep old plane

            // yAxisSrc only picks the side. The Plane constructor derives a perpendicular Y from
            // it.
            _plane = new Plane(origin.Value, xAxis.Value, yAxisSrc.Value);
            _conduit.Plane = _plane;
            UpdatePreview();
        }

        // ---------- Persistent settings ----------

        private void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            // The clamp keeps a stored index outside 0..1 from selecting a missing segment.
            _modeDrop.SelectedIndex  = defaultsOnly ? 0   : Math.Clamp(s.GetInteger(KeyMode, 0), 0, 1);
            _countCtrl.Value         = defaultsOnly ? 5.0 : s.GetDouble(KeyCount, 5.0);
            _spacingValue.Value      = defaultsOnly ? 5.5 : s.GetDouble(KeySpacing, 5.5);
            _shrinkLen.Value         = defaultsOnly ? 0.0 : s.GetDouble(KeyShrinkLen, 0.0);
            _evenFit.Checked         = defaultsOnly ? false : s.GetBool(KeyEvenFit, false);
        }

        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetInteger(KeyMode, _modeDrop.SelectedIndex);
            s.SetDouble(KeyCount, _countCtrl.Value);
            s.SetDouble(KeySpacing, _spacingValue.Value);
            s.SetDouble(KeyShrinkLen, _shrinkLen.Value);
            // Checked is a nullable bool, so an indeterminate state is stored as false.
            s.SetBool(KeyEvenFit, _evenFit.Checked ?? false);
            // Plane (origin + axes) is not persisted — it is doc-dependent.
        }

        private void UpdatePreview()
        {
            _conduit.Positions = ComputePositions();
            _doc.Views.Redraw();

            // "Even Fit" status line: when mode is Fixed Spacing AND checkbox is on,
            // show the per-segment actual pitch.
            if (_modeDrop.SelectedIndex != 0 && _evenFit.Checked == true)
            {
                // Uses the same shortened range as ComputePositions, so the label matches the
                // previewed pitch.
                var (effStart, effEnd) = EffectiveRange();
                double totalLen = effStart.DistanceTo(effEnd);
                double actual = ArrayMath.EvenFitActualSpacing(totalLen, _spacingValue.Value);
                _actualSpacingLbl.Text = $"→ actual: {actual:0.00}";
            }
            else
            {
                _actualSpacingLbl.Text = "";
            }
        }

        /// <summary>
        /// Pick two points in the viewport; the measured distance becomes the
        /// trend shrink length.
        /// </summary>
        private void PickShrinkEdge()
        {
            Visible = false;  // hide the dialog so it doesn't block the viewport

            double? distance = null;
            var gp1 = new GetPoint();
            gp1.SetCommandPrompt("Shrink length: first point");
            if (gp1.Get() == GetResult.Point)
            {
                var p1 = gp1.Point();
                var gp2 = new GetPoint();
                gp2.SetCommandPrompt("Shrink length: second point");
                gp2.DrawLineFromPoint(p1, true);
                if (gp2.Get() == GetResult.Point) distance = p1.DistanceTo(gp2.Point());
            }

            Visible = true;
            // A zero distance, such as the same point picked twice, is ignored like Esc.
            if (distance.HasValue && distance.Value > 0.0)
            {
                _shrinkLen.Value = distance.Value;
                UpdatePreview();
            }
            // Esc / too-short segment → keep previous value.
        }

        /// <summary>
        /// Compute the actually-used (start, end) from _startPt/_endPt +
        /// the shrink-length UI value: retreat `shrinkLen` from end along
        /// direction (end - start) to build a temporary end.
        /// shrinkLen = 0 or direction is zero → return (start, end) unchanged.
        /// </summary>
        private (Point3d start, Point3d end) EffectiveRange()
        {
            // With start (0,0,0), end (10,0,0) and shrink 2, the result is end (8,0,0). The start
            // point never moves.
            if (_shrinkLen.Value <= 0.0) return (_startPt, _endPt);
            var dir = _endPt - _startPt;
            // Unitize returns false for a zero vector, which is the case when start and end
            // coincide.
            if (!dir.Unitize()) return (_startPt, _endPt);   // degenerate range
            return (_startPt, _endPt - dir * _shrinkLen.Value);
        }

        private List<Point3d> ComputePositions()
        {
            bool fixedCount = _modeDrop.SelectedIndex == 0;
            var (effStart, effEnd) = EffectiveRange();
            return ArrayMath.ComputePositions(effStart, effEnd, fixedCount,
                _countCtrl.Value, _spacingValue.Value, _evenFit.Checked ?? false);
        }

        private void Bake()
        {
            // Recomputed from the current controls rather than read from the conduit, so the baked
            // result matches the dialog fields.
            var positions = ComputePositions();
            // Base transform (identity when _plane aligns with world axes)
            var baseXform = ArrayMath.BaseXform(_plane.Origin, _plane.XAxis, _startPt, _endPt);

            // StartPt is the visual "origin" after baseXform (the user's first
            // picked point lives there regardless of the chosen plane), so it
            // must be the reference — passing _plane.Origin here would double-
            // shift the array by |plane.Origin - StartPt| along each axis when
            // baseXform != identity (e.g. a freshly-picked world Origin plane).
            uint undoRecord = _doc.BeginUndoRecord("zArray");
            foreach (var p in positions)
            {
                var xform = Transform.Translation(p - _startPt) * baseXform;
                foreach (var u in _units)
                {
                    // A multi-object unit gets a fresh group for each copy, so the copies do not
                    // share one group. -1 marks "no group" for single objects.
                    int groupIdx = u.Objects.Count > 1 ? _doc.Groups.Add() : -1;
                    foreach (var obj in u.Objects)
                    {
                        var geom = obj.Geometry.Duplicate();
                        geom.Transform(xform);
                        var attrs = obj.Attributes.Duplicate();
                        // Dropping the source group memberships keeps copies from joining the
                        // originals' groups.
                        attrs.RemoveFromAllGroups();
                        if (groupIdx != -1) attrs.AddToGroup(groupIdx);
                        _doc.Objects.Add(geom, attrs);
                    }
                }
            }
            // Delete the originals now that all N arrayed copies are in place.
            // The undo record covers both the additions and this batch of
            // deletions in one undo step (Ctrl+Z restores the source objects too).
            foreach (var u in _units)
            {
                foreach (var id in u.Ids)
                {
                    // The originals are removed only after every copy has been added, inside the
                    // same undo record.
                    _doc.Objects.Delete(id, true);
                }
            }
            _doc.EndUndoRecord(undoRecord);
            _doc.Views.Redraw();
        }
    }
}
