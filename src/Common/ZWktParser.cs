using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrabeVik
{
    /// <summary>
    /// Parses a small subset of WKT: LINESTRING and the first ring of a POLYGON.
    /// Each coordinate pair is returned swapped, as (second value, first value).
    /// </summary>
    internal static class ZWktParser
    {
        /// <summary>Points of "LINESTRING (a b, a b, ...)" as (b, a), else empty.</summary>
        public static System.Collections.Generic.List<(double Lat, double Lon)> ParseWktLineString(string wkt)
        {
            var pts = new System.Collections.Generic.List<(double, double)>();
            // wkt must not be null. The body is the text between the first '(' and the last ')'.
            int open = wkt.IndexOf('(', System.StringComparison.Ordinal);
            int close = wkt.LastIndexOf(')');
            if (open < 0 || close < 0 || close <= open) return pts;

            var body = wkt.Substring(open + 1, close - open - 1);
            // Pairs that fail to parse are skipped, so a malformed point drops only that point.
            foreach (var pair in body.Split(','))
            {
                // Splits on single spaces. A third value such as Z is ignored. "1  2" splits into
                // "1", "" and "2", so the pair is skipped.
                var t = pair.Trim().Split(' ');
                if (t.Length >= 2 &&
                    double.TryParse(t[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(t[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                    pts.Add((y, x));
            }
            return pts;
        }

        /// <summary>First ring of a POLYGON "((a b, a b, ... , a b))", as (b, a).</summary>
        public static System.Collections.Generic.List<(double Lat, double Lon)> ParseWktPolygonRing(string wkt)
        {
            var pts = new System.Collections.Generic.List<(double, double)>();
            // No "((" gives an empty list.
            int start = wkt.IndexOf("((", System.StringComparison.Ordinal);
            if (start < 0) return pts;
            // Stops at the first ')' after "((", so only the outer ring is read and any holes are
            // ignored.
            int end = wkt.IndexOf(')', start + 2);
            if (end < 0) return pts;

            var body = wkt.Substring(start + 2, end - start - 2);
            foreach (var pair in body.Split(','))
            {
                var t = pair.Trim().Split(' ');
                if (t.Length >= 2 &&
                    double.TryParse(t[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(t[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                    pts.Add((y, x));
            }
            return pts;
        }
    }
}
