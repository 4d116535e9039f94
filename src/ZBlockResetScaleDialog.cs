/*
 * Shows a review table of blocks with off-scale instances and closes with true when the Reset
 * Scale button is clicked. The constructor puts every block's idef index in the checked set,
 * builds the fixed layout and calls BuildTable. BuildTable clears and recreates every row from
 * _checked and _focused, so toggling all blocks or clicking a row rebuilds the whole table. Each
 * row checkbox only edits _checked and refreshes the confirm button, while clicking a name selects
 * and zooms in Rhino through SelectAndZoom. The caller reads Selected after the dialog closes.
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

/// <summary>Review dialog for Reset Scale. The top table lists every block whose instances use a
/// non-uniform scale, with its X/Y/Z scale-factor range and how many of its instances are off
/// scale; the checkbox picks which blocks get reset. Clicking a block row selects that block's
/// off-scale instances in Rhino and zooms to them. <see cref="Selected"/> returns the checked blocks.</summary>
public class ZBlockResetScaleDialog : Dialog<bool> {
    /// <summary>
    /// Widths in pixels, shared by the header and body rows so the columns line up.
    /// </summary>
    const int NameColW = 290, NumColW = 76, ScaleColW = 96, CheckColW = 26;

    readonly RhinoDoc _doc;
    readonly List<ZBlockEngine.ScaledBlock> _blocks;
    /// <summary>
    /// Keyed by IdefIndex, not list position. Selected filters _blocks through it, so its result
    /// keeps the order of _blocks.
    /// </summary>
    readonly HashSet<int> _checked = new HashSet<int>();
    readonly TableLayout _table;
    readonly Label _summary;
    Button _confirm;
    int _focused = -1; // idef index of the block currently highlighted + zoomed to, or -1

    /// <summary>The blocks whose instances will be reset.</summary>
    public List<ZBlockEngine.ScaledBlock> Selected =>
        _blocks.Where(b => _checked.Contains(b.IdefIndex)).ToList();

    public ZBlockResetScaleDialog(RhinoDoc doc, List<ZBlockEngine.ScaledBlock> blocks, int totalBlocks) {
        _doc = doc; _blocks = blocks;
        // Every block starts checked, so confirming without changes resets all listed blocks.
        foreach (var b in blocks) _checked.Add(b.IdefIndex);

        Title = "Reset Scale";
        Padding = new Padding(12);
        Resizable = true;

        _summary = new Label {
            Text = blocks.Count == 0
                ? $"No block needs a scale reset ({totalBlocks:N0} checked)."
                : $"{blocks.Count:N0} of {totalBlocks:N0} blocks need a scale reset.",
            Font = SystemFonts.Bold(9),
            Wrap = WrapMode.Word
        };

        _table = new TableLayout { Spacing = new Size(0, 0) };
        var scroller = new Scrollable {
            Content = _table,
            Border = BorderType.None,
            ExpandContentWidth = true
        };

        _confirm = ZDialog.Btn("Reset Scale");
        _confirm.Width = 120;
        var cancel = ZDialog.Btn("Cancel");
        _confirm.Click += (s, e) => Close(true);
        cancel.Click += (s, e) => Close(false);
        DefaultButton = _confirm;
        AbortButton = cancel;

        BuildTable();

        var layout = new DynamicLayout { Spacing = new Size(8, 10) };
        layout.Add(_summary);
        layout.Add(scroller, yscale: true);
        layout.Add(ZDialog.ButtonRow(_confirm, cancel));
        Content = layout;

        // The height is 150 plus 25 per block, clamped to 190..420. For example, 3 blocks give
        // 225, 20 blocks give 650 and are capped at 420, and 0 blocks give 150 and are raised to
        // 190.
        int height = Math.Max(190, Math.Min(420, 150 + blocks.Count * 25));
        ClientSize = new Size(528, height);
        MinimumSize = new Size(420, 240);
        // Runs after _confirm and the table exist, so the button's first state matches the initial
        // all-checked set.
        UpdateConfirm();
        ZTheme.Apply(this);
        Shown += (s, e) => ZTheme.Apply(this);
    }

    void UpdateConfirm() {
        // Counts instances, not blocks. The button is disabled whenever the checked blocks hold
        // zero off-scale instances in total, including when nothing is checked.
        int count = Selected.Sum(b => b.ScaledInstances.Count);
        _confirm.Enabled = count > 0;
        _confirm.ToolTip = count > 0 ? $"Reset {count:N0} instance(s)" : "";
    }

    // ===== rows =====

    static Control HeaderLabel(string text, int w, bool left) {
        // The left-aligned header gets 4 px of left padding, matching the Padding(4, 4) on the
        // name cells below it.
        var panel = new Panel { Width = w, Padding = left ? new Padding(4, 4, 0, 0) : new Padding(0, 4, 0, 0) };
        panel.Content = new Label {
            Text = text.ToUpperInvariant(),
            Font = ZTokens.TableHeaderFont,
            TextColor = ZTokens.HintColor,
            TextAlignment = left ? TextAlignment.Left : TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return panel;
    }
    static Control Centered(string text, int w) {
        var panel = new Panel { Width = w, Height = 24 };
        panel.Content = new Label { Text = text, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextColor = ZTheme.RowNameColor };
        return panel;
    }

    /// <summary>Highlight a block's off-scale instances in the viewport and bring them into view — clicking a
    /// block row in the list. Rebuilds the table so the row shows as focused.</summary>
    void SelectAndZoom(ZBlockEngine.ScaledBlock block) {
        // Set before the BuildTable call at the end, so the rebuilt row for this block draws bold
        // on the selection background.
        _focused = block.IdefIndex;
        // The earlier selection is cleared, so only this block's instances end up selected.
        _doc.Objects.UnselectAll();
        var bbox = BoundingBox.Empty;
        foreach (var id in block.ScaledInstances) {
            var obj = _doc.Objects.FindId(id);
            if (obj == null) continue;
            // Hidden instances are shown first so they can be selected and seen.
            if (obj.IsHidden) _doc.Objects.Show(obj, true);
            obj.Select(true);
            if (obj.Geometry != null) bbox.Union(obj.Geometry.GetBoundingBox(true));
        }
        var vp = _doc.Views.ActiveView?.ActiveViewport;
        // The box stays invalid when no id resolves or no geometry exists; then there is no zoom,
        // but the redraw and rebuild still run.
        if (vp != null && bbox.IsValid) {
            // Grows the box by a quarter of its diagonal plus one unit; a diagonal of 10 inflates
            // it by 3.5.
            bbox.Inflate(bbox.Diagonal.Length * 0.25 + 1);   // a little breathing room around the selection
            vp.ZoomBoundingBox(bbox);
        }
        _doc.Views.Redraw();
        BuildTable();
    }

    /// <summary>Scale-factor range as seen by the user — per-axis when the block is squashed non-uniformly.</summary>
    static string ScaleXyz(ZBlockEngine.ScaledBlock b) {
        string x = ScaleText(b, 0), y = ScaleText(b, 1), z = ScaleText(b, 2);
        // One value when all three axes print the same, otherwise "x / y / z".
        return x == y && y == z ? x : $"{x} / {y} / {z}";
    }

    static string ScaleText(ZBlockEngine.ScaledBlock b, int axis) {
        string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        double a = b.MinScale[axis], c = b.MaxScale[axis];
        // Min and max collapse to one number when within 1e-6. Numbers print with up to three
        // decimals in invariant culture, so a range of 0.5 to 1.23456 prints "0.5-1.235".
        return Math.Abs(c - a) < 1e-6 ? F(a) : F(a) + "-" + F(c);
    }

    void BuildTable() {
        // Rows are rebuilt from scratch each time, and the old rows' handlers go with them.
        _table.Rows.Clear();

        // The header box is ticked only when every block is checked and at least one exists, so an
        // empty list shows it unticked.
        var all = new ZCheckBox {
            Checked = _checked.Count == _blocks.Count && _blocks.Count > 0,
            Width = CheckColW,
            ToolTip = "Tick / untick every block"
        };
        // Rebuilding after the set changes brings every row checkbox in line with it; unticking
        // leaves the set empty.
        all.CheckedChanged += (s, e) => {
            _checked.Clear();
            if (all.Checked == true) foreach (var b in _blocks) _checked.Add(b.IdefIndex);
            BuildTable();
            UpdateConfirm();
        };
        _table.Rows.Add(new TableRow(
            new TableCell(new Panel { Width = CheckColW, Padding = new Padding(0, 4, 0, 0), Content = all }, false),
            new TableCell(HeaderLabel("Block", NameColW, true), true),
            HeaderLabel("Scale", ScaleColW, false),
            HeaderLabel("Instances", NumColW, false)));
        _table.Rows.Add(ZTableRows.HeaderSpacerRow(4, 1, 8));
        _table.Rows.Add(ZTableRows.DividerRow(4, 1, ZTheme.GroupBorder));

        foreach (var block in _blocks) {
            var cb = new ZCheckBox { Checked = _checked.Contains(block.IdefIndex), Width = CheckColW };
            cb.CheckedChanged += (s, e) => {
                // Row toggles update only _checked and the button; the header checkbox reflects
                // them at the next BuildTable.
                if (cb.Checked == true) _checked.Add(block.IdefIndex); else _checked.Remove(block.IdefIndex);
                UpdateConfirm();
            };
            bool focused = _focused == block.IdefIndex;
            var nameLabel = new Label {
                Text = block.Name, VerticalAlignment = VerticalAlignment.Center,
                TextColor = ZTheme.RowNameColor, Wrap = WrapMode.None,
                Font = focused ? SystemFonts.Bold(9) : SystemFonts.Default(9)
            };
            var nameCell = new Panel {
                Padding = new Padding(4, 4), Content = nameLabel,
                ToolTip = block.Name + "\nClick: select its off-scale instances in Rhino and zoom to them.",
                BackgroundColor = focused ? ZTheme.RowSelBg : Colors.Transparent
            };
            nameCell.MouseDown += (s, e) => {
                if (e.Buttons != MouseButtons.Primary) return;
                e.Handled = true;
                SelectAndZoom(block);
            };
            // The label gets the same handler as its panel, so a primary click on either the text
            // or the padding focuses the block; other buttons are ignored.
            nameLabel.MouseDown += (s, e) => {
                if (e.Buttons != MouseButtons.Primary) return;
                e.Handled = true;
                SelectAndZoom(block);
            };
            _table.Rows.Add(new TableRow(
                new TableCell(new StackLayout { Orientation = Orientation.Vertical, VerticalContentAlignment = VerticalAlignment.Center, Items = { cb } }, false),
                new TableCell(nameCell, true),
                Centered(ScaleXyz(block), ScaleColW),
                Centered(block.ScaledInstances.Count == block.TotalInstances
                         ? block.TotalInstances.ToString("N0")
                         : $"{block.ScaledInstances.Count:N0} of {block.TotalInstances:N0}", NumColW)));
            _table.Rows.Add(ZTableRows.DividerRow(4, 1, ZTheme.TableLineColor));
        }

        // With no blocks, this row tells the user that nothing needs resetting.
        if (_blocks.Count == 0)
            _table.Rows.Add(ZTableRows.EmptyStateRow(4, 1, 1, "Every block instance already has scale 1."));

        _table.Rows.Add(ZTableRows.FillerRow(4, 1));
    }
}
