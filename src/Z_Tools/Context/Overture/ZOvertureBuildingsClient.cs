/*
 * Fetches Overture building footprints that overlap a west/south/east/north box by querying the
 * buildings Parquet files with DuckDB. FetchAsync opens a connection and resolves the release
 * through ZOvertureRelease.LatestAsync, falling back to FallbackRelease. It then runs the query on
 * a thread-pool thread and turns each row into a ZOsmBuilding with a parsed ring, an optional
 * height and a name. Cancelling the token interrupts the native connection, and other failures are
 * rethrown as InvalidOperationException.
 */
using System.Globalization;
using DuckDB.NET.Data;

namespace BrabeVik;

/// <summary>
/// Pulls building footprints from Overture Maps (buildings theme) directly from S3 using DuckDB and outputs ZOsmBuilding
/// data structures.
/// </summary>
public static class ZOvertureBuildingsClient
{
    // Fallback if upstream is unreachable and nothing is cached. Update when embedding
    // a known-good snapshot; the live resolver moves with published releases afterwards.
    const string FallbackRelease = "2026-07-22.0";

    /// <summary>
    /// The trailing wildcard lets read_parquet take every file under the building type partition of
    /// the chosen release.
    /// </summary>
    static string BuildingsPathFor(string release) =>
        ZSiteServices.Url($"s3://overturemaps-us-west-2/release/{release}/theme=buildings/type=building/*");

    static Task<DuckDBConnection> OpenConnectionAsync(CancellationToken ct) =>
        ZDuckDbExtensions.OpenOvertureConnectionAsync("", ct);  // buildings reads scattered partitions -> extensions only, no bulk-metadata tuning

    public static async Task<List<ZOsmBuilding>> FetchAsync(
        double west, double south, double east, double north,
        CancellationToken ct = default)
    {
        var result = new List<ZOsmBuilding>();
        DuckDBConnection conn;
        try
        {
            conn = await OpenConnectionAsync(ct);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Could not initialize DuckDB (httpfs/spatial extension load failed): {ex.Message}", ex);
        }
        using (conn)
        {
            var release = await ZOvertureRelease.LatestAsync(FallbackRelease, ct);
            var buildingsPath = BuildingsPathFor(release);
            using var cmd = conn.CreateCommand();
            // Bounds use the invariant culture so 4.5 stays "4.5" rather than "4,5" under a
            // comma-decimal locale, which would break the SQL; the inclusive tests keep features
            // that only touch the box, e.g. bbox.xmax 11 with west 11 passes.
            cmd.CommandText = $"""
                SELECT id, height, num_floors, ST_AsText(geometry) as wkt, names.primary as name
                FROM read_parquet('{buildingsPath}', filename=true, hive_partitioning=1)
                WHERE bbox.xmax >= {west.ToString(CultureInfo.InvariantCulture)}
                  AND bbox.xmin <= {east.ToString(CultureInfo.InvariantCulture)}
                  AND bbox.ymax >= {south.ToString(CultureInfo.InvariantCulture)}
                  AND bbox.ymin <= {north.ToString(CultureInfo.InvariantCulture)}
                """;
            // Interrupt makes a blocking DuckDB call return when the token fires, and its errors
            // are ignored; declared after conn's using, the registration is disposed before the
            // connection.
            using var reg = ct.Register(() => { try { conn.NativeConnection.Interrupt(); } catch { } });
            try
            {
                await Task.Run(() =>
                {
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        var wkt = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        var ring = ZWktParser.ParseWktPolygonRing(wkt);
                        // A null geometry is passed on as an empty string, and any row whose ring
                        // has fewer than three points cannot form a polygon and is skipped.
                        if (ring.Count < 3)
                            continue;
                        // The height column wins; otherwise num_floors times AssumedLevelHeight is
                        // used, so 4 floors give 4 × AssumedLevelHeight, while zero or negative
                        // floors, or both columns null, leave it null.
                        double? h = null;
                        if (!reader.IsDBNull(1))
                            h = reader.GetDouble(1);
                        else if (!reader.IsDBNull(2))
                        {
                            var floors = reader.GetInt64(2);
                            if (floors > 0)
                                h = floors * ZOsmBuildingsClient.AssumedLevelHeight;
                        }
                        result.Add(new ZOsmBuilding
                        {
                            Ring = ring,
                            HeightMeters = h,
                            Name = reader.IsDBNull(4) ? null : reader.GetString(4)
                        });
                    }
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ct.IsCancellationRequested) { throw new OperationCanceledException("Query cancelled.", ex, ct); }
            catch (Exception ex) { throw new InvalidOperationException($"Overture Maps query failed: {ex.Message}", ex); }
        }
        return result;
    }
}
