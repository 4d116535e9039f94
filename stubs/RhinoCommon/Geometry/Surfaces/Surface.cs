// Stand-in for RhinoCommon: Rhino.Geometry.Surface (evaluation, closest point, iso-curves, rebuild; meshed on a grid where a polyhedron is needed).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>
    /// Surface evaluation built only on the abstract Domain and PointAt. Derivatives are finite
    /// differences of PointAt, clamped to the domain, and NormalAt and the Newton steps of
    /// ClosestPoint use them. Results that RhinoCommon gives as exact geometry are sampled here on
    /// the GridCount grid instead.
    /// </summary>
    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;

        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);

        /// <summary>Unit normal du × dv (central differences).</summary>
        public virtual Vector3d NormalAt(double u, double v)
        {
            Derivs(u, v, out var du, out var dv);
            var n = Vector3d.CrossProduct(du, dv);
            return n.Unitize() ? n : Vector3d.Unset;
        }

        internal void Derivs(double u, double v, out Vector3d du, out Vector3d dv)
        {
            var U = Domain(0); var V = Domain(1);
            double hu = Math.Max(1e-9, Math.Abs(U.Length) * 1e-6), hv = Math.Max(1e-9, Math.Abs(V.Length) * 1e-6);
            double u0 = Math.Max(U.Min, u - hu), u1 = Math.Min(U.Max, u + hu);
            double v0 = Math.Max(V.Min, v - hv), v1 = Math.Min(V.Max, v + hv);
            du = (PointAt(u1, v) - PointAt(u0, v)) / Math.Max(u1 - u0, 1e-300);
            dv = (PointAt(u, v1) - PointAt(u, v0)) / Math.Max(v1 - v0, 1e-300);
        }

        /// <summary>Parameters of the nearest point on the (untrimmed) surface: grid search, then Newton steps kept in the domain.</summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var U = Domain(0); var V = Domain(1);
            int n = 24;
            double bu = U.Min, bv = V.Min, bd = double.MaxValue;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double uu = U.ParameterAt((double)i / n), vv = V.ParameterAt((double)j / n);
                    double d = PointAt(uu, vv).DistanceTo(testPoint);
                    if (d < bd) { bd = d; bu = uu; bv = vv; }
                }
            for (int it = 0; it < 30; it++)
            {
                var p = PointAt(bu, bv);
                Derivs(bu, bv, out var du, out var dv);
                var r = testPoint - p;
                double a = du * du, b = du * dv, c = dv * dv, e = r * du, f = r * dv;
                double det = a * c - b * b;
                if (Math.Abs(det) < 1e-300) break;
                double su = (e * c - f * b) / det, sv = (a * f - b * e) / det;
                double nu = Math.Max(U.Min, Math.Min(U.Max, bu + su)), nv = Math.Max(V.Min, Math.Min(V.Max, bv + sv));
                if (PointAt(nu, nv).DistanceTo(testPoint) > PointAt(bu, bv).DistanceTo(testPoint)) break;
                bool done = Math.Abs(nu - bu) <= 1e-12 * (1 + Math.Abs(bu)) && Math.Abs(nv - bv) <= 1e-12 * (1 + Math.Abs(bv));
                bu = nu; bv = nv;
                if (done) break;
            }
            u = bu; v = bv;
            return true;
        }

        /// <summary>Direction 0: u varies at v = c; direction 1: v varies at u = c. Sampled as a polyline.</summary>
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            var D = Domain(direction == 0 ? 0 : 1);
            int n = Math.Max(1, GridCount(direction == 0 ? 0 : 1)) * 4;
            var pts = new List<Point3d>();
            for (int i = 0; i <= n; i++)
            {
                double t = D.ParameterAt((double)i / n);
                pts.Add(direction == 0 ? PointAt(t, constantParameter) : PointAt(constantParameter, t));
            }
            // RhinoCommon returns an exact curve on the surface; this is a polyline through 4 ×
            // GridCount + 1 samples, which is 65 with the default of 16.
            return new PolylineCurve(pts);
        }

        /// <summary>Cells per direction when the surface is meshed as a polyhedron.</summary>
        internal virtual int GridCount(int direction) => 16;

        /// <summary>The surface meshed on a grid: planar quads stay quads, others become two triangles.</summary>
        public virtual Brep ToBrep()
        {
            int nu = Math.Max(1, GridCount(0)), nv = Math.Max(1, GridCount(1));
            var U = Domain(0); var V = Domain(1);
            var g = new Point3d[nu + 1, nv + 1];
            for (int i = 0; i <= nu; i++) for (int j = 0; j <= nv; j++) g[i, j] = PointAt(U.ParameterAt((double)i / nu), V.ParameterAt((double)j / nv));
            double tol = Math.Max(1e-12, Poly.Size(g.Cast<Point3d>()) * 1e-9);
            var b = new Brep();
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    var q = Poly.OpenLoop(new[] { g[i, j], g[i + 1, j], g[i + 1, j + 1], g[i, j + 1] }, tol);
                    if (q.Count < 3) continue;
                    if (q.Count == 3 || Poly.IsPlanar(q, tol)) { b.AddGridFace(q); continue; }
                    b.AddGridFace(new List<Point3d> { q[0], q[1], q[2] });
                    b.AddGridFace(new List<Point3d> { q[0], q[2], q[3] });
                }
            // RhinoCommon gives a one-face brep on the surface itself; here each grid cell is its
            // own flat face, so a default surface gives up to 512 faces.
            return b.FaceList.Count > 0 ? b : null;
        }

        public virtual NurbsSurface ToNurbsSurface()
        {
            int nu = Math.Max(1, GridCount(0)), nv = Math.Max(1, GridCount(1));
            // This is a degree-1 net through the sampled grid points, not the exact NURBS form
            // that RhinoCommon returns.
            return Rebuild(1, 1, nu + 1, nv + 1);
        }

        /// <summary>Fits a NURBS surface of the given degrees and point counts: control points sampled at the Greville abscissae (exact for planar and bilinear surfaces).</summary>
        public NurbsSurface Rebuild(int uDegree, int vDegree, int uPointCount, int vPointCount)
        {
            uDegree = Math.Max(1, uDegree); vDegree = Math.Max(1, vDegree);
            if (uPointCount <= uDegree || vPointCount <= vDegree) return null;
            var U = Domain(0); var V = Domain(1);
            var ns = NurbsSurface.Create(3, false, uDegree + 1, vDegree + 1, uPointCount, vPointCount);
            ns.SetUniformKnots(U, V);
            for (int i = 0; i < uPointCount; i++)
                for (int j = 0; j < vPointCount; j++)
                    ns.Points.SetPoint(i, j, PointAt(ns.Greville(0, i), ns.Greville(1, j)));
            return ns;
        }

        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var U = Domain(0); var V = Domain(1);
            var pts = new List<Point3d>();
            int n = 8;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) pts.Add(PointAt(U.ParameterAt((double)i / n), V.ParameterAt((double)j / n)));
            var nrm = NormalAt(U.Mid, V.Mid);
            if (!nrm.IsValid) return false;
            var pl = new Plane(PointAt(U.Min, V.Min), nrm);
            foreach (var p in pts) if (Math.Abs(pl.DistanceTo(p)) > Math.Max(tolerance, 1e-12)) return false;
            plane = pl;
            return true;
        }
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        /// <summary>The profile moved along the vector (a ruled surface; not capped).</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || !direction.IsValid || direction.IsZero) return null;
            return Extrusion.FromProfile(profile, direction, false);
        }
    }
}
