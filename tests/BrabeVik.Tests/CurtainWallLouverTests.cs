// zCurtainWall, zCurtainWallEdit, zLouver, zLouverEdit typed at the host, plus the division, storey and surface rules.
using Rhino.DocObjects;
using Xunit;

namespace BrabeVik.Tests;

/// <summary>
/// Draws a line or panel, runs the curtain wall or louver command on it, bakes, and counts what
/// lands on each tool layer. The edit tests check that a rebake replaces every object, keeps the
/// wall's id and brings the settings back. Reset before each bake returns the dialog to the
/// defaults the expected counts are worked from.
/// </summary>
[Collection("Host")]
public class CurtainWallLouverTests
{
    readonly HostSession host = new HostSession();

    /// <summary>
    /// Hidden objects are included so the hidden anchor is counted. Layers are matched by full
    /// path, parent::child.
    /// </summary>
    List<RhinoObject> On(string layer) => host.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true })
        .Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == layer).ToList();

    /// <summary>
    /// Every object a wall bakes carries this user string, whatever its layer.
    /// </summary>
    List<RhinoObject> Wall() => host.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true })
        .Where(o => o.Attributes.GetUserString("zCurtainWall") == "1").ToList();

    string BakeWall(params string[] edits)
    {
        host.Type("Line 0,0,0 6000,0,0", "zCurtainWall SelLast Enter", "Click Reset");
        host.Type(edits);
        // The dialog text is taken before Bake, so callers can check what it showed for the
        // settings they typed.
        string window = host.Type("Window");
        host.Type("Click Bake");
        return window;
    }

    [Fact]
    public void CurtainWallOnA6000LineFollowsTheSpacing()
    {
        // 6000 split evenly gives four bays of 1500, hence mullions at 0, 1500, 3000, 4500 and
        // 6000.
        Assert.Contains("→ actual: 1500.00", BakeWall());
        var mullions = On("zCurtainWall::Mullions");
        Assert.Equal(new[] { 0.0, 1500, 3000, 4500, 6000 }, mullions.Select(o => o.Geometry.GetBoundingBox(true).Center.X).OrderBy(x => x).Select(x => Math.Round(x, 6)));
        Assert.True(mullions.All(o => o.Geometry.GetBoundingBox(true).Min.Y > 0), "mullions stand on the interior (left) side");
        Assert.True(On("zCurtainWall::MullionCaps").All(o => o.Geometry.GetBoundingBox(true).Max.Y < 0), "caps on the exterior side");
        Assert.Equal(12, On("zCurtainWall::Transoms").Count);   // base, 2438.4 and head in each of 4 bays
        // Two panes per bay, between the three transom rows, over four bays.
        Assert.Equal(8, On("zCurtainWall::Glass").Count);
        Assert.Equal(3, On("zCurtainWall::MullionSilicone").Count);
        Assert.Equal(4, On("zCurtainWall::TransomSilicone").Count);
        var wall = Wall();
        Assert.Equal(50, wall.Count);
        // One hidden anchor, one shared id and one group hold the 50 objects together as one wall.
        Assert.Single(wall, o => o.IsHidden && o.Attributes.GetUserString("zCurtainWall:anchor") == "1");
        Assert.Single(wall.Select(o => o.Attributes.GetUserString("zCurtainWall:id")).Distinct());
        Assert.Single(wall.SelectMany(o => o.Attributes.GetGroupList() ?? Array.Empty<int>()).Distinct());
        Assert.Equal("Curtain Panels", On("zCurtainWall::Glass")[0].Attributes.GetUserString("RVT_Category"));
    }

    // Format inch shows the same lengths in inch: the wall bakes as in mm, and the next dialog opens in mm with them.
    [Fact]
    public void FormatSwitchConvertsTheLengthsAndTheSettingsReopenInMillimetres()
    {
        // 180 in × 25.4 = 4572 mm, the height checked below.
        Assert.Contains("Height  [180]", BakeWall("Click inch"));
        Assert.Equal(new[] { 0.0, 1500, 3000, 4500, 6000 }, On("zCurtainWall::Mullions")
            .Select(o => Math.Round(o.Geometry.GetBoundingBox(true).Center.X, 6)).OrderBy(x => x));
        Assert.Equal(4572, On("zCurtainWall::Mullions")[0].Geometry.GetBoundingBox(true).Max.Z, 6);
        Assert.Contains("Height  [4572]", host.Type("Line 0,0,0 6000,0,0", "zCurtainWall SelLast Enter"));
    }

    [Fact]
    public void CurtainWallEditReplacesTheWall()
    {
        BakeWall();
        var before = Wall();
        // At 2000 the wall has three bays: four mullions, 3 × 3 transoms and 3 × 2 panes.
        host.Type("zCurtainWallEdit SelLast", "Set \"H Spacing\" 2000", "Click Bake");
        var after = Wall();
        Assert.Equal(4, On("zCurtainWall::Mullions").Count);
        Assert.Equal(9, On("zCurtainWall::Transoms").Count);
        Assert.Equal(6, On("zCurtainWall::Glass").Count);
        // No old object survives, yet the new ones keep the wall's id.
        Assert.Empty(after.Select(o => o.Id).Intersect(before.Select(o => o.Id)));
        Assert.Single(after, o => o.Attributes.GetUserString("zCurtainWall:anchor") == "1");
        Assert.Equal(before[0].Attributes.GetUserString("zCurtainWall:id"), after.Select(o => o.Attributes.GetUserString("zCurtainWall:id")).Distinct().Single());
    }

    [Fact]
    public void FixedDivisionKeepsAShortLastBayAndComesBackFixedOnEdit()
    {
        BakeWall("Set \"H Division\" Fixed", "Set \"H Spacing\" 1400");
        // Fixed 1400 stops at 5600 and ends with a 400 bay up to the line's end.
        Assert.Equal(new[] { 0.0, 1400, 2800, 4200, 5600, 6000 }, On("zCurtainWall::Mullions")
            .Select(o => Math.Round(o.Geometry.GetBoundingBox(true).Center.X, 6)).OrderBy(x => x));
        // The edit dialog reads the stored settings back: Fixed is marked and the spacing is 1400.
        Assert.Contains("H Division  Even | *Fixed*  H Spacing  [1400]", host.Type("zCurtainWallEdit SelLast"));
    }

    [Fact]
    public void MultipleStoreysPutASpandrelRowBelowEveryStoreyTop()
    {
        BakeWall("Set Story Multiple");
        // Ground 6096 + Typical 2 x 4572; rows: 0, 2438.4, then a slab line 609.6 below each of 6096, 10668 and 15240.
        Assert.Equal(12, On("zCurtainWall::Spandrel").Count);
        Assert.Equal(16, On("zCurtainWall::Glass").Count);
        Assert.Equal(32, On("zCurtainWall::Transoms").Count);
        // The mullions reach the top of the last storey: 6096 + 2 × 4572 = 15240.
        Assert.Equal(15240, On("zCurtainWall::Mullions")[0].Geometry.GetBoundingBox(true).Max.Z, 6);
    }

    List<RhinoObject> Louver() => host.Doc.Objects.Where(o => o.Attributes.GetUserString("zLouver") == "1").ToList();

    static bool IsBlade(RhinoObject o) => o.Geometry.GetBoundingBox(true).Min.X > 1;   // the frame ring spans the whole panel

    Guid BakeLouver()
    {
        // A vertical 2000 by 1000 panel. Its Id is taken as the newest object and must then be
        // found on every louver piece.
        host.Type("PlaneSrf Vertical 0,0,0 2000,0,0 1000");
        var panel = host.Doc.Objects.Last().Id;
        host.Type("zLouver SelLast Enter", "Click Reset", "Click Bake");
        return panel;
    }

    [Fact]
    public void LouverOnA2000x1000PanelHasTheBladesItsSpacingGives()
    {
        var panel = BakeLouver();
        var louver = Louver();
        // Inner boundary 40..960, spacing 75 from the top; a blade whose middle (81 below its station) is under 40 is left out.
        Assert.Equal(12, louver.Count(IsBlade));
        // The one piece that is not a blade is the frame.
        Assert.Single(louver, o => !IsBlade(o));
        Assert.All(louver, o => Assert.Equal(panel.ToString(), o.Attributes.GetUserString("zLouver:source")));
        Assert.All(louver, o => Assert.Equal("zLouver", host.Doc.Layers[o.Attributes.LayerIndex].Name));
        Assert.Single(louver.SelectMany(o => o.Attributes.GetGroupList() ?? Array.Empty<int>()).Distinct());
    }

    [Fact]
    public void LouverEditReplacesTheFamily()
    {
        BakeLouver();
        var before = Louver();
        host.Type("zLouverEdit SelLast", "Set Spacing 100", "Click Bake");
        var after = Louver();
        // Spacing 100 fits 9 blades; with the frame that makes 10 pieces.
        Assert.Equal(9, after.Count(IsBlade));
        Assert.Equal(10, after.Count);
        Assert.Empty(after.Select(o => o.Id).Intersect(before.Select(o => o.Id)));
        // Each piece keeps, as text, the spacing it was baked with.
        Assert.All(after, o => Assert.Equal("100", o.Attributes.GetUserString("zLouver:spacing")));
    }

    [Fact]
    public void LouverOnAHorizontalSurfaceBakesNothing()
    {
        host.Type("PlaneSrf 0,0,0 2000,1000,0");
        string printed = host.Type("zLouver SelLast Enter", "Click Reset", "Click Bake");
        Assert.Contains("zLouver: surface is horizontal", printed);
        Assert.Contains("zLouver: no geometry produced, bake skipped.", printed);
        Assert.Empty(Louver());
    }
}
