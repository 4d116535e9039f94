using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Point = System.Drawing.Point;

namespace BrabeVik;

// Button/drag-free HUD primitives for analysis overlays.
internal static class ZHudPanel
{
    public const int LineH = 21;
    public const int FontH = 15;
    public const int PanelW = 220;
    public const int Pad = 8;
    public static readonly Color Ink = Color.FromArgb(27, 23, 23);
    // Panel background: 50% white.
    internal static readonly Color PanelBgShared = Color.FromArgb(128, 255, 255, 255);
    internal static readonly Color ClearShared = Color.FromArgb(0, 0, 0, 0);
    private static readonly Color PanelBg = PanelBgShared;
    private static readonly Color Clear = ClearShared;
    public static readonly Color WarnColor = ZTheme.StatusFailSD;
    public static readonly Color TipColor = Color.FromArgb(160, 120, 0); // dark amber
    public const int ValueColXMin = 60; // floor; actual column grows with the longest label

    /// <summary>
    /// This is an estimate, not a measurement. Example: a 4-char label at height 15 gives ceil(33)
    /// + 2 = 35 px; null counts as empty and gives 2.
    /// </summary>
    internal static int EstimateTextWidth(string s, int h)
        => (int)Math.Ceiling((s?.Length ?? 0) * h * 0.55) + 2;

    private static int ValueColXFor(IReadOnlyList<(string k, string v)> kv)
    {
        int x = ValueColXMin;
        foreach (var (k, _) in kv)
            x = Math.Max(x, EstimateTextWidth(k, FontH) + 8);
        return x;
    }

    public static void Bold(DisplayPipeline dp, string t, Point2d p, int h, Color c)
    {
        // Three passes, shifted 1 px right and 1 px down, thicken the strokes to fake bold.
        dp.Draw2dText(t, c, p, false, h);
        dp.Draw2dText(t, c, new Point2d(p.X + 1, p.Y), false, h);
        dp.Draw2dText(t, c, new Point2d(p.X, p.Y + 1), false, h);
    }

    public static void Wrap(string s, int maxPx, int h, List<string> sink)
    {
        // The 0.52 factor per character is narrower than EstimateTextWidth's 0.55. Example: 204 px
        // at height 15 gives 204 / 7.8 = 26 chars. The floor of 8 keeps a zero or negative width
        // usable.
        int maxChars = Math.Max(8, (int)(maxPx / (h * 0.52)));
        // Null or empty input yields no lines at all. Splitting on single spaces turns runs of
        // spaces into empty words, which rejoin as extra spaces.
        var words = (s ?? "").Split(' ');
        string acc = "";
        foreach (var wRaw in words)
        {
            var w = wRaw;
            // Words longer than a line are cut into hard chunks, and any pending text is flushed
            // first so line order follows the input.
            while (w.Length > maxChars)
            {
                if (acc.Length > 0) { sink.Add(acc); acc = ""; }
                sink.Add(w.Substring(0, maxChars));
                w = w.Substring(maxChars);
            }
            var test = acc.Length == 0 ? w : acc + " " + w;
            if (test.Length > maxChars && acc.Length > 0)
            {
                sink.Add(acc);
                acc = w;
            }
            else acc = test;
        }
        if (acc.Length > 0) sink.Add(acc);
    }

    public static void Wrap(ZWarning w, int maxPx, int h, List<ZWarning> sink)
    {
        var lines = new List<string>();
        Wrap(w.Text, maxPx, h, lines);
        // Each wrapped line keeps the source severity, so continuation lines get the same color.
        foreach (var l in lines) sink.Add(new ZWarning(l, w.Severity));
    }

    // Draws the panel background and its rows; returns total panel height in px.
    public static int Draw(Rhino.Display.DisplayPipeline dp, int left, int top,
                           string title, IReadOnlyList<(string k, string v)> kv,
                           IReadOnlyList<ZWarning> warnings)
    {
        int h = MeasureHeight(title, kv, warnings);
        // Height is measured first so the fill covers every wrapped row. The transparent edge of
        // thickness 0 leaves just the fill.
        dp.Draw2dRectangle(new System.Drawing.Rectangle(left, top, PanelW, h), Clear, 0, PanelBg);
        return DrawRows(dp, left, top, title, kv, warnings);
    }

    private static int TitleWrapPx => PanelW - 2 * Pad;

    private static int ValueWrapPxFor(IReadOnlyList<(string k, string v)> kv)
        => TitleWrapPx - ValueColXFor(kv);

    /// <summary>
    /// This must wrap at the same widths DrawRows uses (title and warnings at the full inner width,
    /// values at the value column width), or the background and the drawn text disagree.
    /// </summary>
    private static int WrappedLineCount(string? title, IReadOnlyList<(string k, string v)> kv, IReadOnlyList<ZWarning> warnings)
    {
        int n = 0;
        if (!string.IsNullOrEmpty(title))
        {
            var w = new List<string>(); Wrap(title!, TitleWrapPx, FontH, w);
            // Every entry counts at least one line, matching DrawRows, which draws an empty value
            // as a blank row.
            n += Math.Max(1, w.Count);
        }
        int valuePx = ValueWrapPxFor(kv);
        foreach (var (_, v) in kv)
        {
            var w = new List<string>();
            Wrap(v ?? "", valuePx, FontH, w);
            n += Math.Max(1, w.Count);
        }
        foreach (var warn in warnings)
        {
            var w = new List<string>(); Wrap(warn.Text, TitleWrapPx, FontH, w);
            n += Math.Max(1, w.Count);
        }
        return n;
    }

    // Wraps values at their in-panel width like DrawRows does, so the height
    // covers every wrapped line that will actually render.
    public static int MeasureHeight(string title, IReadOnlyList<(string k, string v)> kv, IReadOnlyList<ZWarning> warnings)
    {
        int lines = WrappedLineCount(title, kv, warnings);
        int gap = warnings.Count > 0 ? 10 : 0;
        // Example: a one-line title, two one-line values and one warning give 4 * 21 + 10 + 16 =
        // 110 px.
        return lines * LineH + gap + Pad * 2;
    }

    /// <summary>
    /// This overload counts exactly one line per title, row and warning without wrapping, so
    /// wrapped text runs past the height it returns.
    /// </summary>
    public static int MeasureHeight(int kvCount, int warnCount, bool hasTitle)
    {
        int gap = warnCount > 0 ? 10 : 0;
        int lines = kvCount + warnCount + (hasTitle ? 1 : 0);
        return lines * LineH + gap + Pad * 2;
    }

    // Draw rows WITHOUT the panel rect, for callers drawing their own background.
    // kv VALUES wrap at the panel's inner width (matching Draw); continuation
    // lines indent flush under the value column. Returns total height.
    public static int DrawRows(Rhino.Display.DisplayPipeline dp, int left, int top,
                               string title, IReadOnlyList<(string k, string v)> kv,
                               IReadOnlyList<ZWarning> warnings)
    {
        // The measured height is returned rather than where drawing ended, so the result matches
        // the rectangle Draw fills.
        int h = MeasureHeight(title, kv, warnings);
        int gap = warnings.Count > 0 ? 10 : 0;
        int valueCol = ValueColXFor(kv);
        int valuePx = TitleWrapPx - valueCol;
        int tx = left + Pad, ty = top + Pad;
        if (!string.IsNullOrEmpty(title))
        {
            var td = new List<string>(); Wrap(title, TitleWrapPx, FontH, td);
            foreach (var line in td) { Bold(dp, line, new Point2d(tx, ty), FontH, Ink); ty += LineH; }
        }
        foreach (var (k, v) in kv)
        {
            var vRaw = v ?? "";
            var vLines = new List<string>(); Wrap(vRaw, valuePx, FontH, vLines);
            // A key with an empty value still gets its own row, in step with WrappedLineCount.
            if (vLines.Count == 0) vLines.Add("");
            Bold(dp, k, new Point2d(tx, ty), FontH, Ink);
            dp.Draw2dText(vLines[0], Ink, new Point2d(tx + valueCol, ty), false, FontH);
            ty += LineH;
            for (int i = 1; i < vLines.Count; i++)
            {
                dp.Draw2dText(vLines[i], Ink, new Point2d(tx + valueCol, ty), false, FontH);
                ty += LineH;
            }
        }
        // This is the same 10 px gap before warnings that MeasureHeight adds.
        ty += gap;
        foreach (var warn in warnings)
        {
            // Only Tip gets amber; every other severity uses WarnColor.
            var col = warn.Severity == ZWarning.Level.Tip ? TipColor : WarnColor;
            var wrapped = new List<string>(); Wrap(warn.Text, TitleWrapPx, FontH, wrapped);
            foreach (var line in wrapped) { dp.Draw2dText(line, col, new Point2d(tx, ty), false, FontH); ty += LineH; }
        }
        return h;
    }

    // ---------------- north-arrow compass (screen-space overlay) --------------

    // Model north from the earth anchor when a location is set; world +Y otherwise.
    public static Vector3d NorthDirection(RhinoDoc doc)
    {
        var anchor = doc.EarthAnchorPoint;
        // Latitude and longitude both zero count as no location set, so a site placed exactly at
        // 0,0 also falls back to world +Y.
        if (anchor != null
            && (anchor.EarthBasepointLatitude != 0 || anchor.EarthBasepointLongitude != 0)
            && anchor.ModelNorth is var nm && nm.IsValid && !nm.IsZero)
            return nm;
        return Vector3d.YAxis;
    }

    // World point -> screen-space north axis at (cx,cy). "N" sits at the arrow
    // head and the axis is scaled down so the whole compass stays small.
    public static void DrawNorthArrow(DisplayPipeline dp, RhinoViewport vp,
                                      RhinoDoc doc, int cx, int cy, int len = 22,
                                      Rectangle? clamp = null, double scale = 1.0)
    {
        scale *= 0.7; // 30% smaller than the base compass
        // North and its perpendicular are projected at the camera target to get
        // the on-screen axes of the compass.
        var north = NorthDirection(doc);
        // With the defaults len 22 and scale 1, 22 * 0.7 = 15.4 rounds to a 15 px radius and the
        // font becomes max(8, round(9.1)) = 9.
        len = (int)Math.Round(len * scale);
        int fontH = Math.Max(8, (int)Math.Round(13 * scale));
        // second screen axis at a right angle to north; together they span the
        // screen plane, so any on-screen heading can be decomposed and drawn
        var perp = Vector3d.CrossProduct(Vector3d.ZAxis, north);
        // Unitize fails when north is parallel to world Z and the cross product is zero; world X
        // then stands in.
        if (!perp.Unitize()) perp = Vector3d.XAxis;
        var tgt = vp.CameraTarget;
        var t = vp.WorldToClient(tgt);
        var n = vp.WorldToClient(tgt + north);
        var e = vp.WorldToClient(tgt + perp);
        double nx = n.X - t.X, ny = n.Y - t.Y, ex = e.X - t.X, ey = e.Y - t.Y;
        // Only the screen direction of each projected unit vector is kept and len alone sets the
        // pixel size. Looking along north or its perpendicular collapses that axis to a point.
        double ml = Math.Sqrt(nx * nx + ny * ny), mp = Math.Sqrt(ex * ex + ey * ey);
        if (ml < 1e-6 || mp < 1e-6) return; // degenerate screen projection
        nx /= ml; ny /= ml; ex /= mp; ey /= mp;
        // A clamp rect shifts the badge as a whole so the compass ring, with a
        // margin for the label, stays inside it.
        var ring = new PointF[48];
        for (int i = 0; i < 48; i++)
        {
            double a = 2 * Math.PI * i / 48;
            double dx = len * Math.Cos(a), dy = len * Math.Sin(a);
            ring[i] = new PointF(
                (float)(cx + nx * dx + ex * dy),
                (float)(cy + ny * dx + ey * dy));
        }
        var tip = new Point2d(cx + nx * len, cy + ny * len);   // N axis tip, screen
        float bcx = cx, bcy = cy;                              // badge shifts as a unit
        if (clamp != null)
        {
            float minX = ring.Min(p => p.X), maxX = ring.Max(p => p.X);
            float minY = ring.Min(p => p.Y), maxY = ring.Max(p => p.Y);
            // The pad equals the label disc radius, never below 14 px, so the ring keeps a margin
            // for the "N". At scale 0.7, round(9.8) = 10 is raised to 14.
            int r0 = Math.Max(14, (int)Math.Round(14 * scale)); // label disc radius
            int pad = r0;
            var rc = clamp.Value;
            float sx = 0, sy = 0;
            // Left and top win when the rect is narrower or shorter than the ring plus twice the
            // pad, because the right and bottom checks only run in the else branch.
            if (minX - pad < rc.Left) sx = rc.Left + pad - minX;
            else if (maxX + pad > rc.Right) sx = rc.Right - pad - maxX;
            if (minY - pad < rc.Top) sy = rc.Top + pad - minY;
            else if (maxY + pad > rc.Bottom) sy = rc.Bottom - pad - maxY;
            if (sx != 0 || sy != 0)
            {
                // Ring, badge center and tip move by the same shift, so the axis still starts at
                // the center and ends on the ring.
                for (int i = 0; i < ring.Length; i++)
                    ring[i] = new PointF(ring[i].X + sx, ring[i].Y + sy);
                bcx += sx; bcy += sy;
                tip = new Point2d(tip.X + sx, tip.Y + sy);
            }
        }
        // With the default scale, ring and ticks round to 0 and are floored to 1 px, while the
        // axis is round(1.87) = 2 px.
        int ticks = Math.Max(1, (int)Math.Round(1.0 / 3 * scale));
        int axis = Math.Max(1, (int)Math.Round(8.0 / 3 * scale));
        var from = new Point((int)Math.Round(bcx), (int)Math.Round(bcy));
        var to = new Point((int)Math.Round(tip.X), (int)Math.Round(tip.Y));
        // Ring index 0 lies on the north tip, 12 and 36 end the perpendicular diameter and 24 sits
        // opposite the tip, so the two lines below draw a cross through the ring.
        PointF mid = ring[12], bottom = ring[36], topPt = ring[24];
        dp.Draw2dLine(mid, bottom, Ink, ticks);
        dp.Draw2dLine(to, topPt, Ink, ticks);
        for (int i = 0; i < 48; i++)
            dp.Draw2dLine(new Point((int)Math.Round(ring[i].X), (int)Math.Round(ring[i].Y)),
                          new Point((int)Math.Round(ring[(i + 1) % 48].X), (int)Math.Round(ring[(i + 1) % 48].Y)), Ink, ticks);
        dp.Draw2dLine(from, to, Ink, axis);
        // "N" offset past the arrow head, along the heading
        double dxn = to.X - from.X, dyn = to.Y - from.Y;
        // The floor of 1 covers an axis that rounds to zero length, which would otherwise divide
        // by zero.
        double m = Math.Sqrt(dxn * dxn + dyn * dyn); if (m < 1e-6) m = 1;
        double off = 10 * scale;
        dp.Draw2dText("N", Ink, new Point2d(to.X + dxn / m * off - 4, to.Y + dyn / m * off - 6), false, fontH);
    }
}
