using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>
    /// Backoffice theme editor. Two segmented controls at the top drive the applied mode and
    /// which palette is edited. EDITING chooses Light/Dark explicitly, so the user can author BOTH
    /// palettes from one place regardless of which mode is actively applied — clicking a
    /// swatch edits the EDITING palette. COLORS lists the Ink accent and its derived rows first,
    /// then the remaining tokens under sub-section headers. Right-clicking a swatch restores
    /// that token to its baked value; Reset restores the whole edited palette.
    /// </summary>
    internal class ZThemeSettingsDialog : Form
    {
        /// <summary>
        /// Shared by the singleton registry and ZWindowMemory, so only one instance is open and its
        /// bounds are remembered.
        /// </summary>
        const string SingletonKey = "zThemeSettings";
        const int SwatchW = 40;
        const int SwatchH = 18;
        const int GroupContentW = 320;

        readonly ZSegment _modeSeg;      // Auto / Light / Dark — what actually renders.
        readonly ZSegment _editingSeg;   // Light / Dark — which palette swatches edit.
        readonly Dictionary<string, Panel> _swatches;
        readonly Dictionary<string, Label> _hexLabels;
        readonly Panel _hoverBgSwatch;
        readonly Panel _activeBgSwatch;

        // Snapshot + mode at open time so Cancel can fully revert: palette colors (token
        // storage is written live on every swatch pick) AND the theme mode the user may
        // have flipped via the Auto/Light/Dark segment inside the dialog.
        readonly Dictionary<string, string> _openSnapshot;
        /// <summary>
        /// Stored so Cancel can revert mode changes as well as colors.
        /// </summary>
        readonly ZTheme.Mode _openMode;

        // Fixed-width dialog, vertically resizable, with a lower bound so the UI can't be
        // dragged so small that the title header is clipped off the top.
        const int DialogWidth = 380;
        const int InitialHeight = 900;
        const int MinHeight = 600;

        public ZThemeSettingsDialog()
        {
            _modeSeg = new ZSegment(new[] { "Auto", "Light", "Dark" }) { Width = 240 };
            _editingSeg = new ZSegment(new[] { "Light", "Dark" }) { Width = 240 };
            _swatches = new Dictionary<string, Panel>();
            _hexLabels = new Dictionary<string, Label>();
            _hoverBgSwatch = new Panel { Width = SwatchW, Height = SwatchH };
            _activeBgSwatch = new Panel { Width = SwatchW, Height = SwatchH };

            Title = "Theme Settings";
            Padding = new Padding(12);
            Resizable = true;
            AutoSize = false;
            ClientSize = new Size(DialogWidth, InitialHeight);
            MinimumSize = new Size(DialogWidth, MinHeight);

            // Window is created inside ShowCentered() — re-assert the horizontal lock once the
            // native frame exists so it actually takes effect.
            Shown += (s, e) => ZTheme.LockHorizontalResize(this);

            // Snapshot the palette + mode BEFORE showing so Cancel can revert anything the
            // user touched. Auto-save without a snapshot can't be undone.
            _openSnapshot = ZThemePalette.Snapshot();
            _openMode = ZTheme.CurrentMode;

            // Mode segment starts on the current mode, editing segment on the active palette.
            _modeSeg.SelectedIndex = (int)ZTheme.CurrentMode;
            // The editing segment starts on whichever palette is currently rendering.
            _editingSeg.SelectedIndex = ZTheme.IsDark ? 1 : 0;

            var editGroup = new GroupBox
            {
                Text = "EDITING",
                Content = new Panel
                {
                    Width = 260,
                    Padding = new Padding(10),
                    Content = _editingSeg,
                },
            };
            var colorsGroup = new GroupBox();

            var column = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    ZDialog.SubHeaderRow("Accent", GroupContentW, null, false),
                },
            };
            var accentRows = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    BuildRow("Ink", "Ink (accent)"),
                },
            };
            // These rows are registered in _swatches so RefreshOne recolors them. Being derived,
            // they get no click or reset handler.
            foreach (var (token, label) in AccentDerived) accentRows.Items.Add(BuildRow(token, label, derived: true));
            // Hover / Active Bg swatches have no editable token — they are computed from the
            // Ink accent at fixed opacities and simply track whatever Ink is.
            accentRows.Items.Add(BuildDerivedRow("Hover Bg (from Ink)", _hoverBgSwatch));
            accentRows.Items.Add(BuildDerivedRow("Active Bg (from Ink)", _activeBgSwatch));
            column.Items.Add(accentRows);

            AddSection(column, "Text",         TextTokens);
            AddSection(column, "Surface",      SurfaceTokens);
            AddSection(column, "Table / List", TableTokens);
            AddSection(column, "Status",       StatusTokens);

            var scroll = new Scrollable
            {
                Content = column,
                Border = BorderType.None,
            };

            var layout = new DynamicLayout { Padding = new Padding(10) };
            layout.Add(scroll, yscale: true);
            colorsGroup.Text = "COLORS";
            colorsGroup.Content = new Panel
            {
                Width = 340,
                Content = layout,
            };

            var resetBtn = ZDialog.Btn("Reset");
            var okBtn = ZDialog.Btn("OK");
            var cancelBtn = ZDialog.Btn("Cancel");
            resetBtn.Click += (s, e) =>
            {
                // Only the palette chosen under EDITING is reset; the other mode is untouched.
                bool dark = _editingSeg.SelectedIndex == 1;
                ZThemePalette.ResetToDefaults(dark);
                RefreshRows();
            };
            // Edits are already persisted as they happen, so OK only closes.
            okBtn.Click += (s, e) => Close();
            cancelBtn.Click += (s, e) =>
            {
                // Restore writes the open-time values back to settings, undoing persisted picks
                // and resets made while the dialog was open.
                ZThemePalette.Restore(_openSnapshot);
                ZTheme.CurrentMode = _openMode; // revert Auto/Light/Dark flips made in-dialog
                Close();
            };

            // Reset in the leading group, OK / Cancel in the trailing group.
            var btnRow = ZDialog.ButtonRow(new[] { resetBtn }, new[] { okBtn, cancelBtn });

            // Only the COLORS group scales vertically, so it scrolls internally instead of
            // stretching past the bottom edge.
            var content = new DynamicLayout { Spacing = new Size(0, 8) };
            content.Add(_modeSeg);
            content.Add(editGroup);
            content.Add(colorsGroup, yscale: true);
            content.Add(btnRow);
            Content = content;

            _modeSeg.SelectedIndexChanged += (s, e) =>
            {
                ZTheme.CurrentMode = (ZTheme.Mode)_modeSeg.SelectedIndex;
                ZTheme.InvalidateCache();
                // Apply BEFORE RefreshRows: refresh captures a snapshot and queues async
                // property sets, which lag one tick behind a same-tick Apply reset and
                // would overwrite the fresh theme colors.
                ZTheme.Apply(this);
                RefreshRows();
            };
            _editingSeg.SelectedIndexChanged += (s, e) => RefreshRows();

            // Same order as the mode handler: rows are filled first, then Apply themes the whole
            // form.
            RefreshRows();
            ZTheme.Apply(this);

            Shown += (s, e) => ZTheme.Apply(this);
        }

        static readonly (string token, string label)[] AccentDerived = new[]
        {
            ("Hover",        "Hover Fill"),
            ("HoverBorder",  "Hover Border"),
            ("Sel",          "Text Selection"),
            ("RowSelBg",     "Row Selection Bg"),
        };

        static readonly (string token, string label)[] TextTokens = new[]
        {
            ("Text",            "Text"),
            ("RowNameColor",    "Row Name Text"),
            ("TextDisabled",    "Disabled Text"),
            ("TextOn",          "Text On Ink Fill"),
        };

        static readonly (string token, string label)[] SurfaceTokens = new[]
        {
            ("Bg",          "Background"),
            ("PageBg",      "Page Background"),
            ("Border",      "Border"),
            ("TrackBg",     "Control Track Bg"),
        };

        static readonly (string token, string label)[] TableTokens = new[]
        {
            ("GroupLine", "Group Line"),
            ("TableLine", "Table Line"),
            ("ScrollThumb", "Scrollbar Thumb"),
            ("ScrollTrack", "Scrollbar Track"),
        };

        static readonly (string token, string label)[] StatusTokens = new[]
        {
            ("StatusGood", "Status Good"),
            ("StatusFail", "Status Fail"),
        };

        /// <summary>
        /// Adds a sub-section heading, built by the shared ZDialog factory, followed by
        /// one swatch row per token.
        /// </summary>
        void AddSection(StackLayout parent, string title, (string token, string label)[] rows)
        {
            parent.Items.Add(ZDialog.SubHeaderRow(title, GroupContentW, null, true));
            var content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            foreach (var (token, label) in rows) content.Items.Add(BuildRow(token, label));
            parent.Items.Add(content);
        }

        /// <summary>
        /// A swatch row for a derived/non-editable value. Renders a blank hex label (keeps
        /// column alignment with the editable rows) so the user sees the row exists but
        /// recognizes it as derived — the value tracks the Ink accent automatically.
        /// </summary>
        Control BuildDerivedRow(string label, Panel swatch)
        {
            // Width 80 matches the hex label in BuildRow so the columns line up.
            var hexLabel = new Label { Text = "", Width = 80, VerticalAlignment = VerticalAlignment.Center, TextColor = ZTokens.HintColor };
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(new Label { Text = label, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center }, expand: true),
                    swatch,
                    hexLabel,
                },
            };
        }

        Control BuildRow(string token, string label, bool derived = false)
        {
            var swatch = new Panel
            {
                Width = SwatchW,
                Height = SwatchH,
            };
            var hex = new Label
            {
                Text = "#000000",
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var name = new Label
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Keyed by token. Building a row for the same token twice would orphan the first
            // swatch, which then never refreshes.
            _swatches[token] = swatch;
            _hexLabels[token] = hex;

            if (derived)
            {
                name.Text = label + " (from Ink)";
                name.TextColor = ZTokens.HintColor;
                hex.TextColor = ZTokens.HintColor;
            }
            else
            {
                swatch.Cursor = Cursors.Pointer;
                swatch.ToolTip = "Click to change, right-click to reset";
                swatch.MouseDown += (s, e) =>
                {
                    // Alternate is the right mouse button. Any other button opens the color
                    // picker.
                    if (e.Buttons == MouseButtons.Alternate)
                    {
                        e.Handled = true;
                        // One-item themed popup styled identical to the page's right-click
                        // reset menu (project rule: never the platform's default menu).
                        new ZTextMenuPopup(
                            new List<(string, Action, Action<Graphics, RectangleF, Color>)>
                            {
                                ("Reset to Default", () =>
                                {
                                    // Deferred to the UI queue so the reset runs after the menu
                                    // callback returns.
                                    Application.Instance.AsyncInvoke(() =>
                                    {
                                        // The editing mode is read when the reset runs, not when
                                        // the menu was opened.
                                        ZThemePalette.ResetOne(token, _editingSeg.SelectedIndex == 1);
                                        RefreshRows();
                                    });
                                }, null)
                            },
                            Mouse.Position).Show();
                    }
                    else
                    {
                        PickColor(token);
                    }
                };
            }

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(name, expand: true),
                    swatch,
                    hex,
                },
            };
        }

        void PickColor(string token)
        {
            bool dark = _editingSeg.SelectedIndex == 1;
            var current = Color.Parse(ZThemePalette.Get(token, dark));
            var dlg = new ColorDialog { Color = current };
            // A cancelled picker leaves the palette and storage unchanged.
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            var c = dlg.Color;
            // Eto components are 0..1 floats. Scaling by 255 and truncating gives the #AARRGGBB
            // form the palette uses, e.g. 0.5 becomes 127 (7F).
            var hex = $"#{(int)(c.A * 255):X2}{(int)(c.R * 255):X2}{(int)(c.G * 255):X2}{(int)(c.B * 255):X2}";
            // Set() persists via ZSessionSettings and signals ZTheme cache invalidation.
            ZThemePalette.Set(token, dark, hex);
            RefreshRows();
        }

        void RefreshRows()
        {
            bool dark = _editingSeg.SelectedIndex == 1;
            foreach (var token in ZThemePalette.TokenNames) RefreshOne(token, dark);
            // Accent-level derived swatches (Hover, HoverBorder, Sel, RowSelBg) track whatever the
            // EDITING Ink resolves to — recolor them here so the rows reflect a fresh Ink
            // pick immediately without the user reopening the dialog.
            foreach (var (tok, _) in AccentDerived) RefreshOne(tok, dark);
            // Hover / Active Bg overlays — Ink at alpha 55, and 130 (dark) / 90 (light).
            var inkC = Color.Parse(ZThemePalette.Get("Ink", dark));
            // Eto's FromArgb takes alpha last, so 55/255 is about 22% opacity.
            _hoverBgSwatch.BackgroundColor = Color.FromArgb(inkC.Rb, inkC.Gb, inkC.Bb, 55);
            _activeBgSwatch.BackgroundColor = Color.FromArgb(inkC.Rb, inkC.Gb, inkC.Bb, dark ? 130 : 90);
        }

        void RefreshOne(string token, bool dark)
        {
            if (!_swatches.TryGetValue(token, out var s)) return;
            string hex = ZThemePalette.Get(token, dark);
            s.BackgroundColor = Color.Parse(hex);
            // Expects the 9-character #AARRGGBB form, e.g. #FF810100 shows as #810100.
            _hexLabels[token].Text = "#" + hex.Substring(3); // strip the leading "#" and alpha byte
        }

        public bool ShowCentered()
        {
            // The duplicate instance is disposed unshown, and its open-time snapshot is discarded.
            if (ZDialog.BringToFrontIfOpen(SingletonKey)) { Dispose(); return false; }
            // Owned by the Rhino main window.
            Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(this, SingletonKey);
            ZDialog.RegisterSingleton(SingletonKey, this);
            Show();
            return true;
        }
    }
}
