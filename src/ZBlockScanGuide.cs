/*
 * Runs a modal two-step wizard over one Rhino document's block definitions. It counts definitions,
 * instances and unused definitions, offers an undoable purge of the unused ones, and lets the user
 * tick high-instance blocks to store as excluded. Run builds everything from local functions that
 * share captured state: the counts, the stored exclusion list, the step index, the row checkboxes
 * and a re-entrancy flag. Purge_Click changes the document immediately, while OnLeave writes the
 * exclusion list when the user leaves the second step. Finish resets the scan scope and closes the
 * dialog. ZTestHooks values can drive every step and save each one as a PNG through SaveWindowPng.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace BrabeVik
{
    /// <summary>
    /// Block Manager setup wizard with two steps. Unused Definitions shows the
    /// document's definition, instance and unused counts, and can purge the
    /// unused definitions. Ctrl+Z undoes an applied Purge Unused. Exclude Blocks
    /// lists block definitions with many instances, and the checked ones are
    /// excluded from the Block Manager list.
    /// </summary>
    public static class ZBlockScanGuide
    {
        /// <summary>Settings key for the Block Manager auto-update toggle.</summary>
        public const string AutoRefreshKey = "zBlockManager_autoUpdate";

        /// <summary>
        /// Instance threshold passed to ZBlockEngine.FindHeavyBlocks and quoted in the column
        /// tooltips.
        /// </summary>
        private const int HeavyMinInstances = 100; // list these definitions
        /// <summary>
        /// With more heavy rows than this, the list goes into a fixed-height Scrollable and rows
        /// shrink from 440 to 420 wide.
        /// </summary>
        private const int ListRowsVisible = 8;
        private const int ListRowH = 24;
        private const int ScrollBarW = 20;
        /// <summary>
        /// At or above this many definitions the hint warns of freezing, and Finish asks for
        /// confirmation when nothing narrows the scan.
        /// </summary>
        private const int HeavyModelDefinitions = 300;

        // Every step shares one content width so the dialog never jumps when the user moves
        // next or back. Bump the list width only when a step has rows to show.
        private const int ContentW = 440;
        /// <summary>
        /// The count column and RightAligned share this width, and each row checkbox gets the
        /// remainder: 440 - 86 - 8 - 8 = 338, or 318 when the list scrolls.
        /// </summary>
        private const int CountColW = 86;     // Instances right-aligned
        private const int CountRightInset = 8;
        private const int NameMaxChars = 50; // truncate block names beyond this with an ellipsis

        /// <summary>
        /// Falls back to true when the setting has never been stored.
        /// </summary>
        public static bool AutoRefreshOn => BrabeVikPlugIn.Instance.Settings.GetBool(AutoRefreshKey, true);

        /// <summary>Renders the dialog's WPF content to PNG on the theme background and
        /// logs the content and natural sizes to a .txt file beside it.</summary>
        public static void SaveWindowPng(Window dialog, string path)
        {
            // Only a WPF-backed window with element content can be captured.
            var w = dialog.ControlObject as System.Windows.Window;
            // Any non-WPF backend or non-element content returns without writing anything.
            var panel = w?.Content as System.Windows.FrameworkElement;
            if (w == null || panel == null) return;
            // Forces a layout pass so ActualWidth and ActualHeight reflect the current step rather
            // than a stale one.
            w.UpdateLayout();
            double pw = panel.ActualWidth, ph = panel.ActualHeight;
            // Measure unconstrained to log the natural size.
            panel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // After an infinite measure, DesiredSize is the size the content would take without
            // the window's constraints.
            var want = panel.DesiredSize;
            // The log sits beside the PNG with the same name and a .txt extension, and repeated
            // captures append lines instead of overwriting.
            File.AppendAllText(Path.ChangeExtension(path, ".txt"),
                $"{Path.GetFileName(path)}: window content {pw:F0}x{ph:F0}, natural {want.Width:F0}x{want.Height:F0}\n");
            // Restore the laid-out size before rendering.
            panel.Measure(new System.Windows.Size(pw, ph));
            // At 96 DPI one bitmap pixel equals one WPF unit; the int casts drop any fractional
            // part of the size.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)pw, (int)ph, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // The theme background is painted first so areas the panel leaves transparent come out
            // in the theme colour instead of transparent in the PNG.
            var bg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                ZThemePalette.Get("Bg", ZTheme.IsDark));
            var box = new System.Windows.Rect(0, 0, pw, ph);
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(bg), null, box);
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(panel), null, box);
            }
            bmp.Render(visual);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // File.Create replaces any existing PNG at the path.
            using (var fs = File.Create(path)) png.Save(fs);
        }

        /// <summary>
        /// Names longer than 50 characters keep their first 22 and last 25 characters around "...",
        /// giving exactly 50; a 60-character name loses its middle 10.
        /// </summary>
        private static string Shorten(string s)
            => s.Length <= NameMaxChars ? s : s.Substring(0, 22) + "..." + s.Substring(s.Length - 25);

        /// <summary>
        /// ExpandContentWidth is false so the rows keep their own 420 width inside the 440-wide
        /// viewport, leaving room for the scroll bar.
        /// </summary>
        private static Control ScrollingList(Control rows)
        {
            var scroll = new Scrollable
            {
                Width = ContentW,
                Height = 220,
                Border = BorderType.None,
                ExpandContentWidth = false,
                Content = rows
            };
            return scroll;
        }

        private static Label Hint(string text) => new()
        {
            Text = text,
            TextColor = ZTokens.HintColor,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Returns the same label so a tooltip can be attached inline inside an initializer.
        /// </summary>
        private static Label WithTip(Label l, string tip)
        {
            l.ToolTip = tip;
            return l;
        }

        /// <summary>
        /// The default width of -1 leaves the label to size itself.
        /// </summary>
        private static Label ColumnHeader(string text, TextAlignment align, int width = -1)
        {
            var l = new Label();
            l.Text = text.ToUpperInvariant();
            l.Font = ZTokens.TableHeaderFont;
            l.TextColor = ZTokens.HintColor;
            l.TextAlignment = align;
            if (width > 0) l.Width = width;
            return l;
        }

        /// <param name="doc">The current Rhino document to set up with the wizard.</param>
        /// <returns>True when the user purged or applied a step; false otherwise.</returns>
        public static bool Run(Window owner, RhinoDoc doc)
        {
            // Count definitions, instances and unused definitions, and list the blocks
            // with at least HeavyMinInstances instances.
            var heavy = ZBlockEngine.FindHeavyBlocks(doc, HeavyMinInstances,
                out int defCount, out int instCount, out int unusedCount);
            // Decides both the warning hint in the header and whether Finish asks for
            // confirmation.
            bool heavyModel = defCount >= HeavyModelDefinitions;
            // The stored exclusions seed the row ticks and are also kept for blocks that never
            // appear in the list.
            var excluded = ZBlockEngine.GetExcludedBlocks(doc);
            bool applied = false;
            bool purged = false;
            // When this value is "1", the purge confirmation is skipped and the screenshot run
            // also captures the tick and purge states.
            bool skipConfirm = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_PURGE") == "1";

            // N0 formats with the current culture's group separators and no decimals, so 12345
            // shows as 12,345 in an English culture.
            Label Value(int v) => new Label
            {
                Text = v.ToString("N0"),
                Font = SystemFonts.Bold(13),
                TextColor = ZTheme.RowNameColor
            };

            // Declared up front so footer buttons can reference them.
            Dialog<int> dialog = new() { Title = "Block Manager Setup", Padding = new Padding(12), Resizable = false };
            Label defValue = Value(defCount);
            Label unusedValue = Value(unusedCount);
            Label instValue = Value(instCount);
            bool scrolls = false;
            int listW = ContentW;
            // Checkbox -> block id for heavy-block rows, so a change can be previewed.
            var heavyBoxes = new List<(ZCheckBox Box, Guid Id)>();
            // Maps block id to instance count so the preview can subtract the ticked rows'
            // instances.
            var heavyInstances = new Dictionary<Guid, int>();
            // Setting Checked in code raises CheckedChanged, so this flag makes the row and
            // select-all handlers ignore changes made by each other.
            bool bulk = false;
            ZCheckBox? selectAll = null;

            Control Stat(string caption, Label value) => new StackLayout
            {
                Orientation = Orientation.Vertical, Spacing = 0, Width = 146,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { new Label { Text = caption.ToUpperInvariant(), Font = ZTokens.TableHeaderFont, TextColor = ZTokens.HintColor }, value }
            };

            StackLayout header = new() { Orientation = Orientation.Horizontal, Spacing = 0, Width = ContentW, Items = { Stat("Definitions", defValue), Stat("Instances", instValue), Stat("Unused", unusedValue) } };
            Control stepper = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4, Width = ContentW, HorizontalContentAlignment = HorizontalAlignment.Left, Items = { header, Hint(heavyModel ? "A full scan of this many definitions can freeze Rhino." : "Narrow the scan if opening feels slow.") } };

            // Left column grows to fill, right column is fixed so counts line up.
            string heavyTip = $"Block definitions with more than {HeavyMinInstances} instances are listed.";

            // Decided once before the rows are built, because each row's width depends on it.
            scrolls = heavy.Count > ListRowsVisible;
            listW = scrolls ? 420 : ContentW;
            StackLayout rows = new() { Orientation = Orientation.Vertical, Spacing = 4, HorizontalContentAlignment = HorizontalAlignment.Stretch, Width = listW };
            TableLayout RowTable(Control name, Control count) => new()
            {
                Spacing = new Size(CountRightInset, 0), Width = listW,
                Rows = { new TableRow(new TableCell(name, true), count) }
            };

            // Previews the counts after applying the current ticks. Definitions lose every stored
            // exclusion not listed here plus every ticked row, so 500 definitions with 2 hidden
            // exclusions and 3 ticks show 495. Instances lose only the ticked rows' counts, so
            // 10,000 minus 150, 200 and 120 shows 9,530. Both figures are clamped at zero.
            void UpdatePreview()
            {
                var shown = heavyBoxes.Select(b => b.Id).ToHashSet();
                int kept = excluded.Count(id => !shown.Contains(id));
                var ticked = heavyBoxes.Where(b => b.Box.Checked == true).ToList();
                defValue.Text = Math.Max(0, defCount - kept - ticked.Count).ToString("N0");
                instValue.Text = Math.Max(0, instCount - ticked.Sum(b => heavyInstances[b.Id])).ToString("N0");
            }

            // Pushes the select-all state to every row while bulk is set, so the row handlers
            // return early, then refreshes the preview once.
            void SelectAll_CheckedChanged(object? s, EventArgs e)
            {
                if (bulk) return;
                bulk = true;
                foreach (var b in heavyBoxes) b.Box.Checked = selectAll!.Checked;
                bulk = false;
                UpdatePreview();
            }

            // After refreshing the preview, this syncs select-all to "every row ticked". The bulk
            // flag stops that assignment from re-ticking or clearing all rows. With no rows,
            // select-all stays unticked.
            void Row_CheckedChanged(object? s, EventArgs e)
            {
                if (bulk) return;
                UpdatePreview();
                bulk = true;
                selectAll!.Checked = heavyBoxes.Count > 0 && heavyBoxes.All(x => x.Box.Checked == true);
                bulk = false;
            }

            // Header row with the select-all box, then a separator line.
            selectAll = new ZCheckBox { ToolTip = "Select all / none" };
            selectAll.CheckedChanged += SelectAll_CheckedChanged;
            rows.Items.Add(RowTable(
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center, Items = { selectAll, WithTip(ColumnHeader("Block Definition", TextAlignment.Left), heavyTip) } },
                RightAligned(WithTip(ColumnHeader("Instances", TextAlignment.Right, CountColW), heavyTip))));
            // One-pixel separator under the column headers.
            rows.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            if (heavy.Count == 0) rows.Items.Add(Hint("No block instances in this document."));
            foreach (var d in heavy)
            {
                // Rows start ticked for blocks already excluded; the tooltip carries the full name
                // because the text may be shortened.
                var check = new ZCheckBox
                {
                    Text = Shorten(d.Name),
                    Checked = excluded.Contains(d.Id),
                    ToolTip = d.Name,
                    Width = listW - CountColW - 8 - CountRightInset
                };
                heavyBoxes.Add((check, d.Id));
                check.CheckedChanged += Row_CheckedChanged;
                heavyInstances[d.Id] = d.Instances;
                rows.Items.Add(RowTable(check, RightAligned(new Label
                {
                    Text = d.Instances.ToString("N0"), Width = CountColW,
                    TextAlignment = TextAlignment.Right, TextColor = ZTokens.HintColor,
                    VerticalAlignment = VerticalAlignment.Center
                })));
            }
            // The first preview already reflects the stored exclusions.
            UpdatePreview();
            // Select-all is synced to the initial ticks without pushing back to the rows; bulk
            // stays set until the step builders are defined.
            bulk = true;
            selectAll.Checked = heavyBoxes.Count > 0 && heavyBoxes.All(x => x.Box.Checked == true);

            // Step builders run on every Show, so each visit gets fresh containers.
            Control UnusedStep() => new StackLayout
            {
                Orientation = Orientation.Vertical, Spacing = 8,
                Items =
                {
                    Hint("Definitions with no instance still cost scan time.")
                }
            };

            // The same rows instance is rewrapped on every visit, so ticks survive moving back and
            // forth between steps.
            Control ExcludeStep() => new StackLayout
            {
                Orientation = Orientation.Vertical, Spacing = 8,
                Items =
                {
                    Hint("Checked blocks are excluded from the Block Manager list."),
                    scrolls ? ScrollingList(rows) : rows
                }
            };

            bulk = false;
            var purgeBtn = ZDialog.Btn("Purge Unused");
            // Purge stays disabled when the scan found no unused definitions.
            purgeBtn.Enabled = unusedCount > 0;
            purgeBtn.ToolTip = "Delete every block definition that has no instance\nand is not nested in another block. Ctrl+Z undoes it.";

            (string Title, Func<Control> Build)[] steps =
            {
                ("Unused Definitions", UnusedStep),
                ("Exclude Blocks", ExcludeStep)
            };
            // Current step, shared by Show, MakeFooter, the footer buttons and the screenshot
            // loop.
            int index = 0;
            Label stepTitle = new Label { Font = SystemFonts.Bold(10), TextColor = ZTheme.TextOff };
            Panel content = new Panel();
            Button back = ZDialog.Btn("Back");
            Button next = ZDialog.Btn("Next");

            // Purge sits at the left edge on the first step only.
            Panel footerHost = new Panel();
            // The first step gets a two-group row with Purge on the left; the second has only Back
            // and Next.
            Control MakeFooter() => index == 0
                ? ZDialog.ButtonRow(new[] { purgeBtn }, new[] { back, next })
                : ZDialog.ButtonRow(new[] { back, next });

            // Purges after a confirmation whose default answer is No. The document is rescanned
            // instead of reusing the opening counts, so the definition count drops by the number
            // actually found now. The undo record is closed in finally, so it closes even if Purge
            // throws.
            void Purge_Click(object? sender, EventArgs e)
            {
                if (unusedCount <= 0) return;
                if (!skipConfirm
                    && MessageBox.Show(dialog!, $"Delete {unusedCount:N0} unused block definition(s) from the document?\nCtrl+Z undoes it.",
                           "Block Manager", MessageBoxButtons.YesNo,
                           MessageBoxType.Warning, MessageBoxDefaultButton.No)
                       != DialogResult.Yes)
                    return;
                // Remove the unused definitions in one undo record, so one Ctrl+Z restores them.
                var res = ZBlockEngine.Scan(doc);
                var unused = ZBlockEngine.FindUnused(res);
                uint undo = doc.BeginUndoRecord("zBlockManager: Purge Unused");
                try { ZBlockEngine.Purge(doc, res, unused); }
                finally { doc.EndUndoRecord(undo); }
                doc.Views.Redraw();
                RhinoApp.WriteLine($"zBlockManager: purged {unused.Count} unused block(s).");
                // The header is updated in place, and the button is disabled so the purge cannot
                // run twice.
                defCount -= unused.Count;
                unusedCount = 0;
                purged = true;
                applied = true;
                defValue.Text = defCount.ToString("N0");
                unusedValue.Text = "0";
                purgeBtn.Enabled = false;
            }
            purgeBtn.Click += Purge_Click;

            // Always returns true, so Next never stays on a step. Leaving either step marks the
            // run as applied, but only leaving the Exclude step writes exclusions.
            bool OnLeave(int i)
            {
                if (i == 1)
                {
                    // Keep excluded blocks that are not shown here.
                    var shown = heavyBoxes.Select(b => b.Id).ToHashSet();
                    // Stored exclusions for blocks that are not listed, such as those under the
                    // threshold, are kept rather than dropped.
                    var kept = excluded.Where(id => !shown.Contains(id));
                    var ticked = heavyBoxes.Where(b => b.Box.Checked == true).Select(b => b.Id);
                    ZBlockEngine.SetExcludedBlocks(doc, kept.Concat(ticked));
                }
                applied = true;
                return true;
            }

            // Clamps the requested index into the steps, then rebuilds the title, content and
            // footer. The footer host is emptied before the new row is made, so the shared buttons
            // are released from the old row first.
            void Show(int i)
            {
                index = Math.Max(0, Math.Min(i, steps.Length - 1));
                stepTitle.Text = $"Step {index + 1} of {steps.Length}: {steps[index].Title}";
                content.Content = steps[index].Build();
                back.Enabled = index > 0;
                next.Text = index == steps.Length - 1 ? "Finish" : "Next";
                footerHost.Content = null;
                footerHost.Content = MakeFooter();
                purgeBtn.Width = 100;
                // Refit the WPF window to its new content.
                ZTheme.Apply(dialog!);
                if (dialog!.ControlObject is System.Windows.Window w)
                {
                    // Switching SizeToContent to Manual and back makes WPF measure the window
                    // again for the new step's content.
                    w.SizeToContent = System.Windows.SizeToContent.Manual;
                    w.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
                    w.UpdateLayout();
                }
            }

            void Back_Click(object? sender, EventArgs e) => Show(index - 1);
            // Saves the current step, then either advances or, on the last step, finishes.
            void Next_Click(object? sender, EventArgs e)
            {
                if (!OnLeave(index)) return;
                if (index < steps.Length - 1) { Show(index + 1); return; }
                // Finish. Warn only when nothing narrows the scan on a heavy file.
                bool narrowOn = purged || heavyBoxes.Any(d => d.Box.Checked == true);
                if (heavyModel && !narrowOn
                    && MessageBox.Show(dialog!,
                           "Nothing narrows the scan. Block Manager will scan every definition and may be slow. Finish anyway?",
                           "Block Manager", MessageBoxButtons.YesNo, MessageBoxType.Warning,
                           MessageBoxDefaultButton.No) != DialogResult.Yes)
                    return;
                // Reset the scan scope to All.
                ZBlockEngine.SetScanScope(doc, ZBlockEngine.ScanScope.All);
                dialog!.Close(1);
            }

            // Only the content row scales in height, so the header, step title and footer keep
            // their natural sizes.
            Panel body = new Panel
            {
                Width = ContentW,
                Content = new TableLayout
                {
                    Spacing = new Size(0, 12),
                    Rows =
                    {
                        new TableRow(stepper), new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor }, stepTitle,
                        new TableRow(content) { ScaleHeight = true },
                        footerHost
                    }
                }
            };
            dialog.Content = body;
            // Builds the first step before the dialog is shown, so the window has content to size
            // to.
            Show(0);

            // Enter activates Next, or Finish on the last step.
            dialog.DefaultButton = next;
            back.Click += Back_Click;
            next.Click += Next_Click;
            ZTheme.Apply(dialog);

            // Reapply the theme and layout once the window is shown.
            dialog.Shown += (_, _) =>
            {
                ZTheme.Apply(dialog);
                Show(index);
            };
            // Test hook: dump each step to PNG after the window is shown.
            string? shotDir = ZTestHooks.Get("BRABEVIK_BLOCKSHOT_DIR");
            if (!string.IsNullOrEmpty(shotDir))
            {
                dialog.Shown += (_, _) =>
                {
                    // Deferred with AsyncInvoke so the captures run after the Shown handlers have
                    // laid out the window.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        for (int n = 0; n < steps.Length; n++)
                        {
                            Show(n);
                            SaveWindowPng(dialog, Path.Combine(shotDir, $"block_setup_step{n + 1}.png"));
                            // On the Exclude step this captures three states: up to three rows
                            // ticked, all rows ticked through select-all, and none; the last also
                            // clears those first three.
                            if (n == 1 && skipConfirm)
                            {
                                foreach (var d in heavyBoxes.Take(3)) d.Box.Checked = true;
                                SaveWindowPng(dialog, Path.Combine(shotDir, "block_setup_step2_ticked.png"));
                                selectAll!.Checked = true;
                                SaveWindowPng(dialog, Path.Combine(shotDir, "block_setup_step2_all.png"));
                                selectAll.Checked = false;
                                SaveWindowPng(dialog, Path.Combine(shotDir, "block_setup_step2_none.png"));
                            }
                            // On the first step the purge runs without confirmation, and the
                            // result is captured before moving on.
                            if (n == 0 && skipConfirm)
                            {
                                Purge_Click(null, EventArgs.Empty);
                                SaveWindowPng(dialog, Path.Combine(shotDir, "block_setup_step1_after_purge.png"));
                            }
                        }
                        // Closing with 0 ends the modal without running Finish.
                        dialog.Close(0);
                    });
                };
            }

            // Blocks until the dialog closes by Finish, by the screenshot run, or by the user
            // dismissing it.
            dialog.ShowModal(owner);
            // The document is marked as guided however the dialog was closed.
            ZBlockEngine.SetGuided(doc, true);
            return applied;
        }

        /// <summary>
        /// Fixed-width panel with a right inset, so header and row counts end at the same x
        /// position.
        /// </summary>
        internal static Control RightAligned(Control inner)
        {
            var p = new Panel { Width = CountColW + CountRightInset, Padding = new Padding(0, 0, CountRightInset, 0) };
            p.Content = inner;
            return p;
        }
    }
}
