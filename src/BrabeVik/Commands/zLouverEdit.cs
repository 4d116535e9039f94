using System;
using System.Collections.Generic;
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
    /// Re-opens the louver dialog for an existing louver family, with its stored parameters,
    /// extension and unit, over the source surfaces that still exist in the document.
    /// </summary>
    public class zLouverEdit : Command
    {
        public override string EnglishName => "zLouverEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a zLouver object to edit");
            go.GeometryFilter = ObjectType.Brep;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.Get() != GetResult.Object) return Result.Cancel;

            var obj = go.Object(0).Object();
            if (!ZLouverData.IsLouver(obj))
            {
                RhinoApp.WriteLine("zLouverEdit: that object is not a zLouver.");
                return Result.Cancel;
            }

            var id = ZLouverData.ReadId(obj);
            var parameters = ZLouverData.ReadParams(obj);
            double extension = ZLouverData.ReadExtension(obj);
            int unit = ZLouverData.ReadUnit(obj);

            // Locked objects are included so locked louvers still count as family members.
            var all = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true });
            var louvers = all.Where(ZLouverData.IsLouver).ToList();

            // The family is the picked object's group when it has one, otherwise every louver with its id.
            int[] groups = obj.Attributes.GetGroupList();
            List<RhinoObject> family;
            if (groups != null && groups.Length != 0)
            {
                // Only the picked object's first group defines the family.
                int grp = groups[0];
                // Objects with no group list are treated as having no groups rather than failing.
                family = louvers.Where(o => (o.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(grp)).ToList();
            }
            else
            {
                family = louvers.Where(o => ZLouverData.ReadId(o) == id).ToList();
            }

            var members = family.Select(o => o.Id).ToList();
            // Empty or deleted source ids are dropped. Duplicates collapse, because several
            // louvers can share one source surface.
            var sources = family.Select(ZLouverData.ReadSource)
                .Where(sid => sid != Guid.Empty && doc.Objects.FindId(sid) != null)
                .Distinct()
                .ToList();
            if (sources.Count == 0)
            {
                RhinoApp.WriteLine("zLouverEdit: source surface(s) no longer exist in the document.");
                return Result.Cancel;
            }

            // Louvers outside this family that share its id (e.g. copies) keep it; the edit gets a new id.
            Guid familyId = louvers.Any(o => ZLouverData.ReadId(o) == id && !members.Contains(o.Id))
                ? Guid.NewGuid()
                : id;

            // members lists every family object, including those whose source surface is gone.
            var dlg = new ZLouverDialog(sources, doc, parameters, familyId, members, extension, unit);
            bool ok = dlg.ShowCentered();
            return ok ? Result.Success : Result.Cancel;
        }
    }
}
