// zAnalyzeView and zAnalyzeViewQuality typed at the host: the isovist sweep, the scored quality sweep and its CSV,
// and the boundary rule the outdoor share rests on.
using System.Text.RegularExpressions;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class ViewTests
{
    readonly HostSession host = new HostSession();

    // A 10x10 floor (30 sample points), the 20x20 boundary around it, eyes 1.5 up, View Range 100.
    static readonly string[] Outdoor =
    {
        "PlaneSrf -5,-5,0 5,5,0",
        "zAnalyzeView SelLast Enter",
        "Polyline -10,-10,0 10,-10,0 10,10,0 -10,10,0 -10,-10,0 Enter",
        "Set Elevation 1.5",
        "Set \"View Range\" 100",
        "Click \"Pick ONE boundary curve\"",
        "SelLast",
    };

    // Walls 0.2 thick, inner faces at +-9.5, z -1 to 3; the south wall leaves an opening from x -1 to 1 unless closed.
    static string[] Walls(bool opening) => new[]
    {
        "Box -9.7,9.5,-1 9.7,9.7,-1 4",
        "Box 9.5,-9.7,-1 9.7,9.7,-1 4",
        "Box -9.7,-9.7,-1 -9.5,9.7,-1 4",
        opening ? "Box -9.7,-9.7,-1 -1,-9.5,-1 4" : "Box -9.7,-9.7,-1 9.7,-9.5,-1 4",
        opening ? "Box 1,-9.7,-1 9.7,-9.5,-1 4" : null,
    }.Where(l => l != null).ToArray();

    /// <summary>
    /// The compute finishes after the click returns, so the window is polled up to 100 times at 50
    /// ms (about 5 s) before the test fails.
    /// </summary>
    string Compute(string expected)
    {
        host.Type("Click \"Compute the isovist sweep for every object.\"");
        for (int i = 0; i < 100; i++)
        {
            string window = host.Type("Window");
            if (window.Contains(expected)) return window;
            Thread.Sleep(50);
        }
        throw new TimeoutException("no \"" + expected + "\" after the compute");
    }

    // Picks the sample point under the eye at (x, y): the preview mesh sits 25 units (the nudge) above the floor.
    int PickedOutdoorPct(string xy) =>
        int.Parse(Regex.Match(host.Type("Click Pick", xy + ",26.5", "Window"), @"Outdoor Visibility: (\d+)%").Groups[1].Value);

    [Fact]
    public void OutdoorVisibilityIsHigherNearTheOpening()
    {
        host.Type(Walls(true));
        host.Type(Outdoor);
        Compute("Avg 3% (30 pts)");
        int far = PickedOutdoorPct("0,5");
        int near = PickedOutdoorPct("0,-5");
        // A point nearer the south opening sees more of the boundary through it. Far must still be
        // above zero, so some rays from there pass the opening too.
        Assert.True(near > far && far > 0, $"near {near}%, far {far}%");

        host.Type("Click \"Export Isovist\"", "Click Bake");
        var isovist = host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].Name == "Isovist").ToList();
        // 145 = 1 ring + 144 rays.
        Assert.Equal(145, isovist.Count);   // the closed ring and one line per ray
        Assert.All(isovist.Select(o => o.Geometry).OfType<Rhino.Geometry.LineCurve>(),
            ray => Assert.Equal(1.5, ray.PointAtStart.Z, 6));   // from the eye the rays were cast from, level
        Assert.Equal(2, host.Doc.Objects.Count(o => o.Geometry is Rhino.Geometry.Mesh
            && host.Doc.Layers[o.Attributes.LayerIndex].Name == "zAnalyzeView"));   // the preview and the baked copy
    }

    [Fact]
    public void RaysEndingInsideTheBoundaryAreNotOutdoors()
    {
        host.Type(Outdoor);
        Compute("Avg 100% (30 pts)");
        Assert.Contains("hud: Avg: | 100%", host.Type("Set Metric Openness", "Viewport"));   // a full circle of View Range
        host.Type(Walls(false));
        // The closed walls' inner faces at +-9.5 stop every ray before the +-10 boundary, so no
        // ray counts as outdoors.
        string window = Compute("Avg 0% (30 pts)");
        Assert.Contains("History (2 records)", window);
        // Closing the opening turns the south wall into one box, giving four walls.
        Assert.Contains("Participating Occluders: 4", window);   // the walls, not the preview mesh

        // Restoring the open run keeps none of the walled run's openness.
        string open = HostSession.Lines(host.Type("Click \"History (2 records)\"", "Close"))
            .First(l => l.Contains("Avg 100%")).Split("  (Restore)")[0];
        host.Type("Click \"History (2 records)\"", $"Click \"{open}/Restore\"");
        Assert.Contains("hud: Avg: | 100%", host.Type("Viewport"));
    }

    [Fact]
    public void QualityScoresTheScoredObjectAndWritesTheCsv()
    {
        string dir = Directory.CreateTempSubdirectory("view").FullName;
        host.Type("PlaneSrf -5,-5,0 5,5,0", "zAnalyzeViewQuality SelLast Enter", "Box 29,-1,-1 31,1,-1 7",
            "Click \"Open Scored Objects...\"", "Click \"+  Add Object\"", "SelLast Enter",
            "Click \"closed polysurface 1\"", "Click 10", "Close", "Set Elevation 1.5");
        Compute("Avg 40% (30 pts)");
        string results = host.Type("Click Results...");
        Assert.Contains("Object 1  30  40%  40%  40%  68%  0%  100%", results);
        Assert.Contains("Total (pooled)  30  40%", results);

        host.Type("Click \"Export CSV...\"", Path.Combine(dir, "q.csv"));
        string[] csv = File.ReadAllLines(Path.Combine(dir, "q.csv"));
        // The file has four lines, and the last one holds the target.
        Assert.Equal(4, csv.Length);
        Assert.StartsWith("Object 1,30,40.07,", csv[1]);   // sky 4 of 10, plus the few rays that reach the box
        Assert.Equal("Target,,,,,,,75", csv[3]);
    }

    [Fact]
    public void ScoredObjectsTagNameLeftAsItIsClosesOnEnter()
    {
        host.Type("PlaneSrf -5,-5,0 5,5,0", "zAnalyzeViewQuality SelLast Enter", "Box 29,-1,-1 31,1,-1 7",
            "Click \"Open Scored Objects...\"", "Click \"+  Add Object\"", "SelLast Enter",
            "RightClick \"closed polysurface 1\"", "Click \"Group as Tag...\"");
        Assert.Contains("[Tag 1]", host.Type("Window"));
        // Enter accepts the proposed name, so the tag keeps "Tag 1" and lists its one object.
        Assert.Contains("▾  Tag 1  (1)", host.Type("Key Enter", "Window"));
    }
}
