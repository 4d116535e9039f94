/*
 * Plain holder for one segment; ZRoadWidths picks its width from Subtype and Class.
 */
using DuckDB.NET.Data;

namespace BrabeVik;

public sealed class ZOvertureSegment
{
    public string Id = "";
    public string Subtype = "";
    public string Class = "";
    public List<(double Lat, double Lon)> Points = new();
}
