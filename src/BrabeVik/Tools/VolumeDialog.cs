/*
 * Shows a modeless volume-annotation dialog that keeps one text object per selected solid in the
 * document, each showing that solid's volume, and rebuilds them whenever a setting or a tracked
 * object changes. Every rebuild deletes the previous annotations and adds new ones with undo
 * recording switched off, so previews leave no undo steps. Document events only raise a flag, and
 * the rebuild itself runs on the next idle. A shared _updating flag keeps the dialog from reacting
 * to its own edits. On close, Mark re-adds the annotations inside one undo record and saves the
 * settings, while any other close removes them and purges the tool layer if it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Live-updating Eto dialog for <see cref="zDimVolume"/>.
    /// Creates PermanentAnnotation text objects (can be left in the document)
    /// and reverts everything if the dialog is cancelled.
    /// </summary>
    internal class VolumeDialog : Form
    {
        /// <summary>
        /// Each entry pairs the label shown in the unit drop-down with the unit system the volume
        /// is converted to; the drop-down index maps straight into this array.
        /// </summary>
        static readonly (string Label, UnitSystem System)[] UnitItems = ZUnits.VolumeUnitItems;

        readonly RhinoDoc _doc;
        /// <summary>
        /// Copied into a list the dialog owns, so OnObjectAdded can append solids created while the
        /// dialog is open.
        /// </summary>
        readonly List<ObjRef> _objRefs;
        /// <summary>
        /// Built with a predicate over the live _annotationIds list, so ids added after
        /// construction are matched too.
        /// </summary>
        ZNoSelect _noSelect;

        // Annotation tracking
        readonly List<Guid> _annotationIds = new List<Guid>();
        /// <summary>
        /// Document group holding the current annotations; -1 when there is no such group.
        /// </summary>
        int _annotationGroupIndex = -1;
        /// <summary>
        /// Set only by the Mark button; OnClosed uses it to decide whether annotations are re-added
        /// or discarded.
        /// </summary>
        bool _kept;
        /// <summary>
        /// Raised by document events and consumed by OnIdle, so several events in a row cause a
        /// single rebuild.
        /// </summary>
        bool _needsRefresh;
        /// <summary>
        /// True while the dialog itself deletes or adds objects, so the document event handlers
        /// ignore those changes.
        /// </summary>
        bool _updating;

        // Custom solid-volume dim style (deterministic name)
        const string DimStyleName = "zDimVolume";
        /// <summary>
        /// Guid.Empty means the style could not be created, which turns UpdateVolumeStyle into a
        /// no-op.
        /// </summary>
        Guid _styleGuid = Guid.Empty;

        // Size presets: each entry is an ordered list of fields, each with an initial
        // distance-visual cap (display only) and a default value.
        static readonly (double Cap, double Default)[][] Presets = new (double, double)[][]
        {
            new[] { (0.05, 0.02) },                                            // Tiny Object
            new[] { (0.5, 0.2) },                                              // Small Object
            new[] { (8.0, 4.0) },                                              // Large Object
        };

        void ApplyPreset(int index)
        {
            // Out-of-range indices are clamped, so a stored 5 becomes 2 and yields cap 8.0 and
            // value 4.0. Only the first field entry is read, and it sets the text-size field's
            // visual cap and value.
            var p = Presets[Math.Clamp(index, 0, Presets.Length - 1)];
            _stepTextSize.VisualMax = p[0].Cap; _stepTextSize.Value = p[0].Default;
        }

        // ── Persisted settings ────────────────────────
        const string KeyUnit = "zDimVolume_unit";
        const string KeyDecimals = "zDimVolume_decimals";
        const string KeyTextSize = "zDimVolume_textSize";
        const string KeyPreset = "zDimVolume_preset";

        /// <summary>
        /// With defaultsOnly, the preset, unit and decimals return to 2, 0 and 1, and the text size
        /// keeps the preset default. Otherwise stored values are read, with the preset and unit
        /// indices clamped to their arrays.
        /// </summary>
        void LoadSettings(bool defaultsOnly = false)
        {
            var s = ZSessionSettings.Instance;
            _preset.SelectedIndex = defaultsOnly ? 2 : Math.Clamp(s.GetInteger(KeyPreset, 2), 0, Presets.Length - 1);
            // The preset is applied first, so its default text size serves as the fallback when no
            // text size has been stored.
            ApplyPreset(_preset.SelectedIndex);
            _ddUnit.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyUnit, 0), 0, UnitItems.Length - 1);
            _stepDecimals.Value = defaultsOnly ? 1 : s.GetInteger(KeyDecimals, 1);
            // A stored text size overrides the preset default that was just applied.
            if (!defaultsOnly) _stepTextSize.Value = s.GetDouble(KeyTextSize, _stepTextSize.Value);
        }

        void SaveSettings()
        {
            // Called only from the Mark button, so a cancelled session leaves the stored values
            // unchanged.
            var s = ZSessionSettings.Instance;
            s.SetInteger(KeyPreset, _preset.SelectedIndex);
            s.SetInteger(KeyUnit, _ddUnit.SelectedIndex);
            s.SetInteger(KeyDecimals, (int)_stepDecimals.Value);
            s.SetDouble(KeyTextSize, _stepTextSize.Value);
        }

        /// <summary>
        /// Get or create the "zDimVolume" dim style with the current text height.
        /// </summary>
        Guid GetOrCreateVolumeStyle()
        {
            // The style is rebuilt from the current text size in both branches.
            int index = FindDimStyleIndex(DimStyleName);
            var style = BuildVolumeStyle();
            if (index < 0)
            {
                index = _doc.DimStyles.Add(style, false);
                // A failed Add returns a negative index, which is reported as Guid.Empty.
                return index < 0 ? Guid.Empty : _doc.DimStyles[index].Id;
            }

            // An existing style of that name is overwritten in place instead of a duplicate being
            // added.
            _doc.DimStyles.Modify(style, index, quiet: true);
            return _doc.DimStyles[index].Id;
        }

        void UpdateVolumeStyle()
        {
            if (_styleGuid == Guid.Empty) return;
            // The index is looked up by name on each call rather than cached.
            int index = FindDimStyleIndex(DimStyleName);
            if (index >= 0) _doc.DimStyles.Modify(BuildVolumeStyle(), index, quiet: true);
        }

        DimensionStyle BuildVolumeStyle()
        {
            // Starts from a fresh style, so everything except name, text height and font keeps the
            // defaults of a new DimensionStyle.
            var style = new DimensionStyle();
            style.Name = DimStyleName;
            style.TextHeight = _stepTextSize.Value;
            // Text style: bold, upright, keeping the default font family.
            style.Font = new Rhino.DocObjects.Font(style.Font.FamilyName,
                Rhino.DocObjects.Font.FontWeight.Bold,
                Rhino.DocObjects.Font.FontStyle.Upright, false, false);
            return style;
        }

        /// <summary>
        /// A linear scan that returns the first style whose name matches exactly, or -1 when none
        /// does.
        /// </summary>
        int FindDimStyleIndex(string name)
        {
            for (int i = 0; i < _doc.DimStyles.Count; i++)
                if (_doc.DimStyles[i].Name == name) return i;
            return -1;
        }

        readonly ZStatusHud _hud = new ZStatusHud("Volume Annotation", false);

        // Controls
        readonly DropDown _ddUnit = new DropDown { Height = 18 };
        readonly ZNumberField _stepDecimals = new ZNumberField
        {
            Value = 1, MinValue = 0, MaxValue = 6, VisualMax = 6, Increment = 1, DecimalPlaces = 0,
            Width = 150
        };
        readonly ZNumberField _stepTextSize = new ZNumberField
        {
            MinValue = 0.01, MaxValue = 1e6, DecimalPlaces = 2, Increment = 0.01, Width = 150
        };
        readonly ZSegment _preset = new ZSegment(new[] { "Tiny Object", "Small Object", "Large Object" }) { SelectedIndex = 2, Width = 264 };
        readonly Button _btnDone = ZDialog.Btn("Mark");
        readonly Button _btnCancel = ZDialog.Btn("Cancel");
        readonly Button _btnReset = ZDialog.Btn("Reset");

        public VolumeDialog(IReadOnlyList<ObjRef> objRefs, RhinoDoc doc)
        {
            _doc = doc;
            _objRefs = objRefs.ToList();

            Title = "Volume Annotation";
            ZDialog.MakeFixed(this);

            foreach (var (label, _) in UnitItems)
                _ddUnit.Items.Add(label);

            // Settings are loaded before BindEvents, so filling the controls here triggers no
            // rebuild; the first rebuild is the explicit call at the end of the constructor.
            LoadSettings();
            InitUI();
            BindEvents();
            // The style must exist before the first UpdateAnnotations so the new text can use it.
            _styleGuid = GetOrCreateVolumeStyle();
            _noSelect = new ZNoSelect(_doc, id => _annotationIds.Contains(id));



            UpdateAnnotations();
        }

        // ── UI ────────────────────────────────────────

        void InitUI()
        {
            Padding = new Padding(12);

            var textRows = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[]
            {
                ZDialog.DropDownRow("Unit Format", _ddUnit, "Volume unit"),
                ZDialog.NumberFieldRow("Text Size", _stepTextSize, "Dimension text height (model units)."),
                ZDialog.NumberFieldRow("Decimal Places", _stepDecimals, "Number of decimals in the volume value."),
            });
            textRows.Padding = new Padding(10);

            // 264 - 90 - 8 - 20 = 146, so the three fields share a width of 146 instead of the 150
            // set in their initializers.
            int fieldWidth = _preset.Width - 90 - 8 - 20;
            _ddUnit.Width = fieldWidth;
            _stepTextSize.Width = fieldWidth;
            _stepDecimals.Width = fieldWidth;

            _preset.SetOptionTip(0, "Switch to size-field ranges/defaults\ntuned for tiny geometry.");
            _preset.SetOptionTip(1, "Switch to size-field ranges/defaults\ntuned for small geometry.");
            _preset.SetOptionTip(2, "Switch to size-field ranges/defaults\ntuned for large geometry.");

            // Body: presets, the text group box, then the buttons
            var content = new DynamicLayout { Spacing = new Size(0, 8) };
            content.Add(_preset);
            var grpText = new GroupBox
            {
                Text = "TEXT",
                Content = new Panel { Content = textRows, Width = _preset.Width },
                ToolTip = "Volume unit, text height, and decimal\nprecision of the annotations"
            };
            content.Add(grpText);
            content.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnDone, _btnCancel }));

            Content = content;
        }

        void BindEvents()
        {
            // Changes to unit, decimals or text size rebuild the annotations at once, without
            // waiting for idle.
            void Refresh(object _, EventArgs __) => UpdateAnnotations();
            _ddUnit.SelectedIndexChanged += Refresh;
            _stepDecimals.ValueChanged += Refresh;
            _stepTextSize.ValueChanged += Refresh;
            // Changing the preset only rewrites the text-size field's cap and value; it makes no
            // direct rebuild call.
            _preset.SelectedIndexChanged += (_, _) => { ApplyPreset(_preset.SelectedIndex); };

            // Mark only sets the flag and saves settings; the annotations are re-created under an
            // undo record in OnClosed.
            _btnDone.Click += (_, _) =>
            {
                _kept = true;
                SaveSettings();
                Close();
            };

            // Cancel leaves _kept false, so OnClosed removes the annotations.
            _btnCancel.Click += (_, _) => Close();

            _btnReset.Click += (_, _) =>
            {
                // Reset applies the defaults, then updates the style before rebuilding so the new
                // text height is used.
                LoadSettings(defaultsOnly: true);
                UpdateVolumeStyle();
                UpdateAnnotations();
            };
            // These handlers are removed in OnClosed; they only set _needsRefresh, and OnIdle
            // performs the rebuild.
            RhinoDoc.ReplaceRhinoObject += OnGeometryReplaced;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            Rhino.RhinoApp.Idle += OnIdle;
        }

        void OnGeometryReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Changes made by the dialog's own rebuild are ignored.
            if (_updating) return;
            // Events from other open documents are ignored.
            if (!ReferenceEquals(e.OldRhinoObject.Document, _doc)) return;
            if (_objRefs.Exists(r => r.ObjectId == e.OldRhinoObject.Id))
                _needsRefresh = true;
        }

        void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (_updating) return;
            if (!ReferenceEquals(e.TheObject.Document, _doc)) return;
            // The dialog's own text objects are never tracked, and an id that is already tracked
            // is not added a second time.
            if (_annotationIds.Contains(e.TheObject.Id)) return;
            if (_objRefs.Exists(r => r.ObjectId == e.TheObject.Id)) return;
            // Applies the same closed-solid test the command uses at selection, so a qualifying
            // solid added while the dialog is open gets its own annotation.
            if (!zDimVolume.QualifiesForVolume(e.TheObject.Geometry)) return;
            _objRefs.Add(new ObjRef(_doc, e.TheObject.Id));
            _needsRefresh = true;
        }

        void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (_updating) return;
            if (!ReferenceEquals(e.TheObject.Document, _doc)) return;
            // Deleting one of the annotations by hand does not trigger a rebuild.
            if (_annotationIds.Contains(e.TheObject.Id)) return;
            // The reference stays in _objRefs; the rebuild looks it up again through FindId and
            // skips it only if no geometry comes back.
            if (_objRefs.Exists(r => r.ObjectId == e.TheObject.Id))
                _needsRefresh = true;
        }

        void OnIdle(object sender, EventArgs e)
        {
            // Does nothing unless an event asked for a refresh, and never while a rebuild is
            // already running.
            if (!_needsRefresh || _updating) return;
            // Cleared before rebuilding; events raised by the rebuild itself are ignored through
            // _updating.
            _needsRefresh = false;
            _updating = true;
            try { UpdateAnnotations(); }
            finally { _updating = false; }
        }

        // ── Annotation logic ──────────────────────────
        void UpdateAnnotations()
        {
            // A selected index of -1 falls back to the first unit.
            var targetUnit = UnitItems[Math.Max(0, _ddUnit.SelectedIndex)].System;
            int decimals = (int)_stepDecimals.Value;
            var docUnit = _doc.ModelUnitSystem;
            // Updated before the annotations are re-created so the new text uses the current
            // height.
            UpdateVolumeStyle();

            // Previous values are restored rather than reset, so a call from OnIdle, which has
            // already set _updating, leaves it true until OnIdle clears it.
            bool prevUpdating = _updating;
            _updating = true;
            bool prevRecording = _doc.UndoRecordingEnabled;
            // With undo recording off, the delete-and-add cycle of each preview leaves nothing in
            // the undo history.
            _doc.UndoRecordingEnabled = false;
            double totalVolume;
            try
            {
                DeleteAnnotations();
                totalVolume = AddAnnotationsCore();
            }
            finally
            {
                _doc.UndoRecordingEnabled = prevRecording;
                _updating = prevUpdating;
            }

            // The total is summed in model units and converted with the same unit and decimals as
            // the labels; with no measurable solid it shows 0.
            _hud.Set(new[] { "Total volume", ZUnits.FormatVolume(totalVolume, docUnit, targetUnit, decimals) });
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Adds one text object per tracked solid with a positive volume, all in a new group on the
        /// tool layer, and returns the summed volume in model units. Callers must delete the
        /// previous annotations first, because new ids are appended to _annotationIds here.
        /// </summary>
        double AddAnnotationsCore()
        {
            var targetUnit = UnitItems[Math.Max(0, _ddUnit.SelectedIndex)].System;
            int decimals = (int)_stepDecimals.Value;
            var docUnit = _doc.ModelUnitSystem;
            double totalVolume = 0;

            // The layer is named after the style, and the helper creates it when it is missing.
            int layerIndex = ZLayers.EnsureToolLayer(_doc, DimStyleName);
            // A new group is created on each call; DeleteAnnotations removes the previous one.
            _annotationGroupIndex = _doc.Groups.Add();
            var attr = new ObjectAttributes();
            attr.AddToGroup(_annotationGroupIndex);
            // The text color comes from these attributes, not from the layer.
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.ObjectColor = ZLayers.DefaultColor;
            attr.LayerIndex = layerIndex;

            foreach (var objRef in _objRefs)
            {
                var rhObj = _doc.Objects.FindId(objRef.ObjectId);
                var geo = rhObj?.Geometry;
                if (geo == null) continue;

                // Objects whose volume can't be computed or is not positive add nothing to the
                // total and get no label.
                if (!TryComputeVolume(geo, out double volume, out var centroid)) continue;
                totalVolume += volume;

                string text = ZUnits.FormatVolume(volume, docUnit, targetUnit, decimals);
                int dimStyleIndex = FindDimStyleIndex(DimStyleName);
                // Falls back to the document's current style if the named style is missing.
                var style = dimStyleIndex >= 0 ? _doc.DimStyles[dimStyleIndex] : _doc.DimStyles.Current;

                // Text centered on the top face of the minimum-volume box,
                // lying in that box's XY plane.
                var bbPlane = ZMinAreaBox.ComputeMinVolumePlane(geo, centroid);
                // The box is measured in the plane's own coordinates, and its XY centre at the top
                // Z gives the label point; for example, X from -2 to 4, Y from 0 to 6 and a top Z
                // of 3 give plane coordinates (1, 3, 3).
                var localBBox = geo.GetBoundingBox(bbPlane);
                var bboxCenter = bbPlane.PointAt(
                    (localBBox.Min.X + localBBox.Max.X) / 2.0,
                    (localBBox.Min.Y + localBBox.Max.Y) / 2.0,
                    localBBox.Max.Z);
                // Lift above the box top by one absolute tolerance so the text
                // sits clear of the top plane regardless of model scale
                var textOrigin = bboxCenter + bbPlane.ZAxis * _doc.ModelAbsoluteTolerance;
                var textPlane = new Plane(textOrigin, bbPlane.XAxis, bbPlane.YAxis);
                var textEntity = TextEntity.Create(text, textPlane, style, true, 0, 0);
                // Middle-centre justification centres the text on that point.
                textEntity.Justification = TextJustification.Middle | TextJustification.Center;

                // PermanentAnnotation — non-destructive text object
                var id = _doc.Objects.AddText(textEntity, attr);
                // A failed add returns Guid.Empty and is not tracked.
                if (id != Guid.Empty) _annotationIds.Add(id);
            }

            // When no text was added, the empty group is deleted so empty groups don't pile up
            // over rebuilds.
            if (_annotationIds.Count == 0)
            {
                _doc.Groups.Delete(_annotationGroupIndex);
                _annotationGroupIndex = -1;
            }

            return totalVolume;
        }

        void DeleteAnnotations()
        {
            // The group is deleted first, then its objects by id, and the list is cleared so the
            // next rebuild starts empty.
            if (_annotationGroupIndex >= 0)
            {
                _doc.Groups.Delete(_annotationGroupIndex);
                _annotationGroupIndex = -1;
            }

            foreach (var id in _annotationIds)
                _doc.Objects.Delete(id, quiet: true);
            _annotationIds.Clear();
        }

        /// <summary>
        /// Breps and meshes are measured directly, and extrusions after conversion to a Brep; any
        /// other geometry gives no result.
        /// </summary>
        static bool TryComputeVolume(GeometryBase geo, out double volume, out Point3d centroid)
        {
            volume = 0;
            centroid = Point3d.Origin;

            VolumeMassProperties mp = geo switch
            {
                Brep b => VolumeMassProperties.Compute(b),
                Mesh m => VolumeMassProperties.Compute(m),
                Extrusion e => VolumeMassProperties.Compute(e.ToBrep()),
                _ => null
            };

            // A missing result or a volume of zero or below returns false, with volume 0 and the
            // centroid at the origin.
            if (mp == null || mp.Volume <= 0) return false;
            volume = mp.Volume;
            centroid = mp.Centroid;
            return true;
        }

        // ── Lifecycle ─────────────────────────────────
        protected override void OnClosed(EventArgs e)
        {
            // Handlers are detached first so the deletions and additions below don't request a
            // refresh on a closed dialog.
            RhinoDoc.ReplaceRhinoObject -= OnGeometryReplaced;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoApp.Idle -= OnIdle;
            _noSelect?.Dispose();
            _hud.Dispose();

            // The preview annotations are removed with undo off, so they leave no undo step.
            bool prevRecording = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            try { DeleteAnnotations(); }
            finally { _doc.UndoRecordingEnabled = prevRecording; }

            try
            {
                // When kept, the annotations are rebuilt from the final settings inside one undo
                // record, so a single Undo removes all of them.
                if (_kept)
                {
                    uint record = _doc.BeginUndoRecord("Volume Annotation");
                    AddAnnotationsCore();
                    _doc.EndUndoRecord(record);
                }
                else
                {
                    // When discarded, the tool layer is purged if nothing remains on it.
                    ZLayers.PurgeIfEmpty(_doc, DimStyleName);
                }
            }
            finally
            {
                // The redraw and the base close run even if the branch above throws.
                _doc.Views.Redraw();
                base.OnClosed(e);
            }
        }
    }
}
