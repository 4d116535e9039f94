using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik.UI
{
    /// <summary>
    /// The plug-in's theme: Auto / Light / Dark mode and the resolved colours every control
    /// and conduit reads. Colours come from ZThemePalette (the user-editable token store) for
    /// the active mode; resolved values are cached until InvalidateCache() is called.
    /// </summary>
    public static class ZTheme
    {
        /// <summary>
        /// Auto takes its look from Rhino; Light and Dark force the palette.
        /// </summary>
        public enum Mode { Auto, Light, Dark }

        const string ModeKey = "ZTheme_Mode";

        static readonly object _lock = new object();
        static readonly Dictionary<string, Color> _cache = new Dictionary<string, Color>();
        static readonly Dictionary<Window, int> _lockedWidths = new Dictionary<Window, int>();
        static Mode? _mode;

        /// <summary>The chosen mode, kept through ZSessionSettings like the palette.</summary>
        public static Mode CurrentMode
        {
            get
            {
                // Read once, then held in _mode. Enum.TryParse also accepts numeric strings such
                // as "7", so IsDefined is what sends out-of-range values to Auto. An empty or
                // unreadable stored value also gives Auto.
                if (_mode == null)
                    _mode = Enum.TryParse(ZSessionSettings.Instance.GetString(ModeKey, ""), out Mode m) && Enum.IsDefined(m) ? m : Mode.Auto;
                return _mode.Value;
            }
            set
            {
                // Setting the same mode again writes no setting and keeps the cache.
                if (_mode == value) return;
                _mode = value;
                ZSessionSettings.Instance.SetString(ModeKey, value.ToString());
                InvalidateCache();
            }
        }

        /// <summary>Dark palette in use: Dark mode, or Auto while Rhino runs dark.</summary>
        public static bool IsDark => CurrentMode switch
        {
            Mode.Dark => true,
            Mode.Light => false,
            _ => RhinoIsDark(),
        };

        // Rhino's stand-in exposes no dark-mode setting: Auto follows Rhino's default light look.
        static bool RhinoIsDark() => false;

        /// <summary>Drops the resolved colours so the next read picks up palette or mode edits.</summary>
        public static void InvalidateCache()
        {
            // This is the same lock that guards _lockedWidths.
            lock (_lock) _cache.Clear();
        }

        /// <summary>Resolved palette colour of <paramref name="token"/> in the active mode.</summary>
        internal static Color Token(string token)
        {
            // The mode is read before the lock is taken. The "D:"/"L:" prefix keeps light and dark
            // entries apart, so a mode switch between reads can never return the other palette's
            // colour.
            bool dark = IsDark;
            string key = (dark ? "D:" : "L:") + token;
            lock (_lock)
            {
                if (!_cache.TryGetValue(key, out var c))
                {
                    c = Color.Parse(ZThemePalette.Get(token, dark));
                    _cache[key] = c;
                }
                return c;
            }
        }

        /// <summary>
        /// The alpha given here replaces c's own alpha; it is on the 0–255 scale.
        /// </summary>
        static Color WithAlpha(Color c, int alpha) => Color.FromArgb(c.Rb, c.Gb, c.Bb, alpha);

        /// <summary>
        /// RGB moves from a toward b by t, and a's alpha is kept while b's alpha plays no part. For
        /// example, black mixed with white at 0.15 gives 255 × 0.15 = 38.25, which rounds to 38 per
        /// channel.
        /// </summary>
        static Color Mix(Color a, Color b, float t) => Color.FromArgb(
            (int)Math.Round(a.Rb + (b.Rb - a.Rb) * t),
            (int)Math.Round(a.Gb + (b.Gb - a.Gb) * t),
            (int)Math.Round(a.Bb + (b.Bb - a.Bb) * t),
            (int)Math.Round(a.A * 255));

        /// <summary>
        /// Eto keeps alpha as a 0–1 float, while System.Drawing wants 0–255.
        /// </summary>
        static System.Drawing.Color ToSd(Color c) => System.Drawing.Color.FromArgb((int)Math.Round(c.A * 255), c.Rb, c.Gb, c.Bb);

        // ---- Colours ----
        public static Color Ink => Token("Ink");
        /// <summary>
        /// Token names differ from some property names: TextOff reads "Text", GroupBorder reads
        /// "GroupLine" and HeaderLineColor reads "Border".
        /// </summary>
        public static Color TextOff => Token("Text");
        public static Color TextOn => Token("TextOn");
        public static Color TextDisabled => Token("TextDisabled");
        public static Color RowNameColor => Token("RowNameColor");
        public static Color RowSelBg => Token("RowSelBg");
        public static Color PageBg => Token("PageBg");
        public static Color TrackBg => Token("TrackBg");
        public static Color GroupBorder => Token("GroupLine");
        public static Color TableLineColor => Token("TableLine");
        public static Color HeaderLineColor => Token("Border");
        public static Color StatusFail => Token("StatusFail");

        /// <summary>Hover overlay: Ink at alpha 55 (as the theme settings dialog previews it).</summary>
        public static Color HoverBg => WithAlpha(Ink, 55);

        /// <summary>Pressed/active overlay: Ink at alpha 90 (light) or 130 (dark).</summary>
        public static Color ActiveBg => WithAlpha(Ink, IsDark ? 130 : 90);

        /// <summary>Ink fill under the pointer: Ink lifted 15% toward white.</summary>
        public static Color FillHoverColor => Mix(Ink, Colors.White, 0.15f);

        /// <summary>
        /// These are for APIs that take System.Drawing.Color rather than Eto colours.
        /// </summary>
        public static System.Drawing.Color StatusFailSD => ToSd(Token("StatusFail"));
        public static System.Drawing.Color StatusGoodSD => ToSd(Token("StatusGood"));

        /// <summary>Disabled variant of a text or line colour: 45% of its opacity.</summary>
        public static Color Dim(Color c) => WithAlpha(c, (int)Math.Round(c.A * 255 * 0.45f));

        /// <summary>Disabled variant of a fill: halfway toward the page background, kept opaque.</summary>
        public static Color DimFill(Color c) => Mix(c, PageBg, 0.5f);

        /// <summary>Faint wash of a colour for icon interiors: 25% of its opacity.</summary>
        public static Color Translucent(Color c) => WithAlpha(c, (int)Math.Round(c.A * 255 * 0.25f));

        /// <summary>WPF colour from a palette hex "#AARRGGBB" (or "#RRGGBB").</summary>
        public static System.Windows.Media.Color ToMediaColor(string hex)
        {
            // A null input is treated as empty. Six digits get an opaque "FF" alpha, so "#336699"
            // becomes "FF336699".
            string h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length == 6) h = "FF" + h;
            // Any other length, or non-hex text, falls back to opaque black rather than throwing.
            if (h.Length != 8 || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out uint v))
                v = 0xFF000000;
            // The bytes are shifted out in the order A, R, G, B from the packed value.
            return System.Windows.Media.Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        // ---- Windows ----

        /// <summary>Themes a window and its controls: page background, text and field colours.</summary>
        public static void Apply(Window window)
        {
            if (window == null) return;
            window.BackgroundColor = PageBg;
            ApplyTree(window);
        }

        /// <summary>Early pass before the native window first paints: only the background.</summary>
        public static void PreApply(Window window)
        {
            if (window == null) return;
            window.BackgroundColor = PageBg;
        }

        /// <summary>Re-themes controls added or rebuilt after the window was shown.</summary>
        public static void RefreshLate(Window window) => Apply(window);

        /// <summary>Keeps the window at its current width; only the height stays resizable.</summary>
        public static void LockHorizontalResize(Window window)
        {
            if (window == null) return;
            // Width can still be 0 before the native window exists, so the client width is used
            // instead.
            int width = window.Width > 0 ? window.Width : window.ClientSize.Width;
            // With no known width there is nothing to lock to, and no handlers are attached.
            if (width <= 0) return;
            lock (_lock)
            {
                // A repeat call only updates the stored width, so each window gets one pair of
                // handlers.
                if (_lockedWidths.ContainsKey(window)) { _lockedWidths[window] = width; return; }
                _lockedWidths[window] = width;
            }
            // This stops the window shrinking below the locked width. The existing minimum height
            // is kept, clamped to at least 0.
            window.MinimumSize = new Size(width, Math.Max(0, window.MinimumSize.Height));
            window.SizeChanged += (s, e) =>
            {
                int w;
                // Assigning Width raises SizeChanged again, but the widths then match, so the
                // handler stops there.
                lock (_lock) w = _lockedWidths[window];
                if (window.Width != w) window.Width = w;
            };
            // Dropping the entry on close stops the dictionary from keeping closed windows alive.
            window.Closed += (s, e) => { lock (_lock) _lockedWidths.Remove(window); };
        }

        /// <summary>
        /// The tree is walked depth-first and every nested container is recursed into. Controls of
        /// other types keep their colours.
        /// </summary>
        static void ApplyTree(Container container)
        {
            foreach (var c in container.Controls)
            {
                switch (c)
                {
                    case ZCheckBox zc:
                        zc.TextColor = zc.VisualDim ? TextDisabled : TextOff;
                        break;
                    // Only pill-style ZButtons are recoloured; other ZButtons are left as they
                    // are.
                    case ZButton zb when zb.PillStyle:
                        zb.BackgroundColor = TrackBg;
                        zb.TextColor = zb.Enabled ? TextOff : TextDisabled;
                        break;
                    case TextBox tb:
                        tb.BackgroundColor = Token("Bg");
                        tb.TextColor = Token("Text");
                        break;
                }
                if (c is Container inner) ApplyTree(inner);
            }
        }
    }
}
