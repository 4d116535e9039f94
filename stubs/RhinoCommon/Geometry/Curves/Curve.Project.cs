// Stand-in for RhinoCommon: Rhino.Geometry.Curve.ProjectToBrep, onto the planar faces of polyhedral breps.
namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>The curve's polyline (exact for polylines) moved along the direction onto each planar face's plane and
        /// clipped to the face (outer loop minus holes); one curve per piece on a face.</summary>
        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance)
        {
            if (curve == null || breps == null || !direction.Unitize()) return null;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var src = curve.Tessellate(tol * 0.5, RhinoMath.ToRadians(2.0));
            var rc = new List<Curve>();
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                foreach (var (plane, loops) in PlanarFaces(brep, tol))
                {
                    double den = direction * plane.ZAxis;
                    if (Math.Abs(den) <= 1e-9) continue;
                    var flat = src.ConvertAll(p => p + direction * (((plane.Origin - p) * plane.ZAxis) / den));
                    // outer loop counter-clockwise, holes clockwise
                    var rings = loops.ConvertAll(l => l.ConvertAll(p => Region2d.ToPlane(plane, p)));
                    for (int k = 0; k < rings.Count; k++) if ((Region2d.SignedArea(rings[k]) > 0) != (k == 0)) rings[k].Reverse();
                    foreach (var piece in ClipToRegion(flat, plane, rings, tol))
                        rc.Add(piece.Count == 2 ? new LineCurve(piece[0], piece[1]) : new PolylineCurve(piece));
                }
            }
            return rc.ToArray();
        }

        /// <summary>Plane and boundary loops (outer first) of each planar face.</summary>
        static IEnumerable<(Plane plane, List<List<Point3d>> loops)> PlanarFaces(Brep brep, double tol)
        {
            foreach (var face in brep.Faces)
            {
                // A face whose surface is not a plane within the tolerance is skipped here, so a
                // curve aimed only at curved faces gives an empty array; RhinoCommon's
                // ProjectToBrep also projects onto curved faces.
                if (face == null || !face.TryGetPlane(out var plane, tol)) continue;
                var outer = face.OuterLoop?.To3dCurve();
                if (outer == null) continue;
                var loops = new List<List<Point3d>> { outer.Tessellate(tol * 0.5, RhinoMath.ToRadians(2.0)) };
                foreach (var loop in brep.Loops)
                    if (loop.LoopType == BrepLoopType.Inner && loop.Face.FaceIndex == face.FaceIndex)
                        loops.Add(loop.To3dCurve().Tessellate(tol * 0.5, RhinoMath.ToRadians(2.0)));
                foreach (var l in loops)
                    if (l.Count > 1 && CurveUtil.Coincident(l[0], l[l.Count - 1])) l.RemoveAt(l.Count - 1);
                yield return (plane, loops);
            }
        }

        /// <summary>Pieces of the polyline (lying in the plane) inside the region of the rings.</summary>
        static List<List<Point3d>> ClipToRegion(List<Point3d> pts, Plane plane, List<List<Region2d.Pt>> rings, double tol)
        {
            var pieces = new List<List<Point3d>>();
            List<Point3d> cur = null;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                var qa = Region2d.ToPlane(plane, a); var qb = Region2d.ToPlane(plane, b);
                // cut the segment where it crosses a loop edge
                var ss = new List<double> { 0, 1 };
                foreach (var ring in rings)
                    for (int k = 0; k < ring.Count; k++)
                    {
                        var r0 = ring[k]; var r1 = ring[(k + 1) % ring.Count];
                        double rx = qb.X - qa.X, ry = qb.Y - qa.Y, sx = r1.X - r0.X, sy = r1.Y - r0.Y;
                        double d = rx * sy - ry * sx;
                        if (Math.Abs(d) <= 1e-15 * (Math.Abs(rx) + Math.Abs(ry)) * (Math.Abs(sx) + Math.Abs(sy))) continue;
                        double qx = r0.X - qa.X, qy = r0.Y - qa.Y;
                        double s = (qx * sy - qy * sx) / d, t = (qx * ry - qy * rx) / d;
                        if (s > 0 && s < 1 && t >= 0 && t <= 1) ss.Add(s);
                    }
                ss.Sort();
                for (int k = 0; k + 1 < ss.Count; k++)
                {
                    if (ss[k + 1] - ss[k] <= 1e-12) continue;
                    double sm = 0.5 * (ss[k] + ss[k + 1]);
                    var m = new Region2d.Pt(qa.X + sm * (qb.X - qa.X), qa.Y + sm * (qb.Y - qa.Y));
                    bool inside = Region2d.Winding(rings, m) != 0 || Region2d.DistanceToBoundary(rings, m) <= tol;
                    var p0 = a + ss[k] * (b - a); var p1 = a + ss[k + 1] * (b - a);
                    if (!inside) { cur = null; continue; }
                    if (cur == null || cur[cur.Count - 1].DistanceTo(p0) > tol * 1e-3) { cur = new List<Point3d> { p0 }; pieces.Add(cur); }
                    cur.Add(p1);
                }
            }
            pieces.RemoveAll(p => p.Count < 2 || p[0].DistanceTo(p[p.Count - 1]) <= tol && p.Count == 2);
            return pieces;
        }
    }
}
