/*
 * Opens one modeless box texture mapping dialog for selected surfaces, polysurfaces and meshes.
 * ZObjectSelector groups the selection into units, which go to a TextureMappingDialog held in the
 * static _active field while it is open. A second run while the dialog is open brings it forward
 * and returns Cancel without asking for objects.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik
{
    public class zTextureMappingByObjects : Rhino.Commands.Command
    {
        private static TextureMappingDialog _active;
        public override string EnglishName => "zTextureMappingByObjects";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_active != null)
            {
                _active.BringToFront();
                return Rhino.Commands.Result.Cancel;
            }
            var go = new GetObject();
            go.SetCommandPrompt("Select objects for box texture mapping");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success)
                return go.CommandResult();

            var units = ZObjectSelector.Build(go.Objects(), doc);

            _active = new TextureMappingDialog(units, doc);
            // Clearing the field when the dialog closes lets the next run open a new dialog.
            _active.Closed += (_, __) => _active = null;
            _active.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_active, "zTextureMappingByObjects");
            ZDialog.RegisterSingleton("zTextureMappingByObjects", _active);
            _active.Show(doc);
            return Rhino.Commands.Result.Success;
        }
    }
}
