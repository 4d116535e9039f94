/*
 * Paints a four-row legend for the near, mid, far and sky bands. The bounds, weights and unit come
 * from the supplied callback on each paint, so the legend shows current values without being
 * rebuilt. Each row has a gray-to-blue swatch, a name, a range and a right-aligned score, all
 * centred on a fixed 20-pixel row pitch.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik;

/// <summary>Small painted view-range diagram following the page width.</summary>
internal class ZScoringLegend : Drawable
{
    public readonly record struct Values(
        double NearEdge,
        double MidEdge,
        double ViewRange,
        double NearWeight,
        double MidWeight,
        double FarWeight,
        double SkyScore,
        string Unit);

    private readonly Func<Values> _read;
    private const int RowH = 20, SwatchW = 24, SwatchH = 10;

    public ZScoringLegend(Func<Values> read, int width)
    {
        _read = read;
        Width = width;
        // Four 20-pixel rows plus a 2-pixel margin at the top and bottom.
        Height = 4 * RowH + 4; // 84
        Paint += OnPaint;
    }

    /// <summary>
    /// Values within 0.005 of a whole number print without decimals: 12.003 gives "12", 12.5 gives
    /// "12.5".
    /// </summary>
    private static string F(double v) => Math.Abs(v - Math.Round(v)) < 0.005 ? $"{v:0}" : $"{v:0.##}";

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var v = _read();
        var font = ZTokens.HintFont;
        var textColor = ZTheme.TextOff;
        var edge = Color.FromArgb(142, 142, 142);
        var swatches = new[]
        {
            Color.FromArgb(228, 228, 228), // near - lightest
            Color.FromArgb(190, 190, 190),
            Color.FromArgb(142, 142, 142),
            Color.FromArgb(90, 143, 224),
        };
        var u = v.Unit;
        var rows = new (string Name, string Range, string Score)[]
        {
            ("Near", $"0 - {F(v.NearEdge)} {u}", $"object score x {F(v.NearWeight)}"),
            ("Mid", $"{F(v.NearEdge)} - {F(v.MidEdge)} {u}", $"object score x {F(v.MidWeight)}"),
            ("Far", $"{F(v.MidEdge)} - {F(v.ViewRange)} {u}", $"object score x {F(v.FarWeight)}"),
            ("Sky", $"beyond {F(v.ViewRange)} {u}", $"Sky Score ({F(v.SkyScore)}) x {F(v.FarWeight)}"),
        };
        // Names start 8 pixels past the 24-pixel swatch, at x=32, and ranges 34 pixels later, at
        // x=66.
        int leftText = SwatchW + 8, rangeX = leftText + 34;
        int right = Width - 2;
        for (int r = 0; r < rows.Length; r++)
        {
            // Row centre, for example row 2: 2 + 40 + 10 = 52.
            float yc = 2 + r * RowH + RowH / 2f;
            g.FillRectangle(swatches[r], 0, yc - SwatchH / 2f, SwatchW, SwatchH);
            g.DrawRectangle(edge, 0, yc - SwatchH / 2f, SwatchW, SwatchH);
            float h = font.LineHeight;
            g.DrawText(font, textColor, leftText, yc - h / 2f, rows[r].Name);
            g.DrawText(font, textColor, rangeX, yc - h / 2f, rows[r].Range);
            var sz = g.MeasureString(font, rows[r].Score);
            // The score is right-aligned by subtracting its measured width from the right edge,
            // which sits 2 pixels inside the control.
            g.DrawText(font, textColor, right - sz.Width, yc - h / 2f, rows[r].Score);
        }
    }
}
