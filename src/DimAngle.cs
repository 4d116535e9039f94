/*
 * Opens a single modeless angle-annotation dialog for the selected curves, surfaces, breps or
 * meshes. A static field holds the open dialog, so a second run only brings that dialog to the
 * front and returns Cancel. The dialog's Closed handler clears the field so the next run can open
 * a new one.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Eto.Forms;
using Rhino.UI;

namespace BrabeVik
{
    public class zDimAngle : Rhino.Commands.Command
    {
        public override string EnglishName => "zDimAngle";

        private static AngleDialog _activeDialog;

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_activeDialog != null)
            {
                _activeDialog.BringToFront();
                return Result.Cancel;
            }

            var go = new GetObject();
            go.SetCommandPrompt("Select curves, surfaces, or meshes to annotate corner angles");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success) return go.CommandResult();

            // Materialize into a plain list so the dialog can iterate twice
            // (once for OK-time baking, repeatedly for preview).
            var refs = go.Objects().ToList();
            if (refs.Count == 0) return Result.Cancel;

            // Show returns at once, so the command ends with Success while the dialog stays open,
            // owned by the Rhino main window.
            _activeDialog = new AngleDialog(refs, doc);
            _activeDialog.Closed += (_, _) => _activeDialog = null;
            _activeDialog.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_activeDialog, "zDimAngle");
            _activeDialog.Show(doc);

            return Result.Success;
        }
    }
}
