/*
 * Builds 3D railing geometry from baseline curves. Build loops over the curves and calls BuildRun
 * for each one. BuildRun offsets the curve sideways, splits it into legs at corners and spaces
 * posts along each leg. It then fills the spans between posts with balusters, glass or metal
 * panels, horizontal bars or guardrail pipes, and sweeps the top, intermediate, bottom and hand
 * rails along a shared rail centre. Repeated parts are recorded as placement planes plus a length,
 * scale or slope, paired with one profile or template; one-off parts are stored as Breps.
 * Everything accumulates in a single Result that every helper writes into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZRailingEngine
    {
        /// <summary>
        /// Any tangent change larger than 5 degrees counts as a corner. The same threshold is used
        /// for splitting legs, for rejecting segment-wise offsets, for the closed-curve seam test
        /// and for corner posts in the handrail connector logic.
        /// </summary>
        private const double CornerAngleRad = 5.0 * Math.PI / 180.0;

        /// <summary>
        /// Runs BuildRun once per valid curve, collecting every curve's output in one shared
        /// Result, and finally checks the largest infill gap against codeGap. An empty curve list
        /// returns an empty Result with no warnings.
        /// </summary>
        public static Result Build(IList<Curve> curves, ZRailingParams p, double tol, double codeGap)
        {
            var result = new Result();
            // Null or invalid curves are skipped silently and produce neither a baseline nor a
            // warning.
            foreach (Curve baseline in curves)
            {
                if (baseline == null || !baseline.IsValid) continue;
                // The baseline copy is stored before building, so it is still reported when
                // BuildRun throws for that curve.
                result.Baselines.Add(baseline.DuplicateCurve());
                // The try sits inside the loop, so a failure on one curve leaves geometry from the
                // other curves intact; parts already added for the failing curve before the throw
                // also stay in the Result.
                try
                {
                    BuildRun(baseline, p, tol, codeGap, result);
                }
                catch (Exception ex)
                {
                    // AddWarn drops repeated messages, so the same failure on several curves is
                    // reported once.
                    AddWarn(result, ex.Message);
                }
            }
            // MaxGap is raised by the baluster and horizontal packers whenever they compute a
            // clear gap. The warning fires only when the largest gap exceeds codeGap by more than
            // the tolerance.
            if (result.MaxGap > codeGap + tol)
                AddWarn(result, $"Some spans exceed the 4\" sphere rule (max gap {result.MaxGap:0.#}).");
            return result;
        }

        /// <summary>
        /// Builds one railing run. It offsets the curve, splits it into legs at corners and places
        /// posts per leg, with split corner posts and corner infill where asked. It fills each
        /// post-to-post span, then sweeps the rails along railCenter. railCenter is the offset
        /// curve, or a polyline through the post points when Facet is set. The accumulated postPts
        /// and postTan lists feed the post-top frames, post bases, guard ramp and handrail
        /// connector spurs that follow.
        /// </summary>
        private static void BuildRun(Curve raw, ZRailingParams p, double tol, double codeGap, Result res)
        {
            // The offset side defaults to the left of travel; Flip moves it to the right. The same
            // flag decides the handrail offset side and which corners get connector spurs.
            bool left = !p.Flip;
            Curve curve = OffsetHorizontal(raw, p.Offset, left, tol);
            // One quarter of codeGap is used as the length unit for fitting sizes, such as clip
            // plate thickness, the minimum post-top drop and connector spacing.
            double inch = codeGap * 0.25;

            // Corner parameters come from G1 discontinuities whose tangent turn exceeds
            // CornerAngleRad. On a closed curve the seam is also marked when the end and start
            // tangents differ by more than that angle, so the seam becomes a leg boundary.
            List<double> marks = CornerParams(curve, tol);
            if (curve.IsClosed && Vector3d.VectorAngle(curve.TangentAtEnd, curve.TangentAtStart) > CornerAngleRad)
                marks.Insert(0, curve.Domain.Min);
            // Distinct plus sort keeps Split from receiving a repeated or unordered parameter when
            // the seam mark matches a detected corner.
            marks = marks.Distinct().OrderBy(v => v).ToList();

            Curve[] pieces = marks.Count > 0 ? curve.Split(marks) : null;
            // A smooth curve with no marks, or a split that returns nothing, is handled as a
            // single leg using a copy of the whole offset curve.
            List<Curve> legs = (pieces == null || pieces.Length == 0) ? new List<Curve> { curve.DuplicateCurve() } : pieces.ToList();
            // Legs no longer than tol are dropped. When every leg is dropped, for example because
            // the offset collapsed, the run stops with a warning and adds no geometry.
            legs = legs.Where(l => l != null && l.IsValid && l.GetLength() > tol).ToList();
            if (legs.Count == 0)
            {
                AddWarn(res, "Could not build a railing for this curve - the offset path may self-intersect (check for tight/hairpin turns).");
                return;
            }

            // postH: when the top rail is on, posts stop under it, so Height 42 with a top profile
            // depth B of 2 gives posts 40 tall. bottomOff: the infill starts above the bottom rail
            // when that rail is on. railZ: the top rail's centre sits half its depth below Height.
            double postH = p.TopOn ? p.Height - p.TopProfile.B : p.Height;
            double bottomOff = p.BottomOn ? p.BottomClearance + p.BottomProfile.B : 0.0;
            double railZ = p.Height - p.TopProfile.B * 0.5;
            double handOff = p.HandHeight;

            bool guard = p.Infill == RailingInfill.Guardrail;
            bool guardRamp = guard && p.GuardRamp;
            bool glass = p.Infill == RailingInfill.Glass;
            bool metal = p.Infill == RailingInfill.Metal;
            bool balusters = p.Infill == RailingInfill.Balusters;
            bool horizontal = p.Infill == RailingInfill.Horizontal;
            // Posts are always present for balusters, horizontals and guardrails. For glass and
            // metal they depend on the GlassPosts or MetalPosts flag.
            bool hasPosts = !glass && !metal ? true : (glass ? p.GlassPosts : p.MetalPosts);
            double gap = glass ? p.GlassGap : p.MetalGap;
            double clearance = glass ? p.GlassClearance : p.MetalClearance;
            bool fixings = glass ? p.GlassFixings : p.MetalFixings;

            // Metal panels use a token thickness of at least 10 tol (and never under 0.01) in
            // place of the glass thickness.
            double minThk = Math.Max(tol * 10.0, 0.01);
            double glassThk = glass ? p.GlassThickness : minThk;
            // full means frameless glass or metal with no posts. span is true for any posted
            // infill except a plain guardrail, and is also true for a guardrail ramp. It controls
            // whether post points are collected at all.
            bool full = (glass || metal) && !hasPosts;
            bool span = !full && !guard || guardRamp;
            double botOff;
            // The bottom rail drops to zero height only for frameless panels with fixings and the
            // bottom rail on; every other case keeps BottomClearance. botZ is the bottom rail's
            // centre line.
            if ((glass || metal) && fixings && full && p.BottomOn) botOff = 0.0;
            else botOff = p.BottomClearance;
            double botZ = botOff + p.BottomProfile.B * 0.5;

            // The drop below the top rail is never less than half an inch unit. An intermediate
            // rail is used only when top and intermediate rails are both on, there are posts, and
            // the dropped height stays positive. For example, postH 40 and a drop of 2 put the
            // intermediate rail and infill top at 38.
            double postTopDrop = Math.Max(p.PostTopDrop, inch * 0.5);
            bool interAttached = p.TopOn && p.IntermediateOn && span && (postH - postTopDrop > tol);
            bool railJigged = interAttached && p.PostTopFitting;
            double containerPostTopH = interAttached ? postH - postTopDrop : postH;
            // Posts are cut down to the intermediate rail height only when a post-top fitting is
            // used. Otherwise they keep full postH while the infill still stops at the
            // intermediate rail.
            double postTopH = railJigged ? containerPostTopH : postH;
            double interH = containerPostTopH;
            // The panel bottom sits on the bottom rail when that rail is on. Otherwise it is 0 for
            // frameless panels and the clearance for posted ones. Metal insets then shrink the
            // panel from both ends.
            double glassLo = p.BottomOn ? botOff + p.BottomProfile.B : full ? 0.0 : clearance;
            if (metal) glassLo += p.MetalInsetBottom;
            double glassHi = interAttached ? interH - p.IntermediateProfile.B : interH;
            if (metal) glassHi -= p.MetalInsetTop;
            double balHi = interAttached ? interH - p.IntermediateProfile.B : interH;

            // gFullConn enables glass clip frames for panels with fixings between posts. gHandCut
            // means handrail connectors attach to frameless panels, not posts, whenever the
            // handrail is offset sideways.
            bool gFullConn = (glass || metal) && fixings && span;
            bool gHandCut = p.HandOn && Math.Abs(p.HandLateral) > tol && full;

            var postPts = new List<Point3d>();
            // dirIn and dirOut are the horizontal travel directions arriving at and leaving each
            // post. They match along straight runs and differ at corners, where later steps turn
            // them into bisectors or paired spurs.
            var postTan = new List<(Vector3d dirIn, Vector3d dirOut)>();
            // Each joint records its point, the direction toward the next post, the direction from
            // the previous post, and an end flag. The flag is 1 at a leg start, -1 at a leg end
            // and 0 at interior or split-corner posts.
            var railGlassJointPts = new List<(Point3d pt, Vector3d approach, Vector3d naturalStart, int end)>();
            var points = new List<Point3d>();
            // lastHorizDir carries the most recent usable horizontal tangent forward, so a
            // vertical tangent falls back to the previous direction rather than a world axis.
            Vector3d lastHorizDir = Vector3d.XAxis;
            // In Split corner mode, posts sit this far back from each vertex on both sides, capped
            // at half the leg length. With codeGap 4 the window is 10.
            double vertexWindow = codeGap * 2.5;

            for (int li = 0; li < legs.Count; li++)
            {
                Curve leg = legs[li];
                double legLen = leg.GetLength();
                double postMax = Math.Max(p.MaxPostSpacing, tol);
                double backA = 0.0, fwdB = legLen;
                // backA and fwdB mark where a leg's regular spans start and end once the corner
                // windows are removed. The first leg keeps backA at 0 and the last keeps fwdB at
                // legLen, because they have no vertex at those ends.
                if (p.CornerMode == CornerPostMode.Split)
                {
                    if (li > 0) backA = Math.Min(vertexWindow, legLen * 0.5);
                    if (li + 1 < legs.Count) fwdB = legLen - Math.Min(vertexWindow, legLen * 0.5);
                }
                double aOff = p.CornerMode == CornerPostMode.Split ? backA : 0.0;
                // span2 is the length available for regular post spacing, kept at least tol so
                // division and the spacing loop stay finite.
                double span2 = Math.Max((p.CornerMode == CornerPostMode.Split ? fwdB : legLen) - aOff, tol);

                var tVals = new List<double> { 0.0 };
                // Fixed mode steps by MaxPostSpacing and leaves the remainder in the last bay.
                // With legLen 100 and spacing 36 the stations are 0, 36, 72, 100. Even mode uses
                // ceil(100/36) = 3 equal bays, giving 0, 33.3, 66.7, 100. Both modes always start
                // at 0 and end at legLen, even when Split windows are active.
                if (p.PostMode == RailSpacing.Fixed)
                {
                    for (double v = postMax; v < span2 - tol; v += postMax) tVals.Add(aOff + v);
                    tVals.Add(legLen);
                }
                else
                {
                    int n = Math.Max(1, (int)Math.Ceiling(span2 / postMax));
                    tVals.Clear();
                    tVals.Add(0.0);
                    for (int i = 1; i < n; i++) tVals.Add(aOff + span2 * i / n);
                    tVals.Add(legLen);
                }

                int nSeg = tVals.Count - 1;
                var pts = new List<Point3d>(nSeg + 1);
                var tans = new List<Vector3d>(nSeg + 1);
                for (int i = 0; i <= nSeg; i++)
                {
                    double t;
                    // If the arc-length lookup fails, the station falls back to an evenly spaced
                    // fraction of the parameter domain, so point and tangent counts still match
                    // tVals.
                    if (!leg.LengthParameter(tVals[i], out t))
                        t = leg.Domain.ParameterAt(nSeg == 0 ? 0.0 : i / (double)nSeg);
                    pts.Add(leg.PointAt(t));
                    tans.Add(leg.TangentAt(t));
                }

                // Post points and directions are gathered only for posted spans. Frameless panels
                // and plain guardrails place no posts here.
                if (span)
                {
                    for (int i = 0; i <= nSeg; i++)
                    {
                        // Each tangent is flattened to horizontal, and a vertical tangent keeps
                        // the previous direction.
                        lastHorizDir = HorizOr(tans[i], lastHorizDir);

                        // In Split mode the vertex point itself gets no post, except on a
                        // guardrail ramp. The last station of a non-final leg is skipped, and the
                        // next leg's first station adds the two offset corner posts.
                        bool vertexSplitPost = p.CornerMode == CornerPostMode.Split && !guardRamp;
                        if (vertexSplitPost && i == nSeg && li + 1 < legs.Count)
                        {
                            continue;
                        }

                        // A clip joint is recorded at every post station, except the vertex
                        // station of a split corner; the two split posts add their own joints just
                        // below. With Facet, directions are taken from the neighbouring post
                        // chords rather than the curve tangent.
                        if (gFullConn && !(vertexSplitPost && i == 0 && li > 0))
                        {
                            Vector3d approach = lastHorizDir, naturalStart = lastHorizDir;
                            if (p.Facet)
                            {
                                if (i < nSeg) approach = HorizOr(pts[i + 1] - pts[i], lastHorizDir);
                                if (i > 0) naturalStart = HorizOr(pts[i] - pts[i - 1], lastHorizDir);
                            }
                            railGlassJointPts.Add((pts[i], approach, naturalStart, i == 0 ? 1 : (i == nSeg ? -1 : 0)));
                        }

                        // The first station of a later leg is the shared vertex with the previous
                        // leg.
                        if (i == 0 && li > 0)
                        {
                            if (vertexSplitPost)
                            {
                                // The two split posts sit mCutA before the vertex on the previous
                                // leg and mCutB after it on this leg. The corner infill then spans
                                // between them across the vertex, while the regular span fill
                                // below is clipped to start at backA.
                                Curve prevMLeg = legs[li - 1];
                                double prevMLen = prevMLeg.GetLength();
                                double mCutA = Math.Min(vertexWindow, prevMLen * 0.5);
                                double mCutB = Math.Min(vertexWindow, legLen * 0.5);
                                lastHorizDir = AddSplitCornerPost(prevMLeg, prevMLen - mCutA, lastHorizDir, postTopH, postPts, postTan, res, p);
                                if (gFullConn) railGlassJointPts.Add((postPts[postPts.Count - 1], lastHorizDir, lastHorizDir, 0));
                                lastHorizDir = AddSplitCornerPost(leg, mCutB, lastHorizDir, postTopH, postPts, postTan, res, p);
                                if (gFullConn) railGlassJointPts.Add((postPts[postPts.Count - 1], lastHorizDir, lastHorizDir, 0));

                                if (balusters && balHi - bottomOff > tol)
                                    FillBalustersCorner(prevMLeg, prevMLen - mCutA, prevMLen, leg, mCutB, p, bottomOff, balHi, tol, res);
                                if (horizontal && interH - bottomOff > tol)
                                    FillHorizontalsCorner(prevMLeg, prevMLen - mCutA, prevMLen, leg, 0, mCutB, p, bottomOff, interH, tol, res);
                                if ((glass || metal) && glassHi - glassLo > tol)
                                {
                                    // Corner panels are inset from each split post by half the
                                    // post width plus the panel gap, with the metal side inset
                                    // added. The back panel ends at the vertex and the forward
                                    // panel starts there.
                                    double cornerGap = span ? p.PostProfile.A * 0.5 + gap : gap * 0.5;
                                    double backOffset = cornerGap + (metal ? p.MetalInsetLeft : 0.0);
                                    double fwdOffset = cornerGap + (metal ? p.MetalInsetRight : 0.0);
                                    FillGlass(prevMLeg, prevMLen - mCutA, prevMLen, p, glassThk, glassLo, glassHi, backOffset, 0.0, gHandCut, inch, tol, res, metal);
                                    FillGlass(leg, 0.0, mCutB, p, glassThk, glassLo, glassHi, 0.0, fwdOffset, gHandCut, inch, tol, res, metal);
                                }
                            }
                            else
                            {
                                // Without Split, the vertex post was added as the previous leg's
                                // last station. It is found by position, and only its outgoing
                                // direction is updated, so dirIn and dirOut now differ at the
                                // corner.
                                int cornerIdx = postPts.FindIndex(q => q.DistanceTo(pts[i]) <= Math.Max(tol, 1e-6));
                                if (cornerIdx >= 0)
                                {
                                    postTan[cornerIdx] = (postTan[cornerIdx].dirIn, lastHorizDir);
                                }
                            }
                        }
                        else
                        {
                            // On a closed run the final station lands on the first post. Rather
                            // than adding a duplicate, the first post's incoming direction is set,
                            // which completes its corner pair.
                            if (curve.IsClosed && li == legs.Count - 1 && i == nSeg && postPts.Count > 0 && postPts[0].DistanceTo(pts[i]) <= Math.Max(tol, 1e-6))
                            {
                                postTan[0] = (lastHorizDir, postTan[0].dirOut);
                                continue;
                            }
                            postPts.Add(pts[i]);
                            postTan.Add((lastHorizDir, lastHorizDir));
                            // Guardrail ramp posts are placed later by FillGuardrailRamp as legs,
                            // so only their points and directions are kept here.
                            if (!guardRamp)
                            {
                                AddPostInstances(pts[i], lastHorizDir, pts[i].Z, pts[i].Z + postTopH, p, res);
                            }
                        }
                    }
                }

                // All leg stations are collected into one point list for the faceted rail centre.
                // A station within tolerance of the last one is skipped, so shared vertices
                // between legs appear only once.
                foreach (var q in pts)
                {
                    if (points.Count > 0 && points[points.Count - 1].DistanceTo(q) <= Math.Max(tol, 1e-6)) continue;
                    points.Add(q);
                }

                Curve spanLeg = leg;
                List<double> spanT = tVals;
                // With Facet, spans are measured on the straight chords between posts. spanT then
                // holds cumulative chord lengths, not the curve's arc lengths.
                if (p.Facet && pts.Count >= 2)
                {
                    var legPoly = new PolylineCurve(pts);
                    if (legPoly.IsValid && legPoly.GetLength() > tol)
                    {
                        spanLeg = legPoly;
                        spanT = new List<double> { 0.0 };
                        double acc = 0.0;
                        for (int i = 1; i < pts.Count; i++)
                        {
                            acc += pts[i - 1].DistanceTo(pts[i]);
                            spanT.Add(acc);
                        }
                    }
                }

                // The regular-fill window is rescaled to the span curve's length. For example,
                // backA 10 on a 100-long leg whose facets total 98 gives bL 9.8. Each bay is then
                // clipped to [bL, bH], so the corner windows are left to the corner fill.
                double total = spanT[nSeg];
                double bL = legLen > tol ? backA / legLen * total : backA;
                double bH = legLen > tol ? fwdB / legLen * total : fwdB;

                if (balusters && balHi - bottomOff > tol)
                {
                    for (int j = 0; j < nSeg; j++)
                    {
                        double a = Math.Max(spanT[j], bL), b = Math.Min(spanT[j + 1], bH);
                        if (b - a <= tol) continue;
                        FillBalusters(spanLeg, a, b, p, bottomOff, balHi, tol, res);
                    }
                }

                double panelGap = span ? p.PostProfile.A * 0.5 + gap : gap * 0.5;
                double insetStart = panelGap + (metal ? p.MetalInsetLeft : 0.0);
                double insetEnd = panelGap + (metal ? p.MetalInsetRight : 0.0);
                if ((glass || metal) && glassHi - glassLo > tol)
                {
                    for (int j = 0; j < nSeg; j++)
                    {
                        double a = Math.Max(spanT[j], bL), b = Math.Min(spanT[j + 1], bH);
                        if (b - a <= tol) continue;
                        FillGlass(spanLeg, a, b, p, glassThk, glassLo, glassHi, insetStart, insetEnd, gHandCut, inch, tol, res, metal);
                    }
                }

                if (horizontal && interH - bottomOff > tol)
                {
                    for (int j = 0; j < nSeg; j++)
                    {
                        double a = Math.Max(spanT[j], bL), b = Math.Min(spanT[j + 1], bH);
                        if (b - a <= tol) continue;
                        // The count flag stays true until the Result holds a straight horizontal
                        // bar, so HorizontalCount sums the spans up to the first one that emits
                        // straight bars. Spans that produce only curved bars leave it true.
                        FillHorizontals(spanLeg, a, b, p, bottomOff, interH, res.Horizontals.Count == 0, tol, res);
                    }
                }

                // Plain guardrails fill every bay without the corner window clip and use their own
                // pipe posts.
                if (guard && !guardRamp)
                {
                    for (int j = 0; j < nSeg; j++)
                        FillGuardrail(spanLeg, spanT[j], spanT[j + 1], p, bottomOff, j == 0, tol, res);
                }
            }

            // The rails follow the offset curve, or, with Facet, a polyline through the
            // deduplicated post stations. On a closed run the polyline is closed by repeating the
            // first point.
            Curve railCenter = curve;
            if (p.Facet && points.Count >= 2)
            {
                if (curve.IsClosed && points[0].DistanceTo(points[points.Count - 1]) > Math.Max(tol, 1e-6))
                    points.Add(points[0]);
                railCenter = new PolylineCurve(points);
            }

            if (guardRamp)
            {
                FillGuardrailRamp(railCenter, p, postPts, postTan, inch, tol, res);
            }

            // Clip frames are placed only when fixings are used between posts and at least one
            // joint was recorded. The template reach clears the post half-width, the panel gap, a
            // half-inch clearance and the larger metal side inset.
            if (gFullConn && railGlassJointPts.Count > 0)
            {
                double slabThick = p.PostProfile.A * 0.5;
                double innerClear = inch;
                double insetReach = metal ? Math.Max(p.MetalInsetLeft, p.MetalInsetRight) : 0.0;
                double interXLo = slabThick + gap + innerClear + insetReach;
                res.ClipTemplate = BuildGlassClipTemplate(glass ? glassThk : 0.0, interXLo, inch);
                // Each joint gets a lower and an upper clip, held back from the panel bottom and
                // top by 15 percent of the panel height or two inch units, whichever is larger. If
                // the panel is too short for both, no clips are placed.
                double uTip = Math.Max((glassHi - glassLo) * 0.15, inch * 2.0);
                double zLoFrame = glassLo + uTip, zHiFrame = glassHi - uTip;
                if (zHiFrame > zLoFrame)
                {
                    foreach (var (pt, approach, naturalStart, end) in railGlassJointPts)
                    {
                        // A leg start (end 1) gets only the forward clip and a leg end (-1) only
                        // the backward one; interior and split-corner joints get both. Each
                        // frame's X points along the panel away from the post and its Y points to
                        // the offset side.
                        foreach (int dir in new[] { -1, 1 })
                        {
                            if (dir > 0 && end < 0) continue;
                            if (dir < 0 && end > 0) continue;
                            Vector3d primary = dir > 0 ? approach : naturalStart;
                            if (primary.IsZero) continue;
                            Vector3d inDir = primary * dir;
                            Vector3d outPerp = OffsetSide(inDir, true);
                            if (outPerp.IsZero) continue;
                            res.ClipFrames.Add(new Plane(new Point3d(pt.X, pt.Y, pt.Z + zLoFrame), inDir, outPerp));
                            res.ClipFrames.Add(new Plane(new Point3d(pt.X, pt.Y, pt.Z + zHiFrame), inDir, outPerp));
                        }
                    }
                }
            }

            // Open rails are lengthened at both ends by half the post width plus any extra, so
            // rail ends run past the end posts. Closed rails are returned unchanged. If Extend
            // fails, the previous curve is kept.
            Curve extendEnds(Curve rc, double extra)
            {
                if (rc.IsClosed) return rc;
                double len = p.PostProfile.A * 0.5 + extra;
                rc = rc.Extend(CurveEnd.Start, len, CurveExtensionStyle.Line) ?? rc;
                rc = rc.Extend(CurveEnd.End, len, CurveExtensionStyle.Line) ?? rc;
                return rc;
            }

            IEnumerable<Brep> sweepExtended(Curve raised, ZProfile prof, double extra = 0.0)
            {
                return SweepRail(extendEnds(raised, extra), prof, tol, true);
            }

            // The top rail is lengthened by a further half codeGap. Plain guardrails have no swept
            // rails here, because their pipes come from FillGuardrail.
            if (p.TopOn && !guard)
                res.TopRail.AddRange(sweepExtended(Raise(railCenter, railZ), p.TopProfile, codeGap * 0.5));

            if (interAttached)
            {
                double interLowerZOff = interH - p.IntermediateProfile.B * 0.5;
                // The intermediate rail's centre sits half its depth below interH, and its sweep
                // goes into the same TopRail list as the top rail.
                res.TopRail.AddRange(sweepExtended(Raise(railCenter, interLowerZOff), p.IntermediateProfile, 0.0));
            }

            // Post-top fitting frames are placed only when posts are cut down to the intermediate
            // rail. Each frame sits at the post top, with X along the horizontal rail direction.
            // The paired value is the rail slope |dz|/horizontal length at that post, zeroed below
            // 1e-4.
            if (railJigged && postPts.Count > 0)
            {
                res.PostTopProfile = p.PostProfile;
                res.PostTopFitH = postTopDrop;
                for (int i = 0; i < postPts.Count; i++)
                {
                    Vector3d ptAct = railCenter.ClosestPoint(postPts[i], out double ptT)
                        ? railCenter.TangentAt(ptT) : postTan[i].dirIn;
                    double ptHorizLen = Math.Sqrt(ptAct.X * ptAct.X + ptAct.Y * ptAct.Y);
                    double ptSlope = ptHorizLen > 1e-9 ? Math.Abs(ptAct.Z / ptHorizLen) : 0.0;
                    if (ptSlope < 1e-4) ptSlope = 0.0;
                    Vector3d postUp = HorizOr(ptAct, Vector3d.XAxis);
                    if (postUp.IsZero) postUp = Vector3d.XAxis;
                    // When the rail descends at this post, the frame's X is reversed, so the
                    // fitting's sloped cut always rises along X.
                    if (ptAct.Z < 0) postUp = -postUp;
                    Vector3d postRight = Vector3d.CrossProduct(Vector3d.ZAxis, postUp);
                    Point3d topPt = postPts[i];
                    res.PostTopFrames.Add((new Plane(new Point3d(topPt.X, topPt.Y, topPt.Z + postTopH), postUp, postRight), ptSlope));
                }
            }

            // Post base plates are placed at every recorded post point, with X along its outgoing
            // direction. This includes points whose post instance was skipped, except for
            // guardrails, which use their own base frames.
            if (p.PostBase && !guard && postPts.Count > 0)
            {
                res.PostBaseTemplate = BuildPostBaseTemplate(p.PostProfile);
                for (int i = 0; i < postPts.Count; i++)
                {
                    Point3d origin = postPts[i];
                    Vector3d outDir = HorizOr(postTan[i].dirOut, Vector3d.XAxis);
                    Vector3d sideDir = Vector3d.CrossProduct(Vector3d.ZAxis, outDir);
                    res.PostBaseFrames.Add(new Plane(origin, outDir, sideDir));
                }
            }

            // The bottom rail follows railCenter at botZ without the extra end extension given to
            // the top rail.
            if (p.BottomOn && !guard)
                res.BottomRail.AddRange(sweepExtended(Raise(railCenter, botZ), p.BottomProfile, 0.0));

            if (p.HandOn && !guard)
            {
                // The handrail centre is the rail centre offset sideways by HandLateral and raised
                // to HandHeight.
                Curve handCenter = Raise(OffsetHorizontal(railCenter, p.HandLateral, left, tol), handOff);
                var retActPts = new List<(Point3d post, Point3d eg, Vector3d side)>();
                // When extended, the open ends get returns from ExtendHandrailAda, which also
                // reports loop-return attachment points. Otherwise open ends are padded by half
                // codeGap.
                if (p.HandExtend && !handCenter.IsClosed)
                {
                    var (extended, ada) = ExtendHandrailAda(handCenter, p, left, handOff, postPts, inch, tol);
                    handCenter = extended;
                    retActPts = ada;
                }
                else if (!handCenter.IsClosed)
                {
                    double pad = codeGap * 0.5;
                    handCenter = handCenter.Extend(CurveEnd.Start, pad, CurveExtensionStyle.Line) ?? handCenter;
                    handCenter = handCenter.Extend(CurveEnd.End, pad, CurveExtensionStyle.Line) ?? handCenter;
                }
                bool loopAlongside = p.HandReturnType == HandReturn.Loop && p.HandProfile.Kind == ProfileKind.Circle;
                // Flat caps are used on extended handrails, except for loop returns on round
                // profiles, which keep round caps like unextended rails.
                PipeCapMode pipeCap = (p.HandExtend && !loopAlongside) ? PipeCapMode.Flat : PipeCapMode.Round;
                res.Handrail.AddRange(SweepHandrail(handCenter, p.HandProfile, pipeCap, p.HandCornerRadius, tol));

                // Connectors exist only when the handrail is offset. refSpan is the template
                // length: the lateral offset minus half the glass thickness or half the post
                // depth, whichever surface the connector starts from.
                if (Math.Abs(p.HandLateral) > tol)
                {
                    double refHalfThk = gHandCut ? glassThk * 0.5 : p.PostProfile.B * 0.5;
                    double refSpan = Math.Max(Math.Abs(p.HandLateral) - refHalfThk, tol);
                    res.ConnTemplate = BuildHandConnTemplate(p.HandConn, refSpan, p.HandProfile.A, inch, gHandCut, refHalfThk * 2.0, p.HandProfile.Kind == ProfileKind.Circle,
                        p.PostProfile.A, p.PostProfile.Kind == ProfileKind.Circle);
                    if (!gHandCut)
                    {
                        double lat = Math.Abs(p.HandLateral);
                        // Each spur starts on the post face (half-thickness out from the post
                        // point along xdir) at handrail height. The paired value is the scale of
                        // the actual spur against the template length. Spurs are skipped when the
                        // post face is already at or beyond the handrail.
                        void emitSpurs(Point3d pp, Vector3d xdir, double? zOverride = null)
                        {
                            if (!xdir.IsValid || xdir.IsZero) return;
                            double len = lat - refHalfThk;
                            if (len <= tol) return;
                            double z = zOverride ?? (pp.Z + handOff);
                            Point3d origin = new Point3d(pp.X, pp.Y, z) + xdir * refHalfThk;
                            Vector3d up = Vector3d.CrossProduct(Vector3d.ZAxis, xdir);
                            res.ConnFrames.Add((new Plane(origin, xdir, up), len / refSpan));
                        }
                        for (int i = 0; i < postPts.Count; i++)
                        {
                            var pp = postPts[i];
                            var (dirIn, dirOut) = postTan[i];
                            // A positive turn is a left turn seen from above. A corner that turns
                            // toward the handrail side is skipped, because the handrail is inside
                            // that corner.
                            double turn = Vector3d.CrossProduct(dirIn, dirOut).Z;
                            bool isCorner = Vector3d.VectorAngle(dirIn, dirOut) > CornerAngleRad;
                            if (isCorner && (turn > 0) == left) continue;
                            // Outside corners get two spurs, one square to each leg. Straight
                            // posts get a single spur along the bisector of the two side vectors,
                            // falling back to the outgoing side when they cancel.
                            if (isCorner)
                            {
                                emitSpurs(pp, OffsetSide(dirIn, left));
                                emitSpurs(pp, OffsetSide(dirOut, left));
                            }
                            else
                            {
                                Vector3d bis = OffsetSide(dirIn, left) + OffsetSide(dirOut, left);
                                if (!bis.Unitize()) bis = OffsetSide(dirOut, left);
                                emitSpurs(pp, bis);
                            }
                        }

                        // Loop returns add a spur from the nearest post at the height where the
                        // loop ends, using the side direction recorded for that return.
                        foreach (var (post, eg, side) in retActPts)
                        {
                            emitSpurs(post, side, eg.Z);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one guardrail bay between lengths lenA and lenB. Its two pipe legs are set in by
        /// one pipe diameter from each end. A top pipe runs up each leg, across at Height and down
        /// again, with its corners filleted at 1.5 diameters. Horizontal tubes are packed between
        /// the leg tops and the base. Bays shorter than two diameters plus tol are skipped.
        /// </summary>
        private static void FillGuardrail(Curve leg, double lenA, double lenB, ZRailingParams p, double baseOff, bool firstUnit, double tol, Result res)
        {
            double pipe = Math.Max(p.GuardPipeDia, tol);
            double ro = pipe * 0.5;
            double postTopR = 1.5 * pipe;
            double intrusion = pipe;
            double pa = lenA + intrusion, pb = lenB - intrusion;
            if (pb - pa <= tol) return;
            double t0, t1;
            if (!leg.LengthParameter(pa, out t0) || !leg.LengthParameter(pb, out t1)) return;
            Point3d q0 = leg.PointAt(t0), q1 = leg.PointAt(t1);
            Vector3d u0 = HorizOr(leg.TangentAt(t0), Vector3d.XAxis), u1 = HorizOr(leg.TangentAt(t1), Vector3d.XAxis);
            res.GuardPipeDia = p.GuardPipeDia;

            // Legs stop one fillet radius below Height, so the filleted top pipe turns through the
            // corner and meets the legs.
            double postH = p.Height - postTopR;
            foreach (var (pt, u) in new[] { (q0, u0), (q1, u1) })
            {
                var l = VerticalInstance(pt, u, pt.Z, pt.Z + postH);
                if (l.HasValue) res.GuardLegs.Add(l.Value);
                if (p.GuardBase)
                {
                    Vector3d outDir = HorizOr(u, Vector3d.XAxis);
                    Vector3d sideDir = Vector3d.CrossProduct(Vector3d.ZAxis, outDir);
                    res.GuardBaseFrames.Add(new Plane(pt, outDir, sideDir));
                }
            }
            var topPath = new Polyline(new[] { new Point3d(q0.X, q0.Y, q0.Z + postH), new Point3d(q0.X, q0.Y, q0.Z + p.Height), new Point3d(q1.X, q1.Y, q1.Z + p.Height), new Point3d(q1.X, q1.Y, q1.Z + postH) }).ToPolylineCurve();
            var pcrv = Curve.CreateFilletCornersCurve(topPath, postTopR, tol, tol * 10) ?? topPath;
            var pipeBreps = Brep.CreatePipe(pcrv, ro, false, PipeCapMode.Round, true, tol, tol * 10);
            if (pipeBreps != null) foreach (var b in pipeBreps) if (b != null) res.GuardTopPipe.Add(b);

            double top = postH;
            // The tube zone runs from the base offset plus the bottom margin up to the leg top
            // less the top margin. PackEven limits the gap and PackCount fixes the number, and
            // both use the pipe diameter as bar thickness.
            double low = baseOff + p.HorizBottomMargin;
            double avail = top - p.HorizTopMargin - low;
            int count;
            double gapV;
            if (p.HorizMode != RailCountMode.Count)
            {
                var pk = PackEven(avail, pipe, Math.Max(p.HorizGap, tol));
                count = pk.count; gapV = pk.gap;
            }
            else
            {
                var pk = PackCount(avail, pipe, Math.Max(1, p.HorizCount));
                count = pk.count; gapV = pk.gap;
            }
            // HorizontalCount is set from the first bay of each leg rather than summed, so it
            // reports the count per bay.
            if (firstUnit) res.HorizontalCount = count;
            for (int i = 0; i < count; i++)
            {
                // Tube centres start one gap above the zone bottom and step by pipe plus gap. For
                // example, low 4, pipe 1.5 and gap 3.75 put centres at 8.5, 13.75 and so on.
                double zv = low + gapV + ro + i * (pipe + gapV);
                var tube = Brep.CreatePipe(new LineCurve(new Point3d(q0.X, q0.Y, q0.Z + zv), new Point3d(q1.X, q1.Y, q1.Z + zv)), ro, false, PipeCapMode.Flat, true, tol, tol * 10);
                if (tube != null) foreach (var b in tube) if (b != null) res.GuardTopPipe.Add(b);
            }
            // The base template is built once, on the first bay that needs it, and shared by all
            // base frames.
            if (p.GuardBase && res.GuardBaseTemplate.Count == 0)
            {
                res.GuardBaseTemplate = BuildGuardBaseTemplate(pipe);
            }
        }

        /// <summary>
        /// Builds a square plate 2.6 pipe diameters wide and 0.2 diameters thick, centred on the
        /// origin with its underside at Z 0. Four anchor cylinders stand near the corners, rising
        /// 0.12 diameters above the plate.
        /// </summary>
        private static List<Brep> BuildGuardBaseTemplate(double dia)
        {
            var list = new List<Brep>();
            double xHalf = dia * 1.3;
            double yHalf = dia * 1.3;
            double thk = dia * 0.2;
            var box = new Box(Plane.WorldXY, new Interval(-xHalf, xHalf), new Interval(-yHalf, yHalf), new Interval(0.0, thk));
            var plate = box.ToBrep();
            if (plate != null) list.Add(plate);

            double anchorR = dia * 0.12;
            double anchorOff = xHalf - dia * 0.35;
            double anchorTop = thk + dia * 0.12;
            foreach (var (u, v) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
            {
                double ax = u * anchorOff;
                double ay = v * anchorOff;
                var cyl = new Cylinder(new Circle(new Plane(new Point3d(ax, ay, 0), Vector3d.ZAxis), anchorR), anchorTop);
                var b = cyl.ToBrep(true, true);
                if (b != null) list.Add(b);
            }
            return list;
        }

        /// <summary>
        /// Builds the post base plate: a disc for round posts or a square for others, 1.5 times the
        /// post's larger dimension across and 0.2 times thick. It carries the same four corner
        /// anchors as the guardrail base, scaled to that dimension.
        /// </summary>
        private static List<Brep> BuildPostBaseTemplate(ZProfile postProf)
        {
            var list = new List<Brep>();
            bool isCircle = postProf.Kind == ProfileKind.Circle;
            double dia = isCircle ? postProf.A : Math.Max(postProf.A, postProf.B);
            double thk = dia * 0.2;
            if (isCircle)
            {
                double r = dia * 0.75;
                var cyl = new Cylinder(new Circle(Plane.WorldXY, r), thk);
                var b = cyl.ToBrep(true, true);
                if (b != null) list.Add(b);
            }
            else
            {
                double h = dia * 0.75;
                var box = new Box(Plane.WorldXY, new Interval(-h, h), new Interval(-h, h), new Interval(0.0, thk));
                var b = box.ToBrep();
                if (b != null) list.Add(b);
            }

            double plateHalf = isCircle ? dia * 0.75 : dia * 0.75;
            double anchorR = dia * 0.12;
            double anchorOff = plateHalf - dia * 0.35;
            double anchorTop = thk + dia * 0.12;
            foreach (var (u, v) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
            {
                double ax = u * anchorOff;
                double ay = v * anchorOff;
                var cyl = new Cylinder(new Circle(new Plane(new Point3d(ax, ay, 0), Vector3d.ZAxis), anchorR), anchorTop);
                var b = cyl.ToBrep(true, true);
                if (b != null) list.Add(b);
            }
            return list;
        }

        /// <summary>
        /// Builds a downward return at one end of a guardrail ramp's upper rail. It runs out extLen
        /// along dOut, bends down with radius R, drops straight and bends back toward the rail,
        /// then runs back to beneath the end point at landZ. For example, corner Z 42, landZ 21 and
        /// R 3 give a drop of 15 between the arcs, and the second arc ends at Z 21.
        /// </summary>
        private static List<Curve> BuildRampEndTurn(Point3d end, Vector3d dOut, double landZ, double dia, double extLen)
        {
            double R = Math.Max(dia * 1.5, 1e-6);
            Point3d corner = end + dOut * extLen;
            Point3d bend1End = corner + dOut * R - Vector3d.ZAxis * R;
            var arc1 = new Arc(corner, dOut, bend1End);

            // A clamped drop of zero means the run is too short for both bends. The arcs then meet
            // directly and the return ends above landZ.
            double fullDrop = Math.Max(0.0, corner.Z - landZ - 2.0 * R);
            Point3d start = bend1End - Vector3d.ZAxis * fullDrop;
            Point3d bend2End = start - dOut * R - Vector3d.ZAxis * R;
            var arc2 = new Arc(start, -Vector3d.ZAxis, bend2End);

            var curves = new List<Curve>
            {
                new LineCurve(end, corner)
            };
            if (arc1.IsValid) curves.Add(new ArcCurve(arc1));
            if (fullDrop > 1e-9) curves.Add(new LineCurve(bend1End, start));
            if (arc2.IsValid) curves.Add(new ArcCurve(arc2));
            Point3d landPt = new Point3d(end.X, end.Y, bend2End.Z);
            if (bend2End.DistanceTo(landPt) > 1e-9) curves.Add(new LineCurve(bend2End, landPt));

            return curves;
        }

        /// <summary>
        /// Builds a guardrail ramp: an upper rail at Height with down-turned ends, a lower rail at
        /// GuardLowerHeight, and one pipe leg and optional base at each post collected in BuildRun.
        /// Nothing is built when GuardPipeDia is not positive, because GuardProfile is then null.
        /// </summary>
        private static void FillGuardrailRamp(Curve railCenter, ZRailingParams p, List<Point3d> postPts, List<(Vector3d dirIn, Vector3d dirOut)> postTan, double inch, double tol, Result res)
        {
            double pipe = Math.Max(p.GuardPipeDia, tol);
            double R = 1.5 * pipe;
            res.GuardPipeDia = p.GuardPipeDia;
            ZProfile prof = res.GuardProfile;

            IEnumerable<Brep> buildUpperTier()
            {
                var rail = Raise(railCenter, p.Height);
                if (!rail.IsClosed)
                {
                    Vector3d uStart = HorizOr(rail.TangentAtStart, Vector3d.XAxis);
                    Vector3d uEnd = HorizOr(rail.TangentAtEnd, Vector3d.XAxis);
                    double cut = Math.Max(12.0 * inch, pipe * 1.5);
                    // The land height is the baseline level plus GuardLowerHeight, so each end
                    // return comes down to meet the lower rail. The horizontal run-out is 12 inch
                    // units, or 1.5 pipe diameters if that is longer.
                    var turnStart = BuildRampEndTurn(rail.PointAtStart, -uStart, rail.PointAtStart.Z - p.Height + p.GuardLowerHeight, pipe, cut);
                    var turnEnd = BuildRampEndTurn(rail.PointAtEnd, uEnd, rail.PointAtEnd.Z - p.Height + p.GuardLowerHeight, pipe, cut);

                    var pc = new PolyCurve();
                    // The start return is built outward from the rail start, so its pieces are
                    // reversed and prepended in reverse order. This keeps the joined curve running
                    // continuously from start return to end return. If the join is invalid, the
                    // bare rail is used.
                    for (int i = turnStart.Count - 1; i >= 0; i--)
                    {
                        var rev = turnStart[i].DuplicateCurve();
                        rev.Reverse();
                        pc.Append(rev);
                    }
                    pc.Append(rail);
                    foreach (var c in turnEnd) pc.Append(c);
                    if (pc.IsValid && pc.GetLength() > tol) rail = pc;
                }
                return SweepHandrail(rail, prof, PipeCapMode.Round, R, tol);
            }

            if (prof == null) return;

            res.GuardRailUpper.AddRange(buildUpperTier());

            res.GuardRailLower.AddRange(SweepHandrail(Raise(railCenter, p.GuardLowerHeight), prof, PipeCapMode.Round, R, tol));

            for (int i = 0; i < postPts.Count; i++)
            {
                Point3d origin = postPts[i];
                Vector3d outDir = HorizOr(postTan[i].dirOut, Vector3d.XAxis);
                var leg = VerticalInstance(origin, outDir, origin.Z, origin.Z + p.Height);
                if (leg.HasValue) res.GuardLegs.Add(leg.Value);
                if (p.GuardBase)
                {
                    Vector3d baseOut = HorizOr(outDir, Vector3d.XAxis);
                    Vector3d baseSide = Vector3d.CrossProduct(Vector3d.ZAxis, baseOut);
                    res.GuardBaseFrames.Add(new Plane(origin, baseOut, baseSide));
                }
            }
            if (p.GuardBase && res.GuardBaseTemplate.Count == 0)
            {
                res.GuardBaseTemplate = BuildGuardBaseTemplate(pipe);
            }
        }

        /// <summary>
        /// Places balusters across a split corner as one run: from backA on the previous leg
        /// through the vertex to fwdB on this leg, packed evenly with half a post width kept clear
        /// at each end. Each position is mapped back onto whichever leg it falls on.
        /// </summary>
        private static void FillBalustersCorner(Curve prevLeg, double backA, double prevLen, Curve leg, double fwdB, ZRailingParams p, double zLoOff, double zHiOff, double tol, Result res)
        {
            double totalLen = prevLen - backA + fwdB;
            double m = p.PostProfile.A * 0.5;
            double bw = Math.Max(p.BalusterProfile.A, tol);
            var (n, gap) = PackEven(totalLen - 2.0 * m, bw, Math.Max(p.BalusterGap, tol));
            // MaxGap is raised even when no baluster fits, in which case the gap is the whole
            // clear length.
            res.MaxGap = Math.Max(res.MaxGap, gap);
            if (n == 0) return;

            double cutPvs = prevLen - backA;
            for (int i = 0; i < n; i++)
            {
                double pos = m + gap + bw * 0.5 + i * (bw + gap);
                Curve target; double t;
                if (pos < cutPvs) { target = prevLeg; if (!prevLeg.LengthParameter(backA + pos, out t)) continue; }
                else { target = leg; if (!leg.LengthParameter(pos - cutPvs, out t)) continue; }
                var at = target.PointAt(t);
                Vector3d dir = HorizOr(target.TangentAt(t), Vector3d.XAxis);
                var inst = VerticalInstance(at, dir, at.Z + zLoOff, at.Z + zHiOff);
                if (inst.HasValue) { res.Balusters.Add(inst.Value); res.BalusterProfile ??= p.BalusterProfile; }
            }
        }

        /// <summary>
        /// Places balusters evenly between lengths lenA and lenB. Half a post width is kept clear
        /// at each end, and PackEven decides how many balusters to use so no clear gap exceeds
        /// BalusterGap. For example, a 36-long span with 1.5 posts, 1.5 balusters and gap 4 packs
        /// 34.5 and gives 7 balusters with gaps of about 2.97. Lengths that fail to map onto the
        /// curve are skipped.
        /// </summary>
        internal static void FillBalusters(Curve leg, double lenA, double lenB, ZRailingParams p, double zLoOff, double zHiOff, double tol, Result res)
        {
            double legSpanLen = lenB - lenA;
            double m = p.PostProfile.A * 0.5;
            double bw = Math.Max(p.BalusterProfile.A, tol);
            var (n, gap) = PackEven(legSpanLen - 2.0 * m, bw, Math.Max(p.BalusterGap, tol));
            res.MaxGap = Math.Max(res.MaxGap, gap);
            if (n == 0) return;

            for (int i = 0; i < n; i++)
            {
                double pos = m + gap + bw * 0.5 + i * (bw + gap);
                double t;
                if (!leg.LengthParameter(lenA + pos, out t)) continue;
                var at = leg.PointAt(t);
                Vector3d dir = HorizOr(leg.TangentAt(t), Vector3d.XAxis);
                var inst = VerticalInstance(at, dir, at.Z + zLoOff, at.Z + zHiOff);
                if (inst.HasValue) { res.Balusters.Add(inst.Value); res.BalusterProfile ??= p.BalusterProfile; }
            }
        }

        /// <summary>
        /// Fills one span with horizontal bars stacked between the margins. The bar count comes
        /// from PackEven or PackCount, using the profile's vertical size as thickness. Bars run
        /// between the post faces, half a post width in from each span end.
        /// </summary>
        internal static void FillHorizontals(Curve leg, double lenA, double lenB, ZRailingParams p, double zLoOff, double zHiOff, bool countThisSpan, double tol, Result res)
        {
            double low = zLoOff + p.HorizBottomMargin;
            double avail = zHiOff - p.HorizTopMargin - low;
            double thick = Math.Max(p.HorizProfile.Kind == ProfileKind.Circle ? p.HorizProfile.A : p.HorizProfile.B, tol);
            int count;
            double gap;
            if (p.HorizMode != RailCountMode.Count)
            {
                var pk = PackEven(avail, thick, Math.Max(p.HorizGap, tol));
                count = pk.count; gap = pk.gap;
            }
            else
            {
                var pk = PackCount(avail, thick, Math.Max(1, p.HorizCount));
                count = pk.count; gap = pk.gap;
            }
            res.MaxGap = Math.Max(res.MaxGap, gap);
            if (countThisSpan) res.HorizontalCount += count;
            if (count == 0) return;

            double m = p.PostProfile.A * 0.5;
            double t0 = lenA + m, t1 = lenB - m;
            if (t1 - t0 <= tol) return;

            double a, b;
            if (!leg.LengthParameter(t0, out a) || !leg.LengthParameter(t1, out b)) return;
            var trim = leg.Trim(a, b);
            if (trim == null || !trim.IsValid) return;

            // Straight spans become placement planes with a length for a unit bar, with X along
            // the bar at its start point. Curved spans are swept directly and stored as Breps.
            bool straight = trim is LineCurve || (trim.TryGetPolyline(out var pl) && pl.Count == 2);

            for (int i = 0; i < count; i++)
            {
                // Bar centres step upward from one gap above the zone bottom by thickness plus
                // gap, the same stacking the guardrail tubes use.
                double z = low + gap + thick * 0.5 + i * (thick + gap);
                if (straight)
                {
                    var s0 = trim.PointAtStart; s0.Z += z;
                    var e0 = trim.PointAtEnd; e0.Z += z;
                    var seg = e0 - s0;
                    double segLen = seg.Length;
                    if (segLen <= tol || !seg.Unitize()) continue;
                    Vector3d yDir = Vector3d.CrossProduct(Vector3d.ZAxis, seg);
                    if (!yDir.Unitize()) yDir = Vector3d.YAxis;
                    res.Horizontals.Add((new Plane(s0, seg, yDir), segLen));
                }
                else
                {
                    var crv = Raise(trim, z);
                    res.HorizontalsCurved.AddRange(SweepRail(crv, p.HorizProfile, tol, false));
                }
                res.HorizProfile ??= p.HorizProfile;
            }
        }

        /// <summary>
        /// Fills a split corner with horizontals as two straight bars per level, one from backA to
        /// the vertex on the previous leg and one from the vertex to fwdB on this leg. Unlike
        /// FillHorizontals, it always adds its count to HorizontalCount. The bars end at the vertex
        /// and at the split posts, without a half-post inset.
        /// </summary>
        private static void FillHorizontalsCorner(Curve prevLeg, double backA, double vertexPrev, Curve leg, double vertexLeg, double fwdB, ZRailingParams p, double zLoOff, double zHiOff, double tol, Result res)
        {
            double low = zLoOff + p.HorizBottomMargin;
            double avail = zHiOff - p.HorizTopMargin - low;
            double thick = Math.Max(p.HorizProfile.Kind == ProfileKind.Circle ? p.HorizProfile.A : p.HorizProfile.B, tol);
            int count;
            double gap;
            if (p.HorizMode != RailCountMode.Count)
            {
                var pk = PackEven(avail, thick, Math.Max(p.HorizGap, tol));
                count = pk.count; gap = pk.gap;
            }
            else
            {
                var pk = PackCount(avail, thick, Math.Max(1, p.HorizCount));
                count = pk.count; gap = pk.gap;
            }
            res.MaxGap = Math.Max(res.MaxGap, gap);
            res.HorizontalCount += count;
            if (count == 0) return;

            double a, b, c, d;
            if (!prevLeg.LengthParameter(backA, out a) || !prevLeg.LengthParameter(vertexPrev, out b)) return;
            if (!leg.LengthParameter(vertexLeg, out c) || !leg.LengthParameter(fwdB, out d)) return;
            Point3d ppA = prevLeg.PointAt(a);
            Point3d ppV = prevLeg.PointAt(b);
            // Point c on this leg is looked up only to validate the length; the bars meet at the
            // previous leg's vertex point.
            Point3d lgB = leg.PointAt(d);

            void Bar(Point3d s0, Point3d e0)
            {
                var seg = e0 - s0;
                double len = seg.Length;
                if (len <= tol || !seg.Unitize()) return;
                Vector3d yDir = Vector3d.CrossProduct(Vector3d.ZAxis, seg);
                if (!yDir.Unitize()) yDir = Vector3d.YAxis;
                res.Horizontals.Add((new Plane(s0, seg, yDir), len));
                res.HorizProfile ??= p.HorizProfile;
            }

            for (int i = 0; i < count; i++)
            {
                double z = low + gap + thick * 0.5 + i * (thick + gap);
                var pA = new Point3d(ppA.X, ppA.Y, ppA.Z + z);
                var pV = new Point3d(ppV.X, ppV.Y, ppV.Z + z);
                var pD = new Point3d(lgB.X, lgB.Y, lgB.Z + z);
                Bar(pA, pV);
                Bar(pV, pD);
            }
        }

        /// <summary>
        /// Builds one glass or metal panel between lenA+insetA and lenB-insetB, from zLoOff to
        /// zHiOff above the curve. Metal becomes a single extruded surface. Glass becomes a solid
        /// box of the given thickness when the span is straight, or a swept rectangle otherwise.
        /// Spans shorter than tol, after insets, or not mapped to parameters add nothing.
        /// </summary>
        internal static void FillGlass(Curve leg, double lenA, double lenB, ZRailingParams p, double thickness, double zLoOff, double zHiOff, double insetA, double insetB, bool connToGlass, double inch, double tol, Result res, bool intoMetal = false)
        {
            double a = lenA + insetA, b = lenB - insetB;
            if (b - a <= tol) return;
            double ta, tb;
            if (!leg.LengthParameter(a, out ta) || !leg.LengthParameter(b, out tb)) return;
            var seg = leg.Trim(ta, tb);
            if (seg == null || !seg.IsValid) return;
            double h = zHiOff - zLoOff;
            if (h <= tol) return;

            IEnumerable<Brep> panelOut;
            if (intoMetal)
            {
                panelOut = ExtrudeSurface(Raise(seg, zLoOff), h, tol);
            }
            else
            {
                var quadBrep = ExtrudeStraightPanel(Raise(seg, zLoOff), thickness, h, tol);
                panelOut = quadBrep != null ? new[] { quadBrep }
                    : SweepRail(Raise(seg, (zLoOff + zHiOff) * 0.5), new ZProfile(ProfileKind.Rectangle, thickness, h), tol, false);
            }
            if (intoMetal) { res.Metal.AddRange(panelOut); res.MetalCount++; }
            else { res.Glass.AddRange(panelOut); res.GlassCount++; }

            if (connToGlass)
            {
                double glassNormalOffset = thickness * 0.5;
                double topMarginMin = inch * 3.0;
                double marginSpan = b - a;
                // When handrail connectors attach to the glass, spans of 36 inch units or more get
                // two connectors, each 3 inch units in from an end. Shorter spans get one at the
                // midpoint. Each frame sits on the glass face toward the handrail side at
                // HandHeight, with scale 1.
                List<double> sampleLengths = marginSpan >= inch * 36.0 ? new List<double> { a + topMarginMin, b - topMarginMin } : new List<double> { (a + b) * 0.5 };
                foreach (var tU in sampleLengths)
                {
                    if (tU <= a || tU >= b) continue;
                    if (!leg.LengthParameter(tU, out var concT)) continue;
                    var pUnder = leg.PointAt(concT);
                    var travelUnder = HorizOr(leg.TangentAt(concT), Vector3d.XAxis);
                    Vector3d toGlassUnder = OffsetSide(travelUnder, !p.Flip);
                    if (toGlassUnder.IsZero) continue;
                    Vector3d upVec = Vector3d.CrossProduct(Vector3d.ZAxis, toGlassUnder);
                    Point3d connUnder = new Point3d(pUnder.X + toGlassUnder.X * glassNormalOffset, pUnder.Y + toGlassUnder.Y * glassNormalOffset, pUnder.Z + p.HandHeight);
                    res.ConnFrames.Add((new Plane(connUnder, toGlassUnder, upVec), 1.0));
                }
            }
        }

        /// <summary>
        /// Builds a clip template in a frame whose X runs along the panel from the post and whose Y
        /// is across the glass. Two plates clamp the glass faces and a pin passes through both
        /// plates. With no glass thickness (metal) the plates meet at Y 0. Plate length is at least
        /// one inch unit and otherwise equals reach.
        /// </summary>
        internal static List<Brep> BuildGlassClipTemplate(double glassThk, double reach, double inch)
        {
            var breps = new List<Brep>();
            double gap = inch * 0.5;
            double plateThk = inch * 0.1875;
            double lz = gap * 3.0;
            double innerFace = glassThk <= 0 ? 0.0 : Math.Max(glassThk, inch * 0.01) * 0.5;

            double lx = Math.Max(reach, gap * 2.0);
            Brep plate(double yInner, int side)
            {
                double yLo = Math.Min(yInner, yInner + side * plateThk);
                double yHi = Math.Max(yInner, yInner + side * plateThk);
                var box = new Box(Plane.WorldXY, new Interval(0.0, lx), new Interval(yLo, yHi), new Interval(-lz / 2.0, lz / 2.0));
                return box.IsValid ? box.ToBrep() : null;
            }

            var plateUpper = plate(innerFace, 1);
            var plateLower = plate(-innerFace, -1);

            double postFaceRight = innerFace + plateThk;
            double midrailAnchorX = Math.Max(lx - gap, gap * 0.5);
            // The pin axis runs along Y, from the outer face of the lower plate to the outer face
            // of the upper plate, near the plate's far end.
            var midrailPin = new Cylinder(new Circle(new Plane(new Point3d(midrailAnchorX, -postFaceRight, 0.0), Vector3d.YAxis), gap * 0.4), 2.0 * postFaceRight).ToBrep(true, true);

            if (plateUpper != null) breps.Add(plateUpper);
            if (plateLower != null) breps.Add(plateLower);
            if (midrailPin != null) breps.Add(midrailPin);

            return breps;
        }

        /// <summary>
        /// Builds the post-top fitting for a given slope: a base matching the post section, with a
        /// stem rising to hFit. When the rail slopes, the stem is made taller by slope times its
        /// half width and then trimmed by a plane through height hFit tilted by the slope about the
        /// Y axis. The trimmed open end is capped. The frames in Result.PostTopFrames carry the
        /// slope each instance needs.
        /// </summary>
        public static List<Brep> BuildPostTopTemplate(ZProfile post, double hFit, double inch, double railSlope)
        {
            var breps = new List<Brep>();
            double baseThk = inch * 0.2;
            double stemWidth = inch * 0.625;
            double postA = Math.Max(post.A, 0.001);
            double postB = Math.Max(post.B, 0.001);

            if (post.Kind == ProfileKind.Circle)
            {
                var baseB = new Cylinder(new Circle(new Plane(Point3d.Origin, Vector3d.ZAxis), postA * 0.5), baseThk).ToBrep(true, true);
                if (baseB != null) breps.Add(baseB);
            }
            else
            {
                var baseB = new Box(Plane.WorldXY, new Interval(-postA * 0.5, postA * 0.5), new Interval(-postB * 0.5, postB * 0.5), new Interval(0.0, baseThk)).ToBrep();
                if (baseB != null) breps.Add(baseB);
            }

            double stemR = stemWidth * 0.5;
            double stemTop = hFit + Math.Abs(railSlope) * stemR;
            Brep stem = post.Kind == ProfileKind.Circle
                ? new Cylinder(new Circle(new Plane(new Point3d(0, 0, baseThk), Vector3d.ZAxis), stemR), stemTop - baseThk).ToBrep(true, true)
                : new Box(Plane.WorldXY, new Interval(-stemR, stemR), new Interval(-stemR, stemR), new Interval(baseThk, stemTop)).ToBrep();
            if (stem != null)
            {
                if (Math.Abs(railSlope) > 1e-4)
                {
                    var cutNormal = new Vector3d(-railSlope, 0.0, 1.0);
                    cutNormal.Unitize();
                    var cutPlane = new Plane(new Point3d(0, 0, hFit), cutNormal);
                    double trimTol = Math.Max(inch * 0.001, 1e-6);
                    var trimmed = stem.Trim(cutPlane, trimTol);
                    if (trimmed != null && trimmed.Length != 0)
                        stem = trimmed[0].CapPlanarHoles(trimTol) ?? trimmed[0];
                }
                breps.Add(stem);
            }

            return breps;
        }

        /// <summary>
        /// Builds a connector template in a local frame with X from the mounting face out to the
        /// handrail at X = lateral and Z up. Standoff is a disc plus a round bar. Bracket is a pad
        /// two inch units below the rail with a filleted L-shaped arm, round or square depending on
        /// the handrail. Any other type is a plain box stub. Instances scale X by the spur length
        /// ratio stored in ConnFrames.
        /// </summary>
        private static List<Brep> BuildHandConnTemplate(HandConnType type, double lateral, double handThk, double inch, bool toGlass, double subThk, bool roundHand, double postWidth, bool roundPost)
        {
            bool postPad = toGlass || !roundPost;
            var list = new List<Brep>();
            double lat = Math.Max(lateral, 0.001);
            double sideDepth = Math.Max(handThk * 0.35, 0.001);
            double roundLo = 0.4724409448818898 * inch;
            switch (type)
            {
                case HandConnType.Standoff:
                {
                    double coreR = inch * 1.75 * 0.5;
                    double coreLenRound = inch * 0.2;
                    double barR = roundLo * 0.5;
                    // For posts, the disc and pad are limited to the post width so they do not
                    // overhang a narrow post.
                    if (!toGlass) coreR = Math.Min(coreR, postWidth * 0.5);
                    var core = new Cylinder(new Circle(new Plane(Point3d.Origin, Vector3d.XAxis), coreR), coreLenRound).ToBrep(true, true);
                    var bar = new Cylinder(new Circle(new Plane(new Point3d(coreLenRound, 0, 0), Vector3d.XAxis), barR), Math.Max(lat - coreLenRound, 0.001)).ToBrep(true, true);
                    if (core != null) list.Add(core);
                    if (bar != null) list.Add(bar);
                    break;
                }
                case HandConnType.Bracket:
                {
                    double guard = Math.Max(handThk * 0.001, 1e-6);
                    double drop = inch * 2.0;
                    if (roundHand)
                    {
                        double coreR = inch * 1.75 * 0.5;
                        double coreLenRound = inch * 0.2;
                        double barR = roundLo * 0.5;
                        if (!toGlass)
                        {
                            coreR = Math.Min(coreR, postWidth * 0.5);
                            coreLenRound = Math.Min(coreLenRound, postWidth);
                        }
                        // On glass, a second pad or disc is placed on the opposite face, subThk
                        // back along X, so the fitting clamps both sides of the panel.
                        if (toGlass)
                        {
                            var fillerPost = new Cylinder(new Circle(new Plane(new Point3d(0, 0, -drop), Vector3d.XAxis), coreR), coreLenRound).ToBrep(true, true);
                            var fillerGlass = new Cylinder(new Circle(new Plane(new Point3d(-subThk, 0, -drop), Vector3d.XAxis), coreR), -coreLenRound).ToBrep(true, true);
                            if (fillerPost != null) list.Add(fillerPost);
                            if (fillerGlass != null) list.Add(fillerGlass);
                        }
                        else if (postPad)
                        {
                            var fillerPost = new Cylinder(new Circle(new Plane(new Point3d(0, 0, -drop), Vector3d.XAxis), coreR), coreLenRound).ToBrep(true, true);
                            if (fillerPost != null) list.Add(fillerPost);
                        }
                        var polyRound = new Polyline(new[]
                        {
                            new Point3d(coreLenRound, 0, -drop),
                            new Point3d(lat, 0, -drop),
                            new Point3d(lat, 0, 0)
                        }).ToPolylineCurve();
                        var cornerRound = Curve.CreateFilletCornersCurve(polyRound, barR * 2.0, guard, guard * 10) ?? polyRound;
                        var barBreps = Brep.CreatePipe(cornerRound, barR, false, PipeCapMode.Round, true, guard, guard * 10);
                        if (barBreps != null) foreach (var b in barBreps) if (b != null) list.Add(b);
                    }
                    else
                    {
                        double pad = inch * 2.125;
                        double tPad = inch * 0.2;
                        if (!toGlass)
                        {
                            pad = Math.Min(pad, postWidth);
                            tPad = Math.Min(tPad, postWidth);
                        }
                        double sideSide = roundLo;
                        double sideHalf = sideSide * 0.5;

                        void MakePad(double x0, double xdir)
                        {
                            var xMin = Math.Min(x0, x0 + xdir * tPad);
                            var xMax = Math.Max(x0, x0 + xdir * tPad);
                            var pad0 = new Box(Plane.WorldXY,
                                new Interval(xMin, xMax),
                                new Interval(-pad * 0.5, pad * 0.5),
                                new Interval(-drop - pad * 0.5, -drop + pad * 0.5)).ToBrep();
                            if (pad0 != null) list.Add(pad0);
                        }

                        if (toGlass)
                        {
                            MakePad(0.0, 1.0);
                            MakePad(-subThk, -1.0);
                        }
                        else if (postPad)
                        {
                            MakePad(0.0, 1.0);
                        }

                        var polySide = new Polyline(new[]
                        {
                            new Point3d(tPad, 0, -drop),
                            new Point3d(lat, 0, -drop),
                            new Point3d(lat, 0, 0)
                        }).ToPolylineCurve();
                        var sideSection = new Rectangle3d(new Plane(polySide.PointAtStart, polySide.TangentAtStart), new Interval(-sideHalf, sideHalf), new Interval(-sideHalf, sideHalf)).ToNurbsCurve();
                        var cornerCurve = Curve.CreateFilletCornersCurve(polySide, sideSide, guard, guard * 10) ?? polySide;
                        var sideBreps = Brep.CreateFromSweep(cornerCurve, sideSection, true, guard);
                        if (sideBreps != null) foreach (var b in sideBreps) { var filled = b?.CapPlanarHoles(guard) ?? b; if (filled != null) list.Add(filled); }
                    }
                    break;
                }
                default:
                {
                    var stub = new Box(Plane.WorldXY, new Interval(0, lat), new Interval(-sideDepth * 0.5, sideDepth * 0.5), new Interval(-sideDepth * 0.5, sideDepth * 0.5)).ToBrep();
                    if (stub != null) list.Add(stub);
                    break;
                }
            }
            return list;
        }

        /// <summary>
        /// Round profiles are piped along the rail with corners filleted at the given radius, never
        /// less than 10 tol. If the pipe fails, or for any other profile, the filleted rail goes
        /// through SweepRail with upright sections. A failed fillet leaves the rail unchanged.
        /// </summary>
        private static IEnumerable<Brep> SweepHandrail(Curve rail, ZProfile prof, PipeCapMode cap, double cornerRadius, double tol)
        {
            double r = Math.Max(cornerRadius, tol * 10);

            if (rail != null && rail.IsValid && prof.Kind == ProfileKind.Circle)
            {
                double pipeCenterR = Math.Max(prof.A * 0.5, 1e-6);
                var filletRail = Curve.CreateFilletCornersCurve(rail, r, tol, tol * 10);
                var pipeBreps = Brep.CreatePipe((filletRail != null && filletRail.IsValid) ? filletRail : rail, pipeCenterR, false, cap, true, tol, tol * 10);
                if (pipeBreps != null && pipeBreps.Any(b => b != null && b.IsValid))
                    return pipeBreps.Where(b => b != null && b.IsValid);
            }

            if (rail != null && rail.IsValid)
            {
                var fRail = Curve.CreateFilletCornersCurve(rail, r, tol, tol * 10);
                if (fRail != null && fRail.IsValid) rail = fRail;
            }

            return SweepRail(rail, prof, tol, true);
        }

        /// <summary>
        /// Adds end returns to an open handrail and joins them with the rail, start return first
        /// and reversed. Each return begins with a straight extension of HandExtLength. Wall turns
        /// back across toward the run. Loop bends down and back under the extension and can run on
        /// to the nearest post. Any other type drops vertically to the walking level. It also
        /// reports each loop's post, end point and side for connector spurs.
        /// </summary>
        private static (Curve ext, List<(Point3d post, Point3d eg, Vector3d side)> retActPts) ExtendHandrailAda(Curve hc, ZRailingParams p, bool toLeft, double handOff, List<Point3d> postPts, double inch, double tol)
        {
            double ext = Math.Max(p.HandExtLength, 0.0);
            double stub = Math.Max(2.0 * p.HandProfile.A, tol);
            double hookR = Math.Max(p.HandCornerRadius, tol);

            var retActPts = new List<(Point3d post, Point3d eg, Vector3d side)>();
            Vector3d tan0 = HorizOr(hc.TangentAtStart, Vector3d.XAxis);
            Vector3d tan1 = HorizOr(hc.TangentAtEnd, Vector3d.XAxis);
            Vector3d SideOf(Vector3d travel)
            {
                Vector3d s = Vector3d.CrossProduct(Vector3d.ZAxis, travel);
                if (!s.Unitize()) s = Vector3d.YAxis;
                return toLeft ? s : -s;
            }
            (List<Curve> turn, (Point3d post, Point3d eg, Vector3d side)? act) BuildReturn(Point3d E, Vector3d dOut, Vector3d side)
            {
                var turn = new List<Curve>();
                Point3d D = ext > tol ? E + dOut * ext : E;
                if (ext > tol) turn.Add(new LineCurve(E, D));
                (Point3d, Point3d, Vector3d)? act = null;
                switch (p.HandReturnType)
                {
                    case HandReturn.Wall:
                    {
                        double acrossLen = Math.Max(p.HandLateral, stub);
                        turn.Add(new LineCurve(D, D - side * acrossLen));
                        break;
                    }
                    case HandReturn.Loop:
                    {
                        double R = hookR;
                        Point3d bend1End = D + dOut * R - Vector3d.ZAxis * R;
                        var arc1 = new Arc(D, dOut, bend1End);
                        // The straight drop between the two loop bends is handOff minus both bend
                        // radii minus 27 inch units, capped at 12 inch units and never negative.
                        double fullDrop = Math.Max(0.0, handOff - 2.0 * R - 27.0 * inch);
                        double limitedDrop = Math.Min(12.0 * inch, fullDrop);
                        Point3d start = bend1End - Vector3d.ZAxis * limitedDrop;
                        Point3d bend2End = start - dOut * R - Vector3d.ZAxis * R;
                        var arc2 = new Arc(start, -Vector3d.ZAxis, bend2End);
                        if (arc1.IsValid) turn.Add(new ArcCurve(arc1));
                        if (limitedDrop > tol) turn.Add(new LineCurve(bend1End, start));
                        if (arc2.IsValid) turn.Add(new ArcCurve(arc2));

                        // The post nearest the end is the one with the smallest distance measured
                        // along dOut. The loop's lower leg then runs back past the extension to
                        // half a post width beyond that post. For example, ext 12 with the post 0
                        // along dOut and a post width 2 gives into = 13.
                        if (postPts.Count > 0)
                        {
                            int iNear = -1;
                            double nearDist = double.MaxValue;
                            double projSigned = 0.0;
                            for (int k = 0; k < postPts.Count; k++)
                            {
                                double projOut = (postPts[k] - E) * dOut;
                                double a = Math.Abs(projOut);
                                if (a < nearDist) { nearDist = a; projSigned = projOut; iNear = k; }
                            }
                            if (iNear >= 0)
                            {
                                double into = ext - projSigned + p.PostProfile.A * 0.5;
                                Point3d eg = into > tol ? bend2End - dOut * into : bend2End;
                                if (into > tol) turn.Add(new LineCurve(bend2End, eg));
                                act = (postPts[iNear], eg, side);
                            }
                        }
                        break;
                    }
                    default:
                    {
                        Point3d pEnd = new Point3d(D.X, D.Y, E.Z - handOff);
                        if (D.DistanceTo(pEnd) > tol) turn.Add(new LineCurve(D, pEnd));
                        break;
                    }
                }
                return (turn, act);
            }
            var (turnA, actA) = BuildReturn(hc.PointAtStart, -tan0, SideOf(tan0));
            var (turnB, actB) = BuildReturn(hc.PointAtEnd, tan1, SideOf(tan1));
            if (actA.HasValue) retActPts.Add(actA.Value);
            if (actB.HasValue) retActPts.Add(actB.Value);

            var pc = new PolyCurve();
            for (int i = turnA.Count - 1; i >= 0; i--)
            {
                var rev = turnA[i].DuplicateCurve();
                rev.Reverse();
                pc.Append(rev);
            }
            pc.Append(hc);
            foreach (var c in turnB) pc.Append(c);
            Curve extended = (pc.IsValid && pc.GetLength() > tol) ? pc : hc;
            return (extended, retActPts);
        }

        /// <summary>
        /// Chooses the fewest bars of width thick so every clear gap, including both end gaps, is
        /// at most maxGap, and returns that count with the resulting equal gap. For example, span
        /// 30, thick 1.5 and maxGap 4: ceil((30-4)/5.5) = 5 bars, gap (30-7.5)/6 = 3.75. A span no
        /// wider than one bar returns zero bars with the whole span as gap.
        /// </summary>
        internal static (int count, double gap) PackEven(double span, double thick, double maxGap)
        {
            if (span <= thick) return (0, Math.Max(0, span));
            double gpMax = Math.Max(maxGap, 1e-9);
            int n = (int)Math.Ceiling((span - gpMax) / (thick + gpMax));
            if (n < 0) n = 0;
            double g = (span - n * thick) / (n + 1);
            return (n, g);
        }

        /// <summary>
        /// Places up to n bars with equal gaps, reducing n when the bars would not fit side by
        /// side. For example, span 30, thick 1.5 and n 5 give a gap of 3.75. A span no wider than
        /// one bar, or n below 1, returns zero bars.
        /// </summary>
        internal static (int count, double gap) PackCount(double span, double thick, int n)
        {
            if (span <= thick || n < 1) return (0, Math.Max(0, span));
            int m = Math.Min(n, (int)Math.Floor(span / thick));
            if (m < 1) return (0, span);
            double g = (span - m * thick) / (m + 1);
            return (m, g);
        }

        /// <summary>
        /// Returns a placement plane at the bottom of a vertical part: X along the horizontal
        /// tangent, Y to its left, and so normal up. It also returns the part's height. Heights of
        /// 1e-9 or less return null, so callers skip the part.
        /// </summary>
        internal static (Plane pl, double length)? VerticalInstance(Point3d at, Vector3d horizTan, double zLo, double zHi)
        {
            double h = zHi - zLo;
            if (h <= 1e-9) return null;
            var xAx = horizTan;
            if (!xAx.Unitize()) xAx = Vector3d.XAxis;
            var yAx = Vector3d.CrossProduct(Vector3d.ZAxis, xAx);
            if (!yAx.Unitize()) yAx = Vector3d.YAxis;
            return (new Plane(new Point3d(at.X, at.Y, zLo), xAx, yAx), h);
        }

        /// <summary>
        /// Adds one post, or, with PostDouble, two posts offset one post width forward and back
        /// along the travel direction. The first post added sets the shared PostProfile.
        /// </summary>
        internal static void AddPostInstances(Point3d at, Vector3d horizTan, double zLo, double zHi, ZRailingParams p, Result res)
        {
            if (!p.PostDouble)
            {
                var single = VerticalInstance(at, horizTan, zLo, zHi);
                if (single.HasValue) { res.Posts.Add(single.Value); res.PostProfile ??= p.PostProfile; }
                return;
            }
            var u = horizTan;
            if (!u.Unitize()) u = Vector3d.XAxis;
            double dist = p.PostProfile.A;
            foreach (int sign in new[] { -1, 1 })
            {
                var place = VerticalInstance(new Point3d(at.X + u.X * dist * sign, at.Y + u.Y * dist * sign, at.Z), horizTan, zLo, zHi);
                if (place.HasValue) { res.Posts.Add(place.Value); res.PostProfile ??= p.PostProfile; }
            }
        }

        /// <summary>
        /// Places one split corner post at a length along the leg, clamped to the leg. The
        /// mid-domain is used if the length lookup fails. The new post's horizontal tangent is
        /// returned so the caller can carry it forward as lastHorizDir.
        /// </summary>
        private static Vector3d AddSplitCornerPost(Curve leg, double len, Vector3d fallbackDir, double postTopOff, List<Point3d> postPts, List<(Vector3d dirIn, Vector3d dirOut)> postTan, Result res, ZRailingParams p)
        {
            double t;
            if (!leg.LengthParameter(Math.Clamp(len, 0.0, leg.GetLength()), out t)) t = leg.Domain.ParameterAt(0.5);
            var pt = leg.PointAt(t);
            Vector3d dir = HorizOr(leg.TangentAt(t), fallbackDir);
            postPts.Add(pt);
            postTan.Add((dir, dir));
            AddPostInstances(pt, dir, pt.Z, pt.Z + postTopOff, p, res);
            return dir;
        }

        /// <summary>
        /// Returns the tangent flattened to the XY plane and unitized, or the fallback when that is
        /// zero, as for a vertical tangent.
        /// </summary>
        internal static Vector3d HorizOr(Vector3d tan, Vector3d fallback)
        {
            var h = new Vector3d(tan.X, tan.Y, 0);
            if (!h.Unitize()) return fallback;
            return h;
        }

        /// <summary>
        /// A direction is steep when its horizontal part is under 0.35 of its length, about 69.5
        /// degrees or more above horizontal; zero vectors count as steep.
        /// </summary>
        private static bool IsSteep(Vector3d v)
        {
            double horiz = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            double len = v.Length;
            return len < 1e-9 || horiz < 0.35 * len;
        }

        /// <summary>
        /// Samples 17 evenly spaced parameters along the rail, so a short steep stretch between
        /// samples is not detected.
        /// </summary>
        private static bool RailHasSteep(Curve rail)
        {
            var d = rail.Domain;
            for (int i = 0; i <= 16; i++)
                if (IsSteep(rail.TangentAt(d.ParameterAt(i / 16.0)))) return true;
            return false;
        }

        /// <summary>
        /// Reports whether a rail that can be read as a polyline contains both level and sloped
        /// segments. Rails that are not polylines report false.
        /// </summary>
        private static bool RailHasMixedSlope(Curve rail)
        {
            if (rail is PolyCurve pc)
            {
                Polyline pl;
                var jp = pc.TryGetPolyline(out pl) ? pl : null;
                if (jp != null) return SegSlopesMixed(jp);
            }
            Polyline polyBuf;
            return rail.TryGetPolyline(out polyBuf) && SegSlopesMixed(polyBuf);
        }

        /// <summary>
        /// A segment counts as level only when its rise over horizontal run is within 1e-6.
        /// Zero-length segments are ignored, and the scan stops as soon as both kinds have been
        /// seen.
        /// </summary>
        private static bool SegSlopesMixed(Polyline pl)
        {
            bool haveFlat = false, haveSlope = false;
            for (int i = 0; i < pl.Count - 1; i++)
            {
                var d = pl[i + 1] - pl[i];
                double horizLen = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                double segLen = d.Length;
                if (segLen < 1e-9) continue;
                bool seg_flat = Math.Abs(d.Z) < 1e-6 * Math.Max(segLen, 1.0) || Math.Abs(d.Z) < 1e-6;
                if (horizLen > 1e-9 && Math.Abs(d.Z / horizLen) > 1e-6) seg_flat = false;
                if (seg_flat) haveFlat = true; else haveSlope = true;
                if (haveFlat && haveSlope) return true;
            }
            return false;
        }

        /// <summary>
        /// Sweeps a profile along a rail, trying in order: per-segment upright sections for
        /// rectangles when requested, a segmented sweep, a plain sweep, and for circles a pipe.
        /// Open results are capped. A profile kind other than circle or rectangle, or an invalid
        /// rail, yields nothing.
        /// </summary>
        internal static IEnumerable<Brep> SweepRail(Curve rail, ZProfile prof, double tol, bool upright)
        {
            if (rail == null || !rail.IsValid) yield break;
            Curve section = null;
            if (prof.Kind == ProfileKind.Circle)
            {
                var t = rail.TangentAtStart;
                if (!t.Unitize()) t = Vector3d.ZAxis;
                section = prof.Section(new Plane(rail.PointAtStart, t));
            }
            // Rectangle sections are kept upright, with height along world Z, unless the rail has
            // steep or mixed-slope parts. In that case the start section is built square to the
            // tangent instead.
            bool usePerSpan = RailHasSteep(rail) || RailHasMixedSlope(rail);
            if (prof.Kind == ProfileKind.Rectangle)
            {
                if (usePerSpan)
                {
                    var t = rail.TangentAtStart;
                    if (!t.Unitize()) t = Vector3d.ZAxis;
                    var xAxis = Vector3d.CrossProduct(IsSteep(t) ? Vector3d.XAxis : Vector3d.ZAxis, t);
                    if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
                    var yAxis = Vector3d.CrossProduct(t, xAxis);
                    section = prof.Section(new Plane(rail.PointAtStart, xAxis, yAxis), true);
                }
                else
                {
                    var h = HorizOr(rail.TangentAtStart, Vector3d.XAxis);
                    var left = Vector3d.CrossProduct(Vector3d.ZAxis, h);
                    if (!left.Unitize()) left = Vector3d.YAxis;
                    section = prof.Section(new Plane(rail.PointAtStart, left, Vector3d.ZAxis), true);
                }
            }
            if (section == null) yield break;

            Brep[] sweep = null;

            if (upright && prof.Kind == ProfileKind.Rectangle)
            {
                // Any exception from the per-segment sweep is swallowed, and the next strategy is
                // tried.
                try { sweep = SweepManySections(rail, prof, tol); }
                catch { sweep = null; }
            }

            if (sweep == null || sweep.Length == 0)
                sweep = Brep.CreateFromSweepSegmented(rail, section, rail.IsClosed, tol);

            if (sweep == null || sweep.Length == 0)
                sweep = Brep.CreateFromSweep(rail, section, rail.IsClosed, tol);

            if ((sweep == null || sweep.Length == 0) && prof.Kind == ProfileKind.Circle)
            {
                var fb = Brep.CreatePipe(rail, Math.Max(prof.A * 0.5, 1e-6), false, PipeCapMode.Flat, true, tol, tol * 10);
                if (fb != null) foreach (var b in fb) if (b != null) yield return b;
                yield break;
            }

            if (sweep != null)
                foreach (var b in sweep)
                    if (b != null) yield return CapIfOpen(b, tol);
        }

        /// <summary>
        /// Sweeps a rectangle piece by piece, so sections stay upright at every joint. The rail is
        /// cut at its segment or polyline vertices, and curved segments are further split into
        /// chunks of at most 30 degrees of tangent turn; a 90-degree arc becomes three. Each chunk
        /// is swept between upright end sections and the results are joined. Any failed chunk
        /// returns null so the caller falls back to a whole-rail sweep.
        /// </summary>
        private static Brep[] SweepManySections(Curve rail, ZProfile prof, double tol)
        {
            double total = rail.GetLength();
            if (total <= tol) return null;

            var knots = new List<double> { 0.0 };
            if (rail is PolyCurve poly)
            {
                double s = 0.0;
                for (int i = 0; i < poly.SegmentCount - 1; i++)
                {
                    s += poly.SegmentCurve(i).GetLength();
                    knots.Add(s);
                }
            }
            else
            if (rail.TryGetPolyline(out var polyBuf) && polyBuf.Count > 2)
            {
                double s = 0.0;
                for (int i = 0; i < polyBuf.Count - 2; i++)
                {
                    s += polyBuf[i].DistanceTo(polyBuf[i + 1]);
                    knots.Add(s);
                }
            }
            knots.Add(total);
            knots = knots.Distinct().OrderBy(v => v).ToList();
            if (knots.Count < 2) return null;
            // A closed rail with no inner knots would be a single piece with coincident ends, so
            // this method declines it.
            if (rail.IsClosed && knots.Count == 2) return null;

            var pieces = new List<Brep>();
            bool anyFailed = false;
            for (int si = 0; si < knots.Count - 1; si++)
            {
                double sa = knots[si], sb = knots[si + 1];
                double ta, tb;
                if (!rail.LengthParameter(sa, out ta) || !rail.LengthParameter(sb, out tb)) { anyFailed = true; continue; }
                var seg = rail.Trim(ta, tb);
                if (seg == null || !seg.IsValid) { anyFailed = true; continue; }

                double segTurn = Vector3d.VectorAngle(seg.TangentAtStart, seg.TangentAtEnd);
                int nChunks = Math.Max(1, (int)Math.Ceiling(segTurn / (Math.PI / 6.0)));
                double spanLen = knots[si + 1] - knots[si];
                for (int k = 0; k < nChunks; k++)
                {
                    double lenA = knots[si] + spanLen * k / nChunks;
                    double lenB = knots[si] + spanLen * (k + 1) / nChunks;
                    double ca, cb;
                    if (!rail.LengthParameter(lenA, out ca) || !rail.LengthParameter(lenB, out cb)) { anyFailed = true; continue; }
                    var chunk = rail.Trim(ca, cb);
                    if (chunk == null || !chunk.IsValid) { anyFailed = true; continue; }

                    Plane f0 = SegmentEndFrame(chunk, true);
                    Plane f1 = SegmentEndFrame(chunk, false);
                    var o0 = prof.Section(f0, true);
                    var o1 = prof.Section(f1, true);
                    if (o0 == null || !o0.IsValid || o1 == null || !o1.IsValid) { anyFailed = true; continue; }
                    var swept = Brep.CreateFromSweep(chunk, new[] { o0, o1 }, false, tol);
                    if (swept == null || swept.Length == 0) { anyFailed = true; continue; }
                    if (swept.Count(x => x != null && x.IsValid) < swept.Length) anyFailed = true;
                    pieces.AddRange(swept.Where(x => x != null && x.IsValid));
                }
            }
            if (pieces.Count == 0 || anyFailed) return null;
            var joined = Brep.JoinBreps(pieces, tol);
            if (joined == null || joined.Length == 0) return pieces.ToArray();
            return joined;
        }

        /// <summary>
        /// Upright section frame at a segment end. For normal slopes, X is the horizontal left of
        /// travel and Y is world Z. For steep tangents, X and Y are built from world X instead,
        /// because the left vector would be unreliable.
        /// </summary>
        private static Plane SegmentEndFrame(Curve seg, bool atStart)
        {
            Point3d o = atStart ? seg.PointAtStart : seg.PointAtEnd;
            Vector3d t = atStart ? seg.TangentAtStart : seg.TangentAtEnd;
            if (!t.Unitize()) t = Vector3d.XAxis;
            if (IsSteep(t))
            {
                Vector3d xAx = Vector3d.CrossProduct(Vector3d.XAxis, t);
                if (!xAx.Unitize()) xAx = Vector3d.YAxis;
                Vector3d yAx = Vector3d.CrossProduct(t, xAx);
                return new Plane(o, xAx, yAx);
            }
            else
            {
                Vector3d left = Vector3d.CrossProduct(Vector3d.ZAxis, t);
                if (!left.Unitize()) left = Vector3d.YAxis;
                return new Plane(o, left, Vector3d.ZAxis);
            }
        }

        private static Brep CapIfOpen(Brep b, double tol)
        {
            if (b.IsSolid) return b;
            return b.CapPlanarHoles(tol) ?? b;
        }

        /// <summary>
        /// Returns the unit horizontal vector left or right of travel, or zero for a vertical or
        /// zero direction. Callers test for zero and skip.
        /// </summary>
        private static Vector3d OffsetSide(Vector3d horizTravel, bool toLeft)
        {
            Vector3d toLeftV = Vector3d.CrossProduct(Vector3d.ZAxis, horizTravel);
            if (!toLeftV.Unitize()) return Vector3d.Zero;
            return toLeft ? toLeftV : -toLeftV;
        }

        /// <summary>
        /// Offsets a curve sideways in plan. Flat curves try, in order, an exact line-and-arc
        /// offset, a mitered polyline offset, and a rigid shift by the start side vector. Curves
        /// that change height use the mitered polyline, which keeps each point's Z. A copy is
        /// returned if every attempt fails or the distance is within tolerance.
        /// </summary>
        internal static Curve OffsetHorizontal(Curve c, double dist, bool toLeft, double tol)
        {
            if (Math.Abs(dist) <= Math.Max(tol, 1e-9)) return c.DuplicateCurve();
            var bbox = c.GetBoundingBox(true);
            if (bbox.Max.Z - bbox.Min.Z <= Math.Max(tol, 1e-6))
            {
                Vector3d side0 = OffsetSide(HorizOr(c.TangentAtStart, Vector3d.XAxis), toLeft);
                if (side0.IsZero) return c.DuplicateCurve();
                Curve segOff = SegmentAwareOffset(c, dist, toLeft, tol);
                if (segOff != null) return segOff;
                Curve miteredHoriz = MiteredPolylineOffset(c, dist, toLeft, tol);
                if (miteredHoriz != null) return miteredHoriz;
                Curve shiftedHoriz = c.DuplicateCurve();
                shiftedHoriz.Translate(side0 * dist);
                return shiftedHoriz;
            }
            Curve mitered = MiteredPolylineOffset(c, dist, toLeft, tol);
            return mitered ?? c.DuplicateCurve();
        }

        /// <summary>
        /// Offsets a PolyCurve of lines and arcs exactly, segment by segment. It returns null on
        /// any other segment type, on a kink over CornerAngleRad between segments, or on an arc
        /// whose offset radius would collapse. That lets the caller fall back to the mitered
        /// polyline.
        /// </summary>
        private static Curve SegmentAwareOffset(Curve c, double dist, bool toLeft, double tol)
        {
            if (!(c is PolyCurve pc) || pc.SegmentCount == 0) return null;
            var result = new PolyCurve();
            for (int i = 0; i < pc.SegmentCount; i++)
            {
                var seg = pc.SegmentCurve(i);
                Vector3d side = OffsetSide(HorizOr(seg.TangentAtStart, Vector3d.XAxis), toLeft);
                if (side.IsZero) return null;
                if (i > 0 && Vector3d.VectorAngle(pc.SegmentCurve(i - 1).TangentAtEnd, seg.TangentAtStart) > CornerAngleRad) return null;

                if (seg.IsLinear(tol))
                {
                    var line = new Line(seg.PointAtStart + side * dist, seg.PointAtEnd + side * dist);
                    if (!result.Append(new LineCurve(line))) return null;
                    continue;
                }

                if (!seg.TryGetArc(out var arc, tol)) return null;

                Vector3d toCenter = arc.Center - seg.PointAtStart;
                // An arc's radius shrinks when its centre lies on the offset side and grows
                // otherwise. The new arc is reversed if needed so it keeps the segment's
                // direction.
                bool center_left = toCenter.IsValid && !toCenter.IsZero && side * toCenter > 0;
                double newR = arc.Radius + (center_left ? -dist : dist);
                if (newR <= tol) return null;

                var newArc = new ArcCurve(new Arc(new Circle(arc.Plane, newR), arc.AngleDomain));
                if (newArc.TangentAtStart * seg.TangentAtStart < 0) newArc.Reverse();
                if (!result.Append(newArc)) return null;
            }
            if (!result.IsValid || result.SegmentCount == 0) return null;
            return result;
        }

        /// <summary>
        /// Approximates the curve as a polyline within tol and about 0.02 radians of turn, then
        /// moves each vertex along the bisector of its two side normals. The distance is scaled so
        /// both adjacent edges end up dist away. For example, a 90-degree corner gives 1.41 times
        /// dist. The divisor is floored at 0.25, so very sharp corners move at most 4 times dist.
        /// </summary>
        private static Curve MiteredPolylineOffset(Curve c, double dist, bool toLeft, double tol)
        {
            const double angleTol = 0.02;
            var p = c.ToPolyline(0, 0, angleTol, 0, 0, tol, 0, 0, true);
            if (p == null || !p.TryGetPolyline(out Polyline pl) || pl.Count < 2) return null;
            int n = pl.Count;
            bool closed = pl[0].DistanceTo(pl[n - 1]) <= Math.Max(tol, 1e-6);

            var result = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                var pt = pl[i];
                // A polyline whose ends meet is treated as closed, and its end vertices use the
                // opposite neighbours to miter the seam. Open ends shift straight along their
                // single edge normal.
                Point3d? prev = i > 0 ? pl[i - 1] : (closed ? pl[n - 2] : (Point3d?)null);
                Point3d? next = i < n - 1 ? pl[i + 1] : (closed ? pl[1] : (Point3d?)null);

                Vector3d sIn = prev.HasValue ? OffsetSide(HorizOr(pt - prev.Value, Vector3d.Zero), toLeft) : Vector3d.Zero;
                Vector3d sOut = next.HasValue ? OffsetSide(HorizOr(next.Value - pt, Vector3d.Zero), toLeft) : Vector3d.Zero;

                Vector3d shift;
                if (!sIn.IsZero && !sOut.IsZero)
                {
                    Vector3d bis = sIn + sOut;
                    if (bis.Unitize())
                    {
                        double along = Math.Max(bis * sIn, 0.25);
                        shift = bis * (dist / along);
                    }
                    else shift = sOut * dist;
                }
                else shift = (!sOut.IsZero ? sOut : sIn) * dist;

                result.Add(new Point3d(pt.X + shift.X, pt.Y + shift.Y, pt.Z));
            }
            var pc = new PolylineCurve(result);
            if (!pc.IsValid) return null;
            return pc;
        }

        /// <summary>
        /// Returns a translated copy, leaving the input curve unchanged.
        /// </summary>
        internal static Curve Raise(Curve c, double dz)
        {
            var r = c.DuplicateCurve();
            r.Translate(new Vector3d(0, 0, dz));
            return r;
        }

        /// <summary>
        /// Computes the frameless panel spans for a raw curve, with the same leg splitting, spacing
        /// and faceting as BuildRun but without offset or posts. It returns each span as a curve
        /// with start and end lengths on it. With a zero vertex window, Split mode leaves every
        /// leg's full length available.
        /// </summary>
        internal static List<(Curve leg, double a, double b)> FramelessGlassSpans(Curve raw, ZRailingParams p, double tol)
        {
            var spans = new List<(Curve leg, double a, double b)>();
            var marks = CornerParams(raw, tol);
            if (raw.IsClosed && Vector3d.VectorAngle(raw.TangentAtEnd, raw.TangentAtStart) > CornerAngleRad)
                marks.Insert(0, raw.Domain.Min);
            marks = marks.Distinct().OrderBy(v => v).ToList();

            Curve[] pieces = marks.Count > 0 ? raw.Split(marks) : null;
            List<Curve> legs = (pieces == null || pieces.Length == 0) ? new List<Curve> { raw.DuplicateCurve() } : pieces.ToList();
            legs = legs.Where(l => l != null && l.IsValid && l.GetLength() > tol).ToList();
            if (legs.Count == 0) return spans;

            double vertexWindow = 0.0;

            for (int li = 0; li < legs.Count; li++)
            {
                Curve leg = legs[li];
                double legLen = leg.GetLength();
                double panelMax = Math.Max(p.MaxPostSpacing, tol);
                double loA = 0.0, hiA = legLen;
                if (p.CornerMode == CornerPostMode.Split)
                {
                    if (li > 0) loA = Math.Min(vertexWindow, legLen * 0.5);
                    if (li + 1 < legs.Count) hiA = legLen - Math.Min(vertexWindow, legLen * 0.5);
                }
                double aOff = p.CornerMode == CornerPostMode.Split ? loA : 0.0;
                double span = Math.Max((p.CornerMode == CornerPostMode.Split ? hiA : legLen) - aOff, tol);

                var tVals = new List<double> { 0.0 };
                if (p.PostMode == RailSpacing.Fixed)
                {
                    for (double v = panelMax; v < span - tol; v += panelMax) tVals.Add(aOff + v);
                    tVals.Add(legLen);
                }
                else
                {
                    int n = Math.Max(1, (int)Math.Ceiling(span / panelMax));
                    tVals.Clear();
                    tVals.Add(0.0);
                    for (int i = 1; i < n; i++) tVals.Add(aOff + span * i / n);
                    tVals.Add(legLen);
                }

                int nSeg = tVals.Count - 1;
                Curve spanLeg = leg;
                List<double> spanT = tVals;
                if (p.Facet)
                {
                    var ptsF = new List<Point3d>(nSeg + 1);
                    for (int i = 0; i <= nSeg; i++)
                    {
                        double t;
                        if (!leg.LengthParameter(tVals[i], out t))
                            t = leg.Domain.ParameterAt(nSeg == 0 ? 0.0 : i / (double)nSeg);
                        ptsF.Add(leg.PointAt(t));
                    }
                    if (ptsF.Count >= 2)
                    {
                        var pl = new PolylineCurve(ptsF);
                        if (pl.IsValid && pl.GetLength() > tol)
                        {
                            spanLeg = pl;
                            spanT = new List<double> { 0.0 };
                            double acc = 0.0;
                            for (int i = 1; i < ptsF.Count; i++)
                            {
                                acc += ptsF[i - 1].DistanceTo(ptsF[i]);
                                spanT.Add(acc);
                            }
                        }
                    }
                }

                double total = spanT[nSeg];
                double bL = legLen > tol ? aOff / legLen * total : aOff;
                double bH = legLen > tol ? hiA / legLen * total : hiA;
                for (int j = 0; j < nSeg; j++)
                {
                    double a = Math.Max(spanT[j], bL), b = Math.Min(spanT[j + 1], bH);
                    if (b - a <= tol) continue;
                    spans.Add((spanLeg, a, b));
                }
            }
            return spans;
        }

        /// <summary>
        /// Extrudes the curve straight up by h into a single open surface Brep, yielding nothing
        /// for invalid input or h within tol.
        /// </summary>
        private static IEnumerable<Brep> ExtrudeSurface(Curve baseCurve, double h, double tol)
        {
            if (baseCurve == null || !baseCurve.IsValid || h <= tol) yield break;
            var sf = Surface.CreateExtrusion(baseCurve, new Vector3d(0, 0, h));
            if (sf == null) yield break;
            var brep = sf.ToBrep();
            if (brep != null && brep.IsValid) yield return brep;
        }

        /// <summary>
        /// Builds a solid rectangular panel for a straight base only, centred on the line with the
        /// given thickness, then extruded up by h and capped. It returns null for curved bases so
        /// the caller sweeps instead.
        /// </summary>
        private static Brep ExtrudeStraightPanel(Curve baseCurve, double thickness, double h, double tol)
        {
            if (!(baseCurve is LineCurve))
            {
                if (!baseCurve.TryGetPolyline(out var flat) || flat.Count != 2)
                    return null;
            }

            Point3d a0 = baseCurve.PointAtStart, a1 = baseCurve.PointAtEnd;
            Vector3d along = a1 - a0;
            if (along.Length <= tol || !along.Unitize()) return null;
            Vector3d across = Vector3d.CrossProduct(Vector3d.ZAxis, along);
            if (!across.Unitize()) return null;
            Point3d ga0 = a0 - across * thickness * 0.5, gb0 = a0 + across * thickness * 0.5;
            Point3d gb1 = a1 + across * thickness * 0.5, ga1 = a1 - across * thickness * 0.5;
            var rect = new Polyline(new[] { ga0, gb0, gb1, ga1, ga0 }).ToPolylineCurve();
            var srf = Surface.CreateExtrusion(rect, new Vector3d(0, 0, h));
            var brep = srf?.ToBrep();
            if (brep == null || !brep.IsValid) return null;
            return brep.CapPlanarHoles(tol) ?? brep;
        }

        /// <summary>
        /// Walks the curve's G1 discontinuities and keeps those where tangents sampled just before
        /// and after (1e-4 of the domain away) differ by more than CornerAngleRad. Gentle joints
        /// between tangent-continuous arcs and lines are not split. The walk stops after 10000
        /// discontinuities.
        /// </summary>
        internal static List<double> CornerParams(Curve c, double tol)
        {
            var marks = new List<double>();
            var dom = c.Domain;
            double t = dom.Min;
            int steps = 0;
            while (true)
            {
                double tNext;
                if (!c.GetNextDiscontinuity(Continuity.G1_locus_continuous, t, dom.Max, out tNext)) break;
                if (steps++ >= 10000) break;
                double h = Math.Max((dom.Max - dom.Min) * 1e-4, 1e-9);
                Vector3d d0 = c.TangentAt(Math.Max(dom.Min, tNext - h)), d1 = c.TangentAt(Math.Min(dom.Max, tNext + h));
                if (d0.IsValid && d1.IsValid && Vector3d.VectorAngle(d0, d1) > CornerAngleRad) marks.Add(tNext);
                t = tNext;
            }
            return marks;
        }

        /// <summary>
        /// Adds a warning unless an equal one is already in the list, so repeated failures are
        /// reported once.
        /// </summary>
        internal static void AddWarn(Result res, string w) { if (!res.Warnings.Contains(w)) res.Warnings.Add(w); }

        /// <summary>
        /// Collects all output of a Build call. Vertical parts are stored as (base plane, height)
        /// pairs for a unit extrusion of the matching profile. Straight horizontals use (start
        /// plane, length) for a unit bar. Connector frames carry a length scale and post-top frames
        /// a rail slope, each paired with a shared template Brep list. All other parts are plain
        /// Breps.
        /// </summary>
        public class Result
        {
            public List<(Plane pl, double length)> Posts = new List<(Plane, double)>();
            public List<(Plane pl, double length)> Balusters = new List<(Plane, double)>();
            public List<(Plane pl, double length)> Horizontals = new List<(Plane, double)>();
            public List<Brep> HorizontalsCurved = new List<Brep>();
            public List<Brep> Glass = new List<Brep>();
            public List<Brep> GlassChannel = new List<Brep>();
            public List<Plane> ClipFrames = new List<Plane>();
            public List<Brep> ClipTemplate = new List<Brep>();
            public List<Brep> Metal = new List<Brep>();
            public List<Brep> TopRail = new List<Brep>();
            public List<Brep> BottomRail = new List<Brep>();
            public List<Brep> Handrail = new List<Brep>();
            /// <summary>
            /// The double is the X scale for ConnTemplate: the actual spur length over the template
            /// length, or 1 for connectors on glass.
            /// </summary>
            public List<(Plane pl, double length)> ConnFrames = new List<(Plane, double)>();
            public List<Brep> ConnTemplate = new List<Brep>();
            /// <summary>
            /// The double is the rail slope at that post, to be passed to BuildPostTopTemplate;
            /// PostTopFitH holds the fitting height.
            /// </summary>
            public List<(Plane pl, double rise)> PostTopFrames = new List<(Plane, double)>();
            public List<Plane> PostBaseFrames = new List<Plane>();
            public List<Brep> PostBaseTemplate = new List<Brep>();
            public List<(Plane pl, double length)> GuardLegs = new List<(Plane, double)>();
            public List<Brep> GuardTopPipe = new List<Brep>();
            public List<Plane> GuardBaseFrames = new List<Plane>();
            public List<Brep> GuardBaseTemplate = new List<Brep>();
            public List<Brep> GuardRailUpper = new List<Brep>();
            public List<Brep> GuardRailLower = new List<Brep>();
            public List<Curve> Baselines = new List<Curve>();
            public List<ZWarning> Warnings = new List<ZWarning>();
            public int PostCount { get { return Posts.Count; } }
            public int BalusterCount { get { return Balusters.Count; } }

            public ZProfile PostProfile;
            public ZProfile BalusterProfile;
            public ZProfile HorizProfile;
            public ZProfile PostTopProfile;
            public double PostTopFitH;

            /// <summary>
            /// Builds a closed section in world XY, oriented counter-clockwise about Z, and
            /// extrudes it 1 unit up and capped. Scaling along Z by a stored height and mapping it
            /// onto a VerticalInstance plane yields a post or baluster. It returns null for a
            /// missing or open section.
            /// </summary>
            public Extrusion UnitExtrusion(ZProfile prof)
            {
                if (prof == null) return null;
                var oc = prof.Section(Plane.WorldXY);
                if (oc == null || !oc.IsClosed) return null;
                if (oc.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise) oc.Reverse();
                return Extrusion.Create(oc, 1.0, true);
            }

            /// <summary>
            /// Builds the section in the YZ plane, whose normal is world X, and extrudes it 1 unit
            /// along X. Scaling by a bar length and mapping it onto a Horizontals plane lays the
            /// bar along its X direction.
            /// </summary>
            public Extrusion UnitBar(ZProfile prof)
            {
                if (prof == null) return null;
                var pl = new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
                var oc = prof.Section(pl);
                if (oc == null || !oc.IsClosed) return null;
                if (oc.ClosedCurveOrientation(Vector3d.XAxis) == CurveOrientation.Clockwise) oc.Reverse();
                return Extrusion.Create(oc, 1.0, true);
            }

            public ZProfile GuardProfile
            {
                get
                {
                    // The negated comparison also returns null for NaN, so guard sweeps are
                    // skipped unless a positive diameter was set.
                    if (!(GuardPipeDia > 0)) return null;
                    return new ZProfile(ProfileKind.Circle, GuardPipeDia, GuardPipeDia);
                }
            }

            public double GuardPipeDia;
            public int HorizontalCount;
            public int GlassCount;
            public int MetalCount;
            /// <summary>
            /// MaxGap is the largest clear gap any infill packer produced across all curves,
            /// compared with codeGap in Build.
            /// </summary>
            public double MaxGap;
        }
    }
}
