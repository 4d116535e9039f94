using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZMinAreaBox
    {
        public static double ComputeCPlaneAngle(GeometryBase geo, Plane basePlane) => 0;

        /// <summary>
        /// Returns the rotation angle (radians) about the plane normal that minimises the bounding-box
        /// area of the supplied geometry projected onto <paramref name="basePlane"/>.
        /// Uses convex-hull + rotating-calipers for an exact O(n log n) result.
        /// </summary>
        public static double ComputeMinAreaAngle(GeometryBase geo, Plane basePlane)
        {
            var proj = ProjectPoints(geo, basePlane);
            // Fewer than three points cannot enclose an area, so no rotation is applied.
            if (proj.Count < 3) return 0.0;
            var hull = ConvexHull2d(proj);
            // All-collinear input collapses to two hull points here, which also means no rotation.
            if (hull.Count < 3) return 0.0;
            return MinAreaRectAngle(hull);
        }

        /// <summary>
        /// Builds a plane at <paramref name="fallbackOrigin"/> parallel to world XY and rotates it
        /// about its normal by the min-area angle of the geometry.
        /// </summary>
        public static Plane ComputeMinVolumePlane(GeometryBase geo, Point3d fallbackOrigin)
        {
            // The plane is built from world X and Y, so the rotation is always about world Z
            // through fallbackOrigin.
            var pl = new Plane(fallbackOrigin, Vector3d.XAxis, Vector3d.YAxis);
            var ang = ComputeMinAreaAngle(geo, pl);
            pl.Rotate(ang, pl.ZAxis);
            return pl;
        }

        // ---------------------------------------------------------------- points

        /// <summary>All Euclidean points representing the geometry footprint (vertices for meshes,
        /// edge samples for breps and extrusions, curve samples for curves, bbox corners for anything else).</summary>
        static List<Point3d> SamplePoints3d(GeometryBase geo)
        {
            var pts = new List<Point3d>();

            if (geo is Mesh mesh)
            {
                pts.AddRange(mesh.Vertices.ToPoint3dArray());
            }
            else if (geo is Brep brep)
            {
                foreach (var e in brep.Edges)
                    AddCurveSamples3d(e, pts);
            }
            else if (geo is Extrusion ext)
            {
                // Extrusions are converted so they can share the brep edge sampling.
                foreach (var e in ext.ToBrep().Edges)
                    AddCurveSamples3d(e, pts);
            }
            else if (geo is Curve crv)
            {
                AddCurveSamples3d(crv, pts);
            }
            else
            {
                // Other geometry contributes only its bounding box corners, so its angle is only
                // as good as that box.
                pts.AddRange(geo.GetBoundingBox(true).GetCorners());
            }

            return pts;
        }

        static void AddCurveSamples3d(Curve crv, List<Point3d> pts)
        {
            // Polylines contribute their exact vertices; other curves are split into 16 segments.
            if (crv.TryGetPolyline(out var pl)) { pts.AddRange(pl); return; }
            var t = crv.DivideByCount(16, true);
            // If division yields no parameters, the endpoints alone keep the curve represented.
            if (t != null)
                foreach (var param in t)
                    pts.Add(crv.PointAt(param));
            else
            {
                pts.Add(crv.PointAtStart);
                pts.Add(crv.PointAtEnd);
            }
        }

        /// <summary>Projects 3-D sample points onto a plane's XY coordinate system in a single pass.</summary>
        static List<(double u, double v)> ProjectPoints(GeometryBase geo, Plane plane)
        {
            var pts3d = SamplePoints3d(geo);
            var result = new List<(double, double)>(pts3d.Count);
            foreach (var p in pts3d)
            {
                // u and v are coordinates along the plane's X and Y axes; the offset along the
                // normal is dropped.
                plane.ClosestParameter(p, out double u, out double v);
                result.Add((u, v));
            }
            return result;
        }

        // -------------------------------------------------------- convex hull

        /// <summary>Andrew's monotone chain — returns hull vertices in CCW order.</summary>
        static List<(double u, double v)> ConvexHull2d(List<(double u, double v)> pts)
        {
            // Monotone chain needs points sorted by u, then by v. Distinct drops exact repeats
            // such as shared edge endpoints.
            var sorted = pts.Distinct().OrderBy(p => p.u).ThenBy(p => p.v).ToList();
            if (sorted.Count <= 2) return sorted;

            var lower = new List<(double, double)>();
            foreach (var o in sorted)
            {
                // Popping on zero as well as negative turns discards collinear points, so only
                // strict corners remain.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], o) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(o);
            }

            var upper = new List<(double, double)>();
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                var o = sorted[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], o) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(o);
            }

            // Remove last point of each half — it duplicates the first point of the other half
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        // -------------------------------------------------------- rotating calipers

        /// <summary>
        /// Rotating-calipers minimum-area bounding rectangle.
        /// Tests each hull edge direction; returns the rotation angle in [0, π/2).
        /// </summary>
        static double MinAreaRectAngle(List<(double u, double v)> hull)
        {
            double minArea = double.MaxValue;
            double bestAngle = 0;
            int n = hull.Count;

            for (int i = 0; i < n; i++)
            {
                var o = hull[i];
                var p = hull[(i + 1) % n];
                // A minimum rectangle has one side along a hull edge, so testing each edge
                // direction is enough. Rotating by -ang lays that edge along u.
                double ang = System.Math.Atan2(p.v - o.v, p.u - o.u);
                double cos = System.Math.Cos(-ang);
                double sin = System.Math.Sin(-ang);

                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var (u, v) in hull)
                {
                    double ru = u * cos - v * sin;
                    double rv = u * sin + v * cos;
                    if (ru < minU) minU = ru; if (ru > maxU) maxU = ru;
                    if (rv < minV) minV = rv; if (rv > maxV) maxV = rv;
                }

                double area = (maxU - minU) * (maxV - minV);
                // The strict comparison keeps the first edge found when areas tie.
                if (area < minArea) { minArea = area; bestAngle = ang; }
            }

            // A rectangle looks the same every quarter turn, so the angle is folded into [0, π/2).
            // C# % keeps the sign of the dividend: -2.0 % 1.5708 = -0.4292, plus 1.5708 gives
            // 1.1416.
            double normalized = bestAngle % (System.Math.PI / 2.0);
            if (normalized < 0) normalized += System.Math.PI / 2.0;
            return normalized;
        }

        /// <summary>
        /// Positive when o→a→b turns counter-clockwise, zero when the points are collinear.
        /// </summary>
        internal static double Cross((double, double) o,
                            (double, double) a,
                            (double, double) b) =>
            (a.Item1 - o.Item1) * (b.Item2 - o.Item2)
          - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);
    }
}
