using Rhino.Geometry;

namespace BrabeVik;

public enum GlassMountShape { Rect, Cylinder }

// Side-mounted railing settings: base railing plus mount plate and
// frameless-glass clamp sizes (mm).
public class ZRailingSideParams
{
    public GlassMountShape MountShape;
    public ZRailingParams Base = new();

    public double MountPlateThickness = 6.0;
    public double PostBelowSlab = 152.0;
    public double BracketPlateWidth = 114.0,
         BracketPlateHeight = 101.6;
    public bool MountOn = true;
    public bool FlipNormal = false;          // false=front, true=back (mirrors glass near/far)
    public double ClampThicknessNear = 12.7;
    public double ClampThicknessFar = 6.35;
    public double ClampWidth = 31.75;
    public double ClampHeight = 101.6;
    public double ClampDiameter = 50.0;      // Ø sleeve for the Cylinder MountShape clamp

    public ZRailingSideParams Clone()
    {
        var c = (ZRailingSideParams)MemberwiseClone();
        // MemberwiseClone would leave Base shared between the copies, so it is cloned separately.
        // Without that, changing the copy's base railing would change the original too.
        c.Base = Base.Clone();
        return c;
    }
}
