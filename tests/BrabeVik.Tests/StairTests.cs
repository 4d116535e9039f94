// Stairs: zStairByRegion, zStairByCrv, zSpiralStair and their Edit commands, typed at the host with the dialogs'
// defaults (mm, floor height 3000, riser 175: 17 risers of 176.47, tread 25 thick).
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class StairTests
{
    /// <summary>
    /// Riser height: 3000 / 17 = 176.470... for the 17 risers of the default floor height.
    /// </summary>
    const double R = 3000.0 / 17;
    readonly HostSession host = new HostSession();

    List<RhinoObject> On(string layer) => host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == layer).ToList();
    static BoundingBox Box(RhinoObject o) => o.Geometry.GetBoundingBox(true);
    /// <summary>
    /// Returns the id of the first object on the layer as text, for passing to the Edit commands.
    /// </summary>
    string Id(string layer) => On(layer)[0].Id.ToString();
    /// <summary>
    /// The tops of the objects on a layer, rounded to 3 places and sorted, so they can be compared
    /// with k * R rounded the same way.
    /// </summary>
    List<double> Tops(string layer) => On(layer).Select(o => Math.Round(Box(o).Max.Z, 3)).OrderBy(z => z).ToList();

    /// <summary>
    /// Checks that all objects on layers whose path starts with the tool name share one group.
    /// GetGroupList()?.Single() throws for an object in several groups and gives null for an
    /// ungrouped one, so any mix leaves more than one distinct value.
    /// </summary>
    void OneGroup(string tool)
    {
        var members = host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath.StartsWith(tool)).ToList();
        Assert.Single(members.Select(o => o.Attributes.GetGroupList()?.Single()).Distinct());
    }

    [Fact]
    public void ZStairByRegionFitsAStraightStairOf17RisersToA3000FloorHeight()
    {
        // A 1200 x 4000 rectangle, with the start picked at the middle of its short edge at 600,0.
        host.Type("Rectangle 0,0 1200,4000", "zStairByRegion SelLast 600,0", "Click Reset", "Set Style Straight", "Click Bake");
        // 16 treads stand at k * R for k from 1 to 16.
        Assert.Equal(Enumerable.Range(1, 16).Select(k => Math.Round(k * R, 3)), Tops("zStairByRegion::Tread"));
        Assert.Equal(16, On("zStairByRegion::Riser").Count);     // the 17th climbs onto the floor's own edge
        // 16 goings of 280 reach Y 4480, which is past the 4000 end of the rectangle.
        Assert.Equal(4480, On("zStairByRegion::Tread").Max(o => Box(o).Max.Y), 6);
        // The floor height is stored as text under the key zStairByRegion:h on the treads.
        Assert.Equal("3000", On("zStairByRegion::Tread")[0].Attributes.GetUserString("zStairByRegion:h"));
        OneGroup("zStairByRegion");
    }

    [Fact]
    public void ZStairByRegionSplitByAnAtHeightLandingStillClimbs17Risers()
    {
        host.Type("Rectangle 0,0 1200,9000", "zStairByRegion SelLast 600,0", "Click Reset", "Set Style Straight", "Set \"At Height\" 1500", "Click Bake");
        // 8 treads, the landing at riser 9, 7 treads, the arrival landing at the floor
        Assert.Equal(Enumerable.Range(1, 17).Select(k => Math.Round(k * R, 3)), Tops("zStairByRegion::Tread"));
        // With the landing, 17 risers are drawn as objects instead of 16.
        Assert.Equal(17, On("zStairByRegion::Riser").Count);
    }

    [Fact]
    public void ZStairByRegionConvertsAnAtHeightLandingWhenTheUnitSwitches()
    {
        host.Type("Rectangle 0,0 1200,9000", "zStairByRegion SelLast 600,0", "Click Reset", "Set \"At Height\" 1500", "Set Format inch");
        // 1500 / 25.4 = 59.06, shown as 59.1.
        Assert.Contains("At Height  [59.1]", host.Type("Window"));   // 1500 mm
    }

    [Fact]
    public void ZStairByRegionEditReplacesTheStairWithTheNewRiser()
    {
        host.Type("Rectangle 0,0 1200,4000", "zStairByRegion SelLast 600,0", "Click Reset", "Set Style Straight", "Click Bake");
        // Everything is moved 5000 in Y, so the edit has to rebuild at the moved position.
        host.Type("Move SelAll Enter 0,0 0,5000");
        // The ids that exist before the edit are recorded, to show later that the old stair was
        // replaced.
        var old = host.Doc.Objects.Select(o => o.Id).ToList();
        Assert.Contains("Edit Stair By Region", host.Type("zStairByRegionEdit " + Id("zStairByRegion::Tread")));
        host.Type("Set Riser 160", "Click Bake");
        // 3000 / 160 = 18.75, which rounds up to 19 risers of 3000 / 19 = 157.9 and gives 18
        // treads.
        Assert.Equal(18, On("zStairByRegion::Tread").Count);      // 19 risers of 157.9
        // The rebuilt stair starts at the moved rectangle's edge, Y = 5000.
        Assert.Equal(5000, On("zStairByRegion::Riser").Min(o => Box(o).Min.Y), 6);
        Assert.Single(host.Doc.Objects, o => old.Contains(o.Id));  // only the rectangle stays
        OneGroup("zStairByRegion");
    }

    /// <summary>
    /// The L runs 4000 along X, then turns and runs 3000 along Y.
    /// </summary>
    const string LPath = "Polyline 0,0 4000,0 4000,3000 Enter";

    [Fact]
    public void ZStairByCrvOnAnLPathPutsALandingAtTheCorner()
    {
        host.Type(LPath, "zStairByCrv SelLast 0,0", "Click Reset", "Click Bake");
        var treads = On("zStairByCrv::Tread");
        // The corner landing is the only tread whose box holds the point (4000, 0) at its own top
        // height.
        var corner = Assert.Single(treads, o => Box(o).Contains(new Point3d(4000, 0, Box(o).Max.Z), false));
        // The corner landing sits after 11 risers.
        Assert.Equal(11 * R, Box(corner).Max.Z, 6);
        // The landing is 1524 long in X.
        Assert.Equal(1524, Box(corner).Max.X - Box(corner).Min.X, 6);
        Assert.Equal(3000, treads.Max(o => Box(o).Max.Z), 6);
        Assert.Equal(17, On("zStairByCrv::Riser").Count);
        // The path object carries the user string "zStairByCrv:anchor" set to "1".
        Assert.Equal("1", On("zStairByCrv::Path").Single().Attributes.GetUserString("zStairByCrv:anchor"));
        OneGroup("zStairByCrv");
    }

    [Fact]
    public void ZStairByCrvEditReplacesTheStairOnItsStoredPath()
    {
        host.Type(LPath, "zStairByCrv SelLast 0,0", "Click Reset", "Click Bake", "Move SelAll Enter 0,0 0,5000");
        Assert.Contains("Edit Stair By Curves", host.Type("zStairByCrvEdit " + Id("zStairByCrv::Path")));
        host.Type("Set Riser 160", "Click Bake");
        Assert.Equal(19, On("zStairByCrv::Riser").Count);
        Assert.Equal(2, host.Doc.Objects.Count(o => o.Geometry is Curve));   // the polyline and the new path only
        // The corner landing is rebuilt at the moved corner, (4000, 5000).
        Assert.Single(On("zStairByCrv::Tread"), o => Box(o).Contains(new Point3d(4000, 5000, Box(o).Max.Z), false));
    }

    [Fact]
    public void ZStairByCrvEditKeepsAPickedLandingOfAReversedPath()
    {
        // The start is picked at 8000,8000, the far end of the path, so the stair runs back along
        // it. After Fit Curve, the landing is picked at 6000,4000 on the segment from 4000,4000 to
        // 8000,4000.
        host.Type("Polyline 0,0 4000,0 4000,4000 8000,4000 8000,8000 Enter", "zStairByCrv SelLast 8000,8000", "Click Reset",
            "Set \"Rise Mode\" \"Fit Curve\"", "Click Pick", "6000,4000", "Enter", "Click Bake");
        // True when a single tread covers both 5000,4000 and 7000,4000 at its top height.
        bool Landing() => On("zStairByCrv::Tread").Any(o => Box(o).Contains(new Point3d(5000, 4000, Box(o).Max.Z), false)
            && Box(o).Contains(new Point3d(7000, 4000, Box(o).Max.Z), false));   // one flat piece along the picked segment
        Assert.True(Landing());
        // Editing and rebaking with no changes must keep the picked landing.
        host.Type("zStairByCrvEdit " + Id("zStairByCrv::Path"), "Click Bake");
        Assert.True(Landing());
    }

    [Fact]
    public void ZStairByCrvFitCurveLeavesRoomForAnAtHeightLanding()
    {
        host.Type("Line 0,0,0 8000,0,0", "zStairByCrv SelLast 0,0", "Click Reset", "Set \"Rise Mode\" \"Fit Curve\"", "Set \"At Height\" 1500", "Click Bake");
        var treads = On("zStairByCrv::Tread");
        Assert.Equal(18, treads.Count);                          // 17 treads and the landing at riser 9
        // Every tread is more than 279 long in X.
        Assert.All(treads, o => Assert.True(Box(o).Max.X - Box(o).Min.X > 279));
        // The last tread ends exactly at the end of the line, 8000.
        Assert.Equal(8000, treads.Max(o => Box(o).Max.X), 6);
    }

    [Fact]
    public void ZStairByCrvFixedGoingRunsOnPastAnAtHeightLanding()
    {
        host.Type("Line 0,0,0 5000,0,0", "zStairByCrv SelLast 0,0", "Click Reset", "Set \"At Height\" 1500", "Click Bake");
        var treads = On("zStairByCrv::Tread");
        Assert.All(treads, o => Assert.True(Box(o).Max.X - Box(o).Min.X > 279));
        // 17 * 280 + 1524 = 6284, which is past the 5000 end of the line.
        Assert.Equal(17 * 280 + 1524, treads.Max(o => Box(o).Max.X), 6);   // the tail extends past the curve
    }

    [Fact]
    public void ZStairByCrvConvertsAnAtHeightLandingWhenTheUnitSwitches()
    {
        host.Type("Line 0,0,0 5000,0,0", "zStairByCrv SelLast 0,0", "Click Reset", "Set \"At Height\" 1500", "Set Format inch");
        Assert.Contains("At Height  [59.1]", host.Type("Window"));   // 1500 mm
    }

    [Fact]
    public void AStairCommandRunTwiceLeavesNoPreviewOnceItsDialogCloses()
    {
        // Each command is run twice before Cancel, and after the dialog closes no HUD text may
        // remain in the viewport.
        host.Type("Rectangle 0,0 1200,4000", "zStairByRegion SelLast 600,0", "zStairByRegion SelLast 600,0", "Click Cancel");
        host.Type("Line 0,0,0 4000,0,0", "zStairByCrv SelLast 0,0", "zStairByCrv SelLast 0,0", "Click Cancel");
        host.Type("Line 0,0,0 1200,0,0", "zSpiralStair SelLast 600,-1000", "zSpiralStair SelLast 600,-1000", "Click Cancel");
        Assert.DoesNotContain("hud:", host.Type("Viewport"));
    }

    [Fact]
    public void ZStairByCrvRefusesAClosedPathAndEditRefusesOtherObjects()
    {
        // A closed rectangle is refused as a path.
        Assert.Contains("the path must be an OPEN curve", host.Type("Rectangle 0,0 1000,1000", "zStairByCrv SelLast"));
        // Edit refuses an object that the tool did not build.
        Assert.Contains("that object is not a zStairByCrv", host.Type("zStairByCrvEdit SelLast"));
        // The spiral stair refuses the L polyline because it needs a straight edge.
        Assert.Contains("pick a straight (linear) edge", host.Type(LPath, "zSpiralStair SelLast"));
    }

    /// <summary>
    /// The point 600,-1000 picks the side of the edge the stair winds on, here negative Y, and
    /// Reset restores the dialog's defaults.
    /// </summary>
    const string Spiral = "zSpiralStair SelLast 600,-1000 Click Reset";

    [Fact]
    public void ZSpiralStairOnAStraightEdgeWindsOnThePickedSide()
    {
        host.Type("Line 0,0,0 1200,0,0", Spiral);
        Assert.Contains("hud: Radius | 989.83", host.Type("Viewport"));
        host.Type("Click Bake");
        var treads = On("zSpiralStair::Tread");
        // 16 treads stand at k * R, with the platform at 3000 above them.
        Assert.Equal(Enumerable.Range(1, 16).Select(k => Math.Round(k * R, 3)).Append(3000), Tops("zSpiralStair::Tread"));
        Assert.Equal(17, On("zSpiralStair::Riser").Count);
        Assert.Equal(16, On("zSpiralStair::Nosing").Count);
        Assert.Equal(2, On("zSpiralStair::Stringer").Count);
        // Every tread lies at Y <= 0, on the picked side of the edge.
        Assert.All(treads, o => Assert.True(Box(o).Max.Y <= 1e-6));
        Assert.Equal(0, Box(treads.Single(o => Box(o).Max.Z == 3000)).Max.Y, 6);   // the platform reaches the edge
        // The single object on the zSpiralStair parent layer carries a non-empty
        // "zSpiral:fitAnchor" string.
        Assert.NotEmpty(On("zSpiralStair").Single().Attributes.GetUserString("zSpiral:fitAnchor"));
        OneGroup("zSpiralStair");
    }

    [Fact]
    public void ZSpiralStairEditReplacesTheStairWithTheNewRiser()
    {
        host.Type("Line 0,0,0 1200,0,0", Spiral, "Click Bake", "Move SelAll Enter 0,0 0,5000");
        Assert.Contains("Edit Spiral Stair", host.Type("zSpiralStairEdit " + Id("zSpiralStair::Tread")));
        host.Type("Set Riser 160", "Click Bake");
        Assert.Equal(19, On("zSpiralStair::Riser").Count);
        Assert.Equal(18, On("zSpiralStair::Nosing").Count);
        // After the 5000 move, the stair's edge sits at Y 5000.
        Assert.Equal(5000, On("zSpiralStair::Tread").Max(o => Box(o).Max.Y), 6);
        // Exactly one object remains on the parent layer, so the old one was replaced and not
        // added to.
        Assert.Single(On("zSpiralStair"));
    }

    [Fact]
    public void ZSpiralStairPinsTheRadiusForAGoingTooSmallToReach()
    {
        host.Type("Line 0,0,0 1200,0,0", Spiral, "Set Going 100");
        Assert.Contains("hud: Radius | 762.02", host.Type("Viewport"));   // just past half the platform
        host.Type("Click Bake");
        // Even with the radius pinned, the stair still gets 17 treads.
        Assert.Equal(17, On("zSpiralStair::Tread").Count);
    }

    [Fact]
    public void ZSpiralStairSlabKeepsItsInchValueWhenTheUnitSwitches()
    {
        host.Type("Line 0,0,0 1200,0,0", Spiral, "Set Type Monolithic", "Set Format inch");
        Assert.Contains("Slab T  [12]", host.Type("Window"));   // not the mm riser it was held above
    }
}
