// Stand-in for RhinoCommon: Rhino.RhinoMath (constants, angle and unit conversions) and Rhino.UnitSystem.
namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255 }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double Epsilon = 2.2204460492503131e-16;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);
        public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);
        public static bool IsValidSingle(float x) => x != UnsetSingle && !float.IsInfinity(x) && !float.IsNaN(x);

        public static int Clamp(int value, int bound1, int bound2)
        {
            int min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
            return value > max ? max : value < min ? min : value;
        }

        public static double Clamp(double value, double bound1, double bound2)
        {
            double min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
            return value > max ? max : value < min ? min : value;
        }

        // Power of ten of a metric unit's length in metres; null for other units.
        static int? MetricExponent(UnitSystem u) => u switch
        {
            UnitSystem.Angstroms => -10, UnitSystem.Nanometers => -9, UnitSystem.Microns => -6,
            UnitSystem.Millimeters => -3, UnitSystem.Centimeters => -2, UnitSystem.Decimeters => -1,
            UnitSystem.Meters => 0, UnitSystem.Dekameters => 1, UnitSystem.Hectometers => 2,
            UnitSystem.Kilometers => 3, UnitSystem.Megameters => 6, UnitSystem.Gigameters => 9,
            _ => null,
        };

        // Length of a US customary unit in inches; 0 for other units.
        static double Inches(UnitSystem u) => u switch
        {
            UnitSystem.Microinches => 1.0e-6, UnitSystem.Mils => 1.0e-3, UnitSystem.Inches => 1.0,
            UnitSystem.Feet => 12.0, UnitSystem.Yards => 36.0, UnitSystem.Miles => 63360.0,
            UnitSystem.PrinterPoints => 1.0 / 72.0, UnitSystem.PrinterPicas => 1.0 / 6.0,
            _ => 0.0,
        };

        // Length of a unit in metres; 0 for None, Unset and custom units.
        static double Meters(UnitSystem u)
        {
            if (MetricExponent(u) is int e) return Math.Pow(10.0, e);
            return u switch
            {
                UnitSystem.Microinches => 2.54e-8, UnitSystem.Mils => 2.54e-5, UnitSystem.Inches => 0.0254,
                UnitSystem.Feet => 0.3048, UnitSystem.Yards => 0.9144, UnitSystem.Miles => 1609.344,
                UnitSystem.PrinterPoints => 0.0254 / 72.0, UnitSystem.PrinterPicas => 0.0254 / 6.0,
                UnitSystem.NauticalMiles => 1852.0,
                UnitSystem.AstronomicalUnits => 1.495978707e11,
                UnitSystem.LightYears => 9.4607304725808e15,
                UnitSystem.Parsecs => 3.08567758149137e16,
                _ => 0.0,
            };
        }

        /// <summary>Factor that converts a length in <paramref name="from"/> units to <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to) return 1.0;
            if (MetricExponent(from) is int ef && MetricExponent(to) is int et) return Math.Pow(10.0, ef - et);
            double inFrom = Inches(from), inTo = Inches(to);
            if (inFrom > 0.0 && inTo > 0.0) return inFrom / inTo;
            double mFrom = Meters(from), mTo = Meters(to);
            if (mFrom <= 0.0 || mTo <= 0.0) return 1.0; // None, Unset or custom: no scaling
            return mFrom / mTo;
        }
    }
}
