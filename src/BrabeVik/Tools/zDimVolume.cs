/*
 * Lets the user pick closed solids and opens a single modeless VolumeDialog that labels them with
 * their volumes. A static reference to the open dialog makes a second run bring it forward instead
 * of opening another, and the dialog's Closed handler clears that reference.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>
    /// Modeless, non-destructive tool: computes and displays the volume of closed solids
    /// (Brep/Mesh/Extrusion) as text annotations placed on each object.
    /// </summary>
    public class zDimVolume : Command
    {
        static VolumeDialog _activeDialog;

        public override string EnglishName => "zDimVolume";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_activeDialog != null)
            {
                _activeDialog.BringToFront();
                return Result.Nothing;
            }

            var go = new GetObject();
            go.SetCommandPrompt("Select closed solids (Breps, meshes, extrusions) to annotate volume");
            // Surface is listed because a closed single-face Brep, such as a sphere, is a surface
            // object; the custom filter below narrows the pick to solids.
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.Extrusion;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);

            go.SetCustomGeometryFilter((obj, geo, _) => QualifiesForVolume(geo));

            // Requires at least one object, with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var objRefs = go.Objects();
            if (objRefs.Length == 0) return Result.Nothing;

            _activeDialog = new VolumeDialog(objRefs, doc);
            _activeDialog.Closed += (_, _) => _activeDialog = null;
            _activeDialog.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_activeDialog, "zDimVolume");
            _activeDialog.Show(doc);

            return Result.Success;
        }

        /// <summary>
        /// Breps and extrusions qualify when solid and meshes when closed; no other geometry
        /// qualifies. The dialog applies the same test to objects added while it is open.
        /// </summary>
        internal static bool QualifiesForVolume(GeometryBase geo)
        {
            return geo switch
            {
                Brep b => b.IsSolid,
                Mesh m => m.IsClosed,
                Extrusion e => e.IsSolid,
                _ => false
            };
        }
    }
}
