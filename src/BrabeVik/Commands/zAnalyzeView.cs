/*
 * Starts a view analysis and allows only one analysis dialog open at a time. The user picks
 * surfaces, breps, meshes, SubDs or extrusions, including anything already selected. Each usable
 * pick is added to a new modeless dialog as a target. Closing the dialog clears the static
 * reference, so the next run opens a fresh dialog.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Drawing;
using Rhino.Display;

namespace BrabeVik
{
    public class zAnalyzeView : Command
    {
        private static ViewAnalysisDialog _activeDialog;

        public override string EnglishName => "zAnalyzeView";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Running again while a dialog is open only brings it to the front and ends the
            // command as cancelled.
            if (_activeDialog != null)
            {
                _activeDialog.BringToFront();
                return Result.Cancel;
            }

            var go = new GetObject();
            go.SetCommandPrompt("Select sample face(s) (floor / desk surfaces) - Enter when done");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);

            // Requires at least one object, with no upper limit (0).
            var res = go.GetMultiple(1, 0);
            if (res == GetResult.Cancel) return Result.Cancel;
            var objs = go.Objects().ToList();
            if (objs.Count == 0) return Result.Cancel;

            _activeDialog = new ViewAnalysisDialog(doc, false);

            foreach (var r in objs)
            {
                var geo = r.Geometry();
                var rhObj = r.Object();
                if (geo == null || rhObj == null || r.ObjectId == Guid.Empty) continue;

                // For a block instance, the Id of the definition part picked inside it becomes the
                // member id; other objects pass null.
                var instanceDef = rhObj is InstanceObject ? r.InstanceDefinitionPart() : null;
                _activeDialog.AddTargetPublic(r.ObjectId, geo, rhObj, instanceDef?.Id);
            }

            // Registered before Show so the static field is cleared however the dialog closes.
            _activeDialog.Closed += (_, _) => _activeDialog = null;
            _activeDialog.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_activeDialog, "zAnalyzeView");
            _activeDialog.Show(doc);
            return Result.Success;
        }
    }
}
