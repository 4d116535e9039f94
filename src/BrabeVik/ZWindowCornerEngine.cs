using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    // Build a window/curtain assembly along a user-drawn baseline curve that
    // coincides with a flat facade wall. For each straight segment of the
    // baseline, locate the hosting wall face, then assemble a per-segment
    // window via the existing ZWindowEngine.Build.
    public static class ZWindowCornerEngine
    {
        /// <summary>
        /// WallFaceIndex stays -1 and Result stays null for a skipped segment, and Warn says why.
        /// </summary>
        public class Segment
        {
            public Line Baseline;
            public GeometryBase WallGeo;
            public int WallFaceIndex = -1;
            public Guid WallId;
            public Plane WallPlane;
            public Curve Boundary;
            public ZWindowEngine.Result Result;
            public string Warn;
        }

        public class Params
        {
            public ZWindowEngine.Params Window = new ZWindowEngine.Params();
            /// <summary>
            /// Measured up from the baseline along the wall's up direction.
            /// </summary>
            public double SillHeight;
            public double WindowHeight;
            public double JambClearance;   // gap from the end of the baseline to the window at natural ends (junctions are corners — no clearance)
            public double WallSearchTol;   // distance tolerance when locating the wall along the segment
            // When > 0, also build a cut solid: the baseline offset by this clearance (model units) to
            // both sides, extruded upwards by SillHeight + WindowHeight.
            public double WallCutClearance;
            // When ID is non-empty, wall search only considers that wall
            public Guid RestrictToWallId = Guid.Empty;
            // When > 0, recompute each segment's window with a finer per-cell grid
            // (cell ≈ ColumnWidth × RowHeight). Frame rings remain at the original
            // FrameWidth; only the subdivided lites/ingredients use the smaller cells.
            public double ColumnWidth;
            public double RowHeight;
            // Moves the window (frame, sash, glass, muntins) inward, against the local outward wall
            // normal, by this amount (model units).
            public double InwardOffset;
        }

        public class Result
        {
            public List<Segment> Segments = new List<Segment>();
            public List<Brep> AllFrame = new List<Brep>();
            public List<Brep> AllSash = new List<Brep>();
            public List<Brep> AllGlass = new List<Brep>();
            public List<Brep> AllMuntins = new List<Brep>();
            public Brep WallCutSolid;
            public List<string> Warnings = new List<string>();

            public List<Brep> All()
            {
                var r = new List<Brep>();
                r.AddRange(AllFrame);
                r.AddRange(AllSash);
                r.AddRange(AllGlass);
                r.AddRange(AllMuntins);
                return r;
            }
        }

        /// <summary>
        /// A null wallSearchDoc finds no walls, so every segment is skipped with a warning.
        /// </summary>
        public static Result Build(Curve baseline, RhinoDoc wallSearchDoc, Params p, double tol)
        {
            var result = new Result();

            if (baseline == null || !baseline.IsValid)
            {
                result.Warnings.Add("baseline curve is not valid (skipped entirely)");
                return result;
            }

            var lines = DecomposeToLines(baseline, tol);
            if (lines.Count == 0)
            {
                result.Warnings.Add("baseline curve has no usable straight segments (skipped entirely)");
                return result;
            }

            // Compute bisector planes at each shared endpoint between consecutive lines.
            // For an open curve there are lines.Count-1 corners; for a closed loop there are lines.Count
            // (last corner wraps: line[N-1].End → line[0].Start).
            int n = lines.Count;
            // A closed curve that keeps only one straight line (its other segments being curved
            // and dropped) is handled as open, so that line never forms a corner with itself.
            bool isClosed = baseline.IsClosed && n > 1;
            // Entry k is the corner between lines[k] and lines[k+1], wrapping on a closed loop. A
            // null entry (a gap or a straight joint) leaves that end without a bisector trim.
            var cornerPlanes = new Plane?[isClosed ? n : (n - 1)];
            for (int k = 0; k < cornerPlanes.Length; k++)
                cornerPlanes[k] = ComputeCornerBisectorPlane(lines[k], lines[(k + 1) % n], tol);

            for (int i = 0; i < n; i++)
            {
                var seg = new Segment { Baseline = lines[i] };
                result.Segments.Add(seg);

                bool atStart = isClosed || i > 0;
                bool atEnd = isClosed || i < n - 1;
                double totalNeeded = (atStart ? 0.0 : p.JambClearance) + (atEnd ? 0.0 : p.JambClearance);
                if (lines[i].Length <= totalNeeded + tol)
                {
                    seg.Warn = "segment too short for its own end clearances (skipped)";
                    result.Warnings.Add(seg.Warn);
                    continue;
                }

                var wall = FindWallAlongSegment(wallSearchDoc, lines[i], p.WallSearchTol, tol, p.RestrictToWallId);
                if (wall == null)
                {
                    seg.Warn = "no matching wall found along this segment (skipped)";
                    result.Warnings.Add(seg.Warn);
                    continue;
                }

                seg.WallGeo = wall.Value.Geo;
                seg.WallFaceIndex = wall.Value.FaceIndex;
                seg.WallId = wall.Value.ObjectId;
                seg.WallPlane = wall.Value.Plane;

                double nearEnd = atStart ? 0.0 : p.JambClearance;
                double farEnd = atEnd ? 0.0 : p.JambClearance;
                // The near corner of segment i is the corner shared with segment i-1, stored at
                // cornerPlanes[i-1]. On a closed loop, segment 0 wraps to cornerPlanes[n-1], the
                // seam between the last and first lines.
                Plane? nearCornerPlane = atStart ? cornerPlanes[isClosed ? (i - 1 + n) % n : i - 1] : (Plane?)null;
                Plane? farCornerPlane = atEnd ? cornerPlanes[i] : (Plane?)null;
                // At corner ends the boundary is extended past the baseline end by a margin so the
                // window reaches the corner; the corner and end-cap planes then trim everything past it.
                double margin = Math.Min(
                    3.0 * (p.Window.FrameWidth + Math.Max(p.Window.SashWidth, p.Window.MinMuntinWidth) + 1.0),
                    lines[i].Length * 0.5 - tol);
                if (margin < 0.0) margin = 0.0;
                // Negative insets push the boundary past the baseline end at corner ends, while
                // natural ends keep their positive clearance.
                double nearAdj = atStart ? -margin : 0.0;
                double farAdj = atEnd ? -margin : 0.0;
                seg.Boundary = BuildSegmentBoundary(lines[i], wall.Value.Plane, p, nearEnd + nearAdj, farEnd + farAdj);

                var v = lines[i].Direction;
                v.Unitize();
                // Outward normal at this segment is the wall's outward face normal.
                var outN = ResolveOutwardFaceNormal(seg.WallGeo, seg.WallFaceIndex, wall.Value.Plane, tol);
                // The end-cap planes sit at the baseline ends with normal along the segment. The
                // near one keeps the +v side and the far one the −v side, cutting the margin
                // extension back to the baseline.
                Plane? nearEndCapPlane = atStart ? new Plane(lines[i].From, v) : (Plane?)null;
                Plane? farEndCapPlane = atEnd ? new Plane(lines[i].To, v) : (Plane?)null;

                // Bodies lying wholly on the cut-away side of any plane are dropped here. The
                // trims below fall back to the untrimmed body when the boolean yields nothing, so
                // without this filter such bodies would survive whole.
                bool IsDiscarded(Brep b) =>
                    WhollyDiscarded(b, nearEndCapPlane, true, tol)
                    || WhollyDiscarded(b, farEndCapPlane, false, tol)
                    || WhollyDiscarded(b, nearCornerPlane, false, tol)
                    || WhollyDiscarded(b, farCornerPlane, true, tol);

                // Builds the window for this segment, applies the inward offset and trims glass and
                // muntins at the end-cap and corner planes.
                ZWindowEngine.Result BuildTrimmed(ZWindowEngine.Params windowParams, out string warn)
                {
                    var built = ZWindowEngine.Build(seg.WallGeo, seg.WallFaceIndex, seg.Boundary, windowParams, tol, out warn);
                    if (warn != null) return null;
                    // The shift comes before trimming so the trims act on final positions. The
                    // frame is not shifted here because it is replaced later by BuildFrameRing,
                    // which applies InwardOffset itself.
                    if (p.InwardOffset > tol)
                    {
                        var shift = Transform.Translation(-outN * p.InwardOffset);
                        foreach (var glassPiece in built.Glass) glassPiece.Transform(shift);
                        foreach (var muntinPiece in built.Muntins) muntinPiece.Transform(shift);
                        foreach (var sashPiece in built.Sash) sashPiece.Transform(shift);
                    }
                    built.Glass.RemoveAll(IsDiscarded);
                    built.Muntins.RemoveAll(IsDiscarded);
                    for (int gi = 0; gi < built.Glass.Count; gi++)
                    {
                        // Glass keeps a single piece per trim.
                        var trimmed = TrimAtCorners(built.Glass[gi], nearEndCapPlane, true, farEndCapPlane, false, tol) ?? built.Glass[gi];
                        trimmed = TrimAtCorners(trimmed, nearCornerPlane, false, farCornerPlane, true, tol) ?? trimmed;
                        built.Glass[gi] = trimmed;
                    }
                    // A muntin can come back from a trim as several disjoint pieces, and all of
                    // them are kept.
                    var trimmedMuntins = new List<Brep>();
                    foreach (var muntin in built.Muntins)
                        foreach (var piece in TrimAtCornersAll(muntin, nearEndCapPlane, true, farEndCapPlane, false, tol))
                            trimmedMuntins.AddRange(TrimAtCornersAll(piece, nearCornerPlane, false, farCornerPlane, true, tol));
                    built.Muntins.Clear();
                    built.Muntins.AddRange(trimmedMuntins);
                    return built;
                }

                var res = BuildTrimmed(p.Window, out var buildWarn);

                if (buildWarn != null || res == null)
                {
                    seg.Warn = buildWarn ?? "build failed";
                    result.Warnings.Add($"segment at {lines[i].From}: {seg.Warn}");
                    continue;
                }

                // ColumnWidth/RowHeight: rebuild with finer column/row divisions so the glass is
                // split into approximately-cell-sized panes.
                // Column break points are spread evenly over the glass extent of the first build,
                // measured along the segment direction.
                if (p.ColumnWidth > tol || p.RowHeight > tol)
                {
                    if (res.Glass.Count > 0)
                    {
                        // Extents come from the first build's glass after offset and trimming.
                        // Along-segment positions are measured from the baseline start along v,
                        // and heights use world Z.
                        double xLo = double.MaxValue, xHi = double.MinValue;
                        double zLo = double.MaxValue, zHi = double.MinValue;
                        foreach (var g in res.Glass)
                            foreach (var vtx in g.Vertices)
                            {
                                double s = (vtx.Location - lines[i].From) * v;
                                if (s < xLo) xLo = s; if (s > xHi) xHi = s;
                                if (vtx.Location.Z < zLo) zLo = vtx.Location.Z;
                                if (vtx.Location.Z > zHi) zHi = vtx.Location.Z;
                            }
                        // finerCols/finerRows count cells, and Cols/Rows hold one less. Example:
                        // glass 2400 wide with ColumnWidth 800 gives 3 cells, Cols = 2, and breaks
                        // at xLo + 800 and xLo + 1600. An unset size gives Cols + 1 cells, leaving
                        // Cols unchanged.
                        int finerCols = p.ColumnWidth > tol ? Math.Max(1, (int)Math.Round((xHi - xLo) / p.ColumnWidth)) : p.Window.Cols + 1;
                        int finerRows = p.RowHeight > tol ? Math.Max(1, (int)Math.Round((zHi - zLo) / p.RowHeight)) : p.Window.Rows + 1;
                        if (finerCols > 1 || finerRows > 1)
                        {
                            var wpFine = p.Window.Clone();
                            wpFine.Cols = finerCols - 1;
                            wpFine.Rows = finerRows - 1;
                            if (p.ColumnWidth > tol && finerCols > 1)
                            {
                                var breaks = new List<Point3d>();
                                for (int t = 1; t < finerCols; t++)
                                {
                                    double cs = xLo + (xHi - xLo) * t / finerCols;
                                    breaks.Add(lines[i].From + v * cs);
                                }
                                wpFine.ColBreakPoints = breaks;
                            }
                            // Rows get no break points; ZWindowEngine places the requested row count itself.
                            var resFine = BuildTrimmed(wpFine, out var fineWarn);
                            // If the finer build fails, the first build's result is kept.
                            if (resFine != null && fineWarn == null)
                                res = resFine;
                        }
                    }
                }

                // Replace the window's frame with the segment frame ring, trimmed at corner junctions by
                // the shared bisector planes so junctions are mitered rather than overlapping.
                res.Frame.Clear();
                // The ring uses the unextended nearEnd/farEnd, so at corners it runs to the
                // baseline end and the bisector planes mitre it against the neighbour's ring.
                res.Frame.AddRange(BuildFrameRing(lines[i], wall.Value.Plane, outN, p, atStart, atEnd,
                    nearEnd, farEnd, nearCornerPlane, farCornerPlane, tol));
                seg.Result = res;
            }

            // Aggregate all segment results into the global batches.
            foreach (var segR in result.Segments)
            {
                // Skipped segments have a null Result.
                if (segR.Result == null) continue;
                result.AllFrame.AddRange(segR.Result.Frame);
                result.AllSash.AddRange(segR.Result.Sash);
                result.AllGlass.AddRange(segR.Result.Glass);
                result.AllMuntins.AddRange(segR.Result.Muntins);
            }

            if (p.WallCutClearance > tol)
            {
                // The solid is extruded from the baseline's own level, so its height spans sill
                // plus window.
                result.WallCutSolid = BuildBaselineCutSolid(lines, isClosed, p.WallCutClearance,
                    p.SillHeight + p.WindowHeight, tol);
            }

            return result;
        }

        // Vertical plane through the shared vertex between two consecutive baseline lines, containing the
        // bisector of the two directions leaving the vertex (back along lineA, forward along lineB).
        // Its normal points toward lineA's side.
        static Plane? ComputeCornerBisectorPlane(Line lineA, Line lineB, double tol)
        {
            var q = lineA.To;
            // Sanity: line B.From should coincide with line A.To (consecutive lines on a polyline)
            if (q.DistanceTo(lineB.From) > tol * 100) return null;
            var backAlongA = -lineA.Direction; backAlongA.Unitize();
            var aheadAlongB = lineB.Direction; aheadAlongB.Unitize();
            var bis = backAlongA + aheadAlongB;
            // The sum vanishes when lineB continues lineA in the same direction, a straight joint
            // with no corner to mitre.
            if (!bis.Unitize()) return null;  // perfectly cancelling dirs — degenerate
            // normal perpendicular to both bis and Z
            var planeNormal = new Vector3d(-bis.Y, bis.X, 0.0);
            if (!planeNormal.Unitize()) return null;
            // Orient the plane normal toward lineA.
            if (planeNormal * backAlongA < 0.0)
                planeNormal = -planeNormal;
            return new Plane(q, planeNormal);
        }

        // Returns the wall plane normal, flipped when it disagrees with the face normal evaluated at the
        // center of the face's domain.
        static Vector3d ResolveOutwardFaceNormal(GeometryBase wallGeo, int faceIndex, Plane wallPlane, double tol)
        {
            Brep brep = wallGeo as Brep;
            // Extrusions are converted with the same call as in FindWallAlongSegment, so faceIndex
            // refers to the same face.
            if (brep == null && wallGeo is Extrusion ext) brep = ext.ToBrep(true);
            if (brep == null || faceIndex < 0 || faceIndex >= brep.Faces.Count) return wallPlane.Normal;
            var face = brep.Faces[faceIndex];
            var u = face.Domain(0).Mid;
            var v = face.Domain(1).Mid;
            var rawN = face.NormalAt(u, v);
            if (!rawN.IsValid || rawN.IsZero) return wallPlane.Normal;
            // Only the sign comes from the face normal, and the direction stays the wall plane's
            // normal. If the face cannot be evaluated, the plane normal is returned unchanged.
            return rawN * wallPlane.Normal < 0.0 ? -wallPlane.Normal : wallPlane.Normal;
        }

        // Build the frame strips for one wall segment: bottom and top strips trimmed at the corner
        // bisector planes, plus cross-wall caps at the natural (non-corner) ends only.
        static List<Brep> BuildFrameRing(Line segment, Plane wallPlane, Vector3d outwardNormal,
            Params p, bool nearIsCorner, bool farIsCorner,
            double nearDist, double farDistFromEnd,
            Plane? nearCornerPlane, Plane? farCornerPlane,
            double tol)
        {
            var strips = new List<Brep>();
            double fw = p.Window.FrameWidth, fd = p.Window.FrameDepth;
            if (fw <= tol || fd <= tol) return strips;  // 0 = omit; skip lateral frame ring entirely
            // World Z projected into the wall plane, so on a leaning wall the frame follows the
            // wall's slope, matching BuildSegmentBoundary.
            var up = Vector3d.ZAxis - Vector3d.ZAxis * wallPlane.Normal * wallPlane.Normal;
            up.Unitize();
            var dir = segment.Direction; dir.Unitize();
            // BuildStrip extrudes each outline against the outward normal by FrameDepth.
            var ctx = new FrameRingCtx { az = outwardNormal, fd = fd, tol = tol };

            double innerLen = segment.Length - nearDist - farDistFromEnd;
            // The inward offset here mirrors the shift given to sash, glass and muntins.
            var inner = segment.From + dir * nearDist - outwardNormal * p.InwardOffset + up * p.SillHeight;
            var far = inner + dir * innerLen;
            var farTop = far + up * p.WindowHeight;
            var innerTop = inner + up * p.WindowHeight;

            // Bottom strip: 0..fw above the sill
            var bottomStrip = BuildStrip(inner, far, far + up * fw, inner + up * fw, ref ctx);
            // A failed trim keeps the untrimmed strip.
            var bottomTrimmed = TrimAtCorners(bottomStrip, nearCornerPlane, false, farCornerPlane, true, ctx.tol);
            if (bottomTrimmed != null) strips.Add(bottomTrimmed);
            // Top strip: window_height-fw..window_height
            var topStrip = BuildStrip(innerTop - up * fw, farTop - up * fw, farTop, innerTop, ref ctx);
            var topTrimmed = TrimAtCorners(topStrip, nearCornerPlane, false, farCornerPlane, true, ctx.tol);
            if (topTrimmed != null) strips.Add(topTrimmed);

            if (!nearIsCorner)
            {
                // Cross-wall caps only where this end shows a free end (no adjacent segment to mate with).
                var nearCap = BuildStrip(inner, inner + dir * fw,
                                          inner + dir * fw + up * p.WindowHeight, inner + up * p.WindowHeight, ref ctx);
                if (nearCap != null) strips.Add(nearCap);
            }
            if (!farIsCorner)
            {
                var farCap = BuildStrip(far - dir * fw, far, farTop, far - dir * fw + up * p.WindowHeight, ref ctx);
                if (farCap != null) strips.Add(farCap);
            }
            return strips;
        }

        // Plane-only boolean trim. keepPositive=true keeps the side of the plane pointing along +pl.Normal;
        // false keeps the side along −pl.Normal. Pass null to skip either end.
        static Brep TrimAtCorners(Brep strip, Plane? nearPlane, bool nearKeepPositive, Plane? farPlane, bool farKeepPositive, double tol)
        {
            var ctx = new BoolCtx { tol = tol };
            if (strip == null) return null;
            var current = strip;
            // A failed trim on either plane leaves the body as it was. The result is null only
            // when strip is null.
            if (nearPlane != null) current = TrimByPlaneSingle(current, nearPlane.Value, nearKeepPositive, ref ctx) ?? current;
            if (farPlane != null) current = TrimByPlaneSingle(current, farPlane.Value, farKeepPositive, ref ctx) ?? current;
            return current;
        }

        // Trim a body at both planes and keep every resulting piece on the kept side.
        static List<Brep> TrimAtCornersAll(Brep strip,
            Plane? nearPlane, bool nearKeepPositive,
            Plane? farPlane, bool farKeepPositive, double tol)
        {
            var current = new List<Brep> { strip };
            Action<Plane?, bool> apply = (pl, keepPositive) =>
            {
                if (pl == null) return;
                var next = new List<Brep>();
                foreach (var b in current)
                {
                    var pieces = TrimPlanePieces(b, pl.Value, keepPositive, tol);
                    if (pieces == null) next.Add(b);
                    else next.AddRange(pieces);
                }
                current = next;
            };
            apply(nearPlane, nearKeepPositive);
            apply(farPlane, farKeepPositive);
            return current;
        }

        /// <summary>
        /// Same half-space intersection as TrimByPlaneSingle, but every piece is returned. Null
        /// means nothing usable came back, and the caller keeps the original.
        /// </summary>
        static List<Brep> TrimPlanePieces(Brep b, Plane pl, bool keepPositive, double tol)
        {
            var keepN = keepPositive ? pl.Normal : -pl.Normal;
            var bb = b.GetBoundingBox(true);
            // The cutter spans 4 × the body's diagonal plus 1 both ways in-plane and along the
            // kept normal, so it covers the whole kept side. The +1 keeps it non-degenerate for a
            // zero-size body. A diagonal of 100 gives a span of 401.
            double span = bb.Diagonal.Length * 4 + 1.0;
            var halfSpace = new Plane(pl.Origin, keepN);
            var cutter = new Box(halfSpace,
                new Interval(-span, span), new Interval(-span, span), new Interval(0, span)).ToBrep();
            Brep[] raw;
            try { raw = Brep.CreateBooleanIntersection(new[] { b }, new[] { cutter }, tol); }
            catch { raw = null; }
            if (raw == null || raw.Length == 0) return null;
            var joined = raw.Length > 1 ? Brep.JoinBreps(raw, tol) : raw;
            if (joined == null || joined.Length == 0) return null;
            double oldDiag = b.GetBoundingBox(true).Diagonal.Length;
            var pieces = new List<Brep>();
            foreach (var p in joined)
            {
                double diag = p.GetBoundingBox(true).Diagonal.Length;
                // An intersection cannot exceed its input, so a piece over 1.5 × the original
                // diagonal is treated as cutter material and skipped.
                if (diag > oldDiag * 1.5) continue;
                p.Faces.ShrinkFaces();
                pieces.Add(p);
            }
            return pieces.Count > 0 ? pieces : null;
        }

        // Returns true when every vertex of the brep lies on the dropped side of the plane (more than
        // tol past it), i.e. the whole body would be cut away.
        static bool WhollyDiscarded(Brep b, Plane? pl, bool keepPositive, double tol)
        {
            if (pl == null || b.Vertices.Count == 0) return false;
            var p = pl.Value;
            foreach (var v in b.Vertices)
            {
                double sd = (v.Location - p.Origin) * p.Normal;
                // Vertices within tol of the plane count as kept. A null plane or a body with no
                // vertices is never discarded.
                if (keepPositive ? (sd > -tol) : (sd < tol)) return false;
            }
            return true;
        }

        static double VolumeOf(Brep b)
        {
            var m = VolumeMassProperties.Compute(b);
            return (m == null) ? 0.0 : m.Volume;
        }

        // Split a (possibly polyline) baseline curve into its individual straight lines.
        static List<Line> DecomposeToLines(Curve baseline, double tol)
        {
            var lines = new List<Line>();
            var splits = baseline.DuplicateSegments();
            if (splits == null || splits.Length == 0)
            {
                if (baseline.TryGetPolyline(out var pl) && pl.Count >= 2)
                {
                    for (int i = 0; i < pl.Count - 1; i++)
                    {
                        var l = new Line(pl[i], pl[i + 1]);
                        // Lines of 10 × tol or less are dropped, so with tol 0.01 anything up to
                        // 0.1 long disappears.
                        if (l.Length > tol * 10) lines.Add(l);
                    }
                    return lines;
                }
                if (baseline.IsLinear(tol)) lines.Add(new Line(baseline.PointAtStart, baseline.PointAtEnd));
                return lines;
            }
            foreach (var seg in splits)
            {
                // Curved segments are skipped without a warning. The straight neighbours across a
                // dropped arc usually fail the corner coincidence check and get no bisector.
                if (!seg.IsLinear(tol)) continue;
                var l = new Line(seg.PointAtStart, seg.PointAtEnd);
                if (l.Length > tol * 10) lines.Add(l);
            }
            return lines;
        }

        // Find a flat wall face that coincides with the line segment. Search by object bbox first,
        // then by projecting the segment onto each candidate face's plane and checking containment.
        // `restrictToWall` (when not Guid.Empty) limits the search to that one wall so users can
        // force assembly against a single facade when multiple boxes straddle the corner.
        static WallMatch? FindWallAlongSegment(RhinoDoc doc, Line segment, double searchTol, double tol, Guid restrictToWallId = default(Guid))
        {
            if (doc == null) return null;
            var midPt = segment.PointAt(0.5);
            double minDist = segment.Length * 0.5;
            WallMatch? best = null;
            double bestDist = double.MaxValue;

            // Only Brep and Extrusion objects are considered; meshes are excluded.
            var filter = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.Brep | ObjectType.Extrusion,
                VisibleFilter = false,
                HiddenObjects = true,
            };

            foreach (var obj in doc.Objects.GetObjectList(filter))
            {
                // When a wall was selected up-front, only consider that one.
                if (restrictToWallId != Guid.Empty && obj.Id != restrictToWallId) continue;
                var geo = obj.Geometry;
                if (geo == null) continue;
                var bbox = geo.GetBoundingBox(true);
                if (!bbox.IsValid) continue;
                // Quick reject: if the midpoint is way outside the object's bbox, skip.
                if (bbox.ClosestPoint(midPt).DistanceTo(midPt) > minDist + searchTol * 20) continue;

                Brep brep = geo as Brep;
                if (brep == null && geo is Extrusion ext) brep = ext.ToBrep(true);
                if (brep == null) continue;
                for (int fi = 0; fi < brep.Faces.Count; fi++)
                {
                    var face = brep.Faces[fi];
                    // Only consider faces that are (locally) planar.
                    if (!face.TryGetPlane(out var plane, tol)) continue;
                    // Skip horizontal / near-horizontal faces (floors, ceilings, slabs, parapets). A wall
                    // face must have a substantial horizontal normal component.
                    if (Math.Abs(plane.Normal.Z) > 0.5) continue;
                    // Project the segment endpoints onto the face plane and check whether the projection
                    // lies on the face (within tol).
                    var fromOn = ProjectOntoPlane(segment.From, plane);
                    var toOn = ProjectOntoPlane(segment.To, plane);
                    double d1 = segment.From.DistanceTo(fromOn);
                    double d2 = segment.To.DistanceTo(toOn);
                    double dPlane = Math.Max(d1, d2);
                    // Both endpoints must lie within searchTol of the plane.
                    if (dPlane > searchTol) continue; // segment is not coincident with this plane

                    // Check that the projected midpoint lies inside the face boundary.
                    if (!face.ClosestPoint(midPt, out double u, out double v)) continue;
                    var rel = face.IsPointOnFace(u, v);
                    if (rel != PointFaceRelation.Interior && rel != PointFaceRelation.Boundary) continue;
                    // Also check that the closest face point, projected onto the plane, is near the projected midpoint.
                    var facePt = face.PointAt(u, v);
                    var faceOnPlane = ProjectOntoPlane(facePt, plane);
                    // This rejects the face when its nearest point lies sideways of the midpoint
                    // within the plane, meaning the midpoint is off the face.
                    if (faceOnPlane.DistanceTo(ProjectOntoPlane(midPt, plane)) > searchTol) continue;

                    // The face nearest the segment endpoints wins, and on ties the first found is
                    // kept.
                    if (dPlane < bestDist)
                    {
                        bestDist = dPlane;
                        // For extrusions Geo holds the converted Brep, so FaceIndex refers to that
                        // Brep.
                        best = new WallMatch { Geo = brep, FaceIndex = face.FaceIndex, ObjectId = obj.Id, Plane = plane };
                    }
                }
            }
            return best;
        }

        static Point3d ProjectOntoPlane(Point3d pt, Plane pl)
        {
            double dist = (pt - pl.Origin) * pl.Normal;
            return pt - pl.Normal * dist;
        }

        struct WallMatch
        {
            public GeometryBase Geo;
            public int FaceIndex;
            public Guid ObjectId;
            public Plane Plane;
        }

        // Rectangle in the wall plane from the sill up to sill + window height, inset by nearDist and
        // farDistFromEnd from the segment ends (negative values extend past them).
        static Curve BuildSegmentBoundary(Line segment, Plane wallPlane, Params p, double nearDist, double farDistFromEnd)
        {
            // The boundary is not moved by InwardOffset, because the built parts are shifted
            // afterwards.
            var up = Vector3d.ZAxis - Vector3d.ZAxis * wallPlane.Normal * wallPlane.Normal;
            up.Unitize();
            var dir = segment.Direction; dir.Unitize();
            double innerLen = segment.Length - nearDist - farDistFromEnd;
            var inner = segment.From + dir * nearDist + up * p.SillHeight;
            var far = inner + dir * innerLen;
            var farTop = far + up * p.WindowHeight;
            var innerTop = inner + up * p.WindowHeight;
            return new PolylineCurve(new[] { inner, far, farTop, innerTop, inner });
        }

        // Cut solid for the whole baseline polyline: the lines are offset by the clearance to both sides
        // and neighbouring offsets are intersected at each shared vertex (including the seam of a closed loop)
        // so the outline mitres at corners.
        static Brep BuildBaselineCutSolid(List<Line> lines, bool closedLoop, double clearanceModel, double windowHeight, double tol)
        {
            if (lines.Count == 0) return null;
            int n = lines.Count;
            var vertical = Vector3d.ZAxis;
            var vertices = new List<Point3d>();
            var flippedVertices = new List<Point3d>();
            for (int k = 0; k < n; k++)
            {
                var dir = lines[k].Direction; dir.Unitize();
                // dir × Z points to the right of travel, so "outer" and "inner" are just the right
                // and left offsets.
                var outN = Vector3d.CrossProduct(dir, vertical); outN.Unitize();
                var outerA = lines[k].From + outN * clearanceModel;
                var innerA = lines[k].From - outN * clearanceModel;
                var outerB = lines[k].To + outN * clearanceModel;
                var innerB = lines[k].To - outN * clearanceModel;

                // Open ends get square ends, with no mitre.
                if (k == 0 && !closedLoop) { vertices.Add(outerA); flippedVertices.Add(innerA); }
                else
                {
                    int prev = (k - 1 + n) % n;
                    var prevDir = lines[prev].Direction; prevDir.Unitize();
                    var prevOutN = Vector3d.CrossProduct(prevDir, vertical); prevOutN.Unitize();
                    var prevOuterEnd = lines[prev].To + prevOutN * clearanceModel;
                    var prevInnerEnd = lines[prev].To - prevOutN * clearanceModel;
                    // Neighbouring offset lines are intersected in XY. Parallel neighbours fall
                    // back to the unmitred point.
                    var outerCorner = LineLineXY3D(prevOuterEnd, prevDir, outerA, dir) ?? outerA;
                    var innerCorner = LineLineXY3D(prevInnerEnd, prevDir, innerA, dir) ?? innerA;
                    vertices.Add(outerCorner);
                    flippedVertices.Add(innerCorner);
                }
                if (k == n - 1 && !closedLoop) { vertices.Add(outerB); flippedVertices.Add(innerB); }
            }
            if (closedLoop)
            {
                var outerRing = new List<Point3d>(vertices) { vertices[0] };
                var innerRing = new List<Point3d>(flippedVertices) { flippedVertices[0] };
                var solidA = ExtrudeSolid(new PolylineCurve(outerRing), vertical * windowHeight, tol);
                var solidB = ExtrudeSolid(new PolylineCurve(innerRing), vertical * windowHeight, tol);
                if (solidA == null || solidB == null) return null;
                // Which ring encloses the other depends on loop direction, so the larger by volume
                // is used as the outer solid before subtracting.
                if (VolumeOf(solidA) < VolumeOf(solidB)) { var swap = solidA; solidA = solidB; solidB = swap; }
                var diff = Brep.CreateBooleanDifference(solidA, solidB, tol);
                return diff != null && diff.Length > 0 ? diff[0] : null;
            }
            var poly = new List<Point3d>();
            poly.AddRange(vertices);
            // The open outline runs forward along the right side and back along the left, closing
            // at the start.
            for (int k = flippedVertices.Count - 1; k >= 0; k--) poly.Add(flippedVertices[k]);
            poly.Add(vertices[0]);
            var curve = new PolylineCurve(poly);
            if (!curve.IsValid) return null;
            return ExtrudeSolid(curve, vertical * windowHeight, tol);
        }

        /// <summary>
        /// Intersects the lines in XY only and keeps p1's Z. A det under 1e-9 counts as parallel.
        /// </summary>
        static Point3d? LineLineXY3D(Point3d p1, Vector3d d1, Point3d p2, Vector3d d2)
        {
            double det = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(det) < 1e-9) return null;
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / det;
            return new Point3d(p1.X + d1.X * t, p1.Y + d1.Y * t, p1.Z);
        }

        static Brep ExtrudeSolid(Curve c, Vector3d vec, double tol)
        {
            var surf = Surface.CreateExtrusion(c.DuplicateCurve(), vec);
            if (surf == null) return null;
            var brep = surf.ToBrep();
            if (brep == null) return null;
            // Splitting gives planar faces at polyline corners so the ends can be capped. If
            // capping fails, the open extrusion is returned.
            brep.Faces.SplitKinkyFaces(tol);
            brep = brep.CapPlanarHoles(tol) ?? brep;
            // Flipped so the normals face outward.
            if (brep.SolidOrientation == BrepSolidOrientation.Inward) brep.Flip();
            return brep;
        }

        struct FrameRingCtx
        {
            public Vector3d az;
            public double fd;
            public double tol;
        }
        struct BoolCtx { public double tol; }

        static Brep BuildStrip(Point3d a, Point3d b, Point3d c, Point3d d, ref FrameRingCtx ctx) =>
            ExtrudeSolid(new PolylineCurve(new[] { a, b, c, d, a }), ctx.az * -1.0 * ctx.fd, ctx.tol);

        // Returns the "kept" body: the piece whose bbox diagonal is closest to the original's, ignoring
        // pieces much larger than the original. Discards doubled faces by calling ShrinkFaces on the result.
        static Brep TrimByPlaneSingle(Brep b, Plane pl, bool keepPositive, ref BoolCtx ctx)
        {
            Vector3d keepN = keepPositive ? pl.Normal : -pl.Normal;
            var bb = b.GetBoundingBox(true);
            double span = bb.Diagonal.Length * 4 + 1.0;
            var halfSpace = new Plane(pl.Origin, keepN);
            var cutter = new Box(halfSpace, new Interval(-span, span), new Interval(-span, span), new Interval(0, span)).ToBrep();

            Brep[] raw;
            // A boolean that throws is treated like an empty result.
            try { raw = Brep.CreateBooleanIntersection(new[] { b }, new[] { cutter }, ctx.tol); }
            catch { raw = null; }
            if (raw == null || raw.Length == 0) return null;
            var joined = raw.Length > 1 ? Brep.JoinBreps(raw, ctx.tol) : raw;
            if (joined == null || joined.Length == 0) return null;

            double refDiag = bb.Diagonal.Length;
            Brep best = null;
            double bestErr = double.MaxValue;
            foreach (var p in joined)
            {
                double diag = p.GetBoundingBox(true).Diagonal.Length;
                // Skip pieces much larger than the original body.
                if (diag > refDiag * 1.5) continue;
                double err = Math.Abs(diag - refDiag);
                if (err < bestErr) { bestErr = err; best = p; }
            }
            // When every piece was oversized, the first piece is taken anyway.
            best = best ?? joined[0];
            // Brep.CreateBooleanIntersection can leave the result with co-incident duplicate
            // faces (each shared edge declared by two same-orientation faces). Call ShrinkFaces
            // immediately so downstream cap builds and Booleans don't trip on "edge shares
            // multiple faces with same orientation".
            best.Faces.ShrinkFaces();
            return best;
        }
    }
}
