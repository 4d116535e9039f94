/*
 * Fetches Overture land-use polygons of six green-space subtypes that overlap a
 * west/south/east/north box, using the same DuckDB pipeline as the buildings client. The release
 * is resolved through ZOvertureRelease.LatestAsync, and the subtype filter and row cap are applied
 * in SQL. Rows are read on a thread-pool thread into ZOsmBuilding records with no height.
 * Cancellation interrupts the native query, and other errors are wrapped as
 * InvalidOperationException.
 */
using System.Globalization;
using DuckDB.NET.Data;

namespace BrabeVik;

/// <summary>
/// Pulls land-use polygons from Overture Maps (base/land_use theme) directly from S3 using DuckDB and outputs ZOsmBuilding
/// data structures for filtering only specific "Green Space" subtypes (park, grass, golf, recreation, protected, garden).
/// </summary>
public static class ZOvertureLandUseClient
{
    // Fallback if upstream is unreachable and nothing is cached. Update when embedding
    // a known-good snapshot; the live resolver moves with published releases afterwards.
    const string FallbackRelease = "2026-08-19.0";

    static string LandUsePathFor(string release) =>
        ZSiteServices.Url($"s3://overturemaps-us-west-2/release/{release}/theme=base/type=land_use/*");

    /// <summary>
    /// These values are joined into the SQL IN list at query time, so adding a subtype here is
    /// enough to include it.
    /// </summary>
    static readonly HashSet<string> GreenSpaceSubtypes = new()
    {
        "park", "grass", "golf", "recreation", "protected", "garden"
    };
    const int MaxFeatures = 3000;   // memory/render backstop for dense metros

    /// <summary>
    /// This sets s3_region on top of the shared Overture setup; the buildings client passes no
    /// extra setup text.
    /// </summary>
    static Task<DuckDBConnection> OpenConnectionAsync(CancellationToken ct) =>
        ZDuckDbExtensions.OpenOvertureConnectionAsync(" SET s3_region='us-west-2';", ct);

    public static async Task<List<ZOsmBuilding>> FetchAsync(
        double west, double south, double east, double north,
        CancellationToken ct = default)
    {
        var result = new List<ZOsmBuilding>();

        DuckDBConnection conn;
        try { conn = await OpenConnectionAsync(ct); }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Could not initialize DuckDB (httpfs/spatial extension load failed): {ex.Message}", ex);
        }

        using (conn)
        {
            var release = await ZOvertureRelease.LatestAsync(FallbackRelease, ct);
            var landUsePath = LandUsePathFor(release);

            // Each subtype is single-quoted and comma-joined, giving e.g. 'park','grass',…; the
            // set's enumeration order does not matter to IN.
            var subtypeList = string.Join(",", GreenSpaceSubtypes.Select(s => $"'{s}'"));
            using var cmd = conn.CreateCommand();
            // The overlap tests are strict, so a feature whose bbox.xmax equals west is excluded;
            // the LIMIT has no ORDER BY, so the query does not fix which rows survive in a dense
            // area.
            cmd.CommandText = $"""
                SELECT id, names.primary as name, ST_AsText(geometry) as wkt
                FROM read_parquet('{landUsePath}')
                WHERE bbox.xmax > {west.ToString(CultureInfo.InvariantCulture)} AND bbox.xmin < {east.ToString(CultureInfo.InvariantCulture)}
                  AND bbox.ymax > {south.ToString(CultureInfo.InvariantCulture)} AND bbox.ymin < {north.ToString(CultureInfo.InvariantCulture)}
                  AND subtype IN ({subtypeList})
                LIMIT {MaxFeatures}
                """;

            // The interrupt lets a blocking ExecuteReader or Read return once the token fires.
            using var reg = ct.Register(() => { try { conn.NativeConnection.Interrupt(); } catch { /* best effort */ } });
            try
            {
                await Task.Run(() =>
                {
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        var wkt = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        var ring = ZWktParser.ParseWktPolygonRing(wkt);
                        if (ring.Count < 3)
                            continue;
                        // Land use has no height, so the building type is reused as a named ring
                        // only; the name and wkt column indexes differ from the buildings query.
                        result.Add(new ZOsmBuilding
                        {
                            Ring = ring,
                            HeightMeters = null,
                            Name = reader.IsDBNull(1) ? null : reader.GetString(1)
                        });
                    }
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ct.IsCancellationRequested)
            {
                // Any error raised while the token is cancelled, such as one caused by the
                // interrupt, is reported as cancellation rather than as a query failure.
                throw new OperationCanceledException("Query cancelled.", ex, ct);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Overture land use query failed: {ex.Message}", ex);
            }
        }

        return result;
    }
}
