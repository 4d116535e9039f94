/*
 * Stores the full rule set of a railing as string user-text on Rhino object attributes and reads
 * it back, along with the railing's path curves. ZProfile describes one member's cross-section: it
 * builds the section curve on a plane and round-trips through a "kind;A;B" string. ZRailingParams
 * holds every rule value, and its Clone deep-copies the profiles. ZRailingData.Stamp writes each
 * field under its own key. ReadParams rebuilds the object, falling back to the defaults of a fresh
 * ZRailingParams whenever a key is missing or does not parse. All numbers use invariant-culture
 * round-trip text, so the separator characters never clash with a number.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Profile shape: Round/Circle = 0, Rect/Rectangle = 1 (both names are used).</summary>
    public enum ProfileKind { Circle = 0, Round = Circle, Rectangle = 1, Rect = Rectangle }

    /// <summary>Infill system; the value is the dialog's System index.</summary>
    public enum RailingInfill { Guardrail, Balusters, Horizontal, Glass, Metal }

    /// <summary>
    /// Stored as its integer under the post-mode key and clamped to 0..1 on read, so any larger
    /// stored value becomes Fixed and any negative one becomes Even.
    /// </summary>
    public enum RailSpacing { Even, Fixed }

    /// <summary>
    /// Stored as an integer and clamped to 0..1 on read.
    /// </summary>
    public enum CornerPostMode { Single, Split }

    /// <summary>
    /// Stored as an integer under the horizontal-mode key and clamped to 0..1 on read.
    /// </summary>
    public enum RailCountMode { Spacing, Count }

    /// <summary>
    /// Stored as an integer and clamped to 0..2 on read; an absent or unparseable value reads back
    /// as Down.
    /// </summary>
    public enum HandReturn { Down, Wall, Loop }

    /// <summary>Handrail connector: Bar / Standoff / Bracket (settings fall back to 1 = Standoff).</summary>
    public enum HandConnType { Bar, Standoff, Bracket }

    /// <summary>
    /// Railing element profile. Circle = solid circle with A as diameter;
    /// other kinds = rectangle A×B.
    /// </summary>
    public class ZProfile
    {
        /// <summary>
        /// Section treats every kind other than Circle as a rectangle, including the value 2 that
        /// Deserialize's clamp still allows.
        /// </summary>
        public ProfileKind Kind = ProfileKind.Rectangle;
        /// <summary>
        /// Diameter for a circle; for a rectangle, the full width along the section plane's X axis.
        /// </summary>
        public double A = 38.0;
        /// <summary>
        /// Full depth along the plane's Y axis; a circle ignores it.
        /// </summary>
        public double B = 38.0;

        public ZProfile() { }
        public ZProfile(ProfileKind kind, double a, double b) { Kind = kind; A = a; B = b; }

        /// <summary>
        /// A shallow copy is a complete copy here because every field is a value type.
        /// </summary>
        public ZProfile Clone() => (ZProfile)MemberwiseClone();

        public Curve Section(Plane plane) => Section(plane, false);

        /// <summary>
        /// Builds a closed section centred on the plane origin, so the caller's plane decides where
        /// and how the member is oriented.
        /// </summary>
        public Curve Section(Plane plane, bool segmented)
        {
            if (Kind == ProfileKind.Circle)
            {
                // Floored at 1e-6 so that a zero or negative A still yields a valid, tiny circle;
                // A = 6 gives r = 3.
                double r = Math.Max(A * 0.5, 1e-6);
                return new Circle(plane, r).ToNurbsCurve();
            }
            // Half-sizes, floored the same way; A = 51 and B = 25 put the corners at ±25.5 along X
            // and ±12.5 along Y.
            double a = Math.Max(A * 0.5, 1e-6), b = Math.Max(B * 0.5, 1e-6);
            // Five points, with the last repeating the first to close the loop, counter-clockwise
            // about the plane normal.
            var pts = new[]
            {
                plane.PointAt(-a, -b), plane.PointAt(a, -b), plane.PointAt(a, b),
                plane.PointAt(-a, b), plane.PointAt(-a, -b)
            };
            // The segmented form returns each edge as its own line segment in a PolyCurve instead
            // of one polyline curve.
            if (segmented)
            {
                var poly = new PolyCurve();
                // Stopping at Length - 1 pairs points (0,1) through (3,4), giving four edges.
                for (int i = 0; i < pts.Length - 1; i++)
                    poly.Append(new LineCurve(pts[i], pts[i + 1]));
                return poly;
            }
            return new Polyline(pts).ToPolylineCurve();
        }

        /// <summary>
        /// Writes "kind;A;B"; a 51 × 25 rectangle becomes "1;51;25".
        /// </summary>
        public string Serialize() => $"{(int)Kind};{ZRailingData.D(A)};{ZRailingData.D(B)}";

        /// <summary>
        /// Any structural problem returns a copy of the fallback, never the fallback instance
        /// itself, so the caller can change the result freely.
        /// </summary>
        public static ZProfile Deserialize(string s, ZProfile fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback.Clone();
            var parts = s.Split(';');
            // Exactly three fields are required; "1;51" or "1;51;25;9" both yield the fallback.
            if (parts.Length != 3) return fallback.Clone();
            // Each field falls back on its own: "x;40;20" keeps the fallback kind with A = 40 and
            // B = 20, and "7;40;20" clamps the kind to 2.
            return new ZProfile(
                (ProfileKind)ZRailingData.Clamp(ZRailingData.I(parts[0], (int)fallback.Kind), 0, 2),
                ZRailingData.P(parts[1], fallback.A),
                ZRailingData.P(parts[2], fallback.B));
        }
    }

    /// <summary>Every tunable rule driving a zRailing node.</summary>
    public class ZRailingParams
    {
        public double Offset = 0.0;
        public bool Flip = false;
        public bool Facet = false;
        public double Height = 1067.0;

        /// <summary>
        /// Defaults to Guardrail, the zero value; it is read back clamped to 0..4.
        /// </summary>
        public RailingInfill Infill;
        public bool InfillOn = true;

        public double GuardPipeDia = 48.0;
        public bool GuardRamp = false;
        public double GuardLowerHeight = 686.0;
        public bool GuardBase = true;
        /// <summary>
        /// Each instance creates its own profile objects, so two parameter sets never share a
        /// profile unless one is assigned to the other.
        /// </summary>
        public ZProfile PostProfile = new(ProfileKind.Rectangle, 51.0, 51.0);
        public bool PostDouble = false;
        public RailSpacing PostMode;
        public double MaxPostSpacing = 1524.0;
        public CornerPostMode CornerMode;
        public bool PostBase = false;

        public double BalusterGap = 102.0;
        public ZProfile BalusterProfile = new(ProfileKind.Rectangle, 13.0, 13.0);

        public RailCountMode HorizMode;
        public double HorizGap = 76.0;
        /// <summary>
        /// Read back without any clamping, so a stored zero or negative count comes back unchanged.
        /// </summary>
        public int HorizCount = 4;
        public double HorizTopMargin = 0.0;
        public double HorizBottomMargin = 0.0;
        public ZProfile HorizProfile = new(ProfileKind.Circle, 6.0, 6.0);

        public bool GlassPosts = true;
        public double GlassThickness = 12.0;
        public double GlassGap = 12.0;
        public double GlassClearance = 102.0;
        public bool GlassFixings = false;

        public bool MetalPosts = true;
        public double MetalGap = 12.0;
        public double MetalClearance = 102.0;
        public bool MetalFixings = false;
        public double MetalInsetTop = 0.0;
        public double MetalInsetBottom = 0.0;
        public double MetalInsetLeft = 0.0;
        public double MetalInsetRight = 0.0;

        public bool TopOn = true;
        public ZProfile TopProfile = new(ProfileKind.Rectangle, 51.0, 25.0);
        public bool IntermediateOn = true;
        public ZProfile IntermediateProfile = new(ProfileKind.Rectangle, 51.0, 25.0);
        public bool PostTopFitting = false;
        public double PostTopDrop = 64.0;

        public bool BottomOn = true;
        public ZProfile BottomProfile = new(ProfileKind.Rectangle, 51.0, 25.0);
        public double BottomClearance = 76.0;

        public bool HandOn = false;
        public ZProfile HandProfile = new(ProfileKind.Rectangle, 51.0, 13.0);
        public double HandHeight = 914.0;
        public double HandLateral = 51.0;
        public bool HandExtend = false;
        public double HandExtLength = 305.0;
        public HandReturn HandReturnType;
        public double HandCornerRadius = 51.0;
        /// <summary>
        /// The same Standoff default is used as ReadParams' fallback index 1 for a missing or
        /// unparseable value.
        /// </summary>
        public HandConnType HandConn = HandConnType.Standoff;

        /// <summary>
        /// MemberwiseClone copies the value fields, then each of the seven ZProfile references is
        /// replaced with its own copy, so editing the clone's profiles leaves the original
        /// untouched.
        /// </summary>
        public ZRailingParams Clone()
        {
            var c = (ZRailingParams)MemberwiseClone();
            c.PostProfile = PostProfile.Clone();
            c.BalusterProfile = BalusterProfile.Clone();
            c.HorizProfile = HorizProfile.Clone();
            c.TopProfile = TopProfile.Clone();
            c.IntermediateProfile = IntermediateProfile.Clone();
            c.BottomProfile = BottomProfile.Clone();
            c.HandProfile = HandProfile.Clone();
            return c;
        }
    }

    /// <summary>
    /// Reads/writes every zRailing rule value as a Rhino user-text attribute
    /// and stores the path curve list in the attributes as well.
    /// </summary>
    public static class ZRailingData
    {
        public const string LayerName = "zRailing";

        /// <summary>
        /// Objects carrying this key with the value "1" count as railings; Stamp sets it and
        /// IsRailing checks it.
        /// </summary>
        private const string K_Tag = "zRailing";
        private const string K_Id = "zRailing:id";
        private const string K_Anchor = "zRailing:anchor";
        /// <summary>
        /// Each key below stores one ZRailingParams field, written by Stamp and read by ReadParams.
        /// Renaming a key makes objects stamped before the change fall back to the default for that
        /// field.
        /// </summary>
        private const string K_Height = "zRailing:h";
        private const string K_Offset = "zRailing:offset";
        private const string K_Flip = "zRailing:flip";
        private const string K_Facet = "zRailing:facet";
        private const string K_Infill = "zRailing:infill";
        private const string K_InfillOn = "zRailing:infillOn";
        private const string K_GuardDia = "zRailing:guardDia";
        private const string K_GuardRamp = "zRailing:guardRamp";
        private const string K_GuardLowerH = "zRailing:guardLowerH";
        private const string K_GuardBase = "zRailing:guardBase";
        private const string K_Post = "zRailing:post";
        private const string K_PostDouble = "zRailing:postDouble";
        private const string K_PostMode = "zRailing:postMode";
        private const string K_MaxSp = "zRailing:maxSp";
        private const string K_CornerMode = "zRailing:cornerMode";
        private const string K_PostBase = "zRailing:postBase";
        private const string K_BalGap = "zRailing:balGap";
        private const string K_BalProf = "zRailing:balProf";
        private const string K_HMode = "zRailing:horizMode";
        private const string K_HGap = "zRailing:horizGap";
        private const string K_HCount = "zRailing:horizCount";
        private const string K_HTopM = "zRailing:horizTopM";
        private const string K_HBotM = "zRailing:horizBotM";
        private const string K_HProf = "zRailing:horizProf";
        private const string K_GPosts = "zRailing:glassPosts";
        private const string K_GThk = "zRailing:glassThk";
        private const string K_GGap = "zRailing:glassGap";
        private const string K_GClr = "zRailing:glassClr";
        private const string K_GFix = "zRailing:glassFix";
        private const string K_MPosts = "zRailing:metalPosts";
        private const string K_MGap = "zRailing:metalGap";
        private const string K_MClr = "zRailing:metalClr";
        private const string K_MFix = "zRailing:metalFix";
        private const string K_MInsetT = "zRailing:metalInsetT";
        private const string K_MInsetB = "zRailing:metalInsetB";
        private const string K_MInsetL = "zRailing:metalInsetL";
        private const string K_MInsetR = "zRailing:metalInsetR";
        private const string K_TopOn = "zRailing:topOn";
        private const string K_TopProf = "zRailing:topProf";
        private const string K_PostTop = "zRailing:postTop";
        private const string K_PostTopDrop = "zRailing:postTopDrop";
        private const string K_IntermedOn = "zRailing:intermedOn";
        private const string K_IntermedProf = "zRailing:intermedProf";
        private const string K_BotOn = "zRailing:botOn";
        private const string K_BotProf = "zRailing:botProf";
        private const string K_BotClr = "zRailing:botClr";
        private const string K_HandOn = "zRailing:handOn";
        private const string K_HandProf = "zRailing:handProf";
        private const string K_HandH = "zRailing:handH";
        private const string K_HandLat = "zRailing:handLat";
        private const string K_HandExt = "zRailing:handExt";
        private const string K_HandExtLen = "zRailing:handExtLen";
        private const string K_HandRet = "zRailing:handReturn";
        private const string K_HandCornerR = "zRailing:handCornerR";
        private const string K_HandConn = "zRailing:handConn";
        /// <summary>
        /// Holds the whole path curve list as one string, in the format built by
        /// SerializeCurveList.
        /// </summary>
        private const string K_Curves = "zRailing:curves";

        /// <summary>
        /// False for a null object and for any tag value other than exactly "1".
        /// </summary>
        public static bool IsRailing(RhinoObject o) =>
            o != null && o.Attributes.GetUserString(K_Tag) == "1";

        /// <summary>
        /// The anchor flag is separate from the railing tag: only MarkAnchor sets it, and Stamp
        /// never does.
        /// </summary>
        public static bool IsAnchor(RhinoObject o) =>
            o != null && o.Attributes.GetUserString(K_Anchor) == "1";

        /// <summary>
        /// Writes only the anchor flag; it sets neither the railing tag nor an id.
        /// </summary>
        public static void MarkAnchor(ObjectAttributes attr) => attr.SetUserString(K_Anchor, "1");

        /// <summary>
        /// Returns Guid.Empty for a null object or a missing or unparseable id, so callers test
        /// against Guid.Empty.
        /// </summary>
        public static Guid ReadId(RhinoObject o)
        {
            if (o == null) return Guid.Empty;
            return Guid.TryParse(o.Attributes.GetUserString(K_Id), out var id) ? id : Guid.Empty;
        }

        /// <summary>
        /// Overwrites every key on the given attributes. Booleans are written as "1" or "0", enums
        /// as their integers, doubles through D and profiles through ZProfile.Serialize, which is
        /// the exact text ReadParams expects.
        /// </summary>
        public static void Stamp(ObjectAttributes attr, Guid id, ZRailingParams p, IEnumerable<Curve> curves)
        {
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            attr.SetUserString(K_Height, D(p.Height));
            attr.SetUserString(K_Offset, D(p.Offset));
            attr.SetUserString(K_Flip, p.Flip ? "1" : "0");
            attr.SetUserString(K_Facet, p.Facet ? "1" : "0");
            attr.SetUserString(K_Infill, ((int)p.Infill).ToString(CI));
            attr.SetUserString(K_InfillOn, p.InfillOn ? "1" : "0");
            attr.SetUserString(K_GuardDia, D(p.GuardPipeDia));
            attr.SetUserString(K_GuardRamp, p.GuardRamp ? "1" : "0");
            attr.SetUserString(K_GuardLowerH, D(p.GuardLowerHeight));
            attr.SetUserString(K_GuardBase, p.GuardBase ? "1" : "0");
            attr.SetUserString(K_Post, p.PostProfile.Serialize());
            attr.SetUserString(K_PostDouble, p.PostDouble ? "1" : "0");
            attr.SetUserString(K_PostMode, ((int)p.PostMode).ToString(CI));
            attr.SetUserString(K_MaxSp, D(p.MaxPostSpacing));
            attr.SetUserString(K_CornerMode, ((int)p.CornerMode).ToString(CI));
            attr.SetUserString(K_PostBase, p.PostBase ? "1" : "0");
            attr.SetUserString(K_BalGap, D(p.BalusterGap));
            attr.SetUserString(K_BalProf, p.BalusterProfile.Serialize());
            attr.SetUserString(K_HMode, ((int)p.HorizMode).ToString(CI));
            attr.SetUserString(K_HGap, D(p.HorizGap));
            attr.SetUserString(K_HCount, p.HorizCount.ToString(CI));
            attr.SetUserString(K_HTopM, D(p.HorizTopMargin));
            attr.SetUserString(K_HBotM, D(p.HorizBottomMargin));
            attr.SetUserString(K_HProf, p.HorizProfile.Serialize());
            attr.SetUserString(K_GPosts, p.GlassPosts ? "1" : "0");
            attr.SetUserString(K_GThk, D(p.GlassThickness));
            attr.SetUserString(K_GGap, D(p.GlassGap));
            attr.SetUserString(K_GClr, D(p.GlassClearance));
            attr.SetUserString(K_GFix, p.GlassFixings ? "1" : "0");
            attr.SetUserString(K_MPosts, p.MetalPosts ? "1" : "0");
            attr.SetUserString(K_MGap, D(p.MetalGap));
            attr.SetUserString(K_MClr, D(p.MetalClearance));
            attr.SetUserString(K_MFix, p.MetalFixings ? "1" : "0");
            attr.SetUserString(K_MInsetT, D(p.MetalInsetTop));
            attr.SetUserString(K_MInsetB, D(p.MetalInsetBottom));
            attr.SetUserString(K_MInsetL, D(p.MetalInsetLeft));
            attr.SetUserString(K_MInsetR, D(p.MetalInsetRight));
            attr.SetUserString(K_TopOn, p.TopOn ? "1" : "0");
            attr.SetUserString(K_TopProf, p.TopProfile.Serialize());
            attr.SetUserString(K_IntermedOn, p.IntermediateOn ? "1" : "0");
            attr.SetUserString(K_IntermedProf, p.IntermediateProfile.Serialize());
            attr.SetUserString(K_PostTop, p.PostTopFitting ? "1" : "0");
            attr.SetUserString(K_PostTopDrop, D(p.PostTopDrop));
            attr.SetUserString(K_BotOn, p.BottomOn ? "1" : "0");
            attr.SetUserString(K_BotProf, p.BottomProfile.Serialize());
            attr.SetUserString(K_BotClr, D(p.BottomClearance));
            attr.SetUserString(K_HandOn, p.HandOn ? "1" : "0");
            attr.SetUserString(K_HandProf, p.HandProfile.Serialize());
            attr.SetUserString(K_HandH, D(p.HandHeight));
            attr.SetUserString(K_HandLat, D(p.HandLateral));
            attr.SetUserString(K_HandExt, p.HandExtend ? "1" : "0");
            attr.SetUserString(K_HandExtLen, D(p.HandExtLength));
            attr.SetUserString(K_HandRet, ((int)p.HandReturnType).ToString(CI));
            attr.SetUserString(K_HandCornerR, D(p.HandCornerRadius));
            attr.SetUserString(K_HandConn, ((int)p.HandConn).ToString(CI));
            // Null curves are skipped, so the stored list can be shorter than the sequence passed
            // in.
            attr.SetUserString(K_Curves, SerializeCurveList(curves));
        }

        /// <summary>
        /// Needs a non-null object because Attributes is read directly.
        /// </summary>
        public static ZRailingParams ReadParams(RhinoObject o)
        {
            var a = o.Attributes;
            // A fresh default instance supplies every fallback, so the defaults live only in the
            // field initializers.
            var d = new ZRailingParams();
            // Booleans tested with == "1" read as false when the key is absent, and those tested
            // with != "0" read as true, matching each field's initializer; for example, a missing
            // InfillOn gives true. Enums parse with a fallback index and are then clamped, so
            // HandConn falls back to 1, Standoff.
            return new ZRailingParams
            {
                Height = P(a.GetUserString(K_Height), d.Height),
                Offset = P(a.GetUserString(K_Offset), d.Offset),
                Flip = a.GetUserString(K_Flip) == "1",
                Facet = a.GetUserString(K_Facet) == "1",
                Infill = (RailingInfill)Clamp(I(a.GetUserString(K_Infill), 0), 0, 4),
                InfillOn = a.GetUserString(K_InfillOn) != "0",
                GuardPipeDia = P(a.GetUserString(K_GuardDia), d.GuardPipeDia),
                GuardRamp = a.GetUserString(K_GuardRamp) == "1",
                GuardLowerHeight = P(a.GetUserString(K_GuardLowerH), d.GuardLowerHeight),
                GuardBase = a.GetUserString(K_GuardBase) != "0",
                PostProfile = ZProfile.Deserialize(a.GetUserString(K_Post), d.PostProfile),
                PostDouble = a.GetUserString(K_PostDouble) == "1",
                PostMode = (RailSpacing)Clamp(I(a.GetUserString(K_PostMode), 0), 0, 1),
                MaxPostSpacing = P(a.GetUserString(K_MaxSp), d.MaxPostSpacing),
                CornerMode = (CornerPostMode)Clamp(I(a.GetUserString(K_CornerMode), 0), 0, 1),
                PostBase = a.GetUserString(K_PostBase) == "1",
                BalusterGap = P(a.GetUserString(K_BalGap), d.BalusterGap),
                BalusterProfile = ZProfile.Deserialize(a.GetUserString(K_BalProf), d.BalusterProfile),
                HorizMode = (RailCountMode)Clamp(I(a.GetUserString(K_HMode), 0), 0, 1),
                HorizGap = P(a.GetUserString(K_HGap), d.HorizGap),
                HorizCount = I(a.GetUserString(K_HCount), d.HorizCount),
                HorizTopMargin = P(a.GetUserString(K_HTopM), d.HorizTopMargin),
                HorizBottomMargin = P(a.GetUserString(K_HBotM), d.HorizBottomMargin),
                HorizProfile = ZProfile.Deserialize(a.GetUserString(K_HProf), d.HorizProfile),
                GlassPosts = a.GetUserString(K_GPosts) != "0",
                GlassThickness = P(a.GetUserString(K_GThk), d.GlassThickness),
                GlassGap = P(a.GetUserString(K_GGap), d.GlassGap),
                GlassClearance = P(a.GetUserString(K_GClr), d.GlassClearance),
                GlassFixings = a.GetUserString(K_GFix) == "1",
                MetalPosts = a.GetUserString(K_MPosts) != "0",
                MetalGap = P(a.GetUserString(K_MGap), d.MetalGap),
                MetalClearance = P(a.GetUserString(K_MClr), d.MetalClearance),
                MetalFixings = a.GetUserString(K_MFix) == "1",
                MetalInsetTop = P(a.GetUserString(K_MInsetT), d.MetalInsetTop),
                MetalInsetBottom = P(a.GetUserString(K_MInsetB), d.MetalInsetBottom),
                MetalInsetLeft = P(a.GetUserString(K_MInsetL), d.MetalInsetLeft),
                MetalInsetRight = P(a.GetUserString(K_MInsetR), d.MetalInsetRight),
                TopOn = a.GetUserString(K_TopOn) != "0",
                TopProfile = ZProfile.Deserialize(a.GetUserString(K_TopProf), d.TopProfile),
                IntermediateOn = a.GetUserString(K_IntermedOn) != "0",
                IntermediateProfile = ZProfile.Deserialize(a.GetUserString(K_IntermedProf), d.IntermediateProfile),
                PostTopFitting = a.GetUserString(K_PostTop) == "1",
                PostTopDrop = P(a.GetUserString(K_PostTopDrop), d.PostTopDrop),
                BottomOn = a.GetUserString(K_BotOn) != "0",
                BottomProfile = ZProfile.Deserialize(a.GetUserString(K_BotProf), d.BottomProfile),
                BottomClearance = P(a.GetUserString(K_BotClr), d.BottomClearance),
                HandOn = a.GetUserString(K_HandOn) == "1",
                HandProfile = ZProfile.Deserialize(a.GetUserString(K_HandProf), d.HandProfile),
                HandHeight = P(a.GetUserString(K_HandH), d.HandHeight),
                HandLateral = P(a.GetUserString(K_HandLat), d.HandLateral),
                HandExtend = a.GetUserString(K_HandExt) == "1",
                HandExtLength = P(a.GetUserString(K_HandExtLen), d.HandExtLength),
                HandReturnType = (HandReturn)Clamp(I(a.GetUserString(K_HandRet), 0), 0, 2),
                HandCornerRadius = P(a.GetUserString(K_HandCornerR), d.HandCornerRadius),
                HandConn = (HandConnType)Clamp(I(a.GetUserString(K_HandConn), 1), 0, 2),
            };
        }

        /// <summary>
        /// Returns an empty list when the key is missing.
        /// </summary>
        public static List<Curve> ReadCurves(RhinoObject o) =>
            DeserializeCurveList(o.Attributes.GetUserString(K_Curves));

        /// <summary>
        /// Curves are joined with '~'. A curve whose ToNurbsCurve fails contributes an empty
        /// string, which leaves an empty entry that DeserializeCurveList drops.
        /// </summary>
        internal static string SerializeCurveList(IEnumerable<Curve> curves) =>
            string.Join("~", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(curves, c => c != null), SerializeCurve));

        internal static List<Curve> DeserializeCurveList(string s)
        {
            var list = new List<Curve>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            // RemoveEmptyEntries discards empty pieces, and unreadable curves are skipped, so the
            // result may hold fewer curves than were stamped.
            foreach (var part in s.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var c = DeserializeCurve(part);
                if (c != null) list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Format is "degree;periodic|x,y,z,w;…|k0 k1 …". For example, a degree-1 line from (0,0,0)
        /// to (10,0,0) on domain 0..10 writes "1;0|0,0,0,1;10,0,0,1|0 10".
        /// </summary>
        private static string SerializeCurve(Curve curve)
        {
            var nc = curve.ToNurbsCurve();
            if (nc == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(nc.Degree.ToString(CI)).Append(';');
            sb.Append(nc.IsPeriodic ? "1" : "0").Append('|');
            for (int i = 0; i < nc.Points.Count; i++)
            {
                var p = nc.Points[i];
                if (i > 0) sb.Append(';');
                // Location is the Euclidean point, and the weight is written separately;
                // DeserializeCurve rebuilds both through SetPoint(i, point, weight).
                sb.Append(D(p.Location.X)).Append(',').Append(D(p.Location.Y)).Append(',')
                  .Append(D(p.Location.Z)).Append(',').Append(D(p.Weight));
            }
            sb.Append('|');
            for (int i = 0; i < nc.Knots.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(D(nc.Knots[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for any text that does not rebuild into a valid curve; callers skip such
        /// entries.
        /// </summary>
        private static Curve DeserializeCurve(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var parts = s.Split('|');
            // The header, points and knots sections must all be present.
            if (parts.Length != 3) return null;
            // The header must have two fields, but only the degree is used to rebuild the curve.
            var head = parts[0].Split(';');
            if (head.Length != 2) return null;
            if (!int.TryParse(head[0], System.Globalization.NumberStyles.Integer, CI, out int degree))
                return null;
            var ptTok = parts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var pts = new List<(Point3d, double)>();
            foreach (var t in ptTok)
            {
                var c = t.Split(',');
                // A point token without exactly four fields is skipped rather than failing the
                // curve. Unparseable coordinates become 0, and an unparseable weight becomes 1.
                if (c.Length != 4) continue;
                pts.Add((new Point3d(P(c[0], 0), P(c[1], 0), P(c[2], 0)), P(c[3], 1.0)));
            }
            // Fewer than two usable points cannot form a curve.
            if (pts.Count < 2) return null;
            var knotTok = parts[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var knots = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(knotTok, k => P(k, 0.0)));

            // Three dimensions, rational so the stored weights apply, and order = degree + 1;
            // degree 1 gives order 2.
            var nc = new NurbsCurve(3, true, degree + 1, pts.Count);
            for (int i = 0; i < pts.Count; i++)
                nc.Points.SetPoint(i, pts[i].Item1, pts[i].Item2);
            // Stored knots replace the constructor's knot vector only when the counts match;
            // otherwise the default knots stay.
            if (knots.Length == nc.Knots.Count)
                for (int i = 0; i < knots.Length; i++)
                    nc.Knots[i] = knots[i];
            // The validity check is the final gate on the combined degree, points and knots.
            return nc.IsValid ? nc : null;
        }

        /// <summary>
        /// The "R" format round-trips the double exactly; 0.1 is written as "0.1", with no grouping
        /// and with '.' as the decimal mark.
        /// </summary>
        internal static string D(double v) => v.ToString("R", CI);
        /// <summary>
        /// The Float style accepts a sign, a decimal point and an exponent but no thousands
        /// separators. A null or empty string makes TryParse fail, so def is returned.
        /// </summary>
        internal static double P(string s, double def) =>
            double.TryParse(s, System.Globalization.NumberStyles.Float, CI, out var v) ? v : def;
        internal static int I(string s, int def) =>
            int.TryParse(s, System.Globalization.NumberStyles.Integer, CI, out var v) ? v : def;
        /// <summary>
        /// Inclusive bounds: Clamp(5, 0, 2) gives 2 and Clamp(-1, 0, 1) gives 0.
        /// </summary>
        internal static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// The invariant culture keeps number text identical in every locale, so the ',', ';', '|'
        /// and '~' separators above never appear inside a number.
        /// </summary>
        private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    }
}
