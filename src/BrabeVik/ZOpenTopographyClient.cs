/*
 * Downloads elevation grids for a latitude/longitude box from the OpenTopography web API and
 * parses them into ZDemGrid values. FetchAsync first checks that each side of the box is at least
 * MinBoxMeters. Depending on the mode, it then tries ZUsgs1mClient.FetchAsync and afterwards walks
 * a chain of dataset names, calling FetchOneAsync for each until one returns a parsed grid.
 * FetchOneAsync builds the request URL, screens the response body for error text and grid headers,
 * and hands the body to ParseAaiGrid. All requests share one static HttpClient with a 30 second
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeVik
{
    /// <summary>
    /// Elevation grid in the ESRI ASCII grid layout: Values holds Rows times Cols samples row by
    /// row, and the terrain mesh builder reads row 0 as the northernmost row. XllCorner and
    /// YllCorner give the lower left corner, NoDataValue marks missing samples, and DataSetUsed
    /// records which dataset name produced the grid.
    /// </summary>
    public sealed class ZDemGrid
    {
        public int Cols;
        public int Rows;
        public double XllCorner;
        public double YllCorner;
        public double CellSize;
        public double NoDataValue = -9999;
        public double[] Values = Array.Empty<double>();
        public string DataSetUsed = "";
    }

    public static class ZOpenTopographyClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public enum ResolutionMode
        {
            Auto = 0,
            HighPriority1m = 1,
            Medium10to30m = 2,
            GlobalOnly = 3,
        }

        private const string GlobalDemUrl = "https://portal.opentopography.org/API/globaldem";
        private const string UsgsDemUrl = "https://portal.opentopography.org/API/usgsdem";
        /// <summary>
        /// Minimum side length checked before any request is made; MinBoxMetersPublic exposes the
        /// same value.
        /// </summary>
        private const double MinBoxMeters = 260.0;
        public const double MinBoxMetersPublic = MinBoxMeters;
        /// <summary>
        /// Default fallback order used by Auto mode after the 1 m attempt: USGS datasets first,
        /// then global ones.
        /// </summary>
        public static readonly string[] PriorityDataSets = { "USGS10m", "USGS30m", "COP30", "SRTMGL1", "SRTMGL3", "COP90" };

        /// <summary>
        /// Picks the endpoint for a dataset: names beginning with USGS go to the USGS endpoint, all
        /// others to the global one.
        /// </summary>
        private static bool IsUsgsDataset(string demType) =>
            demType.StartsWith("USGS", StringComparison.Ordinal);

        public static Task<ZDemGrid> FetchAsync(
            double west, double south, double east, double north,
            string apiKey, CancellationToken ct = default)
        {
            return FetchAsync(west, south, east, north, apiKey, ResolutionMode.Auto, ct);
        }

        public static async Task<ZDemGrid> FetchAsync(
            double west, double south, double east, double north,
            string apiKey, ResolutionMode mode, CancellationToken ct = default)
        {
            // Width is measured along the southern edge and height along the western edge as
            // great-circle distances, so a fixed longitude span gives a smaller width farther from
            // the equator.
            double widthMeters = HaversineMeters(south, west, south, east);
            double heightMeters = HaversineMeters(south, west, north, west);
            if (widthMeters < MinBoxMeters || heightMeters < MinBoxMeters)
                throw new InvalidOperationException(
                    $"Selected area is too small ({widthMeters:F0}m x {heightMeters:F0}m) — OpenTopography requires at least ~250m per side. Draw a larger rectangle.");

            // Cancellation always propagates. Any other failure is rethrown with context in
            // HighPriority1m, while Auto swallows it and falls through to the dataset chain.
            if (mode == ResolutionMode.Auto || mode == ResolutionMode.HighPriority1m)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    return await ZUsgs1mClient.FetchAsync(west, south, east, north, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (mode == ResolutionMode.HighPriority1m)
                        throw new InvalidOperationException("USGS 1m data is not available for this area: " + ex.Message, ex);
                }
            }

            // Only Auto, Medium10to30m and GlobalOnly get here without returning or throwing; Auto
            // takes the default PriorityDataSets arm.
            string[] chain = mode switch
            {
                ResolutionMode.Medium10to30m => new[] { "USGS10m", "USGS30m", "COP30" },
                ResolutionMode.GlobalOnly => new[] { "COP30", "SRTMGL1", "SRTMGL3", "COP90" },
                _ => PriorityDataSets,
            };

            // Each failed dataset overwrites lastError, so the final exception lists every dataset
            // tried but reports only the last one's error.
            string lastError = null;
            foreach (var demType in chain)
            {
                // FetchOneAsync turns request failures, a cancelled request included, into error
                // tuples, so this check is where cancellation stops the chain before the next
                // dataset.
                ct.ThrowIfCancellationRequested();
                var (grid, error, preferFallback) = await FetchOneAsync(demType, west, south, east, north, apiKey, ct);
                if (grid != null)
                {
                    // Tagging the grid here records which name in the chain succeeded.
                    grid.DataSetUsed = demType;
                    return grid;
                }
                lastError = error;
                if (preferFallback)
                    break;
            }

            throw new InvalidOperationException("No DEM data returned for this area (tried " +
                string.Join(", ", chain) + "). Last error: " + lastError);
        }

        /// <summary>
        /// Haversine great-circle distance on a sphere of mean radius 6371 km, with inputs in
        /// degrees; 0.01 degree of latitude along a meridian gives 0.01 × π/180 × 6371000 ≈ 1112 m.
        /// </summary>
        private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000.0;
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return R * 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
        }

        public static double HaversineMetersPublic(double lat1, double lon1, double lat2, double lon2) =>
            HaversineMeters(lat1, lon1, lat2, lon2);

        private static async Task<(ZDemGrid grid, string error, bool preferFallback)> FetchOneAsync(
            string demType, double west, double south, double east, double north,
            string apiKey, CancellationToken ct)
        {
            string baseUrl = ZSiteServices.Url(IsUsgsDataset(demType) ? UsgsDemUrl : GlobalDemUrl);
            // Invariant formatting keeps the coordinates in dot-decimal form whatever the current
            // culture, and the API key is URL-escaped because it is appended into the query
            // string.
            string url = FormattableString.Invariant($"{baseUrl}?demtype={demType}&south={south}&north={north}&west={west}&east={east}") +
                         $"&outputFormat=AAIGrid&API_Key={Uri.EscapeDataString(apiKey)}";

            string body;
            try
            {
                // The body is read before the status check so that error responses can still
                // supply their message text.
                using var resp = await Http.GetAsync(url, ct);
                body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                    return (null, $"Server returned HTTP {(int)resp.StatusCode}: {ExtractErrorText(body)}", false);
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout or cancellation, becomes an error tuple
                // instead of propagating.
                return (null, $"Network error: {ex.Message}", false);
            }

            // A successful status can still carry an error. The extracted text (the error element,
            // or else up to 200 leading characters) counts as a rejection only when it contains
            // "invalid", ignoring case.
            if (ExtractErrorText(body.TrimStart()) is string apiErr &&
                apiErr.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            {
                return (null, $"Server rejected query: {apiErr}", false);
            }

            // A body that lacks either ncols or nrows is treated as not being a grid, and its
            // leading text becomes the error message.
            if (!body.Contains("ncols", StringComparison.OrdinalIgnoreCase) ||
                !body.Contains("nrows", StringComparison.OrdinalIgnoreCase))
            {
                return (null, $"Server returned non-AAIGrid response: {ExtractErrorText(body.TrimStart())}", false);
            }

            var grid = ParseAaiGrid(body);
            if (grid == null)
                return (null, "Could not parse server response as AAIGrid.", false);
            return (grid, null, grid.Values.Length == 0);
        }

        private static string ExtractErrorText(string body)
        {
            // Returns the text between the first <error> and </error> tags, skipping the 7
            // characters of the opening tag. Otherwise it returns the trimmed body, cut to 200
            // characters plus an ellipsis when longer.
            int s = body.IndexOf("<error>", StringComparison.OrdinalIgnoreCase);
            int e = body.IndexOf("</error>", StringComparison.OrdinalIgnoreCase);
            if (s >= 0 && e > s)
                return body.Substring(s + 7, e - s - 7).Trim();
            string trimmed = body.Trim();
            return trimmed.Length > 200 ? trimmed.Substring(0, 200) + "..." : trimmed;
        }

        public static ZDemGrid ParseAaiGrid(string text)
        {
            // Lines are split on newline only; the Trim call and the whitespace tokenizer absorb
            // any carriage returns.
            var lines = text.Split('\n');
            var g = new ZDemGrid();
            int i = 0;
            int expected = -1;
            var values = new List<double>();
            bool hasXllCenter = false, hasYllCenter = false;

            for (; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;

                // Header lines are read as a key and a value, with keys matched ignoring case. The
                // first line with fewer than two tokens, or the first unknown key, ends the header
                // without consuming that line, so the data loop starts on it.
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    break;

                string key = parts[0].ToLowerInvariant();
                string val = parts[1];
                bool headerEnded = false;

                switch (key)
                {
                    // A malformed header number throws from Parse instead of producing a null
                    // result.
                    case "ncols": g.Cols = int.Parse(val, CultureInfo.InvariantCulture); break;
                    case "nrows": g.Rows = int.Parse(val, CultureInfo.InvariantCulture); break;
                    case "xllcorner": g.XllCorner = double.Parse(val, CultureInfo.InvariantCulture); break;
                    case "yllcorner": g.YllCorner = double.Parse(val, CultureInfo.InvariantCulture); break;
                    // Centre-based origins are stored here and shifted after the loop, so the
                    // order of xllcenter and cellsize in the header does not matter.
                    case "xllcenter":
                        g.XllCorner = double.Parse(val, CultureInfo.InvariantCulture);
                        hasXllCenter = true;
                        break;
                    case "yllcenter":
                        g.YllCorner = double.Parse(val, CultureInfo.InvariantCulture);
                        hasYllCenter = true;
                        break;
                    case "cellsize": g.CellSize = double.Parse(val, CultureInfo.InvariantCulture); break;
                    case "nodata_value":
                    case "nodata":
                        g.NoDataValue = double.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    default:
                        headerEnded = true;
                        break;
                }

                if (headerEnded)
                    break;
            }

            // Missing or non-positive ncols or nrows makes the whole parse fail.
            if (g.Cols <= 0 || g.Rows <= 0) return null;
            // Converts a cell-centre origin to a corner by half a cell: xllcenter 100 with
            // cellsize 10 becomes corner 95.
            if (hasXllCenter) g.XllCorner -= g.CellSize / 2.0;
            if (hasYllCenter) g.YllCorner -= g.CellSize / 2.0;

            expected = g.Cols * g.Rows;

            // Values may wrap across lines in any way. Unparseable tokens are skipped, reading
            // stops after the line that reaches Cols times Rows values, and a body with too few
            // values returns null.
            for (; i < lines.Length && values.Count < expected; i++)
            {
                var tokens = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var t in tokens)
                {
                    if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        values.Add(v);
                }
            }

            if (values.Count < expected) return null;
            g.Values = values.ToArray();
            return g;
        }
    }
}
