/*
 * Builds and runs the modal rename dialog around a ZBlockPreviewDialog, which shows the change
 * list. Any edit to a rule control calls Refresh, which builds a RenameRule from the active mode's
 * controls, computes the targets and asks ZBlockEngine.PreviewRename for the changes. It then
 * pushes those changes, a summary line and the scope text into the preview dialog. The local
 * functions share captured state: dlg, the result list and one instance of each input control.
 * Refresh does nothing until dlg is assigned, so the explicit call after construction produces the
 * first preview.
 */
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace BrabeVik;

/// <summary>
/// Block Renamer: scope line, rename-type tabs and one rule pane; the change list is the
/// shared live preview (conflicts bubble to the top, the rest keeps the chosen order).
///
/// Scope is the current selection plus whatever is nested inside it (ExpandWithDescendants
/// appends those instances to the run). No selection means rename every block.
/// </summary>
public static class ZBlockRenameDialog
{
    static Label Caption(string s) => new()
    {
        Text = s,
        Font = SystemFonts.Bold(9),
        TextColor = ZTokens.HintColor,
    };

    /// <summary>
    /// Stacks a bold hint-colored caption two pixels above its field.
    /// </summary>
    static Control Captioned(string caption, Control field) => new StackLayout
    {
        Orientation = Orientation.Vertical,
        Spacing = 2,
        Items = { Caption(caption), field },
    };

    /// <summary>Gives a text box the standard field height.</summary>
    static TextBox Tall(TextBox b) { b.Height = FieldH; return b; }

    const int ContentW = 720;
    const int FieldH = 24;

    static Label Hint(string s) => new Label { Text = s, TextColor = ZTokens.HintColor };

    /// <summary>
    /// Shows the dialog. Returns the confirmed changes (old -> new per instance), or null
    /// if canceled.
    /// </summary>
    public static List<PreviewChange>? Run(Control owner, RhinoDoc doc, ZBlockEngine.ScanResult scan, ICollection<int> selected)
    {
        bool all = selected.Count == 0;
        // Rows are read in scan order, so every list derived from tableOrder keeps document order.
        var tableOrder = scan.Rows.Select(r => r.IdefIndex).ToList();       // document order = list order
        // ToDictionary throws if two rows share an IdefIndex; a parent of -1 means the block has
        // no parent.
        var parentOf = scan.Rows.ToDictionary(r => r.IdefIndex, r => r.ParentIdefIndex);

        // Passed to ZBlockPreviewDialog at construction and returned unchanged when ShowModal
        // returns true; this method never adds to it.
        List<PreviewChange> result = new();
        // Stays null while controls are wired up, so any Refresh fired before the dialog exists
        // returns early.
        ZBlockPreviewDialog? dlg = null;
        var scopeLabel = new Label { VerticalAlignment = VerticalAlignment.Center };

        var mode = new ZSegment("Numbering", "Find/Replace", "Prefix/Suffix", "Case", "Simplify");
        var ruleHost = new Panel();
        var ruleHint = Hint("");

        // Each input control is created once and reused whenever its pane is rebuilt, so typed
        // values survive switching modes.
        var nameBox = new TextBox { Text = "Block_", Width = 210, Height = FieldH };
        var startBox = new TextBox { Text = "1", Width = 60, Height = FieldH };
        var digitsBox = new TextBox { Text = "3", Width = 50, Height = FieldH };

        var findBox = Tall(ZDialog.ExampleBox("Door_", 240));
        var replaceBox = Tall(ZDialog.ExampleBox("DR_", 240));
        var prefixBox = Tall(ZDialog.ExampleBox("A-", 240));
        var suffixBox = Tall(ZDialog.ExampleBox("_x", 240));
        // Index 2 (Title Case) is the default, and BuildRule's fallback branch also maps to Title.
        var caseSeg = new ZSegment("UPPERCASE", "lowercase", "Title Case") { Width = 360, SelectedIndex = 2 };

        var cleanTail = new ZCheckBox
            { Text = "Remove the trailing _3D and user name segment", Checked = true, Width = 420 };
        var cleanId = new ZCheckBox
            { Text = "Remove the Revit element number", Checked = true, Width = 420 };
        var cleanNumber = new ZCheckBox
            { Text = "Number names that end up identical (Name, Name_2, Name_3...)", Checked = true, Width = 520 };

        // Indexed by mode.SelectedIndex, so the entries must keep the same order as the segment
        // labels.
        var hints = new[]
        {
            "Each block gets the name plus a number, in the order listed below. Drag the grips to change that order. Blocks nested inside a selected block are renamed too.",
            "Replaces the text inside every name. Capital letters are ignored when searching.",
            "Adds text in front of and/or behind every name.",
            "Changes the letters of every name to capitals, small letters, or a capital at the start of each word.",
            "Simplifies Revit names: cuts out the element number and the trailing _3D / user name segment.",
        };

        void LoadRulePane()
        {
            // The default arm covers index 4 and any other value.
            ruleHost.Content = mode.SelectedIndex switch
            {
                0 => SeqRow(),
                1 => FindReplaceRow(),
                2 => PrefixSuffixRow(),
                3 => Captioned("Letter case", caseSeg),
                _ => CleanRow(),
            };
            // Clamping keeps the index inside the hints array even when no segment is selected
            // (-1).
            ruleHint.Text = hints[Math.Max(0, Math.Min(mode.SelectedIndex, hints.Length - 1))];
        }

        Control SeqRow() => new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            Items = { Captioned("Name", nameBox), Captioned("Start at", startBox), Captioned("Digits", digitsBox) },
        };

        Control FindReplaceRow() => new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            Items = { Captioned("Find", findBox), Captioned("Replace with", replaceBox) },
        };

        Control PrefixSuffixRow() => new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            Items = { Captioned("Add before the name", prefixBox), Captioned("Add after the name", suffixBox) },
        };

        Control CleanRow() => new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Items = { cleanTail, cleanId, cleanNumber },
        };

        // Keeps table order whatever order `selected` has, and drops selected indices absent from
        // the scan; in all-mode it returns tableOrder itself, not a copy.
        List<int> Selection() => all ? tableOrder : tableOrder.Where(selected.Contains).ToList();

        List<int> Targets()
        {
            var source = Selection();
            return ZBlockEngine.ExpandWithDescendants(scan, source);
        }

        // Empty or unparseable text gives the fallback, and parsed values are clamped. For digits,
        // "abc" gives 3, "-4" gives 0 and "12" gives 9.
        int Parse(TextBox b, int fallback, int min, int max) =>
            int.TryParse(b.Text?.Trim(), out int v) ? Math.Clamp(v, min, max) : fallback;

        RenameRule BuildRule()
        {
            var rule = new RenameRule();
            switch (mode.SelectedIndex)
            {
                case 0: rule.Kind = RenameRuleKind.Sequential; rule.SequentialStart = Parse(startBox, 1, 0, 99999999); rule.SeqName = ZDialog.ExampleValue(nameBox); rule.SeqDigits = Parse(digitsBox, 3, 0, 9); break;
                case 1: rule.Kind = RenameRuleKind.FindReplace; rule.Find = ZDialog.ExampleValue(findBox); rule.Replace = ZDialog.ExampleValue(replaceBox); break;
                case 2: rule.Kind = RenameRuleKind.PrefixSuffix; rule.Prefix = ZDialog.ExampleValue(prefixBox); rule.Suffix = ZDialog.ExampleValue(suffixBox); break;
                case 3: rule.Kind = RenameRuleKind.Case; rule.CaseMode = caseSeg.SelectedIndex switch { 0 => RenameCase.Upper, 1 => RenameCase.Lower, _ => RenameCase.Title }; break;
                // Checked is a nullable bool, and an indeterminate (null) state counts as
                // unchecked.
                default: rule.Kind = RenameRuleKind.CleanRevit; rule.CleanTail = cleanTail.Checked ?? false; rule.CleanId = cleanId.Checked ?? false; rule.CleanAutoNumber = cleanNumber.Checked ?? false; break;
            }
            return rule;
        }

        // Groups the run for sequential numbering: a block whose parent is also in the run
        // joins the group before it; every other block starts a new group.
        List<List<int>> SequentialGroups(List<int> order)
        {
            // A block joins the group immediately before it, not necessarily its parent's group.
            // Order [A, B, C] with B under A and C top-level gives [[A, B], [C]], but order [A, C,
            // B] gives [[A], [C, B]].
            var set = order.ToHashSet();
            var groups = new List<List<int>>();
            foreach (int i in order)
            {
                if (groups.Count > 0 &&
                    parentOf.TryGetValue(i, out int p) && p != -1 && set.Contains(p))
                    groups[^1].Add(i);
                else
                    groups.Add(new List<int> { i });
            }
            return groups;
        }

        void Refresh()
        {
            if (dlg is null) return;
            var rule = BuildRule();
            var targets = Targets();
            if (rule.Kind == RenameRuleKind.Sequential)
            {
                // Preview what apply produces: dragging rows counts (if the order still covers the run).
                var o = dlg.CurrentOrder;
                // The dragged order replaces the computed one only if it is exactly a permutation
                // of the current targets; the count check also rejects duplicates that SetEquals
                // alone would miss.
                if (o is not null && o.Count == targets.Count && o.ToHashSet().SetEquals(targets))
                    targets = o;
            }
            var full = ZBlockEngine.PreviewRename(doc, scan, targets, rule);
            List<List<int>>? seqGroups = null;
            Func<List<int>, List<PreviewChange>>? seqGroupPreview = null;
            if (rule.Kind == RenameRuleKind.Sequential)
            {
                seqGroups = SequentialGroups(targets);
                // Captures the current rule, so the preview dialog can re-preview a reordered
                // group list with the same settings.
                seqGroupPreview = order => ZBlockEngine.PreviewRename(doc, scan, order, rule);
            }
            else
            {
                // Conflicts first: they are what the user has to look at and fix.
                full = full.Where(c => c.IsError).Concat(full.Where(c => !c.IsError)).ToList();
            }
            int ok = full.Count(c => !c.IsError), err = full.Count(c => c.IsError);
            // Counts targets that produced no change entry; conflicts count as entries, so they
            // are not included here.
            int unchanged = targets.Count - full.Count;
            dlg.SetSummary(err > 0
                ? $"Will rename {ok:N0}, skip {err:N0} with a name conflict, {unchanged:N0} unchanged."
                : $"Will rename {ok:N0}, {unchanged:N0} unchanged.", warn: err > 0);
            dlg.SetChanges(full, seqGroups, seqGroupPreview, null, null);
            // With nothing selected, the scope line turns to the fail color as a warning that
            // every block will be renamed.
            if (all)
            {
                scopeLabel.Text = $"No blocks are selected: this renames ALL {tableOrder.Count:N0} blocks.";
                scopeLabel.TextColor = ZTheme.StatusFail;
            }
            else
            {
                // extra is the number of nested blocks that ExpandWithDescendants added beyond the
                // selection.
                int n = Selection().Count, extra = targets.Count - n;
                scopeLabel.Text = $"Renaming {n:N0} selected block(s)" + (extra > 0 ? $" and {extra:N0} nested block(s)." : ".");
                scopeLabel.TextColor = ZTheme.RowNameColor;
            }
        }

        // A mode switch rebuilds the pane, re-themes the new controls and then refreshes the
        // preview.
        mode.SelectedIndexChanged += (a, b) => { LoadRulePane(); ZTheme.Apply(dlg); Refresh(); };
        caseSeg.SelectedIndexChanged += (a, b) => Refresh();
        cleanTail.CheckedChanged += (a, b) => Refresh();
        cleanId.CheckedChanged += (a, b) => Refresh();
        cleanNumber.CheckedChanged += (a, b) => Refresh();
        // Boxes outside the visible pane also trigger Refresh, but BuildRule reads only the active
        // mode's controls.
        foreach (var tb in new[] { nameBox, startBox, digitsBox, findBox, replaceBox, prefixBox, suffixBox })
            tb.TextChanged += (a, b) => Refresh();

        // Fills ruleHost before layout, so the first measured dialog size includes a rule pane.
        LoadRulePane();
        var content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 12,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { new StackLayoutItem(scopeLabel, true) },
                },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Items = { new StackLayoutItem(mode, true) },
                },
                ruleHost,
                ruleHint,
            },
        };

        // The dialog is ContentW + 24 wide and ContentW tall in client pixels.
        dlg = new ZBlockPreviewDialog(result, null, null, null, null, content,
            title: "Rename Blocks", confirmText: "Apply",
            clientSize: new Size(ContentW + 24, ContentW));
        // Only a whole-document rename asks for confirmation, with No as the default button; a
        // selection-scoped rename confirms at once.
        dlg.ConfirmGuard = () => all
            ? MessageBox.Show(dlg, $"Rename ALL {tableOrder.Count:N0} blocks in the document?\nCtrl+Z undoes it.",
                "Block Manager", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) == DialogResult.Yes
            : true;

        Refresh();
        ZTheme.Apply(dlg);
        // When the screenshot hooks are set, the dialog steps through all five modes after it is
        // shown, saves one PNG per mode into shotDir and then closes itself.
        string? shotDir = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_DIR");
        if (!string.IsNullOrEmpty(shotDir)
            && ZTestHooks.Get("BRABEVIK_BLOCKSHOT_RENAME") == "1")
        {
            // The capture work is queued two message-loop turns after Shown, not run inside the
            // event.
            dlg.Shown += (a, b) => Application.Instance.AsyncInvoke(() => Application.Instance.AsyncInvoke(() =>
            {
                for (int m = 0; m < 5; m++)
                {
                    mode.SelectedIndex = m;     // fires LoadRulePane + Refresh
                    // Modes 1 and 2 get sample text before their capture; the other modes use the
                    // controls' current values.
                    if (m == 1) { ZDialog.SetExampleValue(findBox, "door_"); ZDialog.SetExampleValue(replaceBox, "DR_"); }
                    if (m == 2) { ZDialog.SetExampleValue(prefixBox, "A-"); ZDialog.SetExampleValue(suffixBox, "_x"); }
                    Refresh();
                    ZBlockScanGuide.SaveWindowPng(dlg, Path.Combine(shotDir, $"rename_mode{m}.png"));
                }
                // Closing with false makes ShowModal return false, so Run returns null after a
                // screenshot pass.
                dlg.Close(false);
            }));
        }

        return dlg.ShowModal(owner) ? result : null;
    }
}
