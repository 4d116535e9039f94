// zSiteContext typed at the host against the local services (started here on a loopback port): terrain from the
// served grid and from the USGS 1 m tile, OSM buildings and trees, the map page, and a layer that fails alone.
using System.Net;
using System.Text.RegularExpressions;
using BrabeVik.Services;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class SiteContextTests
{
    /// <summary>
    /// The static initializer runs Start once for the class. Start launches the services and
    /// publishes their address and data folder in environment variables.
    /// </summary>
    static readonly SiteServices Services = Start();
    static readonly HttpClient Http = new HttpClient();
    readonly HostSession host = new HostSession();

    /// <summary>
    /// The box spans 0.0036 degrees of longitude and 0.0028 degrees of latitude.
    /// </summary>
    const double W = -73.9868, S = 40.7536, E = -73.9832, N = 40.7564;   // about 303 m x 311 m
    /// <summary>
    /// The same bounding box is passed in the bbox query of a map link.
    /// </summary>
    const string Area = "Set \"Map Link\" \"https://example.org/map?bbox=-73.9868,40.7536,-73.9832,40.7564\"";

    /// <summary>
    /// Reading the static field forces the type initializer to run, so the environment variables
    /// are set before any test types a command.
    /// </summary>
    public SiteContextTests() => _ = Services;   // the clients read the settings when they call

    static SiteServices Start()
    {
        var s = new SiteServices().Start();
        // The environment variables are set before Start returns, so they exist by the time any
        // command runs.
        Environment.SetEnvironmentVariable("BRABEVIK_SITE_SERVICES", s.BaseUrl);
        Environment.SetEnvironmentVariable("BRABEVIK_SITE_DATA", s.DataDir);
        return s;
    }

    /// <summary>
    /// Matches the full layer path below the zSiteContext parent, for example
    /// "zSiteContext::Terrain".
    /// </summary>
    List<RhinoObject> OnLayer(string name) =>
        host.Doc.Objects.Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == "zSiteContext::" + name).ToList();

    /// <summary>Fetch with the layers given on, then pump until the status line reports, at most 10 s.</summary>
    string Fetch(string area, string resolution, bool buildings, bool trees)
    {
        // Every layer option and the OSM source are set on each call, so no test depends on the
        // dialog's previous state.
        host.Type("zSiteContext", area, "Set Terrain on", $"Set Resolution {resolution}", $"Set Buildings {(buildings ? "on" : "off")}",
            "Set Source OSM", $"Set Trees {(trees ? "on" : "off")}", "Click Fetch");
        string window = "";
        // Polls up to 200 times at 50 ms (10 s) until the status shows "Terrain:". On a timeout it
        // returns the last text without throwing, and the caller's asserts then fail.
        for (int i = 0; i < 200 && !window.Contains("Terrain:"); i++) { Thread.Sleep(50); window = host.Type("Window"); }
        return window;
    }

    /// <summary>
    /// Requests the same grid the local services serve for this box, with an empty API key, and
    /// parses it as AAIGrid so the mesh can be compared with it.
    /// </summary>
    static ZDemGrid ServedGrid() => ZOpenTopographyClient.ParseAaiGrid(Http.GetStringAsync(FormattableString.Invariant(
        $"{Services.BaseUrl}/portal.opentopography.org/API/usgsdem?demtype=USGS10m&south={S}&north={N}&west={W}&east={E}&outputFormat=AAIGrid&API_Key=")).Result);

    [Fact]
    public void FetchAddsTerrainBuildingsAndTreesAtTheEarthAnchor()
    {
        Fetch(Area, "10-30", true, true);
        var grid = ServedGrid();
        var terrain = (Mesh)Assert.Single(OnLayer("Terrain")).Geometry;
        // Each grid cell is split into 4 along each side, so a side of n grid values gives (n - 1)
        // * 4 + 1 vertices. For example, 5 columns give 17.
        Assert.Equal(((grid.Cols - 1) * 4 + 1) * ((grid.Rows - 1) * 4 + 1), terrain.Vertices.Count);
        // The earth anchor latitude must be the centre of the box, to 9 decimals.
        Assert.Equal((S + N) / 2, host.Doc.EarthAnchorPoint.EarthBasepointLatitude, 9);
        Assert.Equal(5, OnLayer("Buildings").Count);                       // the two outside the area are not served
        // way 101: 24 x 30 m, height 24, centred 0.0008 deg west and 0.0005 deg south of the anchor
        var b = OnLayer("Buildings").Select(o => o.Geometry.GetBoundingBox(true)).Single(x => Math.Abs(x.Max.Z - x.Min.Z - 24000) < 1);
        // The degree offsets are scaled by 84,300,000 (x) and 111,050,000 (y) into model units,
        // and either side may be off by 1000.
        Assert.InRange(b.Center.X, -0.0008 * 84_300_000 - 1000, -0.0008 * 84_300_000 + 1000);
        Assert.InRange(b.Center.Y, -0.0005 * 111_050_000 - 1000, -0.0005 * 111_050_000 + 1000);
        // The building's base must lie within the Z range of the terrain mesh, which shows that it
        // was set onto the ground.
        Assert.InRange(b.Min.Z, terrain.GetBoundingBox(true).Min.Z, terrain.GetBoundingBox(true).Max.Z);
        // Only trees that are Point objects are counted.
        Assert.Equal(6, OnLayer("Trees").Count(o => o.Geometry is Rhino.Geometry.Point));
    }

    [Fact]
    public void AutoTerrainReadsTheUsgs1mTile()
    {
        string window = Fetch(Area, "Auto", false, false);
        Assert.Contains("Terrain: USGS1m", window);
        double cell = Math.Max(E - W, N - S) / 200;                        // ZUsgs1mClient bins into ~200 cells a side
        // Worked for this box: the cell is 0.0036 / 200, so cols is the ceiling of about 200 and
        // rows is the ceiling of about 155.6, which is 156.
        int cols = (int)Math.Ceiling((E - W) / cell), rows = (int)Math.Ceiling((N - S) / cell);
        var terrain = (Mesh)Assert.Single(OnLayer("Terrain")).Geometry;
        Assert.Equal(((cols - 1) * 4 + 1) * ((rows - 1) * 4 + 1), terrain.Vertices.Count);
        var grid = ServedGrid();                                           // the same ground, 1 arc-second cells
        var box = terrain.GetBoundingBox(true);
        // Z is divided by 1000 to compare with the grid's values, with half a unit of leeway at
        // each end.
        Assert.InRange(box.Min.Z / 1000, grid.Values.Min() - 0.5, grid.Values.Max() + 0.5);
        Assert.InRange(box.Max.Z / 1000, grid.Values.Min() - 0.5, grid.Values.Max() + 0.5);
    }

    [Fact]
    public void MapPageSetsTheAreaSearchesAndClosesWithTheDialog()
    {
        string shown = host.Type("zSiteContext", "Click \"Pick on Map\"", "Window");
        // The Window text shows the local page address with its token t, and the regex picks that
        // address out.
        var page = new Uri(Regex.Match(shown, @"http://127\.0\.0\.1:\d+/\?t=\w+").Value);
        // The query reads "?t=...", so Substring(3) leaves just the token.
        string root = page.GetLeftPart(UriPartial.Authority), t = page.Query.Substring(3);
        // With w=1 west of e=0 the box is inverted, which gives BadRequest. A wrong token gives
        // NotFound, and a valid request gives NoContent and sets the area.
        Assert.Equal(HttpStatusCode.BadRequest, Http.GetAsync($"{root}/bbox?t={t}&w=1&s=2&e=0&n=3").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, Http.GetAsync($"{root}/bbox?t=wrong&w={W}&s={S}&e={E}&n={N}").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, Http.GetAsync(FormattableString.Invariant($"{root}/bbox?t={t}&w={W}&s={S}&e={E}&n={N}")).Result.StatusCode);
        Assert.Contains("Area  W -73.9868, S 40.7536, E -73.9832, N 40.7564 (303 m x 311 m), from the map", host.Type("", "Window"));
        Assert.Contains("Bryant Park, Midtown", Http.GetStringAsync($"{root}/search?t={t}&q=bryant%20park").Result);
        host.Type("Close");
        // Once the dialog closes, the page server no longer answers, so the request throws.
        Assert.ThrowsAny<Exception>(() => Http.GetAsync($"{root}/?t={t}").Result);
    }

    [Fact]
    public void AFailingLayerIsReportedAndTheOthersStillFetch()
    {
        // Fetching before an area is set is refused with a message.
        Assert.Contains("Set the area first", host.Type("zSiteContext", "Click Fetch", "Window"));
        host.Type("Close");
        // The Map Link also accepts four plain numbers in place of a link.
        string window = Fetch("Set \"Map Link\" \"-73.9860 40.7540 -73.9836 40.7558\"", "10-30", true, false);   // about 200 m a side
        // The terrain layer fails on its own with its size message, while the buildings layer
        // still fetches.
        Assert.Contains("Terrain: Selected area is too small (202m x 200m)", window);
        Assert.Empty(OnLayer("Terrain"));
        Assert.NotEmpty(OnLayer("Buildings"));
        Assert.All(OnLayer("Buildings"), o => Assert.Equal(0, o.Geometry.GetBoundingBox(true).Min.Z, 6));   // no terrain: on the ground plane
    }
}
