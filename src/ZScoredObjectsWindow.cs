/*
 * Shows the owner dialog's scored Rhino objects as an editable list. Rows can be grouped under
 * case-insensitive tags, filtered by name, reordered by dragging, rescored and renamed, and each
 * object is tinted in the viewport by its score. The row list is the owner's own list. Each
 * structural edit runs Normalize, then the owner's SaveOrganization, then RefreshList, which
 * rebuilds the whole table and the overlay. Checked rows live in _checked. When linking is on,
 * PushToRhino copies them into Rhino's selection, and Rhino selection events are turned back into
 * checks through QueuePull. The _syncing and _pullQueued flags stop the two directions from
 * feeding each other. Rhino event handlers are attached in the constructor and detached when the
 * window closes.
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
    /// One listed object. Id is the Rhino object it refers to, Name and Score are what the list
    /// shows, and Tag names its group. An empty Tag means the row is ungrouped.
    /// </summary>
    public class ScoredObjectRow
    {
        public readonly Guid Id;
        public string Name;
        public double Score;
        /// <summary>
        /// Tags are compared case-insensitively everywhere in the window, so "Roof" and "roof" form
        /// one group. The casing that shows comes from the first row carrying the tag.
        /// </summary>
        public string Tag = "";
        public ScoredObjectRow(Guid id, string name, double score)
        {
            Id = id; Name = name; Score = score;
        }
    }
    /// <summary>
    /// Tool window over the owner dialog's scored rows. Every visual change is a full rebuild
    /// through RefreshList rather than an edit of individual rows.
    /// </summary>
    internal class ZScoredObjectsWindow : Form
    {
        /// <summary>
        /// Session-settings key under which the "Link selection" state is kept between openings of
        /// the window.
        /// </summary>
        private const string KeyLink = "zAnalyzeViewQuality_scored_link";
        /// <summary>
        /// Pixel sizes. IconBtn is the square size of grips and row buttons, and IconGlyph is the
        /// icon drawn inside with 4 px padding on each side (4 + 16 + 4 = 24).
        /// </summary>
        const int WindowW = 520, NameColW = 230, ScoreColW = 84, IconBtn = 24, IconGlyph = 16, IconCol = 44;

        private readonly ViewAnalysisDialog _owner;
        private readonly RhinoDoc _doc;
        /// <summary>
        /// This is the owner's list itself, so reordering or retagging it here changes the owner's
        /// data. Its order is the display order.
        /// </summary>
        private readonly List<ScoredObjectRow> _rows;
        /// <summary>
        /// Ids of checked rows. RefreshList drops ids whose rows are gone, so stale ids do not
        /// linger after removals.
        /// </summary>
        private readonly HashSet<Guid> _checked = new HashSet<Guid>();
        /// <summary>
        /// Row whose name cell is built as a text box on the next rebuild. Guid.Empty means no
        /// rename is in progress.
        /// </summary>
        private Guid _renaming = Guid.Empty;
        /// <summary>
        /// Start row for Shift-click range checking. It is set by plain clicks and Ctrl-clicks.
        /// </summary>
        private Guid _anchor = Guid.Empty;
        /// <summary>
        /// While true, typing in the search box does not trigger a rebuild.
        /// </summary>
        private bool _suspend;
        /// <summary>
        /// Re-entrancy guard. A RefreshList call made while one is already running only updates the
        /// overlay.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// True while PushToRhino changes Rhino's selection. The selection events this raises are
        /// then ignored instead of being pulled back into _checked.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set when a pull from Rhino's selection is already scheduled, so a burst of selection
        /// events causes a single pull.
        /// </summary>
        private bool _pullQueued;
        /// <summary>
        /// While true, RefreshList only refreshes the overlay and leaves the table alone.
        /// </summary>
        private bool _editingScore;
        private bool _link = true;
        /// <summary>
        /// Names of folded tags, compared case-insensitively. While a search is active they are
        /// ignored rather than cleared.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tag whose header is built as a rename text box on the next rebuild. An empty string
        /// means none.
        /// </summary>
        private string _renamingTag = "";
        /// <summary>
        /// Tag header panels from the latest build, looked up by Drop for hit testing. Cleared on
        /// every rebuild.
        /// </summary>
        private readonly Dictionary<string, Control> _tagCtrls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly TextBox _search = new TextBox { Width = 110 };
        /// <summary>
        /// Replaced by a new TableLayout on every RefreshList, which then becomes the content of
        /// _scroll.
        /// </summary>
        private TableLayout _list = new TableLayout { Spacing = new Size(0, 0) };
        private Scrollable _scroll;
        private const int ColCount = 6;
        /// <summary>
        /// The stretching column. In an edged row, index 2 is the name cell, after the left edge
        /// cell and the grip cell.
        /// </summary>
        private const int ScaleCol = 2;
        private readonly Label _count = new Label { TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, VerticalAlignment = VerticalAlignment.Center };
        private readonly ZCheckBox _linkBox = new ZCheckBox { Text = "Link selection" };
        /// <summary>
        /// Viewport overlay filled by UpdateOverlay. It is disabled and emptied when the window
        /// closes, so no tint stays on screen.
        /// </summary>
        private readonly ZScoreTintConduit _tint = new ZScoreTintConduit { Enabled = true };
        private const double DefaultNewScore = 5;
        /// <summary>
        /// Name-cell panel of each row in the latest build, used by Drop to find the row under the
        /// release point.
        /// </summary>
        private readonly Dictionary<Guid, Control> _rowCtrls = new Dictionary<Guid, Control>();
        /// <summary>
        /// Score swatch of each row, so BeginScoreEdit can swap a stepper into it without
        /// rebuilding the list.
        /// </summary>
        private readonly Dictionary<Guid, Panel> _scorePanel = new Dictionary<Guid, Panel>();
        /// <summary>
        /// Pending drag source. When a drag is active, exactly one of _dragId and _dragTag is set:
        /// the id for an object row, or the name for a tag header.
        /// </summary>
        private Guid _dragId = Guid.Empty;
        private string _dragTag = "";
        /// <summary>
        /// Double-click detection on tag headers is done by hand. A second press on the same tag
        /// within 400 ms counts as a double-click.
        /// </summary>
        private DateTime _tagClickAt = DateTime.MinValue;
        private string _tagClickKey = "";
        /// <summary>
        /// Same hand-made double-click detection for object name cells, keyed by row id.
        /// </summary>
        private DateTime _lastClickAt = DateTime.MinValue;
        private Guid _lastClickId = Guid.Empty;

        /// <summary>
        /// Takes the document and the shared row list from the owner and restores the link state.
        /// It builds the layout once and fills it, then hooks Rhino's static events. Static events
        /// keep their handlers alive, so the Closed handler must remove them, or a closed window
        /// would keep reacting to selection changes.
        /// </summary>
        public ZScoredObjectsWindow(ViewAnalysisDialog owner)
        {
            _owner = owner;
            _doc = owner.ScoredDoc;
            _rows = owner.ScoredRows;

            Title = "Scored Objects";
            Resizable = true;
            AutoSize = false;
            Padding = new Padding(12);
            ClientSize = new Size(WindowW, 460);
            MinimumSize = new Size(WindowW, 300);
            Owner = owner;

            ZSessionSettings ss = ZSessionSettings.Instance;
            // Linking defaults to on when no stored value exists.
            _link = ss.GetBool(KeyLink, true);
            _linkBox.Checked = _link;

            BuildUi();
            Normalize();
            RefreshList();
            ZTheme.Apply(this);
            Shown += (_, _) => { ZTheme.Apply(this); ZTheme.LockHorizontalResize(this); };
            // Window keys act only when something is checked. Escape unchecks everything. Delete
            // removes the checked rows unless a WPF text box has focus, so Delete inside the
            // search or rename box still edits text. The removal is deferred until the key event
            // has finished.
            KeyDown += (_, e) =>
            {
                if (e.Handled || _checked.Count == 0) return;
                if (e.Key == Keys.Escape) { SetChecked(_ => false); e.Handled = true; return; }
                if (e.Key == Keys.Delete && !(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox))
                { e.Handled = true; Application.Instance.AsyncInvoke(RemoveChecked); }
            };

            // Selection changes in Rhino feed QueuePull, and deletions trigger a rebuild that
            // prunes rows for vanished objects.
            RhinoDoc.SelectObjects += OnRhinoSelectionChanged;
            RhinoDoc.DeselectObjects += OnRhinoSelectionChanged;
            RhinoDoc.DeselectAllObjects += OnRhinoDeselectAll;
            RhinoDoc.DeleteRhinoObject += OnRhinoDeleted;
            // On close, the overlay is disabled and emptied, and a redraw clears the tint from the
            // viewports.
            Closed += (_, _) =>
            {
                RhinoDoc.SelectObjects -= OnRhinoSelectionChanged;
                RhinoDoc.DeselectObjects -= OnRhinoSelectionChanged;
                RhinoDoc.DeselectAllObjects -= OnRhinoDeselectAll;
                RhinoDoc.DeleteRhinoObject -= OnRhinoDeleted;
                _tint.Enabled = false;
                _tint.Items.Clear();
                _doc.Views.Redraw();
            };
        }

        /// <summary>
        /// Lays out the search row, the scrolling list, the bulk score buttons and the status
        /// label. RefreshList later replaces the list content inside _scroll.
        /// </summary>
        private void BuildUi()
        {
            _search.ToolTip = "Type to filter the list by name.";
            // Every keystroke in the search box rebuilds the list with the new filter.
            _search.TextChanged += (_, _) => { if (!_suspend) RefreshList(); };

            _linkBox.ToolTip = "On: checking a row selects the object in Rhino,\nand selecting objects in Rhino checks their rows.";
            // The toggle is stored at once. Turning it on pushes the current checks to Rhino right
            // away, while turning it off leaves Rhino's selection as it is.
            _linkBox.CheckedChanged += (_, _) =>
            {
                _link = _linkBox.Checked == true;
                ZSessionSettings.Instance.SetBool(KeyLink, _link);
                if (_link) PushToRhino();
            };

            // Replaces the width of 110 set in the field initializer.
            _search.Width = 160;
            StackLayout searchRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _search, new StackLayoutItem(null, expand: true), _linkBox },
            };

            _scroll = new Scrollable { Content = _list, Border = BorderType.None, ExpandContentWidth = true };
            // A press on the scroll area clears all checks, which also clears Rhino's selection
            // when linked.
            _scroll.MouseDown += (_, _) =>
            {
                if (_checked.Count > 0) { SetChecked(_ => false); }
            };
            StackLayout bulkRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = "Set checked to", VerticalAlignment = VerticalAlignment.Center },
                }
            };
            // Preset scores for the bulk buttons. Each button is labelled with its value, for
            // example "8" with tooltip "8: Very good", and applies that score to every checked
            // row.
            foreach ((double v, string tip) in new[]
            {
                (-3.0, "Unwanted view"), (1.0, "Poor"), (3.0, "Ordinary"),
                (5.0, "Good"), (8.0, "Very good"), (10.0, "Landmark"),
            })
            {
                double val = v;
                Button b = ZDialog.Btn(val.ToString("0"));
                b.Width = 38;
                b.ToolTip = $"{val:0}: {tip}";
                b.Click += (_, _) => SetCheckedScore(val);
                bulkRow.Items.Add(b);
            }

            DynamicLayout root = new DynamicLayout { Spacing = new Size(0, 6) };
            root.Add(searchRow);
            root.Add(_scroll, yscale: true);
            root.Add(bulkRow);
            root.Add(_count);
            Content = root;
        }

        /// <summary>
        /// Returns the layer name of the row's object, or an empty string when the object is not
        /// found or its layer index is outside the layer table.
        /// </summary>
        private string LayerOf(ScoredObjectRow r)
        {
            RhinoObject ro = _doc.Objects.FindId(r.Id);
            if (ro == null) return "";
            int ix = ro.Attributes.LayerIndex;
            return ix >= 0 && ix < _doc.Layers.Count ? _doc.Layers[ix].Name : "";
        }

        /// <summary>
        /// Whitespace-only search text counts as no search.
        /// </summary>
        private bool Searching => (_search.Text ?? "").Trim().Length > 0;

        /// <summary>
        /// Rows whose Name contains the trimmed query, ignoring case, in _rows order. For example,
        /// "win" matches "Window 2".
        /// </summary>
        private List<ScoredObjectRow> VisibleRows()
        {
            string q = (_search.Text ?? "").Trim();
            IEnumerable<ScoredObjectRow> f = _rows;
            if (q.Length > 0)
                f = f.Where(r => r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            return f.ToList();
        }

        /// <summary>
        /// Checked rows in list order, not in the order they were checked.
        /// </summary>
        private List<ScoredObjectRow> CheckedRows() => _rows.Where(r => _checked.Contains(r.Id)).ToList();

        /// <summary>
        /// Stable regrouping. Ungrouped rows come first in their current order, then each tag's
        /// rows in order of that tag's first appearance. For example, [A(T1), B(), C(T2), D(T1)]
        /// becomes [B, A, D, C]. Drop relies on this to keep each tag's rows contiguous, and it
        /// also merges tags that differ only in case.
        /// </summary>
        private void Normalize()
        {
            List<ScoredObjectRow> keep = new List<ScoredObjectRow>(_rows.Where(r => string.IsNullOrEmpty(r.Tag)));
            foreach (string t in TagNames())
                keep.AddRange(_rows.Where(r => string.Equals(r.Tag, t, StringComparison.OrdinalIgnoreCase)));
            _rows.Clear();
            _rows.AddRange(keep);
        }

        /// <summary>
        /// Distinct tags, ignoring case, in first-appearance order. After Normalize this is also
        /// the order in which tag groups are displayed.
        /// </summary>
        private List<string> TagNames() => _rows
            .Where(r => !string.IsNullOrEmpty(r.Tag))
            .Select(r => r.Tag)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// First free name of the form "stem n", counting from 1 and ignoring case. With "Tag 1"
        /// already taken, the stem "Tag" yields "Tag 2".
        /// </summary>
        private string UniqueTagName(string stem)
        {
            List<string> taken = TagNames();
            int i = 1;
            while (true)
            {
                string cand = $"{stem} {i}";
                if (!taken.Contains(cand, StringComparer.OrdinalIgnoreCase)) return cand;
                i++;
            }
        }

        /// <summary>
        /// Normalizes before saving so the owner stores grouped order, then rebuilds the view.
        /// </summary>
        private void Commit()
        {
            Normalize();
            _owner.SaveOrganization();
            RefreshList();
        }

        /// <summary>
        /// Each row is moved to the end of _rows with its new tag, so after Normalize it sits last
        /// in that group, or last among ungrouped rows when the tag is empty. The input is copied
        /// first because it may be a lazy query over _rows, which is being changed inside the loop.
        /// </summary>
        private void MoveToTag(IEnumerable<ScoredObjectRow> rows, string tag)
        {
            foreach (ScoredObjectRow r in rows.ToList())
            {
                _rows.Remove(r);
                r.Tag = tag;
                _rows.Add(r);
            }
            Commit();
        }

        /// <summary>
        /// Blank names and case-only changes are ignored, so renaming "roof" to "Roof" does
        /// nothing. If the new name equals another existing tag, the two groups merge. A folded tag
        /// stays folded under its new name.
        /// </summary>
        private void RenameTag(string oldTag, string newTag)
        {
            newTag = newTag.Trim();
            if (newTag.Length == 0 || string.Equals(oldTag, newTag, StringComparison.OrdinalIgnoreCase)) return;
            foreach (ScoredObjectRow r in _rows.Where(r => string.Equals(r.Tag, oldTag, StringComparison.OrdinalIgnoreCase)))
                r.Tag = newTag;
            if (_collapsed.Remove(oldTag)) _collapsed.Add(newTag);
            Commit();
        }

        /// <summary>
        /// Rows keep their place in the list but become ungrouped. Tagged rows always follow the
        /// ungrouped ones, so after Normalize they land after the existing ungrouped rows.
        /// </summary>
        private void DeleteTag(string tag)
        {
            foreach (ScoredObjectRow r in _rows.Where(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase)))
                r.Tag = "";
            Commit();
        }

        /// <summary>
        /// Full rebuild. It first drops rows whose Rhino objects FindId no longer finds, discards
        /// checks for missing rows and normalizes. It then builds a fresh table: header, add-object
        /// row, ungrouped rows, one block per tag and an empty-state message when nothing is
        /// visible. The status count and the overlay are updated last.
        /// </summary>
        public void RefreshList()
        {
            if (_refreshing || _editingScore) { UpdateOverlay(); return; }
            _refreshing = true;
            try
            {
            // The query is materialized first so the loop does not enumerate _rows while
            // RemoveScored runs.
            foreach (ScoredObjectRow r in _rows.Where(r => _doc.Objects.FindId(r.Id) == null).ToList())
                _owner.RemoveScored(r);
            _checked.RemoveWhere(id => _rows.All(r => r.Id != id));
            Normalize();
            List<ScoredObjectRow> v = VisibleRows();
            _rowCtrls.Clear();
            _tagCtrls.Clear();
            _list = new TableLayout { Spacing = new Size(0, 0) };
            _list.Rows.Add(Edged(HeaderRow(), false));
            _list.Rows.Add(ZTableRows.HeaderSpacerRow(ColCount, ScaleCol, 8));
            _list.Rows.Add(ZTableRows.DividerRow(ColCount, ScaleCol, ZTheme.GroupBorder));
            _list.Rows.Add(Edged(AddObjectRow(), false));
            _list.Rows.Add(HairRow(false));
            // Every row is followed by a one-pixel hair line.
            void AddRow(TableRow r, bool boxed)
            {
                _list.Rows.Add(Edged(r, boxed));
                _list.Rows.Add(HairRow(boxed));
            }

            foreach (ScoredObjectRow r in v.Where(r => string.IsNullOrEmpty(r.Tag)))
                AddRow(BuildRow(r, indented: false, isLast: false), false);

            foreach (string tag in TagNames())
            {
                List<ScoredObjectRow> children = v.Where(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase)).ToList();
                // The header count covers all rows in the tag, not only those matching the search,
                // so it stays the same while filtering.
                int total = _rows.Count(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase));
                bool editing = string.Equals(_renamingTag, tag, StringComparison.OrdinalIgnoreCase);
                // While searching, tags without matches are hidden. The tag being renamed stays,
                // so its text box does not disappear under the user.
                if (children.Count == 0 && Searching && !editing) continue;
                // A search opens every tag so matches inside folded tags are visible. _collapsed
                // is left as it is, so the folds return once the search is cleared.
                bool open = !_collapsed.Contains(tag) || Searching;
                _list.Rows.Add(ZTableRows.HeaderSpacerRow(ColCount, ScaleCol, 8));
                _list.Rows.Add(ZTableRows.DividerRow(ColCount, ScaleCol, ZTheme.TableLineColor));
                _list.Rows.Add(Edged(BuildTagRow(tag, total), true));
                if (open)
                    for (int i = 0; i < children.Count; i++)
                    {
                        _list.Rows.Add(HairRow(true));
                        // isLast shortens the tree guide on the final child so the branch ends at
                        // mid-height.
                        _list.Rows.Add(Edged(BuildRow(children[i], indented: true, isLast: i == children.Count - 1), true));
                    }
                _list.Rows.Add(ZTableRows.DividerRow(ColCount, ScaleCol, ZTheme.TableLineColor));
            }

            // The message tells "nothing scored" apart from "nothing matches the search".
            if (v.Count == 0)
                _list.Rows.Add(ZTableRows.EmptyStateRow(ColCount, ScaleCol, 2,
                    _rows.Count == 0 ? "No scored objects yet. Click + Add Object above." : "No rows match the search."));

            _list.Rows.Add(ZTableRows.FillerRow(ColCount, ScaleCol));
            _scroll.Content = _list;

            UpdateCount();
            UpdateOverlay();
            }
            finally { _refreshing = false; }
        }

        private void UpdateCount()
        {
            // Other actions also write messages into this label, and the next rebuild replaces
            // them with the count.
            _count.Text = $"{_rows.Count} scored, {_checked.Count} checked";
        }

        /// <summary>
        /// Rebuilds the tint for every row, including rows hidden by search. Each object's occluder
        /// mesh is collected on its own, objects with no mesh or no faces are skipped, and the
        /// entry carries the object's id, mesh, score and bounding-box center. Labeled gets a copy
        /// of the checked ids, so later changes to _checked do not affect it until the next call.
        /// </summary>
        private void UpdateOverlay()
        {
            _tint.Items.Clear();
            _tint.Labeled = new HashSet<Guid>(_checked);
            List<ZDaylightEngine.OccluderExclusion> scratch = new List<ZDaylightEngine.OccluderExclusion>();
            foreach (ScoredObjectRow r in _rows)
            {
                Mesh m = ZDaylightEngine.CollectOccludersFromIds(_doc, new[] { r.Id }, scratch);
                if (m == null || m.Faces.Count == 0) continue;
                BoundingBox bb = m.GetBoundingBox(false);
                _tint.Items.Add((r.Id, m, r.Score, bb.Center));
            }
            _tint.Enabled = true;
            _doc.Views.Redraw();
        }

        /// <summary>
        /// The "+ Add Object" row. Both the label and its cell start the pick, so a click anywhere
        /// on the row works. The pick is deferred until the mouse event has finished.
        /// </summary>
        private TableRow AddObjectRow()
        {
            Panel col = new Panel { Width = IconBtn };
            Label label = new Label { Text = "+  Add Object", TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center, Height = IconBtn };
            label.MouseDown += (s, e) => { Application.Instance.AsyncInvoke(AddByPick); e.Handled = true; };
            Panel cell = new Panel { Padding = new Padding(4, 0, 0, 0), Content = label };
            cell.ToolTip = "Pick objects in the viewport (or use what is already selected).";
            cell.MouseDown += (s, e) => { Application.Instance.AsyncInvoke(AddByPick); e.Handled = true; };
            return new TableRow(new TableCell(col), new TableCell(cell, true), new TableCell(new Panel { Width = ScoreColW }));
        }

        /// <summary>
        /// Hides the window so it does not cover the viewport while the owner collects objects, and
        /// shows it again even if that call throws. Order is normalized and saved only when
        /// something was added, for example "Added 3 object(s) with score 5". The message is set
        /// after RefreshList so the count does not overwrite it.
        /// </summary>
        private void AddByPick()
        {
            Visible = false;
            List<ScoredObjectRow> added;
            try { added = _owner.AddScoredObjects(DefaultNewScore); }
            finally { Visible = true; }
            if (added.Count > 0)
            {
                Normalize();
                _owner.SaveOrganization();
            }
            RefreshList();
            _count.Text = added.Count > 0 ? $"Added {added.Count} object(s) with score {DefaultNewScore:0.#}" : "Nothing added";
        }

        private static Control EdgeCell(bool boxed)
        {
            // Invisible 1px gutter that never paints.
            return new Panel { Width = 1, BackgroundColor = Colors.Transparent };
        }

        /// <summary>
        /// Wraps a row with a one-pixel edge cell on each side, so a three-cell content row becomes
        /// five cells.
        /// </summary>
        private static TableRow Edged(TableRow r, bool boxed)
        {
            List<TableCell> cs = new List<TableCell> { new TableCell(EdgeCell(boxed)) };
            cs.AddRange(r.Cells);
            cs.Add(new TableCell(EdgeCell(boxed)));
            return new TableRow(cs);
        }

        /// <summary>
        /// A one-pixel line row. Only the ScaleCol cell stretches, which keeps the line aligned
        /// with the name column.
        /// </summary>
        private static TableRow HairRow(bool boxed)
        {
            TableCell[] cs = new TableCell[ColCount];
            for (int c = 0; c < ColCount; c++)
            {
                cs[c] = new TableCell(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor }, c == ScaleCol);
            }
            return new TableRow(cs);
        }

        // Tree guide for a child row, drawn as part of the row's own name cell so it can never
        // float: a vertical stub at the row's left (stopping at mid-height on the last child) and
        // a short horizontal into the name.
        private static Control TreeGutter(bool isLast)
        {
            // The vertical guide runs at x = 9 across the full 26 px height, or only down to y =
            // 13 on the last child, forming an elbow. The horizontal stroke runs at y = 13 from x
            // = 9 to x = 20.
            Drawable d = new Drawable { Width = IconBtn, Height = 26 };
            d.Paint += (s, e) =>
            {
                using Pen p = new Pen(ZTheme.TextDisabled, 1f);
                e.Graphics.DrawLine(p, 9f, 0, 9f, isLast ? 13 : 26);
                e.Graphics.DrawLine(p, 9f, 13, 20f, 13);
            };
            return d;
        }

        /// <summary>
        /// Column caption, upper-cased. It is left-aligned with a 4 px inset for the name column
        /// and centered otherwise.
        /// </summary>
        private static Control HeaderLabel(string text, int w, bool left = false)
        {
            Panel p = new Panel { Width = w, Padding = left ? new Padding(4, 4, 0, 0) : new Padding(0, 4, 0, 0) };
            p.Content = new Label
            {
                Text = text.ToUpperInvariant(),
                Font = ZTokens.TableHeaderFont,
                TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
                TextColor = ZTokens.HintColor,
                VerticalAlignment = VerticalAlignment.Center,
            };
            return p;
        }

        /// <summary>
        /// Same three columns as an object row: grip, stretching name cell and score.
        /// </summary>
        private TableRow HeaderRow()
        {
            TableCell[] cs = new TableCell[3];
            cs[0] = new TableCell(new Panel { Width = IconBtn });
            cs[1] = new TableCell(HeaderLabel("Object", NameColW, left: true), true);
            cs[2] = HeaderLabel("Score", ScoreColW);
            return new TableRow(cs);
        }

        /// <summary>
        /// Centers a control vertically within its cell.
        /// </summary>
        private static Control CenterVRaw(Control c)
        {
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { c },
            };
        }

        // Drag grip: on an object row it moves that row, on a tag row the whole tag.
        private Control GripHandle(ScoredObjectRow row, string tag)
        {
            // Pressing the grip records the drag source in the shared fields. Releasing it
            // converts the release point to screen Y and hands it to Drop, which can then match
            // any row on screen. The hover flag is local to each grip.
            Drawable h = new Drawable { Width = IconBtn, Height = IconBtn };
            h.ToolTip = row != null ? "Drag to reorder, or onto a tag row to group" : "Drag to move the whole tag";
            bool hover = false;
            h.Paint += (s, e) =>
            {
                if (hover)
                {
                    using GraphicsPath p = ZIcons.RoundedRectPath(new RectangleF(1, 1, h.Width - 2, h.Height - 2), 1f);
                    e.Graphics.FillPath(ZTheme.HoverBg, p);
                }
                ZIcons.DrawGrip(e.Graphics, new RectangleF(4, 4, 16, 16), hover ? Colors.White : ZTheme.TextDisabled);
            };
            h.MouseEnter += (s, e) => { hover = true; h.Invalidate(); };
            h.MouseLeave += (s, e) => { hover = false; h.Invalidate(); };
            h.MouseDown += (s, e) =>
            {
                // Only the primary button starts a drag.
                if (e.Buttons != MouseButtons.Primary) return;
                if (row != null) { _dragId = row.Id; _dragTag = ""; }
                else { _dragId = Guid.Empty; _dragTag = tag; }
                e.Handled = true;
            };
            h.MouseMove += (s, e) =>
            {
                // The move cursor appears only while a drag is pending.
                if (_dragId != Guid.Empty || _dragTag.Length > 0) h.Cursor = Cursors.Move;
            };
            h.MouseUp += (s, e) =>
            {
                // The source is copied and the shared fields are cleared before Drop runs, so a
                // rebuild inside Drop starts with no drag pending.
                if (_dragId == Guid.Empty && _dragTag.Length == 0) return;
                Guid src = _dragId;
                string srcTag = _dragTag;
                _dragId = Guid.Empty;
                _dragTag = "";
                float screenY = h.PointToScreen(e.Location).Y;
                Drop(src, srcTag, screenY);
                e.Handled = true;
            };
            return h;
        }

        /// <summary>
        /// Tests whether screen Y falls within [top, top + height) of the control, and sets after
        /// when Y is in the lower half. With top 100 and height 30, y = 118 hits with after true
        /// (118 ≥ 115), while y = 130 misses.
        /// </summary>
        private static bool HitY(Control c, float y, out bool after)
        {
            float top = c.PointToScreen(PointF.Empty).Y;
            after = y >= top + c.Height / 2f;
            return y >= top && y < top + c.Height;
        }

        /// <summary>
        /// Resolves a drop, testing object rows first and then tag headers. Releasing outside every
        /// row changes nothing. An object dropped on a header joins that tag at its end. Dropped on
        /// another row, it takes that row's tag and is placed before or after it. A tag dropped
        /// elsewhere moves all its rows as one block, which reorders the tag groups.
        /// </summary>
        private void Drop(Guid srcId, string srcTag, float screenY)
        {
            Guid targetRow = Guid.Empty;
            string targetTag = "";
            bool after = false;
            foreach ((Guid id, Control c) in _rowCtrls)
            {
                if (!HitY(c, screenY, out after)) continue;
                targetRow = id;
                break;
            }
            if (targetRow == Guid.Empty)
                foreach ((string tag, Control c) in _tagCtrls)
                {
                    if (!HitY(c, screenY, out after)) continue;
                    targetTag = tag;
                    break;
                }
            if (targetRow == Guid.Empty && targetTag.Length == 0) return;

            if (srcId != Guid.Empty)
            {
                ScoredObjectRow src = _rows.FirstOrDefault(r => r.Id == srcId);
                if (src == null) return;
                if (targetTag.Length > 0) { MoveToTag(new[] { src }, targetTag); return; }
                // Dropping a row onto itself is a no-op.
                if (targetRow == srcId) return;
                ScoredObjectRow target = _rows.First(r => r.Id == targetRow);
                _rows.Remove(src);
                // Taking the target's tag lets a row move between groups, or out to the ungrouped
                // rows.
                src.Tag = target.Tag;
                // The index is read after the source was removed, so it refers to the target's
                // current position.
                int ix = _rows.IndexOf(target);
                _rows.Insert(ix + (after ? 1 : 0), src);
                Commit();
                return;
            }

            // A tag block can only land next to another tag. Dropping it on an ungrouped row, or
            // onto its own rows or header, is ignored.
            string dest = targetTag.Length > 0 ? targetTag : _rows.First(r => r.Id == targetRow).Tag;
            if (dest.Length == 0 || string.Equals(dest, srcTag, StringComparison.OrdinalIgnoreCase)) return;
            List<ScoredObjectRow> moved = _rows.Where(r => string.Equals(r.Tag, srcTag, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (ScoredObjectRow r in moved) _rows.Remove(r);
            // The block is inserted before the destination's first row or after its last row.
            // Normalize then reorders tags by first appearance. With tags A, B, C, dropping C on
            // the upper half of A's header gives C, A, B.
            int at = after
                ? _rows.FindLastIndex(r => string.Equals(r.Tag, dest, StringComparison.OrdinalIgnoreCase)) + 1
                : _rows.FindIndex(r => string.Equals(r.Tag, dest, StringComparison.OrdinalIgnoreCase));
            _rows.InsertRange(Math.Max(0, at), moved);
            Commit();
        }

        /// <summary>
        /// Centers a control in an IconCol-wide slot. The null cells on either side take up the
        /// spare width.
        /// </summary>
        private static Control CenterV(Control c)
        {
            StackLayout sl = new StackLayout
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(new Panel { Width = IconCol, Content = new TableLayout(new TableRow(null, new TableCell(c), null)) }),
                },
            };
            return sl;
        }

        /// <summary>
        /// Icon button drawn on a Drawable, with a rounded hover background. Its action runs on
        /// primary-button release, and the press itself is marked handled.
        /// </summary>
        private static Control RowBtn(System.Action<Graphics, RectangleF, Color> drawIcon, string tip, System.Action act)
        {
                Drawable btn = new Drawable { Width = IconBtn, Height = IconBtn, ToolTip = tip };
                bool hover = false;
                btn.Paint += (s, e) =>
                {
                    if (hover)
                    { using GraphicsPath p = ZIcons.RoundedRectPath(new RectangleF(1, 1, btn.Width - 2, btn.Height - 2), 1f); e.Graphics.FillPath(ZTheme.HoverBg, p); }
                    float pad = 4;
                    drawIcon(e.Graphics, new RectangleF(pad, pad, IconGlyph, IconGlyph), ZTheme.TextOff);
                };
                btn.MouseEnter += (s, e) => { hover = true; btn.Invalidate(); };
                btn.MouseLeave += (s, e) => { hover = false; btn.Invalidate(); };
                btn.MouseDown += (s, e) => e.Handled = true;
                btn.MouseUp += (s, e) => { if (e.Buttons == MouseButtons.Primary) act(); };
                return btn;
        }

        /// <summary>
        /// Builds one object row. The name cell is a rename box or a label, shown bold on a
        /// highlighted background when the row is checked, and the score swatch is colored by
        /// score. The name panel and swatch are registered for drop hit testing and in-place score
        /// editing.
        /// </summary>
        private TableRow BuildRow(ScoredObjectRow row, bool indented, bool isLast)
        {
            bool selected = _checked.Contains(row.Id);

            Control nm;
            if (_renaming == row.Id)
            {
                TextBox box = new TextBox { Text = row.Name, Width = NameColW - 16 };
                // Enter or Escape clears _renaming before rebuilding, so a LostFocus that follows
                // finds no rename in progress and returns. Losing focus any other way keeps the
                // typed name.
                void commit(bool apply)
                {
                    if (_renaming != row.Id) return;
                    _renaming = Guid.Empty;
                    // Only a non-blank text that differs from the current name is sent to the
                    // owner, trimmed.
                    if (apply && !string.IsNullOrWhiteSpace(box.Text) && box.Text != row.Name)
                        _owner.RenameScored(row, box.Text.Trim());
                    RefreshList();
                }
                box.KeyDown += (s, e) =>
                {
                    if (e.Key == Keys.Enter) { e.Handled = true; commit(true); }
                    else if (e.Key == Keys.Escape) { e.Handled = true; commit(false); }
                };
                box.LostFocus += (s, e) => commit(true);
                // Focus is deferred because the box is not yet in the window while the row is
                // being built.
                Application.Instance.AsyncInvoke(() => { box.Focus(); box.SelectAll(); });
                nm = box;
            }
            else
            {
                Label lbl = new Label
                {
                    Text = row.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextColor = ZTheme.RowNameColor,
                    Font = selected ? SystemFonts.Bold(9) : SystemFonts.Default(9),
                    Wrap = WrapMode.None,
                };
                nm = lbl;
            }

            // Child rows inside a tag get the tree guide and less padding than top-level rows.
            Panel cellPanel = new Panel
            {
                Padding = indented ? new Padding(2, 0, 0, 0) : new Padding(4, 4),
                Content = indented
                    ? new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 0,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items = { TreeGutter(isLast), nm },
                    }
                    : nm,
            };
            cellPanel.BackgroundColor = selected ? ZTheme.RowSelBg : Colors.Transparent;
            cellPanel.ToolTip = "Click: select and zoom (Ctrl/Shift: several). Double-click: rename.\nRight-click: more.";
            cellPanel.MouseDown += (s, e) => OnNameMouse(row, e);
            // The label gets the same handler as its panel. The rename box is not hooked, so
            // clicks in it stay ordinary text editing.
            if (nm is Label) nm.MouseDown += (s, e) => OnNameMouse(row, e);

            // The swatch uses only the RGB of the score color, and its text always has the same
            // fixed, opaque color.
            System.Drawing.Color sc = ZScoreTintConduit.ColorOf(row.Score);
            Label scoreText = new Label
            {
                Text = row.Score.ToString("0.0"),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = Color.FromArgb(18, 48, 26, 255),
                Font = SystemFonts.Bold(9),
            };
            Panel swatch = new Panel { Width = 64, Height = 20, BackgroundColor = Color.FromArgb(sc.R, sc.G, sc.B), Content = scoreText };
            swatch.ToolTip = "Click to edit the score.\nHigher = more valuable to look at.";
            swatch.MouseDown += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                e.Handled = true;
                BeginScoreEdit(row);
            };
            scoreText.MouseDown += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                e.Handled = true;
                BeginScoreEdit(row);
            };
            // Stored per build, so these maps always point at the controls currently on screen.
            _scorePanel[row.Id] = swatch;
            _rowCtrls[row.Id] = cellPanel;

            TableCell[] cells = new TableCell[3];
            cells[0] = new TableCell(CenterVRaw(GripHandle(row, "")));
            cells[1] = new TableCell(cellPanel, true);
            cells[2] = new TableCell(new StackLayout
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(new Panel { Width = ScoreColW, Content = new TableLayout(new TableRow(null, new TableCell(swatch), null)) }) },
            });
            return new TableRow(cells);
        }

        /// <summary>
        /// Edits a score in place by putting a stepper into the row's swatch instead of rebuilding.
        /// The stepper allows -1000 to 1000 in steps of 0.5 with one decimal. The done flag lets
        /// only the first of Enter, Escape or LostFocus act. The rebuild then puts the swatch back.
        /// </summary>
        private void BeginScoreEdit(ScoredObjectRow row)
        {
            NumericStepper box = new NumericStepper { MinValue = -1000, MaxValue = 1000, DecimalPlaces = 1, Increment = 0.5, Value = row.Score, Width = 78 };
            bool done = false;
            void commit(bool apply)
            {
                if (done) return;
                done = true;
                // A change is saved only when it exceeds 1e-9. For example, 5.0 stepped up twice
                // becomes 6.0 and is sent to the owner, while an unchanged value is not.
                if (apply && Math.Abs(box.Value - row.Score) > 1e-9)
                    _owner.SetScoredValue(row, box.Value);
                RefreshList();
            }
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter) { e.Handled = true; commit(true); }
                else if (e.Key == Keys.Escape) { e.Handled = true; commit(false); }
            };
            box.LostFocus += (s, e) => commit(true);
            Panel host = _scorePanel[row.Id];
            host.Content = box;
            host.Width = 78;
            host.BackgroundColor = Colors.Transparent;
            Application.Instance.AsyncInvoke(() => box.Focus());
        }

        /// <summary>
        /// Builds a tag header showing the fold arrow, name and total count, such as "▾  Roof
        /// (3)", or a rename box while that tag is being renamed. The rename box commits once, the
        /// same way the row rename box does.
        /// </summary>
        private TableRow BuildTagRow(string tag, int count)
        {
            bool collapsed = _collapsed.Contains(tag);
            Control inner;
            if (string.Equals(_renamingTag, tag, StringComparison.OrdinalIgnoreCase))
            {
                TextBox box = new TextBox { Text = tag, Width = NameColW - 16 };
                bool done = false;
                void commit(bool apply)
                {
                    if (done) return;
                    done = true;
                    _renamingTag = "";
                    if (apply) RenameTag(tag, box.Text ?? tag);
                    RefreshList();
                }
                box.KeyDown += (s, e) =>
                {
                    if (e.Key == Keys.Enter) { e.Handled = true; commit(true); }
                    else if (e.Key == Keys.Escape) { e.Handled = true; commit(false); }
                };
                box.LostFocus += (s, e) => commit(true);
                Application.Instance.AsyncInvoke(() => { box.Focus(); box.SelectAll(); });
                inner = box;
            }
            else
            {
                inner = new Label
                {
                    Text = $"{(collapsed ? "▸" : "▾")}  {tag}  ({count})",
                    VerticalAlignment = VerticalAlignment.Center,
                    TextColor = ZTheme.RowNameColor,
                    Font = SystemFonts.Bold(9),
                    Wrap = WrapMode.None,
                };
            }
            Panel cp = new Panel { Padding = new Padding(4, 4), Content = inner };
            cp.BackgroundColor = Colors.Transparent;
            cp.ToolTip = "Click: fold / unfold. Double-click: rename. Right-click: delete and more.";
            // Right-click opens the tag menu. Left-click toggles the fold, and a second left-click
            // on the same tag within 400 ms starts a rename instead. The first click of that pair
            // has already toggled the fold. Clicks are ignored while the rename box is shown.
            void onMouse(MouseEventArgs e)
            {
                e.Handled = true;
                if (inner is TextBox) return;
                if (e.Buttons == MouseButtons.Alternate) { ShowTagMenu(tag); return; }
                if (e.Buttons != MouseButtons.Primary) return;
                bool dbl = (DateTime.UtcNow - _tagClickAt).TotalMilliseconds < 400
                           && string.Equals(_tagClickKey, tag, StringComparison.OrdinalIgnoreCase);
                if (dbl) { _tagClickKey = ""; _renamingTag = tag; RefreshList(); return; }
                _tagClickKey = tag;
                _tagClickAt = DateTime.UtcNow;
                // Remove returns false when the tag was not folded, in which case it is added, so
                // each click flips the state.
                if (!_collapsed.Remove(tag)) _collapsed.Add(tag);
                RefreshList();
            }
            cp.MouseDown += (s, e) => onMouse(e);
            if (inner is Label) inner.MouseDown += (s, e) => onMouse(e);
            // Registers the header for drop hit testing in this build.
            _tagCtrls[tag] = cp;
            TableCell[] cells = new TableCell[3];
            cells[0] = new TableCell(CenterVRaw(GripHandle(null, tag)));
            cells[1] = new TableCell(cp, true);
            cells[2] = new TableCell(new Panel { Width = ScoreColW });
            return new TableRow(cells);
        }

        private void ShowTagMenu(string tag)
        {
            // Menu actions are deferred so they run after the menu's click handler returns.
            // "Select Children" checks every row of the tag, including rows hidden by the search,
            // then zooms to them.
            new ZTextMenuPopup(new List<(string, System.Action, System.Action<Graphics, RectangleF, Color>)>
            {
                ("Rename Tag", () => Application.Instance.AsyncInvoke(() => { _renamingTag = tag; RefreshList(); }), ZIcons.DrawRename),
                ("Delete Tag", () => Application.Instance.AsyncInvoke(() => DeleteTag(tag)), ZIcons.DrawTrash),
                ZTextMenuPopup.Separator,
                ("Select Children", () => Application.Instance.AsyncInvoke(() => { SetChecked(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase)); ZoomTo(CheckedRows()); }), ZIcons.DrawSelect),
            }, Mouse.Position).Show();
        }

        /// <summary>
        /// Right-click adds the row to the checks without clearing others, then opens a menu that
        /// acts on all checked rows. Left-click handles rename by double-click and the Ctrl, Shift
        /// and plain check modes, then rebuilds, pushes to Rhino and zooms.
        /// </summary>
        private void OnNameMouse(ScoredObjectRow row, MouseEventArgs e)
        {
                e.Handled = true;
                if (e.Buttons == MouseButtons.Alternate)
                {
                    if (!_checked.Contains(row.Id)) { _checked.Add(row.Id); RefreshList(); PushToRhino(); }
                    var items = new List<(string, System.Action, System.Action<Graphics, RectangleF, Color>)>
                    {
                        ("Rename", () => Application.Instance.AsyncInvoke(() => { _renaming = row.Id; RefreshList(); }), ZIcons.DrawRename),
                        ("Delete", () => Application.Instance.AsyncInvoke(RemoveChecked), ZIcons.DrawTrash),
                        ZTextMenuPopup.Separator,
                        ("Group as Tag...", () => Application.Instance.AsyncInvoke(GroupCheckedAsTag), null),
                        ZTextMenuPopup.Separator,
                        ("Select All", () => Application.Instance.AsyncInvoke(() => SetChecked(_ => true)), ZIcons.DrawSelect),
                        ("Invert Selection", () => Application.Instance.AsyncInvoke(() => SetChecked(r => !_checked.Contains(r.Id))), null),
                        ZTextMenuPopup.Separator,
                        ("Clear All", () => Application.Instance.AsyncInvoke(ClearAllRows), null),
                    };
                    // Each "Move to" entry is inserted at index 3, so tags appear in reverse
                    // order, with "Remove from Tag" ahead of them. For tags A and B on a tagged
                    // row, the menu reads Rename, Delete, separator, Remove from Tag, Move to B,
                    // Move to A, Group as Tag....
                    foreach (string t in TagNames())
                    {
                        string tn = t;
                        items.Insert(3, ("Move to " + tn, () => Application.Instance.AsyncInvoke(() => MoveToTag(CheckedRows(), tn)), null));
                    }
                    if (!string.IsNullOrEmpty(row.Tag))
                        items.Insert(3, ("Remove from Tag", () => Application.Instance.AsyncInvoke(() => MoveToTag(CheckedRows(), "")), null));
                    new ZTextMenuPopup(items, Mouse.Position).Show();
                    return;
                }
                if (e.Buttons != MouseButtons.Primary) return;

                // Two presses on the same row within 400 ms start a rename. The first press has
                // already checked the row and zoomed. Resetting _lastClickId makes a third press
                // start a new pair.
                bool dbl = _lastClickId == row.Id && (DateTime.UtcNow - _lastClickAt).TotalMilliseconds < 400;
                _lastClickId = row.Id;
                _lastClickAt = DateTime.UtcNow;
                if (dbl) { _lastClickId = Guid.Empty; _renaming = row.Id; RefreshList(); return; }

                // Ctrl toggles one row and moves the anchor. Shift replaces the checks with the
                // visible range between the anchor and this row: with visible [A, B, C, D] and
                // anchor B, Shift-clicking D checks B, C and D. The anchor stays, so later
                // Shift-clicks still pivot on it. If the anchor is filtered out, the checks stay
                // unchanged.
                if (e.Modifiers.HasFlag(Keys.Control))
                {
                    if (!_checked.Remove(row.Id)) _checked.Add(row.Id);
                    _anchor = row.Id;
                }
                else if (e.Modifiers.HasFlag(Keys.Shift) && _anchor != Guid.Empty)
                {
                    List<ScoredObjectRow> vis = VisibleRows();
                    int a = vis.FindIndex(r => r.Id == _anchor), b = vis.FindIndex(r => r.Id == row.Id);
                    if (a >= 0 && b >= 0)
                    {
                        _checked.Clear();
                        for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) _checked.Add(vis[i].Id);
                    }
                }
                else
                {
                    _checked.Clear();
                    _checked.Add(row.Id);
                    _anchor = row.Id;
                }
                // Unchecking the last row with Ctrl leaves nothing to zoom to, and ZoomTo reports
                // that in the status label.
                RefreshList();
                PushToRhino();
                ZoomTo(CheckedRows());
        }

        /// <summary>
        /// Replaces the checks with every row matching pick, over all rows rather than only visible
        /// ones.
        /// </summary>
        private void SetChecked(System.Func<ScoredObjectRow, bool> pick)
        {
            // The ids are collected before _checked is cleared, so a predicate that reads
            // _checked, like Invert Selection, sees the old state.
            List<Guid> ids = _rows.Where(pick).Select(r => r.Id).ToList();
            _checked.Clear();
            foreach (Guid id in ids) _checked.Add(id);
            RefreshList();
            PushToRhino();
        }

        /// <summary>
        /// Does nothing when linking is off or a push is already running. It clears Rhino's
        /// selection, then selects each checked object that still exists. Selection events raised
        /// meanwhile reach QueuePull while _syncing is true and are dropped. The finally block
        /// resets the flag even when selection throws.
        /// </summary>
        private void PushToRhino()
        {
            if (!_link || _syncing) return;
            _syncing = true;
            try
            {
                _doc.Objects.UnselectAll();
                foreach (Guid id in _checked) _doc.Objects.FindId(id)?.Select(true);
                _doc.Views.Redraw();
            }
            finally { _syncing = false; }
        }

        private void OnRhinoSelectionChanged(object sender, RhinoObjectSelectionEventArgs e) => QueuePull();
        private void OnRhinoDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e) => QueuePull();
        /// <summary>
        /// Only deletions of listed objects trigger a rebuild, deferred until the event handler has
        /// returned.
        /// </summary>
        private void OnRhinoDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (_rows.Any(r => r.Id == e.TheObject.Id)) Application.Instance.AsyncInvoke(RefreshList);
        }

        /// <summary>
        /// Coalesces a burst of Rhino selection events into one deferred pull, and checks the link
        /// and sync state again when it runs. A row is checked when IsSelected(false) on its lookup
        /// does not return 0. The pull rebuilds without pushing back, so it cannot loop.
        /// </summary>
        private void QueuePull()
        {
            if (!_link || _syncing || _pullQueued) return;
            _pullQueued = true;
            Application.Instance.AsyncInvoke(() =>
            {
                _pullQueued = false;
                if (!_link || _syncing) return;
                _checked.Clear();
                foreach (ScoredObjectRow r in _rows)
                    if (_doc.Objects.FindId(r.Id)?.IsSelected(false) != 0) _checked.Add(r.Id);
                RefreshList();
            });
        }

        /// <summary>
        /// Zooms the active viewport to the union of the objects' bounding boxes, padded on every
        /// side by half the diagonal plus 1. A 3 × 4 × 0 box has diagonal 5, grows by 3.5 per side
        /// and becomes 10 × 11 × 7. The +1 gives a point-sized box real extent. No rows or no
        /// active viewport only sets a message.
        /// </summary>
        private void ZoomTo(IEnumerable<ScoredObjectRow> rows)
        {
            BoundingBox bb = BoundingBox.Empty;
            foreach (ScoredObjectRow r in rows)
            {
                RhinoObject ro = _doc.Objects.FindId(r.Id);
                if (ro != null) bb.Union(ro.Geometry.GetBoundingBox(true));
            }
            Rhino.Display.RhinoViewport vp = _doc.Views.ActiveView?.ActiveViewport;
            if (vp == null || !bb.IsValid)
            {
                _count.Text = "Check at least one row to zoom.";
                return;
            }
            bb.Inflate(bb.Diagonal.Length * 0.5 + 1.0);
            vp.ZoomBoundingBox(bb);
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Moves the checked rows into a fresh "Tag n" group. It then rebuilds again with that
        /// tag's header as a rename box, so the user can type a name at once.
        /// </summary>
        private void GroupCheckedAsTag()
        {
            List<ScoredObjectRow> rows = CheckedRows();
            if (rows.Count == 0) { _count.Text = "Check at least one row first."; return; }
            string tag = UniqueTagName("Tag");
            MoveToTag(rows, tag);
            _renamingTag = tag;
            RefreshList();
        }

        /// <summary>
        /// Removal goes through the owner for each checked row. The checks are then cleared so no
        /// stale ids remain.
        /// </summary>
        private void RemoveChecked()
        {
            List<ScoredObjectRow> rows = CheckedRows();
            if (rows.Count == 0)
            {
                _count.Text = "Check at least one row to remove.";
                return;
            }
            foreach (ScoredObjectRow r in rows)
                _owner.RemoveScored(r);
            _checked.Clear();
            RefreshList();
        }

        /// <summary>
        /// Asks first, with No as the default, for example "Remove all 12 scored object(s) from the
        /// list?". The list is copied because each removal may change _rows.
        /// </summary>
        private void ClearAllRows()
        {
            if (_rows.Count == 0) return;
            if (MessageBox.Show(this, $"Remove all {_rows.Count} scored object(s) from the list?", "Scored Objects",
                    MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) != DialogResult.Yes) return;
            foreach (ScoredObjectRow r in _rows.ToList()) _owner.RemoveScored(r);
            _checked.Clear();
            RefreshList();
        }

        /// <summary>
        /// Applies one score to every checked row through the owner, then rebuilds once.
        /// </summary>
        private void SetCheckedScore(double v)
        {
            List<ScoredObjectRow> rows = CheckedRows();
            if (rows.Count == 0)
            {
                _count.Text = "Check at least one row first.";
                return;
            }
            foreach (ScoredObjectRow r in rows)
                _owner.SetScoredValue(r, v);
            RefreshList();
        }
    }
}
