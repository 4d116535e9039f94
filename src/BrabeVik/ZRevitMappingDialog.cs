/*
 * Builds a non-modal Eto window for editing the Revit category, family and type that ZRevitMapping
 * stores for each bake-capable command, with an extra glass sub-row for commands listed in
 * HasGlassRow. Every control writes through to ZRevitMapping as soon as it changes, so OK only
 * closes the window. Cancel replays a snapshot that was taken when the dialog was constructed,
 * which undoes those writes. Glass sub-rows show the main row's family and type read-only and are
 * refreshed by the main row's save, reset and import paths. ShowCentered allows only one open
 * instance per KeyPrefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    internal class ZRevitMappingDialog : Form
    {
        /// <summary>
        /// Shared key for the singleton registry and window memory in ShowCentered; a second dialog
        /// opened under the same key is disposed instead of shown.
        /// </summary>
        private const string KeyPrefix = "zRevitMapping";

        private const int LabelW = 130;
        /// <summary>
        /// Used by every header label, dropdown and text box so the header columns line up with the
        /// row fields.
        /// </summary>
        private const int FieldW = 140;
        /// <summary>
        /// The scrollable is DialogWidth - 24 = 696 wide, which leaves room for the 12-pixel
        /// padding on each side.
        /// </summary>
        private const int DialogWidth = 720;

        // Editable controls per row, keyed by command, so Import... can refresh
        // the dialog instead of needing a close+reopen
        private readonly Dictionary<string, (DropDown cat, TextBox fam, TextBox typ)> _rowControls = new();

        // Glass sub-rows have read-only fam/typ that mirror the main row
        // (ZRevitMapping.GetMapping/SetMapping already collapse glass to the base
        // command's family/type)
        private readonly Dictionary<string, (TextBox fam, TextBox typ)> _glassFamilyTypeControls = new();

        // Mapping at open time, so Cancel can discard what the rows saved on change
        private readonly List<(string Command, string Cat, string Fam, string Typ)> _openRows = ZRevitMapping.CurrentRows();
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot and _openRows are
        /// taken before any row exists or any change handler can write.
        /// </summary>
        private readonly Dictionary<string, string> _openGlass = ZRevitMapping.HasGlassRow.ToDictionary(c => c, ZRevitMapping.GetGlassCategory);

        public ZRevitMappingDialog()
        {
            Title = "Revit Mapping";
            Padding = new Padding(12);
            ZDialog.MakeFixed(this);

            var headerRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    new StackLayoutItem(new Label { Text = "COMMAND", Font = ZDialog.SubHeaderFont, TextColor = ZDialog.SubHeaderTextColor, Width = LabelW }, false),
                    new StackLayoutItem(new Label { Text = "CATEGORY", Font = ZDialog.SubHeaderFont, TextColor = ZDialog.SubHeaderTextColor, Width = FieldW }, false),
                    new StackLayoutItem(new Label { Text = "FAMILY", Font = ZDialog.SubHeaderFont, TextColor = ZDialog.SubHeaderTextColor, Width = FieldW }, false),
                    new StackLayoutItem(new Label { Text = "TYPE", Font = ZDialog.SubHeaderFont, TextColor = ZDialog.SubHeaderTextColor, Width = FieldW }, false),
                },
            };

            var rows = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            // Rows appear in BakeCapableCommands order, and each glass sub-row is added directly
            // beneath its main row.
            foreach (var (command, display) in ZRevitMapping.BakeCapableCommands)
            {
                rows.Items.Add(BuildRow(command, display));
                if (ZRevitMapping.HasGlassRow.Contains(command))
                {
                    // The glass row is built after its main row, so it registers in
                    // _glassFamilyTypeControls only after the main row's handlers exist; those
                    // handlers look it up when they fire, not when they are built.
                    rows.Items.Add(BuildGlassRow(command));
                }
            }

            // taller content scrolls instead of growing past the screen
            var scrollable = new Scrollable
            {
                Content = rows,
                Border = BorderType.None,
                Width = DialogWidth - 24,
                Height = 320,
            };

            var groupBox = new GroupBox
            {
                Text = "COMMAND -> REVIT CATEGORY / FAMILY / TYPE",
                Content = new StackLayout
                {
                    Padding = new Padding(10),
                    Spacing = 8,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        headerRow,
                        scrollable,
                    },
                },
            };

            var importButton = ZDialog.Btn("Import...");
            importButton.Click += (_, _) => ImportConfig();

            var okButton = ZDialog.Btn("OK");
            // Nothing to save here, because every edit has already been written to ZRevitMapping.
            okButton.Click += (_, _) => Close();

            var cancelButton = ZDialog.Btn("Cancel");
            cancelButton.Click += (_, _) =>
            {
                // Writes back every command and every glass category as they were at construction,
                // which discards edits, resets and imports made since.
                foreach (var (cmd, cat, fam, typ) in _openRows)
                    ZRevitMapping.SetMapping(cmd, cat, fam, typ);
                foreach (var (cmd, cat) in _openGlass)
                    ZRevitMapping.SetGlassCategory(cmd, cat);
                Close();
            };

            var bottomLayout = new DynamicLayout { Spacing = new Size(0, 8) };
            bottomLayout.Add(groupBox);
            bottomLayout.Add(ZDialog.ButtonRow(new[] { importButton }, new[] { okButton, cancelButton }));

            Content = bottomLayout;

            ZTheme.Apply(this);
            Shown += (_, _) => ZTheme.Apply(this);
        }

        /// <summary>
        /// Builds one editable row, records its controls in _rowControls for ImportConfig, and
        /// wires the write-through handlers.
        /// </summary>
        private Control BuildRow(string command, string display)
        {
            var label = new Label
            {
                Text = display,
                Width = LabelW,
                Wrap = WrapMode.None,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = command,
            };

            var categoryDrop = new DropDown
            {
                Width = FieldW,
                Height = 18,
                DataStore = ZRevitMapping.Categories,
            };

            var familyBox = new TextBox { Width = FieldW, Height = 18 };
            var typeBox = new TextBox { Width = FieldW, Height = 18 };

            // Initial values are set before the handlers are attached further down, so filling the
            // row does not call Save.
            var (category, family, type) = ZRevitMapping.GetMapping(command);
            categoryDrop.SelectedValue = category;
            familyBox.Text = family;
            typeBox.Text = type;

            _rowControls[command] = (categoryDrop, familyBox, typeBox);

            // keep the glass sub-row's read-only mirror in sync with this row
            void RefreshGlassFromControls()
            {
                // Commands without a glass sub-row have no entry here, so this is a no-op for
                // them.
                if (_glassFamilyTypeControls.TryGetValue(command, out var glassRow))
                {
                    glassRow.fam.Text = familyBox.Text;
                    glassRow.typ.Text = typeBox.Text;
                }
            }

            void Save()
            {
                // An empty selection is stored as an empty string rather than null.
                ZRevitMapping.SetMapping(command, categoryDrop.SelectedValue as string ?? "", familyBox.Text, typeBox.Text);
                RefreshGlassFromControls();
            }

            categoryDrop.SelectedValueChanged += (_, _) => Save();
            // Text boxes save when they lose focus, not on every keystroke, so an edit is written
            // when the user moves to another control or button.
            familyBox.LostFocus += (_, _) => Save();
            typeBox.LostFocus += (_, _) => Save();

            var resetButton = new ZButton
            {
                Text = "Reset",
                Width = 50,
                Height = 18,
                PillStyle = true,
            };
            resetButton.Click += (_, _) =>
            {
                // Reads back whatever ResetMapping left as the stored mapping instead of assuming
                // particular defaults.
                ZRevitMapping.ResetMapping(command);
                var (cat, fam, typ) = ZRevitMapping.GetMapping(command);
                // Family and type are set before the category because changing SelectedValue fires
                // Save, which reads these boxes. If the category were set first, Save would write
                // the old text back over the reset values.
                familyBox.Text = fam;
                typeBox.Text = typ;
                categoryDrop.SelectedValue = cat;
                // Called explicitly because Save only runs when the category value actually
                // changes.
                RefreshGlassFromControls();
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    label,
                    categoryDrop,
                    familyBox,
                    typeBox,
                    resetButton,
                },
            };
        }

        /// <summary>
        /// Glass sub-row: own editable category, read-only family/type mirroring
        /// the main row above (ZRevitMapping.GetMapping/SetMapping already
        /// collapse glass → base command for family/type).
        /// </summary>
        private Control BuildGlassRow(string command)
        {
            var label = new Label
            {
                Text = "  └ Glass",
                Width = LabelW,
                Wrap = WrapMode.None,
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = ZTokens.HintColor,
            };

            var categoryDrop = new DropDown
            {
                Width = FieldW,
                Height = 18,
                DataStore = ZRevitMapping.Categories,
                SelectedValue = ZRevitMapping.GetGlassCategory(command),
            };

            categoryDrop.SelectedValueChanged += (_, _) =>
                ZRevitMapping.SetGlassCategory(command, categoryDrop.SelectedValue as string ?? "");

            // Family and type are read from the base command's mapping; only the category belongs
            // to the glass row.
            var (_, family, type) = ZRevitMapping.GetMapping(command);

            var familyBox = new TextBox
            {
                Width = FieldW,
                Height = 18,
                Text = family,
                Enabled = false,
                ToolTip = "Shared with the main row above",
            };

            var typeBox = new TextBox
            {
                Width = FieldW,
                Height = 18,
                Text = type,
                Enabled = false,
                ToolTip = "Shared with the main row above",
            };

            // Registering these boxes lets the main row's Save, Reset and ImportConfig update the
            // mirror.
            _glassFamilyTypeControls[command] = (familyBox, typeBox);

            var resetButton = new ZButton
            {
                Text = "Reset",
                Width = 50,
                Height = 18,
                PillStyle = true,
            };
            resetButton.Click += (_, _) =>
            {
                // Only the glass category is reset here; the mirrored family and type are left
                // unchanged.
                ZRevitMapping.ResetGlassCategory(command);
                categoryDrop.SelectedValue = ZRevitMapping.GetGlassCategory(command);
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    label,
                    categoryDrop,
                    familyBox,
                    typeBox,
                    resetButton,
                },
            };
        }

        private void ImportConfig()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Import Revit Mapping",
            };

            // The first filter, covering both extensions, is the one offered first in the dialog.
            dialog.Filters.Add(new FileFilter("Excel / Text", "*.xlsx", "*.txt"));
            dialog.Filters.Add(new FileFilter("Excel Workbook", "*.xlsx"));
            dialog.Filters.Add(new FileFilter("Tab-Delimited Text", "*.txt"));

            if (dialog.ShowDialog(this) != DialogResult.Ok)
            {
                return;
            }

            List<(string, string, string, string)> rows;
            List<ZRevitMapping.ImportRow> applied;
            try
            {
                // The parser is chosen by a case-insensitive extension check, so "MAP.XLSX" uses
                // the Excel reader. Any other extension falls through to the tab-delimited reader.
                rows = dialog.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                    ? ZRevitMapping.ImportXlsx(dialog.FileName)
                    : ZRevitMapping.ImportTxt(dialog.FileName);
                // Parsing and applying share one try block, so any exception from either shows a
                // single error box and leaves the controls unrefreshed.
                applied = ZRevitMapping.ApplyImportRows(rows);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Import failed:\n" + ex.Message, "Import Revit Mapping", MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            // Distinct refreshes a command once even when the file lists it on several rows, and
            // values are read back from ZRevitMapping rather than taken from the raw rows.
            foreach (var command in applied
                .Where(r => r.Applied)
                .Select(r => r.Command)
                .Distinct())
            {
                // An applied command with no row in this dialog has nothing to refresh.
                if (!_rowControls.TryGetValue(command, out var ctrls))
                {
                    continue;
                }

                var (cat, fam, typ) = ZRevitMapping.GetMapping(command);
                // As in Reset, the text goes in before the category, because the category change
                // triggers Save, which reads these boxes.
                ctrls.fam.Text = fam;
                ctrls.typ.Text = typ;
                ctrls.cat.SelectedValue = cat;

                // Updated directly because Save, and with it the mirror refresh, only runs if the
                // category changed.
                if (_glassFamilyTypeControls.TryGetValue(command, out var glassRow))
                {
                    glassRow.fam.Text = fam;
                    glassRow.typ.Text = typ;
                }
            }

            // This counts rows while the unknown list is made distinct. For example, rows A, A, X,
            // X with only A known give "Imported 2 row(s)." and list X once.
            int appliedCount = applied.Count(r => r.Applied);
            var unknown = applied
                .Where(r => !r.Applied)
                .Select(r => r.Command)
                .Distinct()
                .ToList();

            var summary = $"Imported {appliedCount} row(s).";
            if (unknown.Count > 0)
            {
                summary += "\n\nUnrecognized command name(s), skipped:\n" + string.Join(", ", unknown);
            }

            MessageBox.Show(this, summary, "Import Revit Mapping",
                MessageBoxButtons.OK,
                unknown.Count > 0 ? MessageBoxType.Warning : MessageBoxType.Information);
        }

        /// <summary>
        /// Returns false and disposes this new instance if another dialog with the same key is
        /// already open, after bringing that one to the front. Otherwise it attaches the window to
        /// Rhino's main window, remembers its placement, registers it and shows it non-modally.
        /// </summary>
        public bool ShowCentered()
        {
            if (ZDialog.BringToFrontIfOpen(KeyPrefix))
            {
                Dispose();
                return false;
            }

            // Sets the owner before Show so the window opens already owned by Rhino's main window.
            Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, KeyPrefix);
            ZDialog.RegisterSingleton(KeyPrefix, this);
            Show();
            return true;
        }
    }
}
