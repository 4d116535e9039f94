// zAnalyzeTerrain typed at the host: colours and HUD per metric, contours, probes, Bake, Export PNG, reuse of the last
// targets, plus the aspect direction, Shift+click and the lost-target path.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class TerrainTests
{
    /// <summary>
    /// Each test starts from a fresh HostSession instance.
    /// </summary>
    readonly HostSession host = new HostSession();

    // A 40 x 40 plane rising to the east: z = 0.25 x, so it drains to the west.
    const string Plane = "SrfPt 0,0,0 40,0,10 40,40,10 0,40,0";

    /// <summary>
    /// Matches on the layer's full path, so "zAnalyzeTerrain::Elevation" finds only objects on that
    /// sublayer.
    /// </summary>
    List<RhinoObject> On(string path) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == path).ToList();

    [Fact]
    public void ElevationAndSlopeOfATiltedPlaneAndBakeTheColouredMesh()
    {
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter");
        string hud = host.Type("Click Elevation", "Viewport");
        Assert.Contains("DrawMeshFalseColors: 1", hud);
        // The corners of Plane run from z 0 to z 10, so Max 10, Min 0 and Range 10 follow
        // directly.
        Assert.Contains("hud: Max: | 10.0", hud);
        Assert.Contains("hud: Min: | 0.0", hud);
        Assert.Contains("hud: Range: | 10.0", hud);
        Assert.Contains("baked 1 object(s) on layer zAnalyzeTerrain::Elevation", host.Type("Click Bake"));
        var mesh = (Mesh)On("zAnalyzeTerrain::Elevation").Single().Geometry;
        Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
        // Every baked object is placed in exactly one group.
        Assert.Single(On("zAnalyzeTerrain::Elevation")[0].Attributes.GetGroupList());

        // The rise is 10 over 40, so slope is 25% everywhere. That exceeds the 1:12 ramp limit
        // (about 8.3%), so 100% of the area is flagged and falls in the >20% band.
        hud = host.Type("Click Slope", "Set \"Show as\" Percent", "Set \"Flag over\" \"ADA ramp 1:12\"", "Viewport");
        foreach (var row in new[] { "Max: | 25.0%", "Min: | 25.0%", "Avg: | 25.0%", "Over: | 100% of area", "0-5%: | 0% of area", ">20%: | 100% of area" })
            Assert.Contains("hud: " + row, hud);
    }

    [Fact]
    public void ContoursAtTheIntervalWithBoldLabelledLevelsAndBake()
    {
        // An interval of 2 over z 0 to 10 gives the six levels 0, 2, 4, 6, 8 and 10, and every
        // second level is bold.
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Click Contour", "Set Every 2", "Set \"Bold every\" 2");
        string view = host.Type("Viewport");
        Assert.Contains("DrawCurve: 3", view);       // bold levels 0, 4, 8
        Assert.Contains("DrawLines: 3", view);       // thin levels 2, 6, 10
        Assert.Contains("dot: 4.0", view);
        // 36 is the 6 contour curves plus the 30 text dots checked below, which is 5 labels per
        // level.
        Assert.Contains("baked 36 object(s) on layer zAnalyzeTerrain::Contour", host.Type("Click Bake"));
        var baked = On("zAnalyzeTerrain::Contour");
        var curves = baked.Where(o => o.Geometry is Curve).ToList();
        // Each contour lies flat, so the lowest Z of its bounding box is its level.
        Assert.Equal(new[] { 0.0, 2, 4, 6, 8, 10 }, curves.Select(o => o.Geometry.GetBoundingBox(true).Min.Z).OrderBy(z => z));
        // A plot weight of 10 marks the three bold levels 0, 4 and 8.
        Assert.Equal(3, curves.Count(o => o.Attributes.PlotWeight == 10));
        Assert.Equal(30, baked.Count(o => o.Geometry is TextDot));
    }

    [Fact]
    public void ProbePointsShowTheirValuesAndBakeAsPointsLeadersAndDots()
    {
        // P3 is typed at x 20, so z = 0.25 × 20 = 5.0. The uniform plane gives every probe 25%
        // slope facing west.
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Click Elevation", "Click \"Add High\"", "Click \"Add Point\"", "20,20,5", "Enter");
        string window = host.Type("Window");
        Assert.Contains("P1  10.0  25.0% W", window);
        Assert.Contains("P2  0.0  25.0% W", window);
        Assert.Contains("P3  5.0  25.0% W", window);
        Assert.Contains("dot: P3 5.0", host.Type("Viewport"));
        host.Type("Click Bake");
        var baked = On("zAnalyzeTerrain::Elevation");
        // Each of the three probes bakes one point, one leader line and one dot.
        Assert.Equal(3, baked.Count(o => o.Geometry is Rhino.Geometry.Point));
        Assert.Equal(3, baked.Count(o => o.Geometry is LineCurve));
        Assert.Contains("P3 5.0", baked.Select(o => o.Geometry).OfType<TextDot>().Select(d => d.Text));
    }

    [Fact]
    public void ExportPngWritesTheImageAtTheChosenWidth()
    {
        // A fresh temp subdirectory keeps each run's PNG from colliding with an earlier one.
        string path = Path.Combine(Directory.CreateTempSubdirectory("terrain").FullName, "slope.png");
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Set \"Image Size\" \"Large (2048 px)\"", "Click \"Export PNG\"", path);
        // The using statement disposes the Bitmap at the end of the test, which releases the file.
        using var png = new System.Drawing.Bitmap(path);
        Assert.Equal(2048, png.Width);
    }

    [Fact]
    public void EnterReusesTheLastTargets()
    {
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Close");
        // After Close, running the command again and pressing Enter takes the previous target
        // instead of a new pick.
        Assert.Contains("or press Enter to reuse the last 1 object", host.Type("zAnalyzeTerrain Enter"));
        Assert.Contains("1 object  Z 0.0 to 10.0", host.Type("Window"));
    }

    [Fact]
    public void ADeletedTargetLeavesNothingToAnalyzeOrBake()
    {
        // The deleted surface leaves the command with no target.
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Delete SelLast Enter");
        Assert.Contains("Nothing picked yet", host.Type("Window"));
        Assert.Contains("zAnalyzeTerrain: nothing to bake.", host.Type("Click Bake"));
    }

    [Fact]
    public void UndoingTheDeleteOfATargetBringsItBack()
    {
        // Undo must restore the target as well as the geometry.
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Delete SelLast Enter", "Undo");
        Assert.Contains("1 object  Z 0.0 to 10.0", host.Type("Window"));
        Assert.Contains("hud: Max: | 10.0", host.Type("Viewport"));
    }

    [Fact]
    public void AspectOfAPlaneDrainingWestIsWest()
    {
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Click Aspect", "Click \"Add Point\"", "20,20,5", "Enter");
        // The plane falls toward the west, so every sample faces W, which is 270° as a compass
        // bearing.
        Assert.Contains("hud: Facing: | W (100%)", host.Type("Viewport"));
        Assert.Contains("dot: P1 W 270°", host.Type("Viewport"));
    }

    [Fact]
    public void ShiftClickRemovesTheNearestProbe()
    {
        host.Type(Plane, "zAnalyzeTerrain SelLast Enter", "Click \"Add Point\"", "10,10,2.5", "30,30,7.5", "Enter");
        // Shift must be held only for this click, and finally resets it so later tests on the
        // shared host see no modifier.
        System.Windows.Input.Keyboard.Modifiers = System.Windows.Input.ModifierKeys.Shift;
        try { host.Type("Click \"Add Point\"", "29,29,7.25", "Enter"); }
        finally { System.Windows.Input.Keyboard.Modifiers = System.Windows.Input.ModifierKeys.None; }
        // (29, 29) is nearest the probe at (30, 30), so P2 goes and P1 keeps its 2.5 (0.25 × 10).
        string window = host.Type("Window");
        Assert.Contains("P1  2.5", window);
        Assert.DoesNotContain("P2", window);
    }
}
