/*
 * Command that collects original site surfaces and target objects, then opens a modeless
 * ZSiteModifierDialog with them. The first pick keeps only single-face Breps, skipping any others
 * with a message, and records their ids alongside the geometry. The second pick gathers all
 * non-null geometry of the targets. The static _active field keeps at most one dialog open through
 * this command: it is set when the dialog opens and cleared on Closed, and a rerun while it is set
 * just brings that dialog forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Display;

namespace BrabeVik
{
    public class zSiteModifier : Rhino.Commands.Command
    {
        /// <summary>
        /// Non-null exactly while a dialog opened by this command is open.
        /// </summary>
        static ZSiteModifierDialog _active;

        public override string EnglishName => "zSiteModifier";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_active != null)
            {
                _active.BringToFront();
                return Result.Cancel;
            }

            var originalPick = new GetObject();
            originalPick.SetCommandPrompt("Select one or more original site surfaces");
            originalPick.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter;
            originalPick.SubObjectSelect = false;
            originalPick.EnablePreSelect(true, true);
            // Requires at least one object with no upper limit; preselected objects are accepted.
            originalPick.GetMultiple(1, 0);
            if (originalPick.CommandResult() != Result.Success) return originalPick.CommandResult();

            var baseSrfs = new List<Brep>();
            var baseRefs = new List<Guid>();
            foreach (var objRef in originalPick.Objects())
            {
                var b = objRef.Brep();
                if (b == null) continue;
                // Polysurfaces pass the pick filter but are rejected here; baseSrfs and baseRefs
                // stay index-aligned.
                if (b.Faces.Count != 1)
                {
                    RhinoApp.WriteLine("zSiteModifier: skipped a picked surface with more than one face (single-face surfaces only).");
                    continue;
                }
                baseSrfs.Add(b);
                baseRefs.Add(objRef.ObjectId);
            }
            if (baseSrfs.Count == 0)
            {
                RhinoApp.WriteLine("zSiteModifier: no valid single-face original surfaces were picked.");
                return Result.Cancel;
            }

            // Clears the first selection so the target pick does not take it as preselection.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            var targetPick = new GetObject();
            targetPick.SetCommandPrompt("Select target objects (surfaces, polysurfaces, meshes, solids, extrusions)");
            targetPick.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh
                | ObjectType.Extrusion | ObjectType.Brep;
            targetPick.SubObjectSelect = false;
            targetPick.EnablePreSelect(true, true);
            targetPick.GetMultiple(1, 0);
            if (targetPick.CommandResult() != Result.Success) return targetPick.CommandResult();

            var geos = targetPick.Objects().Select(o => o.Geometry()).Where(g => g != null).ToList();
            if (geos.Count == 0)
            {
                RhinoApp.WriteLine("zSiteModifier: no valid target objects were picked.");
                return Result.Cancel;
            }

            doc.Objects.UnselectAll();

            _active = new ZSiteModifierDialog(doc, baseSrfs, baseRefs, geos);
            // Clearing the field on close lets the next run open a new dialog.
            _active.Closed += (_, _) => _active = null;
            _active.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_active, "zSiteModifier");
            _active.Show(doc);
            return Result.Success;
        }
    }
}
