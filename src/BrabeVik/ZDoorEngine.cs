using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// SingleSwing has the same value as Single, so Build's test against SingleSwing also takes Single.
/// Any other value, i.e. Double, builds two leaves.
/// </summary>
public enum DoorType { Single, Double, SingleSwing = Single }
public enum DoorHingeDir { Left, Right }
public enum DoorSwingDir { In, Out }
public enum SidelightMode { None, Left, Right, Both }
public enum HandleStyle { None, Lever, RoundPull, CShapePull, LadderPull, LShapePull }

/// <summary>
/// Door builder: turns (wall surface, base point, door parameters) into build
/// geometry. That is a frame of extruded rectangular bars around the door
/// opening and any fixed lites, fixed glass for sidelights and transom, one or
/// two door leaves (panel, optional glass lite, handle hardware on both faces)
/// rotated open about the hinge edge, and a transient through-cut solid for
/// recessing the opening into the wall. Every solid is normalized via
/// CapPlanarHoles + Flip-when-inward.
/// </summary>
public static class ZDoorEngine
{
    // Minimum visible glass thickness in inches, applied when GlassThickness
    // is below this (or zero), so the glass never vanishes.
    private const double MinGlassThicknessInches = 0.001;

    // Handle inset in inches from the lock-side edge of the leaf.
    private const double HandleEdgeInset = 2.0;

    // Lever hardware (inches): a round rosette flush on the leaf face and a
    // stepped lever bar, a short tall block at the rosette followed by a
    // longer, thinner bar. Every dimension scales with InchToModel.
    private const double LeverRosetteDiameter = 1.5;
    private const double LeverRosetteDepth = 0.2;
    private const double LeverBarLength = 4.0;
    private const double LeverBarWidth = 0.5;
    private const double LeverBarHeightNear = 1.5;
    private const double LeverBarHeightFar = 0.5;
    private const double LeverBarNearStepLength = 0.5;

    // Round pull: a tube standing off the face, with 90° bends at both ends
    // returning to the face.
    private const double RoundPullDefaultLength = 9.0;
    private const double RoundPullDiameter = 1.0;
    private const double RoundPullReach = 2.5;
    private const double RoundPullFilletRadius = 1.25;

    // C-shape pull: a tube with four 90° bends that also reaches sideways.
    private const double CShapePullDefaultLength = 8.0;
    private const double CShapePullDiameter = 1.0;
    private const double CShapePullReach = 3.25;
    private const double CShapePullFilletRadius = 1.25;

    // Ladder pull: a straight vertical bar held off the face by two stubs.
    internal const double LadderPullDefaultLength = 66.0;
    private const double LadderPullDiameter = 1.0;
    private const double LadderPullStubDiameter = 0.8;
    private const double LadderPullStubLength = 2.5;
    private const double LadderPullStubInsetFraction = 0.1;

    // L-shape pull: a vertical leg and a horizontal foot running toward the
    // hinge side, each held off the face by stubs near their ends.
    private const double LShapePullDefaultLength = 30.0;
    private const double LShapePullFootEndInset = 2.5; // foot end clearance from the hinge edge
    private const double LShapePullStubEndInset = 2.5; // stub inset from the leg/foot ends

    public class Params
    {
        public DoorType Type;                // SingleSwing or DoubleSwing
        public double Width, Height;         // overall opening (includes frame), in model units
        public double FrameWidth;            // frame member width, 0 = no frame
        public double FrameDepth;            // frame depth in model units
        public double PanelThickness;        // door panel / leaf thickness
        public DoorHingeDir Hinge;           // Left/Right hinge (double: left leaf gets Left hinge, right gets Right hinge)
        public DoorSwingDir Swing;           // side the leaves open toward
        public double OpenPercent;           // 0 = closed, 100 = fully swung open 90 degrees, else linear
        public bool HasGlass;                // true = glass lite in each leaf
        public double GlassThickness;        // glass thickness, clamped to a small minimum
        public double GlassInsetLeft, GlassInsetRight, GlassInsetTop, GlassInsetBottom;
        public bool HasTransom;              // true = fixed transom light
        public double TransomHeight;         // > 0 = transom lite height above the door head
        public SidelightMode Sidelight;      // None/Left/Right/Both fixed side lites
        public double SidelightWidth;        // > 0 = side lite width beside the door opening
        public HandleStyle Handle;           // None/Lever/RoundPull/CShapePull/LadderPull/LShapePull
        public double HandleHeight;          // handle height above the bottom of the leaf, in model units
        public double PullLength;            // optional pull length in inches (0 = the style's default)
        public double InchToModel = 1.0;
    }

    public class Result
    {
        public List<Brep> Frame = new();
        public List<Brep> Panel = new();
        public List<Brep> Glass = new();
        public List<Brep> Handle = new();
        /// <summary>
        /// Returns a new list in the order Frame, Panel, Glass, Handle. Adding to it does not
        /// change the result's own lists.
        /// </summary>
        public List<Brep> All()
        {
            var all = new List<Brep>();
            all.AddRange(Frame); all.AddRange(Panel); all.AddRange(Glass); all.AddRange(Handle);
            return all;
        }
    }

    public static Result Build(GeometryBase wallGeo, int wallFaceIndex, Point3d basePoint, Params p, double tol, out string? warn)
    {
        warn = null;
        var result = new Result();

        var brep = AsBrep(wallGeo);
        if (brep is null || brep.Faces.Count == 0) { warn = "wall is not a surface/brep"; return result; }

        var face = PickWallFace(brep, wallFaceIndex, basePoint, tol);
        if (!face.TryGetPlane(out var wall, tol)) { warn = "wall surface is not planar (skipped)"; return result; }
        if (p.Width <= tol || p.Height <= tol) { warn = "width/height must be positive (skipped)"; return result; }

        // door plane: wall normal kept, opening's vertical direction = world Z
        // projected onto the wall plane.
        var vert = Vector3d.ZAxis - Vector3d.ZAxis * wall.Normal * wall.Normal;
        // vert is world Z with its component along the wall normal removed. It is near zero when
        // the wall is horizontal, for example a floor with normal (0,0,1).
        if (vert.Length < 1e-6 || !vert.Unitize()) { warn = "wall is horizontal - no vertical direction for the door (skipped)"; return result; }
        // Because vert is perpendicular to the normal, this is already close to unit length.
        // Unitize only fails if vert collapsed.
        var horiz = Vector3d.CrossProduct(wall.Normal, vert);
        if (!horiz.Unitize()) { warn = "could not derive horizontal axis (skipped)"; return result; }

        var pf = new Plane(wall.Origin, horiz, vert);
        // match the wall face's normal
        var surfNormal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
        // A plane's Z is X cross Y, so negating the X axis reverses Z and keeps Y pointing up. Z
        // then agrees with the face's own normal, sampled at the middle of its domain, which
        // TryGetPlane may not preserve.
        if (surfNormal.IsValid && surfNormal * pf.ZAxis < 0) pf = new Plane(wall.Origin, -horiz, vert);
        var zAxis = pf.ZAxis;

        // X = horizontal along wall, Y = vertical along wall, Z = wall normal.
        var w2l = Transform.ChangeBasis(Plane.WorldXY, pf); // world -> plane-local
        var l2w = Transform.ChangeBasis(pf, Plane.WorldXY); // plane-local -> world

        // basePoint is the bottom centre of the door opening in plane-local terms. With local X 10
        // and Width 36, the door spans X -8 to 28, and it runs from the base point's Y up by
        // Height.
        var localBase = basePoint; localBase.Transform(w2l);
        double lx0 = localBase.X - p.Width * 0.5;
        double lx1 = localBase.X + p.Width * 0.5;
        double ly0 = localBase.Y;
        double ly1 = localBase.Y + p.Height;

        double w = Math.Max(0, p.FrameWidth);
        bool hasFrame = w > tol;
        bool hasLeft = p.Sidelight is SidelightMode.Left or SidelightMode.Both;
        bool hasRight = p.Sidelight is SidelightMode.Right or SidelightMode.Both;
        double sideWidth = Math.Max(0, p.SidelightWidth);
        bool hasLeftLite = hasLeft && sideWidth > tol;
        bool hasRightLite = hasRight && sideWidth > tol;
        bool hasTransom = p.HasTransom && p.TransomHeight > tol;
        // The fixed extents include the lites, e.g. lx0 -8 with a 12 wide left lite gives fixedLx0
        // -20. A lite or transom only counts when its size exceeds tol; a mode alone is not
        // enough.
        double fixedLx0 = hasLeftLite ? lx0 - sideWidth : lx0;
        double fixedLx1 = hasRightLite ? lx1 + sideWidth : lx1;
        double fixedLy1 = hasTransom ? ly1 + p.TransomHeight : ly1;

        // Frame: extruded rectangular bars around the door opening and each fixed lite.
        if (hasFrame && p.FrameDepth > tol)
        {
            var frameBars = new List<Brep>();

            void AddBar(double bx0, double by0, double bx1, double by1)
            {
                if (bx1 - bx0 <= tol || by1 - by0 <= tol) return;
                // The rectangle lies in the wall-face plane and is extruded along -zAxis, opposite
                // the face normal, by FrameDepth.
                var bar = ExtrudeSolid(RectAt(bx0, by0, bx1, by1, pf, l2w), zAxis * -1.0 * p.FrameDepth, tol);
                if (bar is not null) frameBars.Add(bar);
            }

            // main door opening
            AddBar(lx0, ly0, lx0 + w, fixedLy1);
            // The two main stiles sit inside the door width and run from the sill to fixedLy1, so
            // they also separate the door from the sidelights and the transom. No rail is ever
            // placed along the sill of the door opening itself.
            AddBar(lx1 - w, ly0, lx1, fixedLy1);
            // sidelight outer stiles
            if (hasLeftLite) AddBar(fixedLx0, ly0, fixedLx0 + w, fixedLy1);
            if (hasRightLite) AddBar(fixedLx1 - w, ly0, fixedLx1, fixedLy1);

            if (hasLeftLite)
            {
                // These rails fill only between the lite's outer stile and the main stile's outer
                // edge at lx0, so they never overlap the stiles.
                AddBar(fixedLx0 + w, ly0, lx0, ly0 + w);                // sill rail span
                if (!hasTransom) AddBar(fixedLx0 + w, ly1 - w, lx0, ly1); // doorhead rail span (only when no transom lite)
            }
            if (hasRightLite)
            {
                AddBar(lx1, ly0, fixedLx1 - w, ly0 + w);
                if (!hasTransom) AddBar(lx1, ly1 - w, fixedLx1 - w, ly1);
            }

            // doorhead rail when there is no transom lite
            if (!hasTransom) AddBar(lx0 + w, ly1 - w, lx1 - w, ly1);
            else
            {
                // transom lite enclosed by a rail at the door head and one at the top
                if (hasLeftLite)
                {
                    AddBar(fixedLx0 + w, ly1 - w, lx0, ly1);             // door-head-level rail over the left lite
                    AddBar(fixedLx0 + w, fixedLy1 - w, lx0, fixedLy1);   // top rail at fixedLy1
                }
                // With a transom, the door-head rail still sits at ly1 - w to ly1. The transom
                // glass starts at ly1 with no bottom inset.
                AddBar(lx0 + w, ly1 - w, lx1 - w, ly1);                  // door-head rail (span between stiles)
                AddBar(lx0 + w, fixedLy1 - w, lx1 - w, fixedLy1);        // top rail (span between stiles)
                if (hasRightLite)
                {
                    AddBar(lx1, ly1 - w, fixedLx1 - w, ly1);             // door-head-level rail over the right lite
                    AddBar(lx1, fixedLy1 - w, fixedLx1 - w, fixedLy1);   // top rail at fixedLy1
                }
            }

            result.Frame.AddRange(frameBars);
        }

        // opening the door leaf(s) fill: inside the frame stiles, up to the
        // underside of the door-head rail.
        double lo0 = hasFrame ? lx0 + w : lx0;
        // The leaf is shrunk by the stiles and the head rail whenever FrameWidth exceeds tol, even
        // if FrameDepth is too small for any bars to be built. The leaf always reaches down to
        // ly0.
        double lo1 = hasFrame ? lx1 - w : lx1;
        double llo1 = hasFrame ? ly1 - w : ly1;
        var opening = RectAt(lo0, ly0, lo1, llo1, pf, l2w);

        // This centres the leaf in the frame depth. With FrameDepth 5 and PanelThickness 1.75,
        // zOff is 1.625 and the leaf occupies 1.625 to 3.375 behind the face.
        double zOff = p.FrameDepth * 0.5 - p.PanelThickness * 0.5;

        if (p.Type == DoorType.SingleSwing)
        {
            // p.Hinge only matters for a single leaf. A double door always hinges its leaves on
            // the outer jambs.
            BuildLeaf(opening, wall, pf, zAxis, -1.0, zOff, p, p.Hinge, tol, result);
        }
        else // DoubleSwing — two independent leaves, split at the opening midline
        {
            // Each leaf gets exactly half of the inner opening. There is no gap or meeting stile
            // between them.
            var mid = 0.5 * (lo0 + lo1);
            var opening0 = RectAt(lo0, ly0, mid, llo1, pf, l2w);
            var opening1 = RectAt(mid, ly0, lo1, llo1, pf, l2w);
            // Left leaf hinged LEFT; right leaf hinged RIGHT with its glass
            // insets mirrored.
            BuildLeaf(opening0, wall, pf, zAxis, -1.0, zOff, p, DoorHingeDir.Left, tol, result);
            // The mirrored copy makes GlassInsetLeft apply at the hinge side of both leaves, so
            // the two lites are symmetric about the midline.
            BuildLeaf(opening1, wall, pf, zAxis, -1.0, zOff, MirrorGlassInset(p), DoorHingeDir.Right, tol, result);
        }

        // fixed glass in the sidelights and transom
        if (hasLeftLite)
            AddFixedGlass(fixedLx0, ly0, lx0, ly1, w, 0, w, w, pf, l2w, zAxis, -1.0, p, tol, result);
        if (hasRightLite)
            AddFixedGlass(lx1, ly0, fixedLx1, ly1, 0, w, w, w, pf, l2w, zAxis, -1.0, p, tol, result);
        if (hasTransom)
        {
            if (hasLeftLite) AddFixedGlass(fixedLx0, ly1, lx0, fixedLy1, w, 0, 0, w, pf, l2w, zAxis, -1.0, p, tol, result);
            // The transom over the door spans the full door width. Its bottom inset is 0 because
            // the door-head rail lies below ly1.
            AddFixedGlass(lx0, ly1, lx1, fixedLy1, w, w, 0, w, pf, l2w, zAxis, -1.0, p, tol, result);
            if (hasRightLite) AddFixedGlass(lx1, ly1, fixedLx1, fixedLy1, 0, w, 0, w, pf, l2w, zAxis, -1.0, p, tol, result);
        }

        return result;
    }

    // A fixed lite: the given rectangle inset by the frame on the requested
    // sides, set at about the middle of the frame depth.
    private static void AddFixedGlass(double lx0, double ly0, double lx1, double ly1, double insetLeft, double insetRight, double insetBottom, double insetTop, Plane pf, Transform f2w, Vector3d zAxis, double dirSgn, Params p, double tol, Result result)
    {
        double iLx0 = lx0 + Math.Max(0, insetLeft);
        double iLx1 = lx1 - Math.Max(0, insetRight);
        double iLy0 = ly0 + Math.Max(0, insetBottom);
        double iLy1 = ly1 - Math.Max(0, insetTop);
        // This skips the lite when the frame insets use up its rectangle, e.g. a sidelight no
        // wider than two frame widths.
        if (iLx1 - iLx0 <= tol || iLy1 - iLy0 <= tol) return;

        // The floor scales with units. With InchToModel 25.4 the minimum is 0.0254 model units.
        double gt = Math.Max(p.GlassThickness, MinGlassThicknessInches * p.InchToModel);
        // This centres the glass in the frame depth, in the same way as the leaf.
        double zOff = p.FrameDepth * 0.5 - gt * 0.5;

        var gRect = RectAt(iLx0, iLy0, iLx1, iLy1, pf, f2w);
        gRect.Translate(zAxis * dirSgn * zOff);
        var glass = ExtrudeSolid(gRect, zAxis * dirSgn * gt, tol);
        if (glass is not null) result.Glass.Add(glass);
    }

    /// <summary>
    /// Transient solid for recessing the door into the wall — the full opening
    /// (including sidelights and transom) extruded along the wall normal,
    /// oversized in both directions so it always cuts through the wall.
    /// </summary>
    public static Brep? BuildCutSolid(GeometryBase wallGeo, int wallFaceIndex, Point3d basePoint, Params p, double tol)
    {
        var brep = AsBrep(wallGeo);
        if (brep is null || brep.Faces.Count == 0) return null;
        if (p.Width <= tol || p.Height <= tol) return null;

        // These steps repeat Build's derivation of the door plane and extents. If either copy
        // changes, the cut no longer lines up with the built frame.
        var face = PickWallFace(brep, wallFaceIndex, basePoint, tol);
        if (!face.TryGetPlane(out var wall, tol)) return null;
        var vert = Vector3d.ZAxis - Vector3d.ZAxis * wall.Normal * wall.Normal;
        if (vert.Length < 1e-6 || !vert.Unitize()) return null;
        var horiz = Vector3d.CrossProduct(wall.Normal, vert);
        if (!horiz.Unitize()) return null;
        var pf = new Plane(wall.Origin, horiz, vert);
        var surfNormal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
        if (surfNormal.IsValid && surfNormal * pf.ZAxis < 0) pf = new Plane(wall.Origin, -horiz, vert);
        var zAxis = pf.ZAxis;

        var w2l = Transform.ChangeBasis(Plane.WorldXY, pf);
        var l2w = Transform.ChangeBasis(pf, Plane.WorldXY);
        var localBase = basePoint; localBase.Transform(w2l);
        double lx0 = localBase.X - p.Width * 0.5;
        double lx1 = localBase.X + p.Width * 0.5;
        double ly0 = localBase.Y;
        double ly1 = localBase.Y + p.Height;
        double extendedLx0 = lx0;
        double extendedLx1 = lx1;
        double w = Math.Max(0, p.SidelightWidth);
        if (p.Sidelight == SidelightMode.Left || p.Sidelight == SidelightMode.Both)
        {
            if (w > tol) extendedLx0 -= w;
        }
        if (p.Sidelight == SidelightMode.Right || p.Sidelight == SidelightMode.Both)
        {
            if (w > tol) extendedLx1 += w;
        }
        double extendedLy1 = p.HasTransom && p.TransomHeight > tol ? ly1 + p.TransomHeight : ly1;
        var pocket = RectAt(extendedLx0, ly0, extendedLx1, extendedLy1, pf, l2w);
        // For a 36 by 80 opening the depth is 80 * 4 + 1 = 321. The cut only has to exceed the
        // wall thickness, so it scales with the opening instead of reading the wall.
        double depth = Math.Max(extendedLx1 - extendedLx0, extendedLy1 - ly0) * 4 + 1; // wall through-cut.
        // The rectangle is moved out by depth and then extruded back by twice that, so the solid
        // spans plus and minus depth about the wall plane.
        var offset = pocket.DuplicateCurve();
        offset.Translate(zAxis * depth);
        return ExtrudeSolid(offset, zAxis * -2 * depth, tol);
    }

    private static void BuildLeaf(Curve opening, Plane pl, Plane pf, Vector3d zAxis, double dir, double zOff, Params p, DoorHingeDir hinge, double tol, Result result)
    {
        var leafRect = opening.DuplicateCurve();
        // Only the leaf rectangle is moved here. The bands and glass below are rebuilt from
        // unshifted local coordinates and move by zOff themselves.
        if (Math.Abs(zOff) > tol) leafRect.Translate(zAxis * dir * zOff);

        var w2lLocal = Transform.ChangeBasis(Plane.WorldXY, pf);
        var l2wLocal = Transform.ChangeBasis(pf, Plane.WorldXY);
        // A translation along Z leaves local X and Y unchanged, so bb gives the opening's in-plane
        // extents whether or not the shift above ran.
        var bb = leafRect.GetBoundingBox(w2lLocal);

        // Door leaf: with a glass lite the panel is built as four bands around
        // the lite and the glass is centered in the panel thickness; without
        // one it is a single solid panel.
        var panelPieces = new List<Brep>();
        void AddBand(double bx0, double by0, double bx1, double by1)
        {
            if (bx1 - bx0 <= tol || by1 - by0 <= tol) return;
            var band = RectAt(bx0, by0, bx1, by1, pf, l2wLocal);
            band.Translate(zAxis * dir * zOff);
            var piece = ExtrudeSolid(band, zAxis * dir * p.PanelThickness, tol);
            if (piece is not null) panelPieces.Add(piece);
        }
        Brep? glassBrep = null;
        bool hasGlassLite = false;
        double glLx0 = 0, glLx1 = 0, glLy0 = 0, glLy1 = 0;
        if (p.HasGlass)
        {
            glLx0 = bb.Min.X + Math.Max(0, p.GlassInsetLeft);
            glLx1 = bb.Max.X - Math.Max(0, p.GlassInsetRight);
            glLy0 = bb.Min.Y + Math.Max(0, p.GlassInsetBottom);
            glLy1 = bb.Max.Y - Math.Max(0, p.GlassInsetTop);
            // When the insets meet or cross, the leaf falls back to one solid panel and HasGlass
            // has no effect.
            hasGlassLite = glLx1 - glLx0 > tol && glLy1 - glLy0 > tol;
            if (hasGlassLite)
            {
                var glassRect = RectAt(glLx0, glLy0, glLx1, glLy1, pf, l2wLocal);
                // glass thickness floored at the minimum, centered in the panel.
                double gt = Math.Max(p.GlassThickness, MinGlassThicknessInches * p.InchToModel);
                double gZOff = zOff + (p.PanelThickness - gt) * 0.5;
                var gRect = glassRect.DuplicateCurve();
                gRect.Translate(zAxis * dir * gZOff);
                glassBrep = ExtrudeSolid(gRect, zAxis * dir * gt, tol);
            }
        }

        if (hasGlassLite)
        {
            // Four panel bands around the lite.
            AddBand(bb.Min.X, bb.Min.Y, bb.Max.X, glLy0);              // bottom band
            AddBand(bb.Min.X, glLy1, bb.Max.X, bb.Max.Y);              // top band
            AddBand(bb.Min.X, glLy0, glLx0, glLy1);                    // left band
            AddBand(glLx1, glLy0, bb.Max.X, glLy1);                    // right band
        }
        // Without a glass lite the leaf is one whole panel.
        if (!hasGlassLite)
        {
            var panelPiece = ExtrudeSolid(leafRect, zAxis * dir * p.PanelThickness, tol);
            // If the whole-panel extrusion fails, the leaf adds nothing, not even hardware.
            if (panelPiece is null) return;
            panelPieces.Add(panelPiece);
        }
        // If there is no panel and no glass, nothing is added and the hardware is skipped.
        if (panelPieces.Count == 0 && glassBrep is null) return;

        // Hardware: placed near the lock-side edge of the leaf and built on
        // both faces. When there is no panel at the lock side (no thickness,
        // or glass running to the edge) it mounts on the glass instead.
        var w2lHw = Transform.ChangeBasis(Plane.WorldXY, pf);
        var bbHw = leafRect.GetBoundingBox(w2lHw);

        // With a Left hinge the lock edge is Max.X and hv is -1, so the handle moves 2 in toward
        // the hinge. A leaf spanning local X 0 to 34 at InchToModel 1 gives handleX 32.
        double lockEdgeX = hinge == DoorHingeDir.Left ? bbHw.Max.X : bbHw.Min.X;
        double hingeEdgeX = hinge == DoorHingeDir.Left ? bbHw.Min.X : bbHw.Max.X;
        double hv = hinge == DoorHingeDir.Left ? -1.0 : 1.0;
        double handleX = lockEdgeX + hv * HandleEdgeInset * p.InchToModel;
        double handleY = bbHw.Min.Y + Math.Max(0, p.HandleHeight);
        var handlePt = pf.PointAt(handleX, handleY);
        // This is the distance from the handle to the hinge edge in inches, minus the foot
        // clearance: 32 - 0 - 2.5 = 29.5. It can be negative on a narrow leaf, and BuildLShapePull
        // floors it at tol.
        double footRun = Math.Abs(hingeEdgeX - handleX) / p.InchToModel - LShapePullFootEndInset;
        // This is the space above the handle in inches. It caps the L-shape leg so the leg stays
        // within the leaf height.
        double headroom = Math.Max((bbHw.Max.Y - handleY) / p.InchToModel, tol);
        double lockGlassInset = hinge == DoorHingeDir.Left ? p.GlassInsetRight : p.GlassInsetLeft;
        // For the right leaf of a double door, p arrives with its insets already swapped, so the
        // lock side reads the mirrored value.
        bool onGlass = p.PanelThickness <= tol || (p.HasGlass && hasGlassLite && lockGlassInset <= tol);
        double mountThickness = onGlass ? Math.Max(p.GlassThickness, MinGlassThicknessInches * p.InchToModel) : p.PanelThickness;
        // On glass, the front mount face equals the glass lite's front face, zOff + (panel -
        // glass) / 2. This matches the offset used when building the lite.
        double frontDepth = onGlass ? zOff + (p.PanelThickness - mountThickness) * 0.5 : zOff;
        double backDepth = frontDepth + mountThickness;
        // With a Left hinge this is -X, pointing from the lock edge back toward the hinge.
        var barAxis = pf.XAxis * hv; // toward the hinge side
        // The fallback arm also covers Lever and None, which ignore pullLength.
        double defaultPullLength = p.Handle switch
        {
            HandleStyle.RoundPull => RoundPullDefaultLength,
            HandleStyle.LadderPull => LadderPullDefaultLength,
            HandleStyle.LShapePull => LShapePullDefaultLength,
            _ => CShapePullDefaultLength,
        };
        double pullLength = p.PullLength > tol ? p.PullLength : defaultPullLength;
        // Only the L-shape leg is capped. The other pulls are centred on the handle point and can
        // extend past the leaf.
        if (p.Handle == HandleStyle.LShapePull) pullLength = Math.Min(pullLength, headroom);

        var hardware = new List<Brep>();
        // HandleStyle.None has no case in BuildOneHandleStyle, so both calls return empty lists.
        hardware.AddRange(BuildOneHandleStyle(p.Handle, handlePt, pf, zAxis, dir, frontDepth, tol, p.InchToModel, barAxis, pullLength, footRun, false));
        hardware.AddRange(BuildOneHandleStyle(p.Handle, handlePt, pf, zAxis, dir, backDepth, tol, p.InchToModel, barAxis, pullLength, footRun, true));

        // Open the whole leaf — panel, glass and hardware — about the hinge
        // edge by OpenPercent of 90°.
        double openFrac = Math.Clamp(p.OpenPercent, 0, 100) / 100.0;
        if (openFrac > 0)
        {
            var w2lAll = Transform.ChangeBasis(Plane.WorldXY, pf);
            var bbAll = leafRect.GetBoundingBox(w2lAll);
            double hingeJambLocalX = hinge == DoorHingeDir.Left ? bbAll.Min.X : bbAll.Max.X;
            double pivotLockJambLocalX = hinge == DoorHingeDir.Left ? bbAll.Max.X : bbAll.Min.X;

            // The pivot lies in the wall-face plane at the hinge edge, not at the leaf's depth.
            // The leaf therefore swings about the face line, and its offset rotates with it.
            var pivotLine = new Line(pf.PointAt(hingeJambLocalX, bbAll.Min.Y), pf.YAxis);
            var swAxis = pf.XAxis * (pivotLockJambLocalX - hingeJambLocalX); // hinge -> lock direction
            // Y cross (hinge to lock) is -Z for a Left hinge and +Z for a Right hinge. With the
            // right-hand rotation this sign moves the lock edge toward +zAxis, the face-normal
            // side, for In. Out reverses it.
            double swSign = Vector3d.CrossProduct(pivotLine.Direction, swAxis) * zAxis >= 0 ? 1.0 : -1.0;
            if (p.Swing == DoorSwingDir.Out) swSign = -swSign;
            var open = Transform.Rotation(swSign * openFrac * (Math.PI / 2.0), pivotLine.Direction, pivotLine.From);
            // Panel, glass and hardware share one transform, so the hardware stays attached to the
            // opened leaf.
            foreach (var pe in panelPieces) pe.Transform(open);
            glassBrep?.Transform(open);
            foreach (var h in hardware) h.Transform(open);
        }

        result.Panel.AddRange(panelPieces);
        if (glassBrep is not null) result.Glass.Add(glassBrep);
        result.Handle.AddRange(hardware);
    }

    // One set of handle hardware on one face of the leaf. outAxis points away
    // from that face; barAxis runs across the leaf toward the hinge side.
    private static IEnumerable<Brep> BuildOneHandleStyle(HandleStyle style, Point3d facePoint, Plane pl, Vector3d zAxis, double dir, double depth, double tol, double inchToModel, Vector3d barAxis, double pullLength, double lShapeFootRun = 0, bool onBackFace = false)
    {
        var pieces = new List<Brep>();
        // depth is measured from the wall face along zAxis * dir, the same way the leaf offsets
        // are.
        var basePt = facePoint + zAxis * (dir * depth);
        // outAxis points away from the leaf on the mounted face. On the front face it is -dir *
        // zAxis, toward the wall face; on the back face it points further along dir.
        double normalSign = onBackFace ? 1.0 : -1.0;
        var outAxis = zAxis * (dir * normalSign);
        double inch = inchToModel; // every dimension below scales with the build's unit
        switch (style)
        {
            case HandleStyle.Lever:
                // A round rosette flush on the leaf face, then a stepped lever:
                // a short tall block at the rosette and a longer, thinner bar
                // along barAxis at the outer side of the block.
                var rosette = Cylinder(basePt, outAxis, LeverRosetteDiameter * 0.5 * inch, LeverRosetteDepth * inch, tol);
                if (rosette is not null) pieces.Add(rosette);

                var leverBase = basePt + outAxis * (LeverRosetteDepth * inch);
                var upAxis = pl.YAxis;
                double stepLength = LeverBarNearStepLength * inch;
                double barLength = LeverBarLength * inch - stepLength;
                double barWidth = LeverBarWidth * inch;
                double nearHeight = LeverBarHeightNear * inch;
                double farHeight = LeverBarHeightFar * inch;
                // Backing off half a step centres the tall block along barAxis on the rosette
                // axis. Box already centres it across upAxis.
                var stepPt = leverBase - barAxis * (stepLength * 0.5);
                // Raising the bar by nearHeight - farHeight (1.0 in) makes its outer face flush
                // with the block's outer face at 1.5 in.
                var barPt = stepPt + outAxis * (nearHeight - farHeight);
                var step = Box(stepPt, barAxis, upAxis, outAxis, stepLength, barWidth, nearHeight, tol);
                // The thin bar starts where the block ends and is 4.0 - 0.5 = 3.5 in long, so the
                // whole lever is 4 in long.
                var bar = Box(barPt + barAxis * stepLength, barAxis, upAxis, outAxis, barLength, barWidth, farHeight, tol);
                if (step is not null) pieces.Add(step);
                if (bar is not null) pieces.Add(bar);
                break;
            case HandleStyle.RoundPull:
                var staple = BuildRoundPull(basePt, pl.YAxis, outAxis, pullLength, inch, tol);
                if (staple is not null) pieces.Add(staple);
                break;
            case HandleStyle.CShapePull:
                var cPull = BuildCShapePull(basePt, pl.YAxis, outAxis, barAxis, pullLength, inch, tol);
                if (cPull is not null) pieces.Add(cPull);
                break;
            case HandleStyle.LadderPull:
                pieces.AddRange(BuildLadderPull(basePt, pl.YAxis, outAxis, pullLength, inch, tol));
                break;
            case HandleStyle.LShapePull:
                pieces.AddRange(BuildLShapePull(basePt, pl.YAxis, outAxis, barAxis, pullLength, lShapeFootRun, inch, tol));
                break;
        }

        return pieces;
    }

    // Round pull: a tube centered on basePt along vAxis, standing off the face
    // by the reach, with filleted 90° bends back to the face at both ends.
    private static Brep? BuildRoundPull(Point3d basePt, Vector3d vAxis, Vector3d outAxis, double lengthInches, double s, double tol)
    {
        if (!vAxis.Unitize()) return null;
        if (!outAxis.Unitize()) return null;
        var half = Math.Max(lengthInches, tol) * 0.5 * s;
        var reach = RoundPullReach * s;
        double el = RoundPullFilletRadius * s;
        var rad = (RoundPullDiameter * 0.5) * s;

        // The tube's open ends sit on the leaf face. The default 9 in pull gives a 6.5 in straight
        // grip and two 1.25 in straight legs between the 1.25 in bends.
        var topNode = basePt + vAxis * half;
        var topEnd = topNode + outAxis * reach;
        var otherEnd = (basePt - vAxis * half) + outAxis * reach;
        var otherNode = basePt - vAxis * half;

        return BuildSegmentedTube(new List<Point3d> { topNode, topEnd, otherEnd, otherNode }, rad, el, tol);
    }

    // C-shape pull: out from the face at the top, sideways, down the pull
    // length, back sideways, and into the face at the bottom — four filleted
    // 90° bends.
    private static Brep? BuildCShapePull(Point3d basePt, Vector3d vAxis, Vector3d outAxis, Vector3d sideAxis, double lengthInches, double s, double tol)
    {
        if (!vAxis.Unitize()) return null;
        if (!outAxis.Unitize()) return null;
        if (!sideAxis.Unitize()) return null;
        var half = Math.Max(lengthInches, tol) * 0.5 * s;
        var reach = CShapePullReach * s;
        double el = CShapePullFilletRadius * s;
        var rad = (CShapePullDiameter * 0.5) * s;

        // The side segments are trimmed at both ends, leaving 3.25 - 2.5 = 0.75 in straight. The
        // end legs keep 3.25 - 1.25 = 2.0 in.
        var railNode = basePt + vAxis * half;
        var hArm1 = railNode + outAxis * reach;
        var hArm2 = hArm1 + sideAxis * reach;
        var fingerBot = basePt - vAxis * half + outAxis * reach + sideAxis * reach;
        var fingerFoot = basePt - vAxis * half + outAxis * reach;
        var stub = basePt - vAxis * half;

        return BuildSegmentedTube(new List<Point3d> { railNode, hArm1, hArm2, fingerBot, fingerFoot, stub }, rad, el, tol);
    }

    // Ladder pull: a straight bar along vAxis centered on basePt, standing
    // off the face, held by two stubs set in from its ends.
    private static IEnumerable<Brep> BuildLadderPull(Point3d basePt, Vector3d vAxis, Vector3d outAxis, double lengthInches, double s, double tol)
    {
        var pieces = new List<Brep>();
        if (!vAxis.Unitize()) return pieces;
        if (!outAxis.Unitize()) return pieces;

        double pull = Math.Max(lengthInches, tol) * s;
        double half = pull * 0.5;
        double standOff = LadderPullStubLength * s;
        double rad = LadderPullDiameter * 0.5 * s;
        double stubRad = LadderPullStubDiameter * 0.5 * s;
        // The inset is a fraction of the pull length. The default 66 in pull puts the stubs 6.6 in
        // from each end, at plus and minus 26.4 in from the centre.
        double stubInset = pull * LadderPullStubInsetFraction;

        var bar = Cylinder(basePt - vAxis * half + outAxis * standOff, vAxis, rad, pull, tol);
        if (bar is not null) pieces.Add(bar);

        // Stubs start on the face and run half a bar radius past the stand-off, so they sink into
        // the bar (2.5 + 0.25 = 2.75 in).
        double stubLength = Math.Max(standOff + rad * 0.5, tol);
        var topStub = Cylinder(basePt + vAxis * (half - stubInset), outAxis, stubRad, stubLength, tol);
        var bottomStub = Cylinder(basePt - vAxis * (half - stubInset), outAxis, stubRad, stubLength, tol);
        if (topStub is not null) pieces.Add(topStub);
        if (bottomStub is not null) pieces.Add(bottomStub);

        return pieces;
    }

    // L-shape pull: standing off the face, a leg running up along vAxis and a
    // foot running along barAxis, joined by a filleted bend, with stubs near
    // both ends of the leg and of the foot.
    private static IEnumerable<Brep> BuildLShapePull(Point3d basePt, Vector3d vAxis, Vector3d outAxis, Vector3d barAxis, double lengthInches, double footRun, double s, double tol)
    {
        var pieces = new List<Brep>();
        if (!vAxis.Unitize()) return pieces;
        if (!outAxis.Unitize()) return pieces;
        if (!barAxis.Unitize()) return pieces;

        double leg = Math.Max(lengthInches, tol) * s;
        double foot = Math.Max(footRun, tol) * s;
        double standOff = LadderPullStubLength * s;
        double rad = LadderPullDiameter * 0.5 * s;
        double el = RoundPullFilletRadius * s;
        double stubRad = LadderPullStubDiameter * 0.5 * s;
        double stubInset = LShapePullStubEndInset * s;

        // Unlike the other pulls, the L-shape is not centred on the handle point. The bend sits at
        // the handle, the leg runs up and the foot runs toward the hinge.
        var corner = basePt + outAxis * standOff;
        var legEnd = corner + vAxis * leg;
        var footEnd = corner + barAxis * foot;
        var tube = BuildSegmentedTube(new List<Point3d> { legEnd, corner, footEnd }, rad, el, tol);
        if (tube is not null) pieces.Add(tube);

        double stubLength = Math.Max(standOff + rad * 0.5, tol);
        var legTopStub = Cylinder(basePt + vAxis * (leg - stubInset), outAxis, stubRad, stubLength, tol);
        if (legTopStub is not null) pieces.Add(legTopStub);
        // The bottom leg stub and the near foot stub both sit near the bend, one along each arm.
        var legBottomStub = Cylinder(basePt + vAxis * stubInset, outAxis, stubRad, stubLength, tol);
        if (legBottomStub is not null) pieces.Add(legBottomStub);
        var footNearStub = Cylinder(basePt + barAxis * stubInset, outAxis, stubRad, stubLength, tol);
        if (footNearStub is not null) pieces.Add(footNearStub);
        var footFarStub = Cylinder(basePt + barAxis * (foot - stubInset), outAxis, stubRad, stubLength, tol);
        if (footFarStub is not null) pieces.Add(footFarStub);

        return pieces;
    }

    // A tube through a polyline: straight open cylinders trimmed by the fillet
    // radius at interior corners, a pipe elbow at each interior corner, joined,
    // capped and oriented outward.
    private static Brep? BuildSegmentedTube(List<Point3d> pts, double radius, double filletRadius, double tol)
    {
        var parts = new List<Brep>();
        int count = pts.Count;
        for (int i = 0; i < count - 1; i++)
        {
            var start = pts[i];
            var seg = pts[i + 1] - start;
            double segLength = seg.Length;
            if (segLength < tol) continue;
            seg.Unitize();
            // Only interior corners are trimmed, by the fillet radius on each side. The first
            // segment's start and the last segment's end stay at the polyline ends. A segment
            // whose trims use up its length is dropped, and its elbows remain.
            double trimStart = i > 0 ? filletRadius : 0;
            double trimEnd = i < count - 2 ? filletRadius : 0;
            double straight = segLength - trimStart - trimEnd;
            if (straight <= tol) continue;
            var cyl = OpenCylinder(start + seg * trimStart, seg, radius, straight, tol);
            if (cyl is not null) parts.Add(cyl);
        }
        for (int i = 1; i < count - 1; i++)
        {
            var corner = pts[i];
            var dIn = corner - pts[i - 1];
            if (!dIn.Unitize()) continue;
            var dOut = pts[i + 1] - corner;
            if (!dOut.Unitize()) continue;
            var elbow = PipeElbow(corner, dIn, dOut, radius, filletRadius, tol);
            if (elbow is not null) parts.Add(elbow);
        }
        if (parts.Count == 0) return null;

        var joined = Brep.JoinBreps(parts, tol) ?? parts.ToArray();
        if (joined.Length == 0) return null;
        var b = joined[0];
        var capped = b.CapPlanarHoles(tol);
        if (capped is not null) b = capped;
        if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
        return b;
    }

    private static Brep? OpenCylinder(Point3d basePt, Vector3d dir, double radius, double length, double tol)
    {
        if (!dir.Unitize()) return null;
        var circle = new Circle(new Plane(basePt, dir), radius);
        var cyl = new Cylinder(circle, length);
        // The cylinder is left uncapped so it can join the elbows along open circular edges. The
        // assembled tube is capped after joining.
        return cyl.ToBrep(false, false);
    }

    /// <summary>
    /// Quarter-circle pipe elbow of the given fillet radius between an incoming
    /// and an outgoing direction at a corner, uncapped.
    /// </summary>
    private static Brep? PipeElbow(Point3d corner, Vector3d dIn, Vector3d dOut, double radius, double filletRadius, double tol)
    {
        // The arc starts on the incoming leg one fillet radius before the
        // corner and ends on the outgoing leg one fillet radius after it.
        var t0 = corner - dIn * filletRadius;
        // The centre is one fillet radius from both legs, which only gives a tangent quarter arc
        // for 90° corners. Every polyline built above turns at right angles.
        var center = t0 + dOut * filletRadius; // tangent to both perpendicular legs
        var arcPlane = new Plane(center, -dOut, dIn);
        var arc = new Arc(arcPlane, filletRadius, Math.PI / 2.0);
        if (!arc.IsValid) return null;
        // The pipe uses an angle tolerance of 1° in radians, and the ends are uncapped so they can
        // join the straight cylinders.
        var pipes = Brep.CreatePipe(new ArcCurve(arc), radius, false, PipeCapMode.None, true, tol, 1.0 / 180.0 * Math.PI);
        return pipes is { Length: > 0 } ? pipes[0] : null;
    }

    private static Brep? Cylinder(Point3d basePt, Vector3d dir, double radius, double length, double tol)
    {
        if (!dir.Unitize()) return null;
        var circle = new Circle(new Plane(basePt, dir), radius);
        var cyl = new Cylinder(circle, length);
        return cyl.ToBrep(true, true);
    }

    /// <summary>
    /// Builds a box: a lenExtent x width rectangle in the lenAxis/widAxis plane,
    /// centered across widAxis on basePt, extruded by height along heightAxis.
    /// </summary>
    private static Brep? Box(Point3d basePt, Vector3d lenAxis, Vector3d widAxis, Vector3d heightAxis,
        double lenExtent, double width, double height, double tol)
    {
        if (lenExtent <= tol || width <= tol || height <= tol) return null;
        if (!heightAxis.Unitize()) return null;
        var halfW = width * 0.5;
        var center = basePt - widAxis * halfW;
        var boxPl = new Plane(center, lenAxis, widAxis);
        var rect = new Rectangle3d(boxPl, new Interval(0, lenExtent), new Interval(0, width));
        var nurbsRect = rect.ToNurbsCurve();
        return ExtrudeSolid(nurbsRect, heightAxis * height, tol);
    }

    /// <summary>
    /// Every Params field has to be copied here. A field added to Params but left out would get its
    /// default value on the right leaf only.
    /// </summary>
    private static Params MirrorGlassInset(Params p) => new()
    {
        Type = p.Type,
        Width = p.Width,
        Height = p.Height,
        FrameWidth = p.FrameWidth,
        FrameDepth = p.FrameDepth,
        PanelThickness = p.PanelThickness,
        Hinge = p.Hinge,
        Swing = p.Swing,
        OpenPercent = p.OpenPercent,
        HasGlass = p.HasGlass,
        GlassThickness = p.GlassThickness,
        GlassInsetLeft = p.GlassInsetRight,  // the right leaf mirrors the left/right insets.
        GlassInsetRight = p.GlassInsetLeft,
        GlassInsetTop = p.GlassInsetTop,
        GlassInsetBottom = p.GlassInsetBottom,
        HasTransom = p.HasTransom,
        TransomHeight = p.TransomHeight,
        Sidelight = p.Sidelight,
        SidelightWidth = p.SidelightWidth,
        Handle = p.Handle,
        HandleHeight = p.HandleHeight,
        PullLength = p.PullLength,
        InchToModel = p.InchToModel,
    };

    /// <summary>
    /// A Brep is returned as-is, while extrusions and surfaces are converted to a brep.
    /// </summary>
    private static Brep? AsBrep(GeometryBase geo) => geo switch
    {
        Brep b => b,
        Extrusion e => e.ToBrep(),
        Surface s => s.ToBrep(),
        _ => null,
    };

    /// <summary>
    /// A given face index is used only if it is in range and planar. Otherwise the face nearest the
    /// probe wins, and faces within 10 * tol of the nearest prefer a smaller |normal Z|, i.e. a
    /// more vertical face. If no closest point is found, the result is face 0.
    /// </summary>
    private static BrepFace PickWallFace(Brep brep, int wallFaceIndex, Point3d probe, double tol)
    {
        if (wallFaceIndex >= 0 && wallFaceIndex < brep.Faces.Count)
        {
            var f = brep.Faces[wallFaceIndex];
            if (f.TryGetPlane(out _, tol)) return f;
        }
        if (brep.Faces.Count == 1) return brep.Faces[0];
        BrepFace? best = null;
        double bestDist = double.MaxValue, bestZ = double.MaxValue;
        foreach (var f in brep.Faces)
        {
            if (!f.ClosestPoint(probe, out var u, out var v)) continue;
            var pt = f.PointAt(u, v);
            double d = pt.DistanceTo(probe);
            var n = f.NormalAt(u, v);
            double z = n.IsValid ? Math.Abs(n.Z) : 1.0;
            bool better = best is null || d < bestDist - tol * 10 || (d < bestDist + tol * 10 && z < bestZ);
            if (better) { best = f; bestDist = Math.Min(bestDist, d); bestZ = z; }
        }
        return best ?? brep.Faces[0];
    }

    /// <summary>
    /// The corners are plane-local coordinates. The rectangle is built in WorldXY and mapped by
    /// f2w, so f2w must be the local-to-world transform of the same plane.
    /// </summary>
    private static Curve RectAt(double lx0, double ly0, double lx1, double ly1, Plane pf, Transform f2w)
    {
        var r = new Rectangle3d(Plane.WorldXY, new Point3d(lx0, ly0, 0), new Point3d(lx1, ly1, 0));
        var c = r.ToNurbsCurve();
        c.Transform(f2w);
        return c;
    }

    private static Brep? ExtrudeSolid(Curve c, Vector3d vec, double tol)
    {
        // The curve is duplicated so the caller's curve is not consumed by the extrusion.
        var srf = Surface.CreateExtrusion(c.DuplicateCurve(), vec);
        if (srf is null) return null;
        var b = srf.ToBrep();
        if (b is null) return null;
        b = b.CapPlanarHoles(tol) ?? b;
        // If capping fails, the open brep is returned as it is. A solid is flipped when inward so
        // all pieces face outward.
        if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
        return b;
    }
}
