/*
 * Lets the user pick one object of a zRoof and reopens the roof dialog for the whole roof, using
 * what is stored on that object. The seed's stored id, parameters, baseline and dormers are read
 * first. The roof's member objects are then gathered from all normal and locked roof objects, and
 * the id passed to the dialog is decided. If the members include a fit anchor, the move from its
 * stored anchor plane to its current curve's plane is applied to the baseline and dormer centers
 * before the dialog opens, so a roof moved after it was built is edited where it now sits.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeVik.Commands
{
    public class zRoofEdit : Command
    {
        public override string EnglishName => "zRoofEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. Pick a seed object of a zRoof (pre-selection allowed).
            var go = new GetObject();
            go.SetCommandPrompt("Select a zRoof object to edit");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Brep;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object) return Result.Cancel;

            var seed = go.Object(0).Object();
            if (!ZRoofData.IsRoof(seed))
            {
                RhinoApp.WriteLine("zRoofEdit: that object is not a zRoof.");
                return Result.Cancel;
            }

            // 2. Read the stored identity, params and baseline back.
            var id = ZRoofData.ReadId(seed);
            var p = ZRoofData.ReadParams(seed);
            var baseline = ZRoofData.ReadBaseline(seed);
            var dormers = ZRoofDormerData.ReadFrom(seed);
            // Fewer than four stored baseline points is treated as a missing or broken baseline,
            // and the command stops before touching any other object.
            if (baseline.Count < 4)
            {
                RhinoApp.WriteLine("zRoofEdit: stored baseline is missing or invalid.");
                return Result.Cancel;
            }

            // Locked objects are enumerated too, so locked parts of the roof still count as
            // members.
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true };
            var allRoofs = doc.Objects.GetObjectList(settings).Where(ZRoofData.IsRoof).ToList();
            var groupIds = seed.Attributes.GetGroupList();

            List<RhinoObject> members;
            // Only the seed's first group is used; other groups it belongs to are ignored.
            if (groupIds != null && groupIds.Length > 0)
            {
                var grp = groupIds[0];
                members = allRoofs.Where(o => (o.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(grp)).ToList();
            }
            else
            {
                members = allRoofs.Where(o => ZRoofData.ReadId(o) == id).ToList();
            }

            var memberIds = members.Select(o => o.Id).ToList();
            // Example: if the group holds two objects with id X but a third object with id X sits
            // outside the group, the dialog gets a new Guid; otherwise id X is kept.
            var recoveredId = allRoofs.Any(o => ZRoofData.ReadId(o) == id && !memberIds.Contains(o.Id))
                ? Guid.NewGuid()
                : id;

            // 3. If the roof was moved since it was built, carry the stored baseline along.
            var rigidMove = RecoverMove(members);
            if (rigidMove != Transform.Identity)
            {
                baseline.Transform(rigidMove);
                foreach (var d in dormers) d.Center = rigidMove * d.Center;
            }

            // 4. Open the dialog with the (possibly recovered) id and the member objects.
            var dlg = new ZRoofDialog(doc, baseline, p, recoveredId, memberIds, dormers: dormers);
            if (!dlg.ShowCentered()) return Result.Cancel;
            return Result.Success;
        }

        // Rigid move = Transform.PlaneToPlane(fitAnchorPlane, currentBasePathPlane). Returns Identity
        // (a clean no-op) whenever the anchor, the base path, or either plane is missing/degenerate.
        private static Transform RecoverMove(List<RhinoObject> members)
        {
            // Point a is the origin, the x axis runs toward b and c sets the y direction;
            // collinear points give an invalid plane, which is caught below.
            static Plane PlaneOf(Point3d a, Point3d b, Point3d c)
                => new(a, b - a, c - a);

            var anchorObj = members.FirstOrDefault(ZRoofData.IsFitAnchor);
            if (anchorObj == null) return Transform.Identity;

            var anchor = ZRoofData.ReadFitAnchor(anchorObj);
            if (anchor.Length < 4) return Transform.Identity;

            if (anchorObj.Geometry is not Curve curve) return Transform.Identity;
            var basePath = curve.TryGetPolyline(out var poly) ? poly : null;
            if (basePath == null || basePath.Count < 4) return Transform.Identity;

            // The same indices 0, 1 and 3 are used on both point lists so matching corners map
            // onto each other; a base path shifted 10 units along x with no turn yields a pure
            // 10-unit translation.
            var fitAnchorPlane = PlaneOf(anchor[0], anchor[1], anchor[3]);
            var basePathPlane = PlaneOf(basePath[0], basePath[1], basePath[3]);
            if (!fitAnchorPlane.IsValid || !basePathPlane.IsValid) return Transform.Identity;

            return Transform.PlaneToPlane(fitAnchorPlane, basePathPlane);
        }
    }
}
