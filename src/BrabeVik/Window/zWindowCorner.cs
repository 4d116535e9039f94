/*
 * Rhino command that asks for a wall (a brep or an extrusion), then for a baseline curve. It
 * passes both object ids to ZWindowCornerDialog. Cancelling either pick or the dialog ends the
 * command with Cancel.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zWindowCorner : Command
    {
        public override string EnglishName => "zWindowCorner";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go1 = new GetObject();
            go1.SetCommandPrompt("Select the wall");
            go1.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion;
            go1.EnablePreSelect(true, true);
            go1.EnablePostSelect(true);
            if (go1.Get() != GetResult.Object)
                return Result.Cancel;
            // Only the object id is kept; the dialog receives the id together with the document.
            Guid wallId = go1.Object(0).ObjectId;

            var go2 = new GetObject();
            go2.SetCommandPrompt("Select the baseline curve on the facade");
            go2.GeometryFilter = ObjectType.Curve;
            go2.EnablePreSelect(true, true);
            go2.EnablePostSelect(true);
            if (go2.Get() != GetResult.Object)
                return Result.Cancel;
            Guid baselineId = go2.Object(0).ObjectId;

            var dlg = new ZWindowCornerDialog(wallId, baselineId, doc);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }
    }
}
