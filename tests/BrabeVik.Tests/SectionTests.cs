// Sections: zSection, the Section Manager's row actions and the section hooks, typed at the host on a 10x10x10 box
// cut by the line x = 5 and keeping the side of 0,5,0 (x < 5).
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class SectionTests
{
    /// <summary>
    /// The cut line runs from 5,-5 to 5,15 (the plane x = 5), and 0,5,0 picks the side to keep.
    /// </summary>
    const string Section = "zSection SelLast Enter 5,-5,0 5,15,0 Enter 0,5,0";
    readonly HostSession host = new HostSession();

    string Start() => host.Type("Box 0,0,0 10,10,0 10", Section);
    /// <summary>
    /// Matches the one Brep whose min X lies in x0..x0+5. For x0 = 0 this matches the whole box
    /// (min X 0) or a flipped kept half (min X 5), but not a box at x 20.
    /// </summary>
    RhinoObject Box(double x0 = 0) => host.Doc.Objects.Single(o => o.Geometry is Brep && Math.Abs(o.Geometry.GetBoundingBox(true).Min.X - x0 - 2.5) <= 2.5);
    RhinoObject Mark => host.Doc.Objects.Single(o => o.Geometry is Curve);
    string Str(string key) => Mark.Attributes.GetUserString(key);
    /// <summary>
    /// Single throws unless the section state holds exactly one section.
    /// </summary>
    static ZSectionData Clip => ZSectionState.Sections.Values.Single();
    /// <summary>
    /// Both ends of every line must match x to nine decimal places.
    /// </summary>
    static void AllAtX(IEnumerable<Line> lines, double x) => Assert.All(lines, l => { Assert.Equal(x, l.From.X, 9); Assert.Equal(x, l.To.X, 9); });

    [Fact]
    public void ZSectionMarksTheLineHidesTheBoxPreviewsTheKeptHalfAndOpensTheManager()
    {
        string printed = Start();
        Assert.Equal("zSection", host.Doc.Layers[Mark.Attributes.LayerIndex].Name);
        Assert.Equal(Color.FromArgb(129, 1, 0).ToArgb(), Mark.Attributes.ObjectColor.ToArgb());
        // The normal is +X. The kept point 0,5,0 lies on the minus side of x = 5, so keep is -1.
        // Label index 0 shows as A.
        Assert.Equal(new[] { "1", "0", "0", "1", "-1", Box().Id.ToString(), "0" },
            new[] { "zSection", "zSection:nx", "zSection:ny", "zSection:nz", "zSection:keep", "zSection:targets", "zSectionLabelIdx" }.Select(Str));
        Assert.True(Box().IsHidden);
        Assert.NotEmpty(Clip.Solids);
        // Every clipped preview solid lies within x ≤ 5, on the kept side.
        Assert.All(Clip.Solids, p => Assert.True(p.Geo.GetBoundingBox(true).Max.X <= 5 + 1e-9));
        Assert.NotEmpty(Clip.Outline);
        AllAtX(Clip.Outline, 5);
        Assert.Contains("hud: A'", host.Type("Viewport"));
        Assert.Contains("A–A'  [Clip]  (1 obj)", printed);
        Assert.Contains("zSectionManager: Select a section (row) to highlight it.", printed);
    }

    [Fact]
    public void ZSectionCancelsOnOnePointOrEscapeAndKeepsThePlusSideForAPointOnTheLine()
    {
        host.Type("Box 0,0,0 10,10,0 10");
        // One point followed by Enter cancels, and so does Escape at the side prompt. Neither
        // leaves a mark curve behind.
        Assert.Contains("zSection: Cancel", host.Type("zSection SelLast Enter 5,-5,0 Enter"));
        Assert.Contains("zSection: Cancel", host.Type("zSection SelLast Enter 5,-5,0 5,15,0 Escape"));
        Assert.DoesNotContain(host.Doc.Objects, o => o.Geometry is Curve);
        // A side point lying on the line itself keeps the plus side.
        host.Type("zSection SelLast Enter 5,-5,0 5,15,0 Enter 5,5,0");
        Assert.Equal("1", Str("zSection:keep"));
    }

    [Fact]
    public void ANewSectionSkipsTheLetterOfAHiddenMark()
    {
        Start();
        // The Inspector hides the A mark (an open curve), yet the next section still moves on to
        // label index 1 (B).
        host.Type("Close", "zInspector", "Set \"Open Crv\" on", "Click Hide", "Close", "Box 20,0,0 30,10,0 10");
        string printed = host.Type("zSection SelLast Enter 25,-5,0 25,15,0 Enter 20,5,0");
        Assert.Equal("1", host.Doc.Objects.Single(o => o.Geometry is Curve && !o.IsHidden).Attributes.GetUserString("zSectionLabelIdx"));
        Assert.Contains("B–B'  [Clip]  (1 obj)", printed);
    }

    [Fact]
    public void FlipThenCutReplacesTheBoxByItsKeptHalfAndRestampsTheMarkAsACut()
    {
        Start();
        string printed = host.Type("Click Flip", "Click \"Cut (bake\"", "Click Proceed");
        var box = Box();
        var brep = Assert.IsType<Brep>(box.Geometry);
        Assert.False(box.IsHidden);
        // Half of the 10 × 10 × 10 box is 500. After Flip, the kept half is x 5..10.
        Assert.Equal(500, VolumeMassProperties.Compute(brep).Volume, 6);
        Assert.Equal(5, brep.GetBoundingBox(true).Min.X, 9);
        Assert.Equal(new[] { "1", "1", box.Id.ToString(), "0", null },
            new[] { "zSectionCut", "zSectionCut:keep", "zSectionCut:targets", "zSectionLabelIdx", "zSection" }.Select(k => Str(k) is "" ? null : Str(k)));
        Assert.Matches(@"zSectionManager: Cut done in \d+ ms\.", printed);
        Assert.Contains("A–A'  [Cut]   (1 obj)", host.Type("Window"));
        // Flip is disabled once the section is a cut.
        Assert.Contains("'Flip' is disabled", host.Type("Click Flip"));
    }

    [Fact]
    public void CutDeletesATargetWhollyOnTheRemovedSideAndLeavesOneWhollyKept()
    {
        host.Type("Box 0,0,0 10,10,0 10", "Box -20,0,0 -10,10,0 10", "Box 20,0,0 30,10,0 10",
            "zSection SelAll Enter 5,-5,0 5,15,0 Enter 0,5,0", "Click \"Cut (bake\"", "Click Proceed");
        var boxes = host.Doc.Objects.Where(o => o.Geometry is Brep).Select(o => o.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToList();
        // The box at -20..-10 lies wholly on the kept side and stays whole. The middle box is cut
        // to 0..5. The box at 20..30 lies wholly on the removed side and is deleted.
        Assert.Equal(new[] { (-20.0, -10.0), (0.0, 5.0) }, boxes.Select(b => (Math.Round(b.Min.X, 9), Math.Round(b.Max.X, 9))));
    }

    [Fact]
    public void ToggleShowsTheBoxAndHidesItAgain()
    {
        Start();
        // The printed word and the box's state run opposite: "Hidden." comes with the box shown.
        Assert.Contains("zSectionManager: Hidden.", host.Type("Click Toggle"));
        Assert.False(Box().IsHidden);
        Assert.Contains("[Clip]  (1 obj)  (hidden)", host.Type("Window"));
        Assert.Contains("zSectionManager: Shown.", host.Type("Click Toggle"));
        Assert.True(Box().IsHidden);
    }

    [Fact]
    public void AddAndRemoveObjectsChangeTheTargetsAndWhatIsHidden()
    {
        Start();
        host.Type("Box 20,0,0 30,10,0 10");
        var second = Box(20);
        Assert.Contains("zSectionManager: Objects added.", host.Type("Click \"Add objects\" SelLast Enter"));
        // Targets are stored as ids joined by commas, in the order they were added.
        Assert.Equal(Box().Id + "," + second.Id, Str("zSection:targets"));
        Assert.True(second.IsHidden);
        Assert.Contains("zSectionManager: Objects removed.", host.Type("Click \"Remove objects\" SelLast Enter"));
        Assert.Equal(Box().Id.ToString(), Str("zSection:targets"));
        Assert.False(second.IsHidden);
        Assert.True(Box().IsHidden);
    }

    [Fact]
    public void EditLetsTheMarkMoveAndRecutsThePreviewLive()
    {
        Start();
        // Edit mode is turned on, the mark moves 2 in X, and edit mode is turned off again. The
        // preview is recut at x 7, and nothing is left locked.
        host.Type("Click \"Edit section\"", "Move 0,0,0 2,0,0", "Click \"Edit section\"");
        Assert.Equal(7, Mark.Geometry.GetBoundingBox(true).Min.X, 9);
        AllAtX(Clip.Outline, 7);
        Assert.False(Mark.IsLocked || Box().IsLocked);
    }

    [Fact]
    public void RenameKeepsTheNameInTheListAndTheSwatchRecoloursTheMark()
    {
        Start();
        // The rename dialog's field has an empty label, so it is set with "Set \"\"".
        host.Type("DoubleClick A–A'", "Set \"\" Front", "Click OK");
        Assert.Contains("Front  [Clip]  (1 obj)", host.Type("Window"));
        host.Type("RightClick \"Section colour\"", "Click \"Change Color\"", "#0080FF");
        Assert.Equal(Color.FromArgb(0, 128, 255).ToArgb(), Mark.Attributes.ObjectColor.ToArgb());
    }

    [Fact]
    public void DeletingACutRowPutsTheWholeBoxBackAndDeletesTheMark()
    {
        Start();
        host.Type("Click \"Cut (bake\"", "Click Proceed", "Click A–A'");
        Assert.Contains("zSectionManager: No sections.", host.Type("Key Delete"));
        Assert.DoesNotContain(host.Doc.Objects, o => o.Geometry is Curve);
        // Deleting the cut row restores the full 1000 volume.
        Assert.Equal(1000, VolumeMassProperties.Compute((Brep)Box().Geometry).Volume, 6);
    }

    [Fact]
    public void ASaveWritesTheUncutBoxAndTheCutComesBackAfterIt()
    {
        Start();
        host.Type("Click \"Cut (bake\"", "Click Proceed");
        string saved = host.Type("Save cut.3dm");
        // The saved file holds the uncut 0..10 box, and the document keeps its cut half (max X 5)
        // afterwards.
        Assert.Contains("Brep  layer=Default  bbox=0,0,0 to 10,10,10", saved);
        Assert.Equal(5, Box().Geometry.GetBoundingBox(true).Max.X, 9);
    }

    [Fact]
    public void DeletingTheMarkShowsTheBoxAndUndoingItHidesItAgain()
    {
        Start();
        host.Type("Close", "Delete SelLast Enter");
        Assert.False(Box().IsHidden);
        // Deleting the mark drops its section from the state, and Undo brings both back.
        Assert.Empty(ZSectionState.Sections);
        host.Type("Undo");
        Assert.True(Box().IsHidden);
        Assert.Single(ZSectionState.Sections);
    }

    [Fact]
    public void AMovedMarkIsPutBackUnlessItIsBeingEdited()
    {
        Start();
        host.Type("Close", "Move SelLast Enter 0,0,0 3,0,0");
        // A move made outside edit mode is undone, so the mark and its outline stay at x 5.
        Assert.Equal(5, Mark.Geometry.GetBoundingBox(true).Min.X, 9);
        AllAtX(Clip.Outline, 5);
    }

    [Fact]
    public void DoubleClickingTheOnlySelectedMarkOpensTheManager()
    {
        Start();
        host.Type("Close", "Box 20,0,0 30,10,0 10", "SelAll");
        // With a second object selected, a double-click does not open the manager. It opens only
        // when the mark is the sole selection.
        Assert.DoesNotContain("Section Manager", host.Type("ViewDoubleClick"));
        host.Type("SelNone", "SelID " + Mark.Id);
        Assert.Contains("A–A'  [Clip]  (1 obj)", host.Type("ViewDoubleClick"));
    }
}
