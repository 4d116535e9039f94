/*
 * Draws small sidebar pictograms as vector strokes and fills inside whatever rectangle the caller
 * passes, so each icon is rebuilt at the target size instead of being scaled from pixels. Every
 * public Draw method takes a Graphics, a target rectangle and an ink colour. RenderIcon is the
 * bitmap entry point: it creates a square 32-bit bitmap, turns on anti-aliasing and calls one Draw
 * method over the whole bitmap. Icons use three coordinate schemes: fractions of the rectangle, a
 * 24-unit grid mapped through G or a local P, and a 200-unit design space for the eye. Methods
 * that size their pen with Sw take a non-default width only while RenderIcon has set the
 * thread-static override on the same thread; the others always use a 1-pixel pen.
 */
using System;
using Eto.Drawing;

namespace BrabeVik
{

/// <summary>
/// 사이드바 툴바 픽토그램 — 전부 벡터 드로잉이라 줌/배율에 무관하게 항상 선명.
/// </summary>
public static class ZIcons
{

    /// <summary>둥근 사각 경로 — 여러 아이콘에서 재사용.</summary>
    public static GraphicsPath RoundedRectPath(RectangleF r, float radius)
    {
        // Four quarter arcs go clockwise from the top-left corner (180° to 270°), then top-right,
        // bottom-right and bottom-left. Consecutive arcs in one figure are joined by straight
        // edges, and CloseFigure adds the last left edge. The corners stay separate only while
        // 2*radius fits within both the width and the height.
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2,
            radius * 2, radius * 2, 0, 90);
        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>선택 커서 — 선택 툴 실루엣(채움).</summary>
    public static void DrawSelect(Graphics g, RectangleF r, Color ink)
    {
        // Cursor vertices as fractions of the rectangle: tip, right wing, inner notch, tail. For a
        // 20×20 rectangle at the origin the tip lands at (4.4, 3.4).
        float x = r.X, y = r.Y, w = r.Width, h = r.Height;
        var path = new GraphicsPath();
        path.AddLines(new[]
        {
            new PointF(x + w * 0.22f, y + h * 0.17f),
            new PointF(x + w * 0.78f, y + h * 0.47f),
            new PointF(x + w * 0.5f, y + h * 0.54f),
            new PointF(x + w * 0.42f, y + h * 0.81f),
        });
        path.CloseFigure();
        g.FillPath(ink, path);
    }

    /// <summary>확대보기 — 커서(24 좌표계) + 돋보기 겹침 아이콘.</summary>
    public static void DrawSelectZoom(Graphics g, RectangleF r, Color ink)
    {
        // s fits the 24-unit design into the shorter side, and ox/oy centre that square. Example:
        // a 30×24 rectangle gives s=1, ox=3, oy=0.
        float s = Math.Min(r.Width, r.Height) / 24f;
        float ox = r.X + (r.Width - 24f * s) / 2f, oy = r.Y + (r.Height - 24f * s) / 2f;
        System.Func<float, float, PointF> P = (x, y) => new PointF(ox + x * s, oy + y * s);
        var cur = new GraphicsPath();
        cur.AddLines(new[] { P(4f, 3f), P(15f, 9f), P(10f, 10.5f), P(8.5f, 16f) });
        cur.CloseFigure();
        g.FillPath(ink, cur);
        // The pen stays 1 pixel at any scale. The lens has its centre at design (16,16) and a
        // radius of 4, so its 45° edge sits near (18.8,18.8) and the handle from (19,19) to
        // (22,22) continues that diagonal outward.
        using (var knock = new Pen(ink, 1f))
        {
            g.DrawEllipse(knock, ox + 12f * s, oy + 12f * s, 8f * s, 8f * s);
            g.DrawLine(knock, P(19f, 19f), P(22f, 22f));
        }
    }

    /// <summary>
    /// 단독 — 상단좌 꺾쇠·하단우 꺾쇠 + 중앙 옅은 박스.
    /// </summary>
    public static void DrawIsolate(Graphics g, RectangleF r, Color ink)
    {
        // Fixed 1-pixel pen that ignores Sw. The brackets sit 1 pixel inside the edges so the
        // stroke is not clipped, and each arm spans 36% of the width or height.
        var p = new Pen(ink, 1f);
        // 상단좌 꺾쇠
        g.DrawLines(p, new[]
        {
            new PointF(r.X + 1f, r.Y + r.Height * 0.36f),
            new PointF(r.X + 1f, r.Y + 1f),
            new PointF(r.X + r.Width * 0.36f, r.Y + 1f)
        });
        // 하단우 꺾쇠 (180° 회전)
        g.DrawLines(p, new[]
        {
            new PointF(r.Right - 1f, r.Bottom - r.Height * 0.36f),
            new PointF(r.Right - 1f, r.Bottom - 1f),
            new PointF(r.Right - r.Width * 0.36f, r.Bottom - 1f)
        });
        // 중앙: 옅은 박스
        var inner = new RectangleF(r.X + r.Width * 0.35f, r.Y + r.Height * 0.35f,
                                   r.Width * 0.30f, r.Height * 0.30f);
        // The inner box starts at 35% and is 30% wide and tall, so it is exactly centred (35+30+35
        // = 100).
        g.FillRectangle(ZTheme.Translucent(ink), inner);
    }

    /// <summary>
    /// 눈 켜짐 — 눈꺼풀 윤곽 + 채운 동공.
    /// </summary>
    public static void DrawEye(Graphics g, RectangleF r, Color ink)
    {
        DrawEyeCore(g, r, ink, off: false);
    }
    /// <summary>눈 끔 — 눈꺼풀 윤곽 + 동공 윤곽 + 사선.</summary>
    public static void DrawEyeOff(Graphics g, RectangleF r, Color ink)
    {
        DrawEyeCore(g, r, ink, off: true);
    }

    /// <summary>
    /// Shared by DrawEye and DrawEyeOff, which differ only in how the pupil is drawn.
    /// </summary>
    private static void DrawEyeCore(Graphics g, RectangleF r, Color ink, bool off)
    {
        // 도안 좌표(200) → 아이콘 사각에 중앙 정렬.
        float s = Math.Min(r.Width, r.Height) / 200f;            // 도안(200) → 아이콘 배율
        // The 200-unit square is centred within the rectangle in the same way as the 24-unit grid
        // in DrawSelectZoom.
        float ox = r.X + (r.Width - 200f * s) / 2f;
        float oy = r.Y + (r.Height - 200f * s) / 2f;
        PointF P(float x, float y) => new PointF(ox + x * s, oy + y * s);
        using var knockoutPen = new Pen(ink, 1f);
        var eye = new GraphicsPath();
        // Four cubic Béziers run from the left corner (15,100) over the top through (100,42) to
        // the right corner (185,100), then back along the bottom through (100,158). Each curve
        // starts where the previous one ends, so the outline is continuous and symmetric about
        // x=100 and y=100.
        eye.AddBezier(P(15f, 100f), P(45f, 42f), P(75f, 42f), P(100f, 42f));
        eye.AddBezier(P(100f, 42f), P(125f, 42f), P(155f, 42f), P(185f, 100f));
        eye.AddBezier(P(185f, 100f), P(155f, 158f), P(125f, 158f), P(100f, 158f));
        eye.AddBezier(P(100f, 158f), P(75f, 158f), P(45f, 158f), P(15f, 100f));
        eye.CloseFigure();
        g.DrawPath(knockoutPen, eye);
        // The pupil box at 73 with a size of 54 is centred on (100,100) with a radius of 27.
        var pupil = new RectangleF(ox + 73f * s, oy + 73f * s, 54f * s, 54f * s);
        if (off)
        {
            // 눈 끔: 사선.
            g.DrawEllipse(knockoutPen, pupil);                   // 동공은 윤곽만
            // The slash runs from (35,35) to (165,165) and passes through the pupil centre.
            g.DrawLine(knockoutPen, P(35f, 35f), P(165f, 165f));
        }
        else
            g.FillEllipse(ink, pupil);
    }

    /// <summary>휴지통 — 둥근 원 + 왼쪽아래→오른쪽위 대각선 1개(윤곽만).</summary>
    public static void DrawTrash(Graphics g, RectangleF r, Color ink)
    {
        // The circle fills the whole rectangle. The inset is taken from the width for both axes;
        // with 20 pixels it is 3.6, giving a line from (3.6,16.4) to (16.4,3.6).
        var pen = new Pen(ink, 1f);
        g.DrawEllipse(pen, r);
        float inset = r.Width * 0.18f;
        g.DrawLine(pen, r.X + inset, r.Bottom - inset, r.Right - inset, r.Y + inset);
    }

    /// <summary>
    /// Link 탭 — 겹친 둥근 사각 두 개(윤곽만).
    /// </summary>
    public static void DrawLink(Graphics g, RectangleF r, Color ink)
    {
        var pen = new Pen(ink, 1f);
        // x and y hold the width and height, not coordinates. Each pill is 56% wide and 38% tall,
        // and a radius of half its height makes the ends semicircular.
        float x = r.Width, y = r.Height;
        float rw = x * 0.56f, rh = y * 0.38f;
        float rad = rh * 0.5f;
        // The left pill spans 4–60% and the right one 40–96%, so they overlap by 20% with 4%
        // margins on both sides. Both are vertically centred, covering 31–69%.
        using (var l = RoundedRectPath(new RectangleF(r.X + x * 0.04f, r.Y + y * 0.31f, rw, rh), rad))
            g.DrawPath(pen, l);
        using (var rt = RoundedRectPath(new RectangleF(r.X + x * 0.40f, r.Y + y * 0.31f, rw, rh), rad))
            g.DrawPath(pen, rt);
    }

    /// <summary>
    /// 이름 일괄 변경(재명명) 탭 — 뾰족펜.
    /// </summary>
    public static void DrawRename(Graphics g, RectangleF r, Color ink)
    {
        // u,v are fractions of the rectangle, so the pen shape stretches with a non-square
        // rectangle.
        PointF P(float u, float v) =>
            new PointF(r.X + r.Width * u, r.Y + r.Height * v);
        var pen = new Pen(ink, Sw);
        // c is cos 45°. The axis from a to b is an exact 45° diagonal (0.74 along each axis), so
        // multiplying by c steps along it or across it.
        float c = 0.7071f;
        float half = 0.13f;            // 펜 몸통 폭 절반
        float nibLength = 0.22f;         // 펜촉 길이
        var a = new PointF(0.10f, 0.90f);    // 펜촉 끝
        var b = new PointF(0.84f, 0.16f);    // 펜 머리
        // a2 is where the nib meets the body: (0.10+0.156, 0.90−0.156) ≈ (0.256, 0.744). pd is the
        // half-width offset perpendicular to the axis, ≈ (0.092, 0.092).
        var a2 = new PointF(a.X + nibLength * c, a.Y - nibLength * c);
        var pd = new PointF(c * half, c * half);
        // b2 lies 0.10 back from the head along the axis and marks the cap band.
        var b2 = new PointF(b.X - 0.10f * c, b.Y + 0.10f * c);
        using (var path = new GraphicsPath())
        {
            path.StartFigure();
            // The outline goes from the tip to one side of the nib, along the body to the head,
            // across the head and back to the other side of the nib. CloseFigure then returns to
            // the tip, so the nib is a triangle on a rectangular body.
            path.AddLine(P(a.X, a.Y), P(a2.X + pd.X, a2.Y + pd.Y));
            path.AddLine(P(a2.X + pd.X, a2.Y + pd.Y), P(b.X + pd.X, b.Y + pd.Y));
            path.AddLine(P(b.X + pd.X, b.Y + pd.Y), P(b.X - pd.X, b.Y - pd.Y));
            path.AddLine(P(b.X - pd.X, b.Y - pd.Y), P(a2.X - pd.X, a2.Y - pd.Y));
            path.CloseFigure();
            g.DrawPath(pen, path);
            // Cross lines at a2 and b2 separate the nib and the cap from the body.
            g.DrawLine(pen, P(a2.X + pd.X, a2.Y + pd.Y), P(a2.X - pd.X, a2.Y - pd.Y));
            g.DrawLine(pen, P(b2.X + pd.X, b2.Y + pd.Y), P(b2.X - pd.X, b2.Y - pd.Y));
        }
    }


    /// <summary>
    /// 선폭 오버라이드(RenderIcon 경로). 0이면 기본 1px.
    /// ThreadStatic — 스레드별 독립.
    /// </summary>
    [ThreadStatic] private static float _strokeOverride;
    /// <summary>
    /// Zero, the default for every thread, means a 1-pixel stroke, and any positive override
    /// replaces it.
    /// </summary>
    private static float Sw => _strokeOverride > 0f ? _strokeOverride : 1f;

    /// <summary>24 캔버스 좌표 → 아이콘 사각 좌표 변환.</summary>
    private static PointF G(RectangleF r, float x, float y) =>
        new PointF(r.X + r.Width * x / 24f, r.Y + r.Height * y / 24f);

    /// <summary>렌더 진입점 — 지정 픽셀 Bitmap에 draw(g, rect, ink) 그림.
    /// stroke>0이면 선폭 오버라이드.</summary>
    public static Bitmap RenderIcon(Action<Graphics, RectangleF, Color> draw,
                                    int size, Color ink, float stroke = 0f)
    {
        // Set before drawing so that Sw, read inside draw, sees this call's stroke. Cleared
        // afterwards so later direct Draw calls on this thread fall back to 1 pixel.
        _strokeOverride = stroke;
        // The rectangle passed to draw covers the whole size×size bitmap. The Graphics is disposed
        // before the bitmap is returned to the caller.
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppRgba);
        using (var g = new Graphics(bmp))
        {
            g.AntiAlias = true;
            draw(g, new RectangleF(0, 0, size, size), ink);
        }
        _strokeOverride = 0f;
        return bmp;
    }

    /// <summary>배율 재설정 — 외곽 사각 + 채운 중앙 사각 + 우상단 화살표.</summary>
    public static void DrawResetScale(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            // u scales sizes while G places corners. Using the width for both dimensions keeps the
            // squares square. The frame spans 3–21 and the filled square spans 9.5–14.5, centred
            // on 12.
            float u = r.Width / 24f;
            g.DrawRectangle(pen, new RectangleF(G(r, 3f, 3f).X, G(r, 3f, 3f).Y, 18f * u, 18f * u));
            g.FillRectangle(ink, new RectangleF(G(r, 9.5f, 9.5f).X, G(r, 9.5f, 9.5f).Y, 5f * u, 5f * u));
            // The shaft runs from the top-right corner inward, and the L-shaped head has its
            // corner at (15.5,8.5), so the arrow points toward the centre.
            g.DrawLine(pen, G(r, 20.5f, 3.5f), G(r, 15.5f, 8.5f));
            g.DrawLines(pen, new[] { G(r, 15.5f, 5f), G(r, 15.5f, 8.5f), G(r, 19f, 8.5f) });
        }
    }

    /// <summary>레이어 — 상단 다이아몬드(채움) + 중단·하단 꺾은선.</summary>
    public static void DrawLayers(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            using (var top = new GraphicsPath())
            {
                // Diamond vertices (12,3), (21,7.5), (12,12), (3,7.5). The two chevrons below
                // repeat its lower half, shifted down by 4.5 and by 9.
                top.AddLines(new[] { G(r, 12f, 3f), G(r, 21f, 7.5f), G(r, 12f, 12f), G(r, 3f, 7.5f) });
                top.CloseFigure();
                g.FillPath(ink, top);
            }
            g.DrawLines(pen, new[] { G(r, 3f, 12f), G(r, 12f, 16.5f), G(r, 21f, 12f) });
            g.DrawLines(pen, new[] { G(r, 3f, 16.5f), G(r, 12f, 21f), G(r, 21f, 16.5f) });
        }
    }

    /// <summary>
    /// Layer Tag — 다이아몬드 윤곽 + 꺾은선 두 겹 + 구멍 뚫린 태그(채움, evenodd).
    /// </summary>
    public static void DrawLayerTag(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            // Equivalent to G calls on (9.5,3), (17,6.8), (9.5,10.6), (2,6.8). The first point is
            // repeated so DrawLines closes the outline.
            g.DrawLines(pen, new[] { new PointF(r.X + r.Width * 9.5f / 24f, r.Y + r.Height * 3f / 24f), new PointF(r.X + r.Width * 17f / 24f, r.Y + r.Height * 6.8f / 24f), new PointF(r.X + r.Width * 9.5f / 24f, r.Y + r.Height * 10.6f / 24f), new PointF(r.X + r.Width * 2f / 24f, r.Y + r.Height * 6.8f / 24f), new PointF(r.X + r.Width * 9.5f / 24f, r.Y + r.Height * 3f / 24f) });
            // The chevrons stop at x=12.5 and x=12, short of the tag, which starts at x=13.
            g.DrawLines(pen, new[] { G(r, 2f, 11.2f), G(r, 9.5f, 15f), G(r, 12.5f, 13.5f) });
            g.DrawLines(pen, new[] { G(r, 2f, 15.4f), G(r, 9.5f, 19.2f), G(r, 12f, 18f) });
            // Alternate fill leaves the ellipse inside the pentagon unfilled, which forms the
            // tag's hole.
            using (var gp = new GraphicsPath() { FillMode = FillMode.Alternate })
            {
                gp.AddLines(new[] { G(r, 13f, 13.5f), G(r, 20.2f, 13.5f), G(r, 23f, 17.2f), G(r, 20.2f, 21f), G(r, 13f, 21f) });
                gp.CloseFigure();
                float u = r.Width / 24f;
                // The hole's box at (14.5,16.1) with size 2.2 is centred at y=17.2, level with the
                // tag's point at (23,17.2).
                gp.AddEllipse(G(r, 14.5f, 16.1f).X, G(r, 14.5f, 16.1f).Y, 2.2f * u, 2.2f * u);
                g.FillPath(ink, gp);
            }
        }
    }

    /// <summary>Reset Base Point — 원 + 십자 + 채운 중앙점.</summary>
    public static void DrawBasePoint(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            float u = r.Width / 24f;
            // The circle edge reaches 6.5 and 17.5, so the four crosshair arms (2.5–6.5 and
            // 17.5–21.5) end exactly on it.
            PointF c = G(r, 12f, 12f);
            // 원심 12/12 반지름 5.5 + 중앙점 반지름 2 + 십자 선분 4개.
            g.DrawEllipse(pen, new RectangleF(c.X - 5.5f * u, c.Y - 5.5f * u, 11f * u, 11f * u));
            g.DrawLine(pen, G(r, 12f, 2.5f), G(r, 12f, 6.5f));
            g.DrawLine(pen, G(r, 12f, 17.5f), G(r, 12f, 21.5f));
            g.DrawLine(pen, G(r, 2.5f, 12f), G(r, 6.5f, 12f));
            g.DrawLine(pen, G(r, 17.5f, 12f), G(r, 21.5f, 12f));
            g.FillEllipse(ink, c.X - 2f * u, c.Y - 2f * u, 4f * u, 4f * u);
        }
    }

    /// <summary>Move Base Point — 좌상단 원 + 우하단 화살표.</summary>
    public static void DrawMoveBasePoint(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            float u = r.Width / 24f;
            // The circle's 45° edge is about (10,10), so the shaft starting at (11,11) leaves a
            // small gap. The arrowhead corner is at (20,20), with arms running 6 units back.
            PointF c = G(r, 7.5f, 7.5f);
            g.DrawEllipse(pen, new RectangleF(c.X - 3.5f * u, c.Y - 3.5f * u, 7f * u, 7f * u));
            g.DrawLine(pen, G(r, 11f, 11f), G(r, 20f, 20f));
            g.DrawLines(pen, new[] { G(r, 20f, 14f), G(r, 20f, 20f), G(r, 14f, 20f) });
        }
    }

    /// <summary>Class/Dup Purge — X 표시 휴지통.</summary>
    public static void DrawPurgeBox(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            // The lid runs across y=6 with a handle from x 9–15 up to y=3. The body is open at the
            // top from y=8 to y=21, and the X is centred at (12,15).
            g.DrawLine(pen, G(r, 3f, 6f), G(r, 21f, 6f));
            g.DrawLines(pen, new[] { G(r, 9f, 6f), G(r, 9f, 3f), G(r, 15f, 3f), G(r, 15f, 6f) });
            g.DrawLines(pen, new[] { G(r, 4f, 8f), G(r, 4f, 21f), G(r, 20f, 21f), G(r, 20f, 8f) });
            g.DrawLine(pen, G(r, 9.5f, 12.5f), G(r, 14.5f, 17.5f));
            g.DrawLine(pen, G(r, 14.5f, 12.5f), G(r, 9.5f, 17.5f));
        }
    }

    /// <summary>빗자루 — 자루 선 + 묶음 윤곽 + 채운 솔 3가닥.</summary>
    public static void DrawBroom(Graphics g, RectangleF r, Color ink)
    {
        // Linear interpolation: t=0 gives p0 and t=1 gives p1.
        PointF Lerp(PointF p0, PointF p1, float t) =>
            new PointF(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t);
        using (var pen = new Pen(ink, Sw))
        {
            g.DrawLine(pen, G(r, 15f, 2f), G(r, 12.5f, 10.5f));
            g.DrawLines(pen, new[] { G(r, 9f, 10.5f), G(r, 16f, 12.5f), G(r, 15f, 15f), G(r, 8f, 13f), G(r, 9f, 10.5f) });
            // The bristle area lies between the binding's lower edge (8,13)–(15,15) and the bottom
            // edge (5,20)–(19,22).
            PointF topLeft = G(r, 8f, 13f), topRight = G(r, 15f, 15f);
            PointF bottomRight = G(r, 19f, 22f), bottomLeft = G(r, 5f, 20f);
            for (int i = 0; i < 3; i++)
            {
                // The span is divided into thirds, with 0.04 trimmed from each side. i=0 gives
                // 0.04–0.293, i=1 gives 0.373–0.627 and i=2 gives 0.707–0.96, leaving gaps of
                // 0.08. The same t on both edges makes each strand a tapered quadrilateral.
                float t0 = i / 3f + 0.04f;
                float t1 = (i + 1) / 3f - 0.04f;
                var bristle = new GraphicsPath();
                bristle.AddLines(new[] { Lerp(topLeft, topRight, t0), Lerp(topLeft, topRight, t1), Lerp(bottomLeft, bottomRight, t1), Lerp(bottomLeft, bottomRight, t0) });
                bristle.CloseFigure();
                g.FillPath(ink, bristle);
            }
        }
    }

    /// <summary>Color Code — 외곽 사각 + 채운 사각 2칸·빈 사각 2칸 체크무늬.</summary>
    public static void DrawColorCode(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            // A 2×2 checker inside the 3–21 frame: the cells at (6,6) and (13,13) are filled and
            // the other two are outlined. Each cell is 5 units with a 2-unit gap.
            float u = r.Width / 24f;
            g.DrawRectangle(pen, new RectangleF(G(r, 3f, 3f).X, G(r, 3f, 3f).Y, 18f * u, 18f * u));
            g.FillRectangle(ink, G(r, 6f, 6f).X, G(r, 6f, 6f).Y, 5f * u, 5f * u);
            g.FillRectangle(ink, G(r, 13f, 13f).X, G(r, 13f, 13f).Y, 5f * u, 5f * u);
            g.DrawRectangle(pen, new RectangleF(G(r, 13f, 6f).X, G(r, 13f, 6f).Y, 5f * u, 5f * u));
            g.DrawRectangle(pen, new RectangleF(G(r, 6f, 13f).X, G(r, 6f, 13f).Y, 5f * u, 5f * u));
        }
    }

    /// <summary>
    /// 중복체 — 겹친 사각 2개: 왼쪽위 (3,3)·오른쪽아래 (9,9), 각 12x12.
    /// </summary>
    public static void DrawDuplicates(Graphics g, RectangleF r, Color ink)
    {
        using (var pen = new Pen(ink, Sw))
        {
            // Sizes here use the width and height separately, unlike u elsewhere. The two squares
            // overlap over 9–15 on both axes.
            g.DrawRectangle(pen, new RectangleF(G(r, 3f, 3f).X, G(r, 3f, 3f).Y, r.Width * 12f / 24f, r.Height * 12f / 24f));
            g.DrawRectangle(pen, new RectangleF(G(r, 9f, 9f).X, G(r, 9f, 9f).Y, r.Width * 12f / 24f, r.Height * 12f / 24f));
        }
    }

    /// <summary>+ — 십자(가장자리 2px 여백).</summary>
    public static void DrawPlus(Graphics g, RectangleF r, Color ink)
    {
        // The 2-pixel margins do not scale. At a size of 4 the bars have zero length.
        var pen = new Pen(ink, 1f);
        PointF c = r.Center;
        g.DrawLine(pen, c.X, r.Y + 2f, c.X, r.Bottom - 2f);
        g.DrawLine(pen, r.X + 2f, c.Y, r.Right - 2f, c.Y);
    }

    /// <summary>− — 가로선(가장자리 2px 여백).</summary>
    public static void DrawMinus(Graphics g, RectangleF r, Color ink)
    {
        var pen = new Pen(ink, 1f);
        PointF c = r.Center;
        g.DrawLine(pen, r.X + 2f, c.Y, r.Right - 2f, c.Y);
    }

    /// <summary>드래그 그립 — 2열×3행 점 격자.</summary>
    public static void DrawGrip(Graphics g, RectangleF r, Color ink)
    {
        // Dots sit at 35% and 65% across and 20/50/80% down, each with a fixed radius of 1.4
        // pixels whatever the size.
        var xs = new[] { r.X + r.Width * 0.35f, r.X + r.Width * 0.65f };
        var ys = new[] { r.Y + r.Height * 0.2f, r.Y + r.Height * 0.5f, r.Y + r.Height * 0.8f };
        foreach (float x in xs)
            foreach (float y in ys)
                g.FillEllipse(ink, x - 1.4f, y - 1.4f, 2.8f, 2.8f);
    }

    /// <summary>
    /// Match Properties → 화살표.
    /// </summary>
    public static void DrawArrow(Graphics g, RectangleF r, Color ink)
    {
        // With a 24-pixel width, the shaft runs from 5.28 to 18.72 at mid-height. The head arms go
        // 3.36 back and 3.36 up or down, which makes them 45°.
        var pen = new Pen(ink, 1f);
        float inset = r.Width * 0.22f;
        float mid = r.Y + r.Height / 2;
        float head = r.Width * 0.14f;
        g.DrawLine(pen, r.X + inset, mid, r.Right - inset, mid);
        // 화살촉 (우측)
        g.DrawLine(pen, r.Right - inset, mid, r.Right - inset - head, mid - head);
        g.DrawLine(pen, r.Right - inset, mid, r.Right - inset - head, mid + head);
    }

    /// <summary>Match NEW→ACT (양방향 화살표).</summary>
    public static void DrawSwapArrows(Graphics g, RectangleF r, Color ink)
    {
        // The geometry matches DrawArrow, with heads at both ends. The inset is 20% and the head
        // is 16% of the width.
        var pen = new Pen(ink, 1f);
        float inset = r.Width * 0.20f;
        float mid = r.Y + r.Height / 2;
        float head = r.Width * 0.16f;
        g.DrawLine(pen, r.X + inset, mid, r.Right - inset, mid);
        // 좌우 화살촉
        g.DrawLine(pen, r.X + inset, mid, r.X + inset + head, mid - head);
        g.DrawLine(pen, r.X + inset, mid, r.X + inset + head, mid + head);
        g.DrawLine(pen, r.Right - inset, mid, r.Right - inset - head, mid - head);
        g.DrawLine(pen, r.Right - inset, mid, r.Right - inset - head, mid + head);
    }

    /// <summary>
    /// Overkill → 반짝이 ✨.
    /// </summary>
    public static void DrawSparkle(Graphics g, RectangleF r, Color ink)
    {
        // pt converts polar degrees to a point. Screen y grows downward, so 270° is straight up.
        float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        Func<float, float, PointF> pt = (deg, radius) =>
        {
            double a = deg * Math.PI / 180.0;
            return new PointF(cx + radius * (float)Math.Cos(a), cy + radius * (float)Math.Sin(a));
        };
        // The outer radius is 31.5% of the shorter side and the inner radius is 35% of that. At 24
        // pixels this gives 7.56 and about 2.65.
        float outer = Math.Min(r.Width, r.Height) * 0.45f * 0.7f;
        float inner = outer * 0.35f;
        using (var gp = new GraphicsPath())
        {
            // Outer tips at 270/0/90/180 alternate with inner points on the diagonals, giving a
            // four-pointed star.
            var pts = new[]
            {
                pt(270, outer), pt(315, inner), pt(0, outer), pt(45, inner),
                pt(90, outer), pt(135, inner), pt(180, outer), pt(225, inner)
            };
            gp.AddLines(pts);
            gp.CloseFigure();
            g.DrawPath(new Pen(ink, 1f), gp);
        }
    }

    /// <summary>LED 상태 점 — 단색 원.</summary>
    public static void DrawStatusDot(Graphics g, RectangleF r, Color ink)
    {
        // The diameter equals the shorter side, so the dot touches the rectangle edges on that
        // axis and is centred.
        float d = Math.Min(r.Width, r.Height);
        float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        g.FillEllipse(ink, cx - d / 2, cy - d / 2, d, d);
    }
}

}
