using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>How one grid direction is divided: a number of bays, or a target spacing.</summary>
    public enum GridMode { Count, Spacing }

    /// <summary>
    /// Builds a stick curtain wall along path curves. The path is the glass centreline: mullions and
    /// transoms sit on the interior side (left of travel; right with FlipInOut), caps on the glass's
    /// exterior face, silicone in the glass plane between panes. Legs are split at the path's corners
    /// and divided into bays along their length; transoms run at the base, the head, every storey
    /// boundary, the slab line below each boundary and the custom rows, broken at every mullion.
    /// </summary>
    public static class ZCurtainWallEngine
    {
        public class Params
        {
            public double Height = 4572;
            public List<double> StoryHeights = new List<double>();
            public double SlabThickness;
            public bool FlipInOut;
            public bool Linearize = true;
            public GridMode HorizMode = GridMode.Spacing;
            public GridMode VertMode = GridMode.Spacing;
            public int HorizCount = 1;
            public int VertCount = 1;
            public double HorizSpacing = 1500;
            public double VertSpacing;
            public bool HorizEvenFit = true;
            public bool VertUseCustom = true;
            // Transom rows: distance from the storey floor, and the row's pattern (null = every bay).
            public List<(double Dist, string Name)> VertCustom = new List<(double, string)>();
            public List<(double Dist, string Name)> GroundVertCustom = new List<(double, string)>();
            public List<(double Dist, string Name)> TypicalVertCustom = new List<(double, string)>();
            public bool MullionOn = true, SiliconeOn = true, CapOn = true;
            public bool TransomOn = true, TransomSiliconeOn = true, TransomCapOn = true;
            public double MullionWidth = 60, MullionDepth = 101.6;
            public double SiliconeWidth = 10, CapWidth = 60, CapDepth = 20;
            public double TransomWidth = 60, TransomDepth = 101.6;
            public double TransomSiliconeWidth = 10, TransomCapWidth = 60, TransomCapDepth = 20;
            public double GlassThickness = 12;
        }

        public class Result
        {
            public List<Brep> Mullions = new List<Brep>();
            public List<Brep> Transoms = new List<Brep>();
            public List<Brep> Glass = new List<Brep>();
            public List<Brep> SpandrelGlass = new List<Brep>();
            public List<Brep> MullionCaps = new List<Brep>();
            public List<Brep> TransomCaps = new List<Brep>();
            public List<Brep> MullionSilicone = new List<Brep>();
            public List<Brep> TransomSilicone = new List<Brep>();
        }

        // A transom line: height above the base, the bays it runs in (null = all) and whether the
        // glass above it is spandrel (the slab line below a storey boundary).
        private class Level
        {
            public double Z;
            public bool[] Pattern;
            public bool Slab;
        }

        /// <summary>Total length of the joined path.</summary>
        public static double PathTotalLength(List<Curve> curves, double tol) =>
            JoinPath(curves, tol).Sum(c => c.GetLength());

        /// <summary>
        /// Bay width a division gives over <paramref name="total"/>: Count splits it into count bays;
        /// Spacing with evenFit fits the nearest whole number of bays to the target, otherwise the
        /// target itself (Fixed). 0 when nothing can be divided.
        /// </summary>
        public static double ActualSpacing(double total, GridMode mode, int count, double target, bool evenFit)
        {
            if (total <= 0) return 0;
            if (mode == GridMode.Count) return count > 0 ? total / count : 0;
            if (target <= 0) return 0;
            return evenFit ? total / Math.Max(1, Math.Round(total / target)) : target;
        }

        public static Result BuildPath(List<Curve> curves, Params p, double tol, out string warn)
        {
            warn = null;
            var r = new Result();
            bool multi = p.Height <= tol;
            var stories = multi ? p.StoryHeights.Where(h => h > tol).ToList() : new List<double> { p.Height };
            if (stories.Count == 0) { warn = "the wall has no height."; return r; }
            var paths = JoinPath(curves, tol);
            if (paths.Count == 0) { warn = "no usable path curve."; return r; }

            var levels = Levels(p, stories, multi, tol, out double height);
            foreach (var path in paths) BuildRun(path, p, levels, height, tol, r);
            return r;
        }

        private static List<Curve> JoinPath(List<Curve> curves, double tol)
        {
            var valid = (curves ?? new List<Curve>()).Where(c => c != null && c.IsValid && c.GetLength() > tol).ToList();
            if (valid.Count < 2) return valid;
            var joined = Curve.JoinCurves(valid, tol, true);
            return joined != null && joined.Length > 0 ? joined.ToList() : valid;
        }

        // Station distances 0..len along one leg for a grid direction.
        private static List<double> Stations(double len, GridMode mode, int count, double spacing, bool evenFit, double tol)
        {
            var d = new List<double> { 0.0 };
            if (mode == GridMode.Spacing && !evenFit && spacing > tol)
                for (double v = spacing; v < len - tol; v += spacing) d.Add(v);
            else
            {
                double step = ActualSpacing(len, mode, count, spacing, evenFit);
                int n = step > tol ? Math.Max(1, (int)Math.Round(len / step)) : 1;
                for (int i = 1; i < n; i++) d.Add(len * i / n);
            }
            d.Add(len);
            return d;
        }

        // Transom lines of the whole stack: each storey's floor, its slab line and its rows, then the head.
        private static List<Level> Levels(Params p, List<double> stories, bool multi, double tol, out double height)
        {
            var levels = new List<Level>();
            double floor = 0;
            for (int k = 0; k < stories.Count; k++)
            {
                double h = stories[k], top = floor + h;
                levels.Add(new Level { Z = floor });
                double slab = multi ? p.SlabThickness : 0;
                double rowTop = slab > tol && slab < h - tol ? top - slab : top;
                if (rowTop < top) levels.Add(new Level { Z = rowTop, Slab = true });

                List<(double Dist, string Name)> rows;
                if (p.VertUseCustom)
                    rows = !multi ? p.VertCustom : k == 0 ? p.GroundVertCustom : p.TypicalVertCustom;
                else
                {
                    var d = Stations(rowTop - floor, p.VertMode, p.VertCount, p.VertSpacing, false, tol);
                    rows = d.Skip(1).Take(d.Count - 2).Select(v => (v, (string)null)).ToList();
                }
                foreach (var (dist, name) in rows)
                    if (dist > tol && floor + dist < rowTop - tol)
                        levels.Add(new Level { Z = floor + dist, Pattern = Pattern(name) });
                floor = top;
            }
            levels.Add(new Level { Z = floor });
            height = floor;
            return levels.OrderBy(l => l.Z).ToList();
        }

        // "0,1,0": the row runs in the bays marked non-zero, repeating along the wall.
        private static bool[] Pattern(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var flags = name.Split(',').Select(s => int.TryParse(s.Trim(), out int v) ? (bool?)(v != 0) : null)
                .Where(f => f.HasValue).Select(f => f.Value).ToArray();
            return flags.Length > 0 ? flags : null;
        }

        private static void BuildRun(Curve path, Params p, List<Level> levels, double height, double tol, Result r)
        {
            bool left = !p.FlipInOut;
            bool closed = path.IsClosed;
            var marks = ZRailingEngine.CornerParams(path, tol);
            var pieces = marks.Count > 0 ? path.Split(marks) : null;
            var legs = (pieces == null || pieces.Length == 0 ? new[] { path } : pieces)
                .Where(l => l != null && l.IsValid && l.GetLength() > tol).ToList();
            int nLegs = legs.Count;
            double g = p.GlassThickness * 0.5;
            double mw = p.MullionOn ? p.MullionWidth * 0.5 : 0;
            double sw = p.SiliconeOn ? p.SiliconeWidth * 0.5 : 0;
            double tsw = p.TransomSiliconeOn ? p.TransomSiliconeWidth * 0.5 : 0;
            int bay = 0;

            for (int li = 0; li < nLegs; li++)
            {
                var leg = legs[li];
                var d = Stations(leg.GetLength(), p.HorizMode, p.HorizCount, p.HorizSpacing, p.HorizEvenFit, tol);
                int last = d.Count - 1;

                // Mullions, their caps and (between panes) their silicone, full height.
                for (int i = 0; i <= last; i++)
                {
                    if (i == 0 && (li > 0 || closed)) continue;  // the previous leg's end stands here
                    bool pathEnd = !closed && ((li == 0 && i == 0) || (li == nLegs - 1 && i == last));
                    if (!leg.LengthParameter(d[i], out double t)) continue;
                    var at = leg.PointAt(t);
                    var tan = leg.TangentAt(t);
                    if (i == last && (li + 1 < nLegs || closed)) tan += legs[(li + 1) % nLegs].TangentAtStart;
                    tan.Z = 0;
                    if (!tan.Unitize()) continue;
                    if (p.MullionOn) Add(r.Mullions, Band(Across(at, tan, p.MullionWidth), left, g, g + p.MullionDepth, 0, height, tol));
                    if (p.MullionOn && p.CapOn) Add(r.MullionCaps, Band(Across(at, tan, p.CapWidth), left, -g - p.CapDepth, -g, 0, height, tol));
                    if (p.SiliconeOn && !pathEnd) Add(r.MullionSilicone, Band(Across(at, tan, p.SiliconeWidth), left, -g, g, 0, height, tol));
                }

                // Bays: transoms and caps between the mullions, glass rows between the transom lines.
                for (int i = 0; i < last; i++, bay++)
                {
                    bool startEnd = !closed && li == 0 && i == 0;
                    bool endEnd = !closed && li == nLegs - 1 && i + 1 == last;
                    var lines = levels.Where(l => l.Pattern == null || l.Pattern[bay % l.Pattern.Length]).ToList();
                    var frame = Piece(leg, d[i] + mw, d[i + 1] - mw, p.Linearize, tol);
                    var pane = Piece(leg, d[i] + (startEnd ? 0 : sw), d[i + 1] - (endEnd ? 0 : sw), p.Linearize, tol);
                    for (int m = 0; m < lines.Count; m++)
                    {
                        double z = lines[m].Z;
                        double zc = Math.Min(Math.Max(z, p.TransomWidth * 0.5), height - p.TransomWidth * 0.5);
                        if (frame != null && p.TransomOn)
                        {
                            Add(r.Transoms, Band(frame, left, g, g + p.TransomDepth, zc - p.TransomWidth * 0.5, zc + p.TransomWidth * 0.5, tol));
                            if (p.TransomCapOn)
                                Add(r.TransomCaps, Band(frame, left, -g - p.TransomCapDepth, -g, zc - p.TransomCapWidth * 0.5, zc + p.TransomCapWidth * 0.5, tol));
                        }
                        bool inner = m > 0 && m + 1 < lines.Count;
                        if (pane != null && inner && p.TransomSiliconeOn)
                            Add(r.TransomSilicone, Band(pane, left, -g, g, z - tsw, z + tsw, tol));
                        if (pane != null && m + 1 < lines.Count)
                        {
                            double z0 = z + (m > 0 ? tsw : 0);
                            double z1 = lines[m + 1].Z - (m + 2 < lines.Count ? tsw : 0);
                            Add(lines[m].Slab ? r.SpandrelGlass : r.Glass, Band(pane, left, -g, g, z0, z1, tol));
                        }
                    }
                }
            }
        }

        private static void Add(List<Brep> list, Brep b)
        {
            if (b != null) list.Add(b);
        }

        // A straight piece of the given width across a station, along the path's tangent.
        private static Curve Across(Point3d at, Vector3d tan, double width) =>
            new LineCurve(at - tan * (width * 0.5), at + tan * (width * 0.5));

        // The leg between two lengths: its chord when linearized, else the leg's own stretch.
        private static Curve Piece(Curve leg, double a, double b, bool linear, double tol)
        {
            if (b - a <= tol || !leg.LengthParameter(a, out double ta) || !leg.LengthParameter(b, out double tb)) return null;
            return linear ? new LineCurve(leg.PointAt(ta), leg.PointAt(tb)) : leg.Trim(ta, tb);
        }

        // The strip between the offsets n0 < n1 of a piece (toward the interior), extruded from z0 to z1
        // above the path.
        private static Brep Band(Curve piece, bool left, double n0, double n1, double z0, double z1, double tol)
        {
            if (piece == null || n1 - n0 <= tol || z1 - z0 <= tol) return null;
            var a = ZRailingEngine.OffsetHorizontal(piece, n0, left, tol);
            var b = ZRailingEngine.OffsetHorizontal(piece, n1, left, tol);
            if (a == null || b == null) return null;
            b.Reverse();
            var loop = Curve.JoinCurves(new Curve[] { a, new LineCurve(a.PointAtEnd, b.PointAtStart), b, new LineCurve(b.PointAtEnd, a.PointAtStart) }, tol);
            if (loop == null || loop.Length != 1 || !loop[0].IsClosed) return null;
            loop[0].Translate(new Vector3d(0, 0, z0));
            return ZLouverEngine.ExtrudeSolid(loop[0], new Vector3d(0, 0, z1 - z0), tol);
        }
    }
}
