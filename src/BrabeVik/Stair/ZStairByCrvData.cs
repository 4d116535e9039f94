/*
 * Stores a by-curve stair's settings, extra options and path as user strings on object attributes
 * and reads them back. Stamp writes every key from a ZStairParams, a ZStairByCrvExtra and the path
 * curve. ReadParams, ReadExtra and ReadCurve rebuild those values from an object. A missing or
 * unparsable value falls back to the default of a freshly constructed instance, and stored enum
 * integers are clamped into range. Numbers are written and parsed with the invariant culture in
 * round-trip form, so a value read back equals the one written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Level = treads at the fixed Going ("Fixed Going"); Follow = treads spread over the whole path ("Fit Curve").</summary>
    public enum StairCrvMode { Level = 0, Follow = 1 }

    /// <summary>The by-curve options that ZStairParams does not carry.</summary>
    public class ZStairByCrvExtra
    {
        /// <summary>
        /// Stored as its integer; ReadExtra clamps it to 0..1, so any other stored number becomes
        /// Level or Follow.
        /// </summary>
        public StairCrvMode Mode = StairCrvMode.Level;
        public bool Reverse;                    // run the stair from the curve's end
        public double CornerAngleDeg = 1.0;     // a kink sharper than this splits a leg
        public bool CornerLanding = true;       // landings at corners and code splits
        public bool TrueArc = true;             // arc tread edges on curved legs
        public bool Railing;
        public double RampThick = 150.0;
        public double RailInset = 50.0;
        /// <summary>
        /// Indexes refer to the segments of the path as ReadCurve returns it, so they only hold
        /// while the path keeps the same segment count.
        /// </summary>
        public List<int> LandingSegments = new List<int>();          // indexes into the path's segments
        public List<double> CustomLandingHeights = new List<double>(); // cumulative rises, model units

        /// <summary>
        /// MemberwiseClone copies the value fields. The two lists are then replaced by new copies,
        /// so adding to or clearing the clone's lists leaves the original's lists untouched.
        /// </summary>
        public ZStairByCrvExtra Clone()
        {
            var c = (ZStairByCrvExtra)MemberwiseClone();
            c.LandingSegments = new List<int>(LandingSegments);
            c.CustomLandingHeights = new List<double>(CustomLandingHeights);
            return c;
        }
    }

    // UserString round-trip: every piece of a zStairByCrv carries its parameters and path.
    // Key "zStairByCrv" = classifier/selector.
    public static class ZStairByCrvData
    {
        /// <summary>
        /// Stamp writes "1" under this key, and IsStair tests for exactly that value.
        /// </summary>
        private const string K_Tag = "zStairByCrv";
        private const string K_Id = "zStairByCrv:id";
        private const string K_H = "zStairByCrv:h";
        private const string K_Target = "zStairByCrv:target";
        private const string K_Going = "zStairByCrv:going";
        private const string K_Width = "zStairByCrv:width";
        private const string K_TreadT = "zStairByCrv:treadThk";
        private const string K_RiserT = "zStairByCrv:riserThk";
        private const string K_Nosing = "zStairByCrv:nosing";
        private const string K_Align = "zStairByCrv:align";
        private const string K_Even = "zStairByCrv:even";
        private const string K_Construction = "zStairByCrv:construction";
        private const string K_SlabThk = "zStairByCrv:slabThk";
        private const string K_Stringer = "zStairByCrv:stringer";
        private const string K_StrThick = "zStairByCrv:strThick";
        private const string K_StrDepth = "zStairByCrv:strDepth";
        private const string K_Levels = "zStairByCrv:levels";
        private const string K_Basements = "zStairByCrv:basements";
        private const string K_CutBelowGround = "zStairByCrv:cutBelowGround";
        private const string K_Mode = "zStairByCrv:mode";
        private const string K_CornerAngle = "zStairByCrv:cornerAngle";
        private const string K_CornerLanding = "zStairByCrv:cornerLanding";
        private const string K_TrueArc = "zStairByCrv:trueArc";
        private const string K_Railing = "zStairByCrv:railing";
        private const string K_RampThk = "zStairByCrv:rampThk";
        private const string K_RailInset = "zStairByCrv:railInset";
        private const string K_LandingSegs = "zStairByCrv:landingSegs";
        private const string K_CustomLandH = "zStairByCrv:customLandH";
        private const string K_Curve = "zStairByCrv:curve";
        /// <summary>
        /// Set only by MarkAnchor and tested by IsAnchor; Stamp never writes it, so the anchor mark
        /// is independent of the stair tag.
        /// </summary>
        private const string K_Anchor = "zStairByCrv:anchor";
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator on any user locale, so the ',' that
        /// joins list values never clashes with a number.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static bool IsStair(RhinoObject o) =>
            o != null && o.Attributes.GetUserString(K_Tag) == "1";

        public static bool IsAnchor(RhinoObject o) =>
            o != null && o.Attributes.GetUserString(K_Anchor) == "1";

        public static void MarkAnchor(ObjectAttributes attr) => attr.SetUserString(K_Anchor, "1");

        /// <summary>
        /// Returns Guid.Empty for a null object, a missing id string or one that is not a valid
        /// Guid.
        /// </summary>
        public static Guid ReadId(RhinoObject o) =>
            o == null || !Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? Guid.Empty : g;

        /// <summary>
        /// Overwrites every stair key on the attributes. An empty LandingSegments or
        /// CustomLandingHeights list is written as an empty string, which ReadExtra reads back as
        /// an empty list. The path is stored as a one-item curve list.
        /// </summary>
        public static void Stamp(ObjectAttributes attr, Guid id, ZStairParams p, ZStairByCrvExtra x, Curve curve)
        {
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            attr.SetUserString(K_H, D(p.Height));
            attr.SetUserString(K_Target, D(p.TargetRiser));
            attr.SetUserString(K_Going, D(p.Going));
            attr.SetUserString(K_Width, D(p.Width));
            attr.SetUserString(K_TreadT, D(p.TreadThick));
            attr.SetUserString(K_RiserT, D(p.RiserThick));
            attr.SetUserString(K_Nosing, D(p.Nosing));
            // Enums are stored as integers; ReadParams clamps Align to 0..2 and Construction to
            // 0..2.
            attr.SetUserString(K_Align, ((int)p.Align).ToString(CI));
            attr.SetUserString(K_Even, p.EvenLandings ? "1" : "0");
            attr.SetUserString(K_Construction, ((int)p.Construction).ToString(CI));
            attr.SetUserString(K_SlabThk, D(p.SlabThickness));
            attr.SetUserString(K_Stringer, p.Stringer ? "1" : "0");
            attr.SetUserString(K_StrThick, D(p.StringerThick));
            attr.SetUserString(K_StrDepth, D(p.StringerDepth));
            // Levels use ZStairByRegionData's format and are read back with its DeserializeLevels.
            attr.SetUserString(K_Levels, ZStairByRegionData.SerializeLevels(p.Levels));
            attr.SetUserString(K_Basements, p.Basements.ToString(CI));
            attr.SetUserString(K_CutBelowGround, p.CutBelowGround ? "1" : "0");
            attr.SetUserString(K_Mode, ((int)x.Mode).ToString(CI));
            attr.SetUserString(K_CornerAngle, D(x.CornerAngleDeg));
            attr.SetUserString(K_CornerLanding, x.CornerLanding ? "1" : "0");
            attr.SetUserString(K_TrueArc, x.TrueArc ? "1" : "0");
            attr.SetUserString(K_Railing, x.Railing ? "1" : "0");
            attr.SetUserString(K_RampThk, D(x.RampThick));
            attr.SetUserString(K_RailInset, D(x.RailInset));
            attr.SetUserString(K_LandingSegs, string.Join(",", x.LandingSegments.Select(i => i.ToString(CI))));
            // Each height goes through D, so every list entry keeps the full round-trip precision.
            attr.SetUserString(K_CustomLandH, string.Join(",", x.CustomLandingHeights.Select(D)));
            attr.SetUserString(K_Curve, ZRailingData.SerializeCurveList(new[] { curve }));
        }

        /// <summary>
        /// Needs a non-null object, since it reads o.Attributes directly. Numeric fields fall back
        /// to the defaults of a new ZStairParams, so a missing going key gives d.Going. A missing
        /// Align gives 1, and a stored "7" clamps to 2. EvenLandings and CutBelowGround are false
        /// only when "0" is stored, so a missing key gives true. Stringer is true only when "1" is
        /// stored.
        /// </summary>
        public static ZStairParams ReadParams(RhinoObject o)
        {
            var a = o.Attributes;
            var d = new ZStairParams();
            return new ZStairParams
            {
                Height = P(a.GetUserString(K_H), d.Height),
                TargetRiser = P(a.GetUserString(K_Target), d.TargetRiser),
                Going = P(a.GetUserString(K_Going), d.Going),
                Width = P(a.GetUserString(K_Width), d.Width),
                TreadThick = P(a.GetUserString(K_TreadT), d.TreadThick),
                RiserThick = P(a.GetUserString(K_RiserT), d.RiserThick),
                Nosing = P(a.GetUserString(K_Nosing), d.Nosing),
                Align = (StairAlign)Math.Clamp(I(a.GetUserString(K_Align), 1), 0, 2),
                EvenLandings = a.GetUserString(K_Even) != "0",
                Construction = (StairConstruction)Math.Clamp(I(a.GetUserString(K_Construction), 0), 0, 2),
                SlabThickness = P(a.GetUserString(K_SlabThk), d.SlabThickness),
                Stringer = a.GetUserString(K_Stringer) == "1",
                StringerThick = P(a.GetUserString(K_StrThick), d.StringerThick),
                StringerDepth = P(a.GetUserString(K_StrDepth), d.StringerDepth),
                Levels = ZStairByRegionData.DeserializeLevels(a.GetUserString(K_Levels)),
                Basements = I(a.GetUserString(K_Basements), 0),
                CutBelowGround = a.GetUserString(K_CutBelowGround) != "0",
            };
        }

        public static ZStairByCrvExtra ReadExtra(RhinoObject o)
        {
            var a = o.Attributes;
            var d = new ZStairByCrvExtra();
            return new ZStairByCrvExtra
            {
                Mode = (StairCrvMode)Math.Clamp(I(a.GetUserString(K_Mode), 0), 0, 1),
                CornerAngleDeg = P(a.GetUserString(K_CornerAngle), d.CornerAngleDeg),
                CornerLanding = a.GetUserString(K_CornerLanding) != "0",
                TrueArc = a.GetUserString(K_TrueArc) != "0",
                Railing = a.GetUserString(K_Railing) == "1",
                RampThick = P(a.GetUserString(K_RampThk), d.RampThick),
                RailInset = P(a.GetUserString(K_RailInset), d.RailInset),
                LandingSegments = (a.GetUserString(K_LandingSegs) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => I(t, -1)).Where(i => i >= 0).ToList(),
                CustomLandingHeights = ZStairByRegionData.ParseDoubles(a.GetUserString(K_CustomLandH)),
            };
        }

        /// <summary>The stored path as built; a degree-1 path comes back as a polyline so its segments
        /// (which LandingSegments index) survive. Null when absent.</summary>
        public static Curve ReadCurve(RhinoObject o)
        {
            // FirstOrDefault yields null when the deserialized list is empty.
            var c = ZRailingData.DeserializeCurveList(o?.Attributes.GetUserString(K_Curve)).FirstOrDefault();
            // A curve that TryGetPolyline accepts is rebuilt as a PolylineCurve. Any other curve
            // is returned as it was deserialized.
            return c != null && c.TryGetPolyline(out var pl) ? new PolylineCurve(pl) : c;
        }

        /// <summary>
        /// The "R" format writes enough digits for P to parse back the identical double.
        /// </summary>
        private static string D(double v) => v.ToString("R", CI);
        /// <summary>
        /// NumberStyles.Float accepts a sign, decimal point and exponent such as "1.5E-05". Null or
        /// unparsable text returns def.
        /// </summary>
        private static double P(string s, double def) =>
            double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : def;
        /// <summary>
        /// Null or unparsable text, such as "x" or "2.5", returns def.
        /// </summary>
        private static int I(string s, int def) =>
            int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : def;
    }
}
