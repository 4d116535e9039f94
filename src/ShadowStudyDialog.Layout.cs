/*
 * Builds the Shadow dialog's layout and wires its control events. InitUI creates each labelled row
 * once and stores it in a field. It then groups the rows into Setup and Shadow in the left column
 * and Display and Export in the right, with the Analysis Objects table above both columns. Finally
 * it connects each control's change event to the heatmap conduit, the HUD toggles or
 * UpdatePreview. The Setup and Export group bodies are StackLayouts that are cleared and refilled
 * whenever Date Mode or Image Size changes, so only the rows that apply are shown. The refill
 * methods re-add the stored row fields, so those fields must be assigned before the first refill
 * near the end of InitUI.
 */
using System;
using Eto.Forms;
using Eto.Drawing;

namespace BrabeVik
{
    /// <summary>
    /// Parameter dialog for the Shadow tool — Eto.Forms (Rhino 8 native UI).
    /// </summary>
    public partial class ShadowStudyDialog : Form
    {
        private void InitUI()
        {
            // Each row is kept in a field rather than added directly, because
            // UpdateDateModeRowVisibility and RebuildExportItems re-add these same row instances
            // on every rebuild.
            _latRow = ZDialog.NumberFieldRow("Latitude", _latitude, "Observer latitude in degrees, -90 to 90.");
            _lonRow = ZDialog.NumberFieldRow("Longitude", _longitude, "Observer longitude in degrees, -180 to 180.");
            _btnPasteLatLon.ToolTip = "Paste \"lat, lon\" copied from Google Maps\n(or similar) into both fields at once.";
            // The paste button sits on its own row with an empty label, separate from the two
            // number fields it fills.
            _btnPasteLatLon.Click += (_, _) => PasteLatLon();
            _pasteLatLonRow = ZDialog.CustomRow("", _btnPasteLatLon);

            // The tooltip lists the modes in the order Single Day, Key Dates, Yearly, which is the
            // index order that IsSingleDay (0) and IsYearly (2) test.
            _dateModeRow = ZDialog.DropDownRow("Date Mode", _dateMode,
                "Single Day: one date, From-To Hour sweep.\nKey Dates: the 4 solstice/equinox dates of\nthe current year.\nYearly: every day of the current year, at a\nsingle fixed hour.");
            _dateMode.Width = 160;
            _dateRow = ZDialog.CustomRow("Date", _date, "Calendar date for the sun position.");
            _hourRangeRow = ZDialog.CustomRow("Range", _hourRange,
                "Start-end of the export time range (decimal\nhours, e.g. 8.5 = 8:30 AM); drag the\nleft/right edge to move From/To.");
            _freqRow = ZDialog.DropDownRow("Frequency", _frequency,
                "Step between exported frames within the\ntime range.");
            _frequency.Width = 160;
            _yearlyHourRow = ZDialog.NumberFieldRow("Hour", _yearlyHour,
                "Fixed hour captured once per day across the\nwhole year.");
            _minSunHoursRow =  ZDialog.CustomRow("Min Sun Hours", _minSunHours,
            "A sample point \"meets\" the threshold when\nits own sun-hours (within Hour Range) are\nat least this many hours. Shared by every\nboundary's Result column.");
            _previewRow = ZDialog.NumberFieldRow("Preview Hour", _previewHour,
                "Drag to scrub the viewport's live shadow\nanywhere within From-To Hour.");

            // The variable rows are added/removed by UpdateDateModeRowVisibility /
            // UpdateSizeRowVisibility via the two containers below.
            _rangeContent = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // The three trailing tooltip strings describe the Low, Medium and High segments, in
            // that order.
            var shadowSharpnessRow = ZDialog.SegmentRow("Sharpness", _shadowSharpness,
                "Shadow map resolution (matches Options >\nDisplay Modes > Shadow > Shadows > Video\nMemory Usage / Shadow Size).",
                "Low resolution — softer, more aliased\nshadow edges, cheapest to compute.",
                "Medium resolution — a balance of edge\nsharpness and cost.",
                "High resolution — sharpest shadow edges,\nmost Video Memory.");
            var shadowIntensityRow = ZDialog.NumberFieldRow("Intensity", _shadowIntensity,
                "Shadow darkness/opacity, 0-100% (matches\nOptions > Display Modes > Shadow > Shadows >\nShadow Intensity %).");
            var shadowColorRow = ZDialog.CustomRow("Color", _shadowColor,
                "Shadow color (matches Options > Display\nModes > Shadow > Shadows > Shadow Color).");
            _sizeRow = ZDialog.DropDownRow("Image Size", _size,
                "Exported image resolution.");
            _size.Width = 160;
            _customWRow = ZDialog.NumberFieldRow("Width", _customW, "Custom export width in pixels.");
            _customHRow = ZDialog.NumberFieldRow("Height", _customH, "Custom export height in pixels.");
            _gifDelayMs.ToolTip = "Milliseconds each frame is shown for in\nthe animated GIF Export PNG always writes\nalongside the PNG sequence.";
            _gifDelayRow = ZDialog.NumberFieldRow("GIF Delay (ms)", _gifDelayMs);
            _exportContent = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // Setup / Shadow / Display / Export groups, each ColW wide.
            _rangeContent.Width = ColW;
            // The group wraps _rangeContent itself, so the later clears and refills of that layout
            // appear inside the Setup box without it being rebuilt.
            var setupGroup = new GroupBox { Text = "SETUP", Content = _rangeContent };

            var avgPassRow = ZDialog.NumberFieldRow("Pass %", _avgShadowPassPct,
                "Boundary passes if its Meets Min Sun\nHours %% is at or above this (default\n80%%). Judges the Verdict Gauge only;\ndoes not affect the Compute itself.");
            var shadowContent = ZDialog.VStack(6, HorizontalAlignment.Center,
                shadowSharpnessRow,
                shadowIntensityRow,
                shadowColorRow,
                avgPassRow
            );
            shadowContent.Padding = new Padding(10);
            shadowContent.Width = ColW;
            var shadowGroup = new GroupBox { Text = "SHADOW", Content = shadowContent };

            _chkNorthArrow.ToolTip = "Show a north-pointing arrow anchored to\nthe viewport's corner.";
            _chkDateLabel.ToolTip = "Show the live HUD panel (top-right:\ndate/time, hour range, shadow coverage)\nin the viewport and baked into exported\nimages.";
            _chkGradient.ToolTip = "Show the gradient color-bar legend\n(bottom-left) in the viewport and baked\ninto exported images.";
            // Display — gradient bar, then the overlay checkboxes and the
            // Viewport checkboxes, each as a 2-column grid.
            var displayCheckboxes = new TableLayout
            {
                Spacing = new Size(4, 2),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Panel { Content = _chkShowGrid, Width = 133 }),
                        new TableCell(new Panel { Content = _chkBlurGradient, Width = 133 })
                    ),
                    new TableRow(
                        new TableCell(new Panel { Content = _chkHighlightPassing, Width = 133 }),
                        new TableCell(new Panel { Content = _chkShowMapResult, Width = 133 })
                    )
                }
            };
            var viewportCheckboxes = new TableLayout
            {
                Spacing = new Size(4, 2),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Panel { Content = _chkDateLabel, Width = 133 }),
                        new TableCell(new Panel { Content = _chkShowVerdictGauge, Width = 133 })
                    ),
                    new TableRow(
                        new TableCell(new Panel { Content = _chkNorthArrow, Width = 133 }),
                        new TableCell(new Panel { Content = _chkGradient, Width = 133 })
                    )
                }
            };

            // The callback runs whenever the gradient stops are edited. It redraws the viewport
            // heatmap with the new colours first, then refreshes the preview.
            _gradientBar = new GradientBar(_stops, () =>
            {
                _heatmapConduit.Refresh();
                UpdatePreview();
            })
            {
                Width = 231,
                ToolTip = "Double-click: add / remove stop\nRMB circle stop: change color\nRMB bar: presets"
            };
            var displayGradient = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items =
                {
                    _gradientBar,
                    GradientBar.MirrorButton(_gradientBar)
                }
            };

            // The Display group stacks the gradient bar with its mirror button, the four overlay
            // checkboxes, a Viewport sub-header with a top rule, and the four viewport checkboxes.
            var displayContent = ZDialog.VStack(6, HorizontalAlignment.Center,
                displayGradient,
                displayCheckboxes,
                ZDialog.SubHeaderRow("Viewport", 275, showTopRule: true),
                viewportCheckboxes
            );
            displayContent.Padding = new Padding(10);
            displayContent.Width = ColW;
            var displayGroup = new GroupBox { Text = "DISPLAY", Content = displayContent };
            _exportContent.Width = ColW;
            var exportGroup = new GroupBox { Text = "EXPORT", Content = _exportContent };

            // Single fixed width for both columns, so the two columns' dividers
            // line up exactly and the dialog stays a fixed width.
            var inputs = new DynamicLayout { Spacing = new Size(0, 8) };
            inputs.Add(setupGroup);
            inputs.Add(shadowGroup);
            // In an Eto DynamicLayout, a null entry adds an empty row that takes up the leftover
            // height, so the groups stay packed at the top of the column.
            inputs.Add(null);

            var outs = new DynamicLayout { Spacing = new Size(0, 8) };
            outs.Add(displayGroup);
            outs.Add(exportGroup);
            outs.Add(null);


            var inCol = new Panel { Content = inputs };
            inCol.Width = ColW;
            var outCol = new Panel { Content = outs };
            outCol.Width = ColW;

            // Two fixed-width columns with an 8px gap between them.
            var columns = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { inCol, outCol }
            };

            // Analysis table: header row, divider, global controls row and the
            // scrollable list of target rows.
            _targetList = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // The target rows are filled into _targetList before it is placed in the scrollable,
            // so the list already has its rows when the layout is measured below.
            RebuildTargetList();
            // The table width equals both columns plus the 8px gap used by the columns
            // StackLayout, so the table lines up with the columns. For example, a ColW of 300
            // gives 300 + 8 + 300 = 608.
            var verticalContentWidth = inCol.Width + 8 + outCol.Width;
            var centerColLayout = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(0, 6),
                Width = verticalContentWidth
            };
            centerColLayout.Add(BuildTargetColumnHeaderRow());
            var targetsLayout = new DynamicLayout { Spacing = new Size(0, 0) };
            targetsLayout.Add(HeaderDivider().Control);
            targetsLayout.Add(BuildGlobalControlsRow());
            _targetsScrollable =
                new Scrollable
                {
                    Border = BorderType.None,
                    ExpandContentWidth = true,
                    Height = TargetListMaxHeight,
                    Content = _targetList
                };
            // yscale lets the target list take any extra vertical space, up to the fixed
            // TargetListMaxHeight set on the scrollable.
            targetsLayout.Add(_targetsScrollable, yscale: true);
            // A mouse press on the scrollable clears any multi-selection. The list is rebuilt only
            // when something was actually selected, so a click with nothing selected does no work.
            _targetsScrollable.MouseDown += (_, _) => {
                if (_multiSel.Count > 0)
                {
                    _multiSel.Clear();
                    RebuildTargetList();
                }
            };
            centerColLayout.Add(targetsLayout, yscale: true);

            var analysisGroup = new GroupBox { Text = "ANALYSIS OBJECTS" };
            analysisGroup.Content = new Panel { Content = centerColLayout, Width = verticalContentWidth };

            var centerCol = new DynamicLayout { Spacing = new Size(0, 8) };
            // The analysis group is the only part of the center column that scales vertically. The
            // settings columns and button row below it keep their natural height.
            centerCol.Add(analysisGroup, yscale: true);
            centerCol.Add(columns);
            
            // Controls disabled while an export runs.
            _disableDuringExport = new Control[] {
                analysisGroup, setupGroup, shadowGroup, displayGroup, exportGroup,
                _btnBake, _btnExportPng, _btnExportExcel, _cancelBtn, _resetBtn,
            };

            // A change to the global density pushes the new value to every
            // target already in the list and invalidates it.
            _globalDensity.ValueChanged += (_, _) =>
            {
                // The new density is written to every target and each one is invalidated inside
                // the loop. The list rebuild and the preview refresh then run once after the loop,
                // not once per target.
                foreach (var target in _targets)
                {
                    target.GridDensity = _globalDensity.Value;
                    InvalidateTarget(target);
                }
                RebuildTargetList();
                UpdatePreview();
            };

            // Live viewport overlay wiring.
            _heatmapConduit.ShowGridDivisions = _chkShowGrid.Checked ?? false;
            _heatmapConduit.ShowMapResult = _chkShowMapResult.Checked ?? false;
            _heatmapConduit.BlurGradient = _chkBlurGradient.Checked ?? false;
            _heatmapConduit.HighlightPassing = _chkHighlightPassing.Checked ?? false;
            _heatmapConduit.MinSunHours = _minSunHours.Value;
            // The conduit is handed the same _stops field that the gradient bar was built with.
            _heatmapConduit.Stops = _stops;

            _chkShowGrid.CheckedChanged += (_, _) =>
            {
                _heatmapConduit.ShowGridDivisions = _chkShowGrid.Checked ?? false;
                _heatmapConduit.Refresh();
            };
            _chkShowMapResult.CheckedChanged += (_, _) =>
            {
                _heatmapConduit.ShowMapResult = _chkShowMapResult.Checked ?? false;
                _heatmapConduit.Refresh();
            };
            _chkBlurGradient.CheckedChanged += (_, _) =>
            {
                _heatmapConduit.BlurGradient = _chkBlurGradient.Checked ?? false;
                _heatmapConduit.Refresh();
            };
            _chkHighlightPassing.CheckedChanged += (_, _) =>
            {
                _heatmapConduit.HighlightPassing = _chkHighlightPassing.Checked ?? false;
                _heatmapConduit.Refresh();
            };
            // The conduit always receives the new threshold, but it is redrawn only when Highlight
            // Passing is checked.
            _minSunHours.ValueChanged += (_, _) =>
            {
                _heatmapConduit.MinSunHours = _minSunHours.Value;
                if (_chkHighlightPassing.Checked == true)
                    _heatmapConduit.Refresh();
            };

            _chkShowVerdictGauge.ToolTip = "Show a pass/fail gauge in the HUD for the\nselected boundary's Meets Min Sun Hours %\nagainst the Avg Shadow Pass %% target.";
            _chkShowVerdictGauge.CheckedChanged += (_, _) =>
            {
                // Comparing with "== true" maps both unchecked and the indeterminate null state to
                // a disabled gauge.
                _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
                UpdatePreview();
            };
            _avgShadowPassPct.ValueChanged += (_, _) => UpdatePreview();

            _btnExportPng.Click += OnExportPngClick;
            _btnExportExcel.Click += OnExportExcelClick;
            _btnBake.Click += (_, _) => Bake();
            _cancelBtn.Click += (_, _) => Close();
            // Reset reloads default settings. It then re-applies the HUD, verdict gauge and
            // gradient overlay states from whatever the checkboxes now hold, and refreshes the
            // preview once at the end.
            _resetBtn.Click += (_, _) =>
            {
                LoadSettings(defaultsOnly: true);
                SetHudEnabled(_chkDateLabel.Checked == true);
                _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
                SetGradientEnabled(_chkGradient.Checked == true);
                UpdatePreview();
            };

            // Reset goes in the left button group. The two exports, Bake and Cancel go in the
            // right group.
            centerCol.Add(ZDialog.ButtonRow(
                new Button[] { _resetBtn },
                new Button[] { _btnExportExcel, _btnExportPng, _btnBake, _cancelBtn }
            ));
            // This is the first fill of the two variable containers. It has to come after every
            // row field above is created and before the preferred size is measured, or the
            // measured height would leave those rows out.
            UpdateDateModeRowVisibility();
            UpdateSizeRowVisibility();

            Padding = new Padding(12);
            var mainLayout = new Panel { Content = centerCol };
            mainLayout.Width = verticalContentWidth;
            Content = mainLayout;

            // The form's padding is added to the content width. With 12px on each side, 608px of
            // content gives a client width of 632.
            var verticalClientWidth = verticalContentWidth + Padding.Left + Padding.Right;
            Resizable = true;
            AutoSize = false;
            // The height is measured from the finished layout. Using it for both ClientSize and
            // MinimumSize means the window opens at that size and cannot be made smaller.
            var preferredSize = centerCol.GetPreferredSize();
            var verticalClientHeight = (int)preferredSize.Height + Padding.Top + Padding.Bottom;
            ClientSize = new Size(verticalClientWidth, verticalClientHeight);
            MinimumSize = new Size(verticalClientWidth, verticalClientHeight);
            // ZTheme.LockHorizontalResize is applied only once the form has been shown, after the
            // sizes above have been set.
            Shown += (s, e) => ZTheme.LockHorizontalResize(this);
            _date.ValueChanged += (_, _) => UpdatePreview();
            // A range change does not refresh the preview directly. It goes through
            // ClampPreviewHour.
            _hourRange.RangeChanged += (_, _) => ClampPreviewHour();
            _previewHour.ValueChanged += (_, _) => UpdatePreview();
            // The _loadingSettings guard keeps values written by LoadSettings from being counted
            // as manual location edits. The preview refreshes in both cases.
            _latitude.ValueChanged += (_, _) => { if (!_loadingSettings) MarkLocationManuallyEdited(); UpdatePreview(); };
            _longitude.ValueChanged += (_, _) => { if (!_loadingSettings) MarkLocationManuallyEdited(); UpdatePreview(); };
            // Each of the three shadow settings enables the shadow display before refreshing the
            // preview.
            _shadowSharpness.SelectedIndexChanged += (_, _) =>
            {
                EnableShadowDisplay();
                UpdatePreview();
            };
            _shadowIntensity.ValueChanged += (_, _) =>
            {
                EnableShadowDisplay();
                UpdatePreview();
            };
            _shadowColor.ValueChanged += (_, _) =>
            {
                EnableShadowDisplay();
                UpdatePreview();
            };
            // Changing the size refills the Export rows so the Custom Width and Height rows appear
            // or disappear, refreshes the preview, then resizes the image preview view.
            _size.SelectedIndexChanged += (_, _) =>
            {
                UpdateSizeRowVisibility();
                UpdatePreview();
                ResizeImagePreviewView();
            };
            _customW.ValueChanged += (_, _) => { UpdatePreview(); ResizeImagePreviewView(); };
            _customH.ValueChanged += (_, _) => { UpdatePreview(); ResizeImagePreviewView(); };
            _chkNorthArrow.CheckedChanged += (_, _) => UpdatePreview();
            _chkDateLabel.CheckedChanged += (_, _) => { SetHudEnabled(_chkDateLabel.Checked == true); UpdatePreview(); };
            _chkGradient.CheckedChanged += (_, _) => { SetGradientEnabled(_chkGradient.Checked == true); UpdatePreview(); };

            // The Image Preview checkbox opens the preview view when checked. When unchecked, or
            // in the null state, it closes it.
            _chkImagePreview.CheckedChanged += (_, _) =>
            {
                if (_chkImagePreview.Checked == true) OpenImagePreviewView();
                else CloseImagePreviewView();
            };
            _dateMode.SelectedIndexChanged += (_, _) => { UpdateDateModeRowVisibility(); UpdatePreview(); };
            _yearlyHour.ValueChanged += (_, _) => UpdatePreview();
        }

        /// <summary>
        /// Custom is identified by position: it is the last entry of SizeItems.
        /// </summary>
        private bool IsCustomSize => _size.SelectedIndex == SizeItems.Length - 1;

        /// <summary>
        /// Showing or hiding the custom size rows is done by a full refill of the Export layout,
        /// not by toggling visibility.
        /// </summary>
        private void UpdateSizeRowVisibility() => RebuildExportItems();

        /// <summary>Rebuild <see cref="_exportContent"/> from scratch; the
        /// Custom Width/Height rows are only included when Custom size is
        /// selected.</summary>
        private void RebuildExportItems()
        {
            // Clearing first and re-adding in a fixed order keeps the rows in the same sequence
            // after every refill: Image Size, the optional Custom Width and Height, GIF Delay,
            // then Image Preview, each added with a spacing of 6.
            _exportContent.Items.Clear();
            ZDialog.AddSpaced(_exportContent, _sizeRow, 6);
            if (IsCustomSize)
            {
                ZDialog.AddSpaced(_exportContent, _customWRow, 6);
                ZDialog.AddSpaced(_exportContent, _customHRow, 6);
            }
            ZDialog.AddSpaced(_exportContent, _gifDelayRow, 6);
            ZDialog.AddSpaced(_exportContent, _chkImagePreview, 6);
        }

        /// <summary>
        /// Index 0 is Single Day and index 2 is Yearly. Index 1, Key Dates, sets neither flag.
        /// </summary>
        private bool IsSingleDay => _dateMode.SelectedIndex == 0;
        private bool IsYearly => _dateMode.SelectedIndex == 2;

        /// <summary>Rebuild <see cref="_rangeContent"/> from scratch — the
        /// Location rows, then the Time rows that apply to the selected
        /// Date Mode.</summary>
        private void UpdateDateModeRowVisibility()
        {
            // The layout is rebuilt completely on each call. Tracing the three modes: Single Day
            // adds Date, Range, Frequency, Min Sun Hours and Preview Hour. Key Dates adds the same
            // rows without Date. Yearly adds Hour and Min Sun Hours only.
            _rangeContent.Items.Clear();
            ZDialog.AddSpaced(_rangeContent, ZDialog.SubHeaderRow("Location", 275), 6);
            ZDialog.AddSpaced(_rangeContent, _latRow, 6);
            ZDialog.AddSpaced(_rangeContent, _lonRow, 6);
            ZDialog.AddSpaced(_rangeContent, _pasteLatLonRow, 6);
            ZDialog.AddSpaced(_rangeContent, ZDialog.SubHeaderRow("Time", 275, showTopRule: true), 6);
            ZDialog.AddSpaced(_rangeContent, _dateModeRow, 6);
            if (IsSingleDay) ZDialog.AddSpaced(_rangeContent, _dateRow, 6);
            // Single Day / Key Dates sweep a From-to range; Key Dates just
            // restricts which dates, same sweep. Yearly measures one fixed hour
            // every day, so the Hour Range / Frequency rows don't apply to it.
            if (!IsYearly) ZDialog.AddSpaced(_rangeContent, _hourRangeRow, 6);
            if (!IsYearly) ZDialog.AddSpaced(_rangeContent, _freqRow, 6);
            if (IsYearly) ZDialog.AddSpaced(_rangeContent, _yearlyHourRow, 6);
            ZDialog.AddSpaced(_rangeContent, _minSunHoursRow, 6);
            // Preview Hour scrubs within the hour range, so it is left out in Yearly mode together
            // with the range row.
            if (!IsYearly) ZDialog.AddSpaced(_rangeContent, _previewRow, 6);
        }

        /// <summary>(width, height) of the currently selected export size. Custom
        /// is always the last entry of <see cref="SizeItems"/> and reads the
        /// fields instead of a fixed entry.</summary>
        private (int w, int h) SelectedExportSize()
        {
            // The custom width and height fields are cast to int.
            if (IsCustomSize)
                return ((int)_customW.Value, (int)_customH.Value);
            // Math.Max turns a SelectedIndex of -1, meaning nothing is selected, into the first
            // entry. The first tuple element is discarded, and only the width and height are
            // returned.
            var (_, w, h) = SizeItems[Math.Max(0, _size.SelectedIndex)];
            return (w, h);
        }
    }
}
