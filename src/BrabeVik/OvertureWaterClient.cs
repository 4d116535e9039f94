using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;

namespace BrabeVik;

/// <summary>
/// One water feature from Overture Maps' base/water theme. `IsLinear` distinguishes
/// river/stream/canal-style centerline features (drawn as a ribbon of
/// `ZWaterwayWidths.ForSubtype(Subtype)` meters, like a road class) from
/// polygonal water bodies (lake/reservoir/sea, drawn as a filled area) — both come back
/// from the same `base/water` theme query.
/// </summary>
public sealed class ZOvertureWaterFeature
{
    public string Id = "";
    /// <summary>
    /// This value is used verbatim as the width lookup key.
    /// </summary>
    public string Subtype = "";            // e.g. "lake", "river", "reservoir", "sea", "stream"
    public bool IsLinear;                   // true => river/stream/canal-style ribbon feature; false => polygon (lake/reservoir/sea)
    /// <summary>
    /// Points are stored as (Lat, Lon). For polygons, this is the single ring returned by
    /// ParseWktPolygonRing.
    /// </summary>
    public List<(double Lat, double Lon)> Points = new();
}

/// <summary>
/// Approximate full width (meters, across the water body) per Overture `base/water` linear
/// subtype — the release carries no per-feature width data. Like `ZRoadWidths`, treat this
/// as an approximation, not ground truth.
/// </summary>
public static class ZWaterwayWidths
{
    /// <summary>
    /// The default matches the stream width.
    /// </summary>
    private const double Default = 3.0; // unrecognized or missing linear subtype

    /// <summary>
    /// Keys use the default case-sensitive comparer, so the subtype must match exactly.
    /// </summary>
    private static readonly Dictionary<string, double> WidthMeters = new()
    {
        ["river"]  = 15.0,
        ["canal"]  = 8.0,
        ["stream"] = 3.0,
    };

    /// <summary>
    /// Width for an Overture `base/water` *linear* subtype (river/stream/canal). Meaningless
    /// for polygonal water bodies (lake/reservoir/sea — those are areas, not ribbons, so no
    /// width applies), which the caller should branch on `ZOvertureWaterFeature.IsLinear`
    /// before ever asking this.
    /// </summary>
    public static double ForSubtype(string subtype) =>
        WidthMeters.TryGetValue(subtype, out double w) ? w : Default;
}

/// <summary>
/// Queries Overture Maps' global `base/water` theme via the same DuckDB + httpfs + spatial
/// approach as ZOvertureTransportationClient, reading straight from s3:// with a bbox
/// predicate and nothing staged locally.
/// </summary>
public static class ZOvertureWaterClient
{
    /// <summary>
    /// This is the same fallback release as the transportation client.
    /// </summary>
    private const string FallbackRelease = "2026-08-19.0";
    /// <summary>
    /// There is no ORDER BY, so features beyond this cap are dropped in an unspecified order.
    /// </summary>
    private const int MaxFeatures = 3000;

    private static string WaterPathFor(string release) => ZSiteServices.Url($"s3://overturemaps-us-west-2/release/{release}/theme=base/type=water/*");

    private static Task<DuckDBConnection> OpenConnectionAsync(CancellationToken ct) =>
        ZDuckDbExtensions.OpenOvertureConnectionAsync(" SET s3_region='us-west-2';", ct);

    /// <summary>Subtypes drawn as ribbons rather than filled areas.</summary>
    private static readonly HashSet<string> LinearSubtypes = new()
    {
        "river", "stream", "canal"
    };

    public static async Task<List<ZOvertureWaterFeature>> FetchAsync(
        double west, double south, double east, double north,
        CancellationToken ct = default)
    {
        DuckDBConnection conn;
        try
        {
            conn = await OpenConnectionAsync(ct);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Could not initialize DuckDB (httpfs/spatial extension load failed): {ex.Message}", ex);
        }
        using var connScope = conn;

        var release = await ZOvertureRelease.LatestAsync(FallbackRelease, ct);
        var water = WaterPathFor(release);

        using var cmd = conn.CreateCommand();
        // Unlike the transportation query, there is no subtype filter here: every water feature in
        // the bbox is returned.
        cmd.CommandText = $@"
                SELECT id, subtype, ST_GeometryType(geometry) as geomtype, ST_AsText(geometry) as wkt
                FROM read_parquet('{water.Replace("'", "''")}')
                WHERE bbox.xmax > {west.ToString(CultureInfo.InvariantCulture)} AND bbox.xmin < {east.ToString(CultureInfo.InvariantCulture)}
                  AND bbox.ymax > {south.ToString(CultureInfo.InvariantCulture)} AND bbox.ymin < {north.ToString(CultureInfo.InvariantCulture)}
                LIMIT {MaxFeatures}";

        var result = new List<ZOvertureWaterFeature>();
        // Interrupting the native connection is the only way to stop a running query. The
        // try/catch swallows errors from a signal that arrives after the query has finished.
        using var ctReg = ct.Register(() => { try { conn.NativeConnection.Interrupt(); } catch { } });
        try
        {
            await Task.Run(() =>
            {
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    var subtype = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var geomType = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    var wkt = reader.IsDBNull(3) ? "" : reader.GetString(3);

                    // Any geometry type containing LINESTRING, including MULTILINESTRING, counts
                    // as linear. A river, stream or canal counts as linear unless its geometry is
                    // a polygon, so a river mapped as an area is filled. An empty geometry type
                    // leaves the decision to the subtype.
                    bool isLinear = (LinearSubtypes.Contains(subtype) && !geomType.Contains("POLYGON", StringComparison.OrdinalIgnoreCase))
                        || geomType.Contains("LINESTRING", StringComparison.OrdinalIgnoreCase);
                    var points = isLinear ? ZWktParser.ParseWktLineString(wkt) : ZWktParser.ParseWktPolygonRing(wkt);
                    // A ribbon needs at least 2 points and an area needs at least 3. Features with
                    // fewer are skipped.
                    int minimum = isLinear ? 2 : 3;
                    if (points.Count < minimum) continue;

                    result.Add(new ZOvertureWaterFeature
                    {
                        Id = reader.IsDBNull(0) ? "" : reader.GetString(0),
                        Subtype = subtype,
                        IsLinear = isLinear,
                        Points = points,
                    });
                }
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ct.IsCancellationRequested)
        {
            // Interrupt() ends the query with an ordinary error, so once the token has fired it is
            // reported as a cancellation.
            throw new OperationCanceledException("Query cancelled.", ex, ct);
        }
        catch (Exception ex)
        {
            // Only non-cancellation failures reach this handler, because of the two catches before
            // it.
            throw new InvalidOperationException($"Overture water query failed: {ex.Message}", ex);
        }
        return result;
    }
}
