/*
 * Holds the parameter set for a stair built from a plan region and round-trips it through an
 * object's user strings. ZStairParams carries dimensions, flags and a list of storey entries.
 * ExpandStoreys flattens those entries to one height per storey, and Clone returns a copy that
 * owns its lists. ZStairByRegionData.Stamp writes each field as invariant-culture text under its
 * own prefixed key, together with a baseline polyline. ReadParams reverses this and falls back to
 * fixed defaults for any missing or unparseable value. A separate key stores fit-anchor points in
 * the baseline's point format, and ZStairSplitMath divides an integer count into near-equal parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    // A storey is a *label* plus its floor-to-floor height. Levels[0] is the storey
    // the stair departs from. `Count` lets one entry stand for several identical
    // floors. `Height` stays for single-storey calls and backward compatibility.
    public class StoreyLevel
    {
        public string Label = "";
        public double Height;   // floor-to-floor, mm
        public int Count = 1;    // this entry = N identical consecutive storeys
        public StoreyLevel() {}
        public StoreyLevel(string label, double h, int count) { Label = label; Height = h; Count = count; }
    }

    /// <summary>
    /// Stamp stores the numeric value of this enum, so changing the assigned numbers changes how
    /// already stamped objects read back.
    /// </summary>
    public enum StairConstruction { Plank = 0, Monolithic = 1, Ramp = 2, RcSlab = 3 }

    public class ZStairParams
    {
        public double Height = 3000.0;          // storey-to-storey rise between floors (mm)
        public double TargetRiser = 175.0;
        public double Going = 280.0;
        public double Width = 1000.0;
        public double TreadThick = 50.0;       // tread board thickness below running surface
        public double RiserThick = 20.0;
        public StairAlign Align = StairAlign.Center;  // where the stair lands vs the drawn edge
        public double Nosing = 0.0;
        public bool Mirror = false;
        public int StartEdge = 0;              // start side, 0..3 clockwise
        public StairStyle Style;
        public StairCodeStd Code = StairCodeStd.IBC;
        /// <summary>
        /// ReadParams restores Enforce, EvenLandings and CutBelowGround as true unless the stored
        /// text is exactly "0", so objects lacking these keys read them as on; the other flags read
        /// true only for exactly "1".
        /// </summary>
        public bool Enforce = true;
        public bool EvenLandings = true;
        public bool Snap = false;
        public StairConstruction Construction;
        public double MonoTiltDeg = 8.0;
        public double SlabThickness = 150.0;
        public double RampSlabThickness = 300.0;
        public double StringerThick = 50.0;
        public double StringerDepth = 300.0;
        public bool Stringer = false;          // off by default: a build option, switched on deliberately
        public double RailInset = 50.0;        // hand-rail line inset from the outer edge, toward the centre (mm)
        public bool Railing = false;           // off by default
        public int Basements = 0;              // labelled below-ground storeys
        public bool CutBelowGround = true;
        // Custom landing heights - one optional absolute Z per landing.
        public System.Collections.Generic.List<double> CustomLandingHeights = new System.Collections.Generic.List<double>();
        public List<StoreyLevel> Levels = new List<StoreyLevel>();   // an empty list collapses to a single default storey (Height)

        // Expands the level list to one height per storey (bottom-most first), honouring
        // Count. An unset/empty list collapses to one storey of the plain `Height` field.
        public List<double> ExpandStoreys()
        {
            // Each entry contributes Count copies of its Height, and entries with a Count or
            // Height of zero or less add nothing. Example: [("B1", 2800, 2), ("G", 3200, 1)] gives
            // [2800, 2800, 3200].
            var heights = new List<double>();
            foreach (var l in Levels)
                for (int i = 0; i < Math.Max(0, l.Count); i++)
                    if (l.Height > 0) heights.Add(l.Height);
            // Reached when Levels is empty or every entry was skipped, so callers always get at
            // least one height.
            if (heights.Count == 0) heights.Add(Height);
            return heights;
        }

        public ZStairParams Clone()
        {
            var c = (ZStairParams)MemberwiseClone();
            // own every nested reference too, or edits to the clone's
            // lists leak back into the caller's lists
            c.Levels = Levels.Select(l => new StoreyLevel(l.Label, l.Height, l.Count)).ToList();
            c.CustomLandingHeights = new List<double>(CustomLandingHeights);
            return c;
        }
    }

    // UserString round-trip: the stair object carries its own parameters.
    // Key "zStairByRegion" = classifier/selector.
    public static class ZStairByRegionData
    {
        public const string LayerName = "zStairByRegion";
        /// <summary>
        /// Every key below shares this prefix; the tag key itself marks a stair when its value is
        /// "1".
        /// </summary>
        private const string K_Tag = "zStairByRegion";
        private const string K_Id = "zStairByRegion:id";
        private const string K_H = "zStairByRegion:h";
        private const string K_Target = "zStairByRegion:target";
        private const string K_Going = "zStairByRegion:going";
        private const string K_Width = "zStairByRegion:width";
        private const string K_TreadT = "zStairByRegion:treadThk";
        private const string K_RiserT = "zStairByRegion:riserThk";
        private const string K_Nosing = "zStairByRegion:nosing";
        private const string K_Align = "zStairByRegion:align";
        private const string K_Mirror = "zStairByRegion:mirror";
        private const string K_StartEdge = "zStairByRegion:startEdge";
        private const string K_Style = "zStairByRegion:style";
        private const string K_Code = "zStairByRegion:code";
        private const string K_Enforce = "zStairByRegion:enforce";
        private const string K_Even = "zStairByRegion:even";
        private const string K_Snap = "zStairByRegion:snap";
        private const string K_Construction = "zStairByRegion:construction";
        private const string K_MonoTilt = "zStairByRegion:monoTilt";
        private const string K_SlabThk = "zStairByRegion:slabThk";
        private const string K_RampSlabThk = "zStairByRegion:rampSlabThk";
        private const string K_Stringer = "zStairByRegion:stringer";
        private const string K_StrThick = "zStairByRegion:strThick";
        private const string K_StrDepth = "zStairByRegion:strDepth";
        private const string K_Railing = "zStairByRegion:railing";
        private const string K_RailInset = "zStairByRegion:railInset";
        private const string K_Levels = "zStairByRegion:levels";
        private const string K_Basements = "zStairByRegion:basements";
        private const string K_CutBelowGround = "zStairByRegion:cutBelowGround";
        private const string K_CustomLandH = "zStairByRegion:customLandH";
        private const string K_Base = "zStairByRegion:baseline";
        private const string K_Fit = "zStairByRegion:fitAnchor";   // shape anchor: the corners the stair was fit from
        /// <summary>
        /// Invariant culture keeps the decimal point as '.', so stored values parse the same under
        /// any user locale and never collide with the ',' and ';' separators.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static bool IsStair(RhinoObject o) =>
            o != null && o.Attributes.GetUserString(K_Tag) == "1";

        /// <summary>
        /// Returns Guid.Empty for a null object or for a missing or malformed id string.
        /// </summary>
        public static Guid ReadId(RhinoObject o)
        {
            return (o == null
                    || !Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g))
                ? Guid.Empty : g;
        }

        /// <summary>
        /// Writes into the given attribute set and overwrites earlier values under the same keys:
        /// booleans as "1"/"0", enum and integer fields as invariant integers, doubles in
        /// round-trip form, and lists in the delimited formats of the serializers below.
        /// </summary>
        public static void Stamp(ObjectAttributes attr, Guid id, ZStairParams p, Polyline baseline)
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
            attr.SetUserString(K_Align, ((int)p.Align).ToString(CI));
            attr.SetUserString(K_Mirror, p.Mirror ? "1" : "0");
            attr.SetUserString(K_StartEdge, p.StartEdge.ToString(CI));
            attr.SetUserString(K_Style, ((int)p.Style).ToString(CI));
            attr.SetUserString(K_Code, ((int)p.Code).ToString(CI));
            attr.SetUserString(K_Enforce, p.Enforce ? "1" : "0");
            attr.SetUserString(K_Even, p.EvenLandings ? "1" : "0");
            attr.SetUserString(K_Snap, p.Snap ? "1" : "0");
            attr.SetUserString(K_Construction, ((int)p.Construction).ToString(CI));
            attr.SetUserString(K_MonoTilt, D(p.MonoTiltDeg));
            attr.SetUserString(K_SlabThk, D(p.SlabThickness));
            attr.SetUserString(K_RampSlabThk, D(p.RampSlabThickness));
            attr.SetUserString(K_Stringer, p.Stringer ? "1" : "0");
            attr.SetUserString(K_StrThick, D(p.StringerThick));
            attr.SetUserString(K_StrDepth, D(p.StringerDepth));
            attr.SetUserString(K_Railing, p.Railing ? "1" : "0");
            attr.SetUserString(K_RailInset, D(p.RailInset));
            attr.SetUserString(K_Levels, SerializeLevels(p.Levels));
            attr.SetUserString(K_Basements, p.Basements.ToString(CI));
            attr.SetUserString(K_CutBelowGround, p.CutBelowGround ? "1" : "0");
            // An empty list stores an empty string, which ParseDoubles reads back as an empty
            // list.
            attr.SetUserString(K_CustomLandH, string.Join(",", p.CustomLandingHeights.Select(D)));
            attr.SetUserString(K_Base, SerializeBaseline(baseline));
        }

        /// <summary>
        /// Needs a non-null object, unlike IsStair and ReadId. Enum indices are clamped to fixed
        /// ranges before casting, so an out-of-range stored number becomes the nearest end of its
        /// range. StartEdge and Basements are taken as parsed.
        /// </summary>
        public static ZStairParams ReadParams(RhinoObject o)
        {
            var a = o.Attributes;
            return new ZStairParams
            {
                Height = P(a.GetUserString(K_H), 3000.0),
                TargetRiser = P(a.GetUserString(K_Target), 175.0),
                Going = P(a.GetUserString(K_Going), 280.0),
                Width = P(a.GetUserString(K_Width), 1000.0),
                TreadThick = P(a.GetUserString(K_TreadT), 50.0),
                RiserThick = P(a.GetUserString(K_RiserT), 20.0),
                Nosing = P(a.GetUserString(K_Nosing), 0.0),
                Align = (StairAlign)Clamp(I(a.GetUserString(K_Align), 1), 0, 2),
                Mirror = a.GetUserString(K_Mirror) == "1",
                StartEdge = I(a.GetUserString(K_StartEdge), 0),
                Style = (StairStyle)Clamp(I(a.GetUserString(K_Style), 0), 0, 4),
                Code = (StairCodeStd)Clamp(I(a.GetUserString(K_Code), 1), 0, 11),
                Enforce = a.GetUserString(K_Enforce) != "0",
                EvenLandings = a.GetUserString(K_Even) != "0",
                Snap = a.GetUserString(K_Snap) == "1",
                Construction = (StairConstruction)Clamp(I(a.GetUserString(K_Construction), 0), 0, 2),
                MonoTiltDeg = P(a.GetUserString(K_MonoTilt), 8.0),
                SlabThickness = P(a.GetUserString(K_SlabThk), 150.0),
                RampSlabThickness = P(a.GetUserString(K_RampSlabThk), 300.0),
                Stringer = a.GetUserString(K_Stringer) == "1",
                StringerThick = P(a.GetUserString(K_StrThick), 50.0),
                StringerDepth = P(a.GetUserString(K_StrDepth), 300.0),
                Railing = a.GetUserString(K_Railing) == "1",
                RailInset = P(a.GetUserString(K_RailInset), 50.0),
                Levels = DeserializeLevels(a.GetUserString(K_Levels)),
                Basements = I(a.GetUserString(K_Basements), 0),
                CutBelowGround = a.GetUserString(K_CutBelowGround) != "0",
                CustomLandingHeights = ParseDoubles(a.GetUserString(K_CustomLandH))
            };
        }

        /// <summary>
        /// A missing key yields an empty polyline rather than null.
        /// </summary>
        public static Polyline ReadBaseline(RhinoObject o) =>
            DeserializeBaseline(o.Attributes.GetUserString(K_Base));

        // The corners the stair was fit from, stored so a later rebake can
        // restore the exact fit. Objects without an anchor keep the old behaviour.
        public static void StampFitAnchor(ObjectAttributes attr, IEnumerable<Point3d> corners) =>
            attr.SetUserString(K_Fit, string.Join(";", corners.Select(pt => $"{D(pt.X)},{D(pt.Y)},{D(pt.Z)}")));

        /// <summary>
        /// True when the key holds any non-empty text; the points themselves are not validated
        /// here.
        /// </summary>
        public static bool IsFitAnchor(RhinoObject o) =>
            o != null && !string.IsNullOrEmpty(o.Attributes.GetUserString(K_Fit));

        /// <summary>
        /// Shares the baseline point format, so malformed entries are dropped and a missing key
        /// gives an empty array.
        /// </summary>
        public static Point3d[] ReadFitAnchor(RhinoObject o) =>
            DeserializeBaseline(o.Attributes.GetUserString(K_Fit)).ToArray();

        /// <summary>
        /// Each entry becomes label:height:count, and entries are joined with ';'. For example,
        /// ("G", 3000, 2) and ("1", 2800, 1) give "G:3000:2;1:2800:1".
        /// </summary>
        internal static string SerializeLevels(List<StoreyLevel> levels) =>
            string.Join(";", levels.Select(l =>
                $"{Sanitize(l.Label)}:{D(l.Height)}:{l.Count.ToString(CI)}"));

        internal static List<StoreyLevel> DeserializeLevels(string s)
        {
            var result = new List<StoreyLevel>();
            if (string.IsNullOrWhiteSpace(s)) return result; // caller collapses to single default
            foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(':');
                // Entries without exactly three fields are skipped, which is why labels are
                // scrubbed of ':' on write.
                if (f.Length != 3) continue;
                // An unparseable height becomes 0, which ExpandStoreys then skips. Count is forced
                // to at least 1, so a stored count of 0 reads back as 1.
                result.Add(new StoreyLevel
                {
                    Label = f[0],
                    Height = P(f[1], 0.0),
                    Count = Math.Max(1, I(f[2], 1))
                });
            }
            return result;
        }

        // Label MUST NOT contain ':' or ';' (delimiters) - we scrub them defensively.
        private static string Sanitize(string s) =>
            (s ?? "").Replace(':', ' ').Replace(';', ' ').Trim();

        /// <summary>
        /// Writes each vertex as x,y,z with points separated by ';'; the invariant culture keeps
        /// ',' free for the coordinate separator.
        /// </summary>
        private static string SerializeBaseline(Polyline pl) =>
            string.Join(";", pl.Select(pt => $"{D(pt.X)},{D(pt.Y)},{D(pt.Z)}"));

        private static Polyline DeserializeBaseline(string s)
        {
            var pl = new Polyline();
            if (string.IsNullOrWhiteSpace(s)) return pl;
            foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(',');
                // Points without exactly three parts are dropped, while a non-numeric coordinate
                // becomes 0 and the point is kept.
                if (f.Length == 3)
                    pl.Add(new Point3d(P(f[0], 0.0), P(f[1], 0.0), P(f[2], 0.0)));
            }
            return pl;
        }

        /// <summary>
        /// The "R" format gives text that parses back to the same double. Very small or large
        /// values may use exponent form such as "1E-05", which P accepts through
        /// NumberStyles.Float.
        /// </summary>
        private static string D(double v) => v.ToString("R", CI);
        /// <summary>
        /// Returns def for null, empty or unparseable text, which is how missing keys fall back to
        /// defaults.
        /// </summary>
        private static double P(string s, double def) =>
            double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : def;
        private static int I(string s, int def) =>
            int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : def;
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        internal static List<double> ParseDoubles(string s)
        {
            var result = new List<double>();
            if (string.IsNullOrWhiteSpace(s)) return result;
            // Unparseable entries are dropped silently, so "1200,x,2400" gives [1200, 2400] and
            // later positions shift down by one.
            foreach (var part in s.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(part, NumberStyles.Float, CI, out var v)) result.Add(v);
            return result;
        }
    }

    // Pure, deterministic split arithmetic used when a flight is decomposed.
    internal static class ZStairSplitMath
    {
        // Equipartition: spread `total` across `parts`, no piece differing by
        // more than 1 unit. Each piece is >= 1 only when total >= parts.
        public static int[] SplitEven(int total, int parts)
        {
            // For parts of zero or less the result is a single zero, so callers always receive at
            // least one element.
            var counts = new int[Math.Max(1, parts)];
            if (parts <= 0) return counts;
            // The first rem pieces get one extra: total 7 over 3 parts gives base 2 and remainder
            // 1, hence [3, 2, 2].
            int baseQ = total / parts;
            int rem = total % parts;
            for (int k = 0; k < parts; k++)
                counts[k] = baseQ + (k < rem ? 1 : 0);
            return counts;
        }
    }

}
