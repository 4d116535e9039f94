/*
 * Groups selected Rhino objects into ZObjectUnit values so that grouped objects are handled as one
 * unit. Both Build overloads walk their input once and keep a visited set of object ids. An object
 * in at least one group becomes a unit made of the members of its first listed group; any other
 * object is wrapped alone. The ObjRef overload takes every member of that group from the document.
 * The id overload keeps only members whose ids were also passed in, and it can skip grouping
 * altogether.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZObjectSelector
    {
        public static List<ZObjectUnit> Build(IEnumerable<ObjRef> objRefs, RhinoDoc doc)
        {
            var visited = new HashSet<Guid>();
            var result = new List<ZObjectUnit>();

            foreach (var objRef in objRefs)
            {
                var obj = objRef.Object();
                if (obj == null || visited.Contains(obj.Id))
                    continue;

                var groups = obj.Attributes.GetGroupList();
                if (groups != null && groups.Length > 0)
                {
                    // Adding all members to the visited set makes later picks from the same group
                    // skip, so a group picked several times yields one unit.
                    var members = doc.Groups.GroupMembers(groups[0]).ToList();
                    foreach (var m in members)
                        visited.Add(m.Id);
                    result.Add(new ZObjectUnit(members));
                }
                else
                {
                    visited.Add(obj.Id);
                    result.Add(new ZObjectUnit(obj));
                }
            }
            return result;
        }

        public static List<ZObjectUnit> Build(IEnumerable<Guid> ids, RhinoDoc doc, bool groupAware = true)
        {
            // Duplicate ids collapse here, and the result follows this set's enumeration order
            // rather than the caller's sequence.
            var idSet = new HashSet<Guid>(ids);
            var visited = new HashSet<Guid>();
            var result = new List<ZObjectUnit>();

            foreach (var id in idSet)
            {
                if (visited.Contains(id))
                    continue;

                // Ids with no matching document object are skipped without error.
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    continue;

                if (groupAware)
                {
                    var groups = obj.Attributes.GetGroupList();
                    if (groups != null && groups.Length > 0)
                    {
                        // Filtering by idSet means a partly selected group yields a unit of only
                        // its selected members; the current id always passes, since it came from
                        // idSet.
                        var members = doc.Groups.GroupMembers(groups[0])
                            .Where(m => idSet.Contains(m.Id)).ToList();
                        foreach (var m in members)
                            visited.Add(m.Id);
                        result.Add(new ZObjectUnit(members));
                        continue;
                    }
                }

                visited.Add(id);
                result.Add(new ZObjectUnit(obj));
            }

            return result;
        }
    }
}
