using System;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Roof shape; the value is the index into the dialog's style names.</summary>
    public enum RoofStyle { Gable = 0, Hip = 1, Gambrel = 2, Mansard = 3 }

    /// <summary>Where a T or cross footprint's stem wing takes its ridge height from.</summary>
    public enum StemHeightSource { Pitch, MatchMain }

    /// <summary>What caps the mansard's upper break rectangle.</summary>
    public enum MansardCap { Hip, Flat }

    /// <summary>A roof's parameters: style, eave edge, pitches, overhangs, ridge height, end cap, force-pyramid, thickness,
    /// gambrel and mansard figures. Stored on the roof object as "zRoof:*" user strings by ZRoofData.</summary>
    public class ZRoofParams
    {
        /// <summary>Roof shape.</summary>
        public RoofStyle Style;
        /// <summary>Which baseline edge is the eave (for gable/hip).</summary>
        public int StartEdge;
        /// <summary>When true, the ridge uses FixedRidgeHeight rather than the pitch.</summary>
        public bool RidgeHeightOverride;
        public bool ForcePyramid;
        /// <summary>Roof thickness. 0 is off.</summary>
        public double Thickness;
        /// <summary>Where the stem height is taken from.</summary>
        public StemHeightSource StemHeightMode;
        // Gambrel
        /// <summary>Fraction of the way from the eave to the centre axis where the two slopes meet.</summary>
        public double GambrelBreakFraction = 0.6;
        /// <summary>Pitch of the gambrel lower slope from the eave to the break (in degrees).</summary>
        public double GambrelLowerPitch = 60;
        /// <summary>Pitch of the gambrel upper slope from the break to the centre axis.</summary>
        public double GambrelUpperPitch = 20;
        // Mansard
        /// <summary>How deep the mansard break steps in horizontally from the eave to the break.</summary>
        public double MansardBreakInset = 900;
        /// <summary>Pitch of the mansard's lower steep part from the eave to the break.</summary>
        public double MansardLowerPitch = 70;
        /// <summary>Pitch of the mansard upper slope from the break.</summary>
        public double MansardUpperPitch = 30;
        /// <summary>Which shape caps the mansard top.</summary>
        public MansardCap MansardUpperCap;
        /// <summary>Main roof pitch (in degrees).</summary>
        public double Pitch = 30;
        /// <summary>Eave overhang.</summary>
        public double Overhang = 450;
        /// <summary>Overhang of the gable ends.</summary>
        public double GableEndOverhang = 150;
        /// <summary>Fixed ridge height, used when RidgeHeightOverride is on, rather than the pitch.</summary>
        public double FixedRidgeHeight = 3000;
        /// <summary>Ends closed when true.</summary>
        public bool EndCap = true;

        /// <summary>A shallow copy.</summary>
        public ZRoofParams Clone() { return (ZRoofParams)MemberwiseClone(); }
    }


    /// <summary>A roof's record on its object: a tag, an id, every parameter and the baseline, kept as Rhino user strings.</summary>
    public static class ZRoofData
    {
        public const string LayerName = "zRoof";
        /// <summary>
        /// Keys are read back by exact name from objects already in documents, so renaming one
        /// strands values stored under the old name. K_Fit is only written by StampFitAnchor; Stamp
        /// never touches it.
        /// </summary>
        private const string K_Tag = "zRoof", K_Id = "zRoof:id", K_Style = "zRoof:style", K_Base = "zRoof:baseline", K_StartEdge = "zRoof:startEdge", K_Pitch = "zRoof:pitch", K_Overhang = "zRoof:overhang", K_GableEndOverhang = "zRoof:gableEndOverhang",
            K_RidgeOverride = "zRoof:ridgeOverride", K_FixedHeight = "zRoof:fixedHeight", K_EndCap = "zRoof:endCap", K_ForcePyramid = "zRoof:forcePyramid", K_Thickness = "zRoof:thickness", K_GambrelBreakFrac = "zRoof:gambrelBreakFrac",
            K_GambrelLowerPitch = "zRoof:gambrelLowerPitch", K_GambrelUpperPitch = "zRoof:gambrelUpperPitch", K_MansardBreakInset = "zRoof:mansardBreakInset", K_MansardLowerPitch = "zRoof:mansardLowerPitch", K_MansardUpperPitch = "zRoof:mansardUpperPitch",
            K_MansardUpperCap = "zRoof:mansardUpperCap", K_StemHeightMode = "zRoof:stemHeightMode", K_Fit = "zRoof:fitAnchor";
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static bool IsRoof(RhinoObject o) { return o != null && o.Attributes.GetUserString(K_Tag) == "1"; }
        /// <summary>
        /// This returns Guid.Empty for a null object or a missing or unparsable id.
        /// </summary>
        public static Guid ReadId(RhinoObject o) { return o != null && Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? g : Guid.Empty; }

        /// <summary>Write the roof tag, id, every parameter and the baseline onto the attributes.</summary>
        public static void Stamp(ObjectAttributes attr, Guid id, ZRoofParams p, Polyline baseline)
        {
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            // Enums are stored as their integer values, so reordering RoofStyle, MansardCap or
            // StemHeightSource changes what stored roofs read back as.
            attr.SetUserString(K_Style, ((int)p.Style).ToString(CI));
            attr.SetUserString(K_StartEdge, p.StartEdge.ToString(CI));
            attr.SetUserString(K_Pitch, D(p.Pitch));
            attr.SetUserString(K_Overhang, D(p.Overhang));
            attr.SetUserString(K_GableEndOverhang, D(p.GableEndOverhang));
            // ReadParams treats only "1" as true for the override, pyramid and style flags, but
            // only "0" as false for EndCap, so a missing EndCap key reads as true, matching the
            // field default.
            attr.SetUserString(K_RidgeOverride, p.RidgeHeightOverride ? "1" : "0");
            attr.SetUserString(K_FixedHeight, D(p.FixedRidgeHeight));
            attr.SetUserString(K_EndCap, p.EndCap ? "1" : "0");
            attr.SetUserString(K_ForcePyramid, p.ForcePyramid ? "1" : "0");
            attr.SetUserString(K_Thickness, D(p.Thickness));
            attr.SetUserString(K_GambrelBreakFrac, D(p.GambrelBreakFraction));
            attr.SetUserString(K_GambrelLowerPitch, D(p.GambrelLowerPitch));
            attr.SetUserString(K_GambrelUpperPitch, D(p.GambrelUpperPitch));
            attr.SetUserString(K_MansardBreakInset, D(p.MansardBreakInset));
            attr.SetUserString(K_MansardLowerPitch, D(p.MansardLowerPitch));
            attr.SetUserString(K_MansardUpperPitch, D(p.MansardUpperPitch));
            attr.SetUserString(K_MansardUpperCap, ((int)p.MansardUpperCap).ToString(CI));
            attr.SetUserString(K_StemHeightMode, ((int)p.StemHeightMode).ToString(CI));
            // The baseline is stored as "x,y,z;x,y,z;..." in invariant culture;
            // DeserializeBaseline expects exactly this layout.
            attr.SetUserString(K_Base, SerializeBaseline(baseline));
        }

        /// <summary>Read the stored parameters back; missing or unparsable values fall back to the defaults.</summary>
        public static ZRoofParams ReadParams(RhinoObject o)
        {
            // There is no null check here, so a null object throws, unlike IsRoof and ReadId.
            var s = o.Attributes;
            return new ZRoofParams
            {
                Style = (RoofStyle)Clamp(I(s.GetUserString(K_Style), 0), 0, 3),
                StartEdge = I(s.GetUserString(K_StartEdge), 0),
                Pitch = P(s.GetUserString(K_Pitch), 30),
                Overhang = P(s.GetUserString(K_Overhang), 450),
                GableEndOverhang = P(s.GetUserString(K_GableEndOverhang), 150),
                RidgeHeightOverride = s.GetUserString(K_RidgeOverride) == "1",
                FixedRidgeHeight = P(s.GetUserString(K_FixedHeight), 3000),
                EndCap = s.GetUserString(K_EndCap) != "0",
                ForcePyramid = s.GetUserString(K_ForcePyramid) == "1",
                Thickness = P(s.GetUserString(K_Thickness), 0),
                GambrelBreakFraction = P(s.GetUserString(K_GambrelBreakFrac), 0.6),
                GambrelLowerPitch = P(s.GetUserString(K_GambrelLowerPitch), 60),
                GambrelUpperPitch = P(s.GetUserString(K_GambrelUpperPitch), 20),
                MansardBreakInset = P(s.GetUserString(K_MansardBreakInset), 900),
                MansardLowerPitch = P(s.GetUserString(K_MansardLowerPitch), 70),
                MansardUpperPitch = P(s.GetUserString(K_MansardUpperPitch), 30),
                MansardUpperCap = (MansardCap)Clamp(I(s.GetUserString(K_MansardUpperCap), 0), 0, 1),
                StemHeightMode = (StemHeightSource)Clamp(I(s.GetUserString(K_StemHeightMode), 0), 0, 1),
            };
        }

        /// <summary>Read the stored baseline polyline.</summary>
        public static Polyline ReadBaseline(RhinoObject o) { return DeserializeBaseline(o.Attributes.GetUserString(K_Base)); }

        /// <summary>Store the anchor corners the roof was fitted to.</summary>
        public static void StampFitAnchor(ObjectAttributes attr, System.Collections.Generic.IEnumerable<Point3d> corners)
        {
            // The anchor uses the baseline's point format so that DeserializeBaseline can read it
            // back.
            attr.SetUserString(K_Fit, string.Join(";", corners.Select(pt => $"{D(pt.X)},{D(pt.Y)},{D(pt.Z)}")));
        }
        public static void StampFitAnchor(ObjectAttributes attr, Point3d c0, Point3d c1, Point3d c2, Point3d c3) { StampFitAnchor(attr, new[] { c0, c1, c2, c3 }); }
        /// <summary>
        /// Any non-empty anchor string counts, even one in which no point parses.
        /// </summary>
        public static bool IsFitAnchor(RhinoObject o) { return o != null && !string.IsNullOrEmpty(o.Attributes.GetUserString(K_Fit)); }
        /// <summary>
        /// This yields an empty array when no anchor is stored.
        /// </summary>
        public static Point3d[] ReadFitAnchor(RhinoObject o) { return DeserializeBaseline(o.Attributes.GetUserString(K_Fit)).ToArray(); }
        private static string SerializeBaseline(Polyline pl) { return string.Join(";", pl.Select(pt => $"{D(pt.X)},{D(pt.Y)},{D(pt.Z)}")); }
        private static Polyline DeserializeBaseline(string s)
        {
            var pl = new Polyline();
            // Missing or blank input gives an empty polyline, never null.
            if (string.IsNullOrWhiteSpace(s)) { return pl; }
            // Empty entries are dropped, so a trailing or doubled ";" adds no point.
            foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var c = part.Split(',');
                // A part with other than three fields is skipped, but an unparsable coordinate
                // becomes 0, so "1,abc,2" gives (1,0,2).
                if (c.Length == 3) { pl.Add(new Point3d(P(c[0], 0), P(c[1], 0), P(c[2], 0))); }
            }
            return pl;
        }

        // Locale-independent string conversions, since a comma-decimal culture would break the "x,y,z" split. Round-trip formatted.
        private static string D(double v) { return v.ToString("R", CI); }
        /// <summary>
        /// NumberStyles.Float accepts the exponent form that "R" can emit, such as "1E-05".
        /// </summary>
        private static double P(string s, double def) { return double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : def; }
        private static int I(string s, int def) { return int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : def; }
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }

}
