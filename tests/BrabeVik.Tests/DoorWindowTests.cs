// zDoor, zDoorEdit, zWindow, zWindowEdit and zWindowCorner typed at the host on a 4000 x 200 x 3000 wall, plus the door-type and edit rules.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class DoorWindowTests
{
    /// <summary>
    /// The uncut box volume, against which each opening's cut is checked.
    /// </summary>
    const double WallVolume = 4000.0 * 200 * 3000;
    readonly HostSession host = new HostSession();

    /// <summary>
    /// The box just typed is the last object in the document.
    /// </summary>
    Guid Wall() { host.Type("Box 0,0,0 4000,200,0 3000"); return host.Doc.Objects.Last().Id; }

    // The y = 0 face of the box is face 2.
    Guid Door(Guid wall, params string[] settings)
    {
        // "/f2" picks face 2, and the click at x = 2000 is the middle of the 4000-long face.
        host.Type($"zDoor {wall}/f2 Enter 2000,0,0");
        host.Type(settings);
        host.Type("Click Bake");
        // Returns a frame part, from which the edit tests start.
        return On("zDoor::Frame")[0].Id;
    }

    (Guid curve, Guid frame) Window(Guid wall, params string[] settings)
    {
        host.Type("Polyline 2400,0,900 3600,0,900 3600,0,2400 2400,0,2400 2400,0,900");
        var curve = host.Doc.Objects.Last().Id;
        // Settings outlive a test within the process, so Reset comes before this test's own
        // settings.
        Assert.Contains("Sash Width  [25.4]", host.Type($"zWindow {wall}/f2 Enter {curve} Enter"));
        host.Type("Click Reset");
        host.Type(settings);
        host.Type("Click Bake");
        return (curve, On("zWindow::Frame")[0].Id);
    }

    List<RhinoObject> On(string layer) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == layer).ToList();

    List<RhinoObject> Tool(string tool) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath.StartsWith(tool + "::")).ToList();

    BoundingBox Box(IEnumerable<RhinoObject> objs)
    {
        var bb = BoundingBox.Empty;
        foreach (var o in objs) bb.Union(o.Geometry.GetBoundingBox(true));
        return bb;
    }

    /// <summary>
    /// Rounds away floating noise so exact tuple comparisons hold.
    /// </summary>
    static double R(double v) => Math.Round(v, 6);

    /// <summary>
    /// Throws if the object is not a Brep.
    /// </summary>
    double Volume(Guid id) => VolumeMassProperties.Compute((Brep)host.Doc.Objects.FindId(id).Geometry).Volume;

    static void OneSet(List<RhinoObject> parts, string tag)
    {
        Assert.All(parts, o => Assert.Equal("1", o.Attributes.GetUserString(tag)));
        Assert.Single(parts.Select(o => o.Attributes.GetUserString(tag + ":id")).Distinct());
        // Single() throws for a part in more than one group; a part in no group gives null, which
        // still counts as one value.
        Assert.Single(parts.Select(o => o.Attributes.GetGroupList()?.Single()).Distinct());
    }

    [Fact]
    public void DoorBakesFrameLeafGlassAndHandlesAndCutsTheWall()
    {
        var wall = Wall();
        Door(wall);
        // 3 + 1 + 1 + 6 = 11 parts, the count the edit test expects again.
        Assert.Equal(new[] { 3, 1, 1, 6 }, new[] { "Frame", "Panel", "Glass", "Handle" }.Select(s => On("zDoor::" + s).Count));
        var door = Tool("zDoor");
        OneSet(door, "zDoor");
        Assert.All(door, o => Assert.Equal("800.0000", o.Attributes.GetUserString("zDoor:width")));
        Assert.All(door, o => Assert.Equal("Doors", o.Attributes.GetUserString("RVT_Category")));
        var frame = Box(On("zDoor::Frame"));
        // An 800-wide door centred on x = 2000 spans 1600 to 2400 and is 2000 high.
        Assert.Equal((1600, 2400, 2000), (R(frame.Min.X), R(frame.Max.X), R(frame.Max.Z)));
        // The cut is the door's full size through the 200-thick wall: 800 × 200 × 2000.
        Assert.Equal(WallVolume - 800.0 * 200 * 2000, Volume(wall), 1);
    }

    // Types the edit on a part, sets one field and bakes: every old part is gone, the new set keeps the id and has the value.
    List<RhinoObject> Edited(string tool, Guid part, string title, string set, string key, string value)
    {
        var old = Tool(tool).Select(o => o.Id).ToList();
        string id = host.Doc.Objects.FindId(part).Attributes.GetUserString(tool + ":id");
        Assert.Contains(title, host.Type($"{tool}Edit {part}"));
        host.Type(set, "Click Bake");
        // An edit deletes every old part and bakes a new set, rather than changing parts in place.
        Assert.All(old, o => Assert.Null(host.Doc.Objects.FindId(o)));
        var parts = Tool(tool);
        Assert.All(parts, o => Assert.Equal(id, o.Attributes.GetUserString(tool + ":id")));
        Assert.All(parts, o => Assert.Equal(value, o.Attributes.GetUserString(key)));
        return parts;
    }

    [Fact]
    public void DoorEditChangesTheWidthAndReplacesTheDoor()
    {
        var frame = Door(Wall());
        Assert.Equal(11, Edited("zDoor", frame, "Edit Door", "Set DIMENSIONS/Width 1000", "zDoor:width", "1000.0000").Count);
        var box = Box(On("zDoor::Frame"));
        // A width of 1000 centred on 2000 spans 1500 to 2500.
        Assert.Equal((1500, 2500), (R(box.Min.X), R(box.Max.X)));
    }

    // Unit inch shows the inch lengths, not the mm ones clamped to the old unit's limits; mm brings the mm ones back.
    [Fact]
    public void DoorUnitSwitchShowsEachUnitsOwnLengths()
    {
        host.Type($"zDoor {Wall()}/f2 Enter 2000,0,0", "Click Reset");
        Assert.Contains("Width  [32]", host.Type("Click inch", "Window"));
        Assert.Contains("Width  [800]", host.Type("Click mm", "Window"));
    }

    [Fact]
    public void WindowBakesFrameGlassAndMuntinsAndCutsTheWall()
    {
        var wall = Wall();
        var (curve, _) = Window(wall);
        // With the reset values: one frame, no sash, 4 panes and 3 muntins, 8 parts in all.
        Assert.Equal(new[] { 1, 0, 4, 3 }, new[] { "Frame", "Sash", "Glass", "Muntins" }.Select(s => On("zWindow::" + s).Count));
        var window = Tool("zWindow");
        OneSet(window, "zWindow");
        Assert.All(window, o => Assert.Equal(curve.ToString(), o.Attributes.GetUserString("zWindow:curve")));
        Assert.All(window, o => Assert.Equal("Windows", o.Attributes.GetUserString("RVT_Category")));
        var frame = Box(On("zWindow::Frame"));
        // The frame fills the boundary (2400 to 3600 by 900 to 2400) and reaches y = 100, half the
        // wall's depth.
        Assert.Equal((2400, 3600, 900, 2400, 100), (R(frame.Min.X), R(frame.Max.X), R(frame.Min.Z), R(frame.Max.Z), R(frame.Max.Y)));
        // 1200 × 1500 × 200 is removed.
        Assert.Equal(WallVolume - 1200.0 * 1500 * 200, Volume(wall), 1);
    }

    [Fact]
    public void WindowEditChangesTheFrameWidthAndReplacesTheWindow()
    {
        var (_, frame) = Window(Wall());
        Assert.Equal(8, Edited("zWindow", frame, "Edit Window", "Set \"Frame Width\" 80", "zWindow:frameWidth", "80.0000").Count);
        // The glass starts 2400 + 80 frame + 25.4 sash from the wall's edge.
        Assert.Equal(2400 + 80 + 25.4, Box(On("zWindow::Glass")).Min.X, 3);
    }

    // Glass columns and rows: distinct left and bottom edges of the panes.
    (int cols, int rows) Grid()
    {
        var panes = On("zWindow::Glass").Select(o => o.Geometry.GetBoundingBox(true)).ToList();
        // Panes sharing an edge round to one value, so counting distinct edges gives the columns
        // and the rows.
        return (panes.Select(b => R(b.Min.X)).Distinct().Count(), panes.Select(b => R(b.Min.Z)).Distinct().Count());
    }

    // On a wall facing -Y the glass gets the rows and columns typed, on the fresh wall and on the cut one (edit).
    [Fact]
    public void WindowGlassGridKeepsRowsAndColumnsOnAWallFacingY()
    {
        var (_, frame) = Window(Wall(), "Set Rows 3", "Set Columns 2");
        // Returned as (columns, rows), so Rows 3 with Columns 2 reads (2, 3).
        Assert.Equal((2, 3), Grid());
        host.Type($"zWindowEdit {frame}", "Set Rows 2", "Set Columns 3", "Click Bake");
        Assert.Equal((3, 2), Grid());
    }

    // A boundary 500 mm in front of the wall is refused: nothing is baked and the wall stays whole.
    [Fact]
    public void WindowRefusesABoundaryInFrontOfTheWall()
    {
        var wall = Wall();
        host.Type("Polyline 2400,-500,900 3600,-500,900 3600,-500,2400 2400,-500,2400 2400,-500,900");
        Assert.Contains("boundary curve does not lie on the wall surface (skipped)", host.Type($"zWindow {wall}/f2 Enter SelLast Enter", "Click Bake"));
        Assert.Empty(Tool("zWindow"));
        // The wall keeps its full volume.
        Assert.Equal(WallVolume, Volume(wall), 1);
    }

    [Fact]
    public void CornerWindowBuildsAlongTheBaselineAndCutsTheWall()
    {
        var wall = Wall();
        host.Type("Line 1000,0,900 3000,0,900");
        var baseline = host.Doc.Objects.Last().Id;
        Assert.Contains("Create Window (Along Curve)", host.Type($"zWindowCorner {wall} {baseline}"));
        string inch = host.Type("Click inch", "Window");
        Assert.Contains("Window Height  [48]", inch);
        Assert.Contains("Column Width  [24]", inch);   // converted with Glass Split off too
        host.Type("Click Bake");
        var frame = Box(On("zWindow::Frame"));
        // The top is 900 + 1219.2, where 1219.2 = 48 in × 25.4.
        Assert.Equal((1000, 3000, 900, 2119.2), (R(frame.Min.X), R(frame.Max.X), R(frame.Min.Z), R(frame.Max.Z)));
        Assert.NotEmpty(On("zWindow::Glass"));
        var window = Tool("zWindow");
        Assert.All(window, o => Assert.Equal("Windows", o.Attributes.GetUserString("RVT_Category")));
        // Corner windows carry no zWindow:id.
        Assert.All(window, o => Assert.Null(o.Attributes.GetUserString("zWindow:id")));
        // Only a bound: the cut is at least the 2000 × 200 × 1219 box behind the baseline.
        Assert.True(Volume(wall) < WallVolume - 2000.0 * 200 * 1219);
        Assert.Contains("Window Height  [1219.2]", host.Type($"zWindowCorner {wall} {baseline}"));   // baked in inch, reopened in mm
    }

    // A closed baseline round a 4000 x 4000 block mitres at its seam as at its other corners: the cut is the band 2 ft inside.
    [Fact]
    public void CornerWindowOnAClosedBaselineCutsABandRoundTheWall()
    {
        host.Type("Box 0,0,0 4000,4000,0 3000");
        var wall = host.Doc.Objects.Last().Id;
        host.Type("Polyline 0,0,900 4000,0,900 4000,4000,900 0,4000,900 0,0,900 Enter");
        host.Type($"zWindowCorner {wall} {host.Doc.Objects.Last().Id}", "Click Reset", "Click Bake");
        // 2 ft = 609.6, so the inner square is 4000 − 2 × 609.6 = 2780.8 wide; the band between it
        // and the outside, 1219.2 high, is removed.
        Assert.Equal(4000.0 * 4000 * 3000 - (4000.0 * 4000 - 2780.8 * 2780.8) * 1219.2, Volume(wall), 1);
    }

    // Single doors build one leaf (DoorType.SingleSwing is Single), double doors two; type, handle style and pull length survive an edit.
    [Fact]
    public void DoubleDoorBuildsTwoLeavesAndKeepsItsHandleStyleOnEdit()
    {
        var frame = Door(Wall(), "Click Double", "Set Handle \"L-Shape Pull\"", "Set Length 500");
        Assert.Equal(2, On("zDoor::Glass").Count);
        var box = Box(On("zDoor::Frame"));
        // A double door 1500 wide, centred on 2000, spans 1250 to 2750.
        Assert.Equal((1250, 2750), (R(box.Min.X), R(box.Max.X)));
        string edit = host.Type($"zDoorEdit {frame}");
        // Asterisks mark the chosen option in the dialog text.
        Assert.Contains("*Double*", edit);
        Assert.Contains("*L-Shape Pull*", edit);
        Assert.Contains("Length  [500]", edit);
    }

    // Typed again while its dialog is open, zDoor or zWindow only brings that dialog forward: the second wall stays shown.
    [Fact]
    public void DoorOrWindowAgainWhileItsDialogIsOpenLeavesTheSecondWallShown()
    {
        var first = Wall();
        host.Type("Box 0,1000,0 4000,1200,0 3000");
        var second = host.Doc.Objects.Last().Id;
        host.Type($"zDoor {first}/f2 Enter 2000,0,0");
        Assert.Contains("zDoor: Cancel", host.Type($"zDoor {second}/f2 Enter 2000,1000,0"));
        Assert.False(host.Doc.Objects.FindId(second).IsHidden);
        host.Type("Click Cancel", "Polyline 2400,1000,900 3600,1000,900 3600,1000,2400 2400,1000,2400 2400,1000,900");
        var curve = host.Doc.Objects.Last().Id;
        host.Type($"zWindow {first}/f2 Enter {curve} Enter");
        Assert.Contains("zWindow: Cancel", host.Type($"zWindow {second}/f2 Enter {curve} Enter"));
        Assert.False(host.Doc.Objects.FindId(second).IsHidden);
    }

    [Fact]
    public void EditsRefuseOtherObjectsAndCancelShowsTheWallAgain()
    {
        var wall = Wall();
        Assert.Contains("that object is not a zDoor", host.Type($"zDoorEdit {wall}"));
        Assert.Contains("that object is not a zWindow", host.Type($"zWindowEdit {wall}"));
        host.Type($"zDoor {wall}/f2 Enter 2000,0,0");
        // The wall stays hidden while the dialog is open.
        Assert.True(host.Doc.Objects.FindId(wall).IsHidden);
        host.Type("Click Cancel");
        Assert.False(host.Doc.Objects.FindId(wall).IsHidden);
        Assert.Empty(Tool("zDoor"));
        Assert.Equal(WallVolume, Volume(wall), 1);
    }
}
