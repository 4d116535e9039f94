using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;

namespace BrabeVik
{
    /// <summary>Sun position for the analyses: local time at a latitude/longitude to a model-space sun vector.</summary>
    public static class ZSunMath
    {
        /// <summary>Sun direction (pointing away from the sun, so Z &lt; 0 while it is up) for a local date/time
        /// at <paramref name="latitude"/>/<paramref name="longitude"/>, rotated from model +Y onto the document's
        /// north direction. The time zone is estimated from the longitude. <paramref name="altitudeDeg"/>
        /// receives the sun's altitude in degrees.</summary>
        public static Vector3d SunVector(RhinoDoc doc, double latitude, double longitude, DateTime local, out double altitudeDeg)
        {
            // Convert the local hour to UTC using the time zone estimated from the longitude.
            var solarUtc = local.AddHours(-ShadowStudyDialog.EstimatedTimeZone(longitude));
            var dir = Sun.SunDirection(latitude, longitude, solarUtc);

            // Rotate from model +Y onto the document's north direction.
            var trueNorth = ZHudPanel.NorthDirection(doc);
            var modelYAngle = Math.Atan2(Vector3d.YAxis.Y, Vector3d.YAxis.X);
            var trueAngle = Math.Atan2(trueNorth.Y, trueNorth.X);
            dir.Rotate(trueAngle - modelYAngle, Vector3d.ZAxis);

            altitudeDeg = RhinoMath.ToDegrees(Math.Asin(RhinoMath.Clamp(-dir.Z / Math.Max(1e-9, dir.Length), -1, 1)));
            return dir;
        }

        /// <summary>The calendar day of <paramref name="date"/> at <paramref name="hour"/> hours (fractions allowed).</summary>
        public static DateTime CombineDateHour(DateTime date, double hour)
        {
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Unspecified).AddHours(hour);
        }
    }
}
