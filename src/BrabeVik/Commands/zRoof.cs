/*
 * Takes exactly one closed, planar curve that converts to a polyline and picks its longest edge as
 * the default start edge. It then opens ZRoofDialog with that region, the edge index and the
 * source id. Edge vertices come from ZRoofEngine.EdgeVertices, and the edge walk wraps from the
 * last vertex back to the first.
 */
using System;
using System.Linq;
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
    /// Parametric roof over a closed rectangular footprint: pick one closed planar polyline and
    /// the roof dialog opens for it.
    /// </summary>
    public class zRoof : Command
    {
        public override string EnglishName => "zRoof";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a closed rectangular footprint for the roof");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // Minimum and maximum are both one, so exactly one curve is accepted.
            if (go.GetMultiple(1, 1) != GetResult.Object)
                return Result.Cancel;

            var objRef = go.Object(0);
            var sourceId = objRef.ObjectId;
            var srcCrv = objRef.Curve();
            // A closed polyline repeats its first point at the end, so four points form a
            // triangle, the fewest accepted here.
            if (srcCrv == null || !srcCrv.IsClosed ||
                !srcCrv.TryGetPolyline(out Polyline region) || Enumerable.Count(region) < 4)
            {
                RhinoApp.WriteLine("zRoof: footprint must be a CLOSED planar polyline.");
                return Result.Cancel;
            }
            if (!srcCrv.IsPlanar())
            {
                RhinoApp.WriteLine("zRoof: footprint must be planar.");
                return Result.Cancel;
            }

            int autoStart = AutoStartEdge(region, doc.ModelAbsoluteTolerance);

            var dlg = new ZRoofDialog(doc, region, null, null, null, autoStart, sourceId);
            bool ok = dlg.ShowCentered();
            return ok ? Result.Success : Result.Cancel;
        }

        /// <summary>
        /// Index of the footprint's longest edge, used as the roof's starting edge.
        /// </summary>
        private static int AutoStartEdge(Polyline region, double tol)
        {
            var quad = ZRoofEngine.EdgeVertices(region, tol);
            // An empty vertex list falls back to edge 0.
            if (quad.Count == 0) return 0;
            double best = -1; int bestIdx = 0;
            for (int i = 0; i < quad.Count; i++)
            {
                double len = quad[i].DistanceTo(quad[(i + 1) % quad.Count]);
                // Strict greater-than keeps the first of equal edges: a 10x4 rectangle has edges
                // 10, 4, 10, 4 and returns 0.
                if (len > best) { best = len; bestIdx = i; }
            }
            return bestIdx;
        }
    }
}
