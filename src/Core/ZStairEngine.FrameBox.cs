using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Frame-aligned box appender for ZStairEngine.</summary>
public static partial class ZStairEngine
{
    /// <summary>Adds a box spanning the given intervals in the layout frame; empty spans are skipped.</summary>
    internal static void AddFrameBox(List<Brep> sink, Plane frame, Interval uR, Interval vR, Interval zR)
    {
        // Interval.Length is negative for a reversed interval, so this skips reversed spans as
        // well as spans of 1e-9 or less.
        if (uR.Length <= 1e-9 || vR.Length <= 1e-9 || zR.Length <= 1e-9)
        { return; }
        var box = new Box(frame, uR, vR, zR); if (!box.IsValid)
        { return; }
        var bk = box.ToBrep(); if (bk != null)
        { sink.Add(bk); }
    }
}
