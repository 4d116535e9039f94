using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;

namespace BrabeVik;

/// <summary>
/// Queries Overture Maps' global transportation segments via DuckDB + httpfs + spatial,
/// scanning a public S3 release snapshot with predicate pushdown on bbox columns.
/// </summary>
public static class ZOvertureTransportationClient
{
    // Release used when the latest one can't be determined.
    private const string FallbackRelease = "2026-08-19.0";
    /// <summary>
    /// There is no ORDER BY, so when more segments than this fall in the bbox, which ones are kept
    /// is unspecified.
    /// </summary>
    private const int MaxSegments = 3000;

    private static string TransportPathFor(string release) => ZSiteServices.Url($"s3://overturemaps-us-west-2/release/{release}/theme=transportation/type=segment/*");

    private static Task<DuckDBConnection> OpenConnectionAsync(CancellationToken ct) =>
        ZDuckDbExtensions.OpenOvertureConnectionAsync(" SET s3_region='us-west-2';", ct);

    public static async Task<List<ZOvertureSegment>> FetchAsync(
        double west, double south, double east, double north,
        bool includeRail,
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
        // The connection is opened inside the try so that only open failures get the
        // extension-load message. Disposal is tied to this scope afterward.
        using var connScope = conn;

        var release = await ZOvertureRelease.LatestAsync(FallbackRelease, ct);
        var transport = TransportPathFor(release);
        // With includeRail set, only rail is returned, not roads plus rail.
        var subtypeClause = includeRail ? "subtype = 'rail'" : "subtype = 'road'";

        using var cmd = conn.CreateCommand();
        // bbox.xmin/xmax/ymin/ymax predicates prune Parquet row groups outside the
        // requested bbox before geometry is read.
        cmd.CommandText = $@"
                SELECT id, subtype, class, ST_AsText(geometry) as wkt
                FROM read_parquet('{transport.Replace("'", "''")}')
                WHERE bbox.xmax > {west.ToString(CultureInfo.InvariantCulture)} AND bbox.xmin < {east.ToString(CultureInfo.InvariantCulture)}
                  AND bbox.ymax > {south.ToString(CultureInfo.InvariantCulture)} AND bbox.ymin < {north.ToString(CultureInfo.InvariantCulture)}
                  AND {subtypeClause}
                LIMIT {MaxSegments}";

        var result = new List<ZOvertureSegment>();
        // Cancellation alone doesn't interrupt an in-flight DuckDB query, so interrupt the
        // native connection when the token fires; guarded so a late signal after the query
        // already finished doesn't throw.
        using var ctReg = ct.Register(() => { try { conn.NativeConnection.Interrupt(); } catch { } });
        try
        {
            await Task.Run(() =>
            {
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // This is checked once per row, so cancellation stops reading between rows.
                    ct.ThrowIfCancellationRequested();
                    var points = ZWktParser.ParseWktLineString(reader.IsDBNull(3) ? "" : reader.GetString(3));
                    // Rows whose WKT is null or yields fewer than two points are skipped.
                    if (points.Count < 2) continue;
                    result.Add(new ZOvertureSegment
                    {
                        Id = reader.IsDBNull(0) ? "" : reader.GetString(0),
                        Subtype = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Class = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        Points = points,
                    });
                }
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ct.IsCancellationRequested)
        {
            // Interrupt() aborts the query with a non-cancellation error; report it as a cancellation.
            throw new OperationCanceledException("Query cancelled.", ex, ct);
        }
        catch (Exception ex)
        {
            // Only non-cancellation failures reach this handler, because of the two catches before
            // it.
            throw new InvalidOperationException($"Overture transportation query failed: {ex.Message}", ex);
        }
        return result;
    }
}
