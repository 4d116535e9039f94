using System;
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
    /// <summary>
    /// Re-opens the railing dialog for an existing railing with its stored parameters and
    /// path curves. If the railing was moved since it was made, the stored path follows that move.
    /// </summary>
    public class zRailingEdit : Command
    {
        public override string EnglishName => "zRailingEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zRailing object to edit");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Brep | ObjectType.InstanceReference | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object) return Result.Cancel;

            var obj = go.Object(0).Object();
            if (!ZRailingData.IsRailing(obj))
            {
                RhinoApp.WriteLine("zRailingEdit: that object is not a zRailing.");
                return Result.Cancel;
            }

            var id = ZRailingData.ReadId(obj);
            var parameters = ZRailingData.ReadParams(obj);
            var curves = ZRailingData.ReadCurves(obj);
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("zRailingEdit: stored path curves could not be reconstructed.");
                return Result.Cancel;
            }

            // The family is every railing object carrying the same id, wherever it sits.
            var family = doc.Objects.Where(o => ZRailingData.IsRailing(o) && ZRailingData.ReadId(o) == id).ToList();
            var memberIds = family.Select(o => o.Id).ToList();

            // Stored path curves keep the coordinates they had when written. The anchor's move
            // carries them to where the railing now is.
            var move = RecoverMove(family);
            if (move != Transform.Identity)
            {
                foreach (var c in curves)
                    c.Transform(move);
            }

            // The source-id list is empty, so the edited path is not tied to any document curve.
            var dlg = new ZRailingDialog(doc, curves, new List<Guid>(), parameters, id, memberIds);
            bool ok = dlg.ShowCentered();
            return ok ? Result.Success : Result.Cancel;
        }

        /// <summary>
        /// Transform from the anchor's stored path to its live curve, or identity when it can't be
        /// determined.
        /// </summary>
        private static Transform RecoverMove(List<RhinoObject> members)
        {
            // Only the first anchor found is used. Without one, the stored path is used unmoved.
            var anchor = members.FirstOrDefault(ZRailingData.IsAnchor);
            if (anchor == null)
                return Transform.Identity;

            var stored = ZRailingData.ReadCurves(anchor);
            // The anchor's live geometry must itself be a curve, compared against its own first
            // stored curve.
            if (stored.Count == 0 || !(anchor.Geometry is Curve live))
                return Transform.Identity;

            if (!Frame(stored[0], out var from) || !Frame(live, out var to))
                return Transform.Identity;
            // Both frames are unit planes, so only rotation and translation are recovered, not
            // scale. A path shifted 5 along X yields a pure 5-unit translation.
            return Transform.PlaneToPlane(from, to);
        }

        /// <summary>
        /// Plane at the curve start, X along start→end (start→mid-parameter point when the ends
        /// coincide), Y horizontal and perpendicular to it.
        /// </summary>
        private static bool Frame(Curve c, out Plane pl)
        {
            pl = Plane.Unset;
            var origin = c.PointAtStart;
            // On a closed curve start and end coincide and this chord is zero, hence the
            // mid-parameter fallback.
            var x = c.PointAtEnd - origin;
            if (!x.Unitize())
                x = c.PointAt(c.Domain.Mid) - origin;
            if (!x.Unitize())
                return false;
            // Z × X is zero when X is vertical, so a vertical chord gives no frame and the move
            // falls back to identity.
            var y = Vector3d.CrossProduct(Vector3d.ZAxis, x);
            if (!y.Unitize())
                return false;
            pl = new Plane(origin, x, y);
            return pl.IsValid;
        }
    }
}
