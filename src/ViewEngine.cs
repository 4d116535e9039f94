/*
 * Samples what can be seen from points on a planar floor, using Rhino meshes and ray casts. Floor
 * points come from BuildFloorGrid, and each sweep takes one point list with a matching list of
 * sample Z values. The isovist sweep casts a flat ring of rays and records the stopping points,
 * their polygon area, and the share of those points that fall outside the boundary. The quality
 * sweep casts a ring-and-elevation fan of rays into a mesh from BuildScoredSceneMesh, whose face
 * ranges map hit faces back to scores. The mesh and its ranges must come from the same call. Both
 * sweeps also flag points that sit on a flat occluder face at the sample height.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Unified grid → cone-sector → occlusion → score → aggregation over arbitrary geometry.</summary>
    public static class ZViewEngine
    {
        /// <summary>
        /// Spreads count unit vectors evenly around the XY plane, counterclockwise from +X, with
        /// count raised to at least 3. For example, count 4 gives angles 0, 90, 180 and 270
        /// degrees, which are roughly (1,0,0), (0,1,0), (-1,0,0) and (0,-1,0).
        /// </summary>
        public static Vector3d[] BuildRingDirections(int count)
        {
            count = Math.Max(3, count);
            var dirs = new Vector3d[count];
            for (int i = 0; i < count; i++)
            {
                double ang = i * (2.0 * Math.PI / count);
                dirs[i] = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0.0);
            }
            return dirs;
        }

        /// <summary>
        /// Each direction yields one stopping point: the first mesh hit within capDist, or else the
        /// point at capDist. The points come back in ring order, so they form the isovist polygon
        /// that PolygonArea measures. The fraction counts points whose projection onto
        /// boundaryPlane is not strictly inside the boundary, so points lying on the curve count as
        /// outdoor.
        /// </summary>
        public static (double OutdoorFrac, Point3d[] PerimeterPts) SampleIsovist(
            Point3d origin, Vector3d[] ringDirs, Mesh occluders,
            Curve boundary, Plane boundaryPlane, double capDist, double tol)
        {
            var pts = new Point3d[ringDirs.Length];
            int outdoor = 0;
            for (int i = 0; i < ringDirs.Length; i++)
            {
                Vector3d d = ringDirs[i];
                // The ray starts 10×tol out from the origin so that a surface touching the origin
                // is not hit at t near zero. Distances are therefore measured from this start, not
                // from the origin.
                Point3d start = origin + d * (tol * 10.0);
                var ray = new Ray3d(start, d);
                // An empty occluder mesh is not intersected and is treated as a miss.
                double t = occluders.Faces.Count > 0 ? Rhino.Geometry.Intersect.Intersection.MeshRay(occluders, ray) : -1.0;
                // A hit farther than capDist is handled like a miss and clamped to capDist, so
                // every ring point lies within capDist of its start.
                Point3d hit = (t >= 0.0 && t <= capDist) ? (start + d * t) : (start + d * capDist);
                pts[i] = hit;
                Point3d boundaryPoint = boundaryPlane.ClosestPoint(hit);
                if (boundary.Contains(boundaryPoint, boundaryPlane, tol) != PointContainment.Inside) outdoor++;
            }
            // The zero guard only matters for an empty direction array, because
            // BuildRingDirections always returns at least 3.
            return (ringDirs.Length > 0 ? (double)outdoor / ringDirs.Length : 0.0, pts);
        }

        /// <summary>
        /// Returns true when (px, py) falls inside the XY footprint of a face whose tested corners
        /// all lie within tol of sampleZ, meaning the sample sits on a flat occluder face at that
        /// height. A quad is tested as triangles ABC and ACD. For example, corners at Z 3.000,
        /// 3.004 and 2.998 with sampleZ 3 and tol 0.01 qualify. Every face is scanned until the
        /// first match.
        /// </summary>
        public static bool IsAtOccluderPlanElevation(double px, double py, double sampleZ, Mesh occluders, double tol)
        {
            if (occluders.Faces.Count == 0) return false;
            var verts = occluders.Vertices;
            foreach (MeshFace face in occluders.Faces)
            {
                var a = verts[face.A];
                var b = verts[face.B];
                var c = verts[face.C];
                if (Math.Abs(a.Z - sampleZ) <= tol && Math.Abs(b.Z - sampleZ) <= tol && Math.Abs(c.Z - sampleZ) <= tol &&
                    PointInTriangleXY(px, py, a.X, a.Y, b.X, b.Y, c.X, c.Y))
                    return true;
                // For a quad, ABC alone covers only half the face, so the second half ACD is
                // checked here.
                if (face.IsQuad)
                {
                    var d = verts[face.D];
                    if (Math.Abs(a.Z - sampleZ) <= tol && Math.Abs(c.Z - sampleZ) <= tol && Math.Abs(d.Z - sampleZ) <= tol &&
                        PointInTriangleXY(px, py, a.X, a.Y, c.X, c.Y, d.X, d.Y))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The point is inside or on the triangle when the three edge-side signs do not include
        /// both a negative and a positive. Zeros count as neither, so points on an edge or vertex
        /// return true, and either winding order works.
        /// </summary>
        private static bool PointInTriangleXY(double px, double py, double ax, double ay, double bx, double by, double cx, double cy)
        {
            double d1 = Sign(px, py, ax, ay, bx, by);
            double d2 = Sign(px, py, bx, by, cx, cy);
            double d3 = Sign(px, py, cx, cy, ax, ay);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }

        /// <summary>
        /// Computes the 2D cross product of (p−b) and (a−b). Its sign shows which side of line ab
        /// the point is on.
        /// </summary>
        private static double Sign(double px, double py, double ax, double ay, double bx, double by) =>
            (px - bx) * (ay - by) - (ax - bx) * (py - by);

        /// <summary>
        /// Applies the shoelace formula in XY only and ignores Z. The index wraps from the last
        /// point back to the first to close the polygon, and Abs makes the winding irrelevant. For
        /// example, the square (0,0), (2,0), (2,2), (0,2) gives terms 0 + 4 + 4 + 0 = 8, so the
        /// area is 4. Fewer than 3 points give 0.
        /// </summary>
        public static double PolygonArea(Point3d[] poly)
        {
            if (poly.Length < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < poly.Length; i++)
            {
                Point3d a = poly[i];
                Point3d b = poly[(i + 1) % poly.Length];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(sum) * 0.5;
        }

        /// <summary>
        /// Isovist sweep over an explicit point list (photo heights, whole grids, or projected ViewPoints).
        /// Caller owns grid construction and config filtering.
        /// </summary>
        public static SweepResult ComputeIsovistSweep(
            IReadOnlyList<Point3d> points,
            IReadOnlyList<double> sampleFaceZ,
            int rayCount,
            Mesh occluders,
            Curve boundary,
            Plane boundaryPlane,
            double capDist,
            double tol,
            global::System.Threading.CancellationToken ct,
            global::System.IProgress<int> progress = null)
        {
            // One direction set is built and shared by every point, so all isovists use the same
            // ray layout.
            var dirs = BuildRingDirections(rayCount);
            // The result arrays run parallel to points, and sampleFaceZ is read at the same index,
            // so it needs at least n entries.
            int n = points.Count;
            var outdoor = new double[n];
            var area = new double[n];
            var full = new Point3d[n][];
            var excluded = new bool[n];
            int lastPct = -1;

            for (int i = 0; i < n; i++)
            {
                // Cancellation is checked before each point. It throws instead of returning a
                // partial result.
                ct.ThrowIfCancellationRequested();
                (double outdoorFrac, Point3d[] pts) = SampleIsovist(points[i], dirs, occluders, boundary, boundaryPlane, capDist, tol);
                outdoor[i] = outdoorFrac;
                area[i] = PolygonArea(pts);
                full[i] = pts;
                excluded[i] = IsAtOccluderPlanElevation(points[i].X, points[i].Y, sampleFaceZ[i], occluders, tol);

                // Progress is reported only when the whole percent changes, so there are at most
                // 100 reports. For example, n = 3 reports 33, 66 and 100, and n = 200 reports once
                // every two points.
                int pct = n > 0 ? (int)(100.0 * (i + 1) / n) : 100;
                if (pct != lastPct)
                {
                    progress?.Report(pct);
                    lastPct = pct;
                }
            }

            return new SweepResult(outdoor, area, full, excluded);
        }

        /// <summary>
        /// Camera-frustum rays around <paramref name="forward"/>: hCount × vCount directions spread
        /// uniformly from -FoV/2 to +FoV/2 horizontally and vertically.
        /// </summary>
        public static Vector3d[] BuildConeDirections(Vector3d forward, double hFovDeg, double vFovDeg, int hCount, int vCount)
        {
            // forward is a by-value copy, so unitizing it leaves the caller's vector unchanged.
            forward.Unitize();
            Vector3d worldUp = Vector3d.ZAxis;
            // right is forward × Z. When forward is vertical the cross product is zero and Unitize
            // fails, so world X is used instead to keep a usable basis.
            Vector3d right = Vector3d.CrossProduct(forward, worldUp);
            if (!right.Unitize())
            {
                right = Vector3d.XAxis;
            }
            // camUp is perpendicular to both right and forward, and it completes the camera frame
            // used for yaw.
            Vector3d camUp = Vector3d.CrossProduct(right, forward);
            camUp.Unitize();

            hCount = Math.Max(1, hCount);
            vCount = Math.Max(1, vCount);

            double halfH = hFovDeg * 0.5 * (Math.PI / 180.0);
            double halfV = vFovDeg * 0.5 * (Math.PI / 180.0);
            var dirs = new global::System.Collections.Generic.List<Vector3d>(hCount * vCount);

            for (int vi = 0; vi < vCount; vi++)
            {
                // t maps row indices to -1..1, and a single row gives 0, which is straight ahead.
                // For example, vCount 3 gives t = -1, 0, 1, so the pitches are -halfV, 0 and
                // +halfV.
                double t = vCount == 1 ? 0.0 : (double)vi / (vCount - 1) * 2.0 - 1.0; // -1..1
                double vAngle = t * halfV;
                for (int hi = 0; hi < hCount; hi++)
                {
                    double u = hCount == 1 ? 0.0 : (double)hi / (hCount - 1) * 2.0 - 1.0;
                    double hAngle = u * halfH;
                    Vector3d d = forward;
                    // Yaw about camUp is applied first. Then the pitch axis is right yawed by the
                    // same angle, so the tilt stays perpendicular to the already yawed direction.
                    // For example, hFov 90 with hCount 3 gives yaws of -45, 0 and 45 degrees.
                    d = RotateAround(d, camUp, hAngle);
                    Vector3d tiltAxis = RotateAround(right, camUp, hAngle);
                    d = RotateAround(d, tiltAxis, vAngle);
                    dirs.Add(d);
                }
            }
            return dirs.ToArray();
        }

        private static Vector3d RotateAround(Vector3d v, Vector3d axis, double angleRad)
        {
            // Builds a rotation about an axis through the world origin, with the angle in radians.
            // Because a vector is rotated, the axis position has no effect.
            var xf = Transform.Rotation(angleRad, axis, Point3d.Origin);
            v.Transform(xf);
            return v;
        }

        /// <summary>
        /// Regular grid of points inside the boundary: nH × nW ≈ targetCount with nH/nW matching
        /// the boundary bbox aspect, then filtered to points the boundary actually contains.
        /// </summary>
        public static global::System.Collections.Generic.List<Rhino.Geometry.Point3d> BuildFloorGrid(
            Curve boundary,
            double heightAboveFloor,
            int targetCount,
            double tol,
            out Plane plane)
        {
            // WorldXY is returned, with an empty list, when the boundary is open, not planar
            // within tol, or too thin.
            plane = Plane.WorldXY;
            var pts = new global::System.Collections.Generic.List<Point3d>();
            if (!boundary.IsClosed || !boundary.TryGetPlane(out var floorPlane, tol))
            {
                return pts;
            }
            // Negating the Y axis reverses the plane normal while keeping X, so the normal points
            // up and heightAboveFloor lifts points upward. A plane whose normal has Z exactly 0 is
            // left as found.
            if (floorPlane.ZAxis.Z < 0)
            {
                floorPlane = new Plane(floorPlane.Origin, floorPlane.XAxis, -floorPlane.YAxis);
            }
            plane = floorPlane;

            // The box is taken in plane coordinates, so Min and Max are plane-local X and Y, ready
            // for PointAt.
            BoundingBox bb = boundary.GetBoundingBox(floorPlane);
            double w = bb.Max.X - bb.Min.X;
            double h = bb.Max.Y - bb.Min.Y;
            if (w <= tol || h <= tol)
            {
                return pts;
            }
            // nH is about √(target/ratio) and nW is about target/nH, which keeps cells near
            // square. For example, w = 20, h = 10 and target 200 give ratio 2, nH = 10 and nW =
            // 20, so cells are 1×1. A target of 0 or less is treated as 1. Rounding and the
            // containment filter can make the final count differ from the target.
            double ratio = w / h;
            int nH = Math.Max(1, (int)Math.Round(Math.Sqrt(Math.Max(1, targetCount) / ratio)));
            int nW = Math.Max(1, (int)Math.Round(Math.Max(1, targetCount) / (double)nH));

            for (int ih = 0; ih < nH; ih++)
            {
                // Points sit at cell centres, (i + 0.5)/n across the box.
                double fy = nH == 1 ? 0.5 : (ih + 0.5) / nH;
                double y = bb.Min.Y + fy * h;
                for (int iw = 0; iw < nW; iw++)
                {
                    double fx = nW == 1 ? 0.5 : (iw + 0.5) / nW;
                    double x = bb.Min.X + fx * w;
                    var local = new Point3d(x, y, 0.0);
                    Point3d wp = floorPlane.PointAt(local.X, local.Y);
                    // Points on the curve or outside it are dropped, so concave boundaries keep
                    // only their interior cells.
                    if (boundary.Contains(wp, floorPlane, tol) == PointContainment.Inside)
                    {
                        // The point is lifted along the upward plane normal, not along world Z.
                        pts.Add(wp + floorPlane.ZAxis * heightAboveFloor);
                    }
                }
            }
            return pts;
        }

        /// <summary>
        /// Ring cone directions for quality: hRays × vSamples, where the horizontal fan rotates 360°
        /// and the vertical samples are spaced uniformly from -FoV/2 to +FoV/2.
        /// </summary>
        public static Vector3d[] BuildRingConeDirections(int hRays, double vFovDeg, int vSamples)
        {
            // hRays is raised to at least 3 and vSamples to at least 1. Each direction is (cos
            // e·cos a, cos e·sin a, sin e), which is unit length, so a MeshRay parameter equals a
            // distance. The order is all azimuths at the lowest elevation first. For example, vFov
            // 60 with vSamples 3 gives elevations of -30, 0 and 30 degrees, and with hRays 4 that
            // makes 12 rays.
            hRays = Math.Max(3, hRays);
            vSamples = Math.Max(1, vSamples);
            double halfV = vFovDeg * 0.5 * (Math.PI / 180.0);
            var dirs = new global::System.Collections.Generic.List<Vector3d>(hRays * vSamples);
            for (int vi = 0; vi < vSamples; vi++)
            {
                double t = vSamples == 1 ? 0.0 : (double)vi / (vSamples - 1) * 2.0 - 1.0;
                double ang = t * halfV;
                double cos = Math.Cos(ang), sin = Math.Sin(ang);
                for (int hi = 0; hi < hRays; hi++)
                {
                    double ang2 = hi * (2.0 * Math.PI / hRays);
                    dirs.Add(new Vector3d(cos * Math.Cos(ang2), cos * Math.Sin(ang2), sin));
                }
            }
            return dirs.ToArray();
        }

        /// <summary>
        /// Quality sweep over an explicit point list (photo heights, whole grids, or projected ViewPoints).
        /// </summary>
        public static QualitySweepResult ComputeQualitySweep(
            IReadOnlyList<Point3d> points,
            IReadOnlyList<double> sampleFaceZ,
            int hRays,
            double vFovDeg,
            int vSamples,
            Mesh scene,
            List<ScoredRange> ranges,
            double skyScore,
            double maxDist,
            DistanceBands bands,
            double tol,
            global::System.Threading.CancellationToken ct,
            global::System.IProgress<int> progress = null)
        {
            var coneDirs = BuildRingConeDirections(hRays, vFovDeg, vSamples);
            int n = points.Count;
            var raw = new double?[n];
            var excluded = new bool[n];
            var skyArr = new double[n];
            var scoredArr = new double[n];
            int lastPct = -1;

            for (int i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                QualityPoint qp = SampleQualityDetail(
                    points[i], coneDirs, scene, ranges,
                    skyScore, maxDist, bands, tol);
                raw[i] = qp.Raw;
                skyArr[i] = qp.Sky;
                scoredArr[i] = qp.Scored;
                // The exclusion test uses the scored scene as the occluder, so points resting on
                // any scene face at their sample height are flagged.
                excluded[i] = IsAtOccluderPlanElevation(
                    points[i].X, points[i].Y, sampleFaceZ[i], scene, tol);

                int pct = n > 0 ? (int)(100.0 * (i + 1) / n) : 100;
                if (pct != lastPct)
                {
                    progress?.Report(pct);
                    lastPct = pct;
                }
            }

            return new QualitySweepResult(raw, excluded, skyArr, scoredArr);
        }

        /// <summary>
        /// Build a scene mesh from (ObjRef, score) pairs and the per-object face ranges.
        /// Mesh built objects stay as-is; Brep/Surface are meshed with FastRenderMesh.
        /// </summary>
        public static (Mesh Scene, List<ScoredRange> Ranges) BuildScoredSceneMesh(
            IEnumerable<(Rhino.DocObjects.ObjRef ObjRef, double Score)> scoredObjects)
        {
            // Each object's faces are appended in turn, and the half-open face interval it added
            // is recorded with its score. Geometry that is not a mesh, Brep or surface, or that
            // yields no faces, gets no range. Its faces, if any, then act as transparent when hit.
            // The ranges come out ascending and non-overlapping.
            var scene = new Mesh();
            var ranges = new List<ScoredRange>();

            foreach ((Rhino.DocObjects.ObjRef objRef, double score) in scoredObjects)
            {
                int startFace = scene.Faces.Count;
                GeometryBase geom = objRef.Geometry();
                switch (geom)
                {
                    case Mesh m:
                        scene.Append(m);
                        break;
                    case Brep brep:
                    {
                        Mesh[] meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                        if (meshes != null) foreach (Mesh mm in meshes) scene.Append(mm);
                        break;
                    }
                    case Surface surf:
                    {
                        Brep bb = surf.ToBrep();
                        if (bb != null)
                        {
                            Mesh[] meshes = Mesh.CreateFromBrep(bb, MeshingParameters.FastRenderMesh);
                            if (meshes != null) foreach (Mesh mm in meshes) scene.Append(mm);
                        }
                        break;
                    }
                }
                int added = scene.Faces.Count - startFace;
                if (added > 0) ranges.Add(new ScoredRange(startFace, added, score));
            }

            // Normals are computed once, after all appends.
            scene.Normals.ComputeNormals();
            return (scene, ranges);
        }

        /// <summary>
        /// A linear scan returns the score of the first range containing the face. null marks an
        /// unscored face, which the callers treat as transparent. For example, ranges (0,10,0.8)
        /// and (10,5,0.2) give face 12 the score 0.2.
        /// </summary>
        private static double? ScoreForFace(int faceId, List<ScoredRange> ranges)
        {
            foreach (var r in ranges)
                if (faceId >= r.FaceStart && faceId < r.FaceStart + r.FaceCount) return r.Score;
            return null;
        }

        /// <summary>
        /// Cosine-weighted mean over MeshRay hits. Skipped surfaces are transparent
        /// (not counted in score or denominator); outdoor weight = skyScore × band.
        /// </summary>
        public static double? SampleQualityScore(
            Point3d origin,
            Vector3d[] coneDirs,
            Mesh scoredScene,
            List<ScoredRange> ranges,
            double skyScore,
            double maxDist,
            DistanceBands bands,
            double tol)
        {
            // Keeps only the weighted mean and drops the per-kind weight fractions.
            return SampleQualityDetail(
                origin,
                coneDirs,
                scoredScene,
                ranges,
                skyScore,
                maxDist,
                bands,
                tol).Raw;
        }

        /// <summary>
        /// The weight is the cosine of the elevation, which is horizontal length over full length.
        /// Horizontal rays get 1 and a 60° ray gets 0.5. Straight up or down is floored at 1e-6 so
        /// it still counts slightly. A zero vector gets 0.
        /// </summary>
        public static double RayWeight(Vector3d dir)
        {
            double len = dir.Length;
            if (len < 1e-12) return 0.0;
            double horizLen = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
            return Math.Max(horizLen / len, 1e-6);
        }

        public static QualityPoint SampleQualityDetail(
            Point3d origin,
            Vector3d[] coneDirs,
            Mesh scoredScene,
            List<ScoredRange> ranges,
            double skyScore,
            double maxDist,
            DistanceBands bands,
            double tol)
        {
            // With no directions there is nothing to average, so Raw is null and all fractions are
            // 0.
            if (coneDirs.Length == 0) return new QualityPoint(null, 0.0, 0.0, 0.0, 0.0);

            // num and den build the score mean over sky and scored rays only. denTotal sums every
            // ray's weight and is the base for the four fractions.
            double num = 0.0, den = 0.0, denTotal = 0.0;
            double skyW = 0.0, scoredW = 0.0, skipW = 0.0, groundW = 0.0;
            foreach (Vector3d dir in coneDirs)
            {
                double w = RayWeight(dir);
                denTotal += w;
                Point3d start = origin + dir * (tol * 10.0);
                var ray = new Ray3d(start, dir);
                // An empty scene is still cast against through a fresh empty mesh so that hitFaces
                // is assigned. The result then falls into the miss branch.
                double t = scoredScene.Faces.Count > 0
                    ? Rhino.Geometry.Intersect.Intersection.MeshRay(scoredScene, ray, out var hitFaces)
                    : Rhino.Geometry.Intersect.Intersection.MeshRay(new Mesh(), ray, out hitFaces);

                // MeshRay returns unit-length param t, not world distance — convert for banding/maxDist.
                double dist = t < 0.0 ? double.PositiveInfinity : t * dir.Length;
                if (t < 0.0 || dist > maxDist)
                {
                    // Reaching down is grandstand — count as ground, not sky.
                    if (dir.Z < -1e-9) { groundW += w; continue; }
                    // Infinity passes every finite band edge, so sky uses the last multiplier.
                    num += w * skyScore * bands.MultiplierAt(double.PositiveInfinity);
                    den += w;
                    skyW += w;
                    continue;
                }

                // Only the first reported face decides the score.
                double? sc = hitFaces == null || hitFaces.Length == 0 ? null : ScoreForFace(hitFaces[0], ranges);
                if (sc is null)
                {
                    skipW += w;
                    continue; // transparent: not in score or denominator
                }

                // For example, two horizontal rays, one sky with score 1 and multiplier 1 and one
                // scored 0.5 with band 0.8, give num 1.4 and den 2, so Raw is 0.7. A third,
                // skipped ray leaves Raw at 0.7 but makes each fraction 1/3.
                num += w * sc.Value * bands.MultiplierAt(dist);
                den += w;
                scoredW += w;
            }
            double? raw = den > 0.0 ? num / den : null;
            // denTotal is zero only when every direction has zero length.
            if (denTotal <= 0.0)
            {
                return new QualityPoint(raw, 0.0, 0.0, 0.0, 0.0);
            }
            // Every ray adds its weight to denTotal and to exactly one of the four sums, so these
            // fractions total 1.
            return new QualityPoint(
                raw,
                skyW / denTotal,
                scoredW / denTotal,
                skipW / denTotal,
                groundW / denTotal);
        }

        /// <summary>
        /// Same MeshRay hits as <see cref="SampleQualityDetail"/>, but keeps per-ray direction
        /// and hit kind so callers can visualise the cone.
        /// </summary>
        public static QualityRayHit[] TraceQualityRays(
            Point3d origin,
            Vector3d[] coneDirs,
            Mesh scoredScene,
            List<ScoredRange> ranges,
            double skyScore,
            double maxDist,
            DistanceBands bands,
            double tol)
        {
            // Returns one entry per direction, in the same order, classified by the same rules as
            // SampleQualityDetail. The range lookup is done inline so the matched index is kept.
            var out_ = new QualityRayHit[coneDirs.Length];
            for (int i = 0; i < coneDirs.Length; i++)
            {
                Vector3d dir = coneDirs[i];
                Point3d start = origin + dir * (tol * 10.0);
                var ray = new Ray3d(start, dir);
                double t = scoredScene.Faces.Count > 0
                    ? Rhino.Geometry.Intersect.Intersection.MeshRay(scoredScene, ray, out var hitFaces)
                    : Rhino.Geometry.Intersect.Intersection.MeshRay(new Mesh(), ray, out hitFaces);
                // RangeIndex starts at -1 and Value at 0, and ground and skipped rays keep both.
                var hit = new QualityRayHit { Dir = dir, RangeIndex = -1, Weight = RayWeight(dir) };
                double dist = t < 0.0 ? double.PositiveInfinity : t * dir.Length;
                if (t < 0.0 || dist > maxDist)
                {
                    // Missed or too-far rays report maxDist as their distance, giving a finite
                    // length to draw.
                    hit.Distance = maxDist;
                    if (dir.Z < -1e-9)
                    {
                        hit.Kind = QualityRayKind.Ground;
                    }
                    else
                    {
                        hit.Kind = QualityRayKind.Sky;
                        hit.Value = skyScore * bands.MultiplierAt(double.PositiveInfinity);
                    }
                    out_[i] = hit;
                    continue;
                }
                hit.Distance = dist;
                int rangeIdx = -1;
                if (hitFaces != null && hitFaces.Length > 0)
                {
                    for (int k = 0; k < ranges.Count; k++)
                    {
                        // The same half-open interval test as ScoreForFace, where the first
                        // matching range wins.
                        if (hitFaces[0] >= ranges[k].FaceStart && hitFaces[0] < ranges[k].FaceStart + ranges[k].FaceCount)
                        {
                            rangeIdx = k;
                            break;
                        }
                    }
                }
                if (rangeIdx < 0)
                {
                    hit.Kind = QualityRayKind.Skipped;
                    out_[i] = hit;
                    continue;
                }
                hit.Kind = QualityRayKind.Scored;
                hit.RangeIndex = rangeIdx;
                hit.Value = ranges[rangeIdx].Score * bands.MultiplierAt(dist);
                out_[i] = hit;
            }
            return out_;
        }

        /// <summary>
        /// Each array runs parallel to the input points.
        /// </summary>
        public readonly struct SweepResult
        {
            public readonly double[] OutdoorFraction;
            public readonly double[] Area;
            public readonly Point3d[][] FullIsovists;
            public readonly bool[] Excluded;
            public SweepResult(double[] outdoorFraction, double[] area, Point3d[][] fullIsovists, bool[] excluded)
            {
                OutdoorFraction = outdoorFraction;
                Area = area;
                FullIsovists = fullIsovists;
                Excluded = excluded;
            }
        }

        public readonly struct QualitySweepResult
        {
            public readonly double?[] Raw;
            public readonly bool[] Excluded;
            public readonly double[] Sky;
            public readonly double[] Scored;
            public QualitySweepResult(double?[] raw, bool[] excluded, double[] sky, double[] scored)
            {
                Raw = raw;
                Excluded = excluded;
                Sky = sky;
                Scored = scored;
            }
        }

        /// <summary>
        /// Covers faces FaceStart up to, but not including, FaceStart + FaceCount of the scene mesh
        /// it was built with.
        /// </summary>
        public readonly struct ScoredRange
        {
            public readonly int FaceStart;
            public readonly int FaceCount;
            public readonly double Score;
            public ScoredRange(int faceStart, int faceCount, double score)
            {
                FaceStart = faceStart;
                FaceCount = faceCount;
                Score = score;
            }
        }

        /// <summary>
        /// Maps a distance to the multiplier of the first edge that is at least that distance, and
        /// past all edges to the last multiplier. Multipliers must be non-empty and at least as
        /// long as Edges. For example, edges [10, 50] with multipliers [1.0, 0.7, 0.4] give 5 →
        /// 1.0, 30 → 0.7, and 80 or infinity → 0.4. Edges need ascending order for the first match
        /// to be the containing band.
        /// </summary>
        public readonly struct DistanceBands
        {
            public readonly double[] Edges;
            public readonly double[] Multipliers;
            public DistanceBands(double[] edges, double[] multipliers)
            {
                Edges = edges;
                Multipliers = multipliers;
            }

            public double MultiplierAt(double dist)
            {
                for (int i = 0; i < Edges.Length; i++)
                    if (dist <= Edges[i]) return Multipliers[i];
                return Multipliers[Multipliers.Length - 1];
            }
        }

        public readonly struct QualityPoint
        {
            /// <summary>null = no ray reached sky or a scored surface.</summary>
            public readonly double? Raw;
            /// <summary>
            /// Sky, Scored, Skipped and Ground are shares of the total ray weight, not ray counts.
            /// </summary>
            public readonly double Sky;
            public readonly double Scored;
            public readonly double Skipped;
            public readonly double Ground;
            public QualityPoint(double? raw, double sky, double scored, double skipped, double ground)
            {
                Raw = raw;
                Sky = sky;
                Scored = scored;
                Skipped = skipped;
                Ground = ground;
            }
        }

        public enum QualityRayKind
        {
            Sky,
            Scored,
            Skipped,
            Ground,
        }

        /// <summary>
        /// Per-ray record for drawing the cone. Weight is the RayWeight of Dir.
        /// </summary>
        public struct QualityRayHit
        {
            public Vector3d Dir;
            /// <summary>
            /// Hit distance along the ray, or maxDist for sky and ground rays.
            /// </summary>
            public double Distance;
            public QualityRayKind Kind;
            /// <summary>Index into the scored-range list, or -1 for non-scored hits.</summary>
            public int RangeIndex;
            /// <summary>Score × distance-band multiplier (only meaningful for Sky / Scored rays).</summary>
            public double Value;
            public double Weight;
        }
    }

    /// <summary>
    /// Internal result row holding the quality and dash payloads of a view result table.
    /// </summary>
    internal class ViewResultRow
    {
        public string Name = "";
        public int Points;

        // Quality payload
        public double QualityAvg;
        public double QualityMin;
        public double QualityMax;
        /// <summary>
        /// Nullable, so a row can leave the sky and scored shares unset rather than report zero.
        /// </summary>
        public double? SkyPct;
        public double? ScoredPct;

        // Dash payload
        public double AreaPassPct;
    }
}
