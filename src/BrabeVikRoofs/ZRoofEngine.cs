using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Footprint shape as the roof engine reads it: a rectangle, or two rectangular wings
    /// crossing as an L, a T or a cross. Other = no roof style applies.</summary>
    public enum FootprintKind { Rectangle, LShape, TShape, CrossShape, Other }

    /// <summary>
    /// Builds a parametric roof over a closed planar footprint: Gable, Hip, Gambrel or Mansard over a
    /// rectangle, Hip over an L, T or cross. Works in the start edge's frame (X along the start edge,
    /// Y into the footprint, Z up from the footprint plane): the eaves run along the start edge and
    /// its opposite, the ridge along X. Slopes rise from the wall line at the footprint plane and run
    /// on past it by the overhang, so the eaves sit level below the footprint plane.
    /// </summary>
    public static class ZRoofEngine
    {
        /// <summary>A rectangle in the frame: X0..X1 along the start edge, Y0..Y1 into the footprint.</summary>
        private readonly record struct Wing(double X0, double X1, double Y0, double Y1)
        {
            public double W => X1 - X0;
            public double D => Y1 - Y0;
        }

        /// <summary>The footprint's vertices without the closing duplicate; edge i runs from vertex i to i + 1.</summary>
        public static List<Point3d> EdgeVertices(Polyline region, double tol)
        {
            return ZStairByRegionLayout.EdgeVertices(region, tol);
        }

        /// <summary>Rectangle, L, T or cross (two crossing rectangles, edges square to the start edge), else Other.</summary>
        public static FootprintKind ClassifyFootprint(Polyline region, int startEdge, double tol)
        {
            return TryLayout(region, startEdge, tol, out _, out var kind, out _, out _) ? kind : FootprintKind.Other;
        }

        /// <summary>The roof for <paramref name="p"/> over <paramref name="footprint"/>; no roof planes and a
        /// warning when it cannot be built. With <paramref name="applyThickness"/> each roof plane becomes a
        /// slab p.Thickness thick (measured square to the plane) below the roof surface.</summary>
        public static RoofResult Build(ZRoofParams p, Polyline footprint, double tol, bool applyThickness)
        {
            if (!TryLayout(footprint, p.StartEdge, tol, out var frame, out var kind, out var a, out var b))
            {
                var bad = new RoofResult();
                bad.Warnings.Add((ZWarning)"Footprint must be a rectangle, or an L, T or cross of two rectangles with square corners.");
                return bad;
            }

            var faces = new List<Point3d[]>();
            var caps = new List<Point3d[]>();
            var r = kind == FootprintKind.Rectangle
                ? BuildRidgeRoof(p, a, faces, caps, tol)
                : BuildRidgeRoofMulti(p, kind, a, b, faces, tol);
            r.Frame = frame;
            r.IsRectangle = kind == FootprintKind.Rectangle;
            r.IsMultiWing = !r.IsRectangle;
            if (faces.Count == 0) return r;

            var toWorld = Transform.PlaneToPlane(Plane.WorldXY, frame);
            double minX = Math.Min(a.X0, b.X0), maxX = Math.Max(a.X1, b.X1), minY = Math.Min(a.Y0, b.Y0), maxY = Math.Max(a.Y1, b.Y1);
            r.FitCorners = new[] { new Point3d(minX, minY, 0), new Point3d(maxX, minY, 0), new Point3d(maxX, maxY, 0), new Point3d(minX, maxY, 0) }
                .Select(c => toWorld * c).ToArray();

            AddFoldLines(faces, r, tol);
            foreach (var c in r.RidgeLines.Concat(r.HipValleyLines)) c.Transform(toWorld);

            bool thick = applyThickness && p.Thickness > tol;
            foreach (var f in faces)
            {
                var brep = thick ? Slab(f, p.Thickness, tol) : ZRoofDormerEngine.PolygonToBrep(f, tol);
                if (brep == null) continue;
                brep.Transform(toWorld);
                if (kind == FootprintKind.TShape) brep.Flip();   // a T comes turned over: its bake flips it back up (ZRoofDialog.OnClosed)
                r.RoofPlanes.Add(brep);
            }
            foreach (var c in caps)
            {
                var brep = ZRoofDormerEngine.PolygonToBrep(c, tol);
                if (brep == null) continue;
                brep.Transform(toWorld);
                r.EndCaps.Add(brep);
            }
            return r;
        }

        /// <summary>A single rectangle: Gable and Gambrel (a cross-section run along X, closed by end caps at the
        /// end walls), Hip (or a pyramid) and Mansard (steep lower slopes to the inset break rectangle, capped by
        /// a hip or a flat top).</summary>
        private static RoofResult BuildRidgeRoof(ZRoofParams p, Wing w, List<Point3d[]> faces, List<Point3d[]> caps, double tol)
        {
            var r = new RoofResult();
            double L = w.W, D = w.D, half = D / 2, o = Math.Max(0, p.Overhang);
            Point3d P(double x, double y, double z) => new Point3d(w.X0 + x, w.Y0 + y, z);

            switch (p.Style)
            {
                case RoofStyle.Hip:
                {
                    double t = p.RidgeHeightOverride ? p.FixedRidgeHeight / (Math.Min(L, D) / 2) : Tan(p.Pitch);
                    faces.AddRange(HipFaces(w, 0, t, o, p.ForcePyramid, out double h));
                    r.RidgeHeightUsed = h;
                    break;
                }
                case RoofStyle.Mansard:
                {
                    double i = p.MansardBreakInset, t1 = Tan(p.MansardLowerPitch), hb = i * t1;
                    if (i <= tol || i >= Math.Min(L, D) / 2 - tol)
                    {
                        r.Warnings.Add((ZWarning)"Break Inset must be more than 0 and less than half the footprint's shorter side.");
                        return r;
                    }
                    double ze = -o * t1;
                    Point3d[] eave = { P(-o, -o, ze), P(L + o, -o, ze), P(L + o, D + o, ze), P(-o, D + o, ze) };
                    Point3d[] brk = { P(i, i, hb), P(L - i, i, hb), P(L - i, D - i, hb), P(i, D - i, hb) };
                    for (int k = 0; k < 4; k++)
                        faces.Add(Face(eave[k], eave[(k + 1) % 4], brk[(k + 1) % 4], brk[k]));
                    r.RidgeHeightUsed = hb;
                    if (p.MansardUpperCap == MansardCap.Flat || p.MansardUpperPitch <= 0)
                        faces.Add(brk);
                    else
                    {
                        faces.AddRange(HipFaces(new Wing(w.X0 + i, w.X1 - i, w.Y0 + i, w.Y1 - i), hb, Tan(p.MansardUpperPitch), 0, false, out double h));
                        r.RidgeHeightUsed = h;
                    }
                    break;
                }
                default:
                {
                    // Gable / Gambrel: the cross-section from the eave up to the ridge, mirrored about the ridge.
                    double e = Math.Max(0, p.GableEndOverhang);
                    var prof = new List<(double y, double z)>();
                    double h;
                    if (p.Style == RoofStyle.Gambrel)
                    {
                        double f = Math.Clamp(p.GambrelBreakFraction, 0, 1), t1 = Tan(p.GambrelLowerPitch);
                        double yb = f * half, hb = yb * t1;
                        h = p.RidgeHeightOverride ? p.FixedRidgeHeight : hb + (half - yb) * Tan(p.GambrelUpperPitch);
                        if (h <= hb + tol)
                        {
                            r.Warnings.Add((ZWarning)$"Height must be above the gambrel break ({hb:0.#}): raise Height or lower Break Frac / Lower Pitch.");
                            return r;
                        }
                        prof.Add((-o, -o * t1));
                        if (yb > tol) prof.Add((yb, hb));
                    }
                    else
                    {
                        double t = p.RidgeHeightOverride ? p.FixedRidgeHeight / half : Tan(p.Pitch);
                        h = half * t;
                        prof.Add((-o, -o * t));
                    }
                    prof.Add((half, h));
                    r.RidgeHeightUsed = h;

                    for (int k = 0; k + 1 < prof.Count; k++)
                    {
                        var (ya, za) = prof[k]; var (yb, zb) = prof[k + 1];
                        faces.Add(Face(P(-e, ya, za), P(L + e, ya, za), P(L + e, yb, zb), P(-e, yb, zb)));
                        faces.Add(Face(P(L + e, D - ya, za), P(-e, D - ya, za), P(-e, D - yb, zb), P(L + e, D - yb, zb)));
                    }
                    if (p.EndCap)
                    {
                        // The section at each end wall, from the footprint plane up.
                        var sec = new List<(double y, double z)> { (0, 0) };
                        sec.AddRange(prof.Skip(1));
                        sec.AddRange(prof.Skip(1).Reverse().Skip(1).Select(q => (D - q.y, q.z)));
                        sec.Add((D, 0));
                        caps.Add(sec.Select(q => P(0, q.y, q.z)).Reverse().ToArray());
                        caps.Add(sec.Select(q => P(L, q.y, q.z)).ToArray());
                    }
                    break;
                }
            }
            r.MainRidgeHeightUsed = r.RidgeHeightUsed;
            return r;
        }

        /// <summary>L, T and cross: a hip roof on each of the two wings, as closed solids down to a common base,
        /// joined by a boolean union; the roof planes are the union's upward faces. The main wing is the T's bar
        /// (else the wing along the start edge). A T's stem that is no higher than the main ridge stops open at the
        /// main ridge line; with Match Main (T, cross) or a fixed height the other wing's ridge is level with it.</summary>
        private static RoofResult BuildRidgeRoofMulti(ZRoofParams p, FootprintKind kind, Wing a, Wing b, List<Point3d[]> faces, double tol)
        {
            var r = new RoofResult();
            if (p.Style != RoofStyle.Hip)
            {
                r.Warnings.Add((ZWarning)"L-, T- and cross-shaped footprints take a Hip roof only.");
                return r;
            }
            double o = Math.Max(0, p.Overhang);
            bool bIsMain = kind == FootprintKind.TShape && (b.Y0 < a.Y0 - tol && b.Y1 > a.Y1 + tol);
            var main = bIsMain ? b : a;
            var stem = bIsMain ? a : b;
            double mainHalf = Math.Min(main.W, main.D) / 2;
            double stemHalf = (kind == FootprintKind.TShape ? (bIsMain ? stem.D : stem.W) : Math.Min(stem.W, stem.D)) / 2;
            double tMain = p.RidgeHeightOverride ? p.FixedRidgeHeight / mainHalf : Tan(p.Pitch);
            double hMain = mainHalf * tMain;
            bool level = p.RidgeHeightOverride || (p.StemHeightMode == StemHeightSource.MatchMain && kind != FootprintKind.LShape);
            double tStem = level ? hMain / stemHalf : Tan(p.Pitch);

            double zb = -o * Math.Max(tMain, tStem) - Math.Max(hMain, stemHalf * tStem) - 1;
            var solids = new List<Brep> { WingSolid(main, HipAlongX(main), tMain, o, true, true, zb, tol) };
            if (kind == FootprintKind.TShape && stemHalf * tStem <= hMain + tol)
            {
                // The stem runs from its outer end to the main ridge line and stops there, open.
                bool alongX = bIsMain;
                double mid = alongX ? (main.X0 + main.X1) / 2 : (main.Y0 + main.Y1) / 2;
                bool outerLow = alongX ? stem.X0 < main.X0 - tol : stem.Y0 < main.Y0 - tol;
                var cut = alongX
                    ? (outerLow ? stem with { X1 = mid } : stem with { X0 = mid })
                    : (outerLow ? stem with { Y1 = mid } : stem with { Y0 = mid });
                solids.Add(WingSolid(cut, alongX, tStem, o, outerLow, !outerLow, zb, tol));
            }
            else
                solids.Add(WingSolid(stem, HipAlongX(stem), tStem, o, true, true, zb, tol));

            var union = solids.Any(s => s == null) ? null : Brep.CreateBooleanUnion(solids, tol);
            if (union == null || union.Length != 1)
            {
                r.Warnings.Add((ZWarning)"Could not join the roof wings into one roof.");
                return r;
            }
            foreach (var face in union[0].Faces)
            {
                var n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                if (n.Z <= 1e-6) continue;
                if (!face.OuterLoop.To3dCurve().TryGetPolyline(out var loop)) continue;
                var pts = loop.Take(loop.Count - 1).ToArray();
                if (Newell(pts) * n < 0) Array.Reverse(pts);
                faces.Add(pts);
            }
            r.MainRidgeHeightUsed = hMain;
            r.RidgeHeightUsed = Math.Max(hMain, stemHalf * tStem);
            return r;
        }

        private static bool HipAlongX(Wing w) { return w.W >= w.D; }

        /// <summary>The hip roof over <paramref name="w"/>: slopes t rising from height z0 at its sides and carried
        /// out by o to level eaves; the ridge along the longer side, or one apex when <paramref name="pyramid"/>
        /// (the long sides keep the slope).</summary>
        private static List<Point3d[]> HipFaces(Wing w, double z0, double t, double o, bool pyramid, out double ridgeZ)
        {
            return HipAlongX(w)
                ? RidgeFaces((u, v, z) => new Point3d(u, v, z), w.X0, w.X1, w.Y0, w.Y1, z0, t, o, true, true, pyramid, null, out ridgeZ)
                : RidgeFaces((u, v, z) => new Point3d(-v, u, z), w.Y0, w.Y1, -w.X1, -w.X0, z0, t, o, true, true, pyramid, null, out ridgeZ);
        }

        /// <summary>One wing as a closed solid: its roof (hip ends, or cut open where hip0/hip1 is false) with
        /// walls from the eaves down to zb and a base there.</summary>
        private static Brep WingSolid(Wing w, bool alongX, double t, double o, bool hip0, bool hip1, double zb, double tol)
        {
            var f = alongX
                ? RidgeFaces((u, v, z) => new Point3d(u, v, z), w.X0, w.X1, w.Y0, w.Y1, 0, t, o, hip0, hip1, false, zb, out _)
                : RidgeFaces((u, v, z) => new Point3d(-v, u, z), w.Y0, w.Y1, -w.X1, -w.X0, 0, t, o, hip0, hip1, false, zb, out _);
            var joined = Brep.JoinBreps(f.Select(x => ZRoofDormerEngine.PolygonToBrep(x, tol)).Where(x => x != null), tol);
            return joined is { Length: 1 } && joined[0].IsSolid ? joined[0] : null;
        }

        /// <summary>Roof faces over u0..u1 (along the ridge) x v0..v1, mapped to the frame by <paramref name="P"/>
        /// (a rotation): slopes t from height z0 at the v sides, level eaves o further out; each u end a hip
        /// (carried out by o) or cut flush (no face). With <paramref name="zb"/> the faces close into a solid:
        /// walls below the eaves, the open ends' gables and the base at zb.</summary>
        private static List<Point3d[]> RidgeFaces(Func<double, double, double, Point3d> P, double u0, double u1, double v0, double v1,
            double z0, double t, double o, bool hip0, bool hip1, bool pyramid, double? zb, out double ridgeZ)
        {
            double half = (v1 - v0) / 2, vc = v0 + half, ze = z0 - o * t;
            ridgeZ = z0 + half * t;
            double e0 = hip0 ? u0 - o : u0, e1 = hip1 ? u1 + o : u1;
            double r0 = hip0 ? u0 + half : u0, r1 = hip1 ? u1 - half : u1;
            if (pyramid || r0 > r1) r0 = r1 = hip0 && hip1 ? (u0 + u1) / 2 : (hip0 ? r1 : r0);
            Point3d A = P(e0, v0 - o, ze), B = P(e1, v0 - o, ze), C = P(e1, v1 + o, ze), D = P(e0, v1 + o, ze);
            Point3d R0 = P(r0, vc, ridgeZ), R1 = P(r1, vc, ridgeZ);
            var f = new List<Point3d[]> { Face(A, B, R1, R0), Face(C, D, R0, R1) };
            if (hip0) f.Add(Face(D, A, R0));
            if (hip1) f.Add(Face(B, C, R1));
            if (zb is double z)
            {
                Point3d Dn(Point3d q) => new Point3d(q.X, q.Y, z);
                var eave = new[] { A, B, C, D };
                for (int k = 0; k < 4; k++) f.Add(Face(eave[(k + 1) % 4], eave[k], Dn(eave[k]), Dn(eave[(k + 1) % 4])));
                f.Add(Face(Dn(A), Dn(D), Dn(C), Dn(B)));
                if (!hip0) f.Add(Face(A, R0, D));
                if (!hip1) f.Add(Face(C, R1, B));
            }
            return f;
        }

        /// <summary>Ridges (level, convex, the faces falling to opposite sides) into RidgeLines; hips (sloped,
        /// convex) and valleys (concave) into HipValleyLines, from the edges two faces share.</summary>
        private static void AddFoldLines(List<Point3d[]> faces, RoofResult r, double tol)
        {
            var normals = faces.Select(f => { var n = Newell(f); n.Unitize(); return n; }).ToList();
            for (int i = 0; i < faces.Count; i++)
                for (int j = i + 1; j < faces.Count; j++)
                    foreach (var (s0, s1, dirJ) in SharedSegments(faces[i], faces[j], tol))
                    {
                        var ni = normals[i]; var nj = normals[j];
                        bool convex = Vector3d.CrossProduct(nj, dirJ) * ni < 0;
                        bool levelEdge = Math.Abs(s1.Z - s0.Z) <= tol;
                        var line = new LineCurve(s0, s1);
                        if (convex && levelEdge && ni.X * nj.X + ni.Y * nj.Y < 0) r.RidgeLines.Add(line);
                        else if (!convex || !levelEdge) r.HipValleyLines.Add(line);
                    }
        }

        /// <summary>Stretches of boundary that two polygons share, with the direction the second one walks them.</summary>
        private static IEnumerable<(Point3d, Point3d, Vector3d)> SharedSegments(Point3d[] f, Point3d[] g, double tol)
        {
            for (int i = 0; i < f.Length; i++)
            {
                var a = f[i]; var b = f[(i + 1) % f.Length];
                var u = b - a; double len = u.Length;
                if (len <= tol) continue;
                u /= len;
                var line = new Line(a, b);
                for (int j = 0; j < g.Length; j++)
                {
                    var c = g[j]; var d = g[(j + 1) % g.Length];
                    if (line.DistanceTo(c, false) > tol || line.DistanceTo(d, false) > tol) continue;
                    double tc = (c - a) * u, td = (d - a) * u;
                    double lo = Math.Max(0, Math.Min(tc, td)), hi = Math.Min(len, Math.Max(tc, td));
                    if (hi - lo > tol) yield return (a + u * lo, a + u * hi, d - c);
                }
            }
        }

        /// <summary>The face as a slab: its polygon carried straight down far enough that the slab is
        /// <paramref name="thickness"/> thick square to the face, capped; neighbours with the same pitch meet flush.</summary>
        private static Brep Slab(Point3d[] face, double thickness, double tol)
        {
            var n = Newell(face); n.Unitize();
            if (Math.Abs(n.Z) < 1e-6) return null;
            var loop = new Polyline(face); loop.Add(face[0]);
            var srf = Surface.CreateExtrusion(loop.ToPolylineCurve(), new Vector3d(0, 0, -thickness / Math.Abs(n.Z)));
            return srf?.ToBrep()?.CapPlanarHoles(tol);
        }

        /// <summary>The frame of the start edge (X along it, Y into the footprint, Z up) and the footprint read in it
        /// as one rectangle <paramref name="a"/>, or two crossing wings: <paramref name="a"/> across the full X extent
        /// and <paramref name="b"/> across the full Y extent.</summary>
        private static bool TryLayout(Polyline region, int startEdge, double tol, out Plane frame, out FootprintKind kind, out Wing a, out Wing b)
        {
            frame = Plane.WorldXY; kind = FootprintKind.Other; a = b = default;
            var pts = EdgeVertices(region, tol);
            int n = pts.Count;
            if (n < 3) return false;
            var nrm = Newell(pts.ToArray());
            if (!nrm.Unitize()) return false;
            if (nrm.Z < 0) nrm = -nrm;
            int e = ((startEdge % n) + n) % n;
            var p0 = pts[e]; var p1 = pts[(e + 1) % n];
            var x = p1 - p0; x -= (x * nrm) * nrm;
            if (x.Length <= tol || !x.Unitize()) return false;
            var y = Vector3d.CrossProduct(nrm, x);
            var centre = new Point3d(pts.Average(q => q.X), pts.Average(q => q.Y), pts.Average(q => q.Z));
            var origin = p0;
            if ((centre - p0) * y < 0) { origin = p1; x = -x; y = -y; }
            frame = new Plane(origin, x, y);

            // The outline in the frame, without repeated or collinear points.
            var uv = new List<(double X, double Y)>();
            foreach (var q in pts)
            {
                var d = q - origin;
                var c = (X: d * x, Y: d * y);
                if (uv.Count == 0 || Math.Abs(uv[^1].X - c.X) + Math.Abs(uv[^1].Y - c.Y) > tol) uv.Add(c);
            }
            for (bool again = true; again && uv.Count >= 3;)
            {
                again = false;
                for (int i = 0; i < uv.Count; i++)
                {
                    var pa = uv[(i + uv.Count - 1) % uv.Count]; var pb = uv[i]; var pc = uv[(i + 1) % uv.Count];
                    double cross = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
                    double span = Math.Sqrt((pc.X - pa.X) * (pc.X - pa.X) + (pc.Y - pa.Y) * (pc.Y - pa.Y));
                    if (Math.Abs(cross) <= tol * Math.Max(span, tol)) { uv.RemoveAt(i); again = true; break; }
                }
            }
            if (uv.Count < 4) return false;
            for (int i = 0; i < uv.Count; i++)
            {
                var pa = uv[i]; var pb = uv[(i + 1) % uv.Count];
                if (Math.Min(Math.Abs(pb.X - pa.X), Math.Abs(pb.Y - pa.Y)) > tol) return false;
            }

            var xs = Levels(uv.Select(q => q.X), tol);
            var ys = Levels(uv.Select(q => q.Y), tol);
            if (uv.Count == 4)
            {
                a = b = new Wing(xs[0], xs[^1], ys[0], ys[^1]);
                kind = FootprintKind.Rectangle;
                return true;
            }
            int nx = xs.Count - 1, ny = ys.Count - 1;
            bool Filled(int i, int j) => Inside(uv, (xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2);
            var rows = Enumerable.Range(0, ny).Where(j => Enumerable.Range(0, nx).All(i => Filled(i, j))).ToList();
            var cols = Enumerable.Range(0, nx).Where(i => Enumerable.Range(0, ny).All(j => Filled(i, j))).ToList();
            if (rows.Count == 0 || cols.Count == 0) return false;
            if (rows[^1] - rows[0] + 1 != rows.Count || cols[^1] - cols[0] + 1 != cols.Count) return false;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    if (Filled(i, j) && !rows.Contains(j) && !cols.Contains(i)) return false;

            a = new Wing(xs[0], xs[^1], ys[rows[0]], ys[rows[^1] + 1]);
            b = new Wing(xs[cols[0]], xs[cols[^1] + 1], ys[0], ys[^1]);
            int sa = (a.X0 < b.X0 - tol ? 1 : 0) + (a.X1 > b.X1 + tol ? 1 : 0);
            int sb = (b.Y0 < a.Y0 - tol ? 1 : 0) + (b.Y1 > a.Y1 + tol ? 1 : 0);
            kind = sa == 1 && sb == 1 ? FootprintKind.LShape
                 : sa + sb == 3 ? FootprintKind.TShape
                 : sa == 2 && sb == 2 ? FootprintKind.CrossShape
                 : FootprintKind.Other;
            return kind != FootprintKind.Other;
        }

        /// <summary>The distinct values, sorted, those within tol of the previous one merged.</summary>
        private static List<double> Levels(IEnumerable<double> values, double tol)
        {
            var res = new List<double>();
            foreach (var v in values.OrderBy(v => v))
                if (res.Count == 0 || v - res[^1] > tol) res.Add(v);
            return res;
        }

        private static bool Inside(List<(double X, double Y)> poly, double px, double py)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var (xi, yi) = poly[i]; var (xj, yj) = poly[j];
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        private static Vector3d Newell(Point3d[] pts)
        {
            var n = Vector3d.Zero;
            for (int i = 0; i < pts.Length; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Length];
                n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            return n;
        }

        /// <summary>A face's corners with repeated points dropped (a ridge shrunk to an apex leaves a triangle).</summary>
        private static Point3d[] Face(params Point3d[] pts)
        {
            var l = new List<Point3d>();
            foreach (var q in pts)
                if (l.Count == 0 || l[^1].DistanceTo(q) > 1e-9) l.Add(q);
            if (l.Count > 1 && l[0].DistanceTo(l[^1]) <= 1e-9) l.RemoveAt(l.Count - 1);
            return l.ToArray();
        }

        private static double Tan(double degrees) { return Math.Tan(RhinoMath.ToRadians(degrees)); }
    }
}
