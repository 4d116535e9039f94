/*
 * Asks for a straight floor-slab edge and a side point, then tests which side of the edge the
 * point falls on in plan to get a rise flag. It opens ZSpiralStairDialog with the edge ends and
 * that flag, and the command succeeds only if the dialog returns true.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands;

public class zSpiralStair : Rhino.Commands.Command
{
    public override string EnglishName => "zSpiralStair";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var go = new GetObject();
        go.SetCommandPrompt("Select the straight floor-slab edge the spiral stair connects to");
        go.GeometryFilter = ObjectType.Curve;
        go.EnablePreSelect(true, true);
        go.EnablePostSelect(true);
        if (go.Get() != GetResult.Object)
            return Result.Cancel;

        Curve edge = go.Object(0).Curve();
        // Missing curves and curves that are not straight within model tolerance are rejected
        // before the side pick.
        if (edge == null || !edge.IsLinear(doc.ModelAbsoluteTolerance))
        {
            RhinoApp.WriteLine("zSpiralStair: pick a straight (linear) edge.");
            return Result.Cancel;
        }

        Point3d p0 = edge.PointAtStart;
        Point3d p1 = edge.PointAtEnd;
        // Anchor the side-pick line at the edge's midpoint.
        var mid = new Point3d((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, (p0.Z + p1.Z) / 2);

        var gp = new GetPoint();
        gp.SetCommandPrompt("Pick the side the stair should be on");
        gp.SetBasePoint(mid, true);
        gp.DrawLineFromPoint(mid, true);
        if (gp.Get() != GetResult.Point)
            return Result.Cancel;

        // Pick the side relative to the edge's outward normal (perpendicular
        // to the edge, in plan). Stair grows away from the deck on this side.
        var edgeDir = new Vector3d(p1.X - p0.X, p1.Y - p0.Y, 0);
        var normal  = Vector3d.CrossProduct(Vector3d.ZAxis, edgeDir);
        var probe   = gp.Point() - mid;
        // normal is edgeDir turned 90° left in plan, and rise is true when the pick lies on the
        // opposite side. An edge along +X gives normal +Y, so a pick at negative Y sets rise.
        bool rise   = (probe.X * normal.X + probe.Y * normal.Y) < 0;

        var dlg = new ZSpiralStairDialog(doc, p0, p1, rise);
        return dlg.ShowCentered() ? Result.Success : Result.Cancel;
    }
}
