using System;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik;

// ═════════════════════════════════════════════════════════════════════════
//  Stair-by-region layout core: from a room region (ordered closed polyline)
//  + STRUCTURED params, lay out straight flights, landings and tread geometry
//  vertices in a local frame. Pure logic: no Rhino.Doc. Verification focus =
//  region containment; whatever does not fit -> warning.
//
//  Coordinate frame: U perpendicular to region edge[StartEdge], into the
//  interior (depth A); V along that edge (length B). Local z = up (multi-storey
//  rides each storey's own rise per flight).
// ═════════════════════════════════════════════════════════════════════════

/// <summary>Where a straight flight's path sits in the footprint.</summary>
public enum StairAlign { Left, Center, Right }

/// <summary>Stair shape: straight run, or 90° turns switchbacking across the footprint.
/// L = one 90° turn; U = 180° turn back up the neighbouring lane; Z = switchback lanes
/// side by side; C = runs around the sides of a central void.</summary>
public enum StairStyle { Straight, L, U, Z, C }

public static class ZStairByRegionLayout
{
    public static StairPlan Generate(Polyline region, ZStairParams p, double tol, StairCodeProfile code, bool enforce)
    {
        var plan = new StairPlan { Width = p.Width };
        // The target riser is floored at the tolerance so the divisions below never use zero or a
        // negative target.
        double targetR = System.Math.Max(p.TargetRiser, tol);
        var storeys = p.ExpandStoreys();
        plan.Floors = storeys.Count;
        double totalRise = storeys.Sum();
        // Riser count over all storeys, rounded half away from zero and never below 2. With a
        // total rise of 3000 and a target of 175, 3000/175 = 17.14 gives N = 17 and R = 176.5.
        // Multi-storey later replaces both with per-storey values.
        int N = System.Math.Max(2, (int)System.Math.Round(totalRise / targetR, MidpointRounding.AwayFromZero));
        plan.N = N; plan.R = totalRise / N;

        // Checked after N and R are set, so an early-returned plan still reports the riser split.
        if (p.Going <= tol || p.Width <= tol) { plan.Warnings.Add("Going / Width must be greater than 0."); return plan; }
        if (!TryFrame(region, p.StartEdge, tol, out Plane fr, out double lenA, out double lenB))
        { plan.Warnings.Add("Region must be a closed planar curve."); return plan; }
        plan.Frame = fr; plan.RegionU = lenA; plan.RegionV = lenB;

        // Code riser cap per flight.
        int effMax = (code != null && enforce) ? code.EffectiveMaxRisers(plan.R, tol) : int.MaxValue;
        plan.MaxRisersPerFlight = effMax;
        // The flight cap counts treads. A flight of t treads climbs t + 1 risers, so a code limit
        // of effMax risers allows effMax − 1 treads, and never fewer than one. int.MaxValue means
        // no cap and passes through untouched.
        int cap = effMax == int.MaxValue ? int.MaxValue : System.Math.Max(1, effMax - 1);

        // Every follow-up landing must clear the code's landing depth minimum.
        double land = (code != null && code.LandingDepthMin > tol) ? System.Math.Max(p.Width, code.LandingDepthMin) : p.Width;
        bool snap = p.Snap;
        // Stringers run along each side of every flight — pull the flight's
        // run + stack lanes inward by the stringer thickness so nothing overhangs.
        double strMargin = StringerMargin(p);

        // ─── 上下樓 / Multi-storey: N flights folded by direction ───
        if (storeys.Count > 1)
        {
            // In snap mode the frame is pushed one landing depth along U, so each storey's floor
            // landing (u from −uBase to 0) stays inside the region. The usable depth passed on
            // shrinks by the same amount.
            double uBase = snap ? land : 0;
            Plane frMs = (uBase > 0 || strMargin > 0) ? new Plane(fr.PointAt(uBase, strMargin, 0), fr.XAxis, fr.YAxis) : fr;
            var b = new Builder(frMs, p.Width, p.Going, land, cap, p.EvenLandings);
            bool wantsCustom = p.Style == StairStyle.L && p.CustomLandingHeights.Count > 0;
            var unmatchedHeights = new System.Collections.Generic.List<double>();
            int total = MultiStorey(b, p, storeys, targetR, lenA - uBase - strMargin, lenB - 2 * strMargin,
                code, enforce, tol, p.Style, uBase,
                wantsCustom ? p.CustomLandingHeights : null, unmatchedHeights);
            plan.Flights = b.Flights; plan.Landings = b.Landings;
            plan.N = total;
            plan.RiserVaries = storeys.Distinct().Count() > 1;
            // The reported riser is the first storey's. RiserVaries flags that other storeys use a
            // different one.
            plan.R = storeys[0] / System.Math.Max(2, (int)System.Math.Round(storeys[0] / targetR, MidpointRounding.AwayFromZero));
            // Wall/door height datum = sum of the basement storeys (z below this is
            // buried; each flight keeps its own local z 0 so its underside is unchanged).
            int basements = System.Math.Clamp(p.Basements, 0, storeys.Count - 1);
            // The clamp keeps at least one storey above the datum, and a negative basement count
            // means none.
            plan.ZDatum = storeys.Take(basements).Sum();
            if (p.Style == StairStyle.Straight) plan.Warnings.Add("Straight can't stack - multi-storey uses a switchback fold.");
            if (wantsCustom)
            {
                foreach (double ch in unmatchedHeights)
                    plan.Warnings.Add($"Custom landing height {ch:0.#} does not fall inside a wall run - it may land in a corner, an existing landing, or outside the stair's rise range. Adjust the value.");
            }
            else if (p.Style != StairStyle.L && p.CustomLandingHeights.Count > 0)
            {
                plan.Warnings.Add("At Height landings aren't supported for this multi-storey style - only L honors custom landing heights in multi-storey mode.");
            }
            if (snap)
            {
                if (code != null && code.WidthMin > tol && p.Width < code.WidthMin - tol)
                    plan.Warnings.Add(ZWarning.Tip($"[Egress] width {p.Width:0.#} below code egress minimum {code.WidthMin:0.#}."));
            }
            // Builder coordinates are relative to the shifted frame, so uBase and the stringer
            // margin are added back here to measure against the unshifted region.
            FinishContainment(plan, b, fr, lenA, lenB, tol, uBase, 0, strMargin, strMargin);
            return plan;
        }

        Plane frm = strMargin > 0 ? new Plane(fr.PointAt(0, strMargin, 0), fr.XAxis, fr.YAxis) : fr;
        double innerA = lenA - strMargin, innerB = lenB - 2 * strMargin;
        var bld = new Builder(frm, p.Width, p.Going, land, cap, p.EvenLandings);
        bool supportsCustom = p.Style == StairStyle.Straight || p.Style == StairStyle.L;
        // Custom heights reach the builder before any run is built, so its running riser count
        // starts at 0.
        if (supportsCustom)
            bld.SetCustomHeights(p.CustomLandingHeights, plan.R);
        else if (p.CustomLandingHeights.Count > 0)
            plan.Warnings.Add($"At Height landings aren't supported for {p.Style} - only Straight and L honor custom landing heights. The code cap's own landings still apply.");
        switch (p.Style)
        {
            case StairStyle.Straight: bld.Run(true, 0, SnapLat(p.Align, p.Width, innerB, p.Snap), 1, N, true); break;
            case StairStyle.L:        BuildL(bld, p, innerA, innerB, N); break;
            case StairStyle.U:        BuildSwitchback(bld, p, innerA, innerB, N, effMax, true, code); break;
            case StairStyle.Z:        BuildSwitchback(bld, p, innerA, innerB, N, effMax, false, code); break;
            case StairStyle.C:        BuildC(bld, p, innerA, innerB, N, plan.Warnings); break;
        }
        if (supportsCustom)
        {
            foreach (double ch in bld.UnmatchedCustomHeights)
                plan.Warnings.Add($"Custom landing height {ch:0.#} does not fall inside a single flight - it may land in a corner, an existing landing, or outside the stair's rise range. Adjust the value.");
        }
        if (p.Style != StairStyle.C) bld.ArrivalLanding(innerA, innerB);   // 出桿 at the tail (C already ends across the width)
        plan.Flights = bld.Flights; plan.Landings = bld.Landings;

        // A snapped U well needs two lane widths across. This floor feeds the containment box, so
        // a region that is too narrow fails the fit.
        double needV = (p.Style == StairStyle.U && p.Snap) ? 2 * p.Width : 0;
        if (needV > innerB + tol)
            plan.Warnings.Add($"Region width {lenB:0.#} < 2×stair width {2 * p.Width:0.#} - can't open a U well.");
        // The single-storey frame is shifted only along V, so uBase is 0 and vBase is the stringer
        // margin.
        FinishContainment(plan, bld, fr, lenA, lenB, tol, 0d, needV, strMargin, strMargin);
        return plan;
    }

    /// <summary>Stringer pull-back, uniform on every side: the stringer
    /// thickness. Returns 0 when there's no stringer / thickness / depth.</summary>
    private static double StringerMargin(ZStairParams p)
        => (p.Stringer && p.StringerThick > 1e-6 && p.StringerDepth > 1e-6)
            ? p.StringerThick
            : 0.0;

    /// <summary>Containment of the built stair in the region (A × B); sets the needed size,
    /// the fit flag and the suggested box corners.</summary>
    private static void FinishContainment(StairPlan plan, Builder b, Plane fr, double lenA, double lenB, double tol,
        double uBase, double needVFloor, double strMargin = 0, double vBase = 0)
    {
        // The U range starts at the region edge and only its far end adds a stringer margin, while
        // V is padded on both sides.
        double u0 = b.UMin + uBase, u1 = b.UMax + uBase + strMargin;
        double v0 = b.VMin + vBase - strMargin, v1 = Math.Max(b.VMax + vBase, needVFloor) + strMargin;
        // The needed size grows by any overhang below 0. With u0 = −200 and u1 = 3000 the need is
        // 3200, not 3000.
        plan.NeedU = u1 - Math.Min(0, u0);
        plan.NeedV = v1 - Math.Min(0, v0);
        // Fits only when the padded box lies within [0, lenA] × [0, lenB], each bound allowing the
        // tolerance.
        plan.Fits = u0 >= -tol && v0 >= -tol && u1 <= lenA + tol && v1 <= lenB + tol;
        plan.SuggestCorners = new[] { fr.PointAt(u0, v0, 0), fr.PointAt(u1, v0, 0), fr.PointAt(u1, v1, 0), fr.PointAt(u0, v1, 0) };
        if (!plan.Fits) plan.Warnings.Add($"Stair exceeds the region - minimal box ≈ {u1 - u0:0.#} × {v1 - v0:0.#} (red dashed).");
    }

    /// <summary>Multi-storey fold (上下樓折彎): each storey gets its own riser count
    /// (⌈storey/target⌉, at least 2) and riser; the flights are then laid out by style.
    /// Returns the total riser count.</summary>
    private static int MultiStorey(Builder b, ZStairParams p, System.Collections.Generic.List<double> storeys,
        double target, double lenA, double lenB, StairCodeProfile code, bool enforce, double tol, StairStyle style,
        double uBase, System.Collections.Generic.List<double>? customHeights = null,
        System.Collections.Generic.List<double>? unmatched = null)
    {
        int S = storeys.Count;
        int[] Ni = new int[S]; double[] Ri = new double[S];
        int total = 0;
        for (int s = 0; s < S; s++)
        {
            // Each storey is rounded to its own riser count (at least 2), so every storey's rise
            // is split exactly. The sum is the plan's total N.
            int ns = Math.Max(2, (int)Math.Round(storeys[s] / target, MidpointRounding.AwayFromZero));
            Ni[s] = ns; Ri[s] = storeys[s] / ns; total += ns;
        }
        // C uses the ring-well fold, with floor landings only in snap mode. L walks around the
        // region edges. Snapped U and Straight use the egress U fold. Everything else, including
        // Z, uses the column switchback, stacked unless Z.
        if (style == StairStyle.C)              MultiStoreyEgressC(b, p, Ni, Ri, lenA, lenB, uBase, p.Snap);    // ring-well egress + landings
        else if (style == StairStyle.L)          MultiStoreyC(b, p, Ni, Ri, lenA, lenB, customHeights, unmatched); // 廻廊 around edges (clockwise signs)
        else if (p.Snap && style != StairStyle.Z) MultiStoreyEgressU(b, p, Ni, Ri, lenA, lenB, uBase, code);   // every intermediate landing ≥ Going
        else                                     MultiStoreySwitchback(b, p, Ni, Ri, lenA, lenB, code, enforce, tol, stack: style != StairStyle.Z);
        return total;
    }

    /// <summary>Egress-snapped multi-storey U: per storey an up-flight (up to
    /// ⌈(N−2)/2⌉ treads) on the up lane, a full-width top landing, the remaining treads
    /// down the return lane, a square landing at the storey floor and, where the down
    /// flight is shorter, a filler landing at its foot.</summary>
    private static void MultiStoreyEgressU(Builder b, ZStairParams p, int[] Ni, double[] Ri,
        double lenA, double lenB, double uBase, StairCodeProfile code)
    {
        double W = p.Width, g = p.Going;
        double Wm = Math.Max(g, W);                          // top landing depth
        int S = Ni.Length;
        // The gap between the two lanes is two stringer thicknesses plus two inches, or else the
        // code well gap. Without a code profile there is no gap. It is cut back so both lanes
        // still fit in lenB, and never goes negative.
        double stringerGap = code != null ? (p.Stringer ? 2.0 * p.StringerThick + 2.0 * code.Inch : code.WellGap) : 0;
        double maxGap = lenB - 2.0 * W;
        if (stringerGap > maxGap) stringerGap = Math.Max(0, maxGap);
        int treadsMax = 1;
        for (int s = 0; s < S; s++)
            treadsMax = Math.Max(treadsMax, (int)Math.Ceiling((Ni[s] - 2) / 2.0));
        // Every storey's top landing reaches this same far edge, so the landings stack in plan.
        double treadSpan = treadsMax * g + Wm;               // far edge of every top landing
        double blockW = 2.0 * W + stringerGap;             // up lane + return lane
        double lat = SnapLat(p.Align, blockW, lenB, true);
        double lat2 = lat + W + stringerGap;                   // return lane
        for (int s = 0; s < S; s++)
        {
            b.CurRiser = Ri[s];
            int upTreads = Math.Min(treadsMax, Math.Max(0, Ni[s] - 2));
            int downTreads = Math.Max(0, Ni[s] - 2 - upTreads);
            double topEnd = upTreads * g;
            // With 8 up and 7 down treads at a going of 280, the down flight ends 280 short of u =
            // 0, and the filler landing covers that gap.
            double shrink = topEnd - downTreads * g;            // ≥ 0: lower flight shorter

            // Up flight along the up lane.
            b.EmitFlight(true, 0, lat, 1, upTreads);
            b.LandRect(topEnd, treadSpan, lat, lat + blockW);   // top landing across both lanes
            // Down flight along the return lane.
            b.EmitFlight(true, topEnd, lat2, -1, downTreads);
            // The bottom landing sits in the strip reserved by uBase, below u = 0.
            b.LandRect(-uBase, 0, lat, lat + blockW);           // bottom landing at storey floor
            if (shrink > 0)
                b.LandRect(0, shrink, lat2, lat + blockW);      // filler at the shorter down flight's foot
        }
    }

    /// <summary>Egress-snapped multi-storey C: per storey three runs around a central
    /// well — 上上 along the outer lane, 中連 (T1 treads) across the well, 下下 back along
    /// the inner lane — with a landing at each turn.
    /// nearLanding=true: 上上 takes up to the common tread count so all storeys match, plus
    /// the floor landing and a filler landing; false: the remaining treads split evenly.</summary>
    private static void MultiStoreyEgressC(Builder b, ZStairParams p, int[] Ni, double[] Ri,
        double lenA, double lenB, double uBase, bool nearLanding)
    {
        double W = p.Width, g = p.Going;
        int S = Ni.Length;
        int minT = int.MaxValue;
        // Each storey spends three risers on landings, leaving Ni − 3 treads for the three runs.
        for (int s = 0; s < S; s++) minT = Math.Min(minT, Ni[s] - 3);
        int T1 = Math.Max(1, (int)Math.Round(W / g));
        // The well crossing gets about one stair width of treads (W 1200, going 300 gives T1 = 4).
        // It is cut so the two side runs keep at least 2 treads.
        T1 = Math.Min(T1, Math.Max(1, minT - 2));            // T2 ≥ 2 keeps both arrival shifts >0
        double treadSpan = T1 * g;
        int treadsMax = 1;
        for (int s = 0; s < S; s++)
            treadsMax = Math.Max(treadsMax, (int)Math.Ceiling(Math.Max(0, Ni[s] - 3 - T1) / 2.0));
        double blockW = 2.0 * W + treadSpan;                  // two lanes around the well
        double lat = SnapLat(p.Align, blockW, lenB, true);
        double lat2 = lat + W + treadSpan;                     // outer lane
        for (int s = 0; s < S; s++)
        {
            b.CurRiser = Ri[s];
            int T2 = Math.Max(0, Ni[s] - 3 - T1);
            // When snapped, the first run takes up to treadsMax treads so every storey's turns
            // share near1 and stack. Otherwise the treads split in halves, with the first run
            // taking the odd one.
            int t1 = nearLanding ? Math.Min(treadsMax, T2) : (int)Math.Ceiling(T2 / 2.0);   // 上上
            int t2 = Math.Max(0, T2 - t1);                   // 下下
            double near1 = (nearLanding ? treadsMax : t1) * g;   // shared 下下/中連 boundary
            double near2 = near1 + W;                        // shared 中連/上上 boundary
            double down1 = t1 * g;                           // 上上 end (lat2)
            double shrink = near1 - t2 * g;
            b.EmitFlight(true, 0, lat2, 1, t1);                   // 上上
            b.LandRect(down1, near2, lat2, lat2 + W);             // 上上 → 中連 landing
            // The crossing runs along −V from the outer lane at U = near1 and ends at the inner
            // lane's outer edge (lat + W).
            b.EmitFlight(false, lat2, near1, -1, T1);          // 中連
            b.LandRect(near1, near2, lat, lat + W);               // 中連 → 下下 landing
            b.EmitFlight(true, near1, lat, -1, t2);              // 下下
            // Floor landing across both lanes and the filler at 下下's foot (nearLanding only).
            if (nearLanding)
            {
                b.LandRect(-uBase, 0, lat, lat2 + W);
                if (shrink > 0)
                    b.LandRect(0, shrink, lat, lat + W);
            }
        }
    }

    /// <summary>Multi-storey switchback: columns per storey from that storey's own riser
    /// cap (stacked folds use an even count), risers split evenly over the columns.
    /// Stacked ('U') alternates two lanes, otherwise ('Z') one lane per column; every
    /// turn gets a landing, snapped turns reach the shared dome limit.</summary>
    private static void MultiStoreySwitchback(Builder b, ZStairParams p, int[] Ni, double[] Ri,
        double lenA, double lenB, StairCodeProfile code, bool enforce, double tol, bool stack)
    {
        double W = p.Width, g = p.Going;
        double Wm = Math.Max(g, p.Width);                    // turn landing depth
        // The usable U length leaves one stair width for turn landings, and is never less than one
        // going.
        double usable = Math.Max(g, lenA - W);
        int perMax = Math.Max(1, (int)Math.Floor(usable / g));
        int S = Ni.Length;
        int[] columns = new int[S];
        int[][] flightCols = new int[S][];
        int maxCols = 0;
        for (int s = 0; s < S; s++)
        {
            int capS = (code != null && enforce) ? code.EffectiveMaxRisers(Ri[s], tol) : int.MaxValue;
            int cap = capS == int.MaxValue ? perMax : Math.Min(perMax, Math.Max(1, capS - 1));
            // Each column holds up to cap treads plus the riser onto its landing, hence cap + 1
            // per column. There are at least two columns per storey.
            int colS = Math.Max(2, (int)Math.Ceiling((double)Ni[s] / (cap + 1)));
            // Stacked folds use an even column count. Each storey then ends on the lane and
            // heading it started with, so the next storey repeats the same footprint.
            if (stack && colS % 2 == 1) colS++;
            columns[s] = colS;
            // Each column's landing takes one riser, so Ni − colS treads are spread over the
            // columns.
            flightCols[s] = SplitEven(Math.Max(0, Ni[s] - colS), colS);
            // This is the sum of columns over all storeys. The side-by-side fold gives every
            // column its own lane, so this sum sizes that block's width.
            maxCols += colS;
        }
        double stringerGap = stack && code != null ? (p.Stringer ? 2.0 * p.StringerThick + 2.0 * code.Inch : code.WellGap) : 0;
        if (stringerGap > lenB - 2.0 * W) stringerGap = Math.Max(0, lenB - 2.0 * W);
        double blockW = stack ? 2 * W + stringerGap : Math.Max(1, maxCols) * W;
        double lat0 = p.Snap ? SnapLat(p.Align, blockW, lenB, true) : AlignBase(p.Align, blockW, lenB);
        // The lane index k keeps counting across storeys. Stacked lanes alternate by parity, while
        // side-by-side lanes keep moving along V.
        double Lane(int gk) => stack ? lat0 + (gk % 2) * (W + stringerGap) : lat0 + gk * W;
        double treadSpanS = 0;
        { double sp = 0; int d = 1;
          // A dry run of the same walk as the loop below, with no geometry emitted. It finds the
          // farthest +U turn over all storeys, leaving out storey ends.
          for (int s = 0; s < S; s++)
            for (int j = 0; j < columns[s]; j++)
            {
                double q = sp + d * flightCols[s][j] * g;
                if (j != columns[s] - 1 && d > 0) treadSpanS = Math.Max(treadSpanS, q);
                sp = q; d = -d;
            } }
        // Adding the turn landing depth gives one far edge that every snapped forward turn
        // reaches, so those landings line up.
        double vDome = treadSpanS + Wm;                     // shared dome limit
        double u = 0;
        int sgn = 1, k = 0;
        for (int s = 0; s < S; s++)
        {
            b.CurRiser = Ri[s];
            for (int j = 0; j < columns[s]; j++)
            {
                double laneLat = Lane(k);
                b.EmitFlight(true, u, laneLat, sgn, flightCols[s][j]);
                double endU = u + sgn * flightCols[s][j] * g;
                if (j == columns[s] - 1)
                {
                    if (p.Snap)
                    {
                        double exL = endU, exH = endU + sgn * W;
                        b.LandRect(Math.Min(exL, exH), Math.Max(exL, exH), lat0, lat0 + blockW);
                    }
                    else
                    {
                        // Storey end: fill to the region edge when more than one tread remains.
                        double limU = sgn > 0 ? lenA : 0;
                        // A fill landing is added only when more than one going remains to the
                        // edge. A smaller leftover gets no landing.
                        if ((limU - endU) * sgn > g)
                            b.LandRect(Math.Min(endU, limU), Math.Max(endU, limU), lat0, lat0 + blockW);
                    }
                }
                else
                {
                    double nextLat = Lane(k + 1);
                    double cLo = Math.Min(laneLat, nextLat), cHi = Math.Max(laneLat, nextLat) + W;
                    double dome = p.Snap && sgn > 0 ? vDome : endU + sgn * Wm;
                    b.LandRect(Math.Min(endU, dome), Math.Max(endU, dome), cLo, cHi);
                }
                u = endU; sgn = -sgn; k++;
            }
        }
    }

    /// <summary>Multi-storey runs around the edges: RUN1 along side 0 (+U), RUN2 along
    /// side 1 (+V), RUN3 along side 2 (−U), RUN4 along side 3 (−V), each a width W in from
    /// its edge, with a bridge landing at each corner. Capacity per leg =
    /// ⌊(side − 2W)/G⌋ (at least 1). Custom heights that fall inside a run split it with
    /// a mid-wall landing; heights that never match are reported back.</summary>
    private static void MultiStoreyC(Builder b, ZStairParams p, int[] Ni, double[] Ri,
        double lenA, double lenB, System.Collections.Generic.List<double>? customHeights = null,
        System.Collections.Generic.List<double>? unmatched = null)
    {
        double W = p.Width, g = p.Going;
        // Treads per side leave a stair width at each corner. The 1e-9 keeps an exact fit such as
        // 2.9999999 from losing a tread. There is at least one tread even when the side is too
        // short.
        int cap1 = Math.Max(1, (int)Math.Floor((lenA - 2 * W) / g + 1e-9));
        int cap2 = Math.Max(1, (int)Math.Floor((lenB - 2 * W) / g + 1e-9));
        int[] caps = { cap1, cap2, cap1, cap2 };
        int side = 0;
        double accum = 0;   // cumulative rise locally — used to match absolute custom-height targets to this storey's wall run
        var matched = new System.Collections.Generic.HashSet<double>();
        for (int s = 0; s < Ni.Length; s++)
        {
            b.CurRiser = Ri[s];
            int rem = Ni[s];
            for (int guard = 0; rem > 0 && guard < 4000; guard++)
            {
                int cap = caps[side];
                // The last run takes all but one remaining riser, which goes onto its closing
                // landing. Every run consumes seg + 1 risers.
                bool final = rem <= cap + 1;
                int seg = final ? Math.Max(0, rem - 1) : cap;   // flights before the final landing's rise
                int jc = 0;
                if (customHeights != null && Ri[s] > 1e-9)
                {
                    foreach (double h in customHeights)
                    {
                        // accum is never reset between storeys, so custom heights are absolute
                        // from the stair's bottom. Only the first height strictly inside this run
                        // is used.
                        double idx = (h - accum) / Ri[s];
                        if (idx <= 1e-6 || idx >= seg - 1e-6) continue;
                        int cand = (int)Math.Round(idx, MidpointRounding.AwayFromZero);
                        if (cand > 0 && cand < seg) { jc = cand; matched.Add(h); break; }
                    }
                }
                if (jc > 0)
                {
                    double afterEndW = EmitSideWall(b, side, W, lenA, lenB, jc);
                    int backStep = (side == 2 || side == 3) ? -1 : 1;
                    EmitMidWallLanding(b, side, afterEndW, W, lenA, lenB, g);
                    // The mid-wall landing carries one riser, so the second part has seg − jc − 1
                    // treads. It starts one going past the first part's end, counting backwards
                    // for sides 2 and 3.
                    double finalEnd = EmitSideWall(b, side, W, lenA, lenB, seg - jc - 1, afterEndW + backStep * g);
                    accum += seg * Ri[s];
                    rem -= seg + 1;
                    EmitCornerBridge(b, side, finalEnd, W, lenA, lenB);
                }
                else
                {
                    double end = EmitSideWall(b, side, W, lenA, lenB, seg);
                    accum += seg * Ri[s];
                    rem -= seg + 1;
                    EmitCornerBridge(b, side, end, W, lenA, lenB);
                }
                accum += Ri[s];    // the landing rise
                // The side index carries on into the next storey, so the walk keeps circling the
                // region.
                side = (side + 1) % 4;
                if (final) break;
            }
        }
        // Matching is by value, so a repeated height counts as matched once any copy is.
        if (unmatched != null && customHeights != null)
            foreach (double h in customHeights) if (!matched.Contains(h)) unmatched.Add(h);
    }

    // Mid-wall landing at a custom height, one going deep, splitting a side run
    // so the rise can stop there instead of a corner.
    private static void EmitMidWallLanding(Builder b, int side, double atEnd, double w, double lenA, double lenB, double land)
    {
        switch (side)
        {
            case 0: b.LandRect(atEnd, atEnd + land, 0, w); return;
            case 1: b.LandRect(lenA - w, lenA, atEnd, atEnd + land); return;
            case 2: b.LandRect(atEnd - land, atEnd, lenB - w, lenB); return;
            default: b.LandRect(0, w, atEnd - land, atEnd); return;   // side 3
        }
    }

    /// <summary>One side-wall run (side 0 +U, 1 +V, 2 −U, 3 −V),
    /// optionally resuming from an explicit mid-wall start (<paramref name="resume"/>) —
    /// used only to split a run around a "mid custom height" landing. Without a resume
    /// it starts the usual way (W clear of the corner). Returns the run's end.</summary>
    private static double EmitSideWall(Builder b, int side, double w, double lenA, double lenB, int treads, double? resume = null)
    {
        double g = b.Going;
        switch (side)
        {
            // Without a resume, each run starts one stair width in from its corner, leaving room
            // for the corner bridge.
            case 0: { double s = resume ?? w; b.EmitFlight(true, s, 0, 1, treads); return s + treads * g; }
            case 1: { double s = resume ?? w; b.EmitFlight(false, s, lenA - w, 1, treads); return s + treads * g; }
            case 2: { double s = resume ?? lenA - w; b.EmitFlight(true, s, lenB - w, -1, treads); return s - treads * g; }
            default: { double s = resume ?? lenB - w; b.EmitFlight(false, s, 0, -1, treads); return s - treads * g; }
        }
    }

    /// <summary>Bridge landing from a side run's end to the next side's start (corner).</summary>
    private static void EmitCornerBridge(Builder b, int side, double end, double w, double lenA, double lenB)
    {
        switch (side)
        {
            // Each bridge runs from the run's end to the region edge on that side's lane. It
            // covers the corner square the next run turns out of.
            case 0: b.LandRect(end, lenA, 0, w); break;
            case 1: b.LandRect(lenA - w, lenA, end, lenB); break;
            case 2: b.LandRect(0, end, lenB - w, lenB); break;
            default: b.LandRect(0, w, 0, end); break;
        }
    }

    private static int[] SplitEven(int total, int parts) => ZStairSplitMath.SplitEven(total, parts);

    // ── L：一個 90° 轉角，兩段分配按 A/B 比例 ──────────────────────────────
    private static void BuildL(Builder b, ZStairParams p, double lenA, double lenB, int n)
    {
        // Risers split by the ratio of the two sides, clamped so each leg keeps at least one riser
        // (Generate guarantees n ≥ 2). Math.Round without a mode rounds halves to even. E.g. n =
        // 17, A 4000, B 3000: 9.71 becomes 10, leaving 7.
        int n1 = System.Math.Clamp((int)System.Math.Round(n * lenA / (lenA + lenB)), 1, n - 1);
        int n2 = n - n1;
        double w = p.Width;
        double lat = SnapLat(p.Align, w, lenB, p.Snap);
        double end1 = b.Run(true, 0, lat, 1, n1, false);              // 上行沿 A（面 1）
        // When snapped, the second leg starts at the region's far end and a landing fills from the
        // first leg's end. Otherwise a w × w corner landing follows directly.
        double pivotU = p.Snap ? lenA - w : end1;                     // 磚齊：轉角至 A 終端正上方
        if (p.Snap) b.LandRect(System.Math.Min(end1, pivotU), lenA, lat, lat + w);   // 橫臺中段
        else b.Corner(end1, lat, 1);                                  // A 終端 → 轉角 w×w 平台
        b.Run(false, lat + w, pivotU, 1, n2, true);                   // 上行沿 B（面 2）。轉出平台已含 w，故 startV = lat + w
    }

    // ── C：沿四邊順時針輪流折 90°，每段後接 w×w 角平台，直到用完 n。
    private static void BuildC(Builder b, ZStairParams p, double lenA, double lenB, int n, System.Collections.Generic.List<ZWarning> warnings)
    {
        double w = p.Width, G = p.Going;
        int C = System.Math.Max(0, (int)System.Math.Floor((lenA - 2 * w) / G + 1e-9));
        int B2 = System.Math.Max(0, (int)System.Math.Floor((lenB - 2 * w) / G + 1e-9));
        // This only warns. The layout is still built, and any overflow shows in the containment
        // check.
        if (C < 1 || B2 < 1) warnings.Add("Region too small for a C-shape well (need both sides > 2×width + going).");
        BuildC_Free(b, w, G, lenA, lenB, n);
    }

    private static void BuildC_Free(Builder b, double w, double g, double lenA, double lenB, int n)
    {
        // side: 0 = +U、1 = +V、2 = −U、3 = −V；x = 本段起點，y / prev = 車道偏移。
        // 每段盡量塞滿到邊（留 w 平台），最後一段用完剩餘級數。
        int side = 0;
        double prev = 0, x = 0, y = 0;
        for (int guard = 0; n > 0 && guard < 4000; guard++)
        {
            double horiz = side switch
            {
                0 => lenA - x - w,
                1 => lenB - x - w,
                2 => x - w,
                _ => x - w,
            };
            // There is at least one tread per side even without room, and the overflow shows up in
            // containment.
            int qp = Math.Max(1, (int)Math.Floor(horiz / g + 1e-9));
            // The walk ends when the rest fits one run: n − 1 treads plus the riser of the closing
            // landing. Before that, each side takes qp treads and one landing riser.
            bool final = n <= qp + 1;
            int t = final ? Math.Max(0, n - 1) : qp;
            double prevIn = t * g, base2;
            switch (side)
            {
                case 0: b.EmitFlight(true, x, y, 1, t); base2 = x + prevIn; break;            // +U
                case 1: b.EmitFlight(false, x, prev, 1, t); base2 = x + prevIn; break;        // +V
                case 2: b.EmitFlight(true, x, y, -1, t); base2 = x - prevIn; break;           // −U
                default: b.EmitFlight(false, x, prev, -1, t); base2 = x - prevIn; break;      // −V
            }
            n -= t + 1;
            switch (side)
            {
                case 0: b.LandRect(base2, base2 + w, y, y + w); prev = base2; y += w; x = y; break;
                case 1: b.LandRect(prev, prev + w, base2, base2 + w); y = base2; x = prev; break;
                case 2: b.LandRect(base2 - w, base2, y, y + w); prev = base2 - w; x = y; break;
                default: b.LandRect(prev, prev + w, base2 - w, base2); y = base2 - w; prev += w; x = prev; break;
            }
            if (final) break;
            side = (side + 1) % 4;
        }
    }


    // ── U / Z 折返 ─────────────────────────────────────────────────────────
    // U：兩車道來回堆疊（磚齊時為全寬井式折返）。
    // Z：每段一條車道，並排錯落。

    private static void BuildSwitchback(Builder b, ZStairParams p, double lenA, double lenB, int n, int effMax,
        bool stack, StairCodeProfile code)
    {
        double w = p.Width, G = p.Going;
        double usable = Math.Max(G, lenA - w);                    // 沿 A 可排長度
        int perMax = Math.Max(1, (int)Math.Floor(usable / G));    // 1 路段可放幾格
        int cap = effMax == int.MaxValue ? perMax : Math.Min(perMax, Math.Max(1, effMax - 1));
        // Each column carries up to cap treads plus its landing riser, e.g. n = 30 with cap 11
        // gives ⌈30/12⌉ = 3 columns.
        int columns = Math.Max(1, (int)Math.Ceiling((double)n / (cap + 1)));
        // The snapped U uses the full-width well and ignores alignment and the well gap.
        if (stack && p.Snap) { b.SwitchbackWell(columns, n, lenB); return; }   // full-width well at any column count

        // Lanes: stacked (U) uses at most 2 lanes with one well gap between them;
        // side by side (Z) uses one lane per column with a gap between each pair.
        int lanes = stack ? Math.Min(2, columns) : columns;          // lanes used
        int gaps = stack ? (columns >= 2 ? 1 : 0) : Math.Max(0, columns - 1);
        double stringerGap = gaps > 0 && code != null
            ? (p.Stringer ? 2.0 * p.StringerThick + 2.0 * code.Inch : code.WellGap) : 0;
        double availGap = gaps > 0 ? Math.Max(0, (lenB - lanes * p.Width) / gaps) : 0;
        // The gap is cut so the lanes and gaps fit across lenB.
        if (stringerGap > availGap) stringerGap = availGap;   // keep wall-to-wall (stringers inset)
        double blockW = lanes * p.Width + gaps * stringerGap;          // occupied width including the gap
        double lat = p.Snap ? SnapLat(p.Align, blockW, lenB, true) : AlignBase(p.Align, blockW, lenB);
        b.Switchback(lat, columns, n, stack, stringerGap);
    }

    // ── 對齊 / 磚齊 ───────────────────────────────────────────────────────
    private static double AlignBase(StairAlign align, double blockW, double lenB)
        => align switch
        {
            StairAlign.Left => 0,
            StairAlign.Right => System.Math.Max(0, lenB - blockW),
            _ => System.Math.Max(0, (lenB - blockW) * 0.5),
        };

    /// <summary>磚齊：目前與對齊相同（AlignBase）。</summary>
    private static double SnapLat(StairAlign align, double blockW, double lenB, bool snap)
    { return AlignBase(align, blockW, lenB); }

    // ── Region edge frame ──

    /// <summary>Vertices of a closed polyline: duplicate trailing point dropped.</summary>
    public static System.Collections.Generic.List<Point3d> EdgeVertices(Polyline region, double tol)
    {
        var pts = region.ToList();
        // A closing point that repeats the first within tol is dropped, so the last edge is not
        // zero length.
        if (pts.Count >= 2 && pts[0].DistanceTo(pts[^1]) <= tol) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    private static bool TryFrame(Polyline region, int startEdge, double tol,
        out Plane frame, out double lenA, out double lenB)
    {
        frame = Plane.WorldXY; lenA = lenB = 0;
        var pts = EdgeVertices(region, tol);
        int n = pts.Count;
        if (n < 3) return false;
        // Wraps any start index, negatives included: with 5 vertices, −1 selects edge 4.
        int e = ((startEdge % n) + n) % n;
        var p0 = pts[e]; var p1 = pts[(e + 1) % n];
        // Z is dropped, so the frame is built in plan. An edge with no plan length fails.
        var a = new Vector3d(p1.X - p0.X, p1.Y - p0.Y, 0d);
        double L = a.Length;
        if (L <= tol || !a.Unitize()) return false;
        var left = Vector3d.CrossProduct(a, Vector3d.ZAxis);
        if (!left.Unitize()) return false;
        var centroid = new Point3d(pts.Average(q => q.X), pts.Average(q => q.Y), 0);
        // Flips U toward the vertex average so depth runs into the region whatever the winding.
        if (new Vector3d(centroid.X - p0.X, centroid.Y - p0.Y, 0) * left < 0) left = -left;
        // V = Z × U keeps (U, V, Z) right-handed.
        var v = Vector3d.CrossProduct(Vector3d.ZAxis, left);
        if (!v.Unitize()) return false;
        double z0 = pts.Min(q => q.Z);
        // The origin is the edge end from which V runs along the edge, so the edge spans V = 0..L.
        var chosen = new Vector3d(p1.X - p0.X, p1.Y - p0.Y, 0) * v >= 0 ? p0 : p1;
        var origin = new Point3d(chosen.X, chosen.Y, z0);
        double maxH = 0;
        // Depth is the farthest vertex along U. The 0 start ignores vertices behind the edge.
        foreach (var q in pts) maxH = Math.Max(maxH, new Vector3d(q.X - origin.X, q.Y - origin.Y, 0) * left);
        lenA = maxH; lenB = L;
        frame = new Plane(origin, left, v);
        return lenA > tol && lenB > tol;
    }

    // ── Geometry sink: flights + landings in the local frame, auto bounds ──
    private class Builder
    {
        /// <summary>
        /// The bounding box of everything emitted, in the frame's local (U, V), seeded by the first
        /// rectangle.
        /// </summary>
        public double UMin, UMax, VMin, VMax;   // local bounding box
        private readonly Plane _f;
        private readonly double _w, _going, _land;
        private readonly int _cap;
        private readonly bool _even;
        private bool _seeded;
        // Previous flight extent — drives the arrival-landing containment check.
        private bool _lastAlongU; private int _lastSign; private double _lastLat; private double _lastTravEnd;
        public double CurRiser;            // per-flight riser (multi-storey may differ per storey)
        private double _customR;              // riser height — 0 disables custom-height matching
        /// <summary>
        /// Every Run call advances this counter in order. Custom heights therefore map to risers
        /// only when runs are built bottom-up.
        /// </summary>
        private int _riserGlobal;             // cumulative risers built so far (N across the whole plan)

        // Shared plan-LOCAL frame (the consumer maps LocalToWorld).
        public readonly System.Collections.Generic.List<StairFlight> Flights = new();
        public readonly System.Collections.Generic.List<StairLanding> Landings = new();
        private System.Collections.Generic.List<double> _customHeights = new();
        private readonly System.Collections.Generic.HashSet<double> _matchedHeights = new();

        public Builder(Plane f, double w, double going, double land, int cap, bool even) { _f = f; _w = w; _going = going; _land = land; _cap = cap; _even = even; }

        public double Going => _going;

        /// <summary>Custom landing heights (above the stair's own z 0) with the riser used to
        /// map them to riser counts; <see cref="SplitRun"/> cuts a run only where a height
        /// falls strictly inside it on an integer riser boundary.</summary>
        public void SetCustomHeights(System.Collections.Generic.List<double> heights, double r)
        {
            _customHeights = heights ?? new System.Collections.Generic.List<double>();
            _customR = r;
        }

        /// <summary>Requested heights that never matched any flight boundary (reported as warnings).</summary>
        public System.Collections.Generic.List<double> UnmatchedCustomHeights
            => _customHeights.Where(h => !_matchedHeights.Contains(h)).ToList();

        private void Acc(double u0, double u1, double v0, double v1)
        {
            if (!_seeded) { UMin = u0; UMax = u1; VMin = v0; VMax = v1; _seeded = true; return; }
            UMin = Math.Min(UMin, Math.Min(u0, u1)); UMax = Math.Max(UMax, Math.Max(u0, u1));
            VMin = Math.Min(VMin, Math.Min(v0, v1)); VMax = Math.Max(VMax, Math.Max(v0, v1));
        }

        /// <summary>One flight: start point on the lane edge, travel and lateral directions, tread count.</summary>
        private void Flight(bool alongU, double travStart, double lat, int sign, int treads)
        {
            Vector3d travDir, latDir;
            Point3d flightStart;
            if (alongU)
            {
                travDir = _f.XAxis * sign; latDir = _f.YAxis * sign;
                // The start point is the lane edge from which latDir spans the width: +U starts at
                // lat and −U at lat + W. The V case mirrors this.
                double latc = sign > 0 ? lat : lat + _w;
                flightStart = _f.PointAt(travStart, latc, 0);
                double travEnd = travStart + sign * treads * _going;
                Acc(travStart, travEnd, lat, lat + _w);
            }
            else
            {
                travDir = _f.YAxis * sign; latDir = _f.XAxis * -sign;
                double latc = sign > 0 ? lat + _w : lat;
                flightStart = _f.PointAt(latc, travStart, 0);
                double travEnd = travStart + sign * treads * _going;
                Acc(lat, lat + _w, travStart, travEnd);
            }
            // Riser takes CurRiser as it stands when the flight is emitted.
            Flights.Add(new StairFlight(flightStart, travDir, latDir, treads) { Riser = CurRiser });
            // Track the extent for the arrival landing (= end of this flight).
            _lastAlongU = alongU; _lastSign = sign; _lastLat = lat;
            _lastTravEnd = travStart + sign * treads * _going;
        }

        /// <summary>
        /// after is the index of the flight the landing follows, and −1 marks a landing below the
        /// first flight.
        /// </summary>
        private void Land(double u0, double u1, double v0, double v1, int after)
        {
            Acc(u0, u1, v0, v1);
            Landings.Add(new StairLanding(
                new[] { _f.PointAt(u0, v0, 0), _f.PointAt(u1, v0, 0), _f.PointAt(u1, v1, 0), _f.PointAt(u0, v1, 0) }, after));
        }

        /// <summary>Emit one flight and track its extent — public form for shapes built
        /// outside Builder's own methods.</summary>
        public void EmitFlight(bool alongU, double travStart, double lat, int sign, int treads) => Flight(alongU, travStart, lat, sign, treads);

        /// <summary>Emit one landing rectangle (normalises corner order) after the last flight.</summary>
        public void LandRect(double u0, double u1, double v0, double v1) => Land(Math.Min(u0, u1), Math.Max(u0, u1), Math.Min(v0, v1), Math.Max(v0, v1), Flights.Count - 1);

        /// <summary>Multi-storey seam landing (below the lane's first flight).</summary>
        public void BottomLanding(double u0, double u1, double v0, double v1)
            => Land(Math.Min(u0, u1), Math.Max(u0, u1), Math.Min(v0, v1), Math.Max(v0, v1), -1);

        /// <summary>Arrival / exit landing 出桿 after the last flight, from its end to the
        /// region edge on the flight's run axis — only when more than one going remains.</summary>
        public void ArrivalLanding(double lenA, double lenB)
        {
            if (Flights.Count == 0) return;
            double hmax = _going;
            if (_lastAlongU)
            {
                double exitU = _lastSign > 0 ? lenA : 0;
                // Added only when more than one going remains between the last flight's end and
                // the region edge.
                if ((exitU - _lastTravEnd) * _lastSign > hmax)
                    LandRect(_lastTravEnd, exitU, _lastLat, _lastLat + _w);
            }
            else
            {
                double exitV = _lastSign > 0 ? lenB : 0;
                if ((exitV - _lastTravEnd) * _lastSign > hmax)
                    LandRect(_lastLat, _lastLat + _w, _lastTravEnd, exitV);
            }
        }

        /// <summary>Straight run of <paramref name="risers"/> steps, split into flights by
        /// <see cref="SplitRun"/>; between flights a landing of the landing depth on the
        /// same lane. Returns the end coordinate.</summary>
        public double Run(bool alongU, double travStart, double lat, int sign, int risers, bool isFinal)
        {
            int[] sizes = SplitRun(risers, out int flights);
            double cursor = travStart;
            for (int i = 0; i < flights; i++)
            {
                Flight(alongU, cursor, lat, sign, sizes[i]);
                double end = cursor + sign * sizes[i] * _going;
                if (i < flights - 1)
                {
                    // An intermediate landing takes the landing depth on the same lane, and the
                    // next flight starts past it.
                    double con1 = end, con2 = end + sign * _land;
                    if (alongU) Land(Math.Min(con1, con2), Math.Max(con1, con2), lat, lat + _w, Flights.Count - 1);
                    else Land(lat, lat + _w, Math.Min(con1, con2), Math.Max(con1, con2), Flights.Count - 1);
                    cursor = con2;        // next flight starts beyond the landing
                }
                else cursor = end;
            }
            return cursor;
        }

        /// <summary>Cut a run's risers: 1) at matched custom heights, 2) each segment longer
        /// than the cap split into ⌈len/(cap+1)⌉ flights (one riser per landing).
        /// Returns the flight sizes and their count.</summary>
        private int[] SplitRun(int risers, out int flights)
        {
            var cutSet = new System.Collections.Generic.SortedSet<int>();
            if (_customHeights.Count > 0 && _customR > 1e-9)
            {
                // The rise already built before this run, measured in the custom riser.
                double localEnd = _riserGlobal * _customR;
                foreach (double h in _customHeights)
                {
                    double idx = (h - localEnd) / _customR;
                    if (idx <= 1e-6 || idx >= risers - 1e-6) continue;   // outside this run
                    int cand = (int)Math.Round(idx, MidpointRounding.AwayFromZero);
                    // Cuts fall on whole risers strictly inside the run, with a height rounded to
                    // its nearest riser.
                    if (cand > 0 && cand < risers) { cutSet.Add(cand); _matchedHeights.Add(h); }
                }
            }
            _riserGlobal += risers;

            var bounds = new System.Collections.Generic.List<int> { 0 };
            foreach (int b in cutSet) bounds.Add(b);
            bounds.Add(risers);

            var sizes = new System.Collections.Generic.List<int>();
            for (int q = 0; q < bounds.Count - 1; q++)
            {
                int segLen = bounds[q + 1] - bounds[q];
                int segMax = _cap == int.MaxValue ? segLen : Math.Max(1, _cap);
                // A segment of segLen risers fits one flight of segLen − 1 treads. Larger segments
                // get k2 flights sharing segLen − k2 treads, e.g. segLen 20 with cap 11 gives k2 =
                // 2 and 18 treads.
                if (segLen - 1 <= segMax) { sizes.Add(segLen - 1); continue; }
                int k2 = Math.Max(1, (int)Math.Ceiling((double)segLen / (segMax + 1)));
                int maxSched = Math.Max(0, segLen - k2);
                sizes.AddRange(Distribute(maxSched, k2));
            }
            flights = sizes.Count;
            return sizes.ToArray();
        }

        /// <summary>Corner landing: width × width at the run's end.
        /// sign &lt;0 → toward −U; sign &gt;0 → toward +U.</summary>
        public void Corner(double uEnd, double latA, int sign)
        {
            // v0 and v1 here bound U. The square extends w from uEnd in the run direction.
            double v0 = sign > 0 ? uEnd : uEnd - _w, v1 = sign > 0 ? uEnd + _w : uEnd;
            Land(v0, v1, latA, latA + _w, Flights.Count - 1);
        }

        /// <summary>Switchback: columns of flights alternating direction along U, one
        /// continuous walk, every fold a landing of the landing depth spanning both lanes.</summary>
        public void Switchback(double vBase, int columns, int n, bool stack, double well = 0.0)
        {
            // Lane position: stacked columns toggle between two lanes; otherwise one lane per column.
            double Lane(int p) => stack ? vBase + (p % 2) * (_w + well) : vBase + p * (_w + well);
            // Each column's landing, and the arrival, takes one riser, so n − columns risers
            // become treads.
            int routeFlights = Math.Max(0, n - columns);                    // risers on flights (one per landing)
            int[] flightCols = Distribute(routeFlights, columns);
            double travPos = 0;
            int sign = 1;
            for (int i = 0; i < columns; i++)
            {
                double laneLat = Lane(i);
                Flight(true, travPos, laneLat, sign, flightCols[i]);
                double endU = travPos + sign * flightCols[i] * _going;
                if (i < columns - 1)
                {
                    double nextLat = Lane(i + 1);
                    double cLo = Math.Min(laneLat, nextLat), cHi = Math.Max(laneLat, nextLat) + _w;
                    // Each fold landing extends the landing depth past the flight end and spans
                    // both lanes.
                    double pulledEnd = endU + sign * _land;
                    Land(Math.Min(endU, pulledEnd), Math.Max(endU, pulledEnd), cLo, cHi, Flights.Count - 1);
                    travPos = endU;
                    sign = -sign;
                }
            }
        }

        /// <summary>U well (snap mode): consecutive flights run in opposite directions on
        /// lanes at V = 0 and V = B − W, each fold a landing across the full width B.</summary>
        public void SwitchbackWell(int columns, int n, double lenB)
        {
            int routeFlights = Math.Max(0, n - columns);
            int[] flightCols = Distribute(routeFlights, columns);
            // The second lane sits flush with the far side, so the well is lenB − 2W wide.
            double sideLen = Math.Max(0, lenB - _w);
            double travPos = 0;
            int sign = 1;
            for (int i = 0; i < columns; i++)
            {
                double laneLat = (i % 2 == 0) ? 0 : sideLen;
                Flight(true, travPos, laneLat, sign, flightCols[i]);
                double endU = travPos + sign * flightCols[i] * _going;
                if (i < columns - 1)
                {
                    // 180° landing across the full width
                    double pulled = endU + sign * _land;
                    Land(Math.Min(endU, pulled), Math.Max(endU, pulled), 0, lenB, Flights.Count - 1);
                    travPos = endU;
                    sign = -sign;
                }
            }
        }

        // Even split, or greedy fill up to the cap with the remainder on the last part.
        private int[] Distribute(int total, int parts)
        {
            var a = new int[parts];
            if (parts <= 0) return a;
            // Even split: the first total % parts parts get one extra, e.g. 18 over 4 gives 5, 5,
            // 4, 4.
            if (_even) { int q = total / parts, rm = total % parts; for (int k = 0; k < parts; k++) a[k] = q + (k < rm ? 1 : 0); return a; }
            int rem = total, c = _cap == int.MaxValue ? total : _cap;
            // Greedy split: each part fills up to the cap, and whatever is left joins the last
            // part, which may then exceed the cap. 18 over 2 with cap 11 gives 11, 7.
            for (int k = 0; k < parts; k++) { a[k] = Math.Min(c, rem); rem -= a[k]; }
            if (rem > 0) a[^1] += rem;
            return a;
        }
    }
}
