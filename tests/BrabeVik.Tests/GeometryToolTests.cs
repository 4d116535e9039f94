// The geometry tools typed at the host (array, texture mapping, straighten, scatter, fillet, break, pack, scale,
// model scaler, face camera), plus the collision, fillet-fit, break and packing rules they rest on.
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class GeometryToolTests
{
    readonly HostSession host = new HostSession();

    /// <summary>
    /// Returns a fresh list on each call, and the callers index into it with [0], [^1] and Skip(2),
    /// so they rely on objects coming back in the order they were added.
    /// </summary>
    List<RhinoObject> Objs() => host.Doc.Objects.ToList();
    /// <summary>
    /// Passing true asks RhinoCommon for the tight box rather than a quick loose one, so the exact
    /// coordinate checks below can hold.
    /// </summary>
    static BoundingBox Bb(RhinoObject o) => o.Geometry.GetBoundingBox(true);
    Guid Last() => Objs()[^1].Id;
    /// <summary>
    /// A 1 by 1 by 1 box centred on the origin in plan and standing on z = 0, so its bottom centre
    /// is the origin and its centre sits at z = 0.5.
    /// </summary>
    const string UnitBox = "Box -0.5,-0.5,0 0.5,0.5,0 1";

    [Fact]
    public void ArrayBetweenPutsFiveCopiesEvenlyAndDeletesTheOriginal()
    {
        host.Type("Line 0,0,0 0,1,0");
        var id = Last();
        host.Type("zArrayBetween SelAll Enter 0,0,0 10,0,0", "Click Reset", "Click OK");
        // Five copies between x = 0 and x = 10 give four equal gaps of 10 / 4 = 2.5, and the first
        // and last copies sit on the two picked points.
        Assert.Equal(new[] { 0, 2.5, 5, 7.5, 10 }, Objs().Select(o => Bb(o).Min.X).OrderBy(x => x));
        Assert.DoesNotContain(Objs(), o => o.Id == id);
        // A single Undo has to bring back the deleted original and remove all five copies, so the
        // whole array counts as one undo step.
        host.Type("Undo");
        Assert.Equal(id, Assert.Single(Objs()).Id);
    }

    [Theory]
    [InlineData("off", new[] { 0, 5.5, 10 })]
    [InlineData("on", new[] { 0, 5.0, 10 })]
    public void ArrayBetweenSpacingEndsOnTheEndPointOrFitsEvenly(string evenFit, double[] xs)
    {
        host.Type("Line 0,0,0 0,1,0", "zArrayBetween SelAll Enter 0,0,0 10,0,0", "Click Reset", "Set Mode \"Fixed Spacing\"",
            $"Set \"Even Fit\" {evenFit}", "Click OK");
        Assert.Equal(xs, Objs().Select(o => Bb(o).Min.X).OrderBy(x => x));
    }

    [Fact]
    public void TextureMappingAppliesABoxOnChannelOneAndCancelTakesItBack()
    {
        // The 2 by 4 by 6 box has its bounding box centre at 1,2,3. Min BBox puts the mapping
        // origin there with a unit size on every axis.
        host.Type("Box 0,0,0 2,4,0 6", "zTextureMappingByObjects SelAll Enter", "Set Alignment \"Min BBox\"", "Click Apply");
        Assert.Contains("mapping 1: BoxMapping origin 1,2,3 x-axis 1,0,0 size [-0.5,0.5] [-0.5,0.5] [-0.5,0.5] uvw identity", host.Type("Object SelLast"));
        // Wrap sizes the mapping to the half extents of the box (1, 2 and 3). Cancel then restores
        // the mapping applied before, not an empty one.
        host.Type("zTextureMappingByObjects SelAll Enter", "Set Alignment Wrap");
        Assert.Contains("size [-1,1] [-2,2] [-3,3]", host.Type("Object SelLast"));
        host.Type("Click Cancel");
        Assert.Contains("size [-0.5,0.5] [-0.5,0.5] [-0.5,0.5]", host.Type("Object SelLast"));
    }

    [Fact]
    public void TextureMappingSizeTakesALengthWithItsUnit()
    {
        // 20 cm becomes a half size of 100, which is 200 across, so the length is converted into
        // the document's units (millimetres here) before it is applied. All three axes follow Size
        // X.
        host.Type("Box 0,0,0 2,4,0 6", "zTextureMappingByObjects SelAll Enter", "Set Alignment \"Min BBox\"", "Set \"Size X\" 20cm");
        Assert.Contains("size [-100,100] [-100,100] [-100,100]", host.Type("Object SelLast", "Click Cancel"));
    }

    [Fact]
    public void TextureMappingKeepsTheUniformSizeOnTheAxesLeftOn()
    {
        // Uniform scaling copies Size X onto Y. Clicking Z turns that axis off, so Z keeps the
        // unit size Min BBox gave it.
        host.Type("Box 0,0,0 2,4,0 6", "zTextureMappingByObjects SelAll Enter", "Set Alignment \"Min BBox\"", "Set Scaling Uniform",
            "Set \"Size X\" 2", "Click Z");
        Assert.Contains("size [-1,1] [-1,1] [-0.5,0.5]", host.Type("Object SelLast", "Click Cancel"));
    }

    [Fact]
    public void StraightenTurnsTheLongestPlanSegmentOntoX()
    {
        // The line is 14.142 long and is turned about its midpoint 5,5 onto the X direction, so it
        // runs from 5 - 7.071 to 5 + 7.071 at y = 5.
        Assert.Contains("bbox=-2.071,5,0 to 12.071,5,0", host.Type("Line 0,0,0 10,10,0", "zStraighten SelAll Enter", "Objects"));
    }

    [Fact]
    public void ScatterToCurvePlacesACopyEveryTenAlongThePath()
    {
        host.Type(UnitBox, "Line 0,0,0 20,0,0");
        var ids = Objs().Select(o => o.Id).ToList();
        // The box and the path are passed by id. Reset restores the default options, and those
        // defaults place a copy every 10 along the path.
        host.Type($"zScatterToCrv {ids[0]} Enter {ids[1]} Enter", "Click Reset", "Click OK");
        var copies = Objs().Skip(2).Select(Bb).ToList();
        // A 20-long path stepped by 10 gives copies at 0, 10 and 20. Each copy stands with its
        // bottom centre on the curve, so its centre is at z = 0.5. The originals stay, which makes
        // five objects.
        Assert.Equal(new[] { 0.0, 10, 20 }, copies.Select(b => b.Center.X));
        Assert.All(copies, b => { Assert.Equal(0.5, b.Center.Z, 9); Assert.Equal(0, b.Center.Y, 9); });
        Assert.Equal(5, Objs().Count);
    }

    [Theory]
    [InlineData("on", 3)]      // touching boxes (0 and 1) stay, overlapping ones are skipped
    [InlineData("off", 5)]
    public void ScatterToCurveSkipsOverlappingCopiesWhenAvoidingCollision(string avoid, int copies)
    {
        host.Type(UnitBox, "Line 0,0,0 2,0,0");
        var ids = Objs().Select(o => o.Id).ToList();
        // A step of 0.5 on a 2-long line gives copies at 0, 0.5, 1, 1.5 and 2, so all five remain
        // when collisions are allowed.
        host.Type($"zScatterToCrv {ids[0]} Enter {ids[1]} Enter", "Click Reset", "Set Value 0.5", $"Set \"Avoid Collision\" {avoid}", "Click OK");
        Assert.Equal(copies, Objs().Count - 2);
    }

    [Fact]
    public void ScatterToCurveScaleRangeSizesTheCopies()
    {
        host.Type(UnitBox, "Line 0,0,0 20,0,0");
        var ids = Objs().Select(o => o.Id).ToList();
        // A range of 2..2 pins every copy's random factor to exactly 2, so each unit box grows to
        // a 2 by 2 by 2 diagonal.
        host.Type($"zScatterToCrv {ids[0]} Enter {ids[1]} Enter", "Click Reset", "Set Scale on", "Set Scale 2..2", "Click OK");
        Assert.All(Objs().Skip(2).Select(Bb), b => Assert.Equal(new Vector3d(2, 2, 2), b.Diagonal));
    }

    [Fact]
    public void ScatterToSurfaceStandsTenCopiesOnTheGroundWithoutOverlap()
    {
        host.Type("PlaneSrf 0,0,0 100,100,0", UnitBox);
        var ids = Objs().Select(o => o.Id).ToList();
        // The order matters: the box id is entered first, then the surface id.
        host.Type($"zScatterToSrf {ids[1]} Enter {ids[0]} Enter", "Click Reset", "Click OK");
        var copies = Objs().Skip(2).Select(Bb).ToList();
        Assert.Equal(10, copies.Count);
        // After Reset the scatter is reproducible: seeding Random with 80 and taking the first two
        // draws, each times the 100-wide surface extent, gives the first copy's plan centre.
        var rnd = new Random(80);
        double x = rnd.NextDouble() * 100, y = rnd.NextDouble() * 100;
        Assert.Equal(x, copies[0].Center.X, 6);
        Assert.Equal(y, copies[0].Center.Y, 6);
        Assert.All(copies, b => Assert.True(b.Min.Z == 0 && b.Max.Z == 1 && b.Min.X >= 0 && b.Max.X <= 100 && b.Min.Y >= 0 && b.Max.Y <= 100));
        // The comparisons are strict, so copies may touch but no two plan footprints may overlap.
        for (int i = 0; i < copies.Count; i++)
            for (int j = i + 1; j < copies.Count; j++)
                Assert.False(copies[i].Min.X < copies[j].Max.X && copies[j].Min.X < copies[i].Max.X && copies[i].Min.Y < copies[j].Max.Y && copies[j].Min.Y < copies[i].Max.Y);
    }

    [Fact]
    public void ScatterToSurfaceStandsTheCopiesOnTheTopFaceOfAPolysurface()
    {
        host.Type("Box 0,0,0 100,100,0 10", UnitBox);
        var ids = Objs().Select(o => o.Id).ToList();
        host.Type($"zScatterToSrf {ids[1]} Enter {ids[0]} Enter", "Click Reset", "Click OK");
        Assert.Equal(10, Objs().Count - 2);
        // On the closed box the copies stand on its top face at z = 10, not on its bottom or side
        // faces.
        Assert.All(Objs().Skip(2).Select(Bb), b => Assert.Equal(10, b.Min.Z, 9));
    }

    [Fact]
    public void ScatterToSurfaceEdgeTrimmingKeepsCopiesOnASlope()
    {
        host.Type("SrfPt 0,0,0 100,0,0 100,100,50 0,100,50", "Box -5,-5,0 5,5,0 1");   // uphill corners 2.5 above the bottom centre
        var ids = Objs().Select(o => o.Id).ToList();
        // The surface rises 50 over 100 in y, so the 10 by 10 box cannot sit flat. All ten copies
        // must still be placed on the slope rather than dropped.
        host.Type($"zScatterToSrf {ids[1]} Enter {ids[0]} Enter", "Click Reset", "Click OK");
        Assert.Equal(10, Objs().Count - 2);
    }

    static Curve[] Segments(RhinoObject o)
    {
        // Fails unless the fillet result became a PolyCurve, then returns its segments in order
        // along the curve.
        var pc = Assert.IsType<PolyCurve>(o.Geometry);
        return Enumerable.Range(0, pc.SegmentCount).Select(pc.SegmentCurve).ToArray();
    }

    [Fact]
    public void FilletRoundsTheRightAngleCornerWithRadius200InOneUndoStep()
    {
        host.Type("Polyline 0,0,0 1000,0,0 1000,1000,0 Enter");
        var id = Last();
        // Each leg is 1000 long and the corner is at 1000,0. A radius of 200 on a right angle
        // trims 200 off both legs, giving line, arc, line.
        host.Type("zFilletCrv SelAll Enter", "Click Reset", "Set FILLET/Radius 200", "Click Done");
        var o = Assert.Single(Objs());
        // The same id means the curve was replaced in place rather than deleted and added again.
        Assert.Equal(id, o.Id);
        var s = Segments(o);
        Assert.Equal(3, s.Length);
        Assert.Equal(new Point3d(800, 0, 0), s[0].PointAtEnd);
        var arc = Assert.IsType<ArcCurve>(s[1]).Arc;
        Assert.Equal(200, arc.Radius, 9);
        Assert.True(arc.Center.DistanceTo(new Point3d(800, 200, 0)) < 1e-9);
        Assert.True(s[2].PointAtStart.DistanceTo(new Point3d(1000, 200, 0)) < 1e-9);
        host.Type("Undo");
        // One Undo restores the original polyline, so the fillet is a single undo step.
        Assert.IsType<PolylineCurve>(Assert.Single(Objs()).Geometry);
    }

    [Fact]
    public void FilletLeavesSharpTheCornerWhoseTrimDoesNotFit()
    {
        // The legs are 1000, 300 and 1000 long. Corners are handled in order along the curve, so
        // the first corner takes 200 of the shared 300 leg before the second corner is checked.
        host.Type("Polyline 0,0,0 1000,0,0 1000,300,0 0,300,0 Enter", "zFilletCrv SelAll Enter", "Click Reset", "Set FILLET/Radius 200", "Click Done");
        var s = Segments(Assert.Single(Objs()));
        Assert.Equal(new[] { "LineCurve", "ArcCurve", "LineCurve", "LineCurve" }, s.Select(c => c.GetType().Name));
        Assert.True(s[2].PointAtEnd.DistanceTo(new Point3d(1000, 300, 0)) < 1e-9);   // the second corner: 200 > 300 - 200 left
    }

    [Fact]
    public void FilletOfAClosedCurveChecksTheLastCornerAgainstTheFirst()
    {
        // The closed rectangle has its seam at 0,0. That corner is filleted too, so its arc is the
        // last segment. The two corners on the short 300 legs stay sharp.
        host.Type("Polyline 0,0,0 1000,0,0 1000,300,0 0,300,0 0,0,0 Enter", "zFilletCrv SelAll Enter", "Click Reset", "Set FILLET/Radius 200", "Click Done");
        var s = Segments(Assert.Single(Objs()));
        Assert.Equal(new[] { "LineCurve", "ArcCurve", "LineCurve", "LineCurve", "LineCurve", "ArcCurve" }, s.Select(c => c.GetType().Name));
        Assert.True(s[4].PointAtStart.DistanceTo(new Point3d(0, 300, 0)) < 1e-9);   // (0,300): 200 > 300 - 200 left by the corner at (0,0)
    }

    [Fact]
    public void BreakSplitsTwoCrossingLinesIntoFourPieces()
    {
        string said = host.Type("Line 0,0,0 10,0,0", "Line 5,-5,0 5,5,0", "zBreakAtIntersections SelAll Enter");
        // The lines cross at 5,0, so each one splits into two halves of length 5.
        Assert.Contains("broke 2 curve(s) into 4 piece(s) at 1 intersection(s)", said);
        Assert.Equal(4, Objs().Count);
        Assert.All(Objs(), o => Assert.Equal(5, ((Curve)o.Geometry).GetLength(), 9));
    }

    [Fact]
    public void BreakLeavesWholeALineThatOnlyEndsOnAnother()
    {
        string said = host.Type("Line 0,0,0 10,0,0", "Line 4,0,0 4,5,0", "zBreakAtIntersections SelAll Enter");
        // The second line ends exactly on the first at 4,0. The first line splits into 4 and 6,
        // and the second stays whole at length 5, so three pieces come from one broken curve.
        Assert.Contains("broke 1 curve(s) into 3 piece(s) at 1 intersection(s)", said);
        Assert.Equal(new[] { 4.0, 5, 6 }, Objs().Select(o => ((Curve)o.Geometry).GetLength()).OrderBy(l => l));
    }

    [Theory]
    [InlineData("MaxRects", 0, 8, 0, 5.5)]
    [InlineData("Skyline", 0, 8, 4.5, 8)]
    public void PackMovesFootprintsIntoTheBoundaryFromItsTopLeft(string algorithm, double ax, double ay, double bx, double by)
    {
        // Footprints are 4 by 2 and 2 by 2 inside a 10 by 10 boundary. The first item goes to the
        // top-left corner, at y = 10 - 2 = 8. The expected numbers imply a 0.5 gap: MaxRects drops
        // the second item to 8 - 2 - 0.5 = 5.5, and Skyline moves it right to 4 + 0.5 = 4.5.
        host.Type("Box 20,20,0 24,22,0 1", "Box 30,30,0 32,32,0 1", "zPackObjects SelAll Enter 0,0 10,10", "Click Reset",
            $"Set Algorithm {algorithm}", "Click Bake");
        var o = Objs();
        Assert.True(Bb(o[0]).Min.DistanceTo(new Point3d(ax, ay, 0)) < 1e-9);
        Assert.True(Bb(o[1]).Min.DistanceTo(new Point3d(bx, by, 0)) < 1e-9);
        // Baking adds the boundary as the third object, named and coloured black.
        Assert.Equal("zPackObjects_boundary", o[2].Attributes.Name);
        Assert.Equal(System.Drawing.Color.Black.ToArgb(), o[2].Attributes.ObjectColor.ToArgb());
    }

    [Fact]
    public void PackMaxRectsPutsItemsWiderThanTheBoundaryBelowEachOther()
    {
        // Both items are 4 wide, wider than the 3-wide boundary. The first top-aligns at 3 - 2 =
        // 1, and the second stacks below it at 1 - 2 - 0.5 = -1.5.
        host.Type("Box 20,20,0 24,22,0 1", "Box 30,30,0 34,32,0 1", "zPackObjects SelAll Enter 0,0 3,3", "Click Reset",
            "Set Algorithm MaxRects", "Click Bake");
        var o = Objs();
        Assert.Equal(new[] { 1.0, -1.5 }, new[] { Bb(o[0]).Min.Y, Bb(o[1]).Min.Y });
    }

    [Fact]
    public void PackTurnsTheBoundaryRedOnOverflowAndCancelDeletesIt()
    {
        // The 4-wide item cannot fit in the 3 by 3 boundary. The preview boundary, the second
        // object, is drawn red before anything is baked.
        host.Type("Box 20,20,0 24,22,0 1", "zPackObjects SelAll Enter 0,0 3,3", "Click Reset");
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), Objs()[1].Attributes.ObjectColor.ToArgb());
        host.Type("Click Cancel");
        // Cancel removes the boundary and leaves the item at its original position.
        Assert.Equal(new Point3d(20, 20, 0), Bb(Assert.Single(Objs())).Min);
    }

    [Fact]
    public void ScaleDoublesEachUnitAboutItsBottomCentre()
    {
        host.Type("Box 0,0,0 2,2,0 2");
        var id = Last();
        // After Reset the factor is 2, and scaling is about the bottom centre 1,1,0. That gives x
        // and y of 1 ± 2, so -1 to 3, and z of 0 to 4.
        Assert.Contains($"{id}  Brep  layer=Default  bbox=-1,-1,0 to 3,3,4", host.Type("zScale SelAll Enter", "Click Reset", "Click OK", "Objects"));
    }

    [Fact]
    public void ScaleKeepsTheUniformFactorOnTheAxesLeftOn()
    {
        // Scale X 3 is copied onto Y by the uniform setting. Clicking Z off leaves the height at
        // its original 2, unscaled.
        host.Type("Box 0,0,0 2,2,0 2", "zScale SelAll Enter", "Click Reset", "Set \"Scale X\" 3", "Click Z", "Click OK");
        Assert.Equal(new Vector3d(6, 6, 2), Bb(Assert.Single(Objs())).Diagonal);
    }

    [Fact]
    public void ModelScalerBakesAScaledCopyAtTheOriginWithAFrame()
    {
        string window = host.Type("Box 0,0,0 1000,1000,0 1000", "zModelScaler SelAll Enter", "Click Reset");
        Assert.Contains("[384.00]", window);
        string objects = host.Type("Click Bake", "Objects");
        // The original cube is kept. The baked copy is 1000 / 192 = 5.208 on each side, centred on
        // the origin in plan (±2.604) and standing on z = 0.
        Assert.Contains("Brep  layer=Default  bbox=0,0,0 to 1000,1000,1000", objects);
        Assert.Contains("Brep  layer=Default  bbox=-2.604,-2.604,0 to 2.604,2.604,5.208", objects);
        // The frame is a curve on a zModelScaler::Frame layer that matches the copy's footprint.
        Assert.Contains("Curve  layer=zModelScaler::Frame  bbox=-2.604,-2.604,0 to 2.604,2.604,0", objects);
    }

    [Fact]
    public void ModelScalerConvertsBetweenTheChosenUnitsAtAPresetOrCustomScale()
    {
        host.Type("Box 0,0,0 1000,1000,0 1000", "zModelScaler SelAll Enter", "Click Reset");
        // 16 feet is 192 inches, so 3 cm of physical size stands for 3 × 192 = 576 cm, shown as
        // 5.76 m.
        Assert.Contains("[3]  mm | *cm* | m | in | ft  (Swap conversion direction)  [5.76]  mm | cm | *m* | in | ft",   // 3 cm at 1" = 16'
            host.Type("Set Physical 3", "Set Physical#2 cm", "Set Model#2 m", "Window"));
        // At 1 inch to 2 feet the factor is 24, so 3 cm × 24 = 72 cm, shown as 0.72 m.
        Assert.Contains("[0.72]", host.Type("Set \"Scale Preset\" Custom", "Set \"Custom 1\\\" =\" 2", "Window"));   // 1" = 2'
    }

    [Fact]
    public void FaceCameraTurnsAWallToFaceTheCamera()
    {
        // The wall runs along x from 0 to 10 and is 10 tall, so its centre is 5,0,5.
        host.Type("PlaneSrf Vertical 0,0,0 10,0,0 10", "zFaceCamera SelAll Enter");
        var cam = host.Doc.Views.ActiveView.ActiveViewport.CameraLocation;
        var brep = (Brep)Assert.Single(Objs()).Geometry;
        var n = brep.Faces[0].NormalAt(brep.Faces[0].Domain(0).Mid, brep.Faces[0].Domain(1).Mid);
        // The plan direction from the wall centre (5,0) to the camera. An angle of 0 means the
        // face normal points toward the camera, not away from it.
        var toCam = new Vector3d(cam.X - 5, cam.Y, 0);
        Assert.Equal(0, Vector3d.VectorAngle(new Vector3d(n.X, n.Y, 0), toCam), 6);
        // The wall turns about a vertical axis through its own centre, so the centre does not
        // move.
        Assert.Equal(new Point3d(5, 0, 5), Bb(Objs()[0]).Center);
        var before = Bb(Objs()[0]);
        // Running the command again on a wall that already faces the camera must leave it where it
        // is.
        host.Type("zFaceCamera SelAll Enter");
        Assert.True(before.Min.DistanceTo(Bb(Objs()[0]).Min) < 1e-9);
    }
}
