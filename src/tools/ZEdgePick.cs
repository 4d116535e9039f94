using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZEdgePick
    {
        /// <summary>
        /// Finds the edge curve whose sampled points come closest to the cursor,
        /// measured by screen-space distance. Screen-space rather than world-space
        /// because the plot is viewed near-plan, so screen and ground plane are
        /// effectively the same.
        /// </summary>
        public static Curve ClosestEdgeOnScreen(
            RhinoViewport vp,
            List<Curve> edges,
            Point3d groundProjectedCursor)
        {
            return ClosestEdgeOnScreen(vp, edges, groundProjectedCursor, out _);
        }

        /// <summary>
        /// Same as the overload without the out parameter, but also reports the 3D
        /// position of the nearest sampled point so callers can draw a distinct
        /// subpoint marker there.
        /// </summary>
        public static Curve ClosestEdgeOnScreen(
            RhinoViewport vp,
            List<Curve> edges,
            Point3d groundProjectedCursor,
            out Point3d nearestPoint3d)
        {
            var cursorClient = vp.WorldToClient(groundProjectedCursor);
            Curve bestCurve = null;
            double bestPxDist = double.MaxValue;
            // With an empty list this stays the cursor and the method returns null.
            nearestPoint3d = groundProjectedCursor;

            // Samples run from 0 to 8 inclusive, so each curve gets 9 points including both ends.
            // For a domain of [0, 2], t is 0, 0.25, ..., 2. Only the sampled points count, so a
            // point between two samples can be nearer than any of them.
            const int sampleCount = 8;
            foreach (var c in edges)
            {
                var domain = c.Domain;
                for (int i = 0; i <= sampleCount; i++)
                {
                    double t = domain.ParameterAt(i / (double)sampleCount);
                    var p3d = c.PointAt(t);
                    var p2d = vp.WorldToClient(p3d);
                    double d = p2d.DistanceTo(cursorClient);
                    // The strict comparison means that on a tie, the edge earlier in the list
                    // wins.
                    if (d < bestPxDist)
                    {
                        bestPxDist = d;
                        bestCurve = c;
                        nearestPoint3d = p3d;
                    }
                }
            }
            return bestCurve;
        }
    }
}
