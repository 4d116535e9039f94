using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik
{
    public enum WindowType { Fixed, Casement, Sliding, Hung }
    public enum HingeDir { Left, Right }      // Hinge / opening side of the operable sash
    public enum ArcStyle { PartStructure, Fan }   // Arch-top: curved sash + muntins (or) fixed curved glass + fan muntins

    /// <summary>
    /// Window geometry generator. Given a planar wall, a closed boundary curve on its plane, and
    /// frame/sash/glass/muntin settings, it builds the frame from the boundary and extrudes the sashes,
    /// glass and muntins along the wall surface normal toward the inside, returning Brep lists for each
    /// component (colors assigned by the caller).
    ///
    /// Coordinate convention:
    ///   Horizontal = wall plane direction perpendicular to the vertical, Vertical = Z projected on the wall plane.
    ///   Extrusion direction = against the wall surface normal.
    /// </summary>
    public static class ZWindowEngine
    {
        // Builds on the wall face picked automatically.
        public static Result Build(GeometryBase wallGeo, Curve boundary, Params p, double tol, out string warn)
        {
            return Build(wallGeo, -1, boundary, p, tol, out warn);
        }

        // Solid running through the wall along the boundary, used to cut the opening.
        public static Brep BuildCutSolid(GeometryBase wallGeo, int wallFaceIndex, Curve boundary, double tol)
        {
            // BuildCutSolid returns null for a non-brep wall or an open boundary. Unlike Build, it
            // does not check that the boundary lies on the wall plane.
            var brep = AsBrep(wallGeo);
            if (brep == null || brep.Faces.Count == 0) return null;
            if (!boundary.IsClosed) return null;

            var face = PickWallFace(brep, wallFaceIndex, boundary, tol);
            if (!face.TryGetPlane(out var pl, tol)) return null;
            double mu = face.Domain(0).Mid, mv = face.Domain(1).Mid;
            var fn = face.NormalAt(mu, mv);
            var az = pl.Normal;
            // This lines az up with the face's own normal. If the normal at the mid UV is invalid,
            // the plane normal is kept as it is.
            if (fn.IsValid && fn * az < 0) az = -az;

            var bbox = boundary.GetBoundingBox(true);
            // The half-length is at least 5 and grows with the boundary size, so the solid passes
            // through the wall. Example: a diagonal of 2 gives max(2,1)*4+1 = 9.
            double size = Math.Max(bbox.IsValid ? bbox.Diagonal.Length : 1.0, 1.0) * 4.0 + 1.0;
            var edge = boundary.DuplicateCurve();
            // The outline is moved size along az and then extruded 2*size back. The solid
            // therefore reaches size on both sides of the boundary plane.
            edge.Translate(az * size);
            return ExtrudeSolid(edge, az * (-2.0 * size), tol);
        }

        /// <summary>
        /// On each early exit, warn holds the single reason and an empty Result is returned. Every
        /// length in Params is taken in the same units as tol.
        /// </summary>
        public static Result Build(GeometryBase wallGeo, int wallFaceIndex, Curve boundary, Params p, double tol, out string warn)
        {
            warn = null;
            var res = new Result();
            var brep = AsBrep(wallGeo);
            if (brep == null || brep.Faces.Count == 0)   { warn = "wall is not a surface/brep"; return res; }
            var face = PickWallFace(brep, wallFaceIndex, boundary, tol);
            if (!face.TryGetPlane(out var basePlane, tol)) { warn = "wall surface is not planar (skipped)"; return res; }
            // The splits and clips below use basePlane's own X and Y axes, not xAx and hv. This
            // flip only makes sure basePlane's Y does not point downward, so "top" means higher.
            // The normal is left unchanged.
            NormalizePlaneUp(ref basePlane);
            if (!boundary.IsClosed) { warn = "boundary curve is not closed (skipped)"; return res; }
            // In the lie-on-wall test below, && binds tighter than ||. The test therefore rejects
            // a plane that is more than 10*tol away, or one whose normal is more than 0.001 rad
            // from both the wall normal and its reverse.
            if (!boundary.TryGetPlane(out var boundaryPlane, tol)) { warn = "boundary curve is not planar (skipped)"; return res; }
            // The boundary curve must lie on the wall surface (its plane coincides with the wall plane).
            if (Math.Abs((boundaryPlane.Origin - basePlane.Origin) * basePlane.Normal) > tol * 10.0
                || Math.Abs(Vector3d.VectorAngle(boundaryPlane.Normal, basePlane.Normal)) > 0.001
                && Math.Abs(Vector3d.VectorAngle(boundaryPlane.Normal, -basePlane.Normal)) > 0.001)
            { warn = "boundary curve does not lie on the wall surface (skipped)"; return res; }

            // Simplify the boundary: rebuild lines and arcs and merge redundant segments.
            var cleanOuter = boundary.Simplify(CurveSimplifyOptions.All,
                tol, Math.PI / 180.0);
            // Simplify can return null; the original boundary is then kept. The angle tolerance
            // passed is 1°.
            if (cleanOuter != null) boundary = cleanOuter;
            // These downgrades write into the caller's Params instance. Later calls that reuse the
            // same object see Fixed, no split and a single division.
            bool supportsOperable = SupportsOperableTypes(boundary, tol);
            if (p.Type != WindowType.Fixed && !supportsOperable) p.Type = WindowType.Fixed;
            if (p.HorizontalSplit && !supportsOperable) p.HorizontalSplit = false;
            if (p.Divisions > 1 && !supportsOperable) p.Divisions = 1;

            // Vertical = world Z projected onto the wall plane; horizontal = normal x vertical.
            var hv = Vector3d.ZAxis - Vector3d.ZAxis * basePlane.Normal * basePlane.Normal;
            // hv is world Z with its component along the wall normal removed. Example: normal
            // (0,-1,0) gives hv (0,0,1). A length near zero means the wall normal is vertical.
            if (hv.Length < 1e-6 || !hv.Unitize())
            { warn = "wall is horizontal - no vertical direction for the window (skipped)"; return res; }
            // This is normal × vertical. For normal (0,-1,0) and hv (0,0,1), xAx is (-1,0,0).
            var xAx = Vector3d.CrossProduct(basePlane.Normal, hv);
            if (!xAx.Unitize()) { warn = "could not derive horizontal axis (skipped)"; return res; }

            // A plane built from (xAx, hv) has its Z equal to xAx × hv. The check below flips it
            // to match the face normal.
            var glassPlane = new Plane(basePlane.Origin, xAx, hv);
            // Wall face normal (from the surface normal at a mid UV); align glassPlane.ZAxis to it.
            double mu = face.Domain(0).Mid, mv = face.Domain(1).Mid;
            var faceN = face.NormalAt(mu, mv);
            // Negating X reverses Z while keeping hv as the vertical direction.
            if (faceN.IsValid && faceN * glassPlane.ZAxis < 0)
            {
                glassPlane = new Plane(basePlane.Origin, -xAx, hv);   // flip X to align Z
            }

            // Wall outward normal az = glassPlane.ZAxis, toward inside = -az.
            var az  = glassPlane.ZAxis;
            // All depths below are positive distances from the boundary plane, applied as az *
            // dir. Geometry therefore grows to the side opposite the face normal.
            double dir = -1.0; // extrusion goes against az

            // Inner opening: the boundary inset by the frame width.
            Curve innerOpening = p.FrameWidth > tol ? OffsetInside(boundary, basePlane, p.FrameWidth, tol) : null;
            // OffsetInside returns null when the inset fails. The reference check below then acts
            // as the flag that a real inner opening exists.
            if (innerOpening == null) innerOpening = boundary;   // fallback: no frame width or offset failed, use the boundary itself

            // The frame is only built when an inner opening distinct from the boundary exists.
            // Otherwise the boundary is used directly as the opening and no frame solid is made.
            bool hasInnerSashBoundary = !ReferenceEquals(innerOpening, boundary);
            // Example: tol 0.01 and FrameDepth 100 give max(0.1, 0.1) = 0.1.
            var recessStep = Math.Max(tol * 10.0, p.FrameDepth * 0.001);
            List<(Curve seg, bool forceFixedTop, bool isArcTransom)> divisions;

            // Frame: from outer boundary to a matching inner cutter, both extruded into the wall.
            if (hasInnerSashBoundary && p.FrameDepth > tol)
            {
                var outerSolid = ExtrudeSolid(boundary, az * dir * p.FrameDepth, tol);
                var innerCutter = innerOpening.DuplicateCurve();
                // The cutter starts recessStep in front of the wall face and ends recessStep past
                // the frame back. The difference then never has to deal with coplanar caps.
                innerCutter.Translate(-az * dir * recessStep);
                var innerSolid = ExtrudeSolid(innerCutter, az * dir * (p.FrameDepth + 2.0 * recessStep), tol);
                if (outerSolid != null && innerSolid != null)
                {
                    // If the difference yields nothing, the uncut outer solid is used as the
                    // frame.
                    var parts = Brep.CreateBooleanDifference(new[] { outerSolid }, new[] { innerSolid }, tol);
                    if (parts != null && parts.Length > 0) res.Frame.AddRange(parts);
                    else res.Frame.Add(outerSolid);
                }
                else if (outerSolid != null)
                {
                    res.Frame.Add(outerSolid);
                }
            }

            // Horizontal split (or sliding with a curved head): a fixed top piece, a mullion and the lower opening.
            divisions = new List<(Curve, bool, bool)>();
            // Curvature is judged on the inner opening. A sliding window with an arched head is
            // therefore always split, because BuildSashSplits needs a straight segment to seam on.
            var workOpening = innerOpening;
            bool curvedOpening = DecomposeToSegments(workOpening, tol).Exists(s => !(s is LineCurve));
            if (p.HorizontalSplit || (p.Type == WindowType.Sliding && curvedOpening))
            {
                // Index 0 is taken as the top piece and index 1 as the bottom piece. Mullion
                // widths come from FrameWidth.
                var topPieces = SplitHorizontalTwoPiece(workOpening, basePlane, p.FrameWidth, p.TopSplitDistance,
                    p.SpringOffset, tol, out var mullionCurve, out var annularStrip, out var springLineP0, out var springLineP1);
                if (mullionCurve != null)
                {
                    var mullionSolid = ExtrudeSolid(mullionCurve, az * dir * p.FrameDepth, tol);
                    if (mullionSolid != null) res.Frame.Add(mullionSolid);
                }
                // The top piece is always fixed. It is marked as an arc transom whenever the
                // opening has a curved segment, so it can get fan glass.
                divisions.Add((topPieces[0], true, curvedOpening));
                if (annularStrip != null)
                {
                    // The strip between the springline and the mullion is a fixed piece of its own.
                    divisions.Add((annularStrip, true, false));
                }
                // Bar along the springline, separating the arched top piece from the strip below it.
                if (springLineP0.HasValue && springLineP1.HasValue)
                {
                    // guardDepth is passed as the bar width in the wall plane, and guardThickness
                    // as its depth along the extrusion. The start offset centers the bar on
                    // FrameDepth/2. Example: glass 6, min muntin 20 and frame 80 give a 20×20 bar
                    // starting at depth 30.
                    double guardDepth = Math.Max(p.GlassThickness * 2.0, p.MinMuntinWidth);
                    double guardThickness = Math.Max(p.GlassThickness, p.MinMuntinWidth);
                    double guardStartOffset = p.FrameDepth * 0.5 - guardThickness * 0.5;
                    var guard = BuildStraightBar(springLineP0.Value, springLineP1.Value, basePlane, az, dir,
                        guardDepth, guardThickness, guardStartOffset, tol);
                    if (guard != null) res.Muntins.Add(guard);
                }
                // Only the bottom piece goes on to the side-by-side divisions and to the operable
                // sash.
                workOpening = topPieces[1];
            }

            // Vertical divisions (side-by-side), with mullions added to the frame.
            int divisionCount = Math.Max(1, p.Divisions);
            // A Divisions value of zero or below is treated as 1.
            if (divisionCount > 1)
            {
                var divPieces = SplitIntoDivisions(workOpening, basePlane, divisionCount, p.FrameWidth, tol, out var mullionCurves);
                foreach (var mc in mullionCurves)
                {
                    var mcSolid = ExtrudeSolid(mc, az * dir * p.FrameDepth, tol);
                    if (mcSolid != null) res.Frame.Add(mcSolid);
                }
                foreach (var dp in divPieces) divisions.Add((dp, false, false));
            }
            else
            {
                divisions.Add((workOpening, false, false));
            }

            // Sash + glass + muntins, built per division.
            foreach (var (seg, forceFixedTop, isArcTransom) in divisions)
                BuildOneDivision(seg, basePlane, az, dir, p, tol, recessStep, res, forceFixedTop, isArcTransom);
            return res;
        }

        // Build sash + glass + muntin for one opening of the frame.
        private static void BuildOneDivision(Curve inner, Plane pl, Vector3d az, double dir, Params p, double tol,
            double eps, Result result, bool forceFixedTop = false, bool isArcTransom = false)
        {
            // Pieces forced to be fixed get no muntin grid, because 0 rows and 0 cols produce a
            // single pane.
            var effectiveType = forceFixedTop ? WindowType.Fixed : p.Type;
            int effectiveRows = forceFixedTop ? 0 : p.Rows;
            int effectiveCols = forceFixedTop ? 0 : p.Cols;
            // Fan glass only for a true half circle (180°) head; other shapes use the generic grid.
            bool fanGlass = isArcTransom && p.ArcStyle == ArcStyle.Fan && IsSemicircularArc(inner, tol);
            // Type=Fixed is a fixed panel even when sash is enabled.
            bool hasSash = effectiveType != WindowType.Fixed && p.SashWidth > tol;
            // Example: SashDepth 30, glass 6, min muntin 20 and FrameDepth 50 give a sashDepth of
            // max(30,20) = 30, capped at 25. When FrameDepth/2 is below nearBeadDepth, the cap
            // wins.
            double nearBeadDepth = Math.Max(p.GlassThickness, p.MinMuntinWidth);
            double sashDepth = hasSash ? Math.Min(Math.Max(p.SashDepth, nearBeadDepth), p.FrameDepth * 0.5) : 0.0;
            double frameMidDepth = p.FrameDepth * 0.5;

            // This centers a single sash in the frame. With the numbers above it is 25 - 12.5 =
            // 12.5.
            double singleSashOffset = frameMidDepth - sashDepth * 0.5;   // offset of a single (casement) sash
            var splits = BuildSashSplits(inner, pl, effectiveType, p.Hinge, sashDepth, frameMidDepth, singleSashOffset, tol, p.OpenPercent, az);
            foreach (var (rawSplit, worldOffsetDist, splitXform) in splits)
            {
                // These counts mark where this split's geometry begins, so the opening transform
                // touches only this split's pieces.
                int sashStart = result.Sash.Count, glassStart = result.Glass.Count, muntinStart = result.Muntins.Count;
                var splitCurve = rawSplit;
                bool hasSashBrep = false;

                // Move the split outline to its depth.
                var matedCurve = rawSplit.DuplicateCurve();
                // The split outline is moved to the split's depth. Offsets at or below tol are
                // left in place.
                if (Math.Abs(worldOffsetDist) > tol) matedCurve.Translate(az * dir * worldOffsetDist);

                if (hasSash)
                {
                    // Sash profile: start from the mated split curve, inset by sashWidth to get the sash opening.
                    Curve sashOpening = OffsetInside(matedCurve, pl, p.SashWidth, tol) ?? matedCurve;
                    // A failed inset leaves sashOpening as matedCurve, and then no sash solid is
                    // made. Glass still uses splitCurve = sashOpening.
                    if (!ReferenceEquals(sashOpening, matedCurve) && sashDepth > tol)
                    {
                        // Sash brep: extend along az * dir by sashDepth.
                        var sashSolid = ExtrudeSolid(matedCurve, az * dir * sashDepth, tol);
                        // This is the same overshoot scheme as the frame cutter, with eps
                        // (recessStep) on both sides.
                        var sashCutter = sashOpening.DuplicateCurve();
                        sashCutter.Translate(-az * dir * eps);
                        var sashCutSolid = ExtrudeSolid(sashCutter, az * dir * (sashDepth + 2.0 * eps), tol);
                        if (sashSolid != null && sashCutSolid != null)
                        {
                            var parts = Brep.CreateBooleanDifference(new[] { sashSolid }, new[] { sashCutSolid }, tol);
                            if (parts != null && parts.Length > 0) result.Sash.AddRange(parts);
                            else result.Sash.Add(sashSolid);
                        }
                        else if (sashSolid != null)
                        {
                            result.Sash.Add(sashSolid);
                        }
                        hasSashBrep = true;
                    }

                    splitCurve = sashOpening;
                }
                else
                {
                    splitCurve = matedCurve;
                }
                // The glass builders center on panelDepthNear + panelDepthFar/2. Without a sash
                // the span is the whole frame depth from 0. With a sash it is the sash's own depth
                // from its offset.
                double panelDepthNear = worldOffsetDist;
                double panelDepthFar = hasSashBrep ? sashDepth : p.FrameDepth;

                // Glass + muntin + glass bead: start from the split boundary after any sash offset.
                if (fanGlass)
                    BuildFanMuntins(splitCurve, pl, az, dir, panelDepthNear, panelDepthFar, p, tol, result);
                else
                    BuildGlassAndMuntins(splitCurve, pl, az, dir, panelDepthNear, panelDepthFar, p, tol, result, hasSashBrep, effectiveRows, effectiveCols);

                // Opened split pieces: rotate / translate this batch's new geometry according to the opening mode.
                if (splitXform.HasValue)
                {
                    // The pivots and distances are taken from the unmoved opening, so the
                    // transform is applied after everything for this split has been built.
                    var xf = splitXform.Value;
                    for (int i = sashStart; i < result.Sash.Count; i++) result.Sash[i].Transform(xf);
                    for (int i = glassStart; i < result.Glass.Count; i++) result.Glass[i].Transform(xf);
                    for (int i = muntinStart; i < result.Muntins.Count; i++) result.Muntins[i].Transform(xf);
                }
            }
        }

        // Divide the opening into divisions columns by X, with mullionWidth mullions kept between every two columns.
        // Returns column outlines (trimmed by mullionWidth/2 at seams), plus mullion outlines for the frame.
        private static List<Curve> SplitIntoDivisions(Curve inner, Plane pl, int divisions, double mullionWidth, double tol, out List<Curve> mullionCurves)
        {
            mullionCurves = new List<Curve>();
            var pieces = new List<Curve>();
            var toLocal = Transform.ChangeBasis(Plane.WorldXY, pl);
            var bb = inner.GetBoundingBox(toLocal);
            if (!bb.IsValid) { pieces.Add(inner); return pieces; }

            // Columns are equal in bounding-box width, not in area. Example: width 1200, 3
            // divisions and mullion 60 give columns 0–370, 430–770 and 830–1200, with mullions at
            // 370–430 and 770–830.
            double ow = bb.Max.X - bb.Min.X;
            double colW = ow / divisions;
            double half = mullionWidth * 0.5;
            for (int i = 0; i < divisions; i++)
            {
                double x0 = bb.Min.X + i * colW + (i > 0 ? half : 0.0);
                double x1 = bb.Min.X + (i + 1) * colW - (i < divisions - 1 ? half : 0.0);
                pieces.Add(ClipToRange(inner, pl, pl.XAxis, x0, x1, tol));
            }
            // Generate each mullion outline for the frame region (width mullionWidth, full height of the opening).
            for (int i = 1; i < divisions; i++)
            {
                double cx = bb.Min.X + i * colW;
                mullionCurves.Add(ClipToRange(inner, pl, pl.XAxis, cx - half, cx + half, tol));
            }
            return pieces;
        }

        // Clip closed curve along axis to the range between coordinates c0 < c1 (keep region between c0 and c1).
        // First cut at the c0 plane and keep the greater side, then cut at the c1 plane and keep the smaller side.
        // All results are planar closed curves, ready for extrusion.
        static Curve ClipToRange(Curve closed, Plane pl, Vector3d axis, double c0, double c1, double tol)
        {
            // The cut planes sit at pl.Origin + axis*c. c is therefore measured from pl.Origin,
            // matching the ChangeBasis coordinates when axis is a unit axis of pl.
            var origin = pl.Origin;
            var planeC0 = new Plane(origin + axis * c0, axis);
            var planeC1 = new Plane(origin + axis * c1, axis);

            Curve current = closed;
            var parts1 = SplitAndClose(current, planeC0, tol);
            // If a plane does not cross the outline at exactly two points, for example along one
            // of its own edges or outside it, that cut is skipped and the curve passes through
            // unchanged on that side.
            if (parts1 != null && parts1.Count == 2)
                current = PieceOnSide(parts1, pl, axis, keepGreater: true);

            var parts2 = SplitAndClose(current, planeC1, tol);
            if (parts2 != null && parts2.Count == 2)
                current = PieceOnSide(parts2, pl, axis, keepGreater: false);

            return current;
        }

        // From two closed pieces after Split, keep the one whose center has the larger (true) or smaller (false) coordinate along axis.
        static Curve PieceOnSide(List<Curve> pieces, Plane pl, Vector3d axis, bool keepGreater)
        {
            // Sides are compared by bounding-box center, which can misjudge strongly non-convex
            // pieces.
            double Coord(Curve c)
            {
                var bbox = c.GetBoundingBox(true);
                var mid = 0.5 * (bbox.Min + bbox.Max);
                return (mid - pl.Origin) * axis;
            }
            var a = pieces[0]; var b = pieces[1];
            bool firstIsGreater = Coord(a) > Coord(b);
            if (keepGreater) return firstIsGreater ? a : b;
            else             return firstIsGreater ? b : a;
        }

        // Horizontal split into a top piece and a bottom piece, with the mullion outline between them.
        // Outlines with a single curved segment split at the springline of that arc.
        private static List<Curve> SplitHorizontalTwoPiece(Curve inner, Plane pl, double mullionWidth, double topSplitDistance, double springOffset, double tol,
            out Curve mullionCurve, out Curve protectiveStrip, out Point3d? springLineP0, out Point3d? springLineP1)
        {
            // The returned list is [top, bottom] when splitting succeeds; an invalid bounding box
            // yields only the input curve. The arch branches apply only when the outline has
            // exactly one curved segment.
            mullionCurve = null;
            protectiveStrip = null;
            springLineP0 = null;
            springLineP1 = null;
            var pieces = new List<Curve>();
            var toLocal = Transform.ChangeBasis(Plane.WorldXY, pl);
            var bb = inner.GetBoundingBox(toLocal);
            if (!bb.IsValid) { pieces.Add(inner); return pieces; }

            var segments = DecomposeToSegments(inner, tol);
            var arcSegs = segments.FindAll(s => !(s is LineCurve));
            if (arcSegs.Count == 1)
            {
                var springArc = arcSegs[0];
                var springP0 = springArc.PointAtStart;
                var springP1 = springArc.PointAtEnd;
                var localStart = springP0; localStart.Transform(toLocal);
                var localEnd = springP1; localEnd.Transform(toLocal);
                // The springline is the lower of the two arc ends.
                double springLineY = Math.Min(localStart.Y, localEnd.Y);
                // A springOffset of 3*tol or less counts as zero.
                if (Math.Abs(springOffset) > tol * 3)
                {
                    // Arch seam: the mullion top sits springOffset below the springline and the mullion runs down
                    // at full mullion width. The band between the mullion and the springline is a fixed strip.
                    double mullionTopY = Math.Clamp(springLineY - springOffset, bb.Min.Y, bb.Max.Y);
                    // Example: springline 1000, SpringOffset 100 and mullion 60 give a bottom of
                    // up to 840, a mullion from 840 to 900, a strip from 900 to 1000 and a top
                    // piece from 1000. A negative offset puts mullionTopY above the springline and
                    // takes the plain-cut branch.
                    double bottomPieceTop = mullionTopY - mullionWidth;
                    var bottomSem = ClipToRange(inner, pl, pl.YAxis, bb.Min.Y, bottomPieceTop, tol);
                    mullionCurve = ClipToRange(inner, pl, pl.YAxis, bottomPieceTop, mullionTopY, tol);
                    if (mullionTopY < springLineY - tol)
                    {
                        var topSem = ClipToRange(inner, pl, pl.YAxis, springLineY, bb.Max.Y, tol);   // top panel: full outline above the springline
                        var strip = ClipToRange(inner, pl, pl.YAxis, mullionTopY, springLineY, tol);  // strip between the mullion and the springline
                        pieces.Add(topSem);
                        protectiveStrip = strip;
                        springLineP0 = springP0;
                        springLineP1 = springP1;
                    }
                    else
                    {
                        pieces.Add(ClipToRange(inner, pl, pl.YAxis, mullionTopY, bb.Max.Y, tol));   // no strip: a plain straight cut
                    }
                    pieces.Add(bottomSem);
                    return pieces;
                }
                else
                {
                    // Arch without offset: the mullion lies just below the springline; the top piece is split at the
                    // arc ends into the arched cap and the mullion.
                    double bottomPieceY = springLineY - mullionWidth;
                    // The band of one mullion width below the springline becomes the mullion.
                    // Cutting the top piece at the arc ends separates it from the arched cap.
                    var pieceTop = ClipToRange(inner, pl, pl.YAxis, bottomPieceY, bb.Max.Y, tol);
                    bool startFound = pieceTop.ClosestPoint(springP0, out double tA);
                    bool endFound = pieceTop.ClosestPoint(springP1, out double tB);
                    // Both split points must be found and meaningfully apart.
                    if (startFound && endFound && pieceTop.PointAt(tA).DistanceTo(pieceTop.PointAt(tB)) > tol)
                    {
                        var splits = pieceTop.Split(new[] { tA, tB });
                        if (splits != null && splits.Length == 2)
                        {
                            Curve arcCap = null, chordCap = null;
                            foreach (var sp in splits)
                            {
                                var cap = CloseWithChord(sp, tol);
                                if (cap == null) continue;
                                // The piece that still holds a curved segment is the cap; the
                                // chord-only piece is the mullion.
                                if (ContainsArc(cap, tol)) arcCap = cap; else chordCap = cap;
                            }
                            if (arcCap != null && chordCap != null)
                            {
                                var bottomSem = ClipToRange(inner, pl, pl.YAxis, bb.Min.Y, bottomPieceY, tol);
                                pieces.Add(arcCap);
                                pieces.Add(bottomSem);
                                mullionCurve = chordCap;  // mullion outline = piece below the springline
                                return pieces;
                            }
                        }
                    }
                    // Otherwise fall through to the plain split below.
                }
            }

            // A negative TopSplitDistance counts as 0.
            double topY = bb.Max.Y - Math.Max(0.0, topSplitDistance);
            // Keep the split inside the opening.
            topY = Math.Clamp(topY, bb.Min.Y, bb.Max.Y);
            // Example: tol 0.001 and mullion 60 give min(0.003, 6) = 0.003. The top piece and the
            // mullion meet at topY + gap, so the mullion is mullionWidth + gap tall.
            double mullionGap = Math.Min(Math.Max(tol * 3, 0.0001), mullionWidth * 0.1);  // small gap above the mullion, at most 10% of its width
            double y0 = topY - mullionWidth;

            var top = ClipToRange(inner, pl, pl.YAxis, topY + mullionGap, bb.Max.Y, tol);
            var bottom = ClipToRange(inner, pl, pl.YAxis, bb.Min.Y, y0, tol);
            pieces.Add(top);
            pieces.Add(bottom);
            mullionCurve = ClipToRange(inner, pl, pl.YAxis, y0, topY + mullionGap, tol);
            return pieces;
        }

        // Close an open piece with a chord connecting its end back to its start.
        static Curve CloseWithChord(Curve piece, double tol)
        {
            // A closed piece is only cleaned. An open piece returns null if piece plus chord does
            // not join into one closed curve.
            if (piece.IsClosed) return CleanClosedCurve(piece, tol);
            var chord = new LineCurve(piece.PointAtEnd, piece.PointAtStart);
            var joined = Curve.JoinCurves(new[] { piece, chord }, tol);
            if (joined == null || joined.Length != 1 || !joined[0].IsClosed) return null;
            return CleanClosedCurve(joined[0], tol);
        }

        // Whether curve contains non-straight segments (can be an arc/ellipse)
        public static bool ContainsArc(Curve c, double tol)
        {
            var segs = DecomposeToSegments(c, tol);
            return segs.Exists(s => !(s is LineCurve));
        }

        // True when the outline has exactly one curved segment and it is an arc sweeping about 180°.
        public static bool IsSemicircularArc(Curve c, double tol)
        {
            var segs = DecomposeToSegments(c, tol);
            var arcs = segs.FindAll(s => !(s is LineCurve));
            if (arcs.Count != 1) return false;
            Arc arc;
            if (!arcs[0].TryGetArc(out arc, tol)) return false;
            // The tolerance is 1°, with Arc.Angle in radians.
            return Math.Abs(arc.Angle - Math.PI) < (Math.PI / 180.0);   // sweep ≈ 180°
        }

        // Operable types need a 4-line rectangle, or 3 lines plus one curved head.
        // Other outlines are fixed-only.
        public static bool SupportsOperableTypes(Curve c, double tol)
        {
            // Counts are per decomposed segment, so a side split by an extra collinear vertex
            // counts twice. Build simplifies the boundary before calling this.
            var segs = DecomposeToSegments(c, tol);
            int linear = 0;
            foreach (var seg in segs) if (seg is LineCurve) linear++;
            int curved = segs.Count - linear;
            return (curved == 0 && linear == 4) || (curved == 1 && linear == 3);
        }

        // Lowest Y (in plane coordinates) among the end points of the curved segments.
        private static double? CurvedSegmentSpringlineY(Curve c, Plane pl, double tol)
        {
            // The result is null when the outline has no curved segment.
            var wxf = Transform.ChangeBasis(Plane.WorldXY, pl);
            var segs = DecomposeToSegments(c, tol);
            double? y = null;
            foreach (var s in segs)
            {
                if (s is LineCurve) continue;
                foreach (var p in new[] { s.PointAtStart, s.PointAtEnd })
                {
                    var wp = p; wp.Transform(wxf);
                    if (!y.HasValue || wp.Y < y.Value) y = wp.Y;
                }
            }
            return y;
        }

        // Return a list of (subcurve, worldOffsetDist, splitXform). Fixed: the opening itself with no offset.
        // worldOffsetDist is the depth of the piece along the extrusion direction.
        // splitXform, when non-null, is applied only to new geometry added by that split piece: glass / muntins / sash.
        private static List<(Curve seg, double worldOffsetDist, Transform? splitXform)> BuildSashSplits(Curve opening, Plane pl,
            WindowType type, HingeDir hinge, double sashDepth, double frameMid, double singleSashOffset, double tol, double openPercent, Vector3d az)
        {
            var res = new List<(Curve, double, Transform?)>();
            // Percentages outside 0–100 are clamped. 0 adds no transform at all.
            double r = Math.Clamp(openPercent, 0.0, 100.0) / 100.0;
            var wxf = Transform.ChangeBasis(Plane.WorldXY, pl);

            if (type == WindowType.Fixed)
            {
                res.Add((opening, 0.0, null));
                return res;
            }
            if (type == WindowType.Casement)
            {
                Transform? casementXform = null;
                if (r > 0)
                {
                    // The casement pivots about a vertical axis through the bottom corner on the
                    // hinge side.
                    var bbox = opening.GetBoundingBox(wxf);
                    bool left = hinge == HingeDir.Left;
                    double hingeX = left ? bbox.Min.X : bbox.Max.X;
                    double freeX  = left ? bbox.Max.X : bbox.Min.X;
                    var pivotW = pl.PointAt(hingeX, bbox.Min.Y);
                    var yAxisW = pl.YAxis;
                    var armW   = pl.XAxis * (freeX - hingeX);
                    // Rotation follows the right-hand rule about Y. A positive angle moves the
                    // free edge toward Y × arm, so the sign makes it swing to +az, the face side,
                    // away from the extrusion. Example: 50% gives 45°.
                    double sign = Vector3d.CrossProduct(yAxisW, armW) * az >= 0 ? 1.0 : -1.0;
                    double angle = sign * r * (Math.PI / 2.0);
                    casementXform = Transform.Rotation(angle, yAxisW, pivotW);
                }
                res.Add((opening, singleSashOffset, casementXform));
                return res;
            }

            // Sliding / hung: the seam goes through the midpoint of the shortest straight segment along the split axis;
            // the two sashes sit at different depths so they don't collide.
            double bottomOffset = frameMid - sashDepth;
            // The two sashes occupy [mid - sashDepth, mid] and [mid, mid + sashDepth]; they touch
            // without overlapping. Example: frame 50 and sash 25 give 0–25 and 25–50.
            double topOffset    = frameMid;

            bool horizontalSplit = type == WindowType.Hung;

            double SplitCoord(Curve c)
            {
                var bb = c.GetBoundingBox(true);
                var mid = 0.5 * (bb.Min + bb.Max);
                return horizontalSplit ? (mid - pl.Origin) * pl.YAxis : (mid - pl.Origin) * pl.XAxis;
            }

            var splitAxis = horizontalSplit ? pl.YAxis : pl.XAxis;       // seam segment runs along splitAxis; the cutting plane uses it as its normal
            // For hung windows the seam is a horizontal cut through the midpoint of the shortest
            // near-vertical side. For sliding windows it is a vertical cut through the midpoint of
            // the shortest near-horizontal side.
            var seamPoint = ShortestSegmentMidpoint(opening, splitAxis, tol);
            // With no seam found, or a failed split, the opening becomes one undivided sash with
            // no opening transform.
            if (!seamPoint.HasValue) { res.Add((opening, singleSashOffset, null)); return res; }

            var cutPlane = new Plane(seamPoint.Value, splitAxis);
            var parts = SplitAndClose(opening, cutPlane, tol);
            if (parts == null || parts.Count != 2) { res.Add((opening, singleSashOffset, null)); return res; }

            bool first = SplitCoord(parts[0]) > SplitCoord(parts[1]);
            var bigger  = first ? parts[0] : parts[1];   // piece on the high side of the split axis
            var smaller = first ? parts[1] : parts[0];   // piece on the low side

            if (horizontalSplit)
            {
                // Hung window: the lower sash slides up by its own height.
                Transform? topXform = null;
                // Only the lower, deeper sash moves. Example: lower sash height 600 at 50% rises
                // 300.
                if (r > 0)
                {
                    var bbox = smaller.GetBoundingBox(wxf);
                    double height = bbox.Max.Y - bbox.Min.Y;
                    topXform = Transform.Translation(pl.YAxis * (r * height));
                }
                res.Add((bigger, bottomOffset, null));
                res.Add((smaller, topOffset, topXform));
            }
            else
            {
                // Sliding: one sash slides along ±X depending on the hinge side.
                bool openLeft = hinge == HingeDir.Right;
                // The moving sash always sits at topOffset and travels by the other sash's width.
                // Hinge Right moves the high-X piece toward -X; hinge Left moves the low-X piece
                // toward +X.
                Transform? opXform = null;
                if (r > 0)
                {
                    var bbox = (openLeft ? smaller : bigger).GetBoundingBox(wxf);
                    double width = bbox.Max.X - bbox.Min.X;
                    double sign = openLeft ? -1.0 : 1.0;
                    opXform = Transform.Translation(pl.XAxis * (sign * r * width));
                }
                res.Add((bigger,  openLeft ? topOffset    : bottomOffset, openLeft ? opXform : null));
                res.Add((smaller, openLeft ? bottomOffset : topOffset, openLeft ? null : opXform));
            }

            return res;
        }

        private static List<Curve> DecomposeToSegments(Curve c, double tol)
        {
            var segments = new List<Curve>();
            void Collect(Curve seg)
            {
                // Later code tells straight from curved only by "is LineCurve", so every straight
                // piece, including linear NURBS, must become a LineCurve here.
                if (seg.IsLinear(tol)) { segments.Add(new LineCurve(seg.PointAtStart, seg.PointAtEnd)); return; }
                if (seg is PolyCurve pc) { foreach (var s in pc.Explode()) Collect(s); return; }
                if (seg is PolylineCurve plc)
                {
                    var poly = plc.ToPolyline();
                    for (int i = 0; i < poly.Count - 1; i++) segments.Add(new LineCurve(poly[i], poly[i + 1]));
                    return;
                }
                // Multi-span curves are broken into their spans and each span is classified again.
                var sub = seg.DuplicateSegments();
                if (sub != null && sub.Length > 1)
                {
                    foreach (var s in sub) Collect(s);
                    return;
                }
                if (seg.TryGetArc(out Arc arc, tol)) { segments.Add(new ArcCurve(arc)); return; }
                segments.Add(seg);
            }
            Collect(c);
            return segments;
        }

        // Among all straight segments within 10° of axis, pick the shortest one and return its midpoint.
        private static Point3d? ShortestSegmentMidpoint(Curve c, Vector3d axis, double tol)
        {
            LineCurve best = null;
            double bestLen = double.MaxValue;
            var segs = DecomposeToSegments(c, tol);
            foreach (var s in segs)
            {
                if (!(s is LineCurve line)) continue;
                var dir = line.PointAtEnd - line.PointAtStart;
                double l = dir.Length;
                if (l < tol) continue;
                dir.Unitize();
                double a1 = Vector3d.VectorAngle(dir, axis);
                double a2 = Vector3d.VectorAngle(dir, -axis);
                // Segments within 10° of the axis, in either direction, qualify. Segments shorter
                // than tol are ignored.
                if (Math.Min(a1, a2) > RhinoMath.ToRadians(10)) continue;
                if (l < bestLen) { bestLen = l; best = line; }
            }
            if (best == null) return null;
            return 0.5 * (best.PointAtStart + best.PointAtEnd);
        }

        // Cut a closed curve by plane and split into two segments that close on themselves (chordal closure).
        private static List<Curve> SplitAndClose(Curve closed, Plane cutPlane, double tol)
        {
            // Exactly two crossings are required. Tangent contacts, overlaps along an edge, or
            // more than two crossings return null.
            var ints = Intersection.CurvePlane(closed, cutPlane, tol);
            if (ints == null || ints.Count != 2) return null;
            double t0 = ints[0].ParameterA, t1 = ints[1].ParameterA;

            var pieces = closed.Split(new[] { t0, t1 });
            if (pieces == null || pieces.Length != 2) return null;

            var result = new List<Curve>();
            foreach (var piece in pieces)
            {
                if (piece.IsClosed) { result.Add(piece); continue; }
                // Chordal closure: open piece + chord (from end back to start) joins into a closed curve.
                var chord = new LineCurve(piece.PointAtEnd, piece.PointAtStart);
                var joined = Curve.JoinCurves(new[] { piece, chord }, tol);
                if (joined == null || joined.Length != 1 || !joined[0].IsClosed) return null;
                result.Add(CleanClosedCurve(joined[0], tol));
            }
            if (result.Count != 2) return null;  // Degenerate/tangent case, do not treat as a valid split.
            return result;
        }

        private static Curve CleanClosedCurve(Curve c, double tol)
        {
            var copy = c.DuplicateCurve();
            // Tiny chord/cut artifacts break extrusion, so remove only degenerate segments after cut + reclosure.
            try
            {
                // RemoveShortSegments returns false when nothing was removed; the untouched input
                // is then returned. A thrown error also returns the input.
                if (copy.RemoveShortSegments(Math.Max(tol * 10.0, 1e-6))) return copy;
            }
            catch
            {
            }
            return c;
        }

        // Glass bead, glass panes and grid muntins for one opening.
        // skipBead=true: no glass bead; glass and muntins use the boundary as given.
        // effectiveRows/Cols = 0 means no grid; a single pane is built.
        private static void BuildGlassAndMuntins(Curve glassBoundary, Plane pl, Vector3d az, double dir, double panelDepthNear,
            double frameDepth, Params p, double tol, Result result, bool skipBead, int effectiveRows, int effectiveCols)
        {
            // Example: glass 6 and min muntin 20 give bars 20 wide and 20 deep.
            double barWSash = Math.Max(p.GlassThickness * 2.0, p.MinMuntinWidth);    // muntin width at least glt*2
            double barDepth = Math.Max(p.GlassThickness, p.MinMuntinWidth);          // muntin depth at least glass thickness
            double sashBeadW = Math.Max(p.SashWidth, p.MinMuntinWidth);              // sash bead width at least minMuntinWidth
            double sashBeadDepth = Math.Max(p.SashDepth, p.MinMuntinWidth);          // sash bead depth at least minMuntinWidth
            double midDepth = panelDepthNear + frameDepth * 0.5;   // centerline plane depth

            // Rows and Cols count muntin lines, so there are one more panes than that in each
            // direction. The default of 1 gives a 2×2 grid, and 0 gives one pane.
            int gridRows = Math.Max(0, effectiveRows) + 1;
            int gridCols = Math.Max(0, effectiveCols) + 1;
            // Without skipBead the boundary is inset by the bead width; the inset curve bounds glass and muntins.
            Curve innerDivBoundary = skipBead ? glassBoundary : (OffsetInside(glassBoundary, pl, sashBeadW, tol) ?? glassBoundary);

            // Glass bead: ring between the boundary and the inset boundary.
            if (!skipBead && !ReferenceEquals(innerDivBoundary, glassBoundary))
            {
                // The bead is built only when there is no sash solid and the inset succeeded.
                // Otherwise the glass fills glassBoundary directly.
                var beadFace = glassBoundary.DuplicateCurve();
                beadFace.Translate(az * dir * BeadStartOffset());
                var beadSolid = ExtrudeSolid(beadFace, az * dir * sashBeadDepth, tol);
                double cut = Math.Max(tol * 10.0, sashBeadDepth * 0.001);
                var beadInnerFace = innerDivBoundary.DuplicateCurve();
                beadInnerFace.Translate(az * dir * (BeadStartOffset() - cut));
                var beadCutSolid = ExtrudeSolid(beadInnerFace, az * dir * (sashBeadDepth + 2.0 * cut), tol);
                if (beadSolid != null && beadCutSolid != null)
                {
                    var parts = Brep.CreateBooleanDifference(new[] { beadSolid }, new[] { beadCutSolid }, tol);
                    if (parts != null && parts.Length > 0) result.Muntins.AddRange(parts);
                    else result.Muntins.Add(beadSolid);
                }
                else if (beadSolid != null) result.Muntins.Add(beadSolid);
            }

            // No grid: a single pane.
            if (gridRows == 1 && gridCols == 1)
            {
                var baseGlassFace = innerDivBoundary.DuplicateCurve();
                baseGlassFace.Translate(az * dir * GlassStartOffset());
                var baseGlassSolid = ExtrudeSolid(baseGlassFace, az * dir * p.GlassThickness, tol);
                if (baseGlassSolid != null) result.Glass.Add(baseGlassSolid);
                return;
            }

            // Local flat coordinates on the panel plane.
            var localPlane = new Plane(pl.Origin + az * dir * panelDepthNear, pl.XAxis, pl.YAxis);
            var wxf2 = Transform.ChangeBasis(Plane.WorldXY, localPlane);
            var wxfInv = Transform.ChangeBasis(localPlane, Plane.WorldXY);

            var flatBBox = innerDivBoundary.GetBoundingBox(wxf2);
            if (!flatBBox.IsValid) return;
            double ow = flatBBox.Max.X - flatBBox.Min.X;
            double oh = flatBBox.Max.Y - flatBBox.Min.Y;

            double colStep = ow / gridCols;
            double rowStep = oh / gridRows;

            // Use Params.ColBreakPoints as uneven column X coordinates when their count matches;
            // otherwise keep even division.
            var colXs = new double[gridCols + 1];
            for (int i = 0; i <= gridCols; i++) colXs[i] = flatBBox.Min.X + i * colStep;
            // Break points apply only when there are exactly Cols of them. They are projected to
            // local X, sorted and clamped to the opening. They are not kept a bar width apart.
            if (p.ColBreakPoints != null && p.ColBreakPoints.Count == gridCols - 1)
            {
                var pts = p.ColBreakPoints
                    .Select(pt => { var x = pt; x.Transform(wxf2); return x.X; })
                    .OrderBy(x => x).ToList();
                for (int i = 1; i < gridCols; i++)
                    colXs[i] = Math.Max(flatBBox.Min.X, Math.Min(flatBBox.Max.X, pts[i - 1]));
            }

            // Glass outline in flat coordinates, intersected with each cell.
            var gbFlat = innerDivBoundary.DuplicateCurve();
            gbFlat.Transform(wxf2);

            // A cell whose glass is empty or under 15% of the cell in width or height is merged into the next column;
            // drewPiece marks which cells start a pane of their own.
            bool[,] drewPiece = new bool[gridRows, gridCols];

            for (int r = 0; r < gridRows; r++)
            {
                double? lastEndXForRow = null;   // start X carried over from a merged cell in this row
                for (int c = 0; c < gridCols; c++)
                {
                    drewPiece[r, c] = true;
                    // A carried-over start makes this pane span the merged previous cell plus this
                    // one. Each pane stops half a bar width short of interior grid lines to leave
                    // room for the muntin.
                    double x0 = lastEndXForRow ?? colXs[c] + (c > 0 ? barWSash * 0.5 : 0.0);
                    double x1 = colXs[c + 1] - (c < gridCols - 1 ? barWSash * 0.5 : 0.0);
                    double yb = flatBBox.Min.Y + r * rowStep + (r > 0 ? barWSash * 0.5 : 0.0);
                    double yt = flatBBox.Min.Y + (r + 1) * rowStep - (r < gridRows - 1 ? barWSash * 0.5 : 0.0);
                    var rect = new Rectangle3d(Plane.WorldXY,
                        new Point3d(x0, yb, 0), new Point3d(x1, yt, 0));
                    var brepsCol = CutGlassRect(rect, p.GlassThickness, GlassStartOffset(), out var bboxOut);
                    double fullColW = x1 - x0, fullRowH = yt - yb;
                    bool empty = brepsCol.Count == 0;
                    if (!empty)
                    {
                        double runW = bboxOut.Max.X - bboxOut.Min.X, runH = bboxOut.Max.Y - bboxOut.Min.Y;
                        empty = runW < fullColW * 0.15 || runH < fullRowH * 0.15;
                    }
                    // Example: in a 400-wide cell, glass 50 wide is 12.5%, so that cell is merged.
                    // The last column is never merged; if it is empty, it simply adds nothing.
                    if (empty && c < gridCols - 1)
                    {
                        lastEndXForRow = x0;
                        drewPiece[r, c + 1] = false;
                        continue;
                    }
                    lastEndXForRow = null;
                    result.Glass.AddRange(brepsCol);
                }
            }

            // Muntins: strips intersected with the glass outline, centered on the same plane as the glass.
            // A vertical muntin is skipped when no row starts a pane at that column.
            for (int c = 1; c < gridCols; c++)
            {
                bool drawn = false;
                for (int r = 0; r < gridRows; r++) if (drewPiece[r, c]) { drawn = true; break; }
                if (!drawn) continue;
                double cx = colXs[c];
                var rectF = new Rectangle3d(Plane.WorldXY,
                    new Point3d(cx - barWSash * 0.5, flatBBox.Min.Y, 0), new Point3d(cx + barWSash * 0.5, flatBBox.Max.Y, 0));
                result.Muntins.AddRange(CutGlassRect(rectF, barDepth, BarStartOffset(), out _));
            }
            for (int r = 1; r < gridRows; r++)
            {
                double cy = flatBBox.Min.Y + r * rowStep;
                var rectF = new Rectangle3d(Plane.WorldXY,
                    new Point3d(flatBBox.Min.X, cy - barWSash * 0.5, 0), new Point3d(flatBBox.Max.X, cy + barWSash * 0.5, 0));
                result.Muntins.AddRange(CutGlassRect(rectF, barDepth, BarStartOffset(), out _));
            }

            // The offsets are relative to a curve that already sits at panelDepthNear. Example:
            // near 12.5, span 25 and glass 6 give midDepth 25, an offset of 9.5, and glass from 22
            // to 28.
            double GlassStartOffset()    => midDepth - p.GlassThickness * 0.5 - panelDepthNear;
            double BarStartOffset() => midDepth - barDepth * 0.5 - panelDepthNear;
            double BeadStartOffset() => midDepth - sashBeadDepth * 0.5 - panelDepthNear;

            // Rectangle intersected with gbFlat, mapped back to world, moved to startOffset and extruded by thickness.
            // pieceBBox is the flat bounding box of the intersection, used for the empty-cell check.
            List<Brep> CutGlassRect(Rectangle3d rectFlat, double thickness, double startOffset, out BoundingBox pieceBBox) {
                var brepsTmp = new List<Brep>();
                pieceBBox = BoundingBox.Empty;
                var rectNur = rectFlat.ToNurbsCurve();
                Curve[] ints;
                // A failed intersection is treated as an empty cell.
                try { ints = Curve.CreateBooleanIntersection(rectNur, gbFlat, tol); }
                catch { ints = null; }
                if (ints == null || ints.Length == 0) return brepsTmp;
                foreach (var r in ints) {
                    if (r == null || !r.IsClosed) continue;
                    pieceBBox.Union(r.GetBoundingBox(true));
                    var wr = r.DuplicateCurve();
                    wr.Transform(wxfInv);
                    wr.Translate(az * dir * startOffset);
                    var b = ExtrudeSolid(wr, az * dir * thickness, tol);
                    if (b != null) brepsTmp.Add(b);
                }
                return brepsTmp;
            }
        }

        // Fan glass for a semicircular head: sash bead, one glass pane, an optional hub ring around the arc
        // center clipped to the opening, and RayCount radial muntins spread evenly over the arc.
        private static void BuildFanMuntins(Curve glassBoundary, Plane pl, Vector3d az, double dir, double panelDepthNear, double frameDepth,
            Params p, double tol, Result result)
        {
            // Unlike the grid builder, the fan always builds a bead, even inside a sash.
            double barWSash = Math.Max(p.SashWidth, p.MinMuntinWidth);             // sash bead at least minMuntinWidth
            double sashBeadDepth = Math.Max(p.SashDepth, p.MinMuntinWidth);        // sash bead at least minMuntinWidth
            double fanRayW = Math.Max(p.GlassThickness * 2.0, p.MinMuntinWidth);               // ray at least glt*2
            double fanRayDepth = Math.Max(p.GlassThickness, p.MinMuntinWidth);                 // ray depth at least glass thickness
            double midDepth = panelDepthNear + frameDepth * 0.5;             // centerline plane depth

            // Sash inset inner boundary (= glass edge) + sash bead.
            var innerDivBoundary = OffsetInside(glassBoundary, pl, barWSash, tol) ?? glassBoundary;
            // A failed inset means no bead, and the glass fills the whole boundary.
            if (!ReferenceEquals(innerDivBoundary, glassBoundary))
            {
                var sashBeadFace = glassBoundary.DuplicateCurve();
                sashBeadFace.Translate(az * dir * SashBeadStart());
                var sashBeadSolid = ExtrudeSolid(sashBeadFace, az * dir * sashBeadDepth, tol);
                double cut = Math.Max(tol * 10.0, sashBeadDepth * 0.001);
                var innerFace = innerDivBoundary.DuplicateCurve();
                innerFace.Translate(az * dir * (SashBeadStart() - cut));
                var innerCutSolid = ExtrudeSolid(innerFace, az * dir * (sashBeadDepth + 2.0 * cut), tol);
                if (sashBeadSolid != null && innerCutSolid != null)
                {
                    var parts = Brep.CreateBooleanDifference(new[] { sashBeadSolid }, new[] { innerCutSolid }, tol);
                    if (parts != null && parts.Length > 0) result.Muntins.AddRange(parts);
                    else result.Muntins.Add(sashBeadSolid);
                }
                else if (sashBeadSolid != null) result.Muntins.Add(sashBeadSolid);
            }

            // Glass: one pane on the inset boundary.
            var gFace = innerDivBoundary.DuplicateCurve();
            gFace.Translate(az * dir * GlassStartOffsetFan());
            var gSolid = ExtrudeSolid(gFace, az * dir * p.GlassThickness, tol);
            if (gSolid != null) result.Glass.Add(gSolid);

            // Arc of the outer boundary; the inner boundary's arc is used for angles and radius when available.
            var seg = DecomposeToSegments(glassBoundary, tol).Find(s => !(s is LineCurve));
            Arc arc;
            if (seg == null || !seg.TryGetArc(out arc, tol)) return;   // no arc (defensive) skip
            var arcGl = arc;
            {
                var innerSeg = DecomposeToSegments(innerDivBoundary, tol).Find(s => !(s is LineCurve));
                if (innerSeg != null && innerSeg.TryGetArc(out var shArc, tol)) arcGl = shArc;
            }
            // The hub ring is centered on the outer arc's center. Ray angles, ray ends and the hub
            // radius come from the inner arc.
            var center = arc.Center;
            Point3d startPt = arcGl.StartPoint, endPt = arcGl.EndPoint;
            // AngleOnCircle spans 0..2π.
            double angStart = AngleOnCircle(arcGl.Plane, arcGl.Center, startPt);
            // Angles lie in [0, 2π). Adding 2π when the end is lower keeps the sweep going
            // counterclockwise in the arc plane.
            double angEnd   = AngleOnCircle(arcGl.Plane, arcGl.Center, endPt);
            if (angEnd < angStart) angEnd += 2.0 * Math.PI;   // guarantee a positive span
            // Hub ring radius: 25% of the arc radius, only when wider than a ray.
            double hubRadius = p.HubRing ? arcGl.Radius * 0.25 : 0.0;
            // Example: inner radius 600 gives a hub of 150. With rays 20 wide the ring spans radii
            // 140–160, and the rays start at 160.
            if (p.HubRing && hubRadius > fanRayW)
            {
                var ringPlane = new Plane(center, arcGl.Plane.XAxis, arcGl.Plane.YAxis);
                Brep fanB = null;
                var ringCirc = new Circle(ringPlane, hubRadius + fanRayW * 0.5);
                var annCirc = new Circle(ringPlane, hubRadius - fanRayW * 0.5);
                Curve annFan = new ArcCurve(ringCirc);
                var annFanInner = new ArcCurve(annCirc);
                annFan.Translate(az * dir * MidMuntinStart());
                var fanSolid = ExtrudeSolid(annFan, az * dir * fanRayDepth, tol);
                double cut = Math.Max(tol * 10.0, fanRayDepth * 0.001);
                var fanFaceInner = annFanInner.DuplicateCurve();
                fanFaceInner.Translate(az * dir * (MidMuntinStart() - cut));
                var fanCutInner = ExtrudeSolid(fanFaceInner, az * dir * (fanRayDepth + 2.0 * cut), tol);
                if (fanSolid != null && fanCutInner != null)
                {
                    var parts = Brep.CreateBooleanDifference(new[] { fanSolid }, new[] { fanCutInner }, tol);
                    fanB = parts != null && parts.Length > 0 ? parts[0] : fanSolid;
                }
                else fanB = fanSolid;
                if (fanB != null)
                {
                    // Clip the ring to the glass opening.
                    var fanMask = innerDivBoundary.DuplicateCurve();
                    fanMask.Translate(az * dir * (MidMuntinStart() - cut));
                    var hubMask = ExtrudeSolid(fanMask, az * dir * (fanRayDepth + 2.0 * cut), tol);
                    // If the mask or the intersection fails, the unclipped ring is kept.
                    var framed = hubMask != null
                        ? Brep.CreateBooleanIntersection(new[] { fanB }, new[] { hubMask }, tol)
                        : null;
                    if (framed != null && framed.Length > 0) result.Muntins.AddRange(framed);
                    else result.Muntins.Add(fanB);
                }
            }

            // Rays evenly spaced over the arc, starting at the hub ring (or the center when there is none).
            double rayStartRadius = hubRadius > fanRayW ? hubRadius + fanRayW * 0.5 : 0.0;
            {
                // A RayCount of zero or below gives no rays.
                int rayCount = Math.Max(0, p.RayCount);
                for (int ri = 1; ri <= rayCount; ri++)
                {
                    // Rays divide the sweep into RayCount + 1 equal parts and never lie on the arc
                    // ends. Example: 3 rays on 0–180° sit at 45°, 90° and 135°.
                    double f = (double)ri / (rayCount + 1);
                    double ang = angStart + f * (angEnd - angStart);
                    var rayDir = Math.Cos(ang) * arcGl.Plane.XAxis + Math.Sin(ang) * arcGl.Plane.YAxis;
                    var rayStart = center + rayDir * rayStartRadius;
                    var rayEnd   = arcGl.Center + arcGl.Radius * rayDir;
                    var rayBar = BuildFanBar(rayStart, rayEnd);
                    if (rayBar != null) result.Muntins.Add(rayBar);
                }
            }

            double GlassStartOffsetFan()     => midDepth - p.GlassThickness * 0.5 - panelDepthNear;
            double SashBeadStart() => midDepth - sashBeadDepth * 0.5 - panelDepthNear;
            double MidMuntinStart() => midDepth - fanRayDepth * 0.5 - panelDepthNear;

            Brep BuildFanBar(Point3d a, Point3d b)
            {
                return BuildStraightBar(a, b, pl, az, dir, fanRayW, fanRayDepth, MidMuntinStart(), tol);
            }
        }

        // Straight strip: cross-section barW, centerline a→b, start at plane + startOffset along az*dir, thickness barDepth along az*dir.
        private static Brep BuildStraightBar(Point3d a, Point3d b, Plane pl, Vector3d az, double dir, double barW, double barDepth, double startOffset, double tol)
        {
            var dir2 = b - a;
            if (!dir2.Unitize()) return null;
            // The bar is widened in the wall plane, perpendicular to a→b. Coincident ends, or a
            // direction parallel to the normal, return null.
            var xJoinDir = Vector3d.CrossProduct(pl.Normal, dir2);
            if (!xJoinDir.Unitize()) return null;
            xJoinDir = xJoinDir * (barW * 0.5);
            var pc = new PolylineCurve(new[] { a + xJoinDir, b + xJoinDir, b - xJoinDir, a - xJoinDir, a + xJoinDir });
            pc.Translate(az * dir * startOffset);
            return ExtrudeSolid(pc, az * dir * barDepth, tol);
        }

        private static Brep AsBrep(GeometryBase geo)
        {
            // Other geometry types yield null, which Build reports as "not a surface/brep".
            if (geo is Brep b) return b;
            if (geo is Surface s) return s.ToBrep();
            if (geo is Extrusion e) return e.ToBrep();
            return null;
        }

        // Flip the plane so its Y axis points up.
        private static void NormalizePlaneUp(ref Plane pl)
        {
            // For a nearly horizontal plane, where the normal's Z is 0.999 or more, world Y serves
            // as "up".
            var refV = System.Math.Abs(pl.Normal.Z) < 0.999 ? Vector3d.ZAxis : Vector3d.YAxis;
            if (pl.YAxis * refV < 0) pl = new Plane(pl.Origin, -pl.XAxis, -pl.YAxis);  // flip both X and Y, normal unchanged
        }

        /// <summary>
        /// A valid index is used only if that face is planar. Otherwise, and for an index of -1,
        /// the face nearest the boundary start wins. Within 10*tol of the best distance, the face
        /// with the smaller |normal Z| wins. The chosen face can still be non-planar.
        /// </summary>
        private static BrepFace PickWallFace(Brep brep, int wallFaceIndex, Curve boundary, double tol)
        {
            if (wallFaceIndex >= 0 && wallFaceIndex < brep.Faces.Count)
            {
                var preferred = brep.Faces[wallFaceIndex];
                if (preferred.TryGetPlane(out _, tol))
                    return preferred;
            }

            if (brep.Faces.Count == 1) return brep.Faces[0];
            var probe = boundary.PointAtStart;
            BrepFace best = null;
            double bestDist = double.MaxValue;
            double bestVertical = double.MaxValue;
            foreach (var f in brep.Faces)
            {
                if (!f.ClosestPoint(probe, out var u, out var v)) continue;
                var p = f.PointAt(u, v);
                double d = p.DistanceTo(probe);
                var n = f.NormalAt(u, v);
                double nZ = n.IsValid ? Math.Abs(n.Z) : 1.0;
                bool improvesDistance = d < bestDist - (tol * 10.0);
                bool sameDistanceButCloserToWallPlane = d < bestDist + (tol * 10.0) && nZ < bestVertical;
                if (best == null || improvesDistance || sameDistanceButCloserToWallPlane)
                {
                    best = f;
                    bestDist = Math.Min(bestDist, d);
                    bestVertical = nZ;
                }
            }
            return best ?? brep.Faces[0];
        }

        // Shrink a closed planar curve inward by dist, handling convex and concave profiles.
        private static Curve OffsetInside(Curve outer, Plane pl, double dist, double tol)
        {
            // Preferred path: segment-wise offset with corners at neighbor intersections.
            var segOff = OffsetInsideSegmentwise(outer, pl, dist, tol);
            // Rhino's Offset is used only when the segment-wise inset fails. Both signs are tried,
            // because the inward side depends on curve direction. The smallest closed result
            // smaller than the outline is kept; null is returned if none qualifies.
            if (segOff != null) return segOff;
            double outerArea = ClosedArea(outer);
            Curve best = null;
            double bestArea = double.MaxValue;
            // Try both signs (offset could go outward instead of inward); keep the smallest closed result smaller than the outer.
            foreach (var d in new[] { dist, -dist })
            {
                Curve[] offs;
                try { offs = outer.Offset(pl, d, tol, CurveOffsetCornerStyle.Round); }
                catch { continue; }
                if (offs == null) continue;
                foreach (var o in offs)
                {
                    if (o == null || !o.IsClosed) continue;
                    double a = ClosedArea(o);
                    if (a <= tol) continue;
                    if (a >= outerArea - tol) continue; // Not smaller than outer = outward offset; skip.
                    if (a < bestArea) { bestArea = a; best = o; }
                }
            }
            return best;
        }

        // Inset the outline segment by segment: shift each line by dist along its inward normal and change each arc's
        // radius around its fixed center, then rebuild corners at the intersections of neighboring offset segments.
        private static Curve OffsetInsideSegmentwise(Curve outer, Plane pl, double dist, double tol)
        {
            // Fewer than three segments, or any pair of neighbors that do not intersect after the
            // shift, returns null.
            var segs = DecomposeToSegments(outer, tol);
            if (segs.Count < 3) return null;
            // Interior reference point: area centroid when inside outer; otherwise bbox center.
            Point3d center;
            var massOut = AreaMassProperties.Compute(outer);
            if (massOut != null && outer.Contains(massOut.Centroid, pl, tol) == PointContainment.Inside)
                center = massOut.Centroid;
            else
            {
                var bb = outer.GetBoundingBox(true);
                center = 0.5 * (bb.Min + bb.Max);
            }

            // Offset each segment: arcs keep their center with a new radius, lines move parallel.
            var offs = new List<Curve>();
            foreach (var c in segs)
            {
                if (c is ArcCurve ac)
                {
                    var arc0 = ac.Arc;
                    // The arc shrinks when the interior point is nearer the arc center than the
                    // arc midpoint is, as for an arched head seen from inside.
                    double r = (center - arc0.Center).Length < (arc0.MidPoint - arc0.Center).Length
                        ? arc0.Radius - dist   // interior point within the radius → radius shrinks
                        : arc0.Radius + dist;
                    if (r <= tol) return null;
                    offs.Add(new ArcCurve(new Arc(arc0.Plane, r, arc0.Angle)));
                }
                else
                {
                    var mid = c.PointAt(c.Domain.Mid);
                    var d = c.PointAtEnd - c.PointAtStart;
                    d.Unitize();
                    var perp = Vector3d.CrossProduct(d, pl.Normal);
                    perp.Unitize();
                    if (perp * (center - mid) < 0) perp = -perp;  // Orient inward.
                    var v = perp * dist;
                    offs.Add(new LineCurve(c.PointAtStart + v, c.PointAtEnd + v));
                }
            }
            int n = offs.Count;
            var ptsShifted = new Point3d[n];
            for (int i = 0; i < n; i++)
            {
                var op = offs[i]; var on = offs[(i + 1) % n];
                // Each corner is the crossing of neighbor i with neighbor i+1 nearest to the end
                // of segment i. Example: a 1000×800 rectangle inset by 50 gives a 900×700
                // rectangle.
                var pts = Intersection.CurveCurve(op, on, tol, tol);
                if (pts == null || pts.Count == 0) return null;
                var opEnd = op.PointAtEnd;
                double best = double.MaxValue;
                Point3d bestPt = opEnd;
                foreach (var e2 in pts) { double dd = e2.PointA.DistanceTo(opEnd); if (dd < best) { best = dd; bestPt = e2.PointA; } }
                ptsShifted[i] = bestPt;
            }
            var mixed = new List<Curve>();
            for (int i = 0; i < n; i++)
            {
                var prev = ptsShifted[(i - 1 + n) % n];
                var cur = ptsShifted[i];
                var offsetArc = offs[i] as ArcCurve;
                if (offsetArc != null)
                {
                    // Same arc at the new radius, trimmed to the corner points on both sides.
                    var baseArc = offsetArc.Arc;
                    var basePlane = baseArc.Plane;
                    var arcCenter = baseArc.Center;
                    double r = baseArc.Radius;
                    double a0 = AngleOnCircle(basePlane, arcCenter, prev);
                    double a1 = AngleOnCircle(basePlane, arcCenter, cur);
                    if (a1 < a0) a1 += 2 * Math.PI;
                    // The arc is rebuilt from the previous corner to this corner, counterclockwise
                    // in its plane.
                    var newArc = new Arc(basePlane, r, a1 - a0);
                    newArc.Transform(Transform.Rotation(a0, basePlane.Normal, arcCenter));
                    if (!newArc.IsValid) return null;
                    mixed.Add(new ArcCurve(newArc));
                }
                else
                {
                    mixed.Add(new LineCurve(prev, cur));
                }
            }
            var joined = Curve.JoinCurves(mixed, tol);
            if (joined == null || joined.Length != 1 || !joined[0].IsClosed) return null;
            return CleanClosedCurve(joined[0], tol);
        }

        private static double AngleOnCircle(Plane pl, Point3d center, Point3d pt)
        {
            var v = pt - center;
            double vx = v * pl.XAxis;
            double vy = v * pl.YAxis;
            double a = Math.Atan2(vy, vx);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        private static double ClosedArea(Curve c)
        {
            // The area is 0 when mass properties fail, so such offsets are skipped by the a <= tol
            // test.
            var mp = AreaMassProperties.Compute(c);
            return mp != null ? mp.Area : 0.0;
        }

        // Closed curve extruded along vec into a capped solid with outward orientation.
        private static Brep ExtrudeSolid(Curve c, Vector3d vec, double tol)
        {
            var srf = Surface.CreateExtrusion(c.DuplicateCurve(), vec);
            if (srf == null) return null;
            var brp = srf.ToBrep();
            if (brp == null) return null;
            // If capping fails, the open extrusion is returned.
            var capped = brp.CapPlanarHoles(tol);
            if (capped != null) brp = capped;
            // An inward-facing solid is flipped so booleans get outward normals.
            if (brp.SolidOrientation == BrepSolidOrientation.Inward) brp.Flip();
            return brp;
        }

        public class Params
        {
            public WindowType Type;
            public int Rows = 1;
            public int Cols = 1;
            public int Divisions = 1;              // Number of side-by-side divisions.
            public HingeDir Hinge;
            public double FrameWidth;
            public double FrameDepth;
            public double SashWidth;
            public double SashDepth;
            public double GlassThickness;
            public double MinMuntinWidth;
            public bool HorizontalSplit;       // Split off a fixed top piece above a mullion.
            public double TopSplitDistance;     // Top split distance from the inner opening top, measured in Y.
            public double SpringOffset;        // Mullion offset below the springline for arched openings, in Y.
            public ArcStyle ArcStyle;          // Style of a semicircular top piece.
            public List<Point3d> ColBreakPoints;  // Uneven column split points (one per muntin column); used when the count matches.
            public int RayCount = 3;          // Number of radial fan muntins.
            public bool HubRing = true;       // Hub ring around the fan center.
            public double OpenPercent;         // Opening amount in percent (0-100).

            /// <summary>
            /// MemberwiseClone shares the ColBreakPoints list between the copies.
            /// </summary>
            public Params Clone() => (Params)MemberwiseClone();  // Shallow copy.
        }

        public class Result
        {
            public List<Brep> Frame = new List<Brep>();
            public List<Brep> Sash = new List<Brep>();
            public List<Brep> Glass = new List<Brep>();
            public List<Brep> Muntins = new List<Brep>();

            /// <summary>
            /// The order is Frame, Sash, Glass, Muntins.
            /// </summary>
            public List<Brep> All()
            {
                var a = new List<Brep>();
                a.AddRange(Frame); a.AddRange(Sash); a.AddRange(Glass); a.AddRange(Muntins);
                return a;
            }
        }
    }
}
