/*
 * Builds and drives the object list in the analysis dialog. A global strip of icon buttons applies
 * one action to every entry in `_targets`, and a header row labels the per-object columns below
 * it. `RebuildTargetList` redraws the rows from `_targets`, repairs the selection, swaps the
 * global compute icon and passes the list to `_conduit`, so handlers that change targets call it
 * last. `RowIconBtn` turns a paint delegate into a clickable icon button, and the `Draw*` helpers
 * supply those glyphs. The rest is close-time cleanup and event handlers that forward option
 * changes to preview recoloring, HUD stats and export preview updates.
 */
#nullable enable
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Display;

namespace BrabeVik;

public partial class ViewAnalysisDialog : Form
{
	/// <summary>
	/// The item order here (icon-width spacer, object, status spacer, density, plane pair,
	/// boundary, history, compute) matches `BuildTargetColumnHeaderRow`, so each global control
	/// sits above its column. Both rows leave out the boundary slot when `_quality` is set.
	/// </summary>
	private Control BuildGlobalControlsRow()
	{
		// Each target drops its manual plane and has its grid preview rebuilt first; the list is
		// then rebuilt once after the loop rather than once per target.
		var globeIcon = RowIconBtn(DrawGlobeIcon, "Set EVERY object's grid plane to World (auto-fit to its own vertices).", true,
			() =>
			{
				foreach (var t in _targets)
				{
					t.UseManualPlane = false;
					RebuildGridPreview(t);
				}
				RebuildTargetList();
			}, isGlobal: true);

		// `AsyncInvoke` queues the edge pick to run after this mouse-up handler has returned
		// instead of starting it inside the click.
		var crosshairIcon = RowIconBtn(DrawTargetIcon, "Pick ONE edge — every object's grid plane is set to that SAME plane.", true,
			() => Application.Instance.AsyncInvoke(PickGridPlaneForAllTargets), isGlobal: true);

		var worldTargetGroup = PlanePairGroup(globeIcon, crosshairIcon);

		var boundaryIcon = RowIconBtn(DrawBoundaryIcon, "Pick ONE boundary curve - every object's\nboundary is set to that SAME curve\n(clears any per-object Own picks).", true,
			() => PickBoundaryForAllTargets(), isGlobal: true);
		var boundaryGroup = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 0, Items = { boundaryIcon } };

		var clearHistoryIcon = RowIconBtn(DrawHistoryIcon, "Clear every object's compute history.", true,
			() =>
			{
				// The prompt defaults to No, and any answer other than Yes returns before any
				// history is touched.
				if (MessageBox.Show(this, "Clear compute history for every object? This cannot be undone.", "Analyze View", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.No) != DialogResult.Yes)
					return;
				// Each cleared history is written back through `SaveResultToObject` so the stored
				// result matches what is shown.
				foreach (var t in _targets) { t.History.Clear(); SaveResultToObject(t); }
				RebuildTargetList();
			}, isGlobal: true);

		var computeAllIcon = RowIconBtn(DrawPlayIcon, "Compute the isovist sweep for every object.", true,
			() => StartComputeAll(), isGlobal: true);
		var stopAllIcon = RowIconBtn(
			(g, r, ink) =>
			{
				// Margins of 0.22 on each side plus a 0.56 side add up to the full glyph, so the
				// stop square is centred in it.
				var sq = new RectangleF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.22f, r.Width * 0.56f, r.Height * 0.56f);
				g.FillRectangle(ink, sq);
			},
			"Stop every object's in-progress compute.", true,
			() => { foreach (var t in _targets) t.Cts?.Cancel(); }, isGlobal: true);
		// The slot holds either the compute or the stop icon; both are created once here so
		// `RebuildTargetList` can switch the slot's content between the same two controls.
		_globalComputeSlot = new Panel { Content = computeAllIcon };
		_globalComputeIdleIcon = computeAllIcon;
		_globalComputeBusyIcon = stopAllIcon;

		var group = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center };
		// Spacers of `RowIconBtnSize` and `StatusColW` take the place of the per-row icon and
		// status columns so the global controls line up with the rows.
		group.Items.Add(new Panel { Width = RowIconBtnSize });
		group.Items.Add(AddObjectRow());
		group.Items.Add(new Panel { Width = StatusColW });
		group.Items.Add(_globalDensity);
		group.Items.Add(worldTargetGroup);
		if (!_quality) group.Items.Add(boundaryGroup);
		group.Items.Add(clearHistoryIcon);
		group.Items.Add(_globalComputeSlot);

		return new Panel { Content = group };
	}

	private Control BuildTargetColumnHeaderRow()
	{
		var group = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center };
		group.Items.Add(new Panel { Width = RowIconBtnSize });
		group.Items.Add(TargetSortableColHeader("Object", ObjectColW));
		group.Items.Add(new Panel { Width = StatusColW });
		group.Items.Add(TargetColHeader("Dens.", 36));
		group.Items.Add(TargetColHeader("Plane", 50));
		if (!_quality) group.Items.Add(TargetColHeader("Boundary", RowIconBtnSize));
		group.Items.Add(TargetColHeader("History", RowIconBtnSize));
		group.Items.Add(TargetColHeader("Compute", 55));
		return group;
	}

	private void RebuildTargetList()
	{
		// Returns before the list control exists, so calling it early is harmless.
		if (_targetList == null) return;
		// A null or removed selection falls back to the first target; with no targets the
		// selection is left as it was.
		if (_selectedTarget == null || !_targets.Contains(_selectedTarget))
		{
			if (_targets.Count > 0) _selectedTarget = _targets[0];
		}
		// The row-control and hairline caches are cleared together with the items so they hold
		// only the rows built in this pass.
		_targetList.Items.Clear();
		_targetRowControls.Clear();
		_targetBoundaryHairlines.Clear();
		for (int i = 0; i < _targets.Count; i++)
		{
			// Each row is preceded by a hairline keyed by its target's `Uid`, and one closing
			// hairline keyed by `Guid.Empty` follows the last row; for 3 targets that is 4
			// hairlines and 3 rows, 7 items. Only the first hairline takes the header line colour.
			var hairline = TargetBoundaryHairline(_targets[i].Uid);
			if (i == 0 && hairline.Control is Panel p) p.BackgroundColor = ZTheme.HeaderLineColor;
			_targetList.Items.Add(hairline);
			_targetList.Items.Add(new StackLayoutItem(BuildTargetRow(_targets[i]), HorizontalAlignment.Stretch, false));
		}
		if (_targets.Count > 0)
			_targetList.Items.Add(TargetBoundaryHairline(Guid.Empty));
		if (_targets.Count == 0)
			_targetList.Items.Add(new Label
			{
				Text = "(no objects added yet - click + Add Object above)",
				TextColor = ZTokens.HintColor,
				Font = ZTokens.HintFont,
				Wrap = WrapMode.Word,
				Width = 263
			});

		// The stop icon shows while any target has `Computing` set, otherwise the compute icon;
		// nothing is swapped if the global strip has not been built.
		if (_globalComputeSlot != null && _globalComputeIdleIcon != null && _globalComputeBusyIcon != null)
			_globalComputeSlot.Content = _targets.Any(t => t.Computing) ? _globalComputeBusyIcon : _globalComputeIdleIcon;

		UpdateOccluderCountLabel();
		// The conduit is given the same list object, not a copy.
		_conduit.Targets = _targets;
	}

	/// <summary>
	/// A disabled button gets no hover handlers and no mouse-up action, is never given a backdrop
	/// and draws in the muted ink; mouse-down is still marked handled. `badge` and `active` are
	/// fixed when the button is built.
	/// </summary>
	private static Drawable RowIconBtn(Action<Graphics, RectangleF, Color> drawIcon, string tip, bool enabled, Action act, int? badge = null, bool active = false, bool isGlobal = false)
	{
		// Transparent button: hover (or active) draws a rounded-square backdrop
		// (`ZTheme.HoverBg` / `ZTheme.ActiveBg`) around the icon.
		var d = new Drawable { Width = RowIconBtnSize, Height = RowIconBtnSize, ToolTip = tip, Enabled = enabled };
		// Hover state lives in this closure, one flag per button, and is read by the paint handler
		// on each redraw.
		bool hover = false;
		d.Paint += (s, e) =>
		{
			if ((hover || active) && enabled)
			{
				using var rr = new GraphicsPath();
				const float rad = 10f, inset = 1f;
				// Four 10-pixel arcs go clockwise from top-left (180°), top-right (270°),
				// bottom-right (0°) to bottom-left (90°); `CloseFigure` joins them with straight
				// edges into a rounded square inset by 1 pixel.
				rr.AddArc(inset, inset, rad, rad, 180, 90);
				rr.AddArc(d.Width - rad - 1, inset, rad, rad, 270, 90);
				rr.AddArc(d.Width - rad - 1, d.Height - rad - 1, rad, rad, 0, 90);
				rr.AddArc(inset, d.Height - rad - 1, rad, rad, 90, 90);
				rr.CloseFigure();
				e.Graphics.FillPath(active ? ZTheme.ActiveBg : ZTheme.HoverBg, rr);
			}
			var ink = enabled ? RowIconInk : RowIconMutedInk;
			const float pad = 4f;
			// The glyph box sits 4 pixels from the top-left corner with side `RowIconGlyphSize`,
			// and every `Draw*` helper draws within this rectangle.
			var glyphRect = new RectangleF(pad, pad, RowIconGlyphSize, RowIconGlyphSize);
			drawIcon(e.Graphics, glyphRect, ink);
			if (isGlobal)
				DrawGlobalMarker(e.Graphics, d.Width, d.Height);
			// A null, zero or negative badge draws nothing.
			if (badge is > 0)
			{
				// Counts above 99 show as "99+"; the pill is at least 11 pixels wide, otherwise
				// text width plus 4, and is pinned 1 pixel in from the top-right corner.
				var text = badge.Value > 99 ? "99+" : badge.Value.ToString();
				var bf = ZTokens.BadgeFont;
				var sz = e.Graphics.MeasureString(bf, text);
				float bw = Math.Max(11f, sz.Width + 4f);
				var bRect = new RectangleF(d.Width - bw - 1, 0, bw, 11f);
				using var bp = new GraphicsPath();
				bp.AddEllipse(bRect);
				e.Graphics.FillPath(RowIconBadgeBg, bp);
				e.Graphics.DrawText(bf, Colors.White, bRect.X + (bRect.Width - sz.Width) / 2f, bRect.Y + (bRect.Height - sz.Height) / 2f, text);
			}
		};
		if (enabled)
		{
			d.MouseEnter += (s, e) => { hover = true; d.Invalidate(); };
			d.MouseLeave += (s, e) => { hover = false; d.Invalidate(); };
		}
		// Marking mouse-down handled on every button, enabled or not, keeps the press from being
		// handled further by the platform.
		d.MouseDown += (s, e) => { e.Handled = true; };
		// The action runs on release of the primary button only.
		if (enabled) d.MouseUp += (s, e) => { if (e.Buttons == MouseButtons.Primary) act(); };
		return d;
	}

	private static Control PlanePairGroup(Control left, Control right)
	{
		return new StackLayout
		{
			Orientation = Orientation.Horizontal,
			Spacing = 0,
			Items = { left, right }
		};
	}

	/// <summary>
	/// Scales the box about its centre: 16×16 at (4,4) with 0.85 becomes 13.6×13.6 at (5.2,5.2).
	/// </summary>
	private static RectangleF ShrinkGlyphRect(RectangleF r, float factor = 0.85f)
	{
		var w = r.Width * factor;
		var h = r.Height * factor;
		return new RectangleF(r.X + (r.Width - w) / 2f, r.Y + (r.Height - h) / 2f, w, h);
	}

	// Globe — the "everything World" control for the global grid-plane strip.
	private static void DrawGlobeIcon(Graphics g, RectangleF r, Color ink)
	{
		r = ShrinkGlyphRect(r);
		var p = new Pen(ink, 1f);
		g.DrawEllipse(p, r);
		// The inner ellipse is 36% wide and starts at 32%, so it is centred (0.32 + 0.18 = 0.5)
		// and reads as a meridian; the two lines at a third and two thirds of the height stop 1
		// pixel short of the edges.
		g.DrawEllipse(p, new RectangleF(r.X + r.Width * 0.32f, r.Y, r.Width * 0.36f, r.Height));
		var eqY = r.Y + r.Height * 0.33f;
		var southY = r.Y + r.Height * 0.67f;
		g.DrawLine(p, r.X + 1f, eqY, r.Right - 1f, eqY);
		g.DrawLine(p, r.X + 1f, southY, r.Right - 1f, southY);
	}

	// The target grid outline over a faint sub-grid, plus a crosshair and a small dot in the ink color.
	private static Color TargetGridWireColor => ZTheme.TextOff;

	private static void DrawTargetIcon(Graphics g, RectangleF r, Color ink)
	{
		r = ShrinkGlyphRect(r);
		var grid = new Pen(TargetGridWireColor, 1f);
		g.DrawRectangle(grid, r);
		var sub = new Pen(TargetGridWireColor, 0.4f);
		var l = r.X; var right = r.Right; var t = r.Y; var b = r.Bottom;
		// Three lines each way, at quarters, split the outline into a 4×4 sub-grid.
		for (int i = 1; i < 4; i++)
		{
			var x = l + r.Width * i / 4f;
			g.DrawLine(sub, x, t, x, b);
			var y = t + r.Height * i / 4f;
			g.DrawLine(sub, l, y, right, y);
		}
		var cx = r.Center.X; var cy = r.Center.Y;
		var cross = new Pen(ink, 1f);
		// The crosshair runs only from the centre to the right edge and to the top edge, not
		// across the full box.
		g.DrawLine(cross, cx, cy, r.Right - 1f, cy);
		g.DrawLine(cross, cx, cy, cx, r.Y + 1f);
		var dot = 1.5f;
		g.FillEllipse(ink, cx - dot, cy - dot, dot * 2, dot * 2);
	}

	// Solid right-pointing triangle filled in the row icon ink.
	private static void DrawPlayIcon(Graphics g, RectangleF r, Color ink)
	{
		// The triangle spans 18% to 82% of the height on its left side and points to 84% of the
		// width at mid-height.
		var tri = new[]
		{
			new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.18f),
			new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.82f),
			new PointF(r.Right - r.Width * 0.16f, r.Center.Y)
		};
		g.FillPolygon(ink, tri);
	}

	private static void DrawBoundaryIcon(Graphics g, RectangleF r, Color ink)
	{
		r = ShrinkGlyphRect(r);
		// Five vertices make an irregular pentagon, outlined and not filled.
		var pts = new PointF[]
		{
			new(r.X + r.Width * 0.10f, r.Y + r.Height * 0.35f),
			new(r.X + r.Width * 0.55f, r.Y),
			new(r.Right, r.Y + r.Height * 0.30f),
			new(r.Right - r.Width * 0.15f, r.Bottom),
			new(r.X + r.Width * 0.25f, r.Bottom - r.Height * 0.10f)
		};
		g.DrawPolygon(new Pen(ink, 1f), pts);
	}

	// Two stacked sheets: the back one sits up-right, the front one is filled with `ZTheme.PageBg`
	// so it hides the back one's bottom-left edge, and carries two text lines.
	private static void DrawHistoryIcon(Graphics g, RectangleF r, Color ink)
	{
		var p = new Pen(ink, 1f);
		// The offset is 28% of the width; each sheet is 72% of the box, the back one shifted right
		// and the front one shifted down.
		var off = r.Width * 0.28f;
		var backRect = new RectangleF(r.X + off, r.Y, r.Width - off, r.Height - off);
		var frontRect = new RectangleF(r.X, r.Y + off, r.Width - off, r.Height - off);
		g.DrawRectangle(p, backRect);
		// The front sheet is filled before it is outlined so the back sheet's lines under it are
		// covered.
		g.FillRectangle(ZTheme.PageBg, frontRect);
		g.DrawRectangle(p, frontRect);
		var lineX1 = frontRect.X + frontRect.Width * 0.20f;
		var lineX2 = frontRect.Right - frontRect.Width * 0.20f;
		var lineY1 = frontRect.Y + frontRect.Height * 0.40f;
		var lineY2 = frontRect.Y + frontRect.Height * 0.65f;
		g.DrawLine(p, lineX1, lineY1, lineX2, lineY1);
		g.DrawLine(p, lineX1, lineY2, lineX2, lineY2);
	}

	private static void DrawSpinnerIcon(Graphics g, RectangleF r, Color ink, int percent)
	{
		var trackPen = new Pen(ZTheme.TextDisabled, 2f);
		g.DrawEllipse(trackPen, ShrinkGlyphRect(r, 0.8f));
		var arcPen = new Pen(Rhino.UI.EtoExtensions.ToEto(System.Drawing.Color.FromArgb(60, 170, 90)), 2f);
		// Percent is clamped to 0–100 before mapping to degrees; 25 gives a 90° arc from 12 to 3
		// o'clock.
		var sweep = Math.Clamp(percent, 0, 100) / 100f * 360f;
		var rect = ShrinkGlyphRect(r, 0.8f);
		g.DrawArc(arcPen, rect, -90f, sweep); // -90 = 12 o'clock, positive sweep = clockwise on-screen (+Y down)
	}

	private static void DrawGlobalMarker(Graphics g, float w, float h)
	{
		var d = 5f;
		// A 5-pixel dot in the bottom-right corner marks the buttons that act on every object.
		g.FillEllipse(RowIconBadgeBg, w - d, h - d, d, d);
	}

	private static Color RowIconInk => ZTheme.TextOff;
	private static Color RowIconHoverInk => ZTheme.Ink;
	private static Color RowIconMutedInk => ZTheme.TextDisabled;
	/// <summary>
	/// The badge background shares the hover ink colour.
	/// </summary>
	private static Color RowIconBadgeBg => RowIconHoverInk;

	/// <summary>
	/// Work runs in order: cancel computes, drop the fade timer, delete preview meshes, disable
	/// conduits and HUDs, close the side windows, then save settings. The `finally` still redraws
	/// the views and calls the base handler if any step throws.
	/// </summary>
	protected override void OnClosed(EventArgs e)
	{
		// Always runs, whatever closed the form.
		try
		{
			foreach (var t in _targets) t.Cts?.Cancel();
			_viewRangeFadeTimer?.Stop();
			_viewRangeFadeTimer = null;
			// Undo recording is turned off while the preview meshes are deleted and then restored
			// to its previous value.
			var wasUndoEnabled = _doc.UndoRecordingEnabled;
			_doc.UndoRecordingEnabled = false;
			foreach (var t in _targets)
			{
				if (t.PreviewMeshId.HasValue)
					_doc.Objects.Delete(t.PreviewMeshId.Value, true);
				// `PreviewMeshId` is cleared for every target, including those without a mesh.
				t.PreviewMeshId = null;
			}
			_doc.UndoRecordingEnabled = wasUndoEnabled;
			_conduit.Enabled = false;
			_rayConduit.Enabled = false;
			_scoredWindow?.Close();
			_scoredWindow = null;
			_resultsWindow?.Close();
			_resultsWindow = null;
			_wireHide.Enabled = false;
			_stats.SetActive(false);
			_colorBar.SetActive(false);
			_gaugeHud.SetActive(false);
			_histHud.SetActive(false);
			_safeFrameConduit.Enabled = false;
			CloseImagePreviewView();
			ZHudHover.Release();
			SaveSettings();
		}
		finally
		{
			_doc.Views.Redraw();
			base.OnClosed(e);
		}
	}

	/// <summary>
	/// Alpha 129 gives a semi-transparent default colour.
	/// </summary>
	private static readonly Color DefaultIsovistColor = Color.FromArgb(129, 1, 0, 255);

	/// <summary>
	/// The Custom entry carries a 0×0 size rather than fixed dimensions.
	/// </summary>
	private static readonly (string Label, int W, int H)[] SizeItems =
	{
		("Medium (1600x1200)", 1600, 1200),
		("Large (2048x1536)", 2048, 1536),
		("Custom", 0, 0)
	};

	private static readonly System.Drawing.Color OccluderPreviewColor =
		System.Drawing.Color.FromArgb(0x50, 0x66, 0xC2);

	private int HudContentBottomY(RhinoViewport vp)
	{
		// With the gauge HUD off, the bottom comes from the stats block: its Y position plus its
		// full height.
		var gaugeBottom = _gaugeHud.Enabled
			? _gaugeHud.ComputeBottomY(vp)
			: _gaugeHud.Stats.ComputePosition(vp).Item2 + _gaugeHud.Stats.ComputeFullHeight();
		if (!_histHud.Enabled || _histHud.Histogram == null || _histHud.Histogram.Count == 0)
			return gaugeBottom;
		const int titleH = 16;
		const int rowH = 18;
		// A non-empty histogram adds an 8-pixel gap, a 16-pixel title and 18 pixels per bin; a
		// gauge bottom of 200 with 5 bins gives 200 + 8 + 16 + 90 = 314.
		return gaugeBottom + 8 + titleH + _histHud.Histogram.Count * rowH;
	}

	internal static Control SetColWidth(Control c) { c.Width = ColW; return c; }

	private void OnOccluderModeSelected(object? a, EventArgs b)
	{
		// Only the mode at index 1 starts an occluder pick, queued to run after this handler
		// returns.
		if (_occluderMode.SelectedIndex == 1)
		{
			Application.Instance.AsyncInvoke(() => SelectOccluders());
		}
		// When coloured occluders are shown, the nudged mesh for the selected target is rebuilt
		// whatever mode was picked.
		if (_chkShowOccludersColored.Checked == true && _selectedTarget != null)
		{
			_wireHide.OccluderPreviewMesh = BuildNudgedOccluderMesh(_selectedTarget);
			_doc.Views.Redraw();
		}
	}

	private void OnViewRangeCheckedChanged(object? a, EventArgs b)
	{
		// Re-checking View Range cancels any pending hide and shows instantly.
		_viewRangeFadeTimer?.Stop();
		_viewRangeFadeTimer = null;
		_conduit.ShowMaxDistCircle = true;
		_doc.Views.Redraw();
	}

	private void OnViewRangeUnchecked(object? a, EventArgs b)
	{
		// Hides the range circle after a short delay.
		_viewRangeFadeTimer?.Stop();
		// Eto's `UITimer` interval is in seconds, so the circle hides half a second after
		// unchecking.
		_viewRangeFadeTimer = new UITimer { Interval = 0.5 };
		_viewRangeFadeTimer.Elapsed += (_, _) =>
		{
			// The timer stops and drops itself on its first tick so the hide happens only once.
			_viewRangeFadeTimer?.Stop();
			_viewRangeFadeTimer = null;
			_conduit.ShowMaxDistCircle = false;
			_doc.Views.Redraw();
		};
		_viewRangeFadeTimer.Start();
	}

	private void OnColorBtnChanged(object? a, EventArgs b)
	{
		if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
	}

	private void OnMetricSelected(object? a, EventArgs b)
	{
		_colorBar.Title = MetricName;
		_stats.Title = HudTitle;
		// The threshold control is enabled only while the metric at index 0 is selected.
		_gaugeThreshold.Enabled = _qMetric.SelectedIndex == 0;
		RecolorPreview();
	}

	private void OnGradientColorsChanged(object? a, EventArgs b)
	{
		RecolorPreview();
	}

	private void OnBoundsTintChanged()
	{
		RecolorPreview();
	}

	private void OnGridSubFadeChanged()
	{
		RecolorPreview();
	}

	// Two bars, one slot: the outdoor↔indoor switch swaps _gradientBarSlot's content.
	private void OnIsAreaChanged(object? a, EventArgs b)
	{
		// After the swap the HUD title, value label, selected target's stats and preview colours
		// are all refreshed for the new mode.
		_gradientBarSlot.Content = IsAreaMetric ? _areaBarRow : _outdoorBarRow;
		_stats.Title = HudTitle;
		UpdateIsovistValueLabel();
		if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
		RecolorPreview();
	}

	private void OnShowGridChanged(object? a, EventArgs b)
	{
		_wireHide.ShowGrid = _chkShowGrid.Checked == true;
		_doc.Views.Redraw();
	}

	private void OnShowOccludersChanged(object? a, EventArgs b)
	{
		RecolorPreview();
	}

	private void OnShowPointLabelsChanged(object? a, EventArgs b)
	{
		RebuildPointLabels();
	}

	private void OnShowOccludersColoredChanged(object? a, EventArgs b)
	{
		UpdateOccluderPreview();
	}

	private void OnShowIsovistClicked(object? a, EventArgs b)
	{
		Application.Instance.AsyncInvoke(() => PickAndShowIsovist());
	}

	private void OnClearIsovistClicked(object? a, EventArgs b)
	{
		ClearShownIsovist();
	}

	private void OnExportIsovistClicked(object? a, EventArgs b)
	{
		Application.Instance.AsyncInvoke(() => PickAndExportIsovist());
	}

	private void OnLabelCheckedChanged(object? a, EventArgs b)
	{
		_stats.Enabled = _chkLabel.Checked == true;
		UpdateExportPreview();
	}

	private void OnGradientCheckedChanged(object? a, EventArgs b)
	{
		_colorBar.Enabled = _chkGradient.Checked == true;
		UpdateExportPreview();
	}

	private void OnExportOptionChanged(object? a, EventArgs b)
	{
		UpdateExportPreview();
	}

	private void OnShowVerdictGaugeChanged(object? a, EventArgs b)
	{
		_gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;
		if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
	}

	private void OnShowBinHistogramChanged(object? a, EventArgs b)
	{
		_histHud.Enabled = _chkShowBinHistogram.Checked == true;
		if (_selectedTarget != null) UpdateHudStats(_selectedTarget);
	}

	private void ApplyIsovistColor()
	{
		var c = _isovistColor.Value;
		// Only the RGB parts of the picked colour are used: the outline is opaque, the fill uses
		// alpha 26 and the rays alpha 120.
		IsovistHoverConduit.IsovistColor = System.Drawing.Color.FromArgb(c.Rb, c.Gb, c.Bb);
		IsovistHoverConduit.IsovistFillColor = System.Drawing.Color.FromArgb(26, c.Rb, c.Gb, c.Bb);
		IsovistHoverConduit.RayColor = System.Drawing.Color.FromArgb(120, c.Rb, c.Gb, c.Bb);
		_doc.Views.Redraw();
	}

	private void OnIsovistColorChanged(object? a, EventArgs b)
	{
		ApplyIsovistColor();
	}

	private void OnSizeSelected(object? a, EventArgs b)
	{
		// Choosing Custom seeds width and height from the active viewport when both are positive;
		// otherwise the previous custom values stay.
		if (IsCustomSize)
		{
			var view = _doc.Views.ActiveView;
			if (view != null)
			{
				var vpSize = view.ActiveViewport.Size;
				if (vpSize.Width > 0 && vpSize.Height > 0)
				{
					_customW.Value = vpSize.Width;
					_customH.Value = vpSize.Height;
				}
			}
		}
		// The export items are rebuilt before the preview is updated and resized.
		RebuildExportItems();
		UpdateExportPreview();
		ResizeImagePreviewView();
	}

	private void OnCustomSizeChanged(object? a, EventArgs b)
	{
		UpdateExportPreview();
		ResizeImagePreviewView();
	}

	private void OnExportDpiChanged(object? a, EventArgs b)
	{
		UpdateExportPreview();
		ResizeImagePreviewView();
	}

	private void OnImagePreviewToggled(object? a, EventArgs b)
	{
		if (_chkImagePreview.Checked == true)
			OpenImagePreviewView();
		else
			CloseImagePreviewView();
	}

	private void OnExportClicked(object? a, EventArgs b)
	{
		ExportPng();
	}

	private void OnGlobalDensityChanged(object? a, EventArgs e)
	{
		// Each target takes the global density, has its grid preview rebuilt and is saved back;
		// the list is rebuilt once after all targets.
		foreach (var t in _targets)
		{
			t.GridDensity = _globalDensity.Value;
			RebuildGridPreview(t);
			SaveResultToObject(t);
		}
		RebuildTargetList();
	}
}
