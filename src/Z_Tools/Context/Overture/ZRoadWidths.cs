using System.IO.Compression;

namespace BrabeVik;

/// <summary>Per-class corridor widths (meters) for curve-follow road/rail rendering.</summary>
/// <remarks>
/// The same class always maps to the same width so segments of one road render at
/// constant width across the whole region.
/// </remarks>
public static class ZRoadWidths
{
    // Class -> meters.
    static readonly Dictionary<string, double> RoadWidthMeters = new()
    {
        ["motorway"] = 12, ["trunk"] = 12,
        ["primary"] = 9, ["secondary"] = 9, ["tertiary"] = 7,
        ["residential"] = 6, ["unclassified"] = 6, ["living_street"] = 6,
        ["service"] = 4, ["parking_aisle"] = 4, ["driveway"] = 4, ["alley"] = 4,
        ["pedestrian"] = 2, ["footway"] = 2, ["sidewalk"] = 2, ["crosswalk"] = 2,
        ["path"] = 2, ["cycleway"] = 2, ["bikeway"] = 2, ["steps"] = 2,
        ["track"] = 3
    };
    static readonly Dictionary<string, double> RailWidthMeters = new()
    {
        ["rail"] = 2.0, ["light_rail"] = 2.0, ["subway"] = 2.0,
        ["tram"] = 1.5, ["funicular"] = 1.5, ["monorail"] = 1.5, ["mono_rail"] = 1.5, ["narrow_gauge"] = 1.5
    };
    const double RoadWidthDefault = 6.0;
    const double RailWidthDefault = 2.0;

    public static double ForSegment(ZOvertureSegment seg)
    {
        // Only a Subtype of exactly "rail" uses the rail table; every other subtype, null
        // included, is sized as a road.
        var table = seg.Subtype == "rail" ? RailWidthMeters : RoadWidthMeters;
        var fallback = seg.Subtype == "rail" ? RailWidthDefault : RoadWidthDefault;
        // Lookup is case-sensitive, so "Motorway" misses and gets the fallback (6 m for a road). A
        // null Class throws ArgumentNullException.
        return table.TryGetValue(seg.Class, out var w) ? w : fallback;
    }
}
