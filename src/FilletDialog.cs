/*
 * Builds a modeless Rhino dialog that finds circular arcs in the selected curves, polycurves and
 * Brep edges, and labels each one with its radius as "r=…". Detection fills a list of
 * FilletArcInfo records. Each record gets a preview text object, added with undo recording off,
 * while a display conduit draws the guides and leaders. Edits to fields, replaced source objects
 * and newly added objects update the records and their labels. On close the preview labels are
 * removed. Only after "Mark" are the final labels, circles, center crosses and leaders added
 * inside one undo record and grouped by kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Display;

namespace BrabeVik
{
    /// <summary>
    /// Owns the annotation session from construction to close. It subscribes to static document and
    /// idle events that OnClosed must remove again.
    /// </summary>
    internal class FilletDialog : Form
    {
        /// <summary>
        /// One row per preset, in the same order as the segment labels (Tiny, Small, Large). The
        /// three entries in each row are for text size, label offset and leader size. Max is the
        /// field's visual maximum and Step is the value the field is set to.
        /// </summary>
        static readonly (double Max, double Step)[][] Presets =
        {
            new[] { (Max:   0.05, Step:  0.02), (Max:   0.1, Step:  0.03), (Max:   0.05, Step:  0.02) },  // Tiny
            new[] { (Max:   0.5, Step:  0.2), (Max:    1.0, Step:  0.3), (Max:    0.3, Step: 0.15) },  // Small
            new[] { (Max:   4.0, Step:  2.0), (Max:    6.0, Step:  3.0), (Max:    4.0, Step:  2.0) },  // Large
        };

        /// <summary>
        /// The list position of each entry is the drop-down index. SelectedIndex values, both
        /// stored and live, are used to index this array, so the drop-down items must be added in
        /// exactly this order.
        /// </summary>
        static readonly (string Label, Rhino.DocObjects.DimensionStyle.ArrowType Type)[] ArrowItems =
        {
            ("None",  Rhino.DocObjects.DimensionStyle.ArrowType.None),
            ("Arrow", Rhino.DocObjects.DimensionStyle.ArrowType.SolidTriangle),
            ("Tick",  Rhino.DocObjects.DimensionStyle.ArrowType.Tick),
            ("Dot",   Rhino.DocObjects.DimensionStyle.ArrowType.Dot),
        };

        /// <summary>
        /// Resets the three size fields to the preset's visual maximum and starting value, and
        /// overwrites any value the user typed.
        /// </summary>
        void ApplyPreset(int index)
        {
            // Clamping keeps a stale or out-of-range index on a valid row. For example, 7 becomes
            // 2 (Large) and -1 becomes 0 (Tiny).
            var p = Presets[Math.Clamp(index, 0, Presets.Length - 1)];
            _stepTextSize   .VisualMax = p[0].Max; _stepTextSize   .Value = p[0].Step;
            _stepOffset     .VisualMax = p[1].Max; _stepOffset     .Value = p[1].Step;
            _stepLeaderSize .VisualMax = p[2].Max; _stepLeaderSize .Value = p[2].Step;
        }

        // ── Fields ────────────────────────────────────────────────────────
        readonly RhinoDoc                  _doc;
        /// <summary>
        /// The caller's selection. OnObjectAdded appends to it, so Redetect also rescans objects
        /// that were added during the session.
        /// </summary>
        readonly List<ObjRef>              _originalRefs;
        /// <summary>
        /// One entry per detected arc. It is shared by reference with the conduit, so changes to it
        /// show up in the preview without assigning it again.
        /// </summary>
        readonly List<FilletArcInfo>       _arcs           = new();
        readonly List<Guid>                _sourceIds      = new();       // for selection reporting on close

        /// <summary>
        /// Keys are always IDs from _sourceIds. Values are the newest ID after one or more
        /// replacements, so a chain A→B→C is stored as A→C.
        /// </summary>
        readonly Dictionary<Guid, Guid>    _replacements    = new();   // original ID → current ID (handles geometry replacements)

        // UI controls
        readonly DropDown     _ddUnit        = new() { Height = 18 };
        /// <summary>
        /// Text height in model units. ApplyPreset sets its value and visual maximum.
        /// </summary>
        readonly ZNumberField _stepTextSize  = new() { MinValue = 0.01, MaxValue = 1_000_000, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        /// <summary>
        /// Whole numbers only, from 0 to 6. The value is cast to int when the radius is formatted.
        /// </summary>
        readonly ZNumberField _stepDecimals  = new() { Value = 1, MinValue = 0, MaxValue = 6, VisualMax = 6, DecimalPlaces = 0, Increment = 1, Width = 150 };
        readonly ZNumberField _stepOffset    = new() { MinValue = 0.01, MaxValue = 1_000_000, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        readonly ZCheckBox    _chkCircles    = new() { Text = "Show Circle & Center Cross", Checked = true };
        readonly DropDown     _ddLeaderArrow = new() { Height = 18 };
        readonly ZNumberField _stepLeaderSize = new() { MinValue = 0.01, MaxValue = 1_000_000, DecimalPlaces = 2, Increment = 0.01, Width = 150 };
        /// <summary>
        /// Choosing a segment applies the matching Presets row to the size fields.
        /// </summary>
        readonly ZSegment     _preset = new(new[] { "Tiny Object", "Small Object", "Large Object" })
        {
            // Index 2 (Large) is the fallback preset, both here and in LoadSettings.
            SelectedIndex = 2,
            Width = 264,
        };
        /// <summary>
        /// Closes with _kept set, so OnClosed places the final annotation.
        /// </summary>
        readonly Button _btnDone   = ZDialog.Btn("Mark");
        readonly Button _btnCancel = ZDialog.Btn("Cancel");
        readonly Button _btnReset  = ZDialog.Btn("Reset");

        // Preview
        readonly FilletHighlightConduit _conduit = new();
        /// <summary>
        /// Created at the end of the constructor, after the first labels exist. OnClosed disposes
        /// it if it is not null.
        /// </summary>
        ZNoSelect _noSelect;
        /// <summary>
        /// Set by the replace handler and read on idle, so the geometry is read again only after
        /// the replace has finished.
        /// </summary>
        bool _needsRefresh;
        /// <summary>
        /// Makes sure the warning about changed topology appears no more than once per dialog.
        /// </summary>
        bool _topologyWarningShown;
        /// <summary>
        /// True only after ClickDone. OnClosed uses it to choose between placing the annotation and
        /// purging the layer.
        /// </summary>
        bool _kept;

        // Session-setting keys
        const string KeyTextSize    = "zDimRadius_textSize";
        /// <summary>
        /// Session-setting keys. SaveSettings writes them only on Mark, so the values last until
        /// the session ends and a cancelled session changes nothing.
        /// </summary>
        const string KeyDecimals    = "zDimRadius_decimals";
        const string KeyOffset      = "zDimRadius_labelOffset";
        const string KeyGuides      = "zDimRadius_guides";
        const string KeyLeaderArrow = "zDimRadius_leaderArrow";
        const string KeyLeaderSize  = "zDimRadius_leaderSize";
        const string KeyPreset      = "zDimRadius_preset";
        const string KeyUnit        = "zDimRadius_unit";
        /// <summary>
        /// Name of the dimension style that is created or updated, and of the tool layer passed to
        /// ZLayers.
        /// </summary>
        const string DimStyleName   = "zDimRadius";

        // ── Constructor ───────────────────────────────────────────────────
        public FilletDialog(List<ObjRef> objRefs, RhinoDoc doc)
        {
            // The selection list is kept by reference, not copied, so later additions land in the
            // caller's list.
            _doc          = doc;
            _originalRefs = objRefs;

            Title = "Radius Annotation";
            ZDialog.MakeFixed(this);

            // The drop-downs are filled before LoadSettings so that setting SelectedIndex has
            // items to point at.
            foreach (var a in ArrowItems)
                _ddLeaderArrow.Items.Add(a.Label);

            foreach (var u in ZUnits.LengthUnitItems)
                _ddUnit.Items.Add(u.Label);

            // Settings load before the events are bound, so loading the values starts no label
            // refresh.
            LoadSettings();
            // The style must exist before DetectArcs, because detection places labels right away
            // and BuildTextEntity looks the style up by name.
            EnsureDimStyle();
            DetectArcs();
            // A Brep with several arc edges or a polycurve with several arc segments gives one
            // source ID, not one per arc.
            _sourceIds.AddRange(_arcs.Select(a => a.SourceId).Distinct());

            InitUI();
            BindGlobalEvents();
            // Rebuilds every label using the widths and values set up just above.
            RefreshAllLabels();

            _conduit.Arcs            = _arcs;
            _conduit.ShowGuides      = _chkCircles.Checked ?? true;
            // The stored arrow index was clamped to 0–3 in LoadSettings, so this lookup stays in
            // range.
            _conduit.LeaderArrowType = ArrowItems[_ddLeaderArrow.SelectedIndex].Type;
            _conduit.LeaderArrowSize = _stepLeaderSize.Value;
            _conduit.Enabled         = true;
            // The predicate matches any current preview label ID, and it checks the live _arcs
            // list each time it is called.
            _noSelect = new ZNoSelect(_doc, id => _arcs.Any(a => a.LabelId == id));
            _doc.Views.Redraw();
        }

        // ── Re-detection ────────────────────────────────────────────────────
        void Redetect()
        {
            // Suppress history so this internal teardown+rebuild isn't undo-visible.
            bool urr = _doc.UndoRecordingEnabled;
            // The old setting is restored in finally, so the document's undo state comes back even
            // if a delete throws.
            _doc.UndoRecordingEnabled = false;
            try
            {
                foreach (var a in _arcs)
                    if (a.LabelId != Guid.Empty)
                        _doc.Objects.Delete(a.LabelId, true);
            }
            finally { _doc.UndoRecordingEnabled = urr; }
            // The lists are emptied only after the labels are gone. Otherwise the old labels would
            // stay as orphans in the document.
            _arcs.Clear();
            _sourceIds.Clear();
            // Rescans the same references, which includes objects that OnObjectAdded appended to
            // _originalRefs.
            DetectArcs();
            _sourceIds.AddRange(_arcs.Select(a => a.SourceId).Distinct());
            RefreshAllLabels();
        }

        // ── Arc detection ────────────────────────────────────────────────
        void DetectArcs()
        {
            // All arc tests use the document's absolute tolerance. For example, a tolerance of
            // 0.001 accepts a NURBS curve as an arc if it deviates from one by up to that amount.
            double tol = _doc.ModelAbsoluteTolerance;
            foreach (var objRef in _originalRefs)
                DetectArcsForRef(objRef, tol);
        }

        /// <summary>
        /// Adds zero or more arcs for one reference. SegIndex is -1 for a whole curve, the
        /// flattened segment number for a polycurve, or the edge index for a Brep edge.
        /// </summary>
        void DetectArcsForRef(ObjRef objRef, double tol)
        {
            // Brep edge sub-object selected directly.
            var edge = objRef.Edge();
            // When an edge sub-object was picked, only that edge is examined, not the rest of its
            // Brep.
            if (edge != null)
            {
                DetectBrepEdge(objRef.ObjectId, edge, tol);
                return;
            }

            var id = objRef.ObjectId;
            // Returns null for a deleted ID. The null-conditional operators below then end the
            // method with nothing added.
            var obj = _doc.Objects.Find(id);

            // Brep (regular whole-object selection): walk all edges.
            if (obj?.Geometry is Brep brep)
            {
                foreach (var e in brep.Edges)
                    DetectBrepEdge(id, e, tol);
                return;
            }

            // Curve geometry
            var curve = obj?.Geometry as Curve;
            if (curve == null) return;

            // A curve that is a single arc as a whole is recorded once with SegIndex -1, and its
            // segments are not examined.
            if (Simplify(curve, tol) is ArcCurve arc0)
            {
                var info0 = new FilletArcInfo { SourceId = id, SegIndex = -1, Arc = arc0.Arc };
                info0.LabelId = PlaceLabelSuppressed(info0);
                _arcs.Add(info0);
                return;
            }

            if (curve is PolyCurve poly)
            {
                // The copy is flattened so that segment indices count leaf segments.
                // RefreshArcsFromDoc repeats the same flattening so the indices match.
                var flat = poly.DuplicatePolyCurve();
                flat.RemoveNesting();
                for (int i = 0; i < flat.SegmentCount; i++)
                {
                    // Line and free-form segments are skipped but still use up an index. In a
                    // line-arc-line polycurve, the arc is stored with SegIndex 1.
                    if (Simplify(flat.SegmentCurve(i), tol) is not ArcCurve arc) continue;
                    var info = new FilletArcInfo { SourceId = id, SegIndex = i, Arc = arc.Arc };
                    info.LabelId = PlaceLabelSuppressed(info);
                    _arcs.Add(info);
                }
            }
        }

        /// <summary>
        /// Records a Brep edge if its curve is an arc within tolerance. The edge index is stored as
        /// SegIndex so the same edge can be found again after the Brep is replaced.
        /// </summary>
        void DetectBrepEdge(Guid brepId, BrepEdge edge, double tol)
        {
            // Stops the same edge from being labelled twice when it is reached both as a picked
            // edge and through its whole Brep.
            if (_arcs.Any(a => a.IsBrepEdge && a.SourceId == brepId && a.SegIndex == edge.EdgeIndex))
                return;
            var ec = edge.EdgeCurve;
            if (ec == null) return;
            if (Simplify(ec, tol) is not ArcCurve arc) return;
            var info = new FilletArcInfo { SourceId = brepId, SegIndex = edge.EdgeIndex, IsBrepEdge = true, Arc = arc.Arc };
            info.LabelId = PlaceLabelSuppressed(info);
            _arcs.Add(info);
        }

        // ── Dimension style management ────────────────────────────────────
        void EnsureDimStyle()
        {
            // Updating an existing style in place keeps a single style with this name, however
            // often the fields change.
            var style = BuildStyle();
            int idx   = FindDimStyleIndex(DimStyleName);
            if (idx < 0)
                _doc.DimStyles.Add(style, false);
            else
                _doc.DimStyles.Modify(style, idx, quiet: true);
        }

        DimensionStyle BuildStyle()
        {
            // A new style that takes its remaining properties from its defaults. Only height,
            // arrows, arrow length and a bold upright font are set.
            var style = new DimensionStyle { Name = DimStyleName };
            style.TextHeight = _stepTextSize.Value;

            // Math.Max turns a "no selection" index of -1 into 0 (None), so the lookup cannot go
            // out of range.
            var at = ArrowItems[Math.Max(0, _ddLeaderArrow.SelectedIndex)].Type;
            style.ArrowType1 = at;
            style.ArrowType2 = at;
            style.ArrowLength = _stepLeaderSize.Value;

            // Only the family name of the default font is kept, with bold weight and upright style
            // added.
            style.Font = new Rhino.DocObjects.Font(
                style.Font.FamilyName,
                Rhino.DocObjects.Font.FontWeight.Bold,
                Rhino.DocObjects.Font.FontStyle.Upright,
                false, false);

            return style;
        }

        /// <summary>
        /// Uses a linear search by exact, case-sensitive name. The result is -1 when no style
        /// matches.
        /// </summary>
        int FindDimStyleIndex(string name)
        {
            for (int i = 0; i < _doc.DimStyles.Count; i++)
                if (_doc.DimStyles[i].Name == name) return i;
            return -1;
        }

        // ── Label geometry / text entity ──────────────────────────────────────
        void ComputeLabelPosition(FilletArcInfo info)
        {
            // Places the label outward from the arc's angular midpoint. For example, with center
            // (0,0,0), radius 5 and angles 0 to π/2, the midpoint is (3.536, 3.536, 0). With an
            // offset of 3 the label sits at radius 8, at (5.657, 5.657, 0).
            var  arc       = info.Arc;
            var  midPt     = arc.PointAt(arc.AngleDomain.Mid);
            var  radialDir = midPt - arc.Center;
            // After unitizing, the offset is a true distance in model units whatever the arc's
            // radius.
            radialDir.Unitize();

            info.TextPt = midPt + radialDir * _stepOffset.Value;
        }

        TextEntity BuildTextEntity(FilletArcInfo info)
        {
            // The text plane uses the active view's camera axes so the label faces the viewer.
            // Without an active view it falls back to world X and Y.
            var vp   = _doc.Views.ActiveView?.ActiveViewport;
            var camX = vp?.CameraX ?? Vector3d.XAxis;
            var camY = vp?.CameraY ?? Vector3d.YAxis;
            var pl   = new Plane(info.TextPt, camX, camY);

            int idx   = FindDimStyleIndex(DimStyleName);
            // If the named style is missing, the current style is used, and DimensionStyleId below
            // is left unset.
            var style = idx >= 0 ? _doc.DimStyles[idx] : _doc.DimStyles.Current;

            int decimals = (int)_stepDecimals.Value;
            // Math.Max guards against a drop-down with nothing selected. The second and third
            // tuple items are passed unchanged to the formatter.
            var (_, ld, us) = ZUnits.LengthUnitItems[Math.Max(0, _ddUnit.SelectedIndex)];
            string numStr   = ZUnits.FormatLength(info.Arc.Radius, _doc, ld, us, decimals);
            var te = TextEntity.Create($"r={numStr}", pl, style, true, 0.0, 0.0);

            // Middle-and-center justification centres the text on TextPt.
            te.Justification  = TextJustification.Middle | TextJustification.Center;
            te.TextOrientation = TextOrientation.InPlane;
            if (idx >= 0) te.DimensionStyleId = _doc.DimStyles[idx].Id;

            return te;
        }

        /// <summary>
        /// Adds the label with an explicit color on the tool layer named after the style, which
        /// EnsureToolLayer supplies as an index.
        /// </summary>
        Guid AddTextEntityCore(FilletArcInfo info) =>
            _doc.Objects.AddText(BuildTextEntity(info), new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = ZLayers.DefaultColor,
                LayerIndex  = ZLayers.EnsureToolLayer(_doc, DimStyleName),
            });
        /// <summary>
        /// Preview placement. It adds the label with undo recording off, so undo does not see
        /// labels that OnClosed will delete anyway.
        /// </summary>
        Guid PlaceLabelSuppressed(FilletArcInfo info)
        {
            ComputeLabelPosition(info);
            bool ur = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            try { return AddTextEntityCore(info); }
            finally { _doc.UndoRecordingEnabled = ur; }
        }

        /// <summary>
        /// Moves and rewrites an existing preview label. If the user has deleted the label, a new
        /// one is added and its ID is stored, so each arc keeps a label.
        /// </summary>
        void UpdateLabel(FilletArcInfo info)
        {
            ComputeLabelPosition(info);

            bool ur = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            try
            {
                var obj = _doc.Objects.Find(info.LabelId);
                if (obj == null) { info.LabelId = AddTextEntityCore(info); return; }
                // Replace keeps the object's ID, so the ID stored in the record and the conduit's
                // check stay valid.
                _doc.Objects.Replace(new ObjRef(obj), BuildTextEntity(info));
            }
            finally { _doc.UndoRecordingEnabled = ur; }
        }

        /// <summary>
        /// Same as the preview path except that undo recording stays as it is. OnClosed calls it
        /// inside its own undo record.
        /// </summary>
        Guid PlaceLabel(FilletArcInfo info)          // undoable — used on Done
        {
            ComputeLabelPosition(info);
            return AddTextEntityCore(info);
        }

        // ── Settings ──────────────────────────────────────────────────────
        void LoadSettings(bool defaultsOnly = false)
        {
            // Loads stored values, or resets to defaults when defaultsOnly is true. Either way the
            // fields end in a consistent state before any event handler is bound.
            var s = ZSessionSettings.Instance;

            // Stored indices are clamped because the preset list may be shorter than an older
            // saved index.
            _preset.SelectedIndex  = defaultsOnly ? 2 : Math.Clamp(s.GetInteger(KeyPreset, 2), 0, Presets.Length - 1);
            // Applying the preset first lets a stored size override the preset's start value. With
            // defaultsOnly, Large leaves text size 2.0, offset 3.0 and leader size 2.0.
            ApplyPreset(_preset.SelectedIndex);
            _ddUnit.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyUnit, 0), 0, ZUnits.LengthUnitItems.Length - 1);
            // With defaultsOnly the field keeps the value ApplyPreset just gave it.
            _stepTextSize.Value    = defaultsOnly ? _stepTextSize.Value : s.GetDouble(KeyTextSize, _stepTextSize.Value);
            _stepDecimals.Value    = defaultsOnly ? 1 : s.GetInteger(KeyDecimals, 1);
            _stepOffset.Value      = defaultsOnly ? _stepOffset.Value : s.GetDouble(KeyOffset, _stepOffset.Value);
            // With defaultsOnly the guides are always turned on.
            _chkCircles.Checked         = defaultsOnly || s.GetBool(KeyGuides, true);
            // The default index 3 is the "Dot" entry in ArrowItems.
            _ddLeaderArrow.SelectedIndex = defaultsOnly ? 3 : Math.Clamp(s.GetInteger(KeyLeaderArrow, 3), 0, ArrowItems.Length - 1);
            _stepLeaderSize.Value        = defaultsOnly ? _stepLeaderSize.Value : s.GetDouble(KeyLeaderSize, _stepLeaderSize.Value);
        }

        /// <summary>
        /// Runs only from ClickDone, so Cancel and Reset never change the stored session values.
        /// </summary>
        void SaveSettings()
        {
            var s = ZSessionSettings.Instance;
            s.SetInteger(KeyPreset,      _preset.SelectedIndex);
            s.SetInteger(KeyUnit,        _ddUnit.SelectedIndex);
            s.SetDouble (KeyTextSize,    _stepTextSize.Value);
            s.SetInteger(KeyDecimals,    (int)_stepDecimals.Value);
            s.SetDouble (KeyOffset,      _stepOffset.Value);
            s.SetBool   (KeyGuides,      _chkCircles.Checked ?? true);
            s.SetInteger(KeyLeaderArrow, _ddLeaderArrow.SelectedIndex);
            s.SetDouble (KeyLeaderSize,  _stepLeaderSize.Value);
        }

        // ── UI initialisation ─────────────────────────────────────────────
        void InitUI()
        {
            // Builds three grouped sections under the preset bar. Each section is as wide as the
            // preset bar.
            Padding = new Padding(12);
            var grpPad = new Padding(10);

            _chkCircles.ToolTip = "Draw a dashed full circle and center\ncross for each arc.";

            var grpText = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.DropDownRow("Unit Format", _ddUnit, "Radius display format and unit"),
                ZDialog.NumberFieldRow("Text Size", _stepTextSize, "Dimension text height (model units)."),
                ZDialog.NumberFieldRow("Decimal Places", _stepDecimals, "Number of decimals in the radius value."));
            grpText.Padding = grpPad;

            var grpDim = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.NumberFieldRow("Label Offset", _stepOffset, "Distance the label sits off the arc,\nalong the radial direction."),
                _chkCircles);
            grpDim.Padding = grpPad;

            var grpArrow = ZDialog.VStack(6, HorizontalAlignment.Left,
                ZDialog.DropDownRow("Arrow Style", _ddLeaderArrow, "Leader endpoint marker: None, Arrow, Tick or Dot."),
                ZDialog.NumberFieldRow("Arrow Size", _stepLeaderSize, "Size of the leader arrow / tick / dot (model units)."));
            grpArrow.Padding = grpPad;

            // Works out a common field width from the preset bar's width. With the width of 264
            // set above, 264 − 90 − 8 − 20 = 146.
            int fieldW = _preset.Width - 90 - 8 - 20;
            _ddLeaderArrow.Width    = fieldW;
            _ddUnit.Width           = fieldW;
            _stepTextSize.Width     = fieldW;
            _stepDecimals.Width     = fieldW;
            _stepOffset.Width       = fieldW;
            _stepLeaderSize.Width   = fieldW;

            _preset.SetOptionTip(0, "Switch to size-field ranges/defaults\ntuned for tiny geometry.");
            _preset.SetOptionTip(1, "Switch to size-field ranges/defaults\ntuned for small geometry.");
            _preset.SetOptionTip(2, "Switch to size-field ranges/defaults\ntuned for large geometry.");

            var stack = new DynamicLayout { Spacing = new Size(0, 8) };
            stack.Add(_preset);

            stack.Add(new GroupBox { Text = "TEXT", Content = new Panel { Content = grpText, Width = _preset.Width } });
            stack.Add(new GroupBox { Text = "DIMENSION", Content = new Panel { Content = grpDim,   Width = _preset.Width } });
            stack.Add(new GroupBox { Text = "ARROW", Content = new Panel { Content = grpArrow, Width = _preset.Width } });

            // Reset sits in its own group on one side, with Mark and Cancel together on the other.
            stack.Add(ZDialog.ButtonRow(new Button[] { _btnReset }, new Button[] { _btnDone, _btnCancel }));

            Content = stack;
        }

        // ── Global events ────────────────────────────────────────────────
        void BindGlobalEvents()
        {
            // Text size affects the dimension style, so the style is rebuilt before the labels
            // that use it are replaced.
            _stepTextSize.ValueChanged += (_, _) =>
            {
                EnsureDimStyle();
                RefreshAllLabels();
            };

            _stepDecimals.ValueChanged += (_, _) =>
            {
                EnsureDimStyle();
                RefreshAllLabels();
            };

            _ddUnit.SelectedIndexChanged += (_, _) => RefreshAllLabels();

            // Offset only changes TextPt, which UpdateLabel computes again, so the style stays as
            // it is.
            _stepOffset.ValueChanged += (_, _) => RefreshAllLabels();

            // Guides, arrow type and arrow size exist only in the conduit preview until Mark, so a
            // redraw is enough.
            _chkCircles.CheckedChanged += (_, _) =>
            {
                _conduit.ShowGuides = _chkCircles.Checked ?? true;
                _doc.Views.Redraw();
            };

            _ddLeaderArrow.SelectedIndexChanged += (_, _) =>
            {
                _conduit.LeaderArrowType = ArrowItems[_ddLeaderArrow.SelectedIndex].Type;
                _doc.Views.Redraw();
            };
            _stepLeaderSize.ValueChanged += (_, _) =>
            {
                _conduit.LeaderArrowSize = _stepLeaderSize.Value;
                _doc.Views.Redraw();
            };

#pragma warning disable CS0618
            // Only ApplyPreset is called here. Labels change only through whatever the size
            // fields' own value-changed handlers do.
            _preset.SelectedIndexChanged += (_, _) => ApplyPreset(_preset.SelectedIndex);
#pragma warning restore CS0618

            _btnDone.Click   += (_, _) => ClickDone();
            _btnCancel.Click += (_, _) => Close();
            // Restores defaults, reapplies them to the style and conduit, then rebuilds every arc
            // and label from the source references.
            _btnReset.Click  += (_, _) =>
            {
                LoadSettings(defaultsOnly: true);
                EnsureDimStyle();
                _conduit.ShowGuides      = _chkCircles.Checked ?? true;
                _conduit.LeaderArrowType = ArrowItems[_ddLeaderArrow.SelectedIndex].Type;
                _conduit.LeaderArrowSize = _stepLeaderSize.Value;
                Redetect();
            };

            // These are static events, so the subscriptions keep this dialog alive until OnClosed
            // removes them.
            RhinoDoc.ReplaceRhinoObject += OnGeometryReplaced;
            RhinoDoc.AddRhinoObject    += OnObjectAdded;
            RhinoApp.Idle               += OnIdle;
        }

        /// <summary>
        /// Adds arcs from objects created while the dialog is open. The object is recorded as a
        /// source only if it contributed at least one arc.
        /// </summary>
        void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            // Events from other open documents are ignored.
            if (e.TheObject.Document != _doc) return;
            var obj = e.TheObject;
            if (obj == null) return;
            var id = obj.Id;

            // Skip if this object is already known
            if (_sourceIds.Contains(id) || _arcs.Any(a => a.LabelId == id)) return;

            // Only accept curve or Brep geometry
            var geom = obj.Geometry;
            // Filters out the dialog's own text labels and anything else that detection could not
            // use.
            if (!(geom is Curve) && !(geom is Brep)) return;

            double tol    = _doc.ModelAbsoluteTolerance;
            int before = _arcs.Count;
            // The count before and after shows whether DetectArcsForRef added anything, since it
            // returns nothing.
            DetectArcsForRef(new ObjRef(_doc, id), tol);
            if (_arcs.Count > before)
            {
                // Storing the reference lets Redetect find this object again after Reset.
                _originalRefs.Add(new ObjRef(_doc, id));
                _sourceIds.Add(id);
                _doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Follows a source object across replacements by updating _replacements. The new geometry
        /// is read later in OnIdle.
        /// </summary>
        void OnGeometryReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e.NewRhinoObject.Document != _doc) return;
            var oldId = e.OldRhinoObject.Id;

            // Map old object → current live object ID
            Guid? origId = null;
            // A direct hit on an original ID, or a match on the newest ID of a chain. For example,
            // after A→B, replacing B maps A to C.
            if (_sourceIds.Contains(oldId))
                origId = oldId;
            else
                foreach (var kv in _replacements)
                    if (kv.Value == oldId) { origId = kv.Key; break; }

            // Replacements of unrelated objects, including this dialog's own labels, are ignored.
            if (origId == null) return;

            _replacements[origId.Value] = e.NewRhinoObject.Id;
            _needsRefresh = true;
        }

        /// <summary>
        /// Runs the deferred refresh at most once per batch of replace events.
        /// </summary>
        void OnIdle(object sender, EventArgs e)
        {
            if (!_needsRefresh) return;
            _needsRefresh = false;
            RefreshArcsFromDoc();
        }

        // ── Geometry resolution ───────────────────────────────────────────
        GeometryBase ResolveGeometry(Guid origId)
        {
            // Tries the newest replacement ID first, then the original ID.
            var id  = _replacements.TryGetValue(origId, out var cur) ? cur : origId;
            var obj = _doc.Objects.Find(id);
            if (obj == null && id != origId)
            {
                // Live object gone — revert to original if it's still present
                obj = _doc.Objects.Find(origId);
                // Drops a mapping that no longer points at a live object, so later lookups go
                // straight to the original.
                if (obj != null) _replacements.Remove(origId);
            }
            return obj?.Geometry;
        }

        /// <summary>
        /// Reads each arc again from its current source geometry using the stored kind and index,
        /// updates the arcs that moved, then refreshes every label once.
        /// </summary>
        void RefreshArcsFromDoc()
        {
            double tol        = _doc.ModelAbsoluteTolerance;
            bool   changed    = false;
            bool   unresolved = false;

            foreach (var info in _arcs)
            {
                // A null result means the source is gone. That arc keeps its old geometry and does
                // not count as unresolved.
                var geom = ResolveGeometry(info.SourceId);
                Arc? newArc = null;
                bool resolved = false;

                // Brep edge: look up by EdgeIndex directly, no topology guess.
                if (info.IsBrepEdge && geom is Brep brep)
                {
                    // A Brep edge that no longer exists or is no longer an arc leaves the record
                    // unresolved.
                    if (info.SegIndex >= 0 && info.SegIndex < brep.Edges.Count)
                    {
                        if (Simplify(brep.Edges[info.SegIndex].EdgeCurve, tol) is ArcCurve a)
                        { newArc = a.Arc; resolved = true; }
                    }
                }
                else if (geom is Curve curve)
                {
                    // A whole-curve arc is re-tested as a whole. A curve that now has other
                    // segments only counts if it is still a single arc.
                    if (info.SegIndex == -1)
                    {
                        if (Simplify(curve, tol) is ArcCurve a)
                        { newArc = a.Arc; resolved = true; }
                    }
                    else
                    {
                        if (curve is PolyCurve poly)
                        {
                            var flat = poly.DuplicatePolyCurve();
                            flat.RemoveNesting();
                            // The same flattening as in detection, so index i points at the same
                            // leaf segment if the topology did not change.
                            if (info.SegIndex < flat.SegmentCount
                                && Simplify(flat.SegmentCurve(info.SegIndex), tol) is ArcCurve a)
                            { newArc = a.Arc; resolved = true; }
                        }
                    }
                }

                // Sets the warning flag when a source still exists but the stored index no longer
                // gives an arc.
                if (geom != null && !resolved) unresolved = true;

                if (newArc == null) continue;
                // Differences within tolerance are ignored. IsParallelTo returns 0 only for
                // non-parallel vectors, so a reversed normal still counts as the same plane.
                if (Math.Abs(newArc.Value.Radius - info.Arc.Radius) <= tol
                    && newArc.Value.Center.DistanceTo(info.Arc.Center) <= tol
                    && newArc.Value.Plane.Normal.IsParallelTo(info.Arc.Plane.Normal, 1e-6) != 0)
                    continue;

                info.Arc = newArc.Value;
                changed = true;
            }

            // Every label is updated rather than only the changed ones, which also refreshes
            // labels of arcs that did not move.
            if (changed)
            {
                foreach (var info in _arcs) UpdateLabel(info);
                _doc.Views.Redraw();
            }

            if (unresolved && !_topologyWarningShown)
            {
                // The flag is set before the modal box is shown, so another refresh during the box
                // cannot show it twice.
                _topologyWarningShown = true;
                MessageBox.Show(this,
                    "Curve topology changed. This operation is not supported while the annotation dialog is open.\n" +
                    "Some labels may be invalid.",
                    "Radius Annotation", MessageBoxButtons.OK, MessageBoxType.Warning);
            }
        }

        // ── Redraw labels ─────────────────────────────────────────────────
        void RefreshAllLabels()
        {
            // Replaces every preview label with current settings and position, then redraws once.
            foreach (var info in _arcs) UpdateLabel(info);
            _doc.Views.Redraw();
        }

        // ── Done click ────────────────────────────────────────────────────
        public void ClickDone()
        {
            // The Visible check ignores calls made after the form has closed, since the method is
            // public.
            if (!Visible) return;

            // Only records the choice. The document objects are created in OnClosed.
            _kept = true;
            SaveSettings();
            Close();
        }

        // ── Group helper ────────────────────────────────────────────────────
        void MakeGroup(List<Guid> ids)
        {
            // Puts the given objects in one new group. An empty list creates no group, and IDs
            // that can no longer be found are skipped.
            if (ids.Count == 0) return;
            // A negative index means the group could not be created, so nothing is grouped.
            int gi = _doc.Groups.Add();
            if (gi < 0) return;
            foreach (var id in ids)
            {
                var obj = _doc.Objects.Find(id);
                if (obj == null) continue;
                // Attributes are changed on a copy and written back, which keeps any groups the
                // object already belongs to.
                var attr = obj.Attributes.Duplicate();
                attr.AddToGroup(gi);
                _doc.Objects.ModifyAttributes(obj, attr, quiet: true);
            }
        }

        // ── Done: place all labels/circles, close ──────────────────────────
        void PlaceOnDone()
        {
            // Adds the final objects for every arc. Labels, guides (circle and cross together) and
            // leaders go into three separate groups.
            var labelIds    = new List<Guid>();
            var circleIds   = new List<Guid>();
            var leaderIds   = new List<Guid>();
            foreach (var info in _arcs)
            {
                // The ID emptied during preview cleanup is replaced with the ID of the final,
                // undoable label.
                info.LabelId = PlaceLabel(info);
                if (info.LabelId != Guid.Empty) labelIds.Add(info.LabelId);

                // Guide drawing follows the conduit flag, which always matches the checkbox.
                if (_conduit.ShowGuides)
                {
                    // Without a "Dashed" linetype the circle keeps the layer's linetype.
                    int dIdx = _doc.Linetypes.Find("Dashed");
                    var circAttrib = new ObjectAttributes
                    {
                        ColorSource    = ObjectColorSource.ColorFromObject,
                        ObjectColor    = System.Drawing.Color.FromArgb(100, 100, 100),
                        LayerIndex     = ZLayers.EnsureToolLayer(_doc, DimStyleName),
                    };
                    if (dIdx >= 0) { circAttrib.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject; circAttrib.LinetypeIndex = dIdx; }

                    // The full circle lies in the arc's plane, so it is drawn even where the arc
                    // covers only part of it.
                    var fullCircle = new ArcCurve(new Circle(info.Arc.Plane, info.Arc.Radius));
                    var cid = _doc.Objects.AddCurve(fullCircle, circAttrib);
                    if (cid != Guid.Empty) circleIds.Add(cid);

                    // Center cross: two short lines through the center
                    var vp   = _doc.Views.ActiveView?.ActiveViewport;
                    var camX = vp?.CameraX ?? Vector3d.XAxis;
                    var camY = vp?.CameraY ?? Vector3d.YAxis;
                    // Each arm of the cross is 12% of the radius. For a radius of 10, each line
                    // runs 1.2 either side of the center, 2.4 in total.
                    double half = info.Arc.Radius * 0.12;
                    var redAttrib = new ObjectAttributes
                    {
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = ZTokens.MarkerColor,
                        LayerIndex  = ZLayers.EnsureToolLayer(_doc, DimStyleName),
                    };
                    // The cross uses camera axes so it appears upright in the active view, not in
                    // the arc's plane.
                    var c1 = _doc.Objects.AddCurve(new LineCurve(info.Arc.Center - camX * half, info.Arc.Center + camX * half), redAttrib);
                    var c2 = _doc.Objects.AddCurve(new LineCurve(info.Arc.Center - camY * half, info.Arc.Center + camY * half), redAttrib);
                    if (c1 != Guid.Empty) circleIds.Add(c1);
                    if (c2 != Guid.Empty) circleIds.Add(c2);
                }

                // Leader arrow from the label toward the arc midpoint.
                var arrowType = ArrowItems[Math.Max(0, _ddLeaderArrow.SelectedIndex)].Type;
                // With "None" there is no leader at all, only the label.
                if (arrowType != Rhino.DocObjects.DimensionStyle.ArrowType.None)
                {
                    // The leader aims at the same angular midpoint that ComputeLabelPosition
                    // offsets from, so it runs radially from label to arc.
                    var arcStart = info.Arc.PointAt(info.Arc.AngleDomain.Mid);
                    double size = _stepLeaderSize.Value;

                    var vp2   = _doc.Views.ActiveView?.ActiveViewport;
                    var camX2 = vp2?.CameraX ?? Vector3d.XAxis;
                    var camY2 = vp2?.CameraY ?? Vector3d.YAxis;
                    // When TryCompute fails for an arc, that arc gets no leader.
                    if (ZLeaderGeometry.TryCompute(info.TextPt, arcStart, size, camX2, camY2, arrowType, out ZLeaderGeometry.Shape s))
                    {
                        var arrowAttrib = new ObjectAttributes
                        {
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = ZLayers.DefaultColor,
                            LayerIndex  = ZLayers.EnsureToolLayer(_doc, DimStyleName),
                        };
                        // A tick is two lines, the shaft and a short crossing stroke.
                        if (arrowType == Rhino.DocObjects.DimensionStyle.ArrowType.Tick)
                        {
                            var lid  = _doc.Objects.AddCurve(new LineCurve(s.ShaftFrom, s.ShaftTo), arrowAttrib);
                            if (lid != Guid.Empty) leaderIds.Add(lid);
                            var tick = _doc.Objects.AddCurve(new LineCurve(s.TickA, s.TickB), arrowAttrib);
                            if (tick != Guid.Empty) leaderIds.Add(tick);
                        }
                        else if (arrowType == Rhino.DocObjects.DimensionStyle.ArrowType.Dot)
                        {
                            var shaft = _doc.Objects.AddCurve(new LineCurve(s.ShaftFrom, s.ShaftTo), arrowAttrib);
                            if (shaft != Guid.Empty) leaderIds.Add(shaft);
                            var pl   = new Plane(s.DotCenter, camX2, camY2);
                            // The dot is a circle, not a hatch, with a radius of 15% of the arrow
                            // size. A size of 2 gives a radius of 0.3.
                            var circ = _doc.Objects.AddCurve(new ArcCurve(new Circle(pl, size * 0.15)), arrowAttrib);
                            if (circ != Guid.Empty) leaderIds.Add(circ);
                        }
                        else
                        {
                            var shaft = _doc.Objects.AddCurve(new LineCurve(s.ShaftFrom, s.ShaftTo), arrowAttrib);
                            if (shaft != Guid.Empty) leaderIds.Add(shaft);
                            // The triangle outline is closed by repeating the apex so that
                            // Hatch.Create gets a closed boundary.
                            var pl  = new PolylineCurve(new[] { s.TriApex, s.TriB, s.TriC, s.TriApex });
                            // Falls back to pattern index 0 when no pattern named "Solid" exists.
                            int solidIdx = _doc.HatchPatterns.FindName("Solid")?.Index ?? 0;
                            // If Hatch.Create returns null, an empty array is used and no hatch is
                            // added.
                            foreach (var hatch in Hatch.Create(pl, solidIdx, 0.0, 1.0, _doc.ModelAbsoluteTolerance) ?? Array.Empty<Hatch>())
                            {
                                var hid = _doc.Objects.AddHatch(hatch, arrowAttrib);
                                if (hid != Guid.Empty) leaderIds.Add(hid);
                            }
                        }
                    }
                }
            }
            // Each group gets its own group index, so the three kinds can be selected apart.
            MakeGroup(labelIds);
            MakeGroup(circleIds);
            MakeGroup(leaderIds);
        }


        // ── Close cleanup ─────────────────────────────────────────────────
        protected override void OnClosed(EventArgs e)
        {
            // Unhooks first so that the deletions and additions below do not call back into this
            // dialog.
            RhinoDoc.ReplaceRhinoObject -= OnGeometryReplaced;
            RhinoDoc.AddRhinoObject    -= OnObjectAdded;
            RhinoApp.Idle               -= OnIdle;
            _noSelect?.Dispose();
            // The preview stops before the final objects are added, so nothing is drawn twice.
            _conduit.Enabled = false;

            // The preview labels are always removed without undo, whether or not the user chose
            // Mark.
            DeletePreviewLabelsSuppressed();

            try
            {
                if (_kept)
                {
                    // Everything PlaceOnDone adds is wrapped in one undo record, so a single undo
                    // removes the whole annotation.
                    var recordUndo = _doc.BeginUndoRecord("Radius Annotation");
                    PlaceOnDone();
                    _doc.EndUndoRecord(recordUndo);
                }
                else
                {
                    // On cancel the tool layer is passed to PurgeIfEmpty, since no final objects
                    // were placed on it.
                    ZLayers.PurgeIfEmpty(_doc, DimStyleName);
                }
            }
            finally
            {
                // Runs even if placement throws, so the views refresh and the base close handling
                // still happens.
                _doc.Views.Redraw();
                base.OnClosed(e);
            }
        }

        /// <summary>
        /// Removes every preview label without undo and clears its ID. PlaceOnDone then fills the
        /// ID again with a fresh label.
        /// </summary>
        void DeletePreviewLabelsSuppressed()
        {
            bool ur = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            try
            {
                foreach (var info in _arcs)
                    if (info.LabelId != Guid.Empty)
                    {
                        _doc.Objects.Delete(info.LabelId, true);
                        // Clearing the ID also stops the no-select predicate from matching a
                        // deleted object.
                        info.LabelId = Guid.Empty;
                    }
            }
            finally { _doc.UndoRecordingEnabled = ur; }
        }

        // Convert a curve into the tightest primitive type.
        private static Curve Simplify(Curve c, double tol)
        {
            // Already a tight type — return as-is to keep fast path.
            if (c is LineCurve || c is ArcCurve) return c;

            // NURBS degree-1 → LineCurve
            if (c is NurbsCurve nc && nc.Degree == 1 && nc.SpanCount == 1)
                return new LineCurve(new Line(c.PointAtStart, c.PointAtEnd));

            // Check linearity first, at model tolerance.
            if (c.IsLinear(tol))
                return new LineCurve(new Line(c.PointAtStart, c.PointAtEnd));

            // TryGetArc covers circular NURBS.
            if (c.TryGetArc(out var arc, tol))
                return new ArcCurve(arc);

            // Simplify checks in order: existing line or arc, single-span degree-1 NURBS, linear
            // within tolerance, then arc within tolerance. A curve that matches none of these
            // comes back unchanged, and callers skip it because it is not an ArcCurve.
            return c;
        }
    }
}
