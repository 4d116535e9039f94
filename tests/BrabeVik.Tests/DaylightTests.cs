// zAnalyzeDaylight typed at the host: sDA in the open and in a closed box, Bake, Export PNG/Excel, the result kept on
// the object; then the rules the compute rests on (picked occluders, ASE hours, no EPW, the EPW reader's cut).
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Xunit;

namespace BrabeVik.Tests;

/// <summary>
/// Opens zAnalyzeDaylight on small floors with a one-day test weather file and clicks the row's
/// compute, polling its status. It then checks the row, the viewport HUD, the bake, the exports and
/// what is stored on the object; the last test calls ZEpwFile directly. Settings outlive each test,
/// so each one resets or sets what it relies on. The day gives 11 occupied hours, which the hour
/// counts below come to.
/// </summary>
[Collection("Host")]
public class DaylightTests
{
    readonly HostSession host = new HostSession();

    // One clear day (21 June) at lat 45, lon 0: DNI 50000 lux, DHI 12000 lux every hour.
    static string Epw([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "daylight.epw");

    // Settings live for the whole run: Reset brings the dialog back to its defaults, then the test EPW is loaded.
    void Open(params string[] scene)
    {
        host.Type(scene);
        // Reset first, then Browse takes the path typed next, so every test starts from the same
        // settings and weather.
        host.Type("PlaneSrf 0,0,0 10,10,0", "zAnalyzeDaylight SelLast Enter", "Click Reset", "Click Browse", Epw());
    }

    /// <summary>
    /// The text of Object 1's row between its name and the next bracket, such as 30 pts or 100%.
    /// </summary>
    string Status() => HostSession.Lines(host.Type("Window")).First(l => l.Contains("  Object 1  "))
        .Split("  Object 1  ")[1].Split("  [")[0];

    // Clicks the row's compute and waits (bounded) for its status to show the result.
    string Computed()
    {
        host.Type("Click \"Compute annual sDA/ASE/UDI for this object.\"");
        // At most 200 polls 50 ms apart, about 10 s. A finished compute is the first status ending
        // in %.
        for (int i = 0; i < 200; i++)
        {
            string status = Status();
            if (status.EndsWith('%')) return status;
            Thread.Sleep(50);
        }
        throw new TimeoutException("the compute did not finish");
    }

    /// <summary>
    /// The floor is the only one-face Brep; a box has six faces, so a box in the scene is never
    /// picked.
    /// </summary>
    Rhino.DocObjects.RhinoObject Floor => host.Doc.Objects.First(o => o.Geometry is Rhino.Geometry.Brep b && b.Faces.Count == 1);

    [Fact]
    public void FloorInTheOpenGetsFullSdaOnTheRowHudAndGauge()
    {
        Open();
        // Before a compute the row shows the 30 sample points of the 10 by 10 floor.
        Assert.Equal("30 pts", Status());
        Assert.Equal("100%", Computed());
        Assert.Contains("Participating Occluders: 0", host.Type("Window"));   // the preview mesh is no occluder
        string hud = host.Type("Viewport");
        Assert.Contains("hud: sDA: | 100%", hud);
        Assert.Contains("hud: sDA  100%  ·  PASS", hud);
        // The legend's top bin holds all 30 points.
        Assert.Contains("hud: 83-100% | 30", hud);
    }

    [Fact]
    public void TheSameFloorInAClosedBoxGetsNoSda()
    {
        // The box runs from -1 to 11 in X and Y and from -1 to 4 in Z, enclosing the floor at Z 0.
        Open("Box -1,-1,-1 11,11,-1 5");
        Assert.Equal("0%", Computed());
        Assert.Contains("hud: sDA  0%  ·  FAIL", host.Type("Viewport"));
    }

    [Fact]
    public void BakeAddsTheColouredMeshOnTheToolLayerOnlyAfterACompute()
    {
        Open();
        host.Type("Click Bake");
        Assert.DoesNotContain(host.Doc.Objects, o => o.Geometry is Rhino.Geometry.Mesh);
        Computed();
        host.Type("Click Bake");
        var baked = host.Doc.Objects.Single(o => o.Geometry is Rhino.Geometry.Mesh);
        Assert.Equal("zAnalyzeDaylight", host.Doc.Layers[baked.Attributes.LayerIndex].Name);
        var mesh = (Rhino.Geometry.Mesh)baked.Geometry;
        Assert.Equal(20, mesh.Faces.Count);   // 4x5 cells, one flat colour each (Blur Gradient off)
        Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
        // One Undo removes the bake.
        host.Type("Undo");
        Assert.DoesNotContain(host.Doc.Objects, o => o.Geometry is Rhino.Geometry.Mesh);
    }

    [Fact]
    public void ExportsWriteTheImageAndTheWorkbook()
    {
        string dir = Directory.CreateTempSubdirectory("daylight").FullName;
        Open();
        Computed();
        // Paths are typed without an extension; the exports add .png and .xlsx.
        host.Type("Click \"Export PNG\"", Path.Combine(dir, "floor"), "Click \"Export Excel\"", Path.Combine(dir, "floor"));

        using (var png = new System.Drawing.Bitmap(Path.Combine(dir, "floor.png")))
            Assert.Equal(new System.Drawing.Size(1600, 1200), png.Size);
        using var wb = new XLWorkbook(Path.Combine(dir, "floor.xlsx"));
        var summary = wb.Worksheet("Summary");
        Assert.Equal("Object 1", summary.Cell(2, 2).GetString());
        Assert.Equal("sDA", summary.Cell(2, 3).GetString());
        Assert.Equal(100, summary.Cell(2, 4).GetDouble());
        // Column 12 holds the 11 occupied hours, as also stored on the object.
        Assert.Equal(11, summary.Cell(2, 12).GetDouble());
        var detail = wb.Worksheet("Detail");
        // A header row plus one row per sample point: 1 + 30 = 31.
        Assert.Equal(31, detail.LastRowUsed().RowNumber());
        Assert.All(Enumerable.Range(2, 30), r => Assert.Equal(100, detail.Cell(r, 8).GetDouble()));
    }

    [Fact]
    public void TheResultIsKeptOnTheObjectAndItsHistoryComesBack()
    {
        Open();
        Computed();
        var dict = Floor.Attributes.UserDictionary;
        Assert.Equal(100, dict.GetDouble("zAnalyzeDaylight_Result_SdaPercent", -1));
        Assert.Equal(11, dict.GetInteger("zAnalyzeDaylight_Result_OccupiedHourCount", -1));
        Assert.Equal(30, dict.GetString("zAnalyzeDaylight_Result_VertexPct", "").Split('|').Length);

        // Reopening the tool on the same object by Id lists the earlier result as one history
        // record.
        host.Type("Close", $"zAnalyzeDaylight {Floor.Id} Enter");
        Assert.Contains("(History (1 record))", host.Type("Window"));
    }

    [Fact]
    public void PickedOccludersAloneBlockTheLight()
    {
        Open("Box -1,-1,-1 11,11,-1 5");
        // Only this small far surface is picked, so the box around the floor no longer blocks and
        // the floor is fully lit.
        host.Type("PlaneSrf 100,100,0 101,101,0", "Set Occluders Pick", "SelLast Enter");
        Assert.Equal("100%", Computed());
    }

    [Fact]
    public void AseFailsThePointsSunlitForMoreThanMaxHours()
    {
        Open();
        // All 30 points are sunlit for all 11 occupied hours, more than 5, so every point fails.
        host.Type("Set Metric ASE", "Set \"Max Hours\" 5");
        Assert.Equal("ASE 100%", Computed());
        Assert.Contains("hud: ASE  100%  ·  FAIL", host.Type("Viewport"));

        // Sunlit exactly Max Hours (all 11 occupied hours) passes, for the object and for the building total alike.
        host.Type("Set \"Max Hours\" 11", "Set \"Building Total\" on");
        Assert.Equal("ASE 0%", Computed());
        Assert.Contains("hud: ASE  0%  ·  PASS", host.Type("Viewport"));
    }

    [Fact]
    public void AWholeSolidPickedAtTheStartIsSampledOnItsTopFace()
    {
        host.Type("Box 0,0,0 10,10,0 20", "zAnalyzeDaylight SelLast Enter");
        Assert.Equal("30 pts", Status());   // as the 10x10 floor; its 10x20 side would give 50
    }

    [Fact]
    public void WorldForgetsTheGridPlanePickedOnTheObject()
    {
        host.Type("PlaneSrf 0,0,0 10,10,0", "zAnalyzeDaylight SelLast Enter", "Click \"Pick: pick an edge\"", "5,0,0");
        // The picked edge is stored on the object as a grid plane; World then removes it.
        Assert.True(Floor.Attributes.UserDictionary.ContainsKey("zAnalyzeDaylight_GridPlane_Origin"));
        host.Type("Click \"World: this target\"");
        Assert.False(Floor.Attributes.UserDictionary.ContainsKey("zAnalyzeDaylight_GridPlane_Origin"));
    }

    [Fact]
    public void OneEdgePickedForEveryObjectStillSamplesAFloorFarAboveIt()
    {
        host.Type("PlaneSrf 0,0,0 10,10,0", "PlaneSrf 0,0,30 10,10,30", "zAnalyzeDaylight SelAll Enter",
            "Click \"Pick ONE edge\"", "5,0,0");
        string window = host.Type("Window");
        Assert.Contains("  Object 1  30 pts  ", window);
        Assert.Contains("  Object 2  30 pts  ", window);   // its grid plane lies 30 below it, on the picked edge
    }

    [Fact]
    public void ALeapDayInTheWeatherFileIsComputed()
    {
        string leap = Path.Combine(Directory.CreateTempSubdirectory("daylight").FullName, "leap.epw");
        // Each record's date becomes 29 February 2004, and the weather values stay as they were.
        File.WriteAllLines(leap, File.ReadAllLines(Epw()).Select(l => l.Replace("2001,6,21,", "2004,2,29,")));
        host.Type("PlaneSrf 0,0,0 10,10,0", "zAnalyzeDaylight SelLast Enter", "Click Reset", "Click Browse", leap);
        Assert.Equal("100%", Computed());
    }

    [Fact]
    public void ComputeWithoutAnEpwWarnsAndComputesNothing()
    {
        // Settings outlive the test, so the stored path is cleared here.
        BrabeVikPlugIn.Instance.Settings.SetString("zAnalyzeDaylight_epwPath", "");
        host.Type("PlaneSrf 0,0,0 10,10,0", "zAnalyzeDaylight SelLast Enter");
        Assert.Contains("Select an EPW weather file first (Browse... in Weather).",
            host.Type("Click \"Compute annual sDA/ASE/UDI for this object.\"", "OK"));
        // The row still shows only its points.
        Assert.Equal("30 pts", Status());
    }

    [Fact]
    public void EpwReaderKeepsMeasuredIlluminanceAndFillsOnlyTheMissingMarker()
    {
        var epw = ZEpwFile.Load(Epw());
        Assert.Equal(24, epw.Hours.Count);
        Assert.Equal((50000.0, 12000.0), (epw.Hours[12].DniLux, epw.Hours[12].DhiLux));

        string missing = Path.Combine(Directory.CreateTempSubdirectory("daylight").FullName, "missing.epw");
        // 999999 is the EPW missing-value marker for these fields; the reader must fill only them.
        File.WriteAllLines(missing, File.ReadAllLines(Epw()).Select(l => l.Replace(",50000,12000,", ",999999,999999,")));
        var filled = ZEpwFile.Load(missing).Hours[12];
        Assert.Equal((500 * 110.0, 100 * 110.0), (filled.DniLux, filled.DhiLux));
    }
}
