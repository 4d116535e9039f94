/*
 * A Rhino command that asks for objects to scatter and then for target surfaces, polysurfaces,
 * breps or meshes, and opens a modeless ScatterToSrfDialog with them. A static field keeps only
 * one dialog open at a time, and it is cleared when that dialog closes.
 */
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;

namespace BrabeVik
{
    public class zScatterToSrf : Rhino.Commands.Command
    {
        public override string EnglishName => "zScatterToSrf";

        // ── Entry point ──────────────────────────────────────────────────────
        private static ScatterToSrfDialog _active;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If a dialog is already open, the command brings it to the front and ends without
            // prompting.
            if (_active != null) { _active.BringToFront(); return Result.Success; }

            // 1. Get geometry to scatter
            var goSrc = new GetObject();
            goSrc.SetCommandPrompt("Select objects to scatter");
            goSrc.GroupSelect = true;
            goSrc.GeometryFilter = ObjectType.AnyObject;
            goSrc.EnablePreSelect(true, true);
            // At least one object is required, with no upper limit.
            goSrc.GetMultiple(1, 0);
            if (goSrc.CommandResult() != Result.Success) return goSrc.CommandResult();

            var srcIds = goSrc.Objects().Select(o => o.ObjectId).ToList();
            // Clears the selection left by the first prompt before the targets are picked.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // 2. Get Target Surfaces
            var goTarget = new GetObject();
            goTarget.SetCommandPrompt("Select target surfaces or meshes");
            goTarget.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Brep | ObjectType.Mesh;
            goTarget.GetMultiple(1, 0);
            if (goTarget.CommandResult() != Result.Success) return goTarget.CommandResult();

            // Targets that yield null geometry are dropped.
            var targetGeos = goTarget.Objects().Select(o => o.Geometry()).Where(g => g != null).ToList();

            // 3. Open Dialog
            _active = new ScatterToSrfDialog(srcIds, targetGeos, doc);
            // Clearing the field lets the next run open a new dialog.
            _active.Closed += (_, _) => _active = null;
            _active.Owner = RhinoEtoApp.MainWindow;

            ZWindowMemory.Attach(_active, EnglishName);

            // Show is modeless, so the command returns Success while the dialog stays open.
            _active.Show(doc);
            return Result.Success;
        }
    }
}
