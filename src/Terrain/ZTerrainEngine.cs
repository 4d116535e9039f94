using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik
{
    // The Analyze Terrain dialog's metrics, in the order of its segment.
    public enum TerrainMetric
    {
        Elevation,
        Slope,
        Contour,
        Aspect,
    }

    // Contour levels of the terrain analysis mesh and the spots their labels sit at.
    public static class ZTerrainEngine
    {
        // One contour elevation: Z = K * interval, its pieces as curves and as line segments.
        public sealed class ContourLevel
        {
            public double Z;
            public int K;
            public List<Curve> Curves = new List<Curve>();
            public Line[] Lines = Array.Empty<Line>();
        }

        // Levels on the interval grid anchored at zero, from the range bottom to its top;
        // levels the mesh does not reach are left out.
        public static List<ContourLevel> Contours(Mesh mesh, double zmin, double zmax, double interval, double tol)
        {
            var levels = new List<ContourLevel>();
            if (mesh is null || interval <= 0 || zmax < zmin) return levels;
            double start = Math.Floor(zmin / interval) * interval;
            var curves = Mesh.CreateContourCurves(mesh, new Point3d(0, 0, start), new Point3d(0, 0, zmax), interval, tol);
            if (curves is null) return levels;
            foreach (var group in curves.Where(c => c is not null).GroupBy(c => (int)Math.Round(c.PointAtStart.Z / interval)).OrderBy(g => g.Key))
            {
                var level = new ContourLevel { K = group.Key, Z = group.Key * interval, Curves = group.ToList() };
                var lines = new List<Line>();
                foreach (var c in level.Curves)
                    if (c.TryGetPolyline(out var pl))
                        for (int i = 0; i < pl.SegmentCount; i++) lines.Add(pl.SegmentAt(i));
                level.Lines = lines.ToArray();
                levels.Add(level);
            }
            return levels;
        }

        // Up to count points spread evenly along the level's total length, at the middle of each share.
        public static IEnumerable<Point3d> LabelPoints(ContourLevel level, int count)
        {
            double total = level.Curves.Sum(c => c.GetLength());
            if (count <= 0 || total <= 0) yield break;
            double step = total / count, s = step / 2;
            foreach (var c in level.Curves)
            {
                double len = c.GetLength();
                for (; s < len; s += step)
                    if (c.LengthParameter(s, out double t)) yield return c.PointAt(t);
                s -= len;
            }
        }
    }
}
