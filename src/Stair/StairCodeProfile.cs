/*
 * Holds stair limits for each code standard and builds them on request. ForCore picks a fixed set
 * of numbers for each standard, using Imperial for the North American standards and Metric for the
 * Chinese ones. For then adds the well gap and the inch length. Every length is multiplied by the
 * mm factor the caller passes, so the numbers come out in whatever unit that factor maps
 * millimetres to. A zero in a limit field means that limit is absent, and EffectiveMaxRisers
 * relies on this when it derives the riser cap for a flight.
 */
using System;

namespace BrabeVik
{
    public enum StairCodeStd
    {
        /// <summary>
        /// None comes first, so it is the enum's default value; For returns null for it and
        /// DisplayName shows it as "None".
        /// </summary>
        None, IBC, NFPA101, IBC_I2, NFPA45, A117,
        ChinaResidential, ChinaPublic, ChinaHospital, ChinaResearch, ChinaCleanroom, ChinaSanatorium
    }

    // 楼梯规范参数：踏步高/宽、梯段净宽、每跑最大升高/踏步数、2R+G 范围、梯井间隙。
    // Stair code profile: riser/going limits, clear width, flight rise/riser caps, 2R+G range, well gap.
    public class StairCodeProfile
    {
        public StairCodeStd Std;
        public string Name = "";
        public double RiserMin;
        public double RiserMax;
        public double GoingMin;
        public double WidthMin;
        public double MaxFlightRise;
        public int MaxRisersPerFlight;
        public int MinRisersPerFlight;
        public double TwoRGMin;
        public double TwoRGMax;
        public double LandingDepthMin;
        public double WellGap;
        /// <summary>
        /// Length of one inch in the profile's units, set only by For as 25.4 times the mm factor,
        /// so with mm = 1 it is 25.4.
        /// </summary>
        public double Inch;

        /// <summary>
        /// Both unit lists end with None, so a picker built from either list also offers no
        /// standard.
        /// </summary>
        public static readonly StairCodeStd[] NorthAmerica =
        {
            StairCodeStd.IBC, StairCodeStd.NFPA101, StairCodeStd.IBC_I2, StairCodeStd.NFPA45, StairCodeStd.A117, StairCodeStd.None
        };

        public static readonly StairCodeStd[] China =
        {
            StairCodeStd.ChinaResidential, StairCodeStd.ChinaPublic, StairCodeStd.ChinaHospital,
            StairCodeStd.ChinaResearch, StairCodeStd.ChinaCleanroom, StairCodeStd.ChinaSanatorium, StairCodeStd.None
        };

        public StairCodeProfile() { }

        /// <summary>
        /// Metric units select the Chinese standards and imperial units the North American ones.
        /// </summary>
        public static StairCodeStd[] ForUnit(bool metric) => metric ? China : NorthAmerica;

        public static string DisplayName(StairCodeStd std) => std switch
        {
            StairCodeStd.IBC => "IBC 2018",
            StairCodeStd.NFPA101 => "NFPA 101",
            StairCodeStd.IBC_I2 => "IBC I-2 Healthcare",
            StairCodeStd.NFPA45 => "NFPA 45 Lab",
            StairCodeStd.A117 => "ICC A117.1",
            StairCodeStd.ChinaResidential => "GB Residential",
            StairCodeStd.ChinaPublic => "GB Public",
            StairCodeStd.ChinaHospital => "GB General Hospital",
            StairCodeStd.ChinaResearch => "JGJ Research",
            StairCodeStd.ChinaCleanroom => "GB Cleanroom",
            StairCodeStd.ChinaSanatorium => "GB Sanatorium",
            _ => "None",
        };

        /// <summary>
        /// Gives two display note strings for each listed standard; None and any unlisted value
        /// give an empty array rather than null.
        /// </summary>
        public static string[] SpecialNotes(StairCodeStd std) => std switch
        {
            StairCodeStd.IBC => new[] { "commercial egress; handrails both sides", "landing ≥ stair width" },
            StairCodeStd.NFPA101 => new[] { "life-safety egress; ≥2 remote exits", "no winders on means of egress" },
            StairCodeStd.IBC_I2 => new[] { "healthcare: wider egress for bed/litter", "smoke compartments; areas of refuge" },
            StairCodeStd.NFPA45 => new[] { "lab: ≥2 exits from chemical areas", "no dead-end > limits" },
            StairCodeStd.A117 => new[] { "accessible: CLOSED risers (no open)", "handrails both sides; uniform R+G" },
            StairCodeStd.ChinaResidential => new[] { "residential: baluster clear gap ≤110", "slip-resistant treads; width = multiple of 2-person flow" },
            StairCodeStd.ChinaPublic => new[] { "public: width = 0.6m x flow multiple", "≥3 risers to require a rail; rail height ≥1050 at high drops" },
            StairCodeStd.ChinaHospital => new[] { "hospital: stretcher-stair clear width ≥1650", "gentle slope, low risers; handrails both sides" },
            StairCodeStd.ChinaResearch => new[] { "research: bidirectional egress from lab areas", "hazmat areas need ≥2 exits" },
            StairCodeStd.ChinaCleanroom => new[] { "cleanroom: airlock/zoned egress", "materials dust-free, easy to clean" },
            StairCodeStd.ChinaSanatorium => new[] { "sanatorium/elderly: slip-resistant gentle slope", "handrails both sides; no single-riser steps" },
            _ => Array.Empty<string>(),
        };

        // 梯井最小间隙：北美规范 100，其余 110（mm 为单位换算系数）
        public static double WellGapMin(StairCodeStd std, double mm)
        {
            // Only the five North American standards get 100; None and every Chinese standard get
            // 110, so with mm = 1 a ChinaHospital profile's WellGap is 110.
            bool northAmerica = std == StairCodeStd.IBC || std == StairCodeStd.NFPA101 || std == StairCodeStd.IBC_I2
                || std == StairCodeStd.NFPA45 || std == StairCodeStd.A117;
            return (northAmerica ? 100.0 : 110.0) * mm;
        }

        public static StairCodeProfile For(StairCodeStd std, double mm)
        {
            // ForCore returns null for None, so callers of For must handle a null profile; WellGap
            // and Inch are filled only on a real one.
            StairCodeProfile p = ForCore(std, mm);
            if (p != null)
            {
                p.WellGap = WellGapMin(std, mm);
                p.Inch = 25.4 * mm;
            }
            return p;
        }

        private static StairCodeProfile ForCore(StairCodeStd std, double mm)
        {
            switch (std)
            {
                case StairCodeStd.IBC:
                    // The imperial standards differ only in minimum clear width: IBC_I2 passes
                    // 1219 where the other four pass 1118.
                    return Imperial(std, "IBC 2018", 1118, mm);
                case StairCodeStd.NFPA101:
                    return Imperial(std, "NFPA 101", 1118, mm);
                case StairCodeStd.IBC_I2:
                    return Imperial(std, "IBC I-2 Healthcare", 1219, mm);
                case StairCodeStd.NFPA45:
                    return Imperial(std, "NFPA 45 Lab", 1118, mm);
                case StairCodeStd.A117:
                    return Imperial(std, "ICC A117.1", 1118, mm);
                case StairCodeStd.ChinaResidential:
                    return Metric(std, "GB Residential", 175, 260, 1100, 580, 620, mm);
                case StairCodeStd.ChinaPublic:
                    return Metric(std, "GB Public", 160, 280, 1200, 600, 640, mm);
                case StairCodeStd.ChinaHospital:
                    return Metric(std, "GB General Hospital", 150, 280, 1650, 600, 640, mm);
                case StairCodeStd.ChinaResearch:
                    return Metric(std, "JGJ Research", 160, 280, 1200, 600, 640, mm);
                case StairCodeStd.ChinaCleanroom:
                    // The cleanroom standard passes zero for both 2R+G bounds, which leaves that
                    // range unset.
                    return Metric(std, "GB Cleanroom", 160, 280, 1200, 0, 0, mm);
                case StairCodeStd.ChinaSanatorium:
                    return Metric(std, "GB Sanatorium", 140, 300, 1500, 600, 640, mm);
                default:
                    return null;
            }
        }

        // 北美规范：踏步高 102~178，踏步宽 ≥279，每跑升高 ≤3658
        private static StairCodeProfile Imperial(StairCodeStd std, string name, double width, double mm)
        {
            // The riser count caps and the 2R+G range stay zero, so flights are limited only
            // through MaxFlightRise in EffectiveMaxRisers.
            return new StairCodeProfile
            {
                Std = std, Name = name,
                RiserMin = 102.0 * mm, RiserMax = 178.0 * mm, GoingMin = 279.0 * mm,
                WidthMin = width * mm, MaxFlightRise = 3658.0 * mm,
                MaxRisersPerFlight = 0, MinRisersPerFlight = 0,
                TwoRGMin = 0.0, TwoRGMax = 0.0, LandingDepthMin = 0.0
            };
        }

        // 国标：每跑 3~18 级，无升高上限
        private static StairCodeProfile Metric(StairCodeStd std, string name, double riserMax, double goingMin, double width,
            double twoRGMin, double twoRGMax, double mm)
        {
            // RiserMin and MaxFlightRise stay zero, so there is no lower riser bound, and a flight
            // is capped only by the 18-riser count.
            return new StairCodeProfile
            {
                Std = std, Name = name,
                RiserMin = 0.0, RiserMax = riserMax * mm, GoingMin = goingMin * mm,
                WidthMin = width * mm, MaxFlightRise = 0.0,
                MaxRisersPerFlight = 18, MinRisersPerFlight = 3,
                TwoRGMin = twoRGMin * mm, TwoRGMax = twoRGMax * mm, LandingDepthMin = 0.0
            };
        }

        /// <summary>
        /// Returns the largest riser count per flight for riser height r. It takes the smaller of
        /// the count cap and the rise cap and skips either one when it is zero; with neither cap it
        /// returns int.MaxValue. For an imperial profile with mm = 1 and r = 170, 3658 / 170 = 21.5
        /// floors to 21. A metric profile returns 18.
        /// </summary>
        public int EffectiveMaxRisers(double r, double tol)
        {
            int max = int.MaxValue;
            if (MaxRisersPerFlight > 0) max = MaxRisersPerFlight;
            // The r > tol test avoids dividing by a zero or near-zero riser. Floor keeps the
            // flight's total rise at or under the cap. Math.Max makes the result at least 1 even
            // when a single riser exceeds MaxFlightRise: with r = 4000, the floor of 0.91 is 0,
            // raised to 1.
            if (MaxFlightRise > tol && r > tol)
                max = Math.Min(max, Math.Max(1, (int)Math.Floor(MaxFlightRise / r)));
            return max;
        }
    }
}
