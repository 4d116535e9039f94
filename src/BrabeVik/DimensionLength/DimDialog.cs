/*
 * Places one length text at the midpoint of each edge AngleDialog.ExtractEdges returns for the
 * picked objects, and keeps those texts current while the dialog is open. UpdateAnnotations
 * refreshes the named dim style, then deletes and re-adds all texts with undo recording off, so
 * tuning leaves no undo steps. Document add, replace and delete events only set _needsRefresh, and
 * the Idle handler then rebuilds once. On close the live texts are removed. After Mark they are
 * recreated inside one undo record; after Cancel, ZLayers.PurgeIfEmpty runs for the tool layer
 * name.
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
    /// Live-updating Eto dialog for <see cref="zDimLength"/>: one length text per curve,
    /// brep edge or mesh naked edge, kept in one group. Mark keeps them, Cancel removes them.
    /// </summary>
    internal class DimDialog : Form
    {
        static readonly (string Label, DimensionStyle.LengthDisplay Display, UnitSystem System)[] UnitItems = ZUnits.LengthUnitItems;

        readonly RhinoDoc _doc;
        readonly List<ObjRef> _objRefs;
        /// <summary>
        /// The predicate reads _annotationIds at call time, so later rebuilds change which ids
        /// match without recreating this object.
        /// </summary>
        ZNoSelect _noSelect;

        // Annotation tracking
        readonly List<Guid> _annotationIds = new List<Guid>();
        /// <summary>
        /// −1 means no group exists; each rebuild adds a new group, so this index changes every
        /// time.
        /// </summary>
        int _annotationGroupIndex = -1;
        /// <summary>
        /// Set only by Mark; OnClosed reads it to decide whether the texts are recreated as one
        /// undoable result.
        /// </summary>
        bool _kept;
        /// <summary>
        /// Set by document events and consumed by OnIdle, which turns a burst of edits into one
        /// rebuild.
        /// </summary>
        bool _needsRefresh;
        /// <summary>
        /// True during a rebuild, so the document events raised by deleting and adding the texts
        /// themselves are ignored.
        /// </summary>
        bool _updating;

        const string DimStyleName = "zDimLength";

        // Per preset: visual maximum and default value of the text size field.
        static readonly (double Cap, double Default)[] Presets =
        {
            (0.05, 0.02),   // Tiny Object
            (0.5, 0.2),     // Small Object
            (8.0, 4.0),     // Large Object
        };

        void ApplyPreset(int index)
        {
            // The index is clamped so that any stored or passed index maps to a valid preset row.
            var p = Presets[Math.Clamp(index, 0, Presets.Length - 1)];
            // A preset overwrites the text size with its default; the cap only moves the visual
            // maximum, while MaxValue stays 1e6.
            _stepTextSize.VisualMax = p.Cap; _stepTextSize.Value = p.Default;
        }

        // ── Persisted settings ────────────────────────
        const string KeyUnit = "zDimLength_unit";
        const string KeyDecimals = "zDimLength_decimals";
        const string KeyTextSize = "zDimLength_textSize";
        const string KeyPreset = "zDimLength_preset";

        void LoadSettings(bool defaultsOnly = false)
        {
            var s = ZSessionSettings.Instance;
            // Preset 2, Large Object, is the default, and stored indices are clamped to the valid
            // rows.
            _preset.SelectedIndex = defaultsOnly ? 2 : Math.Clamp(s.GetInteger(KeyPreset, 2), 0, Presets.Length - 1);
            // The preset is applied before the stored text size is read, so a saved size overrides
            // the preset default, while a reset keeps the default.
            ApplyPreset(_preset.SelectedIndex);
            _ddUnit.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyUnit, 0), 0, UnitItems.Length - 1);
            _stepDecimals.Value = defaultsOnly ? 1 : s.GetInteger(KeyDecimals, 1);
            if (!defaultsOnly) _stepTextSize.Value = s.GetDouble(KeyTextSize, _stepTextSize.Value);
        }

        void SaveSettings()
        {
            var s = ZSessionSettings.Instance;
            s.SetInteger(KeyPreset, _preset.SelectedIndex);
            s.SetInteger(KeyUnit, _ddUnit.SelectedIndex);
            s.SetInteger(KeyDecimals, (int)_stepDecimals.Value);
            s.SetDouble(KeyTextSize, _stepTextSize.Value);
        }

        /// <summary>Creates or refreshes the "zDimLength" dim style with the current text height.</summary>
        void UpdateLengthStyle()
        {
            // Built fresh on every call, so only the name, height and bold font set here differ
            // from a new style's defaults.
            var style = new DimensionStyle { Name = DimStyleName, TextHeight = _stepTextSize.Value };
            style.Font = new Rhino.DocObjects.Font(style.Font.FamilyName,
                Rhino.DocObjects.Font.FontWeight.Bold,
                Rhino.DocObjects.Font.FontStyle.Upright, false, false);
            // The style is added the first time and modified in place afterwards, so texts that
            // use it pick up the new height.
            int index = FindDimStyleIndex(DimStyleName);
            if (index < 0) _doc.DimStyles.Add(style, false);
            else _doc.DimStyles.Modify(style, index, quiet: true);
        }

        int FindDimStyleIndex(string name)
        {
            // This is a linear search on the exact name, returning −1 when the name is absent.
            for (int i = 0; i < _doc.DimStyles.Count; i++)
                if (_doc.DimStyles[i].Name == name) return i;
            return -1;
        }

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

        public DimDialog(IReadOnlyList<ObjRef> objRefs, RhinoDoc doc)
        {
            _doc = doc;
            _objRefs = objRefs.ToList();

            Title = "Length Annotation";
            ZDialog.MakeFixed(this);

            foreach (var (label, _, _) in UnitItems)
                _ddUnit.Items.Add(label);

            LoadSettings();
            InitUI();
            BindEvents();
            UpdateLengthStyle();
            _noSelect = new ZNoSelect(_doc, id => _annotationIds.Contains(id));

            // The first set of texts is built in the constructor, before the dialog is shown.
            UpdateAnnotations();
        }

        // ── UI ────────────────────────────────────────

        void InitUI()
        {
            Padding = new Padding(12);

            var textRows = ZDialog.VStack(6, HorizontalAlignment.Left, new Control[]
            {
                ZDialog.DropDownRow("Unit Format", _ddUnit, "Length unit"),
                ZDialog.NumberFieldRow("Text Size", _stepTextSize, "Dimension text height (model units)."),
                ZDialog.NumberFieldRow("Decimal Places", _stepDecimals, "Number of decimals in the length value."),
            });
            textRows.Padding = new Padding(10);

            // Leaves room for the row label and spacing: 264 − 90 − 8 − 20 = 146 px for each
            // field.
            int fieldWidth = _preset.Width - 90 - 8 - 20;
            _ddUnit.Width = fieldWidth;
            _stepTextSize.Width = fieldWidth;
            _stepDecimals.Width = fieldWidth;

            _preset.SetOptionTip(0, "Switch to size-field ranges/defaults\ntuned for tiny geometry.");
            _preset.SetOptionTip(1, "Switch to size-field ranges/defaults\ntuned for small geometry.");
            _preset.SetOptionTip(2, "Switch to size-field ranges/defaults\ntuned for large geometry.");

            var content = new DynamicLayout { Spacing = new Size(0, 8) };
            content.Add(_preset);
            content.Add(new GroupBox
            {
                Text = "TEXT",
                Content = new Panel { Content = textRows, Width = _preset.Width },
                ToolTip = "Length unit, text height, and decimal\nprecision of the annotations"
            });
            content.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnDone, _btnCancel }));

            Content = content;
        }

        void BindEvents()
        {
            void Refresh(object _, EventArgs __) => UpdateAnnotations();
            _ddUnit.SelectedIndexChanged += Refresh;
            _stepDecimals.ValueChanged += Refresh;
            _stepTextSize.ValueChanged += Refresh;
            // A preset change does not call UpdateAnnotations directly; it only resets the text
            // size field.
            _preset.SelectedIndexChanged += (_, _) => { ApplyPreset(_preset.SelectedIndex); };

            _btnDone.Click += (_, _) =>
            {
                // Has to be set before Close, because OnClosed reads it.
                _kept = true;
                SaveSettings();
                Close();
            };

            _btnCancel.Click += (_, _) => Close();

            _btnReset.Click += (_, _) =>
            {
                // Reset restores the defaults without saving them; nothing is persisted until
                // Mark.
                LoadSettings(defaultsOnly: true);
                UpdateAnnotations();
            };
            // These are static document events, so OnClosed has to remove them, or the closed
            // dialog would keep handling them.
            RhinoDoc.ReplaceRhinoObject += OnGeometryReplaced;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoApp.Idle += OnIdle;
        }

        void OnGeometryReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (_updating) return;
            // Events from other open documents are ignored.
            if (!ReferenceEquals(e.OldRhinoObject.Document, _doc)) return;
            // Only edits to an annotated object schedule a rebuild, and the rebuild itself waits
            // for Idle.
            if (_objRefs.Exists(r => r.ObjectId == e.OldRhinoObject.Id))
                _needsRefresh = true;
        }

        void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (_updating) return;
            if (!ReferenceEquals(e.TheObject.Document, _doc)) return;
            // The dialog's own texts and objects already listed are skipped, so only new objects
            // join the annotated set.
            if (_annotationIds.Contains(e.TheObject.Id)) return;
            if (_objRefs.Exists(r => r.ObjectId == e.TheObject.Id)) return;
            // Only curves, surfaces, breps and meshes are added; any other geometry, such as
            // points, is ignored.
            if (e.TheObject.Geometry is not (Curve or Surface or Brep or Mesh)) return;
            _objRefs.Add(new ObjRef(_doc, e.TheObject.Id));
            _needsRefresh = true;
        }

        void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (_updating) return;
            if (!ReferenceEquals(e.TheObject.Document, _doc)) return;
            // A deleted source stays in _objRefs; this only schedules a rebuild.
            if (_annotationIds.Contains(e.TheObject.Id)) return;
            if (_objRefs.Exists(r => r.ObjectId == e.TheObject.Id))
                _needsRefresh = true;
        }

        void OnIdle(object sender, EventArgs e)
        {
            // Clearing the flag first and holding _updating during the rebuild keeps the texts'
            // own add and delete events from scheduling another pass.
            if (!_needsRefresh || _updating) return;
            _needsRefresh = false;
            _updating = true;
            try { UpdateAnnotations(); }
            finally { _updating = false; }
        }

        // ── Annotation logic ──────────────────────────
        void UpdateAnnotations()
        {
            UpdateLengthStyle();

            // The previous value is restored rather than cleared, because OnIdle calls this with
            // _updating already set.
            bool prevUpdating = _updating;
            _updating = true;
            bool prevRecording = _doc.UndoRecordingEnabled;
            // With recording off, the temporary texts leave no undo steps, and the old recording
            // state comes back even if a rebuild throws.
            _doc.UndoRecordingEnabled = false;
            try
            {
                // Every rebuild replaces all texts and the group rather than editing them.
                DeleteAnnotations();
                AddAnnotationsCore();
            }
            finally
            {
                _doc.UndoRecordingEnabled = prevRecording;
                _updating = prevUpdating;
            }

            _doc.Views.Redraw();
        }

        void AddAnnotationsCore()
        {
            // A SelectedIndex of −1, meaning nothing is selected, falls back to the first unit
            // row.
            var (_, display, unit) = UnitItems[Math.Max(0, _ddUnit.SelectedIndex)];
            int decimals = (int)_stepDecimals.Value;
            double tol = _doc.ModelAbsoluteTolerance;

            int layerIndex = ZLayers.EnsureToolLayer(_doc, DimStyleName);
            // Each rebuild creates a new group, which DeleteAnnotations removes at the next
            // rebuild.
            _annotationGroupIndex = _doc.Groups.Add();
            var attr = new ObjectAttributes();
            attr.AddToGroup(_annotationGroupIndex);
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.ObjectColor = ZLayers.DefaultColor;
            attr.LayerIndex = layerIndex;

            int dimStyleIndex = FindDimStyleIndex(DimStyleName);
            // Falls back to the document's current style if the named style is missing.
            var style = dimStyleIndex >= 0 ? _doc.DimStyles[dimStyleIndex] : _doc.DimStyles.Current;

            // Texts lie in the view plane, along their edge and read left to right.
            var vp = _doc.Views.ActiveView?.ActiveViewport;
            // Without an active view, the world X and Y axes serve as the view plane.
            var camX = vp?.CameraX ?? Vector3d.XAxis;
            var camY = vp?.CameraY ?? Vector3d.YAxis;
            var normal = Vector3d.CrossProduct(camX, camY);

            foreach (var objRef in _objRefs)
            {
                var geo = _doc.Objects.FindId(objRef.ObjectId)?.Geometry;
                if (geo == null) continue;

                foreach (var edge in AngleDialog.ExtractEdges(geo))
                {
                    double length = edge.GetLength();
                    // Edges no longer than the model tolerance, or whose midpoint parameter cannot
                    // be found, get no text.
                    if (length <= tol || !edge.LengthParameter(length / 2, out double t)) continue;

                    var x = edge.TangentAt(t);
                    // Removes the tangent's component along the view normal, which projects it
                    // into the view plane.
                    x -= normal * (x * normal);
                    // An edge pointing straight at the camera projects to zero length, so it uses
                    // the camera X axis instead.
                    if (!x.Unitize()) x = camX;
                    // Flips the direction so text reads rightward on screen, or upward for an edge
                    // almost perpendicular to camX; for example, a tangent along −camX becomes
                    // +camX.
                    if (x * camX < -RhinoMath.SqrtEpsilon || (Math.Abs(x * camX) <= RhinoMath.SqrtEpsilon && x * camY < 0)) x = -x;
                    // The plane's Y axis is normal × x, so the text's up direction lies in the
                    // view plane, perpendicular to the edge.
                    var plane = new Plane(edge.PointAt(t), x, Vector3d.CrossProduct(normal, x));

                    string text = ZUnits.FormatLength(length, _doc, display, unit, decimals);
                    var textEntity = TextEntity.Create(text, plane, style, true, 0, 0);
                    // Bottom-centre justification centres the text on the midpoint, sitting on the
                    // plane's +Y side of the edge.
                    textEntity.Justification = TextJustification.Bottom | TextJustification.Center;

                    var id = _doc.Objects.AddText(textEntity, attr);
                    // Only ids that were actually added are tracked, so a failed AddText is never
                    // deleted later.
                    if (id != Guid.Empty) _annotationIds.Add(id);
                }
            }

            // An empty group is deleted at once, so groups do not pile up when no edge qualifies.
            if (_annotationIds.Count == 0)
            {
                _doc.Groups.Delete(_annotationGroupIndex);
                _annotationGroupIndex = -1;
            }
        }

        void DeleteAnnotations()
        {
            // The group and its member objects are removed separately: first the group, then each
            // text by id.
            if (_annotationGroupIndex >= 0)
            {
                _doc.Groups.Delete(_annotationGroupIndex);
                _annotationGroupIndex = -1;
            }

            foreach (var id in _annotationIds)
                _doc.Objects.Delete(id, quiet: true);
            _annotationIds.Clear();
        }

        // ── Lifecycle ─────────────────────────────────
        protected override void OnClosed(EventArgs e)
        {
            // The handlers come off first, so the deletions and additions below cannot schedule
            // more rebuilds.
            RhinoDoc.ReplaceRhinoObject -= OnGeometryReplaced;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoApp.Idle -= OnIdle;
            _noSelect?.Dispose();

            bool prevRecording = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            // The live texts are removed without undo recording, after both Mark and Cancel.
            try { DeleteAnnotations(); }
            finally { _doc.UndoRecordingEnabled = prevRecording; }

            try
            {
                if (_kept)
                {
                    // After Mark, the texts are rebuilt with the last settings inside one undo
                    // record, so a single Undo removes them all.
                    uint record = _doc.BeginUndoRecord("Length Annotation");
                    AddAnnotationsCore();
                    _doc.EndUndoRecord(record);
                }
                else
                {
                    ZLayers.PurgeIfEmpty(_doc, DimStyleName);
                }
            }
            finally
            {
                // The redraw and base.OnClosed run even if recreating the texts throws.
                _doc.Views.Redraw();
                base.OnClosed(e);
            }
        }
    }
}
