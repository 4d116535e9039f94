/*
 * Builds a side-mounted railing on top of the core railing engine. Build derives adjusted base
 * settings, runs ZRailingEngine.Build on copies of the face curves, and then changes the core
 * result in place: connection frames are turned around, posts are lowered below the slab, and
 * frameless glass is rebuilt as swept walls. Mount plates, glass panels and clamps all project
 * onto the same duplicated face list through MountPlane, so every part lands on the face curve at
 * its station. Plates and clamps are built once at WorldXY and placed by frame.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeVik;

public static class ZRailingSideEngine
{
    /// <summary>
    /// For circle profiles this is half of A, otherwise half of B. Build adds the plate thickness
    /// to it to get the post offset from the face.
    /// </summary>
    static double PostPerpHalf(ZProfile prof) => (prof.Kind == ProfileKind.Circle ? prof.A : prof.B) * 0.5;

    /// <summary>
    /// BracketTemplate holds one plate or flange. BracketFrames holds one plane per post, so the
    /// caller places the template once per frame.
    /// </summary>
    public class Result
    {
        public ZRailingEngine.Result Core = new();
        public List<Brep> BracketTemplate = new();
        public List<Plane> BracketFrames = new();
        public List<Brep> GlassFixings = new();
        /// <summary>
        /// Inch is a quarter of codeGap. It sets the clamp margin, the span threshold for two
        /// clamps, and the cylinder clamp lift.
        /// </summary>
        public double Inch;
        public int BracketCount => BracketFrames.Count;
    }

    public static Result Build(IList<Curve> curves, ZRailingSideParams sp, double tol, double codeGap)
    {
        // With codeGap 101.6, Inch is 25.4, giving a 76.2 margin and a 914.4 two-clamp threshold.
        var r = new Result { Inch = codeGap * 0.25 };
        var b = sp.Base.Clone();
        // The thickness is clamped to tol, so a zero plate thickness still adds a small offset and
        // gives solid geometry.
        double M = Math.Max(sp.MountPlateThickness, tol);
        bool frameless = b.Infill == RailingInfill.Glass && !b.GlassPosts;
        // Rectangular 50 mm post with a 6 mm plate: 25 + 6 = 31. Frameless glass 12 mm with the
        // default near clamp: 12.7 + 6 = 18.7.
        b.Offset = frameless
            ? Math.Max(sp.ClampThicknessNear, tol) + sp.Base.GlassThickness * 0.5
            : PostPerpHalf(sp.Base.PostProfile) + M;
        b.Flip = sp.FlipNormal;
        // Mirrors the handrail's lateral offset to the other side of the posts.
        b.HandLateral = -b.HandLateral;
        if (b.Infill == RailingInfill.Guardrail) b.Infill = RailingInfill.Balusters;
        b.GlassFixings = b.Infill == RailingInfill.Glass;
        b.MetalFixings = b.Infill == RailingInfill.Metal;

        // Only valid curves are copied, so the core engine and the later MountPlane calls work on
        // duplicates and never on the caller's curves.
        var faces = curves.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
        r.Core = ZRailingEngine.Build(faces, b, tol, codeGap);

        // The list is taken before the drop loop. Bracket frames therefore use the unlowered post
        // planes, and MountPlane subtracts the drop exactly once.
        var posts = r.Core.Posts.ToList();

        if (r.Core.ConnFrames.Count > 0)
        {
            bool gF = b.Infill == RailingInfill.Glass, mF = b.Infill == RailingInfill.Metal;
            bool postsOn = gF ? b.GlassPosts : (mF ? b.MetalPosts : true);
            bool useFixings = (gF || mF) && !postsOn;
            // With glass fixings and a laterally offset handrail, perp is half the glass thickness
            // (12 mm glass gives 6). Otherwise it is half of the post profile's B.
            double perp = (b.HandOn && Math.Abs(b.HandLateral) > tol) && useFixings ? (gF ? b.GlassThickness : Math.Max(tol * 10, 0.01)) * 0.5 : b.PostProfile.B * 0.5;
            for (int i = 0; i < r.Core.ConnFrames.Count; i++)
            {
                var (plane, h) = r.Core.ConnFrames[i];
                // Each origin moves back 2·perp along X. The new X and Y axes are both negated, so
                // the plane normal (-X)×(-Y) stays the same as before.
                var o = plane.Origin - plane.XAxis * (2 * perp);
                r.Core.ConnFrames[i] = (new Plane(o, -plane.XAxis, -plane.YAxis), h);
            }
        }

        double drop = Math.Max(sp.PostBelowSlab, 0.0);
        // Each post origin drops by the full drop and its height grows by the same amount, so the
        // top stays put. Example: Z 0 and h 1000 become Z -152 and h 1152.
        if (drop > tol && r.Core.PostProfile != null)
            for (int i = 0; i < r.Core.Posts.Count; i++)
            {
                var (plane, h) = r.Core.Posts[i];
                var o = new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z - drop);
                r.Core.Posts[i] = (new Plane(o, plane.XAxis, plane.YAxis), h + drop);
            }

        bool round = sp.Base.PostProfile.Kind == ProfileKind.Circle;
        if (sp.MountOn)
        {
            // Round posts get the three-hole flange. All other profiles get the four-hole
            // rectangular plate.
            r.BracketTemplate.Add(round ? BuildRoundFlangeTemplate(M, sp, tol) : BuildRectPlateTemplate(M, sp, tol));
            foreach (var (plane, _) in posts)
                r.BracketFrames.Add(MountPlane(faces, plane, drop));
        }

        // Frameless only: replace the core glass with a continuous wall along the
        // offset path and add the clamp fixings.
        if (b.Infill == RailingInfill.Glass && !b.GlassPosts)
        {
            // The core glass is thrown away, and GlassCount is reset so it matches the rebuilt
            // list.
            r.Core.Glass.Clear();
            r.Core.Glass.AddRange(BuildFramelessGlassWall(faces, b, sp, drop, tol));
            r.Core.GlassCount = r.Core.Glass.Count;
            if (sp.MountOn)
                r.GlassFixings.AddRange(BuildFramelessGlassFixings(faces, b, sp, drop, r.Inch, tol));
        }
        return r;
    }

    // Point + local tangent along a curve at a given length (arc length).
    static (Point3d pt, Vector3d tan) StationAt(Curve center, double len)
    {
        // If the length cannot be mapped to a parameter, the station falls back to the middle of
        // the curve's domain.
        if (!center.LengthParameter(len, out double t)) t = center.Domain.Mid;
        return (center.PointAt(t), center.TangentAt(t));
    }

    // Clamps per frameless-glass span: long spans get one clamp near each end,
    // short spans a single clamp at the middle. Each clamp is placed on the
    // mount plane of its own station.
    static List<Brep> BuildFramelessGlassFixings(List<Curve> faces, ZRailingParams p,
        ZRailingSideParams sp, double drop, double inch, double tol)
    {
        var result = new List<Brep>();
        // far is the opposite of FlipNormal. The glass wall uses the same rule, so clamps and
        // glass sit on the same offset side.
        bool far = !sp.FlipNormal;
        double margin = inch * 3.0;                 // clamp center off each span end
        var clampTemplate = BuildFramelessClamp(p, sp, tol);
        // If the clamp template is empty, no spans are processed.
        if (clampTemplate.Count == 0) return result;
        // Cylinder clamps are lifted above the mount plane; flat clamps are not.
        double zOffset = sp.MountShape == GlassMountShape.Cylinder ? inch * 2.0 : 0.0;
        foreach (var f in faces)
        {
            var axis = ZRailingEngine.OffsetHorizontal(f, p.Offset, far, tol);
            foreach (var (leg, a, b) in ZRailingEngine.FramelessGlassSpans(axis, p, tol))
            {
                // A span of 36 inches or more gets clamps 3 inches in from each end. A shorter
                // span gets one clamp at its midpoint.
                var anchors = (b - a) >= inch * 36
                    ? new[] { a + margin, b - margin }
                    : new[] { 0.5 * (a + b) };
                double legLen = leg.GetLength();
                foreach (var anchorLen in anchors)
                {
                    // Anchors that fall on or outside the span ends are skipped.
                    if (anchorLen <= a || anchorLen >= b) continue;
                    var (st, tan) = StationAt(leg, Math.Clamp(anchorLen, 0.0, legLen));
                    // The frame's Y axis is Z×tangent, a horizontal vector to the left of the leg.
                    // MountPlane uses it only as a fallback direction.
                    var legFrame = new Plane(new Point3d(st.X, st.Y, st.Z), tan,
                        Vector3d.CrossProduct(Vector3d.ZAxis, tan));
                    // The clamp station is treated as a post, so it is pulled back onto the
                    // nearest face curve and lowered by drop.
                    var own = MountPlane(faces, legFrame, drop);
                    var ownPt = new Point3d(own.Origin.X, own.Origin.Y, own.Origin.Z + zOffset);
                    var ownFrame = new Plane(ownPt, own.XAxis, own.YAxis);
                    // base template is at WorldXY
                    var xf = Transform.PlaneToPlane(Plane.WorldXY, ownFrame);
                    foreach (var piece in clampTemplate)
                    {
                        var d = piece.DuplicateBrep();
                        d.Transform(xf);
                        result.Add(d);
                    }
                }
            }
        }
        return result;
    }

    // Clamp pieces at WorldXY (x = along rail, y = across, z = up).
    // Flat: near and far jaws around the glass plus a shoe below it.
    // Cylinder: near and far sleeves along +Y joined by a bolt.
    static List<Brep> BuildFramelessClamp(ZRailingParams p, ZRailingSideParams sp, double tol)
    {
        double gth = Math.Max(p.GlassThickness, tol * 0.01);
        double nearT = Math.Max(sp.ClampThicknessNear, tol);
        double farT = Math.Max(sp.ClampThicknessFar, tol);

        // When Offset comes from Build, glassC equals nearT plus the glass thickness. Example:
        // 12.7 + 6 + 6 = 24.7 for 12 mm glass.
        double glassC = p.Offset + gth * 0.5;
        if (sp.MountShape == GlassMountShape.Cylinder)
        {
            var cylPieces = new List<Brep>();
            double r = Math.Max(sp.ClampDiameter * 0.5, tol);
            // near sleeve, from the origin along +Y
            var nearSleeve = new Cylinder(new Circle(new Plane(new Point3d(0, 0, 0),
                Vector3d.YAxis), r), nearT).ToBrep(true, true);
            if (nearSleeve != null) cylPieces.Add(nearSleeve);
            // far sleeve, starting at the glass centerline
            var farSleeve = new Cylinder(new Circle(new Plane(new Point3d(0, glassC, 0),
                Vector3d.YAxis), r), farT).ToBrep(true, true);
            if (farSleeve != null) cylPieces.Add(farSleeve);
            // bolt through both sleeves
            double boltR = Math.Max(r * 0.15, tol);
            // The bolt runs from y 0 to the far sleeve's outer end, so it passes through both
            // sleeves.
            double boltH = glassC + farT;
            var bolt = new Cylinder(new Circle(new Plane(new Point3d(0, 0, 0),
                Vector3d.YAxis), boltR), boltH).ToBrep(true, true);
            if (bolt != null) cylPieces.Add(bolt);
            return cylPieces;
        }

        var pieces = new List<Brep>();
        double halfW = Math.Max(sp.ClampWidth * 0.5, tol);
        double clampH = Math.Max(sp.ClampHeight, tol);
        // The jaws span z from -farT to clampH - farT. With the defaults that is -6.35 to 95.25,
        // and the shoe fills z from -farT to 0 below the glass.
        double z0 = -farT;
        double z1 = clampH - farT;
        var nearJaw = new Box(Plane.WorldXY,
            new Interval(-halfW, halfW), new Interval(0.0, nearT),
            new Interval(z0, z1)).ToBrep();
        if (nearJaw != null) pieces.Add(nearJaw);
        var farJaw = new Box(Plane.WorldXY,
            new Interval(-halfW, halfW), new Interval(glassC, glassC + farT),
            new Interval(z0, z1)).ToBrep();
        if (farJaw != null) pieces.Add(farJaw);
        var shoe = new Box(Plane.WorldXY,
            new Interval(-halfW, halfW), new Interval(nearT, glassC),
            new Interval(z0, 0.0)).ToBrep();
        if (shoe != null) pieces.Add(shoe);
        return pieces;
    }
    // Project postFrame.Origin onto the nearest face curve (horizontally).
    // Returns a plane at the face point with XAxis = post's, YAxis = radial outward,
    // lowered by "drop".
    static Plane MountPlane(List<Curve> faces, Plane postFrame, double drop)
    {
        var post = postFrame.Origin;
        var postXY = new Point3d(post.X, post.Y, 0);
        Point3d bestOnCurve = post; double bestH = double.MaxValue;
        foreach (var c in faces)
        {
            // Curves whose closest-point query fails are skipped. If every curve fails, the plane
            // stays at the post point.
            if (!c.ClosestPoint(post, out double t)) continue;
            var on = c.PointAt(t);
            // The nearest curve is chosen by horizontal distance only, so a difference in height
            // does not change which face wins.
            double h = new Point3d(on.X, on.Y, 0).DistanceTo(postXY);
            if (h < bestH) { bestH = h; bestOnCurve = on; }
        }
        var xax = postFrame.XAxis; if (!xax.Unitize()) xax = Vector3d.XAxis;
        var radial = new Vector3d(post.X - bestOnCurve.X, post.Y - bestOnCurve.Y, 0);
        // When the post lies on the face, the radial direction falls back to Z×X, which is
        // horizontal and perpendicular to the post axis.
        if (!radial.Unitize()) radial = Vector3d.CrossProduct(Vector3d.ZAxis, xax);
        double z = post.Z - drop;
        return new Plane(new Point3d(bestOnCurve.X, bestOnCurve.Y, z), xax, radial);
    }

    // Rectangular mount plate with four bolt holes. Plate spans z ∈ [0,H].
    static Brep BuildRectPlateTemplate(double plateThk, ZRailingSideParams sp, double tol)
    {
        var pl = Plane.WorldXY;
        double halfW = sp.BracketPlateWidth * 0.5;
        double plateH = sp.BracketPlateHeight;
        var plate = new Box(pl,
            new Interval(-halfW, halfW), new Interval(0, plateThk),
            new Interval(0, plateH)).ToBrep();
        // With defaults halfW is 57, so holes sit at x ±35.34. Their z values are 50.8 ± 34.544,
        // which gives 16.256 and 85.344, and the hole radius is 101.6·0.045 = 4.572.
        double h = halfW * 0.62, v = (plateH * 0.5) * 0.68;
        double boltR = Math.Min(sp.BracketPlateWidth, sp.BracketPlateHeight) * 0.045;
        var cutters = new List<Brep>();
        foreach (int sx in new[] { -1, 1 })
            foreach (int sz in new[] { -1, 1 })
                cutters.Add(BoltCutter(pl, sx * h, (plateH * 0.5) + sz * v, boltR, plateThk));
        var diff = Brep.CreateBooleanDifference(new[] { plate }, cutters, tol);
        // If the boolean subtraction fails, the undrilled plate is returned.
        if (diff == null || diff.Length == 0) return plate;
        return diff[0];
    }

    // Circular mount flange with three bolt holes at 120° spacing.
    static Brep BuildRoundFlangeTemplate(double plateThk, ZRailingSideParams sp, double tol)
    {
        var pl = Plane.WorldXY;
        double radius = sp.BracketPlateWidth * 0.5;
        // The circle's plane has X along world Z and Y along world X, so its normal is +Y. The
        // flange therefore extrudes through y from 0 to plateThk like the rectangular plate.
        var flange = new Cylinder(new Circle(new Plane(pl.Origin, pl.ZAxis, pl.XAxis),
            radius), plateThk).ToBrep(true, true);
        if (flange == null)
            return new Box(pl, new Interval(-radius, radius),
                new Interval(0, plateThk), new Interval(-radius, radius)).ToBrep();
        double boltRadial = radius * 0.68, boltR = radius * 0.12;
        var cutters = new List<Brep>();
        for (int i = 0; i < 3; i++)
        {
            // Holes start at 90° and step 120°, giving 90°, 210° and 330° in the plate's x–z
            // plane. Defaults: radial 38.76, hole radius 6.84.
            double a = i * (2 * Math.PI / 3) + (Math.PI * 0.5);
            cutters.Add(BoltCutter(pl, boltRadial * Math.Cos(a), boltRadial * Math.Sin(a), boltR, plateThk));
        }
        var diff = Brep.CreateBooleanDifference(new[] { flange }, cutters, tol);
        if (diff == null || diff.Length == 0) return flange;
        return diff[0];
    }

    /// <summary>
    /// Each cutter starts at y = -plateThk and runs 3·plateThk along Y, so it passes through both
    /// faces of the plate.
    /// </summary>
    static Brep BoltCutter(Plane plane, double localX, double localZ, double radius, double plateThk)
        => new Cylinder(new Circle(new Plane(plane.PointAt(localX, -plateThk, localZ), plane.YAxis),
            radius), plateThk * 3).ToBrep(true, true);

    // Frameless glass panels swept along each span, inset by half the glass gap.
    static List<Brep> BuildFramelessGlassWall(List<Curve> faces, ZRailingParams p,
        ZRailingSideParams sp, double drop, double tol)
    {
        var result = new List<Brep>();
        bool far = !sp.FlipNormal;
        // The wall stops under the top rail, or under the intermediate rail if there is no top
        // rail, or at full height.
        double headTop = p.TopOn ? p.Height - p.TopProfile.B
            : (p.IntermediateOn ? p.Height - p.IntermediateProfile.B : p.Height);
        double wallH = headTop + drop;
        if (wallH <= tol) return result;
        // baseZ is the midpoint of -drop and headTop. Example: headTop 1017 and drop 152 give
        // wallH 1169 and baseZ 432.5.
        double baseZ = (headTop - drop) * 0.5;
        var prof = new ZProfile(ProfileKind.Rectangle, Math.Max(p.GlassThickness, tol), wallH);
        double halfGap = Math.Max(p.GlassGap, 0.0) * 0.5;
        foreach (var f in faces)
        {
            var axis = ZRailingEngine.OffsetHorizontal(f, p.Offset, far, tol);
            foreach (var (leg, ls, le) in ZRailingEngine.FramelessGlassSpans(axis, p, tol))
            {
                // Each end loses half the gap, so a 12 mm gap takes 6 mm off both ends. Spans left
                // with tol or less are skipped.
                double a = ls + halfGap, b = le - halfGap;
                if (b - a <= tol) continue;
                if (!leg.LengthParameter(a, out double ta) || !leg.LengthParameter(b, out double tb)) continue;
                var trimmed = leg.Trim(ta, tb);
                if (trimmed == null || !trimmed.IsValid) continue;
                result.AddRange(ZRailingEngine.SweepRail(ZRailingEngine.Raise(trimmed, baseZ), prof, tol, true));
            }
        }
        return result;
    }
}
