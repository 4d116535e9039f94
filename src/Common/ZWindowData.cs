/*
 * Writes every zWindow parameter onto object attributes as string user data under fixed keys, and
 * reads the values back with a default for each field. Stamp writes all keys at once, while the
 * Read methods parse one key each, or all of them in ReadParams. Invariant culture is used
 * throughout, so values round-trip regardless of the user's locale. Missing or unparseable values
 * fall back to defaults instead of throwing, and several counts are clamped on read.
 */
using System;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Stamps a zWindow onto Rhino geometry as UserStrings and reads it back.
    /// </summary>
    public static class ZWindowData
    {
        /// <summary>
        /// Under a comma-decimal locale, 2.5 is still stored as "2.5000" and parsed back correctly.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Marks an object as a window. Only the exact value "1" counts.
        /// </summary>
        const string K_Tag = "zWindow";
        const string K_Id = "zWindow:id";
        const string K_Wall = "zWindow:wall";
        const string K_WallFace = "zWindow:wallFace";
        const string K_Curve = "zWindow:curve";
        const string K_Type = "zWindow:type";
        const string K_Hinge = "zWindow:hinge";
        const string K_FrameWidth = "zWindow:frameWidth";
        const string K_FrameDepth = "zWindow:frameDepth";
        const string K_SashWidth = "zWindow:sashWidth";
        const string K_SashDepth = "zWindow:sashDepth";
        const string K_GlassThickness = "zWindow:glassThickness";
        const string K_Rows = "zWindow:rows";
        const string K_Cols = "zWindow:cols";
        const string K_Divisions = "zWindow:divisions";
        const string K_HorizontalSplit = "zWindow:horizontalSplit";
        const string K_TopSplitDistance = "zWindow:topSplitDistance";
        const string K_SpringOffset = "zWindow:springOffset";
        const string K_ArcStyle = "zWindow:arcStyle";
        const string K_RayCount = "zWindow:rayCount";
        const string K_HubRing = "zWindow:hubRing";
        const string K_OpenPercent = "zWindow:openPercent";
        const string K_Unit = "zWindow:unit";

        public static bool IsWindow(RhinoObject o)
        {
            // Null, untagged, or tagged with anything other than "1" all return false.
            return o != null && o.Attributes.GetUserString(K_Tag) == "1";
        }

        /// <summary>zWindow instance id, or Guid.Empty if missing/unparseable.</summary>
        public static Guid ReadId(RhinoObject o)
        {
            if (o == null) return Guid.Empty;
            return Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? g : Guid.Empty;
        }

        /// <summary>The wall id this window was cut into, or Guid.Empty.</summary>
        public static Guid ReadWall(RhinoObject o)
        {
            // Requires a non-null object. An absent or malformed value gives Guid.Empty.
            return Guid.TryParse(o.Attributes.GetUserString(K_Wall), out var g) ? g : Guid.Empty;
        }

        /// <summary>The wall face index, or -1 if unknown.</summary>
        public static int ReadWallFace(RhinoObject o)
        {
            // An absent or non-integer value gives -1.
            return Int(o.Attributes.GetUserString(K_WallFace), -1);
        }

        /// <summary>The chosen guiding curve, or Guid.Empty.</summary>
        public static Guid ReadCurve(RhinoObject o)
        {
            return Guid.TryParse(o.Attributes.GetUserString(K_Curve), out var g) ? g : Guid.Empty;
        }

        public static void Stamp(ObjectAttributes attr, Guid id, Guid wallId, int wallFaceIndex,
            Guid curveId, ZWindowEngine.Params p, int unitIndex)
        {
            // Guid.ToString() writes the hyphenated form that Guid.TryParse reads back in the Read
            // methods.
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            attr.SetUserString(K_Wall, wallId.ToString());
            attr.SetUserString(K_WallFace, wallFaceIndex.ToString(CI));
            attr.SetUserString(K_Curve, curveId.ToString());
            // Enums are stored as their integer values, so reading them back depends on the enum
            // numbering staying the same.
            attr.SetUserString(K_Type, ((int)p.Type).ToString(CI));
            attr.SetUserString(K_Hinge, ((int)p.Hinge).ToString(CI));
            // D rounds to four decimals, so 2.123456 is stored as "2.1235" and reads back slightly
            // changed.
            attr.SetUserString(K_FrameWidth, D(p.FrameWidth));
            attr.SetUserString(K_FrameDepth, D(p.FrameDepth));
            attr.SetUserString(K_SashWidth, D(p.SashWidth));
            attr.SetUserString(K_SashDepth, D(p.SashDepth));
            attr.SetUserString(K_GlassThickness, D(p.GlassThickness));
            attr.SetUserString(K_Rows, p.Rows.ToString(CI));
            attr.SetUserString(K_Cols, p.Cols.ToString(CI));
            attr.SetUserString(K_Divisions, p.Divisions.ToString(CI));
            // Booleans are stored as "1" or "0".
            attr.SetUserString(K_HorizontalSplit, p.HorizontalSplit ? "1" : "0");
            attr.SetUserString(K_TopSplitDistance, D(p.TopSplitDistance));
            attr.SetUserString(K_SpringOffset, D(p.SpringOffset));
            attr.SetUserString(K_ArcStyle, ((int)p.ArcStyle).ToString(CI));
            attr.SetUserString(K_RayCount, p.RayCount.ToString(CI));
            attr.SetUserString(K_HubRing, p.HubRing ? "1" : "0");
            attr.SetUserString(K_OpenPercent, D(p.OpenPercent));
            attr.SetUserString(K_Unit, unitIndex.ToString(CI));
        }

        public static ZWindowEngine.Params ReadParams(RhinoObject o)
        {
            // Each field falls back to its own default, so an object with no frame width key reads
            // FrameWidth 2.5. Rows and Cols can be 0 but never negative, while Divisions and
            // RayCount are held at 1 or more. A missing HorizontalSplit reads false, but a missing
            // HubRing reads true because only "0" turns it off. OpenPercent is clamped to 0–100,
            // so a stored 150 reads back as 100.
            var a = o.Attributes;
            return new ZWindowEngine.Params
            {
                Type = (WindowType)Int(a.GetUserString(K_Type), 0),
                Hinge = (HingeDir)Int(a.GetUserString(K_Hinge), 0),
                FrameWidth = P(a.GetUserString(K_FrameWidth), 2.5),
                FrameDepth = P(a.GetUserString(K_FrameDepth), 4.0),
                SashWidth = P(a.GetUserString(K_SashWidth), 2.0),
                SashDepth = P(a.GetUserString(K_SashDepth), 2.0),
                GlassThickness = P(a.GetUserString(K_GlassThickness), 0.25),
                Rows = Math.Max(0, Int(a.GetUserString(K_Rows), 1)),
                Cols = Math.Max(0, Int(a.GetUserString(K_Cols), 1)),
                Divisions = Math.Max(1, Int(a.GetUserString(K_Divisions), 1)),
                HorizontalSplit = a.GetUserString(K_HorizontalSplit) == "1",
                TopSplitDistance = P(a.GetUserString(K_TopSplitDistance), 12.0),
                SpringOffset = P(a.GetUserString(K_SpringOffset), 0.0),
                ArcStyle = (ArcStyle)Int(a.GetUserString(K_ArcStyle), 0),
                RayCount = Math.Max(1, Int(a.GetUserString(K_RayCount), 3)),
                HubRing = a.GetUserString(K_HubRing) != "0",
                OpenPercent = Math.Clamp(P(a.GetUserString(K_OpenPercent), 0.0), 0, 100),
            };
        }

        public static int ReadUnit(RhinoObject o)
        {
            // A missing unit reads as 1, and any other integer is forced into 0..1, so 7 reads as
            // 1 and -3 as 0.
            return Clamp(Int(o.Attributes.GetUserString(K_Unit), 1), 0, 1);
        }

        static string D(double v) { return v.ToString("F4", CI); }
        static double P(string s, double def)
        {
            // A null or non-numeric string fails TryParse and returns def. Exponent forms such as
            // "1e-3" are accepted.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, CI, out var v) ? v : def;
        }
        static int Int(string s, int def)
        {
            return int.TryParse(s, System.Globalization.NumberStyles.Integer, CI, out var v) ? v : def;
        }
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
