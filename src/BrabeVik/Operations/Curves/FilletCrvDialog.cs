/*
 * Runs a modeless live preview of curve fillets. Each change of mode, value or arc option
 * recomputes every curve from a copy taken when the form opened, and swaps the result into the
 * document with undo recording off. A display conduit receives dimmed copies of the originals and
 * the arcs collected from the current results. Replace events keep a map from each original id to
 * its current object, and outside edits queue an idle-time arc refresh. On close, all curves are
 * put back from the copies; after Done, the results are recomputed and written once inside a
 * single undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

internal class FilletCrvDialog : Form
{
    private readonly RhinoDoc _doc;
    private readonly List<Guid> _originalIds;
    /// <summary>
    /// Original id to the id of the object now standing for it. OnObjectReplaced fills it so
    /// lookups follow chains of replacements.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _replacements = [];

    private const double DefaultValue = 2.0;
    private const double StepSize = 0.5;
    /// <summary>
    /// Keys into the plug-in settings store. Renaming a key makes older saved values unreachable,
    /// so the defaults apply instead.
    /// </summary>
    private const string KeyMode = "zFilletCrv_mode2";
    private const string KeyValue = "zFilletCrv_value3";
    private const string KeyGuides = "zFilletCrv_guides";
    private const string KeyOriginal = "zFilletCrv_original2";
    private const string KeyDots = "zFilletCrv_dots";
    private const string KeyKeepArcs = "zFilletCrv_keepArcs";

    private const int DropW = 140;
    private const int LabelW = 60;
    private const int ModeSegW = 180;

    /// <summary>
    /// True only around this form's own Replace calls, so OnObjectReplaced updates the map without
    /// queuing a refresh. _needsRefresh is set by outside replacements and cleared by OnIdle.
    /// _confirmed is set only by Done.
    /// </summary>
    private bool _isOurReplace;
    private bool _needsRefresh;
    private bool _confirmed;
    private Label _valueRowLabel;
    /// <summary>
    /// Duplicates of the geometry at open time. Every preview and the final result start from
    /// these, so fillets never stack on an earlier preview.
    /// </summary>
    private Dictionary<Guid, GeometryBase> _initialSnapshot = [];
    private readonly Dictionary<Guid, System.Drawing.Color> _originalColors = [];
    private readonly FilletCrvConduit _conduit = new();

    private readonly ZSegment _modeDrop = new(["By Radius", "By Distance"]) { Width = ModeSegW };

    private readonly ZNumberField _valueStepper = new() { MinValue = 0, MaxValue = 1e9, VisualMax = 10, DecimalPlaces = 2, Increment = StepSize, Width = ModeSegW };

    private readonly ZCheckBox _chkOriginal = new() { Text = "Original", Checked = false };
    private readonly ZCheckBox _chkCircles = new() { Text = "Circles", Checked = true };
    private readonly ZCheckBox _chkDots = new() { Text = "Radius", Checked = true };
    private readonly ZCheckBox _chkKeepArcs = new() { Text = "Retain Existing Arcs", Checked = false };

    private readonly Button _btnDone = ZDialog.Btn("Done");
    private readonly Button _btnCancel = ZDialog.Btn("Cancel");
    private readonly Button _btnReset = ZDialog.Btn("Reset");

    public FilletCrvDialog(List<Guid> originalIds, RhinoDoc doc)
    {
        _doc = doc;
        // Duplicate ids are dropped so no curve is replaced or counted twice.
        _originalIds = [.. originalIds.Distinct()];

        Title = "Fillet Curves";
        ZDialog.MakeFixed(this);

        // LoadSettings must precede InitUI so the value label matches the loaded mode. The
        // snapshot must exist before InitUI, whose last step builds the first preview from it.
        LoadSettings();
        TakeInitialSnapshot();
        InitUI();

        _conduit.Enabled = true;
        _doc.Views.Redraw();

        RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
        RhinoApp.Idle += OnIdle;
        Closed += OnClosedHandler;
    }

    /// <summary>
    /// Ids with no object or no geometry get no snapshot, and every later loop skips them.
    /// Non-curve geometry is copied but never filleted; only curves get a colour and a dimmed
    /// conduit copy.
    /// </summary>
    private void TakeInitialSnapshot()
    {
        _initialSnapshot.Clear();
        _originalColors.Clear();
        _conduit.OriginalCurves.Clear();
        foreach (var id in _originalIds)
        {
            var obj = _doc.Objects.Find(id);
            var geo = obj?.Geometry;
            if (geo == null) continue;
            _initialSnapshot[id] = geo.Duplicate();
            if (geo is Curve crv)
            {
                var color = obj.Attributes.DrawColor(_doc);
                _originalColors[id] = color;
                var dimmed = ReduceSaturation(color, SaturationFactor);
                _conduit.OriginalCurves.Add((crv.DuplicateCurve(), dimmed));
            }
        }
    }

    private const float SaturationFactor = 0.5f;

    /// <summary>
    /// Converts to HSL through System.Drawing's hue, saturation and brightness, scales saturation,
    /// and converts back. The result is opaque. For example, pure red (255,0,0) gives h=0, s=0.5,
    /// l=0.5, so q=0.75 and p=0.25, which yields (191,63,63).
    /// </summary>
    private static System.Drawing.Color ReduceSaturation(System.Drawing.Color c, float factor)
    {
        var h = c.GetHue();
        var s = c.GetSaturation() * factor;
        var l = c.GetBrightness();
        // With a factor of 0.5 this branch is reached only for input that is already grey. The
        // lightness becomes the grey level.
        if (s == 0f)
        {
            var gray = Math.Clamp((int)(l * 255), 0, 255);
            return System.Drawing.Color.FromArgb(gray, gray, gray);
        }
        var q = l < 0.5f ? l * (1 + s) : l + s - l * s;
        var p = 2 * l - q;
        return System.Drawing.Color.FromArgb(
            HueChannel(p, q, (h / 360f) + (1f / 3f)),
            HueChannel(p, q, h / 360f),
            HueChannel(p, q, (h / 360f) - (1f / 3f)));
    }

    /// <summary>
    /// Standard HSL channel helper. t comes in between -1/3 and 4/3, so one wrap brings it into
    /// 0..1. The value is clamped and truncated to 0..255, so 0.75 becomes 191.
    /// </summary>
    private static int HueChannel(float p, float q, float t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        var v = t < 1f / 6 ? p + ((q - p) * 6 * t) :
                t < 1f / 2 ? q :
                t < 2f / 3 ? p + ((q - p) * ((2f / 3) - t) * 6) :
                p;
        return (int)(Math.Clamp(v, 0, 1) * 255);
    }

    // ────────────────────────────────────────────────────────────────────────────
    // UI
    // ────────────────────────────────────────────────────────────────────────────

    private void InitUI()
    {
        _valueStepper.LabelOutside = true;
        var sp = new Size(4, 4);
        var pad = new Padding(8);

        var modeLabel = new Label { Text = "Mode", Width = 45, VerticalAlignment = VerticalAlignment.Center };
        var modeRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { modeLabel, new StackLayoutItem(_modeDrop, expand: true) }
        };

        _valueRowLabel = new Label
        {
            Text = _modeDrop.SelectedIndex == 0 ? "Radius" : "Distance",
            Width = 45,
            VerticalAlignment = VerticalAlignment.Center
        };
        var valueRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _valueRowLabel, new StackLayoutItem(_valueStepper, expand: true) }
        };

        _chkKeepArcs.ToolTip = "On: existing arcs keep their own radius,\nonly line-line corners are filleted.\nOff: the curve is straightened first, so\nevery corner (including former line-arc\njoins) gets this same Radius/Distance.";

        var sectionBody = ZDialog.VStack(6, HorizontalAlignment.Stretch, modeRow, valueRow, _chkKeepArcs);
        sectionBody.Padding = pad;

        var guideGrid = new TableLayout
        {
            Padding = new Padding(8),
            Spacing = sp,
            Rows =
            {
                new TableRow(
                    new TableCell(_chkOriginal, true),
                    new TableCell(_chkCircles, true),
                    new TableCell(_chkDots, true))
            }
        };

        // 140 + 60 + 49 = 249 px, shared by both group panels so they line up.
        const int SectionW = DropW + LabelW + 49;
        var mainLayout = new DynamicLayout { Padding = new Padding(15), Spacing = new Size(0, 8) };
        mainLayout.Add(new GroupBox
        {
            Text = "FILLET",
            ToolTip = "Fillet mode and size.\nBy Radius: arc radius.\nBy Distance: trim length from each\ncorner.\nValue <= tolerance: sharpen corners\nonly, no arcs.",
            Content = new Panel { Content = sectionBody, Width = SectionW }
        });
        mainLayout.Add(new GroupBox
        {
            Text = "GUIDE",
            ToolTip = "Toggle preview overlays: input geometry,\nfillet arc circles, and radius labels.",
            Content = new Panel { Content = guideGrid, Width = SectionW }
        });
        mainLayout.Add(ZDialog.ButtonRow([_btnReset], [_btnDone, _btnCancel]));
        Content = mainLayout;

        // The label is updated first, then the preview is rebuilt with the new mode.
        _modeDrop.SelectedIndexChanged += (_, _) => { _valueRowLabel.Text = _modeDrop.SelectedIndex == 0 ? "Radius" : "Distance"; ApplyFilletsFromSnapshot(); };
        _valueStepper.ValueChanged += (_, _) => ApplyFilletsFromSnapshot();
        _chkKeepArcs.CheckedChanged += (_, _) => ApplyFilletsFromSnapshot();
        // A null Checked state counts as shown.
        _chkOriginal.CheckedChanged += (_, _) => { _conduit.ShowOriginal = _chkOriginal.Checked ?? true; _doc.Views.Redraw(); };
        _chkCircles.CheckedChanged += (_, _) => { _conduit.ShowGuides = _chkCircles.Checked ?? true; _doc.Views.Redraw(); };
        _chkDots.CheckedChanged += (_, _) => { _conduit.ShowDots = _chkDots.Checked ?? true; _doc.Views.Redraw(); };
        // _confirmed must be set before Close, because the Closed handler reads it to decide
        // whether to commit. Settings are saved only on Done.
        _btnDone.Click += (_, _) => { _confirmed = true; SaveSettings(); Close(); };
        // Cancel relies on the Closed handler reverting every curve to the snapshot.
        _btnCancel.Click += (_, _) => Close();
        // Restores defaults (By Radius, 2.0, circles and labels on, original and retain-arcs off)
        // without saving them, then rebuilds the preview.
        _btnReset.Click += (_, _) =>
        {
            LoadSettings(true);
            _valueRowLabel.Text = _modeDrop.SelectedIndex == 0 ? "Radius" : "Distance";
            ApplyFilletsFromSnapshot();
        };

        ApplyFilletsFromSnapshot();
    }

    // ────────────────────────────────────────────────────────────────────────────
    // Core: replace curves in model and update conduit
    // ────────────────────────────────────────────────────────────────────────────

    private void ApplyFilletsFromSnapshot()
    {
        // A value at or below the model tolerance switches to sharpening corners with no arcs.
        // Since the field allows 0, a value of 0 always sharpens.
        var val = _valueStepper.Value;
        var tol = _doc.ModelAbsoluteTolerance;
        var isDistance = _modeDrop.SelectedIndex == 1;
        var isBelowTol = val <= tol;
        var keepArcs = _chkKeepArcs.Checked ?? false;

        // Preview swaps stay out of undo history. The finally block restores the previous
        // recording state and the flag even if a fillet call throws.
        var prevRecording = _doc.UndoRecordingEnabled;
        _doc.UndoRecordingEnabled = false;
        _isOurReplace = true;
        try
        {
            var arcs = new List<Arc>();
            foreach (var id in _originalIds)
            {
                if (!_initialSnapshot.TryGetValue(id, out var snap)) continue;
                if (snap is not Curve crv) continue;

                Curve? filletedOutput;
                if (isBelowTol)
                    filletedOutput = keepArcs
                        ? FilletCrvCore.SharpenKeepArcs(crv.DuplicateCurve(), tol)
                        : FilletCrvCore.SharpenDiscardArcs(crv.DuplicateCurve(), tol);
                else
                    filletedOutput = FilletCrvCore.FilletAll(crv.DuplicateCurve(), val, isDistance, tol, keepArcs);
                // When the fillet or sharpen call returns null, a plain copy of the snapshot is
                // shown, so the object stays at its original shape.
                var newCurve = filletedOutput ?? crv.DuplicateCurve();

                ReplaceCurrentObject(id, newCurve);

                // Arcs are gathered from what is actually placed in the document, including the
                // fallback copy.
                FilletCrvCore.CollectArcs(newCurve, arcs, tol);
            }

            // The arc list is swapped in whole, so the conduit never sees a half-filled list.
            _conduit.Arcs = arcs;
        }
        finally
        {
            _isOurReplace = false;
            _doc.UndoRecordingEnabled = prevRecording;
        }

        _doc.Views.Redraw();
    }

    /// <summary>
    /// Only reached inside the Closed handler's guard, which has already turned off undo recording
    /// and set _isOurReplace.
    /// </summary>
    private void RevertAllToSnapshot()
    {
        foreach (var id in _originalIds)
        {
            if (!_initialSnapshot.TryGetValue(id, out var snap)) continue;
            if (snap is not Curve origCurve) continue;
            ReplaceCurrentObject(id, (Curve)origCurve.Duplicate());
        }
    }

    /// <summary>
    /// Uses the mapped id first. If that object is gone or was never mapped, it falls back to the
    /// original id, and returns null when neither exists.
    /// </summary>
    private RhinoObject? FindCurrentObject(Guid origId)
    {
        if (_replacements.TryGetValue(origId, out var currentId))
        {
            var obj = _doc.Objects.Find(currentId);
            if (obj != null) return obj;
        }
        return _doc.Objects.Find(origId);
    }

    private void ReplaceCurrentObject(Guid origId, Curve newCurve)
    {
        var cur = FindCurrentObject(origId);
        // Curves deleted while the form is open are skipped without error.
        if (cur == null) return;
        _doc.Objects.Replace(new ObjRef(cur), newCurve);
    }

    // ────────────────────────────────────────────────────────────────────────────
    // Document events
    // ────────────────────────────────────────────────────────────────────────────

    private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        // Replacements in other open documents are ignored.
        if (e.OldRhinoObject.Document != _doc) return;
        var oldId = e.OldRhinoObject.Id;

        // The old id may be an original id or one that was already mapped, so later replacements
        // keep the map pointing at the newest object.
        Guid? origId = null;
        if (_originalIds.Contains(oldId))
            origId = oldId;
        else
            foreach (var kvp in _replacements)
                if (kvp.Value == oldId) { origId = kvp.Key; break; }

        if (origId == null) return;

        _replacements[origId.Value] = e.NewRhinoObject.Id;
        // Only replacements made outside this form queue a refresh.
        if (!_isOurReplace)
            _needsRefresh = true;
    }

    /// <summary>
    /// Deferred to idle so several outside edits cause one redraw. It re-collects arcs from the
    /// current document geometry and does not recompute fillets.
    /// </summary>
    private void OnIdle(object? sender, EventArgs e)
    {
        if (!_needsRefresh) return;
        _needsRefresh = false;

        var arcs = new List<Arc>();
        var tol = _doc.ModelAbsoluteTolerance;
        foreach (var id in _originalIds)
        {
            var obj = FindCurrentObject(id);
            if (obj is not { Geometry: Curve crv }) continue;
            FilletCrvCore.CollectArcs(crv, arcs, tol);
        }
        _conduit.Arcs = arcs;
        _doc.Views.Redraw();
    }

    // ────────────────────────────────────────────────────────────────────────────
    // Settings persistence
    // ────────────────────────────────────────────────────────────────────────────

    private void LoadSettings(bool defaultsOnly = false)
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        // When defaultsOnly is true, stored values are ignored entirely.
        _modeDrop.SelectedIndex = defaultsOnly ? 0 : s.GetInteger(KeyMode, 0);
        var savedVal = defaultsOnly ? DefaultValue : s.GetDouble(KeyValue, DefaultValue);
        // A stored value of zero or below is replaced by 2.0.
        _valueStepper.Value = savedVal > 0 ? savedVal : DefaultValue;
        // With defaultsOnly, circles and labels come out on and the original overlay off.
        _conduit.ShowGuides = defaultsOnly || s.GetBool(KeyGuides, true);
        _conduit.ShowOriginal = !defaultsOnly && s.GetBool(KeyOriginal, false);
        _conduit.ShowDots = defaultsOnly || s.GetBool(KeyDots, true);
        _chkCircles.Checked = _conduit.ShowGuides;
        _chkOriginal.Checked = _conduit.ShowOriginal;
        _chkDots.Checked = _conduit.ShowDots;
        _chkKeepArcs.Checked = !defaultsOnly && s.GetBool(KeyKeepArcs, false);
    }

    /// <summary>
    /// Persists exactly the state that LoadSettings reads back.
    /// </summary>
    private void SaveSettings()
    {
        var s = BrabeVikPlugIn.Instance.Settings;
        s.SetInteger(KeyMode, _modeDrop.SelectedIndex);
        s.SetDouble(KeyValue, _valueStepper.Value);
        s.SetBool(KeyGuides, _conduit.ShowGuides);
        s.SetBool(KeyOriginal, _conduit.ShowOriginal);
        s.SetBool(KeyDots, _conduit.ShowDots);
        s.SetBool(KeyKeepArcs, _chkKeepArcs.Checked ?? false);
    }

    /// <summary>
    /// Idle is detached first, so no refresh runs while the curves are being reverted and
    /// committed.
    /// </summary>
    private void OnClosedHandler(object? sender, EventArgs e)
    {
        RhinoApp.Idle -= OnIdle;
        _conduit.Enabled = false;

        var tol = _doc.ModelAbsoluteTolerance;
        var val = _valueStepper.Value;
        var isDistance = _modeDrop.SelectedIndex == 1;
        var isBelowTol = val <= tol;
        var keepArcs = _chkKeepArcs.Checked ?? false;

        // The final curves are computed from the snapshot before reverting, using the UI values as
        // they stand at close.
        Dictionary<Guid, Curve>? realFilleted = null;
        if (_confirmed)
        {
            realFilleted = [];
            foreach (var id in _originalIds)
            {
                if (!_initialSnapshot.TryGetValue(id, out var snap)) continue;
                if (snap is not Curve crv) continue;
                Curve? fresult;
                if (isBelowTol)
                    fresult = keepArcs
                        ? FilletCrvCore.SharpenKeepArcs(crv.DuplicateCurve(), tol)
                        : FilletCrvCore.SharpenDiscardArcs(crv.DuplicateCurve(), tol);
                else
                    fresult = FilletCrvCore.FilletAll(crv.DuplicateCurve(), val, isDistance, tol, keepArcs);
                if (fresult != null) realFilleted[id] = fresult;
            }
        }

        var prevRecording = _doc.UndoRecordingEnabled;
        _doc.UndoRecordingEnabled = false;
        _isOurReplace = true;
        try
        {
            // Reverting without undo makes the document match its pre-dialog state. The committed
            // replacement that follows then forms one undo step back to the originals.
            RevertAllToSnapshot();
        }
        finally
        {
            _isOurReplace = false;
            _doc.UndoRecordingEnabled = prevRecording;
        }

        // Detached only after the revert, so the revert's replacements still update the map that
        // ReplaceCurrentObject uses.
        RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;

        // If every fillet call returned null, nothing is recorded and the curves stay as they
        // were.
        if (realFilleted is { Count: > 0 })
        {
            var record = _doc.BeginUndoRecord("zFilletCrv");
            _isOurReplace = true;
            try
            {
                foreach (var (id, filleted) in realFilleted)
                    ReplaceCurrentObject(id, filleted);
            }
            finally { _isOurReplace = false; }
            _doc.EndUndoRecord(record);
        }

        _doc.Views.Redraw();
    }
}
