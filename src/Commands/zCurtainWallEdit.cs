/*
 * Reopens a curtain wall for editing. From one picked member it reads the shared id and the
 * parameters, gathers every document object stamped with that id, hidden ones included, and
 * rebuilds the stored path curves. If the anchor member has moved since its path was stored, the
 * move is recovered as a plane-to-plane transform. That transform is applied to the curves before
 * they, the parameters, the id and the member ids go to ZCurtainWallDialog.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zCurtainWallEdit : Command
    {
        public override string EnglishName => "zCurtainWallEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zCurtainWall object to edit");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object)
                return Result.Cancel;

            RhinoObject picked = go.Object(0).Object();
            if (!ZCurtainWallData.IsCurtainWall(picked))
            {
                RhinoApp.WriteLine("zCurtainWallEdit: that object is not a zCurtainWall.");
                return Result.Cancel;
            }

            System.Guid id = ZCurtainWallData.ReadId(picked);
            var p = ZCurtainWallData.ReadParams(picked);
            // Hidden objects are enumerated too, so hidden members still belong to the wall.
            // Membership is decided by the stored id, not by the selection.
            var members = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).Where(o => ZCurtainWallData.IsCurtainWall(o) && ZCurtainWallData.ReadId(o) == id).ToList();
            var memberIds = members.Select(o => o.Id).ToList();

            // Path curves come from the picked member. The anchor is used only to measure
            // displacement.
            var curves = ZCurtainWallData.ReadCurves(picked);
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("zCurtainWallEdit: stored path curves could not be reconstructed.");
                return Result.Cancel;
            }

            // If the anchor was moved, carry the stored path along with it.
            Transform xf = RecoverMove(members);
            // When no move was found, or it could not be worked out, the transform is identity and
            // the curves are left as stored.
            if (xf != Transform.Identity)
                foreach (var c in curves) c.Transform(xf);

            var dlg = new ZCurtainWallDialog(doc, curves, p, id, memberIds);
            if (!dlg.ShowCentered()) return Result.Cancel;
            return Result.Success;
        }

        /// <summary>
        /// The placement that maps the anchor's first stored curve onto its live curve,
        /// or identity when it cannot be determined.
        /// </summary>
        static Transform RecoverMove(List<RhinoObject> members)
        {
            // With no member flagged as anchor, the stored path is used unmoved.
            var anchor = members.FirstOrDefault(ZCurtainWallData.IsAnchor);
            if (anchor == null) return Transform.Identity;

            var sCurves = ZCurtainWallData.ReadCurves(anchor);
            // The anchor's own geometry must be a curve, because its live shape is compared
            // against its first stored curve.
            if (sCurves.Count == 0 || !(anchor.Geometry is Curve live))
                return Transform.Identity;

            // Both frames are built the same way, so mapping one onto the other reproduces a shift
            // plus a turn. For example, a stored chord (0,0,0)→(10,0,0) and a live chord
            // (5,5,0)→(5,15,0) give a 90° turn and a shift to (5,5,0).
            if (!Frame(sCurves[0], out var stored) || !Frame(live, out var current))
                return Transform.Identity;
            return Transform.PlaneToPlane(stored, current);
        }

        /// <summary>
        /// A plane at the curve start with X along the start-to-end chord (start to mid-parameter point
        /// when the ends coincide) and Y horizontal.
        /// </summary>
        static bool Frame(Curve c, out Plane pl)
        {
            pl = Plane.Unset;
            var origin = c.PointAtStart;
            var xAxis = c.PointAtEnd - origin;
            // A closed curve starts where it ends, so its zero chord fails to unitize and the
            // mid-domain point sets the direction instead.
            if (!xAxis.Unitize()) xAxis = c.PointAt(c.Domain.Mid) - origin;
            if (!xAxis.Unitize()) return false;
            // Z × X is horizontal. It is zero when X is vertical, so a vertical chord gives no
            // frame and returns false.
            var yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.Unitize()) return false;
            pl = new Plane(origin, xAxis, yAxis);
            return pl.IsValid;
        }
    }
}
