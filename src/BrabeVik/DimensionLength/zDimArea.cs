/*
 * Lets the user pick closed planar curves, surfaces, polysurfaces or meshes and opens one modeless
 * dialog that labels each object with its area. A second run while the dialog is open only brings
 * it forward. The dialog places a bold text label at each object's centroid, adds a hatch for
 * closed curves, and groups everything on a tool layer using an owned dimension style. Changing
 * unit, decimals or text size rebuilds all annotations at once. Document add, replace and delete
 * events only raise a flag, and the rebuild runs on the next idle. Previews are made with undo
 * off; on close they are deleted, and after Mark they are recreated once inside a single undo
 * record.
 */
namespace BrabeVik;

using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

public class zDimArea : Rhino.Commands.Command
{
    /// <summary>
    /// Shared across documents, so only one dialog exists at a time; the Closed handler below
    /// resets it to null.
    /// </summary>
    private static AreaDialog? _activeDialog;

    public override string EnglishName => "zDimArea";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // An open dialog is reused: it is brought forward and the command reports Cancel instead
        // of opening a second one.
        if (_activeDialog is not null)
        {
            _activeDialog.BringToFront();
            return Result.Cancel;
        }

        var go = new GetObject();
        go.SetCommandPrompt("Select closed curves, surfaces, or meshes to annotate area");
        go.GeometryFilter = ObjectType.Curve
            | ObjectType.Surface
            | ObjectType.PolysrfFilter
            | ObjectType.Mesh;
        go.GroupSelect = true;
        go.EnablePreSelect(true, ignoreUnacceptablePreselectedObjects: true);
        go.EnablePostSelect(true);
        // Narrows curves to closed planar ones; QualifiesForArea uses the same rule for objects
        // added while the dialog is open.
        go.SetCustomGeometryFilter((_, geo, _) => geo switch
        {
            Curve c => c.IsClosed && c.IsPlanar(),
            Surface or Brep or Mesh => true,
            _ => false,
        });
        // At least one object, with no upper limit.
        go.GetMultiple(1, 0);

        if (go.CommandResult() != Result.Success)
        {
            return go.CommandResult();
        }

        var objRefs = go.Objects();
        if (objRefs.Length == 0)
        {
            return Result.Cancel;
        }

        _activeDialog = new AreaDialog(objRefs, doc);
        // Without this reset, every later run would only call BringToFront on a closed form.
        _activeDialog.Closed += (_, _) => _activeDialog = null;
        _activeDialog.Owner = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_activeDialog, EnglishName);
        // Show is modeless, so RunCommand returns Success at once while the dialog keeps reacting
        // to document events.
        _activeDialog.Show(doc);
        return Result.Success;
    }
}

/// <summary>
/// Owns the preview annotations: it creates them, rebuilds them on every change, and deletes or
/// commits them when it closes.
/// </summary>
internal class AreaDialog : Form
{
    private readonly RhinoDoc _doc;
    private readonly List<ObjRef> _objRefs;
    /// <summary>
    /// Ids of every text and hatch this dialog added; used to delete them on rebuild, to ignore
    /// events about them, and as the membership test given to ZNoSelect.
    /// </summary>
    private readonly List<Guid> _annotationIds = [];
    /// <summary>
    /// -1 means no annotation group currently exists.
    /// </summary>
    private int _annotationGroupIndex = -1;
    private readonly ZNoSelect? _noSelect;
    /// <summary>
    /// Set only by Mark; OnClosed reads it to decide between recreating the annotations under undo
    /// and discarding them.
    /// </summary>
    private bool _kept;

    // Owned dimension style, created or refreshed by name.
    private const string DimStyleName = "zDimArea";
    /// <summary>
    /// Guid.Empty means the style could not be added; UpdateAreaStyle then does nothing.
    /// </summary>
    private Guid _styleGuid = Guid.Empty;
    // Annotations live on a dedicated tool layer keyed by DimStyleName.

    // Hatch pattern used to fill annotated closed curves.
    private int _hatchPatternIndex = -1;

    // Idle-based refresh: geometry changes raise a flag and the annotations
    // are rebuilt on the next idle.
    private bool _needsRefresh;
    /// <summary>
    /// True while annotations are being rebuilt, so the document events raised by the dialog's own
    /// adds and deletes neither flag a refresh nor add objects.
    /// </summary>
    private bool _updating;
    private readonly ZStatusHud _hud = new("Area Annotation", leftAnchored: false);

    private readonly DropDown _ddUnit = new() { Height = 18 };
    /// <summary>
    /// Whole numbers from 0 to 6; the value is cast to int wherever it is read.
    /// </summary>
    private readonly ZNumberField _stepDecimals = new()
    {
        Value = 1,
        MinValue = 0,
        MaxValue = 6,
        VisualMax = 6,
        Increment = 1,
        DecimalPlaces = 0,
        Width = 150,
    };
    private readonly ZNumberField _stepTextSize = new()
    {
        MinValue = 0.01,
        MaxValue = 1e6,
        DecimalPlaces = 2,
        Increment = 0.01,
        Width = 150,
    };
    private readonly ZSegment _preset = new(new[] { "Tiny Object", "Small Object", "Large Object" })
    {
        // Index 2 matches the default that LoadSettings uses when nothing is stored.
        SelectedIndex = 2,
        Width = 264,
    };
    private readonly Button _btnDone = ZDialog.Btn("Mark");
    private readonly Button _btnCancel = ZDialog.Btn("Cancel");
    private readonly Button _btnReset = ZDialog.Btn("Reset");

    // ── Persistent settings ───────────────────────────────────────────────
    private const string KeyFt2 = "zDimArea_showFt2";
    private const string KeyIn2 = "zDimArea_showIn2";
    /// <summary>
    /// Keys under which LoadSettings and SaveSettings keep values in ZSessionSettings.
    /// </summary>
    private const string KeyUnit = "zDimArea_unit";
    private const string KeyDecimals = "zDimArea_decimals";
    private const string KeyTextSize = "zDimArea_textSize2";
    private const string KeyPreset = "zDimArea_preset";

    // Per preset: visual maximum and default value of the text size field.
    private static readonly (double Dimension, double TextSize)[][] Presets =
    [
        [(0.05, 0.02)],
        [(0.5, 0.2)],
        [(8.0, 4.0)],
    ];

    /// <summary>
    /// The index is clamped, so an out-of-range value uses the nearest preset. Only the first tuple
    /// of each preset is read; for example, index 1 gives a visual maximum of 0.5 and a text size
    /// of 0.2.
    /// </summary>
    private void ApplyPreset(int index)
    {
        var defaults = Presets[Math.Clamp(index, 0, Presets.Length - 1)];
        _stepTextSize.VisualMax = defaults[0].Dimension;
        _stepTextSize.Value = defaults[0].TextSize;
    }

    private static readonly (string Label, UnitSystem System)[] UnitItems =
        ZUnits.AreaUnitItems;

    /// <summary>
    /// Reset calls this with defaultsOnly true to restore defaults without reading stored values;
    /// the constructor calls it normally.
    /// </summary>
    private void LoadSettings(bool defaultsOnly = false)
    {
        var s = ZSessionSettings.Instance;
        _preset.SelectedIndex = defaultsOnly
            ? 2
            : Math.Clamp(s.GetInteger(KeyPreset, 2), 0, Presets.Length - 1);
        // The preset is applied before the stored text size is read, so a stored size overrides
        // the preset default.
        ApplyPreset(_preset.SelectedIndex);
        // The stored unit index is clamped to the UnitItems range in case the list has changed
        // size.
        _ddUnit.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger(KeyUnit, 0), 0, (UnitItems.Length - 1));
        _stepDecimals.Value = defaultsOnly ? 1.0 : s.GetInteger(KeyDecimals, 1);
        if (!defaultsOnly)
        {
            // The fallback is the size just set by ApplyPreset, so with no stored key the preset
            // default stays.
            _stepTextSize.Value = s.GetDouble(KeyTextSize, _stepTextSize.Value);
        }
    }

    /// <summary>
    /// Called only from Mark, so Cancel and Reset leave the stored settings unchanged.
    /// </summary>
    private void SaveSettings()
    {
        var s = ZSessionSettings.Instance;
        s.SetInteger(KeyPreset, _preset.SelectedIndex);
        s.SetInteger(KeyUnit, _ddUnit.SelectedIndex);
        s.SetInteger(KeyDecimals, (int)_stepDecimals.Value);
        s.SetDouble(KeyTextSize, _stepTextSize.Value);
    }

    /// <summary>
    /// Order matters here. Unit labels are added before LoadSettings so SelectedIndex has items to
    /// refer to. Settings load before BindEvents so loading does not start rebuilds. The style and
    /// hatch pattern exist before the first UpdateAnnotations uses them.
    /// </summary>
    public AreaDialog(IReadOnlyList<ObjRef> objRefs, RhinoDoc doc)
    {
        _doc = doc;
        // Copied so that OnObjectAdded can grow the list without touching the caller's collection.
        _objRefs = [.. objRefs];
        Title = "Area Annotation";
        ZDialog.MakeFixed(this);

        foreach (var (label, _) in UnitItems)
        {
            _ddUnit.Items.Add(label);
        }

        LoadSettings();

        InitUI();
        BindEvents();

        _styleGuid = GetOrCreateAreaStyle();
        _hatchPatternIndex = GetOrCreateHatchPattern();

        // The predicate reads the live list, so annotations added in later rebuilds match too.
        _noSelect = new ZNoSelect(_doc, id => _annotationIds.Contains(id));
        UpdateAnnotations();
    }

    /// <summary>
    /// Reuses a pattern with the default pattern's name if one exists. If adding fails, the
    /// document's current hatch pattern index is used instead.
    /// </summary>
    private int GetOrCreateHatchPattern()
    {
        var pattern = HatchPattern.Defaults.Hatch1;
        var existing = _doc.HatchPatterns.FindName(pattern.Name);
        var existingIndex = existing?.Index ?? -1;

        if (existingIndex >= 0)
        {
            return existingIndex;
        }

        var addedIndex = _doc.HatchPatterns.Add(pattern);
        return addedIndex >= 0 ? addedIndex : _doc.HatchPatterns.CurrentHatchPatternIndex;
    }

    /// <summary>
    /// The style is always rebuilt from the current text size. An existing style with the same name
    /// is overwritten in place. Returns the style's Id, or Guid.Empty if adding failed.
    /// </summary>
    private Guid GetOrCreateAreaStyle()
    {
        var existingIndex = FindDimStyleIndex(DimStyleName);
        var style = BuildAreaStyle();

        if (existingIndex < 0)
        {
            // Not made current, so dims the user creates manually don't
            // inherit this style.
            var addedIndex = _doc.DimStyles.Add(style, reference: false);
            return addedIndex < 0 ? Guid.Empty : _doc.DimStyles[addedIndex].Id;
        }

        _doc.DimStyles.Modify(style, existingIndex, quiet: true);
        return _doc.DimStyles[existingIndex].Id;
    }

    /// <summary>
    /// The index is looked up by name on each call instead of cached. If the style has been removed
    /// from the document, nothing is changed.
    /// </summary>
    private void UpdateAreaStyle()
    {
        if (_styleGuid == Guid.Empty)
        {
            return;
        }

        var index = FindDimStyleIndex(DimStyleName);
        if (index >= 0)
        {
            _doc.DimStyles.Modify(BuildAreaStyle(), index, quiet: true);
        }
    }

    /// <summary>
    /// A fresh style takes its font family from a default DimensionStyle, made bold and upright,
    /// and its text height from the Text Size field; all other properties keep the defaults.
    /// </summary>
    private DimensionStyle BuildAreaStyle()
    {
        var style = new DimensionStyle
        {
            Name = DimStyleName,
            TextHeight = _stepTextSize.Value,
            Font = new Rhino.DocObjects.Font(
                new DimensionStyle().Font.FamilyName,
                Rhino.DocObjects.Font.FontWeight.Bold,
                Rhino.DocObjects.Font.FontStyle.Upright,
                false,
                false),
        };
        return style;
    }

    /// <summary>
    /// Exact-name linear search; returns -1 when no style has that name.
    /// </summary>
    private int FindDimStyleIndex(string name)
    {
        for (var i = 0; i < _doc.DimStyles.Count; i++)
        {
            if (_doc.DimStyles[i].Name == name)
            {
                return i;
            }
        }

        return -1;
    }

    private void InitUI()
    {
        Padding = 12;

        var textPanel = ZDialog.VStack(
            6,
            HorizontalAlignment.Left,
            ZDialog.DropDownRow("Unit Format", _ddUnit, "Area unit"),
            ZDialog.NumberFieldRow("Text Size", _stepTextSize, "Dimension text height (model units)."),
            ZDialog.NumberFieldRow("Decimal Places", _stepDecimals, "Number of decimals in the area value."));
        textPanel.Padding = new Padding(10);

        // Match the text fields' width to the Object Size segment's width.
        var fieldWidth = _preset.Width - 90 - 8 - 20;
        _ddUnit.Width = fieldWidth;
        _stepTextSize.Width = fieldWidth;
        _stepDecimals.Width = fieldWidth;

        _preset.SetOptionTip(0,
            "Switch to size-field ranges/defaults\ntuned for tiny geometry.");
        _preset.SetOptionTip(1,
            "Switch to size-field ranges/defaults\ntuned for small geometry.");
        _preset.SetOptionTip(2,
            "Switch to size-field ranges/defaults\ntuned for large geometry.");

        var layout = new DynamicLayout { Spacing = new Size(0, 8) };
        layout.Add(_preset);
        layout.Add(new GroupBox { Text = "TEXT", Content = new Panel { Content = textPanel, Width = _preset.Width }, ToolTip = "Area unit, text height, and decimal\nprecision of the annotations" });
        layout.Add(ZDialog.ButtonRow(
            new[] { _btnReset },
            new[] { _btnDone, _btnCancel }));
        Content = layout;
    }

    private void BindEvents()
    {
        // Unit, decimals and text size each trigger a full rebuild; the preset handler only calls
        // ApplyPreset.
        _ddUnit.SelectedIndexChanged += (_, _) => UpdateAnnotations();
        _stepDecimals.ValueChanged += (_, _) => UpdateAnnotations();
        _stepTextSize.ValueChanged += (_, _) => UpdateAnnotations();
        _preset.SelectedIndexChanged += (_, _) =>
        {
            ApplyPreset(_preset.SelectedIndex);
        };
        // _kept is set before Close because OnClosed reads it to decide whether to keep the
        // annotations.
        _btnDone.Click += (_, _) => { _kept = true; SaveSettings(); Close(); };
        _btnCancel.Click += (_, _) => Close();
        _btnReset.Click += (_, _) =>
        {
            // Restores defaults without saving them, then pushes the default text height into the
            // style before rebuilding.
            LoadSettings(defaultsOnly: true);
            UpdateAreaStyle();
            UpdateAnnotations();
        };

        // These are static events, so OnClosed must remove the handlers or the closed dialog would
        // stay subscribed.
        RhinoDoc.ReplaceRhinoObject += OnGeometryReplaced;
        RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
        RhinoDoc.AddRhinoObject += OnObjectAdded;
        RhinoApp.Idle += OnIdle;
    }

    /// <summary>
    /// Only objects in _objRefs matter. The refresh later looks them up again by id and reads their
    /// current geometry.
    /// </summary>
    private void OnGeometryReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (_updating)
        {
            return;
        }

        // Events from other open documents are ignored.
        if (e.OldRhinoObject.Document != _doc)
        {
            return;
        }

        if (_objRefs.Exists(r => r.ObjectId == e.OldRhinoObject.Id))
        {
            _needsRefresh = true;
        }
    }

    /// <summary>
    /// A new qualifying object in the same document joins the annotated set automatically. The
    /// dialog's own annotations and objects already in the list are skipped.
    /// </summary>
    private void OnObjectAdded(object? sender, RhinoObjectEventArgs e)
    {
        if (_updating)
        {
            return;
        }

        if (e.TheObject.Document != _doc)
        {
            return;
        }

        if (_annotationIds.Contains(e.TheObject.Id))
        {
            return;
        }

        if (_objRefs.Exists(r => r.ObjectId == e.TheObject.Id))
        {
            return;
        }

        if (!QualifiesForArea(e.TheObject.Geometry))
        {
            return;
        }

        _objRefs.Add(new ObjRef(_doc, e.TheObject.Id));
        _needsRefresh = true;
    }

    /// <summary>
    /// Same rule as the command's selection filter.
    /// </summary>
    private static bool QualifiesForArea(GeometryBase geo) =>
        geo switch
        {
            Curve c => c.IsClosed && c.IsPlanar(),
            Surface or Brep or Mesh => true,
            _ => false,
        };

    /// <summary>
    /// The ref stays in _objRefs; during rebuild an id whose object or geometry lookup yields null
    /// is skipped.
    /// </summary>
    private void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
    {
        if (_updating)
        {
            return;
        }

        if (e.TheObject.Document != _doc)
        {
            return;
        }

        if (_annotationIds.Contains(e.TheObject.Id))
        {
            return;
        }

        if (_objRefs.Exists(r => r.ObjectId == e.TheObject.Id))
        {
            _needsRefresh = true;
        }
    }

    /// <summary>
    /// Several events before the next idle collapse into one rebuild. The flag is cleared before
    /// rebuilding, and _updating makes the handlers ignore the events the rebuild itself raises.
    /// </summary>
    private void OnIdle(object? sender, EventArgs e)
    {
        if (!_needsRefresh || _updating)
        {
            return;
        }

        _needsRefresh = false;
        _updating = true;
        try
        {
            UpdateAnnotations();
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Full rebuild: the style is updated, all previous annotations are deleted and new ones added
    /// with undo recording off so previews leave no undo steps. The HUD then shows the total in the
    /// chosen unit.
    /// </summary>
    private void UpdateAnnotations()
    {
        // Max guards against a SelectedIndex of -1 when nothing is selected.
        var selectedUnit = UnitItems[Math.Max(0, _ddUnit.SelectedIndex)].System;
        var decimals = (int)_stepDecimals.Value;
        var modelUnit = _doc.ModelUnitSystem;

        // The style is updated before texts are created so they pick up the new text height.
        UpdateAreaStyle();

        // The prior value is restored afterward, so a call from OnIdle keeps _updating true until
        // OnIdle's own finally clears it.
        var wasUpdating = _updating;
        _updating = true;
        var undoWasEnabled = _doc.UndoRecordingEnabled;
        _doc.UndoRecordingEnabled = false;

        double totalArea;
        try
        {
            DeleteAnnotations();
            totalArea = AddAnnotationsCore();
        }
        finally
        {
            _doc.UndoRecordingEnabled = undoWasEnabled;
            _updating = wasUpdating;
        }

        _hud.Set(new[] { "Total area", ZUnits.FormatArea(totalArea, modelUnit, selectedUnit, decimals) });

        _doc.Views.Redraw();
    }

    /// <summary>
    /// Creates a new group and, for each object with a positive area, a centred label at its
    /// centroid, plus a hatch for closed planar curves. Returns the summed area in model units.
    /// OnClosed calls it directly for the kept result, so it reads the settings itself.
    /// </summary>
    private double AddAnnotationsCore()
    {
        var selectedUnit = UnitItems[Math.Max(0, _ddUnit.SelectedIndex)].System;
        var decimals = (int)_stepDecimals.Value;
        var modelUnit = _doc.ModelUnitSystem;

        var totalArea = 0.0;
        var toolLayer = ZLayers.EnsureToolLayer(_doc, DimStyleName);
        // A new group is made on every call; DeleteAnnotations removes the previous one first.
        _annotationGroupIndex = _doc.Groups.Add();

        var attr = new ObjectAttributes();
        attr.AddToGroup(_annotationGroupIndex);
        attr.ColorSource = ObjectColorSource.ColorFromObject;
        attr.ObjectColor = ZLayers.DefaultColor;
        attr.LayerIndex = toolLayer;

        var attrHatch = new ObjectAttributes();
        attrHatch.AddToGroup(_annotationGroupIndex);
        attrHatch.ColorSource = ObjectColorSource.ColorFromObject;
        attrHatch.ObjectColor = System.Drawing.Color.FromArgb(120, 129, 1, 0);
        attrHatch.LayerIndex = toolLayer;

        foreach (var objRef in _objRefs)
        {
            // Looked up by id each time so replaced geometry is measured, not a stale copy.
            var geo = _doc.Objects.FindId(objRef.ObjectId)?.Geometry;
            if (geo is null)
            {
                continue;
            }

            // Objects without computable or with non-positive area are skipped and add nothing to
            // the total.
            if (!TryComputeArea(geo, out var area, out var centroid))
            {
                continue;
            }

            totalArea += area;

            // Hatch fill for closed curves
            if (geo is Curve closedCurve && closedCurve.IsClosed && closedCurve.IsPlanar())
            {
                // Only curves get a hatch; surfaces, breps and meshes get just the label.
                AddHatch(closedCurve, attrHatch);
            }

            var text = ZUnits.FormatArea(area, modelUnit, selectedUnit, decimals);

            var dimStyleIndex = FindDimStyleIndex(DimStyleName);
            // Falls back to the current style if the owned style is missing.
            var style = dimStyleIndex >= 0 ? _doc.DimStyles[dimStyleIndex] : _doc.DimStyles.Current;
            // Lift slightly above the centroid; circles get a world-XY plane,
            // everything else the plane of the minimum-area box.
            var textOrigin = centroid + (Vector3d.ZAxis * _doc.ModelAbsoluteTolerance);
            var plane = geo is Curve { IsClosed: true } closedCircleCheck
                            && closedCircleCheck.TryGetCircle(out _, _doc.ModelAbsoluteTolerance)
                ? new Plane(textOrigin, Vector3d.XAxis, Vector3d.YAxis)
                : ZMinAreaBox.ComputeMinVolumePlane(geo, textOrigin);
            var entity = TextEntity.Create(text, plane, style, true, 0, 0);
            entity.Justification = TextJustification.Center | TextJustification.Middle;
            var guid = _doc.Objects.AddText(entity, attr);
            if (guid != Guid.Empty)
            {
                _annotationIds.Add(guid);
            }
        }

        // If no annotation was added, the empty group is removed so groups don't pile up.
        if (_annotationIds.Count == 0)
        {
            _doc.Groups.Delete(_annotationGroupIndex);
            _annotationGroupIndex = -1;
        }
        return totalArea;
    }

    /// <summary>
    /// Pattern scale follows the curve's size: the bounding-box diagonal divided by 15. A 30 × 40
    /// rectangle, with diagonal 50, gets a scale of about 3.33 at a rotation of 45°. Curves with a
    /// near-zero diagonal get no hatch. Hatch.Create may return several hatches, and each added id
    /// is recorded.
    /// </summary>
    private void AddHatch(Curve curve, ObjectAttributes attr)
    {
        if (_hatchPatternIndex < 0)
        {
            return;
        }

        var longestDiagonal = curve.GetBoundingBox(accurate: true).Diagonal.Length;
        if (longestDiagonal <= RhinoMath.ZeroTolerance)
        {
            return;
        }

        const int density = 15;
        var scale = longestDiagonal / (double)density;

        var rotation = Math.PI / 4.0;

        var hatches = Hatch.Create(
            curve,
            _hatchPatternIndex,
            rotation,
            scale,
            _doc.ModelAbsoluteTolerance);

        if (hatches is null)
        {
            return;
        }

        foreach (var hatch in hatches)
        {
            var guid = _doc.Objects.AddHatch(hatch, attr);
            if (guid != Guid.Empty)
            {
                _annotationIds.Add(guid);
            }
        }
    }

    /// <summary>
    /// Removes the group, then each recorded object quietly, and empties the id list so the next
    /// rebuild starts fresh.
    /// </summary>
    private void DeleteAnnotations()
    {
        if (_annotationGroupIndex >= 0)
        {
            _doc.Groups.Delete(_annotationGroupIndex);
            _annotationGroupIndex = -1;
        }
        foreach (var guid in _annotationIds)
        {
            _doc.Objects.Delete(guid, quiet: true);
        }

        _annotationIds.Clear();
    }

    /// <summary>
    /// Returns false, with area 0 and centroid at the origin, when mass properties can't be
    /// computed or the area is not positive.
    /// </summary>
    private static bool TryComputeArea(
        GeometryBase geo,
        out double area,
        out Point3d centroid)
    {
        area = 0;
        centroid = Point3d.Origin;

        var amp = geo switch
        {
            Curve c => AreaMassProperties.Compute(c),
            Surface s => AreaMassProperties.Compute(s),
            Brep b => AreaMassProperties.Compute(b),
            Mesh m => AreaMassProperties.Compute(m),
            _ => null,
        };

        if (amp is null || amp.Area <= 0)
        {
            return false;
        }

        area = amp.Area;
        centroid = amp.Centroid;
        return true;
    }

    /// <summary>
    /// Handlers are removed first so the deletions and additions below raise no refresh. Previews
    /// are deleted without undo. After Mark, the annotations are rebuilt once inside an undo record
    /// so a single Undo removes them. base.OnClosed runs in finally so Closed still fires and
    /// clears the command's _activeDialog.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        RhinoDoc.ReplaceRhinoObject -= OnGeometryReplaced;
        RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
        RhinoDoc.AddRhinoObject -= OnObjectAdded;
        RhinoApp.Idle -= OnIdle;

        _noSelect?.Dispose();
        _hud.Dispose();

        var wasUndo = _doc.UndoRecordingEnabled;
        _doc.UndoRecordingEnabled = false;
        try
        {
            DeleteAnnotations();
        }
        finally
        {
            _doc.UndoRecordingEnabled = wasUndo;
        }

        try
        {
            if (_kept)
            {
                var undoId = _doc.BeginUndoRecord("Area Annotation");
                AddAnnotationsCore();
                _doc.EndUndoRecord(undoId);
            }
            else
            {
                // Cancelled: drop the tool layer if nothing on it remains.
                ZLayers.PurgeIfEmpty(_doc, DimStyleName);
            }
        }
        finally
        {
            _doc.Views.Redraw();
            base.OnClosed(e);
        }
    }
}
