using Eto.Drawing;
using Eto.Forms;
using Rhino;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Point = Eto.Drawing.Point;

namespace BrabeVik
{
  // Block Manager UI: the action bar (Rename / Layer / Base Point / Reset scale /
  // Purge / Duplicates) plus the sortable block list with per-row visibility,
  // isolate and zoom. Only one manager window is kept open.
  public partial class ZBlockManagerDialog : Form
  {
    /// <summary>
    /// The values double as the names the BRABEVIK_BLOCKSHOT_SORT hook accepts. Default means the
    /// scan's native definition order.
    /// </summary>
    private enum BlockSort
    {
      Default = 0,
      NameAsc = 1,
      NameDesc = 2,
      TotDesc = 3,
      TotAsc = 4,
      ObjDesc = 5,
      ObjAsc = 6,
    }

    // Singleton: bringing the manager back replaces a stale (scan-time) snapshot.
    private static ZBlockManagerDialog _open;
    public static void ShowSingleton(RhinoDoc doc)
    {
      if (_open != null)
      {
        // The reuse path rescans on the UI thread before coming to the front, so the list matches
        // the document when shown.
        _open.RefreshScan();
        _open.BringToFront();
        return;
      }
      // The setup guide runs only before the first manager of a document that has not been guided
      // yet.
      if (!ZBlockEngine.IsGuided(doc)) // first open: guide Block Manager setup
        ZBlockScanGuide.Run(Rhino.UI.RhinoEtoApp.MainWindow, doc);
      _open = new ZBlockManagerDialog(doc);
      // Clearing the field on close lets the next ShowSingleton build a fresh dialog rather than
      // reuse a closed one.
      _open.Closed += (_, _) => _open = null;
      _open.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
      ZWindowMemory.Attach(_open, "zBlockManager");
      _open.Show();

      // Visual test hook: BRABEVIK_BLOCKSHOT_DIR captures the open window to
      // PNG, then closes it.
      string shotDir = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_DIR");
      if (!string.IsNullOrEmpty(shotDir))
      {
        var d = _open;
        // Two nested AsyncInvoke calls put the capture two UI-queue passes after Show(), not
        // inside it. The window's first layout work queued by Show() therefore comes before the
        // shot.
        Application.Instance.AsyncInvoke(() => Application.Instance.AsyncInvoke(() =>
        {
          // Optional: pre-select the first N rows, to exercise the
          // highlight + action states. Set before the shot either way.
          if (int.TryParse(ZTestHooks.Get("BRABEVIK_BLOCKSHOT_SELECTROWS"), out int selectN) && selectN > 0)
          {
            // Selection is keyed by IdefIndex, the same key the row cells and actions use.
            foreach (var r in d._scan.Rows.Take(selectN)) d._multiSelected.Add(r.IdefIndex);
            d.ApplySelectionColors();
          }

          // Optional: a sort order ("<BlockSort>"), for verifying the sort.
          // Writes the first rows' order next to the shot.
          string s = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_SORT");
          // The value is parsed by member name (a number string also parses), so renaming a
          // BlockSort member changes what this hook accepts.
          if (!string.IsNullOrEmpty(s) && Enum.TryParse<BlockSort>(s, out var bs))
          {
            d._sort = bs;
            d.ApplyDisplaySort(false);
            d.RebuildRows();
            File.AppendAllText(Path.Combine(shotDir, "sort_order.txt"),
              string.Join("|", d._scan.Rows.Take(8).Select(r => r.Name + ":" + r.TotalCount)) + "\n");
          }

          ZBlockScanGuide.SaveWindowPng(d, Path.Combine(shotDir, "block_manager.png"));
          d.Close();
        }));
      }
    }

    // Reorders _scan.Rows for display without touching the native def index each
    // row carries: the definition tree (a nested def right below its parent),
    // with the active sort applied among siblings at every level. captureNative
    // rebuilds _nativePos first, so the Default sort and the tie-breaks stay
    // anchored to the scan's native def order.
    private void ApplyDisplaySort(bool captureNative)
    {
      var all = _scan.Rows;
      if (captureNative)
      {
        _nativePos = new Dictionary<int, int>();
        for (int i = 0; i < all.Count; i++) _nativePos[all[i].IdefIndex] = i;
      }
      // _nativePos is captured before this early return, so even a one-row scan has a native
      // position.
      if (all.Count < 2) return;
      // Rows are grouped by parent. Looking up an index with no children yields an empty group, so
      // the recursion ends at leaves.
      var children = all.ToLookup(r => r.ParentIdefIndex);
      var result = new List<ZBlockRow>(all.Count);
      var seen = new HashSet<int>();
      void Emit(ZBlockRow r)
      {
        // seen stops a row from being emitted twice, even if the parent links loop back on
        // themselves.
        if (!seen.Add(r.IdefIndex)) return;
        result.Add(r);
        foreach (var k in Order(children[r.IdefIndex])) Emit(k);
      }
      IOrderedEnumerable<ZBlockRow> Order(IEnumerable<ZBlockRow> g) => _sort switch
      {
        BlockSort.NameAsc => g.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => nativePos(r.IdefIndex)),
        BlockSort.NameDesc => g.OrderByDescending(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => nativePos(r.IdefIndex)),
        BlockSort.TotDesc => g.OrderByDescending(r => r.TopLevelCount).ThenBy(r => nativePos(r.IdefIndex)),
        BlockSort.TotAsc => g.OrderBy(r => r.TopLevelCount).ThenBy(r => nativePos(r.IdefIndex)),
        BlockSort.ObjDesc => g.OrderByDescending(r => r.ObjectCount).ThenBy(r => nativePos(r.IdefIndex)),
        BlockSort.ObjAsc => g.OrderBy(r => r.ObjectCount).ThenBy(r => nativePos(r.IdefIndex)),
        _ => g.OrderBy(r => nativePos(r.IdefIndex)),
      };
      // A row missing from _nativePos sorts after every captured row.
      int nativePos(int idx) => _nativePos.GetValueOrDefault(idx, int.MaxValue);
      // Roots are rows whose ParentIdefIndex is -1. Each root's subtree is emitted before the next
      // root.
      foreach (var r in Order(children[-1])) Emit(r);
      // Anything the tree walk never reached (defensive) is appended after it.
      foreach (var r in all) Emit(r);
      // The reorder is written back into the same list, so everything that indexes _scan.Rows by
      // position sees the display order afterwards.
      _scan.Rows.Clear();
      _scan.Rows.AddRange(result);
    }

    // Sort-header context menu: the column's two orders plus Rhino's own order.
    private void ShowSortMenu(string firstText, BlockSort first, string secondText, BlockSort second)
    {
      void Apply(BlockSort s)
      {
        // Deferred out of the popup's click handler; the sort and rebuild run on the next idle
        // pass.
        Application.Instance.AsyncInvoke(() =>
        {
          _sort = s;
          ApplyDisplaySort(false);
          RebuildRows();
        });
      }
      new ZTextMenuPopup(new()
      {
        (firstText, () => Apply(first), null),
        (secondText, () => Apply(second), null),
        ZTextMenuPopup.Separator,
        ("Rhino order", () => Apply(BlockSort.Default), null),
      }, Mouse.Position).Show();
    }

    // A block with no instance of its own, only used inside other blocks.
    private static bool IsInsideOnly(ZBlockRow r) => !r.IsUnused && r.LayerDisplay.Length == 0 && r.NestedCount > 0;

    private static string LayerText(ZBlockRow r)
    {
      if (r.IsUnused) return "unused";
      return IsInsideOnly(r) ? "(inside parent)" : r.LayerDisplay;
    }

    private readonly RhinoDoc _doc;
    private ZBlockEngine.ScanResult _scan = new ZBlockEngine.ScanResult();
    // Native def order of each row, captured on every scan before
    // ApplyDisplaySort() reorders _scan.Rows in place; the Default sort and
    // the tie-breaks of every other sort use it.
    private Dictionary<int, int> _nativePos = new Dictionary<int, int>();
    private Scrollable _scroll;
    private BlockSort _sort = BlockSort.NameAsc;
    private List<DuplicateGroup> _duplicates = new List<DuplicateGroup>();
    private readonly HashSet<int> _multiSelected = new HashSet<int>();
    private int? _anchorIdefIndex;
    private readonly Dictionary<int, Panel> _nameCells = new Dictionary<int, Panel>();
    private readonly Dictionary<int, Label> _nameLabelsForBold = new Dictionary<int, Label>();
    // Column widths: the block-definition column takes the width left over,
    // the layer column grows with the longest layer text.
    private int NameColW = 150;
    private int LayerColW = 120;
    private const int LayerColMin = 70;
    private const int LayerColMax = 220;
    // Bounds for the name column's measured width (ComputeNameColW).
    private const int NameColMin = 150;
    private const int NameColMax = 320;
    // A model with thousands of defs asks the layout for thousands of controls
    // if the list is populated eagerly; only rows in or near the viewport are
    // built, with spacers standing in for the rest so the scroll extent is right.
    // Row heights are estimated from the average pixels-per-char of sampled names.
    private const int NameColSampleSize = 300;
    private const int RowHeightLineHeight = 17;
    private const int RowHeightBasePadding = 8;
    private const int RowHeightMin = 24;
    /// <summary>
    /// A starting estimate used until ComputeNameColW measures real names.
    /// </summary>
    private float _pxPerChar = 6f;
    private readonly Dictionary<int, int> _rowHeights = new Dictionary<int, int>();
    // Example-text fields: the hint looks like typed text until focused; if
    // focused-and-left empty the hint returns (no real placeholder control
    // in Eto). ExampleValue() reads the hint back as empty.
    private readonly Dictionary<TextBox, string> _exampleDefaults = new Dictionary<TextBox, string>();
    private readonly System.Collections.Generic.HashSet<TextBox> _showingExample = new System.Collections.Generic.HashSet<TextBox>();
    private bool _refreshPending;
    private bool _closed;
    private bool _pendingRescanRequested;
    // Windowed row rendering: rebuilds are throttled while scrolling/resizing.
    private bool _windowRebuildInProgress;
    private bool _windowRebuildPending;
    private const int WindowRebuildIntervalMs = 30;
    private long _lastWindowRebuildTick;
    private bool _windowRebuildTimerArmed;
    private const int WindowBufferRows = 3;
    /// <summary>
    /// A range no real window can produce, so the first RebuildWindow always builds.
    /// </summary>
    private (int, int) _lastWindowRange = (-1, -1);
    private const int IconBtnSize = 24;
    private const int TreeStepW = 14;
    private const int ZoomColW = 36;
    private const int IconGlyphSize = 16;
    private void OnDocChanged(object sender, EventArgs e)
    {
      // Toggle off: document changes are ignored outright, even while this
      // dialog sits open.
      if (!ZBlockScanGuide.AutoRefreshOn) return;
      // Change events are coalesced: at most one scan is queued at a time. Changes that arrive
      // while it is queued or running only set _pendingRescanRequested, so a burst of 500 object
      // additions costs one scan plus at most one follow-up.
      if (_refreshPending) { _pendingRescanRequested = true; return; }
      _refreshPending = true;
      Application.Instance.AsyncInvoke(RunPendingScan);
    }
    private void RunPendingScan()
    {
      // Cleared before the scan starts, so a change that lands while the scan runs still triggers
      // the follow-up scan.
      _pendingRescanRequested = false;
      RefreshScanBackground(() =>
      {
        _refreshPending = false;
        // The follow-up goes back through OnDocChanged, so it re-checks AutoRefreshOn and the
        // pending flag like any other change.
        if (_pendingRescanRequested) OnDocChanged(null, EventArgs.Empty);
      });
    }
    // Shared by the Auto Update path (OnDocChanged/RunPendingScan above) and the
    // actions below: the scan runs off the UI thread, then the result is applied
    // back on it; onComplete (the caller's own pending-flag reset) runs once
    // ApplyDisplaySort()/RebuildRows()/RefreshCountsReadout() have finished.
    private void RefreshScanBackground(System.Action onComplete = null)
    {
      var doc = _doc;
      // The scan runs on a pool thread and the continuation runs off the UI thread. Only the
      // AsyncInvoke below touches _scan and the controls.
      System.Threading.Tasks.Task.Run(() => ZBlockEngine.Scan(doc)).ContinueWith(t =>
      {
        // a faulted or cancelled task has no scan result to apply, but the
        // caller's own pending-flag cleanup (onComplete) still has to run or the
        // next document change would queue forever behind a dead _refreshPending.
        if (t.IsFaulted || t.IsCanceled || _closed) { onComplete?.Invoke(); return; }
        var scan = t.Result;
        Application.Instance.AsyncInvoke(() =>
        {
          try
          {
          // The dialog can close between the scan and this callback. The result is then dropped,
          // and the finally block still releases the caller's pending flag.
          if (_closed) return;
          _scan = scan;
          ApplyDisplaySort(captureNative: true);
          // Selection and anchor are pruned to definitions that still exist, so a deleted or
          // purged block never stays selected or acts as a Shift anchor.
          var validIndices = _scan.Rows.Select(r => r.IdefIndex).ToHashSet();
          _multiSelected.RemoveWhere(idx => !validIndices.Contains(idx));
          if (_anchorIdefIndex.HasValue && !validIndices.Contains(_anchorIdefIndex.Value))
            _anchorIdefIndex = null;
          RebuildRows();
          RefreshCountsReadout();
          }
          finally { onComplete?.Invoke(); }
        });
      });
    }
    private void OnRhinoSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
    {
      // These Rhino events are raised for every open document; only this dialog's document is
      // handled.
      if (!ReferenceEquals(e.Document, _doc)) return;
      Application.Instance.AsyncInvoke(() =>
      {
        var idxList = _doc.Objects.GetSelectedObjects(false, false)
          .OfType<InstanceObject>()
          .Select(o => o.InstanceDefinition.Index)
          .Where(idx => idx >= 0)
          .Distinct()
          .ToList();
        // An empty Rhino selection leaves the list selection alone.
        if (idxList.Count == 0) return;
        _multiSelected.Clear();
        foreach (var idx in idxList) _multiSelected.Add(idx);
        // The first picked definition becomes the anchor for a later Shift+click.
        _anchorIdefIndex = idxList[0];
        EnsureRowVisible(idxList[0]);
        ApplySelectionColors();
      });
    }
    private void EnsureRowVisible(int idefIndex)
    {
      int rowIdx = _scan.Rows.FindIndex(r => r.IdefIndex == idefIndex);
      if (rowIdx < 0) return;
      int rowTop = 0;
      // The row top is summed from the same estimated heights the spacers use, so it matches the
      // scroll position that RebuildWindow lays out.
      for (int i = 0; i < rowIdx; i++) rowTop += RowHeightFor(_scan.Rows[i].IdefIndex);
      int rowBottom = rowTop + RowHeightFor(idefIndex);
      int viewportH = _scroll.ClientSize.Height;
      int scrollY = _scroll.ScrollPosition.Y;
      int viewBot = scrollY + viewportH;
      if (rowTop < scrollY)
        _scroll.ScrollPosition = new Point(_scroll.ScrollPosition.X, rowTop);
      else if (rowBottom > viewBot && viewportH > 0)
        _scroll.ScrollPosition = new Point(_scroll.ScrollPosition.X, Math.Max(0, rowBottom - viewportH));
      else return;
      RebuildWindow(force: true);
    }
    private void OnRhinoDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e)
    {
      if (!ReferenceEquals(e.Document, _doc)) return;
      Application.Instance.AsyncInvoke(Deselect);
    }
    public ZBlockManagerDialog(RhinoDoc doc)
    {
      _doc = doc;
      Title = "Block Manager";
      Resizable = true;
      Padding = new Padding(12);
      MinimumSize = new Size(760, 420);
      // Fixed content width; only the height is open for the user to resize.
      ClientSize = new Size(760, 740);
      Shown += (s, e) => ZTheme.LockHorizontalResize(this);
      // Widths depend on _scroll.ClientSize, which is only real once shown, so the rows are
      // rebuilt then.
      Shown += (s, e) => { if (_scan.Rows.Count > 0) RebuildRows(); };
      BuildUI();
      RefreshScan();
      // These Rhino events are static. OnDone must remove every one of them, or Rhino keeps
      // calling into a closed dialog.
      Rhino.RhinoApp.Closing += OnRhinoClosing;
      Rhino.RhinoDoc.CloseDocument += OnDocClosed;
      Rhino.RhinoDoc.NewDocument += OnDocClosed;
      Rhino.RhinoDoc.AddRhinoObject += OnDocChanged;
      Rhino.RhinoDoc.DeleteRhinoObject += OnDocChanged;
      Rhino.RhinoDoc.ReplaceRhinoObject += OnDocChanged;
      Rhino.RhinoDoc.SelectObjects += OnRhinoSelectionChanged;
      Rhino.RhinoDoc.DeselectAllObjects += OnRhinoDeselectAll;
      KeyDown += (s, e) =>
      {
        if (e.Key == Keys.Escape && _multiSelected.Count > 0)
        { Deselect(); e.Handled = true; }
        else if (e.Key == Keys.Delete && _multiSelected.Count > 0
          // never hijack Delete while a text box is being typed in
          // (the WPF textbox has keyboard focus then)
          && !(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox))
        { e.Handled = true; var sel = _multiSelected.ToList();
          Application.Instance.AsyncInvoke(() => DoDeleteBlocks(sel)); }
      };
      Closed += (s, e) => OnDone();
    }
    private void OnRhinoClosing(object sender, EventArgs e)
    {
      // Close the manager on its own when Rhino closes, so Rhino's quit is not
      // left hanging behind a modeless dialog.
      Close();
    }
    // The manager holds one document: it closes with it.
    private void OnDocClosed(object sender, DocumentEventArgs e) => Close();
    private void OnDone()
    {
      // Set first so in-flight background scans drop their results.
      _closed = true;
      Rhino.RhinoApp.Closing -= OnRhinoClosing;
      Rhino.RhinoDoc.CloseDocument -= OnDocClosed;
      Rhino.RhinoDoc.NewDocument -= OnDocClosed;
      Rhino.RhinoDoc.AddRhinoObject -= OnDocChanged;
      Rhino.RhinoDoc.DeleteRhinoObject -= OnDocChanged;
      Rhino.RhinoDoc.ReplaceRhinoObject -= OnDocChanged;
      Rhino.RhinoDoc.SelectObjects -= OnRhinoSelectionChanged;
      Rhino.RhinoDoc.DeselectAllObjects -= OnRhinoDeselectAll;
    }
    private void BuildUI()
    {
      _scroll = new Scrollable { ExpandContentWidth = true, Border = BorderType.None };
      // A click on empty list space clears the selection. Row and button handlers set Handled to
      // keep their own clicks from ending here.
      _scroll.MouseDown += (s, e) => Deselect();
      // rebuild the rendered window of rows as the viewport scrolls or resizes
      // (throttled in RequestRebuildWindow).
      _scroll.Scroll += (s, e) => RequestRebuildWindow();
      _scroll.SizeChanged += (s, e) => RequestRebuildWindow();
      var countsReadout = BuildCountsReadout();
      var actions = BuildToolActionsGroup();
      var rescan = ZDialog.Btn("Rescan");
      rescan.Click += (s, e) => RefreshScan();
      var ok = ZDialog.Btn("OK");
      ok.Click += (s, e) => Close();
      var cancel = ZDialog.Btn("Cancel");
      cancel.Click += (s, e) => Close();
      var layout = new DynamicLayout { Spacing = new Size(6, 8) };
      layout.Add(countsReadout);
      layout.Add(new Panel { Content = _scroll, Padding = new Padding(8, 0, 0, 8) }, yscale: true);
      layout.Add(actions);
      layout.Add(ZDialog.ButtonRow(new[] { rescan }, new[] { ok, cancel }));
      Content = layout;
    }
    // Summary line: definitions in the file, managed rows, unused ones and the
    // selection count.
    private string CountsReadoutText()
    {
      // Counts live definitions in the document table, so it can differ from the managed row
      // count.
      var defs = _doc.InstanceDefinitions.Count(d => d != null && !d.IsDeleted);
      var managed = _scan.Rows.Count;
      var unusedCount = _scan.Rows.Count(r => r.IsUnused);
      return $"{defs:N0} in file, {managed:N0} managed, {unusedCount:N0} unused"
           + (_multiSelected.Count > 0 ? $", {_multiSelected.Count} selected" : "");
    }
    // Right-aligned counts label; its text is refreshed after every scan and
    // selection change.
    private Label _countsReadout;
    private void RefreshCountsReadout()
    {
      if (_countsReadout != null) _countsReadout.Text = CountsReadoutText();
    }
    private Control BuildCountsReadout()
    {
      _countsReadout = new Label
      {
        Text = CountsReadoutText(),
        VerticalAlignment = VerticalAlignment.Center,
        TextColor = ZTokens.HintColor,
        TextAlignment = TextAlignment.Right,
      };
      return new TableLayout
      {
        Padding = new Padding(0, 0, 0, 6),
        Spacing = new Size(16, 0),
        Rows = { new TableRow(
          new TableCell(BuildAutoUpdateControl()),
          new TableCell(null, true), _countsReadout) },
      };
    }
    // Auto Update: turns off the OnDocChanged rescan-on-any-change behaviour on
    // big models (ZBlockScanGuide.AutoRefreshOn); stored in the plug-in settings.
    private Control BuildAutoUpdateControl()
    {
      var label = new Label { Text = "Auto Update", VerticalAlignment = VerticalAlignment.Center, TextColor = ZTheme.TextOff, ToolTip = "Refresh the block list whenever objects are added,\ndeleted or changed. Off: use Rescan to refresh it\nyourself (safer on a heavy model)." };
      var sw = new ZToggleSwitch { Checked = ZBlockScanGuide.AutoRefreshOn, ToolTip = label.ToolTip };
      sw.CheckedChanged += (s, e) =>
      {
        // Checked is nullable, and only an explicit true counts as on.
        bool on = sw.Checked == true;
        BrabeVikPlugIn.Instance.Settings.SetBool(ZBlockScanGuide.AutoRefreshKey, on);
        // Turning Auto Update on rescans at once to catch changes missed while it was off. Turning
        // it off does nothing further.
        if (on) RefreshScanBackground();
      };
      return new StackLayout
      {
        Orientation = Orientation.Horizontal, Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { label, sw },
      };
    }
    static ZButton PillBtn(string text, string tip, Action act, Action<Graphics, RectangleF, Color> icon = null)
    {
      var b = new ZButton { Text = text, ToolTip = tip, PillStyle = true, Height = 20 };
      b.Click += (s, e) => act();
      if (icon != null) b.LeftIcon = ZIcons.RenderIcon(icon, IconGlyphSize, ZDialog.IconBtnFg, 0.75f);
      return b;
    }
    // Column header over a vertical pile of equal-width buttons, stretched to
    // fill its share of the columns row; 6 px between the buttons.
    private Control CaptionedButtonColumn(string caption, params Control[] buttons)
    {
      var stack = new StackLayout { Orientation = Orientation.Vertical, Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
      foreach (var btn in buttons) stack.Items.Add(btn);
      return new StackLayout
      {
        Orientation = Orientation.Vertical, Spacing = 4,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { Caption(caption), stack },
      };
    }
    // ACTIONS layout: 4 columns, caption + pill buttons each
    // (EDIT BLOCK / LAYER & COLOR / BASE POINT / CLEANUP). Actions needing a
    // block selection disable when nothing is selected.
    private Control BuildToolActionsGroup()
    {
      var rename = PillBtn("Rename Block", "Batch-rename the selected blocks (every block when none is selected), with a live preview", DoRenameAction, ZIcons.DrawRename);
      var retarget = PillBtn("Set Block Layer", "Move every instance of the selected block(s) onto a layer you pick", () => DoRetargetLayer(_multiSelected.ToList()), ZIcons.DrawLayers);
      // Layer by Block Name: one dedicated layer per selected block, named after the
      // block. An existing layer of the same name is reused (merge, not duplicate).
      var layerByName = PillBtn("Layer by Block Name", "One layer per selected block, named after the block (an existing layer of that name is reused),\nand every instance moves onto it", DoAutoLayerByBlockName, ZIcons.DrawLayerTag);
      // One popup covers both "By Parent" and "By Layer" for the objects
      // inside the selected blocks.
      var colorCode = PillBtn("Color Code Block", "Choose how the objects inside the selected block(s) get their color:\nBy Parent: the color of the layer the instance sits on.\nBy Layer: each object keeps its own layer's color.", ShowColorCodeMenu, ZIcons.DrawColorCode);
      var resetScale = PillBtn("Reset Scale", "Open a window listing every block in the file whose instances are not at scale 1,\nthen reset the ones you tick (position and rotation stay)",
        DoResetInstanceScale, ZIcons.DrawResetScale);
      var basePoint = PillBtn("Extract Base Point", "Drop a Point object at the base point of every instance of the selected blocks;\nwith nothing selected, pick instances in the viewport", DoBakeBasePointFromPick, ZIcons.DrawBasePoint);
      var redefineBase = PillBtn("Redefine Base Point", "Pick a new base point for the selected block(s) (or pick an instance first when none is selected)", DoRedefineBasePoint, ZIcons.DrawMoveBasePoint);
      // Clear keeps the list from growing if the group is built again.
      _needsSelection.Clear();
      // Only these three are dimmed without a selection. The others fall back to every block, a
      // viewport pick or a file-wide list.
      _needsSelection.AddRange(new[] { retarget, layerByName, colorCode });
      var purge = PillBtn("Purge Unused Blocks", "Delete every block definition that has no instance and is not nested in another block", DoPurgeUnused, ZIcons.DrawBroom);
      var merge = PillBtn("Merge Duplicates", "Find duplicate block definitions and merge them into one, after a preview", DoDuplicates, ZIcons.DrawDuplicates);
      var colGroup = new GroupBox
      {
        Text = "ACTIONS",
        Content = TableGap(
          CaptionedButtonColumn("EDIT BLOCK", rename, resetScale),
          CaptionedButtonColumn("LAYER && COLOR", retarget, layerByName, colorCode),
          CaptionedButtonColumn("BASE POINT", basePoint, redefineBase),
          CaptionedButtonColumn("CLEANUP", purge, merge)),
      };
      _actionsGroup = colGroup;
      UpdateActionStates();
      return _actionsGroup;
    }
    // Selection matters for the actions that need it: action buttons dim with
    // nothing selected instead of letting every click fail on an empty selection.
    private readonly System.Collections.Generic.List<Button> _needsSelection = new System.Collections.Generic.List<Button>();
    private GroupBox _actionsGroup;
    private void UpdateActionStates()
    {
      if (_actionsGroup is null) return;
      int n = _multiSelected.Count;
      _actionsGroup.Text = n > 0 ? $"ACTIONS ({n:N0} selected)" : "ACTIONS";
      // Rename, reset scale, base point, purge and merge stay enabled with nothing selected.
      foreach (var b in _needsSelection) b.Enabled = n > 0;
    }
    // Two-item popup for the colour mode of the selected blocks' members.
    private void ShowColorCodeMenu()
    {
      if (_multiSelected.Count == 0)
      {
        RhinoApp.WriteLine("zBlockManager: no block selected.");
        return;
      }
      // The checkmark reflects the state when the menu opens; it is not refreshed while the menu
      // is shown.
      bool currentlyByParent = ZBlockEngine.AllMembersColorByParent(_doc, _multiSelected.ToList());
      void Menu_Parent_Click()
      {
        // defer to the next idle tick instead of running from inside the menu's
        // own Click handler.
        Application.Instance.AsyncInvoke(() => DoSetMembersColorSource(byParent: true));
      }
      void Menu_Layer_Click()
      {
        Application.Instance.AsyncInvoke(() => DoSetMembersColorSource(byParent: false));
      }
      // "✓ " marks whichever mode already matches every member's existing
      // state; both entries stay clickable regardless.
      new ZTextMenuPopup(new()
      {
        ((currentlyByParent ? "✓ " : "    ") + "By Parent", Menu_Parent_Click, null),
        ((currentlyByParent ? "    " : "✓ ") + "By Layer", Menu_Layer_Click, null),
      }, Mouse.Position).Show();
    }
    // Small bold section label
    private Label Caption(string s) => new Label { Text = s, Font = SystemFonts.Bold(9), TextColor = ZTokens.HintColor };
    private Control Captioned(string caption, Control field) =>
      new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, Items = { Caption(caption), field } };
    private void DoRenameAction()
    {
      var changes = ZBlockRenameDialog.Run(this, _doc, _scan, _multiSelected);
      if (changes == null) return;
      ApplyRenameChanges(changes);
    }
    public void RefreshScan()
    {
      _scan = ZBlockEngine.Scan(_doc);
      ApplyDisplaySort(captureNative: true);
      var validIndices = _scan.Rows.Select(r => r.IdefIndex).ToHashSet();
      _multiSelected.RemoveWhere(idx => !validIndices.Contains(idx));
      if (_anchorIdefIndex.HasValue && !validIndices.Contains(_anchorIdefIndex.Value))
        _anchorIdefIndex = null;
      RebuildRows();
      RefreshCountsReadout();
    }
    private void RebuildRows()
    {
      // before the layout starts: column widths can shift with the rows.
      ComputeNameColW();
      ComputeLayerColW();
      ComputeNameColWFromRest();
      // Row heights must be recomputed after any width change, or the spacer heights and the
      // scroll extent drift from the rows actually built.
      RecomputeRowHeights();
      RebuildWindow(force: true);
    }
    // Sizes the Layer column from the longest sampled layer text.
    private void ComputeLayerColW()
    {
      if (_scan.Rows.Count == 0) { LayerColW = LayerColMin; return; }
      var f = SystemFonts.Default(9);
      using (var bmp = new Bitmap(1, 1, PixelFormat.Format32bppRgba))
      using (var g = new Graphics(bmp))
      {
        float maxW = 0;
        int total = _scan.Rows.Count;
        // Only about NameColSampleSize rows are measured. 3,000 rows give step 10 (300 measured);
        // 299 rows give step 1 (all measured).
        int step = Math.Max(1, total / NameColSampleSize);
        for (int i = 0; i < total; i += step)
        {
          string text = LayerText(_scan.Rows[i]);
          if (text.Length > 0) maxW = Math.Max(maxW, g.MeasureString(f, text).Width);
        }
        // Example: the widest layer text measures 97.3 px, giving 98 + 16 = 114, which lies within
        // 70 to 220.
        LayerColW = Math.Clamp((int)Math.Ceiling(maxW) + IconGlyphSize, LayerColMin, LayerColMax);
      }
    }
    // The name column takes whatever width is left after every other
    // column (stats, visibility/zoom and the gaps) is accounted for.
    private void ComputeNameColWFromRest()
    {
      // Before _scroll is laid out (width 100 or less), the width is estimated from the window: 24
      // px of dialog padding and the scroll panel's 8 px left padding are taken off.
      int fullW = (_scroll == null || _scroll.ClientSize.Width <= 100)
        ? Math.Max(NameColSampleSize, ClientSize.Width - 24 - 8)
        : _scroll.ClientSize.Width;
      // fixed widths of the instances, objects, visibility and zoom columns
      // plus the gaps between columns
      int otherColumns = 258;
      // Example: fullW 736 and LayerColW 114 give 736 - 258 - 114 = 364. The name column never
      // drops below 150.
      NameColW = Math.Max(NameColMin, fullW - otherColumns - LayerColW);
    }
    // Measures the longest sampled name (bold, with its tree indent and the
    // icon reserve) and learns the average pixels-per-char of the sampled
    // text for RecomputeRowHeights() below.
    private int ComputeNameColW()
    {
      if (_scan.Rows.Count == 0) return NameColMin;
      var f = SystemFonts.Bold(9);
      using (var bmp = new Bitmap(1, 1, PixelFormat.Format32bppRgba))
      using (var g = new Graphics(bmp))
      {
        float maxW = 0, sumW = 0;
        int sumLen = 0;
        int total = _scan.Rows.Count;
        int step = Math.Max(1, total / NameColSampleSize);
        for (int i = 0; i < total; i += step)
        {
          var r = _scan.Rows[i];
          // Sampled text includes the tree indent, so deep names measure wider than their bare
          // text.
          string text = new string(' ', r.Depth * 3) + r.Name; // 3 spaces per definition-tree depth level
          float w = g.MeasureString(f, text).Width;
          if (w > maxW) maxW = w;
          if (text.Length > 0) { sumW += w; sumLen += text.Length; }
        }
        // If every sampled name is empty, the previous pixels-per-char value is kept.
        if (sumLen > 0) _pxPerChar = sumW / sumLen;
        return Math.Clamp((int)Math.Ceiling(maxW) + IconGlyphSize, NameColMin, NameColMax);
      }
    }
    // Character-wise estimate of how many lines the name wraps into; only
    // used for off-screen rows, where an error just costs a little scroll
    // accuracy rather than anything visible.
    private static int EstimateRowHeight(ZBlockRow row, int nameColW, float pxPerChar)
    {
      string indent = new string(' ', row.Depth * 3);
      int charCount = indent.Length + row.Name.Length;
      float textW = Math.Max(1, nameColW - IconGlyphSize);
      // Example: NameColW 364 and 6 px per char give textW 348 and 58 chars per line. A 70-char
      // name at depth 1 is 73 chars, so it takes 2 lines and 8 + 2 × 17 = 42 px.
      int ch = Math.Max(1, (int)(textW / Math.Max(pxPerChar, 0.1f)));
      int lines = Math.Max(1, (int)Math.Ceiling(charCount / (double)ch));
      int h = RowHeightBasePadding + lines * RowHeightLineHeight;
      return Math.Max(RowHeightMin, h);
    }
    private void RecomputeRowHeights()
    {
      _rowHeights.Clear();
      foreach (var r in _scan.Rows)
        _rowHeights[r.IdefIndex] = EstimateRowHeight(r, NameColW, _pxPerChar);
    }
    // Throttles window rebuilds so a long scroll/drag doesn't recompute the
    // window on every single event; a trailing rebuild runs at the end of the
    // burst.
    private void RequestRebuildWindow()
    {
      if (_scan.Rows.Count == 0) return;
      // A rebuild already running only marks a follow-up; RebuildWindow is never entered
      // re-entrantly.
      if (_windowRebuildInProgress) { _windowRebuildPending = true; return; }
      long elapsed = Environment.TickCount64 - _lastWindowRebuildTick;
      // Within 30 ms of the last rebuild, the request is marked pending and one delayed retry is
      // armed. Example: a request 12 ms after a rebuild waits 18 ms, and any further requests in
      // that span fold into that single retry.
      if (elapsed < WindowRebuildIntervalMs)
      {
        _windowRebuildPending = true;
        if (!_windowRebuildTimerArmed)
        {
          _windowRebuildTimerArmed = true;
          long delay = WindowRebuildIntervalMs - elapsed;
          Application.Instance.AsyncInvoke(async () =>
          {
            await System.Threading.Tasks.Task.Delay((int)delay);
            _windowRebuildTimerArmed = false;
            if (_windowRebuildPending)
            {
              _windowRebuildPending = false;
              RequestRebuildWindow();
            }
          });
        }
        return;
      }
      _windowRebuildInProgress = true;
      try
      {
        RebuildWindow();
        // The interval is measured from the end of a rebuild, so a slow rebuild still leaves 30 ms
        // before the next one.
        _lastWindowRebuildTick = Environment.TickCount64;
      }
      finally
      {
        _windowRebuildInProgress = false;
        if (_windowRebuildPending)
        {
          _windowRebuildPending = false;
          // A request that arrived during the rebuild is re-posted instead of called directly,
          // which keeps this method from recursing.
          Application.Instance.AsyncInvoke(RequestRebuildWindow);
        }
      }
    }
    // Builds only the rows in or near the viewport; spacer rows stand in for
    // the rows above and below so the scroll extent stays right.
    private void RebuildWindow(bool force = false)
    {
      var (first, last) = ComputeWindowRange();
      // Scrolling within the same range of rows costs nothing. force is needed after any row data
      // or selection layout change.
      if (!force && (first, last) == _lastWindowRange) return;
      _lastWindowRange = (first, last);
      // Only rows in the current window have cells. Rows built later read _multiSelected directly,
      // so the maps only need the live cells.
      _nameCells.Clear();
      _nameLabelsForBold.Clear();
      var table = new TableLayout { Spacing = new Size(0, 0) };
      table.Rows.Add(HeaderRow());
      table.Rows.Add(HeaderSpacerRow());
      table.Rows.Add(HeaderDividerRow());
      int above = 0;
      // The spacers sum the same estimated heights ComputeWindowRange walks, so the built rows sit
      // where the scroll position expects them.
      for (int i = 0; i < first; i++) above += RowHeightFor(_scan.Rows[i].IdefIndex);
      if (above > 0) table.Rows.Add(SpacerRow(above));
      for (int i = first; i < last; i++)
      {
        var row = _scan.Rows[i];
        table.Rows.Add(HairlineRow());
        table.Rows.Add(BuildRow(row));
      }
      // The closing hairline is only added when the window reaches the last row.
      if (_scan.Rows.Count > 0 && last == _scan.Rows.Count) table.Rows.Add(HairlineRow());
      int below = 0;
      for (int i = last; i < _scan.Rows.Count; i++) below += RowHeightFor(_scan.Rows[i].IdefIndex);
      if (below > 0) table.Rows.Add(SpacerRow(below));
      table.Rows.Add(FillerRow());
      _scroll.Content = table;
    }
    private int RowHeightFor(int idefIndex) => _rowHeights.TryGetValue(idefIndex, out int h) ? h : RowHeightMin;
    // First (inclusive) and last (exclusive) row index to build, with a few
    // buffer rows on either side of the viewport.
    private (int, int) ComputeWindowRange()
    {
      int count = _scan.Rows.Count;
      if (count == 0) return (0, 0);
      int viewportH = _scroll?.ClientSize.Height ?? 0;
      // Before the scroll area has a height, the viewport is estimated from the window height
      // minus the space taken by the header and the action groups.
      if (viewportH <= 0) viewportH = Math.Max(1, ClientSize.Height - 290);
      int scrollY = _scroll.ScrollPosition.Y;
      int top = Math.Max(0, scrollY);
      int bottom = scrollY + viewportH;
      int y = 0;
      int firstVisible = 0;
      for (; firstVisible < count; firstVisible++)
      {
        int h = RowHeightFor(_scan.Rows[firstVisible].IdefIndex);
        // The first visible row is the first one whose bottom edge passes the top of the viewport.
        if (y + h > top) break;
        y += h;
      }
      // Example: 25 px rows, scrollY 500 and a 300 px viewport give firstVisible 20 and first 17.
      // The bottom at 800 is reached at row 31, so lastVisible is 32 and last is 35.
      int first = Math.Max(0, firstVisible - WindowBufferRows);
      int acc = 0;
      int lastVisible = 0;
      for (; lastVisible < count; lastVisible++)
      {
        acc += RowHeightFor(_scan.Rows[lastVisible].IdefIndex);
        // The increment makes lastVisible exclusive, so the row that crosses the bottom edge is
        // included.
        if (acc >= bottom) { lastVisible++; break; }
      }
      int last = Math.Min(count, lastVisible + WindowBufferRows);
      // At least one row is always built, even when the scroll position lies past the estimated
      // total height.
      if (first >= last) last = Math.Min(count, first + 1);
      return (first, last);
    }
    private static TableRow SpacerRow(int height)
    {
      Control Cell() => new Panel { Height = height };
      // Twelve cells, like HeaderRow and BuildRow (name, gap, layer, gap, instances, gap, objects,
      // gap, visibility, gap, zoom, trailing filler), so the columns stay aligned across every row
      // kind.
      return new TableRow(new TableCell(Cell(), false), Cell(), new TableCell(Cell(), false), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), new TableCell(Cell(), true))
      { ScaleHeight = false };
    }
    private TableRow HeaderRow()
    {
      var nameHeader = new Panel
      {
        Padding = new Padding(4, 0, 0, 0),
        Content = SortHeader("Block Definition", BlockSort.NameAsc, BlockSort.NameDesc, "A to Z", "Z to A", ""),
        Width = NameColW,
      };
      return new TableRow(
        new TableCell(nameHeader, false),
        Gap(),
        new TableCell(new Panel { Width = LayerColW, Content = HeaderLabel("Layer") }, false),
        Gap(),
        SortHeader("Instances", BlockSort.TotDesc, BlockSort.TotAsc, "Most first", "Fewest first",
          "Instances placed in the model (the same total as INSTANCES in\nBlock Manager Setup). A block used only inside other blocks\nshows 0 and is marked with a tree line."),
        Gap(),
        SortHeader("Objects", BlockSort.ObjDesc, BlockSort.ObjAsc, "Most first", "Fewest first", "Objects inside the block definition."),
        Gap(),
        new Panel
        {
          Width = 50,
          Content = new Label { Text = "VISIBILITY", Width = 50, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, TextAlignment = TextAlignment.Center },
        },
        Gap(),
        new Panel
        {
          Width = ZoomColW,
          Content = new Label { Text = "ZOOM", Width = ZoomColW, Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor, TextAlignment = TextAlignment.Center },
        },
        new TableCell(null, true));
    }
    private TableRow BuildRow(ZBlockRow row)
    {
      bool selected = _multiSelected.Contains(row.IdefIndex);
      int indent = row.Depth * TreeStepW;
      var nameLabel = new Label
      {
        Text = row.Name,
        VerticalAlignment = VerticalAlignment.Center,
        TextColor = ZTheme.RowNameColor,
        Wrap = WrapMode.Word,
        Width = NameColW - IconGlyphSize - indent,
        Font = selected ? SystemFonts.Bold(9) : SystemFonts.Default(9),
      };
      // Nested definitions are dimmed, and the unused check below overrides that colour.
      if (row.Depth > 0) nameLabel.TextColor = ZTokens.HintColor;
      if (row.IsUnused) nameLabel.TextColor = ZTheme.StatusFail;
      // Tree line for nested definitions: an elbow from the parent's level.
      Drawable treeLine = null;
      if (row.Depth > 0)
      {
        int depth = row.Depth;
        treeLine = new Drawable { Width = indent };
        treeLine.Paint += (s, e) =>
        {
          using (var pen = new Pen(ZTheme.TextDisabled, 1f))
          {
            // The elbow sits halfway into the parent's 14 px step and ends 3 px short of this
            // row's indent. Example: depth 2 draws x = 21 from y 0 to 9, then across to x = 25.
            float x = (depth - 1) * TreeStepW + 7;
            float y = 9f;
            e.Graphics.DrawLine(pen, x, 0f, x, y);
            e.Graphics.DrawLine(pen, x, y, depth * TreeStepW - 3, y);
          }
        };
      }
      Control nameContent;
      if (treeLine != null)
      {
        var withLine = new TableLayout { Spacing = new Size(0, 0) };
        withLine.Rows.Add(new TableRow(new TableCell(treeLine, false), new TableCell(nameLabel, true)));
        nameContent = withLine;
      }
      else nameContent = nameLabel;
      var nameCell = new Panel
      {
        Padding = new Padding(4, 4),
        Content = nameContent,
        Width = NameColW,
        BackgroundColor = selected ? ZTheme.RowSelBg : Colors.Transparent,
      };
      // Only rows built in the current window are registered, so ApplySelectionColors restyles
      // just these cells.
      _nameCells[row.IdefIndex] = nameCell;
      _nameLabelsForBold[row.IdefIndex] = nameLabel;
      // Assigned further down when the isolate button is built. The context menu's Isolate entry
      // reads it at click time, after that assignment.
      Action isolate = null;

      // An action on a row that is part of the selection applies to the whole selection; on any
      // other row it applies to that row alone.
      List<int> RowTargets() => _multiSelected.Contains(row.IdefIndex)
        ? _multiSelected.ToList()
        : new List<int> { row.IdefIndex };

      // Click selects (Ctrl toggles, Shift extends from the anchor);
      // right-click opens the row menu on the selection.
      void OnNameMouseDown(object s, MouseEventArgs e)
      {
        if (e.Buttons == MouseButtons.Alternate)
        {
          e.Handled = true;
          // Right-clicking an unselected row replaces the selection with it. Right-clicking inside
          // the selection keeps the selection, so the menu acts on all of it.
          if (!_multiSelected.Contains(row.IdefIndex))
          {
            _anchorIdefIndex = row.IdefIndex;
            _multiSelected.Clear();
            _multiSelected.Add(row.IdefIndex);
            ApplySelectionColors();
          }
          new ZTextMenuPopup(new()
          {
            ("Rename", () => Application.Instance.AsyncInvoke(() => DoRenameBlock(row.IdefIndex, row.Name)), ZIcons.DrawRename),
            ("Delete", () => Application.Instance.AsyncInvoke(() => DoDeleteBlocks(_multiSelected.ToList())), ZIcons.DrawTrash),
            ZTextMenuPopup.Separator,
            ("Show", () => Application.Instance.AsyncInvoke(() => SetBlocksVisibleFromMenu(_multiSelected.ToList(), true)), ZIcons.DrawEye),
            ("Hide", () => Application.Instance.AsyncInvoke(() => SetBlocksVisibleFromMenu(_multiSelected.ToList(), false)), ZIcons.DrawEyeOff),
            ("Isolate", () => Application.Instance.AsyncInvoke(() => isolate?.Invoke()), ZIcons.DrawIsolate),
            ("Zoom to Objects", () => Application.Instance.AsyncInvoke(() => DoSelectInstances(_multiSelected.ToList())), ZIcons.DrawSelectZoom),
            ("Change Layer...", () => Application.Instance.AsyncInvoke(() => DoRetargetLayer(_multiSelected.ToList())), null),
            ZTextMenuPopup.Separator,
            ("Select All", () => Application.Instance.AsyncInvoke(() =>
            {
              _multiSelected.Clear();
              foreach (var r in _scan.Rows) _multiSelected.Add(r.IdefIndex);
              ApplySelectionColors();
            }), ZIcons.DrawSelect),
            ("Invert Selection", () => Application.Instance.AsyncInvoke(() =>
            {
              var inverted = _scan.Rows.Where(r => !_multiSelected.Contains(r.IdefIndex)).Select(r => r.IdefIndex).ToList();
              _multiSelected.Clear();
              foreach (var idx in inverted) _multiSelected.Add(idx);
              ApplySelectionColors();
            }), null),
          }, Mouse.Position).Show();
          return;
        }
        if (e.Buttons != MouseButtons.Primary) return;
        if (e.Modifiers.HasFlag(Keys.Control))
        {
          // Ctrl+click toggles the row, and the anchor moves to it even when the row is being
          // deselected.
          if (!_multiSelected.Remove(row.IdefIndex)) _multiSelected.Add(row.IdefIndex);
          _anchorIdefIndex = row.IdefIndex;
        }
        else if (e.Modifiers.HasFlag(Keys.Shift) && _anchorIdefIndex.HasValue)
        {
          int a = _scan.Rows.FindIndex(r => r.IdefIndex == _anchorIdefIndex.Value);
          int b = _scan.Rows.FindIndex(r => r.IdefIndex == row.IdefIndex);
          // If the anchor is no longer in the list, Shift+click leaves the selection as it was.
          if (a >= 0 && b >= 0)
          {
            int from = Math.Min(a, b);
            int to = Math.Max(a, b);
            _multiSelected.Clear();
            // The range follows display order, so it changes with the active sort.
            for (int i = from; i <= to; i++) _multiSelected.Add(_scan.Rows[i].IdefIndex);
          }
        }
        else
        {
          _anchorIdefIndex = row.IdefIndex;
          _multiSelected.Clear();
          _multiSelected.Add(row.IdefIndex);
        }
        e.Handled = true;
        ApplySelectionColors();
      }
      void OnNameDoubleClick(object s, MouseEventArgs e)
      {
        DoRenameBlock(row.IdefIndex, row.Name);
        e.Handled = true;
      }
      nameCell.MouseDown += OnNameMouseDown;
      nameLabel.MouseDown += OnNameMouseDown;
      if (treeLine != null) treeLine.MouseDown += OnNameMouseDown;
      nameCell.ToolTip = "Click to select. Shift/Ctrl+click to multi-select.\nDouble-click to rename. Right-click for more\nactions. Del key removes.";
      nameCell.MouseDoubleClick += OnNameDoubleClick;
      nameLabel.MouseDoubleClick += OnNameDoubleClick;
      if (treeLine != null) treeLine.MouseDoubleClick += OnNameDoubleClick;

      var instancesLabel = new Label
      {
        Text = row.TopLevelCount.ToString(),
        ToolTip = row.NestedCount > 0 ? $"{row.TopLevelCount} placed in the model, used {row.NestedCount} time(s) inside other blocks" : null,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        TextColor = ZTokens.HintColor,
      };
      var objectsLabel = new Label
      {
        Text = row.ObjectCount.ToString(),
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        TextColor = ZTokens.HintColor,
      };
      var layerLabel = new Label
      {
        Text = LayerText(row),
        VerticalAlignment = VerticalAlignment.Center,
        TextColor = row.IsUnused ? ZTheme.StatusFail : IsInsideOnly(row) ? ZTokens.HintColor : ZTheme.RowNameColor,
        ToolTip = IsInsideOnly(row) ? "This block has no instance of its own in the model: it is only used inside other blocks." : null,
      };
      layerLabel.MouseDown += (s, e) =>
      {
        if (e.Buttons == MouseButtons.Primary)
        {
          DoRetargetLayer(new List<int> { row.IdefIndex });
          e.Handled = true;
        }
      };

      void ToggleVisible()
      {
        var targets = RowTargets();
        // If any target is hidden, all targets are shown; only when all are visible are they
        // hidden. A target missing from the rows counts as visible.
        bool show = targets.Any(idx => !(_scan.Rows.FirstOrDefault(r => r.IdefIndex == idx)?.IsVisible ?? true));
        uint undo = _doc.BeginUndoRecord("zBlockManager: Set Visible");
        try { ZBlockEngine.SetBlocksVisible(_doc, targets, show); }
        finally { _doc.EndUndoRecord(undo); }
        // Rows are updated locally so the eye redraws at once. The background scan then replaces
        // them with the document's state.
        foreach (var idx in targets)
        {
          var r = _scan.Rows.FirstOrDefault(x => x.IdefIndex == idx);
          if (r != null) r.IsVisible = show;
        }
        RebuildWindow(force: true);
        _doc.Views.Redraw();
        RefreshScanBackground();
      }
      void ShowAll()
      {
        uint undo = _doc.BeginUndoRecord("zBlockManager: Show All Blocks");
        try { ZBlockEngine.ShowAllBlocks(_doc); }
        finally { _doc.EndUndoRecord(undo); }
        foreach (var r in _scan.Rows) r.IsVisible = true;
        RebuildWindow(force: true);
        _doc.Views.Redraw();
        RefreshScanBackground();
      }
      void Isolate()
      {
        var targets = RowTargets();
        ZBlockEngine.IsolateBlocks(_doc, targets);
        var keep = new HashSet<int>(targets);
        foreach (var r in _scan.Rows) r.IsVisible = keep.Contains(r.IdefIndex);
        RebuildWindow(force: true);
        _doc.Views.Redraw();
        RefreshScanBackground();
      }

      bool inSelection = _multiSelected.Contains(row.IdefIndex);
      string visTip = inSelection
        ? (row.IsVisible ? "Hide the selected blocks" : "Show the selected blocks")
        : (row.IsVisible ? "Hide this block" : "Show this block");
      var eye = EyeBtn(row.IsVisible, visTip, ToggleVisible, ShowAll);
      var iso = RowBtn(ZIcons.DrawIsolate,
        inSelection ? "Isolate: show only the selected blocks, hide every other object" : "Isolate: show only this block, hide every other object",
        isolate = Isolate);
      var zoom = RowBtn(ZIcons.DrawSelectZoom,
        inSelection ? "Select and zoom to the selected blocks' instances" : "Select and zoom to this block's instances",
        () => DoSelectInstances(RowTargets()));

      return new TableRow(
        new TableCell(nameCell, false),
        Gap(),
        new TableCell(new Panel { Width = LayerColW, Content = layerLabel }, false),
        Gap(),
        instancesLabel,
        Gap(),
        objectsLabel,
        Gap(),
        new TableCell(CenterVRow(new StackLayout
        {
          Orientation = Orientation.Horizontal, Spacing = 2,
          VerticalContentAlignment = VerticalAlignment.Center,
          Items = { eye, iso },
        }), false),
        Gap(),
        new Panel { Width = ZoomColW, Padding = new Padding(6, 0), Content = CenterVRow(zoom) },
        new TableCell(null, true));
    }
    // Bottom row that soaks up the remaining height; clicking it deselects.
    private TableRow FillerRow()
    {
      Control Cell()
      {
        var p = new Panel();
        p.MouseDown += (s, ev) => Deselect();
        return p;
      }
      return new TableRow(new TableCell(Cell(), false), Gap(), new TableCell(Cell(), false), Gap(), Cell(), Gap(), Cell(), Gap(), Cell(), Gap(), Cell(), new TableCell(Cell(), true))
      { ScaleHeight = true };
    }
    private static Color HairlineColor => ZTheme.TableLineColor;
    private static TableRow HairlineRow()
    {
      Control Cell() => new Panel { Height = 1, BackgroundColor = HairlineColor };
      return new TableRow(new TableCell(Cell(), false), Cell(), new TableCell(Cell(), false), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), new TableCell(Cell(), true));
    }
    private static TableRow HeaderDividerRow()
    {
      Control Cell() => new Panel { Height = 1, BackgroundColor = ZTheme.GroupBorder };
      return new TableRow(new TableCell(Cell(), false), Cell(), new TableCell(Cell(), false), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), new TableCell(Cell(), true));
    }
    private static TableRow HeaderSpacerRow()
    {
      Control Cell() => new Panel { Height = 8 };
      return new TableRow(new TableCell(Cell(), false), Cell(), new TableCell(Cell(), false), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), Cell(), new TableCell(Cell(), true));
    }
    private static Panel Gap() => new Panel { Width = 8 };
    private static Control CenterVRow(Control c)
    {
      var t = new TableLayout();
      // Scaled empty rows above and below centre the control vertically in its cell.
      t.Rows.Add(new TableRow(new Panel()) { ScaleHeight = true });
      t.Rows.Add(new TableRow(c));
      t.Rows.Add(new TableRow(new Panel()) { ScaleHeight = true });
      return t;
    }
    private static Color IconInk => ZTheme.TextOff;
    // Small hover-highlighted icon button for the row actions.
    private static Control RowBtn(Action<Graphics, RectangleF, Color> drawIcon, string tip, Action act)
    {
      var btn = new Drawable { Width = IconBtnSize, Height = IconBtnSize, ToolTip = tip };
      bool hover = false;
      btn.Paint += (s, e) =>
      {
        if (hover)
        {
          using (var p = ZIcons.RoundedRectPath(new RectangleF(1, 1, btn.Width - 2, btn.Height - 2), 1f))
            e.Graphics.FillPath(ZTheme.HoverBg, p);
        }
        float inset = 4f;
        drawIcon(e.Graphics, new RectangleF(inset, inset, IconGlyphSize, IconGlyphSize), IconInk);
      };
      btn.MouseEnter += (s, e) => { hover = true; btn.Invalidate(); };
      btn.MouseLeave += (s, e) => { hover = false; btn.Invalidate(); };
      // MouseDown is marked handled so it does not reach the scroll area's deselect handler. The
      // action itself fires on MouseUp.
      btn.MouseDown += (s, e) => { e.Handled = true; };
      btn.MouseUp += (s, e) =>
      {
        if (e.Buttons == MouseButtons.Primary) act();
      };
      return btn;
    }
    // Moves an example-text box to the theme's input text colour once a real
    // value is typed.
    private static Color RealInputTextColor => ZTheme.IsDark ? Colors.White : ZTheme.TextOff;
    private TextBox ExampleBox(string example)
    {
      var box = new TextBox { Text = example, TextColor = ZTokens.HintColor };
      _exampleDefaults[box] = example; // kept so a blank field can be restored on LostFocus
      _showingExample.Add(box);
      box.GotFocus += (s, e) =>
      {
        // Remove returns false once real text has been typed, so focusing again never clears the
        // user's value.
        if (!_showingExample.Remove(box)) return;
        box.Text = "";
        box.TextColor = RealInputTextColor;
      };
      box.LostFocus += (s, e) =>
      {
        // Only a field left empty gets the hint text back.
        if (!string.IsNullOrEmpty(box.Text)) return;
        _showingExample.Add(box);
        box.Text = _exampleDefaults[box];
        box.TextColor = ZTokens.HintColor;
      };
      return box;
    }
    // Reads back what counts as "no value typed": empty while the hint shows.
    private string ExampleValue(TextBox box) => _showingExample.Contains(box) ? "" : (box.Text ?? "");
    // Small boxed arrow glyph between a Find and a Replace field.
    private static Control BuildArrowIcon()
    {
      var arrowIcon = new Drawable { Width = 18, Height = 18, ToolTip = "Find is replaced with this value" };
      arrowIcon.Paint += (s, e) =>
      {
        var g = e.Graphics;
        var r = new RectangleF(0.5f, 0.5f, 17, 17);
        using (var p = ZIcons.RoundedRectPath(r, 1f))
        {
          g.FillPath(ZDialog.IconBtnFill(false, false), p);
          g.DrawPath(ZDialog.IconBtnBorder(false, false), p);
          ZIcons.DrawArrow(g, r, ZDialog.IconBtnFg);
        }
      };
      return arrowIcon;
    }
    // Eye glyphs from the embedded SVGs; in dark mode the dark stroke colour is
    // swapped for white before rendering. Cached per state and theme (a missing
    // resource is cached as null too).
    private static readonly Dictionary<string, Bitmap> _eyeIconCache = new Dictionary<string, Bitmap>();
    private static Bitmap LoadEyeIcon(bool open)
    {
      string suffix = open ? "zSectionManager_vis_eye" : "zSectionManager_vis_eye_off";
      bool dark = ZTheme.IsDark;
      // The cache key includes the theme, so a theme switch renders the other colour variant
      // instead of reusing the old one.
      string key = suffix + (dark ? "_dark" : "");
      // A null entry is returned from the cache too, so a missing resource is looked up once, not
      // on every paint.
      if (_eyeIconCache.TryGetValue(key, out var cached)) return cached;
      string path = "BrabeVik.EmbeddedResources.Compiled.icons." + suffix + ".svg";
      Bitmap bmp = null;
      try
      {
        using (var resStream = typeof(ZBlockManagerDialog).Assembly.GetManifestResourceStream(path))
        {
          if (resStream != null)
          {
            using (var reader = new StreamReader(resStream))
            {
              string svg = reader.ReadToEnd();
              if (dark) svg = svg.Replace("#1b1717", "#ffffff", StringComparison.OrdinalIgnoreCase);
              using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(svg)))
              using (var sbmp = Svg.SvgDocument.Open<Svg.SvgDocument>(ms).Draw(IconGlyphSize, IconGlyphSize))
              using (var ms2 = new MemoryStream())
              {
                // The SVG renders to a System.Drawing bitmap and is passed to Eto as PNG bytes.
                sbmp.Save(ms2, System.Drawing.Imaging.ImageFormat.Png);
                ms2.Position = 0;
                bmp = new Bitmap(ms2);
              }
            }
          }
        }
      }
      catch { bmp = null; }
      _eyeIconCache[key] = bmp;
      return bmp;
    }
    // Two-state eye toggle (24px box, centered glyph).
    // onShowAll: right-click action on the eye — turn every block in the file
    // visible in one shot.
    private static Control EyeBtn(bool open, string tip, Action act, Action onShowAll = null)
    {
      var btn = new Drawable { Width = IconBtnSize, Height = IconBtnSize, ToolTip = onShowAll != null ? tip + " (right-click: show all)" : tip };
      bool hover = false;
      btn.Paint += (s, e) =>
      {
        var g = e.Graphics;
        if (open || hover)
        {
          using (var p = ZIcons.RoundedRectPath(new RectangleF(1, 1, btn.Width - 2, btn.Height - 2), 1f))
            g.FillPath(open ? ZTheme.ActiveBg : ZTheme.HoverBg, p);
        }
        var bmp = LoadEyeIcon(open);
        if (bmp != null)
          g.DrawImage(bmp, (btn.Width - bmp.Width) / 2, (btn.Height - bmp.Height) / 2);
      };
      btn.MouseEnter += (s, e) => { hover = true; btn.Invalidate(); };
      btn.MouseLeave += (s, e) => { hover = false; btn.Invalidate(); };
      // Same as RowBtn: MouseDown is swallowed so the scroll area does not deselect. The left and
      // right buttons are handled on MouseUp.
      btn.MouseDown += (s, e) => { e.Handled = true; };
      btn.MouseUp += (s, e) =>
      {
        if (e.Buttons == MouseButtons.Primary) { act(); return; }
        if (e.Buttons == MouseButtons.Alternate) onShowAll?.Invoke();
      };
      return btn;
    }
    private void Deselect()
    {
      if (_multiSelected.Count == 0) return;
      _multiSelected.Clear();
      _anchorIdefIndex = null;
      ApplySelectionColors();
    }
    private void ApplySelectionColors()
    {
      foreach (var kvp in _nameCells)
      {
        bool sel = _multiSelected.Contains(kvp.Key);
        kvp.Value.BackgroundColor = sel ? ZTheme.RowSelBg : Colors.Transparent;
        if (_nameLabelsForBold.TryGetValue(kvp.Key, out var lbl))
          lbl.Font = sel ? SystemFonts.Bold(9) : SystemFonts.Default(9);
      }
      RefreshCountsReadout();
      UpdateActionStates();
    }
    private void DoRenameBlock(int idefIndex, string currentName)
    {
      var input = ZDialog.PromptRename(this, "Rename Block", currentName);
      // A blank name, or one identical to the current name, changes nothing and records no undo.
      if (string.IsNullOrWhiteSpace(input) || input == currentName) return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Rename");
      string err;
      try { err = ZBlockEngine.RenameOne(_doc, idefIndex, input.Trim()); }
      finally { _doc.EndUndoRecord(undo); }
      // On failure the row keeps its old name and no rescan is started.
      if (err != null) { RhinoApp.WriteLine("zBlockManager: rename failed - " + err); return; }
      var row = _scan.Rows.FirstOrDefault(r => r.IdefIndex == idefIndex);
      // RebuildRows rather than RebuildWindow, because a new name can change column widths and row
      // heights.
      if (row != null) { row.Name = input.Trim(); RebuildRows(); }
      RefreshScanBackground();
    }
    // Set Block Layer: every instance of the selected definitions moves onto
    // the picked layer. Contents, scale and block identity are unchanged.
    private void DoRetargetLayer(List<int> idefIndices)
    {
      if (idefIndices.Count == 0) { RhinoApp.WriteLine("zBlockManager: no block selected."); return; }
      var picker = new Eto.Forms.DropDown { Width = 240, Height = 18 };
      foreach (var l in _doc.Layers)
      {
        if (l.IsDeleted) continue;
        // The layer index is carried as the item key string and parsed back when OK is pressed.
        picker.Items.Add(new ListItem { Text = l.FullPath, Key = l.Index.ToString() });
      }
      if (picker.Items.Count > 0) picker.SelectedIndex = 0;
      var dialog = new Dialog<int?>
      {
        Title = "Set Block Layer", Padding = new Padding(12), Resizable = false,
      };
      var ok = ZDialog.Btn("OK");
      var cancel = ZDialog.Btn("Cancel");
      // With no item selected, or a key that fails to parse, the result is null and is treated
      // like Cancel.
      ok.Click += (s, e) => dialog.Close(picker.SelectedValue is ListItem item && int.TryParse(item.Key, out int li) ? li : (int?)null);
      cancel.Click += (s, e) => dialog.Close(null);
      dialog.DefaultButton = ok;
      dialog.AbortButton = cancel;
      dialog.Content = ZDialog.ModalLayout(picker, ZDialog.ButtonRow(ok, cancel));
      ZTheme.Apply(dialog);
      // themed again once shown, so the picker and buttons pick up the overrides.
      dialog.Shown += (s, e) => ZTheme.Apply(dialog);
      ZDialog.AttachTestShot(dialog, "setblocklayer");
      var layer = dialog.ShowModal(this);
      if (!layer.HasValue) return;
      // Preview every affected block with its old and new layer; nothing is
      // committed until it is confirmed.
      var changes = ZBlockEngine.PreviewLayer(_doc, _scan, idefIndices, layer.Value);
      if (changes.Count == 0) { RhinoApp.WriteLine("zBlockManager: layer change produced no changes."); return; }
      if (!ZBlockPreviewDialog.Show(this, changes, null, null)) return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Block Layer");
      try { ZBlockEngine.ApplyLayer(_doc, idefIndices, layer.Value); }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      // Rows whose preview entry is an error keep their old layer text.
      foreach (var c in changes.Where(c => !c.IsError))
      {
        var row = _scan.Rows.FirstOrDefault(r => r.IdefIndex == c.IdefIndex);
        if (row != null) row.LayerDisplay = c.NewValue;
      }
      RebuildWindow(force: true);
      RefreshScanBackground();
      RhinoApp.WriteLine($"zBlockManager: layer applied to {changes.Count(c => !c.IsError)} block(s).");
    }
    private void DoSelectInstances(IEnumerable<int> idefIndices)
    {
      // Top-level instances only: nested instances live inside the
      // referenced block and ride along with it.
      var ids = idefIndices.SelectMany(idx => ZBlockEngine.TopLevelInstanceIds(_doc, idx)).ToList();
      _doc.Objects.UnselectAll();
      var bb = BoundingBox.Empty;
      foreach (var id in ids)
      {
        _doc.Objects.Select(id, true);
        var ro = _doc.Objects.FindId(id);
        if (ro?.Geometry != null) bb.Union(ro.Geometry.GetBoundingBox(true));
      }
      // With no instances the box stays invalid: nothing is zoomed, but the earlier selection is
      // still cleared.
      if (bb.IsValid)
      {
        var view = _doc.Views.ActiveView?.ActiveViewport;
        if (view != null)
        {
          // Example: a 10-unit diagonal inflates the box by 3.5 units on every side.
          bb.Inflate(bb.Diagonal.Length * 0.25 + 1.0); // room around the instance(s)
          view.ZoomBoundingBox(bb);
        }
      }
      _doc.Views.Redraw();
      RhinoApp.WriteLine($"zBlockManager: selected {ids.Count} instance(s).");
    }
    private void DoBakeBasePointFromPick()
    {
      var instances = InstancesForAction("Select block instance(s) to bake their base points", "Add a point at the base point of", 50);
      if (instances == null) return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Bake Base Point");
      int added = 0;
      try
      {
        foreach (var inst in instances)
        {
          // The base point is the definition origin carried through the instance transform.
          var p = Point3d.Origin;
          p.Transform(inst.InstanceXform);
          // A point that fails to add returns Guid.Empty and is left out of the count.
          if (_doc.Objects.AddPoint(p) != System.Guid.Empty) added++;
        }
      }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      RhinoApp.WriteLine($"zBlockManager: baked {added} of {instances.Count} base point marker(s).");
    }
    // Instances of the selected rows, or (nothing selected) instances picked in
    // the viewport. Returns null after reporting its own no-instances / cancel
    // reason, so the caller can just `return`.
    private List<InstanceObject> InstancesForAction(string pickPrompt, string verb, int confirmAt)
    {
      if (_multiSelected.Count > 0)
      {
        var fromTable = new List<InstanceObject>();
        foreach (int idx in _multiSelected)
          foreach (var id in ZBlockEngine.TopLevelInstanceIds(_doc, idx))
            if (_doc.Objects.FindId(id) is InstanceObject io) fromTable.Add(io);
        if (fromTable.Count == 0)
        {
          RhinoApp.WriteLine("zBlockManager: the selected block(s) have no instance in the model.");
          return null;
        }
        // Only selections of confirmAt instances or more ask first, and declining returns null
        // just like a cancel.
        if (fromTable.Count >= confirmAt &&
            MessageBox.Show(this, $"{verb} {fromTable.Count:N0} instance(s) of {_multiSelected.Count:N0} block(s)?\nCtrl+Z undoes it.", "Block Manager",
              MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) != DialogResult.Yes)
          return null;
        return fromTable;
      }
      var go = new Rhino.Input.Custom.GetObject();
      go.SetCommandPrompt(pickPrompt);
      go.GeometryFilter = ObjectType.InstanceReference;
      go.SubObjectSelect = false;
      // Visible is restored in finally, so an exception during the pick never leaves the dialog
      // hidden.
      Visible = false; // out of the way of the viewport during the pick
      Rhino.Input.GetResult res;
      // At least one instance, with no upper limit.
      try { res = go.GetMultiple(1, 0); }
      finally { Visible = true; }
      if (res != Rhino.Input.GetResult.Object) { RhinoApp.WriteLine("zBlockManager: cancelled."); return null; }
      var instances = go.Objects()
        .Select(r => r.Object())
        .OfType<InstanceObject>()
        .ToList();
      if (instances.Count == 0) { RhinoApp.WriteLine("zBlockManager: no block instances were selected."); return null; }
      return instances;
    }
    private void DoResetInstanceScale()
    {
      // A list of every scaled block instead of making the user reselect each
      // block at a command prompt.
      var blocks = ZBlockEngine.FindScaledBlocks(_doc, out int blocksChecked);
      var dialog = new ZBlockResetScaleDialog(_doc, blocks, blocksChecked);
      if (!dialog.ShowModal(this)) return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Reset Scale");
      int done = 0, failed = 0;
      try
      {
        foreach (var block in dialog.Selected)
          foreach (var id in block.ScaledInstances)
            if (_doc.Objects.FindId(id) is InstanceObject io && ZBlockEngine.InstanceHasNonUnitScale(io))
              if (ZBlockEngine.ResetInstanceScale(_doc, io)) done++;
              else failed++;
      }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      RefreshScan();
      RhinoApp.WriteLine($"zBlockManager: reset scale on {done} instance(s)" + (failed > 0 ? $", {failed} failed (degenerate transform)" : "") + ".");
    }
    // Moves the base point of the selected block(s) (and their nested
    // definitions) to one picked point, derived through each block's first
    // top-level instance.
    private void DoRedefineBasePoint()
    {
      // The dialog stays out of the way of the viewport for both picks.
      Visible = false;
      List<int> targets;
      Rhino.Geometry.Point3d newBase;
      try
      {
        if (_multiSelected.Count > 0)
          targets = _multiSelected.ToList();
        else
        {
          // No list row selected: pick an instance in the viewport first.
          var go = new Rhino.Input.Custom.GetObject();
          go.SetCommandPrompt("Select the block instance to set a new base point for");
          go.GeometryFilter = ObjectType.InstanceReference;
          go.SubObjectSelect = false;
          if (go.Get() != Rhino.Input.GetResult.Object) { RhinoApp.WriteLine("zBlockManager: pick cancelled."); return; }
          if (go.Object(0).Object() is not InstanceObject io) { RhinoApp.WriteLine("zBlockManager: selected object is not a block instance."); return; }
          targets = new List<int> { io.InstanceDefinition.Index };
        }
        var gp = new Rhino.Input.Custom.GetPoint();
        gp.SetCommandPrompt("Pick new base point");
        if (gp.Get() != Rhino.Input.GetResult.Point) { RhinoApp.WriteLine("zBlockManager: pick cancelled."); return; }
        newBase = gp.Point();
      }
      finally { Visible = true; }
      var deltaByIdef = new Dictionary<int, Vector3d>();
      var ordered = new List<int>();
      foreach (var idx in targets)
      {
        var topLevelIds = ZBlockEngine.TopLevelInstanceIds(_doc, idx);
        // A block with no top-level instance, or whose first instance transform cannot be
        // inverted, is skipped without a message. Only an empty result is reported.
        if (topLevelIds.Count == 0) continue;
        if (_doc.Objects.FindId(topLevelIds[0]) is not InstanceObject inst) continue;
        var xf = inst.InstanceXform;
        if (!xf.TryGetInverse(out var inv)) continue;
        // The picked world point is mapped back through the inverse of the first top-level
        // instance's transform, so the delta is in the block's own coordinates. Example: an
        // instance moved by (10,0,0) and a pick at (12,3,0) give a local point and delta of
        // (2,3,0).
        var deltaLocal = newBase;
        deltaLocal.Transform(inv);
        var delta = deltaLocal - Point3d.Origin;
        // Every nested definition under a target gets the same local delta. The first target that
        // reaches a definition claims it, and later targets never overwrite that entry.
        foreach (var childIdx in ZBlockEngine.ExpandWithDescendants(_scan, new[] { idx }))
        {
          if (deltaByIdef.ContainsKey(childIdx)) continue;
          deltaByIdef[childIdx] = delta;
          // ordered keeps the order in which definitions were claimed, and the preview and
          // ApplyBasePoint both walk it in that order.
          ordered.Add(childIdx);
        }
      }
      if (deltaByIdef.Count == 0) { RhinoApp.WriteLine("zBlockManager: no selected block has a top-level instance to derive a base point from."); return; }
      var changes = ZBlockEngine.PreviewBasePoint(_doc, _scan, ordered, deltaByIdef);
      if (changes.Count == 0) { RhinoApp.WriteLine("zBlockManager: base point change produced no changes."); return; }
      if (!ZBlockPreviewDialog.Show(this, changes, null, null)) return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Base Point");
      try { ZBlockEngine.ApplyBasePoint(_doc, ordered, deltaByIdef); }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      RefreshScan();
      RhinoApp.WriteLine($"zBlockManager: base point applied to {changes.Count(c => !c.IsError)} block(s).");
    }
    private Rhino.DocObjects.InstanceDefinition FindByIndex(int idefIndex)
    {
      if (idefIndex < 0 || idefIndex >= _doc.InstanceDefinitions.Count) return null;
      return _doc.InstanceDefinitions[idefIndex];
    }
    private void ApplyRenameChanges(List<PreviewChange> changes)
    {
      uint undo = _doc.BeginUndoRecord("zBlockManager: Rename");
      try { ZBlockEngine.ApplyRename(_doc, changes); }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      foreach (var c in changes.Where(c => !c.IsError))
      {
        var row = _scan.Rows.FirstOrDefault(r => r.IdefIndex == c.IdefIndex);
        if (row != null) row.Name = c.NewValue;
      }
      RebuildRows();
      RefreshScanBackground();
      RhinoApp.WriteLine($"zBlockManager: renamed {changes.Count(c => !c.IsError)} block(s).");
    }
    private void DoDuplicates()
    {
      _duplicates = ZBlockEngine.DetectDuplicates(_doc, _scan);
      if (_duplicates.Count == 0)
      {
        MessageBox.Show(this, "No duplicate block definitions found.", "Block Manager");
        return;
      }
      var nameByIdx = _scan.Rows.ToDictionary(r => r.IdefIndex, r => r.Name);
      var changes = new List<PreviewChange>();
      foreach (var g in _duplicates)
      {
        // A group with fewer than two definitions has nothing to merge.
        if (g.IdefIndices.Count < 2) continue;
        // The first definition of a group is the one kept; every other one in the group is merged
        // into it.
        string keptName = nameByIdx.GetValueOrDefault(g.IdefIndices[0], "?");
        foreach (var victimIdx in g.IdefIndices.Skip(1))
          changes.Add(new PreviewChange
          {
            Kind = "Merge",
            IdefIndex = victimIdx,
            OldValue = nameByIdx.GetValueOrDefault(victimIdx, "?"),
            NewValue = keptName,
          });
      }
      // The groups are cleared on every exit that does not merge, so no stale groups are left
      // behind.
      if (changes.Count == 0) { _duplicates.Clear(); return; }
      // Separate preview step: apply nothing until it's confirmed.
      var preview = new ZBlockPreviewDialog(changes, null, null, null, null, null, "Merge Duplicates", "Merge");
      preview.SetSummary($"{changes.Count:N0} duplicate definition(s) will be merged into {_duplicates.Count:N0} block(s). OLD is merged away, NEW is kept.", false);
      bool confirmed = preview.ShowModal(this);
      if (!confirmed) { _duplicates.Clear(); return; }
      DoMergeDuplicatesAfterPreview();
    }
    private void DoMergeDuplicatesAfterPreview()
    {
      if (_duplicates.Count == 0) { RhinoApp.WriteLine("zBlockManager: click \"Find Dup\" first."); return; }
      uint undo = _doc.BeginUndoRecord("zBlockManager: Merge Duplicates");
      try { ZBlockEngine.MergeDuplicateGroups(_doc, _duplicates); }
      finally { _doc.EndUndoRecord(undo); }
      _duplicates.Clear();
      _doc.Views.Redraw();
      RefreshScan();
      RhinoApp.WriteLine("zBlockManager: duplicates merged.");
    }
    // Layer by Block Name: one dedicated layer per selected block, named after the
    // block. Reuses an existing same-named layer instead of duplicating it
    // (ZBlockEngine.AutoLayerByBlockName).
    private void DoAutoLayerByBlockName()
    {
      var selected = _multiSelected.ToList();
      if (selected.Count == 0) { RhinoApp.WriteLine("zBlockManager: no block selected."); return; }
      uint undo = _doc.BeginUndoRecord("zBlockManager: Layer by Block Name");
      int moved;
      try { moved = ZBlockEngine.AutoLayerByBlockName(_doc, selected); }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      var byIdx = _scan.Rows.ToDictionary(r => r.IdefIndex);
      foreach (var idx in selected)
        if (byIdx.TryGetValue(idx, out var row)) row.LayerDisplay = row.Name;
      RebuildRows();
      RefreshScanBackground();
      RhinoApp.WriteLine($"zBlockManager: moved {moved} instance(s) across {selected.Count} block definition(s) onto their own name-matched layer.");
    }
    // Backs the Color Code Block popup's "By Parent"/"By Layer" entries for
    // the member objects of every selected block.
    private void DoSetMembersColorSource(bool byParent)
    {
      var selected = _multiSelected.ToList();
      if (selected.Count == 0) { RhinoApp.WriteLine("zBlockManager: no block selected."); return; }
      uint undo = _doc.BeginUndoRecord(byParent ? "zBlockManager: Color by Parent" : "zBlockManager: Color by Layer");
      int total;
      try { total = byParent ? ZBlockEngine.SetMembersColorByParent(_doc, selected) : ZBlockEngine.SetMembersColorByLayer(_doc, selected); }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      RefreshScanBackground();
      UpdateActionStates();
      RhinoApp.WriteLine($"zBlockManager: set {total} member object(s) across {selected.Count} block definition(s) to Color by {(byParent ? "Parent" : "Layer")}.");
    }
    private void DoPurgeUnused()
    {
      var unused = ZBlockEngine.FindUnused(_scan);
      if (unused.Count == 0) { RhinoApp.WriteLine("zBlockManager: no unused blocks."); return; }
      if (MessageBox.Show(this, $"Delete {unused.Count:N0} unused block definition(s) from the document?\nCtrl+Z undoes it.",
        "Block Manager", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) != DialogResult.Yes)
        return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Purge Unused");
      try { ZBlockEngine.Purge(_doc, _scan, unused); }
      finally { _doc.EndUndoRecord(undo); }
      _doc.Views.Redraw();
      RefreshScan();
      RhinoApp.WriteLine($"zBlockManager: purged {unused.Count} unused block(s).");
    }
    // Row menu Show/Hide: applies to the selected rows.
    private void SetBlocksVisibleFromMenu(List<int> targets, bool visible)
    {
      if (targets.Count == 0) return;
      uint undo = _doc.BeginUndoRecord(visible ? "zBlockManager: Show Blocks" : "zBlockManager: Hide Blocks");
      try { ZBlockEngine.SetBlocksVisible(_doc, targets, visible); }
      finally { _doc.EndUndoRecord(undo); }
      foreach (var idx in targets)
      {
        var row = _scan.Rows.FirstOrDefault(x => x.IdefIndex == idx);
        if (row != null) row.IsVisible = visible;
      }
      RebuildWindow(force: true);
      _doc.Views.Redraw();
      RefreshScanBackground();
    }
    // Deletes the given definitions and all their instances, after a confirm
    // that lists the first few names. Reached from the row menu and the Del key.
    private void DoDeleteBlocks(List<int> idefIndices)
    {
      if (idefIndices.Count == 0) return;
      var rows = _scan.Rows.Where(r => idefIndices.Contains(r.IdefIndex)).ToList();
      if (rows.Count == 0) return;
      // The instance total in the prompt comes from the scan, not from a fresh count.
      int totalInstances = rows.Sum(r => r.TotalCount);
      // At most eight names are listed; the rest are summed up in one line.
      string nameList = string.Join("\n", rows.Take(8).Select(r => "  " + r.Name))
        + (rows.Count > 8 ? $"\n  ... and {rows.Count - 8} more" : "");
      if (MessageBox.Show(this,
        $"Delete {rows.Count} block definition(s) and all {totalInstances} instance(s) in the model?\n\n{nameList}\n\nThis can be undone with Rhino Undo.",
        "Block Manager", MessageBoxButtons.OKCancel, MessageBoxType.Warning, MessageBoxDefaultButton.Cancel) != DialogResult.Ok)
        return;
      uint undo = _doc.BeginUndoRecord("zBlockManager: Delete Blocks");
      try { ZBlockEngine.Purge(_doc, _scan, rows.Select(r => r.IdefIndex).ToList()); }
      finally { _doc.EndUndoRecord(undo); }
      // The selection is cleared because the deleted definitions are gone; RefreshScan prunes the
      // anchor.
      _multiSelected.Clear();
      _doc.Views.Redraw();
      RefreshScan();
      RhinoApp.WriteLine($"zBlockManager: deleted {rows.Count} block(s).");
    }
    // Equal-width columns with a 10 px gap between them.
    internal static TableLayout TableGap(params Control[] cols)
    {
      var cells = new List<TableCell>();
      for (int i = 0; i < cols.Length; i++)
      {
        if (i > 0) cells.Add(new TableCell(new Panel { Width = 10 }, false));
        cells.Add(new TableCell(cols[i], true));
      }
      return new TableLayout { Rows = { new TableRow(cells.ToArray()) } };
    }
    internal static Control HeaderLabel(string s) =>
      new Label { Text = s.ToUpperInvariant(), Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor };
    // Column header whose right-click menu picks the sort; the active column is
    // highlighted and the name column shows the direction.
    private Control SortHeader(string s, BlockSort asc, BlockSort desc, string ascText, string descText, string meaning = "")
    {
      bool active = _sort == asc || _sort == desc;
      // Only the name column shows a direction arrow. The other sortable columns only change
      // colour when active.
      string arrow = active && s == "Block Definition" ? (_sort == asc ? " ▲" : " ▼") : "";
      var label = new Label
      {
        Text = (s + arrow).ToUpperInvariant(),
        Font = ZTokens.TableHeaderFont,
        TextColor = active ? ZTheme.RowNameColor : ZTokens.HintColor,
        ToolTip = (meaning.Length > 0 ? meaning + "\n" : "") + "Right-click to change the sort order",
      };
      label.MouseDown += (sender, e) =>
      {
        if (e.Buttons == MouseButtons.Alternate)
        {
          ShowSortMenu(ascText, asc, descText, desc);
          e.Handled = true;
        }
      };
      return label;
    }
  }
}
