// Stand-in for RhinoCommon: Rhino.Render.Sun (the document sun and the solar position from place and time).
using Rhino.Geometry;

namespace Rhino.Render
{
    /// <summary>The document sun. Its Vector is the direction of the sunlight (from the sun into the scene).</summary>
    public class Sun
    {
        Vector3d _manualVector = new Vector3d(0, 0, -1);
        readonly DateTime _utc = DateTime.UtcNow;   // Rhino's sun starts at the time the document is made

        public bool Enabled { get; set; }
        public bool ManualControlOn { get; set; }
        internal double Latitude { get; set; }
        internal double Longitude { get; set; }
        /// <summary>Angle of north in degrees from world +X (90: north is +Y).</summary>
        internal double North { get; set; } = 90.0;

        /// <summary>With manual control the vector that was set; otherwise the sunlight direction for Latitude, Longitude, the date and North.</summary>
        public Vector3d Vector
        {
            get
            {
                if (ManualControlOn) return _manualVector;
                var d = SunDirection(Latitude, Longitude, _utc);
                double a = (North - 90.0) * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
                return new Vector3d(d.X * c - d.Y * s, d.X * s + d.Y * c, d.Z);
            }
            set { _manualVector = value; }
        }

        /// <summary>
        /// Unit direction of the sunlight (pointing away from the sun) at a latitude and longitude (degrees, east positive)
        /// and a UTC time (an unspecified kind counts as UTC), with +X east, +Y north, +Z up. Low-precision solar position
        /// (mean longitude, ecliptic longitude, obliquity, sidereal time): a few hundredths of a degree.
        /// </summary>
        public static Vector3d SunDirection(double latitude, double longitude, DateTime when)
        {
            var utc = when.Kind == DateTimeKind.Local ? when.ToUniversalTime() : when;
            double n = (utc - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays;       // days from J2000.0
            double rad = Math.PI / 180.0;
            double L = (280.460 + 0.9856474 * n) % 360.0;                          // mean longitude
            double g = ((357.528 + 0.9856003 * n) % 360.0) * rad;                  // mean anomaly
            double lambda = (L + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * rad;  // ecliptic longitude
            double eps = (23.439 - 0.0000004 * n) * rad;                           // obliquity
            double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(lambda), Math.Cos(lambda));
            double dec = Math.Asin(Math.Sin(eps) * Math.Sin(lambda));
            double gmstHours = 18.697374558 + 24.06570982441908 * n;
            double lst = (gmstHours * 15.0 + longitude) * rad;
            double h = lst - ra;                                                    // hour angle
            double phi = latitude * rad;
            double sinAlt = Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(h);
            double alt = Math.Asin(Math.Max(-1, Math.Min(1, sinAlt)));
            double az = Math.Atan2(-Math.Sin(h), Math.Tan(dec) * Math.Cos(phi) - Math.Sin(phi) * Math.Cos(h)); // from north, clockwise
            var toSun = new Vector3d(Math.Sin(az) * Math.Cos(alt), Math.Cos(az) * Math.Cos(alt), Math.Sin(alt));
            return new Vector3d(-toSun.X, -toSun.Y, -toSun.Z);
        }
    }
}
