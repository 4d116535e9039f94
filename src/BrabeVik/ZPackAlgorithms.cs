using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Item packer with two strategies: Skyline and MaxRects. Each item is read by its own <c>Width</c>/<c>Height</c>
/// and moved by a plain translation, without rotation. Items are packed into a strip of fixed width
/// (<c>boundaryWidth</c>, or the first item's width), left-to-right and downwards from <c>origin</c>.
/// </summary>
public static class ZPackAlgorithms
{
    public static int Pack(
        ZPackAlgorithm algorithm,
        IReadOnlyList<IPackItem> items,
        double gap,
        double? boundaryWidth,
        Point3d origin,
        Func<BoundingBox, bool> isInsideBoundary)
        => algorithm == ZPackAlgorithm.MaxRects
            ? PackMaxRects(items, gap, boundaryWidth, origin, isInsideBoundary)
            : PackSkyline(items, gap, boundaryWidth, origin, isInsideBoundary);

    /// <summary>
    /// Skyline Algorithm. A one-dimensional skyline of segments (x_start, width, height) fills the strip:
    /// each new footprint lands at the lowest run of segments wide enough for it, and the skyline is raised to the
    /// footprint's top edge + gap. An item that fits nowhere is placed at the left edge on top of the highest
    /// segment. Returns the number of items that ended outside the boundary.
    /// </summary>
    private static int PackSkyline(
        IReadOnlyList<IPackItem> items,
        double gap,
        double? boundaryWidth,
        Point3d origin,
        Func<BoundingBox, bool> isInsideBoundary)
    {
        if (items.Count == 0) return 0;

        double binWidth = boundaryWidth ?? items[0].Width;
        // (x_start, width, height) - the strip's one-dimensional skyline, starting as a single full-width ground segment.
        List<(double X, double W, double H)> segments = new() { (0, binWidth, 0) };
        int overflow = 0;

        foreach (IPackItem item in items)
        {
            double fw = item.Width + gap;
            double fh = item.Height + gap;

            int bestIndex = -1;
            double bestY = double.MaxValue;
            double bestX = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                double width = 0, maxH = 0;
                for (int j = i; j < segments.Count && width < fw; j++)
                {
                    maxH = Math.Max(maxH, segments[j].H);
                    width += segments[j].W;
                }
                if (width < fw)
                    continue;  // not wide enough here, keep scanning
                if (maxH < bestY)
                {
                    bestY = maxH;
                    bestX = segments[i].X;
                    bestIndex = i;
                }
            }

            double placeX, placeY;
            if (bestIndex == -1)
            {
                // Item wider than any run of segments - place it at the left edge on top of the highest segment.
                placeX = 0;
                placeY = segments.Count == 0 ? 0 : segments.Max(s => s.H);
            }
            else
            {
                placeX = bestX;
                placeY = bestY;
            }

            // Items landing outside the boundary are counted as overflow but keep their placed position.
            if (!PlaceAt(item, origin.X + placeX, origin.Y - placeY - item.Height, isInsideBoundary))
                overflow++;

            UpdateSkyline(segments, placeX, fw, placeY + fh);
        }

        return overflow;
    }

    private static void UpdateSkyline(List<(double X, double W, double H)> segments, double x0, double width, double newHeight)
    {
        double x1 = x0 + width;
        List<(double X, double W, double H)> updated = new();
        foreach ((double sx, double sw, double sh) in segments)
        {
            double segEnd = sx + sw;
            if (segEnd <= x0 || sx >= x1)
            {
                updated.Add((sx, sw, sh));  // outside the placed item's horizontal span, untouched
                continue;
            }
            if (sx < x0)
                updated.Add((sx, x0 - sx, sh));  // left remainder
            if (segEnd > x1)
                updated.Add((x1, segEnd - x1, sh));  // right remainder
        }
        updated.Add((x0, width, newHeight));  // the placed item's own footprint+gap, raised to its top edge
        updated.Sort((a, b) => a.X.CompareTo(b.X));

        segments.Clear();
        segments.AddRange(updated);
    }

    /// <summary>
    /// MaxRects bin packing, each item placed into the free rectangle it fits best (Best Short Side Fit).
    /// Free rectangles overlapping a placed footprint are split, and fully-contained ones pruned after each
    /// placement. Returns the number of items that ended outside the boundary.
    /// </summary>
    private static int PackMaxRects(
        IReadOnlyList<IPackItem> items,
        double gap,
        double? boundaryWidth,
        Point3d origin,
        Func<BoundingBox, bool> isInsideBoundary)
    {
        if (items.Count == 0) return 0;

        double binWidth = boundaryWidth ?? items[0].Width;
        // Tall enough that all items stacked on top of each other fit in the bin.
        double binHeight = items.Sum(i => i.Height + gap) + 1;
        List<(double X, double Y, double W, double H)> freeRects = new() { (0, 0, binWidth, binHeight) };
        int overflow = 0;

        foreach (IPackItem item in items)
        {
            double fw = item.Width + gap;
            double fh = item.Height + gap;

            // Best Short Side Fit (BSSF): among free rectangles the footprint fits in, prefer the one leaving the
            // least leftover in its shorter dimension.
            int bestIndex = -1;
            double bestScore = double.MaxValue;
            double bestX = 0, bestY = 0;
            for (int i = 0; i < freeRects.Count; i++)
            {
                var (rx, ry, rw, rh) = freeRects[i];
                if (rw < fw || rh < fh)
                    continue;
                double leftoverX = rw - fw;
                double leftoverY = rh - fh;
                double shortSide = Math.Min(leftoverX, leftoverY);
                if (shortSide < bestScore)
                {
                    bestScore = shortSide;
                    bestIndex = i;
                    bestX = rx;
                    bestY = ry;
                }
            }

            double placeX, placeY;
            if (bestIndex == -1)
            {
                // Item larger than any free rectangle - place it at the left edge, at the largest free rectangle Y.
                placeX = 0;
                placeY = freeRects.Count == 0 ? 0 : freeRects.Max(r => r.Y);
            }
            else
            {
                placeX = bestX;
                placeY = bestY;
            }
            // Split every overlapping free rectangle and prune fully-contained ones.
            SplitAllOverlapping(freeRects, placeX, placeY, fw, fh);
            PruneFreeRects(freeRects);

            // Items landing outside the boundary are counted as overflow but keep their placed position.
            if (!PlaceAt(item, origin.X + placeX, origin.Y - placeY - item.Height, isInsideBoundary))
                overflow++;
        }

        return overflow;
    }

    /// <summary>
    /// Splits every free rectangle the placed footprint (x,y,w,h) overlaps into up to four remainders.
    /// </summary>
    private static void SplitAllOverlapping(
        List<(double X, double Y, double W, double H)> freeRects,
        double px,
        double py,
        double pw,
        double ph)
    {
        double px2 = px + pw;
        double py2 = py + ph;
        List<(double X, double Y, double W, double H)> updated = new();
        foreach (var (rx, ry, rw, rh) in freeRects)
        {
            double rx2 = rx + rw;
            double ry2 = ry + rh;
            if (!(rx < px2 && rx2 > px && ry < py2 && ry2 > py))
            {
                updated.Add((rx, ry, rw, rh));  // no overlap, untouched
                continue;
            }
            if (rx < px)
                updated.Add((rx, ry, px - rx, rh));
            if (rx2 > px2)
                updated.Add((px2, ry, rx2 - px2, rh));
            if (ry < py)
                updated.Add((rx, ry, rw, py - ry));
            if (ry2 > py2)
                updated.Add((rx, py2, rw, ry2 - py2));
        }
        freeRects.Clear();
        freeRects.AddRange(updated);
    }

    private static void PruneFreeRects(List<(double X, double Y, double W, double H)> freeRects)
    {
        for (int i = freeRects.Count - 1; i >= 0; i--)
        {
            for (int j = 0; j < freeRects.Count; j++)
            {
                if (i != j && Contains(freeRects[j], freeRects[i]))
                {
                    freeRects.RemoveAt(i);
                    break;
                }
            }
        }
    }

    private static bool Contains(
        (double X, double Y, double W, double H) outer,
        (double X, double Y, double W, double H) inner)
        => inner.X >= outer.X && inner.Y >= outer.Y
            && inner.X + inner.W <= outer.X + outer.W && inner.Y + inner.H <= outer.Y + outer.H;

    private static bool PlaceAt(IPackItem item, double targetMinX, double targetMinY, Func<BoundingBox, bool> isInsideBoundary)
    {
        // Translate the footprint's min corner to the target - no rotation/flipping is
        // performed - only a straight minimum-corner translation.
        Transform xform = Transform.Translation(
            targetMinX - item.Footprint.Min.X,
            targetMinY - item.Footprint.Min.Y,
            0);
        item.Place(xform);

        BoundingBox moved = item.Footprint;
        moved.Transform(xform);
        return isInsideBoundary(moved);
    }
}
