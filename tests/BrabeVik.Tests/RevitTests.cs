// Revit helpers typed at the host: zRevitMapping (an .xlsx import and a table edit read by the next zRoof bake, then Reset)
// and zImportDWG on a small Revit export (objects and a block on Revit layer names, an unused block) and on layers typed with Layer.
using ClosedXML.Excel;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

/// <summary>
/// Shares the Host collection with the geometry tests so xUnit never runs them in parallel against
/// the same host.
/// </summary>
[Collection("Host")]
public class RevitTests : IDisposable
{
    readonly HostSession host = new HostSession();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// which Dispose removes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("revit").FullName;

    public void Dispose()
    {
        ZRevitMapping.ResetMapping("zRoof");   // the plug-in's settings live for the whole run
        // The true argument deletes the folder recursively, together with the workbook written
        // into it.
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ZRevitMappingImportsAnXlsxAndATableEditAndTheNextRoofBakeStampsThem()
    {
        string xlsx = Path.Combine(dir, "map.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Sheet1");
            // A header row, then one row for a known command and one row, zFoo, that the import
            // must skip and report.
            string[][] cells = { new[] { "Command", "Category", "Family", "Type" }, new[] { "zRoof", "Floors", "Basic Roof", "Timber 200" }, new[] { "zFoo", "Walls", "x", "y" } };
            for (int r = 0; r < cells.Length; r++)
                for (int c = 0; c < 4; c++) ws.Cell(r + 1, c + 1).Value = cells[r][c];
            wb.SaveAs(xlsx);
        }
        string printed = host.Type("zRevitMapping", "Click Import...", $"\"{xlsx}\"", "OK");
        // Carriage returns are stripped so the multi-line message matches whatever line endings
        // the host prints.
        Assert.Contains("Imported 1 row(s).\n\nUnrecognized command name(s), skipped:\nzFoo", printed.Replace("\r", ""));
        Assert.Equal(("Floors", "Basic Roof", "Timber 200"), ZRevitMapping.GetMapping("zRoof"));
        // A table edit confirmed with OK replaces the imported Family and keeps the imported
        // Category and Type.
        host.Type("Set Roof/Family \"Green Roof\"", "Click OK");

        host.Type("Polyline 0,0,0 10000,0,0 10000,6000,0 0,6000,0 0,0,0 Enter", "zRoof SelLast Enter", "Click Bake");
        // Only objects the zRoof bake marked with its "1" user string are checked for the stamped
        // RVT_ values.
        var roof = host.Doc.Objects.Where(o => o.Attributes.GetUserString("zRoof") == "1").ToList();
        Assert.NotEmpty(roof);
        Assert.All(roof, o => Assert.Equal(("Floors", "Green Roof", "Timber 200"),
            (o.Attributes.GetUserString("RVT_Category"), o.Attributes.GetUserString("RVT_Family"), o.Attributes.GetUserString("RVT_Type"))));
        // Roof/Reset brings back the defaults. A later edit closed with Cancel must leave those
        // defaults unchanged.
        host.Type("zRevitMapping", "Click Roof/Reset", "Click OK");
        Assert.Equal(("Roofs", "Basic Roof", "Generic - 9\""), ZRevitMapping.GetMapping("zRoof"));
        host.Type("zRevitMapping", "Set Roof/Family \"Green Roof\"", "Click Cancel");
        Assert.Equal(("Roofs", "Basic Roof", "Generic - 9\""), ZRevitMapping.GetMapping("zRoof"));
    }

    [Fact]
    public void ZImportDWGMovesRevitLayersIntoTheTemplatePurgesTheUnusedBlockAndDeletesEmptiedLayers()
    {
        var doc = host.Doc;
        // Each call adds a new layer, so each name is passed only once. Both cubes share the ctx
        // attributes, and with them one layer.
        int Layer(string name) => doc.Layers.Add(new Layer { Name = name });
        ObjectAttributes On(string name) => new ObjectAttributes { LayerIndex = Layer(name) };
        Brep Cube(double x) => Brep.CreateFromBox(new BoundingBox(x, 0, 0, x + 1, 1, 1));
        var ctx = On("CtxWall");
        doc.Objects.AddBrep(Cube(0), ctx);
        doc.Objects.AddBrep(Cube(2), ctx);
        doc.Objects.AddPoint(new Point3d(5, 0, 0), On("Foo"));
        // The Chair definition keeps its cube on IntFurniture, while its one instance sits on
        // ExtWall. Old has no instance, so it is the unused block to purge.
        int chair = doc.InstanceDefinitions.Add("Chair", "", Point3d.Origin, new[] { Cube(0) }, new[] { On("IntFurniture") });
        doc.Objects.AddInstanceObject(chair, Transform.Identity, On("ExtWall"));
        doc.InstanceDefinitions.Add("Old", "", Point3d.Origin, new[] { Cube(0) }, new[] { new ObjectAttributes() });

        string printed = host.Type("zImportDWG");
        foreach (var line in new[] { "Layers matched      : 2", "Objects moved       : 3", "Block definitions   : 1 retargeted (1 objects inside)",
                                     "Target layers made  : 4", "Block defs purged   : 1", "Empty layers deleted: 3", "Foo  (1 object)" })
            Assert.Contains(line, printed);
        string PathOf(RhinoObject o) => doc.Layers[o.Attributes.LayerIndex].FullPath;
        Assert.Equal(new[] { "02_CONTEXT::CtxWall", "02_CONTEXT::CtxWall", "03_EXT::ExtWall", "Foo" }, doc.Objects.Select(PathOf).OrderBy(p => p));
        // After the import, the geometry inside Chair sits on the same layer as the Chair
        // instance, not on IntFurniture.
        Assert.Equal("03_EXT::ExtWall", doc.Layers[doc.InstanceDefinitions.Find("Chair").GetObjects().Single().Attributes.LayerIndex].FullPath);
        Assert.Null(doc.InstanceDefinitions.Find("Old"));
        // Matching the names alone would also catch the new CtxWall and ExtWall layers nested
        // under 02_CONTEXT and 03_EXT. Checking for no parent limits the match to the original
        // top-level layers.
        Assert.DoesNotContain(doc.Layers, l => !l.IsDeleted && l.Name is "CtxWall" or "ExtWall" or "IntFurniture" && l.ParentLayerId == Guid.Empty);
    }

    [Fact]
    public void ZImportDWGMovesWhatWasDrawnOnARevitLayerAndLeavesAnUnmappedOne()
    {
        // The Layer command switches the current layer before each shape is drawn. Returning to
        // Default keeps CtxWall and Foo holding only the shapes drawn on them.
        string printed = host.Type("Layer CtxWall", "Box 0,0,0 1,1,0 1", "Box 2,0,0 3,1,0 1", "Layer Foo", "Line 5,0,0 6,0,0", "Layer Default", "zImportDWG", "Objects");
        foreach (var line in new[] { "Layers matched      : 1", "Objects moved       : 2", "Empty layers deleted: 1", "Foo  (1 object)" })
            Assert.Contains(line, printed);
        // Splitting on the layer text and subtracting one counts its occurrences. The trailing
        // space stops a longer layer name from matching.
        Assert.Equal(2, printed.Split("Brep  layer=02_CONTEXT::CtxWall ").Length - 1);
        Assert.Contains("Curve  layer=Foo ", printed);
        // The top-level CtxWall layer is emptied by the move and deleted, so looking it up falls
        // back to -1.
        Assert.Equal(-1, host.Doc.Layers.FindByFullPath("CtxWall", -1));
    }
}
