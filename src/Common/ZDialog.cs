// ZDialog.cs
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace BrabeVik
{
    /// <summary>
    /// Shared dialog building blocks: standard buttons, labelled rows, example-text boxes,
    /// icon buttons, collapsible section captions and single-instance dialog tracking.
    /// </summary>
    public static class ZDialog
    {
        /// <summary>
        /// BtnW by BtnH is the pill button size. Btn creates buttons at this size, and both
        /// ButtonRow overloads force every button they receive to this size too, so any Width or
        /// Height the caller set beforehand is overwritten.
        /// </summary>
        public const int BtnW = 70;
        public const int BtnH = 20;
        /// <summary>
        /// Horizontal spacing between neighbouring buttons in both ButtonRow overloads. In the
        /// two-group overload it also sits on each side of the expanding spacer between the groups.
        /// </summary>
        public const int ButtonGap = 8;
        /// <summary>
        /// Shared pixel measures for callers' layouts. The row builders in this class pass their
        /// own literal 8px and 6px spacings rather than reading these constants.
        /// </summary>
        public const int BtnSpacing = 8;
        public const int PillGap = 2;
        public const int ColumnGroupGap = 8;
        public const int ActionColumnGap = 10;
        public const int InnerGroupPadding = 10;
        public const int GroupedToggleRowGap = 16;
        public const int CellLeftInset = 4;

        // Outer padding for dialogs — 12px on every side.
        public const int OuterPadding = 12;

        // Shared label/control column widths for dialog rows.
        public const int DefaultLabelW = 74;
        public const int DefaultCtrlW = 198;
        /// <summary>
        /// Label-column width used by NumberFieldRow, CheckboxFieldRow, DropDownRow, the standard
        /// SegmentRow and MultiSegmentRow overloads, CustomRow and MultiFieldRow. With the same 8px
        /// row spacing, their controls start at the same x when the rows are stacked in one dialog.
        /// </summary>
        public const int NumberFieldLabelW = 90;
        /// <summary>
        /// Fixed DropDown width applied by DropDownRow. Most other row builders let the control
        /// expand to fill the row instead of giving it a fixed width.
        /// </summary>
        public const int NumberFieldW = 150;

        /// <summary>
        /// Placeholder-vs-value bookkeeping for example text boxes.
        /// Empty boxes show an example; reads ignore that example text.
        /// </summary>
        private static readonly Dictionary<TextBox, string> ExampleDefaults = new Dictionary<TextBox, string>();
        /// <summary>
        /// Boxes whose Text currently holds the example rather than user input. ExampleValue tests
        /// membership here instead of comparing strings, so a user who types exactly the example
        /// text still gets that text back as a real value.
        /// </summary>
        private static readonly HashSet<TextBox> ShowingExample = new HashSet<TextBox>();

        /// <summary>
        /// Single-instance dialogs keyed by caller-chosen strings. RegisterSingleton adds entries,
        /// its Closed handler removes them, and BringToFrontIfOpen also drops entries whose form is
        /// disposed or hidden.
        /// </summary>
        private static readonly Dictionary<string, Form> OpenDialogs = new Dictionary<string, Form>();

        /// <summary>
        /// True for microinches, inches, feet, yards, miles and mils. Every other unit system,
        /// including all metric ones, gives false.
        /// </summary>
        public static bool IsImperial(global::Rhino.UnitSystem unit) =>
            unit == global::Rhino.UnitSystem.Microinches
            || unit == global::Rhino.UnitSystem.Inches || unit == global::Rhino.UnitSystem.Feet
            || unit == global::Rhino.UnitSystem.Yards || unit == global::Rhino.UnitSystem.Miles
            || unit == global::Rhino.UnitSystem.Mils;

        /// <summary>
        /// Yields 1 when the document's model units are imperial and 0 otherwise, for callers that
        /// use it as a two-way selection index.
        /// </summary>
        public static int DefaultUnitIndex(RhinoDoc doc)
        {
            return IsImperial(doc.ModelUnitSystem) ? 1 : 0;
        }

        /// <summary>
        /// Drag/slider default maximum = exactly 2x the inch default; in millimetres it is
        /// rounded UP to the next whole 50 mm.
        /// </summary>
        public static double VisualMaxFromInch(double inchDefault, bool mm)
        {
            // The doubling happens in inches first; only the millimetre branch converts and
            // rounds.
            double inches = inchDefault * 2.0;
            if (!mm) return inches;
            // Worked example: an inch default of 10 doubles to 20 in, which is 508 mm. 508 / 50 =
            // 10.16, the ceiling is 11, and the result is 550 mm. An exact multiple, such as 1000
            // mm, stays unchanged.
            return Math.Ceiling(inches * RhinoMath.UnitScale(UnitSystem.Inches, UnitSystem.Millimeters) / 50.0) * 50.0;
        }

        /// <summary>
        /// Plain unit conversion with no rounding: 2 in becomes 50.8 when mm is true, and is
        /// returned unchanged otherwise.
        /// </summary>
        public static double FromInch(double inchValue, bool mm) =>
            mm ? inchValue * RhinoMath.UnitScale(UnitSystem.Inches, UnitSystem.Millimeters) : inchValue;

        /// <summary>
        /// Turns off user resizing and lets the form size itself to its content. Clearing
        /// MinimumSize lets the autosized form shrink below any minimum set earlier.
        /// </summary>
        public static void MakeFixed(Form form)
        {
            form.Resizable = false;
            form.AutoSize = true;
            form.MinimumSize = Size.Empty;
        }

        /// <summary>Sizes a window's client area to its content's preferred size plus its padding.</summary>
        public static void SizeToContent(Window window)
        {
            // A window with no content keeps its current ClientSize.
            if (window.Content == null) return;
            // Preferred sizes are fractional, so they are rounded up before padding is added. For
            // example, a width of 200.3 with 12px padding on each side gives 201 + 24 = 225.
            var pref = window.Content.GetPreferredSize();
            window.ClientSize = new Size((int)Math.Ceiling(pref.Width) + window.Padding.Left + window.Padding.Right,
                (int)Math.Ceiling(pref.Height) + window.Padding.Top + window.Padding.Bottom);
        }

        /// <summary>
        /// Creates a ZButton that already has the standard size and pill style, so it looks the
        /// same whether or not it later passes through ButtonRow.
        /// </summary>
        public static Button Btn(string text) =>
            new ZButton { Text = text, Width = BtnW, Height = BtnH, PillStyle = true };

        /// <summary>Centers a control vertically in a row.</summary>
        public static Control CenterV(Control c) =>
            new StackLayout { Orientation = Orientation.Vertical, VerticalContentAlignment = VerticalAlignment.Center, Items = { c } };

        /// <summary>Tight vertical stack for compact modal dialogs — 8px steps.</summary>
        public static Control ModalLayout(params Control[] rows) =>
            VStack(8, HorizontalAlignment.Stretch, rows);

        /// <summary>
        /// Does nothing unless the test hook returns a non-empty directory. Otherwise, once the
        /// dialog is shown, it saves a PNG of the window named after the given name into that
        /// directory and then closes the dialog.
        /// </summary>
        public static void AttachTestShot(Dialog dialog, string name)
        {
            string dir = ZTestHooks.Get("BRABEVIK_DIALOG_SHOT_DIR");
            if (string.IsNullOrEmpty(dir)) return;
            // The capture is posted to the UI queue twice, nested, so it runs only after work that
            // was already queued when Shown fired and after anything that work queues in turn.
            dialog.Shown += (_, _) => Eto.Forms.Application.Instance.AsyncInvoke(() =>
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    ZBlockScanGuide.SaveWindowPng(dialog, Path.Combine(dir, name + ".png"));
                    dialog.Close();
                }));
        }

        /// <summary>
        /// Returns the text box contents on OK, including unchanged or empty text, and null on
        /// Cancel. No validation is done here, so callers must handle empty or unchanged names.
        /// </summary>
        public static string PromptRename(Window owner, string title, string current)
        {
            var dialog = new Dialog<string>
            {
                Title = title,
                Padding = new Padding(OuterPadding),
                Resizable = false
            };

            var box = new TextBox { Text = current, Width = 220, Height = 18 };
            var ok = Btn("OK");
            var cancel = Btn("Cancel");
            ok.Click += (_, _) => dialog.Close(box.Text);
            cancel.Click += (_, _) => dialog.Close(null);
            // DefaultButton and AbortButton let Enter confirm and Escape cancel through the same
            // click handlers as the buttons.
            dialog.DefaultButton = ok;
            dialog.AbortButton = cancel;

            dialog.Content = ModalLayout(box, ButtonRow(ok, cancel));
            // The theme is applied once before showing and again from Shown, after the window has
            // been realised.
            ZTheme.Apply(dialog);
            dialog.Shown += (_, _) => ZTheme.Apply(dialog);
            AttachTestShot(dialog, "rename");
            // Blocks until one of the click handlers calls Close. The result is the value passed
            // to Close.
            return dialog.ShowModal(owner);
        }

        /// <summary>Right-aligned row of pill buttons at the standard button size.</summary>
        public static Control ButtonRow(params Button[] buttons)
        {
            // Mutates the caller's buttons: every button gets the standard size, and only ZButton
            // instances also get pill styling.
            foreach (var b in buttons)
            {
                b.Width = BtnW;
                b.Height = BtnH;
                if (b is ZButton zb) zb.PillStyle = true;
            }

            // The leading expanding empty item takes up all the spare width, which pushes the
            // buttons against the right edge.
            var stack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = ButtonGap,
                Items = { new StackLayoutItem(null, true) }
            };
            foreach (var b in buttons) stack.Items.Add(b);

            // Wrapping the stack in a single-cell table with no spacing lets it take the full
            // width the row is given; the spacer needs that room to push the buttons right.
            var table = new TableLayout { Spacing = Size.Empty };
            table.Rows.Add(new TableRow(stack));
            return table;
        }

        /// <summary>Two button groups, each hugging an opposite edge of one row.</summary>
        public static Control ButtonRow(Button[] leftButtons, Button[] rightButtons)
        {
            // Both groups are resized and styled like the single-group overload. An empty left
            // array gives a right-aligned row, and an empty right array gives a left-aligned row.
            foreach (var b in leftButtons) { b.Width = BtnW; b.Height = BtnH; if (b is ZButton zb) zb.PillStyle = true; }
            foreach (var b in rightButtons) { b.Width = BtnW; b.Height = BtnH; if (b is ZButton zb) zb.PillStyle = true; }

            var stack = new StackLayout { Orientation = Orientation.Horizontal, Spacing = ButtonGap };
            foreach (var b in leftButtons) stack.Items.Add(b);
            // This expanding spacer separates the two groups, so the left group hugs the left edge
            // and the right group hugs the right edge.
            stack.Items.Add(new StackLayoutItem(null, true));
            foreach (var b in rightButtons) stack.Items.Add(b);

            var table = new TableLayout { Spacing = Size.Empty };
            table.Rows.Add(new TableRow(stack));
            return table;
        }

        /// <summary>Adds an item to a stack, preceded by a spacer panel of the given height when the stack is not empty.</summary>
        public static void AddSpaced(StackLayout stack, Control item, int gap = 6)
        {
            // Gaps go only between items, never before the first one. For example, three items
            // with gap 8 become five stack items: item, 8px panel, item, 8px panel, item.
            if (stack.Items.Count > 0)
                stack.Items.Add(new Panel { Height = gap });
            stack.Items.Add(item);
        }

        /// <summary>Vertical stack with a hard per-row gap.</summary>
        public static StackLayout VStack(int gap, HorizontalAlignment horizontalAlign, params Control[] items)
        {
            // Spacing stays 0 because the gaps come from AddSpaced's spacer panels. A non-zero
            // Spacing would also be added around each spacer, giving wider gaps than requested.
            var stack = new StackLayout { Spacing = 0, HorizontalContentAlignment = horizontalAlign };
            foreach (var item in items) AddSpaced(stack, item, gap);
            return stack;
        }

        /// <summary>Label plus number field in one row; <paramref name="tip"/> goes on both the label and the field.</summary>
        public static Control NumberFieldRow(string label, ZNumberField field, string tip = null)
        {
            // The field is told its label sits outside it and receives both the text and the Label
            // control; the row itself only arranges the label and the field.
            field.LabelOutside = true;
            field.Label = label;
            // Tooltips are written only when a tip is given, so a tooltip already on the field
            // survives a null tip.
            if (tip != null) field.ToolTip = tip;

            // The label takes the fixed label column, and the field expands to fill the rest of
            // the row.
            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) labelCtrl.ToolTip = tip;
            field.ExternalLabel = labelCtrl;

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    labelCtrl,
                    new StackLayoutItem(field, true),
                }
            };
        }

        /// <summary>Checkbox + field side by side in one row, the checkbox in the label column.</summary>
        public static Control CheckboxFieldRow(ZCheckBox checkbox, ZNumberField field, string tip = null)
        {
            // The checkbox sits in the label column, so the field lines up with fields in
            // NumberFieldRow rows.
            field.LabelOutside = true;
            if (tip != null) { checkbox.ToolTip = tip; field.ToolTip = tip; }

            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The fixed-width panel reserves the full label column even when the checkbox itself
            // is narrower.
            row.Items.Add(new Panel { Width = NumberFieldLabelW, Content = checkbox });
            row.Items.Add(new StackLayoutItem(field, true));
            return row;
        }

        /// <summary>Label + DropDown in a standard dialog row.</summary>
        public static Control DropDownRow(string label, DropDown dropDown, string tip = null)
        {
            // A null tip leaves any existing dropdown tooltip in place.
            if (tip != null) dropDown.ToolTip = tip;

            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) labelCtrl.ToolTip = tip;

            // Overwrites any size the caller set. The dropdown keeps this fixed width rather than
            // expanding like fields in other rows.
            dropDown.Width = NumberFieldW;
            dropDown.Height = 18;

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, dropDown }
            };
        }

        /// <summary>Label + ZSegment row in the dialog's label/control grid.</summary>
        public static Control SegmentRow(string label, ZSegment segment, string tip = null)
        {
            // The segment gets its tip through SetStaticTip rather than the ToolTip property.
            if (tip != null) segment.SetStaticTip(tip);

            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) labelCtrl.ToolTip = tip;

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, new StackLayoutItem(segment, true) }
            };
        }

        /// <summary>Label + ZSegment row with a caller-chosen label width.</summary>
        public static Control ShortSegmentRow(int shortLabelW, string label, ZSegment segment, string tip = null)
        {
            // Same layout as the standard SegmentRow, except the label width comes from the
            // caller.
            if (tip != null) segment.SetStaticTip(tip);

            var labelCtrl = new Label { Text = label, Width = shortLabelW, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) labelCtrl.ToolTip = tip;

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, new StackLayoutItem(segment, true) }
            };
        }

        /// <summary>Label + ZSegment row with per-option tooltips — labelTip rides on the label, optionTips[i] on the i-th option.</summary>
        public static Control ShortSegmentRow(int shortLabelW, string label, ZSegment segment, string labelTip, params string[] optionTips)
        {
            // Tips are positional: entry i goes to option i. Null or empty entries are skipped, so
            // passing "" leaves that option's tip untouched.
            for (int i = 0; i < optionTips.Length; i++)
                if (!string.IsNullOrEmpty(optionTips[i])) segment.SetOptionTip(i, optionTips[i]);

            // labelTip is assigned even when it is null, which clears any tooltip on the new
            // label.
            var labelCtrl = new Label { Text = label, Width = shortLabelW, VerticalAlignment = VerticalAlignment.Center, ToolTip = labelTip };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, new StackLayoutItem(segment, true) }
            };
        }

        /// <summary>Label + ZSegment row with per-option tooltips — labelTip rides on the label, optionTips[i] on the i-th option.</summary>
        public static Control SegmentRow(string label, ZSegment segment, string labelTip, params string[] optionTips)
        {
            // Same per-option tip handling as the ShortSegmentRow overload, with the standard
            // label column width.
            for (int i = 0; i < optionTips.Length; i++)
                if (!string.IsNullOrEmpty(optionTips[i])) segment.SetOptionTip(i, optionTips[i]);

            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Center, ToolTip = labelTip };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, new StackLayoutItem(segment, true) }
            };
        }

        /// <summary>Label + multi-select options row, top-aligned.</summary>
        public static Control MultiSegmentRow(string label, ZMultiSegment multi, string tip = null)
        {
            // The label and control are top-aligned rather than centred, so the label sits at the
            // top edge of the options control whatever its height. The control keeps its own
            // width.
            if (tip != null) multi.ToolTip = tip;

            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Top };
            if (tip != null) labelCtrl.ToolTip = tip;

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { labelCtrl, multi }
            };
        }

        /// <summary>Label + ZMultiSegment with per-option tips.</summary>
        public static Control MultiSegmentRow(string label, ZMultiSegment multi, string labelTip, params string[] optionTips)
        {
            // Per-option tips follow the same positional rule, with null or empty entries skipped.
            for (int i = 0; i < optionTips.Length; i++)
                if (!string.IsNullOrEmpty(optionTips[i])) multi.SetOptionTip(i, optionTips[i]);

            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Top, ToolTip = labelTip };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { labelCtrl, multi }
            };
        }

        /// <summary>Generic label + control row in the shared dialog grid.</summary>
        public static Control CustomRow(string label, Control control, string tip = null)
        {
            // The control is added as is and keeps its own width; only the label width is imposed.
            if (tip != null) control.ToolTip = tip;

            var labelCtrl = new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Center };
            if (tip != null) labelCtrl.ToolTip = tip;

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, control }
            };
        }

        /// <summary>Hint TextBox: shows the example in the hint colour, clears on focus, restores it while still empty.</summary>
        public static TextBox ExampleBox(string example, int width)
        {
            // A new box starts in the example state: it shows the example in the hint colour, its
            // default is recorded, and it is flagged as showing the example.
            var box = new TextBox { Text = example, TextColor = ZTokens.HintColor, Width = width, Height = 18 };
            ExampleDefaults[box] = example;
            ShowingExample.Add(box);
            // On focus, a box still showing its example is cleared and switched to the normal text
            // colour, so typing starts from empty.
            box.GotFocus += (_, _) =>
            {
                // HashSet.Remove returns false when the box is not in the set, so one call both
                // tests and clears the example flag.
                if (!ShowingExample.Remove(box))
                    return; // real typed text — never cleared
                box.Text = "";
                box.TextColor = ZTheme.TextOff;
            };
            box.LostFocus += (_, _) =>
            {
                // Only null or empty text re-arms the example, so text made only of spaces counts
                // as a typed value and ExampleValue returns it.
                if (!string.IsNullOrEmpty(box.Text))
                    return; // typed over the example — keep the user's value
                ShowingExample.Add(box);
                // Reads the current default rather than the one captured at creation, so a
                // SetExampleText call made while the box was being edited takes effect here.
                box.Text = ExampleDefaults[box];
                box.TextColor = ZTokens.HintColor;
            };
            return box;
        }

        /// <summary>Current typed value, or "" while the box shows its example.</summary>
        public static string ExampleValue(TextBox box) =>
            ShowingExample.Contains(box) ? "" : box.Text ?? "";

        /// <summary>Updates the example text; a box currently showing its example shows the new one.</summary>
        public static void SetExampleText(TextBox box, string example)
        {
            // Records the new default for any box. If the box is showing its example, the text
            // switches at once; if the user has typed a value, that value is kept.
            ExampleDefaults[box] = example;
            if (ShowingExample.Contains(box))
                box.Text = example;
        }

        /// <summary>Programmatic box write honouring the placeholder contract: set a value normally, blank it to re-arm the example.</summary>
        public static void SetExampleValue(TextBox box, string value)
        {
            // A null or empty value puts the box back into the example state. If no default was
            // ever recorded for the box, the text becomes "" but the box still counts as showing
            // its example.
            if (string.IsNullOrEmpty(value))
            {
                ShowingExample.Add(box);
                box.Text = ExampleDefaults.TryGetValue(box, out var example) ? example : "";
                box.TextColor = ZTokens.HintColor;
            }
            else
            {
                // A real value clears the example flag, so focusing the box later will not wipe
                // this text.
                ShowingExample.Remove(box);
                box.Text = value;
                box.TextColor = ZTheme.TextOff;
            }
        }

        // Two-tone icon button palette.
        public static Color IconBtnFill(bool hover, bool pressed)
        {
            // Pressed takes priority over hover. ZTheme.IsDark is read on every call, so a theme
            // change appears at the next repaint.
            if (pressed) return ZTheme.IsDark ? Color.FromArgb(90, 54, 51, 255) : Color.FromArgb(239, 203, 201, 255);
            if (hover) return ZTheme.IsDark ? Color.FromArgb(74, 44, 42, 255) : Color.FromArgb(247, 227, 226, 255);
            return ZTheme.IsDark ? Color.FromArgb(80, 80, 80, 255) : Color.FromArgb(245, 245, 245, 255);
        }
        public static Color IconBtnBorder(bool hover, bool pressed)
        {
            // Hover and pressed states share the ZHudPanel.Ink red, green and blue with full
            // opacity. The resting border uses the neutral theme grey.
            if (hover || pressed)
            {
                var ink = BrabeVik.ZHudPanel.Ink;
                return Color.FromArgb(ink.R, ink.G, ink.B, 255);
            }
            return ZTheme.IsDark ? Color.FromArgb(106, 106, 106, 255) : Color.FromArgb(192, 192, 192, 255);
        }
        /// <summary>Icon glyph colour for dialog-side icon buttons, light on the dark theme.</summary>
        public static Color IconBtnFg => ZTheme.IsDark ? Color.FromArgb(230, 230, 230, 255) : Color.FromArgb(27, 23, 23, 255);

        /// <summary>
        /// Seed reroll control — an 18px sparkle icon button using the two-tone
        /// `IconBtnFill`/`IconBtnBorder` palette above. Pure paint + events, no document work.
        /// </summary>
        public static Drawable RerollButton(Action onClick,
            string tooltip = "Randomize the seed and reroll the layout.")
            => IconButton(18, 18, ZIcons.DrawSparkle, onClick, tooltip);

        /// <summary>Square icon-only swap button in the same two-tone palette.</summary>
        public static Drawable SwapButton(int size, Action onClick, string tooltip = "Swap")
            => IconButton(size, size, ZIcons.DrawSwapArrows, onClick, tooltip);

        /// <summary>
        /// Each button holds its own hover and pressed flags in captured locals. Paint reads them
        /// through the palette helpers, and the mouse handlers change them and then invalidate.
        /// </summary>
        private static Drawable IconButton(
            int w, int h, Action<Graphics, RectangleF, Color> drawGlyph, Action onClick, string tooltip)
        {
            var b = new Drawable { Width = w, Height = h, ToolTip = tooltip };
            bool hover = false, pressed = false;
            b.Paint += (s, e) =>
            {
                var g = e.Graphics;
                // The half-pixel inset and the w - 1 by h - 1 size keep the 1px border inside the
                // control's bounds.
                var rect = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
                using var path = ZIcons.RoundedRectPath(rect, 1.0f);
                var fill = IconBtnFill(hover, pressed);
                var border = IconBtnBorder(hover, pressed);
                var fg = IconBtnFg;
                // When disabled, the fill, border and glyph keep their colour but drop to half
                // alpha (128).
                if (!b.Enabled)
                {
                    fill = Color.FromArgb(fill.Rb, fill.Gb, fill.Bb, 128);
                    border = Color.FromArgb(border.Rb, border.Gb, border.Bb, 128);
                    fg = Color.FromArgb(fg.Rb, fg.Gb, fg.Bb, 128);
                }
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                drawGlyph(g, rect, fg);
            };
            b.MouseEnter += (s, e) => { hover = true; b.Invalidate(); };
            b.MouseLeave += (s, e) => { hover = false; b.Invalidate(); };
            // Presses on a disabled button are ignored. A press on an enabled button is marked
            // handled so it is not passed on.
            b.MouseDown += (s, e) => { if (!b.Enabled) return; pressed = true; b.Invalidate(); e.Handled = true; };
            // The click fires on release and only for the primary button. Releases with any other
            // button just clear the pressed look.
            b.MouseUp += (s, e) =>
            {
                if (!b.Enabled) return;
                pressed = false;
                if (e.Buttons == MouseButtons.Primary) onClick();
                b.Invalidate();
            };
            // Repaints when the enabled state changes, so the half-alpha look appears or goes away
            // at once.
            b.EnabledChanged += (s, e) => b.Invalidate();
            return b;
        }

        /// <summary>
        /// Collapsible group: tick pip + bold caption with an optional toggle at its right end,
        /// an optional hairline rule above, and the body below. Clicking the caption shows or
        /// hides the body.
        /// </summary>
        public static GroupBox CollapsibleGroupBox(string title, ZToggleSwitch toggle, Control content, int width, bool startOpen = true, bool showRule = true)
        {
            // The caption panel is the click target and the body lives in a slot panel. Collapsing
            // sets the slot's content to null rather than hiding it, so the layout shrinks, and
            // reopening reattaches the same content instance.
            var pip = new TickPip(startOpen);
            var titleLabel = new Label
            {
                Text = title.ToUpperInvariant(),
                Font = SubHeaderFont,
                TextColor = SubHeaderTextColor
            };

            var capHost = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { pip, titleLabel },
            };

            var cap = new Panel { Content = capHost, Cursor = Cursors.Pointer };

            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            header.Items.Add(new StackLayoutItem(cap, true));
            // The toggle sits outside the clickable caption panel, so clicking the toggle does not
            // collapse the body.
            if (toggle != null) header.Items.Add(toggle);

            var inner = new StackLayout
            {
                Padding = new Padding(10, 10, 10, 0),
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            if (showRule)
                inner.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            inner.Items.Add(header);

            var slot = new Panel { Padding = new Padding(10, 6, 10, 10) };
            slot.Content = startOpen ? content : null;

            cap.MouseDown += (_, e) =>
            {
                // The open state comes from whether the slot is empty, not from a separate flag.
                // Any other code that writes slot.Content therefore changes what the next click
                // does.
                bool open = slot.Content == null;
                slot.Content = open ? content : null;
                pip.SetOpen(open);
                e.Handled = true;
                // RefreshLate runs only when opening, and only once the caption is inside a
                // window.
                if (open && cap.ParentWindow != null) ZTheme.RefreshLate(cap.ParentWindow);
            };

            // The requested width is fixed on the outer stack that holds both the caption area and
            // the body slot.
            var outer = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch, Width = width };
            outer.Items.Add(inner);
            outer.Items.Add(slot);

            return new GroupBox { Text = title, Content = outer };
        }

        /// <summary>Section header without a collapse switch: 3px accent tick + bold caption,
        /// an optional toggle at its right end and an optional hairline rule above.</summary>
        public static Control SubHeaderRow(string text, int width, Control toggle = null, bool showTopRule = true)
        {
            // The tick height is the caption font's line height rounded up, so the 3px bar is as
            // tall as the caption text.
            var tick = new Panel
            {
                Width = 3,
                Height = (int)Math.Ceiling(SubHeaderFont.LineHeight),
                BackgroundColor = SubHeaderTick,
            };
            var label = new Label
            {
                Text = text.ToUpperInvariant(),
                Font = SubHeaderFont,
                TextColor = SubHeaderTextColor,
            };

            Control strip = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { tick, label },
            };
            // With a toggle, the tick-and-caption strip is wrapped in an outer stack where the
            // strip expands, which pushes the toggle to the right end.
            if (toggle != null)
                strip = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { new StackLayoutItem(strip, true), toggle },
                };

            var host = new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Width = width,
            };
            // The optional rule is a 1px panel in the table line colour, placed above the caption.
            if (showTopRule)
                host.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            host.Items.Add(strip);
            return host;
        }

        /// <summary>
        /// Labeled control group for dialogs: a label column (NumberFieldLabelW) followed by one
        /// cell per control.
        /// </summary>
        public static Control MultiFieldRow(string label, params Control[] controls)
        {
            // Only the label gets a fixed width; each control keeps its own width and none of them
            // expands.
            var stack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = label, Width = NumberFieldLabelW, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            foreach (var c in controls)
                stack.Items.Add(c);
            return stack;
        }

        /// <summary>Per-level row: one fixed-width, non-wrapping label, then the floor-to-floor
        /// height field and the storey count field in one control cell.</summary>
        public static Control LevelRow(int labelW, string label, ZNumberField ffh, ZNumberField count, string tip)
        {
            // The label has a fixed width and is kept on one line so level rows line up.
            var labelCtrl = new Label { Text = label, Width = labelW, Height = 18, Wrap = WrapMode.None, VerticalAlignment = VerticalAlignment.Center };
            labelCtrl.ToolTip = tip;
            ffh.LabelOutside = true;
            count.LabelOutside = true;
            // Suffixes are appended to the shared tip. With a null tip, the label gets no tooltip
            // and the fields show only their suffix text.
            ffh.ToolTip = tip + "  (floor-to-floor height)";
            count.ToolTip = tip + "  (number of such storeys)";
            // The height field expands, and the count field keeps its own width at the right of
            // the cell.
            var controlCell = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items = { new StackLayoutItem(ffh, true), count },
            };
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { labelCtrl, new StackLayoutItem(controlCell, true) },
            };
        }

        /// <summary>Three-column checkbox grid with equal column widths.</summary>
        public static Control CheckGrid3(int totalWidth, params Control[] boxes)
        {
            // Subtracts two 4px column gaps, then uses integer division. For example, a total
            // width of 300 gives (300 - 8) / 3 = 97 per column.
            int w = (totalWidth - 8) / 3;
            var table = new TableLayout { Spacing = new Size(4, 2) };
            // Boxes fill rows three at a time. A short last row is padded with empty panels so the
            // columns stay aligned; for example, 7 boxes give 3 rows, the last holding 1 box and 2
            // empty cells. No boxes gives an empty table.
            for (int i = 0; i < boxes.Length; i += 3)
            {
                var row = new TableRow();
                for (int j = 0; j < 3; j++)
                {
                    var content = i + j < boxes.Length ? boxes[i + j] : null;
                    row.Cells.Add(new TableCell(new Panel { Width = w, Content = content }));
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>Two-column checkbox grid with equal column widths.</summary>
        public static Control CheckGrid2(int totalWidth, params Control[] boxes)
        {
            // Subtracts one 4px column gap. For example, a total width of 301 gives 297 / 2 = 148
            // per column, and an odd box count leaves one empty cell in the last row.
            int w = (totalWidth - 4) / 2;
            var table = new TableLayout { Spacing = new Size(4, 2) };
            for (int i = 0; i < boxes.Length; i += 2)
            {
                var row = new TableRow();
                for (int j = 0; j < 2; j++)
                {
                    var content = i + j < boxes.Length ? boxes[i + j] : null;
                    row.Cells.Add(new TableCell(new Panel { Width = w, Content = content }));
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>Column caption above a checkbox group — sits on its own label-free row at the same total width.</summary>
        public static Control CheckGridCaption(string text, int width) =>
            SubHeaderRow(text, width);

        /// <summary>
        /// Two-tone section caption: accent tick + bold caption. The caption label is handed back.
        /// </summary>
        public static Control SectionCaption(string text, out Label label)
        {
            // Same tick and caption as SubHeaderRow, but with no rule, width or toggle. The label
            // is returned through the out parameter so a caller can grey it later, for example
            // with SetSectionEnabled.
            var tick = new Panel
            {
                Width = 3,
                Height = (int)Math.Ceiling(SubHeaderFont.LineHeight),
                BackgroundColor = SubHeaderTick,
            };
            label = new Label
            {
                Text = text.ToUpperInvariant(),
                Font = SubHeaderFont,
                TextColor = SubHeaderTextColor,
            };
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { tick, label },
            };
        }

        /// <summary>Section caption with a toggle at its right end, labelW + rowW wide.</summary>
        public static Control SectionCaptionRow(int labelW, int rowW, string text, ZToggleSwitch toggle, out Label label)
        {
            // The host is labelW + rowW wide with no gap term, whereas the collapsible caption
            // rows below add 8px for the gap between columns.
            var caption = SectionCaption(text, out label);
            var host = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Width = labelW + rowW,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(caption, true), toggle }
            };
            return host;
        }

        /// <summary>Collapsible section caption with a toggle at its right end. The body sits in
        /// the caller's slot; clicking the caption fills or empties the slot, turns the tick and
        /// reports the new state through onToggle.</summary>
        public static Control SectionCollapsibleRow(int labelW, int rowW, string text, ZToggleSwitch toggle,
            Panel slot, Control content, out Label label, bool startOpen = true, Action<bool> onToggle = null,
            bool showTopRule = true)
        {
            // The caller owns the slot panel and places it in the layout; this method only fills
            // or empties it, both at creation and on each caption click.
            var pip = new TickPip(startOpen);

            label = new Label
            {
                Text = text.ToUpperInvariant(),
                Font = SubHeaderFont,
                TextColor = SubHeaderTextColor,
            };

            var capHost = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { pip, label },
            };
            var cap = new Panel { Content = capHost, Cursor = Cursors.Pointer };

            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(cap, true), toggle },
            };

            var host = new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            if (showTopRule)
                host.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            host.Items.Add(header);

            // Row width includes the 8px column gap. For example, labelW 90 and rowW 198 give 296.
            var row = new Panel { Content = host, Width = labelW + 8 + rowW };

            slot.Content = startOpen ? content : null; // hosted body set before first paint — no close-then-pop flash

            cap.MouseDown += (_, e) =>
            {
                bool open = slot.Content == null;
                slot.Content = open ? content : null;
                pip.SetOpen(open);
                e.Handled = true;
                // onToggle receives the new state after the slot has been swapped and the pip has
                // started turning.
                onToggle?.Invoke(open);
                if (open && cap.ParentWindow != null) ZTheme.RefreshLate(cap.ParentWindow);
            };

            return row;
        }

        /// <summary>Collapsible section caption without a toggle.</summary>
        public static Control CollapsibleCaptionRow(int labelW, int rowW, string text,
            Panel slot, Control content, bool startOpen = true, Action<bool> onToggle = null,
            bool showTopRule = true)
            => CollapsibleCaptionRow(labelW, rowW, text, slot, content, out _, startOpen, onToggle, showTopRule);

        /// <summary>Collapsible section caption without a toggle — label-exposing overload.</summary>
        public static Control CollapsibleCaptionRow(int labelW, int rowW, string text,
            Panel slot, Control content, out Label label, bool startOpen = true, Action<bool> onToggle = null,
            bool showTopRule = true)
        {
            // Same behaviour as SectionCollapsibleRow without a toggle. The caption still expands
            // to fill the header row.
            var pip = new TickPip(startOpen);

            label = new Label
            {
                Text = text.ToUpperInvariant(),
                Font = SubHeaderFont,
                TextColor = SubHeaderTextColor,
            };

            var capHost = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { pip, label },
            };
            var cap = new Panel { Content = capHost, Cursor = Cursors.Pointer };

            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(cap, true) },
            };

            var host = new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            if (showTopRule)
                host.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
            host.Items.Add(header);

            var row = new Panel { Content = host, Width = labelW + 8 + rowW };

            // The slot is filled before the row is shown, matching the toggle variant.
            slot.Content = startOpen ? content : null;

            cap.MouseDown += (_, e) =>
            {
                bool open = slot.Content == null;
                slot.Content = open ? content : null;
                pip.SetOpen(open);
                e.Handled = true;
                onToggle?.Invoke(open);
                if (open && cap.ParentWindow != null) ZTheme.RefreshLate(cap.ParentWindow);
            };

            return row;
        }

        /// <summary>Greys a section's caption and enables or disables the controls in its rows,
        /// walking stack items and panel content down to the leaves.</summary>
        public static void SetSectionEnabled(bool on, Label caption, params Control[] rows)
        {
            // When the section is re-enabled, the caption colour is re-read from
            // SubHeaderTextColor, so it follows the current theme.
            caption.TextColor = on ? SubHeaderTextColor : ZTokens.HintColor;
            foreach (var row in rows)
                SetLeavesEnabled(row, on);
        }

        /// <summary>
        /// Cases are tested in order, and labels come first: labels are recoloured instead of
        /// disabled. Re-enabling paints them ZTheme.TextOff whatever colour they had before.
        /// </summary>
        public static void SetLeavesEnabled(Control control, bool on)
        {
            switch (control)
            {
                case Label l:
                    l.TextColor = on ? ZTheme.TextOff : ZTokens.HintColor;
                    break;
                // ZNumberField is matched ahead of the container cases, so a field is switched as
                // one unit even if it is itself built from a panel or stack.
                case ZNumberField f:
                    f.Enabled = on;
                    break;
                case StackLayout s:
                    foreach (var item in s.Items)
                        if (item.Control != null)
                            SetLeavesEnabled(item.Control, on);
                    break;
                // A panel with no content falls through to the default case and has its own
                // Enabled set. Other containers, such as TableLayout, are not walked; they are
                // switched directly.
                case Panel p when p.Content != null:
                    SetLeavesEnabled(p.Content, on);
                    break;
                default:
                    control.Enabled = on;
                    break;
            }
        }

        /// <summary>Closes every registered single-instance dialog.</summary>
        public static void CloseAllOnDocumentClose(object sender, DocumentEventArgs e)
        {
            // Copies the forms to a list first. Each Close raises Closed, whose RegisterSingleton
            // handler removes the entry, and removing entries while enumerating the dictionary
            // itself would throw. The sender and event arguments are not used.
            foreach (var form in new List<Form>(OpenDialogs.Values))
                form.Close();
        }

        /// <summary>Brings the registered dialog for <paramref name="key"/> to the front; false when none is open.</summary>
        public static bool BringToFrontIfOpen(string key)
        {
            // A missing key, or a stale entry whose form is disposed or hidden, gives false. Stale
            // entries are removed, so the caller can open and register a fresh dialog.
            if (!OpenDialogs.TryGetValue(key, out var form))
                return false;
            if (form.IsDisposed || !form.Visible)
            {
                OpenDialogs.Remove(key);
                return false;
            }
            form.BringToFront();
            return true;
        }

        /// <summary>Registers a single-instance dialog under <paramref name="key"/> until it closes.</summary>
        public static void RegisterSingleton(string key, Form form)
        {
            // Replaces any earlier form under the same key without closing it.
            OpenDialogs[key] = form;
            form.Closed += (_, _) =>
            {
                // Removes the entry only if it still points at this form, so closing an older
                // replaced form does not unregister a newer one under the same key.
                if (OpenDialogs.TryGetValue(key, out var current) && ReferenceEquals(current, form))
                    OpenDialogs.Remove(key);
            };
        }

        /// <summary>The shared section-caption fonts.</summary>
        public static readonly Font SubHeaderFont = new Font(FontFamilies.Sans, 8f, FontStyle.Bold);
        public static readonly Font SubHeaderFontLight = new Font(FontFamilies.Sans, 8f, FontStyle.None);

        // Tick colour shared by the group caption and the section captions so they stay
        // visually locked.
        public static Color SubHeaderTick => ZTheme.Ink;
        /// <summary>Caption text colour: white on the dark theme, a deep warm grey otherwise.</summary>
        public static Color SubHeaderTextColor => ZTheme.IsDark ? Colors.White : Color.FromArgb(74, 71, 68, 255);

        /// <summary>The two-segment chevron disclosure tick. `SetOpen` starts a UITimer-driven
        /// ease-out toward the target angle over ~150ms.</summary>
        public class TickPip : Drawable
        {
            /// <summary>
            /// Angles are in degrees for the rotation applied in OnPaint. Unrotated, the chevron
            /// points left, so 180 points it right. At -135, the short way round is a 45° clockwise
            /// turn, leaving the apex pointing down and to the right on screen.
            /// </summary>
            private const double ClosedDeg = 180.0;  // right-pointing (›)
            private const double OpenDeg = -135.0;
            private const int LegLen = 4;
            private const float SolidThickness = 3f;
            /// <summary>
            /// The hollow option only picks the thinner 2px stroke; the shape and animation are the
            /// same.
            /// </summary>
            private const float HollowThickness = 2f;
            private readonly float _thickness;
            private const double DurationMs = 150.0;
            /// <summary>
            /// Works out to 6 * 2 + 2 = 14, the width and height of the square control.
            /// </summary>
            private static readonly int Pad = (int)Math.Ceiling(5.5f) * 2 + 2;

            /// <summary>
            /// The angle OnPaint draws. It can leave the -180..180 range: opening from 180 ends at
            /// 225, which draws the same as -135. The next turn is measured from that value.
            /// </summary>
            private double _angle;   // current screen angle
            /// <summary>
            /// The nominal state angle, always ClosedDeg or OpenDeg. SetOpen compares against it to
            /// skip repeated requests.
            /// </summary>
            private double _target;
            private UITimer _timer;

            public TickPip(bool startOpen = true, bool hollow = false)
            {
                // Starts already at its resting angle, so the first paint needs no animation.
                _angle = _target = startOpen ? OpenDeg : ClosedDeg;
                _thickness = hollow ? HollowThickness : SolidThickness;
                Width = Height = Pad;
                Paint += OnPaint;
            }

            /// <summary>
            /// Asking for the current target does nothing, so repeated calls do not restart the
            /// animation. Otherwise any running timer is stopped and a new turn starts from the
            /// current, possibly mid-turn, angle.
            /// </summary>
            public void SetOpen(bool open)
            {
                double target = open ? OpenDeg : ClosedDeg;
                if (target == _target)
                    return;
                _target = target;
                double start = _angle;
                // Worked example: opening from 180 gives -135 - 180 = -315, which wraps to +45.
                // Closing from 225 gives 180 - 225 = -45.
                double delta = target - start;
                // Take the short way round.
                while (delta > 180.0) delta -= 360.0;
                while (delta < -180.0) delta += 360.0;
                // Progress is measured from elapsed wall time rather than tick counts, so late or
                // dropped ticks do not stretch the 150ms duration.
                var t0 = DateTime.UtcNow;
                _timer?.Stop();
                // The interval is 1/60 of a second, about one tick per 60 Hz frame.
                _timer = new UITimer { Interval = 1.0 / 60.0 };
                _timer.Elapsed += (_, _) =>
                {
                    double f = Math.Min(1.0, (DateTime.UtcNow - t0).TotalMilliseconds / DurationMs);
                    // At halfway, f = 0.5 gives e = 1 - 0.125 = 0.875, so most of the turn happens
                    // early.
                    double e = 1.0 - Math.Pow(1.0 - f, 3.0);    // ease-out cubic
                    _angle = start + delta * e;
                    Invalidate();
                    // Once the full duration has passed, f is clamped to 1, the final angle is
                    // drawn and the timer is stopped and released.
                    if (f >= 1.0) { _timer.Stop(); _timer = null; }
                };
                _timer.Start();
            }

            /// <summary>
            /// Builds a chevron from two 4px legs at 45° to either side of the apex. The points are
            /// centred on their bounding box, rotated and then moved to the control's centre, so
            /// the shape turns in place within the 14px square.
            /// </summary>
            private void OnPaint(object sender, Eto.Forms.PaintEventArgs e)
            {
                var g = e.Graphics;
                double cx = Width / 2.0, cy = Height / 2.0;
                double rotRad = _angle * Math.PI / 180.0;
                // Both components are about 2.83, so the unrotated bounding box spans x from 0 to
                // 2.83 and y from -2.83 to 2.83, with its centre at (1.41, 0).
                double legX = LegLen * Math.Cos(Math.PI / 4.0);
                double legY = LegLen * Math.Sin(Math.PI / 4.0);
                double apexX = 0.0, apexY = 0.0;
                double handleX = legX, handleY = -legY;
                double tailX = legX, tailY = legY;
                // Pivot on the centre of the chevron's bounding box.
                double midX = (Math.Min(apexX, Math.Min(handleX, tailX)) + Math.Max(apexX, Math.Max(handleX, tailX))) / 2.0;
                double midY = (Math.Min(apexY, Math.Min(handleY, tailY)) + Math.Max(apexY, Math.Max(handleY, tailY))) / 2.0;
                var apex = Rot(apexX - midX, apexY - midY, rotRad);
                var handle = Rot(handleX - midX, handleY - midY, rotRad);
                var tail = Rot(tailX - midX, tailY - midY, rotRad);
                using var path = new GraphicsPath();
                path.MoveTo((float)(cx + handle.X), (float)(cy + handle.Y));
                path.LineTo((float)(cx + apex.X), (float)(cy + apex.Y));
                path.LineTo((float)(cx + tail.X), (float)(cy + tail.Y));
                // A new pen is built on every paint from SubHeaderTick, so a theme change shows at
                // the next repaint. Square caps and a mitre join give the tick sharp ends and a
                // sharp corner.
                g.DrawPath(
                    new Pen(SubHeaderTick, _thickness) { LineCap = PenLineCap.Square, LineJoin = PenLineJoin.Miter },
                    path);
            }

            /// <summary>
            /// Standard 2D rotation. With y pointing down on screen, positive angles turn
            /// clockwise.
            /// </summary>
            private static (double X, double Y) Rot(double x, double y, double rad)
            {
                double cos = Math.Cos(rad), sin = Math.Sin(rad);
                return (x * cos - y * sin, x * sin + y * cos);
            }
        }
    }
}
