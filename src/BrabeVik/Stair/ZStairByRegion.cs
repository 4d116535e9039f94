/*
 * Starts a stair inside a closed planar polyline: after checking the curve it asks for a point,
 * takes the boundary edge nearest to it as the start edge, and passes the polyline, that edge
 * index and the curve's id to the region dialog.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zStairByRegion : Command
    {
        public override string EnglishName => "zStairByRegion";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a closed boundary for stair creation");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.GetMultiple(1, 1) != GetResult.Object)
                return Result.Cancel;

            var objRef = go.Object(0);
            var regionId = objRef.ObjectId;
            var curve = objRef.Curve();
            // A closed polyline repeats its first point at the end, so four points is a triangle,
            // the smallest accepted.
            if (curve == null || !curve.IsClosed || !curve.TryGetPolyline(out Polyline region) || region.Count < 4)
            {
                RhinoApp.WriteLine("zStairByRegion: region must be a CLOSED planar polyline.");
                return Result.Cancel;
            }

            if (!curve.IsPlanar())
            {
                RhinoApp.WriteLine("zStairByRegion: region must be planar.");
                return Result.Cancel;
            }

            // Without a picked point, edge 0 is used.
            int start = 0;
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick the start edge of the stair");
            if (gp.Get() == GetResult.Point)
                start = NearestEdge(region, gp.Point(), doc.ModelAbsoluteTolerance);

            var dlg = new ZStairByRegionDialog(doc, region, startEdge: start, regionId: regionId);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }

        /// <summary>
        /// Measures the point against each segment between consecutive EdgeVertices entries, the
        /// last wrapping to the first, and returns the closest; ties keep the lower index. The
        /// index refers to that vertex list, not to raw polyline points.
        /// </summary>
        static int NearestEdge(Polyline region, Point3d pt, double tol)
        {
            var v = ZStairByRegionLayout.EdgeVertices(region, tol);
            double best = double.MaxValue;
            int idx = 0;
            for (int i = 0; i < v.Count; i++)
            {
                var seg = new Line(v[i], v[(i + 1) % v.Count]);
                // true limits the distance to the finite segment rather than its infinite line.
                double d = seg.DistanceTo(pt, true);
                if (d < best)
                {
                    best = d;
                    idx = i;
                }
            }
            return idx;
        }
    }
}
