/*
 * Finds the plan rotation that lays the longest straight edge in a set of objects along the X
 * axis. Curves contribute their polyline spans or linear segments, breps and extrusions their
 * edges, and meshes their topology edges; other geometry is skipped. Each span is measured only by
 * its XY projection.
 */
using System;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik
{
    // XY-plane norming math: all scene segments, each as a line in plan,
    // the longest segment wins.
    public static class ZStraightenMath
    {
        // Returns the rotation that norms the scene to its longest edge's angle,
        // folded into (-90°, 90°].
        public static double ComputeSnapAngle(ZObjectUnit data)
        {
            var segments = new System.Collections.Generic.List<(double angle, double length)>();
            foreach (var o in data.Objects)
                CollectSegments(o.Geometry, segments);
            // With no usable span, the scene stays unrotated.
            if (segments.Count == 0) return 0.0;
            // The ordering is stable, so among spans of equal length the first one collected wins.
            var longest = segments.OrderByDescending(s => s.length).First();
            double target = -longest.angle;
            // Removes the nearest multiple of π, since a line's direction is unsigned. A longest
            // span at 150° gives -150°, a rounded multiple of -1 and a result of 30°, which turns
            // the span onto 180°.
            target -= Math.PI * Math.Round(target / Math.PI);
            return target;
        }

        private static void CollectSegments(
            GeometryBase geo,
            System.Collections.Generic.List<(double, double)> segments)
        {
            switch (geo)
            {
                case Curve crv:
                    AddCurve(crv, segments);
                    break;
                case Brep brep:
                    foreach (var edge in brep.Edges) AddCurve(edge, segments);
                    break;
                case Extrusion ext:
                    foreach (var edge in ext.ToBrep().Edges) AddCurve(edge, segments);
                    break;
                case Mesh mesh:
                    int n = mesh.TopologyEdges.Count;
                    for (int i = 0; i < n; i++)
                        AddLine(mesh.TopologyEdges.EdgeLine(i), segments);
                    break;
            }
        }

        private static void AddCurve(
            Curve crv,
            System.Collections.Generic.List<(double, double)> segments)
        {
            if (crv.TryGetPolyline(out var polyline))
            {
                for (int i = 0; i < polyline.Count - 1; i++)
                    AddLine(new Line(polyline[i], polyline[i + 1]), segments);
                return;
            }
            // Only the linear segments of a non-polyline curve count, so arcs and free-form pieces
            // add nothing; a null result is treated as no segments.
            var segs = crv.DuplicateSegments() ?? Array.Empty<Curve>();
            foreach (var seg in segs)
                if (seg.IsLinear())
                    AddLine(new Line(seg.PointAtStart, seg.PointAtEnd), segments);
        }

        private static void AddLine(
            Line line,
            System.Collections.Generic.List<(double, double)> segments)
        {
            double dx = line.To.X - line.From.X;
            double dy = line.To.Y - line.From.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Vertical or degenerate spans have no plan direction and are dropped.
            if (length < 1e-9) return;
            segments.Add((Math.Atan2(dy, dx), length));
        }
    }
}
