/*
 * Reopens the stair-by-curve dialog for an existing stair: reads the stored id, parameters, extra
 * data and path curve from the picked object, collects every object tagged with that id, and
 * carries the path to where the group has been moved or rotated. The dialog gets Guid.Empty for
 * the source curve and false for the start-end flag, with the stored id and member ids. Curves,
 * Breps and polysurfaces can be picked.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zStairByCrvEdit : Command
    {
        public override string EnglishName => "zStairByCrvEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zStairByCrv object to edit");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Brep | ObjectType.PolysrfFilter;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.GetMultiple(1, 1) != GetResult.Object)
                return Result.Cancel;

            var obj = go.Object(0).Object();
            if (!ZStairByCrvData.IsStair(obj))
            {
                RhinoApp.WriteLine("zStairByCrvEdit: that object is not a zStairByCrv.");
                return Result.Cancel;
            }

            var groupId = ZStairByCrvData.ReadId(obj);
            var p = ZStairByCrvData.ReadParams(obj);
            var extra = ZStairByCrvData.ReadExtra(obj);
            var path = ZStairByCrvData.ReadCurve(obj);
            if (path == null)
            {
                RhinoApp.WriteLine("zStairByCrvEdit: stored path curve could not be reconstructed.");
                return Result.Cancel;
            }

            // Members are matched by stored id alone, with no Rhino-group check.
            var members = doc.Objects.Where(o => ZStairByCrvData.IsStair(o)
                && ZStairByCrvData.ReadId(o) == groupId).ToList();
            var memberIds = members.Select(o => o.Id).ToList();

            var move = RecoverMove(members);
            if (move != Transform.Identity)
                path.Transform(move);

            var dlg = new ZStairByCrvDialog(doc, path, Guid.Empty, false, p, extra, groupId, memberIds);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }

        /// <summary>
        /// The anchor member's stored curve gives the baked frame and its current geometry the
        /// present one; the transform maps the first onto the second, or is identity when either is
        /// missing or has no frame.
        /// </summary>
        static Transform RecoverMove(System.Collections.Generic.List<Rhino.DocObjects.RhinoObject> members)
        {
            var anchor = members.FirstOrDefault(ZStairByCrvData.IsAnchor);
            if (anchor == null)
                return Transform.Identity;

            var orig = ZStairByCrvData.ReadCurve(anchor);
            if (orig == null || !(anchor.Geometry is Curve ac))
                return Transform.Identity;

            if (!Frame(orig, out var from) || !Frame(ac, out var to))
                return Transform.Identity;

            return Transform.PlaneToPlane(from, to);
        }

        /// <summary>
        /// Origin at the start point, X toward the end, Y as world Z crossed with X, so Y lies
        /// level in plan. Coinciding ends or a vertical chord fail to unitize. Example: chord
        /// (0,0,0) to (2,0,0) gives X=(1,0,0), Y=(0,1,0).
        /// </summary>
        static bool Frame(Curve c, out Plane pl)
        {
            pl = Plane.Unset;
            var baseline = c.PointAtStart;
            var dir = c.PointAtEnd - baseline;
            if (!dir.Unitize())
                return false;
            var perp = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            if (!perp.Unitize())
                return false;
            pl = new Plane(baseline, dir, perp);
            return pl.IsValid;
        }
    }
}
