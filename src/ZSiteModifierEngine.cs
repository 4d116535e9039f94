using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik;

/// <summary>
/// Site modifier engine: rebuild a target NurbsSurface into an N×N control net and
/// optionally ray-project each control point onto arbitrary target geometry (Brep or
/// Mesh) along world -Z.
/// </summary>
public static class ZSiteModifierEngine
{
    public const int MinAxisCount = 2;
    public const int MaxAxisCount = 300;

    /// <summary>
    /// Compute U/V control counts from a target real-world spacing: the mid isocurve length
    /// in each direction divided by spacing, plus one.
    /// Both counts are at least MinAxisCount (2).
    /// </summary>
    public static void SpacingToCounts(Surface srf, double spacing, out int uCount, out int vCount)
    {
        // A zero or negative spacing is raised to 1e-6 so the divisions below stay finite; such a
        // tiny value then drives both counts to MaxAxisCount.
        spacing = System.Math.Max(1e-6, spacing);
        Interval uDomain = srf.Domain(0);
        Interval vDomain = srf.Domain(1);
        // A missing isocurve counts as length 0, which gives a count of 1 before clamping and so
        // ends at MinAxisCount.
        double uLen = srf.IsoCurve(0, vDomain.Mid)?.GetLength() ?? 0;
        double vLen = srf.IsoCurve(1, uDomain.Mid)?.GetLength() ?? 0;
        // Example: a 47 m mid isocurve at 10 m spacing rounds to 5 spans, giving 6 control points.
        // The result is clamped to 2..300.
        uCount = System.Math.Clamp((int)System.Math.Round(uLen / spacing) + 1, MinAxisCount, MaxAxisCount);
        vCount = System.Math.Clamp((int)System.Math.Round(vLen / spacing) + 1, MinAxisCount, MaxAxisCount);
    }

    /// <summary>Rebuild a face's surface into an N×N control net.</summary>
    public static NurbsSurface? RebuildGrid(Brep original, int uCount, int vCount, int degree = 3)
    {
        // Only single-face breps are rebuilt; any other face count yields null.
        if (original.Faces.Count != 1) return null;
        Surface srf = original.Faces[0].DuplicateSurface();
        // Degree must stay below the control-point count, so a 2-point axis drops to degree 1. The
        // floor of 1 also covers counts below 2.
        int u = System.Math.Max(1, System.Math.Min(degree, uCount - 1));
        int v = System.Math.Max(1, System.Math.Min(degree, vCount - 1));
        return srf.Rebuild(u, v, uCount, vCount);
    }

    public static NurbsSurface? RebuildGrid(Brep original, double spacing, int degree, out int uCount, out int vCount)
    {
        // Counts are zeroed first because out parameters must be set before the early null return.
        uCount = vCount = 0;
        if (original.Faces.Count != 1) return null;
        SpacingToCounts(original.Faces[0], spacing, out uCount, out vCount);
        return RebuildGrid(original, uCount, vCount, degree);
    }

    /// <summary>
    /// Driver: project a flat-grid control net onto provided target breps + meshes.
    /// </summary>
    public static Brep? BuildSmoothedSite(Brep original, double spacing,
        System.Collections.Generic.List<Brep> targetBreps, System.Collections.Generic.List<Mesh> targetMeshes,
        double tol, int smoothIterations = 0)
        => BuildSmoothedSite(original, spacing, targetBreps, targetMeshes, tol, smoothIterations, out _);

    public static Brep? BuildSmoothedSite(Brep original, double spacing,
        System.Collections.Generic.List<Brep> targetBreps, System.Collections.Generic.List<Mesh> targetMeshes,
        double tol, int smoothIterations, out NurbsSurface? grid)
        => BuildSmoothedSite(original, spacing, targetBreps, targetMeshes, tol, smoothIterations, out grid, out _, out _);

    public static Brep? BuildSmoothedSite(Brep original, double spacing,
        System.Collections.Generic.List<Brep> targetBreps, System.Collections.Generic.List<Mesh> targetMeshes,
        double tol, int smoothIterations, out NurbsSurface? grid, out int uCount, out int vCount)
        => BuildSmoothedSite(original, spacing, targetBreps, targetMeshes, tol, smoothIterations,
                             out grid, out uCount, out vCount, out _);

    /// <summary>
    /// Pipeline order matters: project, then fill misses, then smooth, then write Z. Filling before
    /// smoothing lets every cell take part in the neighbour averages. The returned grid is changed
    /// in place by ApplyZ, so the out value ends up holding the final heights.
    /// </summary>
    public static Brep? BuildSmoothedSite(Brep original, double spacing,
        System.Collections.Generic.List<Brep> targetBreps, System.Collections.Generic.List<Mesh> targetMeshes,
        double tol, int smoothIterations, out NurbsSurface? grid, out int uCount, out int vCount,
        out double smoothingDeviation)
    {
        grid = RebuildGrid(original, spacing, degree: 3, out uCount, out vCount);
        smoothingDeviation = 0;
        if (grid == null) return null;

        double startZ = ComputeStartZ(grid, targetBreps, targetMeshes);
        ProjectControlPoints(grid, targetBreps, targetMeshes, startZ, tol,
                             out bool[,] hit, out double[,] z);
        FillMisses(hit, z);
        if (smoothIterations > 0)
        {
            // SmoothZ works in place, so a copy is kept to measure how far smoothing moved the
            // heights.
            double[,] beforeSmoothing = (double[,])z.Clone();
            SmoothZ(z, smoothIterations);
            smoothingDeviation = AverageAbsoluteDeviation(beforeSmoothing, z);
        }
        return ApplyZ(grid, z);
    }

    private static double AverageAbsoluteDeviation(double[,] before, double[,] after)
    {
        int uMax = before.GetLength(0), vMax = before.GetLength(1);
        double sum = 0;
        int total = uMax * vMax;
        for (int u = 0; u < uMax; u++)
            for (int v = 0; v < vMax; v++)
                sum += System.Math.Abs(before[u, v] - after[u, v]);
        // Guards against division by zero for an empty array.
        return total <= 0 ? 0 : sum / total;
    }

    /// <summary>Ray start height: the highest Z of grid and targets, ×5.</summary>
    public static double ComputeStartZ(NurbsSurface grid,
        System.Collections.Generic.List<Brep> targetBreps, System.Collections.Generic.List<Mesh> targetMeshes)
    {
        double gridMaxZ = grid.GetBoundingBox(accurate: true).Max.Z;
        double targetMaxZ = gridMaxZ;
        foreach (Brep b in targetBreps) targetMaxZ = System.Math.Max(targetMaxZ, b.GetBoundingBox(accurate: true).Max.Z);
        foreach (Mesh m in targetMeshes) targetMaxZ = System.Math.Max(targetMaxZ, m.GetBoundingBox(accurate: true).Max.Z);
        // Example: a highest Z of 20 gives rays starting at 100.
        return targetMaxZ * 5.0;
    }

    /// <summary>
    /// Project each control point of the flat grid onto the targets along -Z, keeping
    /// only the highest hit per cell (multiple targets / overlapping faces).
    /// </summary>
    public static void ProjectControlPoints(NurbsSurface grid,
        System.Collections.Generic.List<Brep> targetBreps, System.Collections.Generic.List<Mesh> targetMeshes,
        double startZ, double tol, out bool[,] hit, out double[,] z)
    {
        int uMax = grid.Points.CountU, vMax = grid.Points.CountV;
        hit = new bool[uMax, vMax];
        z = new double[uMax, vMax];

        // Cell (u, v) is stored at flat index u*vMax+v. Result ids from the projection calls index
        // into this array and are decoded back at the end.
        Point3d[] starts = new Point3d[uMax * vMax];
        for (int u = 0; u < uMax; u++)
            for (int v = 0; v < vMax; v++)
            {
                Point3d p = grid.Points.GetControlPoint(u, v).Location;
                starts[u * vMax + v] = new Point3d(p.X, p.Y, startZ);
                // The grid's own Z is the default, so cells that no ray hits keep it until
                // FillMisses.
                z[u, v] = p.Z;
            }

        // Keyed by flat cell index and shared by the brep and mesh passes, so a cell hit by
        // several targets or faces keeps only the topmost Z.
        var best = new System.Collections.Generic.Dictionary<int, double>();
        Vector3d dir = -Vector3d.ZAxis;
        if (targetBreps.Count > 0)
        {
            Point3d[] results = Intersection.ProjectPointsToBrepsEx(
                targetBreps, starts, dir, tol, out int[] ids);
            if (results != null)
                for (int i = 0; i < results.Length; i++)
                {
                    int cell = ids[i];
                    if (!best.TryGetValue(cell, out double prev) || results[i].Z > prev)
                        best[cell] = results[i].Z;
                }
        }
        if (targetMeshes.Count > 0)
        {
            Point3d[] results = Intersection.ProjectPointsToMeshesEx(
                targetMeshes, starts, dir, tol, out int[] ids);
            if (results != null)
                for (int i = 0; i < results.Length; i++)
                {
                    int cell = ids[i];
                    if (!best.TryGetValue(cell, out double prev) || results[i].Z > prev)
                        best[cell] = results[i].Z;
                }
        }
        foreach (var kv in best)
        {
            // Example: with vMax 4, key 9 decodes to u 2, v 1.
            int u = kv.Key / vMax, v = kv.Key % vMax;
            hit[u, v] = true;
            z[u, v] = kv.Value;
        }
    }

    /// <summary>
    /// BFS from hit cells outward, writing each unvisited neighbor by copying the Z of the
    /// cell it was reached from.
    /// </summary>
    public static void FillMisses(bool[,] hit, double[,] z)
    {
        int uMax = hit.GetLength(0), vMax = hit.GetLength(1);
        bool[,] visited = new bool[uMax, vMax];
        var queue = new System.Collections.Generic.Queue<(int u, int v)>();
        for (int u = 0; u < uMax; u++)
            for (int v = 0; v < vMax; v++)
                if (hit[u, v]) { visited[u, v] = true; queue.Enqueue((u, v)); }
        // With no hits at all, every cell keeps the grid's original Z.
        if (queue.Count == 0) return;

        int[] du = { -1, 1, 0, 0 };
        int[] dv = { 0, 0, -1, 1 };
        while (queue.Count > 0)
        {
            var (u, v) = queue.Dequeue();
            for (int d = 0; d < 4; d++)
            {
                int nu = u + du[d], nv = v + dv[d];
                if (nu < 0 || nu >= uMax || nv < 0 || nv >= vMax || visited[nu, nv]) continue;
                // Because this is a breadth-first search, each missed cell copies the height of a
                // hit cell the fewest 4-neighbour steps away. Ties go to whichever cell was queued
                // first (row-major seeding).
                z[nu, nv] = z[u, v];
                // Marking on enqueue ensures each cell is written exactly once.
                visited[nu, nv] = true;
                queue.Enqueue((nu, nv));
            }
        }
    }

    /// <summary>
    /// Laplacian smoothing of the control-point heights. Each cell moves toward its
    /// neighbor average in proportion to its local relief relative to the largest relief;
    /// cells with no relief stay put.
    /// </summary>
    public static void SmoothZ(double[,] z, int iterations)
    {
        if (iterations <= 0) return;
        int uMax = z.GetLength(0), vMax = z.GetLength(1);
        // A 1×1 array has no neighbours to average with.
        if (uMax < 2 && vMax < 2) return;

        // Relief is measured once from the input, so the weights stay fixed across all iterations.
        double[,] relief = LocalRelief(z);
        // The small floor avoids division by zero; on an entirely flat array every weight is 0 and
        // nothing moves.
        double maxRelief = 1e-9;
        for (int u = 0; u < uMax; u++)
            for (int v = 0; v < vMax; v++)
                if (relief[u, v] > maxRelief) maxRelief = relief[u, v];

        for (int iter = 0; iter < iterations; iter++)
        {
            // Each pass reads only the previous values, so the result does not depend on loop
            // order.
            double[,] next = (double[,])z.Clone();
            for (int u = 0; u < uMax; u++)
                for (int v = 0; v < vMax; v++)
                {
                    // Example: z 10, neighbour average 6, relief 2 against a largest relief of 4
                    // gives a weight of 0.5, moving z to 8.
                    double smoothness = relief[u, v] / maxRelief;
                    if (smoothness <= 0) continue; // broad site plateau preserved
                    double nAvg = NeighborAverage(z, u, v);
                    next[u, v] = z[u, v] + (nAvg - z[u, v]) * smoothness;
                }
            // Both arrays have the same shape, so a flat element copy lines up cell for cell.
            System.Array.Copy(next, z, next.Length);
        }
    }

    /// <summary>Per-cell maximum height difference to its planar 4-neighbors.</summary>
    public static double[,] LocalRelief(double[,] z)
    {
        int uMax = z.GetLength(0), vMax = z.GetLength(1);
        var relief = new double[uMax, vMax];
        int[] du = { -1, 1, 0, 0 };
        int[] dv = { 0, 0, -1, 1 };
        for (int u = 0; u < uMax; u++)
            for (int v = 0; v < vMax; v++)
            {
                double maxDiff = 0;
                for (int d = 0; d < 4; d++)
                {
                    int nu = u + du[d], nv = v + dv[d];
                    if (nu < 0 || nu >= uMax || nv < 0 || nv >= vMax) continue;
                    var diff = System.Math.Abs(z[nu, nv] - z[u, v]);
                    if (diff > maxDiff) maxDiff = diff;
                }
                relief[u, v] = maxDiff;
            }
        return relief;
    }

    private static double NeighborAverage(double[,] z, int u, int v)
    {
        int uMax = z.GetLength(0), vMax = z.GetLength(1);
        int[] du = { -1, 1, 0, 0 };
        int[] dv = { 0, 0, -1, 1 };
        double total = 0;
        int count = 0;
        for (int d = 0; d < 4; d++)
        {
            int nu = u + du[d], nv = v + dv[d];
            if (nu < 0 || nu >= uMax || nv < 0 || nv >= vMax) continue;
            total += z[nu, nv];
            count++;
        }
        // Count is zero only for a 1×1 array; the cell then keeps its own height.
        return count <= 0 ? z[u, v] : total / count;
    }

    /// <summary>Write each control point's Z back to the grid and convert to a Brep.</summary>
    public static Brep ApplyZ(NurbsSurface grid, double[,] z)
    {
        int uMax = grid.Points.CountU;
        int vMax = grid.Points.CountV;
        for (int u = 0; u < uMax; u++)
            for (int v = 0; v < vMax; v++)
            {
                ControlPoint cp = grid.Points.GetControlPoint(u, v);
                Point3d location = cp.Location;
                // Only Z is replaced; X, Y and the weight are kept.
                grid.Points.SetControlPoint(u, v, new ControlPoint(location.X, location.Y, z[u, v], cp.Weight));
            }
        return grid.ToBrep();
    }

    /// <summary>Every control point location in grid order (u-major, then v).</summary>
    public static System.Collections.Generic.List<Point3d> AllControlPoints(NurbsSurface grid)
    {
        var list = new System.Collections.Generic.List<Point3d>(grid.Points.CountU * grid.Points.CountV);
        for (int u = 0; u < grid.Points.CountU; u++)
            for (int v = 0; v < grid.Points.CountV; v++)
                list.Add(grid.Points.GetControlPoint(u, v).Location);
        return list;
    }

    /// <summary>
    /// CountU isocurves at evenly spaced U parameters plus CountV isocurves at evenly
    /// spaced V parameters.
    /// </summary>
    public static System.Collections.Generic.List<Curve> ControlGridCurves(NurbsSurface grid)
    {
        var list = new System.Collections.Generic.List<Curve>();
        Interval uDomain = grid.Domain(0), vDomain = grid.Domain(1);
        int uCount = grid.Points.CountU, vCount = grid.Points.CountV;
        for (int u = 0; u < uCount; u++)
        {
            // The uCount == 1 case avoids dividing by zero. Example: domain 0..1 with 5 curves
            // gives parameters 0, 0.25, 0.5, 0.75 and 1.
            double uParam = uCount == 1 ? uDomain.Min : uDomain.Min + (uDomain.Max - uDomain.Min) * u / (uCount - 1);
            Curve? c = grid.IsoCurve(1, uParam);
            if (c != null) list.Add(c);
        }
        for (int v = 0; v < vCount; v++)
        {
            double vParam = vCount == 1 ? vDomain.Min : vDomain.Min + (vDomain.Max - vDomain.Min) * v / (vCount - 1);
            Curve? c = grid.IsoCurve(0, vParam);
            if (c != null) list.Add(c);
        }
        return list;
    }

    /// <summary>One contour curve cut across the finished site.</summary>
    public readonly struct SiteContour
    {
        public readonly Curve Curve;
        public readonly bool IsMajor;
        public readonly string Label; // Z value on major levels, empty otherwise

        public SiteContour(Curve curve, bool isMajor, string label)
        {
            Curve = curve;
            IsMajor = isMajor;
            Label = label;
        }
    }

    /// <summary>
    /// Contour lines across the FINISHED site, every <paramref name="spacing"/> along Z.
    /// Every fifth level is marked <see cref="SiteContour.IsMajor"/> and labelled with its Z.
    /// </summary>
    public static System.Collections.Generic.List<SiteContour> BuildContours(Brep result, double spacing, double tol, RhinoDoc doc)
    {
        var list = new System.Collections.Generic.List<SiteContour>();
        if (spacing <= 0) return list;

        // Contours are cut from a render mesh, so their accuracy follows that mesh rather than the
        // exact brep.
        Mesh[] meshes = Mesh.CreateFromBrep(result, MeshingParameters.FastRenderMesh);
        if (meshes == null || meshes.Length == 0) return list;

        double minZ = double.MaxValue, maxZ = double.MinValue;
        foreach (Mesh mesh in meshes)
            foreach (Point3f v in mesh.Vertices)
            {
                if (v.Z < minZ) minZ = v.Z;
                if (v.Z > maxZ) maxZ = v.Z;
            }
        // A result with no height range yields no contours.
        if (maxZ <= minZ) return list;

        // Levels start at a whole multiple of spacing at or below the lowest vertex. Example: min
        // Z 3.7 at spacing 0.5 starts at 3.5.
        var start = System.Math.Floor(minZ / spacing) * spacing;
        // levelIndex → collected curves at that level, across every mesh
        var byLevel = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Curve>>();
        foreach (Mesh mesh in meshes)
        {
            Curve[]? cs = Mesh.CreateContourCurves(mesh,
                new Point3d(0, 0, start), new Point3d(0, 0, maxZ), spacing, tol);
            if (cs == null) continue;
            foreach (Curve c in cs)
            {
                if (c == null) continue;
                // The level index is counted from start, and rounding absorbs small drift in the
                // curve height. Example: Z 5.0 with start 3.5 and spacing 0.5 is level 3. Majors
                // are therefore every fifth level counted from start.
                int level = (int)System.Math.Round((c.PointAtStart.Z - start) / spacing);
                if (!byLevel.TryGetValue(level, out var levelCurves)) byLevel[level] = levelCurves = new();
                levelCurves.Add(c);
            }
        }

        foreach (var kvp in byLevel)
        {
            // stitch the per-face bits back into one loop/chain per level where possible
            var joined = Curve.JoinCurves(kvp.Value, tol) ?? kvp.Value.ToArray();
            bool isMajor = kvp.Key % 5 == 0;
            string label = isMajor
                ? ZUnits.FormatLength(kvp.Value[0].PointAtStart.Z, doc, DimensionStyle.LengthDisplay.ModelUnits, UnitSystem.None, 1)
                : "";
            foreach (Curve c in joined)
            {
                if (c != null) list.Add(new SiteContour(c, isMajor, label));
            }
        }
        return list;
    }

    /// <summary>
    /// Split a list of geometries into Breps and Meshes for the modifier's targets, using
    /// <see cref="ZElevationEngine.SplitGeom"/> and adding a mesh for every SubD.
    /// </summary>
    public static void ClassifyTargets(System.Collections.Generic.IEnumerable<GeometryBase> geos,
        MeshingParameters mp, out System.Collections.Generic.List<Brep> breps, out System.Collections.Generic.List<Mesh> meshes)
    {
        breps = new();
        meshes = new();
        ZElevationEngine.SplitGeom(geos, breps, meshes);

        // SubDs: convert to a mesh and project the same way as a Mesh target.
        foreach (GeometryBase g in geos)
        {
            if (g is not SubD sd) continue;
            // A SubD is meshed at density 2. Meshes without vertices are skipped because no ray
            // could hit them.
            Mesh? m = Mesh.CreateFromSubD(sd, 2);
            if (m != null && m.Vertices.Count > 0) meshes.Add(m);
        }
    }
}
