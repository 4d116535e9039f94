/*
 * Collects curves, surfaces, polysurfaces or meshes and opens one modeless DimDialog for them. A
 * second run while that dialog is open only brings it forward and returns Cancel. No custom
 * geometry filter is set, so open curves are accepted as well.
 */
namespace BrabeVik;

using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Eto.Forms;
using Rhino.UI;

public class zDimLength : Rhino.Commands.Command
{
    private static DimDialog? _activeDialog;

    public override string EnglishName => "zDimLength";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_activeDialog is not null)
        {
            _activeDialog.BringToFront();
            return Result.Cancel;
        }

        var go = new GetObject();
        go.SetCommandPrompt("Select curves, surfaces, or meshes to annotate dimensions");
        go.GeometryFilter = ObjectType.Curve
            | ObjectType.Surface
            | ObjectType.PolysrfFilter
            | ObjectType.Mesh;
        go.GroupSelect = true;
        go.EnablePreSelect(true, ignoreUnacceptablePreselectedObjects: true);
        go.EnablePostSelect(true);
        go.GetMultiple(1, 0);

        if (go.CommandResult() != Result.Success)
        {
            return go.CommandResult();
        }

        var objRefs = go.Objects().ToList();
        if (objRefs.Count == 0)
        {
            return Result.Cancel;
        }

        _activeDialog = new DimDialog(objRefs, doc);
        // Clearing the shared reference on close lets the next run open a new dialog.
        _activeDialog.Closed += (_, _) => _activeDialog = null;
        _activeDialog.Owner = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_activeDialog, EnglishName);
        _activeDialog.Show(doc);
        return Result.Success;
    }
}
