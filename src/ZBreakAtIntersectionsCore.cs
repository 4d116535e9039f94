using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik
{
    internal static class ZBreakAtIntersectionsCore
    {
        internal class SplitResult
        {
            public List<List<Curve>> Pieces { get; } = new List<List<Curve>>();
            public int IntersectionCount { get; set; }
        }

        // Splits every curve where it meets another curve of the list. Pieces[i] holds the pieces of
        // curves[i] in order (just the curve itself when nothing cuts it); each crossing, touch or
        // overlap between two curves counts as one intersection.
        public static SplitResult Compute(List<Curve> curves, double tol)
        {
            var result = new SplitResult();
            var cuts = curves.Select(_ => new List<double>()).ToList();

            for (int i = 0; i < curves.Count; i++)
            {
                for (int j = i + 1; j < curves.Count; j++)
                {
                    var events = Intersection.CurveCurve(curves[i], curves[j], tol, tol);
                    if (events == null) continue;
                    foreach (var ev in events)
                    {
                        result.IntersectionCount++;
                        if (ev.IsOverlap)
                        {
                            cuts[i].Add(ev.OverlapA.T0); cuts[i].Add(ev.OverlapA.T1);
                            cuts[j].Add(ev.OverlapB.T0); cuts[j].Add(ev.OverlapB.T1);
                        }
                        else
                        {
                            cuts[i].Add(ev.ParameterA);
                            cuts[j].Add(ev.ParameterB);
                        }
                    }
                }
            }

            for (int i = 0; i < curves.Count; i++)
            {
                var crv = curves[i];
                var kept = new List<double>();
                foreach (double t in cuts[i].OrderBy(t => t))
                {
                    var p = crv.PointAt(t);
                    // ends of an open curve are no cut; repeated points count once
                    if (!crv.IsClosed && (p.DistanceTo(crv.PointAtStart) <= tol || p.DistanceTo(crv.PointAtEnd) <= tol)) continue;
                    if (kept.Count > 0 && p.DistanceTo(crv.PointAt(kept[kept.Count - 1])) <= tol) continue;
                    kept.Add(t);
                }

                var pieces = kept.Count > 0 ? crv.Split(kept) : null;
                result.Pieces.Add(pieces != null && pieces.Length > 0 ? pieces.ToList() : new List<Curve> { crv });
            }
            return result;
        }
    }
}
