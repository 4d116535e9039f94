/*
 * Collects whole curves as a railing path, keeps the usable ones and opens ZRailingDialog for a
 * new railing; the command reports Success only when the dialog is confirmed.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    /// <summary>
    /// Creates a parametric railing along one or more user-picked curves.
    /// </summary>
    public class zRailing : Command
    {
        public override string EnglishName => "zRailing";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select curve(s) for the railing path");
            go.GeometryFilter = ObjectType.Curve;
            // Whole curve as the path (not a sub-segment).
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return Result.Cancel;

            // Curves no longer than ten times the model tolerance are skipped; at a tolerance of
            // 0.001 that cutoff is 0.01 units.
            double minLen = doc.ModelAbsoluteTolerance * 10.0;
            var curves = new List<Curve>();
            var sourceIds = new List<Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var objRef = go.Object(i);
                var c = objRef.Curve();
                if (c == null || !c.IsValid) continue;
                if (c.GetLength() <= minLen) continue;
                // The dialog gets copies, and sourceIds stays index-aligned with curves because
                // both lists are added to together.
                curves.Add(c.DuplicateCurve());
                sourceIds.Add(objRef.ObjectId);
            }
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("zRailing: no usable curve was selected.");
                return Result.Cancel;
            }

            // Null parameters, id and member list mark a new railing; zRailingEdit passes stored
            // values in these slots instead.
            var dlg = new ZRailingDialog(doc, curves, sourceIds, null, null, null);
            bool ok = dlg.ShowCentered();
            return ok ? Result.Success : Result.Cancel;
        }
    }
}
