/*
 * Rhino command that reopens a placed zWindow for editing. It reads the window's stored id,
 * parameters, unit index, wall, wall face and opening curve. It stops if the wall or curve is
 * gone, gathers the window objects that belong with the picked one, and hands them to
 * ZWindowDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zWindowEdit : Command
    {
        public override string EnglishName => "zWindowEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zWindow object to edit");
            go.GeometryFilter = ObjectType.Brep;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object) return Result.Cancel;

            var obj = go.Object(0).Object();
            // A brep without the zWindow data is rejected here, before any stored value is read.
            if (!ZWindowData.IsWindow(obj))
            {
                RhinoApp.WriteLine("zWindowEdit: that object is not a zWindow.");
                return Result.Cancel;
            }

            var windowId = ZWindowData.ReadId(obj);
            var p = ZWindowData.ReadParams(obj);
            int unitIdx = ZWindowData.ReadUnit(obj);
            var wallId = ZWindowData.ReadWall(obj);
            int faceIdx = ZWindowData.ReadWallFace(obj);
            var curveId = ZWindowData.ReadCurve(obj);

            // Validate the wall and the opening curve still exist
            if (doc.Objects.FindId(wallId) == null || doc.Objects.FindId(curveId) == null)
            {
                RhinoApp.WriteLine("zWindowEdit: source wall or opening curve no longer exists in the document.");
                return Result.Cancel;
            }

            // Both normal and locked objects are listed, then narrowed to those carrying zWindow
            // data.
            var allWindows = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
            }).Where(ZWindowData.IsWindow).ToList();
            var groupIds = obj.Attributes.GetGroupList();
            List<RhinoObject> companions;
            // A grouped window takes every zWindow object in its first group, even one whose
            // stored id differs. Only the first group index is used.
            if (groupIds != null && groupIds.Length > 0)
            {
                var grp = groupIds[0];
                companions = allWindows.Where(o => (o.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(grp)).ToList();
            }
            else
            {
                // An ungrouped window falls back to every zWindow object with the same stored id.
                companions = allWindows.Where(o => ZWindowData.ReadId(o) == windowId).ToList();
            }
            // These ids go to the dialog along with the stored id, parameters and unit index.
            var existingIds = companions.Select(o => o.Id).ToList();

            var dlgEdit = new ZWindowDialog(wallId, faceIdx, curveId, doc, p, windowId, existingIds, unitIdx);
            return dlgEdit.ShowCentered() ? Result.Success : Result.Cancel;
        }
    }
}
