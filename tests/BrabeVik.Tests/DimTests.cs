// zDimArea, zDimVolume, zDimAngle, zDimRadius, zDimLength typed at the host, plus the pick rules and Cancel.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

/// <summary>
/// The Host collection makes xUnit run these tests one at a time rather than in parallel with other
/// classes in that collection.
/// </summary>
[Collection("Host")]
public class DimTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every fact starts with a fresh
    /// HostSession and document.
    /// </summary>
    readonly HostSession host = new HostSession();

    /// <summary>
    /// Matches on the layer's short Name, not its full path, so a tool layer is found wherever it
    /// sits.
    /// </summary>
    List<RhinoObject> On(string layer) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].Name == layer).ToList();

    /// <summary>
    /// Only TextEntity geometry counts; hatches, arcs and dimensions in the list are skipped, and
    /// the texts come back in document order.
    /// </summary>
    static string[] Texts(List<RhinoObject> objs) =>
        objs.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToArray();

    /// <summary>
    /// Ungrouped objects return null and add nothing. Objects sharing one group give 1, so three
    /// objects in group 0 count as a single group.
    /// </summary>
    static int Groups(List<RhinoObject> objs) =>
        objs.SelectMany(o => o.Attributes.GetGroupList() ?? Array.Empty<int>()).Distinct().Count();

    [Fact]
    public void AreaOfARectangleInSquareMetresWithItsHatch()
    {
        // A 10000 x 5000 rectangle covers 50,000,000 square model units, and the HUD must show it
        // as 50.0 m², which is 1,000,000 units per m².
        string hud = host.Type("Rectangle 0,0 10000,5000", "zDimArea SelLast Enter", "Set \"Unit Format\" m²", "Viewport");
        Assert.Contains("hud: 50.0 m²", hud);
        // The objects must still be on the tool's layer after Mark.
        host.Type("Click Mark");
        var kept = On("zDimArea");
        Assert.Equal(new[] { "50.0 m²" }, Texts(kept));
        Assert.Single(kept, o => o.Geometry is Hatch);
        Assert.Equal(1, Groups(kept));
        var text = kept.Select(o => o.Geometry).OfType<TextEntity>().Single();
        // The label sits at the rectangle's centre, lifted 0.01 above its plane.
        Assert.Equal(new Point3d(5000, 2500, 0.01), text.Plane.Origin);
        Assert.Equal(4, text.TextHeight);
    }

    [Fact]
    public void VolumeOfACubeOnItsTop()
    {
        host.Type("Box 0,0,0 1000,1000,0 1000", "zDimVolume SelLast Enter", "Set \"Unit Format\" m³", "Click Mark");
        var text = On("zDimVolume").Select(o => o.Geometry).OfType<TextEntity>().Single();
        Assert.Equal("1.0 m³", text.PlainText);
        // The cube's top is at z = 1000, and the label is expected 0.01 above it.
        Assert.Equal(1000.01, text.Plane.Origin.Z, 6);
    }

    [Fact]
    public void AngleOfAnLPolylineIsNinetyDegrees()
    {
        host.Type("Polyline 0,0 1000,0 1000,500 Enter", "zDimAngle SelLast Enter", "Click Mark");
        var kept = On("zDimAngle");
        Assert.Equal(new[] { "90.0°" }, Texts(kept));
        var dim = kept.Select(o => o.Geometry).OfType<AngularDimension>().Single();
        Assert.Equal(1, Groups(kept));
    }

    [Fact]
    public void RadiusOfACircleWithCircleCrossAndLeaderInThreeGroups()
    {
        host.Type("Circle 0,0 500", "zDimRadius SelLast Enter", "Set \"Decimal Places\" 0", "Click Mark");
        var kept = On("zDimRadius");
        Assert.Equal(new[] { "r=500" }, Texts(kept));
        Assert.Single(kept, o => o.Geometry is ArcCurve a && Math.Abs(a.Arc.Radius - 500) < 1e-9);
        Assert.Equal(3, Groups(kept));
    }

    [Fact]
    public void LengthOfALineInModelUnitsAndMetres()
    {
        host.Type("Line 0,0 3000,0", "zDimLength SelLast Enter");
        // Before any click, the preview text is already on the layer, in model units with one
        // decimal.
        Assert.Equal(new[] { "3000.0" }, Texts(On("zDimLength")));
        host.Type("Set \"Unit Format\" m", "Click Mark");
        var kept = On("zDimLength");
        Assert.Equal(new[] { "3.0 m" }, Texts(kept));
        // The label sits at the line's midpoint, 3000 / 2.
        Assert.Equal(new Point3d(1500, 0, 0), kept.Select(o => o.Geometry).OfType<TextEntity>().Single().Plane.Origin);
        Assert.Equal(1, Groups(kept));
    }

    [Fact]
    public void LengthTextsFollowEdgesAndSourcesAddedWhileOpenAndCancelLeavesNothing()
    {
        host.Type("Box 0,0,0 1000,2000,0 3000", "zDimLength SelLast Enter");
        // One text for each of the box's 12 edges.
        Assert.Equal(12, Texts(On("zDimLength")).Length);
        host.Type("Line 0,0 500,0");
        // A line drawn while the tool is open gets its own text too, making 13.
        Assert.Equal(13, Texts(On("zDimLength")).Length);
        host.Type("Click Cancel");
        Assert.Empty(On("zDimLength"));
        // Cancel removes the tool's layer as well as its objects.
        Assert.Null(host.Doc.Layers.FindName("zDimLength"));
    }

    [Fact]
    public void OpenCurvesAndOpenBrepsAreNotPicked()
    {
        Assert.Contains("zDimArea: Cancel", host.Type("Line 0,0 10,0", "zDimArea SelLast Enter"));
        Assert.Contains("zDimVolume: Cancel", host.Type("PlaneSrf 0,0,0 10,10,0", "zDimVolume SelLast Enter"));
        // After both refusals, no Eto window is left open.
        Assert.Null(EtoTop());
    }

    static Eto.Forms.Window EtoTop() => Eto.Forms.EtoHost.TopWindow;
}
