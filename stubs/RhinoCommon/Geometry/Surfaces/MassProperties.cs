// Stand-in for RhinoCommon: Rhino.Geometry.AreaMassProperties and VolumeMassProperties (exact on polygons, polyhedra and meshes; curves are sampled finely).
namespace Rhino.Geometry
{
    /// <summary>
    /// Only Area and Centroid are kept in this stub, whereas RhinoCommon's AreaMassProperties also
    /// carries error estimates and moments of area.
    /// </summary>
    public class AreaMassProperties
    {
        AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>Area and centroid of the region a closed planar curve bounds; null when the curve is open or not planar.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 1e-6);
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            var l = Poly.SampleClosed(closedPlanarCurve, true);
            if (l == null) return null;
            if (!Poly.IsPlanar(l, Math.Max(planarTolerance, Poly.Size(l) * 1e-9))) return null;
            var n = Poly.UnitNormal(l);
            if (!n.IsValid || n.IsZero) return null;
            Accumulate(new List<List<Point3d>> { l }, n, out double a, out var c);
            // curved spans: the polygon's error falls as 1/n², so one halving of the steps extrapolates it away (straight spans are exact either way)
            var l2 = Poly.SampleClosed(closedPlanarCurve, true, 2);
            Accumulate(new List<List<Point3d>> { l2 }, n, out double a2, out var c2);
            double area = (4 * a2 - a) / 3;
            var mom = (4 * a2 * (Vector3d)c2 - a * (Vector3d)c) / 3;
            return area <= 0 ? null : new AreaMassProperties(area, (Point3d)(mom / area));
        }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.FaceList.Count == 0) return null;
            double area = 0; Vector3d m = Vector3d.Zero;
            foreach (var f in brep.FaceList)
            {
                Accumulate(f.Rings, f.EffectiveNormal, out double a, out var c);
                area += a; m += a * (Vector3d)c;
            }
            return area <= 0 ? null : new AreaMassProperties(area, (Point3d)(m / area));
        }

        public static AreaMassProperties Compute(Surface surface)
        {
            if (surface is BrepFace bf) { Accumulate(bf.Rings, bf.EffectiveNormal, out double a, out var c); return a <= 0 ? null : new AreaMassProperties(a, c); }
            return Compute(surface?.ToBrep());
        }

        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || mesh.F.Count == 0) return null;
            double area = 0; Vector3d m = Vector3d.Zero;
            foreach (var f in mesh.F)
            {
                foreach (var (a, b, c) in f.IsQuad ? new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) } : new[] { (f.A, f.B, f.C) })
                {
                    double ta = 0.5 * Vector3d.CrossProduct(mesh.V[b] - mesh.V[a], mesh.V[c] - mesh.V[a]).Length;
                    area += ta; m += ta * ((Vector3d)mesh.V[a] + (Vector3d)mesh.V[b] + (Vector3d)mesh.V[c]) / 3.0;
                }
            }
            return area <= 0 ? null : new AreaMassProperties(area, (Point3d)(m / area));
        }

        /// <summary>Area and centroid of a planar polygon with holes (loops oriented about n: holes count negative).</summary>
        internal static void Accumulate(List<List<Point3d>> loops, Vector3d n, out double area, out Point3d centroid)
        {
            double a = 0; Vector3d m = Vector3d.Zero;
            var o = loops[0][0];
            foreach (var l in loops)
            {
                bool hole = !ReferenceEquals(l, loops[0]);
                double sign = 1;
                // outer loop counts with its own orientation, holes subtract their area whatever way they run
                double la = Poly.SignedArea(l, n);
                if (hole) sign = la > 0 ? -1 : 1; else sign = la < 0 ? -1 : 1;
                for (int i = 1; i + 1 < l.Count; i++)
                {
                    double ta = 0.5 * (Vector3d.CrossProduct(l[i] - l[0], l[i + 1] - l[0]) * n) * sign;
                    a += ta; m += ta * ((Vector3d)l[0] + (Vector3d)l[i] + (Vector3d)l[i + 1]) / 3.0;
                }
            }
            area = a;
            centroid = a != 0 ? (Point3d)(m / a) : o;
        }
    }

    /// <summary>
    /// Only Volume and Centroid are kept in this stub, whereas RhinoCommon's VolumeMassProperties
    /// also carries error estimates and moments.
    /// </summary>
    public class VolumeMassProperties
    {
        VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }
        public double Volume { get; }
        public Point3d Centroid { get; }

        /// <summary>Volume and centroid of a closed polyhedron (divergence theorem over its faces); null when open.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            Sum(Triangles(brep), out double v, out var c);
            return v == 0 ? null : new VolumeMassProperties(Math.Abs(v), c);
        }

        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || !mesh.IsClosed) return null;
            Sum(Triangles(mesh), out double v, out var c);
            return v == 0 ? null : new VolumeMassProperties(Math.Abs(v), c);
        }

        internal static double SignedVolume(Brep b) { Sum(Triangles(b), out double v, out _); return v; }

        static IEnumerable<(Point3d, Point3d, Point3d)> Triangles(Brep b)
        {
            foreach (var f in b.FaceList)
                foreach (var l in f.Rings)
                    for (int i = 1; i + 1 < l.Count; i++) yield return (l[0], l[i], l[i + 1]);
        }

        static IEnumerable<(Point3d, Point3d, Point3d)> Triangles(Mesh m)
        {
            foreach (var f in m.F)
            {
                yield return (m.V[f.A], m.V[f.B], m.V[f.C]);
                if (f.IsQuad) yield return (m.V[f.A], m.V[f.C], m.V[f.D]);
            }
        }

        static void Sum(IEnumerable<(Point3d a, Point3d b, Point3d c)> tris, out double volume, out Point3d centroid)
        {
            var list = tris.ToList();
            if (list.Count == 0) { volume = 0; centroid = Point3d.Unset; return; }
            var o = list[0].a;
            double v = 0; Vector3d m = Vector3d.Zero;
            foreach (var (a, b, c) in list)
            {
                var pa = a - o; var pb = b - o; var pc = c - o;
                double tv = pa * Vector3d.CrossProduct(pb, pc) / 6.0;
                v += tv; m += tv * (pa + pb + pc) / 4.0;
            }
            volume = v;
            centroid = v != 0 ? o + m / v : o;
        }
    }
}
