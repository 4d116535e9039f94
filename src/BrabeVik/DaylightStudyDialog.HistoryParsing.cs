/*
 * Rebuilds a ComputeHistoryEntry snapshot from one persisted, pipe-delimited text line, returning
 * null instead of throwing when the line can't be read. FromPersistLine first checks the field
 * count, then parses each field by position. It builds an entry with no result and no timestamp,
 * and finally calls WithWhen. WithWhen passes that entry to the private copy constructor, which
 * copies every field and adds the parsed timestamp, because the struct's fields are readonly and
 * can't be set after construction.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik;

public partial class DaylightStudyDialog : Eto.Forms.Form
{
    // ─── Compute-history snapshot ───
    public readonly partial struct ComputeHistoryEntry
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        // Persist order: EpwPath|EpwCity|ThresholdLux|OccupiedPct|HourLo|HourHi|Refl×5|UniformRefl|
        // SdaPercent|MinPct|MaxPct|OccupiedHourCount|Metric|AseThresholdLux|AseMaxHours|AseFailPercent|
        // UdiLowerLux|UdiUpperLux|UdiFellPercent|UdiSupplementPercent|UdiAutonomousPercent|UdiExceededPercent|When|PointCount|VertexValues

        /// <summary>
        /// 将持久化的单行文本解析回历史记录项；格式非法或字段数不匹配时返回 null（兼容旧版文件）。
        /// </summary>
        public static ComputeHistoryEntry? FromPersistLine(string line)
        {
            // A line with 27 fields has the base layout, 28 adds PointCount at index 27, and 29
            // also adds VertexValues at index 28; any other count returns null at once.
            var parts = line.Split('|');
            if (parts.Length != 27 && parts.Length != 28 && parts.Length != 29)
                return null;
            // Any failure while parsing, such as a non-numeric field or a DateTime that won't
            // parse, is caught below and turned into a null return rather than an exception.
            try
            {
                // Vertex values are ';'-separated doubles, so "0.5;1;2.25" becomes [0.5, 1, 2.25];
                // a 27- or 28-field line, or an empty last field, leaves them null.
                double[]? verts = parts.Length == 29 && !string.IsNullOrEmpty(parts[28])
                    ? parts[28].Split(';').Select(s => double.Parse(s, Inv)).ToArray()
                    : null;
                // Path and city are percent-unescaped, so a '|' escaped as %7C inside them is
                // restored here rather than splitting the line.
                var epwPath = Uri.UnescapeDataString(parts[0]);
                var epwCity = Uri.UnescapeDataString(parts[1]);
                // Numbers are parsed with the invariant culture, so "0.5" reads the same whatever
                // decimal separator the user's locale uses.
                var threshold = double.Parse(parts[2], Inv);
                var occupied = double.Parse(parts[3], Inv);
                var hourLo = double.Parse(parts[4], Inv);
                var hourHi = double.Parse(parts[5], Inv);
                var reflCeiling = double.Parse(parts[6], Inv);
                var reflWall = double.Parse(parts[7], Inv);
                var reflFloor = double.Parse(parts[8], Inv);
                var reflOther = double.Parse(parts[9], Inv);
                var reflUniform = double.Parse(parts[10], Inv);
                // Only the exact text "1" gives true; "0", "true" or an empty field give false.
                var useUniformRefl = parts[11] == "1";
                var sda = double.Parse(parts[12], Inv);
                var min = double.Parse(parts[13], Inv);
                var max = double.Parse(parts[14], Inv);
                var occHours = int.Parse(parts[15], Inv);
                // The stored integer is cast straight to the enum, so a number with no named
                // member still produces a value rather than an error.
                var metric = (zAnalyzeDaylightMetricKind)int.Parse(parts[16], Inv);
                var aseThreshold = double.Parse(parts[17], Inv);
                var aseMax = double.Parse(parts[18], Inv);
                // An empty field means the percentage was not computed and becomes null; the four
                // UDI percentages below follow the same rule.
                double? aseFail = string.IsNullOrEmpty(parts[19]) ? null : double.Parse(parts[19], Inv);
                var udiLow = double.Parse(parts[20], Inv);
                var udiHigh = double.Parse(parts[21], Inv);
                double? udiFell = string.IsNullOrEmpty(parts[22]) ? null : double.Parse(parts[22], Inv);
                double? udiSupp = string.IsNullOrEmpty(parts[23]) ? null : double.Parse(parts[23], Inv);
                double? udiAuto = string.IsNullOrEmpty(parts[24]) ? null : double.Parse(parts[24], Inv);
                double? udiExceed = string.IsNullOrEmpty(parts[25]) ? null : double.Parse(parts[25], Inv);
                // Result is not stored in the line and is passed as null, and PointCount falls
                // back to 0 when field 27 is absent.
                var snapshot = new ComputeHistoryEntry(epwPath, epwCity, threshold, occupied, hourLo, hourHi,
                    reflCeiling, reflWall, reflFloor, reflOther, reflUniform, useUniformRefl,
                    sda, min, max, occHours, metric,
                    aseThreshold, aseMax, aseFail, udiLow, udiHigh, udiFell, udiSupp, udiAuto, udiExceed, null, parts.Length >= 28 ? int.Parse(parts[27], Inv) : 0, verts);
                // RoundtripKind keeps the kind written in the timestamp, so a trailing "Z" parses
                // as a UTC time.
                return snapshot.WithWhen(DateTime.Parse(parts[26], Inv, System.Globalization.DateTimeStyles.RoundtripKind));
            }
            catch { return null; }
        }
        // 将时间戳替换为已解析的真实时间（FromPersistLine 内用）。
        ComputeHistoryEntry WithWhen(DateTime when) => new(
            new ComputeHistoryEntry(EpwPath, EpwCity, ThresholdLux, OccupiedPct, HourLo, HourHi,
                ReflCeiling, ReflWall, ReflFloor, ReflOther, ReflUniform, UseUniformRefl, SdaPercent, MinPct, MaxPct,
                OccupiedHourCount, Metric, AseThresholdLux, AseMaxHours, AseFailPercent,
                UdiLowerLux, UdiUpperLux, UdiFellPercent, UdiSupplementPercent, UdiAutonomousPercent, UdiExceededPercent,
                Result, PointCount, VertexValues), when);

        /// <summary>
        /// Copies every member of copy unchanged except When, which takes the given value; WithWhen
        /// uses this to attach the timestamp.
        /// </summary>
        private ComputeHistoryEntry(ComputeHistoryEntry copy, DateTime when)
        {
            EpwPath = copy.EpwPath;
            EpwCity = copy.EpwCity;
            ThresholdLux = copy.ThresholdLux;
            OccupiedPct = copy.OccupiedPct;
            HourLo = copy.HourLo;
            HourHi = copy.HourHi;
            ReflCeiling = copy.ReflCeiling;
            ReflWall = copy.ReflWall;
            ReflFloor = copy.ReflFloor;
            ReflOther = copy.ReflOther;
            ReflUniform = copy.ReflUniform;
            UseUniformRefl = copy.UseUniformRefl;
            SdaPercent = copy.SdaPercent;
            MinPct = copy.MinPct;
            MaxPct = copy.MaxPct;
            OccupiedHourCount = copy.OccupiedHourCount;
            Metric = copy.Metric;
            AseThresholdLux = copy.AseThresholdLux;
            AseMaxHours = copy.AseMaxHours;
            AseFailPercent = copy.AseFailPercent;
            UdiLowerLux = copy.UdiLowerLux;
            UdiUpperLux = copy.UdiUpperLux;
            UdiFellPercent = copy.UdiFellPercent;
            UdiSupplementPercent = copy.UdiSupplementPercent;
            UdiAutonomousPercent = copy.UdiAutonomousPercent;
            UdiExceededPercent = copy.UdiExceededPercent;
            Result = copy.Result;
            PointCount = copy.PointCount;
            VertexValues = copy.VertexValues;
            When = when;
        }
    }
}
