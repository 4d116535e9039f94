/*
 * Lets the user pick a Brep tagged as a spiral stair, reads its stored id, parameters and two edge
 * curves, and opens the spiral stair dialog on them. Members come from normal and locked tagged
 * objects, matched by the picked object's first Rhino group, or by stored id when it has no group.
 * The edges are moved to where the group now sits before the dialog opens.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zSpiralStairEdit : Command
    {
        public override string EnglishName => "zSpiralStairEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new GetObject();
            gs.SetCommandPrompt("Select a zSpiralStair object to edit");
            gs.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
            gs.EnablePreSelect(true, true);
            gs.EnablePostSelect(true);
            if (gs.Get() != GetResult.Object)
                return Result.Cancel;

            var obj = gs.Object(0).Object();
            if (!ZSpiralStairData.IsSpiralStair(obj))
            {
                RhinoApp.WriteLine("zSpiralStairEdit: that object is not a zSpiralStair.");
                return Result.Cancel;
            }

            var groupId = ZSpiralStairData.ReadId(obj);
            var p = ZSpiralStairData.ReadParams(obj);
            var edgeA = ZSpiralStairData.ReadEdgeA(obj);
            var edgeB = ZSpiralStairData.ReadEdgeB(obj);

            // Locked objects are listed too, so a locked member is still found and its id passed
            // to the dialog.
            var all = doc.Objects.GetObjectList(new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true
            }).Where(ZSpiralStairData.IsSpiralStair).ToList();

            var gl = obj.Attributes.GetGroupList();
            // Only gl[0] is used, so an object in several groups is matched by its first group
            // alone; objects with no group list count as having none.
            var members = gl != null && gl.Length > 0
                ? all.Where(o => (o.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(gl[0])).ToList()
                : all.Where(o => ZSpiralStairData.ReadId(o) == groupId).ToList();
            var memberIds = members.Select(o => o.Id).ToList();

            // Example: after a copy, two groups carry groupId; editing one finds the other's
            // objects outside memberIds, so the dialog gets a new Guid instead.
            var editGuid = all.Any(o => (ZSpiralStairData.ReadId(o) == groupId) && !memberIds.Contains(o.Id))
                ? Guid.NewGuid() : groupId;

            // Edges are read in baked coordinates; the recovered transform carries them to the
            // group's current place.
            var move = RecoverMove(members);
            if (move != Transform.Identity)
            {
                edgeA.Transform(move);
                edgeB.Transform(move);
            }

            var dlg = new ZSpiralStairDialog(doc, edgeA, edgeB, p, editGuid, memberIds);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }

        static Transform RecoverMove(System.Collections.Generic.List<Rhino.DocObjects.RhinoObject> members)
        {
            // Vertical frame through the line: origin f, X toward g, Y toward world Z; a line
            // parallel to Z gives an invalid plane, caught below.
            Plane PlaneOf(Point3d f, Point3d g) => new Plane(f, g - f, Vector3d.ZAxis);

            var anchor = members.FirstOrDefault(ZSpiralStairData.IsFitAnchor);
            if (anchor == null)
                return Transform.Identity;
            var orig = ZSpiralStairData.ReadFitAnchor(anchor);
            if (orig.Length < 2 || !(anchor.Geometry is Curve ac))
            {
                RhinoApp.WriteLine("zSpiralStairEdit: fit-anchor geometry is not a curve or has no stored original endpoints -- rebuilding at the original baked position instead of the current one.");
                return Transform.Identity;
            }
            if (!ac.IsLinear(1e-6))
            {
                RhinoApp.WriteLine("zSpiralStairEdit: fit-anchor curve is no longer a straight line -- rebuilding at the original baked position instead of the current one.");
                return Transform.Identity;
            }

            var from = PlaneOf(orig[0], orig[1]);
            var to = PlaneOf(ac.PointAtStart, ac.PointAtEnd);
            if (!from.IsValid || !to.IsValid)
            {
                RhinoApp.WriteLine("zSpiralStairEdit: could not recover the group's move/rotate from its fit-anchor -- rebuilding at the original baked position instead of the current one.");
                return Transform.Identity;
            }
            // Example: an anchor baked from (0,0,0) to (1,0,0) and now at (5,0,0) to (5,1,0)
            // yields a 90° turn about Z plus a shift of 5 in X.
            return Transform.PlaneToPlane(from, to);
        }
    }
}
