/*
 * Builds frame-aligned box solids and landing slabs, combines landing rectangles, welds touching
 * stringer pieces and lists storey heights. Landing rectangles are tuples in the layout frame: u
 * along frame X, v along frame Y, zc the top height and thk the thickness. MergeLandings first
 * collapses pairs that share a full edge. EmitLandingSlabs then Boolean-unions any rectangles that
 * still touch. UnionStringers groups pieces with a union-find over padded bounding boxes before it
 * unions each group. FloorLevels and IsFloorLevel give cumulative storey heights and a tolerant
 * test against them.
 */
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Boxes, landings, stringer welding and floor levels for ZStairEngine.</summary>
public static partial class ZStairEngine
{
    /// <summary> Axis-aligned box along dir (u), side (v), up (z).</summary>
    internal static void AddBox(List<Brep> sink, Point3d origin, Vector3d dir, Vector3d side,
                                Interval xR, Interval yR, Interval zR)
    {
        // Only the height span is tested here; a zero-length x or y interval is left for
        // Box.IsValid to reject.
        if (zR.Length <= 1e-9) { return; }
        // The z interval runs along this plane's normal, dir × side, so it points up only when
        // dir, side and world Z form a right-handed set.
        var plane = new Plane(origin, dir, side);
        var box = new Box(plane, xR, yR, zR);
        if (!box.IsValid)
        { return; }
        var bk = box.ToBrep(); if (bk != null)
        { sink.Add(bk); }
    }

    /// <summary> Landing slab from its corner points: plan bounds in the frame, thickness below zTop.</summary>
    internal static void AddLanding(List<Brep> sink, Plane frame, Point3d[] corners, double zTop, double thick)
    {
        // The bounds start inverted so that the first corner that remaps sets them; corners that
        // fail to remap are skipped.
        double uA = double.MaxValue, uB = double.MinValue, vA = double.MaxValue, vB = double.MinValue;
        foreach (var c in corners)
            if (frame.RemapToPlaneSpace(c, out var q))
            {
                uA = Math.Min(uA, q.X); uB = Math.Max(uB, q.X);
                vA = Math.Min(vA, q.Y); vB = Math.Max(vB, q.Y);
            }
        // If no corner remapped, or all corners lie on one line, the bounds stay empty or flat and
        // no slab is made.
        if (uB <= uA || vB <= vA) { return; }
        var box = new Box(frame, new Interval(uA, uB), new Interval(vA, vB),
                          new Interval(zTop - thick, zTop));
        if (!box.IsValid)
        { return; }
        var bk = box.ToBrep(); if (bk != null)
        { sink.Add(bk); }
    }

    /// <summary> Landings at the same level and thickness that share a full edge and touch are merged into one rectangle.</summary>
    private static List<(double u0, double u1, double v0, double v1, double zc, double thk)>
        MergeLandings(List<(double u0, double u1, double v0, double v1, double zc, double thk)> src, double tol)
    {
        // The merge works on a copy, so the caller's list is left unchanged.
        var ls = new List<(double u0, double u1, double v0, double v1, double zc, double thk)>(src);
        double ztol = Math.Max(tol, 1e-6);
        // After each merge the scan restarts, because RemoveAt shifts indices and the grown
        // rectangle may now meet others; the loop ends after a full pass with no merge.
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int a = 0; a < ls.Count && !changed; a++)
                for (int b = a + 1; b < ls.Count && !changed; b++)
                {
                    var A = ls[a]; var B = ls[b];
                    if (Math.Abs(A.zc - B.zc) > ztol || Math.Abs(A.thk - B.thk) > ztol) { continue; }
                    // The overlap tests are padded by ztol, so rectangles that only touch along an
                    // edge count as overlapping.
                    bool vOverlap = A.v0 < B.v1 + ztol && B.v0 < A.v1 + ztol;
                    bool uOverlap = A.u0 < B.u1 + ztol && B.u0 < A.u1 + ztol;
                    bool uEq = Math.Abs(A.u0 - B.u0) < ztol && Math.Abs(A.u1 - B.u1) < ztol;
                    bool vEq = Math.Abs(A.v0 - B.v0) < ztol && Math.Abs(A.v1 - B.v1) < ztol;
                    // Example: A is u 0..1000, v 0..500 and B is u 1000..1800 with the same v, so
                    // they become u 0..1800. The merged rectangle keeps A's height and thickness.
                    if (vEq && uOverlap)
                    { ls[a] = (Math.Min(A.u0, B.u0), Math.Max(A.u1, B.u1), A.v0, A.v1, A.zc, A.thk); ls.RemoveAt(b); changed = true; }
                    else if (uEq && vOverlap)
                    { ls[a] = (A.u0, A.u1, Math.Min(A.v0, B.v0), Math.Max(A.v1, B.v1), A.zc, A.thk); ls.RemoveAt(b); changed = true; }
                }
        }
        return ls;
    }

    /// <summary> Emits landing slabs: touching rectangles at one level are grown by 0.001 and unioned into one solid.</summary>
    private static void EmitLandingSlabs(List<Brep> sink, Plane frame,
                                         List<(double u0, double u1, double v0, double v1, double zc, double thk)> rects,
                                         double tol)
    {
        // Each clustered rectangle is enlarged by this amount, so neighbours overlap instead of
        // just touching when they are unioned.
        double grow = 0.001;
        var done = new bool[rects.Count];
        for (int c = 0; c < rects.Count; c++)
        {
            if (done[c]) { continue; }
            var cluster = new List<int> { c };
            done[c] = true;
            // Rectangles are scanned once in index order; one joins the cluster when it touches,
            // within grow, any member gathered so far and has the same level and thickness.
            for (int g = c + 1; g < rects.Count; g++)
            {
                if (done[g] || Math.Abs(rects[g].zc - rects[c].zc) > tol || Math.Abs(rects[g].thk - rects[c].thk) > tol) { continue; }
                foreach (int m in cluster)
                {
                    var A = rects[m]; var B = rects[g];
                    if (A.u0 < B.u1 + grow && B.u0 < A.u1 + grow && A.v0 < B.v1 + grow && B.v0 < A.v1 + grow)
                    { cluster.Add(g); done[g] = true; break; }
                }
            }
            // A rectangle with no neighbour becomes a plain box without the growth.
            if (cluster.Count == 1)
            {
                var s = rects[c];
                AddFrameBox(sink, frame, new Interval(s.u0, s.u1), new Interval(s.v0, s.v1), new Interval(s.zc - s.thk, s.zc));
                continue;
            }
            var parts = new List<Brep>();
            foreach (int m in cluster)
            {
                var s = rects[m];
                var box = new Box(frame, new Interval(s.u0 - grow, s.u1 + grow), new Interval(s.v0 - grow, s.v1 + grow), new Interval(s.zc - s.thk, s.zc));
                if (!box.IsValid) { continue; }
                var bk = box.ToBrep(); if (bk != null) { parts.Add(bk); }
            }
            // The union tolerance is the smaller of grow and tol. If the union gives nothing, the
            // grown boxes are added separately.
            var un = Brep.CreateBooleanUnion(parts, Math.Min(grow, tol));
            if (un != null && un.Length > 0) { foreach (var sb in un) { sb.MergeCoplanarFaces(tol); sink.Add(sb); } }
            else { sink.AddRange(parts); }
        }
    }

    /// <summary> Groups stringer pieces whose bounding boxes touch and unions each group.</summary>
    internal static List<Brep> UnionStringers(List<Brep> planks, double tol)
    {
        // Null pieces are dropped. Zero or one piece is returned as it is, without face merging.
        var srcL = planks.Where(b => b != null).ToList();
        if (srcL.Count <= 1) { return srcL; }
        var bbs = srcL.Select(b => b.GetBoundingBox(false)).ToList();
        // Pieces whose boxes come within this gap count as touching: 4 × tol, but never less than
        // 1e-4.
        double gap = Math.Max(tol * 4.0, 1e-4);
        var par = new int[srcL.Count];
        // Find returns a set's root and halves the path as it climbs.
        int Find(int x) { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; }
        bool Touch(BoundingBox a, BoundingBox b)
            => a.Min.X <= b.Max.X + gap && b.Min.X <= a.Max.X + gap
            && a.Min.Y <= b.Max.Y + gap && b.Min.Y <= a.Max.Y + gap
            && a.Min.Z <= b.Max.Z + gap && b.Min.Z <= a.Max.Z + gap;
        for (int m = 0; m < par.Length; m++) { par[m] = m; }
        for (int i = 0; i < srcL.Count; i++)
            for (int j = i + 1; j < srcL.Count; j++)
                if (Touch(bbs[i], bbs[j])) { par[Find(i)] = Find(j); }
        var groups = new Dictionary<int, List<Brep>>();
        for (int w = 0; w < srcL.Count; w++)
        {
            // Pieces are bucketed by their root, so each bucket holds one connected group.
            if (!groups.TryGetValue(Find(w), out var g)) { g = groups[Find(w)] = new List<Brep>(); }
            g.Add(srcL[w]);
        }
        var res = new List<Brep>();
        foreach (var g in groups.Values)
        {
            // A single piece is not unioned but still gets its coplanar faces merged.
            if (g.Count == 1) { g[0].MergeCoplanarFaces(tol); res.Add(g[0]); continue; }
            var u = Brep.CreateBooleanUnion(g, tol);
            if (u != null && u.Length > 0) { foreach (var sb in u) { sb.MergeCoplanarFaces(tol); res.Add(sb); } }
            else { res.AddRange(g); }
        }
        return res;
    }

    /// <summary> Cumulative storey levels, starting at 0.</summary>
    private static List<double> FloorLevels(ZStairParams p)
    {
        // Example: storeys of 3000 and 2800 give levels 0, 3000 and 5800.
        var levels = new List<double> { 0.0 };
        double z = 0.0;
        foreach (var seg in p.ExpandStoreys()) { z += seg; levels.Add(z); }
        return levels;
    }

    private static bool IsFloorLevel(double z, List<double> floorZs)
    {
        // The tolerance is 1e-3 plus a part relative to the level, so for a level of 5800 a height
        // counts within about 0.0068.
        foreach (var fz in floorZs) { if (Math.Abs(z - fz) < 1e-3 + Math.Abs(fz) * 1e-6) { return true; } }
        return false;
    }
}
