/*
 * Persists louver settings as UserStrings on Rhino object attributes so each generated brep
 * carries its own parameters. Stamp writes a fixed tag, a shared group id, the source object's id
 * and every numeric setting. The Read methods parse them back with the invariant culture and fall
 * back to fixed defaults when a key is missing or unparseable, so objects lacking a key still
 * load.
 */
using System;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Louver results live on the document as ordinary objects tagged with UserStrings — multiple
    /// breps per source (frame ring + blades), grouped by a shared <c>zLouver:id</c>.
    /// </summary>
    public static class ZLouverData
    {
        /// <summary>
        /// These key strings are the stored format; changing one leaves the data on existing
        /// objects unreadable.
        /// </summary>
        const string K_Tag = "zLouver";
        const string K_Id = "zLouver:id";
        const string K_Source = "zLouver:source";
        const string K_FrameWidth = "zLouver:frameWidth";
        const string K_FrameDepth = "zLouver:frameDepth";
        const string K_FrameOffset = "zLouver:frameOffset";
        const string K_Spacing = "zLouver:spacing";
        const string K_Angle = "zLouver:angle";
        const string K_Thickness = "zLouver:thickness";
        const string K_BladeDepth = "zLouver:bladeDepth";
        const string K_Extension = "zLouver:extension";
        const string K_Unit = "zLouver:unit";
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only the exact ordinal string "1" counts, and a null object is not a louver.
        /// </summary>
        public static bool IsLouver(RhinoObject o) =>
            o != null && string.Equals(o.Attributes.GetUserString(K_Tag), "1", StringComparison.Ordinal);
        /// <summary>
        /// Yields Guid.Empty for a null object or for a missing or malformed id.
        /// </summary>
        public static Guid ReadId(RhinoObject o) =>
            o != null && Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? g : Guid.Empty;
        public static Guid ReadSource(RhinoObject o) =>
            Guid.TryParse(o.Attributes.GetUserString(K_Source), out var g) ? g : Guid.Empty;
        /// <summary>
        /// Writes into the given attribute set only; nothing here touches the document.
        /// </summary>
        public static void Stamp(ObjectAttributes attr, Guid id, Guid sourceId,
            ZLouverEngine.Params p, double extension, int unitIndex)
        {
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            attr.SetUserString(K_Source, sourceId.ToString());
            attr.SetUserString(K_FrameWidth, D(p.FrameWidth));
            attr.SetUserString(K_FrameDepth, D(p.FrameDepth));
            attr.SetUserString(K_FrameOffset, D(p.FrameOffset));
            attr.SetUserString(K_Spacing, D(p.Spacing));
            attr.SetUserString(K_Angle, D(p.AngleDeg));
            attr.SetUserString(K_Thickness, D(p.Thickness));
            attr.SetUserString(K_BladeDepth, D(p.BladeDepth));
            attr.SetUserString(K_Extension, D(extension));
            attr.SetUserString(K_Unit, unitIndex.ToString(CI));
        }

        /// <summary>
        /// Each field falls back to its own default when absent, so a partly stamped object still
        /// yields a complete parameter set.
        /// </summary>
        public static ZLouverEngine.Params ReadParams(RhinoObject o)
        {
            var a = o.Attributes;
            return new ZLouverEngine.Params
            {
                FrameWidth  = P(a.GetUserString(K_FrameWidth), 1.5),
                FrameDepth  = P(a.GetUserString(K_FrameDepth), 6.0),
                FrameOffset = P(a.GetUserString(K_FrameOffset), 0.0),
                Spacing     = P(a.GetUserString(K_Spacing), 3.0),
                AngleDeg    = P(a.GetUserString(K_Angle), 45.0),
                Thickness   = P(a.GetUserString(K_Thickness), 0.5),
                BladeDepth  = P(a.GetUserString(K_BladeDepth), 5.0),
            };
        }
        public static double ReadExtension(RhinoObject o)
        {
            var ext = o.Attributes.GetUserString(K_Extension);
            // A value that is present but unparseable reads as 0.0 rather than taking the derived
            // fallback below.
            if (ext != null) return P(ext, 0.0);
            // objects without the field: derive from the stored angle so editing keeps the look
            double fd = P(o.Attributes.GetUserString(K_FrameDepth), 6.0);
            double a = P(o.Attributes.GetUserString(K_Angle), 45.0);
            double bd = P(o.Attributes.GetUserString(K_BladeDepth), 5.0);
            // With all defaults, cos 45° ≈ 0.7071, so slope ≈ 6 / 0.7071 ≈ 8.485 and extension ≈ 5
            // − 8.485 ≈ −3.485. When the cosine is below 1e-3, near 90°, the frame depth is used
            // instead, which avoids dividing by almost zero.
            double c = System.Math.Abs(System.Math.Cos(a * System.Math.PI / 180.0));
            double slopeLength = c < 1e-3 ? fd : fd / c;
            return bd - slopeLength;
        }
        /// <summary>Unit index (0 or 1); objects without the field read as 1.</summary>
        public static int ReadUnit(RhinoObject o) => Clamp(I(o.Attributes.GetUserString(K_Unit), 1), 0, 1);

        /// <summary>
        /// Round-trip format keeps full precision, and the invariant culture writes a period as the
        /// decimal separator under any locale.
        /// </summary>
        static string D(double v) => v.ToString("R", CI);
        static double P(string s, double def) => double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : def;
        static int I(string s, int def) => int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : def;
        static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
