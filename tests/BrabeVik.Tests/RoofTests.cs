// zRoof and zRoofEdit typed at the host: gable, hip, L-shape hip, a dormer, an edit after a pitch change, plus the engine's style branches and refusals.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class RoofTests
{
    readonly HostSession host = new HostSession();

    /// <summary>
    /// A closed 10000 by 6000 rectangle, with the last point repeating the first.
    /// </summary>
    const string Rect = "Polyline 0,0,0 10000,0,0 10000,6000,0 0,6000,0 0,0,0 Enter";

    List<RhinoObject> OnLayer(string path) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == path).ToList();

    static BoundingBox Box(RhinoObject o) => o.Geometry.GetBoundingBox(true);

    [Fact]
    public void GableBakesTwoSlopesCapsAndAnchorWithThePitchHeight()
    {
        // The gable's ridge runs along the 10000 edge, so each slope climbs 3000 to the ridge.
        host.Type(Rect, "zRoof SelLast Enter", "Click Reset", "Click Bake");
        var plane = Assert.Single(OnLayer("zRoof::Plane"));
        var box = Box(plane);
        Assert.Equal(1732.05, box.Max.Z, 2);                     // 3000 x tan 30
        // 450 × tan 30 = 259.81, so the eave hangs that far below the wall plate.
        Assert.Equal(-259.81, box.Min.Z, 2);                     // 450 past the long walls
        Assert.Equal(-150, box.Min.X, 6);                        // ridge along the 10000 edge, 150 past the gable ends
        Assert.Equal(2, ((Brep)plane.Geometry).Faces.Count);
        Assert.Equal(2, OnLayer("zRoof::EndCap").Count);
        // The anchor is the only object left on the parent zRoof layer itself.
        var anchor = Assert.Single(OnLayer("zRoof"));
        Assert.NotNull(anchor.Attributes.GetUserString("zRoof:fitAnchor"));
        var roof = host.Doc.Objects.Where(o => o.Attributes.GetUserString("zRoof") == "1").ToList();
        // 4 = the two-faced plane Brep, two end caps and the anchor.
        Assert.Equal(4, roof.Count);
        Assert.Single(roof.SelectMany(o => o.Attributes.GetGroupList()).Distinct());
    }

    [Fact]
    public void HipBakesFourFacesWithThePitchHeight()
    {
        host.Type(Rect, "zRoof SelLast Enter", "Click Reset", "Set Style Hip", "Click Bake");
        var plane = Assert.Single(OnLayer("zRoof::Plane"));
        Assert.Equal(4, ((Brep)plane.Geometry).Faces.Count);
        Assert.Equal(1732.05, Box(plane).Max.Z, 2);
        // A hip overhangs 450 at the ends too, where the gable overhangs only 150.
        Assert.Equal(-450, Box(plane).Min.X, 6);
        Assert.Empty(OnLayer("zRoof::EndCap"));
        Assert.Equal("1", plane.Attributes.GetUserString("zRoof:style"));
    }

    [Fact]
    public void LFootprintGivesAnLShapeHip()
    {
        string window = host.Type("Polyline 0,0,0 10000,0,0 10000,4000,0 6000,4000,0 6000,10000,0 0,10000,0 0,0,0 Enter", "zRoof SelLast Enter");
        // The asterisks mark the style the dialog picked for this footprint.
        Assert.Contains("Style  *L-Shape Hip*", window);
        host.Type("Click Reset", "Click Bake");
        var plane = (Brep)Assert.Single(OnLayer("zRoof::Plane")).Geometry;
        Assert.Equal(6, plane.Faces.Count);                      // the two wings' hips, joined along a valley
        Assert.Equal(1732.05, plane.GetBoundingBox(true).Max.Z, 2);   // the 6000 wide wing's ridge
        // Each face's area times the absolute Z of its normal at 0,0 gives its projected plan
        // area, which is exact for planar faces.
        double plan = plane.Faces.Sum(f => AreaMassProperties.Compute(f.DuplicateFace(false)).Area * Math.Abs(f.NormalAt(0, 0).Z));
        // With 450 all round, the lower bar spans -450..10450 by -450..4450 (10900 × 4900), and
        // the upper wing spans -450..6450 by 4450..10450 (6900 × 6000). Summing the faces' plan
        // areas to exactly this means nothing is covered twice.
        Assert.Equal(10900.0 * 4900 + 6900.0 * 6000, plan, 0);  // the footprint plus 450 all round, covered once
        host.Type("Polyline 0,0,0 12000,0,0 12000,4000,0 8000,4000,0 8000,8000,0 4000,8000,0 4000,4000,0 0,4000,0 0,0,0 Enter", "zRoof SelLast Enter", "Click Reset", "Click Bake");
        var t = (Brep)OnLayer("zRoof::Plane").Single(o => Box(o).Max.X > 12000).Geometry;   // the T (its bake turns T roofs over)
        // A face's normal Z sign flipped by its reversal flag gives its outward direction, which
        // must point up.
        Assert.All(t.Faces, f => Assert.True(f.NormalAt(0, 0).Z > 0 != f.OrientationIsReversed, "T roof faces point up"));
    }

    [Fact]
    public void AddedDormerBakesOnTheSlope()
    {
        host.Type(Rect, "zRoof SelLast Enter", "Click Reset");
        // The dormer point lies on the slope: 1500 in from the eave at y 0, so z = 1500 × tan 30 ≈
        // 866.
        Assert.Contains("Gable  W=1200 H=900", host.Type("Click \"+  Add Dormer\"", "5000,1500,866", "Window"));
        host.Type("Click Bake");
        var planes = OnLayer("zRoof::Plane");
        Assert.Equal(2, planes.Count);
        var dormer = planes.Single(o => Box(o).Min.X > 4000);
        Assert.True(((Brep)dormer.Geometry).IsSolid);
        // The dormer is 1200 wide and centred at x 5000, so it starts at 5000 - 600 = 4400.
        Assert.Equal(4400, Box(dormer).Min.X, 3);
        Assert.EndsWith(",1200,900,0,5,0", dormer.Attributes.GetUserString("zRoof:dormers"));   // width, height, up offset, pitch, Gable
    }

    // 95 m along a 100 m roof the dormer is trimmed where it stands; switched to Shed, its Pitch row shows.
    [Fact]
    public void DormerFarAlongALongRoofBakesAndShedShowsItsPitch()
    {
        host.Type("Polyline 0,0,0 100000,0,0 100000,6000,0 0,6000,0 0,0,0 Enter", "zRoof SelLast Enter", "Click Reset", "Click \"+  Add Dormer\"", "95000,1500,866");
        // The Pitch row appears after switching the dormer style to Shed.
        Assert.Contains("Pitch  [5]", host.Type("Set DORMERS/Style Shed", "Window"));
        host.Type("Click Bake");
        var dormer = OnLayer("zRoof::Plane").Single(o => Box(o).Min.X > 90000);
        Assert.True(((Brep)dormer.Geometry).IsSolid);
        // The dormer is centred at x 95000 and 1200 wide, so it starts at 94400.
        Assert.Equal(94400, Box(dormer).Min.X, 3);
    }

    [Fact]
    public void EditAfterMoveRebuildsWithTheNewPitchAndDormerWhereTheRoofIs()
    {
        host.Type(Rect, "zRoof SelLast Enter", "Click Reset", "Click \"+  Add Dormer\"", "5000,1500,866", "Click Bake");
        var roof = host.Doc.Objects.Where(o => o.Attributes.GetUserString("zRoof") == "1").Select(o => o.Id).ToList();
        // Moves every roof object 2000 in +X before the edit is opened from one slope.
        host.Type($"Move {string.Join(" ", roof)} Enter 0,0,0 2000,0,0");
        var slope = OnLayer("zRoof::Plane")[0].Id;
        Assert.Contains("Edit Roof", host.Type($"zRoofEdit {slope}"));
        host.Type("Set Pitch 45", "Click Bake");
        // The rebuild replaces all the old objects rather than changing them in place.
        Assert.All(roof, id => Assert.Null(host.Doc.Objects.Find(id)));
        var planes = OnLayer("zRoof::Plane");
        Assert.Equal(2, planes.Count);
        var box = Box(planes.Single(o => Box(o).Min.X < 4000));
        Assert.Equal(3000, box.Max.Z, 2);                        // 3000 x tan 45
        // The gable's -150 end overhang plus the 2000 move puts the main roof's min X at 1850.
        Assert.Equal(1850, box.Min.X, 3);
        // 4400 + 2000: the dormer's start moved by the same 2000.
        Assert.Equal(6400, Box(planes.Single(o => Box(o).Min.X > 4000)).Min.X, 3);   // the dormer came along with the move
        Assert.Equal(2, OnLayer("zRoof::EndCap").Count);
    }

    [Fact]
    public void GambrelMansardAndPyramidTakeTheirOwnShapes()
    {
        var fp = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10000, 0, 0), new Point3d(10000, 6000, 0), new Point3d(0, 6000, 0), new Point3d(0, 0, 0) });
        // Builds directly through the engine with no document, using tolerance 0.01 and the last
        // flag off.
        var gambrel = ZRoofEngine.Build(new ZRoofParams { Style = RoofStyle.Gambrel }, fp, 0.01, false);
        // The two runs, 1800 and 1200, add up to the 3000 half-span.
        Assert.Equal(1800 * Math.Tan(Math.PI / 3) + 1200 * Math.Tan(Math.PI / 9), gambrel.RidgeHeightUsed, 6);
        // Four slope planes and two end caps, each cap with five vertices.
        Assert.Equal((4, 2, 5), (gambrel.RoofPlanes.Count, gambrel.EndCaps.Count, gambrel.EndCaps[0].Vertices.Count));
        var mansard = ZRoofEngine.Build(new ZRoofParams { Style = RoofStyle.Mansard }, fp, 0.01, false);
        // Here the runs are 900 and 2100, again adding up to the 3000 half-span.
        Assert.Equal(900 * Math.Tan(Math.PI * 7 / 18) + 2100 * Math.Tan(Math.PI / 6), mansard.RidgeHeightUsed, 6);
        // Eight planes, no end caps, and four hip/valley lines with an end below z 0.
        Assert.Equal((8, 0, 4), (mansard.RoofPlanes.Count, mansard.EndCaps.Count, mansard.HipValleyLines.Count(c => c.PointAtStart.Z < 0 || c.PointAtEnd.Z < 0)));
        var pyramid = ZRoofEngine.Build(new ZRoofParams { Style = RoofStyle.Hip, ForcePyramid = true }, fp, 0.01, false);
        Assert.Empty(pyramid.RidgeLines);
        // With no ridge, every hip line's top end meets at the centre 5000,3000, at 3000 × tan 30.
        Assert.All(pyramid.HipValleyLines, c => Assert.Equal(new Point3d(5000, 3000, 1732.0508075688772), c.PointAtStart.Z > 0 ? c.PointAtStart : c.PointAtEnd));
        var thick = ZRoofEngine.Build(new ZRoofParams { Thickness = 200 }, fp, 0.01, true);
        Assert.All(thick.RoofPlanes, b => Assert.True(b.IsSolid));
        // The solid's volume is 10300 long (10000 plus two 150 overhangs) times a 3450 run (3000
        // plus 450) divided by cos 30 for the slope length, times 200 thick.
        Assert.Equal(10300 * 3450 / Math.Cos(Math.PI / 6) * 200, thick.RoofPlanes[0].GetVolume(), 0);
    }

    [Fact]
    public void FootprintsTheEngineCannotRoofAreRefused()
    {
        // An open three-point polyline is refused before any dialog opens.
        Assert.Contains("footprint must be a CLOSED planar polyline", host.Type("Polyline 0,0,0 10000,0,0 10000,6000,0 Enter", "zRoof SelLast Enter"));
        string window = host.Type("Polyline 0,0,0 9000,0,0 9000,6000,0 6000,6000,0 6000,3000,0 3000,3000,0 3000,6000,0 0,6000,0 0,0,0 Enter", "zRoof SelLast Enter");
        // For this U footprint, the Style row shows no selected style.
        Assert.Contains("\nStyle\n", window.Replace("\r", ""));  // a U: no style applies
        Assert.Contains("'Bake' is disabled", host.Type("Click Bake"));
        Assert.Empty(OnLayer("zRoof::Plane"));
        var gambrelTooLow = ZRoofEngine.Build(new ZRoofParams { Style = RoofStyle.Gambrel, RidgeHeightOverride = true },
            new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10000, 0, 0), new Point3d(10000, 6000, 0), new Point3d(0, 6000, 0), new Point3d(0, 0, 0) }), 0.01, false);
        // Gambrel with only RidgeHeightOverride set gives no planes and exactly one warning.
        Assert.Empty(gambrelTooLow.RoofPlanes);
        Assert.Contains("above the gambrel break", Assert.Single(gambrelTooLow.Warnings).Text);
    }
}
