/*
 * Edits a list of colour stops that it shares with its owner. It paints the gradient with Sample,
 * draws a grip for each stop, and changes the list in place on drag, double-click, colour pick,
 * mirror or preset, calling onChanged after each change to the stops. Stop positions run from 0 to
 * 1 and map to pixels through a track inset from both edges. Grips at 0 or 1 cannot move, so the
 * ends stay anchors. Presets are built-in gradients plus user gradients, and the user gradients
 * are kept in the plug-in settings as one text value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using static BrabeVik.ZElevationEngine;

namespace BrabeVik
{
    /// <summary>
    /// Gradient editor strip: the colour bar plus draggable grip squares mapped to a 0–1 range.
    /// Grips are draggable, the two ends are fixed, and double-clicking the strip adds a grip
    /// (or removes it on an existing grip). Right-click a grip to change its colour, or the
    /// strip for presets.
    /// </summary>
    internal class GradientBar : Drawable
    {
        /// <summary>
        /// This is the caller's list, not a copy, so every edit here is visible to the owner, which
        /// is told through _onChanged.
        /// </summary>
        private readonly List<Stop> _stops;
        private readonly Action _onChanged;
        /// <summary>
        /// Grip square side in pixels; each grip is drawn with a 1-pixel white ring and a 1-pixel
        /// black ring around it.
        /// </summary>
        private const int GripW = 8;
        /// <summary>
        /// Horizontal distance in pixels within which a click counts as hitting a grip.
        /// </summary>
        private const int HitPad = 5;
        /// <summary>
        /// Inset on both sides of the track. It is wider than half a ringed grip (4 + 2 = 6), so
        /// grips at 0 and 1 are drawn fully inside the bar.
        /// </summary>
        private const float GripMargin = 8f;
        private const float Radius = 1f;

        public GradientBar(List<Stop> stops, Action onChanged)
        {
            _stops = stops;
            _onChanged = onChanged;
            Height = 18;
            MouseDown += OnDown;
            MouseMove += OnMove;
            MouseUp += (_, _) => _drag = -1;
        }

        /// <summary>
        /// Clamped to at least 1, so a control with zero width still gives a positive track and
        /// divisor.
        /// </summary>
        private int BandW => Math.Max(1, Size.Width);
        private float PosToX(double p)
        {
            // The track is the width minus one pixel and both margins. For example, a width of 200
            // gives a track of 183, so position 0.5 lands at 8 + 91.5 = 99.5.
            float track = Math.Max(1f, BandW - 1 - 2 * GripMargin);
            return GripMargin + (float)p * track;
        }
        /// <summary>
        /// Inverse of PosToX, clamped so clicks in the margins give 0 or 1. At width 200, x = 99.5
        /// gives 0.5 and x = 3 gives 0.
        /// </summary>
        private double XToPos(float x)
        {
            float track = Math.Max(1f, BandW - 1 - 2 * GripMargin);
            return Math.Clamp((x - GripMargin) / track, 0, 1);
        }
        /// <summary>Ends are the fixed colour anchors — never draggable.</summary>
        private bool IsEnd(int i) => _stops[i].Pos <= 0.0001 || _stops[i].Pos >= 0.9999;

        /// <summary>
        /// Returns the first stop in list order whose grip centre is within HitPad pixels of the
        /// point, or -1 if there is none. Only X is compared, so any height on the strip can hit.
        /// </summary>
        private int HitGrip(PointF pt)
        {
            for (int i = 0; i < _stops.Count; i++)
                if (Math.Abs(PosToX(_stops[i].Pos) - pt.X) <= HitPad) return i;
            return -1;
        }

        /// <summary>
        /// Index of the stop being dragged, or -1 when idle. It is set on mouse down over a grip
        /// that is not an end and cleared on mouse up.
        /// </summary>
        private int _drag = -1;

        /// <summary>
        /// Builds four corner arcs, clockwise from the top-left corner, and then closes the figure.
        /// </summary>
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

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            float by = 0.5f, band = Height - 1f;
            int bw = BandW;
            // Band is clipped to a slightly rounded rectangle.
            var clip = RoundedRect(new RectangleF(0.5f, by, bw - 1, band), Radius);
            g.SaveTransform();
            g.SetClip(clip);
            for (int px = 0; px < bw; px++)
            {
                // Paints one 1-pixel column per x, sampled at px / (bw - 1), so the first column
                // samples 0 and the last samples exactly 1; with bw 200, column 99 samples about
                // 0.497. These columns span the full width, while grips sit on the inset track
                // from PosToX.
                double p = (double)px / Math.Max(1, bw - 1);
                var c = Sample(_stops, p);
                g.FillRectangle(Color.FromArgb(c.R, c.G, c.B), px, by, 1, band);
            }
            foreach (var s in _stops)
            {
                float x = PosToX(s.Pos);
                float gs = Math.Min(GripW, band);  // grip kept square
                // Centres the grip vertically. With Height 18 the band is 17, the grip side is 8
                // and gy = 0.5 + 4.5 = 5.
                float gy = by + (band - gs) / 2f;
                // Three fills from the outside in: black halo, white ring, then the stop colour,
                // so grips stand out on any band colour.
                g.FillRectangle(Colors.Black, x - gs / 2f - 2, gy - 2, gs + 4, gs + 4);
                g.FillRectangle(Colors.White, x - gs / 2f - 1, gy - 1, gs + 2, gs + 2);
                g.FillRectangle(Color.FromArgb(s.Col.R, s.Col.G, s.Col.B), x - gs / 2f, gy, gs, gs);
            }
            g.RestoreTransform();
            g.DrawPath(Colors.Black, clip);
        }

        private void OnDown(object? sender, MouseEventArgs e)
        {
            int h = HitGrip(e.Location);
            // Right-click opens a menu instead of starting a drag: the colour menu over a grip,
            // the preset menu elsewhere. The point is converted to screen coordinates because both
            // popups are placed at a screen anchor.
            if (e.Buttons == MouseButtons.Alternate)
            {
                if (h >= 0) ShowChangeColorMenu(h, PointToScreen(e.Location));
                else PresetMenu(PointToScreen(e.Location));
                return;
            }
            // End grips never start a drag; for other grips, mouse down only records the index,
            // and the movement happens in OnMove.
            if (h >= 0 && !IsEnd(h)) _drag = h;
        }

        private void OnMove(object? sender, MouseEventArgs e)
        {
            if (_drag < 0) return;
            // Clamping to 0.001–0.999 keeps a dragged stop off 0 and 1, so IsEnd (≤0.0001 or
            // ≥0.9999) never turns it into a fixed anchor and it stays draggable and removable.
            double p = Math.Clamp(XToPos(e.Location.X), 1e-3, 1 - 1e-3);
            // Replaces the stop at the same index and keeps its colour; the list order is not
            // changed during the drag.
            _stops[_drag] = new Stop(p, _stops[_drag].Col);
            Invalidate();
            _onChanged();
        }

        /// <summary>Right-click a grip to change its colour; right-click the strip for presets.
        /// </summary>
        private void ShowChangeColorMenu(int idx, PointF screenAnchor)
        {
            // The callback runs only when the row is picked. It reads the stop at idx at that
            // moment and opens the colour dialog owned by this control.
            var popup = new SingleItemPopup("Change Color…", screenAnchor, () =>
            {
                var cur = _stops[idx].Col;
                var dlg = new ColorDialog { Color = Eto.Drawing.Color.FromArgb(cur.R, cur.G, cur.B) };
                if (dlg.ShowDialog(this) == DialogResult.Ok)
                {
                    var c = dlg.Color;
                    // Eto colour channels are floats from 0 to 1, so multiplying by 255 and
                    // truncating converts them back; for example, 0.5 becomes 127. The position is
                    // kept and only the colour changes.
                    _stops[idx] = new Stop(_stops[idx].Pos,
                        System.Drawing.Color.FromArgb((int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255)));
                    Invalidate();
                    _onChanged();
                }
            });
            popup.Show();
        }

        /// <summary>Double-click the band to add a grip at that position (sampled colour) or
        /// remove the grip under the cursor (keeping at least 2 stops).</summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int h = HitGrip(e.Location);
            // On a grip, the stop is removed only if it is not an end and more than two stops
            // remain; otherwise the double-click changes nothing.
            if (h >= 0)
            {
                if (!IsEnd(h) && _stops.Count > 2)
                {
                    _stops.RemoveAt(h);
                    Invalidate();
                    _onChanged();
                }
            }
            else
            {
                // Off a grip, a stop is added at the clicked position, coloured with what Sample
                // returns there, so the band looks the same. The new stop is appended to the end
                // of the list.
                double p = Math.Clamp(XToPos(e.Location.X), 1e-3, 1 - 1e-3);
                _stops.Add(new Stop(p, Sample(_stops, p)));
                Invalidate();
                _onChanged();
            }
            // The event is marked handled in both branches, even when nothing changed.
            e.Handled = true;
        }

        /// <summary>Mirror the whole gradient in place.</summary>
        public void Mirror()
        {
            // Each position p becomes 1 - p and then the list is reversed, so an ascending list
            // stays ascending. For example, 0, 0.3, 1 becomes 0, 0.7, 1.
            for (int i = 0; i < _stops.Count; i++)
                _stops[i] = new Stop(1.0 - _stops[i].Pos, _stops[i].Col);
            _stops.Reverse();
            Invalidate();
            _onChanged();
        }

        /// <summary>Tiny left/right-arrows button that mirrors the gradient bar above it.</summary>
        public static Control MirrorButton(GradientBar bar)
        {
            var c = new Drawable
            {
                Width = 18, Height = 18,
                ToolTip = "Mirror the gradient",
            };
            // These flags are captured by the lambdas below, so each button created keeps its own
            // state.
            bool hover = false, pressed = false;
            c.Paint += (_, e) =>
            {
                var g = e.Graphics;
                var rect = new RectangleF(0.5f, 0.5f, 17f, 17f);
                using var rrect = ZIcons.RoundedRectPath(rect, 1f);
                g.FillPath(ZDialog.IconBtnFill(hover, pressed), rrect);
                g.DrawPath(ZDialog.IconBtnBorder(hover, pressed), rrect);
                ZIcons.DrawSwapArrows(g, rect, ZDialog.IconBtnFg);
            };
            c.MouseEnter += (_, _) => { hover = true; c.Invalidate(); };
            c.MouseLeave += (_, _) => { hover = false; c.Invalidate(); };
            // Marks the press handled; the mirror itself waits for the mouse up.
            c.MouseDown += (_, e) => { pressed = true; c.Invalidate(); e.Handled = true; };
            c.MouseUp += (_, e) =>
            {
                pressed = false;
                // Only a primary-button release mirrors the gradient, but pressed is cleared for
                // any button.
                if (e.Buttons == MouseButtons.Primary) bar.Mirror();
                c.Invalidate();
            };
            return c;
        }

        /// <summary>A fixed menu action: "" value entries become separator lines.</summary>
        private void PresetMenu(PointF screenAnchor)
        {
            // Each row holds its text, the stops to apply, a separator flag, and an optional
            // action that runs instead of applying stops.
            var items = new List<(string Text, Stop[]? Values, bool Separator, Action? Action)>();
            foreach (var (name, stops) in Builtin)
                items.Add((name, stops, false, null));
            var user = LoadUserPresets();
            var userNames = new HashSet<string>(user.Select(u => u.Name), StringComparer.OrdinalIgnoreCase);
            // User presets get their own section, preceded by a separator, only when at least one
            // exists.
            if (user.Count > 0)
            {
                items.Add(("", null, true, null));
                foreach (var (name, stops) in user)
                    items.Add((name, stops, false, null));
            }
            items.Add(("", null, true, null));
            items.Add(("Save Current as Preset…", null, false, SaveCurrentAsPreset));
            // The case-insensitive set of user preset names and DeleteUserPreset go to the popup
            // along with Apply.
            var popup = new GradientPresetPopup(items, screenAnchor, Apply, userNames, DeleteUserPreset);
            popup.Show();
        }

        private void Apply(Stop[] stops)
        {
            // Refills the same list instance instead of replacing it, because the owner holds a
            // reference to that list.
            _stops.Clear();
            foreach (var s in stops) _stops.Add(s);
            Invalidate();
            _onChanged();
        }

        // Presets persist as a single settings string — "Name|pos,RRGGBB;pos,RRGGBB", one preset
        // per line
        private const string PresetKey = "GradientUserPresets";

        /// <summary>
        /// Reloads the presets, removes every entry with this name ignoring case, and writes the
        /// whole list back.
        /// </summary>
        private static void DeleteUserPreset(string name)
        {
            var list = LoadUserPresets();
            list.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            SaveUserPresets(list);
        }

        private void SaveCurrentAsPreset()
        {
            // Stops here if the edit box is cancelled or the name is blank.
            if (!Rhino.UI.Dialogs.ShowEditBox("Save Preset", "Preset name:", "My Gradient", false, out string name)) return;
            if (string.IsNullOrWhiteSpace(name)) return;
            // '|' separates the name from its stops and a newline separates presets in the stored
            // text, so both are replaced to keep the name from breaking the format on reload.
            name = name.Replace('|', '/').Replace('\n', ' ').Trim();
            var list = LoadUserPresets();
            // Saving under an existing name, ignoring case, replaces that preset, and the new one
            // goes at the end. ToArray stores a snapshot, so later edits on the bar don't change
            // the saved preset.
            list.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            list.Add((name, _stops.ToArray()));
            SaveUserPresets(list);
        }

        private static List<(string Name, Stop[] Stops)> LoadUserPresets()
        {
            var list = new List<(string, Stop[])>();
            // Without a plug-in instance or a stored value this yields an empty string, which
            // gives an empty list.
            string? data = BrabeVikPlugIn.Instance?.Settings.GetString(PresetKey, "") ?? "";
            foreach (var line in data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The name is everything before the first '|'. Lines without a '|' are skipped, as
                // are presets with fewer than two stops that parse.
                int bar = line.IndexOf('|');
                if (bar < 0) continue;
                string name = line.Substring(0, bar);
                var stops = ParseStops(line.Substring(bar + 1));
                if (stops.Length >= 2) list.Add((name, stops));
            }
            return list;
        }

        private static void SaveUserPresets(List<(string Name, Stop[] Stops)> list)
        {
            // Without a plug-in instance nothing is stored.
            if (BrabeVikPlugIn.Instance == null) return;
            var lines = list.Select(p => p.Name + "|" + SerializeStops(p.Stops));
            BrabeVikPlugIn.Instance.Settings.SetString(PresetKey, string.Join("\n", lines));
        }

        /// <summary>
        /// Positions use the invariant culture, so a decimal comma never clashes with the comma
        /// before the colour. For example, stops at 0 black and 0.5 cyan give
        /// "0,000000;0.5,00FFFF".
        /// </summary>
        private static string SerializeStops(Stop[] stops) =>
            string.Join(";", stops.Select(s =>
                $"{s.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture)},{s.Col.R:X2}{s.Col.G:X2}{s.Col.B:X2}"));

        private static Stop[] ParseStops(string str)
        {
            var result = new List<Stop>();
            foreach (var entry in str.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An entry needs exactly a position and a colour; malformed entries are skipped
                // one by one, and the rest of the preset still loads.
                var parts = entry.Split(',');
                if (parts.Length != 2) continue;
                if (!double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out double pos)) continue;
                try
                {
                    // Parses the colour as hex and unpacks it into bytes: "00FFFF" becomes
                    // 0x00FFFF, giving R 0, G 255, B 255. Text that isn't hex throws into the
                    // empty catch, so only that entry is dropped.
                    int rgb = Convert.ToInt32(parts[1], 16);
                    result.Add(new Stop(pos, System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)));
                }
                catch { }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Shown first in the preset menu, in this order. Each one starts at position 0 and ends at
        /// 1, so its end grips are fixed anchors.
        /// </summary>
        private static readonly (string Name, Stop[] Stops)[] Builtin =
        {
            ("Grayscale", new[] { new Stop(0, System.Drawing.Color.Black), new Stop(1, System.Drawing.Color.White) }),
            // Viridis with true cyan swapped in at the midpoint
            ("Viridis Cyan", new[]
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(68, 1, 84)),
                new Stop(0.50, System.Drawing.Color.FromArgb(0, 255, 255)),
                new Stop(0.60, System.Drawing.Color.FromArgb(94, 201, 98)),
                new Stop(1.00, System.Drawing.Color.FromArgb(253, 231, 37)),
            }),
            ("Terrain", new[]
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(0, 102, 51)),
                new Stop(0.50, System.Drawing.Color.FromArgb(230, 215, 140)),
                new Stop(1.00, System.Drawing.Color.FromArgb(120, 70, 40)),
            }),
            ("Blue to Red", new[]
            {
                new Stop(0, System.Drawing.Color.FromArgb(0, 0, 255)),
                new Stop(1, System.Drawing.Color.FromArgb(255, 0, 0)),
            }),
            ("Slope Safe→Steep", new[]               // green → amber → orange → red
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(30, 140, 60)),
                new Stop(0.50, System.Drawing.Color.FromArgb(240, 200, 40)),
                new Stop(0.80, System.Drawing.Color.FromArgb(230, 110, 30)),
                new Stop(1.00, System.Drawing.Color.FromArgb(190, 20, 20)),
            }),
            ("Cool → Warm", new[]                    // blue → near-white neutral → red
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(30, 60, 170)),
                new Stop(0.50, System.Drawing.Color.FromArgb(245, 245, 245)),
                new Stop(1.00, System.Drawing.Color.FromArgb(190, 30, 30)),
            }),
            ("Red → White → Green", new[]            // red → near-white neutral → green
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(190, 30, 30)),
                new Stop(0.50, System.Drawing.Color.FromArgb(245, 245, 245)),
                new Stop(1.00, System.Drawing.Color.FromArgb(30, 158, 74)),
            }),
            ("Rainbow", new[]
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(32, 32, 160)),
                new Stop(0.25, System.Drawing.Color.FromArgb(32, 160, 230)),
                new Stop(0.50, System.Drawing.Color.FromArgb(48, 200, 120)),
                new Stop(0.75, System.Drawing.Color.FromArgb(230, 208, 32)),
                new Stop(1.00, System.Drawing.Color.FromArgb(208, 32, 32)),
            }),
            ("Enclosed to Sky", new[]
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(43, 27, 77)),
                new Stop(0.20, System.Drawing.Color.FromArgb(122, 59, 143)),
                new Stop(0.40, System.Drawing.Color.FromArgb(228, 87, 122)),
                new Stop(0.60, System.Drawing.Color.FromArgb(249, 160, 63)),
                new Stop(0.80, System.Drawing.Color.FromArgb(255, 226, 154)),
                new Stop(1.00, System.Drawing.Color.FromArgb(191, 233, 255)),
            }),
            ("Indigo to Amber Sky", new[]
            {
                new Stop(0.00, System.Drawing.Color.FromArgb(34, 37, 75)),
                new Stop(0.25, System.Drawing.Color.FromArgb(61, 90, 158)),
                new Stop(0.50, System.Drawing.Color.FromArgb(93, 180, 176)),
                new Stop(0.75, System.Drawing.Color.FromArgb(242, 200, 121)),
                new Stop(1.00, System.Drawing.Color.FromArgb(255, 241, 208)),
            }),
        };
    }
}
