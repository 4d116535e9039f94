/*
 * Reopens the door dialog for an existing zDoor brep. After checking the pick is a door, it reads
 * the door's id, parameters, unit index, wall id, face index and base point. It stops if the wall
 * has been deleted. Companion parts are the doors sharing the picked object's first group, or the
 * same door id when ungrouped. Their object ids go to ZDoorDialog's edit constructor.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using DocObjectType = Rhino.DocObjects.ObjectType;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeVik.Commands
{
    public class zDoorEdit : Command
    {
        public override string EnglishName => "zDoorEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zDoor object to edit");
            go.GeometryFilter = DocObjectType.Brep;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object) return Result.Cancel;

            var obj = go.Object(0).Object();
            if (!ZDoorData.IsDoor(obj))
            {
                RhinoApp.WriteLine("zDoorEdit: that object is not a zDoor.");
                return Result.Cancel;
            }

            var doorId = ZDoorData.ReadId(obj);
            var p = ZDoorData.ReadParams(obj);
            int unitIdx = ZDoorData.ReadUnit(obj);
            var wallId = ZDoorData.ReadWall(obj);
            int faceIdx = ZDoorData.ReadWallFace(obj);
            var basePt = ZDoorData.ReadBasePoint(obj);

            // Validate the wall still exists
            var wall = doc.Objects.FindId(wallId);
            if (wall == null)
            {
                RhinoApp.WriteLine("zDoorEdit: source wall no longer exists in the document.");
                return Result.Cancel;
            }

            // Locked door parts are enumerated too, so they still count as companions.
            var allDoors = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
            }).Where(ZDoorData.IsDoor).ToList();
            var groupIds = obj.Attributes.GetGroupList();
            List<RhinoObject> companions;
            if (groupIds != null && groupIds.Length > 0)
            {
                // Only the first group of the picked object decides membership.
                var grp = groupIds[0];
                // A null group list is treated as empty, so that object simply doesn't match.
                companions = allDoors.Where(o => (o.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(grp)).ToList();
            }
            else
            {
                // Ungrouped doors fall back to matching the stored door id.
                companions = allDoors.Where(o => ZDoorData.ReadId(o) == doorId).ToList();
            }
            var existingIds = companions.Select(o => o.Id).ToList();

            var dlgEdit = new ZDoorDialog(wallId, faceIdx, basePt, doc, p, doorId, existingIds, unitIdx);
            return dlgEdit.ShowCentered() ? Result.Success : Result.Cancel;
        }
    }
}
