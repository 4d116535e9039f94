using System;
using Eto.Drawing;

namespace BrabeVik.UI
{
    /// <summary>
    /// Shared design tokens beside ZTheme: hint text, the small fonts, viewport guide colours
    /// (System.Drawing, for conduits and object attributes) and header-text truncation.
    /// </summary>
    public static class ZTokens
    {
        /// <summary>Secondary/hint text: the palette's Text colour halfway toward its Bg.</summary>
        public static Color HintColor
        {
            get
            {
                Color t = ZTheme.Token("Text"), b = ZTheme.Token("Bg");
                return Color.FromArgb((t.Rb + b.Rb) / 2, (t.Gb + b.Gb) / 2, (t.Bb + b.Bb) / 2, 255);
            }
        }

        public static readonly Font HintFont = new Font(FontFamilies.Sans, 8f, FontStyle.None);
        public static readonly Font BodyFont = new Font(FontFamilies.Sans, 9f, FontStyle.None);
        public static readonly Font TableHeaderFont = new Font(FontFamilies.Sans, 7f, FontStyle.Bold);
        public static readonly Font BadgeFont = new Font(FontFamilies.Sans, 6.5f, FontStyle.Bold);

        /// <summary>The Ink accent as a System.Drawing colour (viewport draws, 0-255 channels).</summary>
        public static System.Drawing.Color Ink
        {
            get
            {
                var c = ZTheme.Ink;
                return System.Drawing.Color.FromArgb(c.Rb, c.Gb, c.Bb);
            }
        }

        /// <summary>Construction guides in the viewport: a neutral grey that reads on light and dark views.</summary>
        public static System.Drawing.Color GuideColor => System.Drawing.Color.FromArgb(140, 140, 140);

        /// <summary>Point and centre markers in the viewport: the Ink accent.</summary>
        public static System.Drawing.Color MarkerColor => Ink;

        const string Ellipsis = "\u2026";
        static readonly object _measureLock = new object();
        static Graphics _measure;

        /// <summary>Width of <paramref name="text"/> drawn in <paramref name="font"/>, in pixels.</summary>
        internal static float TextWidth(Font font, string text)
        {
            lock (_measureLock)
            {
                _measure ??= new Graphics(new Bitmap(1, 1, PixelFormat.Format32bppRgba));
                return _measure.MeasureString(font, text).Width;
            }
        }

        /// <summary>
        /// <paramref name="text"/> as drawn in <paramref name="font"/>, cut and ended with an ellipsis
        /// when it is wider than <paramref name="widthPx"/>.
        /// </summary>
        public static string TruncateToWidth(Font font, string text, int widthPx)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (widthPx <= 0) return "";
            if (TextWidth(font, text) <= widthPx) return text;
            for (int n = text.Length - 1; n > 0; n--)
            {
                string cut = text.Substring(0, n).TrimEnd() + Ellipsis;
                if (TextWidth(font, cut) <= widthPx) return cut;
            }
            return TextWidth(font, Ellipsis) <= widthPx ? Ellipsis : "";
        }
    }
}
