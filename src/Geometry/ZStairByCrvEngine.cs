using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik;

/// <summary>Curve-driven stair generation.</summary>
/// <remarks>
/// The path curve is split into legs at sharp corners and selected landing
/// segments. Treads are distributed over the legs, and each leg is built as
/// treads, a monolithic slab or a ramp, with landings, stringers and rails.
/// </remarks>
public static class ZStairByCrvEngine
{
    /// <summary>
    /// Builds the stair along the curve. Every failure returns the result built so far with a
    /// warning; only a complete run reaches the code check.
    /// </summary>
    public static ZStairEngine.Result Build(
        Curve curveIn,
        ZStairParams p,
        ZStairByCrvExtra x,
        double tol,
        StairCodeProfile? code = null,
        bool enforce = true,
        bool cutBelowGround = true)
    {
        var res = new ZStairEngine.Result { Floors = 1 };
        if (curveIn == null || !curveIn.IsValid)
        {
            res.Warnings.Add("Invalid curve.");
            return res;
        }

        // Simplify and Reverse work on this copy. Reverse changes a curve in place, so the copy
        // keeps the caller's curve untouched.
        Curve curve = curveIn.DuplicateCurve();

        // Simplify: knot noise breaks the leg/landing classification.
        Curve simplified = curve.Simplify(
            CurveSimplifyOptions.All,
            tol,
            RhinoMath.ToRadians(2.0));
        // A failed or degenerate simplify keeps the unsimplified copy.
        if (simplified != null && simplified.IsValid && simplified.GetLength() > tol)
            curve = simplified;

        if (curve.GetLength() <= tol)
        {
            res.Warnings.Add("Curve has zero length.");
            return res;
        }

        double targetR = Math.Max(p.TargetRiser, tol);
        if (x.Reverse) curve.Reverse();

        double totalRise = Math.Max(p.Height, tol);
        // The count is rounded to the nearest whole number, with a minimum of 2. Example: height
        // 3000 with target riser 175 gives 17.14, rounded to 17, so r ≈ 176.5.
        int treads = Math.Max(2, (int)Math.Round(totalRise / targetR, MidpointRounding.AwayFromZero));
        double r = totalRise / treads;
        // This is read after the optional reverse, so zStart is the Z of whichever end the stair
        // starts from.
        double zStart = curve.PointAtStart.Z;

        // Width = full clear width: the flight band is centred ON the path, so
        // half = W/2 puts one edge on each side of the centreline.
        double width = p.Width;
        if (width <= tol) { res.Warnings.Add("Width must be > 0."); return res; }
        double half = width * 0.5;

        // The angle is clamped to at least 1°. Example: 30° gives cos ≈ 0.866, and any tangent
        // turn beyond 30° at a G1 break becomes a leg split.
        double cornerCos = Math.Cos(RhinoMath.ToRadians(Math.Max(1.0, x.CornerAngleDeg)));
        // int.MaxValue means no riser limit, and SplitFlights then keeps each segment as a single
        // flight.
        int effMax = code != null && enforce && x.CornerLanding
            ? code.EffectiveMaxRisers(r, tol) : int.MaxValue;

        // ---- 1. Landing zones from the user-selected segments ---------------
        var landingZones = new List<(double S1, double S2)>();
        if (x.CornerLanding && x.LandingSegments.Count > 0)
        {
            // Indices refer to the segments of the input curve, not the simplified one, and are
            // mapped onto the working curve by closest point. Min/Max keeps each zone ordered
            // after a reverse.
            Curve[] physicalSegs = curveIn.DuplicateSegments();
            // A single-segment input has no segment to select as a landing. Out-of-range indices
            // are skipped.
            if (physicalSegs != null && physicalSegs.Length > 1)
            {
                foreach (int segIdx in x.LandingSegments)
                {
                    if (segIdx < 0 || segIdx >= physicalSegs.Length) continue;
                    if (curve.ClosestPoint(physicalSegs[segIdx].PointAtStart, out double sA)
                        && curve.ClosestPoint(physicalSegs[segIdx].PointAtEnd, out double sB))
                    {
                        double s1 = Math.Min(sA, sB), s2 = Math.Max(sA, sB);
                        if (s2 - s1 > RhinoMath.ZeroTolerance)
                            landingZones.Add((s1, s2));
                    }
                }
            }
        }

        // Split at sharp corners and at the ends of every landing zone.
        var splits = CornerSplitParams(curve, cornerCos, tol);
        // Splitting at both ends makes each landing zone its own leg, which the midpoint test
        // below relies on.
        foreach (var lz in landingZones) { splits.Add(lz.S1); splits.Add(lz.S2); }
        List<Curve> legs = SplitAtParams(curve, splits, tol);

        // Flag legs whose midpoint lies inside a selected landing zone.
        var legIsLanding = new bool[legs.Count];
        for (int i = 0; i < legs.Count; i++)
        {
            // Because legs are split at zone ends, a leg lies wholly inside or outside a zone.
            // Testing its midpoint avoids the ambiguous endpoints. This test runs on the legs
            // before the align shift.
            if (landingZones.Count > 0
                && curve.ClosestPoint(legs[i].PointAtNormalizedLength(0.5), out double midParam)
                && landingZones.Any(lz => midParam >= lz.S1 - tol && midParam <= lz.S2 + tol))
                legIsLanding[i] = true;
        }

        // ---- 2. Align strategy (shift centreline for Left / Right edge) ----
        if (p.Align != StairAlign.Center)
        {
            // The side vector is Z × tangent, which points path-left. Left moves the centreline
            // half a width to the left, so the band lies left of the input path with the path on
            // its right edge; Right mirrors this.
            double shift = (p.Align == StairAlign.Left) ? half : -half;
            for (int i = 0; i < legs.Count; i++)
            {
                // Each leg is offset on its own. A failed or degenerate offset keeps that leg
                // unshifted.
                Curve shifted = OffsetCenterline(legs[i], shift, tol);
                if (shifted != null && shifted.IsValid && shifted.GetLength() > tol)
                    legs[i] = shifted;
            }
        }

        // ---- 3. Geometric solver (length-proportional budget + corner shifts)
        int legs_n = legs.Count;
        var legLen = legs.Select(c => c.GetLength()).ToList();
        var trimmedAtStart = new double[legs_n];    // arc trimmed at each leg's start
        var trimmedAtEnd = new double[legs_n];      // arc trimmed at each leg's end
        // Indexed by junction: entry m sits between legs m and m+1. A null entry leaves that
        // junction without a polygon and without trims.
        var landingQuad = new Point3d[Math.Max(0, legs_n - 1)][];   // 4 verts per corner
        if (x.CornerLanding)
        {
            for (int m = 0; m < legs_n - 1; m++)
            {
                var inLeg = legs[m];
                var outLeg = legs[m+1];
                if (!BuildCornerLanding(inLeg, outLeg, half, tol, out var quad, out double shortfallIn, out double shortfallOut))
                {
                    landingQuad[m] = null;    // degenerate tangent: no corner polygon
                    continue;
                }
                landingQuad[m] = quad;
                // Everything past the inside-corner point goes to the corner landing. Example: a
                // leg of 1000 with the corner point at 850 has 150 trimmed. The 0.98 cap keeps at
                // least 2% of every leg, so a tight corner can't consume a leg completely.
                trimmedAtEnd  [m]   = Math.Max(0, Math.Min(legLen[m]   * 0.98, legLen[m]   - shortfallIn));
                // This is the arc from the outgoing leg's start to its inside-corner point, capped
                // the same way.
                trimmedAtStart[m+1] = Math.Max(0, Math.Min(legLen[m+1] * 0.98, shortfallOut));
            }
        }
        var usable = new double[legs_n];
        for (int i = 0; i < legs_n; i++)
            usable[i] = legIsLanding[i] ? 0.0 : Math.Max(0, legLen[i] - trimmedAtEnd[i] - trimmedAtStart[i]);
        double totalUsable = usable.Sum();
        if (totalUsable <= tol)
        {
            res.Warnings.Add("Corners/landings consume the whole path - widen the path or reduce Width.");
            return res;
        }

        // A landing is at least as deep as the stair is wide, and a code minimum can raise that.
        // code is only dereferenced once the first test has proved it non-null.
        double landDepth = ((code?.LandingDepthMin ?? 0) > tol) ? Math.Max(width, code.LandingDepthMin) : width;
        // Absolute Z heights at which landings are forced. Empty list = no
        // forced landings.
        var customHeights = x.CornerLanding ? x.CustomLandingHeights : new List<double>();

        // Tread budget: Follow distributes the treads by usable leg length
        // (F_i = n L_i / ΣL); Fixed places treads at the given going.

        var nPer = new int[legs_n];
        double g;
        if (x.Mode == StairCrvMode.Follow)
        {
            // Length-proportional budget over the straight legs only (landing
            // legs don't carry treads).
            int placed = 0;
            var frac = new double[legs_n];
            for (int i = 0; i < legs_n; i++)
            {
                // Largest-remainder example: 17 treads over usable lengths 3000 and 1000 gives
                // exact shares of 12.75 and 4.25. The floors are 12 and 4 (16 placed), and the
                // larger remainder 0.75 takes the 17th tread, giving 13 and 4.
                double exact = treads * usable[i] / totalUsable;
                nPer[i] = (int)Math.Floor(exact);
                frac[i] = exact - nPer[i];
                placed += nPer[i];
            }
            // Largest-remainder fill (straight legs only) so the total is exact.
            var order = Enumerable.Range(0, legs_n).Where(i => !legIsLanding[i])
                .OrderByDescending(i => frac[i]).ToList();
            // The deficit equals the sum of the remainders, which is below the number of straight
            // legs, so one pass over order suffices. The k cap only bounds the loop.
            for (int k = 0; placed < treads && order.Count > 0 && k < order.Count * 4; placed++, k++)
                nPer[order[k % order.Count]]++;

            // Every leg uses this single going, so leg i runs nPer[i] × g, which is within one
            // going of usable[i]. Example: 4000 usable over 17 treads gives g ≈ 235.3.
            g = totalUsable / Math.Max(1, treads);      // = total run / treads
            if (code != null && enforce && code.GoingMin > tol && g < code.GoingMin - tol)
            {
                res.Warnings.Add($"[{code.Name}] Fit-Curve going G={g:0.#} is below code min {code.GoingMin:0.#} - lengthen the path, reduce riser count, or switch to Fixed Going.");
                return res;
            }
        }
        else
        {
            g = Math.Max(p.Going, tol);                // fixed going per tread
            // Run of n treads entering at zEntry, with the landings between their flights.
            double Run(int n, double zEntry)
            {
                // This is the length of n treads at going g plus one landDepth per break between
                // flights. The entry Z matters because custom landing heights are absolute.
                // Example: 10 treads at 250 split into 2 flights with landDepth 1200 need 3700.
                SplitFlights(n, effMax, p.EvenLandings, r, zEntry, customHeights, tol, res, out int flights);
                return n * g + (flights - 1) * landDepth;
            }
            int placed = 0, lastReal = -1;
            for (int i = 0; i < legs_n && placed < treads; i++)
            {
                if (legIsLanding[i]) continue;
                // The 1e-9 stops floor from losing a tread when usable is an exact multiple of g
                // but comes out a hair short in floating point.
                int want = (int)Math.Floor(usable[i] / g + 1e-9);
                // Start from what fits without landings, then drop treads until the run, including
                // its inter-flight landings, fits the usable length.
                nPer[i] = Math.Min(want, treads - placed);
                while (nPer[i] > 0 && Run(nPer[i], zStart + placed * r) > usable[i] + tol) nPer[i]--;
                if (nPer[i] > 0) { placed += nPer[i]; lastReal = i; }
            }
            int extra = Math.Max(0, treads - placed);
            if (extra > 0)
            {
                if (lastReal < 0)
                {
                    res.Warnings.Add("Path too short to place any tread at the given Going - widen the path or reduce Going.");
                    return res;
                }
                // Extend the tail along its own tangent to reach the required rise.
                Curve tail = legs[lastReal];
                // Legs after lastReal received no treads, so this is the entry Z of lastReal.
                double zLast = zStart + (placed - nPer[lastReal]) * r;
                // The difference of the two runs also covers any landing created by the added
                // treads. Example: 4 extra treads at 250 with no new flight need 1000.
                double extendDist = Run(nPer[lastReal] + extra, zLast) - Run(nPer[lastReal], zLast);
                var tp = tail.PointAtEnd;
                var tv = tail.TangentAtEnd; if (!tv.Unitize()) tv = Vector3d.XAxis;
                var lc = new LineCurve(tp, tp + tv * extendDist);
                Curve[] joined = Curve.JoinCurves(new Curve[] { tail, lc }, Math.Max(tol, 1e-6));
                Curve merged = (joined != null && joined.Length == 1) ? joined[0] : null;
                if (merged == null || !merged.IsValid)
                {
                    res.Warnings.Add("Could not extend path to reach the required rise - stair may fall short.");
                    merged = tail;
                    // The unextended tail is kept, and extra is cut to what its usable length
                    // holds at g, so the built stair can end below the full rise.
                    extra = Math.Max(0, (int)Math.Floor(usable[lastReal] / g + 1e-9) - nPer[lastReal]);
                }
                legs[lastReal] = merged;
                legLen[lastReal] = merged.GetLength();
                usable[lastReal] += extendDist;
                nPer[lastReal] += extra;
            }
        }

        // N is the computed tread count. TreadsBuilt below counts the solids actually emitted,
        // which can differ after skipped treads, cuts or the ramp union.
        res.N = treads;
        res.R = r;
        res.TotalRise = totalRise;
        res.GoingActual = g;

        bool mono = p.Construction == StairConstruction.Monolithic;
        bool ramp = p.Construction == StairConstruction.Ramp;

        // The 1e-6 floor keeps every extrusion and wedge non-degenerate.
        double slabThk = Math.Max(p.SlabThickness, 1e-6);
        double rampThk = Math.Max(x.RampThick, 1e-6);
        double treadThk = ramp ? rampThk : mono ? slabThk : Math.Max(p.TreadThick, 1e-6);

        // Rails: each guide is a LIST of segments - one per tread facet plus
        // one per landing - joined into continuous rail curves at the end.
        var railSegsL = new List<Curve>();
        var railSegsR = new List<Curve>();
        double latL = 0, latR = 0;
        // Without railings the lane offsets stay 0.
        if (x.Railing) RailOffsets(p, half, x.RailInset, tol, out latL, out latR);

        // Rail end points of the previous railed flight, threaded flight by flight.
        Point3d? prevEndL = null, prevEndR = null;
        // Previous railed leg (mitre reference) and the first / last railed legs.
        Curve prevLeg = null, firstRailLeg = null, lastRailLeg = null;
        Point3d startL, startR, endL, endR;

        // Pre-flight: warn on any custom height that doesn't fall inside a
        // single flight after distribution, so the user can fix the value.
        if (customHeights.Count > 0)
        {
            // This walks the same Z stacking as the build loop. A height counts only if it lies
            // strictly inside one tread-carrying leg's rise. Heights on a leg boundary, in a
            // landing leg or outside the total rise stay unmatched, and any unmatched height stops
            // the build before anything is emitted.
            double walkZ = zStart;
            var unmatched = new List<double>(customHeights);
            for (int i = 0; i < legs_n; i++)
            {
                if (legIsLanding[i] || nPer[i] <= 0) continue;
                double zEntry = walkZ;
                double zExit = walkZ + nPer[i] * r;
                unmatched.RemoveAll(h => h > zEntry + tol && h < zExit - tol);
                walkZ = zExit;
            }
            foreach (double h in unmatched)
            {
                res.Warnings.Add($"Custom landing height {h:0.#} does not fall inside a single flight - it may land in a corner, an existing landing, or outside the stair's rise range. Adjust the value.");
            }
            if (unmatched.Count > 0) return res;
        }

        // goingMin starts at g and only drops where Follow compresses a leg. It feeds the final
        // code check.
        double z = zStart, goingMin = g;   // the shortest going built, for the code check
        for (int legI = 0; legI < legs_n; legI++)
        {
            // The rails need the leg's entry level, and the emitters below advance z.
            double zLegStart = z;
            double trimStart = trimmedAtStart[legI];
            // Here trimEnd is an arc position; the leg emitters take trimmedAtEnd, which is a
            // length.
            double trimEnd = legLen[legI] - trimmedAtEnd[legI];
            double legGoing = g;
            if (x.Mode == StairCrvMode.Follow && !legIsLanding[legI] && nPer[legI] > 0)
            {
                SplitFlights(nPer[legI], effMax, p.EvenLandings, r, z, customHeights, tol, res, out int legFlights);
                // Extra flights inside one leg put their landings into the same usable length, so
                // the going shrinks to fit. Example: usable 4000, 12 treads, 2 flights and
                // landDepth 1200 give (4000 − 1200) / 12 ≈ 233.3. Only Follow does this; Fixed
                // already fits the landings through Run.
                if (legFlights > 1) legGoing = Math.Min(g, (usable[legI] - (legFlights - 1) * landDepth) / nPer[legI]);
                goingMin = Math.Min(goingMin, legGoing);
            }

            if (legIsLanding[legI])
            {
                // A landing leg is level: it is emitted at the current z, and z does not change.
                EmitFlightLanding(res, legs[legI], trimStart, trimEnd, half, z, treadThk, x.TrueArc, tol);
                if (p.Stringer)
                {
                    // Stringer strips along both edges of the landing.
                    double lsd = mono ? Math.Min(p.StringerDepth, r + slabThk) : p.StringerDepth;
                    EmitLandingStringers(res, legs[legI], trimStart, trimEnd, half,
                        legLen[legI], z, r, p, lsd, x.TrueArc, tol);
                }
            }
            else if (nPer[legI] <= 0)
            {
                res.Warnings.Add($"Leg {legI + 1} too short for a tread - skipped.");
            }
            else if (ramp)
            {
                z = EmitLegRamp(res, legs[legI], trimStart, trimmedAtEnd[legI], nPer[legI], half, z, r, p,
                    rampThk, effMax, landDepth, p.EvenLandings, x.TrueArc, tol, customHeights, legGoing);
            }
            else if (mono)
            {
                z = EmitLegMono(res, legs[legI], trimStart, trimmedAtEnd[legI], nPer[legI], half, z, r, p,
                    effMax, landDepth, p.EvenLandings, x.TrueArc, tol, customHeights, legGoing);
            }
            else
            {
                z = EmitLegTreads(res, legs[legI], trimStart, trimmedAtEnd[legI], nPer[legI], half, z, r, p,
                    effMax, landDepth, p.EvenLandings, x.TrueArc, tol, customHeights, legGoing);
            }

            // Railing segments on this flight's edges (lanes mirror the emit).
            if (x.Railing && (nPer[legI] > 0 || legIsLanding[legI]))
            {
                // The rails take zLegStart because the emit above has already advanced z.
                EmitLegRails(legs[legI], trimStart, trimmedAtEnd[legI], nPer[legI], half, zLegStart, r, p,
                    mono, ramp, slabThk, effMax, landDepth, p.EvenLandings, x.TrueArc,
                    legIsLanding[legI], latL, latR, railSegsL, railSegsR,
                    out startL, out startR, out endL, out endR, tol, customHeights, legGoing);
                // The first railed leg has nothing to connect back to.
                if (prevLeg != null && prevEndL.HasValue && prevEndR.HasValue)
                {
                    // Connect the previous flight's rail ends to this flight's,
                    // through the mitre point of the bend where there is one.
                    if (MiterPoint(prevLeg, legs[legI], latL, prevEndL.Value.Z, tol, out Point3d prevMiterL))
                    {
                        // The connector runs at the previous end's level to the mitre point, then
                        // on to this leg's start, which can be higher.
                        railSegsL.Add(new LineCurve(prevEndL.Value, prevMiterL));
                        railSegsL.Add(new LineCurve(prevMiterL, startL));
                    }
                    else
                    {
                        railSegsL.Add(new LineCurve(prevEndL.Value, startL));
                    }
                    if (MiterPoint(prevLeg, legs[legI], latR, prevEndR.Value.Z, tol, out Point3d prevMiterR))
                    {
                        railSegsR.Add(new LineCurve(prevEndR.Value, prevMiterR));
                        railSegsR.Add(new LineCurve(prevMiterR, startR));
                    }
                    else
                    {
                        railSegsR.Add(new LineCurve(prevEndR.Value, startR));
                    }
                }
                else
                {
                    firstRailLeg = legs[legI];
                }
                prevEndL = endL; prevEndR = endR;
                prevLeg = legs[legI]; lastRailLeg = legs[legI];
            }

            // Corner landing polygon at this junction, with its stringers.
            if (legI < legs_n - 1 && landingQuad[legI] != null)
            {
                // The top is at z, which here is the exit level of leg legI and the entry level of
                // the next leg.
                AddLandingPolygon(res.Landings, landingQuad[legI], z, treadThk, tol);
                if (p.Stringer)
                {
                    double csd = ramp ? Math.Min(p.StringerDepth, rampThk)
                                      : mono ? Math.Min(p.StringerDepth, r + slabThk)
                                             : p.StringerDepth;
                    // This matches the flight stringers, whose tops stay one riser above the
                    // walking surface. Ramp stringers are flush with the ramp top.
                    double cTopZ = ramp ? z : z + r;    // landing top (zLow = topZ - depth)
                    AddCornerStringer(res.Stringers, landingQuad[legI], cTopZ,
                        p.StringerThick, csd, tol);
                }
            }
        }

        // Cut every built solid at the path's start elevation - the portion
        // below it is not fabricated. Runs before the ramp union.
        if (cutBelowGround)
        {
            // Cutting first means the ramp union only sees the already trimmed slabs.
            res.Treads    = CutBelowZ(res.Treads,    zStart, tol);
            res.Risers    = CutBelowZ(res.Risers,    zStart, tol);
            res.Nosings   = CutBelowZ(res.Nosings,   zStart, tol);
            res.Landings  = CutBelowZ(res.Landings,  zStart, tol);
            res.Stringers = CutBelowZ(res.Stringers, zStart, tol);
        }

        // Ramp: UNION the per-leg slabs into one continuous slab.
        if (ramp && res.Treads.Count > 1)
        {
            res.Treads = ZStairEngine.UnionStringers(res.Treads, tol);
        }

        // Join the rail segments into continuous rail curves.
        if (x.Railing && firstRailLeg != null && lastRailLeg != null)
        {
            // Segments are joined with a tolerance of at least 1e-6, so a zero tol still joins
            // touching ends. Null segments are dropped.
            double mt = Math.Max(tol, 1e-6);
            var lL = Curve.JoinCurves(railSegsL.Where(c => c is not null).ToArray(), mt);
            var lR = Curve.JoinCurves(railSegsR.Where(c => c is not null).ToArray(), mt);
            if (lL is not null) foreach (var c in lL) if (c is not null && c.IsValid) res.Rails.Add(c);
            if (lR is not null) foreach (var c in lR) if (c is not null && c.IsValid) res.Rails.Add(c);
        }

        res.TreadsBuilt = res.Treads.Count;
        res.LandingsBuilt = res.Landings.Count;
        // This counts legs, not the flights that SplitFlights makes within a leg.
        res.Flights = legs_n;
        res.MaxRisersPerFlight = effMax;
        // Fits is set even when the code check below adds warnings. Every early return above skips
        // this assignment.
        res.Fits = true;
        ValidateCodeByCrv(res, p, r, goingMin, code, tol);
        return res;
    }

    /// <summary>
    /// left is Z × tangent, which is the tangent turned 90° counterclockwise in plan. The method
    /// returns false for a zero or vertical tangent, where no horizontal side exists.
    /// </summary>
    static bool SideOf(Vector3d tan, out Vector3d dir, out Vector3d side)
    {
        dir = tan; side = Vector3d.Zero;
        if (!dir.Unitize()) return false;
        side = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
        return side.Unitize();
    }

    /// <summary>
    /// Build the 4-vertex corner landing polygon between two legs and report
    /// the arc lengths from each leg's start to the polygon's outer corner
    /// point, which the geometric solver uses to trim each leg.
    /// </summary>
    static bool BuildCornerLanding(Curve inLeg, Curve outLeg, double half, double tol,
        out Point3d[] quad, out double sInFromStart, out double sOutFromStart)
    {
        // These defaults mean "no trim": the whole incoming leg is kept and none of the outgoing
        // one is removed.
        quad = Array.Empty<Point3d>();
        sInFromStart = inLeg.GetLength();
        sOutFromStart = 0.0;
        Point3d legEnd    = inLeg.PointAtEnd;
        Point3d legStart  = outLeg.PointAtStart;
        if (!SideOf(inLeg.TangentAtEnd, out Vector3d inward, out Vector3d inLeft))
            return false;
        if (!SideOf(outLeg.TangentAtStart, out Vector3d outward, out Vector3d outLeft))
            return false;

        // Edge lines at ±half from each leg's end and start.
        var inLeftLine  = new Line(legEnd + inLeft * half,  legEnd + inLeft * half + inward);
        var inRightLine = new Line(legEnd - inLeft * half,  legEnd - inLeft * half + inward);
        var outLeftLine = new Line(legStart + outLeft * half, legStart + outLeft * half + outward);
        var outRightLine= new Line(legStart - outLeft * half, legStart - outLeft * half + outward);

        // Corner points where the matching edge lines of both legs meet;
        // fall back to the incoming leg's edge point.
        if (!KinkOf(inLeftLine, outLeftLine, tol, out Point3d v2))
            v2 = legEnd + inLeft * half;
        if (!KinkOf(inRightLine, outRightLine, tol, out Point3d v4))
            v4 = legEnd - inLeft * half;

        // A positive Z of in × out means the path turns counterclockwise in plan, so the left edge
        // lines meet on the inside of the turn. pOut takes that inside corner and pIn the outside
        // one; a clockwise turn swaps them.
        bool rightBend = Vector3d.CrossProduct(inward, outward).Z > 0;
        Point3d pOut = rightBend ? v2 : v4;
        Point3d pIn  = rightBend ? v4 : v2;
        Line legIn  = rightBend ? inRightLine : inLeftLine;     // incoming edge on the pIn side
        Line legOut = rightBend ? outRightLine : outLeftLine;   // outgoing edge on the pIn side

        // Project the pOut corner onto both edges on the pIn side.
        Point3d v1 = legIn.ClosestPoint(pOut, false);
        Point3d v3 = legOut.ClosestPoint(pOut, false);
        // The vertices run: the inside corner projected onto the incoming outer edge, the outside
        // corner, the inside corner projected onto the outgoing outer edge, then the inside
        // corner. For a 90° turn with width 1200 this is a 1200 × 1200 square.
        quad = new[] { v1, pIn, v3, pOut };
        // Both arc lengths are measured to the point of each leg nearest the inside corner. In the
        // 90° example, with the path on the centreline, that point lies 600 before the end of the
        // incoming leg and 600 after the start of the outgoing one.
        if (inLeg.ClosestPoint(pOut, out double pmIn))
            sInFromStart = inLeg.GetLength(new Interval(inLeg.Domain.T0, pmIn));
        if (outLeg.ClosestPoint(pOut, out double pmOut))
            sOutFromStart = outLeg.GetLength(new Interval(outLeg.Domain.T0, pmOut));
        return true;
    }

    static bool KinkOf(Line a, Line b, double tol, out Point3d pt)
    {
        pt = Point3d.Origin;
        // The lines are treated as infinite (finite = false). Parallel edges give no intersection,
        // and the caller falls back.
        if (!Intersection.LineLine(a, b, out double ta, out _, tol, false)) return false;
        pt = a.PointAt(ta); return pt.IsValid;
    }

    /// <summary>
    /// Distribute a leg's treads into flights of ≤ effMax - 1 risers. The
    /// flight breaks come from:
    ///   1) the user's custom absolute Z heights (each height inside the leg's
    ///      rise becomes its own cut point);
    ///   2) the even/uneven split required to keep each flight within the
    ///      riser limit.
    /// Result: array of treads per flight + the flight count.
    /// </summary>
    static int[] SplitFlights(
        int treads, int effMax, bool even, double r,
        double zEntry, List<double> customHeights, double tol,
        ZStairEngine.Result res, out int flights)
    {
        // Without a riser limit, a whole segment is one flight. Otherwise a flight holds at most
        // effMax − 1 treads, and never fewer than 1.
        int maxPerFlight = effMax == int.MaxValue ? treads : Math.Max(1, effMax - 1);

        // Each custom height that falls inside the leg becomes a cut (after
        // converting its abs Z to a relative tread index).
        var customCutIdx = new SortedSet<int>();
        if (customHeights != null)
        {
            foreach (double hAbs in customHeights)
            {
                // This converts the absolute height to a tread index from the leg entry. Example:
                // entry 0, r 175 and height 1400 give index 8, a cut after the 8th tread. Heights
                // at or beyond either end are ignored, and the SortedSet merges duplicates.
                double dRel = (hAbs - zEntry) / r;
                bool inBounds = dRel > tol && dRel < treads - tol;
                if (!inBounds) continue;
                int cutIdx = (int)Math.Round(dRel, MidpointRounding.AwayFromZero);
                if (cutIdx > 0 && cutIdx < treads) customCutIdx.Add(cutIdx);
            }
        }
        var boundaries = new List<int> { 0 };
        boundaries.AddRange(customCutIdx);
        boundaries.Add(treads);

        var per = new List<int>();
        for (int i = 0; i < boundaries.Count - 1; i++)
        {
            int segTreads = boundaries[i + 1] - boundaries[i];
            if (segTreads <= maxPerFlight)
            {
                per.Add(segTreads);
                continue;
            }
            // Example: 20 treads with at most 8 per flight need 3 flights, split 7/7/6 when even
            // and 8/8/4 otherwise.
            int flightsInSeg = Math.Max(1, (int)Math.Ceiling(segTreads / (double)maxPerFlight));
            if (even)
            {
                for (int k = 0; k < flightsInSeg; k++)
                    per.Add(segTreads / flightsInSeg + (k < segTreads % flightsInSeg ? 1 : 0));
            }
            else
            {
                int remaining = segTreads;
                var sizes = new int[flightsInSeg];
                for (int k = 0; k < flightsInSeg; k++)
                {
                    sizes[k] = Math.Min(maxPerFlight, remaining);
                    remaining -= sizes[k];
                }
                if (remaining > 0) sizes[flightsInSeg - 1] += remaining;
                per.AddRange(sizes);
            }
        }
        flights = per.Count;
        return per.ToArray();
    }

    /// <summary>Emit a leg as separate risers, nosings and treads, with
    /// stringers per flight and a landing between flights. Returns the
    /// final z for stacking.</summary>
    static double EmitLegTreads(
        ZStairEngine.Result res, Curve leg,
        double trimStart, double trimEnd,
        int treads, double half, double z,
        double r, ZStairParams p,
        int effMax, double landDepth, bool even, bool trueArc, double tol,
        List<double> customHeights, double going)
    {
        double legLen = leg.GetLength();
        int[] treadsPerFlight = SplitFlights(
            treads, effMax, even, r, z, customHeights, tol, res,
            out int flightCount);
        double d = trimStart;
        for (int fi = 0; fi < flightCount; fi++)
        {
            int n = treadsPerFlight[fi];
            double flightStart = d;
            double flightZEntry = z;
            for (int s = 0; s < n; s++)
            {
                double sA = d, sB = d + going;
                // When no band edge exists at this position, z and d still advance, so the
                // following treads keep their heights and positions.
                if (!Band(leg, sA, half, legLen, out _, out _)) { z += r; d += going; continue; }
                double zHigh = z + r;
                // The riser sits at the front of the tread, one RiserThick deep along the path. It
                // runs from the lower level up to the tread's underside.
                EmitBand(res.Risers, leg, sA, sA + p.RiserThick, half, legLen, z, zHigh - p.TreadThick, trueArc, tol);
                // The nosing extends Nosing back along the path from sA, overhanging the step
                // below at tread height.
                if (p.Nosing > 1e-9)
                    EmitBand(res.Nosings, leg, sA - p.Nosing, sA, half, legLen, zHigh - p.TreadThick, zHigh, trueArc, tol);
                EmitBand(res.Treads, leg, sA, sB, half, legLen, zHigh - p.TreadThick, zHigh, trueArc, tol);
                z = zHigh;
                d += going;
            }
            // Continuous flight stringers under the tread run (split per flight).
            EmitFlightStringers(res, leg, flightStart, d, half, legLen, flightZEntry, z, r, p, p.StringerDepth, trueArc, tol);
            if (fi < flightCount - 1)
            {
                // The landing top is at the flight's exit level, and its stringers sit one riser
                // higher.
                EmitFlightLanding(res, leg, d, d + landDepth, half, z, p.TreadThick, trueArc, tol);
                // The inter-flight landing has its OWN stringer strips under it.
                EmitLandingStringers(res, leg, d, d + landDepth, half, legLen, z, r, p, p.StringerDepth, trueArc, tol);
                d += landDepth;
            }
        }
        return z;
    }

    static double EmitLegMono(
        ZStairEngine.Result res, Curve leg,
        double trimStart, double trimEnd,
        int treads, double half, double z,
        double r, ZStairParams p,
        int effMax, double landDepth, bool even, bool trueArc, double tol,
        List<double> customHeights, double going)
    {
        double legLen = leg.GetLength();
        double slabThk = Math.Max(p.SlabThickness, 1e-6);
        int[] treadsPerFlight = SplitFlights(
            treads, effMax, even, r, z, customHeights, tol, res,
            out int flightCount);
        double d = trimStart;
        for (int fi = 0; fi < flightCount; fi++)
        {
            int n = treadsPerFlight[fi];
            double flightStart = d;
            double flightZEntry = z;
            for (int s = 0; s < n; s++)
            {
                double sA = d, sB = d + going;
                if (!Band(leg, sA, half, legLen, out _, out _)) { z += r; d += going; continue; }
                // The top is at z + r. The soffit runs from slabThk below the entry level to
                // slabThk below the exit level, so it follows the pitch at a vertical thickness of
                // slabThk.
                AddMonoWedge(res.Treads, leg, sA, sB, half, legLen, z + r, z - slabThk, z + r - slabThk, trueArc, tol);
                z += r;
                d += going;
            }
            double stdHere = Math.Min(p.StringerDepth, r + slabThk);
            EmitFlightStringers(res, leg, flightStart, d, half, legLen, flightZEntry, z, r, p, stdHere, trueArc, tol);
            if (fi < flightCount - 1)
            {
                EmitFlightLanding(res, leg, d, d + landDepth, half, z, slabThk, trueArc, tol);
                EmitLandingStringers(res, leg, d, d + landDepth, half, legLen, z, r, p, stdHere, trueArc, tol);
                d += landDepth;
            }
        }
        return z;
    }

    static double EmitLegRamp(
        ZStairEngine.Result res, Curve leg,
        double trimStart, double trimEnd,
        int treads, double half, double z,
        double r, ZStairParams p,
        double rampThk, int effMax, double landDepth, bool even, bool trueArc, double tol,
        List<double> customHeights, double going)
    {
        double legLen = leg.GetLength();
        double effRampThk = Math.Max(rampThk, 1e-6);
        double sthk = p.StringerThick;
        double sdep = Math.Min(p.StringerDepth, effRampThk);
        bool doStringer = p.Stringer && sthk > 1e-6 && sdep > 1e-6;
        int[] treadsPerFlight = SplitFlights(
            treads, effMax, even, r, z, customHeights, tol, res,
            out int flightCount);
        double d = trimStart;
        for (int fi = 0; fi < flightCount; fi++)
        {
            int n = treadsPerFlight[fi];
            double sSlab = d;
            double zBase = z;
            // One sloped slab per flight whose top rises r every going of
            // arc length; landings break flights.
            z += n * r;             // = zBase + (sum nPerTread for this flight)
            // Each flight's slab is n goings long and rises n × r.
            double sB = d + n * going;
            double zTop = z;
            EmitRampSlab(res.Treads, leg, sSlab, sB, half, legLen, zBase, zTop, effRampThk, trueArc, tol);
            if (doStringer && sB - sSlab > tol)
            {
                int nseg = NFacets(leg, sSlab, sB, half, legLen, tol);
                EmitSideStringers(res, leg, sSlab, sB, half, legLen, zBase, zTop, nseg, sthk, sdep, trueArc, tol);
            }
            d = sB;
            if (fi < flightCount - 1)
            {
                // The inter-flight landing is its own slab + stringers, and
                // the next flight's slab/stringers stack on its top.
                EmitFlightLanding(res, leg, d, d + landDepth, half, z, effRampThk, trueArc, tol);
                if (doStringer)
                {
                    int nseg = NFacets(leg, d, d + landDepth, half, legLen, tol);
                    EmitSideStringers(res, leg, d, d + landDepth, half, legLen, z, z, nseg, sthk, sdep, trueArc, tol);
                }
                d += landDepth;
            }
        }
        return z;
    }

    /// <summary>Lateral offsets of the two rail lanes, measured +left / -right
    /// from the centreline.</summary>
    static void RailOffsets(ZStairParams p, double half, double railInset, double tol,
        out double latL, out double latR)
    {
        if (p.Stringer && p.StringerThick > 1e-6)
        {
            // With side stringers, the rails sit on the stringer centre line, just outside the
            // clear width. Example: half 600 with a 50 stringer gives ±625.
            double latOut = half + p.StringerThick * 0.5;    // centred on the side stringer
            latL = latOut; latR = -latOut;
            return;
        }
        // The inset is clamped to [0, half − tol], so the two lanes never meet or cross the
        // centreline. Example: half 600 with inset 50 gives ±550.
        double ins = Math.Min(Math.Max(railInset, 0), Math.Max(0, half - tol));
        latL = half - ins;                                    // rail inset from the open edges
        latR = -(half - ins);
    }

    /// <summary>Walk a flight's facets at both rail lanes and append the rail
    /// segments: one sloped run per tread and a level run per landing. The
    /// flight split mirrors <see cref="EmitLegTreads"/>.</summary>
    static void EmitLegRails(
        Curve leg, double trimStart, double trimEnd,
        int treads, double half, double z,
        double r, ZStairParams p, bool mono, bool ramp,
        double slabThk0, int effMax, double landDepth, bool even, bool trueArc,
        bool legLanding, double latL, double latR,
        List<Curve> segsL, List<Curve> segsR,
        out Point3d startL, out Point3d startR, out Point3d endL, out Point3d endR,
        double tol, List<double> customHeights, double going)
    {
        startL = startR = endL = endR = Point3d.Origin;
        double legLen = leg.GetLength();
        int[] treadsPerFlight = SplitFlights(
            treads, effMax, even, r, z, customHeights, tol, new ZStairEngine.Result(),
            out int flightCount);
        bool onStringer = p.Stringer && p.StringerThick > 1e-6;
        bool first = true;
        Point3d sL0 = Point3d.Origin, sR0 = Point3d.Origin;
        Point3d eL0 = Point3d.Origin, eR0 = Point3d.Origin;
        Point3d RP(double t, double zz, double lat) { EdgeAt(leg, t, lat, legLen, out Point3d pt); return new Point3d(pt.X, pt.Y, zz); }

        void Facet(double sA, double sB, double zA, double zB)
        {
            Point3d aL = RP(sA, zA, latL), bL = RP(sB, zB, latL);
            Point3d aR = RP(sA, zA, latR), bR = RP(sB, zB, latR);
            Curve cL = trueArc ? ArcOrLine(aL, RP((sA + sB) * 0.5, (zA + zB) * 0.5, latL), bL) : new LineCurve(aL, bL);
            Curve cR = trueArc ? ArcOrLine(aR, RP((sA + sB) * 0.5, (zA + zB) * 0.5, latR), bR) : new LineCurve(aR, bR);
            if (first) { sL0 = aL; sR0 = aR; first = false; }
            segsL.Add(cL); segsR.Add(cR);
            eL0 = bL; eR0 = bR;
        }
        void Span(double sA, double sB, double zA, double zB)
        {
            int nseg = NFacets(leg, sA, sB, half, legLen, tol);
            for (int k = 0; k < nseg; k++)
            {
                double u0 = (double)k / nseg, u1 = (double)(k + 1) / nseg;
                Facet(sA + (sB - sA) * u0, sA + (sB - sA) * u1,
                      zA + (zB - zA) * u0, zA + (zB - zA) * u1);
            }
        }

        if (legLanding)
        {
            // A landing leg is a level run, one riser up when stringers are on.
            double zRun = onStringer ? z + r : z;
            Span(trimStart, legLen - trimEnd, zRun, zRun);
            startL = sL0; startR = sR0; endL = eL0; endR = eR0;
            return;
        }

        double s = trimStart;
        for (int fi = 0; fi < flightCount; fi++)
        {
            int n = treadsPerFlight[fi];
            double zEntry = z;
            z += n * r;
            double zExit = z;

            if (ramp)
                Span(s, s + n * going, zEntry, zExit);
            else
            {
                for (int i = 0; i < n; i++)
                {
                    double sA = s + going * i, sB = s + going * (i + 1);
                    // With stringers, the rail follows the stringer tops one riser above the
                    // treads. Without them, it runs from each tread's level to the next. Example
                    // for r 175 and i 0: 175→350 with stringers, 0→175 without.
                    double zA = onStringer ? zEntry + (i + 1) * r : zEntry + i * r;
                    double zB = onStringer ? zEntry + (i + 2) * r : zEntry + (i + 1) * r;
                    Span(sA, sB, zA, zB);
                }
            }
            s += n * going;

            // Landing between flights: level run.
            if (fi < flightCount - 1)
            {
                // Ramp stringers are flush with the landing, so only the non-ramp modes lift the
                // rail by a riser.
                double zRun = onStringer && !ramp ? z + r : z;
                Span(s, s + landDepth, zRun, zRun);
                s += landDepth;
            }
        }
        startL = sL0; startR = sR0; endL = eL0; endR = eR0;
    }

    /// <summary>Mitre corner of a rail lane between two legs: the meeting
    /// point of the offset end / start tangent lines, set to the given level.
    /// False when the lines don't meet.</summary>
    static bool MiterPoint(Curve inLeg, Curve outLeg, double off, double zLev, double tol, out Point3d M)
    {
        M = Point3d.Origin;
        Point3d eL = inLeg.PointAtEnd, sL = outLeg.PointAtStart;
        if (!SideOf(inLeg.TangentAtEnd, out Vector3d din, out Vector3d leftIn)) return false;
        if (!SideOf(outLeg.TangentAtStart, out Vector3d dout, out Vector3d leftOut)) return false;
        var lineIn  = new Line(eL + leftIn  * off, eL + leftIn  * off + din);
        var lineOut = new Line(sL + leftOut * off, sL + leftOut * off + dout);
        if (!KinkOf(lineIn, lineOut, tol, out M)) return false;
        // The mitre takes the given level, so the connector leading into it stays level up to the
        // bend.
        M.Z = zLev;
        return true;
    }

    // ---- Closed-form sweep primitives -------------------------------------
    /// <summary>A sloped slab of thickness thk between arc positions sA..sB,
    /// built facet by facet; each facet falls back to a flat extrusion when
    /// the wedge can't be joined.</summary>
    static void EmitRampSlab(List<Brep> sink, Curve leg,
        double sA, double sB, double half, double legLen,
        double zTopA, double zTopB, double thk, bool trueArc, double tol)
    {
        if (sB - sA <= tol) return;
        int nseg = NFacets(leg, sA, sB, half, legLen, tol);
        for (int k = 0; k < nseg; k++)
        {
            double a = (double)k / nseg, b = (double)(k + 1) / nseg;
            double ta = sA + (sB - sA) * a, tb = sA + (sB - sA) * b;
            double za = zTopA + (zTopB - zTopA) * a, zb = zTopA + (zTopB - zTopA) * b;
            // The offsets run from +half to −half, covering the full band. A facet that fails to
            // join becomes a level extrusion from the lowest soffit to the highest top.
            if (AddWedge6(sink, leg, ta, tb, half, -half, legLen,
                    za, zb, za - thk, zb - thk, trueArc, tol))
                continue;
            // The out arguments are swapped at tb (b2 left, b1 right), so a1, b2, b1, a2 walks
            // round the footprint.
            if (!Band(leg, ta, half, legLen, out Point3d a1, out Point3d a2)) continue;
            if (!Band(leg, tb, half, legLen, out Point3d b2, out Point3d b1)) continue;
            AddFanSolid(sink, new List<Point3d> { a1, b2, b1, a2 },
                Math.Min(za, zb) - thk, Math.Max(za, zb), tol);
        }
    }

    /// <summary>A monolithic step: the band between the level top (zTop) and
    /// a soffit that slopes from zSoffitBack to zSoffitFront, built facet by
    /// facet. Any facet that can't be joined falls back to a flat extrusion.</summary>
    static void AddMonoWedge(List<Brep> sink, Curve leg, double sA, double sB,
        double half, double legLen, double zTop, double zSoffitBack,
        double zSoffitFront, bool trueArc, double tol)
    {
        // Nothing is built unless the top lies above the soffit at both ends.
        if (zTop - Math.Max(zSoffitBack, zSoffitFront) < 1e-9) return;
        int nseg = NFacets(leg, sA, sB, half, legLen, tol);
        for (int k = 0; k < nseg; k++)
        {
            double a = (double)k / nseg, b = (double)(k + 1) / nseg;
            double ta = sA + (sB - sA) * a, tb = sA + (sB - sA) * b;
            double zs_a = zSoffitBack + (zSoffitFront - zSoffitBack) * a;
            double zs_b = zSoffitBack + (zSoffitFront - zSoffitBack) * b;
            if (AddWedge6(sink, leg, ta, tb, half, -half, legLen,
                    zTop, zTop, zs_a, zs_b, trueArc, tol))
                continue;
            if (!Band(leg, ta, half, legLen, out Point3d a1, out Point3d a2)) continue;
            if (!Band(leg, tb, half, legLen, out Point3d b2, out Point3d b1)) continue;
            AddFanSolid(sink, new List<Point3d> { a1, b2, b1, a2 },
                Math.Min(zs_a, zs_b), zTop, tol);
        }
    }

    /// <summary>One closed wedge prism between facets sA → sB at two lateral
    /// offsets: 4 ruled surfaces (arcs when trueArc) + 2 end caps, joined.
    /// False when the faces don't join into one valid solid.</summary>
    static bool AddWedge6(List<Brep> sink, Curve leg,
        double sA, double sB, double offIn, double offOut, double legLen,
        double zTopA, double zTopB, double zBotA, double zBotB, bool trueArc, double tol)
    {
        Point3d Z(Point3d q, double zz) => new Point3d(q.X, q.Y, zz);
        double sM = (sA + sB) * 0.5;
        if (!EdgeAt(leg, sA, offIn, legLen, out Point3d a0)) return false;
        if (!EdgeAt(leg, sA, offOut, legLen, out Point3d a1)) return false;
        if (!EdgeAt(leg, sM, offIn, legLen, out Point3d m0)) return false;
        if (!EdgeAt(leg, sM, offOut, legLen, out Point3d m1)) return false;
        if (!EdgeAt(leg, sB, offIn, legLen, out Point3d b0)) return false;
        if (!EdgeAt(leg, sB, offOut, legLen, out Point3d b1)) return false;
        double zTopM = 0.5 * (zTopA + zTopB);
        double zBotM = 0.5 * (zBotA + zBotB);

        Curve Edge(Point3d pa, Point3d pm, Point3d pb, double za, double zm, double zb)
            => trueArc
                ? ArcOrLine(Z(pa, za), Z(pm, zm), Z(pb, zb))
                : new LineCurve(Z(pa, za), Z(pb, zb));
        var faces = new List<Brep>();
        void Face(Curve c0, Curve c1)
        {
            var f = Brep.CreateFromLoft(new Curve[] { c0, c1 },
                Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (f != null) faces.AddRange(f);
        }
        Curve tI = Edge(a0, m0, b0, zTopA, zTopM, zTopB);
        Curve tO = Edge(a1, m1, b1, zTopA, zTopM, zTopB);
        Curve bI = Edge(a0, m0, b0, zBotA, zBotM, zBotB);
        Curve bO = Edge(a1, m1, b1, zBotA, zBotM, zBotB);
        Face(tI, tO);   // top
        Face(bI, bO);   // bottom
        Face(tI, bI);   // inner side
        Face(tO, bO);   // outer side
        var c0a = new LineCurve(Z(a0, zTopA), Z(a1, zTopA));
        var c0b = new LineCurve(Z(a0, zBotA), Z(a1, zBotA));
        Face(c0a, c0b); // start cap
        var c1a = new LineCurve(Z(b0, zTopB), Z(b1, zTopB));
        var c1b = new LineCurve(Z(b0, zBotB), Z(b1, zBotB));
        Face(c1a, c1b); // end cap
        // All six lofts are required; any failed loft sends the caller to its fallback.
        if (faces.Count != 6) return false;
        var joined = Brep.JoinBreps(faces, tol);
        // Only a single, valid, closed solid is accepted.
        if (joined != null && joined.Length == 1 && joined[0].IsValid && joined[0].IsSolid)
        {
            sink.Add(joined[0]);
            return true;
        }
        return false;
    }

    /// <summary>Facet count for arc-following emits: at least one facet per
    /// half-width of arc, and where the path's tangent turns, enough facets
    /// that each turns by at most 12°.</summary>
    static int NFacets(Curve leg, double sA, double sB, double half, double legLen, double tol)
    {
        double arc = Math.Abs(sB - sA);
        // There is at least one facet per half-width of arc: 2000 of arc with half 600 needs 4. A
        // tangent turning 90° between the ends needs ceil(90 / 12) = 8, so 8 facets are used. Only
        // the end tangents are compared, so a turn that reverses within the span is not counted.
        int nseg = Math.Max(1, (int)Math.Ceiling(arc / Math.Max(half, tol)));
        Vector3d ta = TangentAtArc(leg, sA, legLen);
        Vector3d tb = TangentAtArc(leg, sB, legLen);
        if (ta.Unitize() && tb.Unitize())
        {
            double ang = Vector3d.VectorAngle(ta, tb);
            int required = Math.Max(1, (int)Math.Ceiling(ang / RhinoMath.ToRadians(12.0)));
            return Math.Max(nseg, required);
        }
        return nseg;
    }

    /// <summary>Path tangent at arc position s, restricted to leg arc length.</summary>
    static Vector3d TangentAtArc(Curve leg, double s, double legLen)
    {
        // Positions are clamped to the leg. When LengthParameter fails, the parameter is taken
        // proportionally across the domain, which only approximates arc length.
        double sq = Math.Max(0, Math.Min(legLen, s));
        if (!leg.LengthParameter(sq, out double pq))
        {
            var dom = leg.Domain;
            pq = dom.ParameterAt(legLen > 0 ? sq / legLen : 0);
        }
        return leg.TangentAt(pq);
    }

    /// <summary>Point at arc position s lateral-offset horizontally from the
    /// path by `off` (signed: + = path-left).</summary>
    static bool EdgeAt(Curve leg, double s, double off, double legLen, out Point3d pt)
    {
        pt = Point3d.Origin;
        double sq = Math.Max(0, Math.Min(legLen, s));
        if (!leg.LengthParameter(sq, out double pq))
        {
            var dom = leg.Domain;
            pq = dom.ParameterAt(legLen > 0 ? sq / legLen : 0);
        }
        Point3d cp = leg.PointAt(pq);
        if (!SideOf(leg.TangentAt(pq), out Vector3d _, out Vector3d left)) return false;
        pt = cp + left * off;
        return true;
    }

    /// <summary>Side stringers on both edges between sA and sB, tops sloping
    /// from topA to topB, as nseg wedge pieces per side.</summary>
    static void EmitSideStringers(ZStairEngine.Result res, Curve leg,
        double sA, double sB, double half, double legLen,
        double topA, double topB, int nseg, double sthk, double sdep, bool trueArc, double tol)
    {
        nseg = Math.Max(1, nseg);
        for (int k = 0; k < nseg; k++)
        {
            double a = (double)k / nseg, b = (double)(k + 1) / nseg;
            double ta = sA + (sB - sA) * a, tb = sA + (sB - sA) * b;
            double za = topA + (topB - topA) * a, zb = topA + (topB - topA) * b;
            // The stringers lie outside the clear band: the left one from half to half + sthk, the
            // right one from −half to −half − sthk.
            AddWedge6(res.Stringers, leg, ta, tb, half + sthk, half, legLen,
                za, zb, za - sdep, zb - sdep, trueArc, tol);
            AddWedge6(res.Stringers, leg, ta, tb, -half, -half - sthk, legLen,
                za, zb, za - sdep, zb - sdep, trueArc, tol);
        }
    }

    /// <summary>Stringers under a flight: one sloped piece per riser, each
    /// rising one riser over its share of the run.</summary>
    static void EmitFlightStringers(ZStairEngine.Result res, Curve leg,
        double sA, double sB, double half, double legLen,
        double zEntry, double zExit, double r, ZStairParams p, double sdep, bool trueArc, double tol)
    {
        double sthk = p.StringerThick;
        if (!p.Stringer || sthk <= 1e-6 || sdep <= 1e-6 || sB - sA <= tol) return;
        // There is one piece per riser of the flight's rise, and at least one piece.
        int steps = Math.Max(1, (int)Math.Round((zExit - zEntry) / Math.Max(r, 1e-9)));
        double step = (sB - sA) / steps;
        for (int k = 0; k < steps; k++)
        {
            double a = sA + step * k, b = sA + step * (k + 1);
            int nseg = NFacets(leg, a, b, half, legLen, tol);
            // The tops of piece k run from one to two risers above its step's entry level.
            // Example: r 175 with entry 0 gives a first piece from 175 to 350.
            double topA = zEntry + (k + 1) * r;
            double topB = zEntry + (k + 2) * r;
            EmitSideStringers(res, leg, a, b, half, legLen, topA, topB, nseg, sthk, sdep, trueArc, tol);
        }
    }

    /// <summary>Level stringers along both edges of a landing, one riser above
    /// the landing top.</summary>
    static void EmitLandingStringers(ZStairEngine.Result res, Curve leg,
        double sStart, double sEnd, double half, double legLen,
        double z, double r, ZStairParams p, double sdep, bool trueArc, double tol)
    {
        double sthk = p.StringerThick;
        if (!p.Stringer || sthk <= 1e-6 || sdep <= 1e-6 || sEnd - sStart <= tol) return;
        int nseg = NFacets(leg, sStart, sEnd, half, legLen, tol);
        double top = z + r;
        EmitSideStringers(res, leg, sStart, sEnd, half, legLen, top, top, nseg, sthk, sdep, trueArc, tol);
    }

    /// <summary>Stringer planks along the two outer edges of a corner landing
    /// polygon (quad[0]→quad[1]→quad[2]), each set outward from quad[3].</summary>
    static void AddCornerStringer(List<Brep> sink, Point3d[] quad, double topZ,
        double sthk, double sdep, double tol)
    {
        if (quad.Length != 4 || sthk <= 1e-6 || sdep <= 1e-6) return;
        Point3d inner = quad[3];
        void Plank(Point3d a, Point3d b)
        {
            Vector3d dir = b - a;
            dir.Z = 0;
            if (!dir.Unitize()) return;
            Vector3d side = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            if (!side.Unitize()) return;
            // side is flipped to point away from quad[3], the inside corner, so the plank sits
            // outside the landing.
            if (side * (a - inner) < 0) side = -side;
            var footprint = new List<Point3d> { a, b, b + side * sthk, a + side * sthk };
            AddFanSolid(sink, footprint, topZ - sdep, topZ, tol);
        }
        Plank(quad[0], quad[1]);
        Plank(quad[1], quad[2]);
    }

    /// <summary>Left and right band edge points at arc position s, ±half
    /// from the path.</summary>
    static bool Band(Curve leg, double s, double half, double legLen,
        out Point3d L, out Point3d R)
    {
        L = R = Point3d.Origin;
        double sq = Math.Max(0, Math.Min(legLen, s));
        if (!leg.LengthParameter(sq, out double pq))
        {
            var dom = leg.Domain;
            pq = dom.ParameterAt(legLen > 0 ? sq / legLen : 0);
        }
        Point3d p = leg.PointAt(pq);
        if (!SideOf(leg.TangentAt(pq), out Vector3d _, out Vector3d left)) return false;
        L = p + left * half;
        R = p - left * half;
        return true;
    }

    /// <summary>A landing slab along the path between sStart and sEnd, top
    /// at z, of thickness thk.</summary>
    static void EmitFlightLanding(ZStairEngine.Result res, Curve leg, double sStart, double sEnd, double half, double z,
        double thk, bool trueArc, double tol)
    {
        EmitBand(res.Landings, leg, sStart, sEnd, half, leg.GetLength(),
            z - Math.Max(thk, 1e-6), z, trueArc, tol);
    }

    /// <summary>A full-width band of the path between sA and sB, extruded
    /// from zLo to zHi; with trueArc the sides are arcs, otherwise polylines.</summary>
    static void EmitBand(List<Brep> sink, Curve leg,
        double sA, double sB, double half, double legLen,
        double zLo, double zHi, bool trueArc, double tol)
    {
        if (trueArc) { AddArcFanSolid(sink, leg, sA, sB, half, legLen, zLo, zHi, tol); return; }
        int nseg = NFacets(leg, sA, sB, half, legLen, tol);
        var L = new List<Point3d>();
        var R = new List<Point3d>();
        for (int k = 0; k <= nseg; k++)
        {
            double s = sA + (sB - sA) * k / nseg;
            // A failed sample skips both sides together, so L and R stay paired.
            if (Band(leg, s, half, legLen, out Point3d lp, out Point3d rp))
            {
                L.Add(lp);
                R.Add(rp);
            }
        }
        if (L.Count < 2) return;
        // Reversing R closes the outline: forward along the left edge, then back along the right
        // edge.
        R.Reverse();
        var fp = new List<Point3d>(L); fp.AddRange(R);
        AddFanSolid(sink, fp, zLo, zHi, tol);
    }

    /// <summary>A band between sA and sB whose two sides are three-point arcs,
    /// closed by straight ends and extruded from zLo to zHi.</summary>
    static void AddArcFanSolid(List<Brep> sink, Curve leg,
        double sA, double sB, double half, double legLen, double zLo, double zHi, double tol)
    {
        double zMin = Math.Min(zLo, zHi);
        Point3d Z(Point3d q) => new Point3d(q.X, q.Y, zMin);
        double zMax = Math.Max(zLo, zHi);
        if (zMax - zMin < 1e-9) return;
        double sMid = (sA + sB) * 0.5;
        if (!Band(leg, sA, half, legLen, out Point3d L0, out Point3d R0)) return;
        if (!Band(leg, sMid, half, legLen, out Point3d Lm, out Point3d Rm)) return;
        if (!Band(leg, sB, half, legLen, out Point3d L1, out Point3d R1)) return;
        L0 = Z(L0); Lm = Z(Lm); L1 = Z(L1);
        R0 = Z(R0); Rm = Z(Rm); R1 = Z(R1);
        Curve arcL = ArcOrLine(L0, Lm, L1);
        // This arc is built from R1 back to R0, so the rim runs L0 → L1 → R1 → R0 without a break.
        Curve arcR = ArcOrLine(R1, Rm, R0);
        var rim = new PolyCurve();
        rim.Append(arcL);
        rim.Append(new LineCurve(L1, R1));
        rim.Append(arcR);
        rim.Append(new LineCurve(R0, L0));
        if (!rim.IsClosed)
            rim.MakeClosed(Math.Max(tol, 1e-6));
        if (!rim.IsClosed) return;
        // Ensure counter-clockwise orientation so the extrusion points up.
        if (rim.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise)
            rim.Reverse();
        var extrusion = Extrusion.Create(rim, zMax - zMin, true);
        var brep = extrusion?.ToBrep();
        if (brep != null)
        {
            sink.Add(brep);
            return;
        }
        // Extrusion failed - fall back to a planar brep.
        var planar = Brep.CreatePlanarBreps(rim, Math.Max(zMax - zMin, 1e-6));
        if (planar != null && planar.Length > 0) sink.Add(planar[0]);
    }

    static Curve ArcOrLine(Point3d p0, Point3d pm, Point3d p1)
    {
        var arc = new Arc(p0, pm, p1);
        // Three collinear points give no valid arc. They, and near-zero or huge radii, fall back
        // to a straight line.
        return arc.IsValid && arc.Radius is > 1e-6 and < 1e12
            ? new ArcCurve(arc)
            : new LineCurve(p0, p1);
    }

    /// <summary>A corner landing: the polygon extruded down from z by thk.</summary>
    static void AddLandingPolygon(List<Brep> sink, Point3d[] corners, double z,
        double thk, double tol)
    {
        AddFanSolid(sink, corners, z - Math.Max(thk, 1e-6), z, tol);
    }

    /// <summary>Extrude a plan footprint (Z ignored) from zLo to zHi; near-
    /// duplicate points are dropped and the outline is oriented
    /// counter-clockwise before extruding.</summary>
    static void AddFanSolid(List<Brep> sink, IList<Point3d> footprintXY,
        double zLo, double zHi, double tol)
    {
        if (footprintXY.Count < 3) return;
        double lo = Math.Min(zLo, zHi), hi = Math.Max(zLo, zHi);
        if (hi - lo < 1e-9) return;
        var pts = new List<Point3d>();
        foreach (var p in footprintXY)
        {
            var q = new Point3d(p.X, p.Y, lo);
            // Only consecutive near-duplicates are dropped, using a distance of at least 1e-6.
            if (pts.Count > 0 && pts[^1].DistanceTo(q) <= Math.Max(1e-6, tol)) continue;
            pts.Add(q);
        }
        if (pts.Count < 3) return;
        // The first point is repeated to close the polyline.
        pts.Add(pts[0]);
        var poly = new Polyline(pts).ToPolylineCurve();
        if (poly == null || !poly.IsClosed) return;
        if (poly.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise) poly.Reverse();
        var extrusion = Extrusion.Create(poly, hi - lo, true);
        var brep = extrusion?.ToBrep();
        if (brep != null) { sink.Add(brep); return; }
        var planar = Brep.CreatePlanarBreps(poly, Math.Max(hi - lo, 1e-6));
        if (planar != null && planar.Length > 0) sink.Add(planar[0]);
    }

    /// <summary>Remove the part of every brep that lies below floorZ by a
    /// boolean difference with a box covering all breps below that level.
    /// Breps the boolean fails on are kept whole.</summary>
    static List<Brep> CutBelowZ(List<Brep> src, double floorZ, double tol)
    {
        var kept = src.Where(b => b != null).ToList();
        // When nothing reaches below the floor, the list is returned without any boolean.
        if (!kept.Any(b => b.GetBoundingBox(false).Min.Z < floorZ - tol))
            return kept;

        var bounds = BoundingBox.Empty;
        foreach (var b in kept) bounds.Union(b.GetBoundingBox(false));
        // The box overhangs everything by at least one unit, or 1% of the diagonal, and its top is
        // exactly at floorZ.
        double pad = Math.Max(1.0, bounds.Diagonal.Length * 0.01);
        var box = new Box(Plane.WorldXY,
            new Interval(bounds.Min.X - pad, bounds.Max.X + pad),
            new Interval(bounds.Min.Y - pad, bounds.Max.Y + pad),
            new Interval(bounds.Min.Z - pad, floorZ));
        Brep cutter = box.IsValid ? box.ToBrep() : null;
        if (cutter == null) return kept;

        var result = new List<Brep>();
        foreach (var b in kept)
        {
            if (b.GetBoundingBox(false).Min.Z >= floorZ - tol)
            {
                result.Add(b);
                continue;
            }
            Brep[] parts = Brep.CreateBooleanDifference(b, cutter, tol);
            if (parts != null && parts.Length > 0) result.AddRange(parts);
            else result.Add(b);
        }
        return result;
    }

    /// <summary>Offset the flight centreline by ±shift and keep the offset
    /// whose curve passes closest to the start point shifted to the left by
    /// shift.</summary>
    static Curve OffsetCenterline(Curve curve, double shift, double tol)
    {
        if (Math.Abs(shift) < tol) return curve;
        Vector3d tang = curve.TangentAtStart;
        Vector3d side = Vector3d.CrossProduct(Vector3d.ZAxis, tang);
        // A vertical start tangent has no plan side. Returning null makes the caller keep the
        // unshifted leg.
        if (!side.Unitize()) return null;       // planar path assumed
        Point3d desired0 = curve.PointAtStart + side * shift;
        // Both signs are tried, and the result nearest the point shifted to path-left is kept, so
        // the sign convention of Curve.Offset does not matter.
        Curve pos = TryOffsetLongest(shift, curve, tol);
        Curve neg = TryOffsetLongest(-shift, curve, tol);
        Curve chosen = (OffsetStartDist(pos, desired0) <= OffsetStartDist(neg, desired0)) ? pos : neg;
        if (chosen is null || !chosen.IsValid) return null;
        return chosen;
    }

    /// <summary>Parameters of the curve's G1 discontinuities where the tangent
    /// turns more sharply than the corner threshold (dot product below
    /// cornerCos).</summary>
    static List<double> CornerSplitParams(Curve curve, double cornerCos, double tol)
    {
        var boundaries = new List<double>();
        if (cornerCos < -1.0) return boundaries;
        var dom = curve.Domain;
        double s = dom.T0;
        int guard = 0;
        // The guard caps the scan at 10000 discontinuities.
        while (guard++ < 10000 &&
               curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, s, dom.T1, out double next))
        {
            // Tangents are sampled just either side of the break. A dot product below cornerCos
            // means a turn sharper than the corner angle. Example at 30°: a 45° kink (dot ≈ 0.707)
            // splits, while a 20° kink (dot ≈ 0.940) does not.
            double e1 = (dom.T1 - dom.T0) * 1e-6 + tol;
            Vector3d before = curve.TangentAt(Math.Max(dom.T0, next - e1));
            Vector3d after = curve.TangentAt(Math.Min(dom.T1, next + e1));
            if (before.Unitize() && after.Unitize() && (before * after) < cornerCos)
                boundaries.Add(next);
            s = next;
        }
        return boundaries;
    }

    /// <summary>Split the path at the given parameters, returning at least
    /// one segment.</summary>
    static List<Curve> SplitAtParams(Curve curve, List<double> paramsIn, double tol)
    {
        var result = new List<Curve> { curve };
        var dom = curve.Domain;
        double eps = dom.Length * 1e-6 + tol;
        // Splits within eps of either end would make sliver legs, so they are dropped.
        var sorted = paramsIn.Where(t => t > dom.T0 + eps && t < dom.T1 - eps).OrderBy(t => t).ToList();
        // Dedupe near-equal split params so the split doesn't spawn
        // degenerate zero-length segments.
        var cleaned = new List<double>();
        foreach (double t in sorted)
            if (cleaned.Count == 0 || t - cleaned[^1] > eps) cleaned.Add(t);
        if (cleaned.Count == 0) return result;
        var pieces = curve.Split(cleaned);
        // If splitting fails, the whole curve comes back as a single leg.
        if (pieces == null || pieces.Length == 0) return result;
        return pieces.ToList();
    }

    static void ValidateCodeByCrv(ZStairEngine.Result res, ZStairParams p, double r, double going,
        StairCodeProfile code, double tol)
    {
        if (code == null) return;
        string name = code.Name;
        // Each limit is checked only when it is set above tol, so a zero value disables it.
        if (code.RiserMax > tol && r > code.RiserMax + tol)
            res.Warnings.Add($"[{name}] riser R={r:0.#} exceeds max {code.RiserMax:0.#}.");
        if (code.RiserMin > tol && r < code.RiserMin - tol)
            res.Warnings.Add($"[{name}] riser R={r:0.#} below min {code.RiserMin:0.#}.");
        if (code.GoingMin > tol && going < code.GoingMin - tol)
            res.Warnings.Add($"[{name}] going G={going:0.#} below min {code.GoingMin:0.#}.");
        if (code.WidthMin > tol && p.Width < code.WidthMin - tol)
            res.Warnings.Add($"[{name}] width W={p.Width:0.#} below min {code.WidthMin:0.#}.");
        if (code.TwoRGMin > tol && code.TwoRGMax > tol)
        {
            // Example: r 175 with going 280 gives 2R+G = 630.
            double twoRG = 2 * r + going;
            if (twoRG < code.TwoRGMin - tol || twoRG > code.TwoRGMax + tol)
                res.Warnings.Add($"[{name}] 2R+G={twoRG:0.#} should be {code.TwoRGMin:0.#}–{code.TwoRGMax:0.#}.");
        }
    }

    /// <summary>Offset the curve by dist in the world XY plane and return the
    /// longest joined result, or null when nothing longer than tol comes
    /// out.</summary>
    static Curve TryOffsetLongest(double dist, Curve curve, double tol)
    {
        Curve[] offs = curve.Offset(Plane.WorldXY, dist, tol, CurveOffsetCornerStyle.Sharp);
        if (offs is null || offs.Length == 0)
            return null;

        // If joining returns null, the raw offset pieces are used instead.
        Curve[] ribbons = Curve.JoinCurves(offs, Math.Max(tol, 1e-6)) ?? offs;
        if (ribbons.Length == 0)
            return null;

        var ribbon = ribbons[0];
        double bestLen = ribbon.GetLength();
        for (int i = 1; i < ribbons.Length; i++)
        {
            double len = ribbons[i].GetLength();
            if (len > bestLen)
            {
                bestLen = len;
                ribbon = ribbons[i];
            }
        }
        if (bestLen > tol)
            return ribbon;
        return null;
    }

    /// <summary>Distance from a curve to a desired anchor point; MaxValue for
    /// a missing curve.</summary>
    static double OffsetStartDist(Curve c, Point3d desired0)
    {
        if (c is null) return double.MaxValue;
        // This measures to the nearest point anywhere on the curve, not to its start.
        c.ClosestPoint(desired0, out double s0);
        return c.PointAt(s0).DistanceTo(desired0);
    }
}
