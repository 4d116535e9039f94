/*
 * Collects one or more path curves, either preselected or picked. It keeps copies of the usable
 * curves together with their source object ids and hands both lists to ZCurtainWallDialog. The
 * command succeeds only if the dialog's ShowCentered returns true.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zCurtainWall : Command
    {
        public override string EnglishName => "zCurtainWall";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select curve(s) for the curtain wall path");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return Result.Cancel;

            double tol = doc.ModelAbsoluteTolerance;
            var curves = new List<Curve>();
            var sourceIds = new List<System.Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var objRef = go.Object(i);
                Curve c = objRef.Curve();
                // Curves no longer than ten times the model tolerance are skipped. With a
                // tolerance of 0.01, anything up to 0.1 long is rejected.
                if (c == null || !c.IsValid || c.GetLength() <= tol * 10.0) continue;
                // The dialog gets a copy instead of the document's geometry. curves and sourceIds
                // grow together, so index i in each refers to the same pick.
                curves.Add(c.DuplicateCurve());
                sourceIds.Add(objRef.ObjectId);
            }
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("zCurtainWall: no usable curve was selected.");
                return Result.Cancel;
            }

            var dlg = new ZCurtainWallDialog(doc, curves, sourceIds);
            if (!dlg.ShowCentered()) return Result.Cancel;
            return Result.Success;
        }
    }
}
