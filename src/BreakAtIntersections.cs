/*
 * Breaks the selected curves where they cross. The curves go to ZBreakAtIntersectionsCore.Compute
 * with the model's absolute tolerance, and its Pieces are read back by the same index as the curve
 * list. Each curve that comes back in two or more pieces is replaced by those pieces inside one
 * undo record, and a summary line reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace BrabeVik
{
    public class zBreakAtIntersections : Command
    {
        public override string EnglishName => "zBreakAtIntersections";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select curves to break at intersections");
            go.GeometryFilter = ObjectType.Curve;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var refs = go.Objects().ToList();
            if (refs.Count < 1) return Result.Nothing;

            // These two lists are filled in step, so index i in both refers to the same selection;
            // a reference missing either its curve or its object is left out of both.
            var curves = new List<Curve>();
            var objects = new List<RhinoObject>();
            foreach (var r in refs)
            {
                var c = r.Curve();
                var o = r.Object();
                if (c != null && o != null)
                {
                    curves.Add(c);
                    objects.Add(o);
                }
            }
            if (curves.Count < 1) return Result.Nothing;

            double tol = doc.ModelAbsoluteTolerance;
            var split = ZBreakAtIntersectionsCore.Compute(curves, tol);

            int brokenCount = 0;
            int totalPieces = 0;

            uint undoRecord = doc.BeginUndoRecord("zBreakAtIntersections");
            for (int i = 0; i < curves.Count; i++)
            {
                var pieces = split.Pieces[i];
                // A curve with zero or one piece stays in the document and counts as one piece, so
                // three curves where only one splits into 4 report 1 broken and 6 pieces.
                if (pieces.Count <= 1)
                {
                    totalPieces += 1;
                    continue;
                }

                // Attributes are copied before the delete so every piece is added with the source
                // curve's attributes.
                var attrs = objects[i].Attributes.Duplicate();
                doc.Objects.Delete(objects[i], true);

                foreach (var piece in pieces)
                {
                    doc.Objects.AddCurve(piece, attrs);
                }
                brokenCount += 1;
                totalPieces += pieces.Count;
            }
            doc.EndUndoRecord(undoRecord);
            doc.Views.Redraw();

            RhinoApp.WriteLine($"zBreakAtIntersections: broke {brokenCount} curve(s) into {totalPieces} piece(s) at {split.IntersectionCount} intersection(s).");
            return Result.Success;
        }
    }
}
