// zRailing, zRailingEdit, zRailingSide, zRailingSideEdit typed at the host on a 3000 mm line, with the dialogs' defaults.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class RailingTests
{
    readonly HostSession host = new HostSession();

    // Settings live for the whole run: Reset brings the dialog back to its defaults.
    void Bake(string command) => host.Type("Line 0,0,0 3000,0,0", command + " SelLast Enter", "Click Reset", "Click Bake");

    /// <summary>
    /// Members of a baked set carry the command name as a user string with value "1".
    /// </summary>
    List<RhinoObject> Tagged(string tag) => host.Doc.Objects.Where(o => o.Attributes.GetUserString(tag) == "1").ToList();

    /// <summary>
    /// Sorting by min X lists the parts in order along a path drawn in +X.
    /// </summary>
    List<BoundingBox> On(List<RhinoObject> set, string layer) => set
        .Where(o => host.Doc.Layers[o.Attributes.LayerIndex].FullPath == layer)
        .Select(o => o.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToList();

    // One id and one group for the whole set.
    static void OneSet(List<RhinoObject> set, string idKey)
    {
        Assert.Single(set.Select(o => o.Attributes.GetUserString(idKey)).Distinct());
        // An ungrouped object maps to an empty string here, so a set with no groups at all would
        // also pass. The next check rules that out.
        Assert.Single(set.Select(o => string.Join(",", o.Attributes.GetGroupList() ?? new int[0])).Distinct());
        Assert.NotNull(set[0].Attributes.GetGroupList());
    }

    /// <summary>
    /// Compares after rounding both values to one decimal place.
    /// </summary>
    static void Near(double expected, double actual) => Assert.Equal(expected, actual, 1);

    [Fact]
    public void RailingBakesPostsBalustersRailsAndAnchor()
    {
        Bake("zRailing");
        var set = Tagged("zRailing");
        // 31 = 3 posts + 24 balusters + 2 top-rail objects + 1 bottom rail + 1 anchor, matching
        // the layer checks below.
        Assert.Equal(31, set.Count);
        OneSet(set, "zRailing:id");
        var posts = On(set, "zRailing::MainPosts");
        // On the 3000 line, the posts stand at both ends and at the midpoint, 1500.
        Assert.Equal(new[] { 0.0, 1500, 3000 }, posts.Select(b => Math.Round(b.Center.X, 1)));
        Near(1042, posts[0].Max.Z);
        var balusters = On(set, "zRailing::InfillBalusters");
        Assert.Equal(24, balusters.Count);
        Near(99.5, balusters[1].Min.X - balusters[0].Max.X);
        // The two TopRail objects are centred at 1054.5 and 965.5, listed highest first.
        Assert.Equal(new[] { 1054.5, 965.5 }, On(set, "zRailing::TopRail").Select(b => Math.Round(b.Center.Z, 1)).OrderDescending());
        Near(76, On(set, "zRailing::BottomRail").Single().Min.Z);
        var anchor = set.Single(o => o.Attributes.GetUserString("zRailing:anchor") == "1");
        Assert.Equal("zRailing::Path", host.Doc.Layers[anchor.Attributes.LayerIndex].FullPath);
        Assert.Equal("Railings", anchor.Attributes.GetUserString("RVT_Category"));
    }

    [Fact]
    public void RailingEditReplacesTheMovedSetWithTheNewHeight()
    {
        Bake("zRailing");
        var old = Tagged("zRailing");
        var baluster = old.First(o => host.Doc.Layers[o.Attributes.LayerIndex].Name == "InfillBalusters");
        // Everything moves 500 in Y, and the edit is opened from a baluster rather than the
        // anchor, so any member of the set leads back to the whole railing.
        host.Type("Move SelAll Enter 0,0,0 0,500,0", $"zRailingEdit {baluster.Id}", "Set Height 1200", "Click Bake");
        var set = Tagged("zRailing");
        Assert.Equal(31, set.Count);
        // Every object in the rebuilt set has a new id, while the set's own id value carries over
        // (checked next).
        Assert.DoesNotContain(set, o => old.Any(x => x.Id == o.Id));
        OneSet(set, "zRailing:id");
        Assert.Equal(old[0].Attributes.GetUserString("zRailing:id"), set[0].Attributes.GetUserString("zRailing:id"));
        var posts = On(set, "zRailing::MainPosts");
        Assert.Equal(3, posts.Count);
        // Posts follow the move (centre Y 500) and, with Height 1200, run from 0 up to 1175.
        Assert.All(posts, b => { Near(500, b.Center.Y); Near(0, b.Min.Z); Near(1175, b.Max.Z); });
    }

    [Theory]
    [InlineData("zRailing")]
    [InlineData("zRailingSide")]
    public void EditOfARailingAroundAClosedPathFollowsItsMove(string command)
    {
        host.Type("Rectangle 0,0,0 3000,2000,0", command + " SelLast Enter", "Click Reset", "Click Bake");
        var old = Tagged(command);
        host.Type("Move SelAll Enter 0,0,0 0,500,0", $"{command}Edit {old[0].Id}", "Click Bake");
        var anchor = Tagged(command).Single(o => o.Attributes.GetUserString(command + ":anchor") == "1");
        // The closed rectangle began at y 0, so after the 500 move the rebuilt anchor's min Y is
        // 500.
        Near(500, anchor.Geometry.GetBoundingBox(true).Min.Y);
    }

    [Fact]
    public void SideRailingHangsPostsBelowTheSlabOnMountPlates()
    {
        Bake("zRailingSide");
        var set = Tagged("zRailingSide");
        Assert.Equal(34, set.Count);
        OneSet(set, "zRailingSide:id");
        var posts = On(set, "zRailingSide::MainPosts");
        Assert.Equal(3, posts.Count);
        // Posts sit 31.5 off the path line and drop to -152 below the slab.
        Assert.All(posts, b => { Near(31.5, b.Center.Y); Near(-152, b.Min.Z); Near(1042, b.Max.Z); });
        Assert.Equal(24, On(set, "zRailingSide::InfillBalusters").Count);
        var plates = On(set, "zRailingSide::MountPlates");
        Assert.Equal(3, plates.Count);
        // Each mount plate spans 0 to 6 in Y and tops out at -50.4.
        Assert.All(plates, b => { Near(0, b.Min.Y); Near(6, b.Max.Y); Near(-50.4, b.Max.Z); });
        Assert.Single(set, o => o.Attributes.GetUserString("zRailingSide:anchor") == "1");
    }

    [Fact]
    public void SideRailingEditReplacesTheMovedSetWithTheNewDrop()
    {
        host.Type("Line 0,0,0 3000,0,0", "zRailingSide SelLast Enter", "Click Reset", "Set System Metal", "Set \"Inset T/B\" 20", "Click Bake");
        var old = Tagged("zRailingSide");
        Assert.Contains("Inset T/B  [20]", host.Type("Move SelAll Enter 0,0,0 0,500,0", $"zRailingSideEdit {old[0].Id}"));   // the metal insets came back
        // Below Slab 300 moves the post bottoms from -152 to -300 and the plate tops from -50.4 to
        // -198.4.
        host.Type("Set \"Below Slab\" 300", "Click Bake");
        var set = Tagged("zRailingSide");
        Assert.Equal(old.Count, set.Count);
        Assert.DoesNotContain(set, o => old.Any(x => x.Id == o.Id));
        OneSet(set, "zRailingSide:id");
        // 531.5 is the default 31.5 offset plus the 500 move.
        Assert.All(On(set, "zRailingSide::MainPosts"), b => { Near(531.5, b.Center.Y); Near(-300, b.Min.Z); });
        Assert.All(On(set, "zRailingSide::MountPlates"), b => Near(-198.4, b.Max.Z));
    }

    [Fact]
    public void RailingAroundAClosedPathHasOnePostAtItsStartCorner()
    {
        host.Type("Rectangle 0,0,0 3000,2000,0", "zRailing SelLast Enter", "Click Reset", "Click Bake");
        Assert.Equal(8, On(Tagged("zRailing"), "zRailing::MainPosts").Count);   // four corners and the middle of each side
    }

    [Theory]
    [InlineData("zRailing")]
    [InlineData("zRailingSide")]
    public void ACommandRunAgainWhileItsDialogIsOpenLeavesNoPreviewOnceTheDialogCloses(string command)
    {
        // The second run starts while the first dialog is open, and one Cancel must leave no
        // shaded preview behind.
        host.Type("Line 0,0,0 3000,0,0", command + " SelLast Enter", command + " SelLast Enter", "Click Cancel");
        Assert.DoesNotContain("DrawMeshShaded", host.Type("Viewport"));
    }

    [Fact]
    public void RailingBakeFollowsTheSourceCurveMovedWhileTheDialogIsOpen()
    {
        host.Type("Line 0,0,0 3000,0,0");
        var line = host.Doc.Objects.Last();
        // The source line moves 200 up while the dialog is open, and the bake uses the moved
        // curve.
        host.Type("zRailing SelLast Enter", $"Move {line.Id} Enter 0,0,0 0,0,200", "Click Bake");
        var anchor = Tagged("zRailing").Single(o => o.Attributes.GetUserString("zRailing:anchor") == "1");
        Near(200, anchor.Geometry.GetBoundingBox(true).Min.Z);
    }

    [Fact]
    public void EditRejectsAnObjectThatIsNotARailing()
    {
        host.Type("Line 0,0,0 3000,0,0");
        string printed = host.Type("zRailingEdit SelLast");
        Assert.Contains("that object is not a zRailing", printed);
        // A rejected edit opens no window.
        Assert.Null(Eto.Forms.EtoHost.TopWindow);
    }
}
