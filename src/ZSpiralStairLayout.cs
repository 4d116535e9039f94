using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Result of generating a spiral stair.</summary>
    public class SpiralStairPlan
    {
        /// <summary>Total risers over all storeys.</summary>
        public int N;
        /// <summary>First storey's riser height (== StoreyR[0]); legacy single-value view.</summary>
        public double R;
        /// <summary>Walkline radius (where users walk; holds the going).</summary>
        public double WalklineRadius;
        /// <summary>Rotation per trimmed tread going [rad] — first storey.</summary>
        public double DThetaGoing;
        /// <summary>Inner-arc length of the going [mm] — first storey.</summary>
        public double ActualGoing;
        /// <summary>Rotation per riser thickness [rad].</summary>
        public double DThetaRiser;
        /// <summary>Rotation per nosing extent [rad].</summary>
        public double DThetaNosing;
        /// <summary>+1 counter-clockwise, -1 clockwise.</summary>
        public double Sign;
        /// <summary>World Z of this spiral's floor (sum of the basement storeys).</summary>
        public double ZDatum;
        public List<ZWarning> Warnings = new List<ZWarning>();

        // --- Multi-storey. Index = storey, bottom -> top. ---
        /// <summary>Risers per storey.</summary>
        public int[] StoreyN = Array.Empty<int>();
        /// <summary>Riser height per storey [mm].</summary>
        public double[] StoreyR = Array.Empty<double>();
        /// <summary>Going rotation per storey [rad] without landings.</summary>
        public double[] StoreyDGoing = Array.Empty<double>();
        /// <summary>True when storeys use different riser heights.</summary>
        public bool RiserVaries;
        /// <summary>Half-angle taken by the platform at the inner radius [rad].</summary>
        public double Beta;
        /// <summary>Angle swept by the stair: 2π - 2·Beta [rad].</summary>
        public double Sweep;
        /// <summary>Solved inner radius r_in [mm].</summary>
        public double RIn;
        /// <summary>Radius actually solved for the going target — may exceed the manual Radius.</summary>
        public double SolvedRadius;
        /// <summary>Target inner-edge going [mm].</summary>
        public double SolvedGoing;
        /// <summary>Storey count.</summary>
        public int Floors = 1;

        // --- Per storey SEGMENT ---
        // A segment = a run of treads between landings. A storey with no landings is ONE
        // segment, and the per-storey data collapses to the shared going with rise R.
        /// <summary>Per storey: its segments' riser counts (sum == StoreyN[s]).</summary>
        public int[][] StoreySegRisers = Array.Empty<int[]>();
        /// <summary>Per storey: the going rotation shared by its segments [rad].</summary>
        public double[] StoreySegDGoing = Array.Empty<double>();
        /// <summary>Per storey: the rotation of each of its landings [rad] (0 if none).</summary>
        public double[] LandingDTheta = Array.Empty<double>();
    }

    /// <summary>Solves the spiral stair layout.
    /// Pure math - no Rhino UI.</summary>
    public static class ZSpiralStairLayout
    {
        /// <summary>
        /// Anchor frame from two edge points. Edge A = inner corner, Edge B = outer corner.
        /// The center sits <paramref name="centerOffset"/> off the midpoint, perpendicular to A→B.
        /// </summary>
        public static bool TryFrame(Point3d edgeA, Point3d edgeB, double centerOffset, bool flip,
            double tol, out Point3d center, out Vector3d refDir, out Vector3d perp)
        {
            // Outputs get defaults before any early return, so a false result still leaves center,
            // refDir and perp assigned.
            center = Point3d.Origin; refDir = Vector3d.XAxis; perp = Vector3d.YAxis;
            // Z is dropped so the frame stays horizontal even when the two edge points sit at
            // different heights.
            var d = new Vector3d(edgeB.X - edgeA.X, edgeB.Y - edgeA.Y, 0);
            // Points that coincide in plan, within tol, give no direction, so the frame is
            // rejected.
            if (d.Length <= tol || !d.Unitize()) return false;
            // Z × d turns d 90° counter-clockwise in plan, so perp points to the left of A→B until
            // flip is applied.
            perp = Vector3d.CrossProduct(Vector3d.ZAxis, d);
            if (!perp.Unitize()) return false;
            if (flip) perp = -perp;
            // The midpoint keeps the average Z of both edges, and the center inherits that height.
            var mid = new Point3d((edgeA.X + edgeB.X) / 2, (edgeA.Y + edgeB.Y) / 2, (edgeA.Z + edgeB.Z) / 2);
            // Example: A=(0,0), B=(1000,0) and offset 500 give center (500,500) with refDir +X.
            center = mid + perp * centerOffset;
            refDir = d;
            return true;
        }

        // ---- Going-target radius solve ----------------------------------------------
        // Going(inner) as a function of r. Inverse problem: find r with Going(r) = target.
        // Bisection (not closed-form) because the landing rebalance is far harder to invert
        // algebraically than to evaluate.

        /// <summary>Inner-edge going for radius <paramref name="rIn"/>.
        /// <paramref name="treads0"/> = storey-0 treads.</summary>
        private static double GoingAt(double rIn, double d, int treads0, ZSpiralStairParams p,
            StairCodeProfile code, double riser0, double walklineOffset, double tol,
            List<double> customHeights)
        {
            // The clamp keeps Asin defined when rounding pushes d/rIn just past 1.
            double qIn = Math.Clamp(d / rIn, -1.0, 1.0);
            // Example: d=500 and rIn=1000 give asin(0.5)=π/6, so sweep = 2π − π/3 ≈ 300°.
            double sweep = 2.0 * Math.PI - 2.0 * Math.Asin(qIn);
            // With no treads the going is 0, which stays below any positive target.
            if (treads0 <= 0) return 0;

            // Plain case: the sweep is shared evenly by the treads and measured as arc length at
            // rIn. Example: 300° over 15 treads at rIn=1000 gives about 349.
            if (!p.Landing || code == null)
                return sweep / treads0 * rIn;     // WYSIWYG path

            int eff = code.EffectiveMaxRisers(riser0, tol);
            // Risers are one more than treads.
            int ni = treads0 + 1;
            // A custom height counts only when it lies strictly inside storey 0's rise (0,
            // riser0·ni). This is the same test Generate uses, so the radius solved here matches
            // the build.
            bool hasCustom = customHeights != null
                             && customHeights.Any(h => h > tol && h < riser0 * ni - tol);
            // The code cap is not exceeded and there is nothing custom, so this storey gets no
            // landing.
            if (eff >= ni && !hasCustom)
                return sweep / treads0 * rIn;     // no landing on this storey → pure WYSIWYG

            // zEntry is 0 because storey 0 starts at the stair's floor.
            int[] groups = SplitLandingGroups(ni, eff, p.EvenLandings, riser0, 0,
                customHeights ?? new List<double>(), tol);
            int nL = groups.Length;
            // There is one landing between each pair of consecutive groups.
            int nSeg = nL - 1;
            if (nSeg <= 0) return sweep / treads0 * rIn;

            double rOut = rIn + p.Width;
            // The walkline is clamped to the outer edge, matching the clamp in Generate.
            double rWalk = Math.Min(rIn + walklineOffset, rOut);
            double dTR = p.RiserThick / rWalk;
            // Landing depth is never less than Width, and is raised to the code minimum when the
            // code sets one.
            double landDepth = code.LandingDepthMin > tol ? Math.Max(p.Width, code.LandingDepthMin) : p.Width;
            double dTL = landDepth / rWalk;
            // Each landing costs its depth angle plus one riser thickness, both taken at the
            // walkline radius.
            double stair = sweep - nSeg * dTL - nSeg * dTR;
            // Each group's top riser steps onto a landing or the floor rather than a tread, so
            // treads = risers − groups. Example: 18 risers in 2 groups gives 16 treads.
            int sumSegTreads = ni - nL;

            // If the landings use up the whole sweep, this falls back to the plain going, the same
            // fallback Generate takes when it skips landings.
            if (stair <= tol || sumSegTreads <= 0)
                return sweep / treads0 * rIn;     // WYSIWYG pinned (degenerate rebalance)

            // The remaining angle is split across the segment treads and converted to arc length
            // at rIn.
            return stair / sumSegTreads * rIn;
        }

        /// <summary>Bisect r so Going(r) == targetGoing. Returns false when the going
        /// is already exceeded at the smallest radius — caller pins and warns.</summary>
        private static bool TrySolveRadius(double targetGoing, double d, int treads0,
            ZSpiralStairParams p, StairCodeProfile code, double riser0, double walklineOffset,
            double tol, List<double> customHeights, out double rIn)
        {
            // Start just above d, grow the upper bound until it reaches the target, then bisect.
            double rMin = d * 1.000001 + 1e-9;        // r_in must clear d (asin argument <=1)
            // The out value is set first so the unreachable path returns the minimum radius.
            rIn = rMin;
            double Go(double r) => GoingAt(r, d, treads0, p, code, riser0, walklineOffset, tol, customHeights);
            // Bisection relies on the going rising with r: the sweep grows toward 2π and arc
            // length grows with r. If even the smallest radius meets the target, no radius can
            // bring the going down to it.
            if (Go(rMin) >= targetGoing) return false;   // unreachable

            // This first guess is generous because the total going cannot exceed sweep·r. The
            // doubling loop covers landing-heavy cases, and stops after 200 doublings.
            double hi = Math.Max(rMin * 2, targetGoing * treads0 + walklineOffset + 1.0);
            for (int i = 0; i < 200 && Go(hi) < targetGoing; hi *= 2, i++) { }

            // 100 halvings shrink the bracket far below double precision.
            for (int i = 0; i < 100; ++i)
            {
                double mid = 0.5 * (rMin + hi);
                // Invariant: Go(rMin) < target ≤ Go(hi).
                if (Go(mid) < targetGoing) rMin = mid; else hi = mid;
            }
            rIn = 0.5 * (rMin + hi);
            return true;
        }

        // ---- Core solve ---------------------------------------------------------

        // The platform takes the angle 2·Beta at the inner radius, the stair the rest:
        //   Beta = asin(PlatformWidth / (2·r_in))

        public static SpiralStairPlan Generate(ZSpiralStairParams p, double tol, double walklineOffset,
            StairCodeProfile code = null)
        {
            // Sign is always +1 here.
            var plan = new SpiralStairPlan { Sign = 1.0 };

            // The floor at tol keeps the riser-count division below from dividing by zero.
            double targetR = Math.Max(p.TargetRiser, tol);
            var storeys = p.ExpandStoreys();

            // Split EACH storey's rise into r = height/round(height/target), at least 2 risers.
            plan.Floors = storeys.Count;
            var ni = new int[storeys.Count];
            var ri = new double[storeys.Count];
            int nTotal = 0;
            for (int s = 0; s < storeys.Count; s++)
            {
                // Example: a 3000 storey at target 175 gives 17.14, which rounds to 17 risers of
                // 176.47. The minimum of 2 guarantees at least one tread.
                int n = Math.Max(2, (int)Math.Round(storeys[s] / targetR, MidpointRounding.AwayFromZero));
                ni[s] = n;
                ri[s] = storeys[s] / n;
                nTotal += n;
            }
            plan.StoreyN = ni;
            plan.StoreyR = ri;
            plan.N = nTotal;
            plan.R = ri[0];
            // Exact double comparison; storeys of equal height divide identically, so they count
            // as one value.
            plan.RiserVaries = ri.Distinct().Count() > 1;

            // At most Count−1 storeys can be basements, so at least one storey always starts at or
            // above the datum.
            int nBase = Math.Clamp(p.Basements, 0, Math.Max(0, storeys.Count - 1));
            plan.ZDatum = 0;
            // The datum is the total height of the basement storeys.
            for (int s = 0; s < nBase; s++) plan.ZDatum += storeys[s];

            // These early returns happen after the riser data is filled, so callers still see N
            // and R, but the angles stay 0.
            if (p.Width <= tol) { plan.Warnings.Add("Width must be greater than 0."); return plan; }
            if (p.Going <= tol) { plan.Warnings.Add("Going must be greater than 0."); return plan; }
            if (p.PlatformWidth <= tol) { plan.Warnings.Add("Platform W must be greater than 0."); return plan; }

            double d = p.PlatformWidth * 0.5;              // half landing width (chord)
            // Only storey 0 drives the radius solve. Other storeys share the same sweep, so their
            // going differs.
            int treads0 = Math.Max(1, ni[0] - 1);          // ni_0 - 1
            double riser0 = ri[0];
            // With landings off, custom heights are ignored everywhere below.
            var customHeights = p.Landing ? p.CustomLandingHeights : new List<double>();

            // Going TARGET solve: find r_in so the INNER-edge going hits the user's Going.
            // On failure (target unreachable), pin at the minimum radius and warn.
            double target = p.Going;
            // On failure rSolved holds the minimum radius from TrySolveRadius.
            if (!TrySolveRadius(target, d, treads0, p, code, riser0, walklineOffset, tol,
                customHeights, out double rSolved))
            {
                // Raising the radius to d + 2·tol makes the platform-fit check below pass, so the
                // pinned radius still builds.
                rSolved = Math.Max(rSolved, d + 2.0 * tol);   // clear the platform-fit tolerance
                plan.Warnings.Add($"Going={target:0.#} is too small for Platform W={p.PlatformWidth:0.#} - Radius pinned to its minimum {rSolved:0.#}.");
            }
            plan.SolvedRadius = rSolved;
            plan.SolvedGoing = target;   // nominal (= inner going at the solved radius)

            // The platform's half width must stay inside the solved inner radius.
            if (d >= rSolved - tol)
            {
                // Largest platform width that still fits: 2r - 2·tol.
                double widthFixed = Math.Max(tol, 2.0 * rSolved - tol * 2.0);
                plan.Warnings.Add($"Platform W={p.PlatformWidth:0.#} (= Width) is too wide for Radius={rSolved:0.#} - the platform's edge can't reach the inner circle. try Width below {widthFixed:0.#}.");
                // Returns with RIn, Beta and Sweep left at 0.
                return plan;
            }

            plan.RIn = rSolved;                                                        // inner going radius
            // Beta is half the plan angle that the platform chord takes at the inner radius.
            plan.Beta = Math.Asin(Math.Clamp(d / rSolved, -1.0, 1.0));
            plan.Sweep = 2.0 * Math.PI - 2.0 * plan.Beta;

            // Walkline radius: the going measure line. Clamp inside the outer edge so a
            // walkline offset can never push a tread outside the stair's Width.
            double rOut = rSolved + p.Width;
            double rWalk = rSolved + walklineOffset;
            if (rWalk > rOut - tol)
            {
                rWalk = rOut;
                plan.Warnings.Add("Walkline radius exceeds the outer edge (Width too narrow) - going measured at the outer edge instead.");
            }
            plan.WalklineRadius = rWalk;

            // Thickness becomes an angle as arc length over radius, taken at the walkline.
            plan.DThetaRiser = p.RiserThick / rWalk;
            plan.DThetaNosing = p.Nosing / rWalk;

            // Going per storey: sweep/(treads). Landing-split storeys override below.
            var thetaG = new double[storeys.Count];
            for (int s = 0; s < storeys.Count; s++)
                thetaG[s] = plan.Sweep / Math.Max(1, ni[s] - 1);
            plan.StoreyDGoing = thetaG;
            plan.DThetaGoing = thetaG[0];                                            // legacy = storey 0
            plan.ActualGoing = plan.DThetaGoing * rSolved;

            // Custom landings anchor to whichever storey contains their ABSOLUTE height.
            if (customHeights.Count > 0)
            {
                // Custom heights are absolute from the bottom storey's floor, basements included,
                // not from ZDatum.
                double zBase = 0;
                var orphans = new List<double>(customHeights);
                for (int s = 0; s < storeys.Count; s++)
                {
                    double zE = zBase, zX = zBase + storeys[s];
                    // A height is kept only when it is strictly inside a storey. A height on a
                    // boundary, or beyond the total rise, stays orphaned.
                    orphans.RemoveAll(h => h > zE + tol && h < zX - tol);
                    zBase = zX;
                }
                foreach (var oh in orphans)
                    plan.Warnings.Add($"Custom landing height {oh:0.#} does not fall inside a single storey - it may land on a storey boundary or outside the stair's rise range. Adjust the value.");
                if (orphans.Count > 0)
                {
                    // Abort the build (DThetaGoing = 0) with the warnings above.
                    plan.Warnings.Add("Build aborted - fix the custom landing height(s) above.");
                    // DThetaGoing = 0 is the abort signal for the build.
                    plan.DThetaGoing = 0;
                    return plan;
                }
            }

            // Per-storey landing split: cut at the code cap and at custom landings. A storey
            // that splits shares ONE going across all its segments.
            var segSplit = new int[storeys.Count][];
            var segDGoing = new double[storeys.Count];
            var landDTheta = new double[storeys.Count];
            // This is the running floor height of storey s, used to make custom heights
            // storey-relative.
            double zWalk = 0;
            for (int s = 0; s < storeys.Count; s++)
            {
                int n = ni[s];
                int treads = Math.Max(0, n - 1);
                double r = ri[s];
                double zEntry = zWalk;
                zWalk += storeys[s];
                // The same strict-interior test as the orphan check above.
                bool hasCustom = customHeights.Any(h => h > zEntry + tol && h < zEntry + storeys[s] - tol);

                if (!p.Landing || code == null || treads == 0)
                {
                    segSplit[s] = new[] { n };
                    segDGoing[s] = thetaG[s];
                    landDTheta[s] = 0;
                    continue;
                }
                // The code cap depends on this storey's own riser height.
                int eff = code.EffectiveMaxRisers(r, tol);
                if (eff >= n && !hasCustom)
                {
                    segSplit[s] = new[] { n };
                    segDGoing[s] = thetaG[s];
                    landDTheta[s] = 0;
                    continue;
                }

                // Passing zEntry turns absolute custom heights into this storey's riser indices.
                int[] groups = SplitLandingGroups(n, eff, p.EvenLandings, r, zEntry,
                    customHeights, tol);
                segSplit[s] = groups;
                int nL = groups.Length;
                int nSeg = nL - 1;

                // Split → SHARED going, re-derived.
                // Angles to subtract: nSeg landings at (width / walkline) + nSeg risers at (riserThick / walkline).
                double wTheta = (code.LandingDepthMin > tol
                    ? Math.Max(p.Width, code.LandingDepthMin) : p.Width) / rWalk;
                // Set before the degenerate check; the fallback below resets it to 0.
                landDTheta[s] = wTheta;
                // Example: a 300° sweep with 1 landing of 20° and a 1° riser leaves 279° for the
                // treads.
                double stairThetaS = plan.Sweep - nSeg * wTheta - nSeg * plan.DThetaRiser;

                if (stairThetaS <= tol)
                {
                    // All depth in landings → same going as a non-split storey.
                    segSplit[s] = new[] { n };
                    segDGoing[s] = thetaG[s];
                    landDTheta[s] = 0;
                    plan.Warnings.Add($"Storey {s + 1}: Landing W too wide for the {nSeg}-landing schedule required by code - landings skipped.");
                    continue;
                }
                // Treads = risers − groups, the same count GoingAt uses, so the build and the
                // radius solve agree.
                int segTreadsTotal = n - nL;
                segDGoing[s] = stairThetaS / Math.Max(1, segTreadsTotal);
            }
            plan.StoreySegRisers = segSplit;
            plan.StoreySegDGoing = segDGoing;
            plan.LandingDTheta = landDTheta;

            // Counted only when at least one storey actually split into segments.
            if (p.Landing && segSplit.Any(s => s.Length > 1))
                plan.Warnings.Add(ZWarning.Tip("Going re-derived to fit code-required landings into the fixed storey sweep."));
            if (ni.Distinct().Count() > 1)
                plan.Warnings.Add(ZWarning.Tip("Storeys have different riser counts - each sweeps the same angle, so their going differs."));

            return plan;
        }

        /// <summary>Split <paramref name="total"/> risers into <paramref name="parts"/> even groups.</summary>
        private static int[] SplitEven(int total, int parts) => ZStairSplitMath.SplitEven(total, parts);

        /// <summary>Greedy split: every group takes the cap (last group takes what's left).</summary>
        private static int[] SplitGreedy(int total, int parts, int cap)
        {
            // The array always has at least one slot. With parts ≤ 0 the loop never runs and the
            // result is {0}.
            var g = new int[Math.Max(1, parts)];
            int rem = total;
            for (int i = 0; i < parts; ++i)
            {
                int take = Math.Min(cap, rem);
                // The last group absorbs the remainder. Callers pass parts = ceil(total/cap), so
                // it stays within cap. Example: 17 risers, cap 12, 2 parts gives {12, 5}.
                if (i == parts - 1) take = rem;
                g[i] = take;
                rem -= take;
            }
            return g;
        }

        /// <summary>
        /// Split <paramref name="ni"/> risers into segments of ≤ <paramref name="effMax"/> by
        /// CUTTING at every custom landing height, so each landing sits on its nearest step.
        /// Heights are fractional riser indices relative to this storey's floor
        /// <paramref name="zEntry"/>. With no custom heights this is the plain auto-split.
        /// Segments longer than <paramref name="effMax"/> are split evenly or greedily.
        /// </summary>
        private static int[] SplitLandingGroups(int ni, int effMax, bool even,
            double r, double zEntry, List<double> customHeights, double tol)
        {
            // Strictly-interior cut indices from the custom landings. A height on a
            // storey boundary is skipped.
            var cutSet = new SortedSet<int>();
            if (customHeights != null)
            {
                foreach (double h in customHeights)
                {
                    // Example: h=1200 with zEntry=0 and r=176.47 gives 6.8, which cuts after riser
                    // 7.
                    double f = (h - zEntry) / r;                      // fractional riser idx
                    // Heights at this storey's floor or top create no cut.
                    if (f <= tol || f >= ni - tol) continue;          // boundary → skipped
                    int c = (int)Math.Round(f, MidpointRounding.AwayFromZero);
                    // The SortedSet keeps cuts ordered and merges heights that round to the same
                    // riser.
                    if (c > 0 && c < ni) cutSet.Add(c);
                }
            }

            // Segments between successive boundaries with natural auto-split.
            var bounds = new List<int> { 0 };
            bounds.AddRange(cutSet);
            // Bounds always run from 0 to ni, so the groups sum to ni.
            bounds.Add(ni);

            var allGroups = new List<int>();
            for (int seg = 0; seg < bounds.Count - 1; seg++)
            {
                int m = bounds[seg + 1] - bounds[seg];                // segment risers
                if (m <= effMax)
                {
                    allGroups.Add(m);
                    continue;
                }
                // Example: a 20-riser segment with effMax 12 becomes 2 groups, {10,10} when even
                // or {12,8} when greedy.
                int nLg = Math.Max(1, (int)Math.Ceiling((double)m / effMax));
                // SplitEven evenly; SplitGreedy packs to the real max (asymmetrical).
                var sub = even ? SplitEven(m, nLg) : SplitGreedy(m, nLg, effMax);
                allGroups.AddRange(sub);
            }
            return allGroups.ToArray();
        }
    }
}
