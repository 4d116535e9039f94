// Level tags typed at the host: the zLevelTag palette places two tags and lists them, a second zLevelTag brings the same
// window forward (over another one), and zLevelTagClear removes the tags and nothing else.
using Eto.Forms;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class LevelTagTests
{
    readonly HostSession host = new HostSession();

    /// <summary>
    /// Tagged objects are cast to TextEntity, so any tagged object that is not text would throw
    /// here.
    /// </summary>
    List<TextEntity> Tags() => host.Doc.Objects.Where(o => o.Attributes.GetUserString("zLevelTag") == "1").Select(o => (TextEntity)o.Geometry).ToList();

    [Fact]
    public void ZLevelTagPlacesTwoTagsWithTheirElevationsAndListsThemAndASecondRunBringsTheSameWindowForward()
    {
        // The first tag takes the default name "Level 1" at z 0. The name is set to "Level 2"
        // before the second click, at z 3000. Each tag's text is the name, a newline, then the
        // elevation with two decimals.
        host.Type("zLevelTag", "Click \"Place Tag\" 0,0,0", "Set \"Level Name\" \"Level 2\"", "Click \"Place Tag\" 5000,0,3000");
        Assert.Equal(new[] { "Level 1\n0.00", "Level 2\n3000.00" }, Tags().Select(t => t.PlainText));
        Assert.Equal(new[] { 0.0, 3000.0 }, Tags().Select(t => t.Plane.Origin.Z));
        // Every object in the document, not just the tags, must sit on the zLevelTag layer.
        Assert.All(host.Doc.Objects, o => Assert.Equal("zLevelTag", host.Doc.Layers[o.Attributes.LayerIndex].Name));
        var palette = EtoHost.TopWindow;
        // zRevitMapping puts another window on top first, so the second zLevelTag has to raise the
        // existing palette rather than open a new one.
        string window = host.Type("zRevitMapping", "zLevelTag", "Window");
        Assert.Same(palette, EtoHost.TopWindow);
        Assert.Single(EtoHost.OpenWindows, w => w.Title == "Level Tag");
        Assert.Contains("Level 1  0.00\nLevel 2  3000.00\n", window.Replace("\r", ""));
    }

    [Fact]
    public void ZLevelTagClearRemovesTheTagsAndNothingElse()
    {
        host.Type("Line 0,0,0 10,0,0", "zLevelTag", "Click \"Place Tag\" 0,0,0", "Click \"Place Tag\" 0,0,3000", "Close");
        Assert.Equal(2, Tags().Count);
        Assert.Contains("zLevelTagClear: 2 level tag(s) removed.", host.Type("zLevelTagClear"));
        Assert.Empty(Tags());
        // Only the line drawn before the palette remains.
        Assert.IsType<LineCurve>(Assert.Single(host.Doc.Objects).Geometry);
    }
}
