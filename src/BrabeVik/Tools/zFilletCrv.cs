/*
 * Collects curves that have corners to fillet and passes their ids to a single modeless
 * FilletCrvDialog. The static dialog reference prevents a second dialog from opening, and its
 * Closed handler clears the reference so the next run selects again.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// Fillets curve corners through a modeless dialog.
    /// </summary>
    public class zFilletCrv : Command
    {
        static FilletCrvDialog _activeDialog;

        public override string EnglishName => "zFilletCrv";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Re-running while open brings the dialog forward.
            if (_activeDialog != null)
            {
                _activeDialog.BringToFront();
                return Result.Nothing;
            }

            var go = new GetObject();
            go.SetCommandPrompt("Select curves to fillet");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // Only curves for which HasFillableCorners returns true at the model's absolute
            // tolerance can be picked.
            go.SetCustomGeometryFilter((obj, geo, _) =>
                geo is Curve c && FilletCrvCore.HasFillableCorners(c, doc.ModelAbsoluteTolerance));
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            // The ObjRefs are reduced to object ids before the dialog receives them.
            var objs = go.Objects().ToList();
            if (objs.Count == 0) return Result.Nothing;

            // Modeless: hands off to FilletCrvDialog.
            _activeDialog = new FilletCrvDialog(objs.Select(r => r.ObjectId).ToList(), doc);
            _activeDialog.Closed += (_, _) => _activeDialog = null;
            _activeDialog.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_activeDialog, "zFilletCrv");
            _activeDialog.Show();

            return Result.Success;
        }
    }
}
