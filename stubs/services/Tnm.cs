// Replaces USGS The National Map: the TNM Access product list (tnmaccess.nationalmap.gov/api/v1/products) and the
// 1 m DEM GeoTIFF it links to (prd-tnm.s3.amazonaws.com), served with HEAD and HTTP range requests. The tile is made
// from the data set's DEM: 1 m pixels in NAD83 / UTM (the zone of the DEM's centre) over the middle kilometre, as a
// tiled float32 GeoTIFF like USGS's.
using System.Globalization;
using System.Net;
using System.Text;
using DotSpatial.Projections;

namespace BrabeVik.Services;

internal sealed class Tnm
{
    public const string TileHost = "prd-tnm.s3.amazonaws.com";
    const string Dataset = "Digital Elevation Model (DEM) 1 meter";
    /// <summary>
    /// A 1000 m square tile, whereas USGS serves its 1 m DEMs as 10 km by 10 km tiles.
    /// </summary>
    const int Size = 1000, Block = 128;
    const float NoData = -999999;
    readonly byte[] _tiff;
    readonly string _path, _title;
    readonly double _west, _south, _east, _north;

    public Tnm(Dem dem)
    {
        double lon = dem.Xll + dem.Cols * dem.Cell / 2, lat = dem.Yll + dem.Rows * dem.Cell / 2;
        int zone = (int)Math.Floor((lon + 180) / 6) + 1, epsg = 26900 + zone;
        var utm = ProjectionInfo.FromEpsgCode(epsg);
        var wgs = KnownCoordinateSystems.Geographic.World.WGS1984;
        double[] c = { lon, lat };
        Reproject.ReprojectPoints(c, new double[1], wgs, utm, 0, 1);
        double x0 = Math.Round(c[0]) - Size / 2, y0 = Math.Round(c[1]) + Size / 2;   // upper-left corner

        var z = new float[Size * Size];
        var xy = new double[2 * Size];
        for (int r = 0; r < Size; r++)
        {
            for (int k = 0; k < Size; k++) { xy[2 * k] = x0 + k + 0.5; xy[2 * k + 1] = y0 - r - 0.5; }
            Reproject.ReprojectPoints(xy, new double[Size], utm, wgs, 0, Size);
            for (int k = 0; k < Size; k++)
            {
                // Each pixel takes the value the data set's DEM gives at its centre, not a lidar
                // survey as in USGS's 1 m product.
                double v = dem.At(xy[2 * k], xy[2 * k + 1]);
                z[r * Size + k] = v == dem.NoData ? NoData : (float)v;
            }
        }
        double[] corners = { x0, y0, x0 + Size, y0, x0 + Size, y0 - Size, x0, y0 - Size };
        Reproject.ReprojectPoints(corners, new double[4], utm, wgs, 0, 4);
        _west = Math.Min(corners[0], corners[6]); _east = Math.Max(corners[2], corners[4]);
        _south = Math.Min(corners[5], corners[7]); _north = Math.Max(corners[1], corners[3]);
        _title = $"USGS 1 Meter {zone} x{x0 / 1000:0}y{y0 / 1000:0} local";
        _path = $"/StagedProducts/Elevation/1m/Projects/Local/TIFF/USGS_1M_{zone}_x{x0 / 1000:0}y{y0 / 1000:0}_local.tif";
        _tiff = GeoTiff(z, x0, y0, epsg);
    }

    /// <summary>The product list: the tile when the dataset asked for is the 1 m DEM and bbox=w,s,e,n meets it.</summary>
    public void Products(HttpListenerContext ctx, string path, string baseUrl)
    {
        var q = ctx.Request.QueryString;
        if (path != "/api/v1/products")
        {
            SiteServices.Send(ctx, 404, "application/json", "{\"errors\":[\"Not found\"]}");
            return;
        }
        var b = (q["bbox"] ?? "").Split(',').Select(SiteServices.Num).ToArray();
        // datasets must be exactly this one name, while TNM Access also accepts several,
        // comma-separated.
        bool hit = q["datasets"] == Dataset && b.Length == 4 && b[0] <= _east && b[2] >= _west && b[1] <= _north && b[3] >= _south;
        var inv = CultureInfo.InvariantCulture;
        // Items carry only these five fields; TNM Access returns more per product, such as
        // publicationDate and sourceId.
        string item = string.Format(inv,
            "{{\"title\":\"{0}\",\"format\":\"GeoTIFF\",\"downloadURL\":\"{1}/{2}{3}\",\"sizeInBytes\":{4},\"boundingBox\":{{\"minX\":{5:R},\"maxX\":{6:R},\"minY\":{7:R},\"maxY\":{8:R}}}}}",
            _title, baseUrl, TileHost, _path, _tiff.Length, _west, _east, _south, _north);
        SiteServices.Send(ctx, 200, "application/json", $"{{\"total\":{(hit ? 1 : 0)},\"items\":[{(hit ? item : "")}],\"errors\":[],\"messages\":[]}}");
    }

    /// <summary>The GeoTIFF: its length for HEAD, the bytes asked for by "Range: bytes=a-b", else all of it.</summary>
    public void Tile(HttpListenerContext ctx, string path)
    {
        if (path != _path)
        {
            SiteServices.Send(ctx, 404, "application/xml", "<Error><Code>NoSuchKey</Code></Error>");
            return;
        }
        string range = ctx.Request.Headers["Range"];
        if (range == null || !range.StartsWith("bytes="))
        {
            SiteServices.Send(ctx, 200, "image/tiff", _tiff);
            return;
        }
        // Only bytes=a- and bytes=a-b are read; a suffix range like bytes=-500, which S3 answers
        // with the last 500 bytes, fails to parse here.
        var ab = range.Substring(6).Split('-');
        long a = long.Parse(ab[0]), e = ab[1].Length == 0 ? _tiff.Length - 1 : Math.Min(long.Parse(ab[1]), _tiff.Length - 1);
        if (a > e)
        {
            ctx.Response.Headers["Content-Range"] = $"bytes */{_tiff.Length}";
            SiteServices.Send(ctx, 416, "text/plain", "");
            return;
        }
        ctx.Response.Headers["Content-Range"] = $"bytes {a}-{e}/{_tiff.Length}";
        SiteServices.Send(ctx, 206, "image/tiff", _tiff.AsSpan((int)a, (int)(e - a + 1)).ToArray());
    }

    /// <summary>A little-endian tiled float32 TIFF with the GeoTIFF tags the client reads: pixel scale, tie point,
    /// the key directory (projected, pixel is area, ProjectedCSTypeGeoKey = the EPSG code) and GDAL_NODATA.</summary>
    static byte[] GeoTiff(float[] z, double x0, double y0, int epsg)
    {
        int across = (Size + Block - 1) / Block, tiles = across * across, tileBytes = Block * Block * 4;
        var extra = new MemoryStream();   // values too long for an IFD entry, after the IFD
        var w = new BinaryWriter(extra);
        var entries = new List<(ushort Tag, ushort Type, int Count, byte[] Data)>();
        byte[] Shorts(params int[] v) => v.SelectMany(x => BitConverter.GetBytes((ushort)x)).ToArray();
        byte[] Longs(params int[] v) => v.SelectMany(x => BitConverter.GetBytes((uint)x)).ToArray();
        byte[] Doubles(params double[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        void Add(int tag, int type, int count, byte[] data) => entries.Add(((ushort)tag, (ushort)type, count, data));
        const int SHORT = 3, LONG = 4, DOUBLE = 12, ASCII = 2;
        Add(256, LONG, 1, Longs(Size));
        Add(257, LONG, 1, Longs(Size));
        Add(258, SHORT, 1, Shorts(32));
        Add(259, SHORT, 1, Shorts(1));
        Add(262, SHORT, 1, Shorts(1));
        Add(277, SHORT, 1, Shorts(1));
        Add(284, SHORT, 1, Shorts(1));
        Add(322, SHORT, 1, Shorts(Block));
        Add(323, SHORT, 1, Shorts(Block));
        Add(324, LONG, tiles, null);   // tile offsets, filled in below
        Add(325, LONG, tiles, Longs(Enumerable.Repeat(tileBytes, tiles).ToArray()));
        Add(339, SHORT, 1, Shorts(3));
        Add(33550, DOUBLE, 3, Doubles(1, 1, 0));
        Add(33922, DOUBLE, 6, Doubles(0, 0, 0, x0, y0, 0));
        Add(34735, SHORT, 16, Shorts(1, 1, 0, 3, 1024, 0, 1, 1, 1025, 0, 1, 1, 3072, 0, 1, epsg));
        Add(42113, ASCII, 8, Encoding.ASCII.GetBytes("-999999\0"));

        int ifd = 8, ifdSize = 2 + entries.Count * 12 + 4, extraAt = ifd + ifdSize;
        int extraLen = entries.Sum(en => (en.Data?.Length ?? tiles * 4) > 4 ? ((en.Data?.Length ?? tiles * 4) + 1) & ~1 : 0);
        int dataAt = extraAt + extraLen;
        entries[entries.FindIndex(en => en.Tag == 324)] = (324, LONG, tiles, Longs(Enumerable.Range(0, tiles).Select(i => dataAt + i * tileBytes).ToArray()));

        var file = new MemoryStream();
        var o = new BinaryWriter(file);
        o.Write(Encoding.ASCII.GetBytes("II")); o.Write((ushort)42); o.Write((uint)ifd);
        o.Write((ushort)entries.Count);
        int next = extraAt;
        foreach (var en in entries)
        {
            o.Write(en.Tag); o.Write(en.Type); o.Write((uint)en.Count);
            if (en.Data.Length <= 4) { o.Write(en.Data); o.Write(new byte[4 - en.Data.Length]); }
            else { o.Write((uint)next); w.Write(en.Data); if ((en.Data.Length & 1) == 1) w.Write((byte)0); next += (en.Data.Length + 1) & ~1; }
        }
        o.Write((uint)0);
        o.Write(extra.ToArray());
        for (int tr = 0; tr < across; tr++)
            for (int tc = 0; tc < across; tc++)
                for (int r = 0; r < Block; r++)
                    for (int c = 0; c < Block; c++)
                    {
                        int row = tr * Block + r, col = tc * Block + c;
                        o.Write(row < Size && col < Size ? z[row * Size + col] : NoData);
                    }
        return file.ToArray();
    }
}
