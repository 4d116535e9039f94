// zInspector, zInspectorToggle, zAssetLibrary and zThemeSettings typed at the host.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class InspectorTests
{
    readonly HostSession host = new HostSession();

    // A closed box, an open line, a closed triangle and a circle.
    static readonly string[] Scene =
    {
        "Box 0,0,0 10,10,0 10",
        "Line 20,0,0 30,0,0",
        "Polyline 40,0,0 50,0,0 50,10,0 40,0,0",
        "Circle 60,0,0 5",
    };

    /// <summary>
    /// The single object whose geometry is an open curve; in Scene that is the Line, and Single
    /// throws if a test leaves none or several.
    /// </summary>
    RhinoObject Line() => host.Doc.Objects.Single(o => o.Geometry is Curve c && !c.IsClosed);

    [Fact]
    public void InspectorCountsTypesAndHidesTheTickedOne()
    {
        // Scene gives one open curve (the line), two closed curves (the triangle polyline and the
        // circle) and one closed polysurface (the box), which are the counts the HUD lines below
        // expect.
        host.Type(Scene);
        host.Type("zInspector");
        string hud = host.Type("Viewport");
        Assert.Contains("hud: 1 | Open Crv", hud);
        Assert.Contains("hud: 2 | Closed Crv", hud);
        Assert.Contains("hud: 1 | Closed Polysrf", hud);
        // Ticking the "Open Crv" row and clicking Hide hides only the line, so three of the four
        // objects stay visible.
        host.Type("Set \"Open Crv\" on", "Click Hide");
        Assert.True(Line().IsHidden);
        Assert.Equal(3, host.Doc.Objects.Count(o => !o.IsHidden));
        // A hidden type drops out of the next HUD print entirely instead of showing a zero count.
        Assert.DoesNotContain("Open Crv", host.Type("Viewport"));
        host.Type("Click Show");
        Assert.False(Line().IsHidden);
    }

    [Fact]
    public void IsolateHidesEveryUncheckedType()
    {
        host.Type(Scene);
        // After SelClosed and Isolate, only the open line is expected to end up hidden, and the
        // three closed objects stay shown.
        host.Type("zInspector", "Click SelClosed", "Click Isolate");
        Assert.Equal(new[] { Line().Id }, host.Doc.Objects.Where(o => o.IsHidden).Select(o => o.Id));
        // One Undo is enough to bring the isolated-away line back.
        host.Type("Undo");
        Assert.False(Line().IsHidden);
    }

    [Fact]
    public void SelBackfacesSelectsTheSurfaceFacingAwayFromTheCamera()
    {
        host.Type("PlaneSrf 0,0,0 10,10,0", "PlaneSrf 30,0,0 20,10,0", "Box 40,0,0 50,10,0 10");   // the second one's corners run clockwise: it faces down
        // "2 checked" counts only the two plane surfaces; the box is a polysurface, so it is not
        // among the single-surface objects counted.
        string shown = host.Type("zInspector", "Click SelBackfaces", "SelAll", "Enter");
        Assert.Contains("selected 1 back-facing single-surface object(s) out of 2 checked.", shown);
        var selected = host.Doc.Objects.GetSelectedObjects(false, false).Single();
        // The picked surface is the second PlaneSrf, drawn from x 30 back to x 20, so its bounding
        // box starts at x 20.
        Assert.Equal(20, selected.Geometry.GetBoundingBox(true).Min.X);
    }

    [Fact]
    public void ToggleFlipsTheCountDisplay()
    {
        host.Type(Scene);
        host.Type("zInspector", "Close");
        // The HUD's starting state carries over from earlier tests, so the test toggles twice and
        // treats whichever print says "HUD on." as the on state.
        string first = host.Type("zInspectorToggle", "Viewport");
        string second = host.Type("zInspectorToggle", "Viewport");
        string on = first.Contains("HUD on.") ? first : second, off = first.Contains("HUD on.") ? second : first;
        Assert.Contains("Inspector HUD off.", off);
        Assert.DoesNotContain("hud: zInspector", off);
        Assert.Contains("hud: zInspector", on);
        Assert.Contains("hud: 2 | Closed Crv", on);
        // This leaves the HUD off either way. If the first toggle turned it on, the second already
        // turned it off; otherwise this extra toggle does.
        if (on == second) host.Type("zInspectorToggle");
    }

    [Fact]
    public void AssetLibraryInsertsTheChairScaledToMillimetres()
    {
        // "Window" prints the library window after the insert, so its prompt and result lines land
        // in the returned text.
        string shown = host.Type("zAssetLibrary", "Click Chair", "Click Insert", "100,200,0", "Window");
        Assert.Contains("Insertion point for 'Chair'", shown);
        Assert.Contains("Inserted 'Chair'.", shown);
        host.Type("Click Chair", "Click Insert", "0,0,0", "Close");
        var def = host.Doc.InstanceDefinitions.Single(d => !d.IsDeleted);
        Assert.Equal("Chair", def.Name);
        Assert.Equal("zAssetLibrary: 3D/Chair.3dm", def.Description);
        var boxes = host.Doc.Objects.OfType<InstanceObject>().Select(o => o.Geometry.GetBoundingBox(true)).ToList();
        Assert.Equal(2, boxes.Count);
        // The first insert at 100,200,0 spans 1000 on each axis, from 100,200,0 to 1100,1200,1000.
        Assert.Equal(new Point3d(100, 200, 0), boxes[0].Min);
        Assert.Equal(new Point3d(1100, 1200, 1000), boxes[0].Max);
        Assert.Equal(new Point3d(1000, 1000, 1000), boxes[1].Max);
        // Once its instances are gone the definition is left as it is and the next insert makes a new one.
        host.Type("Delete SelAll Enter");
        Assert.Contains("Inserted 'Chair'.", host.Type("zAssetLibrary", "Click Chair", "Click Insert", "0,0,0", "Window"));
        // The old definition still holds the name "Chair", so the new one is named "Chair (2)".
        Assert.Equal("Chair (2)", host.Doc.Objects.OfType<InstanceObject>().Single().InstanceDefinition.Name);
    }

    [Fact]
    public void ThemeSettingsSavesTheModeAndCancelRestoresIt()
    {
        // Settings live for the whole run, so the finally block puts the mode back to Auto for
        // later tests.
        var settings = BrabeVikPlugIn.Instance.Settings;
        try
        {
            host.Type("zThemeSettings", "Click Dark", "Click OK");
            Assert.Equal("Dark", settings.GetString("ZTheme_Mode", ""));
            // A second zThemeSettings run while the first window is open reports Cancel, and the
            // first window stays open for the next line.
            Assert.Equal("Cancel", Result(host.Type("zThemeSettings", "zThemeSettings")));
            // The clicks go to the window that is still open; Cancel drops the Light choice, so
            // Dark stays saved.
            host.Type("Click Light", "Click Cancel");
            Assert.Equal("Dark", settings.GetString("ZTheme_Mode", ""));
        }
        finally { host.Type("zThemeSettings", "Click Auto", "Click OK"); }
    }

    [Fact]
    public void ThemeSettingsSwatchTakesAColourAndResetsIt()
    {
        host.Type("zThemeSettings", "Click \"Text/Click to change\"", "#0A141E");
        Assert.Contains("\nText  (Click to change, right-click to reset)  #0A141E\n", host.Type("Window"));
        host.Type("RightClick \"Text/Click to change\"", "Click \"Reset to Default\"");
        // After the reset, the swatch shows its default value again; the final Cancel closes the
        // window without saving.
        Assert.Contains("\nText  (Click to change, right-click to reset)  #1B1717\n", host.Type("Window", "Click Cancel"));
    }

    /// <summary>
    /// Takes the last result line and the text after ": ". For example, "zThemeSettings: Cancel"
    /// gives "Cancel".
    /// </summary>
    static string Result(string printed) => HostSession.Lines(printed).Last(l => l.StartsWith("zThemeSettings: ")).Split(": ")[1];
}
