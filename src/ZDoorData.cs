/*
 * Stores a door's identity, wall link, base point and every ZDoorEngine.Params value as user
 * strings on Rhino object attributes, and reads them back. Stamp writes all keys in one pass:
 * numbers go through invariant culture with four decimals, enums as integers, and booleans as "1"
 * or "0". The readers never throw on absent or malformed text. Each falls back to a fixed default,
 * and integer enum values are clamped into range, so an object stamped by Stamp or edited by hand
 * still yields a usable Params.
 */
using System;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZDoorData
    {
        /// <summary>
        /// The value "1" under this key marks an object as a door. Every other key shares the
        /// "zDoor:" prefix.
        /// </summary>
        const string K_Tag = "zDoor";
        const string K_Id = "zDoor:id";
        const string K_Wall = "zDoor:wall";
        const string K_WallFace = "zDoor:wallFace";
        const string K_BaseX = "zDoor:baseX";
        const string K_BaseY = "zDoor:baseY";
        const string K_BaseZ = "zDoor:baseZ";
        const string K_Type = "zDoor:type";
        const string K_Width = "zDoor:width";
        const string K_Height = "zDoor:height";
        const string K_FrameWidth = "zDoor:frameWidth";
        const string K_FrameDepth = "zDoor:frameDepth";
        const string K_PanelThickness = "zDoor:panelThickness";
        const string K_Hinge = "zDoor:hinge";
        const string K_Swing = "zDoor:swing";
        const string K_OpenPercent = "zDoor:openPercent";
        const string K_Unit = "zDoor:unit";
        const string K_HasGlass = "zDoor:hasGlass";
        const string K_GlassThickness = "zDoor:glassThickness";
        const string K_GlassInsetLeft = "zDoor:glassInsetLeft";
        const string K_GlassInsetRight = "zDoor:glassInsetRight";
        const string K_GlassInsetTop = "zDoor:glassInsetTop";
        const string K_GlassInsetBottom = "zDoor:glassInsetBottom";
        const string K_HasTransom = "zDoor:hasTransom";
        const string K_TransomHeight = "zDoor:transomHeight";
        const string K_Sidelight = "zDoor:sidelight";
        const string K_SidelightWidth = "zDoor:sidelightWidth";
        const string K_Handle = "zDoor:handle";
        const string K_HandleHeight = "zDoor:handleHeight";
        const string K_PullLength = "zDoor:pullLength";

        /// <summary>
        /// Stamp and the parsers share this culture, so a value written as "2.5000" reads back the
        /// same under any user locale.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// True only for the exact string "1". A null object gives false.
        /// </summary>
        public static bool IsDoor(RhinoObject? o)
            => o != null && o.Attributes.GetUserString(K_Tag) == "1";

        /// <summary>
        /// A null object, a missing key or malformed text all give Guid.Empty.
        /// </summary>
        public static Guid ReadId(RhinoObject? o)
            => o != null && Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? g : Guid.Empty;

        /// <summary>
        /// Unlike ReadId, the object must be non-null. An absent or malformed wall id gives
        /// Guid.Empty.
        /// </summary>
        public static Guid ReadWall(RhinoObject o)
            => Guid.TryParse(o.Attributes.GetUserString(K_Wall), out var g) ? g : Guid.Empty;

        /// <summary>
        /// Gives -1 when the face index is missing or is not an integer.
        /// </summary>
        public static int ReadWallFace(RhinoObject o) => I(o.Attributes.GetUserString(K_WallFace), -1);

        /// <summary>
        /// Each coordinate falls back to 0 on its own, so one lost key moves the point only along
        /// that axis.
        /// </summary>
        public static Point3d ReadBasePoint(RhinoObject o)
        {
            var a = o.Attributes;
            return new Point3d(P(a.GetUserString(K_BaseX), 0), P(a.GetUserString(K_BaseY), 0), P(a.GetUserString(K_BaseZ), 0));
        }

        /// <summary>
        /// Overwrites every door key on the given attributes. Doubles are rounded by D, so a width
        /// of 32.123456 is stored as "32.1235" and reads back as 32.1235.
        /// </summary>
        public static void Stamp(ObjectAttributes attr, Guid id, Guid wallId, int wallFaceIndex,
            Point3d basePoint, ZDoorEngine.Params p, int unitIndex)
        {
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, id.ToString());
            attr.SetUserString(K_Wall, wallId.ToString());
            attr.SetUserString(K_WallFace, wallFaceIndex.ToString(CI));
            attr.SetUserString(K_BaseX, D(basePoint.X));
            attr.SetUserString(K_BaseY, D(basePoint.Y));
            attr.SetUserString(K_BaseZ, D(basePoint.Z));
            attr.SetUserString(K_Type, ((int)p.Type).ToString(CI));
            attr.SetUserString(K_Width, D(p.Width));
            attr.SetUserString(K_Height, D(p.Height));
            attr.SetUserString(K_FrameWidth, D(p.FrameWidth));
            attr.SetUserString(K_FrameDepth, D(p.FrameDepth));
            attr.SetUserString(K_PanelThickness, D(p.PanelThickness));
            attr.SetUserString(K_Hinge, ((int)p.Hinge).ToString(CI));
            attr.SetUserString(K_Swing, ((int)p.Swing).ToString(CI));
            attr.SetUserString(K_OpenPercent, D(p.OpenPercent));
            attr.SetUserString(K_Unit, unitIndex.ToString(CI));
            attr.SetUserString(K_HasGlass, p.HasGlass ? "1" : "0");
            attr.SetUserString(K_GlassThickness, D(p.GlassThickness));
            attr.SetUserString(K_GlassInsetLeft, D(p.GlassInsetLeft));
            attr.SetUserString(K_GlassInsetRight, D(p.GlassInsetRight));
            attr.SetUserString(K_GlassInsetTop, D(p.GlassInsetTop));
            attr.SetUserString(K_GlassInsetBottom, D(p.GlassInsetBottom));
            attr.SetUserString(K_HasTransom, p.HasTransom ? "1" : "0");
            attr.SetUserString(K_TransomHeight, D(p.TransomHeight));
            attr.SetUserString(K_Sidelight, ((int)p.Sidelight).ToString(CI));
            attr.SetUserString(K_SidelightWidth, D(p.SidelightWidth));
            attr.SetUserString(K_Handle, ((int)p.Handle).ToString(CI));
            attr.SetUserString(K_HandleHeight, D(p.HandleHeight));
            attr.SetUserString(K_PullLength, D(p.PullLength));
        }

        /// <summary>
        /// Every field falls back to its default when the key is missing or unparseable. Enum
        /// integers are clamped rather than rejected: a stored type "7" becomes Clamp(7, 0, 1) = 1,
        /// and a handle of "9" becomes 5. Handle defaults to 1, not 0. Sidelight accepts 0 to 3.
        /// OpenPercent is clamped to 0–100, so "150" reads as 100. The booleans are true only for
        /// the exact string "1", so a missing key reads as false.
        /// </summary>
        public static ZDoorEngine.Params ReadParams(RhinoObject o)
        {
            var a = o.Attributes;
            return new ZDoorEngine.Params
            {
                Type = (DoorType)Clamp(I(a.GetUserString(K_Type), 0), 0, 1),
                Width = P(a.GetUserString(K_Width), 32),
                Height = P(a.GetUserString(K_Height), 80),
                FrameWidth = P(a.GetUserString(K_FrameWidth), 2.5),
                FrameDepth = P(a.GetUserString(K_FrameDepth), 4),
                PanelThickness = P(a.GetUserString(K_PanelThickness), 1.75),
                Hinge = (DoorHingeDir)Clamp(I(a.GetUserString(K_Hinge), 0), 0, 1),
                Swing = (DoorSwingDir)Clamp(I(a.GetUserString(K_Swing), 0), 0, 1),
                OpenPercent = Math.Clamp(P(a.GetUserString(K_OpenPercent), 0), 0, 100),
                HasGlass = a.GetUserString(K_HasGlass) == "1",
                GlassThickness = P(a.GetUserString(K_GlassThickness), 0.25),
                GlassInsetLeft = P(a.GetUserString(K_GlassInsetLeft), 4),
                GlassInsetRight = P(a.GetUserString(K_GlassInsetRight), 4),
                GlassInsetTop = P(a.GetUserString(K_GlassInsetTop), 4),
                GlassInsetBottom = P(a.GetUserString(K_GlassInsetBottom), 4),
                HasTransom = a.GetUserString(K_HasTransom) == "1",
                TransomHeight = P(a.GetUserString(K_TransomHeight), 12),
                Sidelight = (SidelightMode)Clamp(I(a.GetUserString(K_Sidelight), 0), 0, 3),
                SidelightWidth = P(a.GetUserString(K_SidelightWidth), 12),
                Handle = (HandleStyle)Clamp(I(a.GetUserString(K_Handle), 1), 0, 5),
                HandleHeight = P(a.GetUserString(K_HandleHeight), 38),
                PullLength = P(a.GetUserString(K_PullLength), 0)
            };
        }

        /// <summary>
        /// Defaults to 1 and is clamped to 0–1, so "5" gives 1 and "-2" gives 0.
        /// </summary>
        public static int ReadUnit(RhinoObject o) => Clamp(I(o.Attributes.GetUserString(K_Unit), 1), 0, 1);

        /// <summary>
        /// Fixed four decimals in invariant culture, such as 0.25 becoming "0.2500".
        /// </summary>
        static string D(double v) => v.ToString("F4", CI);
        /// <summary>
        /// Null or unparseable text returns the default. NumberStyles.Float accepts a sign, a
        /// decimal point and an exponent, but not thousands separators.
        /// </summary>
        static double P(string? s, double def) => double.TryParse(s, NumberStyles.Float, CI, out double v) ? v : def;
        static int I(string? s, int def) => int.TryParse(s, NumberStyles.Integer, CI, out int v) ? v : def;
        /// <summary>
        /// Returns lo when v is below it, hi when above, otherwise v, for example Clamp(3, 0, 1) =
        /// 1.
        /// </summary>
        static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
