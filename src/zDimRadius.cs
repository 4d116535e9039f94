using System;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// zDimRadius — pick curves / surface edges, then annotate the arc radii found
    /// in the selection through a non-modal dialog.
    /// </summary>
    public class zDimRadius : Rhino.Commands.Command
    {
        // Singleton guard — one dialog at a time so two radius dialogs never race.
        private static FilletDialog? _activeDialog;

        public override string EnglishName => "zDimRadius";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If a dialog is already open, bring it to the front instead of spawning a second.
            if (_activeDialog != null)
            {
                _activeDialog.BringToFront();
                // Reports Cancel because this run made no new selection or dialog.
                return Result.Cancel;
            }

            var go = new GetObject();
            go.SetCommandPrompt("Select curves or surface edges to annotate arc radii");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Brep;  // curves and brep edges
            go.GeometryAttributeFilter = GeometryAttributeFilter.WireCurve | GeometryAttributeFilter.EdgeCurve; // wire curves and edges
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // Requires at least one object, and zero as the maximum places no upper limit.
            go.GetMultiple(1, 0);
            // A cancelled or failed pick returns the getter's own result, so nothing is shown.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var picked = go.Objects().ToList();  // ObjRefs only

            if (picked.Count == 0)
                return Result.Cancel;

            // Non-modal: show dialog, return immediately.
            _activeDialog = new FilletDialog(picked, doc);
            // Clearing the guard on close is what lets the next run open a new dialog; without it
            // every later run would only bring forward a closed window.
            _activeDialog.Closed += (_, _) => { _activeDialog = null; };
            // Owning the dialog by the main window keeps it tied to Rhino's window while
            // non-modal.
            _activeDialog.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_activeDialog, "zDimRadius");
            _activeDialog.Show();
            return Result.Success;
        }
    }

    // ════════════════════════════════════════════════════════════════════════════
    //  DATA
    // ════════════════════════════════════════════════════════════════════════════
    internal class FilletArcInfo
    {
        public Guid SourceId;
        public int SegIndex;
        public bool IsBrepEdge;
        public Arc Arc;
        public Guid LabelId = Guid.Empty;
        public Point3d TextPt;
    }
}
