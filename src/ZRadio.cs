/*
 * Draws a radio button by hand as a ring, a filled dot when checked, and a label, with its width
 * fitted to the text. Radios built with the same controller share one list, and checking any of
 * them unchecks the rest through the Checked setter. That setter raises CheckedChanged for each
 * radio whose state actually changes.
 */
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik;

/// <summary>Themed radio dot + label. All instances sharing a controller behave as one group.</summary>
public class ZRadio : Drawable
{
    private const float Dia = 14;
    private const float Gap = 5;
    private readonly List<ZRadio> _group;
    private bool _checked;
    private const int PadR = 2;
    private static Color RingNormal => ZTheme.IsDark ? Color.FromArgb(150, 150, 150, 255) : Color.FromArgb(120, 120, 120, 255);
    private static Color RingHover => ZTheme.Ink;
    private static Color DotColor => RingHover;
    private readonly Font _font = SystemFonts.Default();
    private bool _hover;
    private string _text = "";

    public ZRadio(ZRadio controller = null)
    {
        // Passing a controller joins that controller's list; without one, this radio starts a new
        // group of its own.
        _group = controller?._group ?? new List<ZRadio>();
        _group.Add(this);
        Height = 20;
        MouseEnter += (s, e) => { _hover = true; Invalidate(); };
        MouseLeave += (s, e) => { _hover = false; Invalidate(); };
        // A click can only check; clicking a radio that is already checked does nothing, because
        // the setter returns early.
        MouseDown += (s, e) => Checked = true;
        Paint += OnPaint;
    }

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            // Width is ring, gap, text and right pad added together, so text 40 units wide gives
            // 14 + 5 + 40 + 2 = 61.
            Width = (int)(Dia + Gap + MeasureText(_font, _text) + PadR);
            Invalidate();
        }
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (value == _checked) { return; }
            // The others are cleared first, so their CheckedChanged events fire before this
            // radio's own.
            if (value) { foreach (var o in _group) { if (!ReferenceEquals(o, this)) { o.Checked = false; } } }
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs> CheckedChanged;

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var gfx = e.Graphics;
        float cy = Height / 2f;
        // Centres the 14-unit ring vertically: with Height 20, cy is 10 and the ring spans y 3 to
        // 16.
        float ringTop = cy - 7;
        gfx.DrawEllipse(_hover ? RingHover : RingNormal, 0.5f, ringTop, Dia - 1, Dia - 1);
        if (_checked)
        {
            float dp = 3.5f;
            gfx.FillEllipse(DotColor, dp, ringTop + dp - 0.5f, Dia - dp * 2, Dia - dp * 2);
        }
        gfx.DrawText(_font, new SolidBrush(ZTheme.TextOff), Dia + Gap, cy - _font.LineHeight / 2, _text);
    }

    private static float MeasureText(Font f, string t)
    {
        using var bmp = new Bitmap(1, 1, PixelFormat.Format32bppRgba);
        using var gfx = new Graphics(bmp);
        return gfx.MeasureString(f, t).Width;
    }
}
