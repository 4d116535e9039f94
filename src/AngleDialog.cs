/*
 * Lets the user annotate corner angles of selected curves, surfaces, breps and meshes in a
 * modeless dialog that shows the result live in the document. The constructor loads session
 * settings, builds the controls, wires events and creates or refreshes a named dimension style
 * before the first preview. Each rebuild extracts edges from every tracked object and joins and
 * explodes them into simplified segments. It then builds arcs at corners between adjacent lines
 * and at virtual corners of lines separated by blends, and turns each arc into an angular
 * dimension with separate text. Document events and an idle-time geometry signature set a shared
 * refresh flag that TryUpdate consumes under a reentrancy guard. Closing rebuilds and groups the
 * annotations inside one undo record when Mark was clicked; otherwise it deletes them and purges
 * the tool layer if it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;

using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// An Eto dialog (MVC pattern). Shows form until user clicks Done or Cancel.
    ///
    /// While open, the dialog keeps temporary arc dimensions and text annotations in the document and
    /// rebuilds them whenever the settings or the input geometry change. If the user clicks Done, the
    /// annotations are rebuilt once more inside an undo record and grouped; otherwise they are removed.
    /// </summary>
    class AngleDialog : Form
    {
        private readonly RhinoDoc _doc;
        /// <summary>
        /// Grows when OnObjectAdded adopts new geometry; entries stay the first known ids even
        /// after replacement, and the current id is found through _replacements.
        /// </summary>
        private readonly List<Guid> _originalIds;  // OLD ids from parent, plus objects added while open

        /// <summary>
        /// Created in the constructor with a predicate over _annIds and disposed in OnClosed.
        /// </summary>
        private ZNoSelect _noSelect;
        /// <summary>
        /// Set only by ClickDone; OnClosed reads it to choose between committing and discarding the
        /// annotations.
        /// </summary>
        private Boolean _kept;
        /// <summary>
        /// True while TryUpdate runs a rebuild; OnObjectAdded ignores events then, and OnIdle skips
        /// its signature check.
        /// </summary>
        private Boolean _updating;
        /// <summary>
        /// Set by the document event handlers and OnIdle, and cleared by TryUpdate just before it
        /// rebuilds.
        /// </summary>
        private Boolean _needsRefresh;

        // Preset value tuples = (visual max, the snap value the preset applies)
        static readonly (Double, Double)[][] Presets = new (Double,Double)[][]
        {
            // Tiny Object
            new (Double,Double)[]
            {
                (0.05, 0.01),  // Text Size
                (0.15, 0.03),  // Label Offset
                (0.05, 0.01),  // Arrow Size
                (0.10, 0.01),  // Text Offset
            },
            // Small Object
            new (Double,Double)[]
            {
                (0.5,  0.2),
                (1.5,  0.7),
                (0.3,  0.15),
                (0.5,  0.2),
            },
            // Large Object
            new (Double,Double)[]
            {
                (4.0,  2.0),
                (20.0, 10.0),
                (4.0,  2.0),
                (6.0,  3.0),
            },
        };

        /// <summary>
        /// Out-of-range indices are clamped to the nearest preset. The row order in each preset
        /// matches the four fields set here, so index 2 gives Text Size a visual max of 4.0 and a
        /// value of 2.0, and Label Offset 20.0 and 10.0.
        /// </summary>
        private void ApplyPreset(Int32 index)
        {
            (Double visBounds, Double snapValue)[] ps = Presets[Math.Clamp(index, 0, Presets.Length - 1)];
            _stepTextSize.VisualMax   = ps[0].visBounds; _stepTextSize.Value   = ps[0].snapValue;
            _stepOffset.VisualMax     = ps[1].visBounds; _stepOffset.Value     = ps[1].snapValue;
            _stepArrowSize.VisualMax  = ps[2].visBounds; _stepArrowSize.Value  = ps[2].snapValue;
            _stepTextOffset.VisualMax = ps[3].visBounds; _stepTextOffset.Value = ps[3].snapValue;
        }
        /// <summary>
        /// Keys keep the first known id while the value is overwritten on every later replacement,
        /// so a chain A, then B, then C ends as A mapped to C.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _replacements = new(); // oldId is the key Originals, newId is the Duplicates
        /// <summary>
        /// Filled by ComputeArcsAndLines; each arc is centered at a vertex, with its plane X axis
        /// along the first leg.
        /// </summary>
        private readonly List<Arc> _dimArcs = new();
        /// <summary>
        /// Cleared by DeleteDimensions after each id has been deleted from the document.
        /// </summary>
        private readonly List<Guid> _annIds = new(); // In-doc text annotation objects created for preview and final rendering
        /// <summary>
        /// Stays empty when the style could not be added, which turns UpdateDimStyle into a no-op.
        /// </summary>
        private Guid _styleGuid = Guid.Empty;
        /// <summary>
        /// Holds concatenated geometry coordinates from ComputeGeometrySignature; OnIdle compares
        /// against it to notice edits that raise no handled event.
        /// </summary>
        private String _geomSig = "";
        /// <summary>
        /// Its Lines hold extension segments from blended line ends to virtual vertices, and they
        /// are cleared on every rebuild.
        /// </summary>
        private readonly AngleDimConduit _conduit = new();

        /// <summary>
        /// The four size fields share these limits; their VisualMax and Value come from ApplyPreset
        /// or stored settings, not from these initializers.
        /// </summary>
        private readonly ZNumberField _stepOffset = new()
            { MinValue = 0.01, MaxValue = 1000000.0, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        private readonly ZNumberField _stepTextSize = new()
            { MinValue = 0.01, MaxValue = 1000000.0, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        /// <summary>
        /// Decimals feed FormatAngle, FormatDms and the style's AngleResolution alike.
        /// </summary>
        private readonly ZNumberField _stepDecimals = new()
            { Value = 1, MinValue = 0, MaxValue = 6, VisualMax = 6, DecimalPlaces = 0, Increment = 1, Width = 150 };
        private readonly ZNumberField _stepArrowSize = new()
            { MinValue = 0.01, MaxValue = 1000000.0, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        private readonly ZNumberField _stepTextOffset = new()
            { MinValue = 0.01, MaxValue = 1000000.0, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        private readonly DropDown _ddArrow = new() { Height = 18 };
        private readonly DropDown _ddFormat = new() { Height = 18 };
        /// <summary>
        /// Index 2 matches the default used by LoadSettings, and this control's Width also drives
        /// every field width in InitUI.
        /// </summary>
        private readonly ZSegment _preset = new(new[] { "Tiny Object", "Small Object", "Large Object" }) { SelectedIndex = 2, Width = 264 };

        private readonly Button _btnDone   = ZDialog.Btn("Mark");
        private readonly Button _btnCancel = ZDialog.Btn("Cancel");
        private readonly Button _btnReset  = ZDialog.Btn("Reset");

        /// <summary>
        /// Order matters: stored settings and the dropdown index are used as indices into this
        /// array, and index 1 is the default.
        /// </summary>
        private static readonly (String Label, DimensionStyle.ArrowType Type)[] ArrowItems =
        {
            ("None",  DimensionStyle.ArrowType.None),
            ("Arrow", DimensionStyle.ArrowType.SolidTriangle),
            ("Tick",  DimensionStyle.ArrowType.Tick),
            ("Dot",   DimensionStyle.ArrowType.Dot),
        };

        private static readonly (String Label, DimensionStyle.AngleDisplayFormat Format)[] FormatItems =
        {
            ("Degrees", DimensionStyle.AngleDisplayFormat.DecimalDegrees),
            ("Radians", DimensionStyle.AngleDisplayFormat.Radians),
            ("DMS",     DimensionStyle.AngleDisplayFormat.DecimalDegrees), // Degrees is default, postprocess with FormatDms
        };
        /// <summary>
        /// Must match the position of the DMS row in FormatItems.
        /// </summary>
        private const Int32 DmsFormatIndex = 2;

        /// <summary>
        /// Session keys; SaveSettings writes all eight, and LoadSettings reads them back with
        /// per-key fallbacks.
        /// </summary>
        private const String KeyOffset     = "zDimAngle_offset";
        private const String KeyTextSize   = "zDimAngle_textSize";
        private const String KeyDecimals   = "zDimAngle_decimals";
        private const String KeyArrow      = "zDimAngle_arrow";
        private const String KeyArrowSize  = "zDimAngle_arrowSize";
        private const String KeyFormat     = "zDimAngle_format";
        private const String KeyPreset     = "zDimAngle_preset";
        private const String KeyTextOffset = "zDimAngle_textOffset";


        /// <summary>
        /// Used both as the dimension style name and as the name of the tool layer that receives
        /// the annotations.
        /// </summary>
        private const String DimStyleName = "zDimAngle";
        /// <summary>
        /// LoadSettings runs before BindEvents, so setting control values while loading triggers no
        /// rebuild. The style is created afterwards so that it reflects the loaded values, and the
        /// first preview is built last.
        /// </summary>
        public AngleDialog(List<ObjRef> objRefs, RhinoDoc doc)
        {
            _doc = doc;
            _originalIds = objRefs.Select(r => r.ObjectId).ToList();

            Title = "Angle Annotation";
            ZDialog.MakeFixed(this);

            foreach ((String label, DimensionStyle.ArrowType _) in ArrowItems)
                _ddArrow.Items.Add(label);

            foreach ((String label, DimensionStyle.AngleDisplayFormat _) in FormatItems)
                _ddFormat.Items.Add(label);

            LoadSettings();
            InitUI();
            BindEvents();

            _styleGuid = GetOrCreateDimStyle();

            _conduit.Enabled = true;
            _noSelect = new ZNoSelect(_doc, id => _annIds.Contains(id)); // Applies to our own annotation objects

            UpdateDimensions();
        }

        // Finish word — commit temp dims, cleanup conduit etc, close
        public void ClickDone()
        {
            // Does nothing once the form is no longer visible.
            if (!Visible) return;
            _kept = true;
            // Settings are saved only on this path; Cancel keeps the earlier session values.
            SaveSettings();
            // Close leads to OnClosed, which sees _kept and rebuilds the annotations inside an
            // undo record.
            Close();
        }

        /// <summary>
        /// Quietly deletes every tracked annotation; both callers switch undo recording off around
        /// it.
        /// </summary>
        private void DeleteDimensions()
        {
            foreach (Guid annId in _annIds)
                _doc.Objects.Delete(annId, quiet: true);
            _annIds.Clear();
        }

        /// <summary>
        /// Turns each arc into an angular dimension with blank text, plus a separate TextEntity
        /// holding the formatted value. textPos is in arc-plane coordinates at the half angle: a
        /// 90° arc of radius 2 puts it at about (1.414, 1.414).
        /// </summary>
        private void AddDimensionsCore()
        {
            Boolean dms = _ddFormat.SelectedIndex == DmsFormatIndex;
            // Resolves the style object that TextEntity.Create needs; both annotations also carry
            // its id.
            DimensionStyle style = _doc.DimStyles.Find(_styleGuid, true);

            foreach (Arc a in _dimArcs)
            {
                Double half = a.Angle / 2.0;
                Double r = a.Radius;
                Point2d textPos = new(r * Math.Cos(half), r * Math.Sin(half));

                // The dimension is built straight from the arc, so its vertex, legs and radius
                // match the computed corner.
                AngularDimension dim = new(a, 0.0)
                {
                    DimensionStyleId = _styleGuid,
                    UseDefaultTextPoint = false,
                    TextPosition = textPos,
                    PlainText = " " // Text sent to TextEntity below, like linear dimension
                };

                Guid dimId = _doc.Objects.AddAngularDimension(dim, AnnotationAttr());
                // Only ids that were added successfully are tracked, so later deletes touch only
                // real objects.
                if (dimId != Guid.Empty) _annIds.Add(dimId);

                // DMS text comes from FormatDms in degrees; Degrees and Radians go through
                // FormatAngle.
                String value = dms
                    ? FormatDms(RhinoMath.ToDegrees(a.Angle), (Int32)_stepDecimals.Value)
                    : FormatAngle(a.Angle);

                // Plane origin is the vertex center, so textPos stays a plain (r·cos, r·sin) offset
                Point3d arcPoint = a.Plane.PointAt(textPos.X, textPos.Y);
                // The text is pushed outward from the arc midpoint by Text Offset: with radius 2
                // and offset 0.5, the pivot sits 2.5 from the vertex.
                Vector3d radialDir = arcPoint - a.Center;
                radialDir.Unitize();
                Point3d pivot = arcPoint + radialDir * _stepTextOffset.Value;

                // Text's +X runs tangent to the arc at the midpoint, flipped to point toward the plane's +Y side.
                Vector3d textX = Vector3d.CrossProduct(a.Plane.Normal, radialDir);
                // Before unitizing, textX is normal × radial, the arc tangent at the midpoint; for
                // a 90° arc it lies along (−0.707, 0.707) in plane coordinates.
                textX.Unitize();
                if (textX * a.Plane.YAxis < 0.0) textX = -textX;
                // textY is built from textX and the arc normal, so it stays perpendicular to textX
                // within the arc's plane.
                Vector3d textY = Vector3d.CrossProduct(textX, a.Plane.Normal);
                Plane textPlane = new(pivot, textX, textY);

                // Created with the tool style, after which the height and justification are set so
                // that the text follows the Text Size field.
                TextEntity text = TextEntity.Create(value, textPlane, style, false, 0, 0);
                text.TextHeight = _stepTextSize.Value;
                text.Justification = TextJustification.Middle | TextJustification.Center; // Centered
                text.TextOrientation = TextOrientation.InPlane; // normal up no tilt
                text.DimensionStyleId = _styleGuid; // So that we don't have infamous ByParent color as well
                Guid textId = _doc.Objects.AddText(text, AnnotationAttr());
                if (textId != Guid.Empty) _annIds.Add(textId);
            }
        }

        /// <summary>
        /// Index 1 gives radians and any other index gives degrees; with 1 decimal, π/6 renders as
        /// "0.5 rad" or "30.0°".
        /// </summary>
        private String FormatAngle(Double angleRadians)
        {
            Int32 decimals = (Int32)_stepDecimals.Value;
            return _ddFormat.SelectedIndex == 1 // 1 is Radians
                ? angleRadians.ToString("F" + decimals) + " rad"
                : RhinoMath.ToDegrees(angleRadians).ToString("F" + decimals) + "°"; // Else degree preview
        }

        // Manual DMS formatter instead of the DimensionStyle's degrees-minutes-seconds format
        private static String FormatDms(Double degrees, Int32 decimals)
        {
            String sign = degrees < 0.0 ? "-" : ""; // Negative standard
            Double abs = Math.Abs(degrees);
            // Splits the value into whole degrees, whole minutes and fractional seconds: 30.5083°
            // gives d 30, minF about 30.498, m 30 and seconds about 29.9, which round to 30 at 0
            // decimals.
            Int32 d = (Int32)abs;
            Double minF = (abs - d) * 60.0;
            Int32 m = (Int32)minF;
            Double secRaw = Math.Round((minF - m) * 60.0, decimals); // Round at the precision the user set
            // Rounding can reach 60, so seconds carry into minutes and minutes into degrees:
            // 10.99999° at 0 decimals gives 59 minutes and 59.96 seconds, which round to 60, so
            // the result becomes 11°0'0".
            if (secRaw >= 60.0) { secRaw -= 60.0; m++; }
            if (m >= 60)        { m -= 60;        d++; }
            return $"{sign}{d}°{m}'{secRaw.ToString("F" + decimals)}\"";
        }
        private void GroupAnnotations()
        {
            // Annotations no longer in the document are dropped, so the group holds only live
            // objects.
            List<Guid> ids = _annIds.Where(id => _doc.Objects.Find(id) != null).ToList(); // only live annotation doc objects
            if (ids.Count == 0) return;
            Int32 groupIndex = _doc.Groups.Add();
            if (groupIndex < 0) return; // If the group can't be created, skip this step
            foreach (Guid id in ids)
            {
                RhinoObject rh = _doc.Objects.Find(id);
                if (rh == null) continue;
                // Attributes are copied, changed and written back, because group membership is
                // stored in the object attributes.
                ObjectAttributes attrs = rh.Attributes.Duplicate();
                attrs.AddToGroup(groupIndex);
                _doc.Objects.ModifyAttributes(rh, attrs, true);
            }
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Each call looks up or creates the tool layer named after the style, so every annotation
        /// lands on that layer with the default tool color set per object.
        /// </summary>
        private ObjectAttributes AnnotationAttr() => new()
        {
            ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = ZLayers.DefaultColor,
            LayerIndex = ZLayers.EnsureToolLayer(_doc, DimStyleName)
        };

        /// <summary>
        /// The preset is applied first, so its snap values act as fallbacks for the four size
        /// fields; with defaultsOnly, the preset 2 values stay as they are. The preset, arrow and
        /// format indices are clamped to their arrays, so stale stored values cannot select an
        /// entry that does not exist.
        /// </summary>
        private void LoadSettings(Boolean defaultsOnly = false)
        {
            ZSessionSettings settings = ZSessionSettings.Instance;

            _preset.SelectedIndex = defaultsOnly
                ? 2 : Math.Clamp(settings.GetInteger(KeyPreset, 2), 0, Presets.Length - 1);
            ApplyPreset(_preset.SelectedIndex);

            if (!defaultsOnly)
            {
                _stepOffset.Value   = settings.GetDouble(KeyOffset,   _stepOffset.Value);
                _stepTextSize.Value = settings.GetDouble(KeyTextSize,  _stepTextSize.Value);
                _stepArrowSize.Value = settings.GetDouble(KeyArrowSize, _stepArrowSize.Value);
                _stepTextOffset.Value = settings.GetDouble(KeyTextOffset, _stepTextOffset.Value);
            }

            _stepDecimals.Value    = defaultsOnly ? 1 : settings.GetInteger(KeyDecimals, 1);
            _ddArrow.SelectedIndex  = defaultsOnly ? 1 : Math.Clamp(settings.GetInteger(KeyArrow,  1), 0, ArrowItems.Length  - 1);
            _ddFormat.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(settings.GetInteger(KeyFormat, 0), 0, FormatItems.Length - 1);
        }
        private void SaveSettings()
        {
            // Writes every control value under its key; decimals are truncated to an integer.
            ZSessionSettings settings = ZSessionSettings.Instance;
            settings.SetInteger(KeyPreset,    _preset.SelectedIndex);
            settings.SetDouble(KeyOffset,     _stepOffset.Value);
            settings.SetDouble(KeyTextSize,   _stepTextSize.Value);
            settings.SetInteger(KeyDecimals,  (Int32)_stepDecimals.Value);
            settings.SetDouble(KeyArrowSize,  _stepArrowSize.Value);
            settings.SetInteger(KeyArrow,     _ddArrow.SelectedIndex);
            settings.SetInteger(KeyFormat,    _ddFormat.SelectedIndex);
            settings.SetDouble(KeyTextOffset, _stepTextOffset.Value);
        }
        private void InitUI()
        {
            Padding = new Padding(12);
            Padding groupPad = new(10);

            StackLayout textContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.DropDownRow  ("Unit Format",     _ddFormat,       "Display angle in decimal degrees,\nradians, or degrees-minutes-seconds\n(DMS)"),
                ZDialog.NumberFieldRow("Text Size",       _stepTextSize,   "Dimension text height (model units)."),
                ZDialog.NumberFieldRow("Decimal Places",  _stepDecimals,   "Number of decimals in the angle value.")
            );
            textContent.Padding = groupPad;

            StackLayout dimContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Label Offset",   _stepOffset,     "Distance from corner vertex to the dimension arc"),
                ZDialog.NumberFieldRow("Text Offset",     _stepTextOffset, "Extra distance the text sits out\npast the dimension arc, along the\nradial direction")
            );
            dimContent.Padding = groupPad;

            StackLayout arrowContent = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.DropDownRow   ("Arrow Style",    _ddArrow,        "Arrowhead type at arc endpoints"),
                ZDialog.NumberFieldRow("Arrow Size",      _stepArrowSize,  "Arrowhead size")
            );
            arrowContent.Padding = groupPad;

            // 264 − 90 − 8 − 20 gives 146, the width applied to every field and dropdown so that
            // the rows fit within the preset control's width.
            Int32 groupContentWidth = _preset.Width - 90 - 8 - 20;
            _ddFormat.Width = groupContentWidth;
            _ddArrow.Width = groupContentWidth;
            _stepOffset.Width = groupContentWidth;
            _stepTextSize.Width = groupContentWidth;
            _stepDecimals.Width = groupContentWidth;
            _stepArrowSize.Width = groupContentWidth;
            _stepTextOffset.Width = groupContentWidth;

            _preset.SetOptionTip(0, "Switch to size-field ranges/defaults\ntuned for tiny geometry.");
            _preset.SetOptionTip(1, "Switch to size-field ranges/defaults\ntuned for small geometry.");
            _preset.SetOptionTip(2, "Switch to size-field ranges/defaults\ntuned for large geometry.");

            DynamicLayout layout = new() { Spacing = new Eto.Drawing.Size(0, 8) };
            layout.Add(_preset);

            GroupBox box1 = new() { Text = "TEXT" };
            box1.Content = new Panel { Content = textContent, Width = _preset.Width };
            layout.Add(box1);

            GroupBox box2 = new() { Text = "DIMENSION" };
            box2.Content = new Panel { Content = dimContent, Width = _preset.Width };
            layout.Add(box2);

            GroupBox box3 = new() { Text = "ARROW" };
            box3.Content = new Panel { Content = arrowContent, Width = _preset.Width };
            layout.Add(box3);

            layout.Add(ZDialog.ButtonRow(
                leftButtons:  new[] { _btnReset },
                rightButtons: new[] { _btnDone, _btnCancel }
            ));

            Content = layout;
        }

        /// <summary>
        /// Controls that affect the style update it before rebuilding, so new annotations pick up
        /// the change; the offset fields only move geometry and skip that step. The preset handler
        /// only applies the preset values, while Reset reloads defaults and then rebuilds
        /// explicitly.
        /// </summary>
        private void BindEvents()
        {
            _stepOffset.ValueChanged += (_, _) => UpdateDimensions();
            _stepTextOffset.ValueChanged += (_, _) => UpdateDimensions();
            _stepTextSize.ValueChanged += (_, _) => { UpdateDimStyle(); UpdateDimensions(); };
            _stepDecimals.ValueChanged += (_, _) => { UpdateDimStyle(); UpdateDimensions(); };
            _stepArrowSize.ValueChanged += (_, _) => { UpdateDimStyle(); UpdateDimensions(); };
            _ddArrow.SelectedIndexChanged += (_, _) => { UpdateDimStyle(); UpdateDimensions(); };
            _ddFormat.SelectedIndexChanged += (_, _) => { UpdateDimStyle(); UpdateDimensions(); };
            _preset.SelectedIndexChanged += (_, _) => ApplyPreset(_preset.SelectedIndex);
            _btnDone.Click += (_, _) => ClickDone();
            _btnCancel.Click += (_, _) => Close();
            _btnReset.Click += (_, _) => { LoadSettings(defaultsOnly: true); UpdateDimStyle(); UpdateDimensions(); };

            // These static document events are unsubscribed in OnClosed; while subscribed, they
            // keep firing into this form.
            RhinoDoc.ReplaceRhinoObject += OnGeometryReplaced;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoApp.Idle += OnIdle;
        }
        /// <summary>
        /// Adopts curves, surfaces, breps and meshes added while the dialog is open, so they get
        /// annotated as well; it only flags a refresh, which OnIdle carries out.
        /// </summary>
        private void OnObjectAdded(Object sender, RhinoObjectEventArgs e)
        {
            // Skipped during TryUpdate's rebuild, when the objects being added are the dialog's
            // own annotations.
            if (_updating) return;
            if (e.TheObject.Document != _doc) return;

            RhinoObject ro = e.TheObject;
            Guid id = ro.Id;

            // Ignore our own dim/text outputs, anything already tracked, or geometry that isn't a curve, surface, brep or mesh
            if (_annIds.Contains(id) || _originalIds.Contains(id) || _replacements.ContainsValue(id))
                return;
            if (ro.Geometry is not Curve && ro.Geometry is not Surface && ro.Geometry is not Brep && ro.Geometry is not Mesh)
                return;

            _originalIds.Add(id);
            _needsRefresh = true;
        }
        /// <summary>
        /// Finds the original key for the replaced id, either directly or through an existing
        /// replacement, and points that key at the new id. After A becomes B, _replacements holds
        /// A→B; when B becomes C, the search finds the pair whose value is B and stores A→C.
        /// </summary>
        private void OnGeometryReplaced(Object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e.OldRhinoObject.Document != _doc) return;
            Guid oldId = e.OldRhinoObject.Id;
            Guid newId = e.NewRhinoObject.Id;

            Guid?  original = null;
            if (_originalIds.Contains(oldId)) original = oldId;
            else
                foreach (KeyValuePair<Guid, Guid> kvp in _replacements)
                    if (kvp.Value == oldId) { original = kvp.Key; break; }

            // Replacements of objects that are not tracked are ignored.
            if (original == null) return;

            _replacements[original.Value] = newId;
            _needsRefresh = true;
            // Rebuilds at once instead of waiting for idle, unless a rebuild is already running.
            TryUpdate();
        }

        private void OnObjectDeleted(Object sender, RhinoObjectEventArgs e)
        {
            if (e.TheObject.Document != _doc) return;
            Guid id = e.TheObject.Id;
            // Deleting previews during a rebuild would otherwise trigger another rebuild.
            if (_annIds.Contains(id)) return;
            // Only tracked geometry triggers an update; the rebuild resolves every tracked id
            // again.
            if (_originalIds.Contains(id) || _replacements.ContainsValue(id))
            {
                _needsRefresh = true;
                TryUpdate();
            }
        }
        private void OnIdle(Object sender, EventArgs e)
        {
            // Checks the signature on every idle tick to catch geometry changes that arrive
            // without a handled event, but not in the middle of a rebuild.
            if (!_updating)
            {
                String sig = ComputeGeometrySignature();
                if (sig != _geomSig)
                {
                    _geomSig = sig;
                    _needsRefresh = true;
                }
            }

            // Also carries out refreshes that OnObjectAdded only flagged.
            TryUpdate();
        }
        private void TryUpdate()
        {
            if (!_needsRefresh || _updating) return;
            // The flag is cleared before rebuilding, so events raised during the rebuild can set
            // it again for the next idle tick, while _updating blocks recursion.
            _needsRefresh = false;
            _updating = true;
            try { UpdateDimensions(); }
            finally { _updating = false; }
        }

        // For autoupdate
        private String ComputeGeometrySignature()
        {
            // Builds a string of point locations from each tracked object's current geometry:
            // NURBS control points for curves and surfaces, and vertices for breps and meshes.
            // Unresolved objects and other geometry types add nothing, and the order follows
            // _originalIds.
            System.Text.StringBuilder sb = new();
            foreach (Guid id in _originalIds)
            {
                GeometryBase orig = ResolveGeometry(id);
                if (orig == null) continue;

                switch (orig)
                {
                    case Curve curve:
                        {
                            NurbsCurve nurbs = curve.ToNurbsCurve();
                            if (nurbs == null) break;
                            foreach (ControlPoint pt in nurbs.Points)
                                sb.Append(pt.Location);
                            break;
                        }
                    case Brep brep:
                        {
                            foreach (BrepVertex v in brep.Vertices)
                                sb.Append(v.Location);
                            break;
                        }
                    case Surface surf:
                        {
                            NurbsSurface nurbs = surf.ToNurbsSurface();
                            if (nurbs == null) break;
                            foreach (ControlPoint pt in nurbs.Points)
                                sb.Append(pt.Location);
                            break;
                        }
                    case Mesh mesh:
                        {
                            foreach (Point3f pt in mesh.Vertices)
                                sb.Append(pt);
                            break;
                        }
                }
            }
            return sb.ToString();
        }


        private Guid GetOrCreateDimStyle()
        {
            // Either adds the style built from the current settings or overwrites the existing
            // style of the same name, returning its id, or Guid.Empty when the add fails.
            Int32 idx = FindDimStyleIndex(DimStyleName);
            DimensionStyle style = BuildStyle();

            if (idx < 0)
            {
                idx = _doc.DimStyles.Add(style, false);
                if (idx < 0) return Guid.Empty;
                return _doc.DimStyles[idx].Id;
            }

            // Already exists → update it with the current settings and reuse it
            _doc.DimStyles.Modify(style, idx, quiet: true);
            return _doc.DimStyles[idx].Id;
        }

        private void UpdateDimStyle()
        {
            // The style is looked up again by name rather than by _styleGuid; if no style with
            // that name is found, nothing happens.
            if (_styleGuid == Guid.Empty) return;
            Int32 idx = FindDimStyleIndex(DimStyleName);
            if (idx >= 0)
                _doc.DimStyles.Modify(BuildStyle(), idx, quiet: true); // Only updates the existing style, no recreation
        }

        private DimensionStyle BuildStyle()
        {
            // DMS maps to decimal degrees here because the displayed value comes from the separate
            // TextEntity.
            DimensionStyle s = new() { Name = DimStyleName };
            s.TextHeight  = _stepTextSize.Value;
            s.AngleResolution = (Int32)_stepDecimals.Value;
            // Math.Max keeps a dropdown index of −1 from indexing outside the array.
            s.ArrowType1 = ArrowItems[Math.Max(0, _ddArrow.SelectedIndex)].Type;
            s.ArrowType2 = ArrowItems[Math.Max(0, _ddArrow.SelectedIndex)].Type;
            s.ArrowLength = _stepArrowSize.Value;
            s.AngleFormat = FormatItems[Math.Max(0, _ddFormat.SelectedIndex)].Format;

            // Keeps the default font family but makes it bold and upright.
            s.Font = new Rhino.DocObjects.Font(s.Font.FamilyName, Rhino.DocObjects.Font.FontWeight.Bold, Rhino.DocObjects.Font.FontStyle.Upright, false, false);

            return s;
        }

        private Int32 FindDimStyleIndex(String name)
        {
            // A linear scan by name that returns −1 when no style has that name.
            for (Int32 i = 0; i < _doc.DimStyles.Count; i++)
                if (_doc.DimStyles[i].Name == name)
                    return i;
            return -1;
        }

        // Compute
        private void UpdateDimensions()
        {
            Boolean wasRecording = _doc.UndoRecordingEnabled;
            // Keeps preview churn out of the undo history; the previous recording state is
            // restored even if a step throws.
            _doc.UndoRecordingEnabled = false;
            try
            {
                DeleteDimensions();
                _dimArcs.Clear();
                _conduit.Lines.Clear();

                ComputeArcsAndLines();
                AddDimensionsCore();
            }
            finally { _doc.UndoRecordingEnabled = wasRecording; }

            // Refreshing the signature here stops OnIdle from treating this rebuild's state as a
            // change and rebuilding again.
            _geomSig = ComputeGeometrySignature();
            _doc.Views.Redraw();
        }

        private void ComputeArcsAndLines()
        {
            Double offset = _stepOffset.Value;
            Double tol = _doc.ModelAbsoluteTolerance;

            foreach (Guid oid in _originalIds)
            {
                GeometryBase geoOriginal = ResolveGeometry(oid);
                if (geoOriginal == null) continue;

                // Each tracked object's edges are joined into boundaries, then exploded and
                // simplified so that straight pieces become LineCurves.
                foreach (Curve joined in JoinEdges(ExtractEdges(geoOriginal).ToList(), tol))
                {
                    if (joined is null) continue;
                    List<Curve> segs = ExplodeToSegments(joined, tol).Select(s => SimplifySeg(s, tol)).ToList();
                    Int32 n = segs.Count;
                    // Closed boundaries also pair the last segment with the first: a closed
                    // rectangle with 4 segments gives 4 corners, while an open 3-segment polyline
                    // gives 2.
                    Int32 count = joined.IsClosed ? n : n - 1;

                    for (Int32 j = 0; j < count; j++)
                    {
                        Curve cur = segs[j];
                        Curve next = segs[(j + 1) % n];
                        // Pairs that involve an arc or a free-form segment are left to
                        // UpdateBlendAnnotations.
                        if (cur is LineCurve && next is LineCurve)
                            AddAngleDim(cur, next, offset, tol);
                    }
                }
            }

            // Blend corners are computed after the direct corners and appended to the same arc
            // list.
            UpdateBlendAnnotations(offset, tol);
        }

        // Based on Guid to Guid mapping that is updated by OnGeometryReplaced, because Rhino operations that are on 3D model don't preserve the object guid
        private GeometryBase ResolveGeometry(Guid origId)
        {
            // Uses the newest replacement id when one exists. If that object is not found but the
            // original id is, the mapping is dropped, so later lookups go straight to the
            // original.
            Guid effectiveId = _replacements.TryGetValue(origId, out var dupId) ? dupId : origId;
            RhinoObject rhinoObj = _doc.Objects.Find(effectiveId);
            if (rhinoObj == null && effectiveId != origId)
            {
                rhinoObj = _doc.Objects.Find(origId);
                if (rhinoObj != null) _replacements.Remove(origId);
            }
            return rhinoObj?.Geometry;
        }

        // Both segments are already known to be LineCurves (checked in ComputeArcsAndLines)
        private void AddAngleDim(Curve seg1, Curve seg2, Double offset, Double tol)
        {
            // The corner is the end of seg1; when the segment ends lie more than ten times the
            // model tolerance apart, no corner is recorded.
            Point3d vertex = seg1.PointAtEnd;
            if (vertex.DistanceTo(seg2.PointAtStart) > tol * 10.0) return;

            // v1 points back along seg1 and v2 forward along seg2, so both leave the vertex. For
            // (0,0)→(4,0) followed by (4,0)→(4,3), v1 is (−1,0,0), v2 is (0,1,0) and the angle is
            // 90°.
            Vector3d v1 = -seg1.TangentAt(seg1.Domain.Max);
            Vector3d v2 = seg2.TangentAt(seg2.Domain.Min);
            if (!v1.Unitize() || !v2.Unitize()) return;

            Double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, v1 * v2)));
            // Angles of 1° or less and 179° or more are skipped; near those limits the legs are
            // almost parallel and the cross products below lose their direction.
            if (angle <= RhinoMath.ToRadians(1) || angle >= RhinoMath.ToRadians(179))
                return;

            // normal = v1 × v2 and yAxis = normal × v1 give an in-plane axis on v2's side. In the
            // example, normal is (0,0,−1) and yAxis is (0,1,0), so the arc sweeps from v1 to v2.
            Vector3d normal = Vector3d.CrossProduct(v1, v2);
            if (!normal.Unitize()) return;
            Vector3d yAxis = Vector3d.CrossProduct(normal, v1);
            if (!yAxis.Unitize()) return;

            AddArcForAngle(vertex, v1, yAxis, angle, offset);
        }

        private void AddArcForAngle(Point3d vertex, Vector3d v1, Vector3d yAxis, Double angle, Double offset)
        {
            // The arc radius is Label Offset, so the arc sits that far from the vertex and spans
            // exactly the measured angle.
            Plane arcPlane = new(vertex, v1, yAxis);
            _dimArcs.Add(new Arc(arcPlane, offset, angle));
        }

        // Line pairs separated by non-line segments (blends), applies visualizer
        private void UpdateBlendAnnotations(Double offset, Double tol)
        {
            // Runs the same edge pipeline as ComputeArcsAndLines, but looks only at consecutive
            // line segments that have other segments between them.
            foreach (Guid oid in _originalIds)
            {
                GeometryBase geoOriginal = ResolveGeometry(oid);
                if (geoOriginal == null) continue;

                foreach (Curve joined in JoinEdges(ExtractEdges(geoOriginal).ToList(), tol))
                {
                    if (joined is null) continue;
                    List<Curve> segs = ExplodeToSegments(joined, tol).Select(s => SimplifySeg(s, tol)).ToList();
                    var n = segs.Count;
                    Boolean closed = joined.IsClosed;

                    List<Int32> lineIdx = Enumerable.Range(0, n)
                        .Where(i => segs[i] is LineCurve)
                        .ToList();
                    Int32 nL = lineIdx.Count;
                    if (nL < 2) continue;

                    Int32 count = closed ? nL : nL - 1;
                    for (Int32 i = 0; i < count; i++)
                    {
                        Int32 idxA = lineIdx[i];
                        Int32 idxC = lineIdx[(i + 1) % nL];
                        // gap counts the segments strictly between two lines and wraps on closed
                        // boundaries: with 8 segments and lines at 0, 2, 4 and 6, the pair (6, 0)
                        // gives (0 − 6 + 8) % 8 − 1 = 1.
                        Int32 gap = closed ? (idxC - idxA + n) % n - 1 : idxC - idxA - 1;
                        // Adjacent lines give 0 and are already handled by ComputeArcsAndLines.
                        if (gap <= 0) continue;

                        AddBlendDim(segs[idxA], segs[idxC], offset, tol);
                    }
                }
            }
        }

        // Extends both lines to their virtual intersection and dimensions the angle there
        private void AddBlendDim(Curve lineA, Curve lineC, Double offset, Double tol)
        {
            Point3d ptA = lineA.PointAtEnd;
            Point3d ptC = lineC.PointAtStart;

            Vector3d tanA = lineA.TangentAt(lineA.Domain.Max);
            Vector3d tanC = lineC.TangentAt(lineC.Domain.Min);
            if (!tanA.Unitize() || !tanC.Unitize()) return;

            // rayA continues forward past lineA's end and rayC runs backward from lineC's start,
            // so positive parameters on both place the virtual corner beyond the blend on each
            // side.
            Line rayA = new Line(ptA, ptA + tanA);
            Line rayC = new Line(ptC, ptC - tanC);

            if (!Intersection.LineLine(rayA, rayC, out Double tA, out Double tC,
                                       tol * 100.0, false)) return;
            // Example: a lineA ending at (3,0) heading +X and a lineC starting at (4,1) heading +Y
            // meet at (4,0), with tA and tC both equal to 1.
            if (tA <= 0.0 || tC <= 0.0) return;
            // The midpoint of the two closest points serves as the vertex, even when the lines do
            // not meet exactly.
            Point3d vertex = (rayA.PointAt(tA) + rayC.PointAt(tC)) * 0.5;
            // The legs point from the virtual vertex back to the line ends; in the example, v1 is
            // (−1,0,0) and v2 is (0,1,0), giving 90°.
            Vector3d v1 = ptA - vertex;
            Vector3d v2 = ptC - vertex;
            if (!v1.Unitize() || !v2.Unitize()) return;

            Double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, v1 * v2)));
            if (angle <= RhinoMath.ToRadians(1) || angle >= RhinoMath.ToRadians(179))
                return;

            Vector3d normal = Vector3d.CrossProduct(v1, v2);
            if (!normal.Unitize()) return;
            Vector3d yAxis = Vector3d.CrossProduct(normal, v1);
            if (!yAxis.Unitize()) return;

            AddArcForAngle(vertex, v1, yAxis, angle, offset);
            // The conduit lines run from each line end to the virtual vertex.
            _conduit.Lines.Add((ptA, vertex));
            _conduit.Lines.Add((ptC, vertex));
        }

        private static Curve[] JoinEdges(List<Curve> edges, Double tol)
        {
            // A single closed edge is returned without joining; if joining produces nothing, the
            // unjoined edges are used instead.
            if (edges.Count == 1 && edges[0].IsClosed) return edges.ToArray();
            Curve[] joined = Curve.JoinCurves(edges, tol);
            return joined is { Length: > 0 } ? joined : edges.ToArray();
        }

        internal static IEnumerable<Curve> ExtractEdges(GeometryBase geo)
        {
            // Curves and brep edges are duplicated before they are returned. Surfaces go through a
            // temporary brep, meshes contribute their naked boundary polylines as curves, and
            // other geometry types yield nothing.
            switch (geo)
            {
                case Curve c:
                    yield return c.DuplicateCurve();
                    yield break;
                case Brep b:
                    foreach (var e in b.Edges) yield return e.EdgeCurve.DuplicateCurve();
                    yield break;
                case Surface s:
                    Brep sb = s.ToBrep();
                    if (sb == null) yield break;
                    foreach (var e in sb.Edges) yield return e.EdgeCurve.DuplicateCurve();
                    yield break;
                case Mesh m:
                    Polyline[] naked = m.GetNakedEdges();
                    if (naked != null)
                        foreach (var pline in naked) yield return pline.ToNurbsCurve();
                    yield break;
            }
        }

        // Break a joined boundary into line segments,
        private static IEnumerable<Curve> ExplodeToSegments(Curve curve, Double tol)
        {
            // A polyline yields one line per consecutive pair of points; a closing line is added
            // only when a closed polyline's first and last points differ by more than tol.
            if (curve is PolylineCurve plc)
            {
                Int32 n = plc.PointCount;
                for (Int32 i = 0; i < n - 1; i++)
                    yield return new LineCurve(plc.Point(i), plc.Point(i + 1));
                if (curve.IsClosed)
                {
                    if (plc.Point(0).DistanceTo(plc.Point(n - 1)) > tol)
                        yield return new LineCurve(plc.Point(n - 1), plc.Point(0));
                }
                yield break;
            }

            if (curve is PolyCurve pc)
            {
                pc.RemoveNesting(); // Merge if a segment is itself a PolyCurve
                for (Int32 i = 0; i < pc.SegmentCount; i++)
                {
                    Curve seg = pc.SegmentCurve(i);
                    if (seg is null) continue;
                    foreach (Curve sub in ExplodeToSegments(seg, tol)) yield return sub;
                }
                yield break;
            }

            // Degree-1 NURBS curves, such as converted mesh boundaries, are split at their control
            // points in the same way.
            if (curve is NurbsCurve { Degree: 1 } nurbs)
            {
                List<Point3d> pts = nurbs.Points.Select(p => p.Location).ToList();
                Int32 n = pts.Count;
                Boolean closed = curve.IsClosed && n > 2;
                for (Int32 i = 0; i < n - 1; i++)
                    yield return new LineCurve(pts[i], pts[i + 1]);
                if (closed)
                {
                    if (pts[n - 1].DistanceTo(pts[0]) > tol)
                        yield return new LineCurve(pts[n - 1], pts[0]);
                }
                yield break;
            }

            // Any other curve is split by DuplicateSegments when that yields pieces; otherwise it
            // is returned whole for SimplifySeg to classify.
            Curve[] joined = curve.DuplicateSegments();
            if (joined is { Length: > 0 })
            {
                foreach (Curve sub in joined) yield return sub;
                yield break;
            }

            yield return curve;
        }

        private static Curve SimplifySeg(Curve c, Double tol)
        {
            // Order matters: exact lines and arcs pass through unchanged, single-span degree-1
            // curves become lines, and anything that fits an arc within tol becomes an arc before
            // the looser linearity test.
            if (c is LineCurve or ArcCurve) return c;

            if (c is NurbsCurve { Degree: 1 } nc && nc.SpanCount == 1)
                return new LineCurve(new Line(c.PointAtStart, c.PointAtEnd));

            if (c.TryGetArc(out Arc arc, tol))
                return new ArcCurve(arc);

            // The linearity tolerance is a thousand times the model tolerance with a floor: 0.001
            // gives 1.0, and 0 gives 0.0001.
            Double linTol = Math.Max(tol * 1000.0, 0.0001);
            if (c.IsLinear(linTol))
                return new LineCurve(new Line(c.PointAtStart, c.PointAtEnd));

            return c;
        }


        protected override void OnClosed(EventArgs e)
        {
            // The handlers are removed first, so the deletions and additions below do not re-enter
            // the rebuild logic.
            RhinoDoc.ReplaceRhinoObject -= OnGeometryReplaced;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoApp.Idle -= OnIdle;
            _noSelect?.Dispose();
            _conduit.Enabled = false;

            Boolean wasRecording = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            // Previews are removed without undo entries in both outcomes.
            try { DeleteDimensions(); }
            finally { _doc.UndoRecordingEnabled = wasRecording; }

            try
            {
                // On Mark, the annotations are rebuilt from the current geometry inside one named
                // undo record and then grouped.
                if (_kept)
                {
                    uint record = _doc.BeginUndoRecord("Angle Annotation");

                    _dimArcs.Clear();
                    _conduit.Lines.Clear();
                    ComputeArcsAndLines();
                    AddDimensionsCore();
                    GroupAnnotations();

                    _doc.EndUndoRecord(record);
                }
                else
                {
                    // On cancel, the tool layer is purged if nothing is left on it.
                    ZLayers.PurgeIfEmpty(_doc, DimStyleName);
                }
            }
            finally
            {
                // Redrawing and the base close run even if the rebuild throws.
                _doc.Views.Redraw();
                base.OnClosed(e);
            }
        }
    }
}
