/*
 * Asks first for objects to scatter (group picks allowed, preselection off), then for path curves,
 * and opens a modeless ScatterToCrvDialog with the object ids, the curves and the document. The
 * static _active field allows only one dialog at a time: it is set when the dialog opens and
 * cleared when the dialog closes.
 */
using System.Collections.Generic;
using System;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik
{
    public class zScatterToCrv : Rhino.Commands.Command
    {
        public override string EnglishName => "zScatterToCrv";

        private static ScatterToCrvDialog? _active;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A second run while the dialog is open only brings it to the front and returns
            // Cancel, without asking for any selection.
            if (_active != null) { _active.BringToFront(); return Result.Cancel; }
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to scatter, then press Enter");
            go.GroupSelect = true;
            go.EnablePreSelect(false, false);
            go.GetMultiple(1, 0);
            // Escape or any other non-success result ends the command here, and no dialog is
            // created.
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var objIds = new List<Guid>();
            foreach (var objRef in go.Objects())
                objIds.Add(objRef.ObjectId);

            // Clear selection before picking curves
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            var gc = new GetObject();
            gc.SetCommandPrompt("Select path curves");
            gc.GeometryFilter = ObjectType.Curve;
            gc.GetMultiple(1, 0);
            if (gc.CommandResult() != Result.Success) return gc.CommandResult();

            var crvs = new List<Curve>();
            foreach (var objRef in gc.Objects())
            {
                var crv = objRef.Curve();
                crvs.Add(crv);
            }

            _active = new ScatterToCrvDialog(objIds, crvs, doc);
            // Clearing the field when the dialog closes lets the next run open a fresh dialog
            // instead of hitting the guard above.
            _active.Closed += (_, _) => _active = null;
            _active.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_active, "zScatterToCrv");
            // The command returns Success right after showing the dialog, so all later work
            // happens in the dialog outside this command run.
            _active.Show(doc);
            return Result.Success;
        }
    }
}
