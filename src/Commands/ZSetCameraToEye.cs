namespace BrabeVik.Commands;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

/// <summary>
/// zSetCamera — live lens-shift camera editor. Opens a new 1600x900 two-point perspective view
/// at eye height above the picked ground (or Z=0), using the source view's lens and plan
/// direction and the Shaded display mode, then opens the lens shift dialog for it.
/// </summary>
public class ZSetCameraToEye : Command
{
    public override string EnglishName => "zSetCamera";

    static LensShiftDialog _active;   // singleton guard so re-running zSetCamera just focuses it.

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // A second run only focuses the open dialog.
        if (_active is not null)
        {
            _active.BringToFront();
            return Result.Cancel;
        }

        // The active view is the source: its camera position and plan direction carry over.
        RhinoView sourceView = doc.Views.ActiveView;
        if (sourceView is null) return Result.Failure;
        RhinoViewport sv = sourceView.ActiveViewport;

        var prompt = new GetObject();
        prompt.SetCommandPrompt("Select Ground or Floor Surface");
        prompt.GeometryFilter = ObjectType.Brep | ObjectType.Mesh;
        // Enter with no selection keeps groundZ at 0 and the ground list empty. Cancel aborts the
        // command.
        prompt.AcceptNothing(true);

        double groundZ = 0;
        var pickedGround = new List<GeometryBase>();
        GetResult gr = prompt.GetMultiple(0, 0);
        if (gr == GetResult.Object)
        {
            foreach (var o in prompt.Objects()) pickedGround.Add(o.Geometry());
            // Only ground directly under the source camera counts. With no hit, world Z=0 is used.
            groundZ = RaycastGroundZ(pickedGround, sv.CameraLocation) ?? 0;
        }
        else if (gr == GetResult.Cancel) return Result.Cancel;

        // Place final camera directly at eye height (5.25 ft) above the picked surface (or world Z=0).
        double unitScale = RhinoMath.UnitScale(UnitSystem.Feet, doc.ModelUnitSystem);
        // In a model using inches, unitScale is 12, so the eye height is 63.
        double eyeHeight = 5.25 * unitScale;
        double finalZ    = groundZ + eyeHeight;

        Point3d srcLoc = sv.CameraLocation;
        // Target along the camera's XY-projected view direction so plan rotation is preserved.
        // If the view direction is purely vertical, fall back to world +X.
        Vector3d viewXY = sv.CameraTarget - srcLoc;
        viewXY.Z = 0;
        if (!viewXY.Unitize()) viewXY = Vector3d.XAxis;
        Point3d finalLoc    = new Point3d(srcLoc.X, srcLoc.Y, finalZ);
        // Only the direction matters here. The 100-unit distance just gives the target a point.
        Point3d finalTarget = finalLoc + viewXY * 100.0;

        // 1600×900 window; the source view's lens length is kept so the framing matches.
        Rectangle winBounds = new Rectangle(100, 100, 1600, 900);
        RhinoView view = doc.Views.Add("Set Camera", DefinedViewportProjection.Perspective,
                                       winBounds, true);
        if (view is null) return Result.Failure;
        view.Size = new Size(1600, 900);
        RhinoViewport p = view.ActiveViewport;
        p.SetCameraLocations(finalTarget, finalLoc);
        p.CameraUp = Vector3d.ZAxis;
        p.Camera35mmLensLength = sv.Camera35mmLensLength;
        // The lens is set first so the two-point conversion keeps it. Vertical lines stay vertical
        // in the new view.
        p.ChangeToTwoPointPerspectiveProjection(p.Camera35mmLensLength);
        var shaded = DisplayModeDescription.FindByName("Shaded");
        if (shaded is not null) p.DisplayMode = shaded;
        view.Redraw();

        _active = new LensShiftDialog(view, doc, groundZ, eyeHeight, pickedGround);
        // Clears the guard so the command can open a new dialog after this one closes.
        _active.Closed += (_, _) => _active = null;
        _active.Owner  = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_active, "zSetCamera");
        _active.Show(doc);

        return Result.Success;
    }

    /// <summary>
    /// Cast a downward ray from the camera location and return the highest Z among the surface hits.
    /// Returns null if no ground geometry was picked or nothing is hit.
    /// </summary>
    internal static double? RaycastGroundZ(IReadOnlyList<GeometryBase> groundGeo, Point3d camLoc)
    {
        if (groundGeo.Count == 0) return null;
        // Surfaces above the camera are never hit, because the ray starts at the camera and points
        // down.
        var ray  = new Ray3d(camLoc, new Vector3d(0, 0, -1));
        var hits = new List<double>();
        foreach (var g in groundGeo)
        {
            if (g is Mesh m)
            {
                double t = Intersection.MeshRay(m, ray);
                if (t >= 0) hits.Add(ray.PointAt(t).Z);
            }
            else if (g is Brep b)
            {
                // Only the first hit on the brep is used.
                var pts = Intersection.RayShoot(ray, new[] { b }, 1);
                if (pts is { Length: > 0 }) hits.Add(pts[0].Z);
            }
        }
        return hits.Count > 0 ? hits.Max() : null;
    }
}
