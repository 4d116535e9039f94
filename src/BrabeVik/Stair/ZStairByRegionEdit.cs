/*
 * Reopens the stair-by-region dialog for a picked Brep tagged as such a stair, using its stored
 * id, parameters and baseline. Members are collected from normal and locked tagged objects by the
 * picked object's first Rhino group, or by stored id when it has no group, and a new Guid replaces
 * the id when tagged objects outside that set share it. A move or rotation of the group is
 * recovered from a rectangular fit-anchor and applied to the baseline before the dialog opens.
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
    public class zStairByRegionEdit : Command
    {
        public override string EnglishName => "zStairByRegionEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zStairByRegion object to edit");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object)
                return Result.Cancel;

            var obj = go.Object(0).Object();
            if (!ZStairByRegionData.IsStair(obj))
            {
                RhinoApp.WriteLine("zStairByRegionEdit: that object is not a zStairByRegion.");
                return Result.Cancel;
            }

            var groupId = ZStairByRegionData.ReadId(obj);
            var p = ZStairByRegionData.ReadParams(obj);
            var baseline = ZStairByRegionData.ReadBaseline(obj);
            // Fewer than two baseline points cancels before the document is searched.
            if (baseline.Count < 2)
            {
                RhinoApp.WriteLine("zStairByRegionEdit: stored baseline is missing or invalid.");
                return Result.Cancel;
            }

            var all = doc.Objects.GetObjectList(new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true
            }).Where(ZStairByRegionData.IsStair).ToList();

            var gl = obj.Attributes.GetGroupList();
            var members = gl != null && gl.Length > 0
                ? all.Where(o => (o.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(gl[0])).ToList()
                : all.Where(o => ZStairByRegionData.ReadId(o) == groupId).ToList();
            var memberIds = members.Select(o => o.Id).ToList();

            // Example: after a copy, two groups carry groupId; editing one finds the other's
            // objects outside memberIds and passes a new Guid.
            var editGuid = all.Any(o => (ZStairByRegionData.ReadId(o) == groupId) && !memberIds.Contains(o.Id))
                ? Guid.NewGuid() : groupId;

            var move = RecoverMove(members);
            if (move != Transform.Identity)
                baseline.Transform(move);

            var dlg = new ZStairByRegionDialog(doc, baseline, p, editGuid, memberIds);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }

        /// <summary>
        /// Compares three stored corners with three current ones; any missing or unusable piece
        /// gives identity and a message.
        /// </summary>
        static Transform RecoverMove(System.Collections.Generic.List<Rhino.DocObjects.RhinoObject> members)
        {
            // Frame with origin f, X toward g, Y toward h; collinear corners give an invalid
            // plane.
            Plane PlaneOf(Point3d f, Point3d g, Point3d h) => new Plane(f, g - f, h - f);

            var anchor = members.FirstOrDefault(ZStairByRegionData.IsFitAnchor);
            if (anchor == null)
                return Transform.Identity;
            var orig = ZStairByRegionData.ReadFitAnchor(anchor);
            if (orig.Length < 3 || !(anchor.Geometry is Curve ac))
            {
                RhinoApp.WriteLine("zStairByRegionEdit: fit-anchor geometry is not a curve or has no stored original corners -- rebuilding at the original baked position instead of the current one.");
                return Transform.Identity;
            }

            var rect = ac.TryGetPolyline(out var prim) ? prim : null;
            // Any polyline of four or more points is accepted; only its points 0, 1 and 3 are
            // used.
            if (rect == null || rect.Count < 4)
            {
                RhinoApp.WriteLine("zStairByRegionEdit: fit-anchor curve is no longer a valid 4-point rectangle -- rebuilding at the original baked position instead of the current one.");
                return Transform.Identity;
            }

            // Points 1 and 3 are the neighbours of corner 0, so the frame spans two adjacent sides
            // and lies in the rectangle's own plane, recovering tilt as well as turns in plan.
            var from = PlaneOf(orig[0], orig[1], orig[3]);
            var to = PlaneOf(rect[0], rect[1], rect[3]);
            if (!from.IsValid || !to.IsValid)
            {
                RhinoApp.WriteLine("zStairByRegionEdit: could not recover the group's move/rotate from its fit-anchor -- rebuilding at the original baked position instead of the current one.");
                return Transform.Identity;
            }
            return Transform.PlaneToPlane(from, to);
        }
    }
}
