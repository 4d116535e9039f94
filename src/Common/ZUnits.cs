// ZUnits.cs
#nullable disable
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace BrabeVik
{
    /// <summary>
    /// Unit choices of the annotation and analysis dialogs and the value texts they show.
    /// Entry 0 of every list is the model's own unit: a value shown in model units carries
    /// no unit name, as Rhino's dimensions show it; a converted value carries its unit.
    /// </summary>
    public static class ZUnits
    {
        /// <summary>
        /// Format finds a unit's name by its UnitSystem, so each system appears once here. The
        /// AreaUnitItems and VolumeUnitItems lists follow this order, so one dialog index picks the
        /// same unit in all three.
        /// </summary>
        public static readonly (string Label, DimensionStyle.LengthDisplay Display, UnitSystem System)[] LengthUnitItems =
        {
            ("Model Units", DimensionStyle.LengthDisplay.ModelUnits, UnitSystem.None),
            ("mm", DimensionStyle.LengthDisplay.Millmeters, UnitSystem.Millimeters),
            ("cm", DimensionStyle.LengthDisplay.Centimeters, UnitSystem.Centimeters),
            ("m", DimensionStyle.LengthDisplay.Meters, UnitSystem.Meters),
            ("in", DimensionStyle.LengthDisplay.InchesDecimal, UnitSystem.Inches),
            ("ft", DimensionStyle.LengthDisplay.FeetDecimal, UnitSystem.Feet),
        };

        /// <summary>
        /// The model-units entry keeps its bare label; every converted unit gets the power sign.
        /// </summary>
        public static readonly (string Label, UnitSystem System)[] AreaUnitItems =
            LengthUnitItems.Select(u => (u.System == UnitSystem.None ? u.Label : u.Label + "²", u.System)).ToArray();

        public static readonly (string Label, UnitSystem System)[] VolumeUnitItems =
            LengthUnitItems.Select(u => (u.System == UnitSystem.None ? u.Label : u.Label + "³", u.System)).ToArray();

        /// <summary>Length in the document's units, shown in model units.</summary>
        public static string FormatLength(double value, RhinoDoc doc) =>
            FormatLength(value, doc, DimensionStyle.LengthDisplay.ModelUnits, UnitSystem.None, 2);

        /// <summary>
        /// The ModelUnits display always shows the bare number, whatever unit is passed in.
        /// </summary>
        public static string FormatLength(double value, RhinoDoc doc, DimensionStyle.LengthDisplay display, UnitSystem unit, int decimals) =>
            Format(value, doc.ModelUnitSystem, display == DimensionStyle.LengthDisplay.ModelUnits ? UnitSystem.None : unit, 1, decimals);

        public static string FormatArea(double value, UnitSystem model, UnitSystem target, int decimals) =>
            Format(value, model, target, 2, decimals);

        public static string FormatVolume(double value, UnitSystem model, UnitSystem target, int decimals) =>
            Format(value, model, target, 3, decimals);

        // value is in model units to the given power (1 length, 2 area, 3 volume).
        static string Format(double value, UnitSystem model, UnitSystem target, int power, int decimals)
        {
            // The decimals value is clamped to 0..15, so 20 becomes "F15" and -1 becomes "F0".
            string f = "F" + Math.Clamp(decimals, 0, 15);
            if (target == UnitSystem.None) return value.ToString(f);
            // The length scale is raised to the power. For example, 2 m² shown in mm is 2 × 1000²
            // = 2000000.
            double v = value * Math.Pow(RhinoMath.UnitScale(model, target), power);
            // First throws when target is not in LengthUnitItems, so only listed systems may be
            // passed.
            string name = LengthUnitItems.First(u => u.System == target).Label;
            return v.ToString(f) + " " + name + (power == 2 ? "²" : power == 3 ? "³" : "");
        }
    }
}
