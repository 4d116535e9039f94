/*
 * Fetches OpenStreetMap tree nodes for a latitude/longitude box and returns them as ZOsmTreePoint
 * records. FetchAsync checks the box size, splits it into tiles with BuildTiles, and calls
 * FetchOneTileAsync for each tile in turn, pausing between requests. Each tile posts an Overpass
 * query and hands the JSON body to ParseElements, which reads the position plus the height and
 * crown-diameter tags through TryParseLeadingNumber. Trees from all tiles are merged in one
 * dictionary keyed by OSM id, so a node returned by two tiles is kept once, and gathering stops
 * once MaxTrees entries are held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// One OpenStreetMap `natural=tree` node: its WGS84 position plus the
    /// optional height (meters) / crown diameter (meters) tags OSM sometimes
    /// carries for mapped trees.
    /// </summary>
    public sealed class ZOsmTreePoint
    {
        /// <summary>
        /// Stays 0 when the element has no id; FetchAsync then gives such a tree a unique negative
        /// key, so these trees never overwrite each other.
        /// </summary>
        public long OsmId;
        public double Lat, Lon;
        /// <summary>
        /// Null when the tag is absent or does not start with a number; the number is taken as
        /// meters whatever unit text follows it.
        /// </summary>
        public double? HeightMeters;
        public double? CrownDiameterMeters;
    }

    /// <summary>
    /// Pulls `natural=tree` nodes from OpenStreetMap's Overpass API for a given
    /// bounding box — a sibling of <see cref="ZOsmBuildingsClient"/> that uses
    /// the same minimum area and tile size.
    ///
    /// Results are capped at <see cref="MaxTrees"/> in total.
    /// </summary>
    public static class ZOsmTreesClient
    {
        const string Endpoint = "https://overpass-api.de/api/interpreter";
        const double MinBoxMeters = 50.0;
        const double TileMeters = 600.0;
        const int TileDelayMs = 250;
        /// <summary>
        /// Checked both inside the per-tile loop and after it, so a dense area stops fetching
        /// further tiles as soon as this many distinct trees are held.
        /// </summary>
        public const int MaxTrees = 2000;

        /// <summary>
        /// One client is shared by all calls, and its 90-second timeout is longer than the
        /// 60-second server-side timeout written into each query.
        /// </summary>
        static readonly System.Net.Http.HttpClient Http = BuildHttpClient();

        static System.Net.Http.HttpClient BuildHttpClient()
        {
            var c = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("BrabeVik-zSiteContext/0.1 (+https://tools.sample.example/)");
            return c;
        }

        public static async System.Threading.Tasks.Task<List<ZOsmTreePoint>> FetchAsync(
            double west, double south, double east, double north,
            Action<int, int> onProgress = null,
            CancellationToken ct = default)
        {
            // Width is measured along the south edge and height along the west edge; both must
            // reach MinBoxMeters before any request is sent.
            var widthM = ZOpenTopographyClient.HaversineMetersPublic(south, west, south, east);
            var heightM = ZOpenTopographyClient.HaversineMetersPublic(south, west, north, west);
            if (widthM < MinBoxMeters || heightM < MinBoxMeters)
                throw new InvalidOperationException(
                    $"Selected area is too small ({widthM:F0}m x {heightM:F0}m) for a trees query.");

            var tiles = BuildTiles(west, south, east, north, widthM, heightM);
            var byId = new Dictionary<long, ZOsmTreePoint>();
            // Negative keys cannot collide with real OSM ids, which are positive.
            long nextAnonId = -1;
            string lastError = null;
            var succeeded = 0;

            for (int i = 0; i < tiles.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (tw, ts, te, tn) = tiles[i];
                try
                {
                    // A tile that throws for any reason other than cancellation is counted as
                    // failed and only its message is kept; the remaining tiles still run.
                    foreach (var t in await FetchOneTileAsync(tw, ts, te, tn, ct))
                    {
                        long key = t.OsmId == 0 ? nextAnonId-- : t.OsmId;
                        // Overwriting by id merges duplicates that come back from neighbouring
                        // tiles.
                        byId[key] = t;
                        // Reaching the cap partway through a tile still counts that tile as
                        // succeeded.
                        if (byId.Count >= MaxTrees) break;
                    }
                    succeeded++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { lastError = ex.Message; }

                onProgress?.Invoke(i + 1, tiles.Count);
                // Progress is reported before this break, so the last report can show fewer tiles
                // than tiles.Count.
                if (byId.Count >= MaxTrees) break;
                // The delay is skipped after the last tile and honours cancellation.
                if (i < tiles.Count - 1) await System.Threading.Tasks.Task.Delay(TileDelayMs, ct);
            }

            // Partial failure is tolerated; the call throws only when no tile succeeded.
            if (succeeded == 0 && tiles.Count > 0)
                throw new InvalidOperationException($"All {tiles.Count} tile queries failed. Last error: {lastError}");

            var result = new List<ZOsmTreePoint>(byId.Values);
            // Drops any entries past MaxTrees from the end of the merged list.
            if (result.Count > MaxTrees) result.RemoveRange(MaxTrees, result.Count - MaxTrees);
            return result;
        }

        static List<(double West, double South, double East, double North)> BuildTiles(
            double west, double south, double east, double north, double widthM, double heightM)
        {
            var tiles = new List<(double, double, double, double)>();
            // A box within TileMeters on both sides is queried as a single tile.
            if (widthM <= TileMeters && heightM <= TileMeters)
            {
                tiles.Add((west, south, east, north));
                return tiles;
            }

            // Example: a 1500 m by 700 m box gives cols = ceil(1500/600) = 3 and rows =
            // ceil(700/600) = 2, so six tiles, each an equal share of the degree range rather than
            // exactly 600 m across.
            int cols = Math.Max(1, (int)Math.Ceiling(widthM / TileMeters));
            int rows = Math.Max(1, (int)Math.Ceiling(heightM / TileMeters));
            // Tiles are cut in degrees and adjacent tiles share edges, so a node on a shared edge
            // can come back from both tiles and is then merged by id.
            double dLon = (east - west) / cols;
            double dLat = (north - south) / rows;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    tiles.Add((west + c * dLon, south + r * dLat, west + (c + 1) * dLon, south + (r + 1) * dLat));
            return tiles;
        }

        static async System.Threading.Tasks.Task<List<ZOsmTreePoint>> FetchOneTileAsync(
            double west, double south, double east, double north,
            CancellationToken ct)
        {
            // `out;` rather than `out geom;` — nodes already carry their lat/lon and tags.
            var query =
                $"[out:json][timeout:60];" +
                $"node[\"natural\"=\"tree\"]({south.ToString(CultureInfo.InvariantCulture)}," +
                $"{west.ToString(CultureInfo.InvariantCulture)}," +
                $"{north.ToString(CultureInfo.InvariantCulture)}," +
                $"{east.ToString(CultureInfo.InvariantCulture)});" +
                $"out;";

            using var content = new System.Net.Http.FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("data", query)
            });

            using var resp = await Http.PostAsync(ZSiteServices.Url(Endpoint), content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // A 504 gets its own message; any other non-success status reports the code and up
                // to 200 characters of the body.
                if (resp.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
                    throw new InvalidOperationException("Overpass tile query timed out (this sub-area alone has too many tree features to process in time).");
                throw new InvalidOperationException($"Overpass query failed: HTTP {(int)resp.StatusCode} — {Truncate(body, 200)}");
            }
            return ParseElements(body);
        }

        static List<ZOsmTreePoint> ParseElements(string json)
        {
            var results = new List<ZOsmTreePoint>();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("elements", out var elements)) return results;

            foreach (var el in elements.EnumerateArray())
            {
                // Only node elements that have both lat and lon are kept; anything else is skipped
                // rather than failing the whole tile.
                if (!el.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "node") continue;
                if (!el.TryGetProperty("lat", out var latEl) || !el.TryGetProperty("lon", out var lonEl)) continue;

                var t = new ZOsmTreePoint { Lat = latEl.GetDouble(), Lon = lonEl.GetDouble() };
                if (el.TryGetProperty("id", out var idEl)) t.OsmId = idEl.GetInt64();

                if (el.TryGetProperty("tags", out var tags))
                {
                    if (tags.TryGetProperty("height", out var hEl) && TryParseLeadingNumber(hEl.GetString(), out var h))
                        t.HeightMeters = h;
                    if (tags.TryGetProperty("diameter_crown", out var dEl) && TryParseLeadingNumber(dEl.GetString(), out var d))
                        t.CrownDiameterMeters = d;
                }
                results.Add(t);
            }
            return results;
        }

        /// <summary>Takes the leading number off a tag like "5" or "5.5 m";
        /// returns false for anything that doesn't start with a number.</summary>
        static bool TryParseLeadingNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            return i > 0 && double.TryParse(s.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";
    }
}
