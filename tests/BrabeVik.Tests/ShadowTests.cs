// zAnalyzeShadow: compute, bake and export typed at the host, plus the display/sun round trip and the pick rules.
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class ShadowTests
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so each test gets its own
    /// HostSession object.
    /// </summary>
    readonly HostSession host = new HostSession();

    // A 10x10x10 box on a 40x40 ground, the boundary around both; lat 45, lon 0, 21 June, 8-18 every hour.
    static readonly string[] Scene =
    {
        "Box 15,15,0 25,25,0 10",
        "PlaneSrf 0,0,0 40,40,0",
        "Polyline 0,0,0 40,0,0 40,40,0 0,40,0 0,0,0 Enter",
        "zAnalyzeShadow",
        "Set Latitude 45",
        "Set Longitude 0",
        "Set Date 2025-06-21",
        "Click \"+  Pick Boundary\"",
        "SelLast Enter",
    };

    /// <summary>
    /// Clicks the compute button, then reads the Window text up to 100 times, 50 ms apart (about 5
    /// s in all). It returns as soon as the per-boundary summary containing "h avg /" appears and
    /// throws TimeoutException if it never does. Any test that reads results, bakes or exports
    /// after computing calls this first.
    /// </summary>
    string Computed()
    {
        host.Type("Click \"Compute shadow-hours for every\"");
        for (int i = 0; i < 100; i++)
        {
            string window = host.Type("Window");
            if (window.Contains("h avg /")) return window;
            Thread.Sleep(50);
        }
        throw new TimeoutException("the compute did not finish");
    }

    [Fact]
    public void ComputeGivesShadowHoursAroundTheBox()
    {
        host.Type(Scene);
        string window = Computed();
        Assert.Contains("Boundary 1  1.7h avg / 91%", window);
        // The preview-hour change and the Viewport read go in one Type call, so the returned text
        // already holds the HUD for hour 12.
        string hud = host.Type("Set \"Preview Hour\" 12", "Viewport");
        Assert.Contains("Coverage: | 12.1%", hud);
        Assert.Contains("Avg Shadow: | 1.7h", hud);
        Assert.Contains("hud: 11.0h", hud);
    }

    [Fact]
    public void ClearHistoryEmptiesTheRowsHistory()
    {
        host.Type(Scene);
        Assert.Contains("(History (1 record))", Computed());
        // Opens the row's history, clears it, closes that view and lists the Window again.
        string window = host.Type("Click \"History (1\"", "Click \"Clear History\"", "Close", "Window");
        // The search starts at the last "Boundary 1" in the returned text, so only the listing
        // made after clearing is checked and not text from earlier in the same call.
        Assert.DoesNotContain("(History (1 record))", window.Substring(window.LastIndexOf("Boundary 1")));
    }

    [Fact]
    public void BakeAddsTheColouredMeshOnceAndNothingBeforeCompute()
    {
        host.Type(Scene);
        Assert.Contains("nothing computed yet", host.Type("Click Bake"));
        Computed();
        Assert.Contains("baked 1 boundary map(s)", host.Type("Click Bake"));
        // A second Bake follows the first, and Assert.Single below checks that it did not add a
        // second mesh with the same name.
        host.Type("Click Bake");
        var baked = host.Doc.Objects.Where(o => o.Attributes.Name == "Boundary 1 - Shadow Hours").ToList();
        Assert.Single(baked);
        Assert.Equal("zAnalyzeShadow", host.Doc.Layers[baked[0].Attributes.LayerIndex].Name);
        var mesh = (Rhino.Geometry.Mesh)baked[0].Geometry;
        // 256 faces are a 16 x 16 grid of cells, which matches the 17 x 17 = 289 grid points in
        // the exported CSV.
        Assert.Equal(256, mesh.Faces.Count);
        Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
        // At least two different vertex colours must exist, so the map is not one flat colour.
        Assert.True(Enumerable.Range(0, mesh.VertexColors.Count).Select(i => mesh.VertexColors[i].ToArgb()).Distinct().Count() > 1);
    }

    [Fact]
    public void ExportWritesTheCsvTablesAndTheImages()
    {
        string dir = Directory.CreateTempSubdirectory("shadow").FullName;
        host.Type(Scene);
        Computed();
        // Each export click is answered with the temp folder as its target directory.
        host.Type("Click \"Export CSV\"", dir, "Click \"Export PNG\"", dir);

        string[] coverage = File.ReadAllLines(Path.Combine(dir, "shadow_coverage.csv"));
        Assert.Equal("Date,Time,ShadowCoverage%", coverage[0]);
        // Row 0 is the header and the hourly rows run from 8:00 in row 1, so 12:00 falls in row 5.
        // The eleven steps from 8 to 18 fill rows 1 to 11, and TOTAL falls in row 12.
        Assert.Equal("2025-06-21,12:00,12.1", coverage[5]);
        Assert.Equal("2025-06-21,TOTAL,40.5", coverage[12]);
        // The last line is the boundary summary, with the same 1.7h and 91% the Window shows, here
        // at two and one decimals.
        Assert.Equal("Boundary 1,1.74,91.3", coverage.Last());

        // The header row is skipped. Each remaining row is parsed as numbers: x, y and another
        // column come first, and shadow hours are in column 3.
        var points = File.ReadAllLines(Path.Combine(dir, "shadow_gridpoints_Boundary 1.csv")).Skip(1)
            .Select(l => l.Split(',').Select(double.Parse).ToArray()).ToList();
        Assert.Equal(289, points.Count);
        // Every point strictly inside the 15..25 footprint of the box is shaded in all 11 hourly
        // steps.
        Assert.All(points.Where(p => p[0] > 15 && p[0] < 25 && p[1] > 15 && p[1] < 25), p => Assert.Equal(11.0, p[3]));
        Assert.All(points.Where(p => p[0] < 15 && p[1] < 15), p => Assert.Equal(0.0, p[3]));   // south-west of the box: always in sun

        // One PNG is written per hourly step from 8 to 18, which makes 11.
        Assert.Equal(11, Directory.GetFiles(dir, "2025-06-21_*.png").Length);
        Assert.True(new FileInfo(Path.Combine(dir, "shadow_study_2025-06-21.gif")).Length > 0);
        using var composite = new System.Drawing.Bitmap(Path.Combine(dir, "shadow_composite_2025-06-21.png"));
        // The composite image is checked against a fixed 1600 x 1200 size.
        Assert.Equal(new System.Drawing.Size(1600, 1200), composite.Size);
    }

    [Fact]
    public void TheDialogSwitchesViewsAndSunAndClosingRestoresThem()
    {
        // The display mode of each view is recorded before the dialog opens, so it can be compared
        // after Close.
        var before = host.Doc.Views.Select(v => v.ActiveViewport.DisplayMode.EnglishName).ToList();
        host.Type(Scene);
        Assert.All(host.Doc.Views, v => Assert.Equal("Shadow", v.ActiveViewport.DisplayMode.EnglishName));
        Assert.True(host.Doc.Lights.Sun.Enabled);
        // A negative Z in the sun vector means the light points downward, so the sun is above the
        // horizon.
        Assert.True(host.Doc.Lights.Sun.Vector.Z < 0);

        host.Type("Close");
        Assert.Equal(before, host.Doc.Views.Select(v => v.ActiveViewport.DisplayMode.EnglishName).ToList());
        Assert.False(host.Doc.Lights.Sun.Enabled);
    }

    [Fact]
    public void PickSkipsOpenCurves()
    {
        host.Type("Line 0,0,0 10,0,0", "zAnalyzeShadow");
        Assert.Contains("skipped 1 pick(s) - boundary must be a planar closed curve",
            host.Type("Click \"+  Pick Boundary\"", "SelLast Enter"));
        Assert.DoesNotContain("Boundary 1", host.Type("Window"));
    }

    [Fact]
    public void ExportSkipsTheStepsWithTheSunDown()
    {
        string dir = Directory.CreateTempSubdirectory("shadow").FullName;
        host.Type(Scene);
        host.Type("Set Date 2025-12-21", "Click \"Export PNG\"", dir);
        // On 21 December, 2 of the 11 hourly steps are skipped, so only 9 PNG frames are written.
        Assert.Contains("hud: 2 step(s) skipped - sun", host.Type("Viewport"));
        Assert.Equal(9, Directory.GetFiles(dir, "2025-12-21_*.png").Length);
    }
}
