/*
 * Collects one or more surfaces, breps or extrusions, accepting pre-selected objects and whole
 * groups, and opens ZLouverDialog on their ids; the command succeeds only when the dialog returns
 * true.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    /// <summary>
    /// Creates parametric louvers over one or more planar surfaces.
    /// </summary>
    public class zLouver : Command
    {
        public override string EnglishName => "zLouver";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select planar surfaces for louvers");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // At least one object and no upper limit; any result other than an object pick, such
            // as Escape, cancels.
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return Result.Cancel;

            // Picks whose geometry cannot be resolved are dropped, and only object ids, not
            // geometry, are handed to the dialog.
            var ids = go.Objects().Where(o => o.Geometry() != null).Select(o => o.ObjectId).ToList();
            if (ids.Count == 0) return Result.Cancel;

            var dlg = new ZLouverDialog(ids, doc);
            bool ok = dlg.ShowCentered();
            return ok ? Result.Success : Result.Cancel;
        }
    }
}
