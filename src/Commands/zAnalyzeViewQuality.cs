using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik;

/// <summary>Opens a single view-analysis dialog for the picked sample faces (floor / desk surfaces).
/// Running the command again while the dialog is open brings it to the front.</summary>
public class zAnalyzeViewQuality : Command
{
    public override string EnglishName => "zAnalyzeViewQuality";

    /// <summary>
    /// Static, so it persists across runs and at most one dialog exists at a time. The Closed
    /// handler below resets it.
    /// </summary>
    static ViewAnalysisDialog? _activeDialog;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_activeDialog is not null)
        {
            _activeDialog.BringToFront();
            // Returns Cancel when the dialog is already open, so no new selection is started and
            // no second dialog is created.
            return Result.Cancel;
        }

        // Gather the sample faces before constructing the dialog.
        var go = new GetObject();
        go.SetCommandPrompt("Select sample face(s) (floor / desk surfaces) - Enter when done");
        go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
        go.GroupSelect = true;
        go.EnablePreSelect(true, true);
        go.EnablePostSelect(true);
        // The arguments mean at least one object and no upper limit. Only Cancel aborts here; an
        // empty result is caught by the count check below.
        if (go.GetMultiple(1, 0) == GetResult.Cancel)
            return Result.Cancel;

        var objRefs = go.Objects().ToList();
        if (objRefs.Count == 0) return Result.Cancel;

        // Created only after a non-empty selection, so a cancelled pick leaves _activeDialog null
        // and the next run can open a dialog.
        _activeDialog = new ViewAnalysisDialog(doc, true);
        foreach (var objRef in objRefs)
        {
            var geom = objRef.Geometry();
            var rhObj = objRef.Object();
            // References without geometry, an object or an id are skipped rather than added as
            // targets.
            if (geom is null || rhObj is null || objRef.ObjectId == Guid.Empty) continue;
            var insDef = rhObj as InstanceObject is not null ? objRef.InstanceDefinitionPart() : null;
            _activeDialog.AddTargetPublic(objRef.ObjectId, geom, rhObj, insDef?.Id);
        }

        // Clearing the static on close lets the next run open a fresh dialog instead of bringing
        // back a closed one.
        _activeDialog.Closed += (_, _) => _activeDialog = null;
        _activeDialog.Owner = RhinoEtoApp.MainWindow;
        // Restore and persist the window position.
        ZWindowMemory.Attach(_activeDialog, "zAnalyzeViewQuality");
        _activeDialog.Show(doc);
        return Result.Success;
    }
}
