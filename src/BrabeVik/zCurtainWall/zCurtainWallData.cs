using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Parameter bridge for zCurtainWall: reads and writes the curtain-wall UserText keys.
/// 幕墙参数读写：标记键 / 几何参数键 / 竖梃与玻璃段 / 连续曲线列表键 全部见下方常量。
/// </summary>
public static class ZCurtainWallData
{
    /// <summary>Layer holding curtain-wall records. / 幕墙记录 layer。</summary>
    public const string LayerName = "zCurtainWall";

    // UserText keys.
    private const string K_Tag = "zCurtainWall";
    private const string K_Id = "zCurtainWall:id";                  // solution id
    private const string K_Anchor = "zCurtainWall:anchor";           // anchor marker
    private const string K_Height = "zCurtainWall:height";
    private const string K_FlipInOut = "zCurtainWall:flipInOut";
    private const string K_Linearize = "zCurtainWall:linearize";
    private const string K_StoryHeights = "zCurtainWall:storyHeights";
    private const string K_SlabThk = "zCurtainWall:slabThk";
    private const string K_HorizMode = "zCurtainWall:hMode";
    private const string K_HorizCount = "zCurtainWall:hCount";
    private const string K_HorizSpacing = "zCurtainWall:hSpacing";
    private const string K_HorizEvenFit = "zCurtainWall:hEvenFit";
    private const string K_VertMode = "zCurtainWall:vMode";
    private const string K_VertCount = "zCurtainWall:vCount";
    private const string K_VertSpacing = "zCurtainWall:vSpacing";
    private const string K_VertUseCustom = "zCurtainWall:vUseCustom";
    private const string K_VertCustom = "zCurtainWall:vCustom";
    private const string K_GroundVertCustom = "zCurtainWall:groundVCustom";
    private const string K_TypicalVertCustom = "zCurtainWall:typicalVCustom";
    private const string K_MullionOn = "zCurtainWall:mullionOn";
    private const string K_MullionW = "zCurtainWall:mullionW";
    private const string K_MullionD = "zCurtainWall:mullionD";
    private const string K_TransomOn = "zCurtainWall:transomOn";
    private const string K_TransomW = "zCurtainWall:transomW";
    private const string K_TransomD = "zCurtainWall:transomD";
    private const string K_GlassThk = "zCurtainWall:glassThk";
    private const string K_SiliconeOn = "zCurtainWall:siliconeOn";
    private const string K_SiliconeW = "zCurtainWall:siliconeW";
    private const string K_CapOn = "zCurtainWall:capOn";
    private const string K_CapW = "zCurtainWall:capW";
    private const string K_CapD = "zCurtainWall:capD";
    private const string K_TransomSiliconeOn = "zCurtainWall:transomSiliconeOn";
    private const string K_TransomSiliconeW = "zCurtainWall:transomSiliconeW";
    private const string K_TransomCapOn = "zCurtainWall:transomCapOn";
    private const string K_TransomCapW = "zCurtainWall:transomCapW";
    private const string K_TransomCapD = "zCurtainWall:transomCapD";
    private const string K_Curves = "zCurtainWall:curves";   // nested NURBS payload

    /// <summary>
    /// Only the exact value "1" counts. Any other text, or no key at all, is not a curtain wall.
    /// </summary>
    public static bool IsCurtainWall(RhinoObject o) =>
        o != null && o.Attributes.GetUserString(K_Tag) == "1";

    public static bool IsAnchor(RhinoObject o) =>
        o != null && o.Attributes.GetUserString(K_Anchor) == "1";

    /// <summary>Mark these attributes as the anchor.</summary>
    public static void MarkAnchor(ObjectAttributes attr) =>
        attr.SetUserString(K_Anchor, "1");

    /// <summary>
    /// A missing or malformed id reads as Guid.Empty.
    /// </summary>
    public static Guid ReadId(RhinoObject o) =>
        o == null || !Guid.TryParse(o.Attributes.GetUserString(K_Id), out var g) ? Guid.Empty : g;

    // ── stamp (write) / 写入 ───────────────────────────────────────────

    public static void StampPath(ObjectAttributes attr, Guid id, ZCurtainWallEngine.Params p, IEnumerable<Curve> curves)
    {
        // Every key is written on each stamp, so restamping replaces the whole record. Null curves
        // are skipped by SerializeCurveList.
        attr.SetUserString(K_Tag, "1");
        attr.SetUserString(K_Id, id.ToString());
        attr.SetUserString(K_Height, D(p.Height));
        attr.SetUserString(K_FlipInOut, p.FlipInOut ? "1" : "0");
        attr.SetUserString(K_Linearize, p.Linearize ? "1" : "0");
        attr.SetUserString(K_StoryHeights, SerializeStoryHeights(p.StoryHeights));
        attr.SetUserString(K_SlabThk, D(p.SlabThickness));
        // Modes are stored as their integer value. ReadParams clamps them to 0..1 on the way back.
        attr.SetUserString(K_HorizMode, ((int)p.HorizMode).ToString(CI));
        attr.SetUserString(K_HorizCount, p.HorizCount.ToString(CI));
        attr.SetUserString(K_HorizSpacing, D(p.HorizSpacing));
        attr.SetUserString(K_HorizEvenFit, p.HorizEvenFit ? "1" : "0");
        attr.SetUserString(K_VertMode, ((int)p.VertMode).ToString(CI));
        attr.SetUserString(K_VertCount, p.VertCount.ToString(CI));
        attr.SetUserString(K_VertSpacing, D(p.VertSpacing));
        attr.SetUserString(K_VertUseCustom, p.VertUseCustom ? "1" : "0");
        attr.SetUserString(K_VertCustom, SerializeVertCustom(p.VertCustom));
        attr.SetUserString(K_GroundVertCustom, SerializeVertCustom(p.GroundVertCustom));
        attr.SetUserString(K_TypicalVertCustom, SerializeVertCustom(p.TypicalVertCustom));
        attr.SetUserString(K_MullionOn, p.MullionOn ? "1" : "0");
        attr.SetUserString(K_MullionW, D(p.MullionWidth));
        attr.SetUserString(K_MullionD, D(p.MullionDepth));
        attr.SetUserString(K_TransomOn, p.TransomOn ? "1" : "0");
        attr.SetUserString(K_TransomW, D(p.TransomWidth));
        attr.SetUserString(K_TransomD, D(p.TransomDepth));
        attr.SetUserString(K_GlassThk, D(p.GlassThickness));
        attr.SetUserString(K_SiliconeOn, p.SiliconeOn ? "1" : "0");
        attr.SetUserString(K_SiliconeW, D(p.SiliconeWidth));
        attr.SetUserString(K_CapOn, p.CapOn ? "1" : "0");
        attr.SetUserString(K_CapW, D(p.CapWidth));
        attr.SetUserString(K_CapD, D(p.CapDepth));
        attr.SetUserString(K_TransomSiliconeOn, p.TransomSiliconeOn ? "1" : "0");
        attr.SetUserString(K_TransomSiliconeW, D(p.TransomSiliconeWidth));
        attr.SetUserString(K_TransomCapOn, p.TransomCapOn ? "1" : "0");
        attr.SetUserString(K_TransomCapW, D(p.TransomCapWidth));
        attr.SetUserString(K_TransomCapD, D(p.TransomCapDepth));
        attr.SetUserString(K_Curves, SerializeCurveList(curves));
    }

    // ── read / 读取 ──────────────────────────────────────────────────

    public static ZCurtainWallEngine.Params ReadParams(RhinoObject o)
    {
        var a = o.Attributes;
        var d = new ZCurtainWallEngine.Params();
        // Missing keys fall back in three ways. FlipInOut becomes false, and Linearize takes the
        // Params default. Every flag compared with != "0" becomes true. The modes become 0
        // whatever Params holds.
        return new ZCurtainWallEngine.Params
        {
            Height = P(a.GetUserString(K_Height), d.Height),
            FlipInOut = a.GetUserString(K_FlipInOut) == "1",
            Linearize = a.GetUserString(K_Linearize) is { } v ? v == "1" : d.Linearize,
            StoryHeights = DeserializeStoryHeights(a.GetUserString(K_StoryHeights)),
            SlabThickness = P(a.GetUserString(K_SlabThk), d.SlabThickness),
            HorizMode = (GridMode)Clamp(I(a.GetUserString(K_HorizMode), 0), 0, 1),
            HorizCount = I(a.GetUserString(K_HorizCount), d.HorizCount),
            HorizSpacing = P(a.GetUserString(K_HorizSpacing), d.HorizSpacing),
            HorizEvenFit = a.GetUserString(K_HorizEvenFit) != "0",
            VertMode = (GridMode)Clamp(I(a.GetUserString(K_VertMode), 0), 0, 1),
            VertCount = I(a.GetUserString(K_VertCount), d.VertCount),
            VertSpacing = P(a.GetUserString(K_VertSpacing), d.VertSpacing),
            VertUseCustom = a.GetUserString(K_VertUseCustom) != "0",
            VertCustom = DeserializeVertCustom(a.GetUserString(K_VertCustom)),
            GroundVertCustom = DeserializeVertCustom(a.GetUserString(K_GroundVertCustom)),
            TypicalVertCustom = DeserializeVertCustom(a.GetUserString(K_TypicalVertCustom)),
            MullionOn = a.GetUserString(K_MullionOn) != "0",
            MullionWidth = P(a.GetUserString(K_MullionW), d.MullionWidth),
            MullionDepth = P(a.GetUserString(K_MullionD), d.MullionDepth),
            TransomOn = a.GetUserString(K_TransomOn) != "0",
            TransomWidth = P(a.GetUserString(K_TransomW), d.TransomWidth),
            TransomDepth = P(a.GetUserString(K_TransomD), d.TransomDepth),
            GlassThickness = P(a.GetUserString(K_GlassThk), d.GlassThickness),
            SiliconeOn = a.GetUserString(K_SiliconeOn) != "0",
            SiliconeWidth = P(a.GetUserString(K_SiliconeW), d.SiliconeWidth),
            CapOn = a.GetUserString(K_CapOn) != "0",
            CapWidth = P(a.GetUserString(K_CapW), d.CapWidth),
            CapDepth = P(a.GetUserString(K_CapD), d.CapDepth),
            TransomSiliconeOn = a.GetUserString(K_TransomSiliconeOn) != "0",
            TransomSiliconeWidth = P(a.GetUserString(K_TransomSiliconeW), d.TransomSiliconeWidth),
            TransomCapOn = a.GetUserString(K_TransomCapOn) != "0",
            TransomCapWidth = P(a.GetUserString(K_TransomCapW), d.TransomCapWidth),
            TransomCapDepth = P(a.GetUserString(K_TransomCapD), d.TransomCapDepth),
        };
    }

    /// <summary>Line-mode payload: the stored path curves.</summary>
    public static List<Curve> ReadCurves(RhinoObject o) =>
        DeserializeCurveList(o.Attributes.GetUserString(K_Curves));

    // ── codecs / 编解码 ────────────────────────────────────────────────

    // Curves travel as a compact nested text payload (degree;periodic|pts|knots), joined with '~'.
    internal static string SerializeCurveList(IEnumerable<Curve> curves)
    {
        // Curves are written in the order given, and that order is what DeserializeCurveList
        // returns.
        var parts = curves.Where(c => c != null).Select(SerializeCurve);
        return string.Join("~", parts);
    }

    /// <summary>
    /// A null or blank payload gives an empty list, not null.
    /// </summary>
    internal static List<Curve> DeserializeCurveList(string? s)
    {
        var list = new List<Curve>();
        if (string.IsNullOrWhiteSpace(s)) return list;
        // Unreadable parts are dropped, so the returned list can be shorter than the list that was
        // stamped.
        foreach (var part in s.Split('~', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = DeserializeCurve(part);
            if (c != null) list.Add(c);
        }
        return list;
    }

    private static string SerializeCurve(Curve curve)
    {
        var nc = curve.ToNurbsCurve();
        // A curve with no NURBS form yields "", which the join leaves as an empty entry such as
        // "a~~b". DeserializeCurveList drops that entry with RemoveEmptyEntries.
        if (nc == null) return "";
        var sb = new StringBuilder();
        sb.Append(nc.Degree.ToString(CI)).Append(';').Append(nc.IsPeriodic ? "1" : "0").Append('|');
        for (var i = 0; i < nc.Points.Count; i++)
        {
            var cp = nc.Points[i];
            if (i > 0) sb.Append(';');
            sb.Append(D(cp.Location.X)).Append(',').Append(D(cp.Location.Y)).Append(',')
              .Append(D(cp.Location.Z)).Append(',').Append(D(cp.Weight));
        }
        sb.Append('|');
        for (var i = 0; i < nc.Knots.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(D(nc.Knots[i]));
        }
        return sb.ToString();
    }

    private static Curve? DeserializeCurve(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Split('|');
        // The payload needs exactly three '|' sections: header, points and knots.
        if (parts.Length != 3) return null;
        var header = parts[0].Split(';');
        // The header must have exactly two fields, and the degree must parse as an integer.
        if (header.Length != 2 || !int.TryParse(header[0], NumberStyles.Integer, CI, out var degree)) return null;
        var pts = parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries);
        var controlPoints = new List<(Point3d pt, double weight)>();
        foreach (var p in pts)
        {
            // A point needs exactly four fields (x,y,z,w), or it is skipped. Unparseable
            // coordinates become 0 and an unparseable weight becomes 1.
            var f = p.Split(',');
            if (f.Length != 4) continue;
            controlPoints.Add((new Point3d(P(f[0], 0), P(f[1], 0), P(f[2], 0)), P(f[3], 1)));
        }
        // With fewer than two usable points, there is no curve to rebuild.
        if (controlPoints.Count < 2) return null;
        var knots = parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(k => P(k, 0)).ToArray();

        // Rebuild the decoded control points, weights and knot vector as a rational NURBS curve.
        var nurbs = new NurbsCurve(3, true, degree + 1, controlPoints.Count);
        for (var i = 0; i < controlPoints.Count; i++)
            nurbs.Points.SetPoint(i, controlPoints[i].pt, controlPoints[i].weight);
        // On a count mismatch, the stored knots are ignored and the constructor's default knot
        // vector is kept. The curve then takes a different shape but can still pass IsValid.
        if (knots.Length == nurbs.Knots.Count)
            for (var i = 0; i < knots.Length; i++)
                nurbs.Knots[i] = knots[i];
        return nurbs.IsValid ? nurbs : null;
    }

    // Per-row vertical-mullion entries (distance;name), persisted so the chosen mullion type survives reload.
    internal static string SerializeVertCustom(List<(double Dist, string? Name)> rows)
    {
        // A null name writes as "dist;" and reads back as null. A name containing '~' would be
        // split into separate rows on read.
        return string.Join("~", rows.Select(r => D(r.Dist) + ";" + r.Name));
    }

    internal static List<(double Dist, string? Name)> DeserializeVertCustom(string? s)
    {
        var rows = new List<(double, string?)>();
        if (string.IsNullOrWhiteSpace(s)) return rows;           // absent key = no custom rows
        foreach (var tok in s!.Split('~', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = tok.Split(';', 2);                            // limit 2 keeps the name's own ';' intact
            if (f.Length < 1) continue;
            // An unparseable distance becomes 0 and the row is kept, so the row count matches what
            // was written.
            var d = P(f[0], 0);
            string? name = f.Length > 1 && f[1].Length > 0 ? f[1] : null;
            rows.Add((d, name));                                  // rows without a name are kept too
        }
        return rows;
    }

    internal static string SerializeStoryHeights(List<double> heights) =>
        string.Join("~", heights.Select(D));

    internal static List<double> DeserializeStoryHeights(string? s)
    {
        var list = new List<double>();
        if (string.IsNullOrWhiteSpace(s)) return list;
        // Unparseable tokens become 0 instead of being dropped, so each story keeps its position
        // in the list.
        foreach (var tok in s!.Split('~', StringSplitOptions.RemoveEmptyEntries)) list.Add(P(tok, 0));
        return list;
    }

    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// "R" with the invariant culture gives round-trip text with '.' as the decimal point, so ','
    /// ';' '|' '~' never occur inside a number. Small values may come out in exponent form, such as
    /// 1E-05, which P reads back under NumberStyles.Float.
    /// </summary>
    internal static string D(double v) => v.ToString("R", CI);
    internal static double P(string? s, double def) => double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : def;
    internal static int I(string? s, int def) => int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : def;
    /// <summary>
    /// This assumes lo &lt;= hi. Otherwise hi wins for values above lo.
    /// </summary>
    internal static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
}
