/*
 * Builds a stair's solids and rail curves from a layout solved for a plan region. Build takes the
 * layout's frame, flights and landings, copies its summary into the Result, then walks the flights
 * in order, keeping a running height zc. Each flight becomes a folded slab, a ramp slab, or
 * separate riser, tread and nosing boxes. Landing rectangles are gathered, merged and emitted as
 * slabs. A second pass makes stringers and rails: per-flight side profiles stretched across
 * landings, landing-edge pieces sampled in 48 steps around occupied spots, cutters subtracted,
 * pieces welded, and rails from stringer-top midlines or joined, bridged and inset edge lines.
 * Finally the result is shifted by the datum, optionally mirrored, and its bounding box decides
 * the fit.
 */
using Rhino;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Stair builder: takes the layout solved for a drawn region and emits treads, risers, nosings,
/// landing slabs, stringers and rail curves.
/// </summary>
public static partial class ZStairEngine
{
    /// <summary>Builds the stair for the given parameters inside the plan region.</summary>
    public static Result Build(ZStairParams p, Polyline region, double tol,
                               StairCodeProfile code = null, bool enforce = true, bool weldStringers = true)
    {
        var res = new Result();
        // The layout supplies the frame, flights, landing corners, riser height and datum. All
        // geometry below is built in that frame and moved by ZDatum at the end.
        var plan = ZStairByRegionLayout.Generate(region, p, tol, code, enforce);
        res.N = plan.N; res.R = plan.R; res.TotalRise = p.Height; res.Flights = plan.Flights.Count;
        res.Floors = plan.Floors; res.RiserVaries = plan.RiserVaries;
        res.MaxRisersPerFlight = plan.MaxRisersPerFlight; res.Fits = plan.Fits;
        res.SuggestCorners = plan.SuggestCorners;
        res.Warnings.AddRange(plan.Warnings);
        // Code checks only add tips. They run before the empty-flight return, so a plan with no
        // flights still reports them.
        ValidateCode(res, p, plan.R, code, tol);
        // With no flights the result carries counts and warnings but no geometry.
        if (plan.Flights.Count == 0) { return res; }

        // Corner points → plan bounds (u = frame X, v = frame Y).
        (double u0, double u1, double v0, double v1) UV(Point3d[] cs)
        {
            // Same bounds scan as AddLanding: corners that fail to remap are ignored, and an empty
            // input leaves the bounds inverted.
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var pt in cs)
                if (plan.Frame.RemapToPlaneSpace(pt, out var q))
                { u0 = Math.Min(u0, q.X); u1 = Math.Max(u1, q.X); v0 = Math.Min(v0, q.Y); v1 = Math.Max(v1, q.Y); }
            return (u0, u1, v0, v1);
        }

        // End of a landing farther from the given coordinate along the run.
        static double FarEnd((double t0, double t1, double q0, double q1, int idx) lm, double atT)
            => Math.Abs(lm.t0 - atT) < Math.Abs(lm.t1 - atT) ? lm.t1 : lm.t0;

        double W = p.Width;
        var uIv = new Interval(0, W);
        bool mono = p.Construction == StairConstruction.Monolithic;
        bool ramp = p.Construction == StairConstruction.Ramp; // 单板连续
        // The slab thickness is clamped to at least 1e-6 for monolithic and ramp builds; for
        // built-up stairs it is 0, because treads and risers carry the thickness.
        double slabT = mono ? Math.Max(p.SlabThickness, 1e-6)
                     : ramp ? Math.Max(p.RampSlabThickness, 1e-6) : 0;
        // Stringers need a positive thickness and depth and are never made for ramps.
        bool doStr = !ramp && p.Stringer && p.StringerThick > 1e-6 && p.StringerDepth > 1e-6;
        double sthk = p.StringerThick;
        // dropMono is how far stringers reach below the walking line. For monolithic stairs it is
        // capped at one riser plus the slab: depth 400, R 175 and slab 150 give 325.
        double dropMono = mono ? Math.Min(p.StringerDepth, plan.R + slabT) : p.StringerDepth;
        bool doRail = p.Railing;

        // Group landings by floor segment (After index):
        // -1 = bottom landing, 0..N-1 = landing after that run.
        var lMap = new Dictionary<int, List<StairLanding>>();
        foreach (var lnd in plan.Landings)
        {
            // Landings are keyed by After, so several landings after the same flight share one
            // list.
            if (!lMap.TryGetValue(lnd.After, out var list)) { list = lMap[lnd.After] = new List<StairLanding>(); }
            list.Add(lnd);
        }

        if (lMap.TryGetValue(-1, out var bottomLandings))
        { foreach (var lnd in bottomLandings) { AddLanding(res.Landings, plan.Frame, lnd.Corners, 0, (mono || ramp) ? slabT : p.TreadThick); } }

        // These per-flight arrays are filled during the flight walk and read again by the stringer
        // and rail pass.
        var flightRects = new List<(double u0, double u1, double v0, double v1)>();
        var flightLoZ = new double[plan.Flights.Count]; var rArr = new double[plan.Flights.Count];
        var landSlabs = new List<(double u0, double u1, double v0, double v1, double zc, double thk)>();
        // zc is the running height of the walking surface. prevExtend holds the slab thickness of
        // a landing the previous flight ended on, or 0 if it ended on none.
        double zc = 0.0; double prevExtend = 0.0;
        var floorZs = FloorLevels(p);

        for (int k = 0; k < plan.Flights.Count; k++)
        {
            var fl = plan.Flights[k];
            // A flight's own positive riser height overrides the plan's common R.
            double rK = fl.Riser > 0 ? fl.Riser : plan.R;
            var dir = fl.Dir; var side = fl.Side;
            // A flight with a zero direction or side vector is skipped entirely.
            if (!dir.Unitize() || !side.Unitize()) { continue; }
            var fo = fl.Start;
            double zFlight0 = zc;
            flightLoZ[k] = zFlight0; rArr[k] = rK;
            // pu is the flight's plan run. The rectangle spans pu along dir and W along side.
            double pu = fl.Treads * p.Going;
            flightRects.Add(UV(new[] { fl.Start, fl.Start + dir * pu, fl.Start + side * W, fl.Start + dir * pu + side * W }));

            bool hasLand = lMap.TryGetValue(k, out var landsAfter);
            // arrivesAtFloor: flight arrives directly at a floor level without a landing.
            bool arrivesAtFloor = !hasLand && IsFloorLevel(zFlight0 + (fl.Treads + 1) * rK, floorZs);

            if (mono)
            {
                // Monolithic: one folded slab per flight; with Snap and a tilt angle the risers lean.
                double riserShift = mono && p.Snap && p.MonoTiltDeg > 0 ? rK * Math.Tan(RhinoMath.ToRadians(p.MonoTiltDeg)) : 0.0;
                AddMonoFlight(res.Treads, fl.Start, dir, side, W, zFlight0, rK, fl.Treads, p.Going,
                    slabT, sitsOnLanding: prevExtend > 0, landed: hasLand, finalRiser: !arrivesAtFloor, riserShift, tol);
                // zc stops one riser short of the next level; the closing block below adds that
                // last riser.
                zc = zFlight0 + fl.Treads * rK;
            }
            else if (ramp)
            {
                // 单板坡道:封闭直梯形柱, 上 = 临空面斜线(坡真值), 下 = 同坡平移 slabT.
                AddRampFlight(res.Treads, fl.Start, dir, side, W, zFlight0, rK, fl.Treads, p.Going, slabT, tol);
                zc = zFlight0 + fl.Treads * rK;
            }
            else
            {
                // For each tread a riser box rises from zc, a tread box sits on top, and fo
                // advances by one going.
                for (int j = 0; j < fl.Treads; j++)
                {
                    // The first riser after a landing starts below zc by the landing slab
                    // thickness, but never below 0, so it meets the slab's underside. For example,
                    // zc 1500 and prevExtend 40 give 1460.
                    double zTop = zc + rK; double zSlab = (j == 0 && prevExtend > 0) ? zc - Math.Min(prevExtend, zc) : zc;
                    // The riser stops a tread thickness below zTop, so the tread box rests on it.
                    AddBox(res.Risers, fo, dir, side, new Interval(0, p.RiserThick), uIv, new Interval(zSlab, zTop - p.TreadThick));
                    // A tread spans going plus riser thickness so it covers the next riser's top.
                    // The last tread of a flight that arrives at a floor spans just one going,
                    // since no riser follows.
                    double nos = (j == fl.Treads - 1 && arrivesAtFloor) ? p.Going : p.Going + p.RiserThick;
                    if (p.Nosing > 1e-9)
                    {
                        // The nosing projects back behind fo, in negative run, at tread height.
                        AddBox(res.Nosings, fo, dir, side, new Interval(-p.Nosing, 0), uIv, new Interval(zTop - p.TreadThick, zTop));
                    }
                    AddBox(res.Treads, fo, dir, side, new Interval(0, nos), uIv, new Interval(zTop - p.TreadThick, zTop));
                    zc = zTop; fo += dir * p.Going;
                }
            }
            {
                // Closing riser after the last tread; under a landing it stops a tread thickness short.
                double zE = zc + rK;
                // A full-height closing riser stands only for built-up flights that end on neither
                // a landing nor a floor.
                if (!hasLand && !mono && !ramp && !arrivesAtFloor)
                { AddBox(res.Risers, fo, dir, side, new Interval(0, p.RiserThick), uIv, new Interval(zc, zE)); }
                // Under a landing the closing riser stops a tread thickness short, so the landing
                // slab rests on it.
                if (hasLand && !mono && !ramp)
                { AddBox(res.Risers, fo, dir, side, new Interval(0, p.RiserThick), uIv, new Interval(zc, zE - p.TreadThick)); }
                // zc now equals the flight's start plus (treads + 1) risers, the next walking
                // level.
                zc = zE;
                double slabH = (mono || ramp) ? slabT : p.TreadThick;
                if (hasLand)
                { foreach (var lnd in landsAfter) { var rb = UV(lnd.Corners); if (rb.Item2 > rb.Item1 && rb.Item4 > rb.Item3) landSlabs.Add((rb.Item1, rb.Item2, rb.Item3, rb.Item4, zc, slabH)); } }
                // The next flight reads this to lower its first riser or slab onto the landing.
                prevExtend = hasLand ? slabH : 0.0;
            }
        }

        // In monolithic and ramp builds this counts one solid per flight, not one per tread.
        res.TreadsBuilt = res.Treads.Count;
        // Landings at one level that touch along an edge are merged into single slabs.
        var landMerged = MergeLandings(landSlabs, tol);
        EmitLandingSlabs(res.Landings, plan.Frame, landMerged, tol);
        // Counts bottom landings plus the emitted slabs, which may be fewer than the rectangles
        // after merging and union.
        res.LandingsBuilt = res.Landings.Count;

        if (doStr || doRail)
        {
            var strSink = res.Stringers;
            var cutters = new List<Brep>();
            // Only a single-storey stair gets the below-ground cut.
            bool singleFloor = plan.Floors <= 1;
            double railLatWest = 0.0, railLatEast = 0.0;
            if (doRail)
            {
                // Rail lines run at the stringer centre, half a thickness outside 0..W. For
                // example, W 1000 and sthk 50 give -25 and 1025.
                if (doStr) { railLatWest = -sthk * 0.5; railLatEast = W + sthk * 0.5; }
                else { railLatWest = 0.0; railLatEast = W; }
            }
            // The inset is clamped to 0..W/2 − tol and applies only when no stringers are made.
            double railInset = doRail && !doStr ? Math.Min(Math.Max(p.RailInset, 0.0), W * 0.5 - tol) : 0.0;
            var railSegs = new List<Curve>();
            // This list runs parallel to railSegs. It holds the inward direction for flight and
            // landing-edge rails and null for stringer rails, and NearestInward reads it.
            var railSegInward = new List<Vector3d?>();
            // (landing index, high end along the run, high side across the run) where a stringer must not wrap the corner.
            var noWrap = new HashSet<(int, bool, bool)>();
            // A landing that starts at this lowest u at a storey level is the entry landing, and
            // its low-u edge gets no stringer or rail.
            double minU = double.MaxValue;
            foreach (var rf in flightRects) { minU = Math.Min(minU, rf.u0); }
            foreach (var ls in landMerged) { minU = Math.Min(minU, ls.u0); }
            int nF = plan.Flights.Count;
            var flLo = new double[nF]; var flHi = new double[nF]; var flAlongU = new bool[nF];
            for (int f = 0; f < nF; f++)
            {
                flLo[f] = flightLoZ[f];
                // A flight's top level is its bottom plus (treads + 1) risers.
                flHi[f] = flightLoZ[f] + (plan.Flights[f].Treads + 1) * rArr[f];
                // A flight runs along u when its direction is within 60° of the frame X axis.
                flAlongU[f] = Math.Abs(plan.Flights[f].Dir * plan.Frame.XAxis) > 0.5;
            }
            // tol2 is the matching tolerance for landing and flight edges: at least two stringer
            // thicknesses.
            double tol2 = Math.Max(sthk * 2.0, tol);
            double going = p.Going;

            // Landing at the given level whose end meets the flight end and which overlaps the flight across the run.
            (double t0, double t1, double q0, double q1, int idx)? FindLanding(bool aU, double level, double atT, double flQa, double flQb)
            {
                for (int b = 0; b < landMerged.Count; b++)
                {
                    var lm = landMerged[b];
                    // Levels must agree within 0.001.
                    if (Math.Abs(lm.zc - level) > 0.001) { continue; }
                    // t is the coordinate along the flight's run and q the one across it; they
                    // swap for flights that run along v.
                    double t0 = aU ? lm.u0 : lm.v0, t1 = aU ? lm.u1 : lm.v1;
                    double q0 = aU ? lm.v0 : lm.u0, q1 = aU ? lm.v1 : lm.u1;
                    // A landing matches when one of its ends lies within tol2 of atT and it
                    // overlaps the flight's span across the run.
                    if ((Math.Abs(t0 - atT) < tol2 || Math.Abs(t1 - atT) < tol2) && q0 < flQb + tol2 && flQa < q1 + tol2)
                    { return (t0, t1, q0, q1, b); }
                }
                return null;
            }

            // Is the plan point covered by a flight or another landing at this level?
            bool Occupied(double cu, double cv, double zL, int exclL, bool edgeRunU)
            {
                // Each rectangle is padded by pad, so points just outside still count as covered.
                // Flights get an extra thickness across their run so their side stringers are
                // avoided too.
                double pad = sthk * 0.2; double eps = 0.001;
                for (int d = 0; d < flightRects.Count; d++)
                {
                    double rd = rArr[d];
                    // A flight counts at a level if its bottom, its top, or one riser above the
                    // bottom or below the top matches zL.
                    bool atLevel = Math.Abs(flLo[d] - zL) < eps || Math.Abs(flHi[d] - zL) < eps
                                || Math.Abs(flHi[d] - rd - zL) < eps || Math.Abs(flLo[d] + rd - zL) < eps;
                    // Only flights perpendicular to the edge's run are tested: for an edge along
                    // u, flights along u are skipped.
                    if (!atLevel || (edgeRunU ? flAlongU[d] : !flAlongU[d])) { continue; }
                    var rc = flightRects[d];
                    double padU = flAlongU[d] ? pad : pad + sthk;
                    double padV = flAlongU[d] ? pad + sthk : pad;
                    if (cu > rc.u0 - padU && cu < rc.u1 + padU && cv > rc.v0 - padV && cv < rc.v1 + padV) { return true; }
                }
                for (int m = 0; m < landMerged.Count; m++)
                {
                    // The landing that owns the edge is excluded, or every edge point would count
                    // as covered.
                    if (m == exclL || Math.Abs(landMerged[m].zc - zL) > eps) { continue; }
                    var lm = landMerged[m];
                    if (cu > lm.u0 - pad && cu < lm.u1 + pad && cv > lm.v0 - pad && cv < lm.v1 + pad) { return true; }
                }
                return false;
            }

            // With stringers, a rail sits on the stringer centre, half a thickness outward;
            // without them it sits on the edge.
            double RailOffset(double outSign) => doStr ? outSign * sthk * 0.5 : 0.0;

            // Rail along a free landing edge (no stringers), sampled in 48 steps.
            void LandingRail(bool runU, double edgeCoord, double lo, double hi, double outSign, double zL, int exclL)
            {
                double fixedCoord = edgeCoord + RailOffset(outSign);
                // The inward direction points back across the edge, opposite to outSign.
                Vector3d inward = -outSign * (runU ? plan.Frame.YAxis : plan.Frame.XAxis);
                Point3d EdgePoint(double t) => runU ? plan.Frame.PointAt(t, fixedCoord, zL) : plan.Frame.PointAt(fixedCoord, t, zL);
                // The edge is cut into 48 equal samples and each sample's midpoint is tested. Runs
                // of free samples become one line. For lo 0 and hi 4800, each sample is 100 long;
                // if samples 10 to 19 are covered, the lines span 0..1000 and 2000..4800.
                int s = 0;
                while (s < 48)
                {
                    double tm = lo + (hi - lo) * (s + 0.5) / 48.0;
                    if (runU ? Occupied(tm, fixedCoord, zL, exclL, true) : Occupied(fixedCoord, tm, zL, exclL, false)) { s++; continue; }
                    int e = s;
                    for (; e + 1 < 48; e++)
                    {
                        double tn = lo + (hi - lo) * (e + 1 + 0.5) / 48.0;
                        if (runU ? Occupied(tn, fixedCoord, zL, exclL, true) : Occupied(fixedCoord, tn, zL, exclL, false)) { break; }
                    }
                    double t0 = lo + (hi - lo) * s / 48.0, t1 = lo + (hi - lo) * (e + 1) / 48.0;
                    railSegs.Add(new LineCurve(EdgePoint(t0), EdgePoint(t1)));
                    railSegInward.Add(inward);
                    s = e + 1;
                }
            }

            // Stringer boxes along a free landing edge; run-direction ends wrap the corner where nothing is in the way.
            void StringerEdge(bool runU, double fixedCoord, double lo, double hi, double outSign, double zL, Interval zR, int exclL,
                              bool wrapLo = true, bool wrapHi = true)
            {
                // off moves the test line to the stringer centre, outside the landing edge.
                double off = outSign * sthk * 0.5;
                // NearFlight ignores flight direction and pads by a full thickness; it only gates
                // corner wraps.
                bool NearFlight(double cu, double cv)
                {
                    for (int d = 0; d < flightRects.Count; d++)
                    {
                        double rd = rArr[d];
                        if (!(Math.Abs(flLo[d] - zL) < 0.001 || Math.Abs(flHi[d] - zL) < 0.001
                              || Math.Abs(flHi[d] - rd - zL) < 0.001 || Math.Abs(flLo[d] + rd - zL) < 0.001)) { continue; }
                        var rc = flightRects[d];
                        if (cu > rc.u0 - sthk && cu < rc.u1 + sthk && cv > rc.v0 - sthk && cv < rc.v1 + sthk) { return true; }
                    }
                    return false;
                }
                int s = 0;
                while (s < 48)
                {
                    double tm = lo + (hi - lo) * (s + 0.5) / 48.0;
                    if (runU ? Occupied(tm, fixedCoord + off, zL, exclL, true) : Occupied(fixedCoord + off, tm, zL, exclL, false)) { s++; continue; }
                    int e = s;
                    for (; e + 1 < 48; e++)
                    {
                        double tn = lo + (hi - lo) * (e + 1 + 0.5) / 48.0;
                        if (runU ? Occupied(tn, fixedCoord + off, zL, exclL, true) : Occupied(fixedCoord + off, tn, zL, exclL, false)) { break; }
                    }
                    double t0 = lo + (hi - lo) * s / 48.0, t1 = lo + (hi - lo) * (e + 1) / 48.0;
                    if (runU)
                    {
                        // A free run that reaches an end of the edge grows by one thickness to
                        // fill the corner where the crossing edge's stringer meets it, but only if
                        // that corner spot is clear of landings and flights. Only edges along u
                        // wrap.
                        if (s == 0 && wrapLo)
                        {
                            double wu = t0 - sthk * 0.5, wv = fixedCoord + off;
                            if (!Occupied(wu, wv, zL, exclL, true) && !NearFlight(wu, wv)) { t0 -= sthk; }
                        }
                        if (e == 47 && wrapHi)
                        {
                            double wu = t1 + sthk * 0.5, wv = fixedCoord + off;
                            if (!Occupied(wu, wv, zL, exclL, true) && !NearFlight(wu, wv)) { t1 += sthk; }
                        }
                    }
                    // The box spans from the landing edge one thickness outward, on the side that
                    // outSign picks.
                    var vR = new Interval(Math.Min(fixedCoord, fixedCoord + outSign * sthk), Math.Max(fixedCoord, fixedCoord + outSign * sthk));
                    if (runU) { AddFrameBox(strSink, plan.Frame, new Interval(t0, t1), vR, zR); }
                    else { AddFrameBox(strSink, plan.Frame, vR, new Interval(t0, t1), zR); }
                    s = e + 1;
                }
            }

            // Rail line along the centre of a landing-edge stringer.
            void StringerRail(bool runU, double fixedCoord, double lo, double hi, double outSign, double zL, int exclL, bool wrapLo, bool wrapHi)
            {
                double off = outSign * sthk * 0.5;
                Point3d RailAt(double t) => runU ? plan.Frame.PointAt(t, fixedCoord + off, zL) : plan.Frame.PointAt(fixedCoord + off, t, zL);
                int s = 0;
                while (s < 48)
                {
                    double tm = lo + (hi - lo) * (s + 0.5) / 48.0;
                    if (runU ? Occupied(tm, fixedCoord + off, zL, exclL, true) : Occupied(fixedCoord + off, tm, zL, exclL, false)) { s++; continue; }
                    int e = s;
                    for (; e + 1 < 48; e++)
                    {
                        double tn = lo + (hi - lo) * (e + 1 + 0.5) / 48.0;
                        if (runU ? Occupied(tn, fixedCoord + off, zL, exclL, true) : Occupied(fixedCoord + off, tn, zL, exclL, false)) { break; }
                    }
                    double t0 = lo + (hi - lo) * s / 48.0, t1 = lo + (hi - lo) * (e + 1) / 48.0;
                    if (runU)
                    {
                        // Rail ends wrap by one thickness whenever allowed, without the occupancy
                        // test that StringerEdge makes.
                        if (s == 0 && wrapLo) { t0 -= sthk; }
                        if (e == 47 && wrapHi) { t1 += sthk; }
                    }
                    railSegs.Add(new LineCurve(RailAt(t0), RailAt(t1)));
                    railSegInward.Add(null);
                    s = e + 1;
                }
            }

            // Storey index of a height.
            int FloorIndex(double hz)
            {
                // A height belongs to the first storey whose top lies more than tol above it. With
                // levels 0, 3000 and 5800, height 4000 gives 1, and heights above the top level
                // give the last storey.
                for (int f = 0; f < floorZs.Count - 1; f++)
                {
                    if (hz < floorZs[f + 1] - tol) { return f; }
                }
                return Math.Max(0, floorZs.Count - 2);
            }

            // Drops collinear and duplicate vertices from a polyline boundary.
            Curve SimplifyBoundary(Curve boundary)
            {
                if (!boundary.TryGetPolyline(out var poly) || poly.Count < 4) { return boundary; }
                var pts = new List<Point3d>(poly);
                // If the polyline is closed, its repeated end point is removed so the wraparound
                // neighbours below are the real ones.
                bool closed = pts[0].DistanceTo(pts[pts.Count - 1]) < tol;
                if (closed) { pts.RemoveAt(pts.Count - 1); }
                int cnt = pts.Count;
                if (cnt < 3) { return boundary; }
                var keep = new List<Point3d>();
                for (int s = 0; s < cnt; s++)
                {
                    var prev = pts[(s - 1 + cnt) % cnt]; var cur = pts[s]; var next = pts[(s + 1) % cnt];
                    var vin = cur - prev; var vout = next - cur;
                    // A vertex that repeats its predecessor is dropped.
                    if (vin.Length < tol) { continue; }
                    if (!vin.Unitize() || !vout.Unitize()) { keep.Add(cur); }
                    else if (vin * vout < 0.9999) { keep.Add(cur); }
                }
                // If fewer than three vertices are left, the original curve is returned.
                if (keep.Count < 3) { return boundary; }
                if (closed) { keep.Add(keep[0]); }
                var spl = new Polyline(keep);
                if (!spl.IsValid || spl.Length <= tol) { return boundary; }
                return spl.ToPolylineCurve();
            }

            // Removes segments shorter than the stringer thickness and rejoins the rest.
            Curve[] DropStubs(Curve c)
            {
                var segs = c.DuplicateSegments();
                if (segs == null || segs.Length == 0) { return new[] { c }; }
                // Segments shorter than one stringer thickness are dropped. If that leaves
                // nothing, or the join fails, the curve is returned whole.
                var longOnes = segs.Where(sg => sg != null && sg.GetLength() >= sthk).ToArray();
                if (longOnes.Length == 0) { return new[] { c }; }
                var joined = Curve.JoinCurves(longOnes, Math.Max(sthk, tol));
                if (joined == null || joined.Length == 0) { return new[] { c }; }
                return joined;
            }

            // Midline between two stringer sides: offset side A by half a thickness toward side B.
            Curve MidlineBetween(Curve sideA, Curve sideB)
            {
                var offPlane = new Plane(sideA.PointAtStart, plan.Frame.ZAxis);
                Curve OffsetSide(double d)
                {
                    Curve[] offs;
                    try { offs = sideA.Offset(offPlane, d, tol, CurveOffsetCornerStyle.Sharp); }
                    catch { return null; }
                    return offs != null && offs.Length > 0 ? offs.OrderByDescending(oc => oc.GetLength()).First() : null;
                }
                double MidGap(Curve c)
                {
                    if (c == null) { return double.MaxValue; }
                    var m = c.PointAtNormalizedLength(0.5);
                    return sideB.ClosestPoint(m, out var t) ? m.DistanceTo(sideB.PointAt(t)) : double.MaxValue;
                }
                var plus = OffsetSide(sthk * 0.5);
                var minus = OffsetSide(-sthk * 0.5);
                // Both half-thickness offsets are tried, and the one whose midpoint lies nearer
                // side B is the midline.
                var pick = MidGap(plus) <= MidGap(minus) ? plus : minus;
                if (pick == null) { return null; }
                return SimplifyBoundary(pick);
            }

            // Midlines of one stringer outline: pairs of opposite long sides, else a half-thickness offset ring.
            List<Curve> MidlinesOf(Curve boundary)
            {
                var result = new List<Curve>();
                var segs = new List<Curve>();
                if (boundary.TryGetPolyline(out var pl) && pl.Count >= 2)
                {
                    for (int s = 0; s + 1 < pl.Count; s++)
                    {
                        var lc = new LineCurve(pl[s], pl[s + 1]);
                        if (lc.GetLength() > tol) { segs.Add(lc); }
                    }
                }
                else
                {
                    var dup = boundary.DuplicateSegments();
                    if (dup != null) { segs.AddRange(dup.Where(sg => sg != null && sg.GetLength() > tol)); }
                }
                if (segs.Count < 3) { return result; }
                // Segments close to the stringer thickness, within 0.6 thickness, count as end
                // caps and are dropped. With sthk 50, lengths from 20 to 80 are removed and the
                // long sides remain.
                var longSegs = segs.Where(sg => Math.Abs(sg.GetLength() - sthk) > sthk * 0.6).ToArray();
                var joined = longSegs.Length >= 2 ? Curve.JoinCurves(longSegs, Math.Max(tol, 1e-6)) : null;
                // If the long sides do not join into at least two curves, a closed outline instead
                // yields both of its half-thickness offsets.
                if (joined == null || joined.Length < 2)
                {
                    if (boundary.IsClosed)
                    {
                        var opl = new Plane(boundary.PointAtStart, plan.Frame.ZAxis);
                        foreach (double od in new[] { sthk * 0.5, -sthk * 0.5 })
                        {
                            Curve[] offs;
                            try { offs = boundary.Offset(opl, od, tol, CurveOffsetCornerStyle.Sharp); }
                            catch { continue; }
                            if (offs == null) { continue; }
                            foreach (var oc in offs)
                            {
                                if (oc != null && oc.IsValid && oc.GetLength() > tol) { result.Add(SimplifyBoundary(oc)); }
                            }
                        }
                    }
                    return result;
                }
                var sides = joined.ToList();
                // Sides are taken longest first. Each is paired with the unused side nearest its
                // midpoint, within 2.5 thicknesses, and a midline is made between them.
                var order = Enumerable.Range(0, sides.Count).OrderByDescending(x => sides[x].GetLength()).ToList();
                var used = new bool[sides.Count];
                foreach (int w in order)
                {
                    if (used[w]) { continue; }
                    var mp = sides[w].PointAtNormalizedLength(0.5);
                    int best = -1; double bestD = sthk * 2.5;
                    for (int o = 0; o < sides.Count; o++)
                    {
                        if (o == w || used[o] || !sides[o].ClosestPoint(mp, out var t)) { continue; }
                        double dd = mp.DistanceTo(sides[o].PointAt(t));
                        if (dd < bestD) { bestD = dd; best = o; }
                    }
                    if (best < 0) { continue; }
                    used[w] = used[best] = true;
                    var mid = MidlineBetween(sides[w], sides[best]);
                    if (mid != null && mid.IsValid) { result.Add(mid); }
                }
                return result;
            }

            bool TooShort(Curve c) => c == null || !c.IsValid || c.GetLength() < sthk;

            // Inward direction of the rail segment nearest to the point (null for stringer-top rails).
            Vector3d? NearestInward(Point3d pt)
            {
                double best = double.MaxValue; Vector3d? bn = null;
                for (int k = 0; k < railSegs.Count; k++)
                {
                    var sc = railSegs[k]; if (!railSegInward[k].HasValue || sc == null || !sc.IsValid || !sc.ClosestPoint(pt, out var t)) { continue; }
                    var d = pt.DistanceTo(sc.PointAt(t)); if (d < best) { best = d; bn = railSegInward[k]; }
                }
                return bn;
            }

            for (int i = 0; i < plan.Flights.Count; i++)
            {
                var fl = plan.Flights[i];
                if (fl.Treads <= 0) { continue; }
                var dir = fl.Dir; var side = fl.Side;
                if (!dir.Unitize() || !side.Unitize()) { continue; }
                double rI = rArr[i];
                double run = fl.Treads * going;
                double rise = fl.Treads * rI;
                // For stepped stairs the stringer line starts one riser up, at the first tread
                // top. With bottom 0, riser 175 and 16 treads it runs from 175 to 2975; a ramp's
                // runs from its bottom to the same top.
                double zBot = ramp ? flightLoZ[i] : flightLoZ[i] + rI;
                double zTopS = ramp ? flightLoZ[i] + (fl.Treads + 1) * rI : zBot + rise;
                bool aU = flAlongU[i];
                var rect = flightRects[i];
                plan.Frame.RemapToPlaneSpace(fl.Start, out var pS);
                plan.Frame.RemapToPlaneSpace(fl.Start + dir * run, out var pE);
                // tBot and tTop are the flight's start and end on the frame axis it runs along;
                // sign is −1 when the flight runs toward lower values.
                double tBot = aU ? pS.X : pS.Y;
                double tTop = aU ? pE.X : pE.Y;
                double sign = tTop >= tBot ? 1 : -1;
                double qA = aU ? rect.v0 : rect.u0;
                double qB = aU ? rect.v1 : rect.u1;
                // These find landings at the flight's foot and head that meet its ends and overlap
                // it across the run.
                var landBot = FindLanding(aU, flightLoZ[i], tBot, qA, qB);
                var landTop = FindLanding(aU, zTopS, tTop, qA, qB);

                // Does a parallel flight at this level start or end at the landing's far end, in line with this side?
                bool FlightAtFar(double farT, double qThis, double landLevel)
                {
                    // Matches a parallel flight at the landing's level whose end lies at farT and
                    // whose cross span contains this side's line.
                    for (int d = 0; d < flightRects.Count; d++)
                    {
                        if (d == i || flAlongU[d] != aU) { continue; }
                        if (Math.Abs(flLo[d] - landLevel) > 0.001 && Math.Abs(flHi[d] - landLevel) > 0.001) { continue; }
                        var orc = flightRects[d];
                        double t0 = aU ? orc.u0 : orc.v0, t1 = aU ? orc.u1 : orc.v1;
                        double q0 = aU ? orc.v0 : orc.u0, q1 = aU ? orc.v1 : orc.u1;
                        if ((Math.Abs(t0 - farT) < tol2 || Math.Abs(t1 - farT) < tol2) && q0 - tol2 < qThis && qThis < q1 + tol2) { return true; }
                    }
                    return false;
                }

                // Rail corner of a crossing flight that sits on the landing, nearest to a landing end.
                double? CrossFlightReach(double zLevel, (double t0, double t1, double q0, double q1, int idx) land)
                {
                    // Among perpendicular flights at this level that overlap the landing, the four
                    // rail corners of each flight (two lateral lines × start and end) inside the
                    // landing's run span are tested; the corner nearest either landing end wins.
                    double best = double.NaN; double bestD = double.MaxValue;
                    for (int f = 0; f < plan.Flights.Count; f++)
                    {
                        if (f == i || flAlongU[f] == aU) { continue; }
                        if (Math.Abs(flLo[f] - zLevel) > 0.001 && Math.Abs(flHi[f] - zLevel) > 0.001) { continue; }
                        var orc = flightRects[f];
                        double q0 = aU ? orc.v0 : orc.u0, q1 = aU ? orc.v1 : orc.u1;
                        double t0 = aU ? orc.u0 : orc.v0, t1 = aU ? orc.u1 : orc.v1;
                        if (q1 < land.q0 - tol2 || land.q1 < q0 - tol2 || t1 < land.t0 - tol2 || land.t1 < t0 - tol2) { continue; }
                        var other = plan.Flights[f];
                        var od = other.Dir; var os = other.Side;
                        if (!od.Unitize() || !os.Unitize()) { continue; }
                        double oRun = other.Treads * p.Going;
                        foreach (double lat in new[] { railLatWest, railLatEast })
                        {
                            foreach (double along in new[] { 0.0, oRun })
                            {
                                plan.Frame.RemapToPlaneSpace(other.Start + od * along + os * lat, out var wp);
                                double x = aU ? wp.X : wp.Y;
                                if (x < land.t0 - tol2 || x > land.t1 + tol2) { continue; }
                                double dd = Math.Min(Math.Abs(x - land.t0), Math.Abs(x - land.t1));
                                if (dd < bestD) { bestD = dd; best = x; }
                            }
                        }
                    }
                    return double.IsNaN(best) ? null : (double?)best;
                }

                // Does a crossing flight at this level cover this side's line?
                bool CrossFlightAt(double qThis, double landLevel)
                {
                    // True when a perpendicular flight at the level spans this side's cross
                    // coordinate.
                    for (int d = 0; d < flightRects.Count; d++)
                    {
                        if (d == i || flAlongU[d] == aU) { continue; }
                        if (Math.Abs(flLo[d] - landLevel) > 0.001 && Math.Abs(flHi[d] - landLevel) > 0.001) { continue; }
                        var orc = flightRects[d];
                        double q0 = aU ? orc.v0 : orc.u0, q1 = aU ? orc.v1 : orc.u1;
                        if (q0 - tol2 < qThis && qThis < q1 + tol2) { return true; }
                    }
                    return false;
                }

                foreach (bool west in new[] { true, false })
                {
                    // Each side's stringer band lies just outside the flight width: −sthk..0 on
                    // the west side and W..W+sthk on the east side.
                    double v0 = west ? -sthk : W;
                    double v1 = west ? 0.0 : W + sthk;
                    double vEdge = west ? 0.0 : W;
                    plan.Frame.RemapToPlaneSpace(fl.Start + side * vEdge, out var pq);
                    // q is this side's edge line in the cross coordinate.
                    double q = aU ? pq.Y : pq.X;

                    // Run coordinate to which this side continues across a landing (NaN if it does not).
                    double LandingReach((double t0, double t1, double q0, double q1, int idx)? hit, double atT, double landLevel)
                    {
                        if (!hit.HasValue) { return double.NaN; }
                        var h = hit.Value;
                        // The side continues only when it lies on one of the landing's edges and a
                        // parallel flight meets the landing's far end in line with it.
                        if (Math.Abs(q - h.q0) > tol2 && Math.Abs(q - h.q1) > tol2) { return double.NaN; }
                        double far = FarEnd(h, atT);
                        if (!FlightAtFar(far, q, landLevel)) { return double.NaN; }
                        // The far end is turned into flight-local run: a negative value lies
                        // behind the start and one beyond run lies past the end. For example, tBot
                        // 5000, sign −1 and far end 6200 give −1200.
                        return (far - tBot) * sign;
                    }

                    double extTop = LandingReach(landTop, tTop, zTopS);
                    double extBot = LandingReach(landBot, tBot, flightLoZ[i]);
                    bool botExt = !double.IsNaN(extBot) && extBot < -tol;
                    bool topExt = !double.IsNaN(extTop) && extTop > run + tol;
                    // Behind the start the slope may reach back at most one going. With extBot
                    // −1200 and going 280, the profile runs flat from −1200 to −280 and then
                    // slopes up to the top.
                    double botClip = botExt ? Math.Max(-going, extBot) : 0.0;
                    var prof = new List<(double run, double z)>();
                    if (botExt && botClip - extBot > tol) { prof.Add((extBot, flightLoZ[i])); prof.Add((botClip, flightLoZ[i])); }
                    else if (botExt) { prof.Add((extBot, flightLoZ[i])); }
                    else { prof.Add((0.0, zBot)); }
                    prof.Add((run, zTopS));
                    if (topExt) { prof.Add((extTop, zTopS)); }

                    if (doStr)
                    {
                        var ring = new List<(double run, double z)>(prof);
                        // The ring traces the profile forward, then back dropMono lower, which
                        // closes a band of constant depth that is extruded across the side band.
                        for (int s = prof.Count - 1; s >= 0; s--) { ring.Add((prof[s].run, prof[s].z - dropMono)); }
                        ExtrudeMono(strSink, fl.Start + side * v0, dir, side, v1 - v0, ring, tol);
                    }

                    if (doRail && !doStr)
                    {
                        double railLat = west ? railLatWest : railLatEast;
                        Point3d RailPoint(double u, double hz) => fl.Start + dir * u + side * railLat + Vector3d.ZAxis * hz;
                        // Rails cross a landing only where it is not at a storey level.
                        bool botRail = botExt && !IsFloorLevel(flightLoZ[i], floorZs);
                        bool topRail = topExt && !IsFloorLevel(zTopS, floorZs);
                        var rp = new List<(double run, double z)>();
                        if (botRail && botClip - extBot > tol) { rp.Add((extBot, flightLoZ[i])); rp.Add((botClip, flightLoZ[i])); }
                        else if (botRail) { rp.Add((extBot, flightLoZ[i])); }
                        else if (landBot.HasValue && !IsFloorLevel(flightLoZ[i], floorZs))
                        {
                            // Without an extension, the rail reaches to a crossing flight's rail
                            // corner, or else to the landing's far end if a parallel flight meets
                            // it there, before it climbs from run 0.
                            double? reach = CrossFlightReach(flightLoZ[i], landBot.Value);
                            if (!reach.HasValue)
                            {
                                double farT = FarEnd(landBot.Value, tBot);
                                if (FlightAtFar(farT, q, flightLoZ[i])) { reach = farT; }
                            }
                            if (reach.HasValue) { rp.Add(((reach.Value - tBot) * sign, flightLoZ[i])); }
                            rp.Add((0.0, zBot));
                        }
                        else { rp.Add((0.0, zBot)); }
                        rp.Add((run, zTopS));
                        if (topRail) { rp.Add((extTop, zTopS)); }
                        else if (landTop.HasValue && !IsFloorLevel(zTopS, floorZs))
                        {
                            double? reach = CrossFlightReach(zTopS, landTop.Value);
                            if (!reach.HasValue)
                            {
                                double farT = FarEnd(landTop.Value, tTop);
                                if (FlightAtFar(farT, q, zTopS)) { reach = farT; }
                            }
                            if (reach.HasValue) { rp.Add(((reach.Value - tBot) * sign, zTopS)); }
                        }
                        // Inward points back across the flight: along side for the west line and
                        // against it for the east line.
                        var inward = west ? side : -side;
                        for (int s = 0; s + 1 < rp.Count; s++)
                        {
                            railSegs.Add(new LineCurve(RailPoint(rp[s].run, rp[s].z), RailPoint(rp[s + 1].run, rp[s + 1].z)));
                            railSegInward.Add(inward);
                        }
                    }

                    // Stringer meeting a landing side at the flight foot: corner filler plus a cutter for the overlap.
                    if (doStr && landBot.HasValue)
                    {
                        var lb = landBot.Value;
                        // Only applies where this side lies on a landing edge and no crossing
                        // flight covers that line.
                        if ((Math.Abs(q - lb.q0) < tol2 || Math.Abs(q - lb.q1) < tol2) && !CrossFlightAt(q, flightLoZ[i]))
                        {
                            double zL = flightLoZ[i];
                            if (!botExt)
                            {
                                // The filler triangle closes the corner behind the foot, rising
                                // from the landing level to the first tread top over one going.
                                ExtrudeMono(strSink, fl.Start + side * v0, dir, side, v1 - v0,
                                    new List<(double run, double z)> { (-going, zL), (0.0, zBot), (0.0, zL) }, tol);
                            }
                            // This triangle lies under the sloped line through the stringer's
                            // lower edge, from one going behind the foot to one going past it;
                            // later it is subtracted from all stringers.
                            ExtrudeMono(cutters, fl.Start + side * v0, dir, side, v1 - v0,
                                new List<(double run, double z)> { (-going, zL - dropMono), (going, zL - dropMono + 2.0 * rI), (going, zL - dropMono) }, tol);
                        }
                    }
                    // Stringer meeting a landing side at the flight head where another flight leaves: no corner wrap there.
                    if (landTop.HasValue)
                    {
                        var lt = landTop.Value;
                        if ((Math.Abs(q - lt.q0) < tol2 || Math.Abs(q - lt.q1) < tol2) && !CrossFlightAt(q, zTopS))
                        {
                            bool fedAbove = false;
                            for (int o = 0; o < plan.Flights.Count; o++)
                            {
                                // Another flight starting at this flight's top level means the
                                // landing feeds a flight above.
                                if (o != i && Math.Abs(flightLoZ[o] - zTopS) < 0.001) { fedAbove = true; break; }
                            }
                            if (fedAbove)
                            {
                                // hiEnd tells whether the flight's head meets the landing's larger
                                // run end, and hiSide whether this side lies on its larger cross
                                // edge; the pair names the landing corner that must not wrap.
                                bool hiEnd = Math.Abs(lt.t1 - tTop) < Math.Abs(lt.t0 - tTop);
                                bool hiSide = Math.Abs(q - lt.q1) < Math.Abs(q - lt.q0);
                                noWrap.Add((lt.idx, hiEnd, hiSide));
                            }
                        }
                    }
                }
            }

            if (doRail && !doStr)
            {
                for (int li = 0; li < landMerged.Count; li++)
                {
                    var lm = landMerged[li];
                    // The entry landing sits at a storey level and starts at the lowest u; its
                    // low-u edge is left open.
                    bool entry = IsFloorLevel(lm.zc, floorZs) && Math.Abs(lm.u0 - minU) < Math.Max(tol, 1e-4);
                    // There is one call per landing edge. Low edges use outSign −1 and high edges
                    // +1, so rails and stringers sit outside the slab.
                    LandingRail(true, lm.v0, lm.u0, lm.u1, -1.0, lm.zc, li);
                    LandingRail(true, lm.v1, lm.u0, lm.u1, 1.0, lm.zc, li);
                    if (!entry) { LandingRail(false, lm.u0, lm.v0, lm.v1, -1.0, lm.zc, li); }
                    LandingRail(false, lm.u1, lm.v0, lm.v1, 1.0, lm.zc, li);
                }
            }

            if (doStr)
            {
                for (int li = 0; li < landMerged.Count; li++)
                {
                    var lm = landMerged[li];
                    var zR = new Interval(lm.zc - dropMono, lm.zc);
                    bool entry = IsFloorLevel(lm.zc, floorZs) && Math.Abs(lm.u0 - minU) < Math.Max(tol, 1e-4);
                    // Each flag names a landing corner as (end along u, edge along v). Corners of
                    // the entry landing's open edge, or those recorded in noWrap, do not wrap.
                    bool stopLoLo = entry || noWrap.Contains((li, false, false));
                    bool stopHiLo = noWrap.Contains((li, true, false));
                    bool stopLoHi = entry || noWrap.Contains((li, false, true));
                    bool stopHiHi = noWrap.Contains((li, true, true));
                    StringerEdge(true, lm.v0, lm.u0, lm.u1, -1.0, lm.zc, zR, li, !stopLoLo, !stopHiLo);
                    StringerEdge(true, lm.v1, lm.u0, lm.u1, 1.0, lm.zc, zR, li, !stopLoHi, !stopHiHi);
                    // The wrap flags only act on edges along u, so edges along v keep their exact
                    // length.
                    if (!entry) { StringerEdge(false, lm.u0, lm.v0, lm.v1, -1.0, lm.zc, zR, li, true, true); }
                    StringerEdge(false, lm.u1, lm.v0, lm.v1, 1.0, lm.zc, zR, li, true, true);
                    if (doRail)
                    {
                        StringerRail(true, lm.v0, lm.u0, lm.u1, -1.0, lm.zc, li, !stopLoLo, !stopHiLo);
                        StringerRail(true, lm.v1, lm.u0, lm.u1, 1.0, lm.zc, li, !stopLoHi, !stopHiHi);
                        if (!entry) { StringerRail(false, lm.u0, lm.v0, lm.v1, -1.0, lm.zc, li, true, true); }
                        StringerRail(false, lm.u1, lm.v0, lm.v1, 1.0, lm.zc, li, true, true);
                    }
                }

                // Single-storey stair: cut everything below ground level off the stringers.
                if (singleFloor && p.CutBelowGround)
                {
                    double aU0 = double.MaxValue, aU1 = double.MinValue, aV0 = double.MaxValue, aV1 = double.MinValue;
                    foreach (var rf in flightRects) { aU0 = Math.Min(aU0, rf.u0); aU1 = Math.Max(aU1, rf.u1); aV0 = Math.Min(aV0, rf.v0); aV1 = Math.Max(aV1, rf.v1); }
                    foreach (var ls in landMerged) { aU0 = Math.Min(aU0, ls.u0); aU1 = Math.Max(aU1, ls.u1); aV0 = Math.Min(aV0, ls.v0); aV1 = Math.Max(aV1, ls.v1); }
                    // The cutter box spans the whole stair footprint, widened by a thickness plus
                    // tol, from just below the stringer depth up to 0, so it removes every
                    // stringer part below ground.
                    if (aU1 > aU0) { double ex = sthk + tol; AddFrameBox(cutters, plan.Frame, new Interval(aU0 - ex, aU1 + ex), new Interval(aV0 - ex, aV1 + ex), new Interval(-(dropMono + tol), 0)); }
                }
            }

            if (doStr && cutters.Count > 0)
            { var cut = Brep.CreateBooleanDifference(res.Stringers, cutters, tol); if (cut != null && cut.Length > 0) res.Stringers = new List<Brep>(cut); }
            if (doStr && weldStringers)
            {
                res.Stringers = UnionStringers(res.Stringers, tol);
                foreach (var sb in res.Stringers) sb.MergeCoplanarFaces(tol);
            }

            // Stringer-top rails: per storey, the stringer outline in plan → midlines projected onto the stringer tops.
            if (doStr && doRail)
            {
                foreach (var sb in res.Stringers)
                {
                    if (sb == null) { continue; }
                    foreach (var face in sb.Faces)
                    {
                        Vector3d nrm;
                        // The normal is sampled at the face's parameter midpoint; a face counts as
                        // a top face when it lies within 60° of frame Z.
                        try { nrm = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid); }
                        catch { continue; }
                        if (nrm * plan.Frame.ZAxis > 0.5)
                        {
                            var dup = face.DuplicateFace(false);
                            if (dup != null) { res.StringerTopFaces.Add(dup); }
                        }
                    }
                }

                var byFloor = new Dictionary<int, List<Brep>>();
                foreach (var sb in res.Stringers)
                {
                    if (sb == null) { continue; }
                    var sbb = sb.GetBoundingBox(false);
                    var ctr = 0.5 * (sbb.Min + sbb.Max);
                    // Each stringer is assigned to a storey by the height of its bounding-box
                    // centre in the frame.
                    double hz = plan.Frame.RemapToPlaneSpace(ctr, out var cl) ? cl.Z : 0.0;
                    int fi = FloorIndex(hz);
                    if (!byFloor.TryGetValue(fi, out var lst)) { byFloor[fi] = lst = new List<Brep>(); }
                    lst.Add(sb);
                }

                foreach (var kv in byFloor)
                {
                    int fi = kv.Key;
                    var grp = kv.Value;
                    // Outlines of a storey are flattened onto its floor height so their plan union
                    // can be taken.
                    double zFloor = fi >= 0 && fi < floorZs.Count ? floorZs[fi] : 0.0;
                    var outlines = new List<Curve>();
                    foreach (var sb in grp)
                    {
                        foreach (var face in sb.Faces)
                        {
                            var loop = face.OuterLoop?.To3dCurve();
                            if (loop == null) { continue; }
                            if (!loop.TryGetPolyline(out var poly))
                            {
                                poly = new Polyline();
                                // A loop that is not a polyline is sampled at 25 points along its
                                // length.
                                for (int s = 0; s <= 24; s++) { poly.Add(loop.PointAtNormalizedLength(s / 24.0)); }
                            }
                            var flat = new List<Point3d>();
                            foreach (var pt in poly)
                            {
                                if (plan.Frame.RemapToPlaneSpace(pt, out var lp)) { flat.Add(plan.Frame.PointAt(lp.X, lp.Y, zFloor)); }
                            }
                            if (flat.Count < 3) { continue; }
                            if (flat[0].DistanceTo(flat[flat.Count - 1]) > tol) { flat.Add(flat[0]); }
                            var fpl = new Polyline(flat);
                            if (!fpl.IsValid || fpl.Length <= tol) { continue; }
                            var fc = fpl.ToPolylineCurve();
                            // Faces whose flattened outline is below a quarter of a thickness
                            // squared are dropped, which removes vertical faces that collapse in
                            // plan. With sthk 50 the limit is 625.
                            if ((AreaMassProperties.Compute(fc)?.Area ?? 0.0) > sthk * sthk * 0.25) { outlines.Add(fc); }
                        }
                    }
                    if (outlines.Count == 0) { continue; }

                    var floorTopFaces = new List<Brep>();
                    foreach (var sb in grp)
                    {
                        foreach (var face in sb.Faces)
                        {
                            Vector3d nrm;
                            try { nrm = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid); }
                            catch { continue; }
                            if (nrm * plan.Frame.ZAxis > 0.5)
                            {
                                var dup = face.DuplicateFace(false);
                                if (dup != null) { floorTopFaces.Add(dup); }
                            }
                        }
                    }

                    // Keeps the plan midline and adds its projection onto this storey's stringer tops as rails.
                    void AddMidline(Curve ml)
                    {
                        if (ml == null || !ml.IsValid) { return; }
                        res.StringerMidlines.Add(ml);
                        if (floorTopFaces.Count == 0) { return; }
                        // The midline is projected along frame Z onto this storey's top faces. The
                        // pieces are joined, stubs are dropped, and each piece becomes a rail with
                        // a copy kept.
                        var proj = Curve.ProjectToBrep(ml, floorTopFaces, plan.Frame.ZAxis, tol);
                        if (proj == null || proj.Length == 0) { return; }
                        foreach (var jc in Curve.JoinCurves(proj, Math.Max(sthk, tol)) ?? proj)
                        {
                            if (jc == null || !jc.IsValid) { continue; }
                            foreach (var pc in DropStubs(jc))
                            {
                                if (pc != null && pc.IsValid) { res.Rails.Add(pc); res.StringerMidlineProjected.Add(pc.DuplicateCurve()); }
                            }
                        }
                    }

                    // The plan union of all face outlines gives this storey's stringer footprint
                    // boundaries.
                    var union = Curve.CreateBooleanUnion(outlines, tol);
                    if (union == null) { continue; }
                    var bounds = union.Where(ub => ub != null && ub.IsValid).Select(SimplifyBoundary).ToList();
                    foreach (var bc in bounds) { res.StringerBoundaries.Add(bc); }
                    var paired = new bool[bounds.Count];
                    // Closed ring inside another closed ring of similar size (stringer loop around a well): midline between them.
                    for (int x = 0; x < bounds.Count; x++)
                    {
                        if (paired[x] || !bounds[x].IsClosed) { continue; }
                        for (int y = 0; y < bounds.Count; y++)
                        {
                            if (x == y || paired[y] || !bounds[y].IsClosed) { continue; }
                            var probe = bounds[y].PointAtNormalizedLength(0.5);
                            var probePl = new Plane(probe, plan.Frame.ZAxis);
                            // Ring y pairs with ring x only if y's midpoint lies inside x.
                            if (bounds[x].Contains(probe, probePl, tol) != PointContainment.Inside) { continue; }
                            double lx = bounds[x].GetLength(), ly = bounds[y].GetLength();
                            // Both rings must be within a factor of two of each other's length.
                            if (Math.Min(lx, ly) < Math.Max(lx, ly) * 0.5) { continue; }
                            bool parallel = true;
                            for (int s = 0; s < 16 && parallel; s++)
                            {
                                var sp = bounds[y].PointAtNormalizedLength(s / 16.0);
                                // Sixteen points on the inner ring must each lie within three
                                // thicknesses of the outer ring.
                                if (!bounds[x].ClosestPoint(sp, out var ct) || sp.DistanceTo(bounds[x].PointAt(ct)) > sthk * 3.0) { parallel = false; }
                            }
                            if (!parallel) { continue; }

                            var outer = bounds[x];
                            var inner = bounds[y];
                            var offPlane = new Plane(outer.PointAtStart, plan.Frame.ZAxis);
                            Curve OffsetOuter(double d)
                            {
                                Curve[] offs;
                                try { offs = outer.Offset(offPlane, d, tol, CurveOffsetCornerStyle.Sharp); }
                                catch { return null; }
                                return offs != null && offs.Length > 0 ? offs.OrderByDescending(oc => oc.GetLength()).First() : null;
                            }
                            Curve InsideRing(Curve c)
                            {
                                if (c == null) { return null; }
                                var cm = c.PointAtNormalizedLength(0.5);
                                var cpl = new Plane(cm, plan.Frame.ZAxis);
                                bool inOuter = outer.Contains(cm, cpl, tol) == PointContainment.Inside;
                                bool inInner = inner.Contains(cm, cpl, tol) == PointContainment.Inside;
                                return !inOuter || inInner ? null : c;
                            }
                            // The outer ring is offset half a thickness each way, and the offset
                            // whose midpoint lies between the two rings becomes the midline.
                            var mid = InsideRing(OffsetOuter(sthk * 0.5)) ?? InsideRing(OffsetOuter(-sthk * 0.5));
                            // If neither offset lies between the rings, x stays unpaired and goes
                            // through MidlinesOf below.
                            if (mid == null) { break; }
                            paired[x] = paired[y] = true;
                            AddMidline(SimplifyBoundary(mid));
                            break;
                        }
                    }
                    for (int x = 0; x < bounds.Count; x++)
                    {
                        if (paired[x]) { continue; }
                        // Boundaries that were not paired into rings yield midlines from their
                        // long sides.
                        foreach (var ml in MidlinesOf(bounds[x])) { AddMidline(ml); }
                    }
                }
            }

            if (doRail && !doStr && railSegs.Count > 0)
            {
                double joinTol = Math.Max(tol, 1e-6);
                // Segments that share end points within joinTol join into continuous rails.
                var joinedRails = Curve.JoinCurves(railSegs.Where(c => c != null).ToArray(), joinTol);
                if (joinedRails != null)
                {
                    foreach (var jc in joinedRails) { if (jc != null && jc.IsValid) { res.Rails.Add(jc); } }
                }
            }

            if (doRail)
            {
                // Bridge collinear rail ends at the same height that stop short of each other.
                double bridgeMax = p.Width * (2.0 / 3.0);
                var bridges = new List<Curve>();
                for (int a0 = 0; a0 < res.Rails.Count; a0++)
                {
                    var ca = res.Rails[a0];
                    if (ca == null || !ca.IsValid) { continue; }
                    // Rails are compared at their midpoint heights, so only rails at one level
                    // bridge.
                    double za = ca.PointAtNormalizedLength(0.5).Z;
                    var endsA = new[] { (ca.PointAtStart, ca.TangentAtStart), (ca.PointAtEnd, ca.TangentAtEnd) };
                    for (int b0 = a0 + 1; b0 < res.Rails.Count; b0++)
                    {
                        var cb = res.Rails[b0];
                        if (cb == null || !cb.IsValid) { continue; }
                        if (Math.Abs(cb.PointAtNormalizedLength(0.5).Z - za) > tol) { continue; }
                        var endsB = new[] { (cb.PointAtStart, cb.TangentAtStart), (cb.PointAtEnd, cb.TangentAtEnd) };
                        foreach (var (pa, ta) in endsA)
                        {
                            foreach (var (pb, tb) in endsB)
                            {
                                double gap = pa.DistanceTo(pb);
                                if (gap < tol || gap > bridgeMax) { continue; }
                                var va = ta; var vb = tb; var vab = pb - pa;
                                // A bridge is added when both end tangents are parallel within
                                // about 11° (cosine 0.98) and the gap runs in line with them.
                                if (va.Unitize() && vb.Unitize() && vab.Unitize() && Math.Abs(va * vb) >= 0.98 && Math.Abs(vab * va) >= 0.98)
                                { bridges.Add(new LineCurve(pa, pb)); }
                            }
                        }
                    }
                }
                res.Rails.AddRange(bridges);
                for (int s = 0; s < res.Rails.Count; s++)
                {
                    // Each rail is simplified to lines and arcs where possible, within tol and 1°
                    // of angle.
                    var simp = res.Rails[s]?.Simplify(CurveSimplifyOptions.All, tol, RhinoMath.ToRadians(1.0));
                    if (simp != null && simp.IsValid) { res.Rails[s] = simp; }
                }
                res.Rails.RemoveAll(TooShort);

                // Without stringers, pull the rails inward by the rail inset.
                if (railInset > tol)
                {
                    for (int s = 0; s < res.Rails.Count; s++)
                    {
                        var rc = res.Rails[s];
                        if (rc == null || !rc.IsValid) { continue; }
                        var mp = rc.PointAtNormalizedLength(0.5);
                        var mpPl = new Plane(mp, plan.Frame.ZAxis);
                        var inward = NearestInward(mp);
                        Curve best = null; double bestScore = double.MinValue;
                        foreach (double off in new[] { railInset, -railInset })
                        {
                            Curve[] offs;
                            try { offs = rc.Offset(mpPl, off, tol, CurveOffsetCornerStyle.Sharp); }
                            catch { offs = null; }
                            if (offs == null || offs.Length == 0) { continue; }
                            var longest = offs.OrderByDescending(oc => oc.GetLength()).First();
                            // The offset that moves the midpoint farthest inward wins. Without a
                            // known inward direction, the shorter offset wins, which for a closed
                            // rail is the inner one.
                            double score = inward.HasValue ? (longest.PointAtNormalizedLength(0.5) - mp) * inward.Value : -longest.GetLength();
                            if (score > bestScore) { bestScore = score; best = longest; }
                        }
                        if (best != null && best.IsValid) { res.Rails[s] = best; }
                    }
                }
            }
        }

        // Shift the whole result down by the layout's datum.
        if (Math.Abs(plan.ZDatum) > RhinoMath.ZeroTolerance)
        {
            // The datum shift is applied before the mirror, to every solid and curve list.
            var shift = Transform.Translation(0, 0, -plan.ZDatum);
            foreach (var bk in res.All) { bk.Transform(shift); }
            foreach (var c in res.Rails) { c.Transform(shift); }
            foreach (var c in res.StringerBoundaries) { c.Transform(shift); }
            foreach (var c in res.StringerMidlines) { c.Transform(shift); }
            foreach (var bk in res.StringerTopFaces) { bk.Transform(shift); }
            foreach (var c in res.StringerMidlineProjected) { c.Transform(shift); }
        }

        if (p.Mirror)
        {
            // The mirror plane holds the frame X axis and world Z and passes through the middle of
            // the region's width.
            var mirrorOrigin = plan.Frame.PointAt(0, plan.RegionV * 0.5, 0);
            var mirror = Transform.Mirror(new Plane(mirrorOrigin, plan.Frame.XAxis, Vector3d.ZAxis));
            foreach (var bk in res.All) { bk.Transform(mirror); }
            foreach (var c in res.Rails) { c.Transform(mirror); }
            foreach (var c in res.StringerBoundaries) { c.Transform(mirror); }
            foreach (var c in res.StringerMidlines) { c.Transform(mirror); }
            foreach (var bk in res.StringerTopFaces) { bk.Transform(mirror); }
            foreach (var c in res.StringerMidlineProjected) { c.Transform(mirror); }
            if (res.SuggestCorners != null)
            {
                // The corners are mirrored as well, and they are replaced below whenever a valid
                // bounding box exists.
                for (int s = 0; s < res.SuggestCorners.Length; s++) { res.SuggestCorners[s].Transform(mirror); }
            }
        }

        // Marker corners = bounding box of the built stair in the layout frame; also decides whether it fits the region.
        var mrks = res.SuggestCorners; if (mrks != null && mrks.Length >= 4)
        {
            var fr = plan.Frame;
            Point3d At(double a, double b, double c) => fr.PointAt(a, b, c);
            // ChangeBasis maps world coordinates into the frame, so the box below is measured in
            // frame u, v and z.
            var basis = Transform.ChangeBasis(Plane.WorldXY, fr);
            var bb = BoundingBox.Empty;
            // Nosings are left out of the box.
            foreach (var bk in res.Treads.Concat(res.Risers).Concat(res.Landings).Concat(res.Stringers))
            { bb.Union(bk.GetBoundingBox(basis)); }
            if (bb.IsValid)
            {
                double u0 = bb.Min.X, u1 = bb.Max.X, r0 = bb.Min.Y, r1 = bb.Max.Y;
                double z0 = bb.Min.Z, z1 = bb.Max.Z;
                res.SuggestCorners = new[]
                {
                    At(u0, r0, z0), At(u1, r0, z0), At(u1, r1, z0), At(u0, r1, z0),
                    At(u0, r0, z1), At(u1, r0, z1), At(u1, r1, z1), At(u0, r1, z1),
                };
                // The stair fits when its frame box lies within 0..RegionU and 0..RegionV,
                // allowing tol.
                res.Fits = u0 >= -tol && r0 >= -tol
                           && u1 <= plan.RegionU + tol && r1 <= plan.RegionV + tol;
                // The layout's region warning is replaced by one based on the built box.
                res.Warnings.RemoveAll(w => w.Text.StartsWith("Stair exceeds the region"));
                if (!res.Fits) { res.Warnings.Add($"Stair exceeds the region - minimal box ≈ {u1 - u0:0.#} × {r1 - r0:0.#} (red dashed)."); }
            }
        }
        return res;
    }

    /// <summary> Scan R/G against code: just Tip, do not silently change geometry.</summary>
    private static void ValidateCode(Result res, ZStairParams p, double r, StairCodeProfile code, double tol)
    {
        // Each limit is checked only when it is set above tol, and a value must pass the limit by
        // more than tol to warn.
        if (code == null) return; string nm = code.Name;
        if (code.RiserMax > tol && r > code.RiserMax + tol) res.Warnings.Add(ZWarning.Tip($"[{nm}] riser R={r:0.#} exceeds max {code.RiserMax:0.#}."));
        if (code.RiserMin > tol && r < code.RiserMin - tol) res.Warnings.Add(ZWarning.Tip($"[{nm}] riser R={r:0.#} below min {code.RiserMin:0.#}."));
        if (code.GoingMin > tol && p.Going < code.GoingMin - tol) res.Warnings.Add(ZWarning.Tip($"[{nm}] going G={p.Going:0.#} below min {code.GoingMin:0.#}."));
        if (code.WidthMin > tol && p.Width < code.WidthMin - tol) res.Warnings.Add(ZWarning.Tip($"[{nm}] width W={p.Width:0.#} below min {code.WidthMin:0.#}."));
        // Example: R 175 and G 280 give 2R+G = 630, which is checked against the range.
        if (code.TwoRGMin > tol && code.TwoRGMax > tol)
        { double twoRG = 2 * r + p.Going; if (twoRG < code.TwoRGMin - tol || twoRG > code.TwoRGMax + tol) res.Warnings.Add(ZWarning.Tip($"[{nm}] 2R+G={twoRG:0.#} should be {code.TwoRGMin:0.#}–{code.TwoRGMax:0.#}.")); }
    }
}
