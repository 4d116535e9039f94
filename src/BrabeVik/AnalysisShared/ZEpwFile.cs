/*
 * Reads an EPW weather file into a ZEpwFile holding the location's city, latitude, longitude and
 * time zone, plus one HourRecord per usable data row. Load checks the LOCATION header, skips the
 * seven header lines after it, then splits each remaining line on commas and keeps direct-normal
 * and diffuse values in both W/m² and lux. Numeric fields go through ParseInvariant, so unparsable
 * text becomes 0 instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrabeVik;

/// <summary>Parsed EPW weather file: location + hourly DNI/DHI rows.</summary>
public sealed class ZEpwFile
{
    /// <summary>
    /// Hour is 0-based (0..23), and the lux fields may be derived from W/m² rather than read from
    /// the file.
    /// </summary>
    public readonly struct HourRecord
    {
        public readonly int Month, Day, Hour;
        public readonly double DniWm2, DhiWm2, DniLux, DhiLux;
        public HourRecord(int month, int day, int hour,
                          double dniWm2, double dhiWm2, double dniLux, double dhiLux)
        {
            Month = month;
            Day = day;
            Hour = hour;
            DniWm2 = dniWm2;
            DhiWm2 = dhiWm2;
            DniLux = dniLux;
            DhiLux = dhiLux;
        }
    }

    public double Latitude, Longitude, TimeZone;
    public string City = "";
    public List<HourRecord> Hours = new();

    /// <summary>
    /// Throws InvalidDataException for an empty file or a bad header; empty or short data lines are
    /// dropped silently, and records keep file order.
    /// </summary>
    public static ZEpwFile Load(string path)
    {
        var f = new ZEpwFile();
        using var sr = new StreamReader(path);

        // Line 1: LOCATION,city,state,country,source,WMO,latitude,longitude,timezone,elevation
        var head = (sr.ReadLine() ?? throw new InvalidDataException("Empty EPW file.")).Split(',');
        // The ten-field minimum guarantees that indices 6 to 8 exist below.
        if (head.Length < 10 || !head[0].Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Not a valid EPW file (missing LOCATION header line).");
        f.City      = head[1];
        f.Latitude  = ParseInvariant(head[6]);
        f.Longitude = ParseInvariant(head[7]);
        f.TimeZone  = ParseInvariant(head[8]);

        // Lines 2-8: DESIGN CONDITIONS, TYPICAL/EXTREME PERIODS, GROUND TEMPERATURES,
        // HOLIDAYS/DAYLIGHT SAVINGS, COMMENTS 1, COMMENTS 2, DATA PERIODS. Skip 7.
        for (int i = 0; i < 7; i++) sr.ReadLine();

        // Data rows: Year,Month,Day,Hour(1..24),Minute,Flags,DryBulb,DewPt,RH,AtmPres,
        //            ExtHorzRad,ExtDirNormRad,HorRadSky,GloHorzRad,DirNormRad,DifHorzRad,
        //            GloHorzIllum,DirNormIllum,DifHorzIllum,ZenithLum,...
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            if (line.Length == 0) continue;
            var c = line.Split(',');
            if (c.Length < 19) continue;  // need up through DifHorzIllum (index 18)
            int month = (int)ParseInvariant(c[1]);
            int day   = (int)ParseInvariant(c[2]);
            // For example, EPW hour 1 (the hour ending 01:00) becomes 0, and hour 24 becomes 23.
            int hour  = (int)ParseInvariant(c[3]) - 1;  // 0-based end-of-hour
            double dniWm2 = ParseInvariant(c[14]);
            double dhiWm2 = ParseInvariant(c[15]);
            double dniLux = ParseInvariant(c[17]);
            double dhiLux = ParseInvariant(c[18]);
            // EPW missing-illuminance sentinel (999999) -> derive from W/m2 x ~110 lm/W.
            if (dniLux >= 999900) dniLux = dniWm2 * 110.0;
            // For example, a sentinel DNI illuminance with 500 W/m² becomes 500 × 110 = 55000 lux.
            if (dhiLux >= 999900) dhiLux = dhiWm2 * 110.0;
            f.Hours.Add(new HourRecord(month, day, hour, dniWm2, dhiWm2, dniLux, dhiLux));
        }
        return f;
    }

    /// <summary>
    /// Parses with the invariant culture, so "45.5" reads the same on any machine; failure, such as
    /// an empty field, yields 0.0.
    /// </summary>
    private static double ParseInvariant(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0.0;
}
