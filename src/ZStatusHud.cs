/*
 * Draws a titled text panel in the viewport foreground through a display conduit and keeps
 * coexisting panels from overlapping. Static slot lists, shared by every instance, stack
 * right-anchored panels leftward from the right edge and bottom-left overlays upward from the
 * bottom, in the order tokens were first reserved. An instance reserves its right-column slot when
 * enabled, unless it is left-anchored, and releases it when disabled or disposed. Title, Set and
 * Enabled store state and request a redraw, and the conduit rebuilds wrapped rows from that state
 * on each foreground draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    // Reusable HUD panel: a panel rectangle with colored text drawn by a
    // display conduit on every redraw.
    public sealed class ZStatusHud : IDisposable
    {
        private static readonly Color PanelBg = ZHudPanel.PanelBgShared;  // one derivation: ZHudPanel owns the panel constants
        private static readonly Color Clear = ZHudPanel.ClearShared;
        private static readonly Color DefaultInk = ZHudPanel.Ink;
        // Right-anchored HUDs reserve width on a shared column so that
        // coexisting panels don't draw over each other; left-anchored HUDs
        // don't take part in it.
        public const int PanelW = ZHudPanel.PanelW;
        public const int Pad = ZHudPanel.Pad;
        internal const int LineH_Internal = ZHudPanel.LineH;
        internal const int FontH_Internal = ZHudPanel.FontH;
        private const int LineH = LineH_Internal;
        private const int FontH = FontH_Internal;

        /// <summary>
        /// Slot order lives in the list and widths in the dictionary. Both are static, so every HUD
        /// in the process sees the same column.
        /// </summary>
        private static readonly List<object> _slots = new List<object>();
        private static readonly Dictionary<object, int> _widths = new Dictionary<object, int>();

        // Reserves a slot on the right-anchored column for a HUD until released;
        // a second reserve with a new width updates it.
        public static void Reserve(object token, int width = PanelW)
        {
            // Re-reserving an existing token keeps its place in the order and only replaces its
            // width.
            if (!_slots.Contains(token)) _slots.Add(token);
            _widths[token] = width;
        }

        public static void Release(object token)
        {
            // Slots after the released one move right by its width plus Pad on their next draw,
            // since positions are recomputed from the list each time.
            _slots.Remove(token);
            _widths.Remove(token);
        }

        // Widens a slot in place without changing the slot order.
        public static void SetWidth(object token, int width)
        {
            if (_slots.Contains(token)) _widths[token] = width;
        }

        // Right edge of `token`'s slot: Pad from the viewport edge for the first
        // slot, each further slot placed left of its predecessors' widths plus Pad.
        public static int SlotRightX(object token, int viewportW)
        {
            int idx = _slots.IndexOf(token);
            // An unreserved token is placed as if it were the first slot, flush with the right
            // edge.
            if (idx < 0) idx = 0;
            int xShift = 0;
            for (int i = 0; i < idx; i++)
                xShift += (_widths.TryGetValue(_slots[i], out int w) ? w : PanelW) + Pad;
            return viewportW - Pad - xShift;
        }

        // Bottom-left variant of the same slot rule.
        private static readonly List<object> _blSlots = new List<object>();
        private static readonly Dictionary<object, int> _blHeights = new Dictionary<object, int>();

        public static void ReserveBottomLeft(object token, int height)
        {
            if (!_blSlots.Contains(token)) _blSlots.Add(token);
            _blHeights[token] = height;
        }

        public static void ReleaseBottomLeft(object token)
        {
            _blSlots.Remove(token);
            _blHeights.Remove(token);
        }

        public static void SetBottomLeftHeight(object token, int height)
        {
            if (_blSlots.Contains(token)) _blHeights[token] = height;
        }

        // Bottom edge of `token`'s slot for bottom-left overlays: Pad from the
        // bottom for the first slot, each subsequent slot Pad above its
        // predecessor, the predecessor's own height included.
        public static int SlotBottomY(object token, int viewportH)
        {
            int idx = _blSlots.IndexOf(token);
            if (idx < 0) idx = 0;
            int packed = 0;
            for (int i = 0; i < idx; i++)
                packed += (_blHeights.TryGetValue(_blSlots[i], out int h) ? h : 0) + Pad;
            return viewportH - Pad - packed;
        }

        // Word-wraps `s` to lines of about `maxPx` pixels at font height `h`.
        internal static void Wrap(string s, int maxPx, int h, List<string> sink)
        {
            // The character budget estimates glyph width as 0.52 of the font height, with a floor
            // of 8 characters. For example, maxPx 204 at h 12 gives (int)(204 / 6.24) = 32
            // characters.
            int maxChars = Math.Max(8, (int)(maxPx / (h * 0.52)));
            string cur = "";
            foreach (var token in (s ?? "").Split(' '))
            {
                string trial = cur.Length == 0 ? token : cur + " " + token;
                // A word moves to a new row only when the current row already has text, so a
                // single word longer than the budget stays whole on its own row.
                if (trial.Length > maxChars && cur.Length > 0)
                {
                    sink.Add(cur);
                    cur = token;
                }
                else cur = trial;
            }
            // Null or empty input adds no rows, because the single empty token never makes cur
            // non-empty.
            if (cur.Length > 0) sink.Add(cur);
        }

        private string _title;

        public string Title
        {
            get => _title;
            // Null is stored as empty, which the conduit treats as having no title row.
            set { _title = value ?? ""; RhinoDoc.ActiveDoc?.Views.Redraw(); }
        }
        /// <summary>
        /// These three arrays are parallel by line index; the conduit tolerates prefix and suffix
        /// arrays that are shorter than the lines.
        /// </summary>
        private (string text, Color color)[] _lines = Array.Empty<(string, Color)>();
        private (string, Color)?[] _suffixes = Array.Empty<(string, Color)?>();
        private string[] _boldPrefixes = Array.Empty<string>();

        public ZStatusHud(string title, bool leftAnchored = false)
        {
            _title = title ?? "";
            // _leftAnchored must be set before Enabled, because the setter reads it to decide on a
            // slot. The conduit starts disabled so that setting Enabled to true counts as a
            // change, which both reserves the slot and turns drawing on.
            _leftAnchored = leftAnchored;
            _conduit = new Conduit(this) { Enabled = false };
            Enabled = true;
        }

        public void Set(params (string text, Color color)[] lines)
        {
            // Bold prefixes and suffixes are cleared to keep indices paired with lines.
            _lines = lines ?? Array.Empty<(string, Color)>();
            _boldPrefixes = Array.Empty<string>();
            _suffixes = Array.Empty<(string, Color)?>();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Bold prefixes and suffixes are indexed 1:1 with lines.
        public void Set((string text, Color color)[] lines, string[] boldPrefixes, (string, Color)?[] suffixes)
        {
            _lines = lines ?? Array.Empty<(string, Color)>();
            _boldPrefixes = boldPrefixes ?? Array.Empty<string>();
            _suffixes = suffixes ?? Array.Empty<(string, Color)?>();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Set(params string[] lines)
        {
            var tokens = new (string, Color)[lines.Length];
            for (int i = 0; i < lines.Length; i++) tokens[i] = (lines[i], DefaultInk);
            Set(tokens);
        }
        public static Color Ink => DefaultInk;

        public bool Enabled
        {
            get => _conduit.Enabled;
            set
            {
                // Setting the current value again does nothing: no slot change and no redraw.
                if (_conduit.Enabled == value) return;
                _conduit.Enabled = value;
                if (!_leftAnchored)
                {
                    if (value) Reserve(this);
                    else Release(this);
                }
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        public void Dispose()
        {
            // Repeated calls return early. Release is called regardless of anchoring; for a
            // left-anchored HUD it finds nothing to remove.
            if (_disposed) return;
            _disposed = true;
            _conduit.Enabled = false;
            Release(this);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private bool _disposed;

        // When set and visible, the panel is placed inside the safe frame.
        public SafeFrameConduit SafeFrame;

        private readonly bool _leftAnchored;
        private readonly Conduit _conduit;

        private sealed class Conduit : DisplayConduit
        {
            private readonly ZStatusHud _owner;
            public Conduit(ZStatusHud owner) { _owner = owner; }

            protected override void DrawForeground(DrawEventArgs e)
            {
                var lines = _owner._lines;
                var suffix = _owner._suffixes;
                var bold = _owner._boldPrefixes;
                // A per-character width estimate using the same 0.52 ratio as Wrap; it is also
                // used to place suffixes.
                double boldScale = FontH * 0.52;
                // Indent reserved for bold prefixes: room for about four estimated glyphs plus 6
                // px.
                int boldExtra = (int)(4 * boldScale) + 6;
                bool hasBold = false;
                // If any line has a prefix, every non-title row is indented by boldExtra so the
                // text column stays aligned.
                foreach (var b in bold) if (b != null) { hasBold = true; break; }

                // Each of these three lists gets one entry per drawn row, so index i in the
                // drawing loop picks matching text, prefix and suffix.
                var panelText = new List<(string text, Color color)>();
                var rowBoldPrefixes = new List<string>();   // bold prefix per wrapped row
                var panelSuffix = new List<(string text, Color color)?>();
                if (_owner._title.Length > 0)
                {
                    panelText.Add((_owner._title, ZStatusHud.DefaultInk));
                    rowBoldPrefixes.Add(null);
                    panelSuffix.Add(null);
                }
                for (int i = 0; i < lines.Length; i++)
                {
                    var (text, color) = lines[i];
                    // Text wraps within 204 px, narrowed by the prefix indent when any prefix
                    // exists.
                    int wrapAt = 204 - (hasBold ? boldExtra : 0);
                    var wrapped = new List<string>();
                    ZStatusHud.Wrap(text, wrapAt, FontH, wrapped);
                    string boldPrefix = i < bold.Length ? bold[i] : null;
                    var cell = i < suffix.Length ? suffix[i] : null;
                    if (wrapped.Count == 0 && (boldPrefix != null || cell.HasValue)) wrapped.Add(""); // keep a row for a prefix or suffix on an empty line
                    for (int j = 0; j < wrapped.Count; j++)
                    {
                        panelText.Add((wrapped[j], color));
                        // A wrapped line shows its prefix on its first row and its suffix on its
                        // last.
                        rowBoldPrefixes.Add(j == 0 ? boldPrefix : null);
                        panelSuffix.Add(j == wrapped.Count - 1 ? cell : null);
                    }
                }
                if (panelText.Count == 0) return;

                int vpw = e.Viewport.Size.Width;
                int panelX, textX, liftY;
                var safeFrame = _owner.SafeFrame;
                // Left-anchored panels sit Pad from the left edge at a fixed top of 38 px and
                // ignore both the slot column and the safe frame.
                if (_owner._leftAnchored)
                {
                    panelX = ZStatusHud.Pad;
                    textX = panelX + ZStatusHud.Pad;
                    liftY = 38;
                }
                else if (safeFrame != null && safeFrame.FrameVisible && safeFrame.AspectRatio > 0)
                {
                    // With a visible safe frame of positive aspect ratio, the slot column is
                    // measured from the frame's right edge and the panel top from the frame's top.
                    var fr = SafeFrameConduit.ComputeFrameRect(e.Viewport.Bounds, safeFrame.AspectRatio);
                    int rightX = ZStatusHud.SlotRightX(_owner, fr.Right);
                    textX = rightX - ZStatusHud.PanelW + ZStatusHud.Pad;
                    panelX = rightX - ZStatusHud.PanelW;
                    liftY = fr.Top + ZStatusHud.Pad;
                }
                else
                {
                    int rightX = ZStatusHud.SlotRightX(_owner, vpw);
                    textX = rightX - ZStatusHud.PanelW + ZStatusHud.Pad;
                    panelX = rightX - ZStatusHud.PanelW;
                    liftY = ZStatusHud.Pad;
                }

                int y = liftY + ZStatusHud.Pad;
                var draw = e.Display;

                // Height covers each row plus Pad above and below; for example, 3 rows give 3 *
                // LineH + 2 * Pad.
                int panelH = panelText.Count * LineH + ZStatusHud.Pad * 2;
                draw.Draw2dRectangle(
                    new Rectangle(panelX, liftY,
                        ZStatusHud.PanelW, panelH),
                    ZStatusHud.Clear, 0, ZStatusHud.PanelBg);

                int n = panelText.Count;
                for (int i = 0; i < n; i++)
                {
                    var (text, color) = panelText[i];
                    string boldPrefix = rowBoldPrefixes[i];
                    bool titleRow = i == 0 && _owner._title.Length > 0;
                    // The title row starts at textX; other rows shift by boldExtra only when some
                    // line has a prefix.
                    int x = textX + ((i == 0 && titleRow) ? 0 : (hasBold ? boldExtra : 0));
                    if (boldPrefix != null)
                        ZHudPanel.Bold(draw, boldPrefix, new Point2d(textX, y), FontH, color);
                    if (i == 0 && titleRow)
                        ZHudPanel.Bold(draw, text, new Point2d(x, y), FontH, color);
                    else
                        draw.Draw2dText(text, color, new Point2d(x, y), false, FontH);
                    var suf = panelSuffix[i];
                    if (suf.HasValue)
                    {
                        var (stext, scolor) = suf.Value;
                        if (stext != null)
                        {
                            // The suffix position is estimated from the character count times
                            // boldScale, plus 4 px, rather than from measured text width.
                            int at = x + (int)(text.Length * boldScale);
                            draw.Draw2dText(stext, scolor, new Point2d(at + 4, y), false, FontH);
                        }
                    }
                    y += LineH;
                }
            }
        }
    }
}
