/*
 * Rotates selected objects about the world Z axis so each selection unit snaps straight.
 * ZObjectSelector groups the selection into units, ZStraightenMath gives each unit one angle, and
 * every object in a unit gets the same rotation around the unit's pivot center, all inside one
 * undo record.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace BrabeVik
{
    public class zStraighten : Rhino.Commands.Command
    {
        public override string EnglishName => "zStraighten";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to straighten");
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // At least one object is required, and a maximum of 0 sets no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success)
                return go.CommandResult();

            var units = ZObjectSelector.Build(go.Objects(), doc);
            var undoRec = doc.BeginUndoRecord("zStraighten");
            foreach (var unit in units)
            {
                double angle = ZStraightenMath.ComputeSnapAngle(unit);
                var xform = Transform.Rotation(angle, Vector3d.ZAxis, unit.PivotCenter);
                foreach (var objGuid in unit.Ids)
                {
                    // Passing true replaces the original object instead of adding a rotated copy.
                    doc.Objects.Transform(objGuid, xform, true);
                }
            }
            doc.EndUndoRecord(undoRec);
            doc.Views.Redraw();
            return Rhino.Commands.Result.Success;
        }
    }
}
