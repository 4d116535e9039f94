/*
 * Saves spiral-stair settings as string user strings on Rhino object attributes and reads them
 * back into a ZSpiralStairParams. Stamp writes the tag, build id, every persisted parameter and
 * the two edge points; ReadParams, ReadEdgeA/B and ReadId read them back. StampFitAnchor and
 * ReadFitAnchor handle a selection polyline under its own key, separate from Stamp. Every number
 * is written with invariant culture and round-trip formatting, so the separators ',', ':' and ';'
 * are never confused with a decimal point. Missing or unparseable values fall back to defaults
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Stamping/reading spiral-stair anchor data on the host stair object.
    /// The user's original two edge points plus all numeric parameters are stashed on
    /// the host's own UserStrings and read back for Adjust.</summary>
    public static class ZSpiralStairData
    {
        public const string LayerName = "zSpiralStair";

        /// <summary>
        /// IsSpiralStair recognises a stamped object by this key holding exactly "1".
        /// </summary>
        const string K_Tag = "zSpiral";
        const string K_Id = "zSpiral:id";
        const string K_Radius = "zSpiral:radius";
        const string K_H = "zSpiral:h";
        const string K_Target = "zSpiral:target";
        const string K_Going = "zSpiral:going";
        const string K_Width = "zSpiral:width";
        const string K_TreadT = "zSpiral:treadThk";
        const string K_RiserT = "zSpiral:riserThk";
        const string K_Nosing = "zSpiral:nosing";
        const string K_CW = "zSpiral:cw";
        const string K_Flip = "zSpiral:flip";
        const string K_Code = "zSpiral:code";
        const string K_Construction = "zSpiral:construction";
        // In-panel construction params (per-method, persisted).
        const string K_SlabThk = "zSpiral:slabThk";
        const string K_RampThk = "zSpiral:rampThk";
        const string K_PlatWidth = "zSpiral:platWidth";
        const string K_Trim = "zSpiral:trim";
        const string K_Landing = "zSpiral:landing";
        const string K_EvenLandings = "zSpiral:evenLandings";
        const string K_LandingLeadTread = "zSpiral:landingLeadTread";
        /// <summary>
        /// Joined with ','. Invariant formatting never writes a comma as a decimal separator, so
        /// the list splits back cleanly.
        /// </summary>
        const string K_CustomLandH = "zSpiral:customLandH"; // comma list
        const string K_StrIn = "zSpiral:strIn";
        const string K_StrOut = "zSpiral:strOut";
        const string K_StrThk = "zSpiral:strThk";
        const string K_StrDepth = "zSpiral:strDepth";
        const string K_RailIn = "zSpiral:railIn";
        const string K_RailOut = "zSpiral:railOut";
        const string K_RailInset = "zSpiral:railInset";
        /// <summary>
        /// Labels go through Sanitize, which replaces ':' and ';' so these separators stay
        /// unambiguous.
        /// </summary>
        const string K_Levels = "zSpiral:levels";       // "label:height:count;…"
        const string K_Basements = "zSpiral:basements"; // basement storey count
        const string K_EdgeA = "zSpiral:edgeA";         // "x,y,z"
        const string K_EdgeB = "zSpiral:edgeB";
        /// <summary>
        /// Points are separated by ';' and coordinates by ','; an empty value counts as not stamped
        /// in IsFitAnchor.
        /// </summary>
        const string K_Fit = "zSpiral:fitAnchor";       // "x,y,z;x,y,z" selection polyline

        /// <summary>
        /// Invariant culture gives a '.' decimal separator on every machine, so values written
        /// under one locale parse under another.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static bool IsSpiralStair(RhinoObject o)
        {
            // Any value other than "1", including an absent key, is not treated as a spiral stair.
            return o != null && o.Attributes.GetUserString(K_Tag) == "1";
        }

        /// <summary>Read the stamped build Id, or Guid.Empty when not a managed build.</summary>
        public static Guid ReadId(RhinoObject o)
        {
            if (o == null) return Guid.Empty;
            // Guid.TryParse fails on a null or malformed string, so unstamped objects give
            // Guid.Empty.
            return Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? g : Guid.Empty;
        }

        /// <summary>Stamp a freshly-built managed host body with the build id + all user
        /// params + original edges.</summary>
        public static void Stamp(ObjectAttributes attr, Guid id,
            ZSpiralStairParams p, Point3d edgeA, Point3d edgeB)
        {
            // Booleans are written as "1"/"0" and enums as their integer values; Debug is not
            // persisted.
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            attr.SetUserString(K_Radius, D(p.Radius));
            attr.SetUserString(K_H, D(p.Height));
            attr.SetUserString(K_Target, D(p.TargetRiser));
            attr.SetUserString(K_Going, D(p.Going));
            attr.SetUserString(K_Width, D(p.Width));
            attr.SetUserString(K_TreadT, D(p.TreadThick));
            attr.SetUserString(K_RiserT, D(p.RiserThick));
            attr.SetUserString(K_Nosing, D(p.Nosing));
            attr.SetUserString(K_CW, p.Clockwise ? "1" : "0");
            attr.SetUserString(K_Flip, p.FlipSide ? "1" : "0");
            // ReadParams clamps this stored integer to 0..11, and Construction to 0..RcSlab, so
            // out-of-range values still map to a declared member.
            attr.SetUserString(K_Code, ((int)p.Code).ToString(CI));
            attr.SetUserString(K_Construction, ((int)p.Construction).ToString(CI));
            attr.SetUserString(K_SlabThk, D(p.SlabThickness));
            attr.SetUserString(K_RampThk, D(p.RampThickness));
            attr.SetUserString(K_PlatWidth, D(p.PlatformWidth));
            attr.SetUserString(K_Trim, p.TrimPlatform ? "1" : "0");
            attr.SetUserString(K_Landing, p.Landing ? "1" : "0");
            attr.SetUserString(K_EvenLandings, p.EvenLandings ? "1" : "0");
            attr.SetUserString(K_LandingLeadTread, p.LandingLeadingTread ? "1" : "0");
            // An empty list writes an empty string, which ParseDoubles reads back as an empty
            // list.
            attr.SetUserString(K_CustomLandH, string.Join(",", p.CustomLandingHeights.Select(D)));
            attr.SetUserString(K_StrIn, p.StringerIn ? "1" : "0");
            attr.SetUserString(K_StrOut, p.StringerOut ? "1" : "0");
            attr.SetUserString(K_StrThk, D(p.StringerThick));
            attr.SetUserString(K_StrDepth, D(p.StringerDepth));
            attr.SetUserString(K_RailIn, p.RailingIn ? "1" : "0");
            attr.SetUserString(K_RailOut, p.RailingOut ? "1" : "0");
            attr.SetUserString(K_RailInset, D(p.RailInset));
            attr.SetUserString(K_Levels, SerializeLevels(p.Levels));
            attr.SetUserString(K_Basements, p.Basements.ToString(CI));
            // Written as exactly three comma-separated parts, which is the form ReadPoint
            // requires.
            attr.SetUserString(K_EdgeA, $"{D(edgeA.X)},{D(edgeA.Y)},{D(edgeA.Z)}");
            attr.SetUserString(K_EdgeB, $"{D(edgeB.X)},{D(edgeB.Y)},{D(edgeB.Z)}");
        }

        public static ZSpiralStairParams ReadParams(RhinoObject o)
        {
            // o must not be null, because its Attributes are read directly.
            var a = o.Attributes;
            // Each missing key falls back to the same default as the ZSpiralStairParams field
            // initializer. TrimPlatform and EvenLandings test != "0", so they read as true when
            // absent. The other flags test == "1", so they read as false when absent. A bad
            // Basements value becomes 0.
            return new ZSpiralStairParams
            {
                Radius = P(a.GetUserString(K_Radius), 300.0),
                Height = P(a.GetUserString(K_H), 3000.0),
                TargetRiser = P(a.GetUserString(K_Target), 175.0),
                Going = P(a.GetUserString(K_Going), 280.0),
                Width = P(a.GetUserString(K_Width), 1000.0),
                TreadThick = P(a.GetUserString(K_TreadT), 50.0),
                RiserThick = P(a.GetUserString(K_RiserT), 20.0),
                Nosing = P(a.GetUserString(K_Nosing), 25.0),
                Clockwise = a.GetUserString(K_CW) == "1",
                FlipSide = a.GetUserString(K_Flip) == "1",
                Code = (StairCodeStd)Clamp(I(a.GetUserString(K_Code), 1), 0, 11),
                Construction = (StairConstruction)Clamp(I(a.GetUserString(K_Construction), 0), 0, (int)StairConstruction.RcSlab),
                SlabThickness = P(a.GetUserString(K_SlabThk), 150.0),
                RampThickness = P(a.GetUserString(K_RampThk), 150.0),
                PlatformWidth = P(a.GetUserString(K_PlatWidth), 1100.0),
                TrimPlatform = a.GetUserString(K_Trim) != "0",
                Landing = a.GetUserString(K_Landing) == "1",
                EvenLandings = a.GetUserString(K_EvenLandings) != "0",
                LandingLeadingTread = a.GetUserString(K_LandingLeadTread) == "1",
                CustomLandingHeights = ParseDoubles(a.GetUserString(K_CustomLandH)),
                StringerIn = a.GetUserString(K_StrIn) == "1",
                StringerOut = a.GetUserString(K_StrOut) == "1",
                StringerThick = P(a.GetUserString(K_StrThk), 50.0),
                StringerDepth = P(a.GetUserString(K_StrDepth), 300.0),
                RailingIn = a.GetUserString(K_RailIn) == "1",
                RailingOut = a.GetUserString(K_RailOut) == "1",
                RailInset = P(a.GetUserString(K_RailInset), 50.0),
                Levels = DeserializeLevels(a.GetUserString(K_Levels)),
                Basements = I(a.GetUserString(K_Basements), 0)
            };
        }

        /// <summary>Read back the original selection edge points.</summary>
        public static Point3d ReadEdgeA(RhinoObject o)
        {
            // A missing or malformed value returns Point3d.Origin, not an error.
            return ReadPoint(o.Attributes.GetUserString(K_EdgeA));
        }

        public static Point3d ReadEdgeB(RhinoObject o)
        {
            return ReadPoint(o.Attributes.GetUserString(K_EdgeB));
        }

        // ---- Full-fit re-edit (captured selection polyline)

        /// <summary>Store the raw selection polyline on the new stair so a future Re-edit can
        /// replay the fit.</summary>
        public static void StampFitAnchor(ObjectAttributes attr, IEnumerable<Point3d> pts)
        {
            // An empty sequence writes an empty string, which IsFitAnchor then reports as
            // unstamped.
            attr.SetUserString(K_Fit,
                string.Join(";", pts.Select(pt => $"{D(pt.X)},{D(pt.Y)},{D(pt.Z)}")));
        }

        /// <summary>True if this object carries the captured build's fit anchor.</summary>
        public static bool IsFitAnchor(RhinoObject o)
        {
            return o != null && !string.IsNullOrEmpty(o.Attributes.GetUserString(K_Fit));
        }

        /// <summary>Read the stored selection polyline (empty if unstamped/legacy).</summary>
        public static Point3d[] ReadFitAnchor(RhinoObject o)
        {
            var s = o.Attributes.GetUserString(K_Fit);
            var list = new List<Point3d>();
            if (string.IsNullOrWhiteSpace(s)) return list.ToArray();
            // Empty parts are skipped. A malformed part becomes Origin rather than being dropped,
            // so it still takes a slot in the array.
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                list.Add(ReadPoint(part));
            return list.ToArray();
        }

        // ---- small serialize/parse helpers ------------------------------------

        static string SerializeLevels(List<StoreyLevel> levels)
        {
            // For example, label "Ground:1", height 3000 and count 2 serialize as "Ground
            // 1:3000:2".
            return string.Join(";", levels.Select(l =>
                $"{Sanitize(l.Label)}:{D(l.Height)}:{l.Count.ToString(CI)}"));
        }

        static List<StoreyLevel> DeserializeLevels(string s)
        {
            var list = new List<StoreyLevel>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only entries with exactly three fields are kept. A bad height becomes 0, and the
                // count is forced to at least 1, so "A:x:0" reads as height 0, count 1.
                var f = part.Split(':');
                if (f.Length == 3)
                    list.Add(new StoreyLevel(f[0], P(f[1], 0.0), Math.Max(1, I(f[2], 1))));
            }
            return list;
        }

        /// <summary>
        /// A null label becomes empty. Separator characters turn into spaces and the ends are
        /// trimmed.
        /// </summary>
        static string Sanitize(string s) => (s ?? "").Replace(':', ' ').Replace(';', ' ').Trim();

        static Point3d ReadPoint(string s)
        {
            // The origin is the fallback for null, blank or wrong-arity input; an unparseable
            // coordinate alone becomes 0.
            if (string.IsNullOrWhiteSpace(s)) return Point3d.Origin;
            var t = s.Split(',');
            if (t.Length != 3) return Point3d.Origin;
            return new Point3d(P(t[0], 0.0), P(t[1], 0.0), P(t[2], 0.0));
        }

        /// <summary>
        /// The "R" format round-trips, so P reads back the same double that was written.
        /// </summary>
        static string D(double v) => v.ToString("R", CI);
        static double P(string s, double def)
        {
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separators. Null or blank input returns def.
            return double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : def;
        }
        static List<double> ParseDoubles(string s)
        {
            var list = new List<double>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            // Unparseable entries are silently skipped, so "1,x,3" reads back as [1, 3].
            foreach (var part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(part, NumberStyles.Float, CI, out var v)) list.Add(v);
            return list;
        }
        static int I(string s, int def)
        {
            // NumberStyles.Integer rejects decimals, so "2.0" falls back to def.
            return int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : def;
        }
        /// <summary>
        /// Bounds are inclusive. With 0..11, a stored code of 15 reads as 11 and -3 reads as 0.
        /// </summary>
        static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
