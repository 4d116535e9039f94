/*
 * Returns the last-used door width or height from the plugin settings, stored per unit system. It
 * falls back to a built-in default and scales the value into the document's model units.
 */
using Rhino;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>Domyślne wymiary drzwi na podstawie ostatnich użyć.</summary>
    public static class ZDoorDialogDefaults
    {
        /// <summary>
        /// Index 0 holds millimetre values and index 1 holds inch values. The unit index is used
        /// directly as the array index, so it must be 0 or 1.
        /// </summary>
        static readonly double[] WidthDefault = { 800, 32 };  // mm / cale
        static readonly double[] HeightDefault = { 2000, 80 };

        const string KeyPrefix = "zDoor";

        public static double LastWidthModel(RhinoDoc doc) => LastLengthModel(doc, "width", WidthDefault);
        public static double LastHeightModel(RhinoDoc doc) => LastLengthModel(doc, "height", HeightDefault);

        /// <summary>Ostatnio użyty wymiar w jednostkach wybranego systemu, przeliczony na jednostki modelu.</summary>
        static double LastLengthModel(RhinoDoc doc, string field, double[] defaults)
        {
            int unit = ZDialog.DefaultUnitIndex(doc);
            // The key combines the unit index and the field name, such as "zDoor_u1_width".
            double val = BrabeVikPlugIn.Instance.Settings.GetDouble($"{KeyPrefix}_u{unit}_{field}", defaults[unit]);
            var sys = unit == 1 ? UnitSystem.Inches : UnitSystem.Millimeters;
            // Scaled only when the systems differ, for example a stored 800 mm in a metre model
            // gives 800 × 0.001 = 0.8.
            return sys == doc.ModelUnitSystem
                ? val
                : val * RhinoMath.UnitScale(sys, doc.ModelUnitSystem);
        }
    }
}
