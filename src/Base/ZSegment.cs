using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace BrabeVik;

/// <summary>
/// Custom-drawn segmented control on a Drawable. On WPF owners the hover help is shown
/// in a native Popup; elsewhere it falls back to the control's ToolTip.
/// </summary>
public class ZSegment : Drawable
{
	static Color TrackBg  => ZTheme.TrackBg;
	static Color Fill     => ZTheme.Ink;
	static Color FillHover => ZTheme.FillHoverColor;
	static Color TextOn   => ZTheme.TextOn;
	static Color TextOff  => ZTheme.TextOff;
	static Color TextDisabled => ZTheme.TextDisabled;

	List<string> _options = new();
	Dictionary<int, string> _optionTips = new();
	int _selected, _hoverIndex = -1;
	bool _toggleOn;
	HashSet<int> _disabled = new();
	public void SetDisabled(IEnumerable<int> indices)
	{
		// This replaces the whole set. If every index is disabled, the selection stays where it
		// is.
		_disabled.Clear();
		foreach (var i in indices) _disabled.Add(i);
		// Push selection onto an enabled segment so nothing stays actionable-looking.
		if (_disabled.Contains(_selected))
			for (int i = 0; i < _options.Count; i++)
				if (!_disabled.Contains(i)) { _selected = i; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); break; }
		Invalidate();
	}
	public bool IsDisabled(int index) => _disabled.Contains(index);
	public bool ShowSelection { get; set; } = true;   // false → no selected-state fill
	public bool IsToggle { get; set; }                // true → 1-segment on/off toggle
	public bool ToggleOn
	{
		get => _toggleOn;
		// Assigning the current value raises nothing. A change raises SelectedIndexChanged,
		// because toggles have no index change.
		set { if (_toggleOn == value) return; _toggleOn = value; Invalidate(); SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
	}
	DateTime _suppressUntil = DateTime.MinValue;

	public ZSegment(params string[] options)
	{
		_options.AddRange(options);
		Height = 18;
		MouseMove += OnMouseMove;
		// Static segments show their help bubble once the pointer enters.
		MouseMove += (s, e) =>
		{
			// The static tip is used only when no per-option tips exist. It opens once per pointer
			// entry and resets on MouseLeave.
			if (_optionTips.Count == 0 && _staticTip != null && !_staticTipShown)
			{
				_staticTipShown = true;
				ShowNativeTip(_staticTip);
			}
		};
		MouseLeave += (s, e) => { _hoverIndex = -1; Invalidate(); };
		// Toggles never show per-segment tips, so leaving has nothing to clear here.
		MouseLeave += (s, e) => { if (!IsToggle) SetHoverTip(-1); };
		// Hide the static bubble when the pointer leaves.
		MouseLeave += (s, e) =>
		{
			if (_staticTipShown) { _staticTipShown = false; ShowNativeTip(null); }
		};
		MouseDown += OnMouseDown;
		Paint += OnPaint;
	}
	public new bool Enabled
	{
		get => base.Enabled;
		set { base.Enabled = value; Invalidate(); }
	}

	public int SelectedIndex
	{
		get => _selected;
		set
		{
			// With no options the value clamps to 0.
			int v = Math.Clamp(value, 0, Math.Max(0, _options.Count - 1));
			if (v != _selected)
			{
				_selected = v;
				Invalidate();
				SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	public event EventHandler<EventArgs> SelectedIndexChanged;
	public event EventHandler<EventArgs> SegmentClicked;   // every click

	/// <summary>
	/// Returns an empty string when there are no options.
	/// </summary>
	public string SelectedText => _options.Count > 0 ? _options[_selected] : "";
	public void SuppressClicksFor(int milliseconds)
	{
		_suppressUntil = DateTime.UtcNow.AddMilliseconds(milliseconds);
	}

	public void SetOptionText(int index, string text) { if (index >= 0 && index < _options.Count) { _options[index] = text; Invalidate(); } }
	public void SetOptionTip(int index, string tip) { if (index >= 0 && index < _options.Count) _optionTips[index] = tip; }

	/// <summary>Hover tooltip for a segment that has no option label (e.g. +/−/Reset).</summary>
	public void SetStaticTip(string tip) { _staticTip = tip; }
	string _staticTip;
	bool _staticTipShown;
	System.Windows.Controls.Primitives.Popup _liveTip;   // reused native bubble for the tip
	System.Windows.Controls.TextBlock _liveTipText;

	/// <summary>
	/// Maps a pointer x to a segment index. For example, with Width 90 and 3 options, x=45 gives
	/// 1.5, which truncates to 1. x=90 gives 3, which is clamped to 2. With no options the result
	/// is 0.
	/// </summary>
	int IndexForX(float x) => Math.Clamp((int)(x / Width * _options.Count), 0, Math.Max(0, _options.Count - 1));

	void OnMouseMove(object sender, MouseEventArgs e)
	{
		int h = IndexForX(e.Location.X);
		if (_disabled.Contains(h)) h = -1;   // disabled never hovers
		if (h != _hoverIndex)
		{
			_hoverIndex = h;
			Invalidate();
			if (!IsToggle) SetHoverTip(h);
		}
	}

	void SetHoverTip(int idx)
	{
		// With no per-option tips this returns early, so hover changes never pass null to
		// ShowNativeTip and close the static bubble.
		if (_optionTips.Count == 0) return;
		string tip = idx >= 0 && _optionTips.TryGetValue(idx, out var t) ? t : null;
		ShowNativeTip(tip);
	}

	/// <summary>
	/// Eto color channels run 0..1 and are scaled to bytes with truncation, so 0.5 becomes 127.
	/// </summary>
	static System.Windows.Media.SolidColorBrush ToBrush(Color c) =>
		new(System.Windows.Media.Color.FromArgb((byte)(c.A * 255), (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255)));

	/// <summary>Shows or hides the themed WPF bubble for segment help.</summary>
	void ShowNativeTip(string tip)
	{
		// Owners that are not WPF use the plain ToolTip, where null clears it. The Popup path
		// below runs only under WPF.
		if (ControlObject is not System.Windows.FrameworkElement el) { ToolTip = tip; return; }
		if (tip == null) { if (_liveTip != null) _liveTip.IsOpen = false; return; }

		// The Popup is built once and reused. Later calls only swap the text and reopen it.
		if (_liveTip == null)
		{
			_liveTipText = new System.Windows.Controls.TextBlock
			{
				Foreground = ToBrush(ZTheme.TextOff),
				Margin = new System.Windows.Thickness(6, 3, 6, 3),
				TextWrapping = System.Windows.TextWrapping.NoWrap,
			};
			var bubble = new System.Windows.Controls.Border
			{
				Background = ToBrush(ZTheme.PageBg),
				BorderBrush = ToBrush(ZTheme.GroupBorder),
				BorderThickness = new System.Windows.Thickness(1),
				CornerRadius = new System.Windows.CornerRadius(1),
				Child = _liveTipText,
			};
			// IsHitTestVisible is false so the bubble under the pointer does not take mouse input
			// from the control.
			_liveTip = new System.Windows.Controls.Primitives.Popup
			{
				PlacementTarget = el,
				Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
				AllowsTransparency = true,
				PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.None,
				IsHitTestVisible = false,
				Child = bubble,
			};
		}
		_liveTipText.Text = tip;
		_liveTip.IsOpen = true;
	}

	void OnMouseDown(object sender, MouseEventArgs e)
	{
		if (!Enabled) return;
		// Clicks are ignored while the window set by SuppressClicksFor is open.
		if (DateTime.UtcNow < _suppressUntil) return;
		if (IsToggle)
		{
			// A toggle has one segment, so index 0 is the only disabled check that applies.
			if (_disabled.Contains(0)) return;   // disabled toggle never fires
			ToggleOn = !ToggleOn;
			SegmentClicked?.Invoke(this, EventArgs.Empty);
			return;
		}
		int i = IndexForX(e.Location.X);
		if (_disabled.Contains(i)) return;   // disabled never selects
		SelectedIndex = i;
		SegmentClicked?.Invoke(this, EventArgs.Empty);   // fires on every click, even same segment
	}

	static GraphicsPath RoundedRect(RectangleF r, float radius)
	{
		var p = new GraphicsPath();
		p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
		p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
		p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
		p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
		p.CloseFigure();
		return p;
	}

	static Color Dim(Color c) => ZTheme.Dim(c);
	static Color DimFill(Color c) => ZTheme.DimFill(c);

	void OnPaint(object sender, PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		var rect = new RectangleF(0, 0, Width, Height);
		float radius = 1;
		// Nothing is drawn for zero options, which also keeps segW from dividing by zero.
		if (_options.Count == 0)
		{
			return;
		}
		float segW = rect.Width / _options.Count;
		bool on = Enabled;

		// (1) track — clipped to a rounded outline and filled with the track color.
		g.SaveTransform();
		using (GraphicsPath trackPath = RoundedRect(rect, radius))
			g.SetClip(trackPath);
		g.FillRectangle(TrackBg, rect);

		// (2) selected / hover fill, dimmed when the control is disabled.
		if (IsToggle)
		{
			if (ToggleOn)
			{
				Color c = on ? (_hoverIndex == 0 ? FillHover : Fill) : DimFill(_hoverIndex == 0 ? FillHover : Fill);
				g.FillRectangle(c, rect);
			}
			else if (on && _hoverIndex == 0 && !_disabled.Contains(0))
				g.FillRectangle(FillHover, rect);   // toggle OFF: subtle 1-state hover
		}
		else if (ShowSelection)
		{
			// Segment i spans i*segW to (i+1)*segW. For example, width 90 with 3 options gives
			// segW 30, so segment 2 starts at 60.
			var selRect = new RectangleF(_selected * segW, 0, segW, rect.Height);
			Color fillSel = _hoverIndex == _selected ? FillHover : Fill;
			g.FillRectangle(on ? fillSel : DimFill(fillSel), selRect);
		}
		else if (on && _hoverIndex >= 0 && !_disabled.Contains(_hoverIndex))
		{
			var hoverRect = new RectangleF(_hoverIndex * segW, 0, segW, rect.Height);
			g.FillRectangle(FillHover, hoverRect);   // no selection shown: hover fill only
		}

		g.RestoreTransform();

		// (3) text — per-segment foreground swaps against the fill behind it
		// (TextOn over the fill, TextOff elsewhere).
		var font = SystemFonts.Default(9);
		for (int i = 0; i < _options.Count; i++)
		{
			var size = g.MeasureString(font, _options[i]);
			// Centers the text in its segment. With segW 30 and a text width of 20, segment 1
			// starts at x 35.
			float x = i * segW + (segW - size.Width) / 2;
			// -1 px baseline nudge to visually center the text.
			float y = (rect.Height - size.Height) / 2 - 1;
			bool isSelected = IsToggle ? ToggleOn : (ShowSelection && i == _selected);
			// hover color only where no selection fill is drawn
			bool isHover = IsToggle ? (on && !ToggleOn && i == _hoverIndex && !_disabled.Contains(i)) : (on && !ShowSelection && i == _hoverIndex && !_disabled.Contains(i));
			bool isDisabled = _disabled.Contains(i);
			Color textColor = isDisabled ? TextDisabled : (isSelected || isHover ? TextOn : TextOff);
			// Dimming is applied after the color choice, so disabled segments are dimmed twice
			// over.
			if (!on) textColor = Dim(textColor);
			g.DrawText(font, textColor, x, y, _options[i]);
		}
	}
}
