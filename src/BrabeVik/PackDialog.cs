/*
 * Previews a packing layout for a list of object units inside a rectangle boundary curve, and
 * applies that layout to the document only when the user bakes it. The constructor builds the UI
 * and loads the stored settings. It then wires the events, adds the boundary curve to the document
 * with its grips on, and draws the first preview. Each setting change and each grip edit of the
 * boundary reruns UpdatePreview. UpdatePreview straightens and drops each unit, sorts the units by
 * footprint area and passes them to ZPackAlgorithms.Pack with a containment callback. It then
 * stores each unit's placed transform for PackConduit to draw. Bake transforms the real objects
 * under one undo record, and closing without baking deletes the boundary curve.
 */
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Color = System.Drawing.Color;

namespace BrabeVik;

// ─────────────────────────────────────────────────────────────────────────────
// 外框矩形：由兩角點定出平面長寬，點第二角點時即時顯示框線
// 拖曳外框 grip 後，依修改後的 curve 重新排列並檢查物件是否超出
// ─────────────────────────────────────────────────────────────────────────────

public class PackDialog : Form
{
    private readonly RhinoDoc _doc;
    private readonly List<ZObjectUnit> _dataList;
    private readonly PackConduit _conduit;

    /// <summary>
    /// Curve used for the pack width, the top-left anchor and the containment test; after a grip
    /// edit it is replaced by the document's new geometry, and while null no width limit or
    /// containment check applies.
    /// </summary>
    private Curve? _boundaryCurve;
    /// <summary>
    /// Set only once the boundary object was found and its grips turned on, so OnClosed undoes the
    /// grips and event hooks only when they were actually set up.
    /// </summary>
    private bool _editingBoundary;
    /// <summary>
    /// _liveDirty records that the boundary changed since the last recompute; _liveIdleHooked keeps
    /// OnBoundaryIdle subscribed at most once at a time.
    /// </summary>
    private bool _liveDirty;
    private bool _liveIdleHooked;

    /// <summary>
    /// Boundary turns red while any item overflows and returns to black once every item fits.
    /// </summary>
    private static readonly Color BoundaryColorOk = Color.Black;
    private static readonly Color BoundaryColorOverflow = Color.Red;

    private const int SettingControlW = 160;

    // 持久化 keys（Rhino PersistentSettings，跨次開啟保留設定）
    private const string KeyGap         = "zPackObjects_gap";
    private const string KeyStraighten  = "zPackObjects_straighten";
    private const string KeyAutoFlip    = "zPackObjects_autoFlip";
    private const string KeyAlgorithm   = "zPackObjects_algorithm";

    private bool _baked;
    private Guid _boundaryId = Guid.Empty;

    private readonly ZNumberField _gap          = new() { Value = 0.5, MinValue = 0, MaxValue = 1000000, VisualMax = 1, DecimalPlaces = 2, Increment = 0.05, Width = SettingControlW };
    private readonly ZCheckBox   _straighten    = new() { Text = "Auto Straighten" };
    private readonly ZCheckBox   _autoFlip      = new() { Text = "Auto Vertical Flip" };
    // SEGMENT ALGORITHM
    private readonly ZSegment    _algorithm     = new(["Skyline", "MaxRects"]) { Width = SettingControlW };

    public PackDialog(List<ZObjectUnit> dataList, RhinoDoc doc, Point3d[] boundaryCorners)
    {
        _doc = doc;
        _dataList = dataList;
        Title = "Pack Objects";

        _conduit = new PackConduit(_dataList) { Enabled = true };
        ZDialog.MakeFixed(this);

        InitUI();
        LoadSettings();
        BindEvents();
        CreateBoundary(boundaryCorners);
        UpdatePreview();
    }

    /// <summary>
    /// With defaultsOnly the stored values are ignored: gap 0.5, both checkboxes on and MaxRects
    /// (index 1). A stored algorithm index is clamped to 0..1, so a stored 5 becomes 1 and can
    /// never select past the two segments.
    /// </summary>
    private void LoadSettings(bool defaultsOnly = false)
    {
        var settings = BrabeVikPlugIn.Instance.Settings;
        _gap.Value = defaultsOnly ? 0.5 : settings.GetDouble(KeyGap, 0.5);
        _straighten.Checked = defaultsOnly || settings.GetBool(KeyStraighten, true);
        _autoFlip.Checked = defaultsOnly || settings.GetBool(KeyAutoFlip, true);
        _algorithm.SelectedIndex = defaultsOnly ? 1 : Math.Clamp(settings.GetInteger(KeyAlgorithm, 1), 0, 1);
    }

    /// <summary>
    /// Called only from Bake, so a cancelled session leaves the stored settings unchanged.
    /// </summary>
    private void SaveSettings()
    {
        var settings = BrabeVikPlugIn.Instance.Settings;
        settings.SetDouble(KeyGap, _gap.Value);
        settings.SetBool(KeyStraighten, _straighten.Checked ?? true);
        settings.SetBool(KeyAutoFlip, _autoFlip.Checked ?? false);
        settings.SetInteger(KeyAlgorithm, _algorithm.SelectedIndex);
    }

    // ─────────────── UI ───────────────

    private readonly Button _btnOk     = ZDialog.Btn("Bake");
    private readonly Button _btnCancel = ZDialog.Btn("Cancel");
    private readonly Button _btnReset  = ZDialog.Btn("Reset");

    private void InitUI()
    {
        Padding = new Padding(12);
        var gbPad = new Padding(10);

        var layout = new DynamicLayout { Spacing = new Size(0, 8) };
        var settingBox = new StackLayout { Spacing = 0, Padding = gbPad };

        // ALGORITHM SELECT
        var algorithmRow = ZDialog.SegmentRow("Algorithm", _algorithm,
            "The bin-packing algorithm used to lay\nout objects.",
            new[]
            {
                "Skyline: fits items into the shallowest\navailable gap (fast).",
                "MaxRects: best-fits into all leftover\nfree rectangles (tightest, slower).",
            });
        ZDialog.AddSpaced(settingBox, algorithmRow, 6);

        // GAP
        var gapRow = ZDialog.NumberFieldRow("Gap", _gap,
            "Spacing left between objects and\nbetween rows/boundary.");
        ZDialog.AddSpaced(settingBox, gapRow, 6);

        // STRAIGHTEN + AUTO FLIP
        _straighten.ToolTip = "When on, each object is rotated so its\nlongest edge is parallel to world X\nbefore packing.";
        _autoFlip.ToolTip   = "When on, each object is flipped 180\ndegrees if its top face has a larger\narea than its bottom face, so the larger\nflat face ends up facing down.";
        // Both checkboxes share one two-column grid sized to fit inside the 278-wide settings
        // panel below.
        var transformGrid = ZDialog.CheckGrid2(258, _straighten, _autoFlip);
        ZDialog.AddSpaced(settingBox, transformGrid, 6);

        layout.Add(new GroupBox { Text = "SETTING", Content = new Panel { Content = settingBox, Width = 278 } });
        layout.Add(ZDialog.ButtonRow(new[] { _btnReset }, new[] { _btnOk, _btnCancel }));
        Content = layout;
    }

    private void BindEvents()
    {
        // Every setting change reruns the full recompute and redraw; no partial update path
        // exists.
        _gap.ValueChanged += (_, _) => UpdatePreview();
        _straighten.CheckedChanged += (_, _) => UpdatePreview();
        _autoFlip.CheckedChanged += (_, _) => UpdatePreview();
        _algorithm.SelectedIndexChanged += (_, _) => UpdatePreview();

        _btnOk.Click += (_, _) => Bake();
        _btnCancel.Click += (_, _) => Close();

        // Reset only restores the defaults in the controls and previews them; nothing is saved
        // until Bake.
        _btnReset.Click += (_, _) =>
        {
            LoadSettings(true);
            UpdatePreview();
        };
    }

    // ─────────────── Boundary（兩角點定矩形） ───────────────

    private void CreateBoundary(Point3d[] corners)
    {
        // Repeats the first corner to close the rectangle, so corners must hold four points in
        // order around the rectangle, as PickRectangleCorners returns them.
        var polyline = new Polyline(new[]
        {
            corners[0], corners[1], corners[2], corners[3], corners[0]
        });
        var curve = polyline.ToPolylineCurve();

        var attributes = new ObjectAttributes
        {
            Name = "zPackObjects_boundary",
            ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = BoundaryColorOk
        };
        _boundaryId = _doc.Objects.AddCurve(curve, attributes);
        _boundaryCurve = curve;
        _doc.Views.Redraw();

        // The curve is selected with grips on so the user can drag its points while the dialog
        // stays open; the replace hook is only attached when the object is found.
        var boundaryObj = _doc.Objects.FindId(_boundaryId);
        if (boundaryObj != null)
        {
            _doc.Objects.UnselectAll();
            boundaryObj.Select(true);
            boundaryObj.GripsOn = true;

            _editingBoundary = true;
            // Static event, so the handler keeps this dialog reachable until OnClosed unsubscribes
            // it.
            RhinoDoc.ReplaceRhinoObject += OnBoundaryReplaced;
        }
    }

    /// <summary>
    /// 圈選矩形：第一次點一角點，第二次點對角，得出矩形四角
    /// </summary>
    public static Point3d[]? PickRectangleCorners()
    {
        // Both picks are flattened to Z=0 and cancelling either one returns null. Corners come
        // back as p1, (p3.X, p1.Y), p3, (p1.X, p3.Y): p1=(0,0) and p3=(10,5) give (0,0), (10,0),
        // (10,5), (0,5).
        var getFirst = new GetPoint();
        getFirst.SetCommandPrompt("First corner of boundary rectangle");
        getFirst.Get();
        if (getFirst.CommandResult() != Result.Success)
            return null;

        var p1 = getFirst.Point();
        p1.Z = 0;

        var getSecond = new GetPoint();
        getSecond.SetCommandPrompt("Opposite corner of boundary rectangle");
        // While the cursor moves, draws the same axis-aligned rectangle that will be returned,
        // using the current cursor point as the opposite corner.
        getSecond.DynamicDraw += (_, e) =>
        {
            var p2 = e.CurrentPoint;
            p2.Z = 0;
            var preview = new[]
            {
                p1,
                new Point3d(p2.X, p1.Y, 0),
                p2,
                new Point3d(p1.X, p2.Y, 0),
                p1,
            };
            e.Display.DrawPolyline(preview, Color.Red, 2);
        };
        getSecond.Get();
        if (getSecond.CommandResult() != Result.Success)
            return null;

        var p3 = getSecond.Point();
        p3.Z = 0;

        return new[]
        {
            p1,
            new Point3d(p3.X, p1.Y, 0),
            p3,
            new Point3d(p1.X, p3.Y, 0),
        };
    }

    // ─────────────── 即時：grip 編輯後依新 curve 檢查 ───────────────
    // ReplaceRhinoObject 在編輯期間可能多次觸發
    // 用 RhinoApp.Idle 等編輯停下後再一次性重算

    private void OnBoundaryReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        // The event fires for every replaced object in the document, so anything other than this
        // boundary is ignored.
        if (e.ObjectId != _boundaryId)
            return;

        // A grip drag can raise several replace events; they only mark the state dirty, and a
        // single Idle handler does the one recompute afterwards.
        _liveDirty = true;
        if (!_liveIdleHooked)
        {
            _liveIdleHooked = true;
            RhinoApp.Idle += OnBoundaryIdle;
        }
    }

    private void OnBoundaryIdle(object? sender, EventArgs e)
    {
        // Unsubscribed first so the handler runs once per hook; the next replace event hooks it
        // again.
        RhinoApp.Idle -= OnBoundaryIdle;
        _liveIdleHooked = false;
        if (!_liveDirty)
            return;

        _liveDirty = false;
        // The grip edit replaces the geometry, so the curve is re-read by id; if the lookup fails,
        // the previous curve stays in use.
        if (_doc.Objects.FindId(_boundaryId)?.Geometry is Curve curve)
            _boundaryCurve = curve;
        UpdatePreview();
    }

    // ─────────────── Boundary 顏色 ───────────────

    private void SetBoundaryColor(bool overflow)
    {
        if (_boundaryId == Guid.Empty)
            return;
        var boundaryObj = _doc.Objects.FindId(_boundaryId);
        if (boundaryObj == null)
            return;
        var target = overflow ? BoundaryColorOverflow : BoundaryColorOk;
        // Skips the commit when the colour already matches, so repeated previews do not rewrite
        // the object each time.
        if (boundaryObj.Attributes.ObjectColor == target)
            return;
        boundaryObj.Attributes.ObjectColor = target;
        boundaryObj.CommitChanges();
    }

    // ─────────────── UpdatePreview ───────────────

    private void UpdatePreview()
    {
        // Resets every unit so nothing from an earlier preview carries into this layout.
        foreach (var data in _dataList)
            data.CurrentXform = Transform.Identity;

        // An indeterminate checkbox counts as straighten on and flip off.
        bool doStraighten = _straighten.Checked ?? true;
        bool doFlip = _autoFlip.Checked ?? false;
        double gap = _gap.Value;

        // 計算每個物件的轉正變換和足跡
        var items = new List<PackItem>();
        foreach (var data in _dataList)
        {
            // The straighten turns the unit about world Z through its pivot. The flip is a
            // half-turn about X through the same pivot and is multiplied on the left, so it runs
            // after the straighten.
            var straightenTf = doStraighten
                ? Transform.Rotation(ZStraightenMath.ComputeSnapAngle(data), Vector3d.ZAxis, data.PivotCenter)
                : Transform.Identity;
            if (doFlip && ZPackFlipMath.ShouldFlip(data, straightenTf))
                straightenTf = Transform.Rotation(Math.PI, Vector3d.XAxis, data.PivotCenter) * straightenTf;

            // Box of every object in the unit as it will sit after straighten and flip, measured
            // without moving any geometry.
            var bounds = BoundingBox.Empty;
            foreach (var obj in data.Objects)
                bounds.Union(obj.Geometry.GetBoundingBox(straightenTf));

            // Lifts or lowers the unit so its lowest point rests on Z=0: a box Min.Z of -3 gives a
            // +3 move. The footprint keeps its original XY, and placement moves it later.
            var dropTf = Transform.Translation(0.0, 0.0, -bounds.Min.Z);
            var straightenAndDrop = dropTf * straightenTf;

            var footprint = bounds;
            footprint.Transform(dropTf);
            items.Add(new PackItem(data, straightenAndDrop, footprint));
        }

        // 依足跡面積由大到小排序，大的先放
        items.Sort((a, b) => b.Area.CompareTo(a.Area));

        // Items are now sorted largest area first. With a boundary spanning X 0..10 and Y 0..5,
        // the width is 10 and the anchor is (0, 5), the top-left corner. The algorithm index is
        // cast straight to ZPackAlgorithm, so the segment order must match that enum.
        double? boundaryWidth = null;
        var frameLeftTop = Point3d.Origin;
        if (_boundaryCurve != null)
        {
            var boundaryBounds = _boundaryCurve.GetBoundingBox(true);
            boundaryWidth = boundaryBounds.Max.X - boundaryBounds.Min.X;
            frameLeftTop = new Point3d(boundaryBounds.Min.X, boundaryBounds.Max.Y, 0);
        }

        // 交給演算法放置，回傳超出外框的數量
        int overflow = ZPackAlgorithms.Pack(
            (ZPackAlgorithm)_algorithm.SelectedIndex,
            items, gap, boundaryWidth, frameLeftTop,
            FootprintInsideBoundary);

        // Without a boundary curve the overflow count is not shown anywhere.
        if (_boundaryCurve != null)
            SetBoundaryColor(overflow > 0);

        // 套用放置後的 xform
        foreach (var item in items)
            item.Data.CurrentXform = item.PlacedXform;

        UpdateWrapBBox(items);

        _doc.Views.Redraw();
    }

    // 更新 conduit 要畫的足跡外框
    private void UpdateWrapBBox(List<PackItem> items)
    {
        // The list is replaced as a whole, so the conduit never sees a half-built set.
        _conduit.ItemFootprints = items.Select(i => i.PlacedFootprint).ToList();
    }

    // 足跡的四角都不在基準線外
    private bool FootprintInsideBoundary(BoundingBox footprint)
    {
        // With no boundary every footprint counts as inside.
        if (_boundaryCurve == null)
            return true;

        // Only the four footprint corners are tested, at Z=0 in world XY with model tolerance.
        // Only a result of Outside rejects, so a corner lying on the curve counts as inside.
        var corners = new[]
        {
            new Point3d(footprint.Min.X, footprint.Min.Y, 0),
            new Point3d(footprint.Max.X, footprint.Min.Y, 0),
            new Point3d(footprint.Max.X, footprint.Max.Y, 0),
            new Point3d(footprint.Min.X, footprint.Max.Y, 0),
        };
        foreach (var corner in corners)
        {
            var containment = _boundaryCurve.Contains(
                corner, Plane.WorldXY, _doc.ModelAbsoluteTolerance);
            if (containment == PointContainment.Outside)
                return false;
        }
        return true;
    }

    /// <summary>
    /// 排列項目：物件單元、轉正後的足跡與放置結果
    /// </summary>
    private class PackItem : IPackItem
    {
        /// <summary>
        /// Footprint is the straightened, dropped box before placement; Width, Height and Area,
        /// which the sort uses, all come from it.
        /// </summary>
        public ZObjectUnit Data { get; }
        public Transform PlacedXform { get; set; }   // 轉正、落地與放置的累計變換
        public BoundingBox Footprint { get; }
        public BoundingBox PlacedFootprint { get; set; }   // 放置後的足跡

        public double Width => Footprint.Max.X - Footprint.Min.X;
        public double Height => Footprint.Max.Y - Footprint.Min.Y;
        public double Area => Width * Height;

        public PackItem(ZObjectUnit data, Transform straightenAndDrop, BoundingBox footprint)
        {
            Data = data;
            // Starts as the straighten-and-drop transform, so an item that Pack never places still
            // keeps that transform.
            PlacedXform = straightenAndDrop;
            Footprint = footprint;
        }

        public void Place(Transform place)
        {
            // Left multiplication applies the placement after the straighten and drop.
            // PlacedFootprint is derived from the unplaced Footprint rather than from any earlier
            // result.
            PlacedXform = place * PlacedXform;

            var bb = Footprint;
            bb.Transform(place);
            PlacedFootprint = bb;
        }
    }

    /// <summary>
    /// Saves the settings, then transforms every object under one undo record so a single undo
    /// reverts the whole pack; _baked keeps the boundary curve in the document when the dialog
    /// closes.
    /// </summary>
    private void Bake()
    {
        SaveSettings();

        uint undoRecord = _doc.BeginUndoRecord("zPackObjects");

        foreach (var data in _dataList)
        {
            // The final argument replaces each original object with its transformed copy.
            foreach (var id in data.Ids)
                _doc.Objects.Transform(id, data.CurrentXform, true);
        }

        _doc.EndUndoRecord(undoRecord);
        _baked = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Turns grips off and removes both hooks, so no pending Idle recompute can run after
        // close.
        if (_editingBoundary)
        {
            var boundaryObj = _doc.Objects.FindId(_boundaryId);
            if (boundaryObj != null)
                boundaryObj.GripsOn = false;

            RhinoDoc.ReplaceRhinoObject -= OnBoundaryReplaced;
            if (_liveIdleHooked)
            {
                RhinoApp.Idle -= OnBoundaryIdle;
                _liveIdleHooked = false;
            }

            _doc.Objects.UnselectAll();
            _doc.Views.Redraw();
        }

        // 未 Bake 時刪除基準線
        if (!_baked && _boundaryId != Guid.Empty)
            _doc.Objects.Delete(_boundaryId, quiet: true);

        // Disabling the conduit removes the unbaked preview from the views.
        _conduit.Enabled = false;
        _doc.Views.Redraw();

        base.OnClosed(e);
    }
}

// ─────────────── Conduit — 畫物件預覽與足跡外框 ───────────────

class PackConduit : ZPreviewConduit
{
    private readonly List<ZObjectUnit> _dataList;

    public List<BoundingBox> ItemFootprints { get; set; } = new();

    public PackConduit(List<ZObjectUnit> data)
    {
        _dataList = data;
    }

    /// <summary>
    /// Includes each unit's box under its current transform and every placed footprint, so the
    /// view's extents cover the whole preview.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        foreach (var data in _dataList)
        {
            // BoundingBox is a struct, so only this local copy is transformed and data.BBox stays
            // as it was.
            var bb = data.BBox;
            bb.Transform(data.CurrentXform);
            e.IncludeBoundingBox(bb);
        }

        foreach (var footprint in ItemFootprints)
            e.IncludeBoundingBox(footprint);
    }

    /// <summary>
    /// Draws the units first, then the footprint outlines over them.
    /// </summary>
    protected override void PreDrawObjects(DrawEventArgs e)
    {
        foreach (var data in _dataList)
            DrawUnit(e, data);

        foreach (var footprint in ItemFootprints)
            DrawRect(e, footprint, FootprintColor, 1);
    }

    /// <summary>
    /// Draws at Z=0 whatever the box's Z range; (i + 1) % 4 joins the fourth corner back to the
    /// first.
    /// </summary>
    private static void DrawRect(DrawEventArgs e, BoundingBox bb, Color color, int thickness)
    {
        var corners = new[]
        {
            new Point3d(bb.Min.X, bb.Min.Y, 0),
            new Point3d(bb.Max.X, bb.Min.Y, 0),
            new Point3d(bb.Max.X, bb.Max.Y, 0),
            new Point3d(bb.Min.X, bb.Max.Y, 0),
        };
        for (int i = 0; i < 4; i++)
            e.Display.DrawLine(corners[i], corners[(i + 1) % 4], color, thickness);
    }

    private static readonly Color FootprintColor = Color.FromArgb(255, 210, 90, 90);
}
