/*
 * Rotates each selected unit about a vertical axis through its pivot, by an angle computed from
 * the active camera location, all inside one undo record. ZObjectSelector builds the units from
 * the picked objects, and every object id in a unit receives the same rotation.
 */
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// Rotates the selected objects around the world Z axis
    /// so they face the active viewport's camera.
    /// Each object is evaluated independently; each is transformed independently.
    /// </summary>
    public class zFaceCamera : Command
    {
        public override string EnglishName => "zFaceCamera";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select surfaces to face the camera");

            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);

            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // The camera location is read once, so every unit turns toward the same point.
            var camLocation = doc.Views.ActiveView.ActiveViewport.CameraLocation;

            var units = ZObjectSelector.Build(go.Objects(), doc);

            uint undoRecord = doc.BeginUndoRecord("zFaceCamera");

            foreach (var unit in units)
            {
                double angle = ZFaceCameraMath.ComputeFaceAngle(unit, camLocation);

                var rotation = Transform.Rotation(
                    angle,
                    Vector3d.ZAxis,
                    unit.PivotCenter);

                // deleteOriginal replaces each object with its rotated copy.
                foreach (var id in unit.Ids)
                    doc.Objects.Transform(id, rotation, deleteOriginal: true);
            }

            // Closing the record after the loop lets one Undo revert every rotation.
            doc.EndUndoRecord(undoRecord);
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
