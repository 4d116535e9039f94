/*
 * Drops selected objects straight down onto ground geometry with a live preview, optionally adding
 * a random uniform scale and a Z rotation and holding back placements that clash. UpdateLogic
 * rebuilds each unit's CurrentXform from scratch. The conduit draws that transform, and Bake
 * applies it to the document inside one undo record. Control changes are merged through a one-shot
 * Idle handler. Replacements of tracked objects set a flag that OnIdle uses to rebuild the units
 * before recomputing. Units whose rays miss all ground pieces get IsHit set, are drawn red with a
 * marker and are left out of Bake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Geometry.Intersect;
using D = System.Drawing;

namespace BrabeVik
{
  public class ProjectToGroundDialog : Form
  {
    readonly RhinoDoc _doc;
    readonly List<ZObjectUnit> _units;
    readonly List<Mesh>        _groundMeshes;
    readonly List<Brep>        _groundBreps;
    /// <summary>
    /// Holds the same list instance as _units, so RebuildUnits must change that list in place for
    /// the preview to keep showing current units.
    /// </summary>
    readonly ProjectToGroundConduit _conduit;

    /// <summary>
    /// _logicDirty marks a pending recompute; _logicIdleHooked records whether OnLogicIdle is
    /// subscribed, so it is never added twice.
    /// </summary>
    bool _logicDirty       = false;
    bool _logicIdleHooked  = false;

    Label    _scaleLabel;
    Label    _rotateLabel;
    Drawable _rerollScale;
    Drawable _rerollRotate;
    /// <summary>
    /// Set by OnObjectReplaced and consumed by OnIdle, so several replacements in one operation
    /// cause a single rebuild.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// Built once from the units created in the constructor; RebuildUnits does not refresh it.
    /// </summary>
    readonly HashSet<Guid> _trackedIds;

    readonly ZSegment _mode = new ZSegment("Center", "Corners") { Width = 150 };
    readonly ZCheckBox _collision   = new ZCheckBox { Text = "Avoid Collision", Checked = true };
    readonly ZCheckBox _scaleEn     = new ZCheckBox { Checked = false, Text = "" };
    readonly ZCheckBox _rotateEn    = new ZCheckBox { Checked = false, Text = "" };
    readonly ZRangeSlider _scaleRange = new ZRangeSlider(0, 3) { DecimalPlaces = 2, Width = 150, Increment = 0.1  };
    readonly ZRangeSlider _rotRange   = new ZRangeSlider(0, 360) { DecimalPlaces = 0, Width = 150, Increment = 15.0 };

    /// <summary>
    /// Each UpdateLogic seeds a fresh Random from these, so the same seeds give the same factors on
    /// every pass; only a reroll or LoadSettings changes them.
    /// </summary>
    int _seedScale  = 1;
    int _seedRotate = 1;
    readonly Random _rerollSource = new Random();

    public ProjectToGroundDialog(List<Guid> objIds, List<GeometryBase> grounds, RhinoDoc doc)
    {
      _doc   = doc;
      _units = ZObjectSelector.Build(objIds, doc);

      (_groundMeshes, _groundBreps) = BuildGroundGeoms(grounds);

      _conduit = new ProjectToGroundConduit(_units) { Enabled = true };
      _trackedIds = new HashSet<Guid>(_units.SelectMany(u => u.Ids));

      Title = "Project to Ground";
      ZDialog.MakeFixed(this);

      LoadSettings();
      InitUI();

      // Computes the first placements so the preview is correct before any control is touched.
      UpdateLogic();

      Rhino.RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
      Rhino.RhinoApp.Idle += OnIdle;
      // The handlers are on static Rhino events and must be removed, or they would keep firing
      // into the closed dialog; the final redraw clears the preview.
      Closed += (s, e) =>
      {
        Rhino.RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
        Rhino.RhinoApp.Idle -= OnIdle;
        // OnLogicIdle is still subscribed if the dialog closes between a control change and the
        // next idle.
        if (_logicIdleHooked) { Rhino.RhinoApp.Idle -= OnLogicIdle; _logicIdleHooked = false; }

        _conduit.Enabled = false;
        foreach (var u in _units) u.Dispose();
        _doc.Views.Redraw();
      };
    }

    // event handlers

    void OnObjectReplaced(object s, RhinoReplaceObjectEventArgs e)
    {
      if (_trackedIds.Contains(e.OldRhinoObject.Id)) _dirty = true;
    }

    void OnIdle(object s, EventArgs e)
    {
      if (!_dirty) return;
      _dirty = false;
      RebuildUnits();
      UpdateLogic();
    }

    void RebuildUnits()
    {
      // Ids are collected before Dispose and Clear, because afterwards the old units are gone.
      var allIds = _units.SelectMany(u => u.Ids).ToList();
      foreach (var u in _units) u.Dispose();
      _units.Clear();
      // AddRange on the existing list keeps the conduit's shared reference valid.
      _units.AddRange(ZObjectSelector.Build(allIds, _doc));
    }

    // UI construction

    void InitUI()
    {
      _scaleRange.Width = 124;
      _rotRange.Width   = 124;

      // A reroll draws a seed in [0, 2000) and recomputes at once instead of through the idle
      // queue.
      _rerollScale = ZDialog.RerollButton(() => { _seedScale  = _rerollSource.Next(0, 2000); UpdateLogic(); },
        "Reroll the scale factors.");
      _rerollRotate = ZDialog.RerollButton(() => { _seedRotate = _rerollSource.Next(0, 2000); UpdateLogic(); },
        "Reroll the rotation angles.");

      int labelWidth = 90;
      _scaleLabel = new Label
      {
        Text                = "Scale",
        VerticalAlignment   = VerticalAlignment.Center,
        ToolTip             = "Random uniform scale factor per object,\npicked between the min and max values.",
      };
      var scaleRow = new StackLayout
      {
        Orientation           = Orientation.Horizontal,
        Spacing               = 8,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items =
        {
          new Panel { Width= labelWidth, Content = new StackLayout
          {
              Orientation = Orientation.Horizontal,
              Spacing = 5,
              Items =
              {
              _scaleEn, _scaleLabel
              }
            }
          },
          _scaleRange,
          _rerollScale
        }
      };

      _rotateLabel = new Label
      {
        Text              = "Rotate",
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip           = "Random rotation in degrees about the Z\naxis, picked between the min and max\nvalues.",
      };
      var rotRow = new StackLayout
      {
        Orientation              = Orientation.Horizontal,
        Spacing                  = 8,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items =
        {
          new Panel { Width= labelWidth, Content = new StackLayout
          {
              Orientation = Orientation.Horizontal,
              Spacing = 5,
              Items =
              {
                _rotateEn, _rotateLabel
              }
            }
          },
          _rotRange,  
          _rerollRotate
        }
      };

      const int contentW = 268;
      var projBox = ZDialog.VStack(6, HorizontalAlignment.Left,
        ZDialog.SegmentRow("Mode", _mode,
          "Which point on the object's bounding box\nis raycast to the ground.",
          "Center: drops via bottom-center.",
          "Corners: drops via the lowest of 4 bottom\ncorners."),
        _collision);
      projBox.Padding = new Padding(10);
      var transformBox = ZDialog.VStack(6, HorizontalAlignment.Left, scaleRow, rotRow);
      transformBox.Padding = new Padding(10);

      var layout = new DynamicLayout
      {
        Padding = new Padding(12),
        Spacing = new Size(0, 8),
      };
      layout.Add(new GroupBox { Text = "PROJECTION", Content = new Panel { Content = projBox, Width = contentW } });
      layout.Add(new GroupBox { Text = "TRANSFORMATION", Content = new Panel { Content = transformBox, Width = contentW } });

      var okBtn     = ZDialog.Btn("OK");
      var cancelBtn = ZDialog.Btn("Cancel");
      var resetBtn  = ZDialog.Btn("Reset");
      // Bake must run before Close, because the Closed handler disposes the units and their
      // transforms.
      okBtn.Click     += (s, e) => { Bake(); SaveSettings(); Close(); };
      cancelBtn.Click += (s, e) => Close();
      resetBtn.Click  += (s, e) =>
      {
        // Restores defaults and draws fresh seeds, then syncs the enabled states and recomputes.
        LoadSettings(true);
        UpdateTransformEnabled();
        UpdateLogic();
      };
      layout.Add(ZDialog.ButtonRow(new[] { resetBtn }, new[] { okBtn, cancelBtn }));
      Content = layout;

      _mode.SelectedIndexChanged   += (s, e) => { UpdateTransformEnabled(); RequestUpdateLogic(); };
      EventHandler<EventArgs> requestUpdate = (s, e) => RequestUpdateLogic();
      _collision.CheckedChanged    += requestUpdate;
      _scaleRange.RangeChanged     += requestUpdate;
      _rotRange.RangeChanged       += requestUpdate;
      _scaleEn.CheckedChanged      += (s, e) => { UpdateTransformEnabled(); RequestUpdateLogic(); };
      _rotateEn.CheckedChanged     += (s, e) => { UpdateTransformEnabled(); RequestUpdateLogic(); };

      UpdateTransformEnabled();
    }

    void UpdateTransformEnabled()
    {
      // Anything other than true counts as off.
      bool scaleOn  = _scaleEn.Checked == true;
      _scaleEn.VisualDim = !scaleOn;
      _scaleRange.Enabled = scaleOn;
      _rerollScale.Enabled  = scaleOn;
      _scaleLabel.TextColor = scaleOn ? ZTheme.TextOff : ZTokens.HintColor;

      bool rotOn    = _rotateEn.Checked == true;
      _rotateEn.VisualDim = !rotOn;
      _rotRange.Enabled  = rotOn;
      _rerollRotate.Enabled = rotOn;
      _rotateLabel.TextColor = rotOn ? ZTheme.TextOff : ZTokens.HintColor;
    }

    // geometry helpers

    static (List<Mesh> meshes, List<Brep> breps) BuildGroundGeoms(List<GeometryBase> grounds)
    {
      var meshes = new List<Mesh>();
      var breps  = new List<Brep>();

      foreach (var g in grounds)
      {
        if (g is Mesh m)
        {
          meshes.Add(m);
        }
        else if (g is Brep b)
        {
          breps.Add(b);
        }
        else if (g is Extrusion ext)
        {
          // Uses the extrusion's cached mesh, falling back to the first fast render mesh of its
          // Brep; if both are missing it is skipped. Ground types other than Mesh, Brep and
          // Extrusion are ignored.
          var gm = ext.GetMesh(MeshType.Any) ?? Mesh.CreateFromBrep(ext.ToBrep(), MeshingParameters.FastRenderMesh)?[0];
          if (gm != null) meshes.Add(gm);
        }
      }
      return (meshes, breps);
    }

    // deferred logic

    void RequestUpdateLogic()
    {
      // Many slider or checkbox changes before the next idle collapse into one UpdateLogic.
      _logicDirty = true;
      if (!_logicIdleHooked)
      {
        _logicIdleHooked = true;
        Rhino.RhinoApp.Idle += OnLogicIdle;
      }
    }

    void OnLogicIdle(object sender, EventArgs e)
    {
      // Unsubscribes first, so the handler runs once per request.
      Rhino.RhinoApp.Idle -= OnLogicIdle;
      _logicIdleHooked     = false;

      if (!_logicDirty) return;
      _logicDirty = false;

      UpdateLogic();
    }

    // core logic

    void UpdateLogic()
    {
      // Index 1 is "Corners" in the segment built above.
      bool cornerMode = _mode.SelectedIndex == 1;

      // The n-th value drawn goes to the n-th unit in the sorted order below, so results depend on
      // both seed and ordering.
      var scaleRng = new Random(_seedScale);
      var rotRng   = new Random(_seedRotate);

      // Resets every unit so nothing from the previous pass carries over.
      foreach (var u in _units) { u.IsHit = false; u.CurrentXform = Transform.Identity; }

      foreach (var u in _units)
      {
        if (cornerMode) ProjectCorners(u);
        else            ProjectCenter(u);
      }

      // Only units that found ground are transformed, largest bounding-box diagonal first, so
      // bigger objects claim space before smaller ones are checked for clashes.
      var sorted       = _units.Where(u => !u.IsHit).OrderByDescending(u => u.BBox.Diagonal.Length).ToList();
      var placedBoxes  = new List<BoundingBox>();

      foreach (var u in sorted)
      {
        // Moves the bottom pivot by the drop translation, so scale and rotation happen about the
        // point on the ground.
        Point3d pivot = u.CurrentXform * u.PivotBottom;

        // Example: lo 0.5, hi 1.8 and NextDouble 0.5 give 0.5 × 1.3 + 0.5 = 1.15.
        double sf = _scaleEn.Checked == true
          ? scaleRng.NextDouble() * (_scaleRange.HiValue - _scaleRange.LoValue) + _scaleRange.LoValue
          : 1.0;

        // This holds degrees until the conversion below. Example: range 45–250 and NextDouble 0.2
        // give 0.2 × 205 + 45 = 86°.
        double angleRad = _rotateEn.Checked == true
          ? rotRng.NextDouble() * (_rotRange.HiValue - _rotRange.LoValue) + _rotRange.LoValue
          : 0.0;
        angleRad = RhinoMath.ToRadians(angleRad);

        // The rightmost transform applies first: drop, then scale about a Z-normal plane at the
        // pivot, then rotate about Z through the pivot; the pivot itself stays fixed.
        var xT = Transform.Rotation(angleRad, Vector3d.ZAxis, pivot)
               * Transform.Scale(new Plane(pivot, Vector3d.ZAxis), sf, sf, sf)
               * u.CurrentXform;

        // Scaling and rotation change the bottom footprint, so the corner drop is measured again
        // on the transformed box and an extra Z shift is prepended. If a corner misses, xT is kept
        // unchanged.
        if (cornerMode)
        {
          var rsBox0 = u.BBox;
          rsBox0.Transform(xT);
          if (TryReAlignCorners(rsBox0, out double dz1))
            xT = Transform.Translation(0, 0, dz1) * xT;
        }

        // Transforming a BoundingBox yields the axis-aligned box enclosing the transformed box, so
        // rotated objects get a larger footprint here.
        var rsBox = u.BBox;
        rsBox.Transform(xT);
        var thickened = ZCollision.ThickenZ(rsBox);
        bool isClash = ZCollision.IsClashing(thickened, placedBoxes);

        // On a clash the unit keeps only its drop translation, without scale or rotation; its box
        // is still recorded so later units avoid it.
        if (_collision.Checked == true)
        {
          if (!isClash) u.CurrentXform = xT;
          var keptBox = u.BBox;
          keptBox.Transform(u.CurrentXform);
          placedBoxes.Add(ZCollision.ThickenZ(keptBox));
        }
        else
        {
          // With collision off every transform is applied, but boxes are still gathered.
          u.CurrentXform = xT;
          placedBoxes.Add(thickened);
        }
      }

      // Redraws so the conduit shows the new CurrentXform values.
      _doc.Views.Redraw();
    }

    // projection

    void ProjectCenter(ZObjectUnit unit)
    {
      var orig = unit.PivotBottom;
      if (TryGetTopGroundZ(orig.X, orig.Y, unit.BBox.Max.Z, out double groundTopZ))
      {
        // Puts the box bottom on the ground top. Example: ground at 2 and box Min.Z 5 give dz =
        // −3.
        double dz = groundTopZ - unit.BBox.Min.Z;
        unit.CurrentXform = Transform.Translation(new Vector3d(0, 0, dz));
      }
      else
      {
        // IsHit marks a unit whose ray found no ground; later steps skip it and the conduit flags
        // it.
        unit.IsHit = true;
      }
    }

    void ProjectCorners(ZObjectUnit unit)
    {
      if (TryCornersDz(unit.BBox, out double dz))
      {
        unit.CurrentXform = Transform.Translation(new Vector3d(0, 0, dz));
      }
      else
      {
        unit.IsHit = true;
      }
    }

    bool TryCornersDz(BoundingBox bbox, out double dz)
    {
      var corners = bbox.GetCorners();
      double minGroundZ = double.MaxValue;

      // Corners 0–3 of a BoundingBox are its bottom face. The lowest ground under them wins, and
      // one miss fails the whole unit. Example: ground 1, 3, 2, 4 and Min.Z 5 give dz = −4.
      for (int j = 0; j < 4; j++)
      {
        if (TryGetTopGroundZ(corners[j].X, corners[j].Y, bbox.Max.Z, out double gZ))
        {
          if (gZ < minGroundZ) minGroundZ = gZ;
        }
        else
        {
          dz = 0;
          return false;
        }
      }
      dz = minGroundZ - bbox.Min.Z;
      return true;
    }

    bool TryReAlignCorners(BoundingBox rsBox, out double dz) => TryCornersDz(rsBox, out dz);

    bool TryGetTopGroundZ(double x, double y, double bboxMaxZ, out double hitZ)
    {
      // With no ground pieces, every query reports Z = 0, so objects drop to the world XY plane.
      if (_groundMeshes.Count == 0 && _groundBreps.Count == 0)
      {
        hitZ = 0; return true;
      }

      hitZ = 0;
      // Starts one unit above the box top, so ground at or just above the object's top is still
      // hit.
      double startZ = bboxMaxZ + 1.0;
      var ray = new Ray3d(new Point3d(x, y, startZ), -Vector3d.ZAxis);
      double? best = null;

      foreach (var m in _groundMeshes)
      {
        // A negative parameter means a miss; the ray direction has unit length, so t is the
        // distance down from startZ.
        double t = Intersection.MeshRay(m, ray);
        if (t >= 0.0)
        {
          double gZ = startZ - t;
          // The highest hit across all ground pieces wins, so objects land on the topmost surface.
          if (!best.HasValue || gZ > best.Value) best = gZ;
        }
      }

      foreach (var brep in _groundBreps)
      {
        // A single bounce returns the first surface point struck; a hit is accepted only if it
        // lies below the start.
        var pts = Rhino.Geometry.Intersect.Intersection.RayShoot(ray, new[] { brep }, 1);
        if (pts != null && pts.Length > 0 && pts[0].Z < startZ)
        {
          double gZ = pts[0].Z;
          if (!best.HasValue || gZ > best.Value) best = gZ;
        }
      }

      if (best.HasValue) { hitZ = best.Value; return true; }
      return false;
    }

    // bake

    void Bake()
    {
      // One undo record, so the whole batch is undone as a single step.
      var undoId = _doc.BeginUndoRecord("zProjectToGround");

      foreach (var unit in _units)
      {
        // Units with no ground are left where they are.
        if (unit.IsHit) continue;
        foreach (var id in unit.Ids)
          _doc.Objects.Transform(id, unit.CurrentXform, true);
      }
      _doc.EndUndoRecord(undoId);
    }

    // settings

    void LoadSettings(bool defaultsOnly = false)
    {
      var s = BrabeVikPlugIn.Instance.Settings;
      // The mode is stored as a bool and mapped back to segment index 1 or 0.
      _mode.SelectedIndex = (defaultsOnly ? false : s.GetBool("zProjectToGround_cornerMode", false)) ? 1 : 0;
      // Seeds are not saved; each open and each reset draws new ones.
      _seedScale  = _rerollSource.Next(0, 2000);
      _seedRotate = _rerollSource.Next(0, 2000);
      _collision.Checked  = defaultsOnly ? true  : s.GetBool("zProjectToGround_collision",  true);
      _scaleEn.Checked    = defaultsOnly ? false : s.GetBool("zProjectToGround_scaleEn",    false);
      _rotateEn.Checked   = defaultsOnly ? false : s.GetBool("zProjectToGround_rotateEn",   false);
      _scaleRange.SetRange(defaultsOnly ? 0.50 : s.GetDouble("zProjectToGround_scaleLo", 0.50),
                           defaultsOnly ? 1.80 : s.GetDouble("zProjectToGround_scaleHi", 1.80));
      _rotRange.SetRange  (defaultsOnly ? 45.0 : s.GetDouble("zProjectToGround_rotLo", 45.0),
                           defaultsOnly ? 250.0 : s.GetDouble("zProjectToGround_rotHi", 250.0));
    }

    void SaveSettings()
    {
      var s = BrabeVikPlugIn.Instance.Settings;
      s.SetBool  ("zProjectToGround_cornerMode", _mode.SelectedIndex == 1);
      s.SetBool  ("zProjectToGround_collision",  _collision.Checked == true);
      s.SetBool  ("zProjectToGround_scaleEn",    _scaleEn.Checked   == true);
      s.SetBool  ("zProjectToGround_rotateEn",   _rotateEn.Checked  == true);
      s.SetDouble("zProjectToGround_scaleLo",    _scaleRange.LoValue);
      s.SetDouble("zProjectToGround_scaleHi",    _scaleRange.HiValue);
      s.SetDouble("zProjectToGround_rotLo",      _rotRange.LoValue);
      s.SetDouble("zProjectToGround_rotHi",      _rotRange.HiValue);
    }
  }

  // conduit

  class ProjectToGroundConduit : ZPreviewConduit
  {
    readonly List<ZObjectUnit> _units;
    /// <summary>
    /// Red at 0.15 transparency, used for units that found no ground.
    /// </summary>
    static readonly DisplayMaterial MatFailed = new DisplayMaterial(D.Color.Red, 0.15);

    public ProjectToGroundConduit(List<ZObjectUnit> units) { _units = units; }

    /// <summary>
    /// Adds each transformed box so the view does not clip preview geometry that moved outside the
    /// objects' original extents.
    /// </summary>
    protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
    {
      base.CalculateBoundingBox(e);
      foreach (var u in _units)
      {
        var bb = u.BBox;
        bb.Transform(u.CurrentXform);
        e.IncludeBoundingBox(bb);
      }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
      foreach (var u in _units)
      {
        if (u.IsHit)
        {
          // Blocks get no tinted mesh, only the marker; the dot sits at the untransformed box
          // center.
          if (!u.IsBlock && u.ProxyMesh != null)
            e.Display.DrawMeshShaded(u.ProxyMesh, MatFailed);
          e.Display.DrawDot(u.BBox.Center, "!", D.Color.Red, D.Color.White);
        }
        else
        {
          DrawUnit(e, u);
        }
      }
    }
  }
}
