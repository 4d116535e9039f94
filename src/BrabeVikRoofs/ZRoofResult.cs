using System.Collections.Generic;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Output of <see cref="ZRoofEngine.BuildRidgeRoof"/> /
/// <see cref="ZRoofEngine.BuildRidgeRoofMulti"/>.
/// </summary>
public class RoofResult
{
    public double RidgeHeightUsed;

    public double MainRidgeHeightUsed;

    public bool IsMultiWing;

    public Point3d[] FitCorners;

    public List<Brep> RoofPlanes = new();

    public List<Brep> EndCaps = new();

    public List<Curve> RidgeLines = new();

    public List<Curve> HipValleyLines = new();

    public List<ZWarning> Warnings = new();

    public Plane Frame = Plane.WorldXY;

    public bool IsRectangle = true;
}

/// <summary>
/// Output of <see cref="ZRoofDormerEngine.Build"/>.
/// </summary>
public class DormerResult
{
    /// <summary>
    /// Stays null whenever Build returns early with a warning.
    /// </summary>
    public Brep Solid;

    /// <summary>Dormer footprint projected onto the host roof plane.</summary>
    public Curve CutOutline;

    /// <summary>
    /// Still 0 if Build stops before depth is computed, and set even when later joining or trimming
    /// fails.
    /// </summary>
    public double DepthUsed;

    public List<Curve> RidgeLines = new();

    public List<Curve> ValleyLines = new();

    public List<ZWarning> Warnings = new();
}
