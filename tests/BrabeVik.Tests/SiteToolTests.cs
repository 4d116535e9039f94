// zSiteModifier and zProjectToGround typed at the host: a plane draped over a hill mesh, boxes dropped on a tilted plane
// and on Z = 0, plus the drape's miss filling, smoothing and refusals, and the drop's corner mode and collision skipping.
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class SiteToolTests
{
    readonly HostSession host = new HostSession();

    /// <summary>
    /// Runs a command and parses the new object's Guid from the "Added &lt;kind&gt; &lt;id&gt;"
    /// text it prints.
    /// </summary>
    Guid Add(string line) => Guid.Parse(Regex.Match(host.Type(line), @"Added \w+ (\S+)").Groups[1].Value);

    List<RhinoObject> On(string layer) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == layer).ToList();

    /// <summary>
    /// Gets the tight bounding box of the object with the given id.
    /// </summary>
    BoundingBox Box(Guid id) => host.Doc.Objects.FindId(id).Geometry.GetBoundingBox(true);

    /// <summary>
    /// Casts a ray straight down from z = 100 at (x, y); a Brep is first meshed with default
    /// settings. MeshRay returns the distance along the unit ray, so 100 minus it gives the hit
    /// height. For example, a hit at z = 3 is found at 97, giving 3.
    /// </summary>
    static double ZAt(GeometryBase g, double x, double y) =>
        100 - Intersection.MeshRay(g as Mesh ?? Mesh.CreateFromBrep((Brep)g, MeshingParameters.Default)[0], new Ray3d(new Point3d(x, y, 100), -Vector3d.ZAxis));

    [Fact]
    public void SiteModifierDrapesAPlaneOverAHillMesh()
    {
        var hill = Add("MeshCone 5,5,0 10 4");
        var plane = Add("PlaneSrf 0,0,0 10,10,0");
        // Reset restores the defaults, and with them the plane gets 4 control points, one at each
        // corner.
        Assert.Contains("Control Points: 4", host.Type($"zSiteModifier {plane} Enter {hill} Enter", "Click Reset", "Window"));
        // The original surface is hidden while the dialog is open and shown again after Bake.
        Assert.True(host.Doc.Objects.FindId(plane).IsHidden);
        Assert.Contains("Control Points: 36", host.Type("Set \"Min UV Length\" 2", "Window"));   // round(10 / 2) + 1 = 6 a side
        host.Type("Click Bake");
        var site = (Brep)Assert.Single(On("zSiteModifier")).Geometry;
        var hillMesh = host.Doc.Objects.FindId(hill).Geometry;
        // Each corner of the baked surface must sit at the hill's height at that point, to 6
        // decimals.
        foreach (var (x, y) in new[] { (0.0, 0.0), (10.0, 0.0), (0.0, 10.0), (10.0, 10.0) })
            Assert.Equal(ZAt(hillMesh, x, y), site.Vertices.Select(v => v.Location).Single(p => p.X == x && p.Y == y).Z, 6);
        var bb = site.GetBoundingBox(true);
        // The highest point must be at least 1 above the corner height and no higher than 4, the
        // height of the cone.
        Assert.InRange(bb.Max.Z, ZAt(hillMesh, 0, 0) + 1, 4);      // the middle rises towards the top of the hill
        Assert.False(host.Doc.Objects.FindId(plane).IsHidden);
    }

    [Fact]
    public void SiteModifierFillsMissesFromHitNeighboursAndSmoothingReportsDeviation()
    {
        var plane = Add("PlaneSrf 0,0,0 10,10,0");
        var hill = Add("MeshCone 5,5,0 5 4");                   // the site's corners lie off the hill
        // Before any smoothing is set, the Window shows no Deviation line.
        Assert.DoesNotContain("Deviation", host.Type($"zSiteModifier {plane} Enter {hill} Enter", "Click Reset", "Set \"Min UV Length\" 2", "Window"));
        Assert.Contains("Deviation: 0.18", host.Type("Set Iteration 5", "Window"));   // mean |dz| over the 36 points
        host.Type("Click Bake");
        var site = (Brep)Assert.Single(On("zSiteModifier")).Geometry;
        var corner = site.Vertices.Select(v => v.Location).Single(p => p.X == 0 && p.Y == 0);
        Assert.True(corner.Z > 0);                               // a miss takes the height of the hit it was reached from
    }

    [Fact]
    public void SiteModifierKeepsTheSiteHeightWhereNoTargetIsHit()
    {
        var plane = Add("PlaneSrf 0,0,5 10,10,5");
        var hill = Add("MeshCone 50,50,0 5 4");                 // wholly off the site
        host.Type($"zSiteModifier {plane} Enter {hill} Enter", "Click Reset", "Click Bake");
        var bb = Assert.Single(On("zSiteModifier")).Geometry.GetBoundingBox(true);
        // With no hit, the minimum and maximum both stay at 5, so the site stays flat at its own
        // height.
        Assert.Equal(5, bb.Min.Z, 6);
        Assert.Equal(5, bb.Max.Z, 6);
    }

    [Fact]
    public void SiteModifierSkipsMultiFaceOriginalsAndCancelLeavesTheDocument()
    {
        // A box is a Brep with several faces, so picking it alone is refused with both messages.
        var box = Add("Box 0,0,0 10,10,0 3");
        string refused = host.Type($"zSiteModifier {box} Enter");
        Assert.Contains("skipped a picked surface with more than one face", refused);
        Assert.Contains("no valid single-face original surfaces were picked", refused);
        var plane = Add("PlaneSrf 2,2,0 8,8,0");
        // Cancel must bake nothing and show the hidden original again.
        host.Type($"zSiteModifier {plane} Enter {box} Enter", "Click Cancel");
        Assert.Empty(On("zSiteModifier"));
        Assert.False(host.Doc.Objects.FindId(plane).IsHidden);
    }

    [Fact]
    public void ProjectToGroundDropsBoxesOnATiltedPlaneAndOnZeroAfterEnter()
    {
        var ground = Add("SrfPt -20,-20,0 20,-20,4 20,20,4 -20,20,0");      // z = (x + 20) / 10
        // Four unit boxes sit at z 10, centred at x = -10, 0, 10 and 100. Only the last one lies
        // outside the ground's x range of -20..20.
        var boxes = new[] { -10, 0, 10, 100 }.Select(x => Add($"Box {x - 0.5},-0.5,10 {x + 0.5},0.5,10 1")).ToList();
        string ids = string.Join(" ", boxes);
        // The viewport marks the box that misses with a "!" dot.
        Assert.Contains("dot: !", host.Type($"zProjectToGround {ids} Enter {ground} Enter", "Click Reset", "Viewport"));   // the fourth misses
        host.Type("Click OK");
        // Worked with z = (x + 20) / 10: x = -10 gives 1, 0 gives 2 and 10 gives 3. The box at 100
        // misses and stays at 10.
        Assert.Equal(new[] { 1.0, 2.0, 3.0, 10.0 }, boxes.Select(b => Math.Round(Box(b).Min.Z, 9)));
        // Entering no ground on the second run drops every box to Z = 0.
        host.Type($"zProjectToGround {ids} Enter Enter", "Click Reset", "Click OK");
        Assert.All(boxes, b => Assert.Equal(0, Box(b).Min.Z, 9));
    }

    [Fact]
    public void ProjectToGroundCornersModeTakesTheLowestCornerOnAMesh()
    {
        var srf = Add("SrfPt -20,-20,0 20,-20,4 20,20,4 -20,20,0");
        var ground = Add($"Mesh {srf} Enter");
        var box = Add("Box -0.5,-0.5,10 0.5,0.5,10 1");
        host.Type($"zProjectToGround {box} Enter {ground} Enter", "Click Reset", "Set Mode Corners", "Click OK");
        // The lowest corner is at x = -0.5, where the ground height is 19.5 / 10 = 1.95, and the
        // box's bottom is set to that height.
        Assert.Equal(1.95, Box(box).Min.Z, 9);
    }

    [Fact]
    public void ProjectToGroundKeepsAClashingUnitWithoutItsScale()
    {
        // The big box is 4 wide, so a scale of 2 makes it 8.
        var big = Add("Box -2,-2,10 2,2,10 4");
        var small = Add("Box -0.5,-0.5,10 0.5,0.5,10 1");
        string pick = $"zProjectToGround {big} {small} Enter Enter";
        host.Type(pick, "Click Reset", "Set Scale on", "Set Scale 2..2", "Click OK");
        Assert.Equal(8, Box(big).Diagonal.X, 9);                  // placed first (larger), scaled about its bottom centre
        Assert.Equal(1, Box(small).Diagonal.X, 9);                // inside the big one's box: plain projection only
        host.Type(pick, "Set \"Avoid Collision\" off", "Click OK");
        // With collision avoidance off, the small box is scaled too, from 1 to 2.
        Assert.Equal(2, Box(small).Diagonal.X, 9);
    }

    [Fact]
    public void ProjectToGroundAvoidsTheBoxAClashingUnitKeeps()
    {
        var big = Add("Box -2,-2,10 2,2,10 4");                   // half size: -1 to 1
        var middle = Add("Box 0,-0.5,10 2,0.5,10 1");             // clashes even at half size: keeps 0 to 2
        var small = Add("Box 1.6,-0.4,10 2.4,0.4,10 0.8");        // half size 1.8 to 2.2 overlaps the kept 0 to 2
        host.Type($"zProjectToGround {big} {middle} {small} Enter Enter", "Click Reset", "Set Scale on", "Set Scale 0.5..0.5", "Click OK");
        // Both boxes keep their original widths, because each would clash when scaled. Middle, at
        // 2, clashes with big even at half size, and small, at 0.8, would overlap middle's kept
        // 0..2 box.
        Assert.Equal(2, Box(middle).Diagonal.X, 9);
        Assert.Equal(0.8, Box(small).Diagonal.X, 9);
    }
}
