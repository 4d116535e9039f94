/*
 * Loads a 1-meter elevation grid for a WGS84 bounding box. A product-search query returns GeoTIFF
 * download URLs, and each GeoTIFF is opened through a stream that answers LibTiff's reads with
 * HTTP Range requests cached on disk. Pixels inside the box are sampled, reprojected to
 * longitude/latitude and appended to one shared list. That list is binned into a degree grid of
 * roughly 200 cells per axis, where the first sample in each cell wins, and one pass fills NODATA
 * cells from valid 4-neighbours. The static HttpClient serves both the search query and every
 * range stream, and its connect callback resolves hosts to IPv4 only.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BitMiracle.LibTiff.Classic;
using DotSpatial.Projections;

namespace BrabeVik;

/// <summary>Fetches 1-meter USGS 3DEP DEM data from The National Map S3 archive via HTTP range requests, keeping fetched byte ranges in an on-disk cache.</summary>
public static class ZUsgs1mClient
{
    /// <summary>
    /// QueryTileUrlsAsync passes this through ZSiteServices.Url before appending the query string.
    /// </summary>
    private const string TnmProductsUrl = "https://tnmaccess.nationalmap.gov/api/v1/products";
    /// <summary>
    /// Sent URL-escaped as the datasets filter of the product search.
    /// </summary>
    private const string DatasetName = "Digital Elevation Model (DEM) 1 meter";

    /// <summary>
    /// These tags are not named in LibTiff's TiffTag enum, so they are cast from their numeric ids
    /// for use with GetField.
    /// </summary>
    private const TiffTag GeoKeyDirectoryTag = (TiffTag)34735;
    private const TiffTag GdalNoDataTag = (TiffTag)42113;

    /// <summary>
    /// Created once and shared by the async search query and by the synchronous Send calls in
    /// HttpRangeRequestTiffStream.
    /// </summary>
    internal static readonly HttpClient Http = CreateHttpClient();

    private static readonly Regex DownloadUrlPattern = new("\"downloadURL\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);
    /// <summary>
    /// Captures the four boundingBox numbers only when the keys appear in the order minX, maxX,
    /// minY, maxY.
    /// </summary>
    private static readonly Regex BoundingBoxPattern = new(
        "\"boundingBox\"\\s*:\\s*\\{\\s*\"minX\"\\s*:\\s*(-?[\\d.]+)\\s*,\\s*\"maxX\"\\s*:\\s*(-?[\\d.]+)\\s*,\\s*\"minY\"\\s*:\\s*(-?[\\d.]+)\\s*,\\s*\"maxY\"\\s*:\\s*(-?[\\d.]+)",
        RegexOptions.Compiled);

    // The S3 endpoint can resolve to IPv6 first and the connection hangs when IPv6 isn't routable,
    // so connections are forced onto IPv4.
    private static HttpClient CreateHttpClient()
    {
        SocketsHttpHandler handler = new()
        {
            ConnectCallback = async (context, ct) =>
            {
                // Requesting InterNetwork returns only IPv4 addresses; the first one is used and
                // the others are not tried.
                System.Net.IPHostEntry entry = await System.Net.Dns.GetHostEntryAsync(context.DnsEndPoint.Host, System.Net.Sockets.AddressFamily.InterNetwork, ct);
                System.Net.Sockets.Socket socket = new(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(entry.AddressList[0], context.DnsEndPoint.Port, ct);
                    // The NetworkStream owns the socket, so disposing the stream closes it; on a
                    // failed connect the catch disposes the socket before rethrowing.
                    return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
        // The two-minute timeout applies to each request, including every range read.
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>Loads 1m DEM covering the given WGS84 bbox (degrees). Throws if nothing is available there.</summary>
    public static async Task<ZDemGrid> FetchAsync(double west, double south, double east, double north, CancellationToken ct = default)
    {
        List<string> tileUrls = await QueryTileUrlsAsync(west, south, east, north, ct);
        if (tileUrls.Count == 0)
            throw new InvalidOperationException("No USGS 3DEP 1m tiles cover this area (coverage is not yet nationwide).");

        // Every ReadTileSamples call appends to this list; each Task.Run is awaited before the
        // next starts, so only one thread touches it at a time.
        List<(double Lat, double Lon, float Z)> samples = [];
        foreach (string url in tileUrls)
        {
            ct.ThrowIfCancellationRequested();
            // Task.Run moves the blocking LibTiff reads and synchronous HTTP calls off the
            // caller's thread.
            await Task.Run(() => ReadTileSamples(url, west, south, east, north, samples, ct), ct);
        }

        if (samples.Count == 0)
            throw new InvalidOperationException("USGS 3DEP 1m tiles were found but no pixels fell inside the selected area.");
        return BuildGrid(samples, west, south, east, north);
    }

    private static async Task<List<string>> QueryTileUrlsAsync(double west, double south, double east, double north, CancellationToken ct)
    {
        // Invariant culture keeps a period as the decimal mark, so -105.5 never becomes "-105,5"
        // and collides with the commas separating the four values.
        string bbox = $"{west.ToString(CultureInfo.InvariantCulture)},{south.ToString(CultureInfo.InvariantCulture)},{east.ToString(CultureInfo.InvariantCulture)},{north.ToString(CultureInfo.InvariantCulture)}";
        // max=50 caps how many products the search returns, and so how many tiles are read.
        string url = $"{ZSiteServices.Url(TnmProductsUrl)}?bbox={bbox}&datasets={Uri.EscapeDataString(DatasetName)}&max=50";
        string json = await Http.GetStringAsync(url, ct);
        // Distinct drops repeated URLs so no tile is sampled twice, keeping first-appearance
        // order.
        return DownloadUrlPattern.Matches(json).Select(m => m.Groups[1].Value).Distinct().ToList();
    }

    private static void ReadTileSamples(string tileUrl, double west, double south, double east, double north, List<(double Lat, double Lon, float Z)> samples, CancellationToken ct)
    {
        using HttpRangeRequestTiffStream stream = new(tileUrl, CacheDir);
        using Tiff? tiff = Tiff.ClientOpen(tileUrl, "r", stream, stream);
        if (tiff is null)
            throw new InvalidOperationException("Could not open GeoTIFF stream for " + tileUrl);

        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        // The window and tile arithmetic below assumes a tiled TIFF with uniform tile dimensions.
        int tileWidth = tiff.GetField(TiffTag.TILEWIDTH)[0].ToInt();
        int tileHeight = tiff.GetField(TiffTag.TILELENGTH)[0].ToInt();

        FieldValue[] scaleField = tiff.GetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG) ?? throw new InvalidOperationException("Tile is missing ModelPixelScaleTag.");
        FieldValue[] tiepointField = tiff.GetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG) ?? throw new InvalidOperationException("Tile is missing ModelTiepointTag.");
        FieldValue[] geoKeyField = tiff.GetField(GeoKeyDirectoryTag) ?? throw new InvalidOperationException("Tile is missing GeoKeyDirectoryTag.");

        // Element 1 of each FieldValue array holds the tag's values; scale gives the cell size in
        // X and Y.
        double[] scale = ToDoubleArray(scaleField[1].Value);
        double[] tiepoint = ToDoubleArray(tiepointField[1].Value);
        // Tiepoint elements 3 and 4 are taken as the model coordinates of the raster's upper-left
        // corner.
        double originX = tiepoint[3];
        double originY = tiepoint[4];
        double cellX = scale[0];
        double cellY = scale[1];

        // The value under GeoKey 3072 is used as the EPSG code of the tile's CRS; a tile without
        // that key throws.
        ProjectionInfo projection = ProjectionInfo.FromEpsgCode(ExtractGeoKeyShort(ToUShortArray(geoKeyField[1].Value), 3072));
        ProjectionInfo wgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
        double? noData = TryGetNoData(tiff);

        // Reproject the request bbox corners into the tile's CRS to get a valid pixel window.
        var corners = ReprojectBboxToProjected(west, south, east, north, wgs84, projection);
        // Min and max run over all four corners because the reprojected box is not axis-aligned.
        double minPx = corners.Min(c => c.X), maxPx = corners.Max(c => c.X);
        double minPy = corners.Min(c => c.Y), maxPy = corners.Max(c => c.Y);

        // Example: originX 500000, cellX 1, minPx 500123.7 gives col0 123; both ends are clamped
        // to the raster's columns.
        int col0 = Math.Max(0, (int)((minPx - originX) / cellX));
        int col1 = Math.Min(width - 1, (int)((maxPx - originX) / cellX));
        // Rows count downward from originY, so the top row comes from maxPy and the bottom row
        // from minPy.
        int row0 = Math.Max(0, (int)((originY - maxPy) / cellY));
        int row1 = Math.Min(height - 1, (int)((originY - minPy) / cellY));
        // An empty intersection adds no samples.
        if (col0 > col1 || row0 > row1)
            return;

        // Target ~400x400-point grid covering the intersection.
        int pixelSpan = Math.Max(col1 - col0, row1 - row0) + 1;
        // Example: a 10000-pixel span gives step 25, about 400 samples per axis; any span under
        // 800 gives step 1.
        int step = Math.Max(1, pixelSpan / 400);

        // Sized for one tile of 4-byte floats and reused for every tile read.
        byte[] tileBuffer = new byte[tileWidth * tileHeight * sizeof(float)];
        float[] tilePixels = new float[tileWidth * tileHeight];
        (int, int)? loadedTile = null;

        for (int row = row0; row <= row1; row += step)
        {
            for (int col = col0; col <= col1; col += step)
            {
                ct.ThrowIfCancellationRequested();

                // Tile origin = top-left pixel of the *file* tile that contains (col,row).
                // TileWidth/TileLength are uniform; edge tiles are still TileWidth x TileLength in size on disk.
                int tileCol = (col / tileWidth) * tileWidth;
                // Example: tileWidth 512 and col 1300 give tileCol 1024, localCol 276.
                int tileRow = (row / tileHeight) * tileHeight;

                // loadedTile starts null, so the first sample always reads; later samples in the
                // same tile reuse tilePixels.
                if (loadedTile != (tileCol, tileRow))
                {
                    // ReadTile returns the number of bytes actually read; a tile wholly outside
                    // the raster extent reads 0 rather than throwing.
                    int read = tiff.ReadTile(tileBuffer, 0, tileCol, tileRow, 0, 0);
                    // Clearing loadedTile makes the next sample in this tile try the read again.
                    if (read <= 0) { loadedTile = null; continue; }
                    // Reinterprets the raw bytes as floats in machine byte order.
                    Buffer.BlockCopy(tileBuffer, 0, tilePixels, 0, tileBuffer.Length);
                    loadedTile = (tileCol, tileRow);
                }

                int localCol = col - tileCol;
                int localRow = row - tileRow;
                if (localCol < 0 || localCol >= tileWidth || localRow < 0 || localRow >= tileHeight) continue;

                float z = tilePixels[localRow * tileWidth + localCol];
                // NODATA is matched with a 0.001 tolerance rather than exact float equality.
                if (noData.HasValue && Math.Abs(z - noData.Value) < 0.001) continue;
                if (Math.Abs(z) > 9000) continue; // large sentinel values are treated as nodata

                // Pixel -> projected coords -> WGS84 (reprojected in place).
                double px = originX + col * cellX;
                // These are the coordinates of the pixel's upper-left corner, not its center.
                double py = originY - row * cellY;

                double[] xy = [px, py];
                double[] zBuffer = new double[1];
                // Reprojects the single point in place; the z buffer is filled in but not used.
                Reproject.ReprojectPoints(xy, zBuffer, projection, wgs84, 0, 1);
                double lon = xy[0], lat = xy[1];

                // The pixel window covers a box around the projected corners, so some pixels fall
                // outside the lat/lon box and are dropped here.
                if (lat < south || lat > north || lon < west || lon > east) continue;

                samples.Add((lat, lon, z));
            }
        }
    }

    private static ZDemGrid BuildGrid(List<(double Lat, double Lon, float Z)> samples, double west, double south, double east, double north)
    {
        // Pick a cell size giving roughly 200x200 grid over the request bbox; if the bbox is wider
        // than tall, prefer ~200 in the wider axis.
        double lonSpan = east - west;
        double latSpan = north - south;
        const int targetCellsPerAxis = 200;
        // Example: lonSpan 0.02 and latSpan 0.01 give cellDeg 0.0001, 200 columns and 100 rows;
        // the larger span sets the size.
        double cellDeg = Math.Max(lonSpan / targetCellsPerAxis, latSpan / targetCellsPerAxis);
        // At least two cells per axis, even for a very narrow box.
        int cols = Math.Max(2, (int)Math.Ceiling(lonSpan / cellDeg));
        int rows = Math.Max(2, (int)Math.Ceiling(latSpan / cellDeg));

        double[] values = new double[cols * rows];
        const double noData = -9999;
        Array.Fill(values, noData);

        // Nearest-sample into grid (dominant source data is 1m; grid is coarser). First sample wins to keep it fast and deterministic.
        foreach (var (lat, lon, z) in samples)
        {
            int c = (int)((lon - west) / cellDeg);
            int r = (int)((lat - south) / cellDeg);
            if (c < 0 || c >= cols || r < 0 || r >= rows) continue;
            // Sample rows count north from south, while the values array stores the northernmost
            // row first.
            int flippedR = (rows - 1) - r;
            int idx = flippedR * cols + c;
            // Only an empty cell takes a value, so the first sample in list order wins.
            if (values[idx] == noData) values[idx] = z;
        }
        // Runs once after binning, so a single pass decides what gets filled.
        FillIsolatedGaps(values, cols, rows, noData);

        return new ZDemGrid
        {
            Cols = cols,
            Rows = rows,
            XllCorner = west,
            YllCorner = south,
            CellSize = cellDeg,
            NoDataValue = noData,
            Values = values,
            DataSetUsed = "USGS1m",
        };
    }

    /// <summary>Replaces each NODATA cell that has at least one valid 4-neighbour with the average of those neighbours.</summary>
    private static void FillIsolatedGaps(double[] values, int cols, int rows, double noData)
    {
        // Neighbours are read from values while results go to copy, so cells filled in this pass
        // never feed other cells; the interior of wider gaps stays NODATA.
        double[] copy = (double[])values.Clone();
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int idx = r * cols + c;
                if (values[idx] != noData) continue;

                double sum = 0;
                int count = 0;
                if (c > 0 && values[idx - 1] != noData) { sum += values[idx - 1]; count++; }
                if (c < cols - 1 && values[idx + 1] != noData) { sum += values[idx + 1]; count++; }
                if (r > 0 && values[idx - cols] != noData) { sum += values[idx - cols]; count++; }
                if (r < rows - 1 && values[idx + cols] != noData) { sum += values[idx + cols]; count++; }

                // Example: left 10 and above 14 valid, others NODATA, gives 12.
                if (count > 0) copy[idx] = sum / count;
            }
        }
        Array.Copy(copy, values, values.Length);
    }

    /// <summary>
    /// Returns the box corners in the target CRS in order SW, SE, NE, NW; the caller uses only
    /// their extremes.
    /// </summary>
    private static List<(double X, double Y)> ReprojectBboxToProjected(double west, double south, double east, double north, ProjectionInfo from, ProjectionInfo to)
    {
        (double X, double Y)[] corners = [(west, south), (east, south), (east, north), (west, north)];
        List<(double X, double Y)> result = [];
        foreach (var (x, y) in corners)
        {
            double[] xy = [x, y];
            double[] zBuffer = new double[1];
            Reproject.ReprojectPoints(xy, zBuffer, from, to, 0, 1);
            result.Add((xy[0], xy[1]));
        }
        return result;
    }

    private static double? TryGetNoData(Tiff tiff)
    {
        // A tile without the GDAL_NODATA tag returns null and relies only on the magnitude check
        // in ReadTileSamples.
        FieldValue[]? field = tiff.GetField(GdalNoDataTag);
        if (field is null) return null;
        // GDAL_NODATA is ASCII encoded; LibTiff may return it as byte[] for that tag.
        string text = field[0].Value is byte[] b ? Encoding.ASCII.GetString(b).TrimEnd('\0') : field[0].ToString();
        // Text that does not parse as a number also yields null.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double nd) ? nd : null;
    }

    /// <summary>
    /// A byte array is reinterpreted as doubles in machine byte order.
    /// </summary>
    private static double[] ToDoubleArray(object val) => val switch
    {
        double[] d => d,
        byte[] b => MemoryMarshal.Cast<byte, double>(b).ToArray(),
        _ => throw new InvalidOperationException($"Unexpected ModelPixelScale/Tiepoint value type: {val.GetType()}"),
    };

    private static ushort[] ToUShortArray(object val) => val switch
    {
        ushort[] s => s,
        byte[] b => MemoryMarshal.Cast<byte, ushort>(b).ToArray(),
        _ => throw new InvalidOperationException($"Unexpected GeoKeyDirectory value type: {val.GetType()}"),
    };

    /// <summary>GeoKeyDirectory is a header of 4 ushorts (KeyDirectoryVersion, Rev, Minor, NumberOfKeys) followed by NumberOfKeys entries of 4 ushorts (KeyID, TIFFTagLocation, Count, Value_or_Offset).</summary>
    private static int ExtractGeoKeyShort(ushort[] geoKeys, ushort keyId)
    {
        // Index 3 of the header holds NumberOfKeys; entries start at index 4.
        int numKeys = geoKeys[3];
        for (int i = 0; i < numKeys; i++)
        {
            // Example: i 1 gives entry 8, with the KeyID at 8 and Value_or_Offset at 11.
            int entry = 4 + (i * 4);
            if (geoKeys[entry] == keyId)
                return geoKeys[entry + 3];
        }
        throw new InvalidOperationException($"GeoKey {keyId} not found.");
    }

    // Fetched byte ranges are cached under the temp directory so re-fetches of the same
    // tiles skip the network.
    private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "BrabeVik", "USGS1m");

}

/// <summary>Presents an HTTP URL as a seekable byte stream, answering reads with HTTP Range requests.
/// Each distinct range is cached to disk (keyed by URL hash and byte range) so map regions fetched once
/// never hit the network again.</summary>
internal sealed class HttpRangeRequestTiffStream : TiffStream, IDisposable
{
    private readonly string _url;
    private readonly string _cacheDir;
    private long _position;
    /// <summary>
    /// Null until the first Size call, then holds the HEAD result for the stream's lifetime.
    /// </summary>
    private long? _size;

    public HttpRangeRequestTiffStream(string url, string cacheDir)
    {
        _url = url;
        _cacheDir = cacheDir;
        // Creates the cache folder if absent so cache writes can find it.
        Directory.CreateDirectory(_cacheDir);
    }

    public override int Read(object? clientData, byte[] buffer, int offset, int count)
    {
        long start = _position;
        long size = Size(clientData);
        // Example: position 1000, count 4096, size 3000 gives end 2999, a 2000-byte read.
        long end = Math.Min(start + count - 1, size - 1);
        // A read at or past the end returns 0, which LibTiff takes as end of data.
        if (end < start)
            return 0;

        byte[] data = ReadRangeCached(start, end);
        int expected = (int)(end - start + 1);
        // A reply whose length differs from the inclusive range length is rejected.
        if (data.Length != expected)
            throw new InvalidOperationException($"HTTP range read returned {data.Length} bytes, expected {expected} (range {start}-{end} of {_url}) — the S3 server may have ignored or misinterpreted the Range header.");

        Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
        // Only a successful read advances the position.
        _position += data.Length;
        return data.Length;
    }

    private byte[] ReadRangeCached(long start, long end)
    {
        long length = end - start + 1;
        // The name joins the URL hash with the inclusive start and end, so one range maps to one
        // file; overlapping ranges are stored separately.
        string cachePath = Path.Combine(_cacheDir, $"{UrlHash(_url)}_{start}_{end}.bin");

        if (File.Exists(cachePath))
        {
            byte[] cached = File.ReadAllBytes(cachePath);
            // A cached file with the wrong length is deleted and the range fetched again.
            if (cached.Length == length)
                return cached;
            try { File.Delete(cachePath); } catch { }
        }

        using HttpRequestMessage request = new(HttpMethod.Get, _url);
        // RangeHeaderValue bounds are inclusive, matching end = start + count - 1 in Read.
        request.Headers.Range = new RangeHeaderValue(start, end);
        using HttpResponseMessage response = ZUsgs1mClient.Http.Send(request);
        using Stream content = response.Content.ReadAsStream();
        using MemoryStream collector = new();
        // The status code is not checked here; the length check in Read catches a body of the
        // wrong size.
        content.CopyTo(collector);
        byte[] data = collector.ToArray();

        // A failed cache write is ignored and the fetched data is still returned.
        try { File.WriteAllBytes(cachePath, data); } catch { }
        return data;
    }

    private static string UrlHash(string url)
    {
        using SHA256 hasher = SHA256.Create();
        // The first 16 hex characters of the SHA-256 of the URL's UTF-8 bytes.
        return Convert.ToHexString(hasher.ComputeHash(Encoding.UTF8.GetBytes(url)))[..16];
    }

    public override void Write(object? clientData, byte[] buffer, int offset, int count) => throw new NotSupportedException("Read-only stream.");

    public override long Seek(object? clientData, long offset, SeekOrigin origin)
    {
        // No bounds check; a position past the end makes the next Read return 0.
        _position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => Size(clientData) + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin)),
        };
        return _position;
    }

    /// <summary>
    /// Nothing to close: HTTP goes through the shared client and cached ranges are plain files.
    /// </summary>
    public override void Close(object? clientData) { }

    public override long Size(object? clientData)
    {
        if (_size is not null) return _size.Value;
        using HttpRequestMessage request = new(HttpMethod.Head, _url);
        using HttpResponseMessage response = ZUsgs1mClient.Http.Send(request);
        // A HEAD reply without Content-Length gives size 0, so every Read returns 0.
        _size = response.Content.Headers.ContentLength ?? 0;
        return _size.Value;
    }

    public void Dispose() { }
}
