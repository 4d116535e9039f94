using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Builds the spiral stair's solids from the solved <see cref="ZSpiralStairLayout"/> plan.</summary>
    /// <remarks>
    /// The platform opening (2·Beta) faces the picked edge; the centre sits on the picked side, far enough
    /// that the outer corners of the opening touch the edge line. Each storey's first riser stands at +Beta
    /// and its last at 2π - Beta, where it steps onto that storey's platform. Angles turn counter-clockwise
    /// seen from above, clockwise when Clockwise is set.
    /// </remarks>
    public static class ZSpiralStairEngine
    {
        /// <summary>
        /// Counts and warnings are filled before any geometry is built, so an early return still
        /// reports them.
        /// </summary>
        public class Result
        {
            public int N, TreadsBuilt, Floors = 1;
            public double R, SolvedGoing, SolvedRadius;
            public bool RiserVaries;
            public List<Brep> Treads = new(), Risers = new(), Nosings = new(), Stringers = new();
            public List<Curve> Rails = new();
            public List<(Point3d Point, string Label)> DebugMarkers = new();
            public List<ZWarning> Warnings = new();
        }

        public static Result Build(ZSpiralStairParams p, Point3d edgeA, Point3d edgeB, double tol,
            StairCodeProfile code, double walklineOffset, RhinoDoc commitDoc)
        {
            var res = new Result();
            var plan = ZSpiralStairLayout.Generate(p, tol, walklineOffset, code);
            res.N = plan.N; res.R = plan.R; res.RiserVaries = plan.RiserVaries; res.Floors = plan.Floors;
            res.SolvedGoing = plan.SolvedGoing; res.SolvedRadius = plan.SolvedRadius;
            res.Warnings.AddRange(plan.Warnings);
            // A degenerate plan returns only its figures and warnings, with no solids.
            if (plan.RIn <= tol || plan.DThetaGoing <= 0) return res;

            double rIn = plan.RIn, rOut = rIn + p.Width, beta = plan.Beta;
            // The centre sits rOut·cos(Beta) from the edge line, so the outer corners at ±Beta
            // land on it. Example: rOut 1.2 with Beta 30° gives 1.039.
            if (!ZSpiralStairLayout.TryFrame(edgeA, edgeB, rOut * Math.Cos(beta), p.FlipSide, tol,
                    out var center, out _, out var perp))
            {
                res.Warnings.Add("The picked edge is too short.");
                return res;
            }
            // Angle 0 points along u0, the middle of the opening (the platform spans -Beta..Beta).
            // w0 is u0 turned a quarter turn about +Z.
            Vector3d u0 = -perp, w0 = Vector3d.CrossProduct(Vector3d.ZAxis, u0);
            // Only the sine term is flipped, so Clockwise mirrors the angles while radii and
            // heights stay the same.
            double sign = p.Clockwise ? -1.0 : 1.0;
            Point3d At(double th, double r, double z)
            {
                var v = u0 * Math.Cos(th) + w0 * (sign * Math.Sin(th));
                return new Point3d(center.X + v.X * r, center.Y + v.Y * r, z);
            }

            bool mono = p.Construction == StairConstruction.Monolithic, ramp = p.Construction == StairConstruction.Ramp;
            // Tread thickness is floored at tol so it is never zero or negative.
            double treadT = Math.Max(p.TreadThick, tol);
            double platT = ramp ? p.RampThickness : mono ? p.SlabThickness : treadT;
            double dR = plan.DThetaRiser, dN = plan.DThetaNosing;
            var storeys = p.ExpandStoreys();
            double zFloor = edgeA.Z - plan.ZDatum, zBase = zFloor;
            for (int s = 0; s < storeys.Count; s++)
            {
                // A storey with no segment data in the plan is built as one flight with no
                // landing.
                int[] groups = s < plan.StoreySegRisers.Length ? plan.StoreySegRisers[s] : new[] { plan.StoreyN[s] };
                double dG = s < plan.StoreySegDGoing.Length ? plan.StoreySegDGoing[s] : plan.StoreyDGoing[s];
                double dL = s < plan.LandingDTheta.Length ? plan.LandingDTheta[s] : 0;
                // The angle resets to Beta for every storey, so each storey winds one full turn
                // above the last.
                double r = plan.StoreyR[s], th = beta, z = zBase;
                var pitch = new List<(double th, double z)>();   // riser front tops: the nosing line
                var slope = new List<(double th, double z)>();   // ramp top: risers' feet to the group's top
                for (int g = 0; g < groups.Length; g++)
                {
                    slope.Add((th, z));
                    for (int j = 0; j < groups[g]; j++)
                    {
                        // The riser stops treadT short of the next tread top, so it meets that
                        // tread's underside instead of overlapping it.
                        if (!mono && !ramp) Sector(res.Risers, At, th, th + dR, rIn, rOut, z, z + r - treadT, tol);
                        z += r;
                        pitch.Add((th, z));
                        // The last riser of a group gets no tread; it steps onto a landing or the
                        // platform.
                        if (j < groups[g] - 1)
                        {
                            if (mono) Sector(res.Treads, At, th, th + dG + dR, rIn, rOut, z - p.SlabThickness, z, tol);
                            else if (!ramp)
                            {
                                Sector(res.Treads, At, th, th + dG, rIn, rOut, z - treadT, z, tol);
                                // The nosing projects dN back past the riser face.
                                if (dN > 0) Sector(res.Nosings, At, th - dN, th, rIn, rOut, z - treadT, z, tol);
                            }
                            if (!ramp) res.TreadsBuilt++;
                            th += dG;
                        }
                    }
                    slope.Add((th, z));
                    if (g < groups.Length - 1)
                    {
                        // A landing spans its own angle plus one riser angle. The point added to
                        // pitch keeps the nosing line level across it.
                        if (!ramp) Sector(res.Treads, At, th, th + dL + dR, rIn, rOut, z - platT, z, tol);
                        pitch.Add((th + dL, z));
                        th += dL + dR;
                    }
                }
                if (ramp) Band(res.Treads, At, slope, rIn, rOut, p.RampThickness, zFloor, tol);
                Platform(res.Treads, At, beta, rIn, rOut, z, platT, p.TrimPlatform, tol);

                if (!ramp && p.StringerDepth > tol && p.StringerThick > tol)
                {
                    if (p.StringerIn) Band(res.Stringers, At, pitch, rIn - p.StringerThick, rIn, p.StringerDepth, zFloor, tol);
                    if (p.StringerOut) Band(res.Stringers, At, pitch, rOut, rOut + p.StringerThick, p.StringerDepth, zFloor, tol);
                }
                // With a stringer present, rails ride on its centre line; otherwise they are inset
                // from the tread edge.
                bool onStringer = !ramp && (p.StringerIn || p.StringerOut) && p.StringerThick > tol;
                // The clamp at half the width keeps the inner and outer rails from crossing.
                // Example: width 1.0 with inset 0.8 gives 0.5.
                double inset = Math.Clamp(p.RailInset, 0, p.Width * 0.5);
                // Ramps carry rails along the ramp surface; stairs carry them along the nosing
                // line.
                var rail = ramp ? slope : pitch;
                if (p.RailingIn) res.Rails.Add(Helix(At, rail, onStringer ? rIn - p.StringerThick * 0.5 : rIn + inset));
                if (p.RailingOut) res.Rails.Add(Helix(At, rail, onStringer ? rOut + p.StringerThick * 0.5 : rOut - inset));
                zBase += storeys[s];
            }

            if (p.Debug)
            {
                // Markers sit at edgeA's height. a and a' lie on the inner circle at ±Beta; b and
                // b' are the outer corners on the edge.
                res.DebugMarkers.Add((center, "C"));
                res.DebugMarkers.Add((At(beta, rIn, edgeA.Z), "a"));
                res.DebugMarkers.Add((At(-beta, rIn, edgeA.Z), "a'"));
                res.DebugMarkers.Add((At(beta, rOut, edgeA.Z), "b"));
                res.DebugMarkers.Add((At(-beta, rOut, edgeA.Z), "b'"));
            }
            return res;
        }

        /// <summary>Ring sector th0..th1 between radii r0 and r1, extruded from zLo to zHi.</summary>
        static void Sector(List<Brep> sink, Func<double, double, double, Point3d> at,
            double th0, double th1, double r0, double r1, double zLo, double zHi, double tol)
        {
            // Slivers no thicker than tol and near-zero angles are skipped.
            if (zHi - zLo <= tol || th1 - th0 <= 1e-9) return;
            double tm = (th0 + th1) * 0.5;
            var rim = new PolyCurve();
            rim.Append(new ArcCurve(new Arc(at(th0, r0, zLo), at(tm, r0, zLo), at(th1, r0, zLo))));
            rim.Append(new LineCurve(at(th1, r0, zLo), at(th1, r1, zLo)));
            rim.Append(new ArcCurve(new Arc(at(th1, r1, zLo), at(tm, r1, zLo), at(th0, r1, zLo))));
            rim.Append(new LineCurve(at(th0, r1, zLo), at(th0, r0, zLo)));
            Extrude(sink, rim, zHi - zLo);
        }

        /// <summary>Closed plan outline extruded up by h (counter-clockwise first, so it rises).</summary>
        static void Extrude(List<Brep> sink, Curve rim, double h)
        {
            if (rim.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise) rim.Reverse();
            var brep = Extrusion.Create(rim, h, true)?.ToBrep();
            if (brep != null) sink.Add(brep);
        }

        /// <summary>The platform in the opening, from the inner circle out to the picked edge, whose line
        /// passes through the opening's outer corners. Untrimmed, it is the rectangle as wide as those
        /// corners, reaching in to the inner chord (over the first and last treads).</summary>
        static void Platform(List<Brep> sink, Func<double, double, double, Point3d> at,
            double beta, double rIn, double rOut, double zTop, double thick, bool trim, double tol)
        {
            if (thick <= tol) return;
            double z = zTop - thick;
            Point3d a = at(-beta, rIn, z), a2 = at(beta, rIn, z), b = at(-beta, rOut, z), b2 = at(beta, rOut, z);
            Curve rim;
            if (trim)
            {
                var pc = new PolyCurve();
                pc.Append(new LineCurve(a, b));
                pc.Append(new LineCurve(b, b2));
                pc.Append(new LineCurve(b2, a2));
                // The trimmed inner side follows the inner circle through angle 0.
                pc.Append(new ArcCurve(new Arc(a2, at(0, rIn, z), a)));
                rim = pc;
            }
            else
            {
                // Shifting by 0.5·(1 - rIn/rOut) of b-b2 widens the inner chord to the outer
                // corners. Example: rIn 0.5, rOut 1.5 at Beta 30° moves each end from 0.25 to 0.75
                // off the axis.
                var c = a + (b - b2) * 0.5 * (1 - rIn / rOut);   // chord line, widened to the outer corners
                var c2 = a2 + (b2 - b) * 0.5 * (1 - rIn / rOut);
                rim = new PolylineCurve(new[] { c, b, b2, c2, c });
            }
            Extrude(sink, rim, thick);
        }

        /// <summary>A solid band between radii r0 and r1 whose top follows the profile (angle, z) and whose
        /// bottom lies depth lower, not below zFloor: closed sections lofted, ends capped.</summary>
        static void Band(List<Brep> sink, Func<double, double, double, Point3d> at,
            List<(double th, double z)> profile, double r0, double r1, double depth, double zFloor, double tol)
        {
            var secs = new List<Curve>();
            foreach (var (th, zt) in Samples(profile))
            {
                // The bottom never drops below zFloor. Sections whose top is within tol of that
                // floor are dropped.
                double zb = Math.Max(zt - depth, zFloor);
                if (zt - zb <= tol) continue;
                secs.Add(new PolylineCurve(new[] { at(th, r0, zb), at(th, r1, zb), at(th, r1, zt), at(th, r0, zt), at(th, r0, zb) }));
            }
            // A loft needs at least two sections.
            if (secs.Count < 2) return;
            var loft = Brep.CreateFromLoft(secs, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            var solid = loft?.FirstOrDefault()?.CapPlanarHoles(tol);
            if (solid != null) sink.Add(solid);
        }

        /// <summary>Rail guide: the profile at radius rad as one polyline.</summary>
        static Curve Helix(Func<double, double, double, Point3d> at, List<(double th, double z)> profile, double rad) =>
            new PolylineCurve(Samples(profile).Select(q => at(q.th, rad, q.z)));

        /// <summary>The profile's corners plus points every 5 degrees between them, z linear between corners.</summary>
        static IEnumerable<(double th, double z)> Samples(List<(double th, double z)> profile)
        {
            for (int i = 0; i < profile.Count; i++)
            {
                // A point at the same angle as the one before is dropped, so no two sections share
                // a plane.
                if (i > 0 && profile[i].th - profile[i - 1].th <= 1e-9) continue;
                if (i > 0)
                {
                    var (t0, z0) = profile[i - 1];
                    var (t1, z1) = profile[i];
                    // Example: a 12° span gives n 3, adding points at 4° and 8°.
                    int n = (int)Math.Ceiling((t1 - t0) / RhinoMath.ToRadians(5.0));
                    for (int k = 1; k < n; k++) yield return (t0 + (t1 - t0) * k / n, z0 + (z1 - z0) * k / n);
                }
                yield return profile[i];
            }
        }
    }
}
