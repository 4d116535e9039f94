/*
 * Splits text into tokens flagged as highlighted or not, wraps them once to the control's width,
 * and paints highlighted tokens in the bold font with the theme ink color and the rest in the
 * default font with the base color. The two public constructors differ only in how highlighted
 * runs are found: literal occurrences of one substring, or (start, length) spans. Both feed the
 * private constructor, which measures on a shared off-screen Graphics, builds _lines and sets
 * Height from the line count. OnPaint then redraws those cached lines, advancing x by each token's
 * measured width.
 */
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik;

/// <summary>
/// Word-wrapping text drawable where each substring marked as "highlighted" is drawn bold.
/// </summary>
internal class HighlightedTextDrawable : Drawable
{
    /// <summary>
    /// A 1x1 off-screen bitmap and its Graphics, created on first use by MeasureGraphics and shared
    /// by every instance, so text can be measured before any paint happens.
    /// </summary>
    static Bitmap? _measureBmp;
    static Graphics? _measureGraphics;

    static readonly Font DefaultFont = SystemFonts.Default(9);
    static readonly Font BoldFont = SystemFonts.Bold(9);

    readonly List<(string Text, bool Highlighted)> _words;
    readonly Color _baseColor;
    readonly Color _highlightColor;

    static Graphics MeasureGraphics
    {
        get
        {
            if (_measureGraphics is null)
            {
                _measureBmp = new Bitmap(1, 1, PixelFormat.Format32bppRgb);
                _measureGraphics = new Graphics(_measureBmp);
            }
            return _measureGraphics;
        }
    }

    public static Graphics MeasureGraphicsPublic => MeasureGraphics;
    /// <summary>
    /// Lines are spaced by the taller of the two fonts, so a line mixing bold and regular tokens
    /// never overlaps the next one.
    /// </summary>
    static float LineHeight => Math.Max(DefaultFont.LineHeight, BoldFont.LineHeight);
    public static float LineHeightPublic => LineHeight;

    /// <summary>Highlight one literal substring.</summary>
    public HighlightedTextDrawable(string fullText, string highlight, int width, Color baseColor)
        : this(width, baseColor, SplitIntoHighlightedWords(fullText, highlight))
    {
    }

    /// <summary>
    /// Highlight arbitrary character spans.
    /// </summary>
    public HighlightedTextDrawable(string fullText, List<(int Start, int Length)> marks, int width, Color baseColor)
        : this(width, baseColor, SplitByMarks(fullText, marks))
    {
    }

    /// <summary>
    /// Marks are (start, length) character runs in <paramref name="text"/> and must not overlap.
    /// Runs not covered by any mark stay base-colored.
    /// </summary>
    static List<(string Text, bool Highlighted)> SplitByMarks(string text, List<(int Start, int Length)> marks)
    {
        var words = new List<(string, bool)>();
        int pos = 0;
        // Sorting by start lets one forward cursor, pos, emit the plain gaps between marks; a mark
        // running past the end is clipped to the text length.
        foreach (var (start, rawLen) in marks.OrderBy(m => m.Start))
        {
            int len = Math.Min(rawLen, text.Length - start);
            if (start < pos || len <= 0 || start >= text.Length) continue;     // guard against overlapping/bad marks
            // Example: text "abcdef" with marks (4,5) and (1,2) sorted to (1,2),(4,5) gives plain
            // "a", highlighted "bc", pos 3, then length min(5,2)=2, so plain "d", highlighted
            // "ef", pos 6, and no tail.
            if (start > pos) AppendWords(words, text.Substring(pos, start - pos), false);
            AppendWords(words, text.Substring(start, len), true);
            pos = start + len;
        }
        if (pos < text.Length) AppendWords(words, text.Substring(pos), false);
        return words;
    }

    // Populated by EnsureLinesForWidth during construction.
    List<List<(string Text, bool Highlighted)>> _lines = new();

    HighlightedTextDrawable(int width, Color baseColor, List<(string Text, bool Highlighted)> words)
    {
        _baseColor = baseColor;
        _highlightColor = ZTheme.Ink;
        Width = width;
        _words = words;
        EnsureLinesForWidth(MeasureGraphics);
        // Uses the same LineHeight + 2 step as OnPaint plus 3 pixels; Height is set once here, and
        // wrapping is not redone if Width changes later.
        Height = (int)Math.Ceiling(_lines.Count * (LineHeight + 2)) + 3;
        Paint += OnPaint;
    }

    static List<(string Text, bool Highlighted)> SplitIntoHighlightedWords(string fullText, string highlight)
    {
        var words = new List<(string, bool)>();
        int pos = 0;
        while (pos < fullText.Length)
        {
            // An empty highlight is never searched for, because IndexOf would keep matching at pos
            // and pos would never advance; the whole text then becomes plain tokens. Matching is
            // ordinal, so it is case-sensitive.
            int idx = string.IsNullOrEmpty(highlight) ? -1 : fullText.IndexOf(highlight, pos, StringComparison.Ordinal);
            if (idx < 0) { AppendWords(words, fullText[pos..], false); break; }
            if (idx > pos) AppendWords(words, fullText[pos..idx], false);
            // Each occurrence is added as a single token without going through AppendWords, so a
            // highlight containing spaces or hyphens is never split across lines.
            words.Add((highlight, true));
            pos = idx + highlight.Length;
        }
        return words;
    }

    // Soft-wrap candidates (what this drawable can actually break a line at):
    //   - at a whitespace character, which becomes a token of its own; a line never
    //     breaks before such a token, so it stays on the line of the word before it
    //   - after every '-' or '_', which stays attached to the text before it
    static void AppendWords(List<(string Text, bool Highlighted)> into, string run, bool highlighted)
    {
        int tokenStart = 0;
        // The loop runs one index past the end to flush the last token. Example: "a-b  c" yields
        // "a-", "b", " ", " ", "c", so each whitespace character is its own token.
        for (int i = 0; i <= run.Length; i++)
        {
            bool atEnd = i == run.Length;
            bool isSpace = !atEnd && char.IsWhiteSpace(run[i]);
            bool isJoiner = !atEnd && (run[i] == '-' || run[i] == '_');
            if (atEnd || isSpace || isJoiner)
            {
                int end = isJoiner ? i + 1 : i;
                if (end > tokenStart) into.Add((run[tokenStart..end], highlighted));
                if (isSpace) { into.Add((run[i].ToString(), highlighted)); tokenStart = i + 1; }
                else tokenStart = end;
            }
        }
    }

    void EnsureLinesForWidth(Graphics g)
    {
        _lines.Clear();
        var current = new List<(string, bool)>();
        float currentW = 0;
        // A Width below 1 becomes 1, so after the first token on a line each non-whitespace token
        // starts a new line.
        float wrapWidth = Math.Max(1, Width);

        foreach (var (word, isHighlighted) in _words)
        {
            float wordW = g.MeasureString(isHighlighted ? BoldFont : DefaultFont, word).Width;
            // A break needs a non-empty line, so a token wider than the line is still placed alone
            // and overflows; a whitespace token never opens a line and instead trails the previous
            // one.
            if (currentW + wordW > wrapWidth && current.Count > 0 && !string.IsNullOrWhiteSpace(word))
            {
                _lines.Add(current);
                current = new List<(string, bool)>();
                currentW = 0;
            }
            current.Add((word, isHighlighted));
            currentW += wordW;
        }
        if (current.Count > 0) _lines.Add(current);
        // Empty text still yields one empty line, so Height covers one line.
        if (_lines.Count == 0) _lines.Add(new List<(string, bool)>());
    }

    void OnPaint(object? sender, PaintEventArgs e)
    {
        float lh = LineHeight + 2;
        float y = 0;
        foreach (var line in _lines)
        {
            float x = 0;
            foreach (var (word, isHighlighted) in line)
            {
                var font = isHighlighted ? BoldFont : DefaultFont;
                e.Graphics.DrawText(font, isHighlighted ? _highlightColor : _baseColor, x, y, word);
                // Widths here come from the paint Graphics, which may differ slightly from the
                // MeasureGraphics widths that decided the wrapping.
                x += e.Graphics.MeasureString(font, word).Width;
            }
            y += lh;
        }
    }
}
