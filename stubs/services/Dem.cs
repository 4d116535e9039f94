// Local data set of the elevation services (replacing OpenTopography's grids and USGS's 1 m tiles): dem.asc, an
// ESRI ASCII grid in WGS84 degrees, first row north.
using System.Globalization;
using System.Text;

namespace BrabeVik.Services;

internal sealed class Dem
{
    public int Cols, Rows;
    public double Xll, Yll, Cell, NoData = -9999;
    public double[] Z;

    public static Dem Load(string path)
    {
        var d = new Dem();
        var values = new List<double>();
        foreach (var line in File.ReadLines(path))
        {
            var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            switch (t[0].ToLowerInvariant())
            {
                case "ncols": d.Cols = int.Parse(t[1]); break;
                case "nrows": d.Rows = int.Parse(t[1]); break;
                case "xllcorner": d.Xll = SiteServices.Num(t[1]); break;
                case "yllcorner": d.Yll = SiteServices.Num(t[1]); break;
                case "cellsize": d.Cell = SiteServices.Num(t[1]); break;
                case "nodata_value": d.NoData = SiteServices.Num(t[1]); break;
                default: values.AddRange(t.Select(SiteServices.Num)); break;
            }
        }
        d.Z = values.ToArray();
        return d;
    }

    /// <summary>Bilinear between cell centres; NoData outside the grid.</summary>
    public double At(double lon, double lat)
    {
        double fc = (lon - Xll) / Cell - 0.5, fr = (Yll + Rows * Cell - lat) / Cell - 0.5;
        if (fc < 0 || fr < 0 || fc > Cols - 1 || fr > Rows - 1) return NoData;
        int c = Math.Min((int)fc, Cols - 2), r = Math.Min((int)fr, Rows - 2);
        double tc = fc - c, tr = fr - r;
        double z0 = Z[r * Cols + c] + (Z[r * Cols + c + 1] - Z[r * Cols + c]) * tc;
        double z1 = Z[(r + 1) * Cols + c] + (Z[(r + 1) * Cols + c + 1] - Z[(r + 1) * Cols + c]) * tc;
        return z0 + (z1 - z0) * tr;
    }

    /// <summary>The cells that overlap the box, as an ASCII grid; null when none do.</summary>
    public string Crop(double west, double south, double east, double north)
    {
        int c0 = Math.Max(0, (int)Math.Floor((west - Xll) / Cell)), c1 = Math.Min(Cols - 1, (int)Math.Ceiling((east - Xll) / Cell) - 1);
        int s0 = Math.Max(0, (int)Math.Floor((south - Yll) / Cell)), s1 = Math.Min(Rows - 1, (int)Math.Ceiling((north - Yll) / Cell) - 1);
        if (c0 > c1 || s0 > s1) return null;
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(string.Format(inv, "ncols {0}\nnrows {1}\nxllcorner {2:R}\nyllcorner {3:R}\ncellsize {4:R}\nNODATA_value {5}\n",
            c1 - c0 + 1, s1 - s0 + 1, Xll + c0 * Cell, Yll + s0 * Cell, Cell, NoData));
        for (int s = s1; s >= s0; s--)
            sb.Append(string.Join(" ", Enumerable.Range(c0, c1 - c0 + 1).Select(c => Z[(Rows - 1 - s) * Cols + c].ToString(inv)))).Append('\n');
        return sb.ToString();
    }
}
