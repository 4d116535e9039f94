// Replacement for DotSpatial.Projections as ZUsgs1mClient calls it: geographic WGS84 and the UTM zones a USGS 1 m
// tile carries (NAD83 EPSG 26901-26923, WGS84 EPSG 32601-32660 north and 32701-32760 south), with real
// transverse-Mercator math (Krueger series to n^6, after Karney 2011). NAD83 and WGS84 are taken as the same datum,
// as DotSpatial does (towgs84 0,0,0); each keeps its own ellipsoid.
namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        internal double A, F;        // ellipsoid: semi-major axis (m), flattening
        internal bool IsUtm, South;
        internal int Zone;

        internal ProjectionInfo(double a, double f) { A = a; F = f; }

        const double Wgs84A = 6378137.0, Wgs84F = 1 / 298.257223563, Grs80F = 1 / 298.257222101;

        internal static ProjectionInfo Wgs84() => new ProjectionInfo(Wgs84A, Wgs84F);

        public static ProjectionInfo FromEpsgCode(int code)
        {
            if (code >= 26901 && code <= 26923) return new ProjectionInfo(Wgs84A, Grs80F) { IsUtm = true, Zone = code - 26900 };
            if (code >= 32601 && code <= 32660) return new ProjectionInfo(Wgs84A, Wgs84F) { IsUtm = true, Zone = code - 32600 };
            if (code >= 32701 && code <= 32760) return new ProjectionInfo(Wgs84A, Wgs84F) { IsUtm = true, Zone = code - 32700, South = true };
            if (code == 4326) return Wgs84();
            // Any code outside the three UTM ranges and 4326 throws NotSupportedException in this
            // stub, whereas DotSpatial's FromEpsgCode builds a ProjectionInfo for a far wider set
            // of EPSG codes, geographic and projected.
            throw new NotSupportedException($"EPSG:{code} is not a UTM zone on NAD83 or WGS84.");
        }

        // ---- UTM: k0 0.9996, false easting 500 km, false northing 10 000 km in the south, central meridian of the zone
        const double K0 = 0.9996;
        double Lon0 => (Zone * 6 - 183) * Math.PI / 180;

        double N => F / (2 - F);
        double E => Math.Sqrt(F * (2 - F));
        double Rect => A / (1 + N) * (1 + N * N / 4 + Math.Pow(N, 4) / 64 + Math.Pow(N, 6) / 256);

        double[] Alpha()
        {
            double n = N, n2 = n * n, n3 = n2 * n, n4 = n3 * n, n5 = n4 * n, n6 = n5 * n;
            return new[]
            {
                n / 2 - 2 * n2 / 3 + 5 * n3 / 16 + 41 * n4 / 180 - 127 * n5 / 288 + 7891 * n6 / 37800,
                13 * n2 / 48 - 3 * n3 / 5 + 557 * n4 / 1440 + 281 * n5 / 630 - 1983433 * n6 / 1935360,
                61 * n3 / 240 - 103 * n4 / 140 + 15061 * n5 / 26880 + 167603 * n6 / 181440,
                49561 * n4 / 161280 - 179 * n5 / 168 + 6601661 * n6 / 7257600,
                34729 * n5 / 80640 - 3418889 * n6 / 1995840,
                212378941 * n6 / 319334400,
            };
        }

        double[] Beta()
        {
            double n = N, n2 = n * n, n3 = n2 * n, n4 = n3 * n, n5 = n4 * n, n6 = n5 * n;
            return new[]
            {
                n / 2 - 2 * n2 / 3 + 37 * n3 / 96 - n4 / 360 - 81 * n5 / 512 + 96199 * n6 / 604800,
                n2 / 48 + n3 / 15 - 437 * n4 / 1440 + 46 * n5 / 105 - 1118711 * n6 / 3870720,
                17 * n3 / 480 - 37 * n4 / 840 - 209 * n5 / 4480 + 5569 * n6 / 90720,
                4397 * n4 / 161280 - 11 * n5 / 504 - 830251 * n6 / 7257600,
                4583 * n5 / 161280 - 108847 * n6 / 3991680,
                20648693 * n6 / 638668800,
            };
        }

        // tan(conformal latitude) from tan(latitude)
        double TauPrime(double tau)
        {
            double e = E, s = Math.Sinh(e * Math.Atanh(e * tau / Math.Sqrt(1 + tau * tau)));
            return tau * Math.Sqrt(1 + s * s) - s * Math.Sqrt(1 + tau * tau);
        }

        /// <summary>Longitude and latitude (degrees) to easting and northing (m).</summary>
        internal (double X, double Y) Forward(double lonDeg, double latDeg)
        {
            double lam = lonDeg * Math.PI / 180 - Lon0, tau = Math.Tan(latDeg * Math.PI / 180);
            double tp = TauPrime(tau), cl = Math.Cos(lam);
            double xi = Math.Atan2(tp, cl), eta = Math.Asinh(Math.Sin(lam) / Math.Sqrt(tp * tp + cl * cl));
            double x = eta, y = xi;
            var alpha = Alpha();
            for (int j = 1; j <= 6; j++)
            {
                y += alpha[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                x += alpha[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            return (500000 + K0 * Rect * x, K0 * Rect * y + (South ? 10000000 : 0));
        }

        /// <summary>Easting and northing (m) to longitude and latitude (degrees).</summary>
        internal (double Lon, double Lat) Inverse(double easting, double northing)
        {
            double xi = (northing - (South ? 10000000 : 0)) / (K0 * Rect), eta = (easting - 500000) / (K0 * Rect);
            double xip = xi, etap = eta;
            var beta = Beta();
            for (int j = 1; j <= 6; j++)
            {
                xip -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                etap -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            double sh = Math.Sinh(etap), c = Math.Cos(xip);
            double taup = Math.Sin(xip) / Math.Sqrt(sh * sh + c * c), lam = Math.Atan2(sh, c);
            // Newton's method for tan(latitude) from tan(conformal latitude)
            double e2 = F * (2 - F), tau = taup;
            for (int i = 0; i < 10; i++)
            {
                double tpi = TauPrime(tau);
                double d = (taup - tpi) / Math.Sqrt(1 + tpi * tpi) * (1 + (1 - e2) * tau * tau) / ((1 - e2) * Math.Sqrt(1 + tau * tau));
                tau += d;
                if (Math.Abs(d) < 1e-14) break;
            }
            return ((lam + Lon0) * 180 / Math.PI, Math.Atan(tau) * 180 / Math.PI);
        }
    }

    public static class KnownCoordinateSystems
    {
        public static readonly GeographicSystems Geographic = new GeographicSystems();
    }

    public class GeographicSystems
    {
        public readonly GeographicCategories.World World = new GeographicCategories.World();
    }

    public static class Reproject
    {
        /// <summary>Reprojects numPoints interleaved x,y pairs from startIndex in place; z is kept (both datums are the same here).</summary>
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
        {
            for (int i = startIndex; i < startIndex + numPoints; i++)
            {
                double x = xy[2 * i], y = xy[2 * i + 1];
                if (source.IsUtm) (x, y) = source.Inverse(x, y);
                if (dest.IsUtm) (x, y) = dest.Forward(x, y);
                xy[2 * i] = x;
                xy[2 * i + 1] = y;
            }
        }
    }
}

namespace DotSpatial.Projections.GeographicCategories
{
    public class World
    {
        public readonly ProjectionInfo WGS1984 = ProjectionInfo.Wgs84();
    }
}
