// Camera and views: zSetCamera with its Set Camera dialog, zLockAspectRatio and zUnlockAspectRatio, typed at the host.
// A new document is in millimetres; its Perspective camera sits at (115.47, -115.47, 115.47) looking at the origin.
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace BrabeVik.Tests;

/// <summary>
/// Types the camera commands at the host and checks the views they leave: the Set Camera view's
/// position, lens and size, the named views it saves, and sizes held to a locked ratio. Expected
/// positions are worked from the default Perspective camera, 200 from the origin, and from eye
/// heights given in feet and turned into millimetres.
/// </summary>
[Collection("Host")]
public class CameraTests
{
    readonly HostSession host = new HostSession();
    /// <summary>
    /// Standing eye height of 5.25 ft: 5.25 × 304.8 = 1600.2 mm.
    /// </summary>
    const double Eye = 5.25 * 304.8;
    static readonly double C = 200 / Math.Sqrt(3);   // the Perspective camera's X and -Y

    /// <summary>
    /// The view zSetCamera adds is found by its viewport's name.
    /// </summary>
    RhinoView Camera => host.Doc.Views.Single(v => v.MainViewport.Name == "Set Camera");

    RhinoView Floating(int w, int h)
        => host.Doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, w, h), true);

    static void At(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-6, $"{actual} is not {expected}");

    [Fact]
    public void ZSetCameraAddsAnEyeHeightViewAboveThePickedGroundAndTheDialogMovesItAndSavesANamedView()
    {
        // The picked ground lies at Z 20, so the camera stands 1600.2 above it, at the Perspective
        // camera's place in plan.
        string printed = host.Type("PlaneSrf -1000,-1000,20 1000,1000", "zSetCamera SelLast Enter");
        Assert.Contains("zSetCamera: Success", printed);
        var view = Camera;
        Assert.True(view.Floating);
        Assert.Equal(new Size(1600, 900), view.Size);
        var vp = view.ActiveViewport;
        Assert.True(vp.IsTwoPointPerspectiveProjection);
        At(new Point3d(C, -C, 20 + Eye), vp.CameraLocation);
        Assert.Equal(50, vp.Camera35mmLensLength, 6);

        host.Type("Set \"Camera Dolly\" 100", "Set \"Eye Height\" \"Seated (3.75')\"");
        // The dolly moves 100 along the level view direction (-1, 1, 0)/√2, so X and Y each change
        // by about 70.71.
        double d = 100 / Math.Sqrt(2);
        // Seated height is 3.75 ft = 1143 mm, the value the dialog then shows.
        At(new Point3d(C - d, -C + d, 20 + 3.75 * 304.8), vp.CameraLocation);
        Assert.Contains("Camera Height  [1143]", host.Type("Window"));

        host.Type("Set Prefix A", "Click \"Save View\"");
        // The name joins the prefix, the 16x9 ratio and the 50 mm lens.
        Assert.True(host.Doc.NamedViews.FindByName("A_16x9_50") >= 0);
        Assert.Contains("Overwrite existing view 'A_16x9_50'?", host.Type("Click \"Save View\"", "No"));

        host.Type("Click Cancel");
        Assert.DoesNotContain(host.Doc.Views, v => v.MainViewport.Name == "Set Camera");
    }

    [Fact]
    public void ZSetCameraStartedFromADolliedSetCameraViewLooksTheSameWay()
    {
        host.Type("zSetCamera Enter", "Set \"Camera Dolly\" 100", "Click Set");
        string printed = host.Type("zSetCamera Enter", "Viewport");
        Assert.Contains("camera 44.759,-44.759,1600.2 target -25.951,25.951,1600.2 lens 50", printed);   // 100 on along (-1,1,0)/√2
    }

    [Fact]
    public void TheDialogsFourByThreePresetWinsOverAZLockAspectRatioLockOnTheSetCameraView()
    {
        host.Type("zSetCamera Enter", "zLockAspectRatio", "Set \"Aspect Ratio\" \"4:3 - Picture\"");
        // The preset keeps the 1600 width and sets the height to 1200.
        Assert.Equal(new Size(1600, 1200), Camera.Size);
    }

    [Fact]
    public void ZLockAspectRatioKeepsTheRatioOfAFloatingViewWhenItIsResizedAndRefusesADockedOne()
    {
        // Only docked views exist at this point.
        Assert.Contains("zLockAspectRatio: docked views are not supported.", host.Type("zLockAspectRatio"));
        var view = Floating(800, 600);
        Assert.Contains("zLockAspectRatio: locked \"Perspective\" at 1.333:1 (800x600).", host.Type("zLockAspectRatio"));
        view.Size = new Size(1000, 600);
        // The side that changed wins: widening to 1000 gives a height of 1000 × 3/4 = 750, and
        // lowering to 300 gives a width of 300 × 4/3 = 400.
        Assert.Equal(new Size(1000, 750), view.Size);
        view.Size = new Size(1000, 300);
        Assert.Equal(new Size(400, 300), view.Size);
    }

    [Fact]
    public void ZUnlockAspectRatioLetsTheViewTakeAnySizeAndSaysWhenNothingWasLocked()
    {
        var view = Floating(800, 600);
        host.Type("zLockAspectRatio");
        Assert.Contains("zUnlockAspectRatio: unlocked \"Perspective\".", host.Type("zUnlockAspectRatio"));
        view.Size = new Size(1000, 600);
        Assert.Equal(new Size(1000, 600), view.Size);
        Assert.Contains("zUnlockAspectRatio: \"Perspective\" was not locked.", host.Type("zUnlockAspectRatio"));
    }
}
