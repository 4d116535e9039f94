/*
 * Rounds the corners where two straight segments of a curve meet. Segments splits the curve into
 * lines, arcs and other pieces. A sharpen pass then extends neighbouring lines to meet at an exact
 * corner, either keeping arcs or rebuilding the shape from its lines only. FilletPolyline replaces
 * each line-line corner with a tangent arc, sized either by radius or by setback distance.
 * FilletAll chains these steps, and HasFillableCorners and CollectArcs use the same segmentation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik
{
    internal static class FilletCrvCore
    {
        public static bool HasFillableCorners(Curve crv, double tol)
        {
            int n = 0;
            foreach (var seg in Segments(crv, tol))
                if (seg is LineCurve && ++n >= 2) return true;
            return false;
        }

        public static Curve FilletAll(Curve crv, double value, bool byDistance, double tol, bool keepArcs = true)
        {
            var sharpened = keepArcs ? SharpenKeepArcs(crv, tol) : SharpenDiscardArcs(crv, tol);
            if (sharpened == null) return null;
            // A value within tolerance, including zero or a negative value, skips filleting. A
            // failed fillet also falls back to the sharpened curve.
            if (value <= tol)    return sharpened;                          // nothing to fillet — return bare sharpened
            return FilletPolyline(sharpened, value, byDistance, tol) ?? sharpened;
        }

        // SharpenKeepArcs: intersect consecutive line-line segments and snap their shared
        // endpoints to the corner. Arcs are kept as they are.
        public static Curve SharpenKeepArcs(Curve crv, double tol)
        {
            var segs = Segments(crv, tol);
            int n = segs.Count;
            if (n < 2) return null;
            bool closed = crv.IsClosed;
            // Abort if nothing is linear.
            if (!segs.Any(s => s is LineCurve)) return null;

            var cutMin = new Point3d[n];
            var cutMax = new Point3d[n];
            for (int i = 0; i < n; i++) { cutMin[i] = segs[i].PointAtStart; cutMax[i] = segs[i].PointAtEnd; }

            // An open curve has n-1 joints. A closed one also joins its last segment to its first
            // through the modulo.
            int loops = closed ? n : n - 1;
            for (int i = 0; i < loops; i++)
            {
                int j = (i + 1) % n;
                if (!(segs[i] is LineCurve L1 && segs[j] is LineCurve L2)) continue;
                if (!TryGetSharpCorner(L1, L2, tol, out Point3d corner)) continue;

                // Only line-line joints move, so arcs keep their original endpoints and may not
                // touch the snapped corner.
                cutMax[i] = corner;
                cutMin[j] = corner;
            }

            var result = new PolyCurve();
            for (int i = 0; i < n; i++)
            {
                if (segs[i] is LineCurve)
                {
                    // A line collapsed to within tolerance by its two snapped ends is dropped.
                    if (cutMin[i].DistanceTo(cutMax[i]) > tol)
                        result.Append(new LineCurve(cutMin[i], cutMax[i]));
                }
                else
                {
                    result.Append(segs[i].DuplicateCurve());
                }
            }
            return result.SegmentCount >= 1 ? result : null;
        }

        // SharpenDiscardArcs: convert all arcs to straight lines and intersect consecutive lines.
        // All arcs are discarded; the shape is fully consolidated into straight line segments.
        public static Curve SharpenDiscardArcs(Curve crv, double tol)
        {
            var segs = Segments(crv, tol);
            int n = segs.Count;
            bool closed = crv.IsClosed;

            // Collect straight segments (arcs removed).
            var lineIdx = new List<int>();
            for (int i = 0; i < n; i++)
                if (segs[i] is LineCurve) lineIdx.Add(i);

            int m = lineIdx.Count;
            if (m < 2) return null;

            var finStart = new Point3d[m];
            var finEnd   = new Point3d[m];
            for (int k = 0; k < m; k++)
            {
                finStart[k] = segs[lineIdx[k]].PointAtStart;
                finEnd[k]   = segs[lineIdx[k]].PointAtEnd;
            }

            // Arcs between two lines are ignored, so the lines on either side are intersected
            // directly as if adjacent.
            int loops = closed ? m : m - 1;
            for (int k = 0; k < loops; k++)
            {
                int kn    = (k + 1) % m;
                var L1    = (LineCurve)segs[lineIdx[k]];
                var L2    = (LineCurve)segs[lineIdx[kn]];
                if (TryGetSharpCorner(L1, L2, tol, out Point3d corner))
                {
                    finEnd[k]   = corner;
                    finStart[kn] = corner;
                }
            }

            var pts = new List<Point3d>();
            for (int k = 0; k < m; k++)
            {
                // A corner point shared by consecutive lines is added once. Points closer than tol
                // to the previous one are skipped.
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(finStart[k]) > tol)
                    pts.Add(finStart[k]);
                if (pts[pts.Count - 1].DistanceTo(finEnd[k]) > tol)
                    pts.Add(finEnd[k]);
            }
            if (pts.Count < 2) return null;
            // This repeats the first point so a closed input stays closed.
            if (closed && pts[pts.Count - 1].DistanceTo(pts[0]) > tol)
                pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }

        static Curve FilletPolyline(Curve crv, double value, bool byDistance, double tol)
        {
            int ok = 0;
            var segs = Segments(crv, tol);
            int n = segs.Count;
            bool closed = crv.IsClosed;
            if (n < 2) return null;

            var corners = new CornerResult[n];
            var arcs    = new Arc?[n];
            var arStart = new Point3d[n];
            var arEnd   = new Point3d[n];
            var consumedAtStart = new double[n];

            // Corner i lies at the start of segment i, between segment prev and segment i. An open
            // curve has no corner before segment 0.
            for (int i = closed ? 0 : 1; i < n; i++)
            {
                int prev = (i - 1 + n) % n, curr = i;
                if (!(segs[prev] is LineCurve L1 && segs[curr] is LineCurve L2))
                { corners[i] = CornerResult.Invalid; continue; }

                var vertex = L1.PointAtEnd;
                var u1 = L1.PointAtStart - vertex; u1.Unitize();
                var u2 = L2.PointAtEnd - vertex;   u2.Unitize();
                // half is half the angle between the two legs seen from the vertex. Clamping keeps
                // Acos within its domain despite rounding in the dot product.
                double half = Math.Acos(Math.Max(-1.0, Math.Min(1.0, u1 * u2))) / 2.0;
                // Near π/2 the legs are collinear, with nothing to round. Near 0 they fold back
                // onto each other.
                if (half < 1e-6 || half >= Math.PI / 2.0 - 1e-6) { corners[i] = CornerResult.Invalid; continue; }

                // The setback d and radius r satisfy d = r / tan(half). At a right angle half is
                // 45° and d equals r. At a 60° corner half is 30°, so radius 1 needs a setback of
                // about 1.732.
                double d = byDistance ? value : value / Math.Tan(half);
                double r = byDistance ? value * Math.Tan(half) : value;

                // Each leg's length is reduced by the setback already recorded for the corner at
                // its other end. That setback is zero when that corner failed or has not been
                // processed yet.
                double avail1 = L1.Line.Length - consumedAtStart[prev];
                double avail2 = L2.Line.Length - consumedAtStart[(i + 1) % n];
                // The setback must leave more than tol of each leg, otherwise the corner is marked
                // TooLarge and left sharp.
                if (d >= avail1 - tol || d >= avail2 - tol)
                { corners[i] = CornerResult.TooLarge; continue; }

                var arcStart = vertex + u1 * d;
                var arcEnd   = vertex + u2 * d;
                var bis    = u1 + u2; bis.Unitize();
                // The center lies on the bisector at r / sin(half) from the vertex. The arc's
                // midpoint is the point at distance r from the center toward the vertex, which
                // defines the three-point arc.
                var center = vertex + bis * (r / Math.Sin(half));
                var mid1   = vertex - center; mid1.Unitize();
                var arc    = new Arc(arcStart, center + mid1 * r, arcEnd);
                if (!arc.IsValid) { corners[i] = CornerResult.Invalid; continue; }

                corners[i]         = CornerResult.Success;
                arcs[i]            = arc;
                arStart[i]         = arcStart;
                arEnd[i]           = arcEnd;
                // This records the setback so the next corner along segment i sees the shortened
                // leg.
                consumedAtStart[i] = d;
                ok++;
            }

            // With no corner rounded this returns null, and FilletAll falls back to the sharpened
            // curve.
            if (ok == 0) return null;

            var result = new PolyCurve();
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                // Lines are trimmed to the arc ends at corners that succeeded. Non-line segments
                // are copied unchanged, since a successful corner always sits between two lines.
                bool arcAtStart = (closed || i > 0)     && corners[i]    == CornerResult.Success;
                bool arcAtEnd   = (closed || i < n - 1) && corners[next] == CornerResult.Success;

                var lineStart = arcAtStart ? arEnd[i]    : segs[i].PointAtStart;
                var lineEnd   = arcAtEnd   ? arStart[next] : segs[i].PointAtEnd;

                if (segs[i] is LineCurve)
                    result.Append(new LineCurve(lineStart, lineEnd));
                else
                    result.Append(segs[i].DuplicateCurve());

                // An open curve has no corner after its last segment. Each arc is appended after
                // segment i, so the result stays in path order.
                if (!closed && i >= n - 1) break;
                if (corners[next] == CornerResult.Success)
                    result.Append(new ArcCurve(arcs[next]!.Value));
            }

            return result;
        }

        static bool TryGetSharpCorner(LineCurve L1, LineCurve L2, double tol, out Point3d corner)
        {
            corner = Point3d.Unset;
            var d1 = L1.Line.Direction; d1.Unitize();
            var d2 = L2.Line.Direction; d2.Unitize();
            // Each line is extended 1e6 units beyond the shared joint. With finite segments off,
            // the intersection treats both as unbounded lines.
            var ray1 = new Line(L1.PointAtEnd, L1.PointAtEnd + d1 * 1e6);
            var ray2 = new Line(L2.PointAtStart, L2.PointAtStart - d2 * 1e6);
            if (!Rhino.Geometry.Intersect.Intersection.LineLine(ray1, ray2, out double t0, out double t1, tol * 100, false)) return false;
            var p0 = ray1.PointAt(t0);
            var p1 = ray2.PointAt(t1);
            // The two closest points must agree within 100 × tol, which rejects skew lines. The
            // returned corner is the point on the first line.
            if (p0.DistanceTo(p1) > tol * 100) return false;
            corner = p0;
            return true;
        }

        /// <summary>
        /// Arcs are appended, so the caller's list is not cleared first.
        /// </summary>
        public static void CollectArcs(Curve crv, List<Arc> arcs, double tol)
        {
            foreach (var seg in Segments(crv, tol))
                if (seg is ArcCurve ac) arcs.Add(ac.Arc);
        }

        public static List<Curve> Segments(Curve crv, double tol)
        {
            var result = new List<Curve>();
            foreach (var s in ExplodeToSegments(crv, tol))
                result.Add(SimplifySeg(s, tol));
            return result;
        }

        static IEnumerable<Curve> ExplodeToSegments(Curve curve, double tol)
        {
            if (curve is PolyCurve pc)
            {
                // The polycurve is flattened after nesting is removed. Each piece is exploded
                // recursively, so polylines inside it also split into single spans.
                var wk = pc.DuplicatePolyCurve();
                wk.RemoveNesting();
                for (int i = 0; i < wk.SegmentCount; i++)
                {
                    var seg = wk.SegmentCurve(i).DuplicateCurve();
                    foreach (var s in ExplodeToSegments(seg, tol))
                        yield return s;
                }
            }
            else if (curve.TryGetPolyline(out Polyline poly) && poly.Count >= 2)
            {
                for (int i = 0; i < poly.Count - 1; i++)
                    yield return new LineCurve(poly[i], poly[i + 1]);
            }
            else
            {
                yield return curve.DuplicateCurve();
            }
        }

        static Curve SimplifySeg(Curve c, double tol)
        {
            if (c is LineCurve || c is ArcCurve) return c;
            // A degree-1 NURBS with one span becomes a line between its ends. Curves matching an
            // arc within tol become ArcCurves.
            if (c is NurbsCurve nc && nc.Degree == 1 && nc.SpanCount == 1)
                return new LineCurve(new Line(c.PointAtStart, c.PointAtEnd));
            if (c.TryGetArc(out Arc arc, tol))
                return new ArcCurve(arc);
            // The linearity test is far looser than tol: a tol of 0.001 allows 1.0, and the floor
            // is 1e-4. Anything else is returned unchanged and treated as neither line nor arc.
            if (c.IsLinear(Math.Max(tol * 1000, 1e-4)))
                return new LineCurve(new Line(c.PointAtStart, c.PointAtEnd));
            return c;
        }
    }
}
