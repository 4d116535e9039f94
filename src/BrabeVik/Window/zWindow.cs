/*
 * Collects a wall object, the face picked on it, and a closed curve for the opening, zooms the
 * active view around the curve, and passes the wall id, face index and curve id to the window
 * dialog.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zWindow : Command
    {
        public override string EnglishName => "zWindow";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go1 = new GetObject();
            go1.SetCommandPrompt("Select the wall surface");
            go1.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter;
            go1.SubObjectSelect = true;
            go1.EnablePreSelect(true, true);
            go1.EnablePostSelect(true);
            // GetMultiple(1, 0) accepts any number of objects, but only the first is read.
            if (go1.GetMultiple(1, 0) != GetResult.Object)
                return Result.Cancel;

            var objRef1 = go1.Object(0);
            var obj1 = objRef1.Object();
            if (obj1?.Geometry == null)
                return Result.Cancel;

            Guid wallId = obj1.Id;
            // A sub-object pick of a Brep face gives that face index; picking the whole object
            // gives -1.
            int wallFace = objRef1.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace
                ? objRef1.GeometryComponentIndex.Index
                : -1;

            var go2 = new GetObject();
            go2.SetCommandPrompt("Select a closed curve for the window opening");
            go2.GeometryFilter = ObjectType.Curve;
            go2.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
            go2.SubObjectSelect = false;
            go2.EnablePreSelect(true, true);
            go2.EnablePostSelect(true);
            if (go2.GetMultiple(1, 0) != GetResult.Object)
                return Result.Cancel;

            var obj2 = go2.Object(0).Object();
            // Also rejects geometry that is missing or not a curve, with the same message.
            if (!(obj2?.Geometry is Curve curve) || !curve.IsClosed)
            {
                RhinoApp.WriteLine("zWindow: selected curve is not closed.");
                return Result.Cancel;
            }

            Guid curveId = obj2.Id;

            var bb = curve.GetBoundingBox(true);
            var active = doc.Views.ActiveView?.ActiveViewport;
            if (active != null && bb.IsValid)
            {
                // Each side grows by a quarter of the diagonal plus one unit; a 4-unit diagonal
                // gives 2.
                bb.Inflate(bb.Diagonal.Length * 0.25 + 1.0);
                active.ZoomBoundingBox(bb);
                doc.Views.Redraw();
            }

            var dlg = new ZWindowDialog(wallId, wallFace, curveId, doc);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }
    }
}
