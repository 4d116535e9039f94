/*
 * Stores and restores a side-balcony railing's full parameter set as user strings on Rhino object
 * attributes, under keys that all begin with "zRailingSide". It also tags objects as railing
 * pieces or anchors. Stamp writes every base railing field, the mounting fields and the path
 * curves onto one attribute set. ReadParams, ReadCurves and ReadId read them back from an object.
 * Number formatting, curve encoding and parsing are handed to ZRailingData, and profile text to
 * ZProfile, so a key written by Stamp must keep the same constant on the read side or that field
 * falls back to its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Persistenza del balcone laterale: stessa tecnica della ZRailing (UserStrings,
    /// ZRailingData), su un tipo e layer propri.
    /// </summary>
    public static class ZRailingSideData
    {
        /// <summary>
        /// Public layer name. Its text equals the tag key below, but the two are separate
        /// constants, so changing one does not change the other.
        /// </summary>
        public const string LayerName = "zRailingSide";
        /// <summary>
        /// The tag key is both the prefix of every other key and the railing marker itself: Stamp
        /// sets it to "1" and IsRailing checks for that exact value.
        /// </summary>
        const string K_Tag = "zRailingSide";
        /// <summary>
        /// Holds the railing id as Guid text, which ReadId parses back.
        /// </summary>
        const string K_Id = K_Tag + ":id";
        /// <summary>
        /// Anchor flag, set by MarkAnchor apart from Stamp, so an object can be marked as an anchor
        /// without carrying railing parameters.
        /// </summary>
        const string K_Anchor = K_Tag + ":anchor";
        /// <summary>
        /// From here to K_HandCornerR the keys mirror fields of the base ZRailingParams.
        /// </summary>
        const string K_Height = K_Tag + ":h";
        const string K_Infill = K_Tag + ":infill";
        const string K_Post = K_Tag + ":post";
        const string K_PostDouble = K_Tag + ":postDouble";
        const string K_PostMode = K_Tag + ":postMode";
        const string K_MaxSp = K_Tag + ":maxSp";
        const string K_CornerMode = K_Tag + ":cornerMode";
        const string K_Facet = K_Tag + ":facet";
        const string K_BalGap = K_Tag + ":balGap";
        const string K_BalProf = K_Tag + ":balProf";
        const string K_HMode = K_Tag + ":horizMode";
        const string K_HGap = K_Tag + ":horizGap";
        const string K_HCount = K_Tag + ":horizCount";
        const string K_HTopM = K_Tag + ":horizTopM";
        const string K_HBotM = K_Tag + ":horizBotM";
        const string K_HProf = K_Tag + ":horizProf";
        const string K_GPosts = K_Tag + ":glassPosts";
        const string K_GThk = K_Tag + ":glassThk";
        const string K_GGap = K_Tag + ":glassGap";
        const string K_GClr = K_Tag + ":glassClr";
        const string K_GFix = K_Tag + ":glassFix";
        const string K_MPosts = K_Tag + ":metalPosts";
        const string K_MGap = K_Tag + ":metalGap";
        const string K_MClr = K_Tag + ":metalClr";
        const string K_MFix = K_Tag + ":metalFix";
        const string K_MInsetT = K_Tag + ":metalInsetT";
        const string K_MInsetB = K_Tag + ":metalInsetB";
        const string K_MInsetL = K_Tag + ":metalInsetL";
        const string K_MInsetR = K_Tag + ":metalInsetR";
        const string K_TopOn = K_Tag + ":topOn";
        const string K_TopProf = K_Tag + ":topProf";
        const string K_IntermedOn = K_Tag + ":intermedOn";
        const string K_IntermedProf = K_Tag + ":intermedProf";
        const string K_PostTop = K_Tag + ":postTop";
        const string K_PostTopDrop = K_Tag + ":postTopDrop";
        const string K_BotOn = K_Tag + ":botOn";
        const string K_BotProf = K_Tag + ":botProf";
        const string K_BotClr = K_Tag + ":botClr";
        const string K_HandOn = K_Tag + ":handOn";
        const string K_HandProf = K_Tag + ":handProf";
        const string K_HandConn = K_Tag + ":handConn";
        const string K_HandH = K_Tag + ":handH";
        const string K_HandLat = K_Tag + ":handLat";
        const string K_HandExt = K_Tag + ":handExt";
        const string K_HandExtLen = K_Tag + ":handExtLen";
        const string K_HandRet = K_Tag + ":handReturn";
        const string K_HandCornerR = K_Tag + ":handCornerR";
        /// <summary>
        /// From here to K_MountOn the keys hold the side-balcony mounting fields kept directly on
        /// ZRailingSideParams.
        /// </summary>
        const string K_PlateThk = K_Tag + ":plateThk";
        const string K_PostBelowSlab = K_Tag + ":postBelowSlab";
        const string K_PlateW = K_Tag + ":plateW";
        const string K_PlateH = K_Tag + ":plateH";
        const string K_FlipN = K_Tag + ":flipN";
        const string K_MountShape = K_Tag + ":mountShape";
        const string K_ClampThkNear = K_Tag + ":clampThkNear";
        const string K_ClampThkFar = K_Tag + ":clampThkFar";
        const string K_ClampW = K_Tag + ":clampW";
        const string K_ClampH = K_Tag + ":clampH";
        const string K_ClampD = K_Tag + ":clampD";
        const string K_MountOn = K_Tag + ":mountOn";
        /// <summary>
        /// Serialized path curves, read only through ReadCurves and never by ReadParams.
        /// </summary>
        const string K_Curves = K_Tag + ":curves";

        /// <summary>
        /// Invariant culture for the integer enum codes and counts, so the stored digits do not
        /// depend on the user's regional settings.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only the exact string "1" counts, and a null object gives false rather than throwing.
        /// </summary>
        public static bool IsRailing(RhinoObject o) => o != null && o.Attributes.GetUserString(K_Tag) == "1";
        public static bool IsAnchor(RhinoObject o) => o != null && o.Attributes.GetUserString(K_Anchor) == "1";
        /// <summary>
        /// Touches only the anchor key and leaves any railing keys already on attr as they are.
        /// </summary>
        public static void MarkAnchor(ObjectAttributes attr) { attr.SetUserString(K_Anchor, "1"); }

        /// <summary>
        /// Returns Guid.Empty for a null object and also for a missing or malformed id string, so a
        /// caller sees the same value in all three cases.
        /// </summary>
        public static Guid ReadId(RhinoObject o)
        {
            if (o == null) return Guid.Empty;
            return Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? g : Guid.Empty;
        }

        /// <summary>Scrive base ringhiera + parametri del balcone sui pezzi copiati.</summary>
        public static void Stamp(ObjectAttributes attr, Guid id, ZRailingSideParams p, IEnumerable<Curve> curves)
        {
            // Base railing fields are taken from p.Base, and the mounting fields further down from
            // p itself.
            var b = p.Base;
            // Setting the tag to "1" is what makes IsRailing true for objects that carry these
            // attributes.
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            // Doubles are converted with ZRailingData.D here and read back with ZRailingData.P, so
            // the two must stay matched.
            attr.SetUserString(K_Height, ZRailingData.D(b.Height));
            // Enums are stored as their integer codes, and ReadParams bounds each code on the way
            // back, for example Infill to 0–4.
            attr.SetUserString(K_Infill, ((int)b.Infill).ToString(CI));
            // Profiles are written with their own Serialize and read with ZProfile.Deserialize,
            // which also receives the matching default profile.
            attr.SetUserString(K_Post, b.PostProfile.Serialize());
            // Flags are written as "1" or "0". ReadParams tests some with "== 1" and others with
            // "!= 0", which only makes a difference when a key is absent.
            attr.SetUserString(K_PostDouble, b.PostDouble ? "1" : "0");
            attr.SetUserString(K_PostMode, ((int)b.PostMode).ToString(CI));
            attr.SetUserString(K_MaxSp, ZRailingData.D(b.MaxPostSpacing));
            attr.SetUserString(K_CornerMode, ((int)b.CornerMode).ToString(CI));
            attr.SetUserString(K_Facet, b.Facet ? "1" : "0");
            attr.SetUserString(K_BalGap, ZRailingData.D(b.BalusterGap));
            attr.SetUserString(K_BalProf, b.BalusterProfile.Serialize());
            attr.SetUserString(K_HMode, ((int)b.HorizMode).ToString(CI));
            attr.SetUserString(K_HGap, ZRailingData.D(b.HorizGap));
            // HorizCount is the only plain integer field. It is written in invariant form and read
            // back without bounds.
            attr.SetUserString(K_HCount, b.HorizCount.ToString(CI));
            attr.SetUserString(K_HTopM, ZRailingData.D(b.HorizTopMargin));
            attr.SetUserString(K_HBotM, ZRailingData.D(b.HorizBottomMargin));
            attr.SetUserString(K_HProf, b.HorizProfile.Serialize());
            attr.SetUserString(K_GPosts, b.GlassPosts ? "1" : "0");
            attr.SetUserString(K_GThk, ZRailingData.D(b.GlassThickness));
            attr.SetUserString(K_GGap, ZRailingData.D(b.GlassGap));
            attr.SetUserString(K_GClr, ZRailingData.D(b.GlassClearance));
            attr.SetUserString(K_GFix, b.GlassFixings ? "1" : "0");
            attr.SetUserString(K_MPosts, b.MetalPosts ? "1" : "0");
            attr.SetUserString(K_MGap, ZRailingData.D(b.MetalGap));
            attr.SetUserString(K_MClr, ZRailingData.D(b.MetalClearance));
            attr.SetUserString(K_MFix, b.MetalFixings ? "1" : "0");
            attr.SetUserString(K_MInsetT, ZRailingData.D(b.MetalInsetTop));
            attr.SetUserString(K_MInsetB, ZRailingData.D(b.MetalInsetBottom));
            attr.SetUserString(K_MInsetL, ZRailingData.D(b.MetalInsetLeft));
            attr.SetUserString(K_MInsetR, ZRailingData.D(b.MetalInsetRight));
            attr.SetUserString(K_TopOn, b.TopOn ? "1" : "0");
            attr.SetUserString(K_TopProf, b.TopProfile.Serialize());
            attr.SetUserString(K_IntermedOn, b.IntermediateOn ? "1" : "0");
            attr.SetUserString(K_IntermedProf, b.IntermediateProfile.Serialize());
            attr.SetUserString(K_PostTop, b.PostTopFitting ? "1" : "0");
            attr.SetUserString(K_PostTopDrop, ZRailingData.D(b.PostTopDrop));
            attr.SetUserString(K_BotOn, b.BottomOn ? "1" : "0");
            attr.SetUserString(K_BotProf, b.BottomProfile.Serialize());
            attr.SetUserString(K_BotClr, ZRailingData.D(b.BottomClearance));
            attr.SetUserString(K_HandOn, b.HandOn ? "1" : "0");
            attr.SetUserString(K_HandProf, b.HandProfile.Serialize());
            attr.SetUserString(K_HandConn, ((int)b.HandConn).ToString(CI));
            attr.SetUserString(K_HandH, ZRailingData.D(b.HandHeight));
            attr.SetUserString(K_HandLat, ZRailingData.D(b.HandLateral));
            attr.SetUserString(K_HandExt, b.HandExtend ? "1" : "0");
            attr.SetUserString(K_HandExtLen, ZRailingData.D(b.HandExtLength));
            attr.SetUserString(K_HandRet, ((int)b.HandReturnType).ToString(CI));
            attr.SetUserString(K_HandCornerR, ZRailingData.D(b.HandCornerRadius));
            // From here on the values come from the side-balcony parameters, not from the base
            // railing.
            attr.SetUserString(K_PlateThk, ZRailingData.D(p.MountPlateThickness));
            attr.SetUserString(K_PostBelowSlab, ZRailingData.D(p.PostBelowSlab));
            attr.SetUserString(K_PlateW, ZRailingData.D(p.BracketPlateWidth));
            attr.SetUserString(K_PlateH, ZRailingData.D(p.BracketPlateHeight));
            attr.SetUserString(K_FlipN, p.FlipNormal ? "1" : "0");
            attr.SetUserString(K_MountShape, ((int)p.MountShape).ToString(CI));
            attr.SetUserString(K_ClampThkNear, ZRailingData.D(p.ClampThicknessNear));
            attr.SetUserString(K_ClampThkFar, ZRailingData.D(p.ClampThicknessFar));
            attr.SetUserString(K_ClampW, ZRailingData.D(p.ClampWidth));
            attr.SetUserString(K_ClampH, ZRailingData.D(p.ClampHeight));
            attr.SetUserString(K_ClampD, ZRailingData.D(p.ClampDiameter));
            attr.SetUserString(K_MountOn, p.MountOn ? "1" : "0");
            // The whole curve list is encoded into one string on the same attributes, so every
            // piece stamped with them carries the full path.
            attr.SetUserString(K_Curves, ZRailingData.SerializeCurveList(curves));
        }

        /// <summary>
        /// Requires a non-null object, because unlike ReadId this method uses o directly.
        /// </summary>
        public static ZRailingSideParams ReadParams(RhinoObject o)
        {
            var attr = o.Attributes;
            // A freshly built ZRailingSideParams serves only as the source of defaults: its Base
            // supplies the base-railing defaults and its own fields supply the mounting defaults.
            // This object itself is not returned.
            var p = new ZRailingSideParams();
            var d = p.Base;
            // Each number is parsed by ZRailingData.P with the matching default from d. Enum codes
            // go through ZRailingData.I and ZRailingData.Clamp with fixed bounds: 0–4 for Infill,
            // 0–2 for HandConn and HandReturnType, and 0–1 for the rest. HandConn alone uses 1
            // instead of 0 as its fallback code. Flags read with "!= 0" (GlassPosts, MetalPosts,
            // TopOn, IntermediateOn, BottomOn) come out true when their key is absent, while those
            // read with "== 1" come out false. For example, an object lacking both keys gets TopOn
            // true but HandOn false.
            var b = new ZRailingParams
            {
                Height = ZRailingData.P(attr.GetUserString(K_Height), d.Height),
                Infill = (RailingInfill)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_Infill), 0), 0, 4),
                PostProfile = ZProfile.Deserialize(attr.GetUserString(K_Post), d.PostProfile),
                PostDouble = attr.GetUserString(K_PostDouble) == "1",
                PostMode = (RailSpacing)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_PostMode), 0), 0, 1),
                MaxPostSpacing = ZRailingData.P(attr.GetUserString(K_MaxSp), d.MaxPostSpacing),
                CornerMode = (CornerPostMode)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_CornerMode), 0), 0, 1),
                Facet = attr.GetUserString(K_Facet) == "1",
                BalusterGap = ZRailingData.P(attr.GetUserString(K_BalGap), d.BalusterGap),
                BalusterProfile = ZProfile.Deserialize(attr.GetUserString(K_BalProf), d.BalusterProfile),
                HorizMode = (RailCountMode)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_HMode), 0), 0, 1),
                HorizGap = ZRailingData.P(attr.GetUserString(K_HGap), d.HorizGap),
                HorizCount = ZRailingData.I(attr.GetUserString(K_HCount), d.HorizCount),
                HorizTopMargin = ZRailingData.P(attr.GetUserString(K_HTopM), d.HorizTopMargin),
                HorizBottomMargin = ZRailingData.P(attr.GetUserString(K_HBotM), d.HorizBottomMargin),
                HorizProfile = ZProfile.Deserialize(attr.GetUserString(K_HProf), d.HorizProfile),
                GlassPosts = attr.GetUserString(K_GPosts) != "0",
                GlassThickness = ZRailingData.P(attr.GetUserString(K_GThk), d.GlassThickness),
                GlassGap = ZRailingData.P(attr.GetUserString(K_GGap), d.GlassGap),
                GlassClearance = ZRailingData.P(attr.GetUserString(K_GClr), d.GlassClearance),
                GlassFixings = attr.GetUserString(K_GFix) == "1",
                MetalPosts = attr.GetUserString(K_MPosts) != "0",
                MetalGap = ZRailingData.P(attr.GetUserString(K_MGap), d.MetalGap),
                MetalClearance = ZRailingData.P(attr.GetUserString(K_MClr), d.MetalClearance),
                MetalFixings = attr.GetUserString(K_MFix) == "1",
                MetalInsetTop = ZRailingData.P(attr.GetUserString(K_MInsetT), d.MetalInsetTop),
                MetalInsetBottom = ZRailingData.P(attr.GetUserString(K_MInsetB), d.MetalInsetBottom),
                MetalInsetLeft = ZRailingData.P(attr.GetUserString(K_MInsetL), d.MetalInsetLeft),
                MetalInsetRight = ZRailingData.P(attr.GetUserString(K_MInsetR), d.MetalInsetRight),
                TopOn = attr.GetUserString(K_TopOn) != "0",
                TopProfile = ZProfile.Deserialize(attr.GetUserString(K_TopProf), d.TopProfile),
                IntermediateOn = attr.GetUserString(K_IntermedOn) != "0",
                IntermediateProfile = ZProfile.Deserialize(attr.GetUserString(K_IntermedProf), d.IntermediateProfile),
                PostTopFitting = attr.GetUserString(K_PostTop) == "1",
                PostTopDrop = ZRailingData.P(attr.GetUserString(K_PostTopDrop), d.PostTopDrop),
                BottomOn = attr.GetUserString(K_BotOn) != "0",
                BottomProfile = ZProfile.Deserialize(attr.GetUserString(K_BotProf), d.BottomProfile),
                BottomClearance = ZRailingData.P(attr.GetUserString(K_BotClr), d.BottomClearance),
                HandOn = attr.GetUserString(K_HandOn) == "1",
                HandProfile = ZProfile.Deserialize(attr.GetUserString(K_HandProf), d.HandProfile),
                HandConn = (HandConnType)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_HandConn), 1), 0, 2),
                HandHeight = ZRailingData.P(attr.GetUserString(K_HandH), d.HandHeight),
                HandLateral = ZRailingData.P(attr.GetUserString(K_HandLat), d.HandLateral),
                HandExtend = attr.GetUserString(K_HandExt) == "1",
                HandExtLength = ZRailingData.P(attr.GetUserString(K_HandExtLen), d.HandExtLength),
                HandReturnType = (HandReturn)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_HandRet), 0), 0, 2),
                HandCornerRadius = ZRailingData.P(attr.GetUserString(K_HandCornerR), d.HandCornerRadius),
            };
            // Mounting fields follow the same pattern. MountShape is bounded to 0–1, MountOn, read
            // with "!= 0", is true when its key is absent, and FlipNormal is false.
            return new ZRailingSideParams
            {
                Base = b,
                MountPlateThickness = ZRailingData.P(attr.GetUserString(K_PlateThk), p.MountPlateThickness),
                PostBelowSlab = ZRailingData.P(attr.GetUserString(K_PostBelowSlab), p.PostBelowSlab),
                BracketPlateWidth = ZRailingData.P(attr.GetUserString(K_PlateW), p.BracketPlateWidth),
                BracketPlateHeight = ZRailingData.P(attr.GetUserString(K_PlateH), p.BracketPlateHeight),
                FlipNormal = attr.GetUserString(K_FlipN) == "1",
                MountShape = (GlassMountShape)ZRailingData.Clamp(ZRailingData.I(attr.GetUserString(K_MountShape), 0), 0, 1),
                ClampThicknessNear = ZRailingData.P(attr.GetUserString(K_ClampThkNear), p.ClampThicknessNear),
                ClampThicknessFar = ZRailingData.P(attr.GetUserString(K_ClampThkFar), p.ClampThicknessFar),
                ClampWidth = ZRailingData.P(attr.GetUserString(K_ClampW), p.ClampWidth),
                ClampHeight = ZRailingData.P(attr.GetUserString(K_ClampH), p.ClampHeight),
                ClampDiameter = ZRailingData.P(attr.GetUserString(K_ClampD), p.ClampDiameter),
                MountOn = attr.GetUserString(K_MountOn) != "0",
            };
        }

        /// <summary>
        /// Reads only the curve key, separately from ReadParams, and like ReadParams it needs a
        /// non-null object.
        /// </summary>
        public static List<Curve> ReadCurves(RhinoObject o)
            => ZRailingData.DeserializeCurveList(o.Attributes.GetUserString(K_Curves));
    }
}
