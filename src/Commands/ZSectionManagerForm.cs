/*
 * Shows a non-modal window that lists every section held by ZSectionHub as a table row and
 * forwards row actions (rename, delete, reorder, colour, visibility, flip, add or remove target
 * objects, edit the section line, cut) to ZSectionHub and ZSectionManager. RefreshList re-reads
 * the entries and rebuilds the rows, and most actions end by calling it. Selection, viewport
 * highlight, the edit session and the locked-object set are kept in instance fields. DoEdit opens
 * an edit, and FinishEdit undoes everything it set up. The constructor subscribes to Rhino
 * application and document events and turns on hub suppression; OnDone, run when the window
 * closes, reverses both and reconciles the hub.
 */
using System.Diagnostics;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using BrabeVik.UI;

namespace BrabeVik.Commands;

public partial class ZSectionManagerForm : Form
{
    /// <summary>
    /// The one open manager window, or null. The Closed handler set in ShowSingleton resets it to
    /// null, so a later call builds a new window.
    /// </summary>
    private static ZSectionManagerForm? _open;

    // Singleton: no second manager window may open. If one is already
    // open it is just brought to the front instead.
    public static void ShowSingleton(RhinoDoc doc)
    {
        // A second call reuses the open window and only re-reads the section list before bringing
        // the window forward.
        if (_open != null)
        {
            _open.RefreshList();
            _open.BringToFront();
            return;
        }
        _open = new ZSectionManagerForm(doc);
        _open.Closed += (_, _) => _open = null;
        _open.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
        UI.ZWindowMemory.Attach(_open, "zSectionManager");
        _open.Show();
    }

    // "Don't warn again" state for the destructive actions.
    private static bool _skipCutWarn;

    private readonly RhinoDoc _doc;
    private Scrollable _scroll = null!;
    private const int NameColW = 80;
    /// <summary>
    /// DoEdit uses live editing only when the section has fewer targets than this. With 1999
    /// targets the edit is live; with 2000 it uses the Update/Cancel session window.
    /// </summary>
    private const int LiveEditMaxTargets = 2000;  // perf gate
    /// <summary>
    /// True from DoEdit until FinishEdit. While set, selection changes, Delete, Escape and the
    /// context menu are ignored.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Re-entry guard. Closing the session window inside FinishEdit raises its Closed handler, and
    /// this flag stops that handler from starting a second cancel.
    /// </summary>
    private bool _finishing;
    private bool _liveEdit;
    /// <summary>
    /// Set by each replace of the edited mark and cleared by the idle handler. Many control-point
    /// drags between idles lead to a single hub update.
    /// </summary>
    private bool _liveDirty;
    /// <summary>
    /// Stops the Idle handler from being added more than once while an update is pending.
    /// </summary>
    private bool _liveIdleHooked;
    /// <summary>
    /// Copy of the mark's geometry taken when the edit starts. CancelEdit puts it back.
    /// </summary>
    private GeometryBase? _editOrigGeo;
    private Form? _editSession;

    private const int FixedWidth = 620;
    private const int DialogPadding = 12;
    /// <summary>
    /// Set while this window deletes a section itself, so OnRhinoDelete does not reconcile and
    /// refresh a second time.
    /// </summary>
    private bool _suppressDeleteSync;
    /// <summary>
    /// Each header, divider, filler and section row has 15 cells: content cells alternate with
    /// 8-pixel gaps.
    /// </summary>
    private const int RowColumnCount = 15;
    private const int NameColumnIndex = 2;
    /// <summary>
    /// Cell index of the stretching hint column. The shared row helpers get this index so their
    /// rows line up with it.
    /// </summary>
    private const int MetaColumnIndex = 4;

    private void SetStatus(string s)
    {
        // Status text is only stored and echoed to the Rhino command line. An empty string clears
        // it without printing.
        _statusState = s;
        if (s.Length > 0)
            RhinoApp.WriteLine("zSectionManager: " + s);
    }
    private string _statusState = "";
    private const string NoSections = "No sections. Create with zSection / zSectionCut.";
    private const string SelectPrompt = "Select a section (row) to highlight it.";
    /// <summary>
    /// These maps are keyed by section mark id, filled by SectionRow and cleared on every rebuild.
    /// They let the selection colours change without rebuilding the table.
    /// </summary>
    private readonly Dictionary<Guid, Panel> _namePanels = new();
    /// <summary>
    /// Holds each row's grip control. HitTestRowRaw uses these as the vertical extent of each row
    /// during a drag.
    /// </summary>
    private readonly Dictionary<Guid, Control> _rowControls = new();
    /// <summary>
    /// Mark id of the row whose grip took a primary mouse-down. Guid.Empty means no drag is in
    /// progress.
    /// </summary>
    private Guid _dragMark = Guid.Empty;
    private readonly Dictionary<Guid, Label> _nameBoldLabels = new();
    private List<ZSectionEntry> _entries = new();
    /// <summary>
    /// Objects locked by LockAllExcept during an edit. UnlockTracked releases them at the end of
    /// the edit or when the window closes.
    /// </summary>
    private readonly HashSet<Guid> _locked = new();
    private Guid _selected = Guid.Empty;
    private Guid _editMark = Guid.Empty;
    private Guid _highlighted = Guid.Empty;

    public ZSectionManagerForm(RhinoDoc doc)
    {
        _doc = doc;
        Title = "Section Manager";
        Resizable = true;
        AutoSize = false;
        Padding = new Padding(DialogPadding);
        ClientSize = new Size(FixedWidth, 150);
        MinimumSize = new Size(FixedWidth, 150);
        Shown += (_, _) => UI.ZTheme.LockHorizontalResize(this);

        // Turns hub suppression on for as long as the window is open. OnDone turns it off and then
        // reconciles.
        ZSectionHub.SetSuppress(true);
        BuildUI();
        RefreshList();

        // All four handlers are removed in OnDone. Without that, the closed window would keep
        // receiving document events.
        RhinoApp.Closing += OnRhinoClosing;
        RhinoDoc.CloseDocument += OnDocClosed;
        RhinoDoc.NewDocument += OnDocClosed;
        RhinoDoc.DeleteRhinoObject += OnRhinoDelete;

        KeyDown += OnKeyDown;
        // A click on bare form area clears the selection. Row controls mark their own mouse-downs
        // as handled.
        MouseDown += (_, _) => Deselect();
        Closed += (_, _) => OnDone();
    }

    private void OnRhinoClosing(object? sender, EventArgs e) => Close();
    private void OnDocClosed(object? sender, DocumentEventArgs e) => Close();

    private void OnRhinoDelete(object? sender, RhinoObjectEventArgs e)
    {
        // Ignores deletes this window started, and deletes of objects that are not section marks
        // in the current list.
        if (_suppressDeleteSync) return;
        if (_entries.All(x => x.MarkId != e.ObjectId))
            return;
        // The reconcile and refresh run later on the UI thread instead of inside Rhino's delete
        // event.
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            if (_selected == e.ObjectId) _selected = Guid.Empty;
            ClearHighlight();
            ZSectionHub.ReconcileAll(_doc);
            RefreshList();
        });
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape only clears an existing selection, and only outside an edit. Delete removes the
        // selected section.
        if (e.Key == Keys.Escape && !_editing && _selected != Guid.Empty)
        {
            Deselect();
            e.Handled = true;
            return;
        }

        if (e.Key != Keys.Delete || _editing) return;
        var en = EntryByMark(_selected);
        if (en == null) return;
        DeleteCurrent(en);
        e.Handled = true;
    }

    private void DeleteCurrent(ZSectionEntry e)
    {
        // The highlight is cleared before the mark object is deleted, while FindId can still
        // return it.
        ClearHighlight();
        if (_selected == e.MarkId)
            _selected = Guid.Empty;
        _suppressDeleteSync = true;
        // The flag is reset in finally, so an exception thrown by the delete does not leave
        // document delete events ignored.
        try { Busy(() => ZSectionHub.Delete(_doc, e)); }
        finally { _suppressDeleteSync = false; }
        _locked.Remove(e.MarkId);
        RefreshList();
    }

    private void DoRenameSection(ZSectionEntry en)
    {
        var newName = ZDialog.PromptRename(this, "Rename Section", en.Name);
        // A blank result, or a name that only differs from the current one by surrounding spaces,
        // changes nothing.
        if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == en.Name)
            return;
        ZSectionHub.SetName(en.MarkId, newName);
        RefreshList();
    }

    private void Deselect()
    {
        // Deselecting is blocked during an edit, so the edited section stays the selected one.
        if (_editing || _selected == Guid.Empty) return;
        _selected = Guid.Empty;
        ApplyRowSelectionColors();
        ClearHighlight();
        UpdateListEnabled();
    }

    private void BuildUI()
    {
        _scroll = new Scrollable { ExpandContentWidth = true, Border = BorderType.None };

        var ok = ZDialog.Btn("OK");
        ok.Click += (_, _) => Close();
        var cancel = ZDialog.Btn("Cancel");
        // OK and Cancel both just close the window. Every change has already been applied by the
        // row actions, and cleanup happens in OnDone.
        cancel.Click += (_, _) => Close();

        var root = new DynamicLayout { Spacing = new Size(6, 8) };
        root.Add(_scroll, yscale: true);
        root.Add(ZDialog.ButtonRow(ok, cancel));
        Content = root;
    }

    private ZSectionEntry? EntryByMark(Guid id)
        => _entries.FirstOrDefault(x => x.MarkId == id);

    public void RefreshList()
    {
        _entries = ZSectionHub.All();
        // A selection whose section is no longer listed is dropped before the rows are rebuilt.
        if (_entries.All(x => x.MarkId != _selected))
            _selected = Guid.Empty;
        RebuildRows();
        if (_entries.Count == 0)
            SetStatus(NoSections);
        else if (_selected == Guid.Empty)
        {
            if (_statusState is "" or NoSections) SetStatus(SelectPrompt);
        }
        else if (_statusState is NoSections or SelectPrompt)
            _statusState = "";
        UpdateListEnabled();
    }

    // ------------------------------------------------------------ Table rows

    private void RebuildRows()
    {
        // Rows are built again from scratch on every refresh, so the lookup maps are emptied and
        // SectionRow refills them.
        _namePanels.Clear();
        _rowControls.Clear();
        _nameBoldLabels.Clear();

        var grid = new TableLayout { Spacing = new Eto.Drawing.Size(0, 0) };

        // Order: header, spacer, divider, then each section row followed by a hairline, and a
        // filler row at the end. The filler is given Deselect for clicks.
        grid.Rows.Add(HeaderRow());
        grid.Rows.Add(HeaderSpacerRow());
        grid.Rows.Add(HeaderDividerRow());

        foreach (var en in _entries)
        {
            grid.Rows.Add(SectionRow(en));
            grid.Rows.Add(HSepRow());
        }

        grid.Rows.Add(FillerRow());

        _scroll.Content = grid;
        ApplyRowSelectionColors();
    }

    private TableRow HeaderRow()
    {
        var cells = new TableCell[RowColumnCount];
        int i = 0;

        // The header cells mirror SectionRow: a grip-wide blank, the name title, an empty
        // stretching cell above the hints, then one title each for the swatch, visibility/flip,
        // edit, add/remove and cut cells.
        cells[i++] = new Panel { Width = 24 };
        cells[i++] = Gap();

        cells[i++] = new TableCell(new Panel
        {
            Padding = new Eto.Drawing.Padding(4, 0, 0, 0),
            Content = new Label
            {
                Text = "SECTION LINE",
                Font = UI.ZTokens.TableHeaderFont,
                TextAlignment = TextAlignment.Left,
                TextColor = UI.ZTokens.HintColor,
            },
            Width = NameColW,
        });
        cells[i++] = Gap();

        cells[i++] = new TableCell(new Panel(), true);
        cells[i++] = Gap();

        cells[i++] = HeaderCell("Color");
        cells[i++] = Gap();
        cells[i++] = HeaderCell("State");
        cells[i++] = Gap();
        cells[i++] = HeaderCell("Edit");
        cells[i++] = Gap();
        cells[i++] = HeaderCell("Objects");
        cells[i++] = Gap();
        cells[i++] = HeaderCell("Cut");

        return new TableRow(cells);
    }

    private TableRow SectionRow(ZSectionEntry en)
    {
        // Cut sections keep their row, but every action button in it is drawn disabled.
        bool clip = !en.IsCut;

        var grip = ZDialog.CenterV(GripHandle(en.MarkId));

        var swatch = ColorSwatch(en);

        bool isSel = en.MarkId == _selected;

        // The label is 8 pixels narrower than the 80-pixel column, which leaves room for the
        // panel's 4-pixel left padding.
        var nameLab = new Label
        {
            Text = en.Name,
            Font = isSel ? Eto.Drawing.SystemFonts.Bold(9) : Eto.Drawing.SystemFonts.Default(9),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 72,
        };
        var namePanel = new Panel
        {
            Padding = new Eto.Drawing.Padding(4, 0, 0, 0),
            Content = nameLab,
            Width = NameColW,
            BackgroundColor = isSel ? ZTheme.RowSelBg : Eto.Drawing.Colors.Transparent,
        };
        namePanel.ToolTip = "Click to select. Double-click to rename.\nRight-click for more actions. Del key removes.";
        // Handlers go on both the label and its panel, because the label covers most of the panel
        // and would otherwise take the click.
        namePanel.MouseDown += (_, e) => { e.Handled = true; SelectRow(en); ShowMenu(en, e); };
        nameLab.MouseDown   += (_, e) => { e.Handled = true; SelectRow(en); ShowMenu(en, e); };
        namePanel.MouseDoubleClick += (_, e) => { if (!_editing) DoRenameSection(en); e.Handled = true; };
        nameLab.MouseDoubleClick   += (_, e) => { if (!_editing) DoRenameSection(en); e.Handled = true; };
        _namePanels[en.MarkId] = namePanel;
        _nameBoldLabels[en.MarkId] = nameLab;

        var hintLab = new Label
        {
            Text = en.Label,
            TextColor = UI.ZTokens.HintColor,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hintLab.MouseDown += (_, e) => { SelectRow(en); e.Handled = true; };

        // The visibility button uses the eye or eye-off icon and keeps an active background while
        // the section is visible.
        var visBtn  = RowBtn(en.Visible ? "layeron" : "layeroff", "T", "Toggle visibility", clip, () => DoToggle(en), en.Visible);
        var flipBtn = RowBtn("flip",  "F", "Flip keep-side",       clip, () => DoFlip(en));
        var addBtn  = RowBtn("addobj",    "A", "Add objects",          clip, () => DoAddObjects(en));
        var remBtn  = RowBtn("removeobj", "R", "Remove objects",       clip, () => DoRemoveObjects(en));
        var editBtn = RowBtn("edit",      "E", "Edit section line",    clip, () => DoEdit(en));
        var cutBtn  = RowBtn("cut",   "C", "Cut (bake to real geometry)", clip, () => DoCut(en));

        var cells = new[]
        {
            new TableCell(grip) { },
            Gap(),
            new TableCell(namePanel),
            Gap(),
            new TableCell(hintLab, true),
            Gap(),
            new TableCell(swatch) { },
            Gap(),
            new TableCell(Pair(visBtn, flipBtn)) { },
            Gap(),
            new TableCell(editBtn) { },
            Gap(),
            new TableCell(Pair(addBtn, remBtn)) { },
            Gap(),
            new TableCell(cutBtn) { },
        };
        // The grip is registered as the row's hit-test control for drag reordering.
        _rowControls[en.MarkId] = grip;
        return new TableRow(cells);
    }

    private void ShowMenu(ZSectionEntry en, MouseEventArgs e)
    {
        // Only a right-click opens the menu, and not while editing. Rename and Delete are always
        // offered; the clipping actions are added only for sections that are not cut.
        if (e.Buttons != MouseButtons.Alternate || _editing) return;
        bool clip = !en.IsCut;
        var items = new List<(string, Action, Action<Eto.Drawing.Graphics, RectangleF, Eto.Drawing.Color>?)>
        {
            ("Rename", () => Eto.Forms.Application.Instance.AsyncInvoke(() => DoRenameSection(en)), ZIcons.DrawRename),
            ("Delete", () => Eto.Forms.Application.Instance.AsyncInvoke(() => DeleteCurrent(en)), ZIcons.DrawTrash),
        };
        if (clip)
        {
            items.Add(ZTextMenuPopup.Separator);
            items.Add(("Flip", () => Eto.Forms.Application.Instance.AsyncInvoke(() => DoFlip(en)), null));
            items.Add(("Add Objects", () => Eto.Forms.Application.Instance.AsyncInvoke(() => DoAddObjects(en)), null));
            items.Add(("Remove Objects", () => Eto.Forms.Application.Instance.AsyncInvoke(() => DoRemoveObjects(en)), null));
            items.Add(("Cut", () => Eto.Forms.Application.Instance.AsyncInvoke(() => DoCut(en)), null));
        }
        new ZTextMenuPopup(items, Eto.Forms.Mouse.Position).Show();
    }

    private Control GripHandle(Guid markId)
    {
        var handle = new Drawable { Width = 24, Height = 24 };
        handle.ToolTip = "Drag to reorder";
        bool hover = false;
        handle.Paint += (_, e) =>
        {
            if (hover)
                using (var pill = RoundedRectPath(new RectangleF(1, 1, handle.Width - 2, handle.Height - 2), 1f))
                    e.Graphics.FillPath(ZTheme.HoverBg, pill);
            DrawGrip(e.Graphics, new RectangleF(4, 4, 16, 16),
                hover ? Eto.Drawing.Colors.White : ZTheme.TextDisabled);
        };
        handle.MouseEnter += (_, _) => { hover = true; handle.Invalidate(); };
        handle.MouseLeave += (_, _) => { hover = false; handle.Invalidate(); };
        // A drag starts only with the primary button. It is remembered by mark id and handled on
        // mouse-up.
        handle.MouseDown += (_, e) =>
        {
            if (e.Buttons != MouseButtons.Primary) return;
            _dragMark = markId;
            e.Handled = true;
        };
        handle.MouseMove += (_, e) =>
        {
            if (_dragMark != Guid.Empty) handle.Cursor = Cursors.Move;
        };
        handle.MouseUp += (_, e) =>
        {
            if (_dragMark == Guid.Empty) return;
            var moved = _dragMark;
            _dragMark = Guid.Empty;
            var screen = handle.PointToScreen(e.Location);
            var target = HitTestRow(screen.Y, out bool after);
            // Dropping on the dragged row itself, or outside every row, leaves the order as it
            // was.
            if (target is { } t && t != moved)
            {
                var order = _entries.Select(x => x.MarkId).ToList();
                order.Remove(moved);
                // Example: order [A, B, C], A dropped on the lower half of C. Removing A gives [B,
                // C], C's index 1 plus 1 is 2, and inserting gives [B, C, A].
                int at = order.IndexOf(t) + (after ? 1 : 0);
                order.Insert(at, moved);
                ZSectionHub.Reorder(order);
                RefreshList();
            }
            e.Handled = true;
        };

        return handle;
    }

    private static void DrawGrip(Eto.Drawing.Graphics g, RectangleF r, Eto.Drawing.Color ink)
    {
        // Two columns at 35% and 65% of the width and three rows at 20%, 50% and 80% of the height
        // give six dots of 2.8-pixel diameter.
        float[] cols = { r.X + r.Width * 0.35f, r.X + r.Width * 0.65f };
        float[] rows = { r.Y + r.Height * 0.20f, r.Y + r.Height * 0.50f, r.Y + r.Height * 0.80f };
        foreach (var cx in cols)
            foreach (var cy in rows)
                g.FillEllipse(ink, cx - 1.4f, cy - 1.4f, 2.8f, 2.8f);
    }

    private (Guid?, bool) HitTestRowRaw(float screenY)
    {
        // The first grip whose vertical span holds the pointer is the target. The lower half means
        // insert after. Example: a grip at screen Y 100 with height 24 gives after for Y 112 and
        // above, and before for Y 100 to 111.
        foreach (var kv in _rowControls)
        {
            var screen = kv.Value.PointToScreen(Eto.Drawing.PointF.Empty);
            if (screenY < screen.Y || screenY >= screen.Y + kv.Value.Height) continue;
            return (kv.Key, screenY >= screen.Y + kv.Value.Height / 2f);
        }
        return (null, false);
    }

    private Guid? HitTestRow(float screenY, out bool insertAfter)
    {
        var (guid, after) = HitTestRowRaw(screenY);
        insertAfter = after;
        return guid;
    }

    private TableRow FillerRow() =>
        ZTableRows.FillerRow(RowColumnCount, MetaColumnIndex, Deselect);

    private static Eto.Drawing.Color HairlineColor => ZTheme.TableLineColor;

    private static TableRow HSepRow() =>
        ZTableRows.DividerRow(RowColumnCount, MetaColumnIndex, HairlineColor);

    private static TableRow HeaderDividerRow() =>
        ZTableRows.DividerRow(RowColumnCount, MetaColumnIndex, ZTheme.GroupBorder);

    private static TableRow HeaderSpacerRow() =>
        ZTableRows.HeaderSpacerRow(RowColumnCount, MetaColumnIndex, 8);

    private static Panel Gap() => new() { Width = 8 };

    private static Control Pair(Control a, Control b)
        => new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { a, b }
        };

    private static Control RowBtn(string iconKey, string letter, string tip, bool enabled,
        Action act, bool active = false)
    {
        var img = LoadIcon(iconKey);
        var btn = new Drawable { Width = 24, Height = 24 };
        btn.ToolTip = tip;
        btn.Enabled = enabled;
        bool hover = false;
        btn.Paint += (_, e) =>
        {
            // An active button is always filled; a hover fill appears only on enabled buttons. The
            // icon is centred; a 20x20 icon sits 2 pixels in from each edge.
            if (active || (hover && enabled))
                using (var pill = RoundedRectPath(new RectangleF(1, 1, btn.Width - 2, btn.Height - 2), 1f))
                    e.Graphics.FillPath(active ? ZTheme.ActiveBg : ZTheme.HoverBg, pill);
            if (img != null)
            {
                int bx = (btn.Width - img.Width) / 2;
                int by = (btn.Height - img.Height) / 2;
                e.Graphics.DrawImage(img, bx, by);
            }
            else
            {
                var font = Eto.Drawing.SystemFonts.Default();
                var size = e.Graphics.MeasureString(font, letter);
                e.Graphics.DrawText(font,
                    enabled ? ZTheme.TextOff : ZTheme.TextDisabled,
                    (btn.Width - size.Width) / 2f,
                    (btn.Height - size.Height) / 2f,
                    letter);
            }
        };
        if (enabled)
        {
            btn.MouseEnter += (_, _) => { hover = true; btn.Invalidate(); };
            btn.MouseLeave += (_, _) => { hover = false; btn.Invalidate(); };
        }
        // Every button takes its mouse-down. A disabled button has no MouseUp handler and so never
        // runs its action.
        btn.MouseDown += (_, e) => { e.Handled = true; };
        if (enabled)
            btn.MouseUp += (_, e) => { if (e.Buttons == MouseButtons.Primary) act(); };
        return btn;
    }

    private static GraphicsPath RoundedRectPath(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        // Quarter arcs go clockwise from the top-left corner (180° to 270°), then top-right,
        // bottom-right and bottom-left, and CloseFigure joins them. With the radius of 1 used here
        // the corners are barely rounded.
        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static readonly Dictionary<string, string> _iconFile = new()
    {
        ["layeron"]   = "zSectionManager_vis_eye",
        ["layeroff"]  = "zSectionManager_vis_eye_off",
        ["flip"]      = "zSectionManager_flip",
        ["edit"]      = "zSectionManager_edit",
        ["addobj"]    = "zSectionManager_addobject",
        ["removeobj"] = "zSectionManager_removeobject",
        ["cut"]       = "zSectionManager_cut",
    };
    private static readonly Dictionary<string, Bitmap?> _iconCache = new();

    private static Bitmap? LoadIcon(string key, string suffix = "")
    {
        bool dark = UI.ZTheme.IsDark;
        // Light and dark renderings are cached under separate keys, so switching theme loads the
        // other variant instead of reusing the cached one.
        string cacheKey = key + (dark ? "_dark" : "");
        if (_iconCache.TryGetValue(cacheKey, out var cached)) return cached;
        Bitmap? bmp = null;
        try
        {
            // A key missing from _iconFile, a resource that does not exist, or any render error
            // leaves the result null. The null is cached too, so the lookup is not repeated, and
            // RowBtn falls back to its letter.
            if (_iconFile.TryGetValue(key, out var file))
            {
                using var stream = typeof(ZSectionManagerForm).Assembly.GetManifestResourceStream(
                    "BrabeVik.EmbeddedResources.Compiled.icons." + file + ".svg");
                if (stream != null)
                {
                    using var reader = new System.IO.StreamReader(stream);
                    string svg = reader.ReadToEnd();
                    // Dark theme: swap dark-grey icon fill to white
                    if (dark) svg = svg.Replace(
                        "#1b1717", "#ffffff", StringComparison.OrdinalIgnoreCase);
                    using var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(svg));
                    var svgDoc = Svg.SvgDocument.Open<Svg.SvgDocument>(ms);
                    // The SVG is rasterised at 20x20, saved as PNG into memory, and read back as
                    // an Eto bitmap.
                    using var drawn = svgDoc.Draw(20, 20);
                    using var outMs = new System.IO.MemoryStream();
                    drawn.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
                    outMs.Position = 0;
                    bmp = new Bitmap(outMs);
                }
            }
        }
        catch { bmp = null; }
        _iconCache[cacheKey] = bmp;
        return bmp;
    }

    private void ApplyRowSelectionColors()
    {
        foreach (var kv in _namePanels)
        {
            bool isSel = kv.Key == _selected;
            kv.Value.BackgroundColor = isSel ? ZTheme.RowSelBg : Eto.Drawing.Colors.Transparent;
            if (_nameBoldLabels.TryGetValue(kv.Key, out var lbl))
                lbl.Font = isSel ? Eto.Drawing.SystemFonts.Bold(9) : Eto.Drawing.SystemFonts.Default(9);
        }
    }

    private void SelectRow(ZSectionEntry en)
    {
        // Picking another row finishes a live edit first. A non-live edit still open after that
        // blocks the selection change.
        if (_editing && _liveEdit && en.MarkId != _editMark)
            FinishEdit(closeWindow: true);
        if (_editing) return;
        _selected = en.MarkId;
        ApplyRowSelectionColors();
        HighlightSelected();
        if (_statusState is SelectPrompt or NoSections) _statusState = "";
        UpdateListEnabled();
    }

    private void UpdateListEnabled()
    {
        // The list stays usable during a live edit so another row can be picked, but it is
        // disabled while the Update/Cancel session window is open.
        _scroll.Enabled = !_editing || _liveEdit;
    }

    // Switching section while a live edit is open finishes that edit first.
    private void FinishLiveEditIfAny()
    {
        if (_editing && _liveEdit)
            FinishEdit(closeWindow: true);
    }

    // Read the section's current draw colour off the document object.
    private System.Drawing.Color GetMarkColor(Guid markId)
    {
        var obj = _doc.Objects.FindId(markId);
        // A mark that cannot be found in the document is shown in gray.
        return obj == null ? System.Drawing.Color.Gray : obj.Attributes.DrawColor(_doc);
    }

    private Control ColorSwatch(ZSectionEntry en)
    {
        var swatch = new Drawable { Width = 24, Height = 24 };
        swatch.ToolTip = "Section colour. Double-click or right-click\nto change.";
        swatch.Paint += (_, e) =>
        {
            // Inside the 24-pixel drawable the swatch is an 18x18 square at (3, 3): height 24 - 6,
            // x (24 - 18) / 2.
            int h = swatch.Height - 6;
            int x = (swatch.Width - h) / 2;
            int y = 3;
            using (var pill = RoundedRectPath(new RectangleF(x, y, h, h), 1f))
            {
                e.Graphics.FillPath(ToEto(GetMarkColor(en.MarkId)), pill);
                e.Graphics.DrawPath(Eto.Drawing.Colors.Gray, pill);
            }
        };
        void open()
        {
            var dlg = new Eto.Forms.ColorDialog { Color = ToEto(GetMarkColor(en.MarkId)) };
            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                OnColorChanged(en, dlg.Color);
                swatch.Invalidate();
            }
        }
        swatch.MouseDown += (_, e) =>
        {
            // Any click selects the row. A right-click also opens a one-item menu; a double-click
            // opens the colour dialog directly.
            SelectRow(en);
            if (e.Buttons == MouseButtons.Alternate)
            {
                new ZTextMenuPopup(new(){ ("Change Color...", () => Eto.Forms.Application.Instance.AsyncInvoke(() => open()), null) }, Eto.Forms.Mouse.Position).Show();
            }
            e.Handled = true;
        };
        swatch.MouseDoubleClick += (_, e) => { open(); e.Handled = true; };
        return swatch;
    }

    private void OnColorChanged(ZSectionEntry en, Eto.Drawing.Color c)
    {
        ZSectionManager.SetMarkColor(_doc, en.MarkId, ToSd(c));
        _doc.Views.Redraw();
    }

    private static Eto.Drawing.Color ToEto(System.Drawing.Color c)
        => Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, c.A);

    private static System.Drawing.Color ToSd(Eto.Drawing.Color c)
        => System.Drawing.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);

    private void HighlightSelected()
    {
        // The previous highlight is cleared first, so only one mark is highlighted at a time. The
        // conduit receives the same id.
        ClearHighlight();
        if (_selected == Guid.Empty) return;
        var obj = _doc.Objects.FindId(_selected);
        if (obj != null) obj.Highlight(true);
        // The id is recorded even when the object is not found, so a later ClearHighlight still
        // resets the conduit.
        _highlighted = _selected;
        ZSectionConduit.SelectedMarkId = _selected;
        _doc.Views.Redraw();
    }

    private void ClearHighlight()
    {
        if (_highlighted == Guid.Empty) return;
        var obj = _doc.Objects.FindId(_highlighted);
        obj?.Highlight(false);
        _highlighted = Guid.Empty;
        ZSectionConduit.SelectedMarkId = Guid.Empty;
        _doc.Views.Redraw();
    }

    private void DoEdit(ZSectionEntry e)
    {
        // Pressing Edit again on the row being live-edited ends that edit, so the button works as
        // a toggle.
        if (_editing && _liveEdit && e.MarkId == _editMark)
        {
            FinishEdit(closeWindow: true);
            return;
        }
        if (_editing || e.IsCut) return;
        _selected = e.MarkId;
        ClearHighlight();
        _editing = true;
        _editMark = e.MarkId;
        ZSectionHub.EditingMark = e.MarkId;

        var mark = _doc.Objects.FindId(e.MarkId);
        // A copy of the mark's current geometry is kept so CancelEdit can restore it.
        _editOrigGeo = mark?.Geometry?.Duplicate();
        _liveEdit = e.TargetCount < LiveEditMaxTargets;

        // Everything except the mark is locked. The ids go into _locked, and FinishEdit unlocks
        // exactly those.
        ZSectionHub.LockAllExcept(_doc, e.MarkId, _locked);

        _doc.Objects.UnselectAll();
        if (mark != null)
        {
            // Only the mark is left selected with its control points on, ready to be dragged in
            // the viewport.
            mark.Select(true);
            mark.GripsOn = true;
        }

        ZoomTo(e);
        _doc.Views.Redraw();

        // Live mode reacts to document replace events. Otherwise the session window's Update
        // button applies the change.
        if (_liveEdit)
            RhinoDoc.ReplaceRhinoObject += OnLiveReplace;
        SetStatus(_liveEdit
            ? "Editing (live) - drag control points; changes apply automatically. Click Edit again (or pick another row) to finish."
            : "Editing - drag control points, then Update.");
        if (!_liveEdit) ShowEditSession();

        UpdateListEnabled();
    }

    // A plain window so the user can click OK/Cancel while the
    // viewport still takes control-point drags.
    private void ShowEditSession()
    {
        var ok = ZDialog.Btn(_liveEdit ? "Done" : "Update");
        var cancel = ZDialog.Btn("Cancel");
        ok.Click += (_, _) => ApplyEdit();
        cancel.Click += (_, _) => CancelEdit();

        string hint = _liveEdit
            ? "Drag the control points in the viewport.\nChanges apply live. Done to finish, Cancel to discard."
            : "Drag the control points in the viewport.\nUpdate applies the change, Cancel discards it.";

        _editSession = new Form
        {
            Title = "Edit Section Line",
            Resizable = false,
            Minimizable = false,
            Maximizable = false,
            ShowInTaskbar = false,
            Topmost = true,
            Padding = new Padding(DialogPadding),
            Owner = Rhino.UI.RhinoEtoApp.MainWindow,
            Content = new StackLayout
            {
                Spacing = DialogPadding,
                Padding = new Padding(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Label { Text = hint },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { new StackLayoutItem(null, expand: true), ok, cancel },
                    },
                },
            },
        };
        // OS close (X) behaves like Cancel, never leaves a stuck edit.
        _editSession.Closed += (_, _) => { if (_editing && !_finishing) CancelEdit(false); };
        UI.ZWindowMemory.Attach(_editSession, "zSectionEditSession");
        _editSession.Show();
    }

    private void OnLiveReplace(object? sender, RhinoReplaceObjectEventArgs e)
    {
        // Only replacements of the edited mark count. They mark the edit dirty, and at most one
        // Idle handler is queued.
        if (!_editing || e.ObjectId != _editMark) return;
        _liveDirty = true;
        if (_liveIdleHooked) return;
        _liveIdleHooked = true;
        Rhino.RhinoApp.Idle += OnLiveIdle;
    }

    private void OnLiveIdle(object? sender, EventArgs e)
    {
        // The handler removes itself first and then runs one hub update covering every replacement
        // made since the last idle.
        RhinoApp.Idle -= OnLiveIdle;
        _liveIdleHooked = false;
        if (!_editing || !_liveDirty) return;
        _liveDirty = false;
        var en = EntryByMark(_editMark);
        if (en != null) Busy(() => ZSectionHub.Update(_doc, en));
        SetStatus("Live update applied.");
    }

    private void ApplyEdit()
    {
        var entry = EntryByMark(_editMark);
        Busy(() =>
        {
            if (entry != null) ZSectionHub.Update(_doc, entry);
        });
        FinishEdit(closeWindow: true);
    }

    private void CancelEdit(bool closeWindow = true)
    {
        if (_editMark != Guid.Empty && _editOrigGeo != null && _doc.Objects.FindId(_editMark) != null)
        {
            // The original geometry goes back with undo recording off, so the restore is not an
            // undo step. The previous recording setting is then restored.
            bool prev = _doc.UndoRecordingEnabled;
            _doc.UndoRecordingEnabled = false;
            _doc.Objects.Replace(_editMark, _editOrigGeo, true);
            _doc.UndoRecordingEnabled = prev;
            // A live edit has already applied its changes to the section, so it is updated again
            // from the restored geometry. A non-live edit never ran Update, so it needs no update
            // here.
            if (_liveEdit)
            {
                var en = EntryByMark(_editMark);
                if (en != null) Busy(() => ZSectionHub.Update(_doc, en));
            }
            _doc.Views.Redraw();
        }
        FinishEdit(closeWindow);
    }

    private void FinishEdit(bool closeWindow)
    {
        if (_finishing) return;
        _finishing = true;
        // The steps here reverse DoEdit: remove the event hooks, turn the grips off, unlock the
        // tracked objects, deselect, clear the edit state, then close the session window.
        if (_liveEdit)
            RhinoDoc.ReplaceRhinoObject -= OnLiveReplace;
        if (_liveIdleHooked)
        {
            Rhino.RhinoApp.Idle -= OnLiveIdle;
            _liveIdleHooked = false;
        }
        _liveEdit = false;
        _liveDirty = false;
        var prevMark = _editMark;
        if (prevMark != Guid.Empty)
        {
            var prevObj = _doc.Objects.FindId(prevMark);
            if (prevObj != null) prevObj.GripsOn = false;
        }
        ZSectionHub.UnlockTracked(_doc, _locked);
        _doc.Objects.UnselectAll();
        _editing = false;
        _editMark = Guid.Empty;
        _editOrigGeo = null;
        ZSectionHub.EditingMark = Guid.Empty;
        // The field is cleared before Close. The window's Closed handler then sees _finishing set
        // and does not cancel.
        var session = _editSession;
        _editSession = null;
        if (closeWindow && session != null) session.Close();
        _statusState = "";
        HighlightSelected();
        _doc.Views.Redraw();
        RefreshList();
        _finishing = false;
    }

    // ------------------------------------------------------------ Actions

    private void DoFlip(ZSectionEntry en)
    {
        if (en.IsCut) return;
        FinishLiveEditIfAny();
        SelectRow(en);
        ShowBusy("Flipping… in progress");
        Busy(() => ZSectionHub.Flip(_doc, en));
        SetStatus("Flip done.");
    }

    private void DoToggle(ZSectionEntry en)
    {
        if (en.IsCut) return;
        FinishLiveEditIfAny();
        SelectRow(en);
        ShowBusy("Toggling… in progress");
        Busy(() => ZSectionHub.ToggleVisible(_doc, en));
        RefreshList();
        // The message is chosen from en.Visible: true gives "Hidden.", false gives "Shown.".
        SetStatus(en.Visible ? "Hidden." : "Shown.");
    }

    private void DoCut(ZSectionEntry e)
    {
        if (e.IsCut) return;
        FinishLiveEditIfAny();
        SelectRow(e);
        ClearHighlight();
        // A refused warning stops the cut. Choosing "don't show again" in the dialog skips later
        // warnings.
        if (!Warn(ref _skipCutWarn, "Cut",
            "Real geometry cut -  back up your file first. Continue?"))
            return;
        ShowBusy("Cutting… in progress (this can take a while)");
        // The stopwatch times only the hub cut, not the warning dialog or the list refresh.
        var sw = Stopwatch.StartNew();
        Busy(() => ZSectionHub.Cut(_doc, e));
        sw.Stop();
        RefreshList();
        SetStatus($"Cut done in {FormatElapsed(sw.ElapsedMilliseconds)}.");
    }

    // Shows a busy/wait notice in the status line and the command history.
    private void ShowBusy(string msg) => SetStatus(msg);

    // ms => "4 ms" / "12 s 430 ms" / "2 min 3 s 0 ms".
    private static string FormatElapsed(long ms)
    {
        // Example: 61000 ms is a whole minute, so the result is "1 min 1 s 0 ms". 999 ms stays
        // "999 ms".
        var ts = TimeSpan.FromMilliseconds(ms);
        if (ts.TotalMinutes >= 1)
            return $"{(int)ts.TotalMinutes} min {ts.Seconds} s {ts.Milliseconds} ms";
        if (ts.TotalSeconds >= 1)
            return $"{ts.Seconds} s {ts.Milliseconds} ms";
        return $"{ms} ms";
    }

    private void DoAddObjects(ZSectionEntry en)
    {
        if (en.IsCut) return;
        FinishLiveEditIfAny();
        SelectRow(en);

        var entry = ZSectionManager.FindById(en.MarkId);
        if (entry == null) return;

        // The window is hidden while objects are picked in the viewport, and finally shows it
        // again even if picking throws.
        Visible = false;
        GetResult gr;
        GetObject go;
        try
        {
            go = new GetObject();
            go.SetCommandPrompt("Select objects to ADD to this section");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            // At least one object and no upper limit. Only breps, meshes, SubDs and extrusions can
            // be picked, as whole objects.
            gr = go.GetMultiple(1, 0);
        }
        finally
        {
            Visible = true;
        }

        // A cancelled or otherwise failed pick changes nothing.
        if (gr != GetResult.Object) return;

        // Distinct keeps a target that is picked again from being listed twice.
        var newTargets = entry.Targets
            .Concat(go.Objects().Select(x => x.ObjectId))
            .Distinct()
            .ToList();

        Busy(() => ZSectionManager.SetTargets(_doc, en.MarkId, newTargets));
        RefreshList();
        HighlightSelected();
        SetStatus("Objects added.");
    }

    private void DoRemoveObjects(ZSectionEntry en)
    {
        if (en.IsCut) return;
        FinishLiveEditIfAny();
        SelectRow(en);

        var entry = ZSectionManager.FindById(en.MarkId);
        if (entry == null) return;

        // ShowSectionTargets is called on the section before picking. A pick that does not return
        // objects ends with ReconcileFromDocument instead of a target change.
        ZSectionManager.ShowSectionTargets(_doc, en.MarkId);

        Visible = false;
        GetResult gr;
        GetObject go;
        try
        {
            go = new GetObject();
            go.SetCommandPrompt("Select objects to REMOVE from this section");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            gr = go.GetMultiple(1, 0);
        }
        finally
        {
            Visible = true;
        }

        if (gr != GetResult.Object)
        {
            ZSectionManager.ReconcileFromDocument(_doc);
            return;
        }

        var remove = go.Objects().Select(x => x.ObjectId).ToHashSet();
        // The remaining targets keep their original order. Picked objects that were not targets
        // have no effect.
        var newTargets = entry.Targets.Where(t => !remove.Contains(t)).ToList();
        Busy(() => ZSectionManager.SetTargets(_doc, en.MarkId, newTargets));
        RefreshList();
        HighlightSelected();
        SetStatus("Objects removed.");
    }

    private void ZoomTo(ZSectionEntry e)
    {
        // An invalid bounding box, or no active viewport, skips the zoom.
        if (!e.Bounds.IsValid) return;
        var view = _doc.Views.ActiveView?.ActiveViewport;
        if (view == null) return;
        var bb = e.Bounds;
        // The box is inflated by a quarter of its diagonal plus one unit. A 40-unit diagonal grows
        // by 11.
        bb.Inflate(bb.Diagonal.Length * 0.25 + 1.0);
        view.ZoomBoundingBox(bb);
        _doc.Views.Redraw();
    }

    /// <summary>Disables the list while the work runs so a second click
    /// cannot overlap it, then restores the list's enabled state.</summary>
    private void Busy(Action work)
    {
        _scroll.Enabled = false;
        try { work(); }
        finally { UpdateListEnabled(); }
    }

    private bool Warn(ref bool skip, string title, string message)
    {
        // With skip set, the dialog is not shown and the action goes ahead. "Don't show again"
        // sets skip even when the user cancels.
        if (skip)
            return true;
        var (ok, dontShowAgain) = WarnDialog.Show(this, title, message);
        if (dontShowAgain)
            skip = true;
        return ok;
    }

    private void OnDone()
    {
        // Handlers are removed first, so the deletes and replaces done during cleanup do not reach
        // this closed window.
        RhinoApp.Closing -= OnRhinoClosing;
        RhinoDoc.CloseDocument -= OnDocClosed;
        RhinoDoc.NewDocument -= OnDocClosed;
        RhinoDoc.DeleteRhinoObject -= OnRhinoDelete;
        // An open edit is cancelled, which restores the mark's original geometry before the locks
        // are released.
        if (_editing) CancelEdit(true);
        ClearHighlight();
        ZSectionHub.UnlockTracked(_doc, _locked);
        _doc.Objects.UnselectAll();
        // Suppression is turned off before ReconcileAll runs.
        ZSectionHub.SetSuppress(false);
        ZSectionHub.ReconcileAll(_doc);
        _doc.Views.Redraw();
    }

    /// <summary>
    /// Header text is upper-cased. It is centred unless left is true, which also adds a 4-pixel
    /// left padding.
    /// </summary>
    internal static Control HeaderCell(string s, bool left = false)
    {
        return new Panel
        {
            Padding = left ? new Eto.Drawing.Padding(4, 0, 0, 0) : Eto.Drawing.Padding.Empty,
            Content = new Label
            {
                Text = s.ToUpperInvariant(),
                Font = UI.ZTokens.TableHeaderFont,
                TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
                TextColor = UI.ZTokens.HintColor,
            },
        };
    }
}
