/*
 * Scales a selection of object units by an architectural or metric ratio, previews the result
 * live, and copies it into the document only on Bake. The constructor fixes a pivot at the
 * base-center of the combined bounding box. Every scale change writes one transform into each
 * unit's CurrentXform, and the conduit reads that field both to size its bounding box and to draw.
 * A separate converter turns a length between physical and model sizes at the same ratio. Settings
 * are read at open and on Reset and written on Bake, and Bake closes the dialog, which switches
 * the preview off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Transform = Rhino.Geometry.Transform;

namespace BrabeVik;

/// <summary>
/// Non-modal UI for scaling. Client area is three boxes: a SCALE picker
/// (preset list or a custom number), a DIMENSION CONVERTER (live physical
/// &lt;-&gt; model units) and the buttons. The conduit previews the scaled
/// result; it only goes into the document on Bake.
/// </summary>
public class ModelScalerDialog : Form
{
  readonly RhinoDoc _doc;
  readonly List<ZObjectUnit> _dataList;
  readonly ModelScalerConduit _conduit;
  /// <summary>
  /// Union of all units' boxes; it stays Empty when the list is empty, and the pivot then falls
  /// back to the origin.
  /// </summary>
  readonly BoundingBox _groupBBox;
  /// <summary>
  /// Point held fixed by the scale and then moved to the world origin: the box center in X and Y at
  /// its lowest Z, so the result sits on Z = 0, centered on the origin.
  /// </summary>
  readonly Point3d _groupPivot;

  // (Label, n of the 1:n scale). "Custom" takes a feet value X for
  // 1" = X'-0", which is 1:(12 * X).
  readonly (string Label, double Ratio)[] _presets =
  {
    ("1\" = 0'-4\"",     4),
    ("1\" = 0'-8\"",     8),
    ("1\" = 1'-0\"",    12),
    ("1\" = 2'-0\"",    24),
    ("1\" = 4'-0\"",    48),
    ("1\" = 8'-0\"",    96),
    ("1\" = 16'-0\"",  192),
    ("1\" = 32'-0\"",  384),
    ("1\" = 64'-0\"",  768),
    ("1\" = 128'-0\"", 1536),
    ("1:1",     1),
    ("1:5",     5),
    ("1:10",    10),
    ("1:20",    20),
    ("1:25",    25),
    ("1:50",    50),
    ("1:100",   100),
    ("1:200",   200),
    ("1:500",   500),
    ("1:1000",  1000),
  };

  /// <summary>
  /// Items are the presets in order followed by one "Custom" entry, so index _presets.Length means
  /// Custom.
  /// </summary>
  readonly DropDown _scaleDrop;
  readonly TextBox  _customFeet;
  Control           _customFeetRow;   // SCALE-only: custom feet row

  // Converter: the left box's role (Physical or Model) flips on swap;
  // the right box and its captions follow it.
  bool      _leftIsPhysical = true;
  readonly Label   _leftCap, _rightCap;
  readonly TextBox _leftValue, _rightValue;
  readonly DropDown _leftUnit, _rightUnit;
  Drawable          _btnSwap;
  /// <summary>
  /// Set only while RecomputeRight writes the right box, so any conversion raised during that write
  /// returns at once.
  /// </summary>
  bool      _suppressConvert;

  readonly Button _btnBake, _btnCancel, _btnReset;

  /// <summary>
  /// Plugin settings keys; the physical keys always hold the physical side whatever the swap state,
  /// see SaveSettings.
  /// </summary>
  const string KeyPreset       = "zModelScaler_preset";
  const string KeyCustom       = "zModelScaler_customRatio";
  const string KeyPhysicalVal  = "zModelScaler_physicalVal";
  const string KeyPhysicalUnit = "zModelScaler_physicalUnit";
  const string KeyModelUnit    = "zModelScaler_modelUnit";

  public ModelScalerDialog(List<ZObjectUnit> dataList, RhinoDoc doc)
  {
    _doc = doc;
    _dataList = dataList;
    Title = "Model Scaler";

    _groupBBox = BoundingBox.Empty;
    foreach (var d in _dataList) _groupBBox.Union(d.BBox);
    _groupPivot = _groupBBox.IsValid
        ? new Point3d(_groupBBox.Center.X, _groupBBox.Center.Y, _groupBBox.Min.Z)
        : Point3d.Origin;

    // ---- SCALE picker -----------------------------------------------------
    _scaleDrop = new DropDown { Height = 18 };

    _customFeet = new TextBox { Text = "100", Width = 150 };

    // ---- DIMENSION CONVERTER ----------------------------------------------
    _leftCap   = new Label { Font = ZTokens.HintFont, TextColor = ZTokens.HintColor };
    _rightCap  = new Label { Font = ZTokens.HintFont, TextColor = ZTokens.HintColor };
    _leftValue = new TextBox { Text = "2", Width = 63, Height = 20 };
    _rightValue = new TextBox { Width = 63, Height = 20, ReadOnly = true };
    _leftUnit  = new DropDown { Width = 52, Height = 20 };
    _rightUnit = new DropDown { Width = 52, Height = 20 };

    _btnBake   = ZDialog.Btn("Bake");
    _btnCancel = ZDialog.Btn("Cancel");
    _btnReset  = ZDialog.Btn("Reset");

    foreach (var p in _presets) _scaleDrop.Items.Add(p.Label);
    _scaleDrop.Items.Add("Custom");
    foreach (var u in UnitItems) _leftUnit.Items.Add(u.Label);
    foreach (var u in UnitItems) _rightUnit.Items.Add(u.Label);

    // The conduit shares the same unit list, so transforms written in UpdatePreview reach its
    // drawing without further calls.
    _conduit = new ModelScalerConduit(_dataList) { Enabled = true };
    ZDialog.MakeFixed(this);

    // Order matters: InitUI builds _customFeetRow before UpdateControlStates hides it, and
    // LoadSettings sets the selections before the first conversion and preview are computed.
    InitUI();
    LoadSettings();
    BindEvents();
    UpdateControlStates();
    RecomputeRight();
    UpdatePreview();
  }

  /// <summary>
  /// Index of the 1" = 16'-0" preset, which is 7 in the table, or 0 if that label is missing.
  /// </summary>
  int DefaultPresetIndex =>
      Math.Max(0, Array.FindIndex(_presets, p => p.Label == "1\" = 16'-0\""));

  void LoadSettings(bool defaultsOnly = false)
  {
    var s = BrabeVikPlugIn.Instance.Settings;
    // The upper clamp bound is _presets.Length rather than Length - 1, because that index is the
    // Custom entry.
    _scaleDrop.SelectedIndex = defaultsOnly
        ? DefaultPresetIndex
        : Math.Clamp(s.GetInteger(KeyPreset, DefaultPresetIndex), 0, _presets.Length);
    _customFeet.Text = defaultsOnly ? "100" : s.GetString(KeyCustom, "100");

    // The model side defaults to the document's own unit system, or mm when that system is not in
    // UnitItems.
    var modelDefault = Array.FindIndex(UnitItems,
        u => u.Unit == _doc.ModelUnitSystem);
    if (modelDefault < 0) modelDefault = 0;

    // Default layout: physical on the left, model units on the right.
    _leftIsPhysical = true;
    _leftValue.Text = defaultsOnly ? "2" : s.GetString(KeyPhysicalVal, "2");
    _leftUnit.SelectedIndex = defaultsOnly
        ? 0 : Math.Clamp(s.GetInteger(KeyPhysicalUnit, 0), 0, UnitItems.Length - 1);
    _rightUnit.SelectedIndex = defaultsOnly
        ? modelDefault : Math.Clamp(s.GetInteger(KeyModelUnit, modelDefault), 0, UnitItems.Length - 1);
    UpdateConverterCaptions();
  }

  void SaveSettings()
  {
    var s = BrabeVikPlugIn.Instance.Settings;
    s.SetInteger(KeyPreset, _scaleDrop.SelectedIndex);
    s.SetString(KeyCustom, _customFeet.Text);
    // Values are stored by role, not by box: when swapped the physical side is on the right, and
    // LoadSettings always puts it back on the left.
    s.SetString(KeyPhysicalVal, _leftIsPhysical ? _leftValue.Text : _rightValue.Text);
    s.SetInteger(KeyPhysicalUnit, _leftIsPhysical ? _leftUnit.SelectedIndex : _rightUnit.SelectedIndex);
    s.SetInteger(KeyModelUnit, _leftIsPhysical ? _rightUnit.SelectedIndex : _leftUnit.SelectedIndex);
  }

  void InitUI()
  {
    Padding = new Padding(12);

    // One DynamicLayout carries the whole client area.
    var root = new DynamicLayout { Spacing = new Size(0, 8) };

    // ---- SCALE BOX --------------------------------------------------------
    var scaleLabel = new Label { Text = "Scale Preset", Width = 90,
                                 VerticalAlignment = VerticalAlignment.Center };
    _scaleDrop.Height = 18;
    _scaleDrop.Width  = 186;
    var scaleRow = new StackLayout
    {
      Orientation = Orientation.Horizontal,
      Spacing     = 8,
      VerticalContentAlignment = VerticalAlignment.Center,
      Items = { scaleLabel, _scaleDrop },
    };
    _customFeet.Width = 186;
    _customFeetRow = ZDialog.CustomRow("Custom 1\" =", _customFeet,
        "Feet value X for a custom 1\" = X'-0\"\nscale. Used only when 'Custom' is\nselected above.");

    var scaleStack = ZDialog.VStack(6, HorizontalAlignment.Left, scaleRow, _customFeetRow);
    scaleStack.Padding = new Padding(10);

    root.Add(new GroupBox { Text = "SCALE", Content = new Panel { Content = scaleStack, Width = 304 } });

    // ---- DIMENSION CONVERTER BOX (three-column, captions above) ------------
    var leftCell  = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                                      Items = { new StackLayoutItem(_leftValue, true), _leftUnit } };
    var rightCell = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                                      Items = { new StackLayoutItem(_rightValue, true), _rightUnit } };
    // Swapping exchanges texts and units as well as roles, so the old result becomes the new
    // input; the final RecomputeRight converts it from the completed state.
    _btnSwap = ZDialog.SwapButton(20, () =>
    {
      _leftIsPhysical = !_leftIsPhysical;
      (_leftValue.Text, _rightValue.Text) = (_rightValue.Text, _leftValue.Text);
      (_leftUnit.SelectedIndex, _rightUnit.SelectedIndex) = (_rightUnit.SelectedIndex, _leftUnit.SelectedIndex);
      UpdateConverterCaptions();
      RecomputeRight();
    }, "Swap conversion direction");

    var convLayout = new TableLayout
    {
      Spacing = new Size(8, 2)
    };
    // Captions in the first row line up over the value cells; the null leaves the swap column
    // empty in that row.
    convLayout.Rows.Add(new TableRow(
      new TableCell(_leftCap), null, new TableCell(_rightCap)));
    convLayout.Rows.Add(new TableRow(
      new TableCell(new Panel { Width = 121,   Content = leftCell  }),
      _btnSwap, new TableCell(new Panel { Width = 121, Content = rightCell })));

    var convContent = ZDialog.VStack(6, HorizontalAlignment.Left, convLayout);
    convContent.Padding = new Padding(10);
    root.Add(new GroupBox { Text = "DIMENSION CONVERTER", Content = new Panel { Content = convContent, Width = 304 } });

    // Button row (Reset left, Bake/Cancel right).
    root.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnBake, _btnCancel }));

    Content = root;
  }

  void BindEvents()
  {
    // Scale changes redo both preview and conversion, because the converter uses the same ratio;
    // converter edits never touch the preview.
    _scaleDrop.SelectedIndexChanged += (_, _) => { UpdateControlStates(); UpdatePreview(); RecomputeRight(); };
    _customFeet.TextChanged         += (_, _) => { UpdatePreview(); RecomputeRight(); };
    _leftValue.TextChanged          += (_, _) => RecomputeRight();
    _leftUnit.SelectedIndexChanged  += (_, _) => RecomputeRight();
    _rightUnit.SelectedIndexChanged += (_, _) => RecomputeRight();

    _btnBake.Click   += (_, _) => Bake();
    _btnCancel.Click += (_, _) => Close();
    // Reset restores defaults on screen only; nothing is written to settings until Bake.
    _btnReset.Click  += (_, _) => { LoadSettings(defaultsOnly: true); UpdateControlStates(); RecomputeRight(); UpdatePreview(); };
  }

  void UpdateConverterCaptions()
  {
    _leftCap.Text  = _leftIsPhysical ? "Physical" : "Model";
    _rightCap.Text = _leftIsPhysical ? "Model"    : "Physical";
  }

  // The custom feet row is only active and visible for "Custom".
  void UpdateControlStates()
  {
    // Custom is the entry right after the presets.
    bool isCustom = _scaleDrop.SelectedIndex == _presets.Length;
    _customFeet.Enabled = isCustom;
    if (_customFeetRow != null) _customFeetRow.Visible = isCustom;
  }

  // Scale denominator n of 1:n; a custom 1" = X'-0" gives 12 * X.
  double GetCurrentRatio()
  {
    int idx = _scaleDrop.SelectedIndex;
    // Any other index, including -1 for no selection, falls through to the custom value.
    if (idx >= 0 && idx < _presets.Length) return _presets[idx].Ratio;

    // Text that is not a positive number under invariant culture counts as 100, giving 1:1200; X =
    // 16 gives 192, the same as the 1" = 16'-0" preset.
    double val = double.TryParse(_customFeet.Text,
                     NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0 ? d : 100;
    return 12.0 * val;
  }

  void UpdatePreview()
  {
    double s = 1.0 / GetCurrentRatio();
    var plane = new Plane(_groupPivot, Vector3d.ZAxis);
    var scaleXform = Transform.Scale(plane, s, s, s);
    var toOrigin   = Transform.Translation(Point3d.Origin - _groupPivot);
    // The right-hand transform applies first: scale about the pivot, then carry the pivot to the
    // origin. At 1:192 a group 9600 mm wide previews 50 mm wide, with its base-center on the
    // origin.
    var xform      = toOrigin * scaleXform;
    foreach (var d in _dataList) d.CurrentXform = xform;
    // Redraw so the conduit picks up the new CurrentXform values.
    _doc.Views.Redraw();
  }

  // ---- CONVERTER ------------------------------------------------------------

  void RecomputeRight()
  {
    if (_suppressConvert) return;

    // Unparsable input shows "-" and leaves the ratio unused.
    if (!double.TryParse(_leftValue.Text, NumberStyles.Float,
                         CultureInfo.InvariantCulture, out double val))
    {
      _rightValue.Text = "-";
      return;
    }

    var from = UnitItems[Math.Max(0, _leftUnit.SelectedIndex)].Unit;
    var to = UnitItems[Math.Max(0, _rightUnit.SelectedIndex)].Unit;
    double ratio = GetCurrentRatio();

    // left value in the right box's units
    double modelLen = val * RhinoMath.UnitScale(from, to);
    double result = _leftIsPhysical ? modelLen * ratio : modelLen / ratio;

    _suppressConvert = true;
    _rightValue.Text = result.ToString("F2", CultureInfo.InvariantCulture);
    _suppressConvert = false;
  }

  // ---- BAKE ----------------------------------------------------------------

  void Bake()
  {
    // Settings are saved and the transform is rebuilt from the current controls before anything is
    // written to the document.
    SaveSettings();
    UpdatePreview();

    // Transforms, grouping and the frame curve all fall inside one undo record, so a single undo
    // reverses the whole bake.
    uint undoRecord = _doc.BeginUndoRecord("zModelScaler");

    // Checked on the source objects before copying; if any of them is grouped, all copies are
    // later joined into one new group.
    bool hasGroups = _dataList.Any(d => d.Ids.Any(id => _doc.Objects.FindId(id)?.Attributes.GetGroupList()?.Length > 0));
    var baked = new List<Guid>();
    var resultBBox = BoundingBox.Empty;

    foreach (var d in _dataList)
      foreach (var id in d.Ids)
      {
        // With the last argument false the originals stay and a transformed copy is added; an
        // empty id means the copy failed, and it is skipped.
        Guid nid = _doc.Objects.Transform(id, d.CurrentXform, false);
        if (nid != Guid.Empty) baked.Add(nid);
      }

    if (hasGroups && baked.Count > 0)
    {
      int groupIndex = _doc.Groups.Add();
      foreach (var id in baked)
      {
        var obj = _doc.Objects.FindId(id);
        if (obj == null) continue;
        // Attributes are edited on a duplicate and written back; each copy leaves any groups it
        // came with and joins only the new one.
        var attr = obj.Attributes.Duplicate();
        attr.RemoveFromAllGroups();
        attr.AddToGroup(groupIndex);
        _doc.Objects.ModifyAttributes(id, attr, true);
      }
    }

    // Bounding box of the baked copies themselves, used for both the frame and the zoom.
    foreach (var id in baked)
      if (_doc.Objects.FindId(id) is { Geometry: { } geom })
        resultBBox.Union(geom.GetBoundingBox(true));

    if (resultBBox.IsValid) AddFitFrame(resultBBox);

    _doc.EndUndoRecord(undoRecord);
    // Closing here runs OnClosed, which turns the preview off before the zoom.
    Close();

    // With nothing baked the view falls back to a 10 by 10 square around the origin.
    var zoomBox = resultBBox.IsValid
        ? resultBBox
        : new BoundingBox(new Point3d(-5, -5, 0), new Point3d(5, 5, 0));
    var vp = _doc.Views.ActiveView?.ActiveViewport;
    if (vp != null)
    {
      // The padding is a quarter of the diagonal plus one unit, so even a zero-size box gets room
      // around it.
      zoomBox.Inflate(zoomBox.Diagonal.Length * 0.25 + 1.0);
      vp.ZoomBoundingBox(zoomBox);
    }
    _doc.Views.Redraw();
  }

  void AddFitFrame(BoundingBox resultBBox)
  {
    // The plane sits at the world origin at the box's lowest Z with world axes, so the intervals
    // can be taken straight from the box's X and Y extents.
    var bboxPlane = new Plane(
        new Point3d(0, 0, resultBBox.Min.Z), Vector3d.ZAxis);
    var rect = new Rectangle3d(bboxPlane,
        new Interval(resultBBox.Min.X, resultBBox.Max.X),
        new Interval(resultBBox.Min.Y, resultBBox.Max.Y));

    var curve = rect.ToNurbsCurve();
    // The frame goes on a "Frame" sublayer of the tool's layer.
    int toolLayerIdx = ZLayers.EnsureToolLayer(_doc, "zModelScaler");
    int frameLayerIdx = ZLayers.EnsureSubLayer(_doc, toolLayerIdx, "Frame", ZMaterials.FrameColor);
    var curveAttr = new Rhino.DocObjects.ObjectAttributes { LayerIndex = frameLayerIdx };
    _doc.Objects.AddCurve(curve, curveAttr);
  }

  protected override void OnClosed(System.EventArgs e)
  {
    // Stopping the conduit and redrawing clears the preview whether the dialog ends by Bake, by
    // Cancel or by closing the window.
    _conduit.Enabled = false;
    _doc.Views.Redraw();
    base.OnClosed(e);
  }

  /// <summary>
  /// Labels for both unit dropdowns; stored unit indices refer to this order.
  /// </summary>
  static readonly (string Label, UnitSystem Unit)[] UnitItems =
  {
    ("mm", UnitSystem.Millimeters),
    ("cm", UnitSystem.Centimeters),
    ("m",  UnitSystem.Meters),
    ("in", UnitSystem.Inches),
    ("ft", UnitSystem.Feet),
  };
}

/// <summary>
/// Draws the live preview from the list it shares with the dialog, using each unit's CurrentXform
/// as the dialog last set it.
/// </summary>
class ModelScalerConduit : ZPreviewConduit
{
  readonly List<ZObjectUnit> _dataList;

  public ModelScalerConduit(List<ZObjectUnit> data) { _dataList = data; }

  /// <summary>
  /// Widens the view's bounding box by each unit's transformed box so the preview is not clipped.
  /// </summary>
  protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
  {
    base.CalculateBoundingBox(e);
    foreach (var d in _dataList)
    {
      var bb = d.BBox;
      bb.Transform(d.CurrentXform);
      e.IncludeBoundingBox(bb);
    }
  }

  protected override void PreDrawObjects(Rhino.Display.DrawEventArgs e)
  {
    // Runs before the document's objects are drawn and draws every unit through the inherited
    // DrawUnit.
    foreach (var d in _dataList) DrawUnit(e, d);
  }
}
