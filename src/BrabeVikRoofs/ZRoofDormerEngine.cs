/*
 * Builds one dormer solid on a sloped host roof. Build picks the host plane through
 * TryFindTopSlopePlane and derives a horizontal axis and an upslope axis from its normal. It then
 * works out the dormer's depth from the roof angle and lays out eight box corners plus
 * style-specific roof faces through PolygonToBrep. Those faces are joined into one brep and
 * intersected with a large box resting on the host plane, so only the part above the roof remains.
 * The result carries the solid, ridge and valley lines, the depth used and the footprint projected
 * onto the host plane; every failure returns early with a warning and a null Solid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Builds a single standalone dormer (gable, hip or shed) as a closed
    /// solid, trimmed flush against the host roof plane.
    /// </summary>
    public static class ZRoofDormerEngine
    {
        /// <summary>
        /// Builds a single standalone dormer on the largest upward-facing
        /// planar face of <paramref name="hostFace"/>.
        ///
        /// The dormer's front eave midpoint is <see cref="ZRoofDormerParams.Center"/>
        /// projected onto the host plane, moved by <paramref name="d"/>.UpOffset
        /// along the host plane's upslope direction.
        /// </summary>
        public static DormerResult Build(
            ZRoofDormerParams d, Brep hostFace, double tol)
        {
            var r = new DormerResult();

            // On failure the result keeps a null Solid and null CutOutline, so callers must check
            // Warnings before using them.
            if (!TryFindTopSlopePlane(hostFace, tol, out var hostPlane))
            {
                r.Warnings.Add((ZWarning)"Dormer host face is not planar.");
                return r;
            }

            var normal = hostPlane.Normal;
            // A near-vertical normal (tilt under about 2.6 degrees) would make the cross product
            // with the Z axis almost zero, leaving vDir undefined.
            if (Math.Abs(normal.Z) > 0.999)
            {
                r.Warnings.Add((ZWarning)"Cannot place a dormer on a flat roof face.");
                return r;
            }

            // vDir runs horizontally along the roof; uVec runs up the slope.
            var vDir = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
            vDir.Unitize();
            // vDir × normal lies in the host plane at right angles to the horizontal vDir, so it
            // follows the fall line; the sign flip makes it point uphill.
            var uVec = Vector3d.CrossProduct(vDir, normal);
            uVec.Unitize();
            if (uVec.Z < 0) uVec = -uVec;

            // backHoriz is the plan projection of uVec, so depth and every v distance are measured
            // horizontally, not along the slope.
            var backHoriz = new Vector3d(uVec.X, uVec.Y, 0);
            backHoriz.Unitize();

            var p0 = hostPlane.ClosestPoint(d.Center) + uVec * d.UpOffset;

            double du = d.Width / 2.0;
            double rawPitch = Rhino.RhinoMath.ToRadians(d.Pitch);
            // roofAngle is the host plane's tilt from horizontal; Min keeps Acos from seeing a
            // rounding value just above 1.
            double roofAngle = Math.Acos(Math.Min(1.0,
                Math.Abs(normal.Z)));
            double tanRA = Math.Tan(roofAngle);
            double depth;
            if (d.Style == DormerStyle.Gable || d.Style == DormerStyle.Hip)
            {
                // Depth at which the dormer's ridge meets the host roof.
                double hipConst = d.Height + du * tanRA;
                // The ridge top sits Height + du·tanRA above the eave and the host roof rises
                // tanRA per unit of run, so depth is where they meet. Example: Height 900, Width
                // 1200 (du 600), 45° roof gives 1500 / 1 = 1500.
                depth = tanRA > 1e-6 ? hipConst / tanRA : 0;
            }
            else
            {
                // Shed's roof must be shallower than the host roof, otherwise
                // it never meets the host surface.
                double denom = tanRA - Math.Tan(rawPitch);
                if (denom <= 1e-6)
                {
                    r.Warnings.Add((ZWarning)
                        "Shed dormer's own Pitch must be shallower than the host roof's Pitch.");
                    return r;
                }
                // The host roof gains tanRA per unit of run and the shed roof gains tan(Pitch), so
                // the 900 gap closes after Height / denom. Example: 45° host, 5° shed gives denom
                // ≈ 0.9125 and depth ≈ 986.
                depth = d.Height / denom;
            }
            r.DepthUsed = depth;

            double eaveZ = p0.Z;
            double topZ = eaveZ + d.Height;
            // The box reaches well below the roof so the trim below always
            // leaves a closed solid sitting on the host plane.
            double bottomZ = eaveZ - Math.Max(d.Height, depth) - Math.Max(du, 1.0) - 10.0 * tol;

            // Points parameterized by (u along the roof, v horizontal and
            // pointing upslope from the front eave).
            Point3d PlanPoint(double u, double v) => p0 + vDir * u + backHoriz * v;
            // Corner keeps the plan position but forces the height, so every wall edge is
            // vertical.
            Point3d Corner(double u, double v, double z) =>
                new Point3d(PlanPoint(u, v).X, PlanPoint(u, v).Y, z);

            var topFL = Corner(-du, 0, topZ);
            var topFR = Corner(du, 0, topZ);
            var topBL = Corner(-du, depth, topZ);
            var topBR = Corner(du, depth, topZ);
            var botFL = Corner(-du, 0, bottomZ);
            var botFR = Corner(du, 0, bottomZ);
            var botBL = Corner(-du, depth, bottomZ);
            var botBR = Corner(du, depth, bottomZ);

            var faces = new List<Brep>();

            // Polygons that PolygonToBrep cannot build are dropped silently; this shows up later
            // as a join failure or an open solid.
            void AddFace(params Point3d[] pts)
            {
                var b = PolygonToBrep(pts, tol);
                if (b != null) faces.Add(b);
            }

            // Front wall.
            AddFace(botFL, botFR, topFR, topFL);

            if (d.Style == DormerStyle.Shed)
            {
                // The shed roof rises from topZ at the front wall to shedZ at the back, where it
                // meets the host plane.
                double shedZ = topZ + depth * Math.Tan(rawPitch);
                var shedBL = new Point3d(topBL.X, topBL.Y, shedZ);
                var shedBR = new Point3d(topBR.X, topBR.Y, shedZ);
                AddFace(topFL, topFR, shedBR, shedBL);
                AddFace(botBR, botBL, shedBL, shedBR);
                AddFace(botFL, topFL, shedBL, botBL);
                AddFace(botFR, botBR, shedBR, topFR);
                r.ValleyLines.Add(new LineCurve(topFL, shedBL));
                r.ValleyLines.Add(new LineCurve(topFR, shedBR));
                r.ValleyLines.Add(new LineCurve(shedBL, shedBR));
            }
            else if (d.Style == DormerStyle.Hip)
            {
                // Raising the ridge by du·tanRA over a half width of du gives the dormer's side
                // slopes the host roof's angle; d.Pitch is not read on this path.
                double ridgeZ = topZ + du * tanRA;
                // The front hip point sits back by half the width, capped at half the depth.
                // Example: du 600, depth 1500 gives an inset of 600.
                double hipInset = Math.Min(du, depth * 0.5);
                var hipFront = new Point3d(p0.X, p0.Y, ridgeZ) + backHoriz * hipInset;
                var ridgeBack = new Point3d(p0.X, p0.Y, ridgeZ) + backHoriz * depth;
                AddFace(topFL, topFR, hipFront);
                AddFace(topBR, topBL, ridgeBack);
                AddFace(hipFront, topFL, topBL, ridgeBack);
                AddFace(hipFront, ridgeBack, topBR, topFR);
                AddFace(botBR, botBL, topBL, topBR);
                AddFace(botFL, topFL, topBL, botBL);
                AddFace(botFR, botBR, topBR, topFR);
                r.RidgeLines.Add(new LineCurve(hipFront, ridgeBack));
                r.ValleyLines.Add(new LineCurve(topFL, hipFront));
                r.ValleyLines.Add(new LineCurve(topFR, hipFront));
            }
            else
            {
                double ridgeZ = topZ + du * tanRA;
                // The ridge runs along the dormer's centreline, starting straight above the front
                // eave midpoint.
                var ridgeFront = new Point3d(p0.X, p0.Y, ridgeZ);
                var ridgeBack = ridgeFront + backHoriz * depth;
                AddFace(topFL, topFR, ridgeFront);
                AddFace(topBR, topBL, ridgeBack);
                AddFace(ridgeFront, topFL, topBL, ridgeBack);
                AddFace(ridgeFront, ridgeBack, topBR, topFR);
                AddFace(botBR, botBL, topBL, topBR);
                AddFace(botFL, topFL, topBL, botBL);
                AddFace(botFR, botBR, topBR, topFR);
                r.RidgeLines.Add(new LineCurve(ridgeFront, ridgeBack));
                r.ValleyLines.Add(new LineCurve(topFL, topBL));
                r.ValleyLines.Add(new LineCurve(topFR, topBR));
            }

            // Bottom.
            AddFace(botFL, botFR, botBR, botBL);

            // Only the first joined brep is kept; an invalid result aborts with a warning.
            var joined = Brep.JoinBreps(faces, tol);
            var solid = joined is { Length: > 0 } ? joined[0] : null;
            if (solid == null || !solid.IsValid)
            {
                r.Warnings.Add((ZWarning)"Could not join the dormer box into one solid.");
                return r;
            }

            // Keep only the part above the host plane.
            var trimPlane = normal.Z >= 0 ? hostPlane : new Plane(hostPlane.Origin, -normal);
            trimPlane.Origin = p0;
            // Cutter extents are scaled well past the dormer's size. Example: du 600, depth 1500,
            // UpOffset 0 gives half = 2101·10 + 1000 = 22010.
            double half = (du + depth + Math.Abs(d.UpOffset) + 1.0) * 10.0 + 1000.0;
            double height = (d.Height + depth) * 10.0 + 1000.0;
            var box = new Box(trimPlane, new Interval(-half, half), new Interval(-half, half), new Interval(0, height));
            var cutter = box.ToBrep();
            var trimmed = Brep.CreateBooleanIntersection(new[] { solid }, new[] { cutter }, tol);
            if (trimmed is { Length: > 0 })
            {
                // If the intersection yields several pieces, the one with the largest volume is
                // taken as the dormer.
                solid = trimmed.OrderByDescending(b => b.GetVolume()).First();
            }
            else
            {
                r.Warnings.Add((ZWarning)"Could not trim the dormer flush against the host roof - check Up Offset/Height.");
                return r;
            }

            // An open result only triggers a tip; the solid is still returned.
            if (!solid.IsSolid)
            {
                r.Warnings.Add(ZWarning.Tip("Dormer is not a fully closed solid - check for a gap at the roof line."));
            }

            r.Solid = solid;
            // The top wall corners are projected onto the host plane to give the roof opening the
            // dormer covers.
            var outline = new[] { topFL, topFR, topBR, topBL }
                .Select(pt => hostPlane.ClosestPoint(pt))
                .ToArray();
            r.CutOutline = ClosedPolylineCurve(outline);
            return r;
        }

        /// <summary>Largest planar face of <paramref name="hostFace"/> whose
        /// normal points upward.</summary>
        private static bool TryFindTopSlopePlane(Brep hostFace, double tol, out Plane hostPlane)
        {
            // Plane.Unset is invalid, so the method returns false when no face qualifies.
            hostPlane = Plane.Unset;
            double bestArea = -1.0;
            for (int i = 0; i < hostFace.Faces.Count; i++)
            {
                var face = hostFace.Faces[i];
                if (!face.TryGetPlane(out var plane, tol)) continue;
                double u = face.Domain(0).Mid;
                double v = face.Domain(1).Mid;
                var faceNormal = face.NormalAt(u, v);
                // The normal is sampled at the face's domain midpoint; vertical and
                // downward-facing faces are skipped.
                if (faceNormal.Z <= tol) continue;
                // If the area cannot be computed it counts as 0, which still beats the initial -1,
                // so such a face can be chosen.
                double area = AreaMassProperties.Compute(face.DuplicateFace(false))?.Area ?? 0.0;
                if (area > bestArea)
                {
                    bestArea = area;
                    hostPlane = plane;
                }
            }
            return hostPlane.IsValid;
        }

        internal static Brep PolygonToBrep(Point3d[] pts, double tol)
        {
            // Three or four points become corner-point surfaces; longer lists are closed into a
            // polyline and made planar.
            if (pts.Length < 3) return null;
            if (pts.Length == 3)
                return Brep.CreateFromCornerPoints(pts[0], pts[1], pts[2], tol);
            if (pts.Length == 4)
                return Brep.CreateFromCornerPoints(
                    pts[0], pts[1], pts[2], pts[3], tol);
            var pl = new Polyline(pts);
            pl.Add(pts[0]);
            var breps = Brep.CreatePlanarBreps(pl.ToPolylineCurve(), tol);
            return breps is { Length: > 0 } ? breps[0] : null;
        }

        private static Curve ClosedPolylineCurve(Point3d[] pts)
        {
            var pl = new Polyline(pts);
            // Repeating the first point closes the polyline so the curve is a closed loop.
            pl.Add(pl[0]);
            return pl.ToPolylineCurve();
        }
    }
}
