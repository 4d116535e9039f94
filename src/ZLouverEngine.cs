using Rhino;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Builds the Louver extrusions for one glass panel (planar quad, or any closed planar boundary).</summary>
    public static class ZLouverEngine
    {
        /// <summary>
        /// All lengths are in model units; AngleDeg is in degrees.
        /// </summary>
        public class Params
        {
            public double FrameWidth;
            public double FrameDepth;
            public double FrameOffset;
            public double Spacing;
            public double AngleDeg;
            public double Thickness;
            public double BladeDepth;
        }

        /// <summary>
        /// Returns the frame ring (if there is a frame width and FrameDepth > 0) plus one parallelepiped per blade.
        /// Vertical orientation only: blades run along the horizontal axis (X) and stack vertically (Z).
        /// Blade depth along the normal = BladeDepth × cos(angle), vertical drop = BladeDepth × |sin(angle)|,
        /// thickness is measured vertically. If <paramref name="clip"/>, each blade is intersected with the
        /// inner boundary extruded through the panel so nothing pokes outside.
        /// </summary>
        public static System.Collections.Generic.List<Brep> Build(GeometryBase geo, Params p, double tol, bool clip, out string warn)
        {
            warn = null;
            var result = new System.Collections.Generic.List<Brep>();
            var src = AsBrep(geo);
            // Only the first face is used.
            if (src == null || src.Faces.Count == 0) { warn = "not a surface/brep"; return result; }
            var face = src.Faces[0];
            if (!face.TryGetPlane(out Plane basePlane, tol)) { warn = "surface is not planar (skipped)"; return result; }

            // Vertical blades only: the vertical axis is world-Z projected into the surface plane
            // (so inclined facades still work). Horizontal surfaces have no vertical direction → skip.
            var zRem = Vector3d.ZAxis - Vector3d.ZAxis * basePlane.Normal * basePlane.Normal;
            // zRem is zero for a horizontal plane, so there is no vertical direction to align
            // blades with.
            if (zRem.Length < 1e-6 || !zRem.Unitize()) { warn = "surface is horizontal - no vertical direction for blades (skipped)"; return result; }
            var xAx = Vector3d.CrossProduct(basePlane.Normal, zRem);
            if (!xAx.Unitize()) { warn = "could not derive horizontal axis (skipped)"; return result; }
            var pl = new Plane(basePlane.Origin, xAx, zRem);
            // make sure the plane normal faces the same way as the surface normal
            var outN = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            // Flipping X while keeping Y up reverses plane Z (X × Y) to match the face normal
            // sampled at the domain midpoint.
            if (outN.IsValid && outN * pl.ZAxis < 0) pl = new Plane(basePlane.Origin, -xAx, zRem);
            var bladeAxis = pl.XAxis;
            var nrm = pl.ZAxis;

            var outer = OuterLoopCurve(src, face);
            if (outer == null || !outer.IsClosed) { warn = "no closed outer boundary (skipped)"; return result; }

            // optional inset: shrink the panel's effective boundary before the frame is cut
            if (p.FrameOffset > tol)
            {
                // If the offset fails, the original boundary is kept and a warning is set, but the
                // build continues.
                var offOuter = OffsetInside(outer, basePlane, p.FrameOffset, tol);
                if (offOuter != null) outer = offOuter;
                else warn = "frame offset too large for this surface (skipped offset)";
            }

            Curve inner = p.FrameWidth > tol ? OffsetInside(outer, basePlane, p.FrameWidth, tol) : null;
            // With no frame width, or a failed inset, inner is the same object as outer; hasFrame
            // depends on that reference identity.
            if (inner == null) inner = outer;

            bool hasFrame = !ReferenceEquals(inner, outer);
            // For example, tol 0.01 with depth 6 gives max(0.1, 0.006) = 0.1.
            double overshoot = System.Math.Max(tol * 10, p.FrameDepth * 0.001);
            if (hasFrame && p.FrameDepth > tol)
            {
                // ring = outer-extruded ∖ inner-extruded (slightly overshot on both sides)
                var front = ExtrudeSolid(outer, -nrm * p.FrameDepth, tol);
                var innerCut = inner.DuplicateCurve();
                // The translation is +nrm by overshoot; with the depth extended by 2 × overshoot,
                // the cutter pokes out of both faces, avoiding coplanar faces in the boolean.
                innerCut.Translate(-nrm * (-1) * overshoot);
                var back = ExtrudeSolid(innerCut, -nrm * (p.FrameDepth + 2 * overshoot), tol);
                if (front != null && back != null)
                {
                    var diff = Brep.CreateBooleanDifference(new[] { front }, new[] { back }, tol);
                    // If the difference fails, the uncut outer extrusion is used instead.
                    if (diff != null && diff.Length > 0) result.AddRange(diff);
                    else result.Add(front);
                }
                else if (front != null)
                    result.Add(front);
            }

            // ----- blades -----
            var toLocal = Transform.ChangeBasis(Plane.WorldXY, pl); // world -> plane-local coords
            // Plane-local Y is the vertical axis, so minZ and maxZ are read from Y.
            var bb = inner.GetBoundingBox(toLocal);
            if (!bb.IsValid) { warn = "invalid boundary box (no blades)"; return result; }
            double minX = bb.Min.X, maxX = bb.Max.X, minZ = bb.Min.Y, maxZ = bb.Max.Y;
            double cx = 0.5 * (minX + maxX);
            // The slab overhangs each side by 5% of the width plus 10 tol before cutting; for a
            // width of 100 with tol 0.01, that is 5.1.
            double clipMargin = clip ? (maxX - minX) * 0.05 + tol * 10 : 0.0;
            double half = 0.5 * (maxX - minX) + clipMargin;
            double ang = RhinoMath.ToRadians(p.AngleDeg);
            // Blades start at the back face of the frame.
            double faceZ = -p.FrameDepth;             // depth of blade's back face along the normal
            var chordU = nrm;                         // chord direction along the surface normal
            chordU.Unitize();
            // The drop and thickness follow world -Z rather than plane Y, which differs on
            // inclined facades.
            var thickU = -Vector3d.ZAxis;             // vertical drop: world -Z
            // For example, BladeDepth 8.485 at 45° gives hz 6 and hn 6.
            double hz = p.BladeDepth * System.Math.Cos(ang);
            double hn = p.BladeDepth * System.Math.Abs(System.Math.Sin(ang));   // drop = BladeDepth×|sin(angle)|
            var vChord = chordU * hz + thickU * hn;        // chord vector of one blade
            var vThick = thickU * p.Thickness;             // blade thickness, vertical

            // clipping cutter: the inner boundary extruded both ways along the normal.
            Brep cutter = null;
            if (clip)
            {
                // grown beyond the frame and blade depth so the whole blade lies inside the
                // cutter's range along the normal.
                double grow = p.FrameDepth + p.BladeDepth + tol;
                var cutCurve = inner.DuplicateCurve();
                cutCurve.Translate(-nrm * grow);
                cutter = ExtrudeSolid(cutCurve, nrm * (2 * grow), tol);
            }

            // A spacing at or below tol would never advance the loop, so no blades are built.
            if (p.Spacing > tol)
            {
                // Rows run from the top down, and one within tol of the bottom still counts; maxZ
                // 30, minZ 0 and spacing 3 give 11 rows.
                for (double z = maxZ; z >= minZ - tol; z -= p.Spacing)
                {
                    var org = pl.PointAt(cx, z) + nrm * faceZ;
                    var endPt = org + vChord * 0.5 + vThick * 0.5;
                    // The midpoint of the blade section is projected onto the panel, and rows
                    // whose midpoint falls outside the boundary are skipped.
                    if (inner.Contains(basePlane.ClosestPoint(endPt), basePlane, tol) == PointContainment.Outside) continue;
                    // blade extent: unclipped blades are limited to the span where they stay inside the
                    // boundary; clipped blades keep the full-width slab and are cut by the cutter.
                    double centerX = cx, halfX = half;
                    if (!clip && !SpanAtHeight(inner, pl, toLocal, cx, z, vChord, vThick, minX, maxX, tol, out centerX, out halfX)) continue;
                    if (clip)
                    {
                        // Clipped blades always use the full width plus margin centred on cx; the
                        // cutter trims them.
                        var b = ParallelBox(pl.PointAt(centerX, z) + nrm * faceZ, bladeAxis, half, vChord, vThick);
                        if (b == null) continue;
                        if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
                        if (cutter != null)
                        {
                            // When the intersection is empty, the blade is dropped.
                            var cut = Brep.CreateBooleanIntersection(b, cutter, tol);
                            if (cut != null && cut.Length > 0)
                                result.AddRange(cut);
                        }
                        else result.Add(b);
                    }
                    else
                    {
                        var b = ParallelBox(pl.PointAt(centerX, z) + nrm * faceZ, bladeAxis, halfX, vChord, vThick);
                        if (b == null) continue;
                        if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
                        result.Add(b);
                    }
                }
            }
            return result;
        }

        /// <summary>Horizontal extent [cx±half] of a blade at height v: 65 positions across [minX, maxX] are
        /// sampled, and a position counts when the blade's start, middle or end corner lies inside the
        /// boundary. Returns false when no usable span remains.</summary>
        static bool SpanAtHeight(Curve inner, Plane pf, Transform w2f, double centerX, double v,
            Vector3d chordVec, Vector3d thickVec, double minX, double maxX, double tol,
            out double cx, out double half)
        {
            // Sampling resolution is (maxX − minX)/64; for example, a width of 64 is sampled every
            // 1 unit.
            cx = centerX; half = 0;
            var corners = new[] { Vector3d.Zero, chordVec * 0.5 + thickVec * 0.5, chordVec + thickVec };
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i <= 64; i++)
            {
                double x = minX + (maxX - minX) * i / 64.0;
                bool ok = false;
                foreach (var sh in corners)
                {
                    var p = pf.PointAt(x, v) + sh;
                    p.Transform(w2f);
                    var onSurf = pf.PointAt(p.X, p.Y);   // (x+u, v+t): world position projected onto the surface plane
                    if (inner.Contains(onSurf, pf, tol) != PointContainment.Outside) { ok = true; break; }
                }
                if (ok) { if (x < lo) lo = x; if (x > hi) hi = x; }
            }
            // lo > hi means no sample matched.
            if (lo > hi) return false;
            cx = 0.5 * (lo + hi);
            half = 0.5 * (hi - lo);
            // A single matching sample gives half = 0 and is rejected.
            return half > tol;
        }

        static Brep AsBrep(GeometryBase geo)
        {
            var b = geo as Brep;
            if (b == null)
            {
                var s = geo as Surface;
                if (s != null) { b = s.ToBrep(); if (b == null) return null; }
                else { var ex = geo as Extrusion; if (ex == null) return null; b = ex.ToBrep(); }
            }
            return b;
        }

        static Brep ParallelBox(Point3d origin, Vector3d ax, double lHalf, Vector3d vY, Vector3d vZ)
        {
            var len = ax * (2 * lHalf);
            var p0 = origin - ax * lHalf;
            // The first four corners form the base spanned by the length and vY; the last four are
            // the same corners lifted by vZ.
            return Brep.CreateFromBox(new[] { p0, p0 + len, p0 + len + vY, p0 + vY, p0 + vZ, p0 + len + vZ, p0 + len + vY + vZ, p0 + vY + vZ });
        }

        static Curve OuterLoopCurve(Brep brep, BrepFace face)
        {
            // The face's outer loop is preferred; otherwise the brep's first loop is used.
            var outerLoop = face.OuterLoop ?? (brep.Loops.Count > 0 ? brep.Loops[0] : null);
            return outerLoop == null ? null : outerLoop.To3dCurve();
        }

        static Curve OffsetInside(Curve outer, Plane pl, double dist, double tol)
        {
            // Both signs are tried because the inward direction depends on curve orientation. The
            // smallest closed result with area strictly between tol and the outer area minus tol
            // wins.
            double outerArea = ClosedArea(outer);
            Curve best = null;
            double bestArea = double.MaxValue;
            foreach (double sign in new[] { dist, -dist })
            {
                Curve[] offs;
                // A throwing offset is treated as no result.
                try { offs = outer.Offset(pl, sign, tol, CurveOffsetCornerStyle.Sharp); }
                catch { continue; }
                if (offs == null) continue;
                foreach (var c in offs)
                {
                    if (c == null || !c.IsClosed) continue;
                    var a = ClosedArea(c);
                    if (a > tol && a < outerArea - tol && a < bestArea) { best = c; bestArea = a; }
                }
            }
            return best;
        }

        static double ClosedArea(Curve c)
        {
            var mp = AreaMassProperties.Compute(c);
            // A failed computation reads as area 0, which never passes the > tol test.
            return mp == null ? 0.0 : mp.Area;
        }

        internal static Brep ExtrudeSolid(Curve c, Vector3d vec, double tol)
        {
            var srf = Surface.CreateExtrusion(c.DuplicateCurve(), vec);
            if (srf == null) return null;
            var extBrep = srf.ToBrep();
            if (extBrep == null) return null;
            // If capping fails, the open extrusion is returned.
            var capped = extBrep.CapPlanarHoles(tol);
            if (capped != null) extBrep = capped;
            if (extBrep.SolidOrientation == BrepSolidOrientation.Inward) extBrep.Flip();
            return extBrep;
        }
    }
}
