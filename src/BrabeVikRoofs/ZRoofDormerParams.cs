using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Dormer roof shape; the value is the dialog's style index.</summary>
public enum DormerStyle { Gable, Hip, Shed }

/// <summary>
/// One standalone dormer's parameters.
/// </summary>
public class ZRoofDormerParams
{
    /// <summary>Dormer width (mm).</summary>
    public double Width = 1200;

    /// <summary>Wall height above the eave (mm).</summary>
    public double Height = 900;

    /// <summary>
    /// Roof pitch in degrees, converted with ToRadians; only the shed style reads it.
    /// </summary>
    public double Pitch = 5;

    /// <summary>3D point fixing WHERE on the roof the dormer sits (world
    /// space). It is projected onto the host roof plane to give the
    /// dormer's front eave midpoint.</summary>
    public Point3d Center;

    /// <summary>Moves the dormer's front eave along the host roof's
    /// upslope direction.</summary>
    public double UpOffset;
    public DormerStyle Style;

    /// <summary>
    /// All fields are value types, so the shallow copy is a full independent copy.
    /// </summary>
    public ZRoofDormerParams Clone() => (ZRoofDormerParams)MemberwiseClone();
}

/// <summary>Per-object persistence for <see cref="ZRoofDormerParams"/> rows --
/// a plain "|"/","-delimited string stamped on the host roof object's
/// <see cref="ObjectAttributes"/> as a user string.
/// </summary>
public static class ZRoofDormerData
{
    /// <summary>
    /// Invariant culture keeps "." as the decimal mark, so numbers never collide with the "," field
    /// delimiter.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    const string K_Dormers = "zRoof:dormers";

    /// <summary>Stamps <paramref name="dormers"/> onto the host roof's
    /// <paramref name="attr"/>, overwriting whatever was there.</summary>
    public static void StampOn(ObjectAttributes attr, IEnumerable<ZRoofDormerParams> dormers)
    {
        attr.SetUserString(K_Dormers, Serialize(dormers));
    }

    public static List<ZRoofDormerParams> ReadFrom(RhinoObject o) =>
        Deserialize(o.Attributes.GetUserString(K_Dormers));

    public static string Serialize(IEnumerable<ZRoofDormerParams> dormers)
    {
        // Field order is fixed: Center X, Y, Z, Width, Height, UpOffset, Pitch, Style. Deserialize
        // depends on it.
        return string.Join("|", dormers.Select(d => string.Join(",",
            D(d.Center.X), D(d.Center.Y), D(d.Center.Z),
            D(d.Width), D(d.Height), D(d.UpOffset), D(d.Pitch),
            ((int)d.Style).ToString(CI))));
    }

    public static List<ZRoofDormerParams> Deserialize(string? s)
    {
        var list = new List<ZRoofDormerParams>();
        if (string.IsNullOrWhiteSpace(s)) return list;
        // Rows with any field count other than 8 are skipped. Unparsable numbers read as 0.
        // Out-of-range styles clamp to Gable or Shed.
        foreach (var tok in s.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var p = tok.Split(',');
            if (p.Length != 8) continue;
            list.Add(new ZRoofDormerParams
            {
                Center = new Point3d(P(p[0]), P(p[1]), P(p[2])),
                Width = P(p[3]), Height = P(p[4]),
                UpOffset = P(p[5]), Pitch = P(p[6]),
                Style = (DormerStyle)System.Math.Clamp(I(p[7]), 0, 2)
            });
        }
        return list;
    }

    /// <summary>
    /// "R" round-trips the double exactly, so a stamp and re-read keeps the same values.
    /// </summary>
    static string D(double v) => v.ToString("R", CI);
    static double P(string s) => double.TryParse(s, NumberStyles.Float, CI, out var v) ? v : 0;
    static int I(string s) => int.TryParse(s, NumberStyles.Integer, CI, out var v) ? v : 0;
}
