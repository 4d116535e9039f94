#if RH_UI_DEV
using System;
using System.Data;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Win32;

namespace BrabeVik
{
    /// <summary>
    /// Draggable value field (overlay label/value splitting fill).
    /// </summary>
    public class ZNumberField : Panel
    {
        private const float BoxGrowPx = 1f;

        private bool _numberedBoxStyle;

        public string Label { get => _label; set { _label = value; _track?.Invalidate(); } }
        private string _label = "";

        public bool LabelOutside { get; set; }

        public bool GlassStyle { get; set; }

        public bool GradientFill { get; set; }

        public bool NumberedBoxStyle
        {
            get => _numberedBoxStyle;
            set
            {
                if (_numberedBoxStyle == value) return;
                _numberedBoxStyle = value;
                if (value && _track != null) { Height += 2; _track.Height += 2; }
            }
        }

        public double MinValue { get; set; } = double.NegativeInfinity;
        public double MaxValue { get; set; } = double.PositiveInfinity;
        public double VisualMin { get; set; } = double.NaN;
        public double VisualMax { get; set; } = double.NaN;
        private double EffVisualMin => double.IsNaN(VisualMin) ? MinValue : VisualMin;
        private double EffVisualMax => double.IsNaN(VisualMax) ? MaxValue : VisualMax;
        public int DecimalPlaces { get; set; } = 0;
        public double Increment { get; set; } = 1.0;

        private double _value;
        public double Value
        {
            get => _value;
            set
            {
                double clamped = Math.Clamp(value, MinValue, MaxValue);
                if (clamped == _value) return;
                _value = clamped;
                _track.Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> ValueChanged;
        public event EventHandler<EventArgs> DragEnded;

        public Func<string, double?> CustomParser { get; set; }

        /// <summary>
        /// Optional external label that will be updated to match the track's enabled state.
        /// </summary>
        public Eto.Forms.Label ExternalLabel { get; set; }

        public new bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = value;
                _track?.Invalidate();
                if (ExternalLabel != null)
                    ExternalLabel.TextColor = value ? ZTheme.TextOff : ZTokens.HintColor;
            }
        }

        // ---- Theme-derived colors (from ZTheme) ----
        private static Color FieldBg => ZTheme.TrackBg;
        private static Color FieldHoverBg => ZTheme.IsDark ? Color.FromArgb(100, 100, 100) : Color.FromArgb(213, 213, 213);
        private static Color LabelColor => ZTheme.IsDark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(107, 107, 107);
        private static Color ValueColor => ZTheme.TextOff;
        private static Color TextOnFill => ZTheme.TextOn;
        private static Color FillColor => ZTheme.Ink;
        private static Color FillHoverColor => ZTheme.FillHoverColor;
        // Glass style: field is a pure background, fill is semi-transparent ink
        private static Color GlassBg => ZTheme.PageBg;
        private static Color GlassBorder => FillColor;
        private static Color GlassFill => Color.FromArgb(FillColor.Rb, FillColor.Gb, FillColor.Bb, 40);
        private static Color GlassFillHover => Color.FromArgb(FillColor.Rb, FillColor.Gb, FillColor.Bb, 60);
        private static Color GlassDivider => Color.FromArgb(FillColor.Rb, FillColor.Gb, FillColor.Bb, 115);

        private readonly Drawable _track;
        private TextBox _editBox;
        private bool _hovering;
        private bool _dragging;
        private PointF _dragStart;
        private double _dragStartValue;
        private const int DragThresholdPx = 3;

        public ZNumberField()
        {
            Height = 18;
            _track = new Drawable { Height = 18 };
            _track.MouseMove += OnMouseMove;
            _track.MouseDown += OnMouseDown;
            _track.MouseUp += OnMouseUp;
            _track.MouseEnter += (s, e) => { _hovering = true; _track.Invalidate(); if (_tip != null) ShowNativeTip(_tip); };
            _track.MouseLeave += (s, e) => { _hovering = false; _track.Invalidate(); ShowNativeTip(null); };
            _track.Paint += OnPaint;
            Content = _track;
            KeyDown += OnKeyDown;
        }

        private string _tip;
        public string ToolTip
        {
            get => _tip;
            set { _tip = value; if (_hovering) ShowNativeTip(_tip); }
        }

        // Live tooltip element (reused, updated when ToolTip changes while hovered)
        private System.Windows.Controls.Primitives.Popup _liveTip;
        private System.Windows.Controls.TextBlock _liveTipText;

        private static System.Windows.Media.SolidColorBrush ToWpfBrush(Color c)
            => new(System.Windows.Media.Color.FromArgb((byte)(c.A * 255), (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255)));

        private void ShowNativeTip(string tip)
        {
            if (_track?.ControlObject is not System.Windows.FrameworkElement fe) return;
            if (tip == null)
            {
                if (_liveTip != null) _liveTip.IsOpen = false;
                return;
            }
            if (_liveTip == null)
            {
                _liveTipText = new System.Windows.Controls.TextBlock
                {
                    Foreground = ToWpfBrush(ZTheme.TextOff),
                    Margin = new System.Windows.Thickness(6, 3, 6, 3),
                    TextWrapping = System.Windows.TextWrapping.NoWrap,
                };
                var border = new System.Windows.Controls.Border
                {
                    Background = ToWpfBrush(ZTheme.PageBg),
                    BorderBrush = ToWpfBrush(ZTheme.GroupBorder),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(1),
                    Child = _liveTipText,
                };
                _liveTip = new System.Windows.Controls.Primitives.Popup
                {
                    PlacementTarget = fe,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
                    IsHitTestVisible = false,
                    AllowsTransparency = true,
                    PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.None,
                    Child = border,
                };
            }
            _liveTipText.Text = tip;
            _liveTip.IsOpen = true;
        }

        // ── Mouse interaction ────────────────────────────────────────────────────
        private bool HasFiniteRange =>
            !double.IsInfinity(EffVisualMin) && !double.IsInfinity(EffVisualMax)
            && EffVisualMax > EffVisualMin;

        private double ValueForX(double x)
        {
            if (_track.Width <= 0) return Value;
            double normalized = Math.Clamp(x / _track.Width, 0, 1);
            return EffVisualMin + normalized * (EffVisualMax - EffVisualMin);
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (!Enabled || _editBox != null) return;
            _dragging = false;
            _dragStart = e.Location;
            _dragStartValue = Value;
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStart == default) return;
            if (Mouse.Buttons != MouseButtons.Primary) return;

            float dx = e.Location.X - _dragStart.X;

            if (!_dragging && Math.Abs(dx) > DragThresholdPx)
                _dragging = true;

            if (_dragging)
            {
                if (HasFiniteRange)
                {
                    Value = ValueForX(e.Location.X);
                }
                else
                {
                    Value = _dragStartValue + dx * Increment;
                }
            }
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            bool wasDragging = _dragging;
            _dragging = false;
            _track.Invalidate();
            _dragStart = default;
            if (wasDragging)
            {
                DragEnded?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (Enabled && _editBox == null)
                BeginEdit();
        }

        private void BeginEdit()
        {
            string fmt = "0." + new string('#', Math.Max(0, DecimalPlaces));
            int fieldWidth = Width;
            const int arrowW = 10;
            int textW = Math.Max(1, fieldWidth - arrowW * 2);
            _editBox = new TextBox
            {
                Text = Value.ToString(fmt, CultureInfo.InvariantCulture),
                TextAlignment = TextAlignment.Center,
                Height = 18,
                Width = textW
            };

            var leftArrow = new Drawable { Width = arrowW, Height = 18 };
            var rightArrow = new Drawable { Width = arrowW, Height = 18 };

            // Custom arrow rendering: semi-transparent ink background + white arrow symbols
            var arrowBg = Color.FromArgb(FillColor.Rb, FillColor.Gb, FillColor.Bb, 115);
            var arrowFont = new Font("Arial", 7f, FontStyle.None, FontDecoration.None);
            leftArrow.Paint += (s, e) =>
            {
                var r = RoundedRect(new RectangleF(0, 0, arrowW, 18), BoxGrowPx);
                e.Graphics.FillPath(arrowBg, r);
                var sz = e.Graphics.MeasureString(arrowFont, "◀");
                e.Graphics.DrawText(arrowFont, Colors.White, (arrowW - sz.Width) / 2f, (18 - sz.Height) / 2f, "◀");
            };
            rightArrow.Paint += (s, e) =>
            {
                var r = RoundedRect(new RectangleF(0, 0, arrowW, 18), BoxGrowPx);
                e.Graphics.FillPath(arrowBg, r);
                var sz = e.Graphics.MeasureString(arrowFont, "▶");
                e.Graphics.DrawText(arrowFont, Colors.White, (arrowW - sz.Width) / 2f, (18 - sz.Height) / 2f, "▶");
            };

            leftArrow.MouseDown += (s, e) =>
            {
                if (double.TryParse(_editBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                {
                    v = Math.Clamp(v - Increment, MinValue, MaxValue);
                    _editBox.Text = v.ToString(fmt, CultureInfo.InvariantCulture);
                    _editBox.Focus();
                    _editBox.SelectAll();
                }
            };
            rightArrow.MouseDown += (s, e) =>
            {
                if (double.TryParse(_editBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                {
                    v = Math.Clamp(v + Increment, MinValue, MaxValue);
                    _editBox.Text = v.ToString(fmt, CultureInfo.InvariantCulture);
                    _editBox.Focus();
                    _editBox.SelectAll();
                }
            };

            _editBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter) { Commit(); e.Handled = true; }
                else if (e.Key == Keys.Escape) { EndEdit(); e.Handled = true; }
                else if (e.Key == Keys.Up)
                {
                    if (double.TryParse(_editBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                    {
                        v = Math.Clamp(v + Increment, MinValue, MaxValue);
                        _editBox.Text = v.ToString(fmt, CultureInfo.InvariantCulture);
                    }
                    e.Handled = true;
                }
                else if (e.Key == Keys.Down)
                {
                    if (double.TryParse(_editBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                    {
                        v = Math.Clamp(v - Increment, MinValue, MaxValue);
                        _editBox.Text = v.ToString(fmt, CultureInfo.InvariantCulture);
                    }
                    e.Handled = true;
                }
            };
            _editBox.LostFocus += (s, e) => Commit();

            _editBox.LoadComplete += (s, e) => { RecolorEditBox(); HookOutsideClickCommit(); };

            var layout = new DynamicLayout { Spacing = Size.Empty, Padding = Padding.Empty };
            layout.AddRow(leftArrow, _editBox, rightArrow);

            Height = 18;
            Width = fieldWidth;
            Content = layout;

            _editBox.Focus();
            _editBox.SelectAll();
        }

        private void HookOutsideClickCommit()
        {
            if (_editBox?.ControlObject is not System.Windows.Controls.TextBox wpfBox) return;
            var wholeField = ControlObject as System.Windows.FrameworkElement;
            if (wholeField == null) return;
            _hookedWindow = System.Windows.Window.GetWindow(wpfBox);
            if (_hookedWindow == null) return;

            _outsideClickHandler = (s, e) =>
            {
                if (_editBox == null) return;
                var pos = e.GetPosition(wholeField);
                bool inside = pos.X >= 0 && pos.Y >= 0 && pos.X <= wholeField.ActualWidth && pos.Y <= wholeField.ActualHeight;
                if (!inside)
                    Commit();
            };
            _hookedWindow.AddHandler(System.Windows.UIElement.PreviewMouseDownEvent, _outsideClickHandler, handledEventsToo: true);
        }

        private void UnhookOutsideClickCommit()
        {
            if (_hookedWindow != null && _outsideClickHandler != null)
                _hookedWindow.RemoveHandler(System.Windows.UIElement.PreviewMouseDownEvent, _outsideClickHandler);
            _hookedWindow = null;
            _outsideClickHandler = null;
        }

        private System.Windows.Window _hookedWindow;
        private System.Windows.Input.MouseButtonEventHandler _outsideClickHandler;

        private void RecolorEditBox()
        {
            var wpfBox = _editBox?.ControlObject as System.Windows.Controls.TextBox;
            if (wpfBox == null) return;
            bool dark = ZTheme.IsDark;
            var inkMc = ZTheme.ToMediaColor(ZThemePalette.Get("Ink", dark));
            var inkBr = new System.Windows.Media.SolidColorBrush(inkMc);
            var selectionBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(102, inkMc.R, inkMc.G, inkMc.B));
            var bgBr = new System.Windows.Media.SolidColorBrush(ZTheme.ToMediaColor(ZThemePalette.Get("Bg", dark)));
            var txtBr = new System.Windows.Media.SolidColorBrush(ZTheme.ToMediaColor(ZThemePalette.Get("Text", dark)));

            // Custom template: no CaptionHighlight blue hover/focus
            var borderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            borderFactory.Name = "bd";
            borderFactory.SetValue(System.Windows.Controls.Border.BackgroundProperty, bgBr);
            borderFactory.SetValue(System.Windows.Controls.Border.BorderBrushProperty, inkBr);
            borderFactory.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            borderFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(1));
            borderFactory.SetValue(System.Windows.UIElement.SnapsToDevicePixelsProperty, true);
            var contentHost = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
            contentHost.Name = "PART_ContentHost";
            contentHost.SetValue(System.Windows.Controls.ScrollViewer.FocusableProperty, false);
            contentHost.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Hidden);
            contentHost.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Hidden);
            borderFactory.AppendChild(contentHost);
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.TextBox));
            template.VisualTree = borderFactory;

            wpfBox.Template = template;
            wpfBox.BorderBrush = inkBr;
            wpfBox.BorderThickness = new System.Windows.Thickness(1);
            wpfBox.SelectionBrush = selectionBrush;
            wpfBox.CaretBrush = inkBr;
            wpfBox.Foreground = txtBr;
            wpfBox.Padding = new System.Windows.Thickness(2, 0, 2, 0);
            wpfBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        }

        private void Commit()
        {
            if (_editBox == null) return;

            // Custom parser takes priority over expression evaluation
            double? parsed = CustomParser?.Invoke(_editBox.Text);
            if (parsed.HasValue)
            {
                Value = parsed.Value;
                DragEnded?.Invoke(this, EventArgs.Empty);
            }
            else if (TryEvalExpr(_editBox.Text, out double result))
            {
                Value = result;
                DragEnded?.Invoke(this, EventArgs.Empty);
            }
            EndEdit();
        }

        private static bool TryEvalExpr(string text, out double result)
        {
            // Fast path: plain number (allows negatives)
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return true;
            // Fallback: let DataTable evaluate it (supports +, -, *, /, parentheses)
            try
            {
                using var dt = new DataTable();
                var compute = dt.Compute(text, "");
                result = Convert.ToDouble(compute, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void EndEdit()
        {
            if (_editBox == null) return;
            UnhookOutsideClickCommit();
            Height = 18;
            Content = _track;
            _editBox = null;
            _track.Invalidate();
        }

        // ── Painting ──
        private static GraphicsPath RoundedRect(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
            p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
            p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        private static Color Dim(Color c, bool enabled)
            => enabled ? c : ZTheme.Dim(c);

        private static Color DimFill(Color c, bool enabled)
            => enabled ? c : ZTheme.DimFill(c);

        private void OnPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            var bounds = new RectangleF(0, 0, _track.Width, _track.Height);
            float boxH = NumberedBoxStyle ? bounds.Height - 2f : bounds.Height;
            float boxY = NumberedBoxStyle ? 1f : 0f;
            var r = new RectangleF(0, boxY, bounds.Width, boxH);
            float radius = 1f;
            bool enabled = Enabled;

            g.SaveTransform();
            using (var clip = RoundedRect(r, radius))
                g.SetClip(clip);

            g.FillRectangle(GlassStyle ? GlassBg : (_hovering && enabled) ? FieldHoverBg : FieldBg, r);

            double minV = EffVisualMin, maxV = EffVisualMax;
            float fillW = 0f;
            if (maxV > minV && !double.IsInfinity(minV) && !double.IsInfinity(maxV))
            {
                double norm = Math.Clamp((Value - minV) / (maxV - minV), 0, 1);
                fillW = (float)(r.Width * norm);
                bool hoverOrDrag = (_hovering || _dragging) && enabled;
                if (GlassStyle)
                {
                    g.FillRectangle(DimFill(hoverOrDrag ? GlassFillHover : GlassFill, enabled),
                        new RectangleF(0, boxY, fillW, boxH));
                    if (fillW > 0 && fillW < r.Width)
                        g.DrawLine(DimFill(GlassDivider, enabled), fillW, boxY, fillW, boxY + boxH);
                }
                else if (GradientFill)
                {
                    var fillRect = new RectangleF(0, boxY, fillW, boxH);
                    var fillColor = DimFill(Color.FromArgb(FillColor.Rb, FillColor.Gb, FillColor.Bb, 60), enabled);
                    var fillHover = DimFill(hoverOrDrag ? FillHoverColor : FillColor, enabled);
                    using var brush = new LinearGradientBrush(fillColor, fillHover,
                        new PointF(0, boxY), new PointF(fillW, boxY));
                    g.FillRectangle(brush, fillRect);
                }
                else
                {
                    g.FillRectangle(DimFill((hoverOrDrag) ? FillHoverColor : FillColor, enabled),
                        new RectangleF(0, boxY, fillW, boxH));
                }
            }

            g.RestoreTransform();

            var font = SystemFonts.Default(9f);
            string fmt = "0." + new string('0', Math.Max(0, DecimalPlaces));
            string valueStr = Value.ToString(fmt, CultureInfo.InvariantCulture);
            var valueSz = g.MeasureString(font, valueStr);
            float valuePad = (bounds.Height - valueSz.Height) / 2 - 1;

            if (LabelOutside)
            {
                if (NumberedBoxStyle)
                {
                    // Numbered box floating over the fill: page background fill, text-colored stroke,
                    // same height as main track, centered on the fill boundary.
                    float boxW = valueSz.Width + 8f;
                    float numBoxH = bounds.Height;
                    float maxX = Math.Max(0f, bounds.Width - boxW);
                    float boxX = Math.Clamp(fillW - boxW / 2f, 0f, maxX);
                    using (var rect = RoundedRect(new RectangleF(boxX, 0, boxW, numBoxH), radius))
                    {
                        g.FillPath(Dim(ZTheme.PageBg, enabled), rect);
                        g.DrawPath(Dim(ZTheme.TextOff, enabled), rect);
                    }
                    g.DrawText(font, Dim(ValueColor, enabled), boxX + 4, valuePad, valueStr);
                    return;
                }
                if (GlassStyle)
                {
                    float lx = fillW - 12 >= valueSz.Width ? fillW - 6 - valueSz.Width : fillW + 6;
                    g.DrawText(font, Dim(ValueColor, enabled), lx, valuePad, valueStr);
                    return;
                }
                // Draw outside, to the left or right of the fill boundary
                bool insideFill = fillW - 12 >= valueSz.Width;
                float valX = insideFill ? fillW - 6 - valueSz.Width : fillW + 6;
                var color = Dim(insideFill ? TextOnFill : ValueColor, enabled);
                g.DrawText(font, color, valX, valuePad, valueStr);
            }
            else
            {
                float labelPad = 8f;
                float valueX = bounds.Right - 8f - valueSz.Width;
                if (NumberedBoxStyle)
                {
                    // Numbered box sits on the fill boundary (same height as the main
                    // track); it is kept to the right of the label so it never covers it.
                    var labelSz = g.MeasureString(font, Label);
                    float gap = 4f;
                    float boxW = valueSz.Width + 8f;
                    float numBoxH = bounds.Height;
                    float minX = labelPad + labelSz.Width + gap;
                    float maxX = Math.Max(minX, bounds.Width - boxW);
                    float boxX = Math.Clamp(fillW - boxW / 2f, minX, maxX);
                    var rect = new RectangleF(boxX, 0, boxW, numBoxH);

                    g.DrawText(font, Dim(LabelColor, enabled), labelPad, valuePad, Label);
                    using (var rp = RoundedRect(rect, radius))
                    {
                        g.FillPath(Dim(Colors.White, enabled), rp);
                        g.DrawPath(Dim(Colors.Black, enabled), rp);
                    }
                    g.DrawText(font, Dim(ValueColor, enabled), boxX + 4, valuePad, valueStr);
                    return;
                }
                if (GlassStyle)
                {
                    // Label pinned left, value close to boundary from left
                    var labelSz = g.MeasureString(font, Label);
                    float vx = Math.Max(labelPad + labelSz.Width + 10, fillW - valueSz.Width - 6);
                    vx = Math.Min(vx, bounds.Right - 8f - valueSz.Width);
                    g.DrawText(font, Dim(LabelColor, enabled), labelPad, valuePad, Label);
                    g.DrawText(font, Dim(ValueColor, enabled), vx, valuePad, valueStr);
                    return;
                }
                DrawSplitText(g, font, Label, labelPad, valuePad, fillW, Dim(LabelColor, enabled), enabled);
                DrawSplitText(g, font, valueStr, valueX, valuePad, fillW, Dim(ValueColor, enabled), enabled);
            }
        }

        private void DrawSplitText(Graphics g, Font font, string text, float x, float y, float fillW, Color offFillColor, bool enabled)
        {
            var r = new RectangleF(0, 0, _track.Width, _track.Height);
            var onFillColor = Dim(TextOnFill, enabled);
            if (fillW <= 0)
            {
                g.DrawText(font, offFillColor, x, y, text);
                return;
            }
            if (fillW >= r.Width)
            {
                g.DrawText(font, onFillColor, x, y, text);
                return;
            }
            g.SaveTransform();
            g.SetClip(new RectangleF(0, 0, fillW, r.Height));
            g.DrawText(font, onFillColor, x, y, text);
            g.RestoreTransform();

            g.SaveTransform();
            g.SetClip(new RectangleF(fillW, 0, r.Width - fillW, r.Height));
            g.DrawText(font, offFillColor, x, y, text);
            g.RestoreTransform();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (_editBox != null) return;
            if (!Enabled) return;
            double step = Increment;
            double newVal = Value;

            if (e.Key == Keys.Up)
                newVal = Value + step;
            else if (e.Key == Keys.Down)
                newVal = Value - step;
            else
                return;

            Value = Math.Clamp(newVal, MinValue, MaxValue);
            e.Handled = true;
        }
    }
}
#endif
