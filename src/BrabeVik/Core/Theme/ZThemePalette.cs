using System.Collections.Generic;
using Eto.Drawing;

namespace BrabeVik
{
    /// <summary>
    /// User-editable overlay on top of ZTheme's compile-time palette. Values persist via
    /// ZSessionSettings (one key per mode+token, e.g. "ZTheme_Light_Ink").
    /// </summary>
    public static class ZThemePalette
    {
        /// <summary>Tokens the user can edit (shown as swatch rows in ZThemeSettingsDialog).</summary>
        public static readonly string[] TokenNames =
        {
            "Ink", "Border", "GroupLine", "TableLine", "Text", "Bg",
            "ScrollThumb", "ScrollTrack", "StatusGood", "StatusFail",
            "PageBg", "TrackBg", "RowNameColor", "TextDisabled", "TextOn",
        };

        /// <summary>
        /// Tokens that are NOT editable — values are DERIVED from the Ink accent (so picking
        /// a different Ink automatically recolors every state). When a caller asks for one of
        /// these, Get/Set delegate to the derivation below instead of the stored palette.
        /// </summary>
        public static readonly string[] DerivedTokenNames =
        {
            "Hover", "HoverBorder", "Sel", "RowSelBg",
        };

        /// <summary>
        /// Default values are opaque #AARRGGBB strings; DeriveFromInk and the dialog's hex labels
        /// rely on that form.
        /// </summary>
        static readonly Dictionary<string, string> DefaultLight = new Dictionary<string, string>
        {
            ["Ink"] = "#FF810100",
            ["Border"] = "#FFAAAAAA",
            ["GroupLine"] = "#FFDEDEDE",
            ["TableLine"] = "#FFEBE8E4",
            ["Text"] = "#FF1B1717",
            ["Bg"] = "#FFFFFFFF",
            ["ScrollThumb"] = "#FFC9C5C0",
            ["ScrollTrack"] = "#FFEFECE8",
            ["StatusGood"] = "#FF0CA30C",
            ["StatusFail"] = "#FFB22222",
            ["PageBg"] = "#FFF0F0F0",
            ["TrackBg"] = "#FFD2D2D2",
            ["RowNameColor"] = "#FF1B1717",
            ["TextDisabled"] = "#FFAAAAAA",
            ["TextOn"] = "#FFFFFFFF",
        };

        static readonly Dictionary<string, string> DefaultDark = new Dictionary<string, string>
        {
            ["Ink"] = "#FFCB4A3E",
            ["Border"] = "#FF5A5A5A",
            ["GroupLine"] = "#FF4A4A4A",
            ["TableLine"] = "#FF5A5A5A",
            ["Text"] = "#FFE6E6E6",
            ["Bg"] = "#FF3C3C3C",
            ["ScrollThumb"] = "#FF565250",
            ["ScrollTrack"] = "#FF333131",
            ["StatusGood"] = "#FF0CA30C",
            ["StatusFail"] = "#FFB22222",
            ["PageBg"] = "#FF3C3C3C",
            ["TrackBg"] = "#FF565656",
            ["RowNameColor"] = "#FFFFFFFF",
            ["TextDisabled"] = "#FF7A7A7A",
            ["TextOn"] = "#FFFFFFFF",
        };

        /// <summary>
        /// Working copies of the defaults, so edits never touch DefaultLight/DefaultDark, which the
        /// reset paths still read.
        /// </summary>
        static Dictionary<string, string> _light = new Dictionary<string, string>(DefaultLight);
        static Dictionary<string, string> _dark = new Dictionary<string, string>(DefaultDark);

        private static bool _loaded;

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Stored values are read once per process. Later calls reuse these in-memory tables,
            // so all later writes have to go through this class to stay in sync.
            _loaded = true;
            foreach (var token in TokenNames)
            {
                string lv = ZSessionSettings.Instance.GetString(Key(token, false), "");
                // A missing or empty stored value keeps the compile-time default.
                if (!string.IsNullOrEmpty(lv)) _light[token] = lv;
                string dv = ZSessionSettings.Instance.GetString(Key(token, true), "");
                if (!string.IsNullOrEmpty(dv)) _dark[token] = dv;
            }
        }

        /// <summary>
        /// Also used as the Snapshot/Restore key. E.g. Key("Ink", true) gives "ZTheme_Dark_Ink".
        /// </summary>
        static string Key(string token, bool dark) => "ZTheme_" + (dark ? "Dark_" : "Light_") + token;

        /// <summary>
        /// Returns the resolved color for <paramref name="token"/> in the specified mode.
        /// Editable tokens read/write the palette table. Derived tokens recompute live from
        /// the current Ink value so picking a different accent recolors them — without this,
        /// refreshing the dialog after changing Ink wouldn't update Hover/Sel/etc.
        /// </summary>
        public static string Get(string token, bool dark)
        {
            EnsureLoaded();
            bool isDerived = token == "Hover" || token == "HoverBorder"
                          || token == "Sel" || token == "RowSelBg";
            // "Ink" is never derived, so this recursion is always exactly one level deep.
            if (isDerived) return DeriveFromInk(token, Get("Ink", dark), dark);
            if ((dark ? _dark : _light).TryGetValue(token, out var v)) return v;
            // A token in neither table, such as a misspelled name, resolves to opaque black
            // instead of throwing.
            return (dark ? DefaultDark : DefaultLight).TryGetValue(token, out var d) ? d : "#FF000000";
        }

        /// <summary>
        /// Derive a derived-token's hex from the resolved Ink accent hex and its mode.
        /// </summary>
        static string DeriveFromInk(string token, string inkHex, bool dark)
        {
            var inkC = Eto.Drawing.Color.Parse(inkHex);
            switch (token)
            {
                // Hover and RowSelBg currently resolve to the same tint.
                case "Hover":       return TintHex(inkC, dark, dilute: true);
                case "HoverBorder": return inkHex;
                // Sel keeps Ink's RGB but replaces its alpha.
                case "Sel":         return $"#66{inkC.Rb:X2}{inkC.Gb:X2}{inkC.Bb:X2}"; // 40% alpha ≈ FF*0.4=102=0x66.
                case "RowSelBg":    return TintHex(inkC, dark, dilute: true);
                default:            return inkHex;
            }
        }

        /// <summary>
        /// Moves each channel 90% of the way toward white (light) or black (dark), and Ink's alpha
        /// is dropped. Light Ink #FF810100 gives #FFF2E5E5 (129+126*0.9=242.4, truncated to 242).
        /// Dark Ink #FFCB4A3E gives #FFFF140706. Results stay within 0..255 because this only
        /// interpolates.
        /// </summary>
        static string TintHex(Eto.Drawing.Color c, bool dark, bool dilute)
        {
            int target = dark ? 0 : 255;
            int r = (int)(c.Rb + (target - c.Rb) * 0.9f);
            int g = (int)(c.Gb + (target - c.Gb) * 0.9f);
            int b = (int)(c.Bb + (target - c.Bb) * 0.9f);
            return $"#FF{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Persist a single token edit. Derived tokens are silently rejected — they're
        /// regenerated live from Ink by <see cref="DeriveFromInk"/>, so storing per-mode
        /// overrides would conflict with the accent-cascade rule.
        /// </summary>
        public static void Set(string token, bool dark, string hex)
        {
            bool isDerived = token == "Hover" || token == "HoverBorder"
                          || token == "Sel" || token == "RowSelBg";
            // Checked before EnsureLoaded, so a derived token never reaches storage or the cache.
            if (isDerived) return;
            EnsureLoaded();
            (dark ? _dark : _light)[token] = hex;
            ZSessionSettings.Instance.SetString(Key(token, dark), hex);
            ZTheme.InvalidateCache();
        }

        public static void ResetToDefaults(bool dark)
        {
            EnsureLoaded();
            var defaults = dark ? DefaultDark : DefaultLight;
            var dict = dark ? _dark : _light;
            // Defaults are written out explicitly rather than removing keys, so the stored value
            // matches the default afterwards.
            foreach (var kvp in defaults)
            {
                dict[kvp.Key] = kvp.Value;
                ZSessionSettings.Instance.SetString(Key(kvp.Key, dark), kvp.Value);
            }
            ZTheme.InvalidateCache();
        }

        /// <summary>Restore a single token's edited color to its baked-in default.</summary>
        public static void ResetOne(string token, bool dark)
        {
            EnsureLoaded();
            // An unknown token is a no-op: nothing is stored and the cache is not invalidated.
            if (!(dark ? DefaultDark : DefaultLight).TryGetValue(token, out var def)) return;
            (dark ? _dark : _light)[token] = def;
            ZSessionSettings.Instance.SetString(Key(token, dark), def);
            ZTheme.InvalidateCache();
        }

        /// <summary>
        /// Covers both modes but only editable tokens. Keys match the settings keys, so the result
        /// can be handed straight to Restore.
        /// </summary>
        public static Dictionary<string, string> Snapshot()
        {
            EnsureLoaded();
            var snap = new Dictionary<string, string>();
            foreach (var token in TokenNames)
            {
                snap[Key(token, false)] = _light[token];
                snap[Key(token, true)] = _dark[token];
            }
            return snap;
        }

        public static void Restore(Dictionary<string, string> snapshot)
        {
            EnsureLoaded();
            // A token missing from the snapshot keeps its current value. Present ones are written
            // back to settings as well as memory.
            foreach (var token in TokenNames)
            {
                if (snapshot.TryGetValue(Key(token, false), out var lv)) { _light[token] = lv; ZSessionSettings.Instance.SetString(Key(token, false), lv); }
                if (snapshot.TryGetValue(Key(token, true), out var dv)) { _dark[token] = dv; ZSessionSettings.Instance.SetString(Key(token, true), dv); }
            }
            // Invalidated once after all tokens, not per token.
            ZTheme.InvalidateCache();
        }
    }
}
