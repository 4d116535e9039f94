// zBlockManager and zBlockManagerSetup typed at the host, plus the rename, base point and merge rules they rest on.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

/// <summary>
/// Drives the block commands through typed host scripts and checks both the text they print and the
/// document they leave. Each test builds its own blocks with the helpers below. The closing test
/// calls ZBlockEngine directly to check the rename rules without the dialog. xUnit keeps tests of
/// the Host collection from running in parallel and makes a new instance, so a new HostSession, for
/// every test.
/// </summary>
[Collection("Host")]
public class BlockTests
{
    readonly HostSession host = new HostSession();

    /// <summary>
    /// Definitions built from this cube get identical geometry, which the merge test counts on. The
    /// box runs from the origin to 10,10,10.
    /// </summary>
    static GeometryBase[] Cube() => new GeometryBase[] { Brep.CreateFromBox(new BoundingBox(Point3d.Origin, new Point3d(10, 10, 10))) };

    // "Chair" (a 10 mm cube) with three instances at scale 2, 100 mm apart, and an unused "Old" (a point).
    int Blocks()
    {
        var d = host.Doc;
        int chair = d.InstanceDefinitions.Add("Chair", "", Point3d.Origin, Cube(), null);
        d.InstanceDefinitions.Add("Old", "", Point3d.Origin, new GeometryBase[] { new Point(Point3d.Origin) }, null);
        // Translation * Scale scales about the origin first and then moves, so instance i spans X
        // 100i to 100i+20 and Y, Z 0 to 20.
        for (int i = 0; i < 3; i++) d.Objects.AddInstanceObject(chair, Transform.Translation(100 * i, 0, 0) * Transform.Scale(Point3d.Origin, 2));
        // Returns Chair's index in the definition table. Old gets no instance, which makes it the
        // one unused block.
        return chair;
    }

    List<InstanceObject> Instances() => host.Doc.Objects.OfType<InstanceObject>().ToList();

    /// <summary>
    /// The two clicks step through the guided start the manager shows first. The result is the text
    /// printed along the way.
    /// </summary>
    string Manager() => host.Type("zBlockManager", "Click Next", "Click Finish");

    [Fact]
    public void ManagerListsBothBlocksAndPurgeRemovesTheUnusedOne()
    {
        Blocks();
        string shown = Manager();
        // Old counts as unused because no instance points at it.
        Assert.Contains("DEFINITIONS  2  INSTANCES  3  UNUSED  1", shown);
        Assert.Contains("2 in file, 2 managed, 1 unused", shown);
        Assert.Contains("Chair  Default  3  1", shown);
        Assert.Contains("Old  unused  0  1", shown);
        Assert.Contains("purged 1 unused block(s)", host.Type("Click \"Purge Unused Blocks\"", "Yes"));
        // Purged definitions stay in the table flagged IsDeleted, so the live ones are filtered by
        // that flag.
        Assert.Equal(new[] { "Chair" }, host.Doc.InstanceDefinitions.Where(d => !d.IsDeleted).Select(d => d.Name));
        Assert.Equal(3, Instances().Count);
        Assert.Contains("1 in file, 1 managed, 0 unused", host.Type("Window"));
    }

    [Fact]
    public void RenameAppliesWhatThePreviewShowed()
    {
        Blocks();
        Manager();
        // With only Chair selected, the rename dialog's rule gives Block_001. The preview and the
        // result both come back from this one typed run.
        string preview = host.Type("Click Chair", "Click \"Rename Block\"", "Window", "Click Apply");
        Assert.Contains("Chair  →  Block_001", preview);
        Assert.Contains("renamed 1 block(s)", preview);
        // Every instance pointed at Chair, so the first one shows the new name, while Old keeps
        // its own.
        Assert.Equal("Block_001", Instances()[0].InstanceDefinition.Name);
        Assert.NotNull(host.Doc.InstanceDefinitions.Find("Old"));
    }

    [Fact]
    public void ResetScaleBringsTheInstancesBackToOneInPlace()
    {
        Blocks();
        Manager();
        // The first click opens the reset list, Window captures it, and the second click applies
        // the reset.
        string shown = host.Type("Click \"Reset Scale\"", "Window", "Click \"Reset Scale\"");
        Assert.Contains("1 of 1 blocks need a scale reset.", shown);
        Assert.Contains("[x]  Chair  2  3", shown);
        Assert.Contains("reset scale on 3 instance(s).", shown);
        var boxes = Instances().Select(o => o.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToList();
        for (int i = 0; i < 3; i++)
        {
            // After the reset each cube is 10 wide again and still starts at its insertion point
            // 100i; at scale 2 it ran to 100i+20.
            Assert.Equal(new Point3d(100 * i, 0, 0), boxes[i].Min);
            Assert.Equal(new Point3d(100 * i + 10, 10, 10), boxes[i].Max);
        }
    }

    [Fact]
    public void SetBlockLayerMovesEveryInstanceToThePickedLayer()
    {
        Blocks();
        // Layers are added after the instances, so no instance starts on Furniture.
        foreach (var n in new[] { "Walls", "Furniture" }) host.Doc.Layers.Add(new Layer { Name = n });
        Manager();
        host.Type("Click Chair", "Click \"Set Block Layer\"", "Set #1 Furniture", "Click OK", "Click Confirm");
        Assert.All(Instances(), o => Assert.Equal("Furniture", host.Doc.Layers[o.Attributes.LayerIndex].Name));
    }

    [Fact]
    public void SetupExcludesATickedHeavyBlockFromTheManager()
    {
        Blocks();
        int heavy = host.Doc.InstanceDefinitions.Add("Heavy", "", Point3d.Origin, Cube(), null);
        for (int i = 0; i < 100; i++) host.Doc.Objects.AddInstanceObject(heavy, Transform.Translation(0, 20 * i, 0));
        // Window captures the setup list before Heavy is clicked. The click toggles its tick, and
        // Finish stores the exclusion.
        string shown = host.Type("zBlockManagerSetup", "Click Next", "Window", "Click Heavy", "Click Finish");
        Assert.Contains("[ ] Heavy  100", shown);
        Assert.Contains("3 in file, 2 managed, 1 unused", shown);
        Assert.DoesNotContain("Heavy  Default", shown);
        // The exclusion is read back from the document as the definition's Id.
        Assert.Equal(new[] { host.Doc.InstanceDefinitions[heavy].Id }, ZBlockEngine.GetExcludedBlocks(host.Doc));
        // Once guided, the manager opens straight away.
        host.Type("Close");
        Assert.StartsWith("Block Manager\n", host.Type("zBlockManager"));
    }

    [Fact]
    public void RedefineBasePointKeepsTheModelInPlaceNestedBlocksIncluded()
    {
        int chair = Blocks();
        var d = host.Doc;
        // Table nests Chair 50 to the right and is placed at Y 500, so the new base point must
        // also be made up for inside another definition.
        var nested = new InstanceReferenceGeometry(d.InstanceDefinitions[chair].Id, Transform.Translation(50, 0, 0));
        int table = d.InstanceDefinitions.Add("Table", "", Point3d.Origin, new GeometryBase[] { nested }, null);
        d.Objects.AddInstanceObject(table, Transform.Translation(0, 500, 0));
        // Each instance's world box before the change, keyed by object Id.
        var before = Instances().ToDictionary(o => o.Id, o => o.Geometry.GetBoundingBox(true));
        Manager();
        string shown = host.Type("Click Chair", "Click \"Redefine Base Point\"", "10,0,0", "Window", "Click Confirm");
        Assert.Contains("0, 0, 0  →  5, 0, 0", shown);   // the picked point in the first instance's block coordinates (scale 2)
        foreach (var o in Instances())
        {
            Assert.Equal(before[o.Id].Min, o.Geometry.GetBoundingBox(true).Min);
            Assert.Equal(before[o.Id].Max, o.Geometry.GetBoundingBox(true).Max);
        }
        // Chair instances sit at X 0, 100 and 200, and only the first has an X translation under
        // 50. Its transform now takes the block origin to the picked point: 0 + 2 × 5 = 10.
        Assert.Equal(new Point3d(10, 0, 0), Instances().Single(o => o.InstanceXform.M03 < 50 && o.InstanceDefinition.Index == chair).InstanceXform * Point3d.Origin);
        // The definition's geometry moved by -5 in X, so the cube spans -5 to 5; the instance
        // transforms make up for it.
        Assert.Equal(new Point3d(-5, 0, 0), d.InstanceDefinitions[chair].GetObjects()[0].Geometry.GetBoundingBox(true).Min);
    }

    [Fact]
    public void MergeDuplicatesPointsEveryInstanceAtTheKeptBlock()
    {
        int chair = Blocks();
        var d = host.Doc;
        // The same cube as Chair under another name, placed once unscaled at Y 500 and nested once
        // in Table, so the merge must repoint both kinds of reference.
        int copy = d.InstanceDefinitions.Add("Chair copy", "", Point3d.Origin, Cube(), null);
        var copyId = d.Objects.AddInstanceObject(copy, Transform.Translation(0, 500, 0));
        var nested = new InstanceReferenceGeometry(d.InstanceDefinitions[copy].Id, Transform.Translation(50, 0, 0));
        int table = d.InstanceDefinitions.Add("Table", "", Point3d.Origin, new GeometryBase[] { nested }, null);
        d.Objects.AddInstanceObject(table, Transform.Translation(0, 900, 0));
        Manager();
        string shown = host.Type("Click \"Merge Duplicates\"", "Window", "Click Merge");
        Assert.Contains("Chair copy  →  Chair", shown);
        Assert.True(d.InstanceDefinitions[copy].IsDeleted);
        Assert.False(d.InstanceDefinitions[chair].IsDeleted);
        // This instance keeps its place because the kept definition has the same geometry; only
        // its definition changes.
        var moved = Instances().Single(o => o.Geometry.GetBoundingBox(true).Min == new Point3d(0, 500, 0));
        Assert.Equal(chair, moved.InstanceDefinition.Index);
        Assert.Equal(chair, ((InstanceObject)d.InstanceDefinitions[table].GetObjects()[0]).InstanceDefinition.Index);
    }

    [Fact]
    public void MergeDuplicatesLeavesBlocksOfDifferentShapesInTheSameBox()
    {
        var d = host.Doc;
        // Both diagonals share the same 10 by 10 bounding box but not the same shape, so they must
        // not count as duplicates.
        d.InstanceDefinitions.Add("Rising", "", Point3d.Origin, new GeometryBase[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 10, 0)) }, null);
        d.InstanceDefinitions.Add("Falling", "", Point3d.Origin, new GeometryBase[] { new LineCurve(new Point3d(0, 10, 0), new Point3d(10, 0, 0)) }, null);
        Manager();
        Assert.Contains("No duplicate block definitions found.", host.Type("Click \"Merge Duplicates\"", "OK"));
        Assert.Equal(2, d.InstanceDefinitions.Count(x => !x.IsDeleted));
    }

    [Fact]
    public void RenameRulesFlagTakenNamesAndCleanRevitNames()
    {
        var d = host.Doc;
        // They are added in this order, so their indexes are 0 to 4, which the index lists below
        // rely on.
        foreach (var n in new[] { "Door_1", "Door_2", "DR_1", "Desk-1525 x 762mm-241556-_3D - jdoe", "Desk-1525 x 762mm-241557-_3D - jdoe" })
            d.InstanceDefinitions.Add(n, "", Point3d.Origin, Cube(), null);
        var scan = ZBlockEngine.Scan(d);
        var all = scan.Rows.Select(r => r.IdefIndex).ToList();

        // The find matches Door_ regardless of case. DR_1 is already held by index 2, so the first
        // change is an error and the second is not.
        var swap = ZBlockEngine.PreviewRename(d, scan, all, new RenameRule { Kind = RenameRuleKind.FindReplace, Find = "door_", Replace = "DR_" });
        Assert.Equal(new[] { "DR_1", "DR_2" }, swap.Select(c => c.NewValue));
        Assert.Equal(new[] { true, false }, swap.Select(c => c.IsError));
        ZBlockEngine.ApplyRename(d, swap);
        // ApplyRename leaves the row in error alone, so only index 1 changes.
        Assert.Equal("Door_1", d.InstanceDefinitions[0].Name);
        Assert.Equal("DR_2", d.InstanceDefinitions[1].Name);

        // Two blocks may trade names in one run.
        var trade = ZBlockEngine.PreviewRename(d, scan, new List<int> { 1, 2 }, new RenameRule { Kind = RenameRuleKind.Sequential, SeqName = "DR_", SeqDigits = 0, SequentialStart = 1 });
        Assert.All(trade, c => Assert.False(c.IsError));
        ZBlockEngine.ApplyRename(d, trade);
        Assert.Equal(new[] { "DR_1", "DR_2" }, new[] { d.InstanceDefinitions[1].Name, d.InstanceDefinitions[2].Name });

        var clean = ZBlockEngine.PreviewRename(d, scan, new List<int> { 3, 4 }, new RenameRule { Kind = RenameRuleKind.CleanRevit });
        // Both names clean to the same base, so the second takes _2.
        Assert.Equal(new[] { "Desk-1525 x 762mm", "Desk-1525 x 762mm_2" }, clean.Select(c => c.NewValue));
        var clash = ZBlockEngine.PreviewRename(d, scan, new List<int> { 3, 4 }, new RenameRule { Kind = RenameRuleKind.CleanRevit, CleanAutoNumber = false });
        // With auto-numbering off, the second cleaned name clashes with the first and is flagged.
        Assert.Equal(new[] { false, true }, clash.Select(c => c.IsError));
    }
}
