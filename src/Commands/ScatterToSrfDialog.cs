/*
 * Shows a modeless form that previews copies of picked objects scattered across ground geometry,
 * and adds them to the document on OK. The grounds are meshed once in the constructor. Every
 * control change reruns UpdateLogic, which casts seeded downward rays over the grounds' XY
 * bounding box and picks a pool unit for each hit. ProcessPoint then builds that unit's transform
 * and rejects it for collision or edge overhang before storing it in the conduit. The conduit's
 * Instances list is the shared state: UpdateLogic rewrites it, the conduit draws it, and Bake
 * copies its geometry. Settings persist in the plug-in settings under the zScatterToSrf prefix,
 * except for the seeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Commands;

namespace BrabeVik
{
    /// <summary>
    /// The form's lifetime is tied to the preview: the conduit is enabled in the constructor and
    /// disabled on Closed.
    /// </summary>
    public class ScatterToSrfDialog : Eto.Forms.Form
    {
        readonly RhinoDoc _doc;
        /// <summary>
        /// Source units built group-aware from the picked ids; when this is empty, UpdateLogic
        /// returns at once and no preview appears.
        /// </summary>
        readonly List<ZObjectUnit> _objPool;
        readonly List<GeometryBase> _grounds;
        /// <summary>
        /// Meshes used for every ray cast; only Mesh, Brep and Extrusion grounds contribute, so
        /// grounds of any other geometry type never receive hits.
        /// </summary>
        readonly List<Mesh> _groundMeshes;
        readonly ScatterToSrfConduit _conduit;

        Eto.Forms.Drawable _rerollDistributionBtn;
        Eto.Forms.Drawable _rerollScaleBtn;
        Eto.Forms.Drawable _rerollRotateBtn;

        const string KeyPrefix = "zScatterToSrf";

        readonly ZSegment _placementModeDrop = new ZSegment(new[] { "Random", "Sequential" }) { Width = 150 };
        readonly ZNumberField _countCtrl = new ZNumberField { Value = 10, MinValue = 1, VisualMax = 50, Width = 150 };
        readonly ZNumberField _seedDistributionCtrl = new ZNumberField { Value = 80, MinValue = 0, VisualMax = 100, Width = 124 };
        /// <summary>
        /// The scale and rotate seeds live only in these fields, not in a control or in saved
        /// settings, and each LoadSettings call rerolls them.
        /// </summary>
        int _seedScale = 1;
        int _seedRotate = 1;
        /// <summary>
        /// Unseeded generator used only to draw new seeds in the range 0 to 1999.
        /// </summary>
        readonly Random _rerollSource = new Random();
        readonly ZCheckBox _collisionCb = new ZCheckBox { Text = "Avoid Collision", Checked = true };
        readonly ZCheckBox _edgeTrimCb = new ZCheckBox { Text = "Edge Trimming", Checked = true };
        readonly ZSegment _alignDrop = new ZSegment(new[] { "Normal", "World Z" }) { SelectedIndex = 1, Width = 150 };
        readonly ZCheckBox _scaleEnable = new ZCheckBox
        {
            Checked = false,
            Text = "Scale"
        };
        /// <summary>
        /// Allowed scale factors start at 0 and have no upper bound.
        /// </summary>
        readonly ZRangeSlider _scaleRange = new ZRangeSlider(0, double.PositiveInfinity)
        {
            VisualMin = 0.0, VisualMax = 2.0,
            DecimalPlaces = 2,
            Width = 150,
            Increment = 0.1
        };
        readonly ZCheckBox _rotateEnable = new ZCheckBox
        {
            Checked = false,
            Text = "Rotate",
        };
        readonly ZRangeSlider _rotRange = new ZRangeSlider(0, 360)
        {
            DecimalPlaces = 0,
            Width = 150,
            Increment = 15
        };
        readonly Eto.Forms.Button _btnReset = ZDialog.Btn("Reset");

        /// <summary>
        /// Order matters here: InitUI must create the controls before LoadSettings fills them, and
        /// the enabled states and the preview are then refreshed from the loaded values.
        /// </summary>
        public ScatterToSrfDialog(List<Guid> srcIds, List<GeometryBase> grounds, RhinoDoc doc)
        {
            _doc = doc;
            _grounds = grounds;
            _groundMeshes = BuildGroundMeshes(grounds);
            _objPool = ZObjectSelector.Build(srcIds, doc, groupAware: true);
            _conduit = new ScatterToSrfConduit { Enabled = true };

            Title = "Scatter to Surfaces";
            ZDialog.MakeFixed(this);
            InitUI();
            LoadSettings();
            UpdateScaleRotateEnabled();
            UpdateLogic();

            // Turning the conduit off and redrawing removes the preview however the form closes,
            // whether by OK, Cancel or the window frame.
            Closed += (s, e) =>
            {
                _conduit.Enabled = false;
                _doc.Views.Redraw();
            };
        }

        void InitUI()
        {
            _collisionCb.ToolTip = "Prevent scattered objects from\noverlapping each other.";
            _edgeTrimCb.ToolTip = "Prevent objects from extending beyond\nthe surface edges.";

            var countRow = ZDialog.NumberFieldRow("Count", _countCtrl, "Target number of objects to scatter\nonto the surfaces.");
            // A new distribution seed reruns the preview; the same seed with unchanged inputs and
            // grounds reproduces the same layout.
            _rerollDistributionBtn = ZDialog.RerollButton(() =>
            {
                _seedDistributionCtrl.Value = _rerollSource.Next(0, 2000);
                UpdateLogic();
            }, "Reroll hit-point sampling and which\npool object gets picked at each point.");
            _seedDistributionCtrl.LabelOutside = true;
            _seedDistributionCtrl.Label = "Seed";
            _seedDistributionCtrl.ToolTip = "Random seed for hit-point sampling and\npool object selection. Same seed =\nsame result.";
            var seedDistributionRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new Label { Text = "Seed", Width = 90, VerticalAlignment = VerticalAlignment.Center, ToolTip = _seedDistributionCtrl.ToolTip }, _seedDistributionCtrl, _rerollDistributionBtn }
            };

            // Shared fixed width so both group boxes line up.
            const int DistFixedW = 268;
            var toggleRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _collisionCb, _edgeTrimCb }
            };
            var distContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.SegmentRow("Alignment", _alignDrop, "How each instance is tilted at its hit\npoint.", "Normal: aligns to the surface normal.", "World Z: always stands upright."),
                ZDialog.SegmentRow("Mode", _placementModeDrop, "How the source object list is drawn\nfrom for each new instance.", "Random: pick objects randomly.", "Sequential: cycle through objects in\norder."),
                countRow,
                seedDistributionRow,
                toggleRow
            );
            distContent.Padding = new Padding(10);
            var distGroup = new GroupBox
            {
                Text = "DISTRIBUTION",
                Content = new Eto.Forms.Panel { Content = distContent, Width = DistFixedW }
            };

            _scaleEnable.ToolTip = "Randomly scale each object between the\nmin and max factors.";
            _rotateEnable.ToolTip = "Randomly rotate each object between the\nmin and max degrees about its up axis.";
            _rerollScaleBtn = ZDialog.RerollButton(() => { _seedScale = _rerollSource.Next(0, 2000); UpdateLogic(); }, "Reroll the scale factors.");
            _rerollRotateBtn = ZDialog.RerollButton(() => { _seedRotate = _rerollSource.Next(0, 2000); UpdateLogic(); }, "Reroll the rotation angles.");
            _scaleRange.Width = 124;
            _rotRange.Width = 124;

            var scaleRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new Eto.Forms.Panel { Width = 90, Content = _scaleEnable }, _scaleRange, _rerollScaleBtn }
            };
            var rotRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new Eto.Forms.Panel { Width = 90, Content = _rotateEnable }, _rotRange, _rerollRotateBtn }
            };
            var trContent = ZDialog.VStack(6, HorizontalAlignment.Left, scaleRow, rotRow);
            trContent.Padding = new Padding(10);
            var trGroup = new GroupBox
            {
                Text = "TRANSFORMATION",
                Content = new Eto.Forms.Panel
                {
                    Content = trContent,
                    Width = DistFixedW,
                }
            };

            var groupsPanel = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(0, 8) };
            groupsPanel.Add(distGroup);
            groupsPanel.Add(trGroup);

            var okBtn = ZDialog.Btn("OK");
            var cancelBtn = ZDialog.Btn("Cancel");
            // Bake copies exactly what the preview currently holds, so it runs before Close turns
            // the conduit off.
            okBtn.Click += (s, e) => { SaveSettings(); Bake(); Close(); };
            cancelBtn.Click += (s, e) => Close();
            // Reset restores the defaults, including distribution seed 80, but LoadSettings still
            // draws fresh scale and rotate seeds.
            _btnReset.Click += (s, e) =>
            {
                LoadSettings(defaultsOnly: true);
                UpdateScaleRotateEnabled();
                UpdateLogic();
            };

            groupsPanel.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { okBtn, cancelBtn }));
            Content = groupsPanel;

            // Any change to a distribution or transformation input rebuilds the preview; the Scale
            // and Rotate toggles also refresh the enabled state of their ranges and reroll
            // buttons.
            EventHandler<EventArgs> refresh = (s, e) => UpdateLogic();
            _placementModeDrop.SelectedIndexChanged += refresh;
            _countCtrl.ValueChanged += refresh;
            _seedDistributionCtrl.ValueChanged += refresh;
            _collisionCb.CheckedChanged += refresh;
            _edgeTrimCb.CheckedChanged += refresh;
            _alignDrop.SelectedIndexChanged += refresh;
            _scaleEnable.CheckedChanged += (s, e) => { UpdateScaleRotateEnabled(); UpdateLogic(); };
            _scaleRange.RangeChanged += refresh;
            _rotateEnable.CheckedChanged += (s, e) => { UpdateScaleRotateEnabled(); UpdateLogic(); };
            _rotRange.RangeChanged += refresh;
            UpdateScaleRotateEnabled();
        }

        /// <summary>
        /// A switched-off transformation dims its checkbox and disables its range and reroll
        /// button; ProcessPoint separately ignores the range while the box is unchecked.
        /// </summary>
        void UpdateScaleRotateEnabled()
        {
            bool scaleOn = _scaleEnable.Checked == true;
            _scaleEnable.VisualDim = !scaleOn;
            _scaleRange.Enabled = scaleOn;
            _rerollScaleBtn.Enabled = scaleOn;

            bool rotOn = _rotateEnable.Checked == true;
            _rotateEnable.VisualDim = !rotOn;
            _rotRange.Enabled = rotOn;
            _rerollRotateBtn.Enabled = rotOn;
        }

        /// <summary>
        /// With defaultsOnly, every stored value is ignored and the hard-coded defaults apply.
        /// Stored segment indices are clamped to 0..1 because each segment has two options. The
        /// distribution seed is not persisted: it becomes 80 on reset and a random value from 0 to
        /// 1999 otherwise.
        /// </summary>
        void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            _placementModeDrop.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyPrefix + "_placementMode", 0), 0, 1);
            _countCtrl.Value = defaultsOnly ? 10 : s.GetDouble(KeyPrefix + "_count", 10);
            _seedDistributionCtrl.Value = defaultsOnly ? 80 : _rerollSource.Next(0, 2000);
            _seedScale = _rerollSource.Next(0, 2000);
            _seedRotate = _rerollSource.Next(0, 2000);
            // The boolean forms give defaults of collision and edge trim on, and (below) scale and
            // rotate off.
            _collisionCb.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_collision", true);
            _edgeTrimCb.Checked = defaultsOnly || s.GetBool(KeyPrefix + "_edgeTrim", true);
            _alignDrop.SelectedIndex = defaultsOnly ? 1 : Math.Clamp(s.GetInteger(KeyPrefix + "_align", 1), 0, 1);
            _scaleEnable.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_useScale", false);
            _rotateEnable.Checked = !defaultsOnly && s.GetBool(KeyPrefix + "_useRotate", false);
            _scaleRange.SetRange(defaultsOnly ? 0.8 : s.GetDouble(KeyPrefix + "_scaleLo", 0.8),
                                 defaultsOnly ? 1.5 : s.GetDouble(KeyPrefix + "_scaleHi", 1.5));
            _rotRange.SetRange(defaultsOnly ? 0 : s.GetDouble(KeyPrefix + "_rotLo", 0),
                               defaultsOnly ? 360 : s.GetDouble(KeyPrefix + "_rotHi", 360));
        }

        /// <summary>
        /// No seed is written, so reopening the form starts from fresh random seeds.
        /// </summary>
        void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetInteger(KeyPrefix + "_placementMode", _placementModeDrop.SelectedIndex);
            s.SetDouble(KeyPrefix + "_count", _countCtrl.Value);
            s.SetBool(KeyPrefix + "_collision", _collisionCb.Checked == true);
            s.SetBool(KeyPrefix + "_edgeTrim", _edgeTrimCb.Checked == true);
            s.SetInteger(KeyPrefix + "_align", _alignDrop.SelectedIndex);
            s.SetBool(KeyPrefix + "_useScale", _scaleEnable.Checked == true);
            s.SetBool(KeyPrefix + "_useRotate", _rotateEnable.Checked == true);
            s.SetDouble(KeyPrefix + "_scaleLo", _scaleRange.LoValue);
            s.SetDouble(KeyPrefix + "_scaleHi", _scaleRange.HiValue);
            s.SetDouble(KeyPrefix + "_rotLo", _rotRange.LoValue);
            s.SetDouble(KeyPrefix + "_rotHi", _rotRange.HiValue);
        }

        /// <summary>
        /// Meshes the grounds once for ray casting. A Brep can yield several meshes, and all of
        /// them are added. An extrusion uses its existing mesh if it has one, and otherwise the
        /// first mesh made from its Brep form.
        /// </summary>
        static List<Mesh> BuildGroundMeshes(List<GeometryBase> grounds)
        {
            var meshes = new List<Mesh>();
            foreach (var ground in grounds)
            {
                if (ground is Mesh m) meshes.Add(m);
                else if (ground is Brep brep)
                {
                    var brepMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                    if (brepMeshes != null) meshes.AddRange(brepMeshes);
                }
                else if (ground is Extrusion ex)
                {
                    var exMesh = ex.GetMesh(MeshType.Any)
                        ?? Mesh.CreateFromBrep(ex.ToBrep(), MeshingParameters.FastRenderMesh)?[0];
                    if (exMesh != null) meshes.Add(exMesh);
                }
            }
            return meshes;
        }

        /// <summary>
        /// Rebuilds the whole preview from scratch on each call. rndSpecies first drives point
        /// sampling and then, continuing the same sequence, the random pool picks, so the layout
        /// depends on both seed and count.
        /// </summary>
        void UpdateLogic()
        {
            if (_objPool == null || _objPool.Count == 0) return;

            _conduit.Instances.Clear();
            var rndSpecies = new Random((int)_seedDistributionCtrl.Value);
            var rndScale = new Random(_seedScale);
            var rndRotate = new Random(_seedRotate);
            int count = (int)_countCtrl.Value;
            bool isSequential = _placementModeDrop.SelectedIndex == 1;

            BoundingBox gBbox = BoundingBox.Empty;
            foreach (var ground in _grounds) gBbox.Union(ground.GetBoundingBox(true));

            // Oversamples 20 rays per wanted instance, so a count of 10 casts 200, because many
            // hits are later rejected; if too few survive, fewer than count instances are placed.
            var hitPoints = SampleHitPoints(rndSpecies, gBbox, count * 20);

            var occupiedBoxes = new List<BoundingBox>(count);
            int seqIdx = 0;
            foreach (var (pt, norm) in hitPoints)
            {
                if (_conduit.Instances.Count >= count) break;

                // Sequential mode advances seqIdx only on accepted placements, so a rejected point
                // retries the same unit at the next hit; with 3 units, the accepted indices cycle
                // 0, 1, 2, 0.
                var src = isSequential ? _objPool[seqIdx % _objPool.Count] : _objPool[rndSpecies.Next(_objPool.Count)];

                if (ProcessPoint(pt, norm, rndScale, rndRotate, src, occupiedBoxes))
                {
                    // The instance ProcessPoint just added is last in the list, and its box joins
                    // the set that later candidates are tested against.
                    occupiedBoxes.Add(_conduit.Instances[^1].WorldBbox);
                    seqIdx++;
                }
            }

            _doc.Views.Redraw();
        }

        /// <summary>
        /// Casts count vertical rays from uniformly random XY positions inside the box, each
        /// starting 10 units above the box top so all grounds lie below the start; misses are
        /// dropped, so the result can be shorter than count.
        /// </summary>
        List<(Point3d hitPt, Vector3d normal)> SampleHitPoints(Random rnd, BoundingBox gBbox, int count)
        {
            var result = new List<(Point3d, Vector3d)>(count);

            double rangeX = gBbox.Max.X - gBbox.Min.X;
            double rangeY = gBbox.Max.Y - gBbox.Min.Y;
            double castZ = gBbox.Max.Z + 10.0;

            for (int i = 0; i < count; i++)
            {
                double x = rnd.NextDouble() * rangeX + gBbox.Min.X;
                double y = rnd.NextDouble() * rangeY + gBbox.Min.Y;

                if (TryGetHit(new Point3d(x, y, castZ), out var pt, out var norm))
                    result.Add((pt, norm));
            }

            return result;
        }

        /// <summary>
        /// Builds one candidate's transform and returns false, adding nothing, when collision or
        /// edge trimming rejects it; on success it appends a ZInstance to the conduit.
        /// </summary>
        bool ProcessPoint(Point3d pt, Vector3d norm,
                          Random rndScale, Random rndRotate,
                          ZObjectUnit source, List<BoundingBox> occupiedBoxes)
        {
            var finalNorm = _alignDrop.SelectedIndex == 0 ? norm : Vector3d.ZAxis;
            var pl = new Plane(pt, finalNorm);

            // Uniform factor between Lo and Hi: with 0.8..1.5 and NextDouble 0.5, s = 0.5*0.7+0.8
            // = 1.15. rndScale is consumed only while scaling is on.
            double s = (_scaleEnable.Checked == true)
                ? rndScale.NextDouble() * (_scaleRange.HiValue - _scaleRange.LoValue) + _scaleRange.LoValue
                : 1.0;

            // Spins the plane about its own Z axis by a uniform angle in degrees, converted to
            // radians; for example, a range of 0..360 with NextDouble 0.25 gives 90°.
            if (_rotateEnable.Checked == true)
                pl.Rotate(RhinoMath.ToRadians(rndRotate.NextDouble() * (_rotRange.HiValue - _rotRange.LoValue) + _rotRange.LoValue), pl.ZAxis);

            // Rhino composes right to left: the source is first mapped from its BasePlaneBottom
            // onto the hit plane, and then scaled about the hit point.
            var xform = Transform.Scale(pt, s) * Transform.PlaneToPlane(source.BasePlaneBottom, pl);
            // The axis-aligned box around the transformed source box serves as the collision
            // footprint.
            var unitBbox = source.BBox;
            unitBbox.Transform(xform);

            // World Z mode stretches the box vertically by twice its larger horizontal extent on
            // each side (a 2 by 3 footprint adds 6 above and 6 below), so units whose footprints
            // overlap clash even at different heights. Normal mode only pads every side by 0.1% of
            // the diagonal length.
            if (_alignDrop.SelectedIndex != 0)
            {
                double maxXY = Math.Max(unitBbox.Max.X - unitBbox.Min.X, unitBbox.Max.Y - unitBbox.Min.Y);
                unitBbox.Inflate(0, 0, maxXY * 2.0);
            }
            else
            {
                Vector3d diag = unitBbox.Diagonal;
                unitBbox.Inflate(diag.Length * 0.001);
            }

            if (_collisionCb.Checked == true && ZCollision.IsClashing(unitBbox, occupiedBoxes)) return false;

            // Rejects the placement if any of the first four corners of the source box, after the
            // transform, has no ground below it. Each ray starts at least 1 unit above its corner
            // and no lower than 10 units above the grounds' top.
            if (_edgeTrimCb.Checked == true)
            {
                var sourceCorners = source.BBox.GetCorners();
                double castZ = GroundTopZ() + 10.0;
                for (int i = 0; i < 4; i++)
                {
                    var corner = sourceCorners[i];
                    corner.Transform(xform);
                    if (!TryGetHit(new Point3d(corner.X, corner.Y, Math.Max(castZ, corner.Z + 1.0)), out _, out _)) return false;
                }
            }

            _conduit.Instances.Add(new ZInstance(xform, source));
            return true;
        }

        /// <summary>
        /// Highest Z over all grounds' bounding boxes, recomputed on each call.
        /// </summary>
        double GroundTopZ()
        {
            var box = BoundingBox.Empty;
            foreach (var ground in _grounds) box.Union(ground.GetBoundingBox(true));
            return box.Max.Z;
        }

        /// <summary>
        /// Shoots a ray straight down and keeps the smallest non-negative parameter across all
        /// ground meshes, which is the uppermost surface below start. On a miss it returns false,
        /// leaving hit Unset and the normal as world Z.
        /// </summary>
        bool TryGetHit(Point3d start, out Point3d hit, out Vector3d norm)
        {
            hit = Point3d.Unset;
            norm = Vector3d.ZAxis;
            var ray = new Ray3d(start, -Vector3d.ZAxis);

            double bestT = -1;
            Mesh bestMesh = null;
            foreach (var mesh in _groundMeshes)
            {
                double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray);
                if (t >= 0 && (bestMesh == null || t < bestT))
                {
                    bestT = t;
                    bestMesh = mesh;
                }
            }
            if (bestMesh == null) return false;
            // The ray direction is a unit vector, so bestT is the drop distance from start.
            hit = start + -Vector3d.ZAxis * bestT;
            // The normal is taken at the mesh point closest to the hit.
            norm = bestMesh.NormalAt(bestMesh.ClosestMeshPoint(hit, 0));
            return true;
        }

        /// <summary>
        /// Adds transformed duplicates of each previewed unit's objects inside one undo record, so
        /// a single undo removes the whole scatter.
        /// </summary>
        void Bake()
        {
            uint undoRecord = _doc.BeginUndoRecord(KeyPrefix);

            foreach (var inst in _conduit.Instances)
            {
                // A multi-object unit gets a fresh group for each instance so every copy stays
                // together; a single object gets none (-1).
                int groupIndex = (inst.Source.Objects.Count > 1) ? _doc.Groups.Add() : -1;

                foreach (var rhObj in inst.Source.Objects)
                {
                    var newGeo = rhObj.Geometry.Duplicate();
                    newGeo.Transform(inst.Xform);

                    var newAttr = rhObj.Attributes.Duplicate();
                    // Copies must not join the source objects' groups, so group membership is
                    // cleared before the new group, if any, is assigned.
                    newAttr.RemoveFromAllGroups();
                    if (groupIndex != -1) newAttr.AddToGroup(groupIndex);

                    _doc.Objects.Add(newGeo, newAttr);
                }
            }

            _doc.EndUndoRecord(undoRecord);
            _doc.Views.Redraw();
        }
    }

    /// <summary>
    /// Preview holder: the dialog writes Instances, and this conduit draws them after the scene's
    /// objects.
    /// </summary>
    internal class ScatterToSrfConduit : ZPreviewConduit
    {
        public List<ZInstance> Instances = new List<ZInstance>();

        /// <summary>
        /// Adds the union of the instance boxes to the view's bounds so the preview is not clipped;
        /// nothing is added when the list is empty.
        /// </summary>
        protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (Instances.Count == 0) return;

            var visible = BoundingBox.Empty;
            foreach (var inst in Instances) visible.Union(inst.WorldBbox);
            e.IncludeBoundingBox(visible);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var inst in Instances) DrawInstance(e, inst);
        }
    }
}
