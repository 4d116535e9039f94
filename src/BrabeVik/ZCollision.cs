using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Bounding-box clash tests for scatter and placement previews.
/// </summary>
public static class ZCollision
{
    /// <summary>
    /// True when <paramref name="box"/> overlaps any of <paramref name="placed"/> (touching faces do not clash).
    /// </summary>
    public static bool IsClashing(BoundingBox box, List<BoundingBox> placed)
    {
        foreach (BoundingBox b in placed)
        {
            if (box.Min.X < b.Max.X && b.Min.X < box.Max.X &&
                box.Min.Y < b.Max.Y && b.Min.Y < box.Max.Y &&
                box.Min.Z < b.Max.Z && b.Min.Z < box.Max.Z)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Stretches the box up and down by twice its larger plan size, so boxes standing at different
    /// heights (on sloped ground) still clash when they overlap in plan.
    /// </summary>
    public static BoundingBox ThickenZ(BoundingBox box)
    {
        double maxXY = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
        box.Inflate(0, 0, maxXY * 2.0);
        return box;
    }
}
